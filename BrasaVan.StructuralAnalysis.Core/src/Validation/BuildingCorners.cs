using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation;

/// <summary>
/// The load-bearing wall set: the structural walls when there are any, else all walls.
/// </summary>
internal static class BuildingCorners
{
    public static IReadOnlyList<WallLine> LoadBearing(IReadOnlyList<WallLine> walls)
    {
        // A null or empty wall list gives an empty list, never null.
        if (walls == null || walls.Count == 0) return new List<WallLine>();
        // If any wall is structural, only the structural walls count. Otherwise the input list
        // itself is returned.
        return walls.Any(w => w.IsStructural)
            ? walls.Where(w => w.IsStructural).ToList()
            : walls;
    }

    /// <summary>The nearest load-bearing wall's distance (m), or null if the level has none.</summary>
    public static double? NearestWallM(
        Vec3 corner, double? floorZ, IReadOnlyList<WallLine> walls,
        IReadOnlyList<FloorFootprint> floors = null)
    {
        double? nearest = null;
        foreach (var w in LoadBearing(walls))
        {
            // A wall counts within 0.5 m of its base and top. For a wall from 3.0 to 6.0, a floorZ
            // of 2.6 keeps it and 2.4 skips it. With a null floorZ, or a NaN base or top, the
            // level test is skipped.
            if (floorZ is double z && !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                && (z < w.BaseZM - 0.5 || z > w.TopZM + 0.5)) continue;
            // A covered wall is not the corner's backing.
            if (floors != null && UncoveredWalls.Judge(w, floors).Item1 == false) continue;
            double d = DistanceToSegment(corner, w.A, w.B);
            // Only a strictly smaller distance replaces the current one, so on a tie the first
            // wall found is kept.
            if (nearest == null || d < nearest.Value) nearest = d;
        }
        // Null when no wall passes the level and cover tests.
        return nearest;
    }

    /// <summary>True if some load-bearing wall round the corner lies within reach.</summary>
    public static bool WallInReach(Vec3 corner, double? floorZ, IReadOnlyList<WallLine> walls,
        IReadOnlyList<FloorFootprint> floors = null)
        => NearestWallM(corner, floorZ, walls, floors) is double d && d <= 1.20;
}
