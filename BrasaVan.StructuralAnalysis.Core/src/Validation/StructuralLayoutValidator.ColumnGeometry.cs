using BrasaVan.StructuralAnalysis.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Geometric checks on a placed storey layout.
    /// </summary>
    public static partial class StructuralLayoutValidator
    {
        /// <summary>
        /// The skewed wall a member runs along, or <c>null</c>: the member must be parallel to the wall
        /// within 3° and both its ends must lie within half the wall's thickness plus
        /// <see cref="StairCornerOnWallM"/> of the wall.
        /// </summary>
        internal static WallLine? SkewedWallAlong(Vec3 s, Vec3 e, IReadOnlyList<WallLine>? walls)
        {
            if (walls == null) return null;
            double dx = e.X - s.X, dy = e.Y - s.Y;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            // A member with zero length in plan has no direction, so it matches no wall.
            if (len < 1e-6) return null;

            foreach (var wall in walls)
            {
                if (!IsSkewed(wall)) continue;
                double wx = wall.B.X - wall.A.X, wy = wall.B.Y - wall.A.Y;
                double wl = Math.Sqrt((wx * wx) + (wy * wy));
                // The cross product over both lengths is |sin| of the angle between the member and
                // the wall. Parallel and anti-parallel runs both pass, up to 3° off.
                if (wl < 1e-6 || Math.Abs((dx * wy) - (dy * wx)) / (len * wl) > Math.Sin(3.0 * Math.PI / 180.0))
                    continue;
                double onFace = (wall.ThicknessM / 2.0) + StairCornerOnWallM;
                if (DistanceToSegment(s, wall.A, wall.B) <= onFace
                    && DistanceToSegment(e, wall.A, wall.B) <= onFace)
                    return wall;
            }
            return null;
        }

        /// <summary>
        /// Whether a member on no plan axis runs along a skewed wall or along a slanted edge of the given loops.
        /// </summary>
        internal static bool SlantAllowed(Vec3 s, Vec3 e, IReadOnlyList<WallLine>? walls, IEnumerable<IReadOnlyList<Vec3>?>? edgeLoops)
            => SkewedWallAlong(s, e, walls).HasValue || SlantedEdgeAlong(s, e, edgeLoops);

        /// <summary>
        /// Whether the member's run lies along a polygon edge that is on neither plan axis
        /// (see <see cref="SlabEdgeLoops"/>).
        /// </summary>
        internal static bool SlantedEdgeAlong(Vec3 s, Vec3 e, IEnumerable<IReadOnlyList<Vec3>?>? loops)
        {
            if (loops == null) return false;
            double dx = e.X - s.X, dy = e.Y - s.Y;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            // A member with zero length in plan has no direction, so it matches no edge.
            if (len < 1e-6) return false;
            double mx = (s.X + e.X) * 0.5, my = (s.Y + e.Y) * 0.5;

            foreach (var pts in loops)
            {
                // Loops with fewer than 3 points are skipped because they have no edges to follow.
                if (pts == null || pts.Count < 3) continue;
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i];
                    var b = pts[(i + 1) % pts.Count];
                    double ex = b.X - a.X, ey = b.Y - a.Y;
                    double el = Math.Sqrt((ex * ex) + (ey * ey));
                    // Edges within 1e-3 m of a plan axis in X or Y are skipped, so only slanted
                    // edges can match.
                    if (el < 1e-6 || Math.Abs(ex) <= 1e-3 || Math.Abs(ey) <= 1e-3) continue;
                    if (Math.Abs((dx * ey) - (dy * ex)) / (len * el) > Math.Sin(3.0 * Math.PI / 180.0)) continue;
                    if (DistanceToSegment(s.X, s.Y, a, b) > 0.4 || DistanceToSegment(e.X, e.Y, a, b) > 0.4)
                        continue;
                    // This is the member's midpoint projected onto the edge, in metres from a. It
                    // must fall within 0.4 m beyond either end of the edge.
                    double t = ((((mx - a.X) * ex) + ((my - a.Y) * ey)) / el);
                    if (t >= -0.4 && t <= el + 0.4) return true;
                }
            }
            return false;
        }

        /// <summary>Slab outer loops plus holes, and any extra loops given.</summary>
        internal static List<IReadOnlyList<Vec3>> SlabEdgeLoops(IEnumerable<PlacedMember> members,
            IEnumerable<IReadOnlyList<Vec3>?>? extra = null)
        {
            var loops = new List<IReadOnlyList<Vec3>>();
            foreach (var s in members.Where(m => m.Type == PlacedMemberType.Slab))
            {
                if (s.Outline != null && s.Outline.Count >= 3) loops.Add(s.Outline);
                if (s.Holes != null) loops.AddRange(s.Holes.Where(h => h != null && h.Count >= 3));
            }
            if (extra != null) loops.AddRange(extra.Where(l => l != null && l.Count >= 3));
            return loops;
        }

        internal static double AngleBetweenDeg(double a, double b)
        {
            // Directions are undirected, so the difference is folded into [0, 90]. For example,
            // 10° and 350° give 340 % 180 = 160, then min(160, 20) = 20.
            double d = Math.Abs(a - b) % 180.0;
            return Math.Min(d, 180.0 - d);
        }

        /// <summary>
        /// A column's in-plan long axis in [0, 180): its yaw, plus 90° when its depth exceeds its width.
        /// </summary>
        internal static double LongAxisDeg(PlacedMember c) => ((c.RotationDeg + (c.WidthM >= c.DepthM ? 0.0 : 90.0)) % 180.0 + 180.0) % 180.0;

        /// <summary>
        /// The walls on a column's storey that the column stands in.
        /// </summary>
        internal static List<WallLine> WallsColumnStandsIn(PlacedMember c, IReadOnlyList<WallLine>? walls)
        {
            var hosts = new List<WallLine>();
            if (walls == null || c.Start == null) return hosts;
            // This is half the column's longer side, so a column wider than the wall still counts
            // as standing in it.
            double tolerance = Math.Max(c.WidthM, c.DepthM) / 2.0;
            foreach (var wall in walls)
            {
                if (!WallOnColumnStorey(wall, c)) continue;
                double dx = wall.B.X - wall.A.X, dy = wall.B.Y - wall.A.Y;
                double len = Math.Sqrt((dx * dx) + (dy * dy));
                if (len < 1e-6) continue;
                // alongT is the distance in metres from A along the wall, and across is the
                // perpendicular distance to the wall's line.
                double alongT = ((c.Start.X - wall.A.X) * dx + (c.Start.Y - wall.A.Y) * dy) / len;
                double across = Math.Abs(((c.Start.X - wall.A.X) * dy) - ((c.Start.Y - wall.A.Y) * dx)) / len;
                // A column counts as standing in the wall when its centre is within the larger of
                // half the wall thickness or half the column's longer side. Along the wall, the
                // ends are extended by half the thickness plus 0.05 m. For example, a 5 m wall 0.2
                // m thick accepts alongT from -0.15 to 5.15.
                if (across <= Math.Max(wall.ThicknessM / 2.0, tolerance)
                    && alongT >= -wall.ThicknessM / 2.0 - 0.05
                    && alongT <= len + wall.ThicknessM / 2.0 + 0.05)
                    hosts.Add(wall);
            }
            return hosts;
        }

        /// <summary>
        /// Whether a beam runs parallel to a skewed (slanted) wall within <paramref name="tolDeg"/>.
        /// </summary>
        internal static bool ParallelToSkewedWall(Vec3 a, Vec3 b, IReadOnlyList<WallLine>? walls, double tolDeg = 3.0)
        {
            if (walls == null) return false;
            double angle = AngleDeg(a, b);
            // This checks angle only. The beam may lie anywhere relative to the wall.
            return walls.Any(w => IsSkewed(w) && AngleBetweenDeg(angle, AngleDeg(w.A, w.B)) <= tolDeg);
        }

        /// <summary>
        /// Normalizes a column's yaw into [0, 180): snaps near-zero to 0, and near-90° to 0 with width
        /// and depth swapped.
        /// </summary>
        internal static void NormalizeRotation(PlacedMember c)
        {
            // The double modulo maps negative yaws into [0, 180). For example, -90.2 gives 89.8,
            // which is within 0.5 of 90, so width and depth swap. Swapping with a 90° turn keeps
            // the same footprint.
            double angle = ((c.RotationDeg % 180.0) + 180.0) % 180.0;
            if (angle < 0.5 || angle > 179.5)
            {
                c.RotationDeg = 0.0;
            }
            else if (Math.Abs(angle - 90.0) < 0.5)
            {
                (c.WidthM, c.DepthM) = (c.DepthM, c.WidthM);
                c.RotationDeg = 0.0;
            }
            else c.RotationDeg = angle;
        }

        internal static bool IsRotated(PlacedMember column)
        {
            // Modulo 90 is used because a rectangle turned by a multiple of 90° is still
            // axis-aligned. The 0.5° band matches the snapping in NormalizeRotation.
            double angle = ((column.RotationDeg % 90.0) + 90.0) % 90.0;
            return angle > 0.5 && angle < 89.5;
        }

        /// <summary>Rectangle corners in plan, counter-clockwise.</summary>
        internal static List<Vec3> ColumnCorners(PlacedMember column, double x, double y)
        {
            // A pure yaw — the validator's corner-column model has no roll/tilt to fold in.
            double theta = column.RotationDeg * Math.PI / 180.0;
            double cos = Math.Cos(theta), sin = Math.Sin(theta);
            double hw = column.WidthM / 2.0, hd = column.DepthM / 2.0;
            return new[] { (-hw, -hd), (hw, -hd), (hw, hd), (-hw, hd) }
                .Select(p => new Vec3(x + p.Item1 * cos - p.Item2 * sin, y + p.Item1 * sin + p.Item2 * cos, 0))
                .ToList();
        }

        /// <summary>
        /// Whether two columns collide. An unrotated pair uses the axis-aligned box test; when either one
        /// is rotated, a separating-axis test over the two corner rectangles (4 edges each).
        /// </summary>
        internal static bool ColumnsOverlap(PlacedMember a, double ax, double ay, PlacedMember b,
            double tolM = 1e-6)
        {
            bool aRotated = IsRotated(a), bRotated = IsRotated(b);
            // Unrotated columns overlap only when they overlap by more than tolM in both X and Y.
            // Faces that only touch do not count.
            if (!aRotated && !bRotated)
                return (a.WidthM + b.WidthM) / 2.0 - Math.Abs(ax - b.Start!.X) > tolM
                    && (a.DepthM + b.DepthM) / 2.0 - Math.Abs(ay - b.Start!.Y) > tolM;

            var ca = ColumnCorners(a, ax, ay);
            var cb = ColumnCorners(b, b.Start!.X, b.Start!.Y);
            foreach (var c in new[] { ca, cb })
            {
                for (int i = 0; i < 4; i++)
                {
                    double nx = -(c[(i + 1) % 4].Y - c[i].Y), ny = c[(i + 1) % 4].X - c[i].X;
                    double len = Math.Sqrt((nx * nx) + (ny * ny));
                    if (len < 1e-12) continue;
                    nx /= len;
                    ny /= len;
                    double minA = ca.Min(p => (p.X * nx) + (p.Y * ny)), maxA = ca.Max(p => (p.X * nx) + (p.Y * ny));
                    double minB = cb.Min(p => (p.X * nx) + (p.Y * ny)), maxB = cb.Max(p => (p.X * nx) + (p.Y * ny));
                    // Each of the 8 axes is an edge normal of one rectangle. A gap or touch of at
                    // most tolM on any axis proves the two are apart. Only when every axis shows
                    // more overlap than tolM do they collide.
                    if (Math.Min(maxA, maxB) - Math.Max(minA, minB) <= tolM) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Given a line (start point <paramref name="p"/> and unit direction) in plan, the parameter along
        /// it just inside the column's footprint — up to 0.05 m past where the line enters it ahead of
        /// <paramref name="p"/>, or before where it leaves it behind <paramref name="p"/> — or null when
        /// the line misses the footprint.
        /// </summary>
        internal static double? LineLandsOnColumn(PlacedMember c, Vec3 p, double ux, double uy)
        {
            // With pad 0, the grown footprint equals the exact one, so the interval comes from the
            // exact footprint only.
            if (!LineThroughColumn(c, p, ux, uy, pad: 0, out double t0, out double t1)) return null;
            // t0 < 0 < t1 when p lies within the footprint: the line stays at p.
            double step = Math.Min(0.05, (t1 - t0) / 2.0);
            // The step is capped at half the chord so the result stays inside thin footprints. For
            // example, t0 = 2 and t1 = 2.06 give a step of 0.03, so 2.03 is returned.
            return t0 >= 0 ? t0 + step : t1 <= 0 ? t1 - step : 0.0;
        }

        /// <summary>
        /// Slab-method intersection of a line against a column's footprint in the column's own plan-local
        /// frame. When the exact footprint is missed, the footprint grown by <paramref name="pad"/> on
        /// each side is tried. Returns the parameter interval, or false when the line misses.
        /// </summary>
        internal static bool LineThroughColumn(PlacedMember c, Vec3 p, double ux, double uy,
            double pad, out double tmin, out double tmax)
        {
            // Localise the line under the column's yaw alone.
            double theta = c.RotationDeg * Math.PI / 180.0;
            double cos = Math.Cos(theta), sin = Math.Sin(theta);
            double px = p.X - c.Start!.X, py = p.Y - c.Start.Y;
            // The offset from the column centre is rotated by -theta into the column frame. In
            // that frame the footprint is the box ±WidthM/2 by ±DepthM/2.
            double lx = (px * cos) + (py * sin), ly = -(px * sin) + (py * cos);
            // The direction is turned the same way, so t stays in the same units as the caller's
            // line.
            double vx = (ux * cos) + (uy * sin), vy = -(ux * sin) + (uy * cos);
            if (Slab(c.WidthM / 2, c.DepthM / 2, out tmin, out tmax)) return true;
            // Otherwise against the footprint grown by pad.
            return Slab(c.WidthM / 2 + pad, c.DepthM / 2 + pad, out tmin, out tmax);

            bool Slab(double hw, double hd, out double lo, out double hi)
            {
                lo = double.NegativeInfinity;
                hi = double.PositiveInfinity;
                foreach ((double o, double d, double half) in new[] { (lx, vx, hw), (ly, vy, hd) })
                {
                    // A line parallel to this pair of faces either misses entirely or is unbounded
                    // along this axis.
                    if (Math.Abs(d) < 1e-12)
                    {
                        if (Math.Abs(o) > half) return false;
                        continue;
                    }
                    double inv = 1.0 / d;
                    double t1 = (-half - o) * inv, t2 = (half - o) * inv;
                    // A negative direction component reverses entry and exit.
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    lo = Math.Max(lo, t1);
                    hi = Math.Min(hi, t2);
                    // If the intervals on the two axes do not overlap, the line passes beside the
                    // footprint.
                    if (lo > hi) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Whether a point lies inside a column's footprint (in its own plan-local frame, like
        /// <see cref="LineThroughColumn"/>) grown by <paramref name="tolM"/>.
        /// </summary>
        internal static bool PointInColumn(PlacedMember column, Vec3 p, double tolM)
        {
            double theta = column.RotationDeg * Math.PI / 180.0;
            double cos = Math.Cos(theta), sin = Math.Sin(theta);
            double px = p.X - column.Start!.X, py = p.Y - column.Start.Y;
            double lx = (px * cos) + (py * sin), ly = -(px * sin) + (py * cos);
            return Math.Abs(lx) <= column.WidthM / 2 + tolM && Math.Abs(ly) <= column.DepthM / 2 + tolM;
        }

        /// <summary>
        /// Only plan distance counts, so columns on any storey match.
        /// </summary>
        internal static bool AnyColumnWithin(List<PlacedMember> columns, Vec3 p, double radiusM)
            => columns.Any(c => c.Start != null && Dist2(c.Start, p) <= radiusM);

        internal static double Dist2(Vec3 a, Vec3 b) => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

        /// <summary>3-D distance.</summary>
        internal static double Dist3(Vec3 a, Vec3 b)
            => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)) + ((a.Z - b.Z) * (a.Z - b.Z)));

        /// <summary>
        /// An empty or blank tag falls back to the lower-case member type.
        /// </summary>
        internal static string Tag(PlacedMember m) => string.IsNullOrWhiteSpace(m.Tag) ? m.Type.ToString().ToLowerInvariant() : m.Tag!;
        /// <summary>
        /// The invariant culture always gives a dot decimal and at most 3 places. For example,
        /// 1.23456 becomes "1.235".
        /// </summary>
        internal static string F(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);
        internal static string F(Vec3 p) => F(p.X) + ", " + F(p.Y) + ", " + F(p.Z);

        internal static bool OpeningOnColumnStorey(WallOpening o, PlacedMember c)
        {
            // Without both ends the storey cannot be told, so the opening is treated as on it.
            if (c.Start == null || c.End == null) return true; // no Z info
            double cMin = Math.Min(c.Start.Z, c.End.Z), cMax = Math.Max(c.Start.Z, c.End.Z);
            // A zero-height column is treated as on every storey.
            if (cMax - cMin < 1e-6) return true;
            if (!double.IsNaN(o.BaseZM) && !double.IsNaN(o.TopZM))
                return Math.Min(cMax, o.TopZM) - Math.Max(cMin, o.BaseZM) > 0.1;
            // When heights are unknown, the opening's centre must lie within 0.1 m of the column's
            // height span.
            return o.Centre.Z >= cMin - 0.1 && o.Centre.Z <= cMax + 0.1;
        }

        /// <summary>
        /// The nearest wall an opening sits in (within half the wall's thickness plus 0.3 m), skipping
        /// walls whose height span does not hold the opening's centre.
        /// </summary>
        internal static WallLine? HostWallOf(WallOpening o, IReadOnlyList<WallLine>? walls)
        {
            WallLine? best = null;
            double bestDist = double.MaxValue;
            if (walls == null) return null;
            foreach (var w in walls)
            {
                // Walls with an unknown base or top are never skipped by height.
                if (!double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                    && (o.Centre.Z < w.BaseZM - 0.1 || o.Centre.Z > w.TopZM + 0.1)) continue;
                double d = DistanceToSegment(o.Centre, w.A, w.B);
                // The strict < keeps the first of two equally near walls.
                if (d < bestDist && d <= w.ThicknessM / 2.0 + 0.3)
                {
                    bestDist = d;
                    best = w;
                }
            }
            return best;
        }

        internal static bool ColumnConflictsWithOpening(PlacedMember c, double x, double y, WallOpening o, WallLine? host)
        {
            // Openings no wider than MinDimensionM are never checked.
            if (o.WidthM <= MinDimensionM || !OpeningOnColumnStorey(o, c)) return false;
            // When HalfXM or HalfYM is not set, half the width is used, which makes a square box.
            double xHalf = o.HalfXM > MinDimensionM ? o.HalfXM : o.WidthM / 2.0;
            double yHalf = o.HalfYM > MinDimensionM ? o.HalfYM : o.WidthM / 2.0;
            if (ColumnHalfExtent(c, 1.0, 0.0) + xHalf - Math.Abs(x - o.Centre.X) > MinDimensionM
                && ColumnHalfExtent(c, 0.0, 1.0) + yHalf - Math.Abs(y - o.Centre.Y) > MinDimensionM)
                return true;
            if (host == null) return false;
            var wall = host.Value;
            double dx = wall.B.X - wall.A.X, dy = wall.B.Y - wall.A.Y;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            if (len < 1e-9) return false;
            dx /= len;
            dy /= len;
            // A column standing in the host wall conflicts when it overlaps the opening along the wall.
            double across = Math.Abs(((x - wall.A.X) * -dy) + ((y - wall.A.Y) * dx));
            // The band is half the wall thickness plus half the column's longer side plus 0.1 m.
            if (across <= wall.ThicknessM / 2.0 + Math.Max(c.WidthM, c.DepthM) / 2.0 + 0.1)
            {
                double along = ((x - o.Centre.X) * dx) + ((y - o.Centre.Y) * dy);
                if (o.WidthM / 2.0 + ColumnHalfExtent(c, dx, dy) - Math.Abs(along) > MinDimensionM) return true;
            }
            // A column outside the wall band can still block a door's swing.
            return ColumnBlocksDoorSwing(c, x, y, o, wall);
        }

        /// <summary>
        /// Depth of a door's leaf swing beyond the wall faces: the door's full width up to
        /// <see cref="CornerColumnToleranceM"/>, half its width beyond that.
        /// </summary>
        internal static double DoorSwingDepthM(WallOpening o) => o.WidthM <= CornerColumnToleranceM ? o.WidthM : o.WidthM / 2.0;

        /// <summary>
        /// Whether a column would sit inside a door's swing path: a rectangle as wide as the door reaching
        /// <see cref="DoorSwingDepthM"/> beyond either face of the host wall, since nothing here knows
        /// which way the door opens. Only doors count.
        /// </summary>
        internal static bool ColumnBlocksDoorSwing(PlacedMember c, double x, double y, WallOpening o, WallLine host)
        {
            // Only a Kind of "door", compared without regard to case, has a swing.
            if (!string.Equals(o.Kind, "door", StringComparison.OrdinalIgnoreCase)) return false;
            double dx = host.B.X - host.A.X, dy = host.B.Y - host.A.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return false;
            dx /= len; dy /= len;
            double perpX = -dy, perpY = dx;

            double along = (x - o.Centre.X) * dx + (y - o.Centre.Y) * dy;
            // across is signed: it is positive on the left of A→B.
            double across = (x - host.A.X) * perpX + (y - host.A.Y) * perpY;
            double colX = ColumnHalfExtent(c, dx, dy), colY = ColumnHalfExtent(c, perpX, perpY);

            double alongHalf = o.WidthM / 2.0, acrossHalf = host.ThicknessM / 2.0;
            double depth = DoorSwingDepthM(o);
            double overlapAlong = Math.Min(along + colX, alongHalf) - Math.Max(along - colX, -alongHalf);
            // The column must overlap the door's width by more than 0.05 m along the wall.
            if (overlapAlong <= 0.05) return false;

            foreach (double side in new double[] { 1.0, -1.0 })
            {
                // One band lies on each face of the wall. For example, a wall 0.2 m thick with a
                // swing depth of 0.9 m gives bands from 0.1 to 1.0 and from -1.0 to -0.1.
                double bandLow = side > 0 ? acrossHalf : -acrossHalf - depth;
                double bandHigh = side > 0 ? acrossHalf + depth : -acrossHalf;
                double overlapAcross = Math.Min(across + colY, bandHigh) - Math.Max(across - colY, bandLow);
                if (overlapAcross > 0.05) return true;
            }
            return false;
        }

        internal static List<FloorFootprint> FloorsOnLevel(IReadOnlyList<FloorFootprint>? floors, double z)
            => floors == null
                ? new List<FloorFootprint>()
                : floors.Where(f => f.Outline != null && f.Outline.Count >= 3
                    && Math.Abs(f.TopZ - z) <= FloorLevelToleranceM).ToList();

        internal static double SharedArea(IReadOnlyList<Vec3> slabOutline, FloorFootprint f)
        {
            // Min and Max need a non-empty slab outline. The floor outline has at least 3 points
            // when it comes from FloorsOnLevel.
            double minX = Math.Max(slabOutline.Min(p => p.X), f.Outline.Min(p => p.X));
            double maxX = Math.Min(slabOutline.Max(p => p.X), f.Outline.Max(p => p.X));
            double minY = Math.Max(slabOutline.Min(p => p.Y), f.Outline.Min(p => p.Y));
            double maxY = Math.Min(slabOutline.Max(p => p.Y), f.Outline.Max(p => p.Y));
            // Bounding boxes that do not overlap share nothing, so the result is 0 with no
            // sampling.
            if (maxX <= minX || maxY <= minY) return 0;
            const int steps = 24;
            int covered = 0;
            for (int i = 0; i < steps; i++)
                for (int j = 0; j < steps; j++)
                {
                    // The sample points are the centres of a 24 × 24 grid over the overlap of both
                    // bounding boxes.
                    var p = new Vec3(minX + (maxX - minX) * (i + 0.5) / steps, minY + (maxY - minY) * (j + 0.5) / steps, 0);
                    // A point inside any of the floor's holes does not count.
                    if (PointInPolygon(p, slabOutline)
                        && PointInPolygon(p, f.Outline)
                        && !(f.Holes != null && f.Holes.Any(h => h != null && h.Count >= 3 && PointInPolygon(p, h))))
                        covered++;
                }
            // The result is the box area times the covered fraction. For example, a 4 × 3 box with
            // 288 of 576 points covered gives 6 m².
            return (maxX - minX) * (maxY - minY) * covered / (steps * steps);
        }
    }
}
