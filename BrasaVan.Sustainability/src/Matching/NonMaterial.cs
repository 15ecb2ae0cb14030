using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// The one place that says which names are not construction products. Air and water show up
    /// on model elements (cavities, ducts, fill) and are decided on the pairing of name and class,
    /// so no embodied carbon is counted for them.
    /// </summary>
    public static class NonMaterial
    {
        // "air-gap" catches the named cavity spellings as well as the hyphen and space forms; the
        // \w boundaries stop it joining into longer compounds.
        private static readonly Regex AirGap = new Regex(
            @"(?<![\wÀ-ÿ])(?:air[\s-]?(?:gap|space|cavity|layer)|airspace|loftbil|loftrúm|luftspalt|luftspalte|luftschicht|luftlag|luftrum|ilmarako|ilmaväli)(?![\wÀ-ÿ])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The whole name must be the word alone: "Air" matches, "Air barrier" does not.
        /// </summary>
        private static readonly Regex AirOnly = new Regex(
            @"^\s*(?:air|luft|ilma)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Accented Latin letters count as word characters at both ends, so the word inside a
        /// longer compound is not matched.
        /// </summary>
        private static readonly Regex WaterName = new Regex(
            @"(?<![\wÀ-ÿ])(?:water|vatn|wasser|vesi|vand|vatten|eau|agua|acqua)(?![\wÀ-ÿ])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// A blank name counts as water, so a "Liquid" with no name is skipped as water too.
        /// </summary>
        public static bool IsWater(string materialName) =>
            string.IsNullOrWhiteSpace(materialName) || WaterName.IsMatch(materialName);

        /// <summary>
        /// Class "Gas" alone is enough for air, whatever the name. Water needs class "Liquid" and a
        /// water name, so a liquid named otherwise is not skipped here.
        /// </summary>
        public static string Reason(string materialClass, string materialName)
        {
            var cls = (materialClass ?? "").Trim();
            var name = materialName ?? "";

            if (cls.Equals("Gas", System.StringComparison.OrdinalIgnoreCase)
                || AirGap.IsMatch(name)
                || AirOnly.IsMatch(name))
            {
                return "Air in the model is not a construction product: no embodied carbon is counted.";
            }

            if (cls.Equals("Liquid", System.StringComparison.OrdinalIgnoreCase) && IsWater(name))
            {
                return "Water in the model is not a construction product: no embodied carbon is counted.";
            }

            return null;
        }

        /// <summary>
        /// Reason given when a paint or coating found no per-m2 record.
        /// </summary>
        public const string PaintByVolumeReason =
            "Paint and coatings are counted by area only: no per-m2 record was matched, so nothing is counted.";

        /// <summary>Label on rows that are not counted.</summary>
        public const string SourceLabel = "Not counted";

        /// <summary>Label when the export did not say what an element is made of.</summary>
        public const string UnknownSourceLabel = "Unknown material";

        /// <summary>
        /// Only these two classes, trimmed and ignoring case.
        /// </summary>
        public static bool CountedByAreaOnly(string materialClass)
        {
            var cls = (materialClass ?? "").Trim();
            return cls.Equals("Paint", System.StringComparison.OrdinalIgnoreCase)
                || cls.Equals("PaintOrCoating", System.StringComparison.OrdinalIgnoreCase);
        }

        public static string ReasonNotToApply(
            string materialClass,
            string materialName,
            string category,
            string carbonUnit,
            double volumeM3,
            bool isLayer)
        {
            // Normalized once, so every check below, Effective included, sees the same class.
            var cls = MaterialClassLocalizer.Normalize(materialClass);

            // Air and water are decided before the unit, so they never get the paint reason.
            var reason = Reason(cls, materialName);
            if (reason != null)
            {
                return reason;
            }

            // Paint is counted by area only, so a record that is not per m2 is not applied.
            if (CountedByAreaOnly(cls) && !CarbonUnits.IsPerM2(carbonUnit)) return PaintByVolumeReason;

            // A layer with no thickness and no material identification: the class that decides
            // this is the one Effective settles on, not the one the export wrote.
            if (isLayer && volumeM3 <= 0
                && MaterialClassInference.IsUninformative(
                    MaterialClassInference.Effective(cls, materialName, category)))
            {
                // Zero and negative volume both count as no thickness.
                return "A layer with no thickness whose material is not identified takes no record.";
            }

            return null;
        }
    }
}
