using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Keeps every column <b>whole</b> inside the building. A column whose centre is inside the
    /// envelope can still have part of its footprint proud of the plate — the case the centre
    /// test misses.
    ///
    /// <para>A column whose footprint extends outside is moved and/or turned to the nearest
    /// valid spot, within <see cref="MaxInsideShiftM"/>, where its whole footprint is inside.
    /// Where no such spot exists, a corner column barely proud of the plate or an essential
    /// column is kept and flagged for review; any other is removed.</para>
    /// </summary>
    internal static class EnvelopeFit
    {
        public const double MaxInsideShiftM = 3.0;

        /// <summary>
        /// How far a column that cannot fit whole may stand proud of the plate and still be
        /// kept. A centreline corner column proud by up to this much is the structural design
        /// (its slab follows the centreline), so it is kept flagged rather than removed — it
        /// would be the only support at that corner. Past this the corner rule does not hold.
        /// </summary>
        public const double MaxCornerProudM = 0.15;
        /// <summary>
        /// Serves both as the search ring spacing and as the tolerance: a footprint proud of the
        /// plate by no more than 0.01 m counts as whole inside.
        /// </summary>
        private const double ShiftStepM = 0.01;
        private static readonly List<(double X, double Y)> Directions = EightDirections();

        /// <summary>
        /// Moves or turns every unlocked column whose footprint is not whole inside to the
        /// nearest valid whole-footprint spot. A column it cannot fit is kept, flagged, when it
        /// holds a building corner or is essential; otherwise it is removed.
        /// </summary>
        public static List<ColumnPlacementResolver.Action> KeepInside(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            ICollection<PlacedMember> keep,
            double minSpacingM)
        {
            var actions = new List<ColumnPlacementResolver.Action>();
            if (members is null) return actions;
            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, withCorners: true);
            // With no outline there is nothing to fit against, so no column is touched.
            if (ctx.Outlines.Count == 0) return actions;
            var locked = PlacementCommon.LockedBy(keep);
            foreach (var m in ColumnQueries.Columns(members))
            {
                if (locked(m)) continue;
                var stray = StructuralLayoutValidator.FootprintOutsideM(m, m.Start.X, m.Start.Y, m.WidthM, m.DepthM, ctx.Outlines, walls);
                // Already inside within the 0.01 m tolerance, the same limit the search applies to
                // each candidate spot.
                if (stray <= ShiftStepM) continue;

                var spot = InsideSpot(ctx, m);
                if (spot is { } p)
                {
                    // Commits the spot; unlike the trial placement inside InsideSpot, this call
                    // enforces spacing.
                    ColumnMover.TryPlace(ctx, m, p.X, p.Y, p.W, p.D, apply: true, guardCorners: true, keepLines: false);
                    // A changed width or depth means the spot swapped them.
                    var turned = Math.Abs(p.W - m.WidthM) > 1e-6 || Math.Abs(p.D - m.DepthM) > 1e-6;
                    actions.Add(new ColumnPlacementResolver.Action
                    {
                        Member = PlacementCommon.Tag(m),
                        What = $"its footprint extended {PlacementCommon.R(stray)} m outside the building — " +
                               (p.Move < 1e-9 ? "turned in place" : $"moved {PlacementCommon.R(p.Move)} m{(turned ? " and turned" : "")}") +
                               $" to ({PlacementCommon.R(p.X)}, {PlacementCommon.R(p.Y)}), the least change that brings the whole column inside while it stays valid (in its wall, clear of openings, spaced)"
                    });
                    continue;
                }

                // No whole-footprint spot. A corner column barely proud of the plate is kept,
                // flagged: removing it would leave that corner with no support.
                if (stray <= MaxCornerProudM && PlacementRules.CornersHeld(ctx, m) is { Count: > 0 } corners)
                {
                    actions.Add(new ColumnPlacementResolver.Action
                    {
                        Member = PlacementCommon.Tag(m),
                        What = $"kept although its footprint extends {PlacementCommon.R(stray)} m outside the building: it is the only column at the building corner {PlacementRules.CornerAt(corners)}, " +
                               $"and no valid position within {PlacementCommon.R(MaxInsideShiftM)} m brings it inside while keeping that corner — flagged for review"
                    });
                    continue;
                }

                // A column whose centre is inside the building and that is essential is kept,
                // flagged for review, rather than removed.
                if (ctx.Outlines.Any(o => StructuralLayoutValidator.PointInPolygon(m.Start, o))
                    && EssentialColumns.Why(ctx, m) is { } why)
                {
                    // Only this keep branch writes the review note onto the member's Reason.
                    m.Reason = $"{m.Reason} (kept for review: its footprint extends {PlacementCommon.R(stray)} m outside the building, " +
                               $"no valid position inside within {PlacementCommon.R(MaxInsideShiftM)} m, and {why})";
                    actions.Add(new ColumnPlacementResolver.Action
                    {
                        Member = PlacementCommon.Tag(m),
                        What = $"kept although its footprint extends {PlacementCommon.R(stray)} m outside the building: no valid position within {PlacementCommon.R(MaxInsideShiftM)} m brings " +
                               $"the whole column inside, and it cannot be removed — {why} — flagged for review"
                    });
                    continue;
                }

                // Removes the column from the caller's list, not only from the report.
                members.Remove(m);
                actions.Add(new ColumnPlacementResolver.Action
                {
                    Member = PlacementCommon.Tag(m),
                    What = $"removed: its footprint extended {PlacementCommon.R(stray)} m outside the building, and no valid position with the whole column inside exists " +
                           $"within {PlacementCommon.R(MaxInsideShiftM)} m (in its wall, clear of openings and door swings, spaced from the other columns)"
                });
            }
            return actions;
        }

        /// <summary>The nearest whole-footprint spot, both dims tried per distance ring.</summary>
        private static Spot? InsideSpot(PlacementContext ctx, PlacedMember c)
        {
            var x0 = c.Start.X;
            var y0 = c.Start.Y;
            // Decided once at the original position with a 0.05 m tolerance, then passed to the
            // rule check of every candidate.
            var inWall = StructuralLayoutValidator.ColumnStandsInAWall(c, ctx.Walls, 0.05);
            bool whole(double nx, double ny, double w, double d)
                => StructuralLayoutValidator.FootprintOutsideM(c, nx, ny, w, d, ctx.Outlines, ctx.Walls) <= ShiftStepM
                   && PlacementRules.SpotOk(ctx, c, nx, ny, w, d, inWall)
                   && ColumnMover.TryPlace(ctx, c, nx, ny, w, d, apply: false, guardCorners: true, keepLines: false);

            // A non-square column is first tried turned where it stands, with zero move, so a turn
            // alone beats any shift.
            if (Math.Abs(c.WidthM - c.DepthM) > 1e-6 && whole(x0, y0, c.DepthM, c.WidthM))
                return new Spot(x0, y0, c.DepthM, c.WidthM, 0.0);

            // 300 rings from 0.01 m to 3 m, nearest first, so the first hit is the least move.
            // Within a ring the original dims come before the swapped ones, each tried over the
            // eight directions.
            for (var step = 1; step <= (int)Math.Round(MaxInsideShiftM / ShiftStepM); step++)
            {
                var d = step * ShiftStepM;
                // Distinct leaves one pair for a square column, so its spots are not tried twice.
                foreach (var dims in new[] { (c.WidthM, c.DepthM), (c.DepthM, c.WidthM) }.Distinct())
                {
                    var w = dims.Item1;
                    var h = dims.Item2;
                    foreach (var (dx, dy) in Directions)
                        if (whole(x0 + d * dx, y0 + d * dy, w, h))
                            return new Spot(x0 + d * dx, y0 + d * dy, w, h, d);
                }
            }
            return null;
        }

        /// <summary>Eight evenly spaced unit directions, the first due +x.</summary>
        private static List<(double X, double Y)> EightDirections()
        {
            var d = new List<(double X, double Y)>();
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Math.PI / 4.0;
                // Rounding turns values such as cos(π/2) into an exact 0, so axis moves shift only
                // one coordinate; diagonal components become 0.707107.
                d.Add((Math.Round(Math.Cos(angle), 6), Math.Round(Math.Sin(angle), 6)));
            }
            return d;
        }

        private readonly record struct Spot(double X, double Y, double W, double D, double Move);
    }
}
