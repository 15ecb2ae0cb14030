using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement;

/// <summary>
/// RULE 8 — no column stands free in a room or in a stair void.
/// </summary>
internal static class LooseColumns
{
    /// <summary>
    /// Upper bound, in metres, on the distance to the wall spot a loose column may be moved to; a
    /// column with no spot this close is left where it stands and logged.
    /// </summary>
    public const double MaxRoomMoveM = 5.0;

    /// <summary>
    /// Puts every column that stands where no wall of its storey is onto the nearest wall
    /// of its storey.
    ///
    /// The load path comes first: a column over a column of the level below is never moved
    /// off it; it is logged for the engineer and passes on. Members in <paramref name="keep"/>
    /// and rotated columns are never moved at all, nor is a column that already stands in a
    /// wall. A column with no wall spot of its storey within <see cref="MaxRoomMoveM"/>
    /// outside a stair void is left and logged.
    /// </summary>
    public static List<ColumnPlacementResolver.Action> MoveIntoWalls(
        List<PlacedMember> members,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
        IReadOnlyList<List<Vec3>> stairs,
        IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
        System.Collections.Generic.ICollection<PlacedMember> keep)
    {
        var actions = new List<ColumnPlacementResolver.Action>();
        // With no walls there is nothing to move a column into, so no column is touched and the
        // log stays empty.
        if (members is null || walls is null || walls.Count == 0) return actions;
        var beams = ColumnQueries.Beams(members);

        foreach (var c in ColumnQueries.Columns(members))
        {
            if (keep is not null && keep.Contains(c)) continue;
            if (StructuralLayoutValidator.IsRotated(c)) continue;
            if (StructuralLayoutValidator.ColumnStandsInAWall(c, walls, 0.05)) continue;

            // Something below it carries it — moving it off that leaves the structure hanging.
            var below = PlacementCommon.ColumnBelow(c, members);
            if (below is not null)
            {
                actions.Add(new() { Member = PlacementCommon.Tag(c),
                    What = "kept over column " + PlacementCommon.Tag(below)
                        + " of the level below although no wall of its storey stands there: "
                        + "the load path comes first, so it is not moved to the nearest wall — flagged for review" });
                continue;
            }

            var to = NearestWallSpot(c, walls, stairs, stairInfo);

            // FirstOrDefault on the tuple gives a null spot when no wall qualifies, so only the
            // spot needs checking.
            if (to.spot is null)
            {
                actions.Add(new() { Member = PlacementCommon.Tag(c), What = $"kept inside the room: no wall of its storey within {MaxRoomMoveM} m to move it into" });
                continue;
            }

            TurnAlong(c, to.wall);

            // The start is read before the move so the shift is measured from where the column
            // stood. Example: start (2, 3), spot (2, 5.5), shift (0, 2.5).
            var fx = c.Start.X; var fy = c.Start.Y;
            ColumnMover.Move(c, to.spot.X - fx, to.spot.Y - fy, beams);
            actions.Add(new() { Member = PlacementCommon.Tag(c),
                What = $"moved {PlacementCommon.R(to.dist)} m out of the room onto the nearest wall of its storey" });
        }

        return actions;
    }

    /// <summary>
    /// The nearest spot on a wall of the column's storey within <see cref="MaxRoomMoveM"/>
    /// that is not in a stair void, with its wall and distance — or a default tuple.
    /// </summary>
    private static (StructuralLayoutValidator.WallLine wall, Vec3 spot, double dist) NearestWallSpot(PlacedMember c,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
        IReadOnlyList<List<Vec3>> stairs,
        IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        => walls
            .Where(w => StructuralLayoutValidator.WallOnColumnStorey(w, c))
            .Select(w => (w, spot: PlacementCommon.NearestOn(w, c.Start)))
            .Select(x => (wall: x.w, spot: x.spot, dist: StructuralLayoutValidator.Dist2(x.spot, c.Start)))
            .Where(x => x.dist <= MaxRoomMoveM && !PlacementCommon.InStairVoid(c, x.spot.X, x.spot.Y, stairs, stairInfo))
            .OrderBy(x => x.dist)
            .FirstOrDefault();

    /// <summary>
    /// Oblong footprints turn to run along the wall: width and depth are swapped so the
    /// long side lies along it; square footprints don't care.
    /// </summary>
    private static void TurnAlong(PlacedMember c, StructuralLayoutValidator.WallLine wall)
    {
        // True when the wall's X extent is at least its Y extent, so a 45° wall or a zero-length
        // wall also falls into this case.
        var vertical = Math.Abs(wall.B.X - wall.A.X) >= Math.Abs(wall.B.Y - wall.A.Y);
        bool acrossWide = vertical ? c.WidthM < c.DepthM : c.DepthM < c.WidthM;
        // Only a strict inequality swaps, so a square footprint is never changed. Example: width
        // 0.3, depth 0.6 on a wall with the larger X extent becomes 0.6 × 0.3.
        if (acrossWide) (c.DepthM, c.WidthM) = (c.WidthM, c.DepthM);
    }
}
