/*
 * A product with a description, two cup prices and extra text, compared by value.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Product
    {
        public string Idx { get; set; }
        public string Description { get; set; }
        public decimal CupPrice1 { get; set; }
        public decimal CupPrice2 { get; set; }
        public string ExtraText { get; set; }
        public override bool Equals(object obj)
        {

            // Requires the exact Product type, then checks all five fields; strings compare by
            // ordinal value and decimals numerically, so 1.0 equals 1.00.
            if (obj == null || obj.GetType() != typeof(Product)) { return false; }
            if (Idx != ((Product)obj).Idx) { return false; }
            if (Description != ((Product)obj).Description) { return false; }
            if (CupPrice1 != ((Product)obj).CupPrice1) { return false; }
            if (CupPrice2 != ((Product)obj).CupPrice2) { return false; }
            if (ExtraText != ((Product)obj).ExtraText) { return false; }
            return true;
        }
        /// <summary>
        /// Combines the same five fields that Equals uses, so equal products hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(Idx, Description, CupPrice1, CupPrice2, ExtraText);
        }
    }
}
