/*
 * Gathers the whole machine configuration in one serializable object: beverages and ingredients,
 * both cup sizes, timed events, free-vend and machine-disable schedules, operator contact,
 * decounter transmission thresholds, temperature, cup station light, time zone, and minimum and
 * maximum step times matching Condiment's C1 to C4 step times.
 */
using CafeCurveTools.Enums;
using System;
using System.Collections.Generic;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class CafeCurveSettings
    {

        /// <summary>
        /// Every nested object and list is created up front, so a new instance can be read or
        /// filled without null checks on them.
        /// </summary>
        public CafeCurveSettings()
        {
            Cup1 = new Cup();
            Cup2 = new Cup();
            TimedEvents = new List<TimedEvent>();
            Beverages = new List<Beverage>();
            Ingredients = new List<Ingredient>();
            FreeVend = new FreeVendOptions();
            MachineDisable = new MachineDisableOptions();
            Operator = new OperatorDetails();
            Transmission = new Transmission();
        }
        public bool AutoClean { get; set; }
        public List<Beverage> Beverages { get; set; }
        public Cup Cup1 { get; set; }
        public Cup Cup2 { get; set; }
        public bool DecounterEventsEnabled { get; set; }
        public FreeVendOptions FreeVend { get; set; }
        public List<Ingredient> Ingredients { get; set; }
        public MachineDisableOptions MachineDisable { get; set; }
        public OperatorDetails Operator { get; set; }
        public CupStationLightBehavior SetCupLight { get; set; }
        public bool SetCupStation { get; set; }
        public int SetTemperature { get; set; }
        public List<TimedEvent> TimedEvents { get; set; }
        /// <summary>
        /// The zone name is a free string; nothing here checks it against
        /// CafeCurveTimeZones.UnixTimeZones.
        /// </summary>
        public string TimeZoneName { get; set; }
        public Transmission Transmission { get; set; }
        public decimal MinC1StepTime { get; set; }
        public decimal MaxC1StepTime { get; set; }
        public decimal MinC2StepTime { get; set; }
        public decimal MaxC2StepTime { get; set; }
        public decimal MinC3StepTime { get; set; }
        public decimal MaxC3StepTime { get; set; }
        public decimal MinC4StepTime { get; set; }
        public decimal MaxC4StepTime { get; set; }
    }
}
