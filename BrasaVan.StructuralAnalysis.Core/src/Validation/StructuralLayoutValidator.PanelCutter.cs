using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation;

public static partial class StructuralLayoutValidator
{
    private sealed partial class PanelCutter
    {
        private bool[,] _inSlab = null!;
        private int[] _parent = null!;

        public PanelCutter(PlacedMember slab, List<SupportRun> runs)
        {
            _slab = slab;
            _runs = runs;
            // Hole vertices join the outline so hole edges become grid lines; null holes are
            // skipped. Min and Max throw on an empty outline.
            var ring = slab.Outline.Concat(
                    (slab.Holes ?? new List<List<Vec3>>()).Where(h => h != null).SelectMany(h => h!))
                .ToList();
            // Runs across X give x lines at their plane; runs along X give x lines at their ends,
            // so a beam stopping mid-slab still splits the grid there.
            _xs = GridLines(ring.Select(p => p.X), runs.Where(r => !r.AlongX).Select(r => r.Cross)
                    .Concat(runs.Where(r => r.AlongX).SelectMany(r => new[] { r.Lo, r.Hi })),
                slab.Outline.Min(p => p.X), slab.Outline.Max(p => p.X));
            _ys = GridLines(ring.Select(p => p.Y), runs.Where(r => r.AlongX).Select(r => r.Cross)
                    .Concat(runs.Where(r => !r.AlongX).SelectMany(r => new[] { r.Lo, r.Hi })),
                slab.Outline.Min(p => p.Y), slab.Outline.Max(p => p.Y));
            // With fewer than two grid lines on either axis there are no cells, and Cut returns no
            // panels.
            _nx = _xs.Count - 1;
            _ny = _ys.Count - 1;
        }

        // One panel per connected set of slab cells that no support separates.
        public List<SlabPanel> Cut()
        {
            var panels = new List<SlabPanel>();
            if (_nx < 1 || _ny < 1) return panels;
            MarkCellsInSlab();
            JoinUnseparatedCells();
            // Cell (i, j) is stored at index i * _ny + j, so k / _ny and k % _ny recover it;
            // grouping by root gives one group per panel.
            foreach (var g in Enumerable.Range(0, _nx * _ny).Where(k => _inSlab[k / _ny, k % _ny]).GroupBy(Find))
                panels.Add(PanelOf(g.Select(k => (k / _ny, k % _ny)).ToList()));
            return panels;
        }

        // Slab boundary lines (the outline's and holes' vertex coordinates)
        // plus every support plane and run end well inside the slab, snapped
        // to shared planes: a cut must not leave a sliver line a hair off an
        // edge's.
        private static List<double> GridLines(IEnumerable<double> own, IEnumerable<double> supports,
            double lo, double hi)
        {
            var xs = new List<double>();
            foreach (var v in own.OrderBy(v => v))
                if (!xs.Any(x => Math.Abs(x - v) <= 0.05)) xs.Add(v);
            foreach (var v in supports)
                if (v > lo + 0.5 && v < hi - 0.5
                    && !xs.Any(x => Math.Abs(x - v) <= 0.5)) xs.Add(v);
            xs.Sort();
            return xs;
        }

        // A cell counts only when its centre lies inside the slab and outside
        // every hole - sliver cells under 5 cm wide are left out.
        private void MarkCellsInSlab()
        {
            _inSlab = new bool[_nx, _ny];
            for (int i = 0; i < _nx; i++)
                for (int j = 0; j < _ny; j++)
                {
                    if (_xs[i + 1] - _xs[i] < 0.05
                        || _ys[j + 1] - _ys[j] < 0.05) continue;
                    var c = new Vec3((_xs[i] + _xs[i + 1]) * 0.5, (_ys[j] + _ys[j + 1]) * 0.5,
                        _slab.ElevationZ);
                    _inSlab[i, j] = PointInPolygon(c, _slab.Outline) && !InAnyHole(_slab, c);
                }
        }

        // A support plane at grid line x separates the cells on either side
        // when one run covers the shared edge start to end, within tolerance.
        private bool VSep(double x, double y0, double y1) => _runs.Any(r =>
            !r.AlongX && Math.Abs(r.Cross - x) <= 0.5 && r.Lo <= y0 + 0.5
            && r.Hi >= y1 - 0.5);

        private bool HSep(double y, double x0, double x1) => _runs.Any(r =>
            r.AlongX && Math.Abs(r.Cross - y) <= 0.5 && r.Lo <= x0 + 0.5
            && r.Hi >= x1 - 0.5);

        // Union-find over the grid: join the cells on each side of an
        // unseparated line - each resulting set is one panel.
        private void JoinUnseparatedCells()
        {
            _parent = new int[_nx * _ny];
            for (int k = 0; k < _parent.Length; k++) _parent[k] = k;
            for (int i = 0; i < _nx; i++)
                for (int j = 0; j < _ny; j++)
                {
                    if (!_inSlab[i, j]) continue;
                    if (i + 1 < _nx && _inSlab[i + 1, j] && !VSep(_xs[i + 1], _ys[j], _ys[j + 1]))
                        Union(i * _ny + j, (i + 1) * _ny + j);
                    if (j + 1 < _ny && _inSlab[i, j + 1] && !HSep(_ys[j + 1], _xs[i], _xs[i + 1]))
                        Union(i * _ny + j, i * _ny + j + 1);
                }
        }

        private int Find(int k)
        {
            while (_parent[k] != k)
            {
                // Path halving keeps later Find calls short.
                _parent[k] = _parent[_parent[k]];
                k = _parent[k];
            }
            return k;
        }

