/*
 * Pulls columns onto shared grid lines set by the columns that perimeter walls hold in place.
 * AxisPin records, per column, which plan coordinate a perimeter or interior wall fixed. Align
 * clusters the X and Y coordinates of perimeter-pinned columns into axes, then moves each column's
 * free coordinates onto the nearest axis within 1 m. It skips moves below 0.1 mm and moves that
 * would bring a column closer than the minimum spacing to another column on the same level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.WallSnap
{
    internal static class ExteriorGridAlignment
    {
        public sealed class AxisPin
        {
            public bool XByPerimeter, YByPerimeter;
            public bool XByInterior, YByInterior;
            public bool ByPerimeter => XByPerimeter || YByPerimeter;

            public void Pin(List<StructuralLayoutValidator.WallFrame> constraints)
            {
                foreach (var f in constraints)
                {
                    // A normal within about 8° of the X axis means the wall runs along Y and fixes
                    // the column's X; diagonal walls set neither flag.
                    bool alongX = Math.Abs(f.NX) > 0.99;
                    bool alongY = Math.Abs(f.NY) > 0.99;
                    if (alongX)
                    {
                        if (f.IsPerimeter) XByPerimeter = true; else XByInterior = true;
                    }
                    else if (alongY)
                    {
                        if (f.IsPerimeter) YByPerimeter = true; else YByInterior = true;
                    }
                }
            }
        }

        private const double GridAlignToleranceM = 1.0;
        private const double AxisClusterToleranceM = 0.05;

        public static void Align(List<PlacedMember> columns, Dictionary<PlacedMember, AxisPin> pinning,
            Dictionary<PlacedMember, string> reasons, double minSpacingM, ColumnWallSnapper.Diagnostics diagnostics)
        {
            // pinning must hold an entry for every column, because the dictionary indexer throws
            // on a missing key.
            var perimeterCols = columns.Where(c => pinning[c].ByPerimeter).ToList();
            if (perimeterCols.Count == 0) return;

            // Axes come from every perimeter-pinned column, including those whose perimeter wall
            // fixes only the other coordinate.
            var xAxes = ClusterAxes(perimeterCols.Select(c => c.Start.X));
            var yAxes = ClusterAxes(perimeterCols.Select(c => c.Start.Y));

            foreach (var c in columns)
            {
                var pin = pinning[c];
                double newX = c.Start.X, newY = c.Start.Y;
                // A coordinate fixed by a perimeter wall never moves; one fixed only by an
                // interior wall may still be pulled off that wall onto the axis.
                if (!pin.XByPerimeter && TryNearestAxis(xAxes, c.Start.X, out double sx)) newX = sx;
                if (!pin.YByPerimeter && TryNearestAxis(yAxes, c.Start.Y, out double sy)) newY = sy;

                double dx = newX - c.Start.X, dy = newY - c.Start.Y;
                if (Math.Abs(dx) < 1e-4 && Math.Abs(dy) < 1e-4) continue;
                // A crowding move is dropped whole, so neither coordinate changes.
                if (WouldCrowd(c, newX, newY, columns, minSpacingM)) continue;

                bool keptOnWall = (Math.Abs(dx) >= 1e-4 && pin.XByInterior)
                                  || (Math.Abs(dy) >= 1e-4 && pin.YByInterior);

                SnapCommon.MoveColumn(c, dx, dy);
                diagnostics.GridAlignedColumns++;

                string note = "moved onto the column line the exterior columns establish, so the frame runs as continuous grid lines"
                             + (keptOnWall ? " (kept on that structural line rather than tucked into the interior wall it passes through — the axis follows the frame, not the partition)" : "");
                // An existing non-empty reason is kept, and the new note is appended after "; also
                // ".
                reasons[c] = (reasons.TryGetValue(c, out string prev) && prev.Length > 0 ? prev + "; also " : "") + note;
            }
        }

        /// <summary>
        /// Each cluster starts at the smallest unassigned value, takes every value within 5 cm of
        /// that value, and averages them. For example, 2.00, 2.03 and 2.06 give axes 2.015 and
        /// 2.06, because 2.06 is 6 cm from the cluster's first value.
        /// </summary>
        private static List<double> ClusterAxes(IEnumerable<double> values)
        {
            var sorted = values.OrderBy(v => v).ToList();
            var axes = new List<double>();
            int i = 0;
            while (i < sorted.Count)
            {
                int j = i;
                double sum = 0;
                while (j < sorted.Count && sorted[j] - sorted[i] <= AxisClusterToleranceM) { sum += sorted[j]; j++; }
                axes.Add(sum / (j - i));
                i = j;
            }
            return axes;
        }

        /// <summary>
        /// Picks the nearest axis strictly under 1 m away, including one the value already lies on.
        /// On a tie the first axis wins. Without a match, axis keeps value.
        /// </summary>
        private static bool TryNearestAxis(List<double> axes, double value, out double axis)
        {
            axis = value;
            double best = GridAlignToleranceM;
            bool found = false;
            foreach (double a in axes)
            {
                double d = Math.Abs(a - value);
                if (d < best) { best = d; axis = a; found = true; }
            }
            return found;
        }

        private static bool WouldCrowd(PlacedMember c, double newX, double newY, List<PlacedMember> columns, double minSpacingM)
        {
            if (minSpacingM <= 0) return false;
            foreach (var other in columns)
            {
                if (ReferenceEquals(other, c) || other.Start is null) continue;
                // Only columns within 1 mm of the same base level are compared.
                if (Math.Abs(other.Start.Z - c.Start.Z) > 1e-3) continue;
                double dx = other.Start.X - newX, dy = other.Start.Y - newY;
                double dist = Math.Sqrt(dx * dx + dy * dy);
                // Centre distance minus each column's half extent toward the other gives the clear
                // gap between faces; centres 1.0 m apart with half extents of 0.15 m each leave a
                // 0.7 m gap.
                double edgeGap = dist - StructuralLayoutValidator.ColumnHalfExtent(c, dx, dy) - StructuralLayoutValidator.ColumnHalfExtent(other, dx, dy);
                if (edgeGap < minSpacingM - 1e-6) return true;
            }
            return false;
        }
    }
}
