using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static partial class StructuralLayoutValidator
    {
        /// <summary>
        /// For a column against an interior wall, picks the face of the wall
        /// where the column's plan is more hidden in the storey wall bodies.
        /// When both faces hide it about equally, or the wall is a perimeter
        /// wall, the plain target offset is kept.
        /// </summary>
        internal static double TargetOffsetFromWall(PlacedMember c,
            WallFrame f, IReadOnlyList<WallLine> walls)
        {
            double keep = TargetOffsetFromWall(c, f);
            if (f.IsPerimeter || walls == null || walls.Count == 0
                || c.Start == null) return keep;
            // travel is the column's half-extent across the wall less half the wall thickness. At
            // ±travel the column's back face lies flush with one wall face and the column projects
            // past the other. Example: a 0.4 m column on a 0.2 m wall gives travel 0.1. Centred at
            // +0.1, it spans −0.1..0.3, covering the whole wall and projecting 0.2 m on the
            // outward side.
            double travel = (ColumnHalfExtent(c, f.NX, f.NY) * 2 - f.Wall.ThicknessM) * 0.5;
            // When the column is as thick as the wall, both faces give the same position, so there
            // is nothing to choose.
            if (Math.Abs(travel) < MinDimensionM) return keep;
            double now = OffsetFromWall(c, f);
            // +travel is the face on the outward-normal side and −travel is the other face.
            double onCore = Attachment(travel);
            double offCore = Attachment(-travel);
            // Shares move in steps of 1/256, so a difference of 5 samples or fewer counts as a
            // tie. This threshold must stay equal to the one in InteriorSidesTie.
            if (Math.Abs(onCore - offCore) < 0.02) return keep;
            // The result is an absolute offset from the wall centre line, not a shift from the
            // column's current position.
            return onCore > offCore ? travel : -travel;

            // Moves the column centre only along the wall normal, by (target − now). Its position
            // along the wall is unchanged.
            double Attachment(double target) => HiddenShare(c,
                c.Start.X + (target - now) * f.NX,
                c.Start.Y + (target - now) * f.NY,
                c.WidthM, c.DepthM, walls);
        }

        /// <summary>
        /// True if moving the column to either face of its governing interior
        /// wall hides the same share of its plan in the storey wall bodies.
        /// </summary>
        internal static bool InteriorSidesTie(
            PlacedMember c, WallFrame f,
            IReadOnlyList<WallLine> walls)
        {
            if (f.IsPerimeter || walls == null || walls.Count == 0
                || c.Start == null) return false;
            // Unlike TargetOffsetFromWall, there is no minimum-travel guard here. A travel near
            // zero probes the same point twice and reports a tie.
            double travel = (ColumnHalfExtent(c, f.NX, f.NY) * 2 - f.Wall.ThicknessM) * 0.5;
            double now = OffsetFromWall(c, f);
            // Uses the same 0.02 tie threshold as TargetOffsetFromWall.
            return Math.Abs(Attachment(travel) - Attachment(-travel)) < 0.02;

            double Attachment(double target) => HiddenShare(c,
                c.Start.X + (target - now) * f.NX,
                c.Start.Y + (target - now) * f.NY,
                c.WidthM, c.DepthM, walls);
        }

        /// <summary>
        /// Signed distance of a column centre along the wall's outward normal
        /// from the wall centre line (positive = outside the building).
        /// </summary>
        internal static double OffsetFromWall(PlacedMember c, WallFrame f) =>
            (c.Start.X - f.Wall.A.X) * f.NX + (c.Start.Y - f.Wall.A.Y) * f.NY;

        /// <summary>
        /// True if another column lined up with this one (same X for a wall
        /// whose normal runs along X, same Y for one along Y) is governed by
        /// a perimeter wall.
        /// </summary>
        internal static bool IsOnExteriorColumnLine(PlacedMember c,
            WallFrame interiorWall, List<PlacedMember> columns,
            IReadOnlyList<WallLine> walls, List<List<Vec3>> outlines)
        {
            if (walls == null || walls.Count == 0) return false;
            // A normal component above 0.99 means the wall is within about 8° of a model axis.
            bool alongX = Math.Abs(interiorWall.NX) > 0.99;
            bool alongY = Math.Abs(interiorWall.NY) > 0.99;
            // Walls that run at a slant have no shared column line, so they never count.
            if (!alongX && !alongY) return false;
            List<WallFrame> frames = null;
            foreach (PlacedMember other in columns)
            {
                if (ReferenceEquals(other, c) || other.Start == null) continue;
                double d = alongX
                    ? Math.Abs(other.Start.X - c.Start.X)
                    : Math.Abs(other.Start.Y - c.Start.Y);
                // Columns count as lined up when they are within 0.02 m on the shared coordinate.
                if (d > 0.02) continue;
                // Frames are built lazily, only once a lined-up column is found. Most calls then
                // never pay for building them.
                if (frames == null)
                {
                    frames = BuildWallFrames(walls, outlines);
                }
                // With no frames no column can be governed, so the remaining columns need not be
                // checked.
                if (frames.Count == 0) return false;
                if (GoverningWalls(other, frames, outlines).Any(g => g.IsPerimeter)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the column stands against the wall: its centre lies
        /// within its larger half-extent plus 0.6 m of the wall segment, and
        /// within half the wall thickness plus its full extent plus 0.3 m of
        /// the wall line.
        /// </summary>
        internal static bool IsColumnAgainstWall(PlacedMember c, WallFrame f)
        {
            double along = DistanceToWallSegment(c, f);
            double offset = OffsetFromWall(c, f);
            double onNormal = Math.Max(c.WidthM, c.DepthM) * 0.5;
            // Example: a 0.4 x 0.6 column on a 0.2 m wall gives onNormal 0.3. It is against the
            // wall within 0.9 m along the segment and 0.1 + 0.6 + 0.3 = 1.0 m across it.
            return along <= onNormal + 0.6 && Math.Abs(offset)
                <= f.Wall.ThicknessM * 0.5 + onNormal * 2 + 0.3;
        }

        /// <summary>
        /// True when this wall governs the column: it is on the storey the
        /// column stands in, the column stands against it, and it is not a
        /// lower wall that ends short of the column's top beside its bay.
        /// </summary>
        internal static bool GovernsColumn(PlacedMember c, WallFrame f)
        {
            return WallOnColumnStorey(f.Wall, c) && IsColumnAgainstWall(c, f)
                && !LowerWallButting(c, f.Wall);
        }

        /// <summary>
        /// True when the wall tops out more than 0.3 m below the column's top
        /// and the column's extent along the wall does not overlap the wall
        /// segment.
        /// </summary>
        internal static bool LowerWallButting(
            PlacedMember c, WallLine w)
        {
            // The column top is the higher of its two ends, so the order of its ends does not
            // matter.
            if (c.Start == null || c.End == null || double.IsNaN(w.TopZM)
                || w.TopZM >= Math.Max(c.Start.Z, c.End.Z) - 0.3) return false;
            double ux = w.B.X - w.A.X, uy = w.B.Y - w.A.Y;
            double wl = Math.Sqrt(ux * ux + uy * uy);
            if (wl < 1e-9) return false;
            ux /= wl;
            uy /= wl;
            double s0 = (c.Start.X - w.A.X) * ux + (c.Start.Y - w.A.Y) * uy;
            double half = ColumnHalfExtent(c, ux, uy);
            // This is the overlap of the column's span along the wall, [s0 − half, s0 + half],
            // with the segment [0, wl]. Example: wl 3, s0 3.2, half 0.2 gives min(3.4, 3) −
            // max(3.0, 0) = 0, so the column only butts the wall's end.
            double inBay = Math.Min(s0 + half, wl) - Math.Max(s0 - half, 0);
            return inBay <= 0.001;
        }

        /// <summary>
        /// Plan distance from the column centre to the nearest point of the
        /// wall segment; <see cref="double.MaxValue"/> for a degenerate wall.
        /// </summary>
        internal static double DistanceToWallSegment(PlacedMember c, WallFrame f)
        {
            double px = c.Start.X - f.Wall.A.X, py = c.Start.Y - f.Wall.A.Y;
            double dx = f.Wall.B.X - f.Wall.A.X, dy = f.Wall.B.Y - f.Wall.A.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-12) return double.MaxValue;
            // Clamping t makes a point beyond either end measure to that endpoint.
            double t = Math.Max(0, Math.Min(1, (px * dx + py * dy) / len2));
            double ex = px - t * dx, ey = py - t * dy;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        internal static List<WallFrame> GoverningWalls(
            PlacedMember c, List<WallFrame> frames,
            List<List<Vec3>> outlines)
        {
            // Perimeter walls sort ahead of interior walls, then walls sort nearest first. A
            // perimeter wall therefore wins over a closer interior wall.
            List<WallFrame> nearby = frames.Where(f => GovernsColumn(c, f))
                .Select(f => LocalWallFrame(f, c, outlines))
                .OrderBy(f => f.IsPerimeter ? 0 : 1)
                .ThenBy(f => Math.Abs(OffsetFromWall(c, f))).ToList();
            var picked = new List<WallFrame>();
            foreach (WallFrame f in nearby)
            {
                // A column is governed by at most two walls.
                if (picked.Count == 2) break;
                // Normals within about 26° of each other, in either sense, count as the same
                // direction. The second wall picked is therefore always a cross wall, as at a
                // corner.
                bool sameLine = picked.Any(g =>
                    Math.Abs(g.NX * f.NX + g.NY * f.NY) > 0.9);
                if (!sameLine) picked.Add(f);
            }
            return picked;
        }

        /// <summary>
        /// The wall's frame at the point of the wall nearest the column: the
        /// outward normal of the outline edge there when one is found, and
        /// otherwise a frame probed on both sides of the wall.
        /// </summary>
        internal static WallFrame LocalWallFrame(WallFrame f,
            PlacedMember c, List<List<Vec3>> outlines)
        {
            if (outlines.Count == 0 || c.Start == null) return f;
            double dx = f.Wall.B.X - f.Wall.A.X, dy = f.Wall.B.Y - f.Wall.A.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 < 1e-12) return f;
            double len = Math.Sqrt(len2);
            double s = Math.Max(0,
                Math.Min(1, ((c.Start.X - f.Wall.A.X) * dx + (c.Start.Y - f.Wall.A.Y) * dy) / len2));
            // The probe point is the nearest point on the segment, taken at the column's base
            // height.
            var at = new Vec3(f.Wall.A.X + s * dx, f.Wall.A.Y + s * dy, c.Start.Z);
            if (TryOutlineEdgeOutward(f.Wall, at, outlines, out double nx, out double ny))
                return new WallFrame(f.Wall, nx, ny, true);
            // (−dy, dx)/len is the left-hand unit normal. The probe distance reaches 0.35 m beyond
            // each wall face.
            return ProbedFrame(f.Wall, at, -dy / len, dx / len,
                f.Wall.ThicknessM * 0.5 + 0.35, outlines);
        }

        /// <summary>
        /// Walls are compared by the identity of their endpoint objects, so a copy with equal
        /// coordinates is a different wall.
        /// </summary>
        internal static bool IsSameWall(WallFrame a, WallFrame b) =>
            ReferenceEquals(a.Wall.A, b.Wall.A) && ReferenceEquals(a.Wall.B, b.Wall.B);

        /// <summary>
        /// True when the wall has no stated heights, or its top reaches to
        /// within 0.3 m of <paramref name="z"/> and its base lies at least
        /// 0.5 m below it.
        /// </summary>
        internal static bool WallReachesUpTo(WallLine w, double z) =>
            double.IsNaN(w.BaseZM) || double.IsNaN(w.TopZM)
            || (w.TopZM >= z - 0.3 && w.BaseZM <= z - 0.5);

        /// <summary>
        /// True when the wall runs up the storey the column stands in: its
        /// height range overlaps the column's by at least half the column's
        /// height, capped at 1 m. A wall without stated heights, or a column
        /// without both ends or without height, always counts.
        /// </summary>
        internal static bool WallOnColumnStorey(WallLine w,
            PlacedMember c)
        {
            if (double.IsNaN(w.BaseZM) || double.IsNaN(w.TopZM)
                || c.Start == null || c.End == null) return true;
            double zMin = Math.Min(c.Start.Z, c.End.Z);
            double zMax = Math.Max(c.Start.Z, c.End.Z);
            double span = zMax - zMin;
            if (span < 1e-6) return true;
            // Example: a column from 0 to 3.0 needs min(1.5, 1) = 1 m of overlap. A wall from 2.5
            // to 6 overlaps only 0.5 m and so belongs to the storey above.
            return Math.Min(zMax, w.TopZM) - Math.Max(zMin, w.BaseZM)
                >= Math.Min(0.5 * span, 1.0);
        }

        internal static double DistanceFromPointToWall(Vec3 p, WallLine w) =>
            DistanceToSegment(p, w.A, w.B);

        /// <summary>
        /// True when the column sits on a wall: within the wall's half
        /// thickness plus the column's own half-extent across it plus the
        /// tolerance, on the storey it belongs to.
        /// </summary>
        internal static bool ColumnStandsInAWall(PlacedMember c,
            IReadOnlyList<WallLine> walls, double tolM)
        {
            if (c.Start == null || walls == null) return false;
            foreach (var w in walls)
            {
                if (!WallOnColumnStorey(w, c)) continue;
                double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y;
                double wl = Math.Sqrt(dx * dx + dy * dy);
                if (wl < 1e-9) continue;
                double ux = dx / wl, uy = dy / wl;
                // This is the column's half-extent measured along the wall's normal (−uy, ux), so
                // a rotated column is measured across the wall.
                double near = ColumnHalfExtent(c, -uy, ux) + w.ThicknessM * 0.5 + tolM;
                if (DistanceFromPointToWall(c.Start, w) <= near) return true;
            }
            return false;
        }

        /// <summary>
        /// Fraction of the column plan covered by walls — 12x12 samples of the
        /// footprint against the segments of the storey the column stands in.
        /// </summary>
        internal static double FractionInsideWalls(PlacedMember c,
            IReadOnlyList<WallLine> walls)
        {
            if (c.Start == null || walls == null || walls.Count == 0) return 0;
            int inside = 0;
            List<WallLine> storey = walls.Where(
                w => WallOnColumnStorey(w, c)).ToList();
            for (int i = 0; i < ContinuousSpanToDepth; i++)
            {
                for (int j = 0; j < ContinuousSpanToDepth; j++)
                {
                    double lx = -c.WidthM * 0.5 + (i + 0.5) * c.WidthM / ContinuousSpanToDepth;
                    double ly = -c.DepthM * 0.5 + (j + 0.5) * c.DepthM / ContinuousSpanToDepth;
                    double th = c.RotationDeg * Math.PI / 180.0;
                    var p = new Vec3(
                        c.Start.X + lx * Math.Cos(th) - ly * Math.Sin(th),
                        c.Start.Y + lx * Math.Sin(th) + ly * Math.Cos(th), 0);
                    bool hit = storey.Any(w =>
                        DistanceToSegment(p, w.A, w.B) <= w.ThicknessM * 0.5 + 1e-9);
                    if (hit) inside++;
                }
            }
            return inside / (ContinuousSpanToDepth * ContinuousSpanToDepth);
        }

        /// <summary>
        /// Every storey wall rectangle, extended at its line ends by the
        /// half-thickness of the thickest other wall it meets there, so that
        /// walls meeting at a corner form one solid.
        /// </summary>
        private static List<WallSolid> WallSolids(List<WallLine> storey) =>
            (from w in storey
             let dx = w.B.X - w.A.X
             let dy = w.B.Y - w.A.Y
             let len = Math.Sqrt(dx * dx + dy * dy)
             where len >= 1e-9
             let ux = dx / len
             let uy = dy / len
             let ext = JoinExtension(w, w.A, storey)
             let exte = JoinExtension(w, w.B, storey)
             select new WallSolid(
                 w.A.X - ux * ext, w.A.Y - uy * ext,
                 ux, uy, len + ext + exte, w.ThicknessM / 2.0)).ToList();

        /// <summary>
        /// Half the thickness of the thickest other storey wall whose body
        /// this line end touches (within 0.05 m).
        /// </summary>
        private static double JoinExtension(WallLine w, Vec3 end,
            List<WallLine> storey)
        {
            // A free end, touching no other wall, is not extended.
            double join = 0.0;
            foreach (var o in storey)
            {
                if (o.Equals(w)) continue;
                // The 0.05 m margin lets an end that stops at the other wall's face still join.
                // Example: meeting a 0.3 m wall extends this end by 0.15 m, out to that wall's far
                // face.
                if (DistanceToSegment(end, o.A, o.B) <= o.ThicknessM / 2.0 + 0.05)
                    join = Math.Max(join, o.ThicknessM / 2.0);
            }
            return join;
        }

        private static List<WallLine> StoreyWallsNear(PlacedMember c,
            double x, double y, IReadOnlyList<WallLine> walls, double reach)
        {
            var here = new Vec3(x, y, 0);
            return walls.Where(wl => WallOnColumnStorey(wl, c)
                && DistanceToSegment(here, wl.A, wl.B) <= reach + wl.ThicknessM).ToList();
        }

        /// <summary>
        /// Fraction of a <paramref name="w"/> x <paramref name="d"/> footprint
        /// centred at (<paramref name="x"/>, <paramref name="y"/>) and turned
        /// by the column's rotation that lies inside the bodies of the storey
        /// walls near it — 16x16 samples, against the wall rectangles rather
        /// than their lines.
        /// </summary>
        internal static double HiddenShare(PlacedMember c, double x, double y,
            double w, double d, IReadOnlyList<WallLine> walls)
        {
            if (walls == null || walls.Count == 0 || w <= 0 || d <= 0) return 0;
            List<WallLine> near = StoreyWallsNear(
                c, x, y, walls, Math.Max(w, d) + 1.5);
            if (near.Count == 0) return 0;
            // Joint extensions are worked out only among these nearby walls.
            List<WallSolid> solids = WallSolids(near);
            int inside = 0;
            double th = c.RotationDeg * Math.PI / 180.0;
            double ct = Math.Cos(th), st = Math.Sin(th);
            // 16 x 16 gives 256 samples, so the share moves in steps of about 0.0039.
            const int grid = 16;
            for (int i = 0; i < grid; i++)
            {
                for (int j = 0; j < grid; j++)
                {
                    double lx = -w * 0.5 + (i + 0.5) * w / grid;
                    double ly = -d * 0.5 + (j + 0.5) * d / grid;
                    double px = x + lx * ct - ly * st;
                    double py = y + lx * st + ly * ct;
                    foreach (var s in solids)
                        if (s.Contains(px, py)) { inside++; break; }
                }
            }
            return inside / (double)(grid * grid);
        }

        /// <summary>
        /// <see cref="HiddenShare(PlacedMember, double, double, double, double, IReadOnlyList{WallLine})"/>
        /// against the column itself, in its own plan.
        /// </summary>
        internal static double HiddenShare(PlacedMember c,
            IReadOnlyList<WallLine> walls) =>
            c.Start == null ? 0 : HiddenShare(c, c.Start.X, c.Start.Y,
                c.WidthM, c.DepthM, walls);

        /// <summary>
        /// The axis-aligned bounding box, in model axes, of every storey
        /// wall body within reach of the given plan point.
        /// </summary>
        internal static List<(double MinX, double MaxX, double MinY, double MaxY)>
            WallSolidExtents(PlacedMember c, double x, double y,
            IReadOnlyList<WallLine> walls, double reach)
        {
            var res = new List<(double, double, double, double)>();
            if (walls == null) return res;
            foreach (WallSolid s in WallSolids(StoreyWallsNear(c, x, y, walls, reach)))
            {
                double tx = s.UX * s.Len, ty = s.UY * s.Len;
                // (ex, ey) is the half-thickness along the wall normal. The four corners of the
                // rectangle bound the box.
                double ex = -s.UY * s.HalfT, ey = s.UX * s.HalfT;
                double[] xs = { s.AX + ex, s.AX - ex, s.AX + tx + ex, s.AX + tx - ex };
                double[] ys = { s.AY + ey, s.AY - ey, s.AY + ty + ey, s.AY + ty - ey };
                res.Add((xs.Min(), xs.Max(), ys.Min(), ys.Max()));
            }
            return res;
        }

        internal static bool FrameCacheEnabled { get; set; } = true;
        /// <summary>
        /// Entries are keyed by the list instance, not its contents, and an entry does not keep its
        /// outline alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
            List<Vec3>, object> VoidOutlines =
            new System.Runtime.CompilerServices.ConditionalWeakTable<List<Vec3>, object>();
        private static readonly object VoidMark = new object();

        /// <summary>
        /// A support segment on the line at Cross, running along X when AlongX is true, from Lo to
        /// Hi.
        /// </summary>
        internal readonly struct SupportRun
        {
            public readonly bool AlongX;
            public readonly double Cross, Lo, Hi;
            public SupportRun(bool alongX, double cross, double lo, double hi)
            { AlongX = alongX; Cross = cross; Lo = lo; Hi = hi; }
        }

        // A panel's side: the footprint edge it runs along (AlongX, with the
        // edge's own Cross coordinate) over [Lo, Hi].
        internal sealed class PanelSide
        {
            public bool AlongX;
            public double Cross, Lo, Hi;
            public double Length => Hi - Lo;
            public bool Supported, OnSlabBoundary;
        }

        internal sealed class SlabPanel
        {
            public double X0, X1, Y0, Y1;
            public double Lx => X1 - X0;
            public double Ly => Y1 - Y0;
            public double Short => Math.Min(Lx, Ly);
            public double Long => Math.Max(Lx, Ly);
            /// <summary>
            /// A zero short side gives an infinite ratio, so such a panel always counts as one-way.
            /// </summary>
            public double Ratio => Short > 1e-9 ? Long / Short : double.PositiveInfinity;
            /// <summary>
            /// One-way only above 2. Example: 6 x 2.5 gives a ratio of 2.4, which is one-way, while
            /// 6 x 3 gives exactly 2.0, which is two-way.
            /// </summary>
            public bool OneWay => Ratio > 2.0 + 1e-9;
            /// <summary>
            /// A square panel reads as long along X, but it is two-way, so RequiredSides does not
            /// use this.
            /// </summary>
            public bool LongAlongX => Lx >= Ly;
            // Two-way: every side holds load. One-way: only the two long
            // sides do — the slab spans the short direction between them —
            // so leaving the short sides unsupported is the design.
            public IEnumerable<PanelSide> RequiredSides => OneWay
                ? Sides.Where(s => s.AlongX == LongAlongX) : Sides;
            /// <summary>
            /// A panel that is not rectangular is never enclosed, whatever its supports.
            /// </summary>
            public bool Enclosed => Rectangular && RequiredSides.All(s => s.Supported);
            /// <summary>
            /// Example: a 0.9 x 1.0 m panel has an area of 0.9 m², below 1, so it counts as a
            /// strip.
            /// </summary>
            public bool IsStrip => Short < MinPanelSideM || Lx * Ly < 1.0;
            public string Describe() =>
                F(Lx) + " x " + F(Ly) + " m (x " + F(X0) + ".." + F(X1)
                + ", y " + F(Y0) + ".." + F(Y1) + "), long/short " + F(Ratio)
                + " → " + (OneWay ? "ONE-WAY, spanning " + F(Short) + " m" : "TWO-WAY");
            public PlacedMember Slab = null;
            public List<PanelSide> Sides = new List<PanelSide>();
            public bool Rectangular = false;
        }

        // Cuts one slab's support segments into panels on a given grid.
        private sealed partial class PanelCutter
        {
            private const double Near = 0.5;
            private readonly PlacedMember _slab;
            private readonly List<SupportRun> _runs;
            private readonly List<double> _xs, _ys;
            private readonly int _nx, _ny;
        }
    }
}
