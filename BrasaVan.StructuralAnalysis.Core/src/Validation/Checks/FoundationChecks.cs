/*
 * Checks isolated and strip foundations against the column layout, and adds each problem as an
 * error or warning to the shared list v instead of stopping at the first one. Strip footings,
 * marked by a ColumnTag of "(wall)", get only a shape check. Every other foundation is matched to
 * a column through FoundationResolver.ColumnOf and then checked for duplication, centring,
 * elevation and pad size. A final pairwise pass warns about isolated pads that overlap in plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>The isolated-footing/column rule, as named checks.</summary>
    internal static class FoundationChecks
    {
        /// <summary>
        /// The order of foundations matters, because the first foundation matched to a column
        /// claims it and later ones are reported as duplicates.
        /// </summary>
        public static void All(List<PlacedMember> foundations, List<PlacedMember> columns,
            List<LayoutViolation> v)
        {
            if (foundations.Count == 0) { return; }
            // Only columns with both endpoints are given to the resolver, so a column missing
            // either point can never have a foundation matched to it.
            var standCols = columns.Where(c => c.Start != null && c.End != null).ToList();
            // Maps each column to the first foundation matched to it.
            var seenUnder = new Dictionary<PlacedMember, PlacedMember>();
            foreach (var f in foundations)
            {
                if (IsWallFooting(f))
                {
                    // A strip footing needs width and thickness above 0.001, both endpoints, and a
                    // Dist2 between the endpoints above 0.001. Its depth is not checked.
                    if (!Valid(f.WidthM) || !Valid(f.ThicknessM) || f.Start == null || f.End == null
                        || StructuralLayoutValidator.Dist2(f.Start, f.End) <= 0.001)
                    {
                        v.Add(LayoutViolation.Error("foundation_invalid_geometry",
                            StructuralLayoutValidator.Tag(f),
                            $"Strip footing {StructuralLayoutValidator.Tag(f)} is not valid "
                            + $"({StructuralLayoutValidator.F(f.WidthM)} wide x "
                            + $"{StructuralLayoutValidator.F(f.ThicknessM)} thick): each side must be "
                            + "positive and it must have a length."));
                    }
                    // Strip footings skip all the column checks below and also the overlap pass.
                    continue;
                }

                var under = FoundationResolver.ColumnOf(f, standCols);
                if (under == null)
                {
                    v.Add(LayoutViolation.Error("foundation_without_column",
                        StructuralLayoutValidator.Tag(f),
                        $"Foundation {StructuralLayoutValidator.Tag(f)} has no corresponding column"
                        + $"{(string.IsNullOrWhiteSpace(f.ColumnTag) ? "" : " (" + f.ColumnTag + ")")}"
                        + " in the layout. An isolated foundation exists only under the column it "
                        + "carries — remove it."));
                    // With no column there is nothing to centre, level or size the pad against, so
                    // the remaining checks are skipped.
                    continue;
                }

                // A duplicate stops here, so its alignment, elevation and size are never reported.
                if (seenUnder.TryGetValue(under, out var first))
                {
                    v.Add(LayoutViolation.Error("foundation_duplicate",
                        StructuralLayoutValidator.Tag(f),
                        $"Foundation {StructuralLayoutValidator.Tag(f)} is a second foundation under "
                        + $"column {StructuralLayoutValidator.Tag(under)} (it already stands on "
                        + $"{StructuralLayoutValidator.Tag(first)}). One isolated foundation per "
                        + $"column.")); continue;
                }
                seenUnder[under] = f;

                // Alignment, elevation and geometry are checked independently, so one foundation
                // can collect up to three errors. A centre 0.004 from the column's Start by Dist2
                // passes, and 0.006 fails.
                if (f.Start == null
                    || StructuralLayoutValidator.Dist2(f.Start, under.Start) > 0.005)
                {
                    v.Add(LayoutViolation.Error("foundation_not_aligned",
                        StructuralLayoutValidator.Tag(f),
                        $"Foundation {StructuralLayoutValidator.Tag(f)} is not centred under column "
                        + $"{StructuralLayoutValidator.Tag(under)}: its centre must be at the "
                        + $"column's X,Y ({StructuralLayoutValidator.F(under.Start.X)}, "
                        + $"{StructuralLayoutValidator.F(under.Start.Y)})."));
                }

                var baseZ = FoundationResolver.Base(under);
                // A top deeper than the column base is allowed, and only a top more than 0.005
                // above baseZ fails: with a base of 0.0, ElevationZ -1.2 passes and 0.01 fails.
                // Start.Z must also agree with ElevationZ within 0.005.
                if (f.Start == null || f.ElevationZ > baseZ + 0.005
                    || Math.Abs(f.Start.Z - f.ElevationZ) > 0.005)
                {
                    v.Add(LayoutViolation.Error("foundation_wrong_elevation",
                        StructuralLayoutValidator.Tag(f),
                        $"Foundation {StructuralLayoutValidator.Tag(f)} is above the base of column "
                        + $"{StructuralLayoutValidator.Tag(under)}: its top must be at the "
                        + $"foundation level, at or below z = {StructuralLayoutValidator.F(baseZ)}, "
                        + "with the column extended down to it — no gap between column and "
                        + "foundation."));
                }

                if (!Valid(f.WidthM) || !Valid(f.DepthM) || !Valid(f.ThicknessM)
                    || f.Start == null || !FoundationResolver.CoversColumn(f, under))
                {
                    v.Add(LayoutViolation.Error("foundation_invalid_geometry",
                        StructuralLayoutValidator.Tag(f),
                        $"Foundation {StructuralLayoutValidator.Tag(f)} is not a valid rectangular "
                        + $"pad for column {StructuralLayoutValidator.Tag(under)} "
                        + $"({StructuralLayoutValidator.F(f.WidthM)} x {StructuralLayoutValidator.F(f.DepthM)} x "
                        + $"{StructuralLayoutValidator.F(f.ThicknessM)} m): each side must be positive "
                        + $"and at least the column's own section "
                        + $"({StructuralLayoutValidator.F(under.WidthM)} x "
                        + $"{StructuralLayoutValidator.F(under.DepthM)} m)."));
                }
            }

            // Two different columns each standing on their own pad may legitimately share a plan
            // area (a combined footing would be needed) — flag for review rather than block.
            for (int i = 0; i < foundations.Count; i++)
                for (int j = i + 1; j < foundations.Count; j++)
                    if (!IsWallFooting(foundations[i])
                        && !IsWallFooting(foundations[j])
                        && FoundationResolver.Overlap(foundations[i], foundations[j]))
                    {
                        // Each unordered pair of non-wall foundations is tested once, including
                        // pairs already flagged above. The warning is tagged on the later
                        // foundation of the pair.
                        v.Add(LayoutViolation.Warning("foundations_overlap",
                            StructuralLayoutValidator.Tag(foundations[j]),
                            $"Foundations {StructuralLayoutValidator.Tag(foundations[i])} and "
                            + $"{StructuralLayoutValidator.Tag(foundations[j])} overlap in plan. Their "
                            + "columns need a combined footing — flagged for review."));
                    }
        }

        /// <summary>
        /// Rejects NaN, infinities and anything at or below 0.001, so 0.0005 or a negative size
        /// fails.
        /// </summary>
        private static bool Valid(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 0.001;

        /// <summary>
        /// This is an exact, case-sensitive comparison with the ColumnTag text.
        /// </summary>
        internal static bool IsWallFooting(PlacedMember f) => f.ColumnTag == "(wall)";
    }
}
