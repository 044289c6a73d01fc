/*
 * Per-condiment details held by Ingredient: condiment number, conversion factor, four gram amounts
 * and a price, all plain properties.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class CondimentDetail
    {
        public int CondimentNumber { get; set; }
        public decimal ConversionFactor { get; set; }
        public decimal Grams1 { get; set; }
        public decimal Grams2 { get; set; }
        public decimal Grams3 { get; set; }
        public decimal Grams4 { get; set; }
        public decimal Price { get; set; }
    }
}
