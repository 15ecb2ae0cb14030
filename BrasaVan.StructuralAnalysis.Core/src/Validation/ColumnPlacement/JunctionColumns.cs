using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Backstop against a beam hanging in the air on a secondary beam.
    /// 
    /// For every beam end, find the beams that carry that end. If none of the
    /// carriers is a cantilever beam or carries the point as a primary beam,
    /// and the end has no vertical support of its own, the joint needs a
    /// column of its own, so that loads reach the ground and no beam merely
    /// hangs off another. The column is rejected if the placement rules
    /// refuse it, if it would be turned wrongly in a wall, or if it does not
    /// stand in the walls at the levels it has to reach.
    /// </summary>
    internal static class JunctionColumns
    {
        private const double LevelReachM = 0.30;
        private const double SamePointM = 0.30;
        private const double StayOnJunctionM = 0.15;

        public static List<ColumnPlacementResolver.Action> Run(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM,
            bool everyStorey)
        {
            var actions = new List<ColumnPlacementResolver.Action>();
            if (walls == null || walls.Count == 0) return actions;

            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings,
                                              minSpacingM, true);
            var columns = ColumnQueries.Columns(members).Where(c => c.End != null).ToList();
            if (columns.Count == 0) return actions;
            double ground = columns.Min(ColumnQueries.Bottom);

            var usedPoints = new List<Vec3>();
            // The junction list is built in full before Add appends to members, so every junction
            // is judged against the model as it was before any column was added here.
            foreach (var (beam, on, pt) in Junctions(members, walls, keep).ToList())
            {
                if (usedPoints.Any(p => Math.Abs(p.Z - pt.Z) <= LevelReachM &&
                                        StructuralLayoutValidator.Dist2(p, pt) <= SamePointM))
                    continue;   // the same joint reported from the other beam
                // The point is recorded before the storey and Add checks, so a junction that gets
                // no column still suppresses its twin reported from the other beam.
                usedPoints.Add(pt);

                // Storey columns are those whose top is within 0.30 of the junction height. Unless
                // everyStorey is set, their bottom must also be within 0.30 of the lowest column
                // bottom, so only ground-storey junctions are served.
                var storey = columns.Where(c => Math.Abs(ColumnQueries.Top(c) - pt.Z) <= LevelReachM &&
                                                (everyStorey ||
                                                 Math.Abs(ColumnQueries.Bottom(c) - ground) <= LevelReachM)).ToList();
                // No storey column to copy means no size or levels for a new one, so the junction
                // is left alone.
                if (storey.Count == 0) continue;

                var added = Add(ctx, members, beam, on, pt, storey, stairs, stairInfo, openings);
                if (added == null) continue;

                actions.Add(new ColumnPlacementResolver.Action
                {
                    Member = added.Tag,
                    What = $"added at ({PlacementCommon.R(added.Start.X)}, {PlacementCommon.R(added.Start.Y)}), where beam " +
                           $"{StructuralLayoutValidator.Tag(beam)} rests on beam {StructuralLayoutValidator.Tag(on)} " +
                           "with no column or bearing wall carrying either there: the junction now stands on a column in the " +
                           "wall below, so no beam hangs on a secondary beam"
                });
            }
            return actions;
        }

        /// <summary>Every point at which a beam resting on something meets a beam.</summary>
        private static IEnumerable<(PlacedMember Beam, PlacedMember On, Vec3 At)> Junctions(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            ICollection<PlacedMember> keep)
        {
            var beams = ColumnQueries.Beams(members);
            var columns = ColumnQueries.Columns(members);
            const double tol = 0.05;
            foreach (var b in beams.Where(b => keep == null || !keep.Contains(b)))
            {
                foreach (var pt in new[] { b.Start, b.End })
                {
                    // An end already on a column or wall, or a cantilever tip, needs no junction
                    // column.
                    if (StructuralLayoutValidator.EndOnVerticalSupport(pt, columns, walls, tol) ||
                        StructuralLayoutValidator.CantileverTip(b, pt, columns, walls, tol))
                        continue;
                    var carrier = beams.Where(o => StructuralLayoutValidator.BeamCarriesBeamEnd(o, b, pt, tol)).ToList();
                    if (carrier.Count == 0) continue;
                    // A carrier that is a cantilever beam, or that carries the
                    // point as a primary beam, already holds the junction.
                    if (carrier.Any(o => StructuralLayoutValidator.IsCantileverBeam(o)) ||
                        carrier.Any(o => StructuralLayoutValidator.CarriesAsPrimary(o, pt, columns, walls, tol)))
                        continue;
                    // Only the first carrier is reported, even when several carry the end.
                    yield return (b, carrier[0], pt);
                }
            }
        }

        /// <summary>
        /// Puts a column where the junction is.
        /// 
        /// The column is sized and levelled after the storey's column nearest
        /// to the junction, pushed flush onto the walls, and kept only if it
        /// stays on the junction and passes the placement rules.
        /// </summary>
        private static PlacedMember Add(
            PlacementContext ctx,
            List<PlacedMember> members,
            PlacedMember beam, PlacedMember on,
            Vec3 at,
            List<PlacedMember> storey,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            // storey is never empty here, so First cannot throw.
            var template = storey.OrderBy(c => StructuralLayoutValidator.Dist2(c.Start, at)).First();

            double small = Math.Min(template.WidthM, template.DepthM);
            double large = Math.Max(template.WidthM, template.DepthM);

            PlacedMember best = null;
            double bestHidden = -1;

            // Both orientations are tried; the one more hidden in the walls
            // wins, the first one on a tie.
            foreach (bool across in new[] { true, false })
            {
                var col = new PlacedMember
                {
                    Type = PlacedMemberType.Column,
                    WidthM = across ? large : small,
                    DepthM = across ? small : large,
                    Start = new Vec3(at.X, at.Y, ColumnQueries.Bottom(template)),
                    End = new Vec3(at.X, at.Y, ColumnQueries.Top(template)),
                };
                ColumnMover.FlushOntoWalls(col, ctx.Frames, ctx.Outlines, ctx.Walls);

                // FlushOntoWalls may shift the column. If it ends up more than StayOnJunctionM
                // from the junction, it no longer carries the joint, so that orientation is
                // dropped.
                if (StructuralLayoutValidator.Dist2(col.Start, at) > StayOnJunctionM) continue;

                if (PlacementRules.NewColumnBlocker(ctx, col, stairs, stairInfo, true) != null) continue;
                if (PlacementRules.PoseProblems(ctx, col, stairs, stairInfo, openings) > 0) continue;

                if (TurnedAcross(ctx, col, openings)) continue;

                // The column has to stand in the walls at every level it reaches.
                if (!RisesInWalls(ctx, col)) continue;

                double hidden = StructuralLayoutValidator.HiddenShare(col, ctx.Walls);
                // The 1e-6 margin keeps the earlier orientation (across) on a tie.
                if (hidden > bestHidden + 1e-6)
                {
                    bestHidden = hidden;
                    best = col;
                }
            }

            if (best == null) return null;

            // The tag is the smallest free number after the prefix, compared ignoring case. With
            // JC1 and JC2 taken, this gives JC3.
            best.Tag = NextTag(members, "JC");
            // SizeM records the larger side.
            best.SizeM = large;
            best.Material = "concrete";
            best.Reason = "junction column: carries the point where beam " +
                $"{StructuralLayoutValidator.Tag(beam)} rests on beam {StructuralLayoutValidator.Tag(on)}, " +
                "which has no primary support there — standing in the wall below, down to the column below / " +
                "the foundation (added automatically)";
            // The column joins members, so later tags and later checks in this run see it.
            members.Add(best);
            return best;
        }

        /// <summary>
        /// Whether a column of this size stands in the walls at every column
        /// level from its own top upwards where a slab covers its position.
        /// </summary>
        private static bool RisesInWalls(PlacementContext ctx, PlacedMember p)
        {
            var floors = PlacementCommon.Slabs(ctx.Members);
            // Only columns starting no lower than 0.30 below this column's top count. For a top at
            // 3.00, that means bottoms from 2.70 upward, the storeys above. Levels are rounded to
            // centimetres and made distinct, so a storey is checked once however many columns
            // share it.
            var levels = ColumnQueries.Columns(ctx.Members)
                                      .Where(c => c.End != null && ColumnQueries.Bottom(c) >= ColumnQueries.Top(p) - LevelReachM)
                                      .Select(c => (Bottom: System.Math.Round(ColumnQueries.Bottom(c), 2),
                                                    Top: System.Math.Round(ColumnQueries.Top(c), 2)))
                                      .Distinct();
            const double reach = 0.30;
            foreach (var lvl in levels)
            {
                double hi = lvl.Top;
                // Only levels whose top has a slab over the column's position count.
                bool atTheFloor = floors.Any(s =>
                    Math.Abs(s.ElevationZ - hi) <= reach &&
                    StructuralLayoutValidator.SlabCovers(s, p.Start.X, p.Start.Y));
                // A level with no slab over this position sets no requirement.
                if (!atTheFloor) continue;

                // The same column, taken over this level, has to stand in a
                // wall and pass the pose rules.
                var cut = new PlacedMember
                {
                    Type = PlacedMemberType.Column,
                    WidthM = p.WidthM, DepthM = p.DepthM,
                    Start = new Vec3(p.Start.X, p.Start.Y, lvl.Bottom),
                    End = new Vec3(p.Start.X, p.Start.Y, hi),
                };
                // A single failing level rejects the whole column.
                if (!StructuralLayoutValidator.ColumnStandsInAWall(cut, ctx.Walls, 0.05)) return false;
                // Above the junction storey, only the pose rules run, without stairs or openings.
                if (PlacementRules.PoseProblems(ctx, cut, null, null, null) > 0) return false;
            }
            // This is also true when no level above has a covering slab.
            return true;
        }

        /// <summary>
        /// Whether the check on columns turned to hide in a wall reports an
        /// error for this column.
        /// </summary>
        private static bool TurnedAcross(
            PlacementContext ctx, PlacedMember p,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            var hits = new List<LayoutViolation>();
            ColumnWallChecks.TurnedToHideInWall(
                new List<PlacedMember> { p }, ctx.Walls, ctx.Outlines, hits, openings);
            // Only findings of severity "error" reject the column. Any other severity is ignored.
            return hits.Any(x => x.Severity == "error");
        }

        private static string NextTag(List<PlacedMember> members, string prefix)
        {
            int i = 1;
            // The loop ends because members is finite, so some number is always free.
            while (true)
            {
                string tag = $"{prefix}{i}";
                if (!members.Any(m => string.Equals(m.Tag, tag, StringComparison.OrdinalIgnoreCase)))
                    return tag;
                i++;
            }
        }
    }
}
