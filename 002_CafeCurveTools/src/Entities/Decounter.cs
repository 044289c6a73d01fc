/*
 * A named counter with its current value and an integer maximum.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Decounter
    {
        public string Name { get; set; }
        public int CurrentValue { get; set; }
        public int MaxValue { get; set; }
    }
}
