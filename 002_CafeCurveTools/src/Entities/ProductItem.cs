/*
 * Raw product row with every column kept as a string, including both prices, maker, five condiment
 * slots and two cup fields; ProductItemMap binds each property to its CSV header.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class ProductItem
    {
        public string Idx { get; set; }
        public string Dex { get; set; }
        public string Descr { get; set; }
        public string Price { get; set; }
        public string Price2 { get; set; }
        public string Maker { get; set; }
        public string Condiment1 { get; set; }
        public string Condiment2 { get; set; }
        public string Condiment3 { get; set; }
        public string Condiment4 { get; set; }
        public string Condiment5 { get; set; }
        public string Cup1 { get; set; }
        public string Cup2 { get; set; }
        public string ExtraText { get; set; }
    }
}
