using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Plan geometry done with grid cells instead of boxes.
    /// Cells are the plan as the member was drawn -- one per piece of floor that was actually covered.
    /// </summary>
    internal sealed class PlanCells
    {
        /// <summary>
        /// Coordinates closer than this merge into one. IsRectilinear also uses it as its
        /// tolerance.
        /// </summary>
        private const double MergeM = 1e-4;
        /// <summary>
        /// Each cell takes 3×3 samples, at 1/6, 1/2 and 5/6 of its width and height, so coverage
        /// moves in ninths.
        /// </summary>
        private const int CoverSamples = 3;

        private readonly List<double> _xs;
        private readonly List<double> _ys;
        private readonly bool[,] _keep;

        private PlanCells(List<double> xs, List<double> ys, Func<double, double, bool> keep)
        {
            _xs = xs;
            _ys = ys;
            // Max(0, …) gives an empty grid instead of a negative array size when there are fewer
            // than two breaks.
            _keep = new bool[Math.Max(0, xs.Count - 1), Math.Max(0, ys.Count - 1)];
            for (var i = 0; i < xs.Count - 1; i++)
                for (var j = 0; j < ys.Count - 1; j++)
                    _keep[i, j] = keep((xs[i] + xs[i + 1]) * 0.5, (ys[j] + ys[j + 1]) * 0.5);
        }

        /// <summary>
        /// This is the cell count, one less than the breaks. It is -1 with no breaks, and the loops
        /// then do nothing.
        /// </summary>
        private int Nx { get => _xs.Count - 1; }
        private int Ny { get => _ys.Count - 1; }

        public static PlanCells Of(IEnumerable<double> xs, IEnumerable<double> ys, Func<double, double, bool> keep)
            => new PlanCells(Breaks(xs), Breaks(ys), keep);

        /// <summary>The coordinates in order, with those closer than MergeM taken as one.</summary>
        public static List<double> Breaks(IEnumerable<double> values)
        {
            var list = new List<double>();
            foreach (var v in values.OrderBy(v => v))
                if (list.Count == 0 || v - list[list.Count - 1] > MergeM) list.Add(v);
            return list;
        }

        /// <summary>
        /// How much of the region a member would carry.  The region is refined at the given coordinates,
        /// and each cell is sampled on a grid and counts by the share of samples the member covers.
        /// </summary>
        public static (double area, double weighted) Coverage(IReadOnlyList<PlanBox> region, IEnumerable<double> xs, IEnumerable<double> ys, Func<double, double, bool> covers)
        {
            // Returning early on an empty region also keeps bx[0] from being read on an empty
            // list.
            if (region.Count == 0) return (0.0, 0.0);
            var bx = Breaks(region.SelectMany(r => new[] { r.MinX, r.MaxX }));
            var by = Breaks(region.SelectMany(r => new[] { r.MinY, r.MaxY }));
            var x0 = bx[0];
            var x1 = bx[bx.Count - 1];
            var y0 = by[0];
            var y1 = by[by.Count - 1];
            // Only cuts strictly inside the region's extent refine the grid, so no cell lies
            // beyond it.
            var xb = Breaks(bx.Concat(xs.Where(x => x > x0 && x < x1)));
            var yb = Breaks(by.Concat(ys.Where(y => y > y0 && y < y1)));

            double area = 0;
            double weighted = 0;
            for (var i = 0; i < xb.Count - 1; i++)
                for (var j = 0; j < yb.Count - 1; j++)
                {
                    var mx = (xb[i] + xb[i + 1]) * 0.5;
                    var my = (yb[j] + yb[j + 1]) * 0.5;
                    // The cell counts once even where region boxes overlap.
                    if (!region.Any(r => r.Contains(mx, my))) continue;

                    var a = (xb[i + 1] - xb[i]) * (yb[j + 1] - yb[j]);
                    var hit = 0;
                    for (var p = 0; p < CoverSamples; p++)
                        for (var q = 0; q < CoverSamples; q++)
                            if (covers(xb[i] + (xb[i + 1] - xb[i]) * (p + 0.5) / CoverSamples,
                                       yb[j] + (yb[j + 1] - yb[j]) * (q + 0.5) / CoverSamples)) hit++;
                    area += a;
                    // A 2 m² cell with 6 of 9 samples covered adds 2 to area and 1.333 to
                    // weighted.
                    weighted += a * hit / (double)(CoverSamples * CoverSamples);
                }
            return (area, weighted);
        }

        /// <summary>Greedy row merge, for reports: a few large boxes instead of one per cell.</summary>
        public List<PlanBox> Rects()
        {
            var rects = new List<PlanBox>();
            // Open rectangles are keyed by their column span [start, end) in the row before. Only
            // an identical span extends one.
            var open = new Dictionary<(int a, int b), int>();
            for (var j = 0; j < Ny; j++)
            {
                var next = new Dictionary<(int a, int b), int>();
                for (var i = 0; i < Nx; )
                {
                    if (!_keep[i, j]) { i++; continue; }
                    var start = i;
                    while (i < Nx && _keep[i, j]) i++;

                    var key = (start, i);
                    if (open.TryGetValue(key, out var idx))
                    {
                        // The box is read, changed and stored back, which works whether PlanBox is
                        // a class or a struct.
                        var r = rects[idx];
                        r = r with { MaxY = _ys[j + 1] };
                        rects[idx] = r;
                    }
                    else
                    {
                        rects.Add(new PlanBox(_xs[start], _ys[j], _xs[i], _ys[j + 1]));
                        idx = rects.Count - 1;
                    }
                    next[key] = idx;
                }
                // Spans not repeated in this row close, so a rectangle grows only through
                // consecutive rows.
                open = next;
            }
            return rects;
        }

        /// <summary>
        /// Outlines of what is kept, at the boundary's own corners:  no coarsening pass, so an ell
        /// stays an ell and a small area is never rounded away.  Collinear sides are merged into runs;
        /// holes are their own outlines.
        /// </summary>
        public List<List<Vec3>> Loops(double z)
        {
            // Directed edges keep the enclosed area on the left (X right, Y up): closed rings.
            var edges = new List<((int, int) a, (int, int) b)>();
            // Corners are grid indices until output. A side gets an edge when the neighbouring
            // cell is not kept, and that includes the grid border.
            for (var i = 0; i < Nx; i++)
                for (var j = 0; j < Ny; j++)
                {
                    if (!Keep(i, j)) continue;
                    if (!Keep(i, j - 1)) edges.Add(((i, j), (i + 1, j)));
                    if (!Keep(i + 1, j)) edges.Add(((i + 1, j), (i + 1, j + 1)));
                    if (!Keep(i, j + 1)) edges.Add(((i + 1, j + 1), (i, j + 1)));
                    if (!Keep(i - 1, j)) edges.Add(((i, j + 1), (i, j)));
                }

            var outEdges = new Dictionary<(int, int), List<int>>();
            for (var e = 0; e < edges.Count; e++)
            {
                if (!outEdges.TryGetValue(edges[e].a, out var list))
                    outEdges[edges[e].a] = list = new List<int>();
                list.Add(e);
            }

            var visited = new bool[edges.Count];
            var loops = new List<List<Vec3>>();
            for (var start = 0; start < edges.Count; start++)
            {
                if (visited[start]) continue;

                var chain = new List<((int, int) a, (int, int) b)>();
                var cur = start;
                while (true)
                {
                    visited[cur] = true;
                    var e = edges[cur];
                    chain.Add(e);

                    // At a pinch two cells meet corner to corner.  Taking the sharpest left turn keeps
                    // the tied rings apart and lets the outer one close.
                    var dx = e.b.Item1 - e.a.Item1;
                    var dy = e.b.Item2 - e.a.Item2;
                    var next = -1;
                    var best = -1;
                    foreach (var n in outEdges[e.b])
                    {
                        // The start edge stays eligible so the ring can close on it.
                        if (visited[n] && n != start) continue;
                        var nx = edges[n].b.Item1 - edges[n].a.Item1;
                        var ny = edges[n].b.Item2 - edges[n].a.Item2;
                        var cross = dx * ny - dy * nx;
                        // A left turn beats straight, which beats a right turn. Ties go to the
                        // first edge listed.
                        var rank = cross > 0 ? 2 : cross == 0 ? 1 : 0;
                        if (rank > best) { best = rank; next = n; }
                    }
                    if (next < 0 || next == start) break;
                    cur = next;
                }

                var poly = new List<Vec3>();
                for (var k = 0; k < chain.Count; k++)
                {
                    var prev = chain[(k - 1 + chain.Count) % chain.Count];
                    var here = chain[k];
                    var nxt = chain[(k + 1) % chain.Count];
                    var d1 = (here.a.Item1 - prev.a.Item1, here.a.Item2 - prev.a.Item2);
                    var d2 = (nxt.a.Item1 - here.a.Item1, nxt.a.Item2 - here.a.Item2);
                    // Corners where the direction does not change are dropped, so a straight side
                    // of three cells yields only its two end corners.
                    if (d1.Item1 * d2.Item2 - d1.Item2 * d2.Item1 == 0) continue;
                    poly.Add(new Vec3(_xs[here.a.Item1], _ys[here.a.Item2], z));
                }
                // A closed axis-aligned ring has at least four corners, and shorter chains are not
                // kept.
                if (poly.Count >= 4) loops.Add(poly);
            }
            return loops;
        }

        /// <summary>True when every side of the outline is square to the plan axes.</summary>
        public static bool IsRectilinear(IReadOnlyList<Vec3> poly)
        {
            // A null list or fewer than three points is not an outline.
            if (poly == null || poly.Count < 3) return false;
            for (var i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                // A side is square when either its X change or its Y change is within MergeM.
                if (Math.Abs(a.X - b.X) > MergeM && Math.Abs(a.Y - b.Y) > MergeM) return false;
            }
            return true;
        }

        private bool Keep(int i, int j) => i >= 0 && j >= 0 && i < Nx && j < Ny && _keep[i, j];
    }
}
