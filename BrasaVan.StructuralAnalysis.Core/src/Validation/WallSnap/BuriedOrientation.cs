/*
 * Decides whether turning a rectangular column a quarter turn, by swapping its width and depth,
 * lets more of its section sit inside the walls it is snapped against. For each orientation it
 * pushes the column's start point flush with every constraining wall in turn and builds the
 * axis-aligned footprint there. It then clips that footprint against each wall's thickness band
 * with convex polygon clipping and divides the buried area by the section area. Turn mutates the
 * member's WidthM and DepthM, and leaves them swapped only when the turned orientation buries
 * strictly more; otherwise it restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.WallSnap
{
    internal static class BuriedOrientation
    {
        /// <summary>
        /// Turned is false with both fractions zero when no check ran (the default value), and
        /// false with equal fractions when turning did not help.
        /// </summary>
        public readonly record struct TurnResult(bool Turned, double HiddenBefore, double HiddenAfter)
        {
            public string Describe() => $"Turned 90° to bury {HiddenAfter * 100:0.#}% of its section in the wall instead of " +
                                        $"{HiddenBefore * 100:0.#}% (same section, only its orientation changed).";
        }

        /// <summary>
        /// Serves as the minimum section area, the tolerance for counting a point on a clip edge as
        /// inside, and the determinant below which two lines count as parallel.
        /// </summary>
        private const double ClipEpsilon = 1e-12;

        public static TurnResult Turn(PlacedMember c, List<StructuralLayoutValidator.WallFrame> constraints,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            if (constraints.Count == 0) return default;
            // A section within 0.1 mm of square looks the same after swapping, so nothing is
            // measured.
            if (Math.Abs(c.WidthM - c.DepthM) < 1e-4) return default;

            double before = c.WidthM;
            double beforeDepth = c.DepthM;
            double hiddenBefore = HiddenFractionAfterSnap(c, constraints, walls);

            (c.WidthM, c.DepthM) = (beforeDepth, before);
            double hiddenAfter = HiddenFractionAfterSnap(c, constraints, walls);

            // The 1e-9 margin keeps the original orientation on a tie or on floating-point noise.
            if (hiddenAfter > hiddenBefore + 1e-9) return new TurnResult(true, hiddenBefore, hiddenAfter);

            (c.WidthM, c.DepthM) = (before, beforeDepth);
            return new TurnResult(false, hiddenBefore, hiddenBefore);
        }

        private static double HiddenFractionAfterSnap(PlacedMember c, List<StructuralLayoutValidator.WallFrame> constraints,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            double area = c.WidthM * c.DepthM;
            if (area < ClipEpsilon) return 0;

            var (fx, fy) = FlushPosition(c, constraints, walls);
            var footprint = EnsureCcw(RectAround(fx, fy, c.WidthM, c.DepthM));
            double inside = BuriedArea(footprint, constraints);
            // Clamping keeps the result a fraction in [0, 1], whatever the summed clipped area
            // comes to.
            return Math.Max(0, Math.Min(1, inside / area));
        }

        private static (double X, double Y) FlushPosition(PlacedMember c, List<StructuralLayoutValidator.WallFrame> constraints,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            double x = c.Start.X;
            double y = c.Start.Y;
            // Walls are applied in list order, and each shift starts from the position the
            // previous one produced, so a later wall can undo part of an earlier adjustment. The
            // current offset is measured along the frame normal from wall point A.
            foreach (var f in constraints)
            {
                double actual = (x - f.Wall.A.X) * f.NX + (y - f.Wall.A.Y) * f.NY;
                // The target offset is requested with a probe at the partly shifted position, not
                // at the original start.
                double targetOffset = StructuralLayoutValidator.TargetOffsetFromWall(ColumnQueries.Probe(c, x, y), f, walls);
                double shift = targetOffset - actual;
                x += shift * f.NX;
                y += shift * f.NY;
            }
            return (x, y);
        }

        private static double BuriedArea(List<Vec3> footprint, List<StructuralLayoutValidator.WallFrame> constraints)
        {
            var inside = new List<List<Vec3>>();
            foreach (var f in constraints)
            {
                var band = WallBand(f.Wall);
                if (band.Count < 3) continue;
                var clipped = ClipConvex(footprint, EnsureCcw(band));
                if (clipped.Count >= 3) inside.Add(clipped);
            }

            if (inside.Count == 0) return 0;
            double area = inside.Sum(PolygonArea);
            // With exactly two bands hit, their shared region would be counted twice, so the
            // intersection of the two clipped pieces is subtracted once; for example, 0.04 + 0.04
            // m² with a 0.01 m² overlap gives 0.07 m².
            if (inside.Count == 2) area -= PolygonArea(ClipConvex(inside[0], inside[1]));
            return area;
        }

        /// <summary>
        /// Corners run counter-clockwise from the bottom-left, so EnsureCcw returns this list
        /// unchanged for positive sizes.
        /// </summary>
        private static List<Vec3> RectAround(double cx, double cy, double widthM, double depthM)
        {
            double hw = widthM * 0.5, hd = depthM * 0.5;
            return new List<Vec3>
            {
                new(cx - hw, cy - hd, 0),
                new(cx + hw, cy - hd, 0),
                new(cx + hw, cy + hd, 0),
                new(cx - hw, cy + hd, 0)
            };
        }

        /// <summary>
        /// Offsets the centreline by half the thickness along the left normal (-dy, dx)/len. A wall
        /// from (0,0) to (4,0) that is 0.2 m thick gives (0,0.1), (4,0.1), (4,-0.1), (0,-0.1), a
        /// clockwise order that the caller reverses with EnsureCcw. A wall shorter than 1e-9 m
        /// yields an empty list.
        /// </summary>
        private static List<Vec3> WallBand(StructuralLayoutValidator.WallLine w)
        {
            double dx = w.B.X - w.A.X;
            double dy = w.B.Y - w.A.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return new List<Vec3>();
            double nx = -dy / len, ny = dx / len;
            double h = w.ThicknessM * 0.5;
            return new List<Vec3>
            {
                new(w.A.X + nx * h, w.A.Y + ny * h, 0),
                new(w.B.X + nx * h, w.B.Y + ny * h, 0),
                new(w.B.X - nx * h, w.B.Y - ny * h, 0),
                new(w.A.X - nx * h, w.A.Y - ny * h, 0)
            };
        }

        /// <summary>
        /// Sutherland–Hodgman clipping: the subject is cut by each edge of the clip polygon in
        /// turn. The clip polygon must be convex and counter-clockwise so that "left of the edge"
        /// means inside, and an emptied polygon ends the loop early.
        /// </summary>
        private static List<Vec3> ClipConvex(List<Vec3> subject, List<Vec3> clip)
        {
            var current = new List<Vec3>(subject);
            for (int i = 0, j = clip.Count - 1; i < clip.Count; j = i++)
            {
                if (current.Count == 0) break;
                current = ClipByEdge(current, clip[j], clip[i]);
            }
            return current;
        }

        private static List<Vec3> ClipByEdge(List<Vec3> input, Vec3 a, Vec3 b)
        {
            var output = new List<Vec3>();
            for (int i = 0, j = input.Count - 1; i < input.Count; j = i++)
            {
                var p = input[i];
                var q = input[j];
                // A point within the epsilon on the right still counts as inside, so vertices
                // lying on the edge are kept.
                bool pInside = LeftOf(a, b, p) >= -ClipEpsilon;
                bool qInside = LeftOf(a, b, q) >= -ClipEpsilon;
                if (pInside)
                {
                    // Entering the inside half-plane adds the crossing point before p; leaving it
                    // adds only the crossing point.
                    if (!qInside) output.Add(EdgeIntersection(q, p, a, b));
                    output.Add(p);
                }
                else if (qInside)
                {
                    output.Add(EdgeIntersection(q, p, a, b));
                }
            }
            return output;
        }

        /// <summary>
        /// Cross product of (b - a) and (p - a): positive to the left of a→b, zero on the line.
        /// </summary>
        private static double LeftOf(Vec3 a, Vec3 b, Vec3 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

        /// <summary>
        /// Writes both lines as A·x + B·y = C and solves them by Cramer's rule. For parallel lines
        /// it returns its second point, which in ClipByEdge is the current vertex p.
        /// </summary>
        private static Vec3 EdgeIntersection(Vec3 p, Vec3 q, Vec3 a, Vec3 b)
        {
            double da = q.Y - p.Y, db = p.X - q.X, dc = da * p.X + db * p.Y;
            double ea = b.Y - a.Y, eb = a.X - b.X, ec = ea * a.X + eb * a.Y;
            double det = da * eb - ea * db;
            if (Math.Abs(det) < ClipEpsilon) return q;
            return new Vec3((eb * dc - db * ec) / det, (da * ec - ea * dc) / det, 0);
        }

        /// <summary>
        /// Returns the input list itself when it is already counter-clockwise, otherwise a reversed
        /// copy, so the caller's list is never reordered.
        /// </summary>
        private static List<Vec3> EnsureCcw(List<Vec3> poly)
        {
            if (StructuralLayoutValidator.SignedArea(poly) >= 0) return poly;
            var copy = new List<Vec3>(poly);
            copy.Reverse();
            return copy;
        }

        private static double PolygonArea(List<Vec3> poly) => poly.Count < 3 ? 0 : Math.Abs(StructuralLayoutValidator.SignedArea(poly));
    }
}
