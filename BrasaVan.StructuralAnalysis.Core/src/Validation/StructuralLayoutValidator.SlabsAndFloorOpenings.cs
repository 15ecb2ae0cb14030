using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static partial class StructuralLayoutValidator
    {
        /// <summary>
        /// A slab matches its floor only when its area is within 2% of the footprint's, each
        /// bounding-box side is within 0.02, and every slab corner lies within 0.02 of the
        /// footprint edge. For a 100 m² footprint the area must fall between 98 and 102 m².
        /// </summary>
        internal static bool SlabMatchesFloor(PlacedMember s, FloorFootprint f)
        {
            double a = Math.Abs(SignedArea(s.Outline)), b = Math.Abs(SignedArea(f.Outline));
            // A footprint with next to no area never matches, so the 2% test never runs against
            // zero.
            if (b < 1e-6 || Math.Abs(a - b) > 0.02 * b) return false;
            return Math.Abs(s.Outline.Min(p => p.X) - f.Outline.Min(p => p.X)) <= 0.02 &&
                   Math.Abs(s.Outline.Max(p => p.X) - f.Outline.Max(p => p.X)) <= 0.02 &&
                   Math.Abs(s.Outline.Min(p => p.Y) - f.Outline.Min(p => p.Y)) <= 0.02 &&
                   Math.Abs(s.Outline.Max(p => p.Y) - f.Outline.Max(p => p.Y)) <= 0.02 &&
                   s.Outline.All(p => DistanceToPolygonEdge(p, f.Outline) <= 0.02);
        }

        // Whether the void cuts a slab at elevation `z`: one that cuts only at its top does so within
        // 0.5 m of that top, any other from just above its base up to its top.
        internal static bool VoidCutsSlabAt(VerticalVoid vd, double z)
        {
            return vd.CutsOnlyTop ? Math.Abs(z - vd.TopZ) <= 0.5 : z > vd.BaseZ + 0.1 && z <= vd.TopZ + 0.5;
        }

        // A staircase well is open through every floor it crosses, from the floor it starts on to the
        // landing it reaches. A stair with no stair info falls back to a void that opens every floor.
        // A shaft runs from its lowest corner up to its declared top, or without end when none is given.
        public static List<VerticalVoid> VoidsFrom(IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StairInfo> stairInfo, IReadOnlyList<List<Vec3>> shafts, IReadOnlyList<double> shaftTopsZ)
        {
            var voids = new List<VerticalVoid>();
            if (stairs != null)
            {
                for (int c = 0; c < stairs.Count; c++)
                {
                    if (stairs[c] == null || stairs[c].Count < 3) continue;
                    var info = StairInfoAt(stairInfo, c);
                    // Only a stair with info cuts just at its top.
                    voids.Add(info != null
                        ? new VerticalVoid(stairs[c], info.BaseZ, info.TopZ, true, $"staircase {c + 1}", info)
                        : new VerticalVoid(stairs[c], double.NegativeInfinity, double.PositiveInfinity, false, $"staircase {c + 1}", null));
                }
            }
            if (shafts != null)
            {
                for (int c = 0; c < shafts.Count; c++)
                {
                    if (shafts[c] == null || shafts[c].Count < 3) continue;
                    // A shaft with no matching top entry runs without end.
                    double topZ = shaftTopsZ != null && c < shaftTopsZ.Count ? shaftTopsZ[c] : double.PositiveInfinity;
                    // The shaft's base is its lowest corner.
                    voids.Add(new VerticalVoid(shafts[c], shafts[c].Min(p => p.Z), topZ, false, $"shaft {c + 1}", null));
                }
            }
            return voids;
        }

        // Whether `s` covers any part of the well `corners`, bearing that out by sampling the void on a
        // grid inset 0.1 m from the well's bounding box. A well that is not axis-aligned is sampled
        // finer, and only at points inside its own outline and clear of its edges.
        internal static bool SlabCoversVoid(PlacedMember s, IReadOnlyList<Vec3> corners)
        {
            if (s.Outline == null || s.Outline.Count < 3) return false;
            bool rotated = !PlanCells.IsRectilinear(corners);
            const double inset = 0.1; // samples stay slightly inside the well's bounding box
            double x0 = corners.Min(p => p.X) + inset, x1 = corners.Max(p => p.X) - inset;
            double y0 = corners.Min(p => p.Y) + inset, y1 = corners.Max(p => p.Y) - inset;
            // A well narrower than 0.2 m in either direction has no inset grid and is never
            // covered.
            if (x1 <= x0 || y1 <= y0) return false;
            const int n = 5;
            int steps = rotated ? 12 : n; // finer when the footprint is not axis-aligned, so the thin corner triangles are sampled
            for (int i = 0; i <= steps; i++)
            {
                for (int j = 0; j <= steps; j++)
                {
                    // This makes 36 samples for an axis-aligned well and 169 for a rotated one.
                    var p = new Vec3(x0 + (x1 - x0) * i / steps, y0 + (y1 - y0) * j / steps, s.ElevationZ);
                    if (rotated && (!PointInPolygon(p, corners) || DistanceToPolygonEdge(p, corners) < 0.1)) continue;
                    // A slab with a closed opening inside it covers none of that opening: floor
                    // openings (lift shafts) are modelled as holed slabs, not as an absence, so
                    // "carries the well" has to exclude its own holes here.
                    if (PointInPolygon(p, s.Outline) && !InAnyHole(s, p)) return true;
                }
            }
            return false;
        }

        // Whether `p` falls in one of the closed openings punched through `slab`.
        internal static bool InAnyHole(PlacedMember slab, Vec3 p)
        {
            return slab.Holes != null && slab.Holes.Any(h => h != null && h.Count >= 3 && PointInPolygon(p, h));
        }

        // Where planned floor openings are. An opening is matched to a slab by the slab's level within
        // 0.3 m rather than by an identical z; a recess hole is sunk into the slab it is cut from and
        // never reported as an opening. Holes that share area with one of the `voids` (the well
        // footprints) belong to that well, not to a lone opening.
        internal static List<FloorOpening> FloorOpeningsAt(IEnumerable<PlacedMember> members, double z, IEnumerable<List<Vec3>> voids = null)
        {
            // On-grade slabs stay in this list so the recess test can see them. Openings are only
            // taken from slabs above grade.
            var all = members.Where(m => m.Type == PlacedMemberType.Slab && m.Outline != null && m.Outline.Count >= 3).ToList();
            var wells = (voids ?? Enumerable.Empty<List<Vec3>>()).Where(p => p != null && p.Count >= 3).ToList();
            var openings = new List<FloorOpening>();
            foreach (var s in all.Where(s => !s.OnGrade && s.Holes != null && Math.Abs(s.ElevationZ - z) <= 0.3))
            {
                foreach (var hole in s.Holes)
                {
                    if (hole == null || hole.Count < 3) continue;
                    if (Slabs.Recesses.RecessedAreas.IsRecessHole(s, hole, all)) continue;
                    if (wells.Any(c => BoxesShareArea(hole, c))) continue; // part of a stair/lift well: a cut through SLABS, handled as a void, not a bearing
                    openings.Add(new FloorOpening(s, hole));
                }
            }
            return openings;
        }

        // Whether the point is in one of `openings` and not also inside some other slab at that level.
        internal static FloorOpening FloorOpeningHolding(IReadOnlyList<FloorOpening> openings, IEnumerable<PlacedMember> members, double x, double y, double marginM = FloorOpeningEdgeTolM)
        {
            if (openings.Count == 0) return null;
            var p = new Vec3(x, y, 0);
            // Only a point deeper than `marginM` inside a hole counts. A point on the rim or
            // within the margin is treated as bearing.
            var hit = openings.FirstOrDefault(o => PointInPolygon(p, o.Hole) && DistanceToPolygonEdge(p, o.Hole) > marginM);
            if (hit == null) return null; // on the edge counts as bearing
            // Another slab at the same level, within 0.3 m, that covers the point means the point
            // has floor under it after all.
            bool bearsOnSlab = members.Any(m => m.Type == PlacedMemberType.Slab && Math.Abs(m.ElevationZ - hit.Slab.ElevationZ) <= 0.3 && SlabCovers(m, x, y));
            return bearsOnSlab ? null : hit;
        }

        // Which opening a column stands in, if any. Checked at every holed floor along the column's
        // full height, since a column may cross several floors.
        internal static FloorOpening FloorOpeningUnderColumn(PlacedMember c, IEnumerable<PlacedMember> members, IEnumerable<List<Vec3>> voids = null)
        {
            if (c.Start == null) return null;
            // The members are materialised once because they are scanned again for every elevation
            // below.
            var all = members as IReadOnlyList<PlacedMember> ?? members.ToList();
            // A column with no end is treated as a point at its start height.
            double lo = c.End == null ? c.Start.Z : Math.Min(c.Start.Z, c.End.Z);
            double hi = c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z);
            // Each holed level within 0.3 m beyond either end of the column is checked once.
            foreach (double z in all.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && m.Holes != null && m.Holes.Count > 0 &&
                                                m.ElevationZ >= lo - 0.3 && m.ElevationZ <= hi + 0.3)
                                    .Select(m => m.ElevationZ).Distinct())
            {
                // Only the column's plan position at its start is tested.
                var hit = FloorOpeningHolding(FloorOpeningsAt(all, z, voids), all, c.Start.X, c.Start.Y, FloorOpeningEdgeTolM);
                if (hit != null) return hit;
            }
            return null;
        }

        // How much of `a`-to-`b` lies in a floor-to-floor opening that nothing else bears on, sampled
        // along the run.
        internal static double LengthInFloorOpenings(Vec3 a, Vec3 b, IReadOnlyList<FloorOpening> openings, IEnumerable<PlacedMember> members, double marginM)
        {
            double length = Dist2(a, b);
            if (length < 1e-9 || openings.Count == 0) return 0;
            int steps = Math.Max(1, (int)Math.Ceiling(length / 0.05));     // 5 cm samples; covers a 0.8 m run in 16
            int hits = 0;
            for (int k = 0; k < steps; k++)
            {
                // Samples sit at the midpoints of equal parts, so the ends are never tested. For a
                // 2 m run there are 40 samples, and 10 hits give 0.5 m.
                double t = (k + 0.5) / steps;
                if (FloorOpeningHolding(openings, members, a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, marginM) != null) hits++;
            }
            return length * hits / steps;
        }

        // Whether a stair member runs over missing floor: more than 0.1 m of its run lies in an
        // opening, with a margin of half its width beyond the edge tolerance.
        internal static bool StandsInFloorOpening(Vec3 a, Vec3 b, double widthM, IReadOnlyList<FloorOpening> openings, IEnumerable<PlacedMember> members)
        {
            // For a 0.3 m wide stair the margin is 0.15 m plus the edge tolerance.
            return LengthInFloorOpenings(a, b, openings, members, widthM * 0.5 + FloorOpeningEdgeTolM) > 0.1;
        }

        private static bool BoxesShareArea(IReadOnlyList<Vec3> a, IReadOnlyList<Vec3> b)
        {
            double ox = Math.Min(a.Max(p => p.X), b.Max(p => p.X)) - Math.Max(a.Min(p => p.X), b.Min(p => p.X));
            double oy = Math.Min(a.Max(p => p.Y), b.Max(p => p.Y)) - Math.Max(a.Min(p => p.Y), b.Min(p => p.Y));
            // Only the bounding boxes are compared, and they must overlap by more than 5 cm in
            // both directions. Boxes that merely touch share no area.
            return ox > 0.05 && oy > 0.05;
        }

        // Whether the slab's stated reason declares it a cantilever.
        internal static bool SlabDeclaresCantilever(PlacedMember s)
        {
            // Any case-insensitive occurrence counts, so "Cantilevered edge" declares one.
            return !string.IsNullOrWhiteSpace(s.Reason) && s.Reason.IndexOf("cantilever", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Whether the structure reaches along the segment from p0 to p1: a structural wall reaching up
        // to the slab, or a beam at the slab's level within 0.5 m, at more than two of six samples.
        internal static bool SlabEdgeCarried(PlacedMember s, Vec3 p0, Vec3 p1, IEnumerable<PlacedMember> beams, IReadOnlyList<WallLine> walls, Func<PlacedMember, bool> beamOk = null)
        {
            int hits = 0;
            // Beams are matched to the slab's level by their start height only.
            var under = beams.Where(b => b.Start != null && b.End != null && Math.Abs(b.Start.Z - s.ElevationZ) <= 0.3 && (beamOk == null || beamOk(b))).ToList();
            // Six samples run from t = 0 to t = 1 and include both ends, so three of them must be
            // carried.
            for (int k = 0; k <= 5; k++)
            {
                double t = k / 5.0;
                var pt = new Vec3(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t, s.ElevationZ);
                bool byWall = walls != null && walls.Any(w => w.IsStructural && WallReachesUpTo(w, s.ElevationZ) && DistanceToSegment(pt, w.A, w.B) <= w.ThicknessM * 0.5 + 0.5);
                bool byBeam = under.Any(b => DistanceToSegment(pt, b.Start, b.End) <= 0.5);
                if (byWall || byBeam) hits++;
            }
            return hits > 2;
        }

        // Why a slab outline is not a footprint a slab can be built from, or null when it is one.
        internal static string SlabBoundaryProblem(PlacedMember s)
        {
            if (s.Outline == null || s.Outline.Count < 3) return "its outline has fewer than 3 points";
            // An outline under 0.05 m² counts as enclosing no area.
            if (Math.Abs(SignedArea(s.Outline)) < 0.05) return "its outline encloses no area";
            if (SelfIntersects(s.Outline)) return "its outline crosses itself";
            if (s.Holes == null) return null;
            for (int o = 0; o < s.Holes.Count; o++)
            {
                var hole = s.Holes[o];
                if (hole == null || hole.Count < 3 || Math.Abs(SignedArea(hole)) < FootprintToleranceM)
                    return $"opening {o + 1} is not a closed region";
                if (SelfIntersects(hole)) return $"opening {o + 1} crosses itself";
                // An opening must overlap the slab's outline somewhere.
                bool inside = hole.Any(p => PointInPolygon(p, s.Outline)) || s.Outline.Any(p => PointInPolygon(p, hole));
                if (!inside) return $"opening {o + 1} lies outside the slab";
            }
            return null;
        }

        // Whether a wall running up from `w`'s own base is carried: a structural wall topping out at
        // that base, or a beam at that level close enough, must be found at four of five samples.
        internal static bool WallAboveIsCarried(WallLine w, double baseZ, IEnumerable<PlacedMember> beams, IReadOnlyList<WallLine> walls)
        {
            int hits = 0;
            var under = beams.Where(b => b.Start != null && b.End != null && Math.Abs(b.Start.Z - baseZ) <= 0.3).ToList();
            for (int k = 0; k < 5; k++)
            {
                // Samples fall at t = 0.1, 0.3, 0.5, 0.7 and 0.9. Needing four hits lets at most
                // one fifth of the run go unsupported.
                double t = (k + 0.5) / 5;
                var pt = new Vec3(w.A.X + (w.B.X - w.A.X) * t, w.A.Y + (w.B.Y - w.A.Y) * t, baseZ);
                // The wall itself is excluded, and a wall with no known top can never carry one
                // above.
                bool byWall = walls.Any(o => !o.Equals(w) && o.IsStructural && !double.IsNaN(o.TopZM) && Math.Abs(o.TopZM - baseZ) <= 0.3 &&
                                             DistanceToSegment(pt, o.A, o.B) <= o.ThicknessM * 0.5 + StairCornerOnWallM);
                // A beam always reaches at least 0.5 m. A 0.8 m thick wall widens this to 0.6 m.
                bool byBeam = under.Any(b => DistanceToSegment(pt, b.Start, b.End) <= Math.Max(w.ThicknessM * 0.5 + 0.2, 0.5));
                if (byWall || byBeam) hits++;
            }
            return hits >= 4;
        }
    }
}
