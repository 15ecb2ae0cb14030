/*
 * Cuts a sloped element into per-storey pieces at given level elevations (Y) and tests whether an
 * element is steep enough to count as vertical. Split asks InteriorLevels for the levels strictly
 * inside the element's Y span, sorted in the start-to-end direction. It then walks start Y, those
 * levels and end Y, building each piece with PointAt.
 */
using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>Splits a sloped linear element (a ramp column) at configured level Ys into per-storey
    ///     segments.</summary>
    public static class ColumnSplitter
    {
        // Explicit slope threshold for IsVertical: an element counts as vertical when its horizontal
        // run divided by its rise does not exceed the ratio. Elements rising less than 1 mm never do.
        private const double DefaultSlopeRatio      = 0.20;   // 1:5 ≈ 11.3°
        /// <summary>
        /// Levels within this distance of either end's Y are skipped, so no piece shorter than
        /// about this rise is cut at an end.
        /// </summary>
        private const double DefaultEndpointGuardM  = 0.025;  // 25 mm
        private const double MinRiseM               = 0.001;  // 1 mm
        private const double MinSegmentM             = 0.001;  // 1 mm
        private const double FlatRiseM              = 1e-12;

        public static bool IsVertical(Point3D start, Point3D end, double slopeRatio = DefaultSlopeRatio)
        {
            double dy = Math.Abs(end.Y - start.Y);
            if (dy < MinRiseM) return false;
            double dx = end.X - start.X, dz = end.Z - start.Z;
            double horizontal = Math.Sqrt(dx * dx + dz * dz);
            // Example: rise 3 m with 0.5 m horizontal run gives 0.167 ≤ 0.20, so it is vertical; a
            // 1 m run gives 0.33 and is not.
            return horizontal / dy <= slopeRatio;
        }

        public static List<(Point3D Start, Point3D End)> Split(
            Point3D start, Point3D end, IReadOnlyList<double> levelElevationsY,
            double endpointGuardMetres = DefaultEndpointGuardM)
        {
            if (levelElevationsY == null) throw new ArgumentNullException(nameof(levelElevationsY));

            double y0 = start.Y, y1 = end.Y;
            var interior = InteriorLevels(y0, y1, levelElevationsY, endpointGuardMetres);
            // With no interior level the element comes back whole, as the same start and end
            // points.
            if (interior.Count == 0) return new List<(Point3D, Point3D)> { (start, end) };

            var walk = new List<double>(interior.Count + 2) { y0 };
            walk.AddRange(interior);
            walk.Add(y1);

            var result = new List<(Point3D, Point3D)>(walk.Count - 1);
            double rise = y1 - y0;
            for (int i = 0; i < walk.Count - 1; i++)
            {
                double a = walk[i], b = walk[i + 1];
                // t is the fraction of the rise; from Y 0 to 6 with a level at 3, the walk 0, 3, 6
                // gives t of 0, 0.5 and 1.
                double tA = Math.Abs(rise) < FlatRiseM ? 0.0 : (a - y0) / rise;
                double tB = Math.Abs(rise) < FlatRiseM ? 1.0 : (b - y0) / rise;
                var pA = PointAt(start, end, a, tA);
                var pB = PointAt(start, end, b, tB);
                double ddx = pB.X - pA.X, ddy = pB.Y - pA.Y, ddz = pB.Z - pA.Z;
                // Duplicate level values yield a zero-length piece, which this drops.
                if (Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz) < MinSegmentM) continue;
                result.Add((pA, pB));
            }
            return result;
        }

        private static List<double> InteriorLevels(
            double y0, double y1, IReadOnlyList<double> levelElevationsY, double guard)
        {
            double minY = Math.Min(y0, y1), maxY = Math.Max(y0, y1);
            var picks = new List<double>();
            foreach (double Y in levelElevationsY)
            {
                if (Y <= minY + guard) continue;
                if (Y >= maxY - guard) continue;
                picks.Add(Y);
            }
            picks.Sort();
            // For a descending element the levels run from high to low, so the walk still goes
            // from start to end.
            if (!(y1 > y0)) picks.Reverse();
            return picks;
        }

        /// <summary>
        /// Y is set to the level itself rather than interpolated, so piece ends sit exactly on
        /// level elevations.
        /// </summary>
        private static Point3D PointAt(Point3D start, Point3D end, double y, double t) =>
            new Point3D(start.X + t * (end.X - start.X), y, start.Z + t * (end.Z - start.Z));
    }
}
