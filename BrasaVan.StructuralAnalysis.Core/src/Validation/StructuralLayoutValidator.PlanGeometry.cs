/*
 * Plan geometry behind the column-support check. It picks which floor outlines count, samples a
 * column's footprint at eight points, and measures how far each point lies outside those outlines
 * and outside the walls on the column's storey. It also answers whether a point at a given level
 * is covered by a slab, a floor footprint or a real floor outline. FootprintOutsideM leads the
 * chain: FootprintPoints feeds it, PointInPolygon and DistanceToPolygonEdge test outlines, and
 * OutsideWallFootprintM tests walls. The remaining helpers work on X and Y only and build new
 * lists rather than changing their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// 建模合法性检查 / 布置初审:框架柱须落在已建构件支撑出来的楼面上。
    /// 本部分为平面几何计算(幅员、墙体、多边形、线段),纯计算,不改动元素。
    /// </summary>
    public static partial class StructuralLayoutValidator
    {
        /// <summary>
        /// 楼面幅员轮廓:优先取楼层幅员中有效(≥3 点)的轮廓;没有时取有效的真实楼面轮廓;
        /// 两者都没有时返回 fallback。
        /// </summary>
        internal static List<List<Vec3>> BuildingOutlines(IReadOnlyList<FloorFootprint> floors,
                                                          IReadOnlyList<List<Vec3>> realFloorOutlines,
                                                          List<List<Vec3>> fallback)
        {
            // A null floor list is treated as empty. Outlines with fewer than 3 points are dropped
            // because they enclose no area.
            var outlines = (floors ?? Array.Empty<FloorFootprint>())
                .Where(f => f.Outline != null && f.Outline.Count >= 3)
                .Select(f => f.Outline).ToList();
            // Storey footprints win outright: real outlines are looked at only when no footprint
            // has a usable outline.
            if (outlines.Count > 0) return outlines;
            var real = (realFloorOutlines ?? Array.Empty<List<Vec3>>())
                .Where(o => o != null && o.Count >= 3).ToList();
            // If neither source yields an outline, the caller's fallback is returned as is, even
            // if it is null or empty.
            return real.Count > 0 ? real : fallback;
        }

        /// <summary>
        /// 楼板构件轮廓(≥3 点)与附加轮廓(≥3 点)合并。
        /// </summary>
        internal static List<List<Vec3>> CombineOutlines(IEnumerable<PlacedMember> slabs,
                                                         IReadOnlyList<List<Vec3>> extra)
        {
            // Slabs must not be null. Extra outlines may be null and are then skipped.
            var all = slabs.Where(s => s.Outline != null && s.Outline.Count >= 3)
                .Select(s => s.Outline).ToList();
            if (extra != null) all.AddRange(extra.Where(o => o != null && o.Count >= 3));
            return all;
        }

        /// <summary>
        /// 柱足平面 8 个采样点(4 角 + 4 边中点),按 rotationDeg 绕柱心旋转,标高为 z。
        /// </summary>
        internal static IEnumerable<Vec3> FootprintPoints(double x, double y, double w, double d,
                                                         double z, double rotationDeg = 0)
        {
            // Half width and half depth in the column's local axes, before rotation.
            double hx = w * 0.5, hy = d * 0.5;
            // Converts degrees to radians once, so all eight points share the same cosine and
            // sine.
            double a = rotationDeg * Math.PI / 180.0, cos = Math.Cos(a), sin = Math.Sin(a);
            foreach (var (px, py) in new[] {
                (-hx, -hy), (hx, -hy), (hx, hy), (-hx, hy), // 4 角
                (0, -hy), (hx, 0), (0, hy), (-hx, 0),       // 4 边中点
            })
            {
                // Standard 2D rotation about the column centre. For example, w=0.6, d=0.4 and
                // rotationDeg=90 move the local corner (-0.3,-0.2) to (x+0.2, y-0.3).
                yield return new Vec3(x + px * cos - py * sin, y + px * sin + py * cos, z);
            }
        }

        /// <summary>
        /// 柱足超出幅员的最大距离(m)。落在任一幅员内或贴边容差内的采样点不计;
        /// 否则贴上同层某根墙体(含半厚)也不计;其余取到幅员边界与墙体外缘的最近距离。
        /// 返回全部采样点中的最大值;没有幅员时返回 0。
        /// </summary>
        internal static double FootprintOutsideM(PlacedMember c, double x, double y, double w, double d,
                                                List<List<Vec3>> outlines,
                                                IReadOnlyList<WallLine> walls)
        {
            // With no outlines there is nothing to be outside of, so the column counts as fully
            // supported.
            if (outlines == null || outlines.Count == 0) return 0;

            // 只取与本柱同层的墙线
            List<WallLine> storeyWalls = walls?.Where(wl => WallOnColumnStorey(wl, c)).ToList()
                                         ?? new List<WallLine>();

            // Every sample point uses the column's start Z. A missing start falls back to level 0.
            double floor = c.Start?.Z ?? 0;   // 柱足标高=楼层零标高
            // Stays 0 when every sample point is supported, so a return of 0 means the whole
            // footprint passed.
            double worst = 0;
            foreach (var pt in FootprintPoints(x, y, w, d, floor, c.RotationDeg))
            {
                // 幅员覆盖:贴边容差内视为落在幅员上
                bool inside = outlines.Any(o => PointInPolygon(pt, o)
                                             || DistanceToPolygonEdge(pt, o) <= FootprintToleranceM);
                // The tolerance band catches points lying on or just past an edge, where the ray
                // test alone may flip either way.
                if (inside) continue;
                // 幅员外:贴上同层墙体(容差内)也算有支撑
                if (storeyWalls.Any(wl => OutsideWallFootprintM(pt, wl, storeyWalls) <= FootprintToleranceM))
                    continue;
                // For an unsupported point, the gap to the nearest outline boundary is taken
                // first.
                double nearest = outlines.Min(o => DistanceToPolygonEdge(pt, o));
                // The wall gap is folded in only when storey walls exist, since Min on an empty
                // list would throw.
                if (storeyWalls.Count > 0)
                    nearest = Math.Min(nearest, storeyWalls.Min(wl => OutsideWallFootprintM(pt, wl, storeyWalls)));
                // The result is the largest gap over the eight samples, not their sum or average.
                worst = Math.Max(worst, nearest);
            }
            return worst;
        }

        /// <summary>
        /// 点到单根墙体(中线两侧各半厚)外缘的距离,落在墙体内为 0。
        /// 墙端与同层另一墙线相接时,沿墙方向外扩半厚。
        /// </summary>
        internal static double OutsideWallFootprintM(Vec3 p, WallLine wl, IReadOnlyList<WallLine> storeyWalls)
        {
            // Walls are modelled as a centreline A→B widened by half the thickness on each side.
            double dx = wl.B.X - wl.A.X, dy = wl.B.Y - wl.A.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // For a zero-length wall, the distance to its centre point minus half the thickness is
            // used.
            if (len < 1e-9) return DistanceToSegment(p, wl.A, wl.B) - wl.ThicknessM * 0.5;
            double ux = dx / len, uy = dy / len, half = wl.ThicknessM * 0.5;
            // s is measured from A along the unit direction, so s in [0, len] lies beside the
            // wall.
            double s = (p.X - wl.A.X) * ux + (p.Y - wl.A.Y) * uy;   // 点沿墙的投影长度
            // Positive t is to the left of A→B. Only its absolute value matters below.
            double t = -(p.X - wl.A.X) * uy + (p.Y - wl.A.Y) * ux;  // 点到墙线的有符号垂距
            // An end that meets another wall is pushed out by half the thickness, so the solid
            // corner square at an L or T junction also counts as wall.
            double lo = CornerExtended(wl.A) ? -half : 0.0;         // 相接的墙端外扩半厚
            double hi = len + (CornerExtended(wl.B) ? half : 0.0);
            // Gap along the wall beyond the possibly extended ends, or 0 within them.
            double along = s < lo ? lo - s : (s > hi ? s - hi : 0.0);
            double across = Math.Max(0.0, Math.Abs(t) - half);
            // Combines both gaps as a distance to a rectangle. For a wall from (0,0) to (4,0), 0.2
            // thick with no junctions, point (5,0.3) gives along=1 and across=0.2, about 1.02 m.
            return Math.Sqrt(along * along + across * across);

            // 墙端是否与同层另一墙线相接(距离不超过半厚)
            bool CornerExtended(Vec3 end) =>
                storeyWalls != null && storeyWalls.Any(o => !Equals(o, wl)
                                                         && DistanceToSegment(end, o.A, o.B) <= half);
        }

        /// <summary>
        /// 标高 z 处点 (x, y) 是否被楼面覆盖:true 覆盖(落在外圈内且不在开孔内);
        /// false 附近有楼面数据但都不覆盖;null 附近没有任何楼面数据。
        /// </summary>
        internal static bool? FloorAtLevelCovers(double x, double y, double z, double reach,
                                                 IEnumerable<PlacedMember> members,
                                                 IReadOnlyList<List<Vec3>> realFloorOutlines,
                                                 IReadOnlyList<FloorFootprint> floors)
        {
            // p is shared with the local InsideWithHoles below.
            var p = new Vec3(x, y, z);
            bool considered = false;
            // Slabs qualify only within 0.3 m of level z and within reach of p in plan.
            foreach (var s in members.Where(s =>
                         s.Outline != null && s.Outline.Count >= 3
                         && Math.Abs(s.ElevationZ - z) <= 0.3
                         && DistToPoly(p, s.Outline) <= reach))
            {
                // A nearby slab at this level counts as floor data even if it does not cover p.
                // That is what turns a null into false.
                considered = true;
                // The first covering source returns at once. Slabs are tried before footprints,
                // and footprints before real outlines.
                if (InsideWithHoles(s.Outline, s.Holes)) return true;
            }
            // Floor footprints carry their level in TopZ.
            foreach (var s in (floors ?? new List<FloorFootprint>()).Where(f =>
                         Math.Abs(f.TopZ - z) <= 0.3
                         && DistToPoly(p, f.Outline) <= reach))
            {
                considered = true;
                if (InsideWithHoles(s.Outline, s.Holes)) return true;
            }
            // Real outlines carry no level and no holes. They are filtered only by point count and
            // by reach.
            foreach (var o in (realFloorOutlines ?? new List<List<Vec3>>()).Where(o =>
                         o != null && o.Count >= 3 && DistToPoly(p, o) <= reach))
            {
                considered = true;
                if (InsideWithHoles(o, null)) return true;
            }
            // Three states: true when covered, false when nearby data at this level covers
            // nothing, null when there is nothing nearby at all.
            return considered ? false : (bool?)null;

            // 点是否在外圈内且不落在任一开孔内
            bool InsideWithHoles(IReadOnlyList<Vec3> outline, IEnumerable<IReadOnlyList<Vec3>> holes)
            {
                // A hole takes away coverage only when p is inside the outer outline and also
                // inside a hole with at least 3 points.
                if (outline == null || !PointInPolygon(p, outline)) return false;
                return holes == null || !holes.Any(h => h != null && h.Count >= 3
                                                      && PointInPolygon(p, h));
            }
        }

        /// <summary>射线法判点在闭合多边形内部。</summary>
        public static bool PointInPolygon(Vec3 p, IReadOnlyList<Vec3> poly)
        {
            // Casts a horizontal ray toward +X and flips the flag at each edge crossing. An odd
            // count means inside.
            bool inside = false;
            // j trails i by one, wrapping to the last vertex, so the closing edge is included
            // without repeating the first point. An empty polygon returns false.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
                // The half-open test (greater than on one end only) counts a vertex on the ray
                // once, not twice.
                bool cross = (yi > p.Y) != (yj > p.Y)
                             && p.X < (xj - xi) * (p.Y - yi) / ((yj - yi) == 0 ? 1e-12 : (yj - yi)) + xi;
                if (cross) inside = !inside;
            }
            return inside;
        }

        /// <summary>点到闭合多边形边界的最短距离,给贴边容差判定用。</summary>
        public static double DistanceToPolygonEdge(Vec3 p, IReadOnlyList<Vec3> poly)
        {
            // An empty polygon returns double.MaxValue, which never passes a tolerance check.
            double best = double.MaxValue;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                best = Math.Min(best, DistanceToSegment(p, poly[j], poly[i]));
            return best;
        }

        /// <summary>点到有限线段的最短平面距离。</summary>
        internal static double DistanceToSegment(Vec3 p, Vec3 a, Vec3 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            if (len2 < 1e-18) return Dist2(p, a); // 退化成点

            // u is the projection of p onto a→b as a fraction of its length: 0 at a, 1 at b.
            double u = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            // Clamping makes points beyond either end measure to that endpoint rather than to the
            // infinite line.
            u = Math.Max(0, Math.Min(1, u));  // clamp 到线段范围内
            double px = a.X + u * dx, py = a.Y + u * dy;
            return Math.Sqrt((p.X - px) * (p.X - px) + (p.Y - py) * (p.Y - py));
        }

        /// <summary>
        /// Shoelace formula: half the sum of cross products of consecutive vertices. It is positive
        /// for counterclockwise order; the unit square (0,0),(1,0),(1,1),(0,1) gives 1.
        /// </summary>
        internal static double SignedArea(IReadOnlyList<Vec3> poly)
        {
            double a = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                a += poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
            return a * 0.5;
        }

        /// <summary>两线段是否相交(共线且有重叠也算相交)。自交判定用。</summary>
        internal static bool SegmentsIntersect(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
        {
            // Cross values within eps are treated as zero, so near-collinear points do not produce
            // a false crossing.
            const double eps = 1e-9;
            double d1 = Cross(a, b, c), d2 = Cross(a, b, d);
            double d3 = Cross(c, d, a), d4 = Cross(c, d, b);
            // A proper crossing needs each segment's endpoints strictly on opposite sides of the
            // other's line.
            if (((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps)) &&
                ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps))) return true;
            // Otherwise only collinear overlap counts. A segment merely touching the other at one
            // endpoint returns false.
            return Math.Abs(d1) <= eps && Math.Abs(d2) <= eps && CollinearOverlap(a, b, c, d);
        }

        /// <summary>共线的两线段是否在投影轴上有真实重叠。</summary>
        private static bool CollinearOverlap(Vec3 a, Vec3 b, Vec3 c, Vec3 d)
        {
            // Projects onto the dominant axis of a→b, so vertical segments are compared by Y
            // instead of collapsing to one X.
            bool alongX = Math.Abs(b.X - a.X) >= Math.Abs(b.Y - a.Y);
            double s0 = alongX ? a.X : a.Y, s1 = alongX ? b.X : b.Y;
            double t0 = alongX ? c.X : c.Y, t1 = alongX ? d.X : d.Y;
            double lo = Math.Max(Math.Min(s0, s1), Math.Min(t0, t1));
            double hi = Math.Min(Math.Max(s0, s1), Math.Max(t0, t1));
            // The overlap must exceed 1e-6, so collinear segments sharing only an endpoint do not
            // count.
            return hi - lo > 1e-6;
        }

        /// <summary>闭合多边形是否自交(相邻边共端点不算)。</summary>
        internal static bool SelfIntersects(IReadOnlyList<Vec3> poly)
        {
            // Checks every pair of edges, which is quadratic in the vertex count. A triangle has
            // only adjacent pairs and returns false.
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Edge 0 and the closing edge n-1 also share a vertex, so they are skipped
                    // like any neighbours.
                    if (j == i + 1 || (i == 0 && j == n - 1)) continue; // 相邻边
                    if (SegmentsIntersect(poly[i], poly[(i + 1) % n], poly[j], poly[(j + 1) % n])) return true;
                }
            }
            return false;
        }

        /// <summary>线段 p0→p1 落在轴对齐矩形 [minX,maxX]×[minY,maxY] 内的长度(Liang-Barsky 裁剪)。</summary>
        internal static double SegmentLengthInsideBox(Vec3 p0, Vec3 p1, double minX, double minY,
                                                      double maxX, double maxY)
        {
            // Liang-Barsky: the segment is p0 + t·(dx,dy) for t in [0,1], narrowed by each box
            // side in turn.
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double tEnter = 0, tExit = 1;
            foreach (var (pv, qv) in new[] {
                (-dx, p0.X - minX), (dx, maxX - p0.X),
                (-dy, p0.Y - minY), (dy, maxY - p0.Y),
            })
            {
                // A segment parallel to this side is either wholly outside it (return 0) or
                // unaffected by it.
                if (Math.Abs(pv) < 1e-12)
                {
                    if (qv < 0) return 0; // 与该边平行且在外侧
                }
                else
                {
                    double r = qv / pv;
                    // When pv is negative the segment enters across this side, so r can only raise
                    // tEnter. When positive it exits, so r can only lower tExit.
                    if (pv < 0)
                    {
                        if (r > tExit) return 0;
                        if (r > tEnter) tEnter = r;
                    }
                    else
                    {
                        if (r < tEnter) return 0;
                        if (r < tExit) tExit = r;
                    }
                }
            }
            // The kept fraction is scaled by the full length. For example, (-1,0.5)→(3,0.5) in the
            // box [0,2]×[0,1] keeps t from 0.25 to 0.75, giving 2 m.
            return tExit <= tEnter ? 0 : (tExit - tEnter) * Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>多边形中转角超过 25° 的顶点。</summary>
        internal static List<Vec3> PolygonCorners(IReadOnlyList<Vec3> poly)
        {
            var corners = new List<Vec3>();
            if (poly == null || poly.Count < 3) return corners;
            // cos25 is about 0.906. A turn sharper than 25° has a smaller cosine between the
            // incoming and outgoing edges.
            double cos25 = Math.Cos(25 * Math.PI / 180.0); // 转角不超过 25° 的不算角
            for (int i = 0; i < poly.Count; i++)
            {
                // Indices wrap, so the first and last vertices are tested as corners too.
                Vec3 prev = poly[(i - 1 + poly.Count) % poly.Count], cur = poly[i], next = poly[(i + 1) % poly.Count];
                double ax = cur.X - prev.X, ay = cur.Y - prev.Y, bx = next.X - cur.X, by = next.Y - cur.Y;
                double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                if (la < 1e-9 || lb < 1e-9) continue; // 退化边不算角
                // A square's vertices give cos 0 and count as corners. A midpoint on a straight
                // edge gives 1 and is skipped.
                double cos = (ax * bx + ay * by) / (la * lb);
                if (cos < cos25) corners.Add(cur);
            }
            return corners;
        }

        /// <summary>点是否落在任一洞口的外包矩形(四周外扩 marginM)内。</summary>
        internal static bool AtVoid(Vec3 p, IEnumerable<IReadOnlyList<Vec3>> voids, double marginM = 0.3) =>
            voids != null && voids.Any(v => v != null && v.Count >= 3
                && p.X >= v.Min(q => q.X) - marginM && p.X <= v.Max(q => q.X) + marginM
                && p.Y >= v.Min(q => q.Y) - marginM && p.Y <= v.Max(q => q.Y) + marginM);

        /// <summary>各轮廓角点的并集,相距小于 0.05m 的只保留一个。</summary>
        internal static List<Vec3> BuildingCornerPoints(IEnumerable<IReadOnlyList<Vec3>> outlines)
        {
            // The 0.05 m match is tested on each axis separately, and the first point found is
            // kept.
            var all = new List<Vec3>();
            if (outlines == null) return all;
            foreach (var o in outlines)
                foreach (var c in PolygonCorners(o))
                    if (!all.Any(p => Math.Abs(p.X - c.X) < 0.05 && Math.Abs(p.Y - c.Y) < 0.05))
                        all.Add(c);
            return all;
        }

        /// <summary>坐标排序后按容差聚类,返回各簇的均值与成员数(由柱中心坐标聚出轴网线)。</summary>
        internal static List<(double pos, int count)> AxisLines(IEnumerable<double> values, double clusterTolM)
        {
            // Sorting makes each cluster a contiguous run. An empty input returns an empty list.
            var s = values.OrderBy(x => x).ToList();
            var lines = new List<(double, int)>();
            int i = 0;
            while (i < s.Count)
            {
                int j = i;
                double sum = 0;
                // Membership is measured from the first value of the run, so a cluster spans at
                // most clusterTolM. For example, 0, 0.05, 0.1, 6 with tolerance 0.1 gives (0.05,
                // 3) and (6, 1).
                while (j < s.Count && s[j] - s[i] <= clusterTolM) { sum += s[j]; j++; }
                lines.Add((sum / (j - i), j - i));
                i = j;
            }
            return lines;
        }

        /// <summary>墙端点集的凸包(Andrew 单调链)。</summary>
        internal static List<Vec3> ConvexHullOfWallEnds(IReadOnlyList<WallLine> walls)
        {
            // Wall ends closer than 1e-6 on both axes are merged first, so shared junction points
            // appear once.
            var pts = new List<Vec3>();
            foreach (var w in walls)
                foreach (var p in new[] { w.A, w.B })
                    if (!pts.Any(q => Math.Abs(q.X - p.X) < 1e-6 && Math.Abs(q.Y - p.Y) < 1e-6))
                        pts.Add(p);
            if (pts.Count < 3) return null; // 不足 3 个不同端点,无凸包
            // Sorting by X, then Y, is what the monotone chain needs. Running HalfHull on the
            // reversed list builds the opposite chain.
            var sorted = pts.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            var half = HalfHull(sorted);
            sorted.Reverse();  // 复用 HalfHull 求另一半凸包
            var other = HalfHull(sorted);
            // The last point of each chain is the first point of the other, so it is removed to
            // avoid duplicates when they are joined.
            half.RemoveAt(half.Count - 1);
            other.RemoveAt(other.Count - 1);
            var hull = half.Concat(other).ToList();
            // If the joined chains still have fewer than 3 points, no hull is returned.
            return hull.Count >= 3 ? hull : null;
        }

        /// <summary>
        /// Walks the sorted points, popping the last kept point while Turn on the last two kept
        /// points and p is not positive, so only strict turns remain.
        /// </summary>
        private static List<Vec3> HalfHull(List<Vec3> sorted)
        {
            var h = new List<Vec3>();
            foreach (var p in sorted)
            {
                while (h.Count >= 2 && Turn(h[h.Count - 2], h[h.Count - 1], p) <= 0) h.RemoveAt(h.Count - 1);
                h.Add(p);
            }
            return h;
        }

        /// <summary>
        /// 柱截面沿方向 (dirX,dirY) 的半宽(米):宽沿柱局部 X、深沿柱局部 Y,按 RotationDeg 旋转。
        /// </summary>
        internal static double ColumnHalfExtent(PlacedMember column, double dirX, double dirY)
        {
            // A zero direction has no defined extent, so the larger half-dimension is returned.
            double len = Math.Sqrt(dirX * dirX + dirY * dirY);
            if (len < 1e-9) return Math.Max(column.WidthM, column.DepthM) * 0.5;

            double x = dirX / len, y = dirY / len;
            // Rotates the unit direction by minus RotationDeg into the column's local frame, where
            // WidthM lies along X.
            if (Math.Abs(column.RotationDeg) > 1e-9)
            {
                double a = column.RotationDeg * Math.PI / 180.0; // 旋转角转弧度
                double cos = Math.Cos(a), sin = Math.Sin(a);
                double rx = x * cos + y * sin;
                double ry = -x * sin + y * cos;
                (x, y) = (rx, ry);
            }
            // Support function of a rectangle: for a 0.6×0.4 column and direction (1,1), 0.707×0.3
            // + 0.707×0.2 gives about 0.354 m.
            return Math.Abs(x) * column.WidthM * 0.5 + Math.Abs(y) * column.DepthM * 0.5;
        }

        /// <summary>
        /// A wall is skewed when it moves more than 1 mm in both X and Y, meaning it is not
        /// parallel to either axis.
        /// </summary>
        internal static bool IsSkewed(WallLine w) =>
            Math.Abs(w.B.X - w.A.X) > 1e-3 && Math.Abs(w.B.Y - w.A.Y) > 1e-3;

        /// <summary>
        /// Folds a direction into [0,180) degrees, so opposite directions match. For example, -90
        /// becomes 90 and 180 becomes 0.
        /// </summary>
        internal static double AngleDeg(Vec3 a, Vec3 b)
        {
            double ang = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;
            return (ang % 180.0 + 180.0) % 180.0;
        }
    }
}
