/*
 * Machine-disable schedule: an on switch and one TimeSlot per weekday; unlike DailySchedule, no
 * constructor fills the slots, so each starts null.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class MachineDisableOptions
    {
        public bool Enabled { get; set; }

        public TimeSlot Monday { get; set; }

        public TimeSlot Tuesday { get; set; }

        public TimeSlot Wednesday { get; set; }

        public TimeSlot Thursday { get; set; }

        public TimeSlot Friday { get; set; }

        public TimeSlot Saturday { get; set; }

        public TimeSlot Sunday { get; set; }
    }
}
