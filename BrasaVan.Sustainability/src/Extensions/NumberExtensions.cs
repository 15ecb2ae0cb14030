using System;

namespace BrasaVan.Sustainability.Extensions
{
    public static class NumberExtensions
    {
        /// <summary>
        /// Rounds the value using the specified number of decimal places.
        /// </summary>
        /// <param name="value">The double value to round.</param>
        /// <param name="decimalPlaces">The number of decimal places to round to. Defaults to 0.</param>
        /// <returns>The rounded double value.</returns>
        public static double Round(this double value, int decimalPlaces = 0)
        {
            // Math.Round rounds midpoints to even, so 2.5 becomes 2 and 3.5 becomes 4. A
            // decimalPlaces value outside 0–15 throws ArgumentOutOfRangeException.
            return Math.Round(value, decimalPlaces);
        }
    }
}
