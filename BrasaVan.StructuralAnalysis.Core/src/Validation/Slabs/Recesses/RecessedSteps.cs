/*
 * Checks used after recessed panels are placed. It tells whether a slab hole is the opening of a
 * recessed panel on the same level. It finds which panel edges have no carrying beam or wall, and
 * which beam runs along a given edge. Edges shorter than 0.5 m are never checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;

internal static class RecessedSteps
{
    // Panel edges shorter than this are not checked for a carrier.
    private const double MinStepM = 0.5;
    /// <summary>
    /// The sine of the angle between edge and beam, taken from the cross product of unit
    /// directions, may be at most 0.02, about 1.1°. The edge midpoint may lie up to 0.05 m past
    /// either beam end.
    /// </summary>
    private const double ParallelTolerance = 0.02;
    private const double EndTolerance = 0.05;

    /// <summary>
    /// A hole counts when some recessed slab within 0.3 m in elevation has its vertex average
    /// inside both the hole and its own outline. The vertex average is not the area centroid: for a
    /// strongly L-shaped panel it can fall outside the outline, and then that panel does not count.
    /// </summary>
    internal static bool IsRecessHole(
        PlacedMember slab, List<Vec3> hole, IEnumerable<PlacedMember> slabs)
    {
        if (hole == null || hole.Count < 3) return false;
        foreach (var lower in slabs)
        {
            if (lower.RecessM <= 0 || ReferenceEquals(lower, slab) || lower.Outline == null ||
                lower.Outline.Count < 3) continue;
            if (Math.Abs(lower.ElevationZ - slab.ElevationZ) > 0.3) continue;
            var center = new Vec3(lower.Outline.Average(p => p.X), lower.Outline.Average(p => p.Y),
                slab.ElevationZ);
            if (StructuralLayoutValidator.PointInPolygon(center, hole) &&
                StructuralLayoutValidator.PointInPolygon(center, lower.Outline)) return true;
        }

        return false;
    }

    // The panel's edges that no beam or wall carries.
    internal static List<(Vec3 a, Vec3 b)> Unframed(
        PlacedMember panel, IEnumerable<PlacedMember> beams,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        var unframed = new List<(Vec3 a, Vec3 b)>();
        // A null outline or an unrecessed panel gives an empty list.
        if (panel?.Outline == null || panel.RecessM <= 0) return unframed;
        var all = beams.Where(b => b.Type == PlacedMemberType.Beam && b.Start != null && b.End != null)
            .ToList();
        foreach (var (a, b) in Edges(panel))
            if (!StructuralLayoutValidator.SlabEdgeCarried(panel, a, b, all, walls))
                unframed.Add((a, b));
        return unframed;
    }

    /// <summary>
    /// Pairs each vertex with the next, wrapping the last to the first, so four vertices give edges
    /// 0–1, 1–2, 2–3 and 3–0. The short edges are then removed.
    /// </summary>
    internal static IEnumerable<(Vec3 A, Vec3 B)> Edges(PlacedMember panel) =>
        Enumerable.Range(0, panel.Outline.Count)
            .Select(i => (panel.Outline[i], panel.Outline[(i + 1) % panel.Outline.Count]))
            .Where(e => SlabCommon.Len(e.Item1, e.Item2) >= MinStepM);

    // The beam at the given level that runs along the edge from a to b, if any.
    internal static string BeamAlong(Vec3 a, Vec3 b, double z, List<PlacedMember> beams)
    {
        var length = SlabCommon.Len(a, b);
        if (length < 1e-6) return null;
        var ux = (b.X - a.X) / length;
        var uy = (b.Y - a.Y) / length;
        var mid = new Vec3((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, z);
        foreach (var beam in beams)
        {
            if (Math.Abs(StructuralLayoutValidator.BeamZ(beam) - z) > 0.3) continue;
            var blen = SlabCommon.Len(beam.Start, beam.End);
            if (blen < 1e-6) continue;
            var vx = (beam.End.X - beam.Start.X) / blen;
            var vy = (beam.End.Y - beam.Start.Y) / blen;
            if (Math.Abs(ux * vy - uy * vx) > ParallelTolerance) continue;
            // Only the edge midpoint is tested. For a beam from (0,0) to (4,0) and a midpoint at
            // (2,0.3), along = 2 is within [−0.05, 4.05] and the offset is 0.3 ≤ 0.5, so the beam
            // matches. A beam covering just the middle of a long edge therefore qualifies.
            var along = (mid.X - beam.Start.X) * vx + (mid.Y - beam.Start.Y) * vy;
            if (along < -EndTolerance || along > blen + EndTolerance) continue;
            var offset = Math.Abs((mid.X - beam.Start.X) * vy - (mid.Y - beam.Start.Y) * vx);
            // The first matching beam in the given order wins.
            if (offset <= 0.5) return RecessedCommon.Tag(beam);
        }

        return null;
    }
}
