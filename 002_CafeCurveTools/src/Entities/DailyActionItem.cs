/*
 * One logged day of maintenance: its line number, day and date, and one flag each for emptying
 * waste, auto cleaning, resetting counters, refilling products and checking cups.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class DailyActionItem
    {
        public int LineNumber { get; set; }
        public int Day { get; set; }
        public DateTime Date { get; set; }
        public bool EmptiedSolidWaste { get; set; }
        public bool EmptiedLiquidWaste { get; set; }
        public bool AutoCleaned { get; set; }
        public bool ResetCounters { get; set; }
        public bool RefilledProducts { get; set; }
        public bool CheckedCupInventory { get; set; }
    }
}
