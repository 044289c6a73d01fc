/*
 * A generic index and value pair, both strings, bound by IdxValueMap.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class IdxValue
    {
        public string Idx { get; set; }
        public string Value { get; set; }
    }
}
