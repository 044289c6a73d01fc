/*
 * Free-vend settings: an on switch, the weekdays, and three time slots.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class FreeVendOptions
    {
        public FreeVendOptions()
        {
            Days = new Days();
            // Each slot defaults to 12:00 to 12:00, a valid HH:MM value under TimeSlot's pattern,
            // with equal start and end.
            TimeSlot1 = new TimeSlot { Start = "12:00", End = "12:00" };
            TimeSlot2 = new TimeSlot { Start = "12:00", End = "12:00" };
            TimeSlot3 = new TimeSlot { Start = "12:00", End = "12:00" };
        }
        public bool Enabled { get; set; }
        public Days Days { get; set; }
        public TimeSlot TimeSlot1 { get; set; }
        public TimeSlot TimeSlot2 { get; set; }
        public TimeSlot TimeSlot3 { get; set; }
    }
}
