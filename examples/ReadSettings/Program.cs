// Example of CafeCurveTools: reads a machine's settings from the data files given on the command line, validates
// them and prints them as JSON, then any validation errors.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using CafeCurveTools;
using CafeCurveTools.Entities;
using Newtonsoft.Json;

CafeCurveSettings settings = DataFileUtilities.ReadSettings(args.Select(x => new FileInfo(x)).ToList());
Console.WriteLine(JsonConvert.SerializeObject(settings, Formatting.Indented));

MachineDisableOptions disable = settings.MachineDisable;
List<object> parts = new List<object> { settings, settings.Cup1, settings.Cup2, settings.Transmission, settings.FreeVend.TimeSlot1, settings.FreeVend.TimeSlot2, settings.FreeVend.TimeSlot3,
    disable.Monday, disable.Tuesday, disable.Wednesday, disable.Thursday, disable.Friday, disable.Saturday, disable.Sunday };
parts.AddRange(settings.TimedEvents);

int errors = 0;
foreach (object part in parts.Where(x => x != null))
{
    List<ValidationResult> results = new List<ValidationResult>();
    Validator.TryValidateObject(part, new ValidationContext(part), results, true);
    foreach (ValidationResult result in results)
    {
        Console.WriteLine($"Invalid {part.GetType().Name}: {result.ErrorMessage}");
        errors++;
    }
}

Console.WriteLine(errors == 0 ? "Settings are valid." : $"{errors} validation errors.");
return errors == 0 ? 0 : 1;
