/*
 * Infers a plan-view support grid and a storey stack from a physical model, using Y as the
 * vertical axis and X and Z as the two plan axes (A and B). Analyze filters columns, walls and
 * floors by case-insensitive type strings, measures the overall footprint, derives levels and
 * storey heights, then picks a support mode and builds grid lines, spans and bays from column
 * bases or wall centrelines. Cluster1D is the shared primitive that merges nearby coordinates into
 * their means, and Gaps and BuildBays turn the resulting lines into spans and rectangular bays.
 * FinaliseSpanStats runs last because it reads the spans that whichever builder ran has left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    public static class StructuralGridAnalyzer
    {
        /// <summary>
        /// Default merge distance for plan coordinates when clustering grid lines; callers can pass
        /// a different one to Analyze.
        /// </summary>
        public const double DefaultClusterToleranceM = 0.3;
        /// <summary>
        /// Merge distance used for elevations when clustering candidate levels in BuildStoreyStack.
        /// </summary>
        public const double LevelToleranceM = 0.5;
        /// <summary>
        /// SpanRegularity must reach this for GridIsRegular, which means a coefficient of variation
        /// of at most 0.15 across all spans.
        /// </summary>
        public const double RegularityThreshold = 0.85;

        public static StructuralGrid Analyze(
            PhysicalModel model, double clusterToleranceM = DefaultClusterToleranceM)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var grid = new StructuralGrid();

            var columns = model.LinearMembers.Values.Where(m =>
                string.Equals(m.MemberType, "column", StringComparison.OrdinalIgnoreCase)).ToList();
            var walls = model.PlateElements.Values.Where(p =>
                string.Equals(p.Category, "Wall",  StringComparison.OrdinalIgnoreCase)).ToList();
            var floors = model.PlateElements.Values.Where(p =>
                string.Equals(p.Category, "Floor", StringComparison.OrdinalIgnoreCase)).ToList();
            grid.ColumnCount = columns.Count;
            grid.WallCount   = walls.Count;
            grid.FloorCount  = floors.Count;
            grid.HasColumns  = columns.Count > 0;

            // Must run before BuildWallBearingGrid, which falls back to the footprint widths when
            // walls yield no spans.
            ComputeFootprint(grid, model);
            BuildStoreyStack(grid, columns, floors);

            if (columns.Count > 0)
            {
                // Columns win unless walls outnumber them more than two to one. Example: 3 columns
                // and 7 walls gives Mixed.
                grid.SupportMode = walls.Count > columns.Count * 2
                                   ? SupportMode.Mixed
                                   : SupportMode.Columned;
                // Grid lines here come only from column bases; walls never add lines in the
                // Columned or Mixed modes.
                BuildColumnGrid(grid, columns, clusterToleranceM);
                if (walls.Count > 0)
                    grid.Notes.Add(
                        $"{walls.Count} wall(s) present alongside {columns.Count} column(s); " +
                        "treated as a columned frame.");
            }
            else if (walls.Count > 0)
            {
                grid.SupportMode = SupportMode.WallBearing;
                BuildWallBearingGrid(grid, walls, clusterToleranceM);
                grid.Notes.Add(
                    "No columns found; support inferred from load-bearing walls. " +
                    "A column grid can be introduced if the user prefers a framed system.");
            }
            else
            {
                grid.SupportMode = SupportMode.Unknown;
                grid.Notes.Add("No columns or walls found; cannot infer a vertical support layout from this model.");
            }

            FinaliseSpanStats(grid);
            return grid;
        }

        private static void BuildColumnGrid
            (StructuralGrid grid, List<LinearMember> columns, double tol)
        {
            var xs = new List<double>();
            var zs = new List<double>();
            foreach (var c in columns)
            {
                // A column may be stored top-down, so the endpoint with the lower Y is taken as
                // its base; on a tie StartPoint is used.
                Point3D bottom = (c.StartPoint.Y <= c.EndPoint.Y) ? c.StartPoint : c.EndPoint;
                xs.Add(bottom.X);
                zs.Add(bottom.Z);
            }

            grid.GridLinesA = Cluster1D(xs, tol);
            grid.GridLinesB = Cluster1D(zs, tol);
            grid.SpansA = Gaps(grid.GridLinesA);
            grid.SpansB = Gaps(grid.GridLinesB);
            grid.Bays   = BuildBays(grid.GridLinesA, grid.GridLinesB);
        }

        /// <summary>
        /// Each wall's plan bounding box sets its orientation, and its midline across the short
        /// side becomes a grid position. Example: a box from X 0 to 8 and Z 0 to 0.2 runs along X,
        /// so Z 0.1 joins the B lines; walls running along Z feed their X midpoints into the A
        /// lines, matching the column grid axes.
        /// </summary>
        private static void BuildWallBearingGrid
            (StructuralGrid grid, List<PlateElement> walls, double tol)
        {
            var centreA = new List<double>();
            var centreB = new List<double>();
            foreach (var w in walls)
            {
                if (w.Vertices == null || w.Vertices.Count == 0) continue;
                double minA = double.MaxValue, maxA = double.MinValue;
                double minB = double.MaxValue, maxB = double.MinValue;
                foreach (var v in w.Vertices)
                {
                    if (v.X < minA) minA = v.X;
                    if (v.X > maxA) maxA = v.X;
                    if (v.Z < minB) minB = v.Z;
                    if (v.Z > maxB) maxB = v.Z;
                }
                double spanX = maxA - minA, spanZ = maxB - minB;
                // A square box counts as running along X.
                if (spanX >= spanZ) centreA.Add((minB + maxB) * 0.5);
                else                centreB.Add((minA + maxA) * 0.5);
            }

            grid.GridLinesA = Cluster1D(centreB, tol);
            grid.GridLinesB = Cluster1D(centreA, tol);
            grid.SpansA     = Gaps(grid.GridLinesA);
            grid.SpansB     = Gaps(grid.GridLinesB);
            grid.Bays       = BuildBays(grid.GridLinesA, grid.GridLinesB);

            // Fewer than two lines in a direction yields no gap, so the full footprint width
            // stands in as one span and the span statistics are not left empty; bays stay empty in
            // that case.
            if (grid.SpansA.Count == 0 && grid.FootprintWidthA > 0) grid.SpansA.Add(grid.FootprintWidthA);
            if (grid.SpansB.Count == 0 && grid.FootprintWidthB > 0) grid.SpansB.Add(grid.FootprintWidthB);
        }

        /// <summary>
        /// Candidate levels are each floor's mean vertex Y plus both ends of every column, merged
        /// within LevelToleranceM.
        /// </summary>
        private static void BuildStoreyStack
            (StructuralGrid grid, List<LinearMember> columns, List<PlateElement> floors)
        {
            var candidateLevels = new List<double>();
            foreach (var f in floors)
            {
                if (f.Vertices == null || f.Vertices.Count == 0) continue;
                double sumY = 0;
                foreach (var v in f.Vertices) sumY += v.Y;
                candidateLevels.Add(sumY / f.Vertices.Count);
            }
            foreach (var c in columns)
            {
                candidateLevels.Add(c.StartPoint.Y);
                candidateLevels.Add(c.EndPoint.Y);
            }

            var levels = Cluster1D(candidateLevels, LevelToleranceM);
            grid.LevelElevations = levels;

            for (int i = 1; i < levels.Count; i++)
            {
                double h = levels[i] - levels[i - 1];
                // Gaps of 1.0 or less are not recorded as storey heights. Example: levels 0, 0.8
                // and 3.8 record only 3.0.
                if (h > 1.0) grid.StoreyHeights.Add(h);
            }

            const double floorLevelMergeM = 0.5;
            // Storeys are counted from floor elevations alone, so column ends do not add storeys
            // when floors exist.
            var floorLevelsOnly = Cluster1D(
                floors.Where(f => f.Vertices != null && f.Vertices.Count > 0)
                      .Select(f => f.Vertices.Average(v => v.Y)),
                floorLevelMergeM);
            int clusteredFloorCount = floorLevelsOnly.Count;

            // Without usable floors the count falls back to intervals between levels, and is never
            // below 1. Example: columns from 0 to 3 and from 3 to 6 give levels 0, 3 and 6, so two
            // storeys.
            grid.NumStoreys = Math.Max(1,
                clusteredFloorCount > 0 ? clusteredFloorCount : (levels.Count - 1));
            grid.TypicalStoreyHeight = Median(grid.StoreyHeights);

            // Levels are empty only when no floor or column gave an elevation; the First call
            // below needs at least one level.
            if (levels.Count == 0) return;

            foreach (var f in floors)
            {
                if (f.Vertices == null || f.Vertices.Count == 0) continue;

                double plateCy = f.Vertices.Average(v => v.Y);
                // Each plate is filed under its nearest clustered level, so dictionary keys are
                // exact values from LevelElevations.
                double levelY  = levels.OrderBy(l => Math.Abs(l - plateCy)).First();

                var xs = f.Vertices.Select(v => v.X).OrderBy(x => x).ToList();
                var zs = f.Vertices.Select(v => v.Z).OrderBy(z => z).ToList();
                // A trimmed 5th to 95th percentile box limits the effect of stray vertices.
                // Example: X values 0, 0, 10, 10 give indices 0.15 and 2.85, yielding exactly 0
                // and 10.
                double minX = Percentile(xs, 0.05);
                double maxX = Percentile(xs, 0.95);
                double minZ = Percentile(zs, 0.05);
                double maxZ = Percentile(zs, 0.95);
                // Plates whose trimmed extent is nearly zero in either direction are skipped.
                if (maxX - minX < 1e-4 || maxZ - minZ < 1e-4) continue;

                if (!grid.FloorPlatesByLevel.ContainsKey(levelY))
                    grid.FloorPlatesByLevel[levelY] =
                        new List<(double, double, double, double)>();
                grid.FloorPlatesByLevel[levelY].Add((minX, minZ, maxX, maxZ));
            }
        }

        /// <summary>
        /// Bounds every member endpoint and plate vertex, not just supports, and takes area as
        /// width times width rather than polygon area. With no geometry at all the footprint fields
        /// are left unchanged.
        /// </summary>
        private static void ComputeFootprint(StructuralGrid grid, PhysicalModel model)
        {
            double minX = double.MaxValue, maxX = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            bool any = false;

            foreach (var m in model.LinearMembers.Values)
            {
                Acc(m.StartPoint.X, m.StartPoint.Z, ref any, ref minX, ref maxX, ref minZ, ref maxZ);
                Acc(m.EndPoint.X,   m.EndPoint.Z,   ref any, ref minX, ref maxX, ref minZ, ref maxZ);
            }
            foreach (var p in model.PlateElements.Values)
            {
                if (p.Vertices == null) continue;
                foreach (var v in p.Vertices)
                    Acc(v.X, v.Z, ref any, ref minX, ref maxX, ref minZ, ref maxZ);
            }

            if (any)
            {
                grid.FootprintMinA    = minX;
                grid.FootprintMaxA    = maxX;
                grid.FootprintMinB    = minZ;
                grid.FootprintMaxB    = maxZ;
                grid.FootprintWidthA  = maxX - minX;
                grid.FootprintWidthB  = maxZ - minZ;
                grid.FootprintAreaM2  = grid.FootprintWidthA * grid.FootprintWidthB;
            }
        }

        private static void FinaliseSpanStats(StructuralGrid grid)
        {
            grid.MaxSpanA  = grid.SpansA.Count > 0 ? grid.SpansA.Max()         : 0;
            grid.MaxSpanB  = grid.SpansB.Count > 0 ? grid.SpansB.Max()         : 0;
            grid.MeanSpanA = grid.SpansA.Count > 0 ? grid.SpansA.Average()     : 0;
            grid.MeanSpanB = grid.SpansB.Count > 0 ? grid.SpansB.Average()     : 0;

            var all = new List<double>();
            all.AddRange(grid.SpansA);
            all.AddRange(grid.SpansB);
            // Spans from both directions are pooled, so differing A and B spans lower the score
            // even when each direction is uniform.
            grid.SpanRegularity = Regularity(all);
            grid.GridIsRegular  = grid.SpanRegularity >= RegularityThreshold
                                  && grid.MaxSpan > 0;
        }

        /// <summary>
        /// Sorts finite values ascending and starts a new cluster when a value is more than tol
        /// above the previous one, not above the cluster's first value, so evenly spaced values can
        /// chain. Example: 0, 0.2, 0.4, 0.6 with tol 0.3 form one cluster at 0.3. NaN and infinite
        /// values are dropped, and the result is ascending.
        /// </summary>
        public static List<double> Cluster1D(IEnumerable<double> values, double tol)
        {
            var sorted = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
                               .OrderBy(v => v).ToList();
            var clusters = new List<double>();
            if (sorted.Count == 0) return clusters;

            double sum   = sorted[0];
            int    count = 1;
            double prev  = sorted[0];

            for (int i = 1; i < sorted.Count; i++)
            {
                if (sorted[i] - prev <= tol)
                {
                    sum   += sorted[i];
                    count += 1;
                }
                else
                {
                    clusters.Add(sum / count);
                    sum   = sorted[i];
                    count = 1;
                }
                prev = sorted[i];
            }
            clusters.Add(sum / count);
            return clusters;
        }

        /// <summary>
        /// Expects ascending lines; n lines give n minus 1 gaps.
        /// </summary>
        public static List<double> Gaps(List<double> lines)
        {
            var gaps = new List<double>();
            for (int i = 1; i < lines.Count; i++)
                gaps.Add(lines[i] - lines[i - 1]);
            return gaps;
        }

        /// <summary>
        /// Forms every rectangle between adjacent A lines and adjacent B lines, stopping as soon as
        /// cap bays exist, which can be partway through a row.
        /// </summary>
        private static List<Bay> BuildBays(List<double> linesA, List<double> linesB, int cap = 4000)
        {
            var bays = new List<Bay>();
            if (linesA.Count < 2 || linesB.Count < 2) return bays;
            for (int p = 1; p < linesA.Count; p++)
            {
                for (int q = 1; q < linesB.Count; q++)
                {
                    bays.Add(new Bay
                    {
                        A0 = linesA[p - 1], A1 = linesA[p],
                        B0 = linesB[q - 1], B1 = linesB[q]
                    });
                    if (bays.Count >= cap) return bays;
                }
            }
            return bays;
        }

        /// <summary>
        /// Scores one minus the coefficient of variation, clamped to the range 0 to 1. Example:
        /// spans 6 and 4 give mean 5, standard deviation 1, score 0.8, which is below
        /// RegularityThreshold.
        /// </summary>
        private static double Regularity(List<double> spans)
        {
            if (spans.Count == 0) return 0;
            if (spans.Count == 1) return 1;
            double mean = spans.Average();
            if (mean <= 1e-9) return 0;
            double variance = spans.Sum(s => (s - mean) * (s - mean)) / spans.Count;
            double stdDev   = Math.Sqrt(variance);
            double coef     = stdDev / mean;
            double score    = 1.0 - coef;
            return score < 0 ? 0 : (score > 1 ? 1 : score);
        }

        /// <summary>
        /// Sorts a copy; an even count averages the two middle values, and an empty list gives 0.
        /// </summary>
        private static double Median(List<double> xs)
        {
            if (xs.Count == 0) return 0;
            var sorted = xs.OrderBy(x => x).ToList();
            int n = sorted.Count;
            return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) * 0.5;
        }

        /// <summary>
        /// Linear interpolation between neighbouring ranks; the list must already be sorted
        /// ascending, and p is expected to be between 0 and 1.
        /// </summary>
        public static double Percentile(List<double> sorted, double p)
        {
            if (sorted.Count == 0) return 0;
            if (sorted.Count == 1) return sorted[0];
            double idx = p * (sorted.Count - 1);
            int lo = (int)Math.Floor(idx);
            int hi = Math.Min(lo + 1, sorted.Count - 1);
            double frac = idx - lo;
            return sorted[lo] * (1 - frac) + sorted[hi] * frac;
        }

        private static void Acc(double x, double z,
            ref bool any, ref double minX, ref double maxX, ref double minZ, ref double maxZ)
        {
            // Marks that at least one point was seen, so the caller knows the initial sentinels
            // were replaced.
            any = true;
            if (x < minX) minX = x; if (x > maxX) maxX = x;
            if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
        }
    }
}
