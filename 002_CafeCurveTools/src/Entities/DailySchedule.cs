/*
 * Holds one TimeSlot per weekday and compares schedules by their JSON form, so two schedules are
 * equal when every day's start and end match.
 */
using Newtonsoft.Json;
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class DailySchedule
    {
        /// <summary>
        /// All seven days start with an empty TimeSlot, so no day is null after construction.
        /// </summary>
        public DailySchedule()
        {
            Sunday = new TimeSlot();
            Monday = new TimeSlot();
            Tuesday = new TimeSlot();
            Wednesday = new TimeSlot();
            Thursday = new TimeSlot();
            Friday = new TimeSlot();
            Saturday = new TimeSlot(); 
        }

        public TimeSlot Sunday { get; set; }

        public TimeSlot Monday { get; set; }

        public TimeSlot Tuesday { get; set; }

        public TimeSlot Wednesday { get; set; }

        public TimeSlot Thursday { get; set; }

        public TimeSlot Friday { get; set; }

        public TimeSlot Saturday { get; set; }

        public override bool Equals(object obj)
        {
            // The type must match exactly, so a subclass instance never equals a DailySchedule.
            if (obj == null || obj.GetType() != typeof(DailySchedule))
            {                return false;
            } 

            string Object1 = JsonConvert.SerializeObject(this);
            string Object2 = JsonConvert.SerializeObject(obj);
            if (!Object1.Equals(Object2))
            {
                return false;
            }
                return true;
        }
        /// <summary>
        /// Hashes the same JSON text that Equals compares, which keeps equal schedules at equal
        /// hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return JsonConvert.SerializeObject(this).GetHashCode();
        }
    }
}
