/*
 * Geometry helpers shared by the recessed-panel code. Shared estimates how much two outlines
 * overlap by sampling a grid over the intersection of their bounding boxes. Samples returns grid
 * points that fall inside one outline. Flat and Orient copy an outline to a given height, with
 * Orient also setting its winding. The rest format numbers and member names for messages. Only X
 * and Y are sampled, and every generated point sits at z = 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;

// The sunken-slab geometry shared by everything that builds or checks recessed panels.
internal static class RecessedCommon
{
    /// <summary>
    /// The overlap estimate tests 20 × 20 = 400 cell centres, so each cell found inside both
    /// outlines stands for 1/400 of the shared box.
    /// </summary>
    private const int ShareGrid = 20;

    // The grid the pocket is sampled on: coarser is faster.
    private const int SampleGrid = 8;

    /// <summary>
    /// Returns the estimated overlap area divided by the larger of the two outline areas. For
    /// example, two 2 × 2 squares offset by 1 in X share a 1 × 2 box, and all 400 centres fall
    /// inside both. That gives an overlap of 2, divided by the larger area of 4, for a result of
    /// 0.5. An outline with fewer than three points, or boxes that only touch, give 0.
    /// </summary>
    internal static double Shared(
        IReadOnlyList<Vec3> a, IReadOnlyList<Vec3> b)
    {
        if (a == null || b == null || a.Count < 3 || b.Count < 3) return 0;
        var x0 = Math.Max(a.Min(p => p.X), b.Min(p => p.X));
        var x1 = Math.Min(a.Max(p => p.X), b.Max(p => p.X));
        var y0 = Math.Max(a.Min(p => p.Y), b.Min(p => p.Y));
        var y1 = Math.Min(a.Max(p => p.Y), b.Max(p => p.Y));
        if (x1 <= x0 || y1 <= y0) return 0;
        var inside = 0;
        for (var i = 0; i < ShareGrid; i++)
            for (var j = 0; j < ShareGrid; j++)
            {
                var p = new Vec3(x0 + (x1 - x0) * (i + 0.5) / ShareGrid,
                    y0 + (y1 - y0) * (j + 0.5) / ShareGrid, 0);
                if (StructuralLayoutValidator.PointInPolygon(p, a) && StructuralLayoutValidator.PointInPolygon(p, b))
                    inside++;
            }
        var overlap = (x1 - x0) * (y1 - y0) * inside / (double)(ShareGrid * ShareGrid);
        var larger = Math.Max(Math.Abs(StructuralLayoutValidator.SignedArea(a)),
            Math.Abs(StructuralLayoutValidator.SignedArea(b)));
        // Degenerate outlines with near-zero area report no overlap instead of dividing by almost
        // nothing.
        return larger < 1e-9 ? 0 : overlap / larger;
    }

    /// <summary>
    /// Tests the centres of an 8 × 8 grid over the polygon's bounding box and keeps those inside
    /// it, so the result has at most 64 points. It can be empty for an outline that encloses no
    /// area.
    /// </summary>
    internal static List<Vec3> Samples(IReadOnlyList<Vec3> polygon)
    {
        var samples = new List<Vec3>();
        var x0 = polygon.Min(p => p.X);
        var x1 = polygon.Max(p => p.X);
        var y0 = polygon.Min(p => p.Y);
        var y1 = polygon.Max(p => p.Y);
        for (var i = 0; i < SampleGrid; i++)
            for (var j = 0; j < SampleGrid; j++)
            {
                var p = new Vec3(x0 + (x1 - x0) * (i + 0.5) / SampleGrid,
                    y0 + (y1 - y0) * (j + 0.5) / SampleGrid, 0);
                if (StructuralLayoutValidator.PointInPolygon(p, polygon)) samples.Add(p);
            }
        return samples;
    }

    internal static List<Vec3> Flat(IReadOnlyList<Vec3> points, double z) =>
        points.Select(p => new Vec3(p.X, p.Y, z)).ToList();

    /// <summary>
    /// A positive signed area is taken as counter-clockwise. The flattened copy is reversed when
    /// its sign disagrees with ccw. A zero-area outline is not &gt; 0, so asking for ccw reverses
    /// it.
    /// </summary>
    internal static List<Vec3> Orient(IReadOnlyList<Vec3> points, double z, bool ccw)
    {
        var list = Flat(points, z);
        if ((StructuralLayoutValidator.SignedArea(list) > 0) != ccw) list.Reverse();
        return list;
    }

    internal static string F(double d) => SlabCommon.F(d);

    /// <summary>
    /// Converts metres to whole millimetres as invariant-culture text, so 0.15 becomes "150".
    /// </summary>
    internal static string Mm(double m) =>
        Math.Round(m * 1000.0).ToString("0", CultureInfo.InvariantCulture);

    // A member's id when it has one, its type when it stays anonymous.
    internal static string Tag(PlacedMember m) => SlabCommon.TypedTag(m);
}
