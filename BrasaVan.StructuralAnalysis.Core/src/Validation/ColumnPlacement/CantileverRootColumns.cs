using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Gives every cantilever region that still lacks one a column at its root: the corner where the
    /// free edge meets the back line. The cantilever beam under the side wall runs out from that column.
    ///
    /// A new column takes the size of the storey's column nearest the corner. It is placed flush with
    /// the back line where the line is long enough, otherwise centred on the corner. If no new column
    /// can stand there, the nearest movable column of the storey is slid onto the spot. If that fails
    /// too, the cantilever is flagged for review.
    /// </summary>
    internal static class CantileverRootColumns
    {
        // A column belongs to the cantilever's storey if its top lies within this of the slab's elevation.
        private const double LevelReachM = 0.30;

        public static List<ColumnPlacementResolver.Action> Run(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep, double minSpacingM, double maxSpacingM,
            IReadOnlyList<CantileverRegion> cantilevers)
        {
            List<ColumnPlacementResolver.Action> acts = new List<ColumnPlacementResolver.Action>();
            // Without walls there is no back line to stand on, so no actions are returned.
            if (walls == null || walls.Count == 0) return acts;
            PlacementContext ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, true);
            Func<PlacedMember, bool> locked = PlacementCommon.LockedBy(keep);

            // RootCorners is lazy, so each storey list is built after earlier corners were
            // handled. A column added for one corner is therefore already counted for the next.
            foreach ((CantileverRegion region, Vec3 corner, List<PlacedMember> storey) in RootCorners(members, keep, cantilevers))
            {
                if (region.HasRootColumn(corner, storey)) continue;

                string blocker;
                PlacedMember added = Add(ctx, members, region, corner, storey, stairs, stairInfo, out blocker);
                if (added != null)
                {
                    acts.Add(new ColumnPlacementResolver.Action
                    {
                        Member = added.Tag,
                        What = $"added at ({PlacementCommon.R(added.Start.X)}, {PlacementCommon.R(added.Start.Y)}), the root of {CantileverRegions.Describe(region)}: " +
                            $"walls stand on its free edges, so the cantilever beam under the side wall runs out from a column here, in the wall of the floor below",
                    });
                    continue;
                }

                (PlacedMember member, double dist)? c = Slide(ctx, region, corner, storey.Where(m => StructuralLayoutValidator.Dist2(m.Start, corner) <= 1.2), locked, stairs, stairInfo,
                    openings, maxSpacingM);
                if (c != null)
                    acts.Add(new ColumnPlacementResolver.Action
                    {
                        Member = PlacementCommon.Tag(c.Value.member),
                        What = $"moved {PlacementCommon.R(c.Value.dist)} m along the wall of the floor below onto the root of {CantileverRegions.Describe(region)} " +
                            $"at ({PlacementCommon.R(c.Value.member.Start.X)}, {PlacementCommon.R(c.Value.member.Start.Y)}): the cantilever beam under the side wall runs out from it there",
                    });
                else
                    acts.Add(new ColumnPlacementResolver.Action
                    {
                        Member = StructuralLayoutValidator.Tag(region.Slab),
                        What = $"no column added at ({PlacementCommon.R(corner.X)}, {PlacementCommon.R(corner.Y)}), the root of {CantileverRegions.Describe(region)}: " +
                            $"{blocker ?? "its back line is shorter than a column"}, and no nearby column could move onto it — flagged for review",
                    });
            }
            return acts;
        }

        /// <summary>Every (cantilever region, root-column corner, live storey) still wanting a root.</summary>
        private static IEnumerable<(CantileverRegion region, Vec3 corner, List<PlacedMember> storey)> RootCorners(List<PlacedMember> members,
            ICollection<PlacedMember> keep, IReadOnlyList<CantileverRegion> cantilevers)
        {
            // Regions whose slab is kept are left untouched.
            foreach (CantileverRegion region in cantilevers.Where(r => keep == null || !keep.Contains(r.Slab)))
                foreach (Vec3 corner in region.Outline.Where(region.NeedsRootColumn))
                {
                    double slabZ = region.Slab.ElevationZ;
                    List<PlacedMember> storey = ColumnQueries.Columns(members)
                        .Where(c => c.End != null && Math.Abs(ColumnQueries.Top(c) - slabZ) <= LevelReachM).ToList();
                    // A storey with no column is skipped, because Add takes its size from the
                    // nearest column and would otherwise have none.
                    if (storey.Count > 0) yield return (region, corner, storey);
                }
        }

        // ------------------------------------------------------------------ where the root could stand

        /// <summary>The direction of the back line away from the corner, and how far it runs on past the corner.</summary>
        private static (double nx, double ny, double overhang)? BackLineAt(CantileverRegion region, Vec3 corner)
        {
            // The back line is the region's back edge passing through the corner.
            List<(Vec3 a, Vec3 b)> back = region.BackEdges.Where(e => StructuralLayoutValidator.DistanceToSegment(corner, e.A, e.B) <= 0.05).ToList();
            if (back.Count == 0) return null;
            // Only the first back edge through the corner is used. Its end farther from the corner
            // gives the direction.
            Vec3 away = StructuralLayoutValidator.Dist2(back[0].a, corner) <= StructuralLayoutValidator.Dist2(back[0].b, corner) ? back[0].b : back[0].a;
            double d = StructuralLayoutValidator.Dist2(corner, away);
            // An edge whose ends both sit on the corner has no direction, and dividing by d would
            // fail.
            if (d < 1e-6) return null;
            // The along-the-back direction, and the length of the back line from the corner to its far end.
            return ((away.X - corner.X) / d, (away.Y - corner.Y) / d, d);
        }

        private static PlacedMember Add(PlacementContext ctx, List<PlacedMember> members, CantileverRegion region, Vec3 corner, List<PlacedMember> storey,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, out string blocker)
        {
            blocker = null;

            // The storey's own column nearest the corner sets the cross-section and the vertical extent;
            // only the placement differs.
            PlacedMember a = storey.OrderBy(c => StructuralLayoutValidator.Dist2(c.Start, corner)).First();
            // Sides are ordered by length so that Spot, not the source column, decides the
            // orientation.
            double shortSide = Math.Min(a.WidthM, a.DepthM);
            double longSide = Math.Max(a.WidthM, a.DepthM);

            // Flush spots first, then spots centred on the corner; within each, the long side along the
            // back line first. Of the unblocked spots, the one hidden most in the walls wins.
            PlacedMember spot = null;
            double best = -1;
            foreach (bool flush in new[] { true, false })
            {
                foreach (bool longAlong in new[] { true, false })
                {
                    PlacedMember c = Spot(ctx, region, corner, ColumnQueries.Bottom(a), ColumnQueries.Top(a), shortSide, longSide, longAlong, flush);
                    if (c == null) continue;
                    string b = PlacementRules.NewColumnBlocker(ctx, c, stairs, stairInfo, requireWall: true);
                    // Only the first blocker is kept; it becomes the reason in the flag message.
                    if (b != null) { blocker = blocker ?? b; continue; }

                    double root = StructuralLayoutValidator.HiddenShare(c, ctx.Walls);
                    // The 1e-6 margin means a tie keeps the earlier spot, so the long side along
                    // the back line wins ties.
                    if (root > best + 1e-6)
                    { best = root; spot = c; }
                }
                // Centred spots are tried only when no flush spot survived the blocker check.
                if (spot != null) break;
            }
            if (spot == null) return null;

            spot.Tag = NextTag(members, "CR");
            spot.SizeM = longSide;
            spot.Material = "concrete";
            spot.Reason = "cantilever root: carries the cantilever beam under the side wall of " + CantileverRegions.Describe(region) +
                ", down to the column below / the foundation (added automatically)";
            // Adding the column to members lets NextTag skip its tag and lets later corners count
            // it.
            members.Add(spot);
            return spot;
        }

        /// <summary>
        /// The root column's plan size and where it must stand: centred on the corner, or flush, shifted
        /// half its along-the-line length along the back line. It is then flushed onto the walls, keeping
        /// its position along the back line. Null when there is no back line at the corner, or when the
        /// back line is too short for a flush column.
        /// </summary>
        private static PlacedMember Spot(PlacementContext ctx, CantileverRegion region, Vec3 corner, double baseZ, double topZ,
            double shortSide, double longSide, bool longAlong, bool flush)
        {
            (double nx, double ny, double overhang)? found = BackLineAt(region, corner);
            if (found == null) return null;
            (double nx, double ny, double overhang) back = found.Value;

            PlacedMember c = new PlacedMember
            {
                Type = PlacedMemberType.Column,
                Start = new Vec3(0, 0, baseZ),
                End = new Vec3(0, 0, topZ),
            };
            // The dominant component of the back-line direction decides which plan dimension,
            // width or depth, lies along the back line.
            bool xAlongBack = Math.Abs(back.nx) > Math.Abs(back.ny);
            double alongLong = longAlong ? longSide : shortSide, alongShort = longAlong ? shortSide : longSide;
            // A flush column needs the back line to be at least as long as its along-the-line
            // side. With a 0.40 m side and a 0.30 m back line this spot is null, and only the
            // centred spot remains.
            if (flush && back.overhang < alongLong) return null;
            // Flush means the centre sits half the along-the-line side past the corner. For a 0.40
            // m side it sits 0.20 m along the back line, so the column's edge lies on the corner.
            double shift = flush ? alongLong * 0.5 : 0;
            double x = corner.X + back.nx * shift, y = corner.Y + back.ny * shift;
            c.WidthM = xAlongBack ? alongLong : alongShort;
            c.DepthM = xAlongBack ? alongShort : alongLong;
            c.Start = new Vec3(x, y, baseZ);
            c.End = new Vec3(x, y, topZ);
            ColumnMover.FlushOntoWalls(c, ctx.Frames, ctx.Outlines, ctx.Walls, null, null);
            // FlushOntoWalls may move the column along both axes; this restores the along-the-back
            // coordinate, so the column still starts at the corner (flush) or stays centred on it.
            if (xAlongBack) c.Start.X = c.End.X = x; else c.Start.Y = c.End.Y = y;
            return c;
        }

        private static string NextTag(List<PlacedMember> members, string prefix)
        {
            for (int n = 1; ; n++)
            {
                string tag = $"{prefix}{n}";
                // Tags are compared ignoring case, and the lowest free number is taken. With CR1
                // and CR3 present, this returns CR2.
                if (!members.Any(m => string.Equals(m.Tag, tag, StringComparison.OrdinalIgnoreCase))) return tag;
            }
        }

        /// <summary>Slides this storey's column onto the root spot: its size, the long side along the back line.</summary>
        private static (PlacedMember member, double dist)? Slide(PlacementContext ctx, CantileverRegion region, Vec3 corner, IEnumerable<PlacedMember> candidates,
            Func<PlacedMember, bool> locked, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings, double maxSpacingM)
        {
            // Candidates are tried nearest first, each flush then centred. A nearer column placed
            // centred therefore wins over a farther one placed flush.
            foreach (PlacedMember c in candidates.Where(c => !locked(c)).OrderBy(c => StructuralLayoutValidator.Dist2(c.Start, corner)))
                foreach (bool flush in new[] { true, false })
                {
                    // Sliding always puts the candidate's long side along the back line.
                    double shortSide = Math.Min(c.WidthM, c.DepthM), longSide = Math.Max(c.WidthM, c.DepthM);
                    PlacedMember spot = Spot(ctx, region, corner, ColumnQueries.Bottom(c), ColumnQueries.Top(c), shortSide, longSide, true, flush);
                    if (spot == null) continue;
                    // d is the distance the column moves, reported in the action text.
                    double x = spot.Start.X, y = spot.Start.Y, d = StructuralLayoutValidator.Dist2(c.Start, spot.Start);

                    // A move that would stretch a beam the column carries past the maximum spacing is refused.
                    if (StretchesASpan(ctx, c, x, y, maxSpacingM)) continue;
                    // The columns stacked with this one have to move along; if they cannot, neither can it.
                    List<PlacedMember> stack = ColumnMover.StackToCarry(ctx, c, x, y, spot.WidthM, spot.DepthM, locked, stairs, stairInfo, openings);
                    // The column is not moved if the columns stacked with it cannot follow.
                    if (stack == null) continue;
                    if (!PlacementRules.SpotOk(ctx, c, x, y, spot.WidthM, spot.DepthM, true)) continue;
                    if (!ColumnMover.TryPlace(ctx, c, x, y, spot.WidthM, spot.DepthM, true, true, false)) continue;
                    // Stacked columns follow to the same plan position and size.
                    foreach (PlacedMember b in stack) ColumnMover.TryPlace(ctx, b, x, y, spot.WidthM, spot.DepthM, true, false, false);

                    return (c, d);
                }
            return null;
        }

        /// <summary>Whether moving the column to (x, y) would stretch a beam it carries beyond the maximum spacing.</summary>
        private static bool StretchesASpan(PlacementContext ctx, PlacedMember c, double x, double y, double maxSpacingM)
        {
            // A non-positive maximum spacing turns this check off.
            if (maxSpacingM <= 0) return false;
            foreach (PlacedMember b in ColumnQueries.Beams(ctx.Members))
                foreach ((Vec3 end, Vec3 far) in new[] { (b.Start, b.End), (b.End, b.Start) })
                {
                    if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(c, end, 0.05)) continue;
                    double onSpan = StructuralLayoutValidator.Dist2(c.Start, far);
                    // A move is refused only if it lengthens the span by more than 5 cm and the
                    // new span also exceeds the maximum. For a 6.0 m maximum, 5.9 m growing to 6.2
                    // m is refused, while a 6.5 m span that does not grow is allowed.
                    if (StructuralLayoutValidator.Dist2(new Vec3(x, y, far.Z), far) > onSpan + 0.05 && StructuralLayoutValidator.Dist2(new Vec3(x, y, far.Z), far) > maxSpacingM)
                        return true;
                }
            return false;
        }
    }
}
