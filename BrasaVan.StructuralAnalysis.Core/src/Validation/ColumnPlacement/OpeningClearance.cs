using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement.PlacementCommon;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement;

/// <summary>
/// A column whose footprint lies in a door or window opening, or in the way a door swings, is moved beyond that opening.
/// A column is never part of a door or window, nor in the way of one, so this is settled here for every column in the
/// result that is not locked. An opening's position is fixed, so the column moves to the nearest clear spot along its walls,
/// or is turned through 90°. When there is none, an essential column is kept and flagged for review, and any other column is
/// removed, with a reason. Nothing else moves.
/// </summary>
internal static class OpeningClearance
{
    /// <summary>How far along the wall a column may be moved to leave an opening, in metres.</summary>
    public const double MaxOpeningSearchM = 3.0;

    /// <summary>
    /// Runs once over every unlocked column. It may move, turn or remove columns in ctx.Members,
    /// and it appends one log entry for each column that conflicts with an opening.
    /// </summary>
    public static void Apply(PlacementContext ctx, Func<PlacedMember, bool> locked, List<ColumnPlacementResolver.Action> log)
    {
        var members = ctx.Members;
        var ops = ctx.Ops;
        if (ops.Count == 0) return;
        var beams = ColumnQueries.Beams(members);
        foreach (var c in ColumnQueries.Columns(members))
        {
            if (locked(c)) continue;
            // The position where the column stood, read before any move. Describe and the
            // distances in Options are measured from it.
            double x0 = c.Start.X, y0 = c.Start.Y;
            var blockers = ops.Where(p => ColumnConflictsWithOpening(c, x0, y0, p.Op, p.Host)).ToList();
            if (blockers.Count == 0) continue;
            // 1. Move to the best spot whose footprint is clear of every opening: along the walls it stands on or against,
            //    or turned through 90°. See Pick for how the spots are ranked.
            var options = Options(ctx, c, x0, y0);
            var pick = Pick(ctx, c, options);
            // Only the first conflicting opening is named. The log text covers the rest as "every
            // other opening".
            var where = Describe(c, x0, y0, blockers[0]);
            // A W of 0 means Pick found no clear spot, because FirstOrDefault on the Option struct
            // yields the default with every field zero.
            if (pick.W > 0 && pick.Turned)
            {
                ColumnMover.TryPlace(ctx, c, pick.X, pick.Y, pick.W, pick.D, apply: true, guardCorners: false);
                log.Add(new ColumnPlacementResolver.Action
                {
                    Member = PlacementCommon.Tag(c),
                    What = "turned 90°" + (pick.Dist > 0.01 ? $" and moved {R(pick.Dist)} m along its wall" : " where it stands") + $", clear of {where} and of every other opening",
                });
                continue;
            }
            if (pick.W > 0)
            {
                ColumnMover.Move(c, pick.X - x0, pick.Y - y0, beams);
                log.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = $"moved {R(pick.Dist)} m along its wall, clear of {where} and of every other opening" });
                continue;
            }
            // 2. No clear spot. If the column is essential, it is kept where it is and flagged for review;
            //    otherwise it is removed, with a reason.
            var essential = EssentialColumns.Why(ctx, c);
            if (essential != null)
            {
                c.Reason = $"{c.Reason} (kept for review: it stands in {where}, no position clear of it within {MaxOpeningSearchM} m, and {essential})";
                log.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = $"kept where it stands although it intersects {where}: no position within {MaxOpeningSearchM} m along its walls is clear of every opening, and it cannot be removed — {essential} — flagged for review" });
                continue;
            }
            members.Remove(c);
            log.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = $"removed: it intersected {where} and no position within {MaxOpeningSearchM} m along its walls is clear of every opening — a column never stands in a door or window, or in the way of one; it is not needed for the perimeter, a building corner, a column above it or the span" });
        }
    }

    /// <summary>
    /// A spot a column may move to: where it would stand, its plan size there, how far that is from where it stood, and
    /// whether it was turned through 90°.
    /// </summary>
    private readonly record struct Option(double X, double Y, double W, double D, double Dist, bool Turned);

    private static List<Option> Options(PlacementContext ctx, PlacedMember c, double x0, double y0)
    {
        var walls = ctx.Walls;
        // A square column turned 90° has the same footprint, so turning it gains nothing.
        bool square = Math.Abs(c.WidthM - c.DepthM) < 1e-6;
        double hidden = HiddenShare(c, walls);
        var options = new List<Option>();
        // The same spot turned 90°, flushed onto the walls, when that hides the column about as much.
        PlacedMember? turned = null;
        if (!square && ctx.Frames.Count > 0)
        {
            turned = ColumnQueries.Probe(c, x0, y0, c.DepthM, c.WidthM);
            ColumnMover.FlushOntoWalls(turned, ctx.Frames, ctx.Outlines, walls);
            // A turned spot is offered only if it stays about as hidden in the walls, losing at
            // most 0.05 of the share. For example, 0.80 before allows 0.75 or more after turning.
            if (HiddenShare(turned!, walls) >= hidden - 0.05)
                options.Add(new Option(turned!.Start.X, turned.Start.Y, turned.WidthM, turned.DepthM, Dist2(turned.Start, c.Start), Turned: true));
        }
        foreach (var (x, y, d) in AlongWallStops(ctx, c, x0, y0))
            options.Add(new Option(x, y, c.WidthM, c.DepthM, d, false));
        // Distances for the turned stops are taken from where the column originally stood. This
        // keeps every option ranked on the same scale.
        if (turned != null)
        {
            // The stops along the walls for the turned column too.
            foreach (var (x, y, d) in AlongWallStops(ctx, turned, turned!.Start.X, turned.Start.Y))
                options.Add(new Option(x, y, turned.WidthM, turned.DepthM, Dist2(new Vec3(x, y, 0), c.Start), true));
        }
        return options;
    }

    private static Option Pick(PlacementContext ctx, PlacedMember c, List<Option> options)
    {
        var walls = ctx.Walls;
        // A column that stood within a wall must land within a wall again.
        bool wasInWall = ColumnStandsInAWall(c, walls, 0.05);
        int crowdNow = PlacementRules.Crowding(ctx, c, c);
        var held = PlacementRules.CornersHeld(ctx, c);
        bool CrossesNewAligned(Option k)
        {
            var probe = ColumnQueries.Probe(c, k.X, k.Y, k.W, k.D);
            return ctx.Ops.All(o => !ColumnConflictsWithOpening(probe, k.X, k.Y, o.Op, o.Host))
                && (!wasInWall || ColumnStandsInAWall(probe, walls, 0.05))
                && Inside(k.X, k.Y, ctx.Outlines)
                && !ColumnQueries.Columns(ctx.Members).Any(o => o != c && SameStorey(o, c) && Overlap(probe, k.X, k.Y, o))
                && (!k.Turned || ColumnMover.TryPlace(ctx, c, k.X, k.Y, k.W, k.D, apply: false, guardCorners: false));
        }
        var ordered = options.OrderBy(k => k.Dist).ToList();
        // Of the clear spots, one that still reaches every corner the column holds comes first, then one whose footprint
        // stays inside the outline, then one no more crowded than where it stood, then the nearest. A column that holds no
        // corner takes the nearest clear spot that is no more crowded; failing that, the nearest clear spot.
        var pick = held.Count > 0
            ? ordered.Where(CrossesNewAligned)
                .OrderBy(k => held.All(h => PlacementRules.Reaches(k.X, k.Y, h)) ? 0 : 1)
                .ThenBy(k => StructuralLayoutValidator.FootprintOutsideM(c, k.X, k.Y, k.W, k.D, ctx.Outlines, walls) <= 0.01 ? 0 : 1)
                .ThenBy(k => PlacementRules.Crowding(ctx, c, ColumnQueries.Probe(c, k.X, k.Y, k.W, k.D)) <= crowdNow ? 0 : 1)
                .ThenBy(k => k.Dist)
                .FirstOrDefault()
            : ordered.FirstOrDefault(k => CrossesNewAligned(k) && PlacementRules.Crowding(ctx, c, ColumnQueries.Probe(c, k.X, k.Y, k.W, k.D)) <= crowdNow);
        // Fallback for a column that holds no corner: if no clear spot is also uncrowded, the
        // nearest clear spot is taken.
        if (pick.W <= 0) pick = ordered.FirstOrDefault(CrossesNewAligned);
        return pick;
    }

    /// <summary>
    /// What a column stands in, for the log line and for a member's reason: the space a door swings through, when the column
    /// where it stood blocks the swing of a door in its host wall, and otherwise the door or window itself.
    /// </summary>
    private static string Describe(PlacedMember c, double x0, double y0, (WallOpening Opening, WallLine? Host) blocker) => blocker.Item1 switch
    {
        { Kind: "door" } o when blocker.Item2 is { } host && ColumnBlocksDoorSwing(c, x0, y0, o, host) =>
            $"the space the door at ({R(o.Centre.X)}, {R(o.Centre.Y)}) swings through",
        var o => $"the {o.Kind} at ({R(o.Centre.X)}, {R(o.Centre.Y)})",
    };

    /// <summary>
    /// Each spot, along the directions the column's walls give, that puts the column just clear of an opening on its storey,
    /// to either side of it: the opening's reach along that direction, plus the column's half extent and 2 mm. Only spots
    /// within <see cref="MaxOpeningSearchM"/> and away from where the column stands are kept, nearest first.
    /// </summary>
    public static List<(double X, double Y, double Dist)> AlongWallStops(PlacementContext ctx, PlacedMember c, double x0, double y0)
    {
        var spots = new List<(double, double, double)>();
        foreach (var (dx, dy) in WallDirections(ctx, c, x0, y0))
            foreach (var (o, host) in ctx.Ops)
            {
                if (!OpeningOnColumnStorey(o, c)) continue;
                // The signed offset of the opening's centre from the column, along the unit
                // direction (dx, dy).
                double along = (o.Centre.X - x0) * dx + (o.Centre.Y - y0) * dy;
                // For example, a reach of 0.45 m, a column half extent of 0.15 m and 2 mm give
                // 0.602 m. With the opening centre 1.0 m along, the stops are at 0.398 m and 1.602
                // m.
                double half = Reach(o, host, dx, dy) + ColumnHalfExtent(c, dx, dy) + 2e-3;
                // A zero offset is the spot where the column already stands, so it is skipped.
                // Offsets beyond MaxOpeningSearchM are dropped.
                foreach (double start in new[] { along - half, along + half })
                    if (Math.Abs(start) > 1e-6 && Math.Abs(start) <= MaxOpeningSearchM)
                        spots.Add((x0 + start * dx, y0 + start * dy, Math.Abs(start)));
            }
        return spots.OrderBy(s => s.Item3).ToList();
    }

    /// <summary>
    /// The directions a column may move along to clear the openings it stands in: the host wall of each opening it conflicts
    /// with, then each wall on its storey that it stands on or against, each direction once. When no wall gives one, the two
    /// plan axes.
    /// </summary>
    private static List<(double Dx, double Dy)> WallDirections(PlacementContext ctx, PlacedMember c, double x0, double y0)
    {
        var dirs = new List<(double Dx, double Dy)>();
        void Add(WallLine w)
        {
            double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y, L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-9) return;
            var d = (Dx: dx / L, Dy: dy / L);
            // A cross product near zero means the two directions are parallel or opposite. Each
            // line is kept once, since stops are taken on both sides of each opening anyway.
            if (!dirs.Any(e => Math.Abs(e.Dx * d.Dy - e.Dy * d.Dx) < 1e-6)) dirs.Add(d);
        }
        var p = new Vec3(x0, y0, c.Start.Z);
        // Host walls of the conflicting openings come first, so their directions lead the list.
        foreach (var (o, w) in ctx.Ops)
            if (w is { } host && ColumnConflictsWithOpening(c, x0, y0, o, w)) Add(host);
        if (ctx.Walls != null)
            foreach (var w in ctx.Walls.Where(w => WallOnColumnStorey(w, c)))
            {
                double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y, L = Math.Sqrt(dx * dx + dy * dy);
                if (L < 1e-9) continue;
                // Within the column's half extent across the wall, half the wall's thickness and 5 cm, the column stands on or against it.
                double clear = ColumnHalfExtent(c, -dy / L, dx / L) + w.ThicknessM * 0.5 + 5e-2;
                if (DistanceFromPointToWall(p, w) <= clear) Add(w);
            }
        // With no wall nearby, the column can still be moved along the plan axes.
        if (dirs.Count == 0) { dirs.Add((1, 0)); dirs.Add((0, 1)); }
        return dirs;
    }

    /// <summary>
    /// How far an opening reaches from its centre along (<paramref name="dx"/>,<paramref name="dy"/>): its plan half extents,
    /// at least half its width along <paramref name="host"/>, and for a door also half the host's thickness plus the depth the
    /// door swings through, across the wall.
    /// </summary>
    private static double Reach(WallOpening o, WallLine? host, double dx, double dy)
    {
        // A half extent of 0.1 mm or less counts as unset and falls back to half the opening's
        // width.
        double hx = o.HalfXM > 1e-4 ? o.HalfXM : o.WidthM * 0.5;
        double hy = o.HalfYM > 1e-4 ? o.HalfYM : o.WidthM * 0.5;
        // This is how far an axis-aligned box reaches along a unit direction. For example, hx 0.5,
        // hy 0.1 and direction (0.6, 0.8) give 0.30 + 0.08 = 0.38.
        double reach = hx * Math.Abs(dx) + hy * Math.Abs(dy);
        if (host is { } h)
        {
            double hdx = h.B.X - h.A.X, hdy = h.B.Y - h.A.Y, hl = Math.Sqrt(hdx * hdx + hdy * hdy);
            if (hl > 1e-9)
            {
                hdx /= hl; hdy /= hl;
                // The direction's components along and across the host wall, each taken as a
                // magnitude.
                double along = Math.Abs(dx * hdx + dy * hdy);
                double across = Math.Abs(dx * -hdy + dy * hdx);
                reach = Math.Max(reach, o.WidthM * 0.5 * along);
                // A door also claims the space across the wall: half the wall's thickness plus its
                // swing depth. For example, with a 0.2 m wall, a swing depth of 0.9 m and movement
                // straight across, the reach is at least 1.0 m.
                if (String.Equals(o.Kind, "door", StringComparison.OrdinalIgnoreCase))
                    reach = Math.Max(reach, o.WidthM * 0.5 * along + (h.ThicknessM * 0.5 + DoorSwingDepthM(o)) * across);
            }
        }
        return reach;
    }
}
