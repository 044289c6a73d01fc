/*
 * Quantity row held as text, with a parsed fill percentage and value equality over its JSON form.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel.Design;

namespace CafeCurveTools.Entities
{
    [Serializable()]
    public class QuantityItem
    {
        public string Idx { get; set; }
        public string MaxQuantity { get; set; }
        public string ActualQuantity { get; set; }

        public decimal PercentageRemaining
        {
            get
            {
                decimal _actualQuantity;
                decimal _maxQuantity;
                // Unparsable text leaves the result 0, so a bad actual gives 0% and a bad or
                // non-positive maximum falls through to 0; "30" of "120" gives 25.
                decimal.TryParse(ActualQuantity, out _actualQuantity);
                decimal.TryParse(MaxQuantity, out _maxQuantity);

                if (_maxQuantity > decimal.Zero)
                {
                    return (_actualQuantity / _maxQuantity) * 100;
                }
                return decimal.Zero;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null || obj.GetType() != typeof(QuantityItem))
            {
                return false;
            }
            // The JSON also carries the computed PercentageRemaining, which follows from the two
            // strings and so adds no extra difference.
            string Object1 = JsonConvert.SerializeObject(this);
            string Object2 = JsonConvert.SerializeObject(obj);
            if (!Object1.Equals(Object2))
            {
                return false;
            }
            return true;
        }
        public override int GetHashCode()
        {
            return JsonConvert.SerializeObject(this).GetHashCode();
        }
    }
}
