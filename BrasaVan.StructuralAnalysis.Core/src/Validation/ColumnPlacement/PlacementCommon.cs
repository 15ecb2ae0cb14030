using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    // The vocabulary every per-category pass speaks: one reading of the geometry,
    // the shared overlap/clearance gates, and plain grid arithmetic. All dimensions
    // are in METRES.
    internal static class PlacementCommon
    {
        public const double Tol      = 0.05;   // metres, geometry equality tolerance
        public const double AxisTol  = 0.005;  // metres, axis-alignment tolerance
        public const double ExactCopyM = 0.02;     // plain-copy gate (20 mm)
        public const double CopyReachM = 1.0;      // first-storey reach, 1 m
        public const double FinalTurnGainShare = 0.02; // share of saving a move must reach
        public const double RepeatSlideStepM = 0.05;   // repeat-column: pitch step per slide
        /// <summary>
        /// Scaled by 0.6 into the 0.3 m height window that the column-stack tests share.
        /// </summary>
        public const double LevelMergeM = 0.50;        // storeys this close are one floor

        // Only walls are decisions. Slabs stay render geometry and must never become a
        // probe, an outline, a corner point or a room-banner target.
        public static List<PlacedMember> Slabs(List<PlacedMember> m) =>
            m.Where(x => x.Type == PlacedMemberType.Slab).ToList();

        // What each pass must never lift off its candidate spot: every column already
        // committed, every manual move, AND any rotated wall column or jog column.
        public static Func<PlacedMember, bool> LockedBy(ICollection<PlacedMember> keep) =>
            (Func<PlacedMember, bool>)(m =>
                (keep != null && keep.Contains(m)) || IsRotated(m) || WallBeamResolver.IsJogColumn(m));

        // Measured storey floors; elevations within 0.5 m of a kept floor merge into it.
        public static List<double> Levels(IEnumerable<double> elevations)
        {
            var levels = new List<double>();
            // Ascending order keeps the lowest elevation of each cluster. Each new elevation is
            // tested against every kept floor, so merging does not chain: 0.0, 0.3, 0.6 gives 0.0
            // and 0.6. Empty input gives an empty list.
            foreach (var z in elevations.OrderBy(z => z))
                if (!levels.Any(l => Math.Abs(l - z) <= LevelMergeM))
                    levels.Add(z);
            return levels;
        }

        // The column carried from the floor below: its top meets this column's base
        // on the same footprint.
        public static PlacedMember ColumnBelow(PlacedMember c, IReadOnlyList<PlacedMember> members)
        {
            if (c.Start == null || c.End == null) return null;
            double baseZ = Math.Min(c.Start.Z, c.End.Z);
            // The 0.3 m height window (0.6 × LevelMergeM) plus 1e-6 absorbs rounding at the
            // meeting face. The first match in member order wins.
            return members.FirstOrDefault(o =>
                !ReferenceEquals(o, c) &&
                o.Type == PlacedMemberType.Column &&
                o.Start != null && o.End != null &&
                Math.Abs(Math.Max(o.Start.Z, o.End.Z) - baseZ) <= LevelMergeM * 0.6 + 1e-6 &&
                Dist2(o.Start, c.Start) <= 0.3);
        }

        /// <summary>
        /// Finds the column below that stands off this column's footprint rather than under it, or
        /// null when none qualifies.
        /// </summary>
        public static PlacedMember ColumnOffsetBelow(PlacedMember c, IReadOnlyList<PlacedMember> members)
        {
            if (c.Start == null || c.End == null) return null;
            double baseZ = Math.Min(c.Start.Z, c.End.Z);
            var below = members.Where(o =>
                !ReferenceEquals(o, c) &&
                o.Type == PlacedMemberType.Column &&
                o.Start != null && o.End != null &&
                Math.Abs(Math.Max(o.Start.Z, o.End.Z) - baseZ) <= LevelMergeM * 0.6 + 1e-6).ToList();
            // A column already at this footprint carries the spot directly, so no offset column is
            // reported, even when this method is called on its own.
            if (below.Any(o => Dist2(o.Start, c.Start) <= 0.3)) return null;
            // Picks the nearest column within 1.5 and skips any that already has a column standing
            // on its own footprint.
            return below
                .Select(o => (m: (PlacedMember)o, d: Dist2(o.Start, c.Start)))
                .Where(k => k.d <= 1.5 && !ContinuedAbove(k.m, members))
                .OrderBy(k => k.d)
                .Select(k => (PlacedMember)k.m)
                .FirstOrDefault();
        }

        // The column under this spot counts whether it shares this column's footprint
        // or merely stands close to it.
        public static PlacedMember ColumnContinued(PlacedMember c, IReadOnlyList<PlacedMember> members) =>
            ColumnBelow(c, members) ?? ColumnOffsetBelow(c, members);

        // True when another column stands on this column's top at the same footprint,
        // so this column is already carried on upward.
        private static bool ContinuedAbove(PlacedMember c, IReadOnlyList<PlacedMember> members)
        {
            // Both ends are read unchecked, and the only caller passes columns with both set.
            double topZ = Math.Max(c.Start.Z, c.End.Z);
            return members.Any(o =>
                !ReferenceEquals(o, c) &&
                o.Type == PlacedMemberType.Column &&
                o.Start != null && o.End != null &&
                Math.Abs(Math.Min(o.Start.Z, o.End.Z) - topZ) <= LevelMergeM * 0.6 + 1e-6 &&
                Dist2(o.Start, c.Start) <= 0.3);
        }

        // Two columns on ONE footprint that start at different heights and share no
        // more depth than a joint: the pieces of one stacked run rather than a genuine
        // overlap.
        public static bool StackedAtAJoint(PlacedMember a, PlacedMember b)
        {
            // Start is read unchecked. A missing End means no stack.
            if (a.End == null || b.End == null) return false;
            if (Dist2(a.Start, b.Start) > 0.3) return false;
            double az1 = Math.Min(a.Start.Z, a.End.Z), az2 = Math.Max(a.Start.Z, a.End.Z);
            double bz1 = Math.Min(b.Start.Z, b.End.Z), bz2 = Math.Max(b.Start.Z, b.End.Z);
            // Bases within 0.3 m of each other put both columns on one storey, so the pair is a
            // genuine overlap and not a stack.
            if (Math.Abs(az1 - bz1) <= LevelMergeM * 0.6 + 1e-6) return false;
            // A shared depth of at most 0.3 m counts as a joint. For example, 0–3 m and 3–6 m
            // share 0 m and stack, while 0–3 m and 2–5 m share 1 m and are a real overlap.
            return Math.Min(az2, bz2) - Math.Max(az1, bz1) <= LevelMergeM * 0.6 + 2e-6;
        }

        // Two columns belong to the same storey when the second one spans the first
        // one's height, or when both start at one height.
        public static bool SameStorey(PlacedMember a, PlacedMember b)
        {
            // A column with no End is treated as a point at Start.Z.
            double az1 = a.End == null ? a.Start.Z : Math.Min(a.Start.Z, a.End.Z);
            double az2 = a.End == null ? a.Start.Z : Math.Max(a.Start.Z, a.End.Z);
            // The same-start test reads raw Start.Z, not the lower end, within 1 mm.
            return ColumnSpansHeight(b, az1, az2) || Math.Abs(a.Start.Z - b.Start.Z) < 0.001;
        }

        public static string UniqueColumnTag(List<PlacedMember> members, string baseTag)
        {
            string tag = baseTag;
            // Suffixes start at 2, are appended with no separator, and are compared ignoring case.
            // For example, base "C" with "C" and "c2" taken gives "C3". A free base tag is
            // returned unchanged.
            for (int n = 2; members.Any(m => string.Equals(m.Tag, tag, StringComparison.OrdinalIgnoreCase)); n++)
                tag = baseTag + n;
            return tag;
        }

        // Two columns of one storey at one footprint is the only failure. Slab edges
        // are NOT part of it.
        public static bool Overlap(PlacedMember c, double x, double y, PlacedMember o) =>
            ColumnsOverlap(c, x, y, o, 1e-6);

        // Inside the footprint or within 0.5 m of its edge, so an outline that traces
        // its wall centre keeps its band.
        public static bool Inside(double x, double y, List<List<Vec3>> outlines)
        {
            // With no outlines, every point counts as inside.
            if (outlines.Count == 0) return true;
            var p = new Vec3(x, y, 0);
            return outlines.Any(o => PointInPolygon(p, o) || DistanceToPolygonEdge(p, o) <= 0.5);
        }

        public static bool InStairVoid(
            PlacedMember c, double x, double y,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        {
            if (stairs == null) return false;
            // Each axis loses 0.35 m on both sides, so a stair box 0.7 m or narrower in either
            // direction has no void. The test uses the polygon's axis-aligned bounds and strict
            // comparisons.
            const double stairInset = 0.35;    // a centre on a stair EDGE stands against the flight
            for (int i = 0; i < stairs.Count; i++)
            {
                var seg = stairs[i];
                // A stair with fewer than three points has no area and is skipped.
                if (seg == null || seg.Count < 3) continue;
                // Without matching stair info, the stair counts at every height.
                var info = stairInfo != null && i < stairInfo.Count ? stairInfo[i] : null;
                if (info != null && !StructuralLayoutValidator.ColumnSpansHeight(c, info.BaseZ, info.TopZ)) continue;
                bool inVoid =
                    x > seg.Min(p => p.X) + stairInset && x < seg.Max(p => p.X) - stairInset &&
                    y > seg.Min(p => p.Y) + stairInset && y < seg.Max(p => p.Y) - stairInset;
                if (inVoid) return true;
            }
            return false;
        }

        // A column inside a stair's void still clears it when the stair check says the
        // column stands clear of that flight.
        public static bool InStairVoid(
            PlacedMember c, double x, double y,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            IReadOnlyList<PlacedMember> members)
        {
            if (stairs == null) return false;
            var probe = ColumnQueries.Probe(c, x, y);
            for (int i = 0; i < stairs.Count; i++)
            {
                var info = stairInfo != null && i < stairInfo.Count ? stairInfo[i] : null;
                // Each stair is passed alone with its own info, which keeps stair and info indices
                // aligned.
                if (InStairVoid(c, x, y, new[] { stairs[i] }, info == null ? null : new[] { info }) &&
                    !StructuralLayoutValidator.ColumnClearOfStair(probe, info, members))
                    return true;
            }
            return false;
        }

        public static Vec3 NearestOn(WallLine w, Vec3 p)
        {
            double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y;
            double len2 = dx * dx + dy * dy;
            // The projection is clamped to the segment, so a point past an end snaps to that end:
            // A(0,0), B(4,0), p(5,1) gives (4,0). A wall of near-zero length returns A. Z is kept
            // from p.
            double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - w.A.X) * dx + (p.Y - w.A.Y) * dy) / len2));
            return new Vec3(w.A.X + t * dx, w.A.Y + t * dy, p.Z);
        }

        public static string Tag(PlacedMember m) => string.IsNullOrWhiteSpace(m.Tag) ? "column" : m.Tag;
        /// <summary>
        /// Rounds to the millimetre.
        /// </summary>
        public static double R(double v) => Math.Round(v, 3);
    }

    // The geometry every candidate gate reads, built ONCE from a `members` snapshot:
    // the walls, the floor outlines, the wall frames, the openings with their host
    // walls and, on request, the building corners.
    //
    // A directly constructed instance leaves `Members`, `Outlines`, `Frames` and `Ops`
    // null and `Corners` empty; construct through `Create` so every field is filled.
    internal sealed class PlacementContext
    {
        public List<PlacedMember> Members;
        public IReadOnlyList<WallLine> Walls;
        public List<List<Vec3>> Outlines;
        public List<WallFrame> Frames;
        public List<(WallOpening Op, WallLine? Host)> Ops;
        public List<Vec3> Corners = new List<Vec3>();
        public double MinSpacingM;

        // `withCorners` matches only the passes that read building corners; the others
        // skip building them.
        public static PlacementContext Create(
            List<PlacedMember> members,
            IReadOnlyList<WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<WallOpening> openings,
            double minSpacingM,
            bool withCorners = true)
        {
            // Computed once and shared by Outlines and the wall frames.
            var outlines = OutlinesOf(members, realFloorOutlines);
            return new PlacementContext
            {
                Members      = members,
                Walls        = walls,
                Outlines     = outlines,
                MinSpacingM  = minSpacingM,
                Frames       = walls == null || walls.Count == 0
                    ? new List<WallFrame>()
                    : BuildWallFrames(walls, outlines),
                Ops          = OpeningsOf(openings, walls),
                Corners      = withCorners ? BuildingCornerPoints(realFloorOutlines) : new List<Vec3>(),
            };
        }

        // The slab outlines of the snapshot combined with the real floor outlines.
        public static List<List<Vec3>> OutlinesOf(List<PlacedMember> members, IReadOnlyList<List<Vec3>> realFloorOutlines) =>
            CombineOutlines(members.Where(m => m.Type == PlacedMemberType.Slab), realFloorOutlines);

        // Openings that actually cut a wall (a width of ~0 flattens every lintel test),
        // each paired with the wall it cuts.
        public static List<(WallOpening, WallLine?)> OpeningsOf(IReadOnlyList<WallOpening> openings, IReadOnlyList<WallLine> walls) =>
            (openings ?? new List<WallOpening>())
            .Where(o => o.WidthM > 0.0001)
            .Select(o => (o, HostWallOf(o, walls)))
            .ToList();
    }
}
