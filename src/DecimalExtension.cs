/*
 * Rounds a decimal to two places, halves away from zero: 2.345 to 2.35.
 */
using System;

namespace SELVEREN.Core
{
    public static class DecimalExtension
    {
        public static Decimal Round(this Decimal input)
        {
            return Math.Round(input, 2, MidpointRounding.AwayFromZero);
        }

    }

}
