/*
 * Canister number and name with CondimentDetail, which starts null since no constructor sets it.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Ingredient
    {
        public int Canister { get; set; }
        public string Name { get; set; }
        public CondimentDetail CondimentDetails { get; set; }
    }
}
