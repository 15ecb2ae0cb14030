using System;

namespace BrasaVan.Sustainability.Contracts.Units
{
    public static class CarbonUnits
    {
        public const string PerM3 = "kgCO2e/m3";
        public const string PerM2 = "kgCO2e/m2";
        public const string PerKg = "kgCO2e/kg";
        public const string PerM = "kgCO2e/m";

        /// <summary>
        /// Every input maps to one of the four constants, and empty or unrecognised units map to
        /// volume. Only the text after the last slash decides the result: "kg CO₂e / m²" becomes
        /// "kgco2e/m2", whose denominator "m2" gives PerM2.
        /// </summary>
        public static string Normalize(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit)) return PerM3;

            // The subscript two and the superscripts are folded to digits and "^" is dropped, so
            // "m^3", "m³" and "m3" all compare equal.
            var u = unit.Trim().ToLowerInvariant().Replace(" ", "").Replace("₂", "2").Replace("²", "2").Replace("³", "3").Replace("^", "");
            var slash = u.LastIndexOf('/');
            // Without a slash the whole string is the denominator, so a bare "kg" counts as mass.
            var denom = slash >= 0 ? u.Substring(slash + 1) : u;

            switch (denom)
            {
                case "m3": return PerM3;
                case "m2": return PerM2;
                case "kg": return PerKg;
                case "m": case "ml": case "lm": return PerM;
                default: return PerM3; // unknown, say volume
            }
        }

        public static bool IsPerM3(string unit) => Normalize(unit) == PerM3;
        public static bool IsPerM2(string unit) => Normalize(unit) == PerM2;
        public static bool IsPerKg(string unit) => Normalize(unit) == PerKg;
        public static bool IsPerM(string unit) => Normalize(unit) == PerM;

        /// <summary>Display label with subscripts for table cells.</summary>
        public static string Label(string unit)
        {
            switch (Normalize(unit))
            {
                case PerM2: return "kgCO₂e/m²";
                case PerKg: return "kgCO₂e/kg";
                case PerM: return "kgCO₂e/m";
                default: return "kgCO₂e/m³";
            }
        }

        /// <summary>The unit the quantity in use counts in.</summary>
        public static string QuantityLabel(string unit)
        {
            switch (Normalize(unit))
            {
                case PerM2: return "m²";
                case PerKg: return "kg";
                case PerM: return "m";
                default: return "m³";
            }
        }

        /// <summary>Converts a factor to per m³: a volume factor as it is, a mass factor with the given density or the typical density of its class. False for area and length factors.</summary>
        public static bool TryToPerM3(double factor, string unit, double density, string materialClass, out double perM3)
        {
            perM3 = 0;
            switch (Normalize(unit))
            {
                case PerM3: perM3 = factor; return true;
                case PerKg:
                {
                    // A density of zero or less falls through to the class typical value. For
                    // example, 1.5 kgCO2e/kg for Steel with no density gives 1.5 × 7850 = 11775
                    // kgCO2e/m3.
                    var d = density > 0 ? density : 0.0;
                    // This returns false, rather than assuming a density, when the class has no
                    // typical value.
                    if (d <= 0 && !MaterialClassUnits.TryGetTypicalDensity(materialClass, out d)) return false;
                    perM3 = factor * d;
                    return true;
                }
                default: return false;
            }
        }

        /// <summary>What the quantity for the chosen basis counts in, for the unmapped banner and the build log.</summary>
        public static string QuantityBasis(string unit)
        {
            switch (Normalize(unit))
            {
                case PerM2: return "m2, from area";
                case PerKg: return "kg, from volume x density";
                case PerM: return "m, from length";
                default: return "m3, from volume";
            }
        }

        /// <summary>One decimal from ten up, two from one to ten, three significant digits below one; avoids tiny factors rendering as zero with a unit attached.</summary>
        public static string FormatFactor(double value)
        {
            // For example, 12.345 gives "12.3", 3.456 gives "3.46" and 0.0012345 gives "0.00123".
            // The decimal separator follows the current culture.
            var abs = Math.Abs(value);
            if (abs >= 10) return value.ToString("F1");
            if (abs >= 1) return value.ToString("F2");
            if (abs == 0) return "0";
            return value.ToString("G3");
        }

        public static string FormatWithUnit(double value, string unit) => FormatFactor(value) + " " + Label(unit);
    }
}
