/*
 * Decides whether a column may stand at a given spot, and explains why not when it can't. Every
 * check reads walls, openings, outlines, members, frames, corners and the minimum spacing from a
 * shared PlacementContext. SpotOk tests a new position for an existing column and lets a crowded
 * column move as long as crowding doesn't get worse. NewColumnBlocker runs a stricter ordered list
 * of checks and returns the text of the first one that fails. PoseProblems and the corner helpers
 * score or compare poses, treating a corner as held by any column within 1.2 m of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    internal static class PlacementRules
    {
        /// <summary>
        /// These two reason texts are kept as constants so they can be matched by value against
        /// what NewColumnBlocker returns.
        /// </summary>
        public const string BulgeBlocker = "it would bulge past the facade";
        public const string StairOpeningBlocker = "it would stand in a stair opening";

        /// <summary>
        /// Returns false at the first failed check. The overlap test ignores c itself and columns
        /// on other storeys. The crowding rule compares the candidate pose with c's current pose
        /// rather than requiring zero close neighbours.
        /// </summary>
        public static bool SpotOk(PlacementContext ctx, PlacedMember c, double x, double y, double w, double d, bool requireWall)
        {
            // p is c posed at (x, y) with size w by d, and every later check measures p instead of
            // c.
            var p = ColumnQueries.Probe(c, x, y, w, d);
            if (requireWall && !StructuralLayoutValidator.ColumnStandsInAWall(p, ctx.Walls, 0.05)) return false;
            if (ctx.Ops.Any(o => StructuralLayoutValidator.ColumnConflictsWithOpening(p, x, y, o.Op, o.Host))) return false;
            if (!PlacementCommon.Inside(x, y, ctx.Outlines)) return false;
            if (ColumnQueries.Columns(ctx.Members)
                .Any(o => !ReferenceEquals(o, c) && PlacementCommon.SameStorey(o, c) && PlacementCommon.Overlap(p, x, y, o))) return false;
            // If c now has 2 neighbours closer than the minimum spacing, a spot with 2 passes and
            // a spot with 3 fails.
            if (Crowding(ctx, c, p) > Crowding(ctx, c, c)) return false;
            return !BulgesPastEnvelope(ctx, p);
        }

        /// <summary>
        /// Counts columns other than self that lie closer than MinSpacingM to at's Start, among
        /// those where spacing applies. A spacing of zero or less disables the rule. The 1e-6 slack
        /// keeps a distance exactly at the minimum from counting because of rounding.
        /// </summary>
        public static int Crowding(PlacementContext ctx, PlacedMember self, PlacedMember at)
        {
            if (ctx.MinSpacingM <= 0) return 0;
            var n = 0;
            foreach (var o in ColumnQueries.Columns(ctx.Members))
            {
                if (ReferenceEquals(o, self) || !StructuralLayoutValidator.SpacingApplies(at, o)) continue;
                if (StructuralLayoutValidator.ColumnClearDistance(at, at.Start.X, at.Start.Y, o)
                    < ctx.MinSpacingM - 1e-6) n++;
            }
            return n;
        }

        /// <summary>
        /// Only perimeter walls on p's storey that p stands against are considered. Walls farther
        /// away than half their thickness plus half of p's larger side are skipped.
        /// </summary>
        public static bool BulgesPastEnvelope(PlacementContext ctx, PlacedMember p)
        {
            foreach (var frame in ctx.Frames)
            {
                if (!StructuralLayoutValidator.WallOnColumnStorey(frame.Wall, p)
                    || !StructuralLayoutValidator.IsColumnAgainstWall(p, frame)) continue;
                var local = StructuralLayoutValidator.LocalWallFrame(frame, p, ctx.Outlines);
                if (!local.IsPerimeter) continue;
                var reach = Math.Max(p.WidthM, p.DepthM) * 0.5;
                if (StructuralLayoutValidator.DistanceToWallSegment(p, local) > local.Wall.ThicknessM * 0.5 + reach) continue;
                // For example, a 0.3 m wall, an offset of 0.1 and a half extent of 0.2 give 0.1 +
                // 0.2 − 0.15 = 0.15, which is over the 0.005 tolerance, so p bulges.
                var depth = StructuralLayoutValidator.OffsetFromWall(p, local)
                    + StructuralLayoutValidator.ColumnHalfExtent(p, local.NX, local.NY)
                    - local.Wall.ThicknessM * 0.5;
                if (depth > 0.005) return true;
            }
            return false;
        }

        public static bool NewColumnFits(PlacementContext ctx, PlacedMember p, IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, bool requireWall = true)
            => NewColumnBlocker(ctx, p, stairs, stairInfo, requireWall) == null;

        /// <summary>
        /// Returns null when p fits. The order of the checks decides which reason is reported when
        /// several apply. Unlike SpotOk, it also rejects stair voids and slab openings, ignores
        /// columns stacked at a joint, and applies an absolute spacing limit.
        /// </summary>
        public static string? NewColumnBlocker(PlacementContext ctx, PlacedMember p,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            bool requireWall = true)
        {
            var x = p.Start.X; var y = p.Start.Y;
            if (requireWall && !StructuralLayoutValidator.ColumnStandsInAWall(p, ctx.Walls, 0.05))
                return "no wall of that storey stands there";
            // When no opening conflicts, FirstOrDefault yields the default element, whose Op.Kind
            // is null, so Kind tells a hit from a miss.
            var op = ctx.Ops.FirstOrDefault(o => StructuralLayoutValidator.ColumnConflictsWithOpening(p, x, y, o.Op, o.Host));
            if (op.Op.Kind != null)
                return $"it would stand in a {op.Op.Kind} at ({PlacementCommon.R(op.Op.Centre.X)}, {PlacementCommon.R(op.Op.Centre.Y)})";
            if (!PlacementCommon.Inside(x, y, ctx.Outlines)) return "it would stand outside the building";
            if (PlacementCommon.InStairVoid(p, x, y, stairs, stairInfo, ctx.Members))
                return PlacementRules.StairOpeningBlocker;
            var opening = StructuralLayoutValidator.FloorOpeningUnderColumn(p, ctx.Members, stairs);
            if (opening != null) return "it would stand in an opening of slab " + StructuralLayoutValidator.Tag(opening.Slab);
            foreach (var o in ColumnQueries.Columns(ctx.Members))
            {
                if (!PlacementCommon.SameStorey(o, p) || PlacementCommon.StackedAtAJoint(o, p)) continue;
                if (PlacementCommon.Overlap(p, x, y, o)) return "it would overlap column " + PlacementCommon.Tag(o);
                if (StructuralLayoutValidator.SpacingApplies(p, o) && ctx.MinSpacingM > 0
                    && StructuralLayoutValidator.ColumnClearDistance(p, x, y, o) < ctx.MinSpacingM - 1e-6)
                    return $"it would be {PlacementCommon.R(StructuralLayoutValidator.ColumnClearDistance(p, x, y, o))} m from column {PlacementCommon.Tag(o)}, closer than the minimum spacing {PlacementCommon.R(ctx.MinSpacingM)} m";
            }
            return BulgesPastEnvelope(ctx, p) ? BulgeBlocker : null;
        }

        /// <summary>
        /// Runs the wall-flush and stair-corner checks on a one-column list and counts the
        /// error-severity violations, excluding stair_corner_unsupported.
        /// </summary>
        public static int PoseProblems(PlacementContext ctx, PlacedMember c, IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            var list = new List<LayoutViolation>();
            var one = new List<PlacedMember> { c };
            ColumnWallChecks.FlushWithWalls(one, ctx.Walls, ctx.Outlines, list, stairs, stairInfo, openings);
            StairChecks.CornersSupported(one, stairs, stairInfo, ctx.Walls, ctx.Outlines, PlacementCommon.Slabs(ctx.Members), list);
            return list.Count(x => x.Severity == "error" && x.Code != "stair_corner_unsupported");
        }

        /// <summary>
        /// A wall counts only if its direction cosine with the chosen axis is at least 0.99, about
        /// 8 degrees off at most. Zero-length walls are skipped. The reach is the column's half
        /// extent across the wall normal, plus half the wall thickness, plus 0.05.
        /// </summary>
        public static bool StandsInWallAlong(PlacementContext ctx, PlacedMember c, double x, double y, bool axisX)
        {
            if (ctx.Walls == null) return false;
            var probe = new Vec3(x, y, c.Start.Z);
            foreach (var w in ctx.Walls)
            {
                if (!StructuralLayoutValidator.WallOnColumnStorey(w, c)) continue;
                var dx = w.B.X - w.A.X;
                var dy = w.B.Y - w.A.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-9) continue;
                var along = axisX ? dx / len : dy / len;
                if (Math.Abs(along) < 0.99) continue;
                var reach = StructuralLayoutValidator.ColumnHalfExtent(c, -dy / len, dx / len) + w.ThicknessM * 0.5 + 0.05;
                if (StructuralLayoutValidator.DistanceFromPointToWall(probe, w) <= reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Compares squared distances against a 1.2 m radius. A point 0.9 m off in both x and y is
        /// about 1.27 m away, so it does not reach.
        /// </summary>
        public static bool Reaches(double x, double y, Vec3 corner)
            => (x - corner.X) * (x - corner.X) + (y - corner.Y) * (y - corner.Y) <= 1.2 * 1.2;

        /// <summary>
        /// Returns the corners that c reaches and no other column on its storey reaches, meaning
        /// the corners c alone holds.
        /// </summary>
        public static List<Vec3> CornersHeld(PlacementContext ctx, PlacedMember c)
        {
            var covered = ctx.Corners.Where(k => Reaches(c.Start.X, c.Start.Y, k)).ToList();
            if (covered.Count == 0) return covered;
            var others = ColumnQueries.Columns(ctx.Members)
                .Where(o => !ReferenceEquals(o, c) && PlacementCommon.SameStorey(o, c)).ToList();
            return covered.Where(k => !others.Any(o => Reaches(o.Start.X, o.Start.Y, k))).ToList();
        }

        /// <summary>
        /// True when moving c to (x, y) drops a corner that no other column on its storey reaches.
        /// Those other columns are measured at their current positions.
        /// </summary>
        public static bool LeavesCorner(PlacementContext ctx, PlacedMember c, double x, double y)
        {
            var lost = ctx.Corners.Where(k => Reaches(c.Start.X, c.Start.Y, k) && !Reaches(x, y, k)).ToList();
            if (lost.Count == 0) return false;
            var others = ColumnQueries.Columns(ctx.Members)
                .Where(o => !ReferenceEquals(o, c) && PlacementCommon.SameStorey(o, c)).ToList();
            return lost.Any(k => !others.Any(o => Reaches(o.Start.X, o.Start.Y, k)));
        }

        /// <summary>
        /// Formats each corner as "(x, y)" and joins them with commas, so an empty list yields an
        /// empty string.
        /// </summary>
        public static string CornerAt(List<Vec3> corners) => string.Join(", ",
            corners.Select(k => $"({PlacementCommon.R(k.X)}, {PlacementCommon.R(k.Y)})"));
    }
}
