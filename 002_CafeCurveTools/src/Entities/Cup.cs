/*
 * Cup size in ounces plus a fill percentage validated to 0–100 inclusive.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Cup
    {
        public int Ounces { get; set; }
        [Range(0,  100)]
        public decimal FillPercent { get; set; }
    }
}
