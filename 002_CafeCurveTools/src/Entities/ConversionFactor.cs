/*
 * Pairs an integer index with a decimal factor, read through ConversionFactorMap.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class ConversionFactor
    {
        public int Idx { get; set; }
        public decimal Factor { get; set; }
    }
}
