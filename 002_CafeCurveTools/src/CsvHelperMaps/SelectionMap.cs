/*
 * CsvHelper class map for Selection; idx and enable are bound to int properties, so non-numeric
 * cells fail conversion.
 */
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper.Configuration;

namespace CafeCurveTools.CsvHelperMaps
{
    public class SelectionMap : ClassMap<Selection>
    {
        public SelectionMap()
        {
            Map(m => m.Idx).Name("idx");
            Map(m => m.Select).Name("select");
            Map(m => m.Enable).Name("enable");
        }
    }
}
