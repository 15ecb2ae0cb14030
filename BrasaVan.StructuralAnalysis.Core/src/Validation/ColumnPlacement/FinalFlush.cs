using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;
namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement;

/// <summary>
/// The last safety nets of the placement: reset the offset of a post that dropped onto the real floor back
/// to its wall, and move stair-side wall columns across their wall so they project into the stair opening.
/// </summary>
internal static class FinalFlush
{
    public static List<ColumnPlacementResolver.Action> Run(List<PlacedMember>? members,
        IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
        IReadOnlyList<List<Vec3>>? realFloorOutlines,
        IReadOnlyList<StructuralLayoutValidator.WallOpening>? openings,
        IReadOnlyList<List<Vec3>>? stairs,
        IReadOnlyList<StructuralLayoutValidator.StairInfo>? stairInfo, ICollection<PlacedMember>? keep, double minSpacingM)
    {
        var log = new List<ColumnPlacementResolver.Action>();
        if (members is null || walls is null || walls.Count == 0) return log;
        var locked = PlacementCommon.LockedBy(keep);
        var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, withCorners: true);

        // Reflush runs first, so the stair shift measures its offset from the reset wall position.
        WallFitting.Reflush(ctx, locked, log, stairs, stairInfo, openings);   // post dropped on the real floor → back in its wall
        TowardStairs(ctx, stairs, stairInfo, locked, log);                  // 3. wall-side column → across its wall, onto the stair opening
        return log;
    }

    // Every column that sits on a stair wall carries its part wider than the wall on its stair side — into the
    // opening, onto the stair, rather than into the room. When the shifted spot is not valid or the column no
    // longer fits under its beams there, the column stays in its wall.
    private static void TowardStairs(PlacementContext ctx, IReadOnlyList<List<Vec3>>? stairs,
        IReadOnlyList<StructuralLayoutValidator.StairInfo>? stairInfo,
        Func<PlacedMember, bool> locked, List<ColumnPlacementResolver.Action> log)
    {
        // Without stairs there is nothing to project into.
        if (stairs is null || stairs.Count == 0) return;
        foreach (var c in ColumnQueries.Columns(ctx.Members))
        {
            if (locked(c)) continue;
            foreach (var f in StructuralLayoutValidator.GoverningWalls(c, ctx.Frames, ctx.Outlines))
            {
                int k = StructuralLayoutValidator.StairSideOf(c, f, stairs, stairInfo);
                // Zero means this wall has no stair side for the column.
                if (k == 0) continue;
                // This is the move needed along the wall normal (NX, NY). For example, a target of
                // 0.10 with a current offset of 0.02 gives 0.08.
                double delta = StructuralLayoutValidator.StairSideTarget(c, f, k)
                    - StructuralLayoutValidator.OffsetFromWall(c, f);
                // Shifts of 2 cm or less are skipped.
                if (Math.Abs(delta) <= 0.02) continue;
                double x = c.Start.X + (delta * f.NX), y = c.Start.Y + (delta * f.NY);
                if (!PlacementRules.SpotOk(ctx, c, x, y, c.WidthM, c.DepthM, requireWall: true)) continue;
                if (!ColumnMover.TryPlace(ctx, c, x, y, c.WidthM, c.DepthM)) continue; // the part no longer fits under the beams
                log.Add(new() { Member = PlacementCommon.Tag(c),
                    What = $"shifted {PlacementCommon.R(Math.Abs(delta))} m across its wall so the part wider than the wall projects into the stair opening, not into the room" });
                // A column is shifted at most once. A wall whose shifted spot fails falls through
                // to the next governing wall.
                break;
            }
        }
    }
}
