/*
 * Tells CsvHelper how to bind each Condiment property to a named column of a CSV header, so
 * reading and writing use those exact column names.
 */
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper.Configuration;

namespace CafeCurveTools.CsvHelperMaps
{
    public class CondimentMap : ClassMap<Condiment>
    {
        public CondimentMap()
        {
            // Header names keep their mixed casing, idx beside ProductCanister, since each is
            // matched as given.
            Map(m => m.Idx).Name("idx");
            Map(m => m.ProductCanister).Name("ProductCanister");
            Map(m => m.WaterValve).Name("watervalve");
            Map(m => m.Whipper).Name("whipper");
            Map(m => m.C1StepTime).Name("C1StepTime");
            Map(m => m.C2StepTime).Name("C2StepTime");
            Map(m => m.C3StepTime).Name("C3StepTime");
            Map(m => m.C4StepTime).Name("C4StepTime");
        }
    }
}
