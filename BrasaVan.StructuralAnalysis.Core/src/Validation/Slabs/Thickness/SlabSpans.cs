using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness
{
    /// <summary>A slab's span and overhang, measured along the edges of its
    /// own panels: the longest edge two supports bound, the longest line of
    /// columnless bays from one column line to the next (<c>column_grid</c>),
    /// or its whole bounding box before any framing exists.</summary>
    internal static class SlabSpans
    {
        const string PanelShort = "panel_short", PanelLong = "panel_long", ColumnGrid = "column_grid";
        const double GridLineToleranceM = 0.5, ColumnNearSlabM = 0.5, MinGridSpanM = 0.05, MinCantileverEdgeM = 0.5;
        const double ParallelTolerance = 0.02, MinBehindEdgeM = 0.05, MinAlongShare = 0.5;

        /// <summary>A slab governs by the span any of its own panels frames
        /// (the panel's long or short side, per the system's rule), falling
        /// back to its longer or shorter bounding side before anything frames
        /// it. <c>column_grid</c> measures the longest uninterrupted
        /// column-to-column line under the slab instead, falling back to its
        /// panels' long side where no column line spans it.</summary>
        public static double Governing(PlacedMember slab, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<WallLine> walls, SlabSystemRule rule, out string basis)
        {
            basis = "";
            if (rule == null) rule = SlabThicknessFormula.Solid;
            if (slab.Outline == null || slab.Outline.Count < 3) return 0;
            // A missing basis reads as panel_short; case and surrounding spaces are ignored.
            var spanBasis = (rule.SpanBasis ?? PanelShort).Trim().ToLowerInvariant();
            if (spanBasis == ColumnGrid)
            {
                // Fewer than two such columns, or none sharing a line, give 0 and fall through to
                // the panel long side.
                double grid = ColumnGridSpan(slab, members);
                if (grid > 0) { basis = "the longest column-to-column span under it"; return grid; }
            }
            bool longSide = spanBasis == PanelLong || spanBasis == ColumnGrid;
            double span;
            if (TryPanelSpan(slab, members, walls, longSide, out span))
            {
                basis = longSide ? "its largest panel's long side" : "its largest panel's short side";
                return span;
            }
            basis = longSide ? "its longer side — nothing frames it yet" : "its shorter side — no beams frame it yet";
            return BoundingSide(slab.Outline, longSide);
        }

        /// <summary>The longest span of this slab's own panels on one side:
        /// false when nothing at this level frames it.</summary>
        static bool TryPanelSpan(PlacedMember slab, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<WallLine> walls, bool longSide, out double span)
        {
            span = 0;
            var beams = members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
            var columns = members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            var supports = SupportRunsAt(slab.ElevationZ, beams, columns, walls);
            if (supports.Count == 0) return false;
            // Strip panels never govern, so a slab framed only into strips falls back to its
            // bounding box.
            var panels = SlabPanels(slab, supports).Where(p => !p.IsStrip).ToList();
            if (panels.Count == 0) return false;
            span = longSide ? panels.Max(p => p.Long) : panels.Max(p => p.Short);
            return true;
        }

        static double BoundingSide(IReadOnlyList<Vec3> outline, bool longSide)
        {
            // Measured on the axis-aligned box: an outline over x 0–6 and y 0–4 gives 6 long and 4
            // short.
            double width = outline.Max(p => p.X) - outline.Min(p => p.X);
            double depth = outline.Max(p => p.Y) - outline.Min(p => p.Y);
            return longSide ? Math.Max(width, depth) : Math.Min(width, depth);
        }

        /// <summary>The longest line of columnless bays under the slab: a
        /// column supports the ceiling it tops.</summary>
        static double ColumnGridSpan(PlacedMember slab, IReadOnlyList<PlacedMember> members)
        {
            // Only columns whose top lies within 0.3 m of the slab, and whose start point falls
            // inside the outline or within 0.5 m of its edge, are counted.
            var columns = members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null)
                .Where(c => Math.Abs(ColumnTopZ(c) - slab.ElevationZ) <= 0.3)
                .Where(c => PointInPolygon(c.Start!, slab.Outline) || DistanceToPolygonEdge(c.Start!, slab.Outline) <= ColumnNearSlabM)
                .ToList();
            if (columns.Count < 2) return 0;
            double best = 0;
            foreach (var start in columns)
            {
                // Each column looks only forward to its nearest neighbour on either axis, so the
                // result is the widest single bay, not a whole line. Columns at x = 0, 6 and 14 on
                // one line give 8.
                best = Math.Max(best, NextColumnDistance(start, columns, alongX: true));
                best = Math.Max(best, NextColumnDistance(start, columns, alongX: false));
            }
            return best;
        }

        /// <summary>
        /// A column's top is its higher end; with no end point, its start stands for it.
        /// </summary>
        static double ColumnTopZ(PlacedMember c) =>
            c.End == null ? c.Start!.Z : Math.Max(c.Start!.Z, c.End.Z);

        /// <summary>The nearest column downstream of <paramref name="from"/> on
        /// the given grid axis: its line runs at the matching grid coordinate,
        /// within the tolerance; 0 when there is none.</summary>
        static double NextColumnDistance(PlacedMember from, List<PlacedMember> columns, bool alongX)
        {
            // A column counts as downstream only if it lies more than 5 cm ahead and within 0.5 m
            // across, so coincident and rearward columns are ignored.
            return columns.Where(o => !ReferenceEquals(o, from))
                .Select(o => (along: alongX ? o.Start!.X - from.Start!.X : o.Start!.Y - from.Start!.Y,
                               across: alongX ? o.Start!.Y - from.Start!.Y : o.Start!.X - from.Start!.X))
                .Where(k => k.along > MinGridSpanM && Math.Abs(k.across) <= GridLineToleranceM)
                .OrderBy(k => k.along).Select(k => k.along).FirstOrDefault();
        }

        /// <summary>The slab's overhang: the farthest any free edge reaches
        /// past the nearest parallel beam or wall line behind it.</summary>
        public static double Cantilever(PlacedMember slab, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<WallLine> walls, out string at)
        {
            at = "";
            if (slab?.Outline == null || slab.Outline.Count < 3) return 0;
            var beams = members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
            var supports = SlabCommon.SupportsAt(slab.ElevationZ, beams, walls);
            if (supports.Count == 0) return 0;                 // no support line here: nothing to hang off
            // A slab declared a cantilever may hang past its support by any
            // distance; any other slab only up to 2.5 m.
            bool declared = StructuralLayoutValidator.SlabDeclaresCantilever(slab);
            double orientation = SlabCommon.Orientation(slab.Outline);
            double cantilever = 0;
            for (int i = 0; i < slab.Outline.Count; i++)
            {
                var a = slab.Outline[i];
                var b = slab.Outline[(i + 1) % slab.Outline.Count];
                double length = SlabCommon.Len(a, b);
                // Edges under 0.5 m are not measured as an overhang.
                if (length < MinCantileverEdgeM) continue;
                if (StructuralLayoutValidator.SlabEdgeCarried(slab, a, b, beams, walls)) continue;
                double distance;
                string support;
                if (!TryNearestSupportBehind(a, b, length, orientation, supports, out distance, out support)) continue;
                if (!declared && distance > 2.5) continue;
                // Keeps the farthest overhang; on a tie, the first edge found stays.
                if (distance <= cantilever) continue;
                cantilever = distance;
                at = $"the free edge ({Math.Round(a.X, 2)}, {Math.Round(a.Y, 2)})–({Math.Round(b.X, 2)}, {Math.Round(b.Y, 2)}) past {support}";
            }
            return cantilever;
        }

        /// <summary>The nearest support line behind a free edge: one that
        /// runs parallel to it, overlaps it along its length, and lies on the
        /// interior side. A support on the edge itself never counts.</summary>
        /// <param name="orientation">+1 or −1 from SlabCommon.Orientation(slab.Outline)</param>
        static bool TryNearestSupportBehind(Vec3 a, Vec3 b, double length, double orientation,
            List<SlabCommon.SupportLine> supports, out double distance, out string support)
        {
            double ux = (b.X - a.X) / length, uy = (b.Y - a.Y) / length;
            // This is the edge direction turned a quarter turn, its sign set by the outline's
            // orientation so that it points to the interior side.
            double nx = -uy * orientation, ny = ux * orientation;
            distance = double.MaxValue;
            support = "";
            foreach (var line in supports)
            {
                double lineLength = SlabCommon.Len(line.A, line.B);
                // A zero-length line has no direction and would divide by zero.
                if (lineLength < 0.000001) continue;
                double lux = (line.B.X - line.A.X) / lineLength, luy = (line.B.Y - line.A.Y) / lineLength;
                // The cross product of two unit vectors is the sine of the angle between them;
                // 0.02 allows about 1.15°.
                if (Math.Abs(ux * luy - uy * lux) > ParallelTolerance) continue;
                double overlap = OverlapAlongEdge(a, ux, uy, length, line);
                // The support must run along at least half the edge, so a 4 m edge needs 2 m of
                // overlap.
                if (overlap < MinAlongShare * length) continue;
                // A parallel line sits at one distance along its whole length, so its first point
                // gives that distance.
                double behind = (line.A.X - a.X) * nx + (line.A.Y - a.Y) * ny;
                // Supports within 5 cm of the edge, or on its outer side, are not behind it. Of
                // the rest, the nearest wins.
                if (behind <= MinBehindEdgeM || behind >= distance) continue;
                distance = behind;
                support = line.What;
            }
            return !(distance == double.MaxValue);
        }

        static double OverlapAlongEdge(Vec3 edgeStart, double ux, double uy, double edgeLength, SlabCommon.SupportLine line)
        {
            double a = (line.A.X - edgeStart.X) * ux + (line.A.Y - edgeStart.Y) * uy;
            double b = (line.B.X - edgeStart.X) * ux + (line.B.Y - edgeStart.Y) * uy;
            // Both ends are projected onto the edge and the overlap is clipped to the edge; a
            // disjoint line gives a negative value. A line over 3–8 on a 5 m edge gives 2.
            return Math.Min(edgeLength, Math.Max(a, b)) - Math.Max(0, Math.Min(a, b));
        }
    }
}
