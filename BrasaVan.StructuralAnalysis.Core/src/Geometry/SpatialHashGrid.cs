using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Spatial hash grid for O(N) node proximity queries.
/// Cell size defaults to the tolerance so each insert checks a 3×3×3 = 27 cell neighbourhood.
/// </summary>
public class SpatialHashGrid
{
    private readonly double _tolerance;
    private readonly double _cellSize;

    // Snap threshold — 1mm grid for coordinate alignment
    private const double SnapGrid = 0.001;

    public double Tolerance => _tolerance;
    private readonly List<GridNode> _allNodes = new();

    // Grid cells: key = (cx, cy, cz), value = nodes in that cell
    private readonly Dictionary<(long, long, long), List<GridNode>> _grid = new();

    public SpatialHashGrid(double tolerance = 0.001)
    {
        _tolerance = tolerance;
        // A cell is never smaller than the 1 mm snap. This keeps CellOf away from division by zero
        // when the tolerance is 0.
        _cellSize = Math.Max(tolerance, SnapGrid);
    }

    /// <summary>
    /// Per-axis-tolerance constructor: the merge radius is <paramref name="mergeTolerance"/>,
    /// while the cell size is set independently by the caller (at least the snap grid).
    /// </summary>
    internal SpatialHashGrid(double mergeTolerance, double cellSize)
    {
        _tolerance = mergeTolerance;
        _cellSize = Math.Max(cellSize, SnapGrid);
    }

    /// <summary>Insert or return existing node within tolerance.</summary>
    public GridNode Insert(int id, double x, double y, double z)
    {
        // Snap coordinates to grid for consistent comparison
        x = Snap(x); y = Snap(y); z = Snap(z);

        // Stored and compared nodes carry the snapped coordinates, not the raw input.
        var node = new GridNode(id, x, y, z);
        var cell = CellOf(x, y, z);

        // Check 3×3×3 neighbourhood for existing node within tolerance
        GridNode? best = null;
        double bestDist = double.MaxValue;
        // With the public constructor the cell is at least the tolerance, so any node within
        // tolerance lies in one of these 27 cells.
        for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
                for (long dz = -1; dz <= 1; dz++)
                {
                    if (!_grid.TryGetValue((cell.Item1 + dx, cell.Item2 + dy, cell.Item3 + dz), out var bucket))
                        continue;
                    foreach (var n in bucket)
                    {
                        double d = n.DistanceTo(node);
                        // Strict < keeps the first node found when distances tie.
                        if (d <= _tolerance && d < bestDist)
                        { bestDist = d; best = n; }
                    }
                }

        // The existing node is returned with its own id. The new id is dropped and _allNodes does
        // not grow.
        if (best != null) return best;  // deduplicated

        // Insert into grid
        if (!_grid.TryGetValue(cell, out var cellList))
        {
            cellList = new List<GridNode>();
            _grid[cell] = cellList;
        }
        cellList.Add(node);
        _allNodes.Add(node);
        return node;
    }

    /// <summary>Get all inserted nodes.</summary>
    public List<GridNode> GetAllNodes() => new(_allNodes);

    /// <summary>
    /// Returns nodes on the grid that are within the given horizontal and vertical tolerances.
    /// Horizontal distance is X-Z plane distance; vertical distance is Y axis.
    /// </summary>
    public IEnumerable<GridNode> Query(double x, double y, double z, double hTol, double vTol)
    {
        // Horizontal and vertical spans may exceed _cellSize, so the cell radius is
        // computed independently for each direction.
        double hTolSq = hTol * hTol;
        // Each side scans ceil(tol / cell) cells, at least 1. For example, hTol 0.05 with a 0.01
        // cell scans 5 cells each way, so 11 × 11 cells horizontally.
        int hCells = Math.Max(1, (int)Math.Ceiling(hTol / _cellSize));
        int vCells = Math.Max(1, (int)Math.Ceiling(vTol / _cellSize));
        var (cx, cy, cz) = CellOf(x, y, z);
        // Runs lazily over live lists, so calling Insert while enumerating this throws
        // InvalidOperationException.
        for (long gx = cx - hCells; gx <= cx + hCells; gx++)
            for (long gy = cy - vCells; gy <= cy + vCells; gy++)
                for (long gz = cz - hCells; gz <= cz + hCells; gz++)
                {
                    if (!_grid.TryGetValue((gx, gy, gz), out var bucket)) continue;
                    foreach (var node in bucket)
                    {
                        double dy = node.Y - y;
                        if (Math.Abs(dy) > vTol) continue;
                        double dx = node.X - x;
                        double dz = node.Z - z;
                        // Squared compare avoids a square root. A node exactly at hTol is
                        // included.
                        if (dx * dx + dz * dz > hTolSq) continue;
                        yield return node;
                    }
                }
    }

    /// <summary>
    /// Math.Round rounds an exact half to even by default, so 1.2344 snaps to 1.234.
    /// </summary>
    private static double Snap(double v) => Math.Round(v / SnapGrid) * SnapGrid;

    /// <summary>
    /// Floor rather than a cast, so -0.0005 falls in cell -1 and not in cell 0 with 0.0005.
    /// </summary>
    private (long, long, long) CellOf(double x, double y, double z) =>
        ((long)Math.Floor(x / _cellSize),
         (long)Math.Floor(y / _cellSize),
         (long)Math.Floor(z / _cellSize));
}
