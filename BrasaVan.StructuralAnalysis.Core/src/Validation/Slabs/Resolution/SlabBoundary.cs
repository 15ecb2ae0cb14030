/*
 * Repairs and reshapes a slab's plan geometry: its outline and its openings. Clean is the shared
 * first step, reducing any point loop to distinct corners. TryRepairOutline and CleanHoles then
 * reject loops that are too small or cross themselves, and normalize winding so outlines run
 * counter-clockwise and openings clockwise. MergeRectHoles folds overlapping rectangular openings
 * together. CutOut removes plan boxes from a slab exactly through a cell grid when every loop is
 * rectilinear, and otherwise adds the cut's bounding rectangle as an opening. Winding is judged by
 * the sign of StructuralLayoutValidator.SignedArea, with positive treated as counter-clockwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution
{
    /// <summary>
    /// The slab outline and its openings.
    /// </summary>
    internal static class SlabBoundary
    {
        /// <summary>
        /// Serves as the point-merge distance in Clean, the bound tolerance in SameBox, and the
        /// edge-contact distance in ReachesEdge.
        /// </summary>
        private const double PointMergeM = 0.02;
        private const double MinOutlineAreaM2 = 0.05;
        private const double MinOpeningAreaM2 = 0.01;
        private const double SameAreaToleranceM2 = 0.01;
        /// <summary>
        /// Serves as an absolute tolerance for axis alignment and overlap, and, scaled by edge
        /// lengths, as the collinearity threshold.
        /// </summary>
        private const double AxisToleranceM = 1e-6;

        /// <summary>Removes the points that break the closed polygon. Returns false when the
        /// outline cannot be made a closed polygon at all.</summary>
        public static bool TryRepairOutline(PlacedMember slab, List<SlabResolver.Action> log)
        {
            var cleaned = Clean(slab.Outline);
            // Fails for fewer than three corners, an area under 0.05 in either winding, or a
            // self-crossing loop; in that case slab.Outline is left untouched.
            if (cleaned.Count < 3 || Math.Abs(StructuralLayoutValidator.SignedArea(cleaned)) < MinOutlineAreaM2
                || StructuralLayoutValidator.SelfIntersects(cleaned))
                return false;

            // The reported count also includes NaN points and a closing point that repeats the
            // first.
            if (cleaned.Count != slab.Outline.Count)
                log.Add(new SlabResolver.Action
                {
                    Member = SlabCommon.Tag(slab),
                    What = $"boundary repaired: {slab.Outline.Count - cleaned.Count} duplicate, collinear or spike point(s) removed"
                });
            // Written back even when nothing was removed, so a clockwise outline is reversed here.
            slab.Outline = Orient(cleaned, ccw: true);
            return true;
        }

        /// <summary>One point per corner: NaN, duplicates and collinear or spike points go.</summary>
        public static List<Vec3> Clean(List<Vec3> points)
        {
            var list = new List<Vec3>();
            if (points == null) return list;
            foreach (var p in points)
            {
                // Only X and Y are checked for NaN; Z is not.
                if (double.IsNaN(p.X) || double.IsNaN(p.Y)) continue;
                // Compared with the last kept point, not the last seen one: for
                // (0,0),(0.015,0),(0.03,0) the middle point is dropped and (0.03,0) is kept.
                if (list.Count > 0 && SlabCommon.Len(list[list.Count - 1], p) <= PointMergeM) continue;
                list.Add(new Vec3(p.X, p.Y, p.Z));
            }
            if (list.Count > 1 && SlabCommon.Len(list[0], list[list.Count - 1]) <= PointMergeM)
                list.RemoveAt(list.Count - 1);
            // Each call removes at most one point and rescans from the start, stopping when no
            // redundant corner is left or fewer than three remain.
            while (list.Count >= 3 && RemoveFirstRedundantPoint(list)) { }
            return list;
        }

        /// <summary>Removes the first corner that lies on the segment of its neighbours or
        /// spikes straight back the way it came. False when every corner is needed.</summary>
        private static bool RemoveFirstRedundantPoint(List<Vec3> list)
        {
            for (int i = 0; i < list.Count && list.Count >= 3; i++)
            {
                var prev = list[(i - 1 + list.Count) % list.Count];
                var cur = list[i];
                var next = list[(i + 1) % list.Count];
                // Cross product of the incoming and outgoing edges; it is zero for a
                // straight-through point such as (0,0),(1,0),(2,0) and for a spike such as
                // (0,0),(1,0),(0,0).
                double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
                // The tolerance scales with the product of the two edge lengths, so long edges are
                // not held to a stricter angle; when that product is below 1, the tolerance stays
                // at 1e-6.
                if (Math.Abs(cross) <= AxisToleranceM * Math.Max(1.0, SlabCommon.Len(prev, cur) * SlabCommon.Len(cur, next)))
                {
                    list.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>Cleans every opening; one that is not a real hole or repeats another is dropped.</summary>
        public static List<List<Vec3>> CleanHoles(PlacedMember slab, List<SlabResolver.Action> log)
        {
            var kept = new List<List<Vec3>>();
            if (slab.Holes == null) return kept;
            for (int i = 0; i < slab.Holes.Count; i++)
            {
                // The cleaned copy is what gets checked and kept; slab.Holes itself is not
                // modified.
                var hole = Clean(slab.Holes[i]);
                string problem = HoleProblem(hole, slab.Outline);
                // An empty string from HoleProblem means the opening is acceptable.
                if (problem.Length > 0)
                {
                    log.Add(new SlabResolver.Action
                    {
                        Member = SlabCommon.Tag(slab),
                        What = $"opening {i + 1} dropped: it {problem}"
                    });
                    continue;
                }
                var sameCoords = Orient(hole, ccw: false);
                // Only openings already kept are compared, so of two duplicates the earlier one
                // survives and the later index is reported.
                if (kept.Any(k => SameBox(k, sameCoords)))
                {
                    log.Add(new SlabResolver.Action
                    {
                        Member = SlabCommon.Tag(slab),
                        What = $"opening {i + 1} dropped: a duplicate"
                    });
                    continue;
                }
                kept.Add(sameCoords);
            }
            return kept;
        }

        private static string HoleProblem(List<Vec3> hole, IReadOnlyList<Vec3> outline)
        {
            if (hole.Count < 3 || Math.Abs(StructuralLayoutValidator.SignedArea(hole)) < MinOpeningAreaM2)
                return "is not a closed region";
            if (StructuralLayoutValidator.SelfIntersects(hole)) return "crosses itself";
            // An opening is rejected only when none of its corners lies inside the outline and no
            // outline corner lies inside it, so a partly overlapping opening is kept.
            if (!hole.Any(p => StructuralLayoutValidator.PointInPolygon(p, outline))
                && !outline.Any(p => StructuralLayoutValidator.PointInPolygon(p, hole)))
                return "lies outside the slab";
            return "";
        }

        /// <summary>
        /// Merges rectangular openings that overlap into their common bounding rectangle,
        /// until no overlapping pair is left.
        /// </summary>
        public static List<List<Vec3>> MergeRectHoles(List<List<Vec3>> holes)
        {
            // Each pass merges one pair and shortens the list by one, so the loop ends; the list
            // passed in is changed in place and returned.
            while (MergeFirstOverlappingPair(holes)) { }
            return holes;
        }

        private static bool MergeFirstOverlappingPair(List<List<Vec3>> holes)
        {
            for (int i = 0; i < holes.Count; i++)
                for (int j = i + 1; j < holes.Count; j++)
                {
                    // Non-rectangular openings are never merged, even when they overlap a
                    // rectangle.
                    if (!IsRect(holes[i]) || !IsRect(holes[j])) continue;
                    var (x0, y0, x1, y1) = Box(holes[i]);
                    var (a0, b0, a1, b1) = Box(holes[j]);
                    // Both axes need a positive overlap: (0,0,2,1) and (1,0.5,3,2) overlap by 1
                    // and 0.5 and become (0,0,3,2), while (0,0,1,1) and (1,0,2,1) only share an
                    // edge and stay separate.
                    if (Math.Min(x1, a1) - Math.Max(x0, a0) <= AxisToleranceM
                        || Math.Min(y1, b1) - Math.Max(y0, b0) <= AxisToleranceM) continue;
                    // The merged rectangle takes the Z of the first opening's first corner.
                    double z0 = holes[i][0].Z;
                    var merged = Rect(Math.Min(x0, a0), Math.Min(y0, b0), Math.Max(x1, a1), Math.Max(y1, b1), z0, cw: true);
                    // j is removed first because j > i, which leaves index i unchanged.
                    holes.RemoveAt(j);
                    holes.RemoveAt(i);
                    holes.Add(merged);
                    return true;
                }
            return false;
        }

        /// <summary>A slab made of rectangles loses exactly the cut area. Any other slab, or one
        /// the cut would not leave as a single outline, gets the bounding rectangle of the cut
        /// as a hole. Returns true when the Outline and Holes were recomputed exactly.</summary>
        public static bool CutOut(PlacedMember slab, IReadOnlyList<PlanBox> cut)
        {
            // For an empty cut or a degenerate outline, the slab is left as it is and the method
            // returns false.
            if (cut.Count == 0 || slab.Outline == null || slab.Outline.Count < 3) return false;
            double z = slab.Outline[0].Z;

            bool handled;
            if (PlanCells.IsRectilinear(slab.Outline) && !slab.Holes.Any(h => !PlanCells.IsRectilinear(h)))
                handled = TryCutCells(slab, cut, z);   // a polygon made of rectangles: cut exactly
            else
                handled = false;
            if (!handled)
            {
                // Fallback: one opening covering the bounding box of all cut boxes together, which
                // can remove more than the cut; false marks the result as approximate.
                var box = StructuralLayoutValidator.Bounds(cut);
                slab.Holes.Add(Rect(box.MinX, box.MinY, box.MaxX, box.MaxY, z, cw: true));
                return false;
            }
            return true;
        }

        private static bool TryCutCells(PlacedMember slab, IReadOnlyList<PlanBox> cut, double z)
        {
            // Outline, opening and cut-edge coordinates feed the grid, and a position is kept only
            // where the slab covers it and no cut box contains it.
            var lines = slab.Outline.Concat(slab.Holes.SelectMany(h => h)).ToList();
            var grid = PlanCells.Of(
                lines.Select(p => p.X).Concat(cut.SelectMany(b => new[] { b.MinX, b.MaxX })),
                lines.Select(p => p.Y).Concat(cut.SelectMany(b => new[] { b.MinY, b.MaxY })),
                (x, y) => StructuralLayoutValidator.SlabCovers(slab, x, y) && !cut.Any(b => b.Contains(x, y)));
            var loops = grid.Loops(z);
            var outer = loops.Where(l => StructuralLayoutValidator.SignedArea(l) > 0).ToList();
            // Zero or several counter-clockwise loops fail here, and CutOut then falls back to the
            // bounding rectangle.
            if (outer.Count != 1) return false;   // the cut shut the slab in half

            slab.Outline = Orient(outer[0], ccw: true);
            // The negative-area loops replace the previous openings and are stored clockwise.
            slab.Holes = loops.Where(l => StructuralLayoutValidator.SignedArea(l) < 0).Select(l => Orient(l, ccw: false)).ToList();
            return true;
        }

        /// <summary>True when a corner of the cut lies outside the slab or on its edge, so the
        /// cut bites into its boundary.</summary>
        public static bool ReachesEdge(PlacedMember slab, IReadOnlyList<PlanBox> cut) =>
            cut.Any(b => new[] { (b.MinX, b.MinY), (b.MaxX, b.MinY), (b.MaxX, b.MaxY), (b.MinX, b.MaxY) }
                .Any(c => {
                    // Corners are tested at the slab's ElevationZ.
                    var p = new Vec3(c.Item1, c.Item2, slab.ElevationZ);
                    // A corner outside the outline, or within 0.02 of it, counts, so a cut flush
                    // with the boundary reaches the edge.
                    return !StructuralLayoutValidator.PointInPolygon(p, slab.Outline)
                        || StructuralLayoutValidator.DistanceToPolygonEdge(p, slab.Outline) <= PointMergeM;
                }));
        /// <summary>
        /// Applies the same test to each corner of an opening, keeping the corner's own Z.
        /// </summary>
        public static bool ReachesEdge(PlacedMember slab, IReadOnlyList<Vec3> hole) =>
            hole.Any(c => !StructuralLayoutValidator.PointInPolygon(c, slab.Outline)
                       || StructuralLayoutValidator.DistanceToPolygonEdge(c, slab.Outline) <= PointMergeM);

        public static List<Vec3> Orient(List<Vec3> points, bool ccw)
        {
            // Zero area counts as clockwise, so a degenerate loop is reversed only when ccw is
            // true.
            bool isCcw = StructuralLayoutValidator.SignedArea(points) > 0;
            // When no change is needed, the input list itself is returned, so the result may alias
            // it; otherwise a reversed copy is returned.
            if (isCcw == ccw) return points;
            var r = new List<Vec3>(points);
            r.Reverse();
            return r;
        }

        public static List<Vec3> Rect(double x0, double y0, double x1, double y1, double z, bool cw)
        {
            // This order is counter-clockwise when x0 < x1 and y0 < y1; cw reverses it.
            var pts = new List<Vec3>
            {
                new Vec3(x0, y0, z), new Vec3(x1, y0, z), new Vec3(x1, y1, z), new Vec3(x0, y1, z)
            };
            if (cw) pts.Reverse();
            return pts;
        }

        private static bool IsRect(List<Vec3> hole) =>
            hole.Count == 4 && Enumerable.Range(0, 4).All(i => {
                var a = hole[i]; var b = hole[(i + 1) % 4];
                return Math.Abs(a.X - b.X) < AxisToleranceM || Math.Abs(a.Y - b.Y) < AxisToleranceM;
            });

        private static (double, double, double, double) Box(List<Vec3> p) =>
            (p.Min(q => q.X), p.Min(q => q.Y), p.Max(q => q.X), p.Max(q => q.Y));

        private static bool SameBox(List<Vec3> a, List<Vec3> b)
        {
            var (ax0, ay0, ax1, ay1) = Box(a);
            var (bx0, by0, bx1, by1) = Box(b);
            // Two loops match when all four bounds differ by less than 0.02 and their absolute
            // areas by less than 0.01, so an L-shape and a rectangle with the same bounds differ.
            return Math.Abs(ax0 - bx0) < PointMergeM && Math.Abs(ay0 - by0) < PointMergeM
                && Math.Abs(ax1 - bx1) < PointMergeM && Math.Abs(ay1 - by1) < PointMergeM
                && Math.Abs(Math.Abs(StructuralLayoutValidator.SignedArea(a)) - Math.Abs(StructuralLayoutValidator.SignedArea(b))) < SameAreaToleranceM2;
        }
    }
}
