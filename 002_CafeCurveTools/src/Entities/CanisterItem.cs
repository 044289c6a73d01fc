/*
 * Describes a canister by index and description, plus Lbs and Kg values held as text.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class CanisterItem
    {
        public string Idx { get; set; }
        public string Desc { get; set; }
        public string Lbs { get; set; }
        public string Kg { get; set; }
    }
}
