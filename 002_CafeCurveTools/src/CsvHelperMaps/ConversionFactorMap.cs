/*
 * CsvHelper class map binding ConversionFactor to the columns idx and conversionFactor; the Factor
 * property reads from a differently named column.
 */
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper.Configuration;

namespace CafeCurveTools.CsvHelperMaps
{
    public class ConversionFactorMap : ClassMap<ConversionFactor>
    {
        public ConversionFactorMap()
        {
            Map(m => m.Idx).Name("idx");
            Map(m => m.Factor).Name("conversionFactor");
        }
    }
}
