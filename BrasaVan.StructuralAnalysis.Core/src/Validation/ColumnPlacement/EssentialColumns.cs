using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Whether a column that would otherwise be removed is essential enough to stay: the only
    /// column at a building corner, a column in the perimeter wall, a column that carries one
    /// on the storey above, or a column whose removal would leave a span beyond 6 m.
    /// </summary>
    internal static class EssentialColumns
    {
        /// <summary>
        /// One tolerance for three tests: the gap between top and bottom, the base-point distance,
        /// and line alignment.
        /// </summary>
        private const double LineTolM = 0.3;

        /// <summary>
        /// Why <paramref name="c"/> must stay: it is the only column at a building corner, it
        /// stands in the perimeter wall, a column on the storey above stands on it, or without
        /// it the columns either side of it on its line would stand more than 6 m apart. Null
        /// when none holds, or the column has no start or end.
        /// </summary>
        public static string Why(PlacementContext ctx, PlacedMember c)
        {
            // The reasons below are tried in order, and the first that holds is returned.
            if (c.Start is null || c.End is null) return null;

            // A column that alone holds a building corner stays.
            if (ctx.Corners.Count > 0 && PlacementRules.CornersHeld(ctx, c).Count > 0)
                return "it is the only column at a building corner";

            if (Perimeter(ctx, c))
                return "it stands in the building's perimeter wall";
            if (Carries(ctx.Members, c) is { } above)
                return $"column {PlacementCommon.Tag(above)} on the storey above stands on it";
            if (SpanWithout(ctx.Members, c) is { } span)
                return $"without it the columns either side of it would stand {PlacementCommon.R(span)} m apart, beyond the {PlacementCommon.R(6.0)} m span";
            return null;
        }

        /// <summary>Whether <paramref name="c"/> stands in a perimeter wall that governs it:
        /// within half the wall's thickness plus half the column's larger side (and 0.05 m) of
        /// the local wall segment.</summary>
        public static bool Perimeter(PlacementContext ctx, PlacedMember c)
            => ctx.Frames.Count > 0 && ctx.Frames.Any(raw =>
            {
                if (!StructuralLayoutValidator.GovernsColumn(c, raw)) return false;
                // Against the local stretch of the wall it meets, not its whole line.
                var local = StructuralLayoutValidator.LocalWallFrame(raw, c, ctx.Outlines);
                // For example, a 0.2 m wall and a 0.3 × 0.4 m column allow 0.1 + 0.2 + 0.05 = 0.35
                // m.
                return local.IsPerimeter && StructuralLayoutValidator.DistanceToWallSegment(c, local)
                       <= local.Wall.ThicknessM * 0.5 + Math.Max(c.WidthM, c.DepthM) * 0.5 + 0.05;
            });

        /// <summary>The column on the storey above that stands on <paramref name="c"/>: its
        /// bottom within 0.3 m of the top of <paramref name="c"/>, its base point close to
        /// that of <paramref name="c"/>.</summary>
        private static PlacedMember Carries(IReadOnlyList<PlacedMember> members, PlacedMember c)
        {
            var top = ColumnQueries.Top(c);
            // Returns the first match; columns without an end are skipped.
            return ColumnQueries.Columns(members).FirstOrDefault(o => o != c && o.End != null
                && Math.Abs(ColumnQueries.Bottom(o) - top) <= LineTolM + 1e-6
                && StructuralLayoutValidator.Dist2(o.Start, c.Start) <= LineTolM);
        }

        /// <summary>The widest gap, along x or y, between the nearest columns of the same
        /// storey either side of <paramref name="c"/> on its line, where that gap exceeds 6 m
        /// while neither part with <paramref name="c"/> in place does. Null when there is
        /// none.</summary>
        private static double? SpanWithout(IReadOnlyList<PlacedMember> members, PlacedMember c)
        {
            var cs = ColumnQueries.Columns(members).Where(o => o != c && o.End != null
                && PlacementCommon.SameStorey(o, c)).ToList();
            double? worst = null;
            foreach (var alongX in new[] { true, false })
            {
                var along = alongX ? new Func<PlacedMember, double>(m => m.Start.X) : m => m.Start.Y;
                var across = alongX ? new Func<PlacedMember, double>(m => m.Start.Y) : m => m.Start.X;
                // A column counts as on c's line when its cross coordinate is within 0.3 m of c's.
                var line = cs.Where(o => Math.Abs(across(o) - across(c)) <= LineTolM).ToList();
                // Columns within 0.05 m of c along the line are neither before nor after it; NaN
                // marks an empty side.
                var before = line.Where(o => along(o) < along(c) - 0.05).Select(along).DefaultIfEmpty(double.NaN).Max();
                var after = line.Where(o => along(o) > along(c) + 0.05).Select(along).DefaultIfEmpty(double.NaN).Min();
                if (double.IsNaN(before) || double.IsNaN(after)) continue;
                var gap = after - before;
                // Only a gap beyond the span that this column splits into parts within it counts.
                if (gap <= 6.0 || Math.Max(along(c) - before, after - along(c)) > 6.0)
                    continue;
                // Keeps the larger of the x and y gaps.
                if (worst is not { } w || gap > w) worst = gap;
            }
            return worst;
        }
    }
}
