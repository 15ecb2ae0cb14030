using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement;

/// <summary>
/// The last pass: repetition of a level that fits over a level that doesn't
/// (a column matching no column of the level below is moved to the base column's spot — turned too when that
/// is what lets it hide more in its walls), and last the long side hides in its walls (a rectangular column turns
/// 90° when that hides clearly more of it, or runs its long side along the main beam it carries when it hides
/// as much either way).
/// </summary>
internal static class FinalAlignment
{
    private readonly record struct Copy(double X, double Y, double W, double D, double H, bool Same, bool Exact)
    {
        /// <summary>
        /// 3 means same and exact, 2 same only, 1 exact only, 0 neither.
        /// </summary>
        public int Rank => (Same ? 2 : 0) + (Exact ? 1 : 0);   // same section, same X/Y, same orientation
    }

    public static List<ColumnPlacementResolver.Action> Run(List<PlacedMember>? members,
        IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
        IReadOnlyList<List<Vec3>>? realFloorOutlines,
        IReadOnlyList<StructuralLayoutValidator.WallOpening>? openings,
        IReadOnlyList<List<Vec3>>? stairs,
        IReadOnlyList<StructuralLayoutValidator.StairInfo>? stairInfo, ICollection<PlacedMember>? keep,
        double minSpacingM, IReadOnlyList<StructuralLayoutValidator.FloorFootprint>? floors = null,
        IReadOnlyList<double>? localTops = null)
    {
        var log = new List<ColumnPlacementResolver.Action>();
        if (members is null || walls is null || walls.Count == 0) return log;
        var locked = PlacementCommon.LockedBy(keep);
        // Storey repetition runs before the context used by both steps is created.
        log.AddRange(StoreyRepetition.Run(members, walls, realFloorOutlines, openings, stairs,
                                          stairInfo, minSpacingM, keep, floors, localTops));
        var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, withCorners: true);

