/*
 * Describes one beverage selection as held in CafeCurveSettings.Beverages: its two cup sizes with
 * their codes, prices and enable flags, free-vend status, allowed condiments and position in the
 * display order.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Beverage
    {
        public string Idx { get; set; }
        public string Name { get; set; }
        public bool SelectionEnabled { get; set; }
        public string Cup1Dex { get; set; }
        public string Cup2Dex { get; set; }
        public bool Cup1Enabled { get; set; }
        public bool Cup2Enabled { get; set; }
        /// <summary>
        /// Prices are decimal, which avoids binary rounding on money values.
        /// </summary>
        public decimal Cup1Price { get; set; }
        public decimal Cup2Price { get; set; }
        public bool FreeVend { get; set; }
        public string SelectionCode { get; set; }
        public bool AllowCondiment1 { get; set; }
        public bool AllowCondiment2 { get; set; }
        public bool AllowCondiment3 { get; set; }
        public bool AllowCondiment4 { get; set; }
        public bool AllowCondiment5 { get; set; }
        public int DisplayOrder { get; set; }
    }
}
