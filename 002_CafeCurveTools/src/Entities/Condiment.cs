/*
 * One condiment row, holding integer canister, water valve and whipper numbers and four decimal
 * step times, C1 to C4, loaded through CondimentMap.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Condiment
    {
        public string Idx { get; set; }
        public int ProductCanister { get; set; }
        public int WaterValve { get; set; }
        public int Whipper { get; set; }
        public decimal C1StepTime { get; set; }
        public decimal C2StepTime { get; set; }
        public decimal C3StepTime { get; set; }
        public decimal C4StepTime { get; set; }
    }
}
