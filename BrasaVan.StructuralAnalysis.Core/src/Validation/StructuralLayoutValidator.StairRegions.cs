using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static partial class StructuralLayoutValidator
    {
        private static List<PlanBox> StairParts(StairInfo info)
        {
            if (info == null) return new List<PlanBox>();
            // Outlines with fewer than three points are skipped; runs come first, then landings.
            return (info.Runs ?? new List<StairRun>())
                .Where(r => r.Outline != null && r.Outline.Count >= 3)
                .Select(r => PlanBox.Of(r.Outline))
                .Concat((info.Landings ?? new List<StairLanding>())
                    .Where(l => l.Outline != null && l.Outline.Count >= 3)
                    .Select(l => PlanBox.Of(l.Outline)))
                .ToList();
        }

        #region Plan rectangles

        /// <summary>The region a set of rectangular footprints covers, split back into
        /// rectangles. Extra cut lines inside the bounds split the cells further, and
        /// <paramref name="keep"/> drops any cell the caller does not want.</summary>
        internal static List<PlanBox> Region(
            IReadOnlyList<PlanBox> boxes, Func<double, double, bool> keep = null,
            IEnumerable<double> xs = null, IEnumerable<double> ys = null)
        {
            // Returns early because Min and Max throw on an empty sequence.
            if (boxes.Count == 0) return new List<PlanBox>();
            double x0 = boxes.Min(b => b.MinX), x1 = boxes.Max(b => b.MaxX);
            double y0 = boxes.Min(b => b.MinY), y1 = boxes.Max(b => b.MaxY);
            bool Covered(double x, double y) => boxes.Any(b => b.Contains(x, y)) && (keep == null || keep(x, y));
            // Extra cut lines on or outside the bounds are ignored; only those strictly inside
            // split cells.
            return PlanCells.Of(boxes.SelectMany(b => new[] { b.MinX, b.MaxX }).Concat((xs ?? Enumerable.Empty<double>()).Where(x => x > x0 && x < x1)),
                                boxes.SelectMany(b => new[] { b.MinY, b.MaxY }).Concat((ys ?? Enumerable.Empty<double>()).Where(y => y > y0 && y < y1)),
                                Covered).Rects();
        }

        /// <summary>
        /// The region must not be empty, or Min throws.
        /// </summary>
        internal static PlanBox Bounds(IReadOnlyList<PlanBox> region) => new PlanBox(
            region.Min(b => b.MinX), region.Min(b => b.MinY),
            region.Max(b => b.MaxX), region.Max(b => b.MaxY));

        /// <summary>
        /// Example output: the bounds followed by " in 3 parts" for a three-rectangle region.
        /// </summary>
        internal static string DescribeRegion(IReadOnlyList<PlanBox> region)
            => region.Count == 0 ? "nothing" : Bounds(region).Describe() + (region.Count > 1 ? $" in {region.Count} parts" : "");

        /// <summary>Whether the point is on any of the region's rectangles.</summary>
        internal static bool RegionHolds(IReadOnlyList<PlanBox> region, double x, double y) => region.Any(r =>
            x >= r.MinX - 1e-9 && x <= r.MaxX + 1e-9 && y >= r.MinY - 1e-9 && y <= r.MaxY + 1e-9);

        /// <summary>The outside edges of an area, with the compass point each faces.</summary>
        internal static List<(Vec3 A, Vec3 B, string Side)> RegionEdges(IReadOnlyList<PlanBox> region, double z)
        {
            var edges = new List<(Vec3, Vec3, string)>();
            if (region.Count == 0) return edges;
            // The region is re-gridded on its own edges so that touching rectangles merge before
            // loops are traced.
            var cells = PlanCells.Of(
                region.SelectMany(r => new[] { r.MinX, r.MaxX }),
                region.SelectMany(r => new[] { r.MinY, r.MaxY }),
                (x, y) => region.Any(r => r.Contains(x, y)));
            foreach (var loop in cells.Loops(z))
                for (int i = 0; i < loop.Count; i++)
                {
                    var a = loop[i];
                    var b = loop[(i + 1) % loop.Count];
                    double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                    // Edges shorter than 0.3 m are dropped, so small steps in the outline produce
                    // no sides.
                    if (len < 0.3) continue;
                    // The normal is the edge direction turned clockwise: an edge running along +x
                    // (dx = 1, dy = 0) gives ny = -1, so it faces "south".
                    double nx = dy / len, ny = -dx / len;
                    // A diagonal edge, where both parts of the normal are equal, is named north or
                    // south.
                    string side = Math.Abs(ny) >= Math.Abs(nx) ? ny < 0 ? "south" : "north" : nx > 0 ? "east" : "west";
                    edges.Add((a, b, side));
                }
            return edges;
        }

        /// <summary>How much of a plan line lies at least <paramref name="margin"/> inside
        /// the region in all four directions, sampled every 5 cm along the line.</summary>
        internal static double LengthDeepInside(Vec3 a, Vec3 b, IReadOnlyList<PlanBox> region, double margin)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Dist2(a, b);
            if (len < 1e-9 || region.Count == 0) return 0;
            // One sample per 5 cm, at least one: a 1 m line gives 20 samples at f = 0.025, 0.075,
            // ..., 0.975, so the end points themselves are never tested.
            int steps = Math.Max(1, (int)Math.Ceiling(len / 0.05));
            int deep = 0;
            for (int i = 0; i < steps; i++)
            {
                double f = (i + 0.5) / steps;
                double px = a.X + dx * f, py = a.Y + dy * f;
                // The four offset points may each fall on a different rectangle of the region.
                if (RegionHolds(region, px - margin, py) && RegionHolds(region, px + margin, py)
                    && RegionHolds(region, px, py - margin) && RegionHolds(region, px, py + margin))
                    deep++;
            }
            // Example: 15 of 20 samples deep on a 1 m line gives 0.75 m.
            return len * deep / steps;
        }

        /// <summary>As <see cref="LengthDeepInside(Vec3,Vec3,IReadOnlyList{PlanBox},double)"/>
        /// for a single outline.</summary>
        internal static double LengthDeepInside(Vec3 a, Vec3 b, IReadOnlyList<Vec3> polygon, double margin)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Dist2(a, b);
            if (len < 1e-9 || polygon.Count < 3) return 0;
            int steps = Math.Max(1, (int)Math.Ceiling(len / 0.05));
            int deep = 0;
            for (int i = 0; i < steps; i++)
            {
                double f = (i + 0.5) / steps;
                double px = a.X + dx * f, py = a.Y + dy * f;
                if (PointInPolygon(px - margin, py, polygon) && PointInPolygon(px + margin, py, polygon)
                    && PointInPolygon(px, py - margin, polygon) && PointInPolygon(px, py + margin, polygon))
                    deep++;
            }
            return len * deep / steps;
        }

        /// <summary>
        /// Whether a plan line at level z runs through a void that cuts the slab there, or through
        /// a stair opening within a metre of its top.
        /// </summary>
        internal static bool CrossesVoid(Vec3 a, Vec3 b, double z, IReadOnlyList<VerticalVoid> voids, IEnumerable<PlacedMember> members,
                                 Func<VerticalVoid, List<PlanBox>> stairRegion = null)
        {
            if (voids == null) return false;
            foreach (var v in voids)
            {
                // Near a stair's top the opening is tested even if the void does not cut the slab
                // at this level.
                bool atStairTop = v.Stair != null && Math.Abs(z - v.Stair.TopZ) <= 1.0;
                if (!VoidCutsSlabAt(v, z) && !atStairTop) continue;
                var overlap = v.Stair != null
                    // For a stair only the opening the stair leaves counts, not the
                    // whole of the void's corners.
                    ? LengthDeepInside(a, b, stairRegion?.Invoke(v) ?? StairOpeningRegion(v.Corners, v.Stair, members), 0.35)
                    : LengthDeepInside(a, b, v.Corners, 0.35);
                if (overlap > 0.3) return true;   // a real chord through the void, not a graze
            }
            return false;
        }


        /// <summary>
        /// Hole vertices are included so cell boundaries also follow the edges of slab holes.
        /// </summary>
        private static IEnumerable<double> SlabXs(IEnumerable<PlacedMember> slabs) => slabs
            .SelectMany(s => (s.Outline ?? new List<Vec3>()).Concat(
                (s.Holes ?? new List<List<Vec3>>()).SelectMany(h => h)).Select(p => p.X));

        private static IEnumerable<double> SlabYs(IEnumerable<PlacedMember> slabs) => slabs
            .SelectMany(s => (s.Outline ?? new List<Vec3>()).Concat(
                (s.Holes ?? new List<List<Vec3>>()).SelectMany(h => h)).Select(p => p.Y));

        #endregion

        #region Stairs vs the things that carry them

        /// <summary>
        /// Returns null when the list is missing or too short for the index.
        /// </summary>
        internal static StairInfo StairInfoAt(IReadOnlyList<StairInfo> stairInfo, int index)
            => stairInfo != null && index < stairInfo.Count ? stairInfo[index] : null;

        /// <summary>Whether a column overlaps the height band between
        /// <paramref name="zLo"/> and <paramref name="zHi"/> by more than 10 cm.</summary>
        internal static bool ColumnSpansHeight(PlacedMember c, double zLo, double zHi)
        {
            if (c.Start == null) return false;
            // A column with no end is a single point, so its overlap is never above zero and it
            // never spans a band.
            double lo = c.End == null ? c.Start.Z : Math.Min(c.Start.Z, c.End.Z);
            double hi = c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z);
            // Example: a column from 0 to 3 against a band from 2.8 to 5.6 overlaps by 0.2, which
            // counts.
            double span = Math.Min(hi, zHi) - Math.Max(lo, zLo);
            return span > 0.1;     // a touch over zero is not holding anything up
        }

        /// <summary>The columns that stand through a stair's own storey.</summary>
        internal static List<PlacedMember> StairStoreyColumns(List<PlacedMember> columns, StairInfo info)
            => info == null
                ? columns.Where(c => c.Start != null).ToList()
                : columns.Where(c => ColumnSpansHeight(c, info.BaseZ, info.TopZ)).ToList();

        /// <summary>Whether a beam runs within a metre of its stair's top level; with no
        /// stair known, every beam does.</summary>
        internal static bool BeamAtStairSlabLevel(PlacedMember b, StairInfo info)
            => info == null || (b.Start != null && Math.Abs(b.Start.Z - info.TopZ) <= 1.0);

        /// <summary>
        /// Matches anywhere in the reason, in any case, so "Stairwell trimmer" counts.
        /// </summary>
        internal static bool BeamExplicitlyServesStair(PlacedMember b)
            => !string.IsNullOrWhiteSpace(b.Reason)
               && (b.Reason.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0
                   || b.Reason.IndexOf("landing", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>Whether a stair corner sits on a structural wall, within half its
        /// thickness plus <see cref="StairCornerOnWallM"/>.</summary>
        internal static bool StructuralWallAtCorner(Vec3 corner, IReadOnlyList<WallLine> walls)
            => walls != null && walls.Any(w => w.IsStructural
                && DistanceFromPointToWall(corner, w) <= w.ThicknessM / 2 + StairCornerOnWallM);

        /// <summary>Whether both ends of an edge are carried by the same wall, or by the
        /// same beam at the given level.</summary>
        internal static bool EdgeIsCarried(Vec3 a, Vec3 b, double? z, IReadOnlyList<WallLine> walls, List<PlacedMember> beams,
                                           double reachM = 0.3)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length edge needs no support.
            if (len < 1e-6) return true;
            // Each end is checked a quarter of the way in from it; both points must be
            // within reach of the same support.
            var q1 = new Vec3(a.X + dx * 0.25, a.Y + dy * 0.25, a.Z);
            // Both sample points must lie within reach of the same wall, or the same beam, for the
            // edge to count as carried.
            var q3 = new Vec3(a.X + dx * 0.75, a.Y + dy * 0.75, a.Z);
            // Walls are matched without regard to level or whether they are structural.
            if (walls != null && walls.Any(w =>
                DistanceFromPointToWall(q1, w) <= w.ThicknessM / 2 + reachM
                && DistanceFromPointToWall(q3, w) <= w.ThicknessM / 2 + reachM))
                return true;
            foreach (var beam in beams)
            {
                if (beam.Start == null || beam.End == null) continue;
                // Only the beam's start height is compared; with no level given, a beam at any
                // height may carry the edge.
                if (z.HasValue && Math.Abs(beam.Start.Z - z.Value) > 0.3) continue;
                if (DistanceToSegment(q1, beam.Start, beam.End) <= reachM
                    && DistanceToSegment(q3, beam.Start, beam.End) <= reachM)
                    return true;
            }
            return false;
        }

        /// <summary>The point on any wall closest to a given point, if one lies within
        /// reach.</summary>
        internal static Vec3 NearestWallPoint(Vec3 p, IReadOnlyList<WallLine> walls, double reachM)
        {
            if (walls == null) return null;
            Vec3 best = null;
            double bestD = reachM;
            foreach (var w in walls)
            {
                double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y;
                double len2 = dx * dx + dy * dy;
                if (len2 < 1e-12) continue;
                // The projection parameter is clamped to 0..1, so a point beyond a wall's end is
                // measured to that end.
                double t = Math.Max(0, Math.Min(1, ((p.X - w.A.X) * dx + (p.Y - w.A.Y) * dy) / len2));
                var q = new Vec3(w.A.X + t * dx, w.A.Y + t * dy, p.Z);
                double d = Dist2(p, q);
                // Because the best distance starts at the reach, a wall exactly at the reach still
                // counts; on equal distances the later wall wins.
                if (d <= bestD) { bestD = d; best = q; }
            }
            return best;
        }

        #endregion

        /// <summary>Whether the middle of a stair lies inside one of the building
        /// outlines, or within half a metre of its edge.</summary>
        internal static bool StairIsInsideBuilding(IReadOnlyList<Vec3> corners, List<List<Vec3>> outlines)
        {
            // With no outlines, or no corners, the stair is taken as inside.
            if (outlines.Count == 0 || corners == null || corners.Count == 0) return true;
            // The middle is the plain average of the corners, and it takes the first corner's
            // height.
            var c = new Vec3(corners.Average(p => p.X), corners.Average(p => p.Y), corners[0].Z);
            foreach (var o in outlines)
                if (PointInPolygon(c, o) || DistanceToPolygonEdge(c, o) <= 0.5) return true;
            return false;
        }

        /// <summary>Whether a stair corner lies outside every building outline by more
        /// than 0.3 m.</summary>
        public static bool StairCornerIsOutside(Vec3 corner, List<List<Vec3>> outlines)
        {
            if (outlines.Count == 0) return false;          // no outline: let the other checks speak
            foreach (var o in outlines)
                if (PointInPolygon(corner, o) || DistanceToPolygonEdge(corner, o) <= 0.3) return false;
            return true;
        }
    }
}
