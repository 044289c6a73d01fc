using System;

namespace Middleware.Common
{
    public class TaxTools
    {
        /// <summary>
        /// Calculates Sales Tax based on supplied purchase amount and tax rate.
        /// </summary>
        /// <param name="purchaseAmount">The total amount subject to sales tax.</param>
        /// <param name="salesTaxRate">The sales tax rate to apply (e.g. 0.06 for 6%).</param>
        /// <param name="includedInPrice">Whether sales tax is included in the purchase amount or if sales tax will be added to the purchase amount.</param>
        /// <returns>The amount of sales tax to remit based on supplied purchase amount and tax rate.</returns>
        public static decimal CalculateSalesTax(decimal purchaseAmount, decimal salesTaxRate, bool includedInPrice)
        {
            decimal taxEstimate = new decimal(0.00);

            // Zero is returned unless the amount is positive and the rate is strictly between 0
            // and 1.
            if ((purchaseAmount > new decimal(0.00)) && (salesTaxRate > new decimal(0.00)) && (salesTaxRate < new decimal(1.00)))
            {
                if (includedInPrice)
                {
                    // Backs the tax out of a tax-inclusive total, e.g. 106.00 at 0.06 gives 106.00
                    // - 100.00 = 6.00.
                    taxEstimate = Math.Round(purchaseAmount - (purchaseAmount / (new decimal(1.00) + salesTaxRate)), 2, MidpointRounding.AwayFromZero);
                }
                else
                {
                    // E.g. 2.50 at 0.05 is 0.125, which rounds away from zero to 0.13.
                    taxEstimate = Math.Round(purchaseAmount * salesTaxRate, 2, MidpointRounding.AwayFromZero);
                }

                // Any taxable sale yields at least 0.01, e.g. 0.05 at 0.06 is 0.003, which is
                // raised to 0.01.
                if (taxEstimate == new decimal(0.00))
                {
                    taxEstimate = new decimal(0.01);
                }
            }

            return taxEstimate;
        }
    }
}
