using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Api.V1;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// Code of Practice, checklist 4.8: when a result looks wrong, the cause is almost always in the
    /// model, and the check should make a quantity that cannot be right visible rather than
    /// silently carried into the result. Advisory only: nothing checked here changes a quantity,
    /// a factor, or a price.
    /// </summary>
    public static class QuantityPlausibility
    {
        /// <summary>Volume is zero, negative, or not a number.</summary>
        public const string RuleNonPositiveVolume = "non_positive_volume";

        /// <summary>An area, length or layer volume below zero.</summary>
        public const string RuleNegativeQuantity = "negative_quantity";

        /// <summary>
        /// Volume is larger than the volume of the element's own bounding box, which is impossible
        /// for any solid element. Almost always a material override that switched a duct, pipe or
        /// wire into a solid form, or a volume read against the wrong units. 0.1% tolerance for
        /// rounding.
        /// </summary>
        public const string RuleVolumeExceedsBoundingBox = "volume_exceeds_bounding_box";

        /// <summary>
        /// The volume is the bounding-box fallback rather than a measurement, so it counts the air
        /// inside the box as material.
        /// </summary>
        public const string RuleBoundingBoxSource = "volume_from_bounding_box";

        /// <summary>
        /// A material has a density of zero or less, so the mass is zero and any per-kg factor
        /// contributes nothing.
        /// </summary>
        public const string RuleDensityZero = "density_zero";

        /// <summary>
        /// Allowed overshoot of volume over the bounding box before it is flagged. With a 2.000 m3
        /// box, volumes up to 2.002 m3 pass and anything larger is flagged.
        /// </summary>
        public const double RoundingTolerance = 0.001;

        /// <summary>
        /// Returns this element's warnings in rule order, or an empty list when nothing looks
        /// wrong. One element can collect several warnings, including one for each negative layer.
        /// </summary>
        public static List<QuantityWarning> Check(QuantityFacts f)
        {
            var warnings = new List<QuantityWarning>();

            void Add(string rule, double value, string unit, string reason)
                => warnings.Add(new QuantityWarning
                {
                    ElementId = f.ElementId, Category = f.Category, Rule = rule, Value = value, Unit = unit, Reason = reason
                });

            // NaN fails every comparison, so `<= 0` on its own would let it through. Positive
            // infinity is above zero, so it needs its own test.
            if (double.IsNaN(f.VolumeM3) || double.IsInfinity(f.VolumeM3) || f.VolumeM3 <= 0)
                Add(RuleNonPositiveVolume, f.VolumeM3, "m3", "volume is zero, negative or not a number");

            // The box test runs only for a positive box volume, so a null, zero or negative box is
            // skipped. A NaN volume compares false here and gets no second warning.
            if (f.BoundingBoxVolumeM3 is > 0 and var boundingBox
                && f.VolumeM3 > boundingBox * (1 + RoundingTolerance))
                Add(RuleVolumeExceedsBoundingBox, f.VolumeM3, "m3",
                    string.Format(CultureInfo.InvariantCulture,
                        "volume is larger than the element's own bounding box ({0:0.###} m3), which cannot hold it", boundingBox));

            // Case-insensitive. A null source raises no warning.
            if (string.Equals(f.VolumeSource, "bounding_box", StringComparison.OrdinalIgnoreCase))
                Add(RuleBoundingBoxSource, f.VolumeM3, "m3",
                    "volume is the bounding-box fallback (counts the air inside the box as material), not a measurement of the element");

            // `is < 0` is false for null, so a missing area or length is not flagged. The `!` is
            // reached only when a value is present.
            if (f.AreaM2 is < 0) Add(RuleNegativeQuantity, f.AreaM2!.Value, "m2", "area is negative");
            if (f.LengthM is < 0) Add(RuleNegativeQuantity, f.LengthM!.Value, "m", "length is negative");
            if (f.LayerVolumesM3 != null)
                foreach (var layerVolume in f.LayerVolumesM3.Where(v => v < 0))
                    Add(RuleNegativeQuantity, layerVolume, "m3", "a material layer volume is negative");

            // Only a supplied density of zero or less is flagged. A missing density is not.
            if (f.DensityKgM3 is <= 0)
                Add(RuleDensityZero, f.DensityKgM3!.Value, "kg/m3", "density is zero or negative, so the mass and any per-kg carbon are zero");

            return warnings;
        }

        /// <summary>
        /// A null sequence is read as empty and gives a report of 0 of 0. FlaggedElements rises
        /// once per element however many rules it breaks, so Warnings.Count can exceed it.
        /// </summary>
        public static QuantityPlausibilityReport CheckAll(IEnumerable<QuantityFacts> elements)
        {
            var report = new QuantityPlausibilityReport();
            foreach (var element in elements ?? Enumerable.Empty<QuantityFacts>())
            {
                report.ElementsChecked++;
                var warnings = Check(element);
                if (warnings.Count == 0) continue;
                report.FlaggedElements++;
                report.Warnings.AddRange(warnings);
            }
            return report;
        }

        /// <summary>
        /// LayerVolumesM3 stays null when the element has no layer list, and the layer check then
        /// skips it.
        /// </summary>
        public static QuantityFacts ToFacts(ElementDto e) => new()
        {
            ElementId = e.ElementId,
            Category = e.Category,
            VolumeM3 = e.VolumeM3,
            BoundingBoxVolumeM3 = e.BoundingBoxVolumeM3,
            VolumeSource = e.VolumeSource,
            AreaM2 = e.AreaM2,
            LengthM = e.LengthM,
            LayerVolumesM3 = e.Layers?.Select(x => x.VolumeM3).ToList(),
            DensityKgM3 = e.MaterialDensityKgM3,
        };

        /// <summary>What Revit sent, before the service could see more than volume and carbon.</summary>
        public static QuantityFacts ToFacts(ElementData e) => new()
        {
            ElementId = e.ElementId.ToString(CultureInfo.InvariantCulture),
            Category = e.Category,
            VolumeM3 = e.Volume,
            BoundingBoxVolumeM3 = e.BoundingBoxVolumeM3,
            VolumeSource = e.VolumeSource,
            AreaM2 = e.AreaM2,
            LengthM = e.LengthM,
            LayerVolumesM3 = e.Layers?.Select(x => x.VolumeM3).ToList(),
            DensityKgM3 = e.MaterialDensity,
        };
    }

    /// <summary>How many elements the check looked at and what it found.</summary>
    public sealed class QuantityPlausibilityReport
    {
        public int ElementsChecked { get; set; }
        public int FlaggedElements { get; set; }
        public List<QuantityWarning> Warnings { get; set; } = new();

        /// <summary>
        /// The one line this check prints:
        /// Quantity plausibility: 12 of 340 elements flagged (negative_quantity=3, non_positive_volume=9).
        /// No quantity was changed.
        /// </summary>
        public string SummaryLine()
        {
            // Rule keys are sorted ordinally so the line reads the same on every run. The text is
            // "none" when nothing was found.
            var summary = Warnings.Count == 0
                ? "none"
                : string.Join(", ", Warnings.GroupBy(x => x.Rule)
                    .OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + "=" + g.Count()));
            return string.Format(CultureInfo.InvariantCulture,
                "Quantity plausibility: {0} of {1} elements flagged ({2}). No quantity was changed.",
                FlaggedElements, ElementsChecked, summary);
        }
    }
}
