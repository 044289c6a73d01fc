/*
 * Start and end times that validation requires as 24-hour HH:MM, 00:00 to 23:59; "7:05" and
 * "24:00" both fail.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class TimeSlot
    {
        [Required]
        [RegularExpression(@"^(0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]$")]
        public string Start { get; set; }

        [Required]
        [RegularExpression(@"^(0[0-9]|1[0-9]|2[0-3]):[0-5][0-9]$")]
        public string End { get; set; }
    }
}
