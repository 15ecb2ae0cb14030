using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement;

/// <summary>
/// RULE 9 — no two columns stand closer than the configured clear distance.
/// </summary>
internal static class MinimumSpacing
{
    // Each removal restores clearance between one pair, so the loop ends when every accepted
    // column is clear of every other; this bounds a pathological input.
    private const int MaxRemovals = 500;

    /// <summary>
    /// Removes the column of every pair that finish-to-finish sit less than the minimum clear
    /// distance apart, keeping the more essential of the two; beam ends resting on the removed
    /// column are carried on to the survivor where they can be.
    /// </summary>
    public static void Enforce(PlacementContext ctx, Func<PlacedMember, bool> locked,
        List<ColumnPlacementResolver.Action> log)
    {
        double min = ctx.MinSpacingM;
        // A zero or negative minimum turns the rule off.
        if (min <= 0) return;

        // At most MaxRemovals columns go; if the cap is reached, any pairs still too close are
        // left as they are and not logged.
        for (int guard = 0; guard < MaxRemovals; guard++)
        {
            // The closest pair is searched again after every removal, because dropping one column
            // changes which pairs remain and which of them is worst.
            var (a, b, clear) = ClosestPair(ctx, locked, min);
            if (a is null || b is null) break;

            var (keep, drop, why) = Survivor(ctx, a, b, locked);
            int carried = CarryBeamsOnTo(ctx, drop, keep);
            // Removing from ctx.Members keeps the dropped column out of every later pair search,
            // survivor choice and beam count.
            ctx.Members.Remove(drop);
            log.Add(new() { Member = PlacementCommon.Tag(drop),
                What = $"removed: only {PlacementCommon.R(clear)} m finish-to-finish from column {PlacementCommon.Tag(keep)}, closer than the minimum spacing of {PlacementCommon.R(min)} m — "
                    + PlacementCommon.Tag(keep) + " kept (" + why + ")"
                    + (carried > 0 ? $"; {carried} beam end(s) carried on to it" : "") });
        }
    }

    /// <summary>
    /// The closest pair whose spacing applies, with a clear distance below the minimum, not
    /// both locked and not both holding a building corner — or (null, null).
    /// </summary>
    private static (PlacedMember a, PlacedMember b, double clear) ClosestPair(PlacementContext ctx,
        Func<PlacedMember, bool> locked, double min)
    {
        var cols = ColumnQueries.Columns(ctx.Members);
        PlacedMember worstA = null, worstB = null;
        // With no pair found, the result is (null, null) with a clear distance of double.MaxValue.
        double worst = double.MaxValue;
        for (int i = 0; i < cols.Count; i++)
        for (int j = i + 1; j < cols.Count; j++)
        {
            var c = cols[i]; var o = cols[j];
            if (!StructuralLayoutValidator.SpacingApplies(c, o)) continue;
            if (locked(c) && locked(o)) continue;          // a protected pair is never resolved away
            // Clear distance between the two finished columns.
            double clear = StructuralLayoutValidator.ColumnClearDistance(c, c.Start.X, c.Start.Y, o);
            // The 1e-6 margin lets a gap equal to the minimum within rounding count as clear.
            // Example: minimum 0.5, clear 0.4999995 passes.
            if (clear >= min - 1e-6) continue;
            // A strict comparison, so among equally close pairs the first one found in column
            // order is resolved first.
            if (clear >= worst) continue;
            // Two corner columns keep their gap: removing either gives up a building corner.
            if (EachHoldsACorner(ctx, c, o, clear)) continue;
            worst = clear;
            worstA = c; worstB = o;
        }
        return (worstA, worstB, worst);
    }

    /// <summary>
    /// Whether the pair does not overlap (clear distance not negative) and each of the two
    /// columns holds one of the building's corners.
    /// </summary>
    private static bool EachHoldsACorner(PlacementContext ctx, PlacedMember a, PlacedMember b, double clear)
        => clear >= 0 && PlacementRules.CornersHeld(ctx, a).Count > 0
            && PlacementRules.CornersHeld(ctx, b).Count > 0;

    /// <summary>
    /// The two columns too close, the one to keep and why:
    /// the one already in the model, then the one at a building corner, the one continuing a
    /// column above or below, the one in the perimeter wall, the one at a wall junction, the
    /// one more hidden in the walls, the one carrying more beam ends, and finally the larger section.
    /// </summary>
    private static (PlacedMember keep, PlacedMember drop, string why) Survivor(PlacementContext ctx,
        PlacedMember a, PlacedMember b, Func<PlacedMember, bool> locked)
    {
        bool keepA = locked(a); bool keepB = locked(b);
        // Pairs with both columns locked never reach this point, so when exactly one is locked it
        // always survives.
        if (keepA != keepB) return keepA ? (a, b, "it is already in the model") : (b, a, "it is already in the model");

        // A column at a building corner is kept: removing it leaves the corner unsupported.
        bool cornerA = PlacementRules.CornersHeld(ctx, a).Count > 0;
        bool cornerB = PlacementRules.CornersHeld(ctx, b).Count > 0;
        if (cornerA != cornerB) return cornerA ? (a, b, "it is the only column at a building corner") : (b, a, "it is the only column at a building corner");

        // A column that continues one above or below is part of a column line; removing it breaks that line.
        bool stackedA = Stacked(ctx, a); bool stackedB = Stacked(ctx, b);
        if (stackedA != stackedB) return stackedA ? (a, b, "it continues the column above or below — vertical continuity") : (b, a, "it continues the column above or below — vertical continuity");

        // The element of the building's perimeter wall is kept.
        bool perimA = EssentialColumns.Perimeter(ctx, a); bool perimB = EssentialColumns.Perimeter(ctx, b);
        if (perimA != perimB) return perimA ? (a, b, "it stands in the building's perimeter wall") : (b, a, "it stands in the building's perimeter wall");

        // The column standing in walls of more directions — a wall junction — is kept.
        int dirsA = WallDirections(ctx, a); int dirsB = WallDirections(ctx, b);
        if (dirsA != dirsB) return dirsA > dirsB ? (a, b, "it stands at the wall junction") : (b, a, "it stands at the wall junction");

        // The one that is mostly hidden in the walls is kept before the one set free in a room.
        double hiddenA = StructuralLayoutValidator.HiddenShare(a, ctx.Walls);
        double hiddenB = StructuralLayoutValidator.HiddenShare(b, ctx.Walls);
        // Hidden shares within 0.02 of each other count as equal and fall through to the beam
        // count.
        if (Math.Abs(hiddenA - hiddenB) > 0.02) return hiddenA > hiddenB ? (a, b, "more of it is hidden in the walls") : (b, a, "more of it is hidden in the walls");

        // What the load rests on beats what it doesn't: the column carrying more beam ends is kept.
        int beamsA = BeamEndsOn(ctx, a); int beamsB = BeamEndsOn(ctx, b);
        if (beamsA != beamsB) return beamsA > beamsB ? (a, b, "more beams rest on it") : (b, a, "more beams rest on it");
        // Equal sections keep a.
        return a.WidthM * a.DepthM >= b.WidthM * b.DepthM ? (a, b, "the larger section") : (b, a, "the larger section");
    }

