/*
 * CsvHelper class map for QuantityItem; both quantities are bound as raw strings, parsed only when
 * PercentageRemaining is read.
 */
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper.Configuration;

namespace CafeCurveTools.CsvHelperMaps
{
    public class QuantityItemMap : ClassMap<QuantityItem>
    {
        public QuantityItemMap()
        {
            Map(m => m.Idx).Name("idx");
            Map(m => m.MaxQuantity).Name("maxQuantity");
            Map(m => m.ActualQuantity).Name("actualQuantity");
        }
    }
}