        /// <summary>
        /// Without rank, the root of b always goes under the root of a.
        /// </summary>
        private void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) _parent[b] = a; }

        // A panel: its bounding box, whether it fills that box uncut, and its
        // sides - every exposed cell edge, marked supported when slab cells lie
        // across it or a support plane runs along it, with touching collinear
        // edges joined into one span.
        private SlabPanel PanelOf(List<(int, int)> cells)
        {
            var set = new HashSet<(int, int)>(cells);
            var panel = new SlabPanel
            {
                Slab = _slab,
                X0 = cells.Min(c => _xs[c.Item1]), X1 = cells.Max(c => _xs[c.Item1 + 1]),
                Y0 = cells.Min(c => _ys[c.Item2]), Y1 = cells.Max(c => _ys[c.Item2 + 1]),
            };
            double filled = cells.Sum(c => (_xs[c.Item1 + 1] - _xs[c.Item1]) * (_ys[c.Item2 + 1] - _ys[c.Item2]));
            // Two cells of one panel with a support between them means the panel wraps round the
            // end of that support, so it is not treated as rectangular.
            bool cut = cells.Any(c =>
                (set.Contains((c.Item1 + 1, c.Item2)) && VSep(_xs[c.Item1 + 1], _ys[c.Item2], _ys[c.Item2 + 1])) ||
                (set.Contains((c.Item1, c.Item2 + 1)) && HSep(_ys[c.Item2 + 1], _xs[c.Item1], _xs[c.Item1 + 1])));
            // The cells must fill 99% of the bounding box. Example: a 4 x 5 box needs at least
            // 19.8 m² of cells.
            panel.Rectangular = filled >= (panel.X1 - panel.X0) * (panel.Y1 - panel.Y0) * 0.99 && !cut;
            panel.Sides.AddRange(JoinedSides(BoundaryEdges(cells, set)));
            return panel;
        }

        private List<PanelSide> BoundaryEdges(List<(int, int)> cells, HashSet<(int, int)> set)
        {
            var edges = new List<PanelSide>();
            foreach (var (i, j) in cells)
            {
                AddEdge(edges, set, false, _xs[i], _ys[j], _ys[j + 1], i - 1, j);
                AddEdge(edges, set, false, _xs[i + 1], _ys[j], _ys[j + 1], i + 1, j);
                AddEdge(edges, set, true, _ys[j], _xs[i], _xs[i + 1], i, j - 1);
                AddEdge(edges, set, true, _ys[j + 1], _xs[i], _xs[i + 1], i, j + 1);
            }
            return edges;
        }

        private void AddEdge(List<PanelSide> edges, HashSet<(int, int)> set, bool alongX, double cross,
            double lo, double hi, int ni, int nj)
        {
            if (set.Contains((ni, nj))) return;   // internal to the panel
            // A neighbour inside the slab but in another panel was only kept apart by a support,
            // so that edge counts as supported.
            bool inGrid = ni >= 0 && nj >= 0 && ni < _nx && nj < _ny && _inSlab[ni, nj];
            bool supported = inGrid || (alongX ? HSep(cross, lo, hi) : VSep(cross, lo, hi));
            edges.Add(new PanelSide
            {
                AlongX = alongX, Cross = cross, Lo = lo, Hi = hi,
                Supported = supported, OnSlabBoundary = !inGrid,
            });
        }

        private static List<PanelSide> JoinedSides(List<PanelSide> edges)
        {
            var joined = new List<PanelSide>();
            foreach (var g in edges.GroupBy(e => (e.AlongX, Cross: Math.Round(e.Cross, 4))))
                foreach (var e in g.OrderBy(e => e.Lo))
                {
                    var last = joined.LastOrDefault();
                    // Rounding Cross to 4 places groups near-equal lines, but only edges on
                    // exactly the same line and touching end to start are merged. This also stops
                    // the last side of one group absorbing the first edge of the next.
                    if (last != null && last.AlongX == e.AlongX && Math.Abs(last.Cross - e.Cross) < 1e-9
                        && Math.Abs(last.Hi - e.Lo) < 1e-6)
                    {
                        last.Hi = e.Hi;
                        // A joined side is supported only when every piece is, and lies on the
                        // slab boundary when any piece does.
                        last.Supported &= e.Supported;
                        last.OnSlabBoundary |= e.OnSlabBoundary;
                        continue;
                    }
                    joined.Add(e);
                }
            return joined;
        }
    }

    // The clear span between two column faces along one line, with the beams
    // that bridge it.
    internal sealed class ColumnSpan
    {
        public bool AlongX;
        public double Line;
        public double Z;
        public double FaceA;
        public double FaceB;
        public double ClearM => FaceB - FaceA;
        public PlacedMember A = null!;
        public PlacedMember B = null!;
        public List<PlacedMember> Beams = new List<PlacedMember>();
    }

    // Beams lying on one line at one level, each with its extent along the line.
    private sealed class BeamLine
    {
        public bool AlongX;
        public double Line;
        public double Z;
        public List<(PlacedMember member, double lo, double hi)> Items = new List<(PlacedMember, double, double)>();
    }

    // A window or door in a wall: its centre, width and kind, optional
    // half-extents, and the Z range the cut runs over (NaN leaves it unset).
    public readonly record struct WallOpening(
        Vec3 Centre,
        double WidthM,
        string Kind,
        double HalfXM = 0,
        double HalfYM = 0,
        double BaseZM = double.NaN,
        double TopZM = double.NaN);

    public sealed partial record FloorFootprint(
        List<Vec3> Outline,
        List<List<Vec3>> Holes,
        double TopZ,
        string Source,
        string TypeName = "",
        bool IsRoof = false,
        double? ThicknessM = null,
        bool? Structural = null,
        List<MergedLayer>? Merged = null);
}