    /// <summary>A column with another column at its spot, within 30 cm, whose top meets this one's
    /// base or whose base meets this one's top, within 30 cm.</summary>
    private static bool Stacked(PlacementContext ctx, PlacedMember c)
    {
        if (c.End is null) return false;
        // Taking the min and max lets Start and End be given in either order.
        double lo = Math.Min(c.Start.Z, c.End.Z), hi = Math.Max(c.Start.Z, c.End.Z);
        return ColumnQueries.Columns(ctx.Members).Any(o =>
        {
            if (ReferenceEquals(o, c) || o.End is null) return false;
            double oLo = Math.Min(o.Start.Z, o.End.Z), oHi = Math.Max(o.Start.Z, o.End.Z);
            // The same 0.3 m applies to the vertical gap between ends and to the plan offset of
            // the two starts.
            return (Math.Abs(oHi - lo) <= 0.3 || Math.Abs(oLo - hi) <= 0.3)
                && StructuralLayoutValidator.Dist2(o.Start, c.Start) <= 0.3;
        });
    }

    /// <summary>How many of the two wall directions (along X, along Y) the column stands in a
    /// wall for — 0, 1 or 2.</summary>
    private static int WallDirections(PlacementContext ctx, PlacedMember c)
    {
        if (ctx.Walls is null) return 0;
        bool left = PlacementRules.StandsInWallAlong(ctx, c, c.Start.X, c.Start.Y, true);
        bool up = PlacementRules.StandsInWallAlong(ctx, c, c.Start.X, c.Start.Y, false);
        return (left ? 1 : 0) + (up ? 1 : 0);
    }

    /// <summary>How many beam ends rest on the column.</summary>
    private static int BeamEndsOn(PlacementContext ctx, PlacedMember c)
        => ColumnQueries.Beams(ctx.Members).Sum(b =>
            (StructuralLayoutValidator.ColumnCarriesBeamEnd(c, b.Start, 0.05) ? 1 : 0)
            + (StructuralLayoutValidator.ColumnCarriesBeamEnd(c, b.End, 0.05) ? 1 : 0));

    /// <summary>
    /// Carries every beam end that rests on the column being removed over to the column being
    /// kept: an end of a beam running along X or Y is moved along the beam's own line to the
    /// kept column's position, when the kept column carries it there and the beam neither
    /// flips direction nor gets shorter than 0.3 m. Returns the count of ends carried.
    /// </summary>
    private static int CarryBeamsOnTo(PlacementContext ctx, PlacedMember drop, PlacedMember keep)
    {
        int carried = 0;
        foreach (var b in ColumnQueries.Beams(ctx.Members))
        {
            foreach (var (end, other) in new[] { (b.Start, b.End), (b.End, b.Start) })
            {
                if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(drop, end, 0.05)) continue;
                double dx = other.X - end.X, dy = other.Y - end.Y;
                // A beam counts as running along X when its Y offset is at most 5 mm and its X
                // length is more than 5 mm; skewed beams keep their ends.
                bool alongX = Math.Abs(dy) <= 0.005 && Math.Abs(dx) > 0.005;
                bool alongY = Math.Abs(dx) <= 0.005 && Math.Abs(dy) > 0.005;
                if (!alongX && !alongY) continue;
                var landing = alongX ? new Vec3(keep.Start.X, end.Y, end.Z) : new Vec3(end.X, keep.Start.Y, end.Z);
                if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(keep, landing, 0.05)) continue;

                double a0 = alongX ? end.X : end.Y, a1 = alongX ? landing.X : landing.Y, a2 = alongX ? other.X : other.Y;
                // The landing must stay on the same side of the far end and leave at least 0.3 m
                // of beam. Example: end x=4, far end x=0; keep at x=4.4 gives 4.4 m and is
                // carried, keep at x=0.2 gives 0.2 m and is skipped.
                if (Math.Sign(a2 - a1) != Math.Sign(a2 - a0) || Math.Abs(a2 - a1) < 0.3) continue;
                if (alongX) end.X = landing.X; else end.Y = landing.Y;
                carried++;
            }
        }
        return carried;
    }
}
