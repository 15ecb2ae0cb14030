/*
 * Checks how stairs fit the floors above them and the walls, columns and beams around them.
 * StairOpeningRegion picks the slabs near the stair top and passes them to StairOpeningAt.
 * StairOpeningAt gets the plan area the stair needs cleared from StairNeed, which uses
 * RunPartAbove to trim each run to the part above the headroom line, and then measures how much of
 * that area the slabs cover. StairHeadroomUnder samples run and landing surfaces under one slab to
 * find the tightest clearance. The hole-edge helpers find the inner corners of a slab opening and
 * test whether an edge rests on beams or columns; SlabCovers is the shared point-on-slab test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Validates structural layouts and detects potential issues
    /// </summary>
    public static partial class StructuralLayoutValidator
    {
        /// <summary>
        /// 构件标高档位容差（米）。</summary>
        public const double FloorLevelToleranceM = 0.300001;

        /// <summary>
        /// 楼梯洞检查/修复共用常量：梯段上方到楼板底所需的净高（米）。</summary>
        public const double StairHeadroomM = 2.1;

        /// <summary>
        /// 返回坐在楼板上的结构墙：只查最低标高 0.5 米以上的结构墙，
        /// 墙中点 XY 落在某块楼板轮廓内且楼板标高与墙底相差不超过 0.3 米时，返回该墙与该楼板。
        /// </summary>
        internal static IEnumerable<(WallLine Wall, PlacedMember Slab)> WallsStandingOnSlabs(
            IReadOnlyList<WallLine> walls, List<PlacedMember> slabs, IReadOnlyList<double> levels)
        {
            if (walls == null) yield break;
            // With no levels, lowest is negative infinity, so every structural wall with a numeric
            // base passes the height filter below.
            double lowest = levels != null && levels.Count > 0 ? levels.Min() : double.NegativeInfinity;
            foreach (var w in walls)
            {
                if (!w.IsStructural || double.IsNaN(w.BaseZM)) continue;
                // The test is strict: with the lowest level at 0.0, a wall based at 0.5 is skipped
                // and one at 0.6 is kept.
                if (w.BaseZM <= lowest + 0.5) continue; // 底层墙坐基础/地面, 非本项口径
                var mid = new Vec3((w.A.X + w.B.X) * 0.5, (w.A.Y + w.B.Y) * 0.5, w.BaseZM);
                // Only the first matching slab in list order is returned, so a wall yields at most
                // one pair even where slabs overlap.
                var slab = slabs.FirstOrDefault(s => s.Outline != null && s.Outline.Count >= 3 &&
                    Math.Abs(s.ElevationZ - w.BaseZM) <= 0.3 &&
                    PointInPolygon(mid, s.Outline));
                if (slab != null)
                    yield return (w, slab);
            }
        }

        /// <summary>
        /// 返回楼板上需要预留洞的水平投影区域列表：高出净高线的梯段部分与休息板。
        /// 没有梯段或没有任何需求区域时，回退为整个梯板包络。
        /// </summary>
        internal static List<Checks.PlanBox> StairNeed(
            IReadOnlyList<Vec3> corners, StairInfo info, double slabTopZ, double slabThicknessM)
        {
            var bb = Checks.PlanBox.Of(corners);
            // The whole stair box is the fallback whenever no narrower need can be worked out.
            var defaultNeed = new List<Checks.PlanBox> { bb };
            var runs = info?.Runs;
            if (runs == null || runs.Count == 0) return defaultNeed;
            // The clear line is the slab soffit less the headroom; for example, top 6.0 and
            // thickness 0.2 give 6.0 − 0.2 − 2.1 = 3.7. A negative thickness counts as zero.
            double clearLine = slabTopZ - System.Math.Max(slabThicknessM, 0) - StairHeadroomM;
            var landings = (info.Landings ?? new List<StairLanding>()).Where(l => l.Outline != null && l.Outline.Count >= 3).ToList();
            // A run counts only when its top rises above the clear line. A landing counts only
            // when its top is above the clear line and more than 0.3 m below the slab top, so a
            // landing level with the floor is left out.
            var need = runs.Where(r => r.Outline != null && r.Outline.Count >= 3 && r.TopZ > clearLine)
                .Select(r => RunPartAbove(r, clearLine))
                .Concat(landings.Where(l => l.TopZ < slabTopZ - 0.3 && l.TopZ > clearLine)
                    .Select(l => Checks.PlanBox.Of(l.Outline)))
                .Where(b => !b.IsEmpty)
                .ToList();
            if (need.Count == 0)
                return new List<Checks.PlanBox> { bb };
            // The boxes go to Region with no cell predicate and no grid lines.
            return Region(need, null, null, null);
        }

        /// <summary>
        /// Trims a run box to the part above the clear line, assuming height grows linearly along
        /// the straight line from the first to the last path point. For a run from base 3.0 to top
        /// 6.0 along x from 0 to 4 with the clear line at 3.7, t = 0.7 / 3 ≈ 0.233 and clearX ≈
        /// 0.93, so MinX becomes max(bb.MinX, 0.93).
        /// </summary>
        private static Checks.PlanBox RunPartAbove(StairRun run, double clearLine)
        {
            var bb = Checks.PlanBox.Of(run.Outline);
            double dz = run.TopZ - run.BaseZ;
            // If the clear line is at or below the run base, the whole run is above it and its
            // full box is kept.
            if (run.Path == null || run.Path.Count < 2 || dz <= 1e-6 || clearLine <= run.BaseZ)
                return bb;
            var p0 = run.Path[0]; var p1 = run.Path[run.Path.Count - 1];
            double ex = p1.X - p0.X, ey = p1.Y - p0.Y;
            double length = System.Math.Sqrt(ex * ex + ey * ey);
            if (length < 1e-6) return bb;
            double t = (clearLine - run.BaseZ) / dz;
            double clearX = p0.X + ex * t, clearY = p0.Y + ey * t;
            // A run counts as running along X when its Y drift is within 2% of its plan length;
            // the cut keeps the side the run climbs towards.
            if (System.Math.Abs(ey) <= length * 0.02)
            {
                return ex > 0
                    ? new Checks.PlanBox { MinX = System.Math.Max(bb.MinX, clearX), MaxX = bb.MaxX, MinY = bb.MinY, MaxY = bb.MaxY }
                    : new Checks.PlanBox { MinX = bb.MinX, MaxX = System.Math.Min(bb.MaxX, clearX), MinY = bb.MinY, MaxY = bb.MaxY };
            }
            if (System.Math.Abs(ex) <= length * 0.02)
            {
                return ey > 0
                    ? new Checks.PlanBox { MinX = bb.MinX, MaxX = bb.MaxX, MinY = System.Math.Max(bb.MinY, clearY), MaxY = bb.MaxY }
                    : new Checks.PlanBox { MinX = bb.MinX, MaxX = bb.MaxX, MinY = bb.MinY, MaxY = System.Math.Min(bb.MaxY, clearY) };
            }
            // Diagonal runs are not trimmed and keep their full box.
            return bb;
        }

        // 梯顶标高附近（±0.5 米）的楼板。
        internal static List<PlacedMember> SlabsAtStairTop(StairInfo info,
            IEnumerable<PlacedMember> members)
        {
            return members.Where(m =>
                m.Type == PlacedMemberType.Slab &&
                m.Outline != null && m.Outline.Count >= 3 &&
                Math.Abs(m.ElevationZ - info.TopZ) <= 0.5).ToList();
        }

        internal static StairOpeningState StairOpeningAt(
            IReadOnlyList<Vec3> corners, StairInfo info, IReadOnlyList<PlacedMember> slabs)
        {
            // The highest chosen slab sets the floor level; with no slabs the stair top is used,
            // or 0 when info is null.
            double abandonZ = slabs.Count > 0 ? slabs.Max(s => s.ElevationZ) : info?.TopZ ?? 0;
            // Slabs without a positive thickness count as 0.2 m thick.
            double slabThicknessM = slabs.Count > 0
                ? slabs.Max(s => s.ThicknessM > 0 ? s.ThicknessM : 0.2)
                : 0.2;
            var need = StairNeed(corners, info, abandonZ, slabThicknessM);
            double needArea = need.Sum(b => b.Area);
            // Without slabs, the second value is the need area itself and the cell count is zero.
            if (slabs.Count == 0)
                return new StairOpeningState(need, needArea, 0);
            // 楼板对需求区域的覆盖按平面体素口径统计。
            var (coveredArea, fineCells) = PlanCells.Coverage(need,
                StructuralLayoutValidator.SlabXs(slabs), StructuralLayoutValidator.SlabYs(slabs),
                (x, y) => slabs.Any(s => StructuralLayoutValidator.SlabCovers(s, x, y)));
            return new StairOpeningState(need, coveredArea, fineCells);
        }

        internal static List<PlanBox> StairOpeningRegion(IReadOnlyList<Vec3> corners, StairInfo info, System.Collections.Generic.IEnumerable<PlacedMember> members)
        {
            var bb = Checks.PlanBox.Of(corners);
            if (info == null) return new List<PlanBox> { bb };
            var slabs = SlabsAtStairTop(info, members);
            var state = StairOpeningAt(corners, info, slabs);
            // When no slab sits at the stair top or the state demands a cut, the need boxes are
            // returned; otherwise Region gets the stair box and a predicate that is true wherever
            // no chosen slab covers the point.
            if (slabs.Count == 0 || state.MustCut) return state.Need;
            return Region(new[] { bb }, (x, y) => !slabs.Any(s => StructuralLayoutValidator.SlabCovers(s, x, y)),
                StructuralLayoutValidator.SlabXs(slabs), StructuralLayoutValidator.SlabYs(slabs));
        }

        // 梯段/休息板在楼板下方的净高：收集采样点，返回最低净高与其平面范围；无采样点时返回 null。
        internal static HeadroomShort StairHeadroomUnder(StairInfo info, PlacedMember slab)
        {
            // The soffit is the slab top less its thickness, or less 0.2 when the thickness is not
            // positive.
            double cTop = slab.ElevationZ, cSoffit = cTop - (slab.ThicknessM > 0 ? slab.ThicknessM : 0.2);
            var hits = new List<(double X, double Y, double Util)>();
            foreach (var run in info.Runs ?? new List<StairRun>())
            {
                if (run.Outline == null || run.Outline.Count < 3) continue;
                // The local function ask, defined below, adds the covered points and their surface
                // heights to hits.
                ask(run.Outline, (x, y) => RunSurfaceZ(run, x, y));
            }
            // 休息板是水平平台，表面标高即其顶面
            foreach (var landing in info.Landings ?? new List<StairLanding>())
            {
                if (landing.Outline == null || landing.Outline.Count < 3) continue;
                ask(landing.Outline, (a, b) => landing.TopZ);
            }
            // Null means no sampled point of any run or landing lies under the slab.
            if (hits.Count == 0) return null;
            // Clearance is soffit minus the highest sampled surface; a soffit at 5.8 over a
            // highest point at 4.0 gives 1.8. The reported box bounds the hits, padded by 0.05 m.
            double gap = 0.05, worst = hits.Max(h => h.Util);
            return new HeadroomShort(cSoffit - worst, worst, new PlanBox(
                hits.Min(h => h.X) - gap, hits.Min(h => h.Y) - gap,
                hits.Max(h => h.X) + gap, hits.Max(h => h.Y) + gap));

            // Samples the outline on a 0.2 m grid and keeps the surface height of every point the
            // slab covers above it.
            void ask(List<Vec3> outline, Func<double, double, double> surfaceZ)
            {
                const double step = 0.2;
                // Samples sit at cell centres: an outline spanning x from 0 to 1 is sampled at
                // 0.1, 0.3, 0.5, 0.7 and 0.9.
                for (double x = outline.Min(p => p.X) + step / 2; x < outline.Max(p => p.X); x += step)
                    for (double y = outline.Min(p => p.Y) + step / 2; y < outline.Max(p => p.Y); y += step)
                    {
                        if (!PointInPolygon(x, y, outline) || !SlabCovers(slab, x, y)) continue;
                        double z = surfaceZ(x, y);
                        if (!double.IsNaN(z)) hits.Add((x, y, z));
                    }
            }
        }
        /// <summary>
        /// Finds the path segment nearest to the point, converts the projected point to a distance
        /// along the path, and interpolates linearly from BaseZ to TopZ over the total path length.
        /// Returns NaN when the path has fewer than two points or no length.
        /// </summary>
        private static double RunSurfaceZ(StairRun run, double x, double y)
        {
            var path = run.Path;
            if (path == null || path.Count < 2) return double.NaN;
            double total = 0.0, cum = 0.0, bestT = 0.0, bestD = double.MaxValue;
            for (int i = 0; i < path.Count - 1; i++) total += Dist2(path[i], path[i + 1]);
            if (total < 1e-9) return double.NaN;
            for (int i = 0; i < path.Count - 1; i++)
            {
                var a = path[i]; var b = path[i + 1];
                double sx = b.X - a.X, sy = b.Y - a.Y, len2 = sx * sx + sy * sy;
                double dsq = Math.Sqrt(len2);
                // Zero-length segments add nothing to the running distance and are skipped.
                if (len2 < 1e-12) continue;
                double t = Math.Max(0.0, Math.Min(1.0, ((x - a.X) * sx + (y - a.Y) * sy) / len2));
                double ex = a.X + sx * t - x, ey = a.Y + sy * t - y;
                double dd = ex * ex + ey * ey;
                // The comparison is strict, so when two segments are equally near the earlier one
                // wins.
                if (dd < bestD) { bestD = dd; bestT = cum + dsq * t; }
                cum += dsq;
            }
            return run.BaseZ + (run.TopZ - run.BaseZ) * bestT / total;
        }

        // 梯板角点向梯板内侧偏移 0.2 米后，是否落在梯顶楼板覆盖范围内。
        internal static bool StairCornerUnderSlab(
            Vec3 corner, IReadOnlyList<Vec3> stairCorners, StairInfo info, IEnumerable<PlacedMember> members)
        {
            var bb = Checks.PlanBox.Of(stairCorners);
            // Each coordinate moves 0.2 m towards the box centre; a corner exactly on the midline
            // moves in the positive direction.
            double x = corner.X + (corner.X <= (bb.MinX + bb.MaxX) * 0.5 ? 0.2 : -0.2);
            double y = corner.Y + (corner.Y <= (bb.MinY + bb.MaxY) * 0.5 ? 0.2 : -0.2);
            return SlabsAtStairTop(info, members).Any(s => SlabCovers(s, x, y));
        }

        // 点在楼板轮廓内且不在任何板洞内。
        internal static bool SlabCovers(PlacedMember s, double x, double y)
        {
            if (s.Outline == null || s.Outline.Count < 3) return false;
            var p = new Vec3(x, y, s.ElevationZ);
            // Z is set to the slab elevation so that the hole test compares points at the slab's
            // own height.
            return PointInPolygon(p, s.Outline) && !InAnyHole(s, p);
        }

        // 洞口多边形的内凹角（转向与洞整体绕向相反的顶点），返回 (角点, 前一点, 后一点)。
        internal static List<(Vec3 Corner, Vec3 H, Vec3 W)> OpeningInnerCorners(System.Collections.Generic.IReadOnlyList<Vec3> hole)
        {
            var acute = new List<(Vec3 Corner, Vec3 H, Vec3 W)>();
            // The sign of the signed area gives the hole's winding. A vertex whose turn has the
            // opposite sign is re-entrant, so a plain rectangle returns no corners.
            double hornOutSign = SignedArea(hole);
            for (int h = 0; h < hole.Count; h++)
            {
                var prev = hole[(h + hole.Count - 1) % hole.Count];
                var pv = hole[h];
                var next = hole[(h + 1) % hole.Count];
                double cross = (pv.X - prev.X) * (next.Y - pv.Y) - (pv.Y - prev.Y) * (next.X - pv.X);
                // Collinear vertices give a cross product near zero and are not kept.
                if (cross * hornOutSign < -1e-9)
                    acute.Add((pv, prev, next));
            }
            return acute;
        }

        // 点 p 相对内凹角的两条邻边均不在反向一侧（带 -0.05 容差）。
        internal static bool OnSlabSideOfCorner(
            Vec3 p, (Vec3 A, Vec3 B, Vec3 P) k)
        {
            // Dot product of the vector from corner A to v with the vector from A to p. Tuple
            // items match by position, so B and P receive the neighbouring vertices before and
            // after the corner.
            double DOT(Vec3 v) =>
                ((v.X - k.A.X) * (p.X - k.A.X) + (v.Y - k.A.Y) * (p.Y - k.A.Y));
            return DOT(k.B) > -0.05 && DOT(k.P) > -0.05;
        }

        // 洞边 a-b（须为轴向边）在五个采样点处均有梁或柱支承时返回 true。
        internal static bool LedgeOnBeam(
            PlacedMember s, Vec3 a, Vec3 b, System.Collections.Generic.IReadOnlyList<Vec3> hole,
            System.Collections.Generic.IReadOnlyList<PlacedMember> beams, System.Collections.Generic.IReadOnlyList<PlacedMember> columns = null)
        {
            // An edge is axis-aligned when its ends differ by less than 1 mm across one axis.
            bool alongX = Math.Abs(b.Y - a.Y) < 0.001;
            if (!alongX && Math.Abs(b.X - a.X) >= 0.001) return false; // 非轴向边
            // The edge start must lie on the slab side of at least one inner corner of the hole.
            if (!OpeningInnerCorners(hole).Any(k => OnSlabSideOfCorner(a, k))) return false;
            double edge = alongX ? a.Y : a.X;
            double Across(Vec3 p) => (alongX ? p.Y : p.X) - edge;
            double Along(Vec3 p) => alongX ? p.X : p.Y;
            // 沿该边的承重梁与承重柱: beams at the slab's level, parallel to the edge and at most
            // MaxOpeningLedgeM off its line
            var longM = beams.Where(m => Math.Abs(m.Start.Z - s.ElevationZ) <= FloorLevelToleranceM && Math.Abs(Across(m.Start)) <= MaxOpeningLedgeM &&
                Math.Abs(Across(m.Start) - Across(m.End)) <= 0.2 && Math.Abs(Along(m.Start) - Along(m.End)) >= 0.1).ToList();
            // Columns qualify by type and by a start-to-end Dist2 of at most 0.2; only the start's
            // position along the edge is compared below.
            var colM = (columns ?? new List<PlacedMember>()).Where(m => m.Start != null && m.End != null && Dist2(m.Start, m.End) <= 0.2 &&
                m.Type == PlacedMemberType.Column).ToList();
            int N = 5;
            for (int i = 0; i < N; i++)
            {
                // Samples sit at 0.1, 0.3, 0.5, 0.7 and 0.9 of the edge, never on its ends. Every
                // sample needs a beam running past it, or a column start, within 0.12 m along the edge.
                double t = (i + 0.5) / N;
                // The sample's coordinate along the edge, for example a.X + 0.3 × (b.X − a.X) for
                // the second sample of an X edge.
                double at = alongX ? a.X + (b.X - a.X) * t : a.Y + (b.Y - a.Y) * t;
                // A beam supports the sample when the sample falls within its extent along the
                // edge, stretched by 0.12 m at each end.
                bool supported = longM.Any(m => Math.Min(Along(m.Start), Along(m.End)) - 0.12 <= at && at <= Math.Max(Along(m.Start), Along(m.End)) + 0.12) ||
                    colM.Any(m => Math.Abs((alongX ? m.Start.X - at : m.Start.Y - at)) <= 0.12);
                if (!supported) return false; // 该采样点下无梁/柱支承
            }
            return true;
        }

        // 柱截面不与梯段/休息板平面重叠，且柱顶标高处楼板的洞不含柱截面探测点时返回 true。
        internal static bool ColumnClearOfStair(
            PlacedMember c, StairInfo info, System.Collections.Generic.IEnumerable<PlacedMember> members)
        {
            var parts = StairParts(info);
            // A column with no start point, or a stair without runs or landings, is never treated
            // as clear.
            if (c.Start == null || parts.Count == 0) return false;
            double hx = ColumnHalfExtent(c, 1, 0), hy = ColumnHalfExtent(c, 0, 1);
            // The footprint is shrunk by 0.02 m before a strict overlap test, which allows a small
            // margin at the stair edges.
            var foot = new PlanBox(c.Start.X - hx, c.Start.Y - hy, c.Start.X + hx, c.Start.Y + hy).Shrunk(0.02);
            if (parts.Any(p2 => Math.Min(p2.MaxX, foot.MaxX) > Math.Max(p2.MinX, foot.MinX) && Math.Min(p2.MaxY, foot.MaxY) > Math.Max(p2.MinY, foot.MinY)))
                return false;
            double top = ColumnTopZ(c);
            // The probes are the four corners of the section shrunk by 0.1 m, plus the column
            // centre.
            var inner = new PlanBox(c.Start.X - hx, c.Start.Y - hy, c.Start.X + hx, c.Start.Y + hy).Shrunk(0.1);
            var probes = new[] {
                (inner.MinX, inner.MinY), (inner.MinX, inner.MaxY), (inner.MaxX, inner.MinY), (inner.MaxX, inner.MaxY),
                (c.Start.X, c.Start.Y)
            };
            // Only slabs within FloorLevelToleranceM of the column top are checked; one probe
            // inside any of their holes makes the column not clear.
            return !members.Any(s => s.Type == PlacedMemberType.Slab && s.Holes != null && Math.Abs(s.ElevationZ - top) <= FloorLevelToleranceM && probes.Any(q => InAnyHole(s, new Vec3(q.Item1, q.Item2, s.ElevationZ))));
        }
    }
}
