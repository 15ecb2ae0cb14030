using System;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Pure (no Revit API) resolution of a real plan cross-section for a framing
    /// type. Kept source-agnostic so it is data-driven and independent of any
    /// specific member.
    /// </summary>
    public static class FrameSectionDimensionResolver
    {
        /// <summary>
        /// True for open-web joists (SJI designations or names containing "joist"),
        /// which must be withheld entirely rather than given a wrong extrusion.
        /// Matches the type or family name.
        /// </summary>
        public static bool ShouldWithholdGeometry(string? typeName, string? familyName)
        {
            // Either name can trigger withholding. The designation check runs first, then the
            // plain substring test.
            if (SjiJoistDesignation.IsJoistName(typeName) ||
                SjiJoistDesignation.IsJoistName(familyName))
                return true;
            return ContainsJoist(typeName) || ContainsJoist(familyName);
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test, so "Joist", "JOIST" and any longer name
        /// containing it all match. Null or empty never matches.
        /// </summary>
        private static bool ContainsJoist(string? s)
            => !string.IsNullOrEmpty(s)
               && s!.IndexOf("joist", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Selects the real cross-section in priority order and reports which
        /// source produced it. Returns (null,null,Source.None) when nothing is
        /// resolvable.
        /// </summary>
        public static (
            double? WidthMm,
            double? HeightMm,
            SectionDimensionSource Source
        ) Resolve(
            bool isColumn,
            double? sectionParamWidthMm,
            double? sectionParamHeightMm,
            double? namedWidthMm,
            double? namedHeightMm,
            double? planBoxXmm,
            double? planBoxYmm)
        {
            // Section parameters win even when only one side is positive. Width 200 with height 0
            // returns (200, null, StructuralSectionParameters). Zero, negative and null all count
            // as absent.
            double? sw = Positive(sectionParamWidthMm);
            double? sh = Positive(sectionParamHeightMm);
            if (sw.HasValue || sh.HasValue)
                return (sw, sh, SectionDimensionSource.StructuralSectionParameters);

            // Unlike section parameters, named parameters need both sides positive.
            double? nw = Positive(namedWidthMm);
            double? nh = Positive(namedHeightMm);
            if (nw.HasValue && nh.HasValue)
                return (nw, nh, SectionDimensionSource.NamedTypeParameters);

            // Only columns fall back to the plan bounding box. A null side compares false, and
            // sides of 1 mm or less are rejected.
            if (isColumn && planBoxXmm > 1 && planBoxYmm > 1)
                return (planBoxXmm, planBoxYmm, SectionDimensionSource.ColumnPlanBoundingBox);

            return (null, null, SectionDimensionSource.None);
        }

        /// <summary>
        /// NaN also maps to null, because any comparison with NaN is false.
        /// </summary>
        private static double? Positive(double? v) => v > 0 ? v : (double?)null;
    }
}
