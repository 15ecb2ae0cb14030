using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    // Checks on staircase FOOTPRINTS (floor openings, not members) and on shaft/riser openings:
    // every stair corner needs a column, opening edges and landings must be carried by beams or
    // walls, slabs over a stair must leave headroom, and no column or beam may stand in a void.
    internal static class StairChecks
    {
        /// <summary>
        /// Every stair corner needs a column, or a load-bearing wall through it. A corner without
        /// a column of its own may instead be served by a column embedded in a wall nearby, which
        /// is reported as a deviation; a corner with neither is an error. A corner that does have
        /// a column is checked for that column being in a wall and not reaching into the room.
        /// </summary>
        public static void CornersSupported(
            List<PlacedMember> columns,
            IReadOnlyList<List<Vec3>> stairFootprints, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<List<Vec3>> outlines, List<PlacedMember> slabs, List<LayoutViolation> v)
        {
            if (stairFootprints == null || stairFootprints.Count == 0) return;

            for (int b = 0; b < stairFootprints.Count; b++)
            {
                List<Vec3> corners = stairFootprints[b];
                if (corners == null || corners.Count == 0) continue;
                var info = StructuralLayoutValidator.StairInfoAt(stairInfo, b);
                // An external stair is checked even when it is not inside the building. Its
                // corners beyond the wall are skipped below.
                bool external = StructuralLayoutValidator.IsExternalStair(corners, outlines);
                if (!external &&
                    !StructuralLayoutValidator.StairIsInsideBuilding(corners, outlines)) continue;
                // Only the stair's own storey's columns are considered.
                var storeyColumns = StructuralLayoutValidator.StairStoreyColumns(columns, info);
                // An empty column set skips the stair only when stair info exists. Without info,
                // every corner is still checked and can be reported as unsupported.
                if (info != null && storeyColumns.Count == 0) continue;
                var box = PlanBox.Of(corners);

                for (int k = 0; k < corners.Count; k++)
                {
                    Vec3 corner = corners[k];
                    bool cornerOutside = StructuralLayoutValidator.StairCornerIsOutside(corner, outlines);
                    // An outside corner of an internal stair is not skipped here; it falls through
                    // to the column search.
                    if (external && cornerOutside) continue;      // open landing beyond the wall
                    // A corner carried by the slab under it needs no column of its own.
                    if (info != null && StructuralLayoutValidator.StairCornerUnderSlab(
                        corner, corners, info, slabs)) continue;
                    string where = $"Staircase {b + 1}'s corner {k + 1} at ({StructuralLayoutValidator.F(corner.X)}, {StructuralLayoutValidator.F(corner.Y)})";

                    var column = NearestCornerColumn(corner, storeyColumns, outlines);
                    if (column == null)
                    {
                        // The member id is one-based, for example stair2_corner3, matching the
                        // message text.
                        ReportCornerWithoutColumn(where, $"stair{b + 1}_corner{k + 1}", corner, cornerOutside, storeyColumns, walls, outlines, v);
                        continue;
                    }
                    // The stair box is passed so that the room side can be judged from the stair's
                    // centre.
                    CheckCornerColumn(column, corner, box, b + 1, k + 1, walls, v);
                }
            }
        }

        private static PlacedMember NearestCornerColumn(
            Vec3 corner, List<PlacedMember> storeyColumns, List<List<Vec3>> outlines)
        {
            PlacedMember best = null;
            // This 1.0 radius is the "no column within 1.0 m" quoted in the unsupported-corner
            // error. Because the comparison is <=, a later column at the same distance replaces an
            // earlier one.
            double bestDist = 1.0;
            // A column with no position must not count as near.
            foreach (var c in storeyColumns)
            {
                if (c.Start == null || StructuralLayoutValidator.StairCornerIsOutside(c.Start, outlines)) continue;
                double d = StructuralLayoutValidator.Dist2(c.Start, corner);
                if (d <= bestDist) { bestDist = d; best = c; }
            }
            return best;
        }

        private static void ReportCornerWithoutColumn(
            string where, string member, Vec3 corner, bool cornerOutside,
            List<PlacedMember> storeyColumns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<List<Vec3>> outlines,
            List<LayoutViolation> v)
        {
            // A load-bearing wall through the corner carries it.
            if (!cornerOutside && StructuralLayoutValidator.StructuralWallAtCorner(corner, walls)) return;

            // Prefer an EXISTING column embedded in a wall nearby over adding another one.
            var embedded = storeyColumns
                .Where(c => c.Start != null && !StructuralLayoutValidator.StairCornerIsOutside(c.Start, outlines) &&
                            InAnyWall(c, walls))
                .Select(c => (m: c, d: StructuralLayoutValidator.Dist2(c.Start, corner)))
                .Where(t => t.d <= 2.0)
                .OrderBy(t => t.d)
                .FirstOrDefault();
            // FirstOrDefault on an empty sequence yields a default tuple whose m is null, which
            // means no embedded column lies within 2.0 m.
            if (embedded.m != null)
            {
                // The warning is tagged with the existing column, not the bare corner.
                v.Add(LayoutViolation.Warning("stair_corner_served_by_nearby_column", StructuralLayoutValidator.Tag(embedded.m),
                    $"{where} has no column of its own; column {StructuralLayoutValidator.Tag(embedded.m)}, " +
                    $"{StructuralLayoutValidator.F(embedded.d)} m away in a wall, carries the stair framing instead of a duplicate being added beside it. " +
                    "Frame the opening edge to it with an X/Y beam, and note the deviation in the report."));
                return;
            }

            var wallPoint = StructuralLayoutValidator.NearestWallPoint(corner, walls, 1.5);
            // A fixed position is offered only when a wall point within 1.5 m exists and lies
            // inside the outlines; otherwise the message gives general guidance only.
            bool clear = wallPoint != null && !StructuralLayoutValidator.StairCornerIsOutside(wallPoint, outlines);
            v.Add(LayoutViolation.Error("stair_corner_unsupported", member,
                $"{where} has no support: no column within {StructuralLayoutValidator.F(1.0)} m, no " +
                $"load-bearing wall through it, and no column in a wall within " +
                $"{StructuralLayoutValidator.F(2.0)} m to carry the framing. " +
                (clear
                    ? $"Add a column at the nearest valid wall position, ({StructuralLayoutValidator.F(wallPoint.X)}, {StructuralLayoutValidator.F(wallPoint.Y)}) — it is slid clear " +
                      "of any door or window automatically — and frame the opening edge to it with an X/Y beam."
                    : "Add a column in the nearest wall INSIDE the building, clear of doors and windows, and frame the opening edge to it with an X/Y beam. Never place it outside the building envelope.")));
        }

        /// <summary>
        /// A corner served by a column of its own still has to be judged: the column must be
        /// embedded in a wall, and any part of it beyond the wall's thickness must project into
        /// the stair opening rather than into the room around it.
        /// </summary>
        private static void CheckCornerColumn(
            PlacedMember c, Vec3 corner, PlanBox stair,
            int stairIndex, int cornerIndex,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<LayoutViolation> v)
        {
            string col = StructuralLayoutValidator.Tag(c);

            // A corner column off every wall leaves the opening edge without a wall to frame along.
            if (!InAnyWall(c, walls))
                v.Add(LayoutViolation.Error("stair_corner_column_not_in_wall", col,
                    $"Column {col}, standing near staircase {stairIndex}'s corner {cornerIndex} " +
                    $"({StructuralLayoutValidator.F(corner.X)}, {StructuralLayoutValidator.F(corner.Y)}), is not embedded in a wall — a free-standing column near " +
                    "the corner does not brace the opening the way one embedded in the wall around the stair does. " +
                    "Move it onto the wall enclosing the stair at that corner."));

            // How far the column stands past each wall near the corner on the room side.
            double cx = (stair.MinX + stair.MaxX) / 2, cy = (stair.MinY + stair.MaxY) / 2;
            foreach (var w in walls ?? Enumerable.Empty<StructuralLayoutValidator.WallLine>())
            {
                if (!StructuralLayoutValidator.WallOnColumnStorey(w, c)) continue;
                // Uses the same reach as InAnyWall. Example: a 0.2 m wall and a 0.4 × 0.3 column
                // give 0.1 + 0.2 + 0.1 = 0.4 m.
                double halfDiag = Math.Max(c.WidthM, c.DepthM) * 0.5;
                // The distance is measured from the stair corner, not the column, so only walls
                // meeting that corner are judged.
                if (StructuralLayoutValidator.DistanceFromPointToWall(corner, w) >
                    w.ThicknessM * 0.5 + halfDiag + 0.1) continue;
                // Each qualifying wall is judged on its own, so one column can draw several errors
                // at one corner.
                var excess = RoomSideExcess(c, w, cx, cy);
                if (excess == null) continue;
                v.Add(LayoutViolation.Error("stair_corner_column_pokes_into_room", col,
                    $"Column {col}, at staircase {stairIndex}'s corner {cornerIndex}, reaches " +
                    $"{StructuralLayoutValidator.F(excess.Value)} m past the wall's face on the room side. Any excess beyond the wall's " +
                    "thickness must project INTO the stair opening, not out into the surrounding room — shift the column toward the stair."));
            }
        }

        /// <summary>
        /// How far past the wall's face on the room side the column's own face sits — `null`
        /// when it does not. The room side is the side of the wall's centre line away from the
        /// stair's centre.
        /// </summary>
        private static double? RoomSideExcess(PlacedMember c, StructuralLayoutValidator.WallLine w,
            double stairCentreX, double stairCentreY)
        {
            // A wall at exactly 45° (or of zero length) makes both flags true, and the ternaries
            // below then treat it as running along Y.
            bool alongX = Math.Abs(w.B.X - w.A.X) >= Math.Abs(w.B.Y - w.A.Y);
            bool alongY = Math.Abs(w.B.Y - w.A.Y) >= Math.Abs(w.B.X - w.A.X);
            if (!alongX && !alongY) return null;
            double centreLine = alongY ? (w.A.X + w.B.X) / 2 : (w.A.Y + w.B.Y) / 2;
            double opening = alongY ? stairCentreX : stairCentreY;
            double colCentre = alongY ? c.Start.X : c.Start.Y;
            double colHalf = (alongY ? c.WidthM : c.DepthM) / 2;
            // The stair lies at or beyond the centre line on the max side, so the room is on the
            // min side. The room-side faces are therefore the lower ones: centreLine - t/2 for the
            // wall and colCentre - colHalf for the column.
            bool stairToMaxSide = opening >= centreLine;
            double wallFace = stairToMaxSide ? centreLine - w.ThicknessM / 2 : centreLine + w.ThicknessM / 2;
            double colFace = stairToMaxSide ? colCentre - colHalf : colCentre + colHalf;
            // The 1e-6 margin keeps a column whose face is exactly flush with the wall face from
            // being reported. Example: a wall along Y at x = 5.0, 0.2 m thick, with the stair
            // centre at x = 6 has its room face at x = 4.9. A 0.4 m wide column centred on x = 5.0
            // has its face at 4.8, so the excess is 0.1 m.
            return (stairToMaxSide ? colFace < wallFace - 1e-6 : colFace > wallFace + 1e-6)
                ? Math.Abs(colFace - wallFace)
                : (double?)null;
        }

        /// <summary>
        /// Null walls mean no column is in a wall. A free corner column is then always an error,
        /// and no embedded column can serve a bare corner.
        /// </summary>
        private static bool InAnyWall(PlacedMember c, IReadOnlyList<StructuralLayoutValidator.WallLine> walls) =>
            walls != null && walls.Any(w =>
                StructuralLayoutValidator.DistanceFromPointToWall(c.Start, w) <=
                w.ThicknessM * 0.5 + Math.Max(c.WidthM, c.DepthM) * 0.5 + 0.1);

        public static void BeamsClearOfOpenings(
            List<PlacedMember> beams,
            IReadOnlyList<List<Vec3>> stairFootprints, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            List<List<Vec3>> outlines,
            List<PlacedMember> slabs,
            List<LayoutViolation> v)
        {
            // Returns when there are no stairs or no beams.
            if (!(stairFootprints != null && stairFootprints.Count > 0) || beams.Count == 0) return;
            for (int b = 0; b < stairFootprints.Count; b++)
            {
                var fp = stairFootprints[b];
                // Fewer than three points do not enclose an opening.
                if (fp == null || fp.Count < 3) continue;
                // Only stairs inside the building have an opening in a slab a beam could cross.
                if (!StructuralLayoutValidator.StairIsInsideBuilding(fp, outlines)) continue;
                var info = StructuralLayoutValidator.StairInfoAt(stairInfo, b);
                // One region per level of the stair: intermediate landings are voids too, and a
                // beam over one is as wrong as a beam over the flight.
                var regions = StructuralLayoutValidator.StairOpeningRegion(fp, info, slabs);
                if (regions.Count == 0) continue;

                // Only beams at the stair's slab level are checked against its opening.
                foreach (var m in beams)
                {
                    if (m.Start == null || m.End == null) continue;
                    if (!StructuralLayoutValidator.BeamAtStairSlabLevel(m, info)) continue;
                    // A beam counts as crossing only when more than 0.3 m of it lies inside the
                    // regions at the 0.35 margin. This lets beams framing an edge, or just
                    // touching it, pass.
                    if (StructuralLayoutValidator.LengthDeepInside(m.Start, m.End, regions, 0.35) <= 0.3)
                        continue;

                    // A beam declared as serving the stair is downgraded to a warning instead of
                    // an error.
                    if (StructuralLayoutValidator.BeamExplicitlyServesStair(m))
                        v.Add(LayoutViolation.Warning("beam_crosses_stair_opening_by_design", StructuralLayoutValidator.Tag(m),
                            $"Beam {StructuralLayoutValidator.Tag(m)} crosses staircase {b + 1}'s opening and is stated as required for " +
                            "the stair. Keep it only if it is structurally needed there (e.g. carrying a landing) and has a valid support at both ends."));
                    else
                        v.Add(LayoutViolation.Error("beam_crosses_stair_opening", StructuralLayoutValidator.Tag(m),
                            $"Beam {StructuralLayoutValidator.Tag(m)} runs through the INTERIOR of staircase {b + 1}'s opening " +
                            $"(opening {StructuralLayoutValidator.DescribeRegion(regions)}) — straight through the flight. The slab is interrupted there and the stair " +
                            "occupies that volume. A beam may FRAME a stair opening, running along its edge on the wall line, but never cross it: move this beam onto the edge of the opening, or split it so it stops at each side."));
                }
            }
        }

        /// <summary>
        /// Every edge of a stair opening must be carried by a wall or a beam; an unframed edge
        /// leaves the slab around the stair unsupported there.
        /// </summary>
        public static void OpeningsFramed(
            List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> stairFootprints, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            List<PlacedMember> columns,
            List<List<Vec3>> outlines, List<PlacedMember> slabs,
            List<LayoutViolation> v)
        {
            if (stairFootprints == null || stairFootprints.Count == 0) return;
            for (int b = 0; b < stairFootprints.Count; b++)
            {
                List<Vec3> corners = stairFootprints[b];
                if (corners == null || corners.Count < 3) continue;
                var info = StructuralLayoutValidator.StairInfoAt(stairInfo, b);
                if (!StructuralLayoutValidator.IsExternalStair(corners, outlines) &&
                    !StructuralLayoutValidator.StairIsInsideBuilding(corners, outlines)) continue;
                // A stair with no columns on its storey is not checked here.
                var storeyColumns = StructuralLayoutValidator.StairStoreyColumns(columns, info);
                // Unlike CornersSupported, this check skips the stair whenever no columns are
                // found, even when there is no stair info.
                if (storeyColumns.Count == 0) continue;
                // Without stair info, the edge elevation falls back to the first corner's Z.
                double elevZ = info?.TopZ ?? corners[0].Z;
                var runCounts = new Dictionary<string, int>();
                foreach (var run in StructuralLayoutValidator.RegionEdges(
                             StructuralLayoutValidator.StairOpeningRegion(corners, info, slabs), elevZ))
                {
                    Vec3 a = run.A, c = run.B;
                    string side = run.Side;
                    // An edge reaching outside the building is an open landing, so don't flag it.
                    if (StructuralLayoutValidator.StairCornerIsOutside(a, outlines) || StructuralLayoutValidator.StairCornerIsOutside(c, outlines)) continue;
                    // Uses a 0.5 tolerance, wider than the 0.3 used for landings. info?.TopZ may
                    // pass null when there is no stair info.
                    if (StructuralLayoutValidator.EdgeIsCarried(a, c, info?.TopZ, walls, beams, 0.5)) continue;

                    // Only unframed runs are numbered, per side: the first is named by its side,
                    // later ones get a suffix (north, north2…), so member ids stay distinct.
                    int run1 = runCounts.TryGetValue(side, out int prior) ? prior + 1 : 1;
                    runCounts[side] = run1;
                    var seg = (Kind: side, Name: run1 == 1 ? side : side + run1,
                               A: a, C: c);
                    v.Add(LayoutViolation.Warning("stair_opening_edge_unframed", $"stair{b + 1}_{seg.Name}_edge",
                        $"The {seg.Kind} edge of staircase {b + 1}'s opening has no wall or beam under it, so the " +
                        "slab edge around the stair is unsupported there. Add an X/Y beam along it at z = " + StructuralLayoutValidator.F(elevZ) +
                        ", from (" + StructuralLayoutValidator.F(seg.A.X) + ", " + StructuralLayoutValidator.F(seg.A.Y) + ") to (" + StructuralLayoutValidator.F(seg.C.X) + ", " + StructuralLayoutValidator.F(seg.C.Y) + "), each end landing on a column or a load-bearing wall."));
                }
            }
        }

        /// <summary>
        /// A slab over a stair must leave enough headroom above the flight under it.
        /// </summary>
        public static void Headroom(
            List<PlacedMember> slabs, IReadOnlyList<List<Vec3>> stairFootprints,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            List<LayoutViolation> v)
        {
            // Headroom needs stair info. Stairs with no info or fewer than three footprint points
            // are skipped below.
            if (stairFootprints == null || stairInfo == null || slabs.Count == 0) return;
            for (int b = 0; b < stairFootprints.Count; b++)
            {
                var info = StructuralLayoutValidator.StairInfoAt(stairInfo, b);
                if (info == null || stairFootprints[b] == null || stairFootprints[b].Count < 3) continue;
                foreach (var slab in StructuralLayoutValidator.SlabsAtStairTop(info, slabs))
                {
                    var shortfall = StructuralLayoutValidator.StairHeadroomUnder(info, slab);
                    // A null shortfall means the slab leaves enough clearance.
                    if (shortfall is null) continue;
                    v.Add(LayoutViolation.Warning("stair_headroom_low", StructuralLayoutValidator.Tag(slab),
                        $"Slab {StructuralLayoutValidator.Tag(slab)} at z = {StructuralLayoutValidator.F(slab.ElevationZ)} covers staircase {b + 1} over {shortfall.Where.Describe()}, where the stair " +
                        "under it reaches z = " + StructuralLayoutValidator.F(shortfall.StairZ) + ": " +
                        (shortfall.ClearM < 0
                            ? "the slab runs into the stair there"
                            : "only " + StructuralLayoutValidator.F(shortfall.ClearM) + " m clear under the slab") +
                        ", less than the " + StructuralLayoutValidator.F(2.1) + " m a stair needs. The slab keeps the opening the Revit floor models — widen that opening over the flight, or check the stair's geometry."));
                }
            }
        }

        /// <summary>
        /// A landing needs a clear load path: two opposite edges, or at least three edges, carried
        /// by a wall or beam at the landing's own top.
        /// </summary>
        public static void LandingsSupported(
            List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            List<LayoutViolation> v)
        {
            if (stairInfo == null) return;
            for (int b = 0; b < stairInfo.Count; b++)
            {
                var info = stairInfo[b];
                if (info?.Landings == null) continue;
                for (int i = 0; i < info.Landings.Count; i++)
                {
                    var landing = info.Landings[i];
                    if (landing.Outline == null || landing.Outline.Count < 3) continue;
                    var box = PlanBox.Of(landing.Outline);
                    double z = landing.TopZ;
                    // The landing's four own edges, each at the landing's top.
                    var west = (new Vec3(box.MinX, box.MinY, z), new Vec3(box.MaxX, box.MinY, z));
                    var east = (new Vec3(box.MinX, box.MaxY, z), new Vec3(box.MaxX, box.MaxY, z));
                    var south = (new Vec3(box.MinX, box.MinY, z), new Vec3(box.MinX, box.MaxY, z));
                    var north = (new Vec3(box.MaxX, box.MinY, z), new Vec3(box.MaxX, box.MaxY, z));
                    // The west and east edges lie at MinY and MaxY, and south and north at MinX
                    // and MaxX. West/east and south/north are therefore the opposite pairs tested
                    // below.
                    bool miWest = StructuralLayoutValidator.EdgeIsCarried(west.Item1, west.Item2, z, walls, beams, 0.3);
                    bool miEast = StructuralLayoutValidator.EdgeIsCarried(east.Item1, east.Item2, z, walls, beams, 0.3);
                    bool miSouth = StructuralLayoutValidator.EdgeIsCarried(south.Item1, south.Item2, z, walls, beams, 0.3);
                    bool miNorth = StructuralLayoutValidator.EdgeIsCarried(north.Item1, north.Item2, z, walls, beams, 0.3);
                    int got = (miWest ? 1 : 0) + (miEast ? 1 : 0) + (miSouth ? 1 : 0) + (miNorth ? 1 : 0);
                    // Example: only west and south carried gives got = 2 with no opposite pair, so
                    // a warning is issued. West and east alone pass, and so do any three edges.
                    if ((miWest && miEast) || (miSouth && miNorth) || got >= 3) continue;

                    // A square landing counts as runNS. Example: a 4 m (X) by 2 m (Y) landing
                    // gives runNS = true, so the fallback fix is the MaxY edge.
                    bool runNS = box.MaxY - box.MinY <= box.MaxX - box.MinX;
                    // Picks the edge opposite the single carried edge. With two adjacent edges
                    // carried, the first rule that matches wins; for example, west and south
                    // carried gives east. With none carried, the fallback follows the landing's
                    // longer extent.
                    var fix = miWest && !miEast ? east : miEast && !miWest ? west
                            : miSouth && !miNorth ? north : miNorth && !miSouth ? south
                            : runNS ? east : north;
                    v.Add(LayoutViolation.Warning("stair_landing_unsupported", $"stair{b + 1}_landing{i + 1}",
                        $"Landing {i + 1} of staircase {b + 1} ({box.Describe()}, top z = " +
                        $"{StructuralLayoutValidator.F(z)}) has no clear load path — it is carried on {got} edge(s), not two opposite ones. " +
                        $"Add an X/Y landing beam at z = {StructuralLayoutValidator.F(z)} from ({StructuralLayoutValidator.F(fix.Item1.X)}, {StructuralLayoutValidator.F(fix.Item1.Y)}) to ({StructuralLayoutValidator.F(fix.Item2.X)}, {StructuralLayoutValidator.F(fix.Item2.Y)}), " +
                        "extended so both ends land on a wall or column; state 'landing' in its reason."));
                }
            }
        }

        /// <summary>
        /// The columns around one staircase opening have to share their coordinates: two X
        /// lines and two Y lines (a rectangle) rather than each column on its own, so a beam can
        /// run straight along each side of the opening. Only the stair's own storey's columns
        /// are checked.
        /// </summary>
        public static void ColumnsShareAxes(
            List<PlacedMember> columns, IReadOnlyList<List<Vec3>> stairFootprints,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            List<List<Vec3>> outlines, List<LayoutViolation> v)
        {
            if (stairFootprints == null || stairFootprints.Count == 0) return;
            for (int b = 0; b < stairFootprints.Count; b++)
            {
                List<Vec3> corners = stairFootprints[b];
                if (corners == null || corners.Count < 3) continue;
                if (!StructuralLayoutValidator.IsExternalStair(corners, outlines) &&
                    !StructuralLayoutValidator.StairIsInsideBuilding(corners, outlines)) continue;
                var group = CornerColumns(corners,
                    StructuralLayoutValidator.StairStoreyColumns(columns, StructuralLayoutValidator.StairInfoAt(stairInfo, b)), outlines);
                // Fewer than three matched columns cannot show a misaligned rectangle.
                if (group.Count < 3) continue;                            // smaller opening, fewer columns
                // Coordinates within 0.35 m of each other count as one line, the tolerance quoted
                // in the message.
                int xLines = StructuralLayoutValidator.AxisLines(group.Select(c => c.Start.X), 0.35).Count;
                int yLines = StructuralLayoutValidator.AxisLines(group.Select(c => c.Start.Y), 0.35).Count;
                // Two lines each (a rectangle) is the most a four-corner opening needs; more is the fault.
                if (xLines <= 2 && yLines <= 2) continue;
                v.Add(LayoutViolation.Error("stair_columns_not_on_shared_axes",
                    string.Join(", ", group.Select(StructuralLayoutValidator.Tag)),
                    $"The {group.Count} columns around staircase {b + 1} sit on {xLines} different X lines " +
                    $"and {yLines} different Y lines. Four columns framing one stairwell belong on TWO X lines and " +
                    "TWO Y lines — a rectangle — so a beam can run straight down each side of the opening. Columns " +
                    "facing each other across the stair must share a coordinate to within " +
                    $"{StructuralLayoutValidator.F(0.35)} m. Give the two on each side the same X (or Y) rather than each its own."));
            }
        }

        /// <summary>The column nearest each stair corner, kept once when two corners fit the same one.</summary>
        private static List<PlacedMember> CornerColumns(
            List<Vec3> corners, List<PlacedMember> storeyColumns, List<List<Vec3>> outlines)
        {
            var group = new List<PlacedMember>();
            foreach (var corner in corners)
            {
                // An open landing beyond the wall has no column of its own to check.
                if (StructuralLayoutValidator.StairCornerIsOutside(corner, outlines)) continue;
                PlacedMember best = null;
                // Uses the same 1.0 radius as NearestCornerColumn. Unlike there, a column outside
                // the outlines is not skipped; only outside corners are.
                double bestDist = 1.0;
                foreach (var c in storeyColumns)
                {
                    // A position-less column must not count as near.
                    if (c.Start == null) continue;
                    double d = StructuralLayoutValidator.Dist2(c.Start, corner);
                    if (d <= bestDist) { bestDist = d; best = c; }
                }
                // Two corners matching the same column add it once, so the group can be smaller
                // than the corner count.
                if (best != null && !group.Contains(best)) group.Add(best);
            }
            return group;
        }

        /// <summary>
        /// No column may stand inside a staircase opening or a shaft/riser opening: both are
        /// vertical voids that must stay clear for their whole height, not floor area a column
        /// can simply occupy. No beam may run straight through a shaft/riser opening either.
        /// </summary>
        public static void MembersClearOfVoids(
            List<PlacedMember> columns, List<PlacedMember> beams, IReadOnlyList<List<Vec3>> stairFootprints,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            IReadOnlyList<List<Vec3>> shaftOpenings, List<List<Vec3>> outlines,
            List<LayoutViolation> v, IReadOnlyList<double> shaftTopsZ = null,
            IReadOnlyList<PlacedMember> slabs = null)
        {
            // Null slabs become an empty list, so the stair clearance test always receives a list.
            var clearSlabs = slabs ?? new List<PlacedMember>();
            if (stairFootprints != null)
                for (int i = 0; i < stairFootprints.Count; i++)
                {
                    if (stairFootprints[i] == null || stairFootprints[i].Count < 3) continue;
                    // Only stairs inside the building are checked for columns in their opening.
                    if (!StructuralLayoutValidator.StairIsInsideBuilding(stairFootprints[i], outlines)) continue;
                    ColumnsClearOfVoid(columns, stairFootprints[i], "staircase", i + 1,
                        isStair: true, StructuralLayoutValidator.StairInfoAt(stairInfo, i), v, clearSlabs);
                }
            // With no shaft openings, the beam-through-shaft check below is skipped as well; beams
            // over stairs are handled in BeamsClearOfOpenings.
            if (shaftOpenings == null) return;
            // Shafts pass no stair info, so every column on every storey is in scope. A missing
            // shaft top becomes +infinity, giving no upper bound.
            for (int i = 0; i < shaftOpenings.Count; i++)
                ColumnsClearOfVoid(columns, shaftOpenings[i], "shaft/riser opening", i + 1, isStair: false, null, v, clearSlabs);

            // A beam framing a slab opening is expected; one running STRAIGHT THROUGH a shaft is
            // not. Only beams within the shaft's height band are checked.
            for (int i = 0; i < shaftOpenings.Count; i++)
                BeamsClearOfShaft(beams, shaftOpenings[i],
                    shaftTopsZ != null && i < shaftTopsZ.Count ? shaftTopsZ[i] : double.PositiveInfinity, i + 1, v);
        }

        private static void ColumnsClearOfVoid(
            List<PlacedMember> columns, List<Vec3> corners, string kind, int index,
            bool isStair, StructuralLayoutValidator.StairInfo info, List<LayoutViolation> v,
            IReadOnlyList<PlacedMember> slabs)
        {
            if (corners == null || corners.Count < 3) return;
            var region = PlanBox.Of(corners);
            // Only the box shrunk by 0.35 m counts, so columns standing on or just inside the
            // opening edge are not flagged.
            var clear = region.Shrunk(0.35);
            // An opening no wider than the shrink margin leaves nothing to check.
            if (clear.IsEmpty) return;
            var scope = info == null ? columns : StructuralLayoutValidator.StairStoreyColumns(columns, info);
            foreach (var c in scope)
            {
                if (c.Start == null || clear.Excludes(c.Start)) continue;
                // A column inside a stair box may still be cleared by ColumnClearOfStair, for
                // example under a slab; shafts have no such exemption.
                if (isStair && StructuralLayoutValidator.ColumnClearOfStair(c, info, slabs)) continue;

                v.Add(LayoutViolation.Error(isStair ? "column_in_stair_opening" : "column_in_shaft_opening", StructuralLayoutValidator.Tag(c),
                    $"Column {StructuralLayoutValidator.Tag(c)} stands at ({StructuralLayoutValidator.F(c.Start.X)}, {StructuralLayoutValidator.F(c.Start.Y)}) — INSIDE {kind} " +
                    $"{index} ({region.Describe()}). That is a vertical void " +
                    "which must stay clear for its whole height, not floor area a column can occupy. " +
                    (isStair
                        ? "Move it into one of the walls AROUND the stair — a stair corner takes a column embedded in the wall at the corner, with only its excess projecting into the opening, never a column standing in the middle of the flight."
                        : "Move it into a wall enclosing the shaft, or delete it: a lift shaft or service riser has to run uninterrupted from bottom to top.")));
            }
        }

        // Flags beams that run through a shaft/riser opening within its height band.
        private static void BeamsClearOfShaft(
            List<PlacedMember> beams, List<Vec3> corners, double topZ, int index, List<LayoutViolation> v)
        {
            if (corners == null || corners.Count < 3) return;
            var region = PlanBox.Of(corners);
            // The shaft's vertical reach: from its lowest corner up to its top.
            var slabSpan = new StructuralLayoutValidator.VerticalVoid(
                corners, corners.Min(p => p.Z), topZ, CutsOnlyTop: false,
                $"shaft {index}", Stair: null);
            foreach (var m in beams)
            {
                if (m.Start == null || m.End == null) continue;
                // A beam is judged only at heights where the shaft cuts a slab, from its lowest
                // corner up to its top.
                if (!StructuralLayoutValidator.VoidCutsSlabAt(slabSpan, StructuralLayoutValidator.BeamZ(m))) continue;
                // Uses the same 0.35 m margin and 0.3 m length threshold as the stair-opening beam
                // check.
                if (StructuralLayoutValidator.LengthDeepInside(m.Start, m.End, corners, 0.35)
                    <= 0.3) continue;
                v.Add(LayoutViolation.Error("beam_crosses_shaft_opening", StructuralLayoutValidator.Tag(m),
                    $"Beam {StructuralLayoutValidator.Tag(m)} runs through the INTERIOR of shaft/riser opening {index} " +
                    $"({region.Describe()}). A lift shaft or service riser must run uninterrupted for its whole height. " +
                    "FRAME the opening — run the beam along its edge — or split the beam so it stops at each side."));
            }
        }
    }
}
