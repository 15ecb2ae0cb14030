using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using Action = BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacementResolver.Action;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Turns rectangular columns that stand in a wall at an angle so that they run along that wall,
    /// and keeps them on the wall's run - snapped to the wall's end when they are near it.
    /// </summary>
    internal static class AngledColumns
    {
        // Turns up to this much are reported as keeping the column along its wall
        public const double WallAngleToleranceDeg = 3.0;

        // A column whose end is within this of its wall's end is snapped to that end
        public const double EndSnapM = 0.6;

        // Smaller moves are not reported
        private const double MinReportedMoveM = 0.05;

        public static List<Action> TurnWithWalls(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings, ICollection<PlacedMember> keep)
        {
            var log = new List<Action>();
            // With no walls there is nothing to turn columns to, so the log comes back empty.
            if (members == null || walls == null || walls.Count == 0) return log;

            var outlines = PlacementContext.OutlinesOf(members, realFloorOutlines);
            var ops = PlacementContext.OpeningsOf(openings, walls);
            var beams = ColumnQueries.Beams(members);
            var allColumns = ColumnQueries.Columns(members);

            // Columns are handled in list order. A column turned earlier in this loop no longer
            // counts as unturned for a column standing on it.
            foreach (var c in allColumns)
            {
                if (keep != null && keep.Contains(c)) continue; // do not change a member the user placed
                // A tolerance of 1e-6 m treats near-square sections as square.
                if (Math.Abs(c.WidthM - c.DepthM) < 1e-6) continue; // a square column has no long axis
                if (StructuralLayoutValidator.IsExistingColumn(c)) continue; // building framing, not ours to move
                if (OnUnturnedColumn(c, allColumns)) continue; // stays with the unturned column below it

                var here = StructuralLayoutValidator.WallsColumnStandsIn(c, walls);
                if (here.Count == 0) continue; // standing in no wall - nothing it must run with
                // Only a turned column, or one standing in a skewed wall, needs squaring.
                if (!StructuralLayoutValidator.IsRotated(c) && !here.Any(StructuralLayoutValidator.IsSkewed)) continue;

                // The wall whose run the column's long axis most nearly follows governs it.
                var now = StructuralLayoutValidator.LongAxisDeg(c);
                // On equal angles the first wall in the list governs.
                var wall = here.OrderBy(w => StructuralLayoutValidator.AngleBetweenDeg(now, StructuralLayoutValidator.AngleDeg(w.A, w.B))).First();
                var target = StructuralLayoutValidator.AngleDeg(wall.A, wall.B);
                var off = StructuralLayoutValidator.AngleBetweenDeg(now, target);
                // A turn of under 0.01° is skipped, though the column may still be moved onto its
                // run.
                if (off >= 0.01) TurnTo(c, target);

                // Only a column still rotated after the turn is moved onto the wall's run.
                if (!StructuralLayoutValidator.IsRotated(c)) continue;

                // Put the column back on its own wall's run - or at the wall's end, where its own
                // end is near it.
                var (mx, my, atEnd) = OnWallRun(c, wall, ops);
                var ox = c.Start.X;
                var oy = c.Start.Y;
                var d = Math.Sqrt((mx - ox) * (mx - ox) + (my - oy) * (my - oy));

                // A column already square with its run and already where it belongs is not worth a
                // move - it would only be reported
                if (d < 0.001 && off <= WallAngleToleranceDeg) continue;

                ColumnMover.Move(c, mx - ox, my - oy, beams);
                // Runs after the move so it works from the final position.
                ColumnMover.FlushRotated(c, walls, outlines);

                // The column has already been moved; only small moves that keep it along its wall
                // go unreported.
                if (off <= WallAngleToleranceDeg && d < MinReportedMoveM) continue;
                log.Add(new Action
                {
                    Member = PlacementCommon.Tag(c),
                    What = (off > WallAngleToleranceDeg
                                ? $"turned from {PlacementCommon.R(now)}° to {PlacementCommon.R(target)}° to run along its wall"
                                : "kept along its wall") +
                           $" ({PlacementCommon.R(wall.A.X)}, {PlacementCommon.R(wall.A.Y)})–({PlacementCommon.R(wall.B.X)}, {PlacementCommon.R(wall.B.Y)})" +
                           (atEnd ? $" and moved {PlacementCommon.R(d)} m to the wall's end, so it carries the corner and the beams meeting there"
                                : d >= MinReportedMoveM ? $" and moved {PlacementCommon.R(d)} m inside its run" : "") +
                           ": a column at an angle stands along the wall it is in, never across it"
                });
            }

            return log;
        }

        // A column is left alone when it stands on another column that is not turned, whose top is
        // within 0.3 m of its bottom and whose start is within 0.3 m of its own.
        private static bool OnUnturnedColumn(PlacedMember c, List<PlacedMember> all)
        {
            if (c.End == null) return false;
            return all.Any(o => !ReferenceEquals(o, c) && o.End != null && !StructuralLayoutValidator.IsRotated(o)
                                && Math.Abs(ColumnQueries.Top(o) - ColumnQueries.Bottom(c)) <= 0.30
                                && StructuralLayoutValidator.Dist2(o.Start, c.Start) <= 0.30);
        }

        // Makes the width the long side, then sets the rotation to the target angle.
        private static void TurnTo(PlacedMember c, double target)
        {
            // Swapping puts the long side in WidthM, so RotationDeg gives the direction of the
            // long axis.
            if (c.DepthM > c.WidthM)
            {
                var t = c.WidthM;
                c.WidthM = c.DepthM;
                c.DepthM = t;
            }

            c.RotationDeg = target;
            StructuralLayoutValidator.NormalizeRotation(c);
        }

        // --- Keeping the turned column where it belongs -------------------------------------------

        // The point on the wall's run nearest the column, kept far enough from the wall's ends that the
        // column does not stick past them. A column near an end is snapped to that end, unless the
        // column would conflict with an opening there.
        private static (double x, double y, bool atEnd) OnWallRun(PlacedMember c, StructuralLayoutValidator.WallLine w,
            List<(StructuralLayoutValidator.WallOpening op, StructuralLayoutValidator.WallLine? wall)> ops)
        {
            var rx = w.B.X - w.A.X;
            var ry = w.B.Y - w.A.Y;
            var len = Math.Sqrt(rx * rx + ry * ry);
            var ux = rx / len;
            var uy = ry / len;
            var hf = Math.Max(c.WidthM, c.DepthM) * 0.5;
            // Distance of the column's start along the run from A, measured along the run.
            var along = (c.Start.X - w.A.X) * ux + (c.Start.Y - w.A.Y) * uy;

            // A run no longer than the span the column needs cannot give it a clear laying length, so
            // it is centred and left to be
            if (len <= 2 * hf) return (w.A.X + ux * len * 0.5, w.A.Y + uy * len * 0.5, false);

            // Clamped so the column stays within the run. For len 5 and hf 0.3 that is [0.3, 4.7].
            var inside = Math.Min(Math.Max(along, hf), len - hf);
            // The start end is tested first and wins when both ends are near. With hf 0.3, inside
            // 0.8 gives 0.5 ≤ 0.6, so at = 0.3.
            double? at = (inside - hf <= EndSnapM ? (double?)hf
                : (len - hf) - inside <= EndSnapM ? (double?)(len - hf)
                : null);

            // The end spot is tested with the column already turned. If it clashes with an
            // opening, the clamped point is used instead. atEnd is true only when the snap moved
            // the column more than 1 mm along the run.
            if (at.HasValue && !ops.Any(o => StructuralLayoutValidator.ColumnConflictsWithOpening(c, w.A.X + ux * at.Value, w.A.Y + uy * at.Value, o.op, o.wall)))
                return (w.A.X + ux * at.Value, w.A.Y + uy * at.Value, Math.Abs(at.Value - along) > 0.001);

            return (w.A.X + ux * inside, w.A.Y + uy * inside, false);
        }

    }
}
