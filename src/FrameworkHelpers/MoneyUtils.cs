using System;
using System.Linq;

namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.FrameworkHelpers
{
    public static class MoneyUtils
    {
        /// <summary>
        /// Rounds to whole hundredths, halves away from zero: 10.005 gives 10.01.
        /// </summary>
        public static decimal MoneyRound(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Splits total in proportion to weights, each share rounded to a multiple of step; what
        /// rounding leaves over goes to the share at remainderIndex, so the shares add up to total.
        /// With no weight at all, the whole total goes there. Weights 130 and 50 with total 18 and
        /// step 1 give 13 and 5.
        /// </summary>
        public static decimal[] DistributeUniformly(decimal[] weights, decimal total, int remainderIndex, decimal step)
        {
            if (weights == null)
            {
                throw new ArgumentNullException("weights");
            }

            var weightSum = weights.Sum();
            var result = weights
                .Select(weight => weightSum == 0 ? 0 : Math.Round(total * weight / weightSum / step, MidpointRounding.AwayFromZero) * step)
                .ToArray();
            if (result.Length > 0)
            {
                result[remainderIndex] += total - result.Sum();
            }

            return result;
        }
    }
}
