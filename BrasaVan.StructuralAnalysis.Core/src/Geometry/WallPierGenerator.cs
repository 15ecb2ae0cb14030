using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Sprint 17.1 — synthesizes structural frame members (line elements) out of
    /// massless loadbearing wall planes extracted by the RVT runner.
    ///
    /// Pipeline: identify each loadbearing wall plate, split its vertices into a
    /// lower and an upper group, then synthesize vertical pier columns through
    /// the wall between consecutive floor levels inside its Y range.
    ///
    /// Why: the RVT runner emits both linear members AND massless wall
    /// plates; the wall plates carry rich structural info but the downstream
    /// Core model would otherwise leave every loadbearing wall without a
    /// load path.
    /// </summary>
    public static class WallPierGenerator
    {
        /// <summary>
        /// Floor for synthetic pier Revit ids. The real start is this or one above the highest id
        /// already on a member or plate, whichever is larger.
        /// </summary>
        public const long PierRevitIdBase = 900000000L; // 9e8 — well above any real Revit ElementId
        public const string PierIdPrefix = "wallpier_";
        private const int PierSectionIdBase = 9000000;  // above Revit type-id range

        /// <summary>
        /// Matching is ordinal and so case-sensitive. Members with a null Id are skipped.
        /// </summary>
        public static System.Collections.Generic.HashSet<long> PierIds(PhysicalModel physical) =>
            new System.Collections.Generic.HashSet<long>(
                physical.LinearMembers.Values
                        .Where(m => m.Id != null && m.Id.StartsWith(PierIdPrefix, StringComparison.Ordinal))
                        .Select(m => m.RevitElementId));

        /// <summary>
        /// Wall pier (web column) generation. For each loadbearing wall plane we
        /// synthesize vertical web columns into the wall: one per floor-to-floor
        /// slice, with the wall thickness as section width. Long walls can be
        /// split along their plan length into several adjacent piers when the
        /// depth/height ratio cap requires it.
        /// </summary>
        public static WallPierReport Apply(PhysicalModel physical, WallPierOptions options)
        {
            if (physical == null) throw new ArgumentNullException(nameof(physical));
            // A null options argument falls back to the defaults.
            options = options ?? new WallPierOptions();
            var report = new WallPierReport();
            // When disabled, the model is left untouched and an all-zero report is returned.
            if (!options.Enabled) return report;

            // Snap pier endpoints onto frame ends. Collect every frame member
            // endpoint once, then for each pier coordinate we look for a
            // frame endpoint within the weld radius and use it instead of the
            // interpolated wall-plane position.
            var frameEndpoints = new List<Point3D>(physical.LinearMembers.Count * 2);
            // The endpoints are collected before any pier is added, so piers only weld onto
            // members that existed on entry, never onto each other.
            foreach (var lm in physical.LinearMembers.Values)
            {
                frameEndpoints.Add(lm.StartPoint);
                frameEndpoints.Add(lm.EndPoint);
            }

            int gen = 0;
            // DefaultIfEmpty yields a null element for an empty collection, hence the
            // null-conditional. Example: highest existing id 1200 gives a start of 900000000, and
            // the first pier gets 900000001 because gen is pre-incremented.
            long nextPierRevitId = Math.Max(PierRevitIdBase,
                Math.Max(physical.LinearMembers.Values.DefaultIfEmpty().Max(m => m?.RevitElementId ?? 0L),
                         physical.PlateElements.Values.DefaultIfEmpty().Max(p => p?.RevitElementId ?? 0L))
                + 1L);

            var wallEntries = physical.PlateElements.ToList();
            foreach (var kv in wallEntries)
            {
                // Only plates whose category is "Wall", in any letter case, are processed.
                if (!string.Equals(kv.Value.Category, "Wall", StringComparison.OrdinalIgnoreCase)) continue;
                var plate = kv.Value;
                // Plates with fewer than 3 vertices are not counted in WallsConsidered.
                if (plate.Vertices.Count < 3) continue;

                report.WallsConsidered++;
                var allYs = plate.Vertices.Select(v => v.Y).ToList();
                double minY = allYs.Min(), maxY = allYs.Max();
                double midY = (minY + maxY) / 2.0;

                // Vertices exactly at midY go to the low group. A wall whose vertices all share
                // one Y leaves the high group empty and is skipped as degenerate.
                var lowVerts  = plate.Vertices.Where(v => v.Y <= midY).ToList();
                var highVerts = plate.Vertices.Where(v => v.Y >  midY).ToList();
                if (lowVerts.Count == 0 || highVerts.Count == 0)
                {
                    report.WallsSkippedDegenerate++;
                    continue;
                }

                // Bottom and top are centroids of each group, so the height is measured between
                // the centroids, not between minY and maxY.
                var bottom = Average(lowVerts);
                var top    = Average(highVerts);
                double wallHeightM = Math.Abs(top.Y - bottom.Y);
                if (wallHeightM < options.MinSegmentHeightM)
                {
                    report.WallsSkippedDegenerate++;
                    continue;
                }

                // The wall's plan length is the largest distance between two
                // of its lower vertices.
                double wallPlanLength = MaxPairwiseDistance(lowVerts);
                if (wallPlanLength < options.MinSegmentLengthM)
                {
                    report.WallsSkippedTooSmall++;
                    continue;
                }

                // Split floor-to-floor wall segments at intermediate floor
                // elevations so a multi-storey wall becomes one pier per storey
                // instead of one slender pier. Bottom and top floors anchor at
                // the wall ends; pier element IDs get a segment-index suffix so
                // the exporter can still group them.
                var boundaries = new List<double> { minY, maxY };
                // Floor elevations within 5 cm of either wall end are ignored. Example: a wall
                // from 0 to 6 m with floors at 0.03, 3.0 and 5.98 gives boundaries 0, 3 and 6.
                foreach (double fe in options.FloorElevationsM)
                    if (fe > minY + 0.05 && fe < maxY - 0.05) boundaries.Add(fe);
                boundaries.Sort();
                {
                    // Drops any boundary within 5 cm of the previously kept one. If the whole wall
                    // spans 5 cm or less, only minY survives and no slice is produced.
                    var dedup = new List<double> { boundaries[0] };
                    for (int i = 1; i < boundaries.Count; i++)
                        if (boundaries[i] - dedup[dedup.Count - 1] > 0.05) dedup.Add(boundaries[i]);
                    boundaries = dedup;
                }

                // Precompute the extreme vertex pairs once per wall so the
                // per-segment slice doesn't pay the O(N²) cost on every iteration.
                var lowA = lowVerts[0]; var lowB = lowVerts[0]; double lowBest = -1;
                for (int i = 0; i < lowVerts.Count; i++)
                    for (int j = i + 1; j < lowVerts.Count; j++)
                    {
                        double d = Dist(lowVerts[i], lowVerts[j]);
                        if (d > lowBest) { lowBest = d; lowA = lowVerts[i]; lowB = lowVerts[j]; }
                    }
                var highA = highVerts[0]; var highB = highVerts[0]; double highBest = -1;
                for (int i = 0; i < highVerts.Count; i++)
                    for (int j = i + 1; j < highVerts.Count; j++)
                    {
                        double d = Dist(highVerts[i], highVerts[j]);
                        if (d > highBest) { highBest = d; highA = highVerts[i]; highB = highVerts[j]; }
                    }
                // Endpoint pairing: A↔A' should be close, B↔B' should be close.
                if (Dist(lowA, highA) + Dist(lowB, highB) > Dist(lowA, highB) + Dist(lowB, highA))
                {
                    var tmp = highA; highA = highB; highB = tmp;
                }
                // A ratio of zero or less disables the cap. The threshold is then MaxValue, giving
                // one full-length pier per slice.
                bool allowSegLen = options.MaxDepthToHeightRatio > 0;
                bool segmentedFlag = false;
                for (int i = 0; i < boundaries.Count - 1; i++)
                {
                    double elMin = boundaries[i];
                    double elMax = boundaries[i + 1];
                    double elH = elMax - elMin;

                    // Depth splitting: if the wall plan length exceeds the
                    // depth/height ratio cap, split the wall along its axis
                    // into adjacent parallel bar members, each at its own
                    // plan position across the height.
                    double depthThresh = allowSegLen
                        ? Math.Max(options.MaxDepthToHeightRatio * elH, 0.3)
                        : double.MaxValue;
                    bool thisWallSegmented = allowSegLen
                                            && options.SegmentAlongLength
                                            && wallPlanLength > depthThresh;
                    int depthSubCount = thisWallSegmented
                        ? (int)Math.Ceiling(wallPlanLength / depthThresh)
                        : 1;
                    // Without splitting, the depth is clipped to the threshold. Example: the same
                    // 14 m wall with SegmentAlongLength off gets a single 6 m deep pier.
                    double actualPierDepthM = depthSubCount > 1
                        ? wallPlanLength / depthSubCount
                        : Math.Min(wallPlanLength, depthThresh);

                    // The cap made the pier shallower than the host wall is
                    // long; count it so the coverage gate is traceable.
                    if (allowSegLen && actualPierDepthM < wallPlanLength - 1e-9)
                    {
                        report.PiersDepthCapped++;
                    }

                    int subCount = depthSubCount;
                    // Counts each wall once, however many of its slices get split.
                    if (subCount > 1 && !segmentedFlag)
                    {
                        report.WallsSegmented++;
                        segmentedFlag = true;
                    }
                    for (int k = 0; k < subCount; k++)
                    {
                        Point3D bAnchor, tAnchor;
                        if (subCount == 1)
                        {
                            // The first and last slices use the centroids directly. Intermediate
                            // boundaries are interpolated on the bottom-to-top line.
                            bAnchor = (i == 0)                       ? bottom : InterpolateInPlane(minY, wallHeightM, bottom, top, elMin);
                            tAnchor = (i == boundaries.Count - 2)     ? top    : InterpolateInPlane(minY, wallHeightM, bottom, top, elMax);
                        }
                        else
                        {
                            // Each sub-bar sits at the centre of its share of the length. With 3
                            // sub-bars, u is 1/6, 1/2 and 5/6.
                            double u = (k + 0.5) / subCount;
                            bAnchor = InterpolateInPlane(minY, wallHeightM,
                                Lerp(lowA,  lowB,  u), Lerp(highA, highB, u),
                                elMin);
                            tAnchor = InterpolateInPlane(minY, wallHeightM,
                                Lerp(lowA,  lowB,  u), Lerp(highA, highB, u),
                                elMax);
                        }

                        // Weld each pier endpoint onto the nearest real
                        // frame-member endpoint. Sub-bars of a split pier use
                        // the segment weld radius, single piers the regular one.
                        bool bWelded = false, tWelded = false;
                        double segRadius = subCount > 1
                            ? options.SegmentWeldRadiusM
                            : options.WeldRadiusM;
                        // Welding can move an end off the boundary elevation, or move both ends
                        // onto one point. This is why the length is measured afterwards.
                        var bOut = WeldOnto(bAnchor, ref bWelded, segRadius, frameEndpoints);
                        var tOut = WeldOnto(tAnchor, ref tWelded, segRadius, frameEndpoints);
                        // Weld counters are bumped even if the pier is then dropped below for
                        // being too short.
                        if (bWelded) report.BottomsWelded++;
                        if (tWelded) report.TopsWelded++;
                        bAnchor = bOut; tAnchor = tOut;

                        double segLen = Math.Abs(tAnchor.Y - bAnchor.Y);
                        if (segLen < options.MinSegmentHeightM)
                        {
                            // Counted per dropped pier, so this tally can exceed the number of
                            // walls.
                            report.WallsSkippedDegenerate++;
                            continue;
                        }

                        // The suffix is the slice index, plus the sub-bar index when split, e.g.
                        // "2" or "2_1". The indexer assignments below replace any entry already
                        // stored under the same key or section id.
                        string suffix = subCount > 1 ? $"{i}_{k}" : $"{i}";
                        var pierSection = new Section
                        {
                            Id        = PierSectionIdBase + (++gen),
                            Name      = "WallPier_" + kv.Key + "_" + suffix,
                            SectionType = "RECT",
                            MaterialId  = plate.MaterialId,
                            Width   = Math.Max(1.0, plate.Thickness    * 1000.0),
                            // Pier depth = wall plan length / subCount when
                            // the depth/height cap forces a split, else the
                            // plan length limited by the cap.
                            Height  = Math.Max(1.0, actualPierDepthM * 1000.0),
                        };
                        physical.Sections[pierSection.Id] = pierSection;
                        string pierId = PierIdPrefix + kv.Key + "_" + suffix;
                        // Sharing gen with the section id gives each pier a distinct Revit id
                        // within one run.
                        physical.LinearMembers[pierId] = new LinearMember
                        {
                            Id            = pierId,
                            RevitElementId = nextPierRevitId + gen,
                            SourceGuid    = null,
                            StartPoint    = bAnchor,
                            EndPoint      = tAnchor,
                            Length        = segLen,
                            MemberType    = "column",   // vertical → Y-axis pairing in exporter
                            SectionId     = pierSection.Id,
                            MaterialId    = plate.MaterialId,
                            RotationAngle = 0.0,
                            Category      = "Wall Pier (synthetic)",
                        };
                        report.PiersCreated++;
                    }
                }
            }

            return report;
        }

        private static double Dist(Point3D a, Point3D b)
        {
            var dx = a.X - b.X; var dy = a.Y - b.Y; var dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static Point3D Lerp(Point3D a, Point3D b, double u) =>
            new Point3D(a.X + (b.X - a.X) * u,
                        a.Y + (b.Y - a.Y) * u,
                        a.Z + (b.Z - a.Z) * u);

        /// <summary>
        /// Interpolate along a planar 3D line at height elY, using the
        /// wall's minimum Y and wall height for the planar lerp parameter.
        /// </summary>
        private static Point3D InterpolateInPlane(double minY, double heightM,
                                                  Point3D a, Point3D b,
                                                  double elY)
        {
            // u is measured from the wall's minimum Y over the centroid height. Y is set to elY
            // exactly, while X and Z follow the line.
            var u = (elY - minY) / heightM;
            return new Point3D(a.X + (b.X - a.X) * u,
                               elY,
                               a.Z + (b.Z - a.Z) * u);
        }

        /// <summary>
        /// Sprint 17.2 v7: snap a pier-endpoint Point3D onto the nearest
        /// frame-member endpoint within radiusM, or return the input
        /// unchanged when no endpoint is in range.
        /// </summary>
        private static Point3D WeldOnto(Point3D p, ref bool welded, double radiusM,
                                        List<Point3D> frameEndpoints)
        {
            // Only endpoints at or within the radius qualify. Because of the <=, a later endpoint
            // at the same distance replaces an earlier one.
            double best = radiusM;
            Point3D bestPt = p;
            bool any = false;
            foreach (var fp in frameEndpoints)
            {
                var dx = fp.X - p.X;
                var dy = fp.Y - p.Y;
                var dz = fp.Z - p.Z;
                var d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (d <= best)
                {
                    best = d;
                    bestPt = fp;
                    any = true;
                }
            }
            welded = any;
            return any ? bestPt : p;
        }

        /// <summary>
        /// Callers only pass non-empty lists; an empty one would divide by zero.
        /// </summary>
        private static Point3D Average(List<Point3D> pts)
        {
            double sx = 0, sy = 0, sz = 0;
            foreach (var p in pts) { sx += p.X; sy += p.Y; sz += p.Z; }
            int n = pts.Count;
            return new Point3D(sx / n, sy / n, sz / n);
        }

        private static double MaxPairwiseDistance(List<Point3D> pts)
        {
            double best = 0;
            for (int i = 0; i < pts.Count; i++)
                for (int j = i + 1; j < pts.Count; j++)
                {
                    var dx = pts[i].X - pts[j].X;
                    var dy = pts[i].Y - pts[j].Y;
                    var dz = pts[i].Z - pts[j].Z;
                    var d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    if (d > best) best = d;
                }
            return best;
        }
    }
}
