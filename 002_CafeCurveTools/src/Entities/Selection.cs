/*
 * Selection row with an integer index, select text and an integer enable flag.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Selection
    {
        public int Idx { get; set; }
        public string Select { get; set; }
        public int Enable { get; set; }
    }
}
