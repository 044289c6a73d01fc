/*
 * CsvHelper class map that binds every ProductItem property to a lower-case CSV column, so a row
 * is read into the object and written back under the same headers.
 */
using CafeCurveTools.Entities;
using CafeCurveTools.Enums;
using CsvHelper.Configuration;

namespace CafeCurveTools.CsvHelperMaps
{
    public class ProductItemMap : ClassMap<ProductItem>
    {
        public ProductItemMap()
        {
            // Every target property is a string, so prices and condiment fields are kept as the
            // raw text of the cell.
            Map(m => m.Idx).Name("idx");
            Map(m => m.Dex).Name("dex");
            Map(m => m.Descr).Name("descr");
            Map(m => m.Price).Name("price");
            Map(m => m.Price2).Name("price2");
            Map(m => m.Maker).Name("maker");
            Map(m => m.Condiment1).Name("condiment1");
            Map(m => m.Condiment2).Name("condiment2");
            Map(m => m.Condiment3).Name("condiment3");
            Map(m => m.Condiment4).Name("condiment4");
            Map(m => m.Condiment5).Name("condiment5");
            Map(m => m.Cup1).Name("cup1");
            Map(m => m.Cup2).Name("cup2");
            Map(m => m.ExtraText).Name("extratext");
        }
    }
}
