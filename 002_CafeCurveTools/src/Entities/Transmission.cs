/*
 * Decounter alert settings: three low-percent thresholds that validation limits to 0 through 50,
 * and two hourly frequencies with no range set.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Transmission
    {
        [Range(0, 50)]
        public int DecounterWaterFilterLowPercent { get; set; }
        [Range(0, 50)]
        public int DecounterBrewerWasteLowPercent { get; set; }
        [Range(0, 50)]
        public int DecounterPaperRollLowPercent { get; set; }
        public int LowDecounterAlertFrequencyHours { get; set; }
        public int SendDecountersFrequencyHours { get; set; }
    }
}
