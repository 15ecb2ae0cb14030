#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// N10/P19 — the stair-corner columns. Quoting IS 456 Cl. 33.2 and Cl. N-1:
    ///
    ///   where a stair opening turns a sharp corner in a floor slab, the beams
    ///   along the opening edges end AT that corner. Unloading the ends of a beam
    ///   behind covered holes changes nothing about either end's own unloading
    ///   (Cl. 33.2(b)/(d)), so when one beam carries an end, both do.
    ///
    /// At such a corner the slab really is unsupported: no column stands at it,
    /// and — because both openings end there — no beam comes off the walls below
    /// it either. The P19 resolver raises exactly one end beam (at the farther
    /// end); at the near corner the other beam ends with nothing of its own on
    /// the slab's edge. This pass puts the column down where the beams actually
    /// come to ground: where the walls below meet nearby, on the slab's side of
    /// the corner. A corner that already has a column under it is left alone.
    /// </summary>
    internal static class StairCornerColumns
    {
        private const double LevelReachM = 0.3;     // a column "at" a floor: its top here
        private const double JunctionReachM = 0.05; // a junction this close to a wall line counts
        private const double MinStairOverlapM2 = 0.5;

        public static List<ColumnPlacementResolver.Action> Run(List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep, double minSpacingM)
        {
            var actions = new List<ColumnPlacementResolver.Action>();
            // With no walls there can be no junction, and with no stairs there is no stair
            // opening, so the result is an empty list.
            if (walls == null || walls.Count == 0 || stairs == null || stairs.Count == 0) return actions;

            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM, true);

            // The corners are collected in full before any column is added. Add appends to
            // members, and the corner search reads that list lazily, so this keeps every corner
            // judged against the layout as it was on entry.
            foreach (var (slab, corner, stair) in UnheldCorners(members, walls, keep, stairs, stairInfo).ToList())
            {
                // Walls support the slab's own storey, so the column belongs on
                // that storey's grid; a corner under no column of that grid is
                // left to the validator (nothing here decides what it becomes).
                var storey = ColumnQueries.Columns(members)
                    .Where(c => c.End != null && Math.Abs(ColumnQueries.Top(c) - slab.ElevationZ) <= LevelReachM).ToList();
                // Storey is re-queried for each corner, so a column added for an earlier corner
                // counts here too. A later corner within 1.0 (Dist2) of it is skipped without any
                // action being reported.
                if (storey.Count == 0 || storey.Any(c => StructuralLayoutValidator.Dist2(c.Start, corner.Point) <= 1.0))
                    continue;

                // the nearest junction that the column's pad really falls on
                var chosen = Junctions(walls, slab, corner).Select(j => Add(ctx, members, slab, j, stair, storey, stairs, stairInfo))
                    .FirstOrDefault(c => c != null);
                actions.Add(chosen == null
                    ? new ColumnPlacementResolver.Action
                    {
                        Member = StructuralLayoutValidator.Tag(slab),
                        What = $"no column added for the corner of staircase {stair + 1}'s opening at ({PlacementCommon.R(corner.Point.X)}, {PlacementCommon.R(corner.Point.Y)}): no junction of the walls "
                               + $"below within {PlacementCommon.R(2.0)} m can take one — flagged for review",
                    }
                    : new ColumnPlacementResolver.Action
                    {
                        Member = chosen.Tag,
                        What = $"added at ({PlacementCommon.R(chosen.Start.X)}, {PlacementCommon.R(chosen.Start.Y)}), where the walls below meet beside the corner of staircase {stair + 1}'s opening in slab "
                               + $"{StructuralLayoutValidator.Tag(slab)} at ({PlacementCommon.R(corner.Point.X)}, {PlacementCommon.R(corner.Point.Y)}): both opening edges end at that corner with nothing under them, so the beam "
                               + $"framing the opening runs onto this column",
                    });
            }
            return actions;
        }

        /// <summary>Every corner of a covered hole that P19 left without its own end beam.</summary>
        private static IEnumerable<(PlacedMember slab, (Vec3 Point, Vec3 OnXEdge, Vec3 OnYEdge) corner, int stair)> UnheldCorners(
            List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            ICollection<PlacedMember> keep, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        {
            var beams = ColumnQueries.Beams(members);
            var columns = ColumnQueries.Columns(members);
            // Slabs on grade and slabs in keep are never given a column. A null keep excludes
            // nothing.
            foreach (var slab in PlacementCommon.Slabs(members).Where(s => !s.OnGrade && s.Holes != null && (keep == null || !keep.Contains(s))))
            {
                foreach (var hole in slab.Holes.Where(h => h != null && h.Count >= 4))
                {
                    int stair = StairOf(hole, slab.ElevationZ, stairs, stairInfo);
                    if (stair < 0) continue;                  // a ring with no stair in it is no stair opening
                    foreach ((Vec3 Point, Vec3 OnXEdge, Vec3 OnYEdge) corner in StructuralLayoutValidator.OpeningInnerCorners(hole))
                    {
                        var cornerPt = new Vec3(corner.Point.X, corner.Point.Y, slab.ElevationZ);
                        // a wall below that meets the slab at this corner carries itself: the beams would be there anyway
                        if (walls.Any(w => StructuralLayoutValidator.WallCarriesBeamEnd(w, cornerPt, JunctionReachM))) continue;
                        // One unframed edge is enough to flag the corner.
                        if (Unframed(slab, corner.Point, corner.OnXEdge, hole, beams, columns, walls) ||
                            Unframed(slab, corner.Point, corner.OnYEdge, hole, beams, columns, walls))
                            yield return (slab, corner, stair);
                    }
                }
            }
        }

        /// <summary>An opening edge with nothing of its own on it — its corner is the open end.</summary>
        private static bool Unframed(PlacedMember slab, Vec3 corner, Vec3 other, List<Vec3> hole,
            List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            var c = new Vec3(corner.X, corner.Y, slab.ElevationZ);
            var o = new Vec3(other.X, other.Y, slab.ElevationZ);
            // Edges shorter than 1.0 (Dist2) never count as unframed.
            return StructuralLayoutValidator.Dist2(c, o) >= 1.0
                && !StructuralLayoutValidator.SlabEdgeCarried(slab, c, o, beams, walls, null)
                && !StructuralLayoutValidator.LedgeOnBeam(slab, c, o, hole, beams, columns);
        }

        /// <summary>The stair whose own landing sits on this slab's level with its run over the opening.</summary>
        private static int StairOf(List<Vec3> hole, double z, IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        {
            var box = PlanBox.Of(hole);
            for (int i = 0; i < stairs.Count; i++)
            {
                if (stairs[i] == null || stairs[i].Count < 3) continue;
                var info = stairInfo != null && i < stairInfo.Count ? stairInfo[i] : null;
                // With stair info present, the stair must start at least 0.5 m below the slab and
                // top out no lower than 1.0 m below it. Without info, only the plan overlap
                // decides.
                if (info != null && (info.BaseZ >= z - 0.5 || info.TopZ < z - 1.0)) continue;
                var sb = PlanBox.Of(stairs[i]);
                // This is the overlap of the two plan bounding boxes. For a hole spanning 0..2 ×
                // 0..1 and a stair spanning 1..3 × 0..1, ox = 1 and oy = 1, giving 1.0 m² ≥ 0.5,
                // so they match. The first stair by index wins.
                double ox = Math.Max(0, Math.Min(box.MaxX, sb.MaxX) - Math.Max(box.MinX, sb.MinX));
                double oy = Math.Max(0, Math.Min(box.MaxY, sb.MaxY) - Math.Max(box.MinY, sb.MinY));
                if (ox * oy >= MinStairOverlapM2) return i;
            }
            return -1;
        }

        /// <summary>
        /// The plan-view crossings of the walls below this slab, nearest the
        /// corner first: each X-line and Y-line wall, carried to the slab's
        /// level, where they overlap on the slab's side of the corner.
        /// </summary>
        private static IEnumerable<Vec3> Junctions(IReadOnlyList<StructuralLayoutValidator.WallLine> walls, PlacedMember slab,
            (Vec3 Point, Vec3 OnXEdge, Vec3 OnYEdge) corner)
        {
            double z = slab.ElevationZ;
            var below = walls.Where(w => StructuralLayoutValidator.WallRisesTo(w, z)).ToList();
            var found = new List<Vec3>();
            // Only walls that are axis-aligned within 0.001 m can form a junction. A sloped wall
            // never yields one.
            foreach (var xw in below.Where(w => Math.Abs(w.B.Y - w.A.Y) < 0.001))     // walls running along X
            foreach (var yw in below.Where(w => Math.Abs(w.B.X - w.A.X) < 0.001))     // walls running along Y
            {
                // The crossing takes X from the Y-running wall and Y from the X-running wall. It
                // counts only if it lies within half the other wall's thickness plus 0.05 m of
                // each wall. For example, a 0.23 m wall gives a reach of 0.165 m.
                var off = new Vec3(yw.A.X, xw.A.Y, z);
                if (StructuralLayoutValidator.DistanceToSegment(off, xw.A, xw.B) > yw.ThicknessM * 0.5 + JunctionReachM ||
                    StructuralLayoutValidator.DistanceToSegment(off, yw.A, yw.B) > xw.ThicknessM * 0.5 + JunctionReachM)
                    continue;
                if (StructuralLayoutValidator.Dist2(off, corner.Point) > 2.0 ||
                    !StructuralLayoutValidator.OnSlabSideOfCorner(off, corner) ||
                    !StructuralLayoutValidator.SlabCovers(slab, off.X, off.Y)) continue;
                found.Add(off);
            }
            return found.OrderBy(p => StructuralLayoutValidator.Dist2(p, corner.Point));
        }

        /// <summary>
        /// This is called once per junction, nearest first, and stops at the first non-null result.
        /// A null return leaves members untouched, so at most one column is added per corner.
        /// </summary>
        private static PlacedMember Add(PlacementContext ctx, List<PlacedMember> members, PlacedMember slab, Vec3 at,
            int stair, List<PlacedMember> storey, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        {
            // First() cannot throw here, because Run skips corners whose storey list is empty.
            var ofStorey = storey.OrderBy(c => StructuralLayoutValidator.Dist2(c.Start, at)).First();  // this storey's own column size
            // For a 0.30 × 0.45 column, small = 0.30 and large = 0.45. SizeM is later set to the
            // larger side.
            double small = Math.Min(ofStorey.WidthM, ofStorey.DepthM), large = Math.Max(ofStorey.WidthM, ofStorey.DepthM);
            // Both orientations are tried; the one that hides best in the walls wins.
            PlacedMember built = null;
            double bestShare = -1;
            foreach (bool widthOnXWall in new[] { true, false })
            {
                var c = new PlacedMember
                {
                    Type = PlacedMemberType.Column,
                    WidthM = widthOnXWall ? large : small,
                    DepthM = widthOnXWall ? small : large,
                    Start = new Vec3(at.X, at.Y, ColumnQueries.Bottom(ofStorey)),
                    End = new Vec3(at.X, at.Y, ColumnQueries.Top(ofStorey)),
                };
                // The column may shift when flushed, so the blocker and hidden-share checks below
                // judge the position it ends up in.
                ColumnMover.FlushOntoWalls(c, ctx.Frames, ctx.Outlines, ctx.Walls, null, null);
                // the column has to obey the clearance, the layout and — above all — the stair being kept.
                if (PlacementRules.NewColumnBlocker(ctx, c, stairs, stairInfo, true) != null) continue;
                double share = StructuralLayoutValidator.HiddenShare(c, ctx.Walls);
                // Only a strictly better share replaces the pick, so a tie keeps the first
                // orientation tried (wide side along the X wall). The start value of -1 lets a
                // share of 0 still win.
                if (share > bestShare + 1e-6) { bestShare = share; built = c; }
            }
            if (built == null) return null;

            // This takes the lowest free number, compared case-insensitively. With SC1 and SC3
            // present, it returns SC2.
            built.Tag = NextTag(members, "SC");
            built.SizeM = large;
            built.Material = "concrete";
            built.Reason = $"stair corner: carries the corner of slab {StructuralLayoutValidator.Tag(slab)} where staircase {stair + 1}'s opening turns, standing where the walls below meet — "
                           + "the beam along the opening edge runs onto it, down to the column below / the foundation (added automatically)";
            members.Add(built);
            return built;
        }

        private static string NextTag(List<PlacedMember> members, string prefix)
        {
            for (int n = 1; ; n++)
            {
                string t = $"{prefix}{n}";
                if (!members.Any(m => string.Equals(m.Tag, t, StringComparison.OrdinalIgnoreCase))) return t;
            }
        }
    }
}
