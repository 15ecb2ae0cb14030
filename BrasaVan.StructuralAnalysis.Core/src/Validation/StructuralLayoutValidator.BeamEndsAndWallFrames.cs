/*
 * Decides whether a beam end rests on a column, wall, other beam or cantilever root, and names the
 * nearest candidate support when none is close enough. It also tests stairs against outlines and
 * picks the side of an interior wall that a column beside a stair is flushed to. Wall frames give
 * each wall a unit normal and a perimeter flag, taken from a nearly parallel outline edge or from
 * probing both sides of the wall's midpoint. Frames are cached against the wall list and the
 * flattened outline corners, and void outlines are marked so that the edge search can reject
 * normals that point into a void.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BrasaVan.StructuralAnalysis.Core.Models;
using Serilog;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static partial class StructuralLayoutValidator
    {
        // ─────────── STAIRS ───────────

        public static bool IsExternalStair(IReadOnlyList<Vec3> corners, List<List<Vec3>> outlines) =>
            corners != null && corners.Count(c => StairCornerIsOutside(c, outlines)) >= 2;

        /// <summary>
        /// Returns +1 when a qualifying stair lies on the frame's positive-normal side, -1 for the
        /// negative side, and 0 otherwise. Offsets are the signed distances of the outline corners
        /// from wall point A along the normal. Only the first stair that passes every test decides
        /// the result.
        /// </summary>
        internal static int StairSideOf(PlacedMember c, WallFrame f, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StairInfo> stairInfo)
        {
            // Perimeter frames, a missing stair list and a column without a start point all give
            // 0.
            if (f.IsPerimeter || stairs == null || c.Start == null) return 0;
            // For example, a 0.2 m wall gives a band of 0.1 + 0.3 = 0.4 m either side of the
            // centreline.
            double band = f.Wall.ThicknessM * 0.5 + 0.3;
            for (int g = 0; g < stairs.Count; g++)
            {
                List<Vec3> outline = stairs[g];
                if (outline == null || outline.Count < 3) continue;
                StairInfo info = StairInfoAt(stairInfo, g);
                // When no StairInfo exists for this index, the height check is skipped.
                if (info != null && !ColumnSpansHeight(c, info.BaseZ, info.TopZ)) continue;
                // The column only counts if some outline corner lies within 1.0 of its start
                // point, measured by Dist2.
                if (!outline.Any(k => Dist2(k, c.Start) <= 1.0)) continue;
                List<double> offsets = outline
                    .Select(k => (k.X - f.Wall.A.X) * f.NX + (k.Y - f.Wall.A.Y) * f.NY)
                    .ToList();
                double min = offsets.Min();
                double max = offsets.Max();
                bool minAtWall = min >= -band && min <= band;
                bool maxAtWall = max <= band && max >= -band;
                // Both extremes lie at the wall when the stair straddles it, and neither does when
                // the stair doesn't touch it, so neither case shows a side.
                if (minAtWall == maxAtWall) continue;
                return minAtWall ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// The column's width across the normal minus the wall thickness, halved and clamped at
        /// zero, then signed by side. A 0.3 m column on a 0.2 m wall gives ±0.05 m, and a column
        /// narrower than the wall gives 0.
        /// </summary>
        internal static double StairSideTarget(PlacedMember c, WallFrame f, int side) =>
            side * Math.Max(0.0, (ColumnHalfExtent(c, f.NX, f.NY) * 2.0 - f.Wall.ThicknessM) * 0.5);

        internal static bool FlushTowardStair(PlacedMember c, WallFrame f, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StairInfo> stairInfo)
        {
            int side = StairSideOf(c, f, stairs, stairInfo);
            // True only when a stair side exists and the column already sits within 0.02 m of that
            // side's flush offset.
            return side != 0 && Math.Abs(OffsetFromWall(c, f) - StairSideTarget(c, f, side)) <= 0.02;
        }

        /// <summary>
        /// Vertically, the column must reach at least 0.3 m below the end and start at least 0.5 m
        /// below it. For pt.Z = 3.0 that needs top ≥ 2.7 and bottom ≤ 2.5. In plan, a rotated
        /// column uses a containment test; otherwise the point's distance from the start, less the
        /// half extent toward it, must be within tolerance.
        /// </summary>
        internal static bool ColumnCarriesBeamEnd(PlacedMember c, Vec3 pt, double tolM = DefaultToleranceM)
        {
            if (c.Start == null) return false;
            // A column with no end point is treated as having zero height at Start.Z.
            double bottom = c.End == null ? c.Start.Z : Math.Min(c.Start.Z, c.End.Z);
            double top = c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z);
            if (top < pt.Z - 0.3 || bottom > pt.Z - 0.5) return false;
            if (IsRotated(c)) return PointInColumn(c, pt, tolM);
            return Dist2(pt, c.Start) - ColumnHalfExtent(c, pt.X - c.Start.X, pt.Y - c.Start.Y) <= tolM;
        }

        /// <summary>
        /// A wall carries the end if it is structural or lists a carried beam end within one wall
        /// thickness of pt. It must also reach up to pt's height, with pt within half the thickness
        /// plus tolerance of its centreline.
        /// </summary>
        internal static bool WallCarriesBeamEnd(WallLine w, Vec3 pt, double tolM = DefaultToleranceM) =>
            (w.IsStructural || (w.CarriedBeamEnds != null && w.CarriedBeamEnds.Any(e => Dist2(e, pt) <= w.ThicknessM)))
            && WallReachesUpTo(w, pt.Z)
            && DistanceToSegment(pt, w.A, w.B) <= w.ThicknessM * 0.5 + tolM;

        /// <summary>
        /// The other beam must differ from this one, have its mid-height within 1.0 m of pt, and
        /// pass within tolerance of pt.
        /// </summary>
        internal static bool BeamCarriesBeamEnd(PlacedMember other, PlacedMember beam, Vec3 pt, double tolM = DefaultToleranceM)
        {
            if (ReferenceEquals(other, beam) || other.Start == null || other.End == null) return false;
            if (Math.Abs((other.Start.Z + other.End.Z) * 0.5 - pt.Z) > 1.0) return false;
            return DistanceToSegment(pt, other.Start, other.End) <= tolM;
        }

        internal static bool EndOnVerticalSupport(Vec3 pt, IEnumerable<PlacedMember> columns, IReadOnlyList<WallLine> walls, double tolM = DefaultToleranceM) =>
            columns.Any(c => c.Type == PlacedMemberType.Column && ColumnCarriesBeamEnd(c, pt, tolM))
            || (walls != null && walls.Any(w => WallCarriesBeamEnd(w, pt, tolM)));

        /// <summary>
        /// Checks run in order and stop at the first success: column or wall, then another beam,
        /// then a cantilever root.
        /// </summary>
        internal static bool EndSupported(PlacedMember beam, Vec3 pt, IEnumerable<PlacedMember> beams, IEnumerable<PlacedMember> columns, IReadOnlyList<WallLine> walls, double tolM = DefaultToleranceM) =>
            EndOnVerticalSupport(pt, columns, walls, tolM)
            || beams.Any(o => BeamCarriesBeamEnd(o, beam, pt, tolM))
            || CantileverTip(beam, pt, columns, walls, tolM);

        /// <summary>
        /// These kind tests match an ordinal prefix of Reason, and a null Reason matches no kind.
        /// </summary>
        internal static bool IsCantileverBeam(PlacedMember b) =>
            b.Reason != null && b.Reason.StartsWith(CantileverReason, StringComparison.Ordinal);

        internal static bool IsCantileverEdgeBeam(PlacedMember b) =>
            b.Reason != null && b.Reason.StartsWith(CantileverEdgeReason, StringComparison.Ordinal);


        /// <summary>TRUE when the member predates this arrangement, named by
        /// its reason's leading kind.</summary>
        internal static bool IsExistingColumn(PlacedMember c) =>
            c.Reason != null && c.Reason.StartsWith(ExistingColumnReason, StringComparison.Ordinal);

        internal static bool IsExistingBeam(PlacedMember b) =>
            b.Reason != null && b.Reason.StartsWith(ExistingBeamReason, StringComparison.Ordinal);

        /// <summary>
        /// The root is the end farther from pt; at equal distances the root is End. The tip counts
        /// as supported only when the root is more than tolerance away from pt and sits on a column
        /// or wall. A root resting only on a beam doesn't qualify, and beams longer than
        /// MaxCantileverBeamM plus tolerance never qualify.
        /// </summary>
        internal static bool CantileverTip(PlacedMember beam, Vec3 pt, IEnumerable<PlacedMember> columns, IReadOnlyList<WallLine> walls, double tolM)
        {
            if (!IsCantileverBeam(beam) || beam.Start == null || beam.End == null
                || Dist2(beam.Start, beam.End) > MaxCantileverBeamM + tolM) return false;
            Vec3 root = Dist2(pt, beam.Start) <= Dist2(pt, beam.End) ? beam.End : beam.Start;
            return Dist2(root, pt) > tolM && EndOnVerticalSupport(root, columns, walls, tolM);
        }

        /// <summary>
        /// Builds a diagnostic label by taking the smallest distance over column faces, beams
        /// within 1.0 m of pt's height, and wall centrelines with no height test. A later candidate
        /// replaces an earlier one only when it is strictly nearer. A column distance can be
        /// negative when pt is inside the column.
        /// </summary>
        public static string DescribeBeamEndSupport(PlacedMember beam, Vec3 pt, IReadOnlyList<PlacedMember> allMembers, IReadOnlyList<WallLine> walls, double tolM = 0.05)
        {
            double best = double.MaxValue;
            string what = "nothing";
            foreach (PlacedMember c in allMembers)
            {
                if (c.Type != PlacedMemberType.Column || c.Start == null) continue;
                double d = Dist2(pt, c.Start) - ColumnHalfExtent(c, pt.X - c.Start.X, pt.Y - c.Start.Y);
                if (d < best)
                {
                    best = d;
                    what = "column " + Tag(c);
                }
            }
            foreach (PlacedMember b in allMembers)
            {
                if (b.Type != PlacedMemberType.Beam || ReferenceEquals(b, beam)) continue;
                if (b.Start == null || b.End == null) continue;
                double z = (b.Start.Z + b.End.Z) * 0.5;
                if (Math.Abs(z - pt.Z) > 1.0) continue;
                double d = DistanceToSegment(pt, b.Start, b.End);
                if (d < best)
                {
                    best = d;
                    what = "beam " + Tag(b);
                }
            }
            if (walls != null)
            {
                foreach (WallLine w in walls)
                {
                    double d = DistanceToSegment(pt, w.A, w.B);
                    if (d < best)
                    {
                        best = d;
                        what = "bearing wall";
                    }
                }
            }
            // With no candidates at all, best stays at double.MaxValue and the label is still
            // "nothing", so the NOTHING branch is returned.
            return best <= tolM ? what : "NOTHING (nearest " + what + " is " + F(best) + " m away)";
        }

        // ─────────── WALLS ───────────

        internal static List<WallFrame> BuildWallFrames(IReadOnlyList<WallLine> walls, IEnumerable<List<Vec3>> rawOutlines) =>
            BuildWallFrames(walls, rawOutlines, out _);

        /// <summary>
        /// Writes each outline as its corner count followed by X,Y pairs. The count prefixes keep
        /// differently split outlines from giving the same array, and Z is not part of the key.
        /// </summary>
        private static double[] FlattenCorners(List<List<Vec3>> outlines)
        {
            var flat = new List<double>();
            foreach (List<Vec3> outline in outlines)
            {
                flat.Add(outline.Count);
                foreach (Vec3 p in outline)
                {
                    flat.Add(p.X);
                    flat.Add(p.Y);
                }
            }
            return flat.ToArray();
        }

        /// <summary>
        /// A single-entry cache: a hit needs the same wall count, identical flattened corners and
        /// Equals on each wall pair in order. Any miss rebuilds the entry and replaces it. Callers
        /// always receive a new list, so changing it leaves the cached frames untouched.
        /// </summary>
        internal static List<WallFrame> BuildWallFrames(IReadOnlyList<WallLine> walls, IEnumerable<List<Vec3>> rawOutlines, out bool usedFallbackEnvelope)
        {
            if (!FrameCacheEnabled || walls == null || walls.Count == 0)
                return BuildWallFramesUncached(walls, rawOutlines, out usedFallbackEnvelope);

            // Outlines are filtered before the key is built, so degenerate outlines never affect a
            // hit, and the same filtered list goes to the uncached build.
            List<List<Vec3>> outlines = rawOutlines?.Where(o => o != null && o.Count >= 3).ToList()
                                        ?? new List<List<Vec3>>();
            double[] corners = FlattenCorners(outlines);
            // The field is read once so that the comparisons and the returned frames all come from
            // one cache entry.
            FrameCache cache = _frameCache;
            if (cache != null && cache.Walls.Length == walls.Count
                && cache.Corners.AsSpan().SequenceEqual((ReadOnlySpan<double>)corners))
            {
                bool same = true;
                for (int h = 0; h < cache.Walls.Length && same; h++) same = cache.Walls[h].Equals(walls[h]);
                if (same)
                {
                    usedFallbackEnvelope = cache.UsedFallback;
                    return new List<WallFrame>(cache.Frames);
                }
            }
            List<WallFrame> frames = BuildWallFramesUncached(walls, outlines, out usedFallbackEnvelope);
            _frameCache = new FrameCache
            {
                Walls = walls.ToArray(),
                Corners = corners,
                Frames = frames,
                UsedFallback = usedFallbackEnvelope
            };
            return new List<WallFrame>(frames);
        }

        /// <summary>
        /// With no valid outline, the convex hull of the wall ends becomes the only envelope and
        /// the fallback flag is set. A null hull gives no frames. Zero-length walls are dropped, so
        /// there can be fewer frames than walls.
        /// </summary>
        private static List<WallFrame> BuildWallFramesUncached(IReadOnlyList<WallLine> walls, IEnumerable<List<Vec3>> rawOutlines, out bool usedFallbackEnvelope)
        {
            usedFallbackEnvelope = false;
            var frames = new List<WallFrame>();
            if (walls == null || walls.Count == 0) return frames;

            List<List<Vec3>> outlines = rawOutlines?.Where(o => o != null && o.Count >= 3).ToList()
                                        ?? new List<List<Vec3>>();
            if (outlines.Count == 0)
            {
                List<Vec3> hull = ConvexHullOfWallEnds(walls);
                if (hull == null) return frames;
                outlines = new List<List<Vec3>> { hull };
                usedFallbackEnvelope = true;
            }
            foreach (WallLine w in walls)
            {
                WallFrame? frame = FrameOf(w, outlines);
                if (frame.HasValue) frames.Add(frame.Value);
            }
            return frames;
        }

        /// <summary>
        /// The default normal is the wall direction turned left: a wall from (0,0) to (4,0) gets
        /// (0,1). A parallel outline edge decides the outward side first. Failing that, probing
        /// applies only when both ends lie within 0.3 m of some outline edge; otherwise the wall is
        /// interior.
        /// </summary>
        private static WallFrame? FrameOf(WallLine wall, List<List<Vec3>> outlines)
        {
            double dx = wall.B.X - wall.A.X;
            double dy = wall.B.Y - wall.A.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6) return null;
            double nx = -dy / len;
            double ny = dx / len;
            var mid = new Vec3((wall.A.X + wall.B.X) * 0.5, (wall.A.Y + wall.B.Y) * 0.5, wall.A.Z);
            if (TryOutlineEdgeOutward(wall, mid, outlines, out double ox, out double oy))
                return new WallFrame(wall, ox, oy, true);
            bool endsOnOutline = outlines.Any(o => DistanceToPolygonEdge(wall.A, o) <= 0.3)
                                 && outlines.Any(o => DistanceToPolygonEdge(wall.B, o) <= 0.3);
            if (!endsOnOutline) return new WallFrame(wall, nx, ny, false);
            return ProbedFrame(wall, mid, nx, ny, 0.5, outlines);
        }

        /// <summary>
        /// Tests points 0.5 m either side of the midpoint. When exactly one is outside every
        /// outline, the normal points toward it and the frame is perimeter; otherwise the left
        /// normal is kept and the frame is not perimeter.
        /// </summary>
        private static WallFrame ProbedFrame(WallLine wall, Vec3 at, double n1x, double n1y, double step, List<List<Vec3>> outlines)
        {
            var p1 = new Vec3(at.X + n1x * step, at.Y + n1y * step, at.Z);
            var p2 = new Vec3(at.X - n1x * step, at.Y - n1y * step, at.Z);
            bool p1Outside = outlines.All(o => !PointInPolygon(p1, o));
            bool p2Outside = outlines.All(o => !PointInPolygon(p2, o));
            if (p1Outside == p2Outside) return new WallFrame(wall, n1x, n1y, false);
            return p1Outside ? new WallFrame(wall, n1x, n1y, true) : new WallFrame(wall, -n1x, -n1y, true);
        }

        /// <summary>
        /// Registers the list instance in VoidOutlines and returns it, so it can be marked inline.
        /// </summary>
        internal static List<Vec3> AsVoidOutline(List<Vec3> outline)
        {
            VoidOutlines.GetValue(outline, _ => VoidMark);
            return outline;
        }

        internal static bool IsVoidOutline(List<Vec3> outline) => VoidOutlines.TryGetValue(outline, out _);

        /// <summary>
        /// Finds the nearest outline edge within about 11.5° of the wall direction (|cos| ≥ 0.98)
        /// that is closer to the anchor than the starting limit. It takes that edge's outward
        /// normal from the outline's winding.
        /// </summary>
        private static bool TryOutlineEdgeOutward(WallLine wall, Vec3 anchor, List<List<Vec3>> outlines, out double nx, out double ny)
        {
            nx = 0.0;
            ny = 0.0;
            double ux = wall.B.X - wall.A.X;
            double uy = wall.B.Y - wall.A.Y;
            double len = Math.Sqrt(ux * ux + uy * uy);
            if (len < 1e-9) return false;
            ux /= len;
            uy /= len;
            // No edge at or beyond 0.4 m, or the thickness-scaled distance if larger, is accepted.
            double bestDist = Math.Max(0.4, wall.ThicknessM * SideBySideBeamsM);
            bool found = false;
            foreach (List<Vec3> o in outlines)
            {
                bool ccw = SignedArea(o) > 0.0;
                // Pairs each vertex k with the previous vertex l, so the first edge joins the last
                // vertex to the first.
                for (int k = 0, l = o.Count - 1; k < o.Count; l = k++)
                {
                    double ex = o[k].X - o[l].X;
                    double ey = o[k].Y - o[l].Y;
                    double edgeLen = Math.Sqrt(ex * ex + ey * ey);
                    if (edgeLen < 1e-9) continue;
                    ex /= edgeLen;
                    ey /= edgeLen;
                    if (Math.Abs(ex * ux + ey * uy) < 0.98) continue;
                    double dist = DistanceToSegment(anchor, o[l], o[k]);
                    if (dist >= bestDist) continue;
                    // For a counter-clockwise outline, the right-hand normal points outward: an
                    // edge running +X gives (0,-1).
                    double ox = ccw ? ey : -ey;
                    double oy = ccw ? -ex : ex;
                    double reach = wall.ThicknessM * 0.5 + 0.35;
                    var beyond = new Vec3(anchor.X + ox * reach, anchor.Y + oy * reach, 0.0);
                    // An edge is rejected when a point half the thickness plus 0.35 m along its
                    // normal lands inside another void outline, at least 0.2 m from that void's
                    // edge, because the normal would then face into the void.
                    if (outlines.Any(other => !ReferenceEquals(other, o) && IsVoidOutline(other)
                                              && PointInPolygon(beyond, other)
                                              && DistanceToPolygonEdge(beyond, other) >= 0.2)) continue;
                    bestDist = dist;
                    nx = ox;
                    ny = oy;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Flush is half of the column width minus the wall thickness: a 0.3 m column on a 0.2 m
        /// wall gives 0.05 m. Perimeter frames take the negative value, against the outward normal.
        /// Interior frames choose the sign by whether NX + NY ≥ 0. Unlike StairSideTarget, this
        /// value is not clamped at zero.
        /// </summary>
        internal static double TargetOffsetFromWall(PlacedMember c, WallFrame f)
        {
            double width = ColumnHalfExtent(c, f.NX, f.NY) * 2.0;
            double flush = (width - f.Wall.ThicknessM) * 0.5;
            if (f.IsPerimeter) return -flush;
            return f.NX + f.NY >= 0.0 ? flush : -flush;
        }
    }
}
