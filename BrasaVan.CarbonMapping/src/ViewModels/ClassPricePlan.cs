using System.Collections.Generic;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// What filling the default price boxes in would actually do, per material class.
    ///
    /// Computed up front so the rows that cannot be priced, and why, are known
    /// before the user commits.
    /// </summary>
    public sealed class ClassPricePlan
    {
        /// <summary>Rows the default can be applied to, with the per-m3 value.</summary>
        public List<KeyValuePair<FamilyMappingRow, double>> Apply { get; } =
            new List<KeyValuePair<FamilyMappingRow, double>>();

        public int NeedsDensity { get; set; }
        public int NeedsArea { get; set; }
        public int NeedsVolume { get; set; }

        /// <summary>Human sentence for what is left out and why. Empty when nothing is.</summary>
        public string LeftOutText
        {
            get
            {
                // Parts always appear in the order density, area, volume. For example, 2 density
                // and 1 volume give "2 rows need a density, 1 row needs a volume". When every
                // count is zero the result is the empty string.
                var parts = new List<string>();
                if (NeedsDensity > 0) parts.Add(Part(NeedsDensity, "a density"));
                if (NeedsArea > 0) parts.Add(Part(NeedsArea, "an area"));
                if (NeedsVolume > 0) parts.Add(Part(NeedsVolume, "a volume"));
                return string.Join(", ", parts);
            }
        }

        private static string Part(int n, string what)
            => n == 1 ? "1 row needs " + what : $"{n} rows need {what}";
    }

    /// <summary>One choice in the default-price unit dropdown, shown in the table header.</summary>
    public sealed class ClassPriceUnitChoice
    {
        public ClassPriceUnit Unit { get; set; }
        /// <summary>
        /// The label is recomputed from Unit on every read.
        /// </summary>
        public string Label => ClassPrice.UnitText(Unit);
    }
}
