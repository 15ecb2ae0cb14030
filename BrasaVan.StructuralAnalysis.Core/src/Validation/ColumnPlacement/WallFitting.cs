/*
 * Fits columns to the walls they stand in, so that more of each column is hidden inside wall
 * solids. FitAfterMoves first slides each column along its wall so a face lines up with a wall
 * edge. It then turns non-square columns 90° where that hides more of them, slides again because
 * the turn changed the footprint, and finally re-seats every unlocked column flush across its
 * wall. All steps share one PlacementContext, skip columns that `locked` reports, move columns in
 * place through ColumnMover.TryPlace, and append a log Action for each move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// §18b: columns must use the whole wall they stand in — what the walls allow.
    /// </summary>
    internal static class WallFitting
    {
        /// <summary>Smallest (normalized) gain that justifies moving a column.</summary>
        public const double MinTurnGainShare = 0.05;
        /// <summary>
        /// A slide must raise the hidden share by at least 0.02, e.g. from 0.80 to at least 0.82.
        /// </summary>
        public const double MinTuckGainShare = 0.02;

        /// <summary>
        /// Columns whose start lies within this Dist2 of any context corner are left where they are
        /// by the slide step.
        /// </summary>
        private const double CornerHoldM = 0.5;

        /// <summary>
        /// §18b after the final pass: tucks columns into their walls, turns them where
        /// that hides more of them, tucks again, then re-flushes them.
        /// </summary>
        public static void FitAfterMoves(PlacementContext ctx, Func<PlacedMember, bool> locked, List<ColumnPlacementResolver.Action> log, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            TuckIntoWalls(ctx, locked, log);
            Reorient(ctx, locked, log);
            TuckIntoWalls(ctx, locked, log);
            Reflush(ctx, locked, log, null, null, openings);
        }

        /// <summary>§18b.9: seat a column against the wall that holds it.</summary>
        private static void TuckIntoWalls(PlacementContext ctx, Func<PlacedMember, bool> locked, List<ColumnPlacementResolver.Action> log)
        {
            var walls = ctx.Walls;
            foreach (var c in ColumnQueries.Columns(ctx.Members))
            {
                // The 0.05 turn threshold is also what decides here whether a column counts as
                // standing in a wall.
                if (locked(c) || !StructuralLayoutValidator.ColumnStandsInAWall(c, walls, MinTurnGainShare)) continue;  // §18b.1
                if (ctx.Corners.Any(k => StructuralLayoutValidator.Dist2(c.Start, k) <= CornerHoldM)) continue;  // §18b.10
                double cur = StructuralLayoutValidator.HiddenShare(c, walls);
                // A column already at least 99.5% hidden has nothing worth gaining.
                if (cur >= 0.995) continue;
                var best = BestTuck(ctx, c, cur);
                // BestTuck starts its gain at cur, so when it finds no better spot, gain equals
                // cur and this check skips the column.
                if (best.gain < cur + MinTuckGainShare) continue;
                // BestTuck has already confirmed this spot with a trial TryPlace that did not
                // apply the move.
                ColumnMover.TryPlace(ctx, c, best.x, best.y, c.WidthM, c.DepthM);
                log.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c),
                    What = $"moved {PlacementCommon.R(best.move)} m along its wall so its face meets where the wall ends, instead of hanging past it into the room: " +
                           $"{PlacementCommon.R(best.gain * 100)}% of it hidden in the walls instead of {PlacementCommon.R(cur * 100)}%" });
            }
        }

        /// <summary>
        /// Best spot along its wall(s): each hidden edge stop within the column's larger
        /// side wins on gain, and on equal gain the shorter move wins.
        /// </summary>
        private static (double x, double y, double gain, double move) BestTuck(PlacementContext ctx, PlacedMember c, double h0)
        {
            // The move is always measured from the original spot (ox, oy), and it is capped by the
            // larger side; a 0.3 × 0.6 column may end at most 0.6 m from where it started.
            double cw = c.WidthM, cd = c.DepthM, ox = c.Start.X, oy = c.Start.Y;
            double fx = ox, fy = oy, gain = h0, move = 0, maxMove = Math.Max(cw, cd);
            // Two rounds let a slide on one axis open a better slide on the other, each round
            // starting from the best spot found so far.
            for (int iter = 0; iter < 2; iter++)
            {
                foreach (bool xAxis in new[] { true, false })
                {
                    // An axis is only searched if the column stands in a wall along it at the
                    // current best spot.
                    if (!PlacementRules.StandsInWallAlong(ctx, c, fx, fy, xAxis)) continue;
                    foreach (double dlt in EdgeShifts(ctx, c, fx, fy, xAxis, maxMove))
                    {
                        if (Math.Abs(dlt) < 1e-4) continue;
                        double nx = xAxis ? fx + dlt : fx, ny = xAxis ? fy : fy + dlt;
                        double nm = Math.Sqrt((nx - ox) * (nx - ox) + (ny - oy) * (ny - oy));
                        // Because the distance is taken from the origin, two chained slides
                        // together must still stay within maxMove.
                        if (nm > maxMove + 1e-9) continue;
                        double hn = StructuralLayoutValidator.HiddenShare(c, nx, ny, cw, cd, ctx.Walls);
                        // A spot wins on a gain higher by more than 1e-6, or on a near-equal gain
                        // with a shorter total move.
                        bool better = hn > gain + 1e-6 || (hn > gain - 1e-6 && nm < move - 1e-6);
                        if (!better) continue;
                        // The cheap comparison runs first; the rule check and the trial placement
                        // run only for spots that would win.
                        if (!PlacementRules.SpotOk(ctx, c, nx, ny, cw, cd, true)) continue;
                        if (!ColumnMover.TryPlace(ctx, c, nx, ny, cw, cd, apply: false)) continue;
                        fx = nx; fy = ny; gain = hn; move = nm;
                    }
                }
            }
            return (fx, fy, gain, move);
        }

        /// <summary>Along shifts lining the column's along-faces with the wall's hidden edges.</summary>
        private static List<double> EdgeShifts(PlacementContext ctx, PlacedMember c, double x, double y, bool axisX, double maxMove)
        {
            // Each wall solid edge on the chosen axis gives two shifts, one for each face of the
            // column. For x = 2.0, width 0.4 and an edge at 2.5, the upper face 2.2 needs +0.3 and
            // the lower face 1.8 needs +0.7.
            double half = axisX ? c.WidthM * 0.5 : c.DepthM * 0.5;
            double off = axisX ? x : y;
            var outs = new List<double>();
            // Solids are gathered out to maxMove + 1 around the spot, and the x edges are
            // Item1/Item2 while the y edges are Item3/Item4.
            foreach (var h in StructuralLayoutValidator.WallSolidExtents(c, x, y, ctx.Walls, maxMove + 1))
                foreach (double hi in axisX ? new[] { h.Item1, h.Item2 } : new[] { h.Item3, h.Item4 })
                { outs.Add(hi - (off + half)); outs.Add(hi - (off - half)); }
            return outs.Distinct().ToList();
        }

        /// <summary>§18b.11/§18b.12: pick the best unoccupied orientation per spot.</summary>
        private static void Reorient(PlacementContext ctx, Func<PlacedMember, bool> locked, List<ColumnPlacementResolver.Action> log)
        {
            var walls = ctx.Walls;
            foreach (var c in ColumnQueries.Columns(ctx.Members))
            {
                // Turning a square column leaves its footprint unchanged, so square columns are
                // skipped.
                if (locked(c) || Math.Abs(c.WidthM - c.DepthM) < 1e-6) continue;  // square plan (§18b.4)
                if (!StructuralLayoutValidator.ColumnStandsInAWall(c, walls, MinTurnGainShare)) continue;
                double cur = StructuralLayoutValidator.HiddenShare(c, walls);
                if (cur >= 1 - 0.001) continue;
                // The probe is the column with width and depth swapped, flushed onto the walls at
                // its current spot.
                var probe = ColumnQueries.Probe(c, c.Start.X, c.Start.Y, c.DepthM, c.WidthM);
                ColumnMover.FlushOntoWalls(probe, ctx.Frames, ctx.Outlines, walls, c, ctx.Members);
                var spots = new List<(double x, double y, double shift)> { (probe.Start.X, probe.Start.Y, 0) };
                // If the turned footprint conflicts with an opening, stops along the wall up to 1
                // m away are also tried, and each stop's Dist becomes the reported shift.
                if (ctx.Ops.Any(p => StructuralLayoutValidator.ColumnConflictsWithOpening(probe, probe.Start.X, probe.Start.Y, p.Item1, p.Item2)))
                    spots.AddRange(OpeningClearance.AlongWallStops(ctx, probe, probe.Start.X, probe.Start.Y).Where(s => s.Dist <= 1));  // §16c
                foreach (var (x, y, shift) in spots)
                {
                    double hidden = StructuralLayoutValidator.HiddenShare(c, x, y, probe.WidthM, probe.DepthM, walls);
                    // The turn must hide at least 0.05 more of the column than it does now.
                    if (hidden < cur + MinTurnGainShare) continue;
                    if (!PlacementRules.SpotOk(ctx, c, x, y, probe.WidthM, probe.DepthM, true)) continue;
                    if (!ColumnMover.TryPlace(ctx, c, x, y, probe.WidthM, probe.DepthM)) continue;
                    log.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c),
                        What = "turned 90° where it now stands" + (shift > 0.01 ? $" (and {PlacementCommon.R(shift)} m along its wall, clear of an opening)" : "") + ": " +
                               $"{PlacementCommon.R(hidden * 100)}% of it hidden in the walls instead of {PlacementCommon.R(cur * 100)}% — its orientation is decided again after every move" });
                    // The first accepted spot wins; the unshifted spot is tried first.
                    break;
                }
            }
        }

        /// <summary>§18b.13: re-seat columns flush with their walls at their final spots.</summary>
        public static void Reflush(PlacementContext ctx, Func<PlacedMember, bool> locked, List<ColumnPlacementResolver.Action> log, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            var walls = ctx.Walls;
            foreach (var c in ColumnQueries.Columns(ctx.Members))
            {
                if (locked(c)) continue;
                // The probe keeps the column's size and only gets flushed across its wall.
                var probe = ColumnQueries.Probe(c, c.Start.X, c.Start.Y);
                ColumnMover.FlushOntoWalls(probe, ctx.Frames, ctx.Outlines, walls, c, ctx.Members);
                double delta = StructuralLayoutValidator.Dist2(probe.Start, c.Start);
                // A move under 1e-3 is treated as already flush.
                if (delta < 1e-3) continue;  // already flush
                var load = ColumnMover.StackToCarry(ctx, c, probe.Start.X, probe.Start.Y, c.WidthM, c.DepthM, locked, stairs, stairInfo, openings);
                // StackToCarry gives the members that must move together with this column; a null
                // result leaves the column where it is.
                if (load == null) continue;   // can't move with the stack (§18b.14)
                bool wasStanding = StructuralLayoutValidator.ColumnStandsInAWall(c, walls, MinTurnGainShare);
                // Unlike the slide and turn steps, which always pass true, the SpotOk flag here is
                // whether the column stood in a wall before the move.
                if (!PlacementRules.SpotOk(ctx, c, probe.Start.X, probe.Start.Y, c.WidthM, c.DepthM, wasStanding)) continue;
                if (!ColumnMover.TryPlace(ctx, c, probe.Start.X, probe.Start.Y, c.WidthM, c.DepthM)) continue;
                // Carried members take the column's new spot and size, with corner guarding off
                // for them.
                foreach (var m in load) ColumnMover.TryPlace(ctx, m, probe.Start.X, probe.Start.Y, c.WidthM, c.DepthM, true, guardCorners: false);  // §18b.14
                log.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c),
                    What = $"shifted {PlacementCommon.R(delta)} m across its wall to sit flush with it again at its final position" });
            }
        }
    }
}
