using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>Keeps columns that stand one above the other in the same place and orientation on both levels.</summary>
    internal static class StackAlignment
    {
        private const int MaxStackPasses = 4;
        private const double SameAngleDeg = 1.0;

        /// <summary>Aligns each pair of stacked columns. The lower column first tries to take the pose of the
        /// column above it, where the columns meeting it can follow and the spot fits; otherwise the upper column
        /// takes the pose of the column below it. Locked columns are not moved. Passes repeat until nothing
        /// changes or the pass limit is reached.</summary>
        public static List<ColumnPlacementResolver.Action> Run(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, ICollection<PlacedMember> keep, double minSpacingM)
        {
            var actions = new List<ColumnPlacementResolver.Action>();
            if (members == null || walls == null || walls.Count == 0) return actions;
            var locked = PlacementCommon.LockedBy(keep);
            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, true);

            // A move that aligns one pair can misalign a pair sharing either column, so passes
            // repeat. MaxStackPasses caps the repeats so two pairs pulling against each other
            // cannot loop forever.
            for (int pass = 0; pass < MaxStackPasses; pass++)
            {
                bool changed = false;
                // Higher pairs first.
                foreach (var pair in StackPairs(members).OrderByDescending(k => ColumnQueries.Top(k.Lower)))
                {
                    var lower = pair.Lower;
                    var upper = pair.Upper;
                    if (SamePose(lower, upper)) continue;
                    // Labels are taken before any move because TakePose overwrites width and
                    // depth. Afterwards Lined would always see equal widths and report "moved".
                    var lLabel = Lined(lower, upper);
                    var uLabel = Lined(upper, lower);
                    if (!locked(lower))
                    {
                        // Short-circuit order matters: TakePose runs only after every column
                        // sharing the lower column's base has passed PartnersFollow.
                        if (PartnersFollow(ctx, lower, upper.Start, true) && TakePose(ctx, lower, upper, stairs, stairInfo, openings))
                        {
                            actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(lower), What = string.Format("{0} column {1} above it, to ({2}, {3}){4}", lLabel, PlacementCommon.Tag(upper), PlacementCommon.R(lower.Start.X), PlacementCommon.R(lower.Start.Y), Offset(lower, upper)) });
                            changed = true;
                            // The pair now matches, so the upper column is not also moved toward
                            // the lower column's old pose.
                            continue;
                        }
                    }
                    if (!locked(upper) && PartnersFollow(ctx, upper, lower.Start, false) && TakePose(ctx, upper, lower, stairs, stairInfo, openings))
                    {
                        actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(upper), What = string.Format("{0} column {1} below it, to ({2}, {3}){4}", uLabel, PlacementCommon.Tag(lower), PlacementCommon.R(upper.Start.X), PlacementCommon.R(upper.Start.Y), Offset(upper, lower)) });
                        changed = true;
                    }
                }
                if (!changed) break;
            }
            return actions;
        }

        /// <summary>Each column paired with the column below it whose top it stands on, picking the closest
        /// when two fit.</summary>
        private static IEnumerable<(PlacedMember Lower, PlacedMember Upper)> StackPairs(List<PlacedMember> members)
        {
            var columns = ColumnQueries.Columns(members).Where(c => c.End != null).ToList();
            foreach (var upper in columns)
            {
                double bottom = ColumnQueries.Bottom(upper);
                // A lower column needs its top within 0.3 of this column's bottom and a Dist2 of
                // at most 1.0, and the nearest one wins. An upper column gets at most one partner,
                // but one lower column may be paired with several upper ones.
                var lower = columns
                    .Where(o => !ReferenceEquals(o, upper) && Math.Abs(ColumnQueries.Top(o) - bottom) <= 0.3)
                    .Select(o => new { o, dx2 = StructuralLayoutValidator.Dist2(o.Start, upper.Start) })
                    .Where(k => k.dx2 <= 1.0)
                    .OrderBy(k => k.dx2)
                    .FirstOrDefault()?.o;
                if (lower != null) yield return (lower, upper);
            }
        }

        /// <summary>Whether every column meeting <paramref name="c"/> at the joint (its base when
        /// <paramref name="below"/> is set, its top otherwise) and standing on the same line can take the
        /// position <paramref name="at"/> too.</summary>
        private static bool PartnersFollow(PlacementContext ctx, PlacedMember c, Vec3 at, bool below)
        {
            double joint = below ? ColumnQueries.Bottom(c) : ColumnQueries.Top(c);
            foreach (var o in ColumnQueries.Columns(ctx.Members).Where(o =>
                !ReferenceEquals(o, c) && o.End != null &&
                Math.Abs((below ? ColumnQueries.Top(o) : ColumnQueries.Bottom(o)) - joint) <= 0.3 &&
                StructuralLayoutValidator.Dist2(o.Start, c.Start) <= 0.3))
            {
                // A partner already within 0.3 of the target needs no check.
                if (StructuralLayoutValidator.Dist2(o.Start, at) <= 0.3) continue;
                if (!PlacementRules.SpotOk(ctx, o, at.X, at.Y, o.WidthM, o.DepthM, true) || !ColumnMover.TryPlace(ctx, o, at.X, at.Y, o.WidthM, o.DepthM, false, true, false)) return false;
            }
            return true;
        }

        private static bool SamePose(PlacedMember a, PlacedMember b)
            => StructuralLayoutValidator.Dist2(a.Start, b.Start) <= 0.02
               && Math.Abs(a.WidthM - b.WidthM) < 1e-6
               && Math.Abs(a.DepthM - b.DepthM) < 1e-6;

        /// <summary>Moves <paramref name="c"/> to <paramref name="target"/>'s pose – its position and the
        /// target's width and depth – provided both have the same footprint. Candidate spots must come closer to
        /// the target (unless the column turns), stay inside the building, fit, hide no less of the column in its
        /// walls and cause no more problems than before; if nothing fits, nothing changes.</summary>
        private static bool TakePose(PlacementContext ctx, PlacedMember c, PlacedMember target, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            // Swapped width and depth also count as the same footprint, so 0.3 x 0.5 may take the
            // pose of 0.5 x 0.3 by turning. Any other size difference refuses the move.
            bool sameFootprint = (Math.Abs(c.WidthM - target.WidthM) < 1e-6 && Math.Abs(c.DepthM - target.DepthM) < 1e-6)
                                 || (Math.Abs(c.WidthM - target.DepthM) < 1e-6 && Math.Abs(c.DepthM - target.WidthM) < 1e-6);
            if (!sameFootprint) return false;
            double w = target.WidthM;
            double d = target.DepthM;
            // The problem count, hidden share and distance are measured once, before any
            // candidate, so every spot is judged against the unmoved column.
            int before = PlacementRules.PoseProblems(ctx, c, stairs, stairInfo, openings);
            double before0 = StructuralLayoutValidator.HiddenShare(c, ctx.Walls);
            double dist0 = StructuralLayoutValidator.Dist2(c.Start, target.Start);
            bool rotating = Math.Abs(c.WidthM - w) > 1e-6;
            foreach (var (sx, sy) in PoseSpots(ctx, c, target))
            {
                double moved = Math.Sqrt((sx - target.Start.X) * (sx - target.Start.X) + (sy - target.Start.Y) * (sy - target.Start.Y));
                // An unturned column must come more than 0.02 closer than dist0. A turning column
                // may keep its distance because the turn itself is the change.
                if (!rotating && moved >= dist0 - 0.02) continue;
                if (StructuralLayoutValidator.FootprintOutsideM(c, sx, sy, w, d, ctx.Outlines, ctx.Walls) > 0.01) continue;
                if (!PlacementRules.SpotOk(ctx, c, sx, sy, w, d, true)) continue;
                // Up to 0.02 less hidden share in the walls is tolerated; more rejects the spot.
                if (StructuralLayoutValidator.HiddenShare(c, sx, sy, w, d, ctx.Walls) < before0 - 0.02) continue;
                if (PlacementRules.PoseProblems(ctx, ColumnQueries.Probe(c, sx, sy, w, d), stairs, stairInfo, openings) > before) continue;
                // The first spot passing every check wins, so the target's exact centre is
                // preferred over its flushed spot.
                if (ColumnMover.TryPlace(ctx, c, sx, sy, w, d, true, true, false)) return true;
            }
            return false;
        }

        /// <summary>Where <paramref name="c"/> may take <paramref name="target"/>'s pose: first the target's own
        /// centre, then the target's centre flushed onto its wall when that stays close to it.</summary>
        private static List<(double X, double Y)> PoseSpots(PlacementContext ctx, PlacedMember c, PlacedMember target)
        {
            var probe = ColumnQueries.Probe(c, target.Start.X, target.Start.Y, target.WidthM, target.DepthM);
            // Flushing acts on the probe, and passes c and ctx.Members along with it.
            ColumnMover.FlushOntoWalls(probe, ctx.Frames, ctx.Outlines, ctx.Walls, c, ctx.Members);
            var spots = new List<(double, double)> { (target.Start.X, target.Start.Y) };
            // The flushed spot is offered only when its Dist2 from the target is at most 0.3;
            // otherwise only the exact centre is tried.
            if (StructuralLayoutValidator.Dist2(probe.Start, target.Start) <= 0.3) spots.Add((probe.Start.X, probe.Start.Y));
            return spots;
        }

        /// <summary>Makes each column follow the column below it. A column standing on a column below is turned
        /// to its orientation and moved onto it; an offset column first tries to move onto the column below
        /// nearby, otherwise it takes that column's section and orientation, or keeps its own with a warning when
        /// no section fits. If the changed column is then blocked at its spot, it is slid along its wall, removed
        /// when it is not essential, or kept and flagged for review.</summary>
        public static List<ColumnPlacementResolver.Action> FollowColumnBelow(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, ICollection<PlacedMember> keep, double minSpacingM)
        {
            var actions = new List<ColumnPlacementResolver.Action>();
            if (members == null) return actions;
            var locked = PlacementCommon.LockedBy(keep);
            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, true);
            var beams = ColumnQueries.Beams(members);
            // Lower columns are handled first so upper ones follow their already-settled supports.
            // ToList snapshots the columns because the loop removes and reinserts entries in
            // members.
            foreach (var c in ColumnQueries.Columns(members).Where(c => c.End != null).OrderBy(ColumnQueries.Bottom).ToList())
            {
                if (!members.Contains(c) || locked(c)) continue;
                var above = PlacementCommon.ColumnBelow(c, members);
                // `above` is set only for a directly stacked column. Otherwise `below` is an
                // offset column found by ColumnOffsetBelow.
                var below = above ?? PlacementCommon.ColumnOffsetBelow(c, members);
                // A stacked column only needs a matching orientation; an offset column needs the
                // whole section to match.
                if (below == null || (above != null ? SameOrientation(below, c) : SameSection(below, c))) continue;
                // The pose before any change, used for the reported distance and as the slide
                // reference for offset columns.
                var free = ColumnQueries.Probe(c, c.Start.X, c.Start.Y);
                // Only offset columns try standing directly on the column below.
                double? slid = above == null ? TryStandOnNear(ctx, c, below, beams, stairs, stairInfo) : null;
                if (slid.HasValue)
                {
                    actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = string.Format("moved {0} m onto column {1} under it and turned to its orientation ({2} x {3} m), ", PlacementCommon.R(slid.Value), PlacementCommon.Tag(below), PlacementCommon.R(c.WidthM), PlacementCommon.R(c.DepthM)) + string.Format("at ({0}, {1}) — a column stands on the column below it, flush in its wall", PlacementCommon.R(c.Start.X), PlacementCommon.R(c.Start.Y)) });
                    continue;
                }
                if (above != null)
                {
                    StandOn(ctx, c, below, beams);
                }
                else if (!TakeSection(ctx, c, below))
                {
                    actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = string.Format("kept its own section ({0} x {1} m): with the section of column {2} it is offset from, ", PlacementCommon.R(c.WidthM), PlacementCommon.R(c.DepthM), PlacementCommon.Tag(below)) + "a beam it carries would leave its line or its support, here and flush in its wall — flagged for review" });
                    continue;
                }
                string what = above != null
                    ? string.Format("turned to the orientation of column {0} under it ({1} x {2} m) — a column keeps the same orientation on every floor", PlacementCommon.Tag(below), PlacementCommon.R(c.WidthM), PlacementCommon.R(c.DepthM))
                    : string.Format("took the section and orientation of column {0} it is offset from, ", PlacementCommon.Tag(below)) + string.Format("{0} m away on the storey below ", PlacementCommon.R(StructuralLayoutValidator.Dist2(free.Start, below.Start))) + string.Format("({0} x {1} m) — an offset column keeps the section and orientation of the column below", PlacementCommon.R(c.WidthM), PlacementCommon.R(c.DepthM));
                // Check the changed column at its spot without itself; if it is blocked, slide it along its wall,
                // otherwise remove it unless it is essential, in which case it is kept and flagged for review.
                int index = members.IndexOf(c);
                members.RemoveAt(index);
                var probe = ColumnQueries.Probe(c, c.Start.X, c.Start.Y);
                // The rotation is set on the probe so the check uses the turned pose.
                probe.RotationDeg = c.RotationDeg;
                string freeBlocker = PlacementRules.NewColumnBlocker(ctx, probe, stairs, stairInfo, false);
                // This exact blocker text is accepted as placed. The comparison is by string, so a
                // change to that wording in NewColumnBlocker stops the match.
                if (freeBlocker == null || freeBlocker == "it would bulge past the facade")
                {
                    members.Insert(index, c);
                    actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = string.Format("{0}, at ({1}, {2})", what, PlacementCommon.R(c.Start.X), PlacementCommon.R(c.Start.Y)) });
                    continue;
                }
                double? shifted = StoreyRepetition.SlideRepeated(ctx, probe, above ?? free, stairs, stairInfo, (x, y) => true);
                if (shifted.HasValue)
                {
                    // c is moved by the probe's slide so its beams go with it.
                    ColumnMover.Move(c, probe.Start.X - c.Start.X, probe.Start.Y - c.Start.Y, beams);
                    members.Insert(index, c);
                    actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = string.Format("{0}, then slid {1} m along its wall to ({2}, {3}) because {4} — flagged for review", what, PlacementCommon.R(shifted.Value), PlacementCommon.R(c.Start.X), PlacementCommon.R(c.Start.Y), freeBlocker) });
                    continue;
                }
                string why = EssentialColumns.Why(ctx, c);
                // A null reason means the column is not essential, so it stays out of members.
                if (why == null)
                {
                    actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = string.Format("removed: {0}, and then {1}; no position within {2} m along its walls is clear, and it is not needed for the perimeter, a building corner, a column above it or the span", what, freeBlocker, PlacementCommon.R(1.2)) });
                    continue;
                }
                c.Reason = c.Reason + " (kept for review: " + freeBlocker + " once it followed column " + PlacementCommon.Tag(below) + " under it, and " + why + ")";
                members.Insert(index, c);
                actions.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(c), What = string.Format("{0}; kept there although {1}: no position within {2} m along its walls is clear, and it cannot be removed — {3} — flagged for review", what, freeBlocker, PlacementCommon.R(1.2), why) });
            }
            return actions;
        }

        /// <summary>Turns <paramref name="c"/> like <paramref name="below"/> and moves it onto it, onto its
        /// flushed wall spot where that stays close to the column below.</summary>
        private static void StandOn(PlacementContext ctx, PlacedMember c, PlacedMember below, List<PlacedMember> beams)
        {
            TurnLike(c, below);
            var target = new Vec3(below.Start.X, below.Start.Y, c.Start.Z);
            // Only unrotated columns are flushed, and only when there are wall frames.
            if (!StructuralLayoutValidator.IsRotated(c) && ctx.Frames.Count > 0)
            {
                var probe = ColumnQueries.Probe(c, below.Start.X, below.Start.Y);
                ColumnMover.FlushOntoWalls(probe, ctx.Frames, ctx.Outlines, ctx.Walls, null, null);
                // The flushed spot is used only while its Dist2 from the column below stays within
                // 0.3.
                if (StructuralLayoutValidator.Dist2(probe.Start, below.Start) <= 0.3) target = probe.Start;
            }
            ColumnMover.Move(c, target.X - c.Start.X, target.Y - c.Start.Y, beams);
        }

        /// <summary>Tries to stand a nearby column on the column below it. Returns the distance moved, or null
        /// when the new spot is blocked or off the column below, in which case the column's pose is restored.</summary>
        private static double? TryStandOnNear(PlacementContext ctx, PlacedMember c, PlacedMember below, List<PlacedMember> beams, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        {
            // Columns with a Dist2 above 0.6 from the column below are not tried.
            if (StructuralLayoutValidator.Dist2(c.Start, below.Start) > 0.6) return null;
            double x0 = c.Start.X;
            double y0 = c.Start.Y;
            double w0 = c.WidthM;
            double d0 = c.DepthM;
            double rotation0 = c.RotationDeg;
            StandOn(ctx, c, below, beams);
            InsideOuterFaces(ctx, c, beams);
            // The column is removed only for the blocker check and reinserted before either
            // return.
            int index = ctx.Members.IndexOf(c);
            ctx.Members.RemoveAt(index);
            var probe = ColumnQueries.Probe(c, c.Start.X, c.Start.Y);
            probe.RotationDeg = c.RotationDeg;
            string blocker = PlacementRules.NewColumnBlocker(ctx, probe, stairs, stairInfo, true);
            ctx.Members.Insert(index, c);
            // Success also requires staying within 0.3 of the column below, since InsideOuterFaces
            // may have pulled the column off it.
            if (blocker == null && StructuralLayoutValidator.Dist2(c.Start, below.Start) <= 0.3)
                return Math.Sqrt((c.Start.X - x0) * (c.Start.X - x0) + (c.Start.Y - y0) * (c.Start.Y - y0));
            // The move back comes first so beams follow; then section and rotation are restored,
            // leaving the pose as it was.
            ColumnMover.Move(c, x0 - c.Start.X, y0 - c.Start.Y, beams);
            c.WidthM = w0;
            c.DepthM = d0;
            c.RotationDeg = rotation0;
            return null;
        }

        /// <summary>Pulls <paramref name="c"/> back inside the outer face of each perimeter wall it lies in.</summary>
        private static void InsideOuterFaces(PlacementContext ctx, PlacedMember c, List<PlacedMember> beams)
        {
            foreach (var frame in ctx.Frames)
            {
                if (!StructuralLayoutValidator.GovernsColumn(c, frame)) continue;
                var local = StructuralLayoutValidator.LocalWallFrame(frame, c, ctx.Outlines);
                // Only perimeter walls the column lies in count: within half the wall thickness
                // plus half the column's longer side.
                if (!local.IsPerimeter || StructuralLayoutValidator.DistanceToWallSegment(c, local) > local.Wall.ThicknessM * 0.5 + Math.Max(c.WidthM, c.DepthM) * 0.5) continue;
                // The excess is how far the column's outer face passes the wall's outer face. With
                // offset 0.1, half extent 0.15 and thickness 0.3, it is 0.1 + 0.15 - 0.15 = 0.1,
                // moved back against the wall normal.
                double excess = StructuralLayoutValidator.OffsetFromWall(c, local) + StructuralLayoutValidator.ColumnHalfExtent(c, local.NX, local.NY) - local.Wall.ThicknessM * 0.5;
                if (excess > 0.0001) ColumnMover.Move(c, -excess * local.NX, -excess * local.NY, beams);
            }
        }

        /// <summary>Gives <paramref name="c"/> the rotation of <paramref name="below"/> and lays its own long side
        /// the way the long side of the column below runs.</summary>
        private static void TurnLike(PlacedMember c, PlacedMember below)
        {
            double longSide = Math.Max(c.WidthM, c.DepthM);
            double shortSide = Math.Min(c.WidthM, c.DepthM);
            // The column keeps its own sizes and only swaps them. Given 0.5 x 0.3 on a 0.3 x 0.6
            // column below, it becomes 0.3 x 0.5.
            bool wide = below.WidthM >= below.DepthM;
            c.RotationDeg = below.RotationDeg;
            c.WidthM = wide ? longSide : shortSide;
            c.DepthM = wide ? shortSide : longSide;
        }

        /// <summary>Gives an offset column the section and orientation of the column below. An unrotated pair
        /// only takes it where the new section can be placed, flushed onto its walls or at its own position;
        /// otherwise nothing changes.</summary>
        private static bool TakeSection(PlacementContext ctx, PlacedMember c, PlacedMember below)
        {
            // When either column is rotated, the section is taken without a placement check.
            if (!StructuralLayoutValidator.IsRotated(c) && !StructuralLayoutValidator.IsRotated(below) &&
                !PlaceWithSection(ctx, c, below.WidthM, below.DepthM)) return false;
            c.WidthM = below.WidthM;
            c.DepthM = below.DepthM;
            c.SizeM = below.SizeM;
            c.RotationDeg = below.RotationDeg;
            return true;
        }

        private static bool PlaceWithSection(PlacementContext ctx, PlacedMember c, double w, double d)
        {
            var probe = ColumnQueries.Probe(c, c.Start.X, c.Start.Y, w, d);
            if (ctx.Frames.Count > 0) ColumnMover.FlushOntoWalls(probe, ctx.Frames, ctx.Outlines, ctx.Walls, c, ctx.Members);
            // The flushed spot is tried before the column's own position.
            foreach (var spot in new[] { probe.Start, new Vec3(c.Start.X, c.Start.Y, c.Start.Z) })
            {
                if (!ColumnMover.TryPlace(ctx, c, spot.X, spot.Y, w, d, false, true, true)) continue;
                // A spot gets the call with true only after passing the call with false. If that
                // second call fails, the other spot is not tried.
                return ColumnMover.TryPlace(ctx, c, spot.X, spot.Y, w, d, true, true, true);
            }
            return false;
        }

        private static bool SameSection(PlacedMember a, PlacedMember b)
            => Math.Abs(Math.Max(a.WidthM, a.DepthM) - Math.Max(b.WidthM, b.DepthM)) < 1e-6
               && Math.Abs(Math.Min(a.WidthM, a.DepthM) - Math.Min(b.WidthM, b.DepthM)) < 1e-6
               && SameOrientation(a, b);

        private static bool SameOrientation(PlacedMember a, PlacedMember b)
        {
            // A square section matches any orientation, so a square column is never turned or
            // re-sectioned for orientation alone.
            if (Math.Abs(a.WidthM - a.DepthM) < 1e-6 || Math.Abs(b.WidthM - b.DepthM) < 1e-6) return true;
            // Compares axes modulo 180, so 0.5 and 179.8 differ by 0.7 and count as the same,
            // while 10 and 185 differ by 5 and do not.
            double d = Math.Abs(LongAxisDeg(a) - LongAxisDeg(b)) % 180.0;
            return Math.Min(d, 180.0 - d) <= 1.0;
        }

        /// <summary>
        /// Gives the long axis in [0, 180) whatever the sign of RotationDeg. With width below depth
        /// and rotation -120: -30 % 180 is -30, +180 is 150, % 180 stays 150.
        /// </summary>
        private static double LongAxisDeg(PlacedMember c)
            => ((c.RotationDeg + (c.WidthM >= c.DepthM ? 0 : 90)) % 180.0 + 180.0) % 180.0;

        private static string Lined(PlacedMember c, PlacedMember other)
            => Math.Abs(c.WidthM - other.WidthM) < 1e-6 ? "moved in line with" : "turned in line with";

        private static string Offset(PlacedMember c, PlacedMember other)
        {
            double off = StructuralLayoutValidator.Dist2(c.Start, other.Start);
            // The 0.02 limit matches SamePose, so "same position" here agrees with the skip test
            // in Run.
            return off <= 0.02 ? " — the same position and orientation on both levels" : string.Format(" — the same orientation, {0} m off its exact position because that spot is not flush in this storey's wall", PlacementCommon.R(off));
        }
    }
}
