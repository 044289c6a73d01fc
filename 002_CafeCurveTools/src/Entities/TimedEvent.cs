/*
 * Named event with text values; TimedEventMaxValueAttribute checks CurrentValue according to the
 * Name prefix.
 */
using CafeCurveTools.Entities.Validation;
using System;
using System.ComponentModel.DataAnnotations;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class TimedEvent
    {
        public string Name { get; set; }
        [TimedEventMaxValue]
        public string CurrentValue { get; set; }
        public string MaxValue { get; set; }
    }
}
