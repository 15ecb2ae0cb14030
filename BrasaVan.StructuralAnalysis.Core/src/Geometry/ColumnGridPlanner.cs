using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Works out the lines along which a generated floor holds columns: the real column grid where the plan defines
/// one, its own outline where it does not, and — where the user asked for columns though the plan has none —
/// the outline split into equal bays about the standard column span.
/// </summary>
public static class ColumnGridPlanner
{
    /// <summary>
    /// <para>
    /// The bay span the builder aims for when it has to invent a column grid for a floor whose plan holds no
    /// columns of its own, in metres.
    /// </para>
    /// <para>
    /// This is a fixed rule of thumb. A floor is divided into <c>round(width / DefaultBaySpanM)</c> bays (at
    /// least one) per axis, each exactly equal.
    /// </para>
    /// </summary>
    public const double DefaultBaySpanM = 8.0;

    /// <summary>
    /// Footprints this narrow or narrower are treated as having no width.
    /// </summary>
    private const double MinWidthM = 1e-6;

    /// <summary>
    /// Always returns new lists, so a caller can edit the result without touching the grid.
    /// </summary>
    public static (List<double> A, List<double> B) Plan(StructuralGrid grid, bool addColumns, double targetBaySpanM = DefaultBaySpanM)
    {
        if (grid is null) throw new ArgumentNullException(nameof(grid));

        // keep the plan's own grid whenever it has one, even with columns switched on
        if (HasRealGrid(grid)) return (new List<double>(grid.GridLinesA), new List<double>(grid.GridLinesB));

        // columns asked for without a grid: equal bays across the outline; otherwise the plan's lines or its outline
        if (addColumns) return (Subdivide(grid.FootprintMinA, grid.FootprintMaxA, targetBaySpanM), Subdivide(grid.FootprintMinB, grid.FootprintMaxB, targetBaySpanM));
        // Without columns requested, each axis keeps the plan's lines, or the two footprint faces
        // when it has none.
        return (LinesOrFootprint(grid.GridLinesA, grid.FootprintMinA, grid.FootprintMaxA), LinesOrFootprint(grid.GridLinesB, grid.FootprintMinB, grid.FootprintMaxB));
    }

    /// <summary>
    /// A real grid needs columns and at least two lines on each axis; otherwise the outline is
    /// used.
    /// </summary>
    private static bool HasRealGrid(StructuralGrid grid) => grid.HasColumns && grid.GridLinesA.Count >= 2 && grid.GridLinesB.Count >= 2;

    /// <summary>The axis lines when there are any, otherwise the two faces of the footprint.</summary>
    private static List<double> LinesOrFootprint(List<double> lines, double min, double max) =>
        lines.Count > 0 ? new List<double>(lines) : new List<double> { min, max };

    /// <summary>
    /// <para>
    /// The lines an axis is cut into: a bay span about <paramref name="target"/> — with the remainder
    /// SPREAD across every bay rather than absorbed by a thin edge bay, so the bays are all equal.
    /// </para>
    /// <para>
    /// <c>N = max(1, round(width / target))</c> (midpoints rounded to even), then <c>N + 1</c> lines split the
    /// span evenly: a 24 m width with an 8 m target gives three bays of 8 m, a 20 m width gives
    /// <c>round(2.5) = 2</c> bays of 10 m. So <b>every bay is the same span, and its ends reach the outer
    /// faces</b>. A width at or below zero gives the single line at <paramref name="min"/>.
    /// </para>
    /// </summary>
    public static List<double> Subdivide(double min, double max, double target)
    {
        var lines = new List<double>();
        double width = max - min;
        // A zero or inverted width gives the single line at min.
        if (width <= MinWidthM) { lines.Add(min); return lines; }
        // A target of zero or less falls back to 8 m, which also keeps the division below away
        // from zero.
        if (target <= 0) target = DefaultBaySpanM;

        // Math.Round rounds halves to even: 20 / 8 = 2.5 gives 2 bays, 28 / 8 = 3.5 gives 4. A 3 m
        // width gives round(0.375) = 0, raised to 1 bay.
        int n = Math.Max(1, (int)Math.Round(width / target));  // bays: the span about the target, at least one
        // Each line is computed from i directly rather than by adding a step, so rounding error
        // does not build up across the bays.
        for (int i = 0; i <= n; i++) lines.Add(min + (width * i) / n);  // even split — every bay the same span, ends at the faces
        return lines;
    }
}