        foreach (double level in PlacementCommon.Levels(ColumnQueries.Columns(members)
            .Where(c => c.End != null).Select(ColumnQueries.Bottom)))
        {
            // The list for each level is fixed before either step runs, so step 2 sees every
            // column of the level after step 1 has handled all of them. Bottoms within 0.5 of the
            // level count as on it.
            var cols = ColumnQueries.Columns(members).Where(c => c.End != null && !locked(c)
                && Math.Abs(ColumnQueries.Bottom(c) - level) <= 0.5).ToList();
            foreach (var col in cols) AlignOverBelow(ctx, col, log);      // 1. repetition of the level below
            foreach (var col in cols) OrientToHideMost(ctx, col, locked, log, stairs, stairInfo, openings); // 2. long side hides in its walls
        }
        return log;
    }

    // 1. A column matching no column of the level below is moved to the base column's spot — turned too, when that
    //    is what lets it hide more in its walls (‘exactly where the one below is, just rotated, sits better’).
    private static void AlignOverBelow(PlacementContext ctx, PlacedMember c, List<ColumnPlacementResolver.Action> log)
    {
        var below = NearestBelow(ctx, c);
        if (below is null || BestCopy(ctx, c, below) is not { } bs) return;
        double dist = Math.Sqrt((bs.X - c.Start.X) * (bs.X - c.Start.X) + (bs.Y - c.Start.Y) * (bs.Y - c.Start.Y));
        // Only the width is compared, so any copy whose width differs from this column's counts as
        // a turn.
        bool turn = Math.Abs(bs.W - c.WidthM) > 1e-6;
        // A move under 5 mm without a turn is neither placed nor logged.
        if (dist < 0.005 && !turn) return;
        if (LeavesColumnAbove(ctx, c, bs)) return;     // a column would end up over a gap
        // The copy is still taken when it hides up to 0.02 less than the current spot. At 0.90
        // now, a copy at 0.89 is taken and one at 0.87 is not.
        if (bs.H < StructuralLayoutValidator.HiddenShare(c, ctx.Walls) - 0.02) return;   // can't beat the own spot
        ColumnMover.TryPlace(ctx, c, bs.X, bs.Y, bs.W, bs.D);
        log.Add(new() { Member = PlacementCommon.Tag(c), What = (bs.Exact && bs.Same
            ? $"copied from column {PlacementCommon.Tag(below)} of the level below — its exact position " +
              $"({PlacementCommon.R(bs.X)}, {PlacementCommon.R(bs.Y)}) and orientation, moved {PlacementCommon.R(dist)} m: " +
              "the level below is the base column layout, and the spot is valid here (in this storey's wall, flush, " +
              "clear of openings, inside)"
            : $"aligned over column {PlacementCommon.Tag(below)} of the level below — moved {PlacementCommon.R(dist)} m" +
              $"{(turn ? " and turned" : "")} to ({PlacementCommon.R(bs.X)}, {PlacementCommon.R(bs.Y)}): " +
              (bs.Exact ? "its exact position, " : "the nearest valid spot to its position (set flush in this storey's wall), ") +
              (bs.Same ? "same orientation" : "turned because it hides clearly more in this storey's wall")) });
    }

    private static PlacedMember? NearestBelow(PlacementContext ctx, PlacedMember c)
    {
        double baseZ = ColumnQueries.Bottom(c);
        return ColumnQueries.Columns(ctx.Members)
            .Where(o => o != c && o.End != null && Math.Abs(ColumnQueries.Top(o) - baseZ) <= 0.3)
            .Select(o => (o, d: StructuralLayoutValidator.Dist2(o.Start, c.Start)))
            .Where(k => k.d <= 1.0).OrderBy(k => k.d).FirstOrDefault().o;
    }

    /// <summary>The below column, when this spot holds the column in the same section or its long–short turn — the start
    /// point placed flush in this storey's own wall, valid here (in the wall, flush to it, clear of openings, inside)
    /// and taking < 0.3 m off the below column.</summary>
    private static Copy? BestCopy(PlacementContext ctx, PlacedMember c, PlacedMember l)
    {
        var walls = ctx.Walls;
        Copy? best = null;                                  // highest H wins; the (same orientation, exact spot) rank breaks near-ties
        // For a square section both tuples are equal, and Distinct leaves a single try.
        foreach (var (w, d) in new[] { (l.WidthM, l.DepthM), (l.DepthM, l.WidthM) }.Distinct())   // below's orientation, then 90°
        {
            var probe = ColumnQueries.Probe(c, l.Start.X, l.Start.Y, w, d);
            if (!StructuralLayoutValidator.ColumnStandsInAWall(probe, walls, 0.05)) continue;   // point not in this storey's wall
            ColumnMover.FlushOntoWalls(probe, ctx.Frames, ctx.Outlines, walls, c, ctx.Members); // point → nearest such-side wall, flush to it
            double dev = StructuralLayoutValidator.Dist2(probe.Start, l.Start);
            if (dev > 0.3) continue;                                       // not this level's column
            // Within 0.02 of the below column, the below column's own coordinates are used instead
            // of the flushed probe point.
            bool exact = dev <= 0.02;                          // ground column layouts are nearly identical — taken literally when it fits
            double x = exact ? l.Start.X : probe.Start.X, y = exact ? l.Start.Y : probe.Start.Y;
            if (StructuralLayoutValidator.FootprintOutsideM(c, x, y, w, d, ctx.Outlines, walls) > 0.01) continue;  // inside the real floor, never outside it
            if (!PlacementRules.SpotOk(ctx, c, x, y, w, d, requireWall: true)) continue;     // in the wall, flush, clear of openings, not into another column
            if (!ColumnMover.TryPlace(ctx, c, x, y, w, d, apply: false)) continue; // collision-free (beam & column)
            double h = StructuralLayoutValidator.HiddenShare(c, x, y, w, d, walls);
            bool same = Math.Abs(w - l.WidthM) < 1e-6 && Math.Abs(d - l.DepthM) < 1e-6;
            var cand = new Copy(x, y, w, d, h, same, exact);
            // A higher hidden share wins only when it is more than 0.02 higher; within 0.02 the
            // higher Rank wins. For example, a same-and-exact copy at H 0.80 (rank 3) stays ahead
            // of a turned copy at 0.81 but gives way to one at 0.83.
            if (best is null || h > best.Value.H + 0.02 || (Math.Abs(h - best.Value.H) <= 0.02 && cand.Rank > best.Value.Rank))
                best = cand;
        }
        return best;
    }

    /// <summary>Copying this spot would leave another column above that doesn't cover it (it sits at the copied
    /// position and nowhere else — nothing else here takes its place).</summary>
    private static bool LeavesColumnAbove(PlacementContext ctx, PlacedMember c, Copy bs)
    {
        double cTop = ColumnQueries.Top(c);
        var spot = new Vec3(bs.X, bs.Y, 0);
        // This blocks the copy when a column standing on this one's top (within 0.3) sits at this
        // one's current spot but not at the copied spot, and cannot itself be placed at the copied
        // spot.
        return ColumnQueries.Columns(ctx.Members).Any(o => o != c && o.End != null
            && Math.Abs(Math.Min(o.Start.Z, o.End.Z) - cTop) <= 0.3
            && StructuralLayoutValidator.Dist2(o.Start, c.Start) <= 0.3
            && StructuralLayoutValidator.Dist2(o.Start, spot) > 0.3
            && (!PlacementRules.SpotOk(ctx, o, bs.X, bs.Y, bs.W, bs.D, requireWall: true)
                || !ColumnMover.TryPlace(ctx, o, bs.X, bs.Y, bs.W, bs.D, apply: false)));
    }

    // 2. Every rectangular column's long side hides in its walls. A column already fully hidden stays; otherwise it
    //    turns 90° when that hides clearly more of it, or when it hides as much either way and the turn runs its
    //    long side along the main beam it carries.
    private static void OrientToHideMost(PlacementContext ctx, PlacedMember c, Func<PlacedMember, bool> locked,
        List<ColumnPlacementResolver.Action> log, IReadOnlyList<List<Vec3>>? stairs,
        IReadOnlyList<StructuralLayoutValidator.StairInfo>? stairInfo,
        IReadOnlyList<StructuralLayoutValidator.WallOpening>? openings)
    {
        var walls = ctx.Walls;
        // A square section is unchanged by a turn, and a column in no wall has nothing to hide in.
        if (Math.Abs(c.WidthM - c.DepthM) < 1e-6 || !StructuralLayoutValidator.ColumnStandsInAWall(c, walls, 0.05)) return;
        double cur = StructuralLayoutValidator.HiddenShare(c, walls);
        if (cur >= 0.999) return;                                                   // already fully hidden in its walls
        var beams = ctx.Members.Where(m => m.Type == PlacedMemberType.Beam).ToList();
        // The main beam is looked up only when no beam longer than 6.0 along the long side ends at
        // the column. Otherwise a turn needs a real gain in hidden share.
        var main = ShortAlongLongSide(c, beams) ? Validation.Checks.ColumnChecks.MainBeamAcross(c, beams) : null;
        // A beam whose reason starts with "frame action: column" cannot be the main beam, so it
        // never justifies a tie-breaking turn.
        if (main is not null && main.Reason?.StartsWith("frame action: column", StringComparison.Ordinal) == true) main = null;

        // the turned section, set flush in this storey's wall
        var probe = ColumnQueries.Probe(c, c.Start.X, c.Start.Y, c.DepthM, c.WidthM);
        ColumnMover.FlushOntoWalls(probe, ctx.Frames, ctx.Outlines, walls, c, ctx.Members);

        // where it sets best: the column's own spot, plus, when the turned section meets an opening, the stops
        // along its wall that clear it (up to 1 m away)
        var cand = new List<(double x, double y, double along)> { (probe.Start.X, probe.Start.Y, 0) };
        // Along-wall stops are added only when the turned probe meets an opening, and only those
        // within 1.0 m.
        if (ctx.Ops.Any(p => StructuralLayoutValidator.ColumnConflictsWithOpening(probe, probe.Start.X, probe.Start.Y, p.Op, p.Host)))
            cand.AddRange(OpeningClearance.AlongWallStops(ctx, probe, probe.Start.X, probe.Start.Y).Where(s => s.Dist <= 1.0));
        // Candidates are tried in list order, with the own spot first. The first one that passes
        // every check is applied and ends the method.
        foreach (var (x, y, along) in cand)
        {
            double h = StructuralLayoutValidator.HiddenShare(c, x, y, probe.WidthM, probe.DepthM, walls);
            bool resolves = h >= cur + 0.02;
            // A turn that only follows the main beam is allowed just at the column's own spot
            // (along ≤ 0.01) and may lose at most 0.02 of hidden share. With cur 0.60 this accepts
            // h 0.58, while resolving needs h ≥ 0.62.
            bool trendkeep = main is not null && along <= 0.01 && h >= cur - 0.02;
            if (!resolves && !trendkeep) continue;
            var stack = ColumnMover.StackToCarry(ctx, c, x, y, probe.WidthM, probe.DepthM, locked, stairs, stairInfo, openings);
            if (stack is null) continue;                                           // a stacked column can't lift the new footprint's part
            if (StructuralLayoutValidator.FootprintOutsideM(c, x, y, probe.WidthM, probe.DepthM, ctx.Outlines, walls) > 0.01) continue;
            if (!PlacementRules.SpotOk(ctx, c, x, y, probe.WidthM, probe.DepthM, requireWall: true)) continue;
            if (!ColumnMover.TryPlace(ctx, c, x, y, probe.WidthM, probe.DepthM)) continue;
            // Columns stacked on this one are moved to the same spot so the load path stays
            // vertical.
            foreach (var s in stack) _ = ColumnMover.TryPlace(ctx, s, x, y, probe.WidthM, probe.DepthM, true, false);    // ↑ same load path
            var why = resolves
                ? "turned 90°" + (along > 0.01 ? $" (and moved {PlacementCommon.R(along)} m along its wall, clear of an opening)" : "") +
                  $" in the final check: {PlacementCommon.R(h * 100)}% of it hidden in its walls instead of {PlacementCommon.R(cur * 100)}% — " +
                  "every column faces the way that hides the most of it"
                : $"turned 90° in the final check so its long side runs along beam {PlacementCommon.Tag(main!)}, the longest span it carries — " +
                  $"it hides as much in its walls either way ({PlacementCommon.R(h * 100)}% instead of {PlacementCommon.R(cur * 100)}%)";
            log.Add(new() { Member = PlacementCommon.Tag(c), What = why });
            return;
        }
    }

    // true unless a long beam running along the column's long side ends at the column
    private static bool ShortAlongLongSide(PlacedMember c, List<PlacedMember> beams)
    {
        bool longX = c.WidthM > c.DepthM;
        foreach (var s in beams)
        {
            if (s.Start == null || s.End == null) continue;
            double rx = Math.Abs(s.End.X - s.Start.X), ry = Math.Abs(s.End.Y - s.Start.Y);
            // Beams across the long side are skipped. A beam with rx equal to ry is kept for
            // either orientation.
            if (longX ? rx < ry : ry < rx) continue;
            double lim = StructuralLayoutValidator.ColumnHalfExtent(c, s.End.X - s.Start.X, s.End.Y - s.Start.Y) + 0.05;
            // Only beams with an end within the column's half extent along the beam plus 0.05
            // count as ending at it.
            if (StructuralLayoutValidator.Dist2(s.Start, c.Start) > lim && StructuralLayoutValidator.Dist2(s.End, c.Start) > lim) continue;
            // A single such beam longer than 6.0 settles the result.
            if (StructuralLayoutValidator.Dist2(s.Start, s.End) > 6.0)
                return false;
        }
        return true;
    }
}
