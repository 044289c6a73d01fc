/*
 * Time window row with index, start and end times kept as unparsed strings.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class TimeWindow
    {
        public string Idx { get; set; }
        public string IniTime { get; set; }
        public string EndTime { get; set; }
    }
}
