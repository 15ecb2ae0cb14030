using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using Action = BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacementResolver.Action;
using OpeningCheck = BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacementResolver.OpeningCheck;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Moves made after the snap: columns are pulled back inside the building, duplicates are removed,
    /// columns are aligned with the column below, then openings are cleared, columns are refitted to
    /// their walls and the minimum spacing is enforced. Finally the opening conflicts still left are
    /// reported in an <see cref="OpeningCheck"/>.
    /// </summary>
    internal static class AfterSnapPass
    {
        // Furthest a column is moved to stand over the column below it
        public const double MaxAlignM = 0.6;

        /// <summary>
        /// Always assigns check before returning, even for null members, so callers get an empty
        /// report rather than null. The passes run in a fixed order so that each one sees the
        /// positions left by the one before it.
        /// </summary>
        public static List<Action> Run(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            ICollection<PlacedMember> keep, double minSpacingM, out OpeningCheck check)
        {
            var log = new List<Action>();
            check = new OpeningCheck();
            if (members == null) return log;

            var locked = PlacementCommon.LockedBy(keep);
            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, true);

            // Pulling columns inside runs before the merge, because a pulled column can land on
            // one already standing inside.
            PullInsideBuilding(ctx, locked, log);
            MergeOverlapping(members, walls, locked, log);
            AlignWithColumnBelow(ctx, locked, log);
            OpeningClearance.Apply(ctx, locked, log);
            // With no walls there is nothing to fit against, so wall fitting is skipped; the other
            // passes still run.
            if (walls != null && walls.Count > 0) WallFitting.FitAfterMoves(ctx, locked, log, openings);
            MinimumSpacing.Enforce(ctx, locked, log);

            // Runs after every move, so it reports positions as they finally are.
            check = FinalOpeningCheck(ctx, locked);
            return log;
        }

        // A column that sticks past the nearest exterior wall's outer face is standing outside the
        // building; it is moved back along the wall's normal until it is behind the outer face.
        private static void PullInsideBuilding(PlacementContext ctx, Func<PlacedMember, bool> locked, List<Action> log)
        {
            var all = ctx.Members;
            var beams = ColumnQueries.Beams(all);

            foreach (var c in ColumnQueries.Columns(all))
            {
                if (locked(c)) continue;

                // Each governing wall is checked in turn against the column's current position, so
                // a column near a corner can be pulled in by two walls.
                foreach (var wall in ctx.Frames)
                {
                    if (!StructuralLayoutValidator.GovernsColumn(c, wall)) continue;

                    // The local frame is taken per column.
                    var local = StructuralLayoutValidator.LocalWallFrame(wall, c, ctx.Outlines);
                    if (!local.IsPerimeter) continue;

                    // Too far from this wall segment: the pass has no business on it.
                    var hf = Math.Max(c.WidthM, c.DepthM) * 0.5;
                    // Only walls within half their thickness plus half the column's larger side
                    // count. For a 0.3 m wall and a 0.4 × 0.6 column that is 0.15 + 0.3 = 0.45 m.
                    if (StructuralLayoutValidator.DistanceToWallSegment(c, local) > local.Wall.ThicknessM * 0.5 + hf) continue;

                    var offset = StructuralLayoutValidator.OffsetFromWall(c, local);
                    // This is how far the column's outer face passes the wall's outer face. With
                    // offset 0.2, half extent 0.2 and thickness 0.3: 0.2 + 0.2 − 0.15 = 0.25 m,
                    // moved against the wall normal.
                    var projection = offset + StructuralLayoutValidator.ColumnHalfExtent(c, local.NX, local.NY)
                                     - local.Wall.ThicknessM * 0.5;
                    // A tolerance of 0.1 mm keeps rounding noise from causing moves and log
                    // entries.
                    if (projection <= 0.0001) continue;

                    ColumnMover.Move(c, -projection * local.NX, -projection * local.NY, beams);
                    log.Add(new Action
                    {
                        Member = PlacementCommon.Tag(c),
                        What = $"pulled {PlacementCommon.R(projection)} m back inside: it reached past the exterior wall's outer face"
                    });
                }
            }
        }

        /// <summary>
        /// Dedupes a member list outside the resolver; members in <paramref name="keep"/> are never removed.
        /// </summary>
        public static List<Action> RemoveDuplicates(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, ICollection<PlacedMember> keep)
        {
            var log = new List<Action>();
            // A null keep locks nothing.
            if (members != null) MergeOverlapping(members, walls, m => keep != null && keep.Contains(m), log);
            return log;
        }

        // --- Overlap merge ------------------------------------------------------------------------

        /// <summary>
        /// Removes one of every two columns on the same storey that overlap. A locked column is never
        /// removed, and two locked columns are both left.
        /// </summary>
        private static void MergeOverlapping(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, Func<PlacedMember, bool> locked, List<Action> log)
        {
            // After every removal the scan restarts on a fresh column list, so no pair is ever
            // tested against a column already removed. The loop ends on the first pass that
            // removes nothing.
            var removed = true;
            while (removed)
            {
                removed = false;
                var cols = ColumnQueries.Columns(members);
                for (var i = 0; i < cols.Count && !removed; i++)
                {
                    for (var j = i + 1; j < cols.Count && !removed; j++)
                    {
                        var a = cols[i];
                        var b = cols[j];

                        // Only columns on the same storey that overlap
                        if (!PlacementCommon.SameStorey(a, b)) continue;
                        // Overlap is tested with a at its current position.
                        if (!PlacementCommon.Overlap(a, a.Start.X, a.Start.Y, b)) continue;

                        var aLocked = locked(a);
                        var bLocked = locked(b);
                        // Two locked duplicates are both kept, so a locked overlap can survive
                        // this pass.
                        if (aLocked && bLocked) continue;

                        // Better embedded in the walls wins first (by more than 2%), then the lower
                        // one, then the one with a reason, then the larger one.
                        var insideA = StructuralLayoutValidator.FractionInsideWalls(a, walls);
                        var insideB = StructuralLayoutValidator.FractionInsideWalls(b, walls);
                        var keepFirst = KeepsFirst(a, b, aLocked, bLocked, insideA, insideB);

                        var doomed = keepFirst ? b : a;
                        var kept = keepFirst ? a : b;

                        members.Remove(doomed);
                        log.Add(new Action
                        {
                            Member = PlacementCommon.Tag(doomed),
                            What = $"removed: it duplicated column {PlacementCommon.Tag(kept)} at the same place ({PlacementCommon.R(Math.Max(insideA, insideB) * 100)}% vs {PlacementCommon.R(Math.Min(insideA, insideB) * 100)}% inside the wall — the better-embedded one kept)"
                        });
                        removed = true;
                    }
                }
            }
        }

        private static bool KeepsFirst(PlacedMember a, PlacedMember b, bool lockedA, bool lockedB, double insideA, double insideB)
        {
            // Both-locked pairs never reach here, so a locked column always beats an unlocked one.
            if (lockedA) return true;
            if (lockedB) return false;
            // Rules are applied in order with tolerances: 2 points of embedding, then 0.05 m of
            // base height, then having a reason, then plan area. On equal area the column earlier
            // in the list is kept.
            if (Math.Abs(insideA - insideB) > 0.02) return insideA > insideB;
            if (Math.Abs(ColumnQueries.Bottom(a) - ColumnQueries.Bottom(b)) > 0.05) return ColumnQueries.Bottom(a) < ColumnQueries.Bottom(b);
            if (string.IsNullOrWhiteSpace(a.Reason) != string.IsNullOrWhiteSpace(b.Reason)) return !string.IsNullOrWhiteSpace(a.Reason);
            return a.WidthM * a.DepthM >= b.WidthM * b.DepthM;
        }

        // --- Vertical continuity -------------------------------------------------------------------

        /// <summary>
        /// Moves a column to stand exactly over the nearest column below it, when that column is within
        /// <see cref="MaxAlignM"/> and the new spot passes <see cref="CanStandOver"/>.
        /// </summary>
        private static void AlignWithColumnBelow(PlacementContext ctx, Func<PlacedMember, bool> locked, List<Action> log)
        {
            var all = ctx.Members;
            var walls = ctx.Walls;
            var beams = ColumnQueries.Beams(all);

            // Columns are handled in list order, and a column already aligned serves at its new
            // spot as the one below a later column.
            foreach (var c in ColumnQueries.Columns(all))
            {
                if (locked(c) || c.End == null) continue;
                // Min of Start and End gives the base whichever way the column was drawn.
                var baseZ = Math.Min(c.Start.Z, c.End.Z);

                // A column counts as below when its top is within 0.3 m of this base. A d2 of 0.02
                // or less counts as already aligned, and anything past MaxAlignM is left.
                var under = ColumnQueries.Columns(all)
                    .Where(o => !ReferenceEquals(o, c) && o.End != null && Math.Abs(Math.Max(o.Start.Z, o.End.Z) - baseZ) <= 0.3)
                    .Select(o => (col: o, d2: StructuralLayoutValidator.Dist2(o.Start, c.Start)))
                    .Where(p => p.d2 > 0.02 && p.d2 <= MaxAlignM)
                    .OrderBy(p => p.d2)
                    .FirstOrDefault();
                // FirstOrDefault on a value tuple yields col == null when nothing matched.
                if (under.col == null) continue;

                var tx = under.col.Start.X;
                var ty = under.col.Start.Y;
                if (!CanStandOver(ctx, c, tx, ty)) continue;

                ColumnMover.Move(c, tx - c.Start.X, ty - c.Start.Y, beams);
                log.Add(new Action { Member = PlacementCommon.Tag(c), What = $"aligned {PlacementCommon.R(under.d2)} m to stand exactly over column {PlacementCommon.Tag(under.col)} below — vertical continuity" });
            }
        }

        // A spot is acceptable for the column only if:
        //  1. a column standing in a wall still stands in one there
        //  2. it is not more than 10% less inside the walls than where it is
        //  3. it conflicts with no opening
        //  4. it overlaps no other column on the same storey
        //  5. it lies inside the floor outlines
        //  6. it is not more crowded than where the column is now
        //  7. it leaves no slab corner uncovered
        private static bool CanStandOver(PlacementContext ctx, PlacedMember c, double tx, double ty)
        {
            var walls = ctx.Walls;
            var all = ctx.Members;
            var probe = ColumnQueries.Probe(c, tx, ty);

            if (StructuralLayoutValidator.ColumnStandsInAWall(c, walls, 0.05) && !StructuralLayoutValidator.ColumnStandsInAWall(probe, walls, 0.05)) return false;
            // This is an absolute drop of 0.10 in the inside fraction. At 0.80 now, a spot at 0.69
            // is refused and one at 0.70 is allowed.
            if (StructuralLayoutValidator.FractionInsideWalls(probe, walls) < StructuralLayoutValidator.FractionInsideWalls(c, walls) - 0.10) return false;
            // The test uses c's own size and rotation at the target point.
            if (ctx.Ops.Any(p => StructuralLayoutValidator.ColumnConflictsWithOpening(c, tx, ty, p.Op, p.Host))) return false;
            if (ColumnQueries.Columns(all).Any(o => !ReferenceEquals(o, c) && PlacementCommon.SameStorey(o, c) && PlacementCommon.Overlap(c, tx, ty, o))) return false;
            if (!PlacementCommon.Inside(tx, ty, ctx.Outlines)) return false;
            if (PlacementRules.Crowding(ctx, c, probe) > PlacementRules.Crowding(ctx, c, c)) return false; // would land nearer a wall/opening/slab end than where it is
            if (PlacementRules.LeavesCorner(ctx, c, tx, ty)) return false; // corner of a slab the column is in, left uncovered
            return true;
        }

        // --- Reporting -----------------------------------------------------------------------------

        private static OpeningCheck FinalOpeningCheck(PlacementContext ctx, Func<PlacedMember, bool> locked)
        {
            var check = new OpeningCheck
            {
                WindowsChecked = ctx.Ops.Count(p => p.Op.Kind == "window"),
                OpeningsChecked = ctx.Ops.Count,
                ColumnsChecked = ColumnQueries.Columns(ctx.Members).Count
            };

            // Every column and opening pair is counted, so one column clashing with two openings
            // adds 2. Locked columns are reported too, marked as already in the model.
            foreach (var c in ColumnQueries.Columns(ctx.Members))
                foreach (var p in ctx.Ops)
                    if (StructuralLayoutValidator.ColumnConflictsWithOpening(c, c.Start.X, c.Start.Y, p.Op, p.Host))
                    {
                        check.ConflictsRemaining++;
                        check.Remaining.Add($"{PlacementCommon.Tag(c)} / {p.Op.Kind} at ({PlacementCommon.R(p.Op.Centre.X)}, {PlacementCommon.R(p.Op.Centre.Y)})" + (locked(c) ? " (already in the model)" : ""));
                    }
            return check;
        }
    }
}
