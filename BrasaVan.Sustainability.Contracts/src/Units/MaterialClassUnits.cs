using System;
using System.Collections.Generic;

namespace BrasaVan.Sustainability.Contracts.Units
{
    /// <summary>
    /// The standard cost and carbon units of each material class. The database does not carry units, so they are stated here, in one place, where they can be seen and corrected.
    /// </summary>
    /// <remarks>
    /// Two cost lists are kept, imperial and metric, because a class is bought in different units in each: metals by the ton or tonne, concrete by the cubic yard or cubic metre, finishes by area.
    /// </remarks>
    public static class MaterialClassUnits
    {
        /// <summary>
        /// This label is attached to the classes whose typical density comes from that standard.
        /// </summary>
        private const string En1991 = "EN 1991-1-1 Annex A";

        /// <summary>The cost unit of each material class in imperial units, used when the section is in feet.</summary>
        public static readonly IReadOnlyDictionary<string, string> ImperialCostUnit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Unassigned", "SF" }, { "Carpet", "SF" }, { "Ceramic", "SF" }, { "Concrete", "CY" }, { "Default", "SF" },
            { "Earth", "CY" }, { "Gas", "CY" }, { "Generic", "SF" }, { "Glass", "SF" }, { "Liquid", "CY" },
            { "Masonry", "SF" }, { "Metal", "TON" }, { "Steel", "TON" }, { "Aluminum", "TON" },
            { "Aluminized Steel - Painted", "TON" }, { "Miscellaneous", "SF" }, { "Paint", "SF" },
            { "PaintOrCoating", "SF" }, { "Plastic", "LF" }, { "Soil", "TON" }, { "Stone", "TON" },
            { "System", "SF" }, { "Textile", "SF" }, { "Wood", "LF" }, { "Insulation", "SF" }
        };

