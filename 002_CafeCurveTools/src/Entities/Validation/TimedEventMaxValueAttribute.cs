/*
 * Validates a TimedEvent's CurrentValue by the event's Name: names starting with autoTime need
 * 24-hour HH:MM text, and names starting with autoWater or autoBrewerWater need an integer.
 * Prefixes compare ignoring case, and null or empty values pass.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace CafeCurveTools.Entities.Validation
{
    public class TimedEventMaxValueAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value,
        ValidationContext validationContext)
        {
            // The cast assumes the attribute sits on a TimedEvent property; any other host type
            // throws InvalidCastException.
            TimedEvent timedEvent = (TimedEvent)validationContext.ObjectInstance;
            Regex regexEx = new Regex(@"^(0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]$");

            if (value == null)
            {
                return ValidationResult.Success;
            }
           
            if (timedEvent.Name.StartsWith("autoTime", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value.ToString()))
            {
                // "07:30" passes while "7:30" fails, because the hour needs two digits.
                if (!regexEx.IsMatch(value.ToString()))
                {
                    return new ValidationResult("Invalid autoTime value (should be formatted as 24 hour time HH:MM).");
                }
            }

            // autoWater is not a prefix of autoBrewerWater, so each name meets at most one of the
            // checks.
            if (timedEvent.Name.StartsWith("autoWater", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value.ToString()))
            {
                int intVal;
                if (!int.TryParse(value.ToString(), out intVal))
                {
                    return new ValidationResult("Invalid autoWater value (should be formatted as an integer).");
                }
            }

            if (timedEvent.Name.StartsWith("autoBrewerWater", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(value.ToString()))
            {
                int intVal;
                if (!int.TryParse(value.ToString(), out intVal))
                {
                    return new ValidationResult("Invalid autoBrewerWater value (should be formatted as an integer).");
                }
            }

            return ValidationResult.Success;
        }
    }
}
