/*
 * CsvHelper class map binding IdxValue's Idx and Value properties to the columns idx and value of
 * a two-column CSV.
 */
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper.Configuration;

namespace CafeCurveTools.CsvHelperMaps
{
    public class IdxValueMap : ClassMap<IdxValue>
    {
        public IdxValueMap()
        {
            Map(m => m.Idx).Name("idx");
            Map(m => m.Value).Name("value");
        }
    }
}
