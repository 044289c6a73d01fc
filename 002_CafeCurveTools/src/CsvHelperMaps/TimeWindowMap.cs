/*
 * CsvHelper class map for TimeWindow, binding the idx, iniTime and endTime columns; both times are
 * kept as unparsed strings.
 */
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper.Configuration;

namespace CafeCurveTools.CsvHelperMaps
{
    public class TimeWindowMap : ClassMap<TimeWindow>
    {
        public TimeWindowMap()
        {
            Map(m => m.Idx).Name("idx");
            Map(m => m.IniTime).Name("iniTime");
            Map(m => m.EndTime).Name("endTime");
        }
    }
}
