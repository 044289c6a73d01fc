/*
 * A CanisterItem with current and maximum quantities and a derived fill percentage.
 */
using System;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class Canister : CanisterItem
    {
        public decimal ActualQuantity { get; set; }
        public decimal MaxQuantity { get; set; }
        public decimal PercentageRemaining { 
            get 
            { 
                // A zero maximum yields 0 instead of dividing by zero; otherwise an actual of 30
                // against a maximum of 120 gives 25.
                if (MaxQuantity == decimal.Zero)
                {
                    return decimal.Zero;
                }
                return ActualQuantity / MaxQuantity * 100; 
            } 
        }
    }
}