        /// <summary>The cost unit of each material class in metric units, used when the section is in metres.</summary>
        public static readonly IReadOnlyDictionary<string, string> MetricCostUnit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Unassigned", "SM" }, { "Carpet", "SM" }, { "Ceramic", "SM" }, { "Concrete", "CM" }, { "Default", "SM" },
            { "Earth", "CM" }, { "Gas", "CM" }, { "Generic", "SM" }, { "Glass", "SM" }, { "Liquid", "CM" },
            { "Masonry", "SM" }, { "Metal", "TONNE" }, { "Steel", "TONNE" }, { "Aluminum", "TONNE" },
            { "Aluminized Steel - Painted", "TONNE" }, { "Miscellaneous", "SM" }, { "Paint", "SM" },
            { "PaintOrCoating", "SM" }, { "Plastic", "LM" }, { "Soil", "TONNE" }, { "Stone", "TONNE" },
            { "System", "SM" }, { "Textile", "SM" }, { "Wood", "LM" }, { "Insulation", "SM" }
        };

        /// <summary>The carbon unit of each material class.</summary>
        public static readonly IReadOnlyDictionary<string, string> CarbonUnit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Concrete", "kgCO2e/m3" }, { "Earth", "kgCO2e/m3" }, { "Liquid", "kgCO2e/m3" },
            { "Stone", "kgCO2e/kg" }, { "Metal", "kgCO2e/kg" }, { "Steel", "kgCO2e/kg" },
            { "Aluminum", "kgCO2e/kg" }, { "Aluminized Steel - Painted", "kgCO2e/kg" }, { "Soil", "kgCO2e/kg" },
            { "Wood", "kgCO2e/m3" },
            { "Insulation", "kgCO2e/m2" }, { "Glass", "kgCO2e/m2" }, { "Ceramic", "kgCO2e/m2" },
            { "Masonry", "kgCO2e/m2" }, { "Carpet", "kgCO2e/m2" }, { "Paint", "kgCO2e/m2" },
            { "PaintOrCoating", "kgCO2e/m2" }, { "Textile", "kgCO2e/m2" },
            { "Plastic", "kgCO2e/kg" }, { "Generic", "kgCO2e/m3" }, { "Default", "kgCO2e/m3" },
            { "Miscellaneous", "kgCO2e/m3" }, { "Unassigned", "kgCO2e/m3" }, { "System", "kgCO2e/m2" },
            { "Gas", "kgCO2e/m3" }
        };

        /// <summary>
        /// Typical density in kg/m3 per material class, used to convert a mass factor (kgCO2e/kg) into a volume factor (kgCO2e/m3) when no measured density is at hand. Class-level values, not measurements of a specific product.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, double> TypicalDensityKgM3 = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            { "Concrete", 2400.0 },
            { "Masonry", 1900.0 },
            { "Stone", 2600.0 },
            { "Ceramic", 2000.0 },
            { "Glass", 2500.0 },
            { "Metal", 7850.0 },
            { "Steel", 7850.0 },
            { "Aluminized Steel - Painted", 7850.0 },
            { "Aluminum", 2700.0 },
            { "Wood", 500.0 },
            { "Insulation", 50.0 },
            { "Plastic", 1200.0 },
            { "Earth", 1800.0 },
            { "Soil", 1800.0 },
            { "Carpet", 300.0 },
            { "Textile", 300.0 },
            { "Paint", 1300.0 },
            { "PaintOrCoating", 1300.0 },
            { "Liquid", 1000.0 },
            { "Asphalt", 2496.0 }
        };

        /// <summary>Cost unit for a class in either unit system, falling back to area.</summary>
        public static string GetCostUnit(string materialClass, bool metric)
        {
            // The lookups ignore case because the tables use OrdinalIgnoreCase. A null, empty or
            // unlisted class gets the area unit, SM or SF.
            var map = metric ? MetricCostUnit : ImperialCostUnit;
            // The empty check comes first because Dictionary.TryGetValue throws on a null key.
            return !string.IsNullOrEmpty(materialClass) && map.TryGetValue(materialClass, out var unit)
                ? unit
                : (metric ? "SM" : "SF");
        }

        /// <summary>Carbon unit for a material class, falling back to kgCO2e/m3.</summary>
        public static string GetCarbonUnit(string materialClass)
        {
            return !string.IsNullOrEmpty(materialClass) && CarbonUnit.TryGetValue(materialClass, out var u)
                ? u
                : CarbonUnits.PerM3;
        }

        /// <summary>
        /// The typical density of a class in kg/m3, for converting a mass factor into a volume factor. False where the class has no typical value, so the factor is never converted by a guessed number.
        /// </summary>
        public static bool TryGetTypicalDensity(string materialClass, out double density)
        {
            density = 0;
            // A listed class whose density is zero or less still returns false. "Asphalt" has a
            // density here but no carbon entry, so GetCarbonUnit gives it kgCO2e/m3.
            return !string.IsNullOrEmpty(materialClass) && TypicalDensityKgM3.TryGetValue(materialClass, out density) && density > 0;
        }

        /// <summary>The density a material is priced and carbon-weighted with: its own value when the database states one, otherwise the typical value of its class.</summary>
        public static double EffectiveDensity(double density, string materialClass)
        {
            // Unlike TryGetTypicalDensity, this never fails. With density 0, "Wood" gives 500, and
            // "Gas" or an unknown class gives 1000.
            return density > 0 ? density : GetTypicalDensity(materialClass);
        }

        /// <summary>Where the typical density of a class is published.</summary>
        private static readonly IReadOnlyDictionary<string, string> TypicalDensitySources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Concrete", En1991 },
            { "Steel", En1991 },
            { "Metal", En1991 },
            { "Aluminized Steel - Painted", En1991 },
            { "Aluminum", En1991 },
            { "Glass", En1991 },
            { "Asphalt", "median of the densities of CO2data.fi's seven asphalt records, 2,286 to 2,535 kg/m3 (November 2026 cache)" }
        };

        /// <summary>
        /// The typical density of a class together with where that value comes from, or a note that it has no published source.
        /// </summary>
        public static string TypicalDensitySource(string materialClass)
        {
            // The density is read first, so the text carries the same 1000 fallback that an
            // unknown class is weighted with.
            var density = GetTypicalDensity(materialClass);

            // There are three outcomes: "Concrete" gives "2400 kg/m3 (EN 1991-1-1 Annex A)",
            // "Wood" gives the typical-value note, and "Gas" gives the class-not-known note. The
            // ?? keeps ContainsKey from receiving a null key.
            return !string.IsNullOrEmpty(materialClass) && TypicalDensitySources.TryGetValue(materialClass, out var source)
                ? string.Format("{0:0} kg/m3 ({1})", density, source)
                : TypicalDensityKgM3.ContainsKey(materialClass ?? string.Empty)
                    ? string.Format("{0:0} kg/m3 (typical value, no published source)", density)
                    : string.Format("{0:0} kg/m3 (class not known, no published source)", density);
        }

        /// <summary>
        /// A null, empty or unlisted class gets 1000 kg/m3. Callers that must tell a real value
        /// from this fallback use TryGetTypicalDensity.
        /// </summary>
        public static double GetTypicalDensity(string materialClass)
        {
            return !string.IsNullOrEmpty(materialClass) && TypicalDensityKgM3.TryGetValue(materialClass, out double d) ? d : 1000.0;
        }

        /// <summary>What density the carbon was weighted with: the material's own, or the class typical where the database states none.</summary>
        public static string DescribeDensity(double density, string materialClass)
        {
            // The material's own density wins, and F0 rounds it: 7849.6 is shown as "Density 7850
            // kg/m³".
            if (density > 0)
            {
                return string.Format("Density {0:F0} kg/m³", density);
            }

            // This is empty where the class has no typical value, so the 1000 fallback used by
            // EffectiveDensity gets no label.
            return !string.IsNullOrEmpty(materialClass) && TypicalDensityKgM3.TryGetValue(materialClass, out double typical) && typical > 0
                ? string.Format("Density {0:F0} kg/m³ (class typical)", typical)
                : string.Empty;
        }

        /// <summary>
        /// Unknown and null classes count as volume-based, because GetCarbonUnit falls back to
        /// kgCO2e/m3.
        /// </summary>
        public static bool IsMassBased(string materialClass)
        {
            var unit = GetCarbonUnit(materialClass);
            return unit == CarbonUnits.PerKg;
        }

        public static bool IsAreaBased(string materialClass)
        {
            var unit = GetCarbonUnit(materialClass);
            return unit == CarbonUnits.PerM2;
        }

        public static bool IsVolumeBased(string materialClass)
        {
            var unit = GetCarbonUnit(materialClass);
            return unit == CarbonUnits.PerM3;
        }
    }
}
