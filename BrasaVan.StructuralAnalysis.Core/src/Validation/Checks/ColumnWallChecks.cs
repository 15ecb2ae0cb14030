using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    // ============================================================
    // Columns and walls — flush alignment, and never embedded in a wall
    // ============================================================
    // EVERY column STANDS IN A WALL. No column stands loose in a room: it
    // takes floor area and is visible from everywhere. The flush rules
    // ("column_not_flush_with_*_wall") only judge columns that are already IN
    // a wall; this file is also where the requirement that they all be comes
    // from.

    internal static class ColumnWallChecks
    {
        // Extra distance past a column's face at which the open-air test (facade
        // and edge rules) looks beyond the storey outline.
        private const double FacadeProbeM = 0.15;

        // Step along a wall, in metres, when searching for a free position for
        // a turned member; also the tolerance for a column standing in a wall.
        private const double PierStepM = 0.05;

        // "column_not_flush_with_wall". A column standing in a wall must have one face
        // on a wall face: perimeter column against the outside face, interior column
        // against an interior face.
        public static void FlushWithWalls(
            List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<List<Vec3>> outlines,
            List<LayoutViolation> v,
            IReadOnlyList<List<Vec3>> stairs = null,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo = null,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings = null)
        {
            if (walls == null || walls.Count == 0 || columns.Count == 0) return;
            var frames = StructuralLayoutValidator.BuildWallFrames(walls, outlines);
            if (frames.Count == 0) return;

            foreach (var c in columns)
            {
                if (c.Start == null) continue; // first pass reports it
                // Only walls that govern the column, that it is turned along, and whose band it
                // actually overlaps are judged.
                var adjacent = frames.Where(f => StructuralLayoutValidator.GovernsColumn(c, f) && AlongItsWall(c, f) && TouchesWall(c, f))
                                     .Select(f => StructuralLayoutValidator.LocalWallFrame(f, c, outlines)).ToList();
                bool jog = WallBeamResolver.IsJogColumn(c);
                foreach (var f in adjacent)
                {
                    if (StructuralLayoutValidator.FlushTowardStair(c, f, stairs, stairInfo)) continue;
                    // A jog column whose section reaches across the wall farther than
                    // half its smaller side is not judged for flush alignment here.
                    if (jog && StructuralLayoutValidator.ColumnHalfExtent(c, f.NX, f.NY)
                              > Math.Min(c.WidthM, c.DepthM) * 0.5 + 1e-6) continue;
                    // Each wall the column stands in is judged on its own, so a column in two
                    // walls can draw two violations. The whole adjacent list goes along for the
                    // parallel-perimeter rule.
                    CheckFlush(c, f, adjacent, columns, walls, outlines, v, openings);
                }
            }
        }

        // "column_not_along_angled_wall": a column whose long dimension does not
        // run along the wall it stands in was swung ACROSS the wall, so it juts
        // out of the wall on both faces. An existing column, or one that keeps
        // the orientation of the column below it, only draws a warning.
        public static void AlongAngledWalls(
            List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<LayoutViolation> v)
        {
            if (walls == null || walls.Count == 0) return;
            foreach (var c in columns)
            {
                // Equal width and depth give no long side to compare with a wall.
                if (c.Start == null || Math.Abs(c.WidthM - c.DepthM) < 1e-6) continue; // round: no axis
                var owned = StructuralLayoutValidator.WallsColumnStandsIn(c, walls);
                if (owned.Count == 0 || (!StructuralLayoutValidator.IsRotated(c)
                                         && !owned.Any(StructuralLayoutValidator.IsSkewed))) continue;
                // ONLY when the column is ROTATED, or stands in an angled wall.
                var axis = StructuralLayoutValidator.LongAxisDeg(c);
                // Lying within 3° of any one of its walls is enough, even when it also stands in
                // walls at other angles.
                if (owned.Any(w => StructuralLayoutValidator.AngleBetweenDeg(axis,
                                       StructuralLayoutValidator.AngleDeg(w.A, w.B)) <= 3.0)) continue;
                // The model's own columns, and columns continuing an equally turned column below,
                // draw a warning, never an error.
                if (StructuralLayoutValidator.IsExistingColumn(c)
                    || OrientedLikeColumnBelow(c, columns) != null)
                    v.Add(LayoutViolation.Warning(
                        "column_not_along_angled_wall", StructuralLayoutValidator.Tag(c),
                        "Column " + StructuralLayoutValidator.Tag(c) + " stands across the angled wall(s) at "
                        + string.Join(" / ", owned.Select(w => StructuralLayoutValidator.F(StructuralLayoutValidator.AngleDeg(w.A, w.B)) + "°").Distinct())
                        + " on purpose: " + (StructuralLayoutValidator.IsExistingColumn(c)
                            ? "it is the model's own column, kept where and as it is drawn"
                            : "it keeps the orientation of the column under it — the same orientation on every floor")
                        + " — no change needed."));
                else
                    v.Add(LayoutViolation.Error(
                        "column_not_along_angled_wall", StructuralLayoutValidator.Tag(c),
                        "Column " + StructuralLayoutValidator.Tag(c) + "'s long side runs at " + StructuralLayoutValidator.F(axis)
                        + "°, but the wall(s) it stands in run at "
                        + string.Join(" / ", owned.Select(w => StructuralLayoutValidator.F(StructuralLayoutValidator.AngleDeg(w.A, w.B)) + "°").Distinct())
                        + ": it stands across its wall instead of along it, so it sticks out of the wall on both faces. Turn it to the angle of its wall (rotation_deg = the wall's angle)."));
            }
        }

        // Whether the column is oriented along its own wall: an unrotated column
        // always is; a rotated one when its rotation is square to the wall normal.
        private static bool AlongItsWall(PlacedMember c, StructuralLayoutValidator.WallFrame f)
        {
            if (!StructuralLayoutValidator.IsRotated(c)) return true;
            double a = c.RotationDeg * Math.PI / 180.0;
            // PierStepM serves here as a unitless cosine bound. The rotation direction counts as
            // along the wall when its dot product with the wall normal is under 0.05, so the two
            // must lie about 87.1° to 92.9° apart.
            return Math.Abs(f.NX * Math.Cos(a) + f.NY * Math.Sin(a)) < PierStepM;
        }

        // Whether the member, pulled to its flush target offset, would conflict
        // with any of the openings.
        private static bool PreferredSideInOpening(
            PlacedMember c, StructuralLayoutValidator.WallFrame f, double target,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            // This is the signed move along the normal from the current offset to the flush
            // target. cx, cy is the centre after that move, and openings are tested there.
            double o = target - StructuralLayoutValidator.OffsetFromWall(c, f);
            double cx = c.Start.X + o * f.NX, cy = c.Start.Y + o * f.NY;
            return openings.Any(op => StructuralLayoutValidator.ColumnConflictsWithOpening(
                c, cx, cy, op, StructuralLayoutValidator.HostWallOf(op, walls)));
        }

        // Whether the column overlaps a wall's band: across its thickness and
        // along its run including end caps of half the thickness.
        private static bool TouchesWall(PlacedMember c, StructuralLayoutValidator.WallFrame f)
        {
            double ex = f.Wall.B.X - f.Wall.A.X, ey = f.Wall.B.Y - f.Wall.A.Y;
            double len = Math.Sqrt(ex * ex + ey * ey);
            // A zero-length wall has no direction and is never counted as touched.
            if (len < 1e-6) return false;
            double tx = ex / len, ty = ey / len;
            double h = f.Wall.ThicknessM * 0.5;
            double o = StructuralLayoutValidator.OffsetFromWall(c, f);
            // t is the centre's distance along the wall from A, the same axis the end caps extend.
            double t = (c.Start.X - f.Wall.A.X) * tx + (c.Start.Y - f.Wall.A.Y) * ty;
            double across = StructuralLayoutValidator.ColumnHalfExtent(c, f.NX, f.NY);
            double along = StructuralLayoutValidator.ColumnHalfExtent(c, tx, ty);
            // Both tests are interval overlaps of more than 1 mm. Across the wall, [o−across,
            // o+across] is tested against the band [−h, h]. Along it, [t−along, t+along] is tested
            // against [−h, len+h], so a column just past a wall end still counts. Example: with h
            // 0.1, across 0.15 and o 0.2, min(0.35, 0.1) − max(0.05, −0.1) = 0.05 m, so it
            // touches; at o 0.3 the overlap is −0.05 and it does not.
            return Math.Min(o + across, h) - Math.Max(o - across, -h) > 1e-3
                && Math.Min(t + along, len + h) - Math.Max(t - along, -h) > 1e-3;
        }

        // Emit a flush violation whose numbers match the offset actually measured and
        // whose fix is internally consistent (face alignment, no phantom overhang).
        private static void CheckFlush(
            PlacedMember c, StructuralLayoutValidator.WallFrame f,
            List<StructuralLayoutValidator.WallFrame> adjacent,
            List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<List<Vec3>> outlines, List<LayoutViolation> v,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings = null)
        {
            double target = StructuralLayoutValidator.TargetOffsetFromWall(c, f, walls);
            double off = StructuralLayoutValidator.OffsetFromWall(c, f);
            double shift = off - target;
            // A shift of up to 2 cm counts as flush. Offsets are signed along the wall normal, so
            // off = −target means flush with the opposite face.
            if (Math.Abs(shift) <= 0.02) return;
            // Flush with the opposite face is accepted when the interior sides tie,
            // or when the preferred face would put the column into an opening.
            if (Math.Abs(off + target) <= 0.02
                && StructuralLayoutValidator.InteriorSidesTie(c, f, walls)) return;
            if (openings != null && Math.Abs(off + target) <= 0.02
                && PreferredSideInOpening(c, f, target, walls, openings)) return;

            // An interior wall lying parallel to a perimeter wall the column also
            // stands in is judged by that perimeter wall.
            if (!f.IsPerimeter && adjacent.Any(p => p.IsPerimeter && Math.Abs(p.NX * f.NX + p.NY * f.NY) > 0.9)) return;
            if (!f.IsPerimeter && StructuralLayoutValidator.IsOnExteriorColumnLine(c, f, columns, walls, outlines)) return;

            // Flush, the member would reach into a door or window: review it where
            // it stands instead.
            if (openings != null && PreferredSideInOpening(c, f, target, walls, openings))
            {
                // A flush position that would conflict with an opening gets this warning instead
                // of the flush error.
                v.Add(LayoutViolation.Warning(
                    "column_flush_blocked_by_opening", StructuralLayoutValidator.Tag(c),
                    "Column " + StructuralLayoutValidator.Tag(c) + " sits " + StructuralLayoutValidator.F(Math.Abs(shift))
                    + " m off flush with the " + (f.IsPerimeter ? "exterior" : "interior") + " wall it stands in: flush, it would reach into the door or window next to it, so it stays clear of the opening instead. Check it on the drawing."));
                return;
            }

            // This is the full dimension across the wall, used only in the message. The stated
            // target is across/2 − thickness/2, so a 0.4 m column in a 0.2 m wall must sit 0.1 m
            // off the wall axis.
            double across = StructuralLayoutValidator.ColumnHalfExtent(c, f.NX, f.NY) * 2.0;
            // The suggested centre moves the column by the signed shift against the normal. With
            // off 0.25 and target 0.1 it moves 0.15 m toward the axis.
            var vio = LayoutViolation.Error(
                f.IsPerimeter ? "column_not_flush_with_exterior_wall" : "column_not_flush_with_interior_wall",
                StructuralLayoutValidator.Tag(c),
                "Column " + StructuralLayoutValidator.Tag(c) + " sits " + StructuralLayoutValidator.F(Math.Abs(shift))
                + " m away from being flush with the " + (f.IsPerimeter ? "exterior" : "interior") + " wall it stands in. "
                + "One column face must line up exactly with one wall face, so the whole of the excess projects "
                + "from that single side and nothing protrudes from the other: shift it across the wall by "
                + "(column dimension across the wall " + StructuralLayoutValidator.F(across) + " / 2) - (wall thickness "
                + StructuralLayoutValidator.F(f.Wall.ThicknessM) + " / 2) = " + StructuralLayoutValidator.F(Math.Abs(target))
                + " m. Move its centre to ("
                + StructuralLayoutValidator.F(c.Start.X - shift * f.NX) + ", "
                + StructuralLayoutValidator.F(c.Start.Y - shift * f.NY) + ").");
            v.Add(vio);
        }

        // "column_in_opening": a column must never stand in a door, window or
        // opening. A column kept in an opening on purpose (no clear position was
        // found) is reported as kept_for_review instead.
        public static void ClearOfOpenings(
            List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<LayoutViolation> v)
        {
            if (openings == null || openings.Count == 0 || columns.Count == 0) return;
            foreach (var op in openings)
            {
                // Openings 0.1 mm wide or less are ignored.
                if (op.WidthM <= 1e-4) continue;
                StructuralLayoutValidator.WallLine? host = StructuralLayoutValidator.HostWallOf(op, walls);
                foreach (var c in columns)
                {
                    if (c.Start == null) continue;
                    if (!StructuralLayoutValidator.ColumnConflictsWithOpening(c, c.Start.X, c.Start.Y, op, host))
                        continue;
                    // Door swing is tested only when the opening has a host wall. It changes only
                    // the wording of the error.
                    bool swing = host is { } hw
                        && StructuralLayoutValidator.ColumnBlocksDoorSwing(c, c.Start.X, c.Start.Y, op, hw);
                    // A column marked kept for review always gets the warning, whether or not it
                    // blocks a door swing.
                    if (StructuralLayoutValidator.IsKeptForReview(c))
                    {
                        v.Add(LayoutViolation.Warning(
                            "column_kept_in_opening", StructuralLayoutValidator.Tag(c),
                            "REVIEW: column " + StructuralLayoutValidator.Tag(c) + " at ("
                            + StructuralLayoutValidator.F(c.Start.X) + ", " + StructuralLayoutValidator.F(c.Start.Y)
                            + ") stands in the " + op.Kind + " centred at ("
                            + StructuralLayoutValidator.F(op.Centre.X) + ", " + StructuralLayoutValidator.F(op.Centre.Y)
                            + "), " + StructuralLayoutValidator.F(op.WidthM) + " m wide. It was kept on purpose: no position clear of the opening was found, and it is needed (perimeter, building corner, a column above it or the span), so it was not dropped. Coordinate with the architecture: move the opening, or decide another support."));
                    }
                    else
                        v.Add(LayoutViolation.Error(
                            "column_in_opening", StructuralLayoutValidator.Tag(c),
                            "Column " + StructuralLayoutValidator.Tag(c) + " at ("
                            + StructuralLayoutValidator.F(c.Start.X) + ", " + StructuralLayoutValidator.F(c.Start.Y)
                            + ") " + (swing
                                ? "stands in the space the leaf of a door swings through — the door centred at "
                                : "intersects a " + op.Kind + " centred at ")
                            + "(" + StructuralLayoutValidator.F(op.Centre.X) + ", " + StructuralLayoutValidator.F(op.Centre.Y)
                            + "), " + StructuralLayoutValidator.F(op.WidthM) + " m wide, on its own storey. A column "
                            + "must NEVER be inside or through a door, window or opening. MOVE it clear along "
                            + "its wall" + ClearPositionHint(c, op, host)
                            + ", or to the nearest wall junction. Do NOT narrow the column to squeeze it past the opening."));
                }
            }
        }

        // A concrete position for the violation text: the same wall line, on the
        // side of the opening the column already sits on, with the full clearance
        // (half the opening plus half the column along it).
        private static string ClearPositionHint(
            PlacedMember c, StructuralLayoutValidator.WallOpening o, StructuralLayoutValidator.WallLine? host)
        {
            if (host == null) return "";
            var w = host.Value;
            double wx = w.B.X - w.A.X, wy = w.B.Y - w.A.Y;
            double wlen = Math.Sqrt(wx * wx + wy * wy);
            // A zero-length or NaN wall gives no direction to step along, so the hint is left out.
            if (double.IsNaN(wlen) || wlen <= 1e-9) return "";
            wx /= wlen; wy /= wlen;
            double t = (c.Start.X - o.Centre.X) * wx + (c.Start.Y - o.Centre.Y) * wy;
            // A column exactly at the opening centre has no side, so the hint sends it toward the
            // wall's B end.
            double sign = Math.Abs(t) >= 1e-9 ? Math.Sign(t) : 1.0;
            // Example: a 0.9 m opening and a column 0.3 m long along the wall give a centre 0.45 +
            // 0.15 = 0.6 m from the opening centre.
            double offset = sign * (o.WidthM * 0.5 + StructuralLayoutValidator.ColumnHalfExtent(c, wx, wy));
            return ", e.g. to (" + StructuralLayoutValidator.F(o.Centre.X + offset * wx) + ", "
                + StructuralLayoutValidator.F(o.Centre.Y + offset * wy) + ")";
        }

        // Every column stands inside one of its storey's walls. A column left
        // "not_in_wall" takes floor area and reads as a loose post in the room.
        public static void StandInWalls(
            List<PlacedMember> columns, List<PlacedMember> beams,
            IReadOnlyList<List<Vec3>> roomBoundaries,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> outlines, List<LayoutViolation> v,
            double tolM)
        {
            // With no walls on the storey, no column is reported, loose or not.
            if (walls == null || walls.Count == 0) return;
            foreach (var c in columns)
            {
                if (c.Start == null || StructuralLayoutValidator.IsExistingColumn(c)) // existing columns are never moved; reporting them would have no fix
                    continue;
                if (StructuralLayoutValidator.ColumnStandsInAWall(c, walls, tolM))
                    continue; // inside a wall (flush alignment judged elsewhere)
                // A column continuing the column of the level below keeps the load
                // path, so it is only reported for review, not moved.
                var below = ColumnPlacementResolver.ColumnBelow(c, columns);
                // Continuing a column below outranks standing on the building edge, which outranks
                // the error. Each column therefore gets at most one of the three.
                if (below != null)
                    v.Add(LayoutViolation.Warning(
                        "column_continued_outside_wall", StructuralLayoutValidator.Tag(c),
                        "REVIEW: column " + StructuralLayoutValidator.Tag(c) + " at (" + StructuralLayoutValidator.F(c.Start.X) + ", "
                        + StructuralLayoutValidator.F(c.Start.Y) + ")" + RoomOf(c, roomBoundaries) + " continues column "
                        + StructuralLayoutValidator.Tag(below) + " of the level below at the same position, but no wall of its storey "
                        + "stands there (the wall ends or the room layout changes). The load path takes priority, so it is NOT moved to the nearest wall or grid line. "
                        + "Confirm it with the architecture, or end it under a transfer beam sized for the load above and say so."));
                else if (OnBuildingEdge(c, outlines))
                    v.Add(LayoutViolation.Warning(
                        "column_on_open_facade", StructuralLayoutValidator.Tag(c),
                        "REVIEW: column " + StructuralLayoutValidator.Tag(c) + " at (" + StructuralLayoutValidator.F(c.Start.X) + ", "
                        + StructuralLayoutValidator.F(c.Start.Y) + ") stands on the building's edge where no wall of its storey stands "
                        + "(an open or glazed facade). It is there because the beam over it needs the support; confirm it with the architecture."));
                else
                {
                    // A loose post in the room: the advice depends on whether a beam ends at it.
                    bool beamEnd = beams.Any(b => b.Start != null && b.End != null
                        && (StructuralLayoutValidator.Dist2(b.Start, c.Start) <= 1.2 || StructuralLayoutValidator.Dist2(b.End, c.Start) <= 1.2));
                    v.Add(LayoutViolation.Error(
                        "column_not_in_wall", StructuralLayoutValidator.Tag(c),
                        "Column " + StructuralLayoutValidator.Tag(c) + " stands at (" + StructuralLayoutValidator.F(c.Start.X) + ", "
                        + StructuralLayoutValidator.F(c.Start.Y) + ")" + RoomOf(c, roomBoundaries)
                        + ", embedded in NO wall. A column standing loose in a room is forbidden: it takes floor area, "
                        + "blocks the layout of the room, and is visible from every side. MOVE IT INTO A WALL — one of the walls "
                        + "bounding this room, or the nearest wall junction; a column buried in a wall costs the room nothing "
                        + "at all. "
                        + (beamEnd ? "It does currently carry a beam, so move that beam's end with it: run the beam ALONG the wall you move the column into. If a beam CROSSING put the column here, re-route the beams over the wall lines instead — a crossing belongs over a wall junction, not over open floor. Do not leave the column here to keep the beams where they are." : "It carries no beam either, so it supports nothing whatsoever — move it into a wall or delete it outright.")));
                }
            }
        }

        // True when the column stands at the edge of the storey's footprint: it sits
        // INSIDE the outline while at least one probe past one of its faces lands
        // in open air.
        private static bool OnBuildingEdge(PlacedMember c, IReadOnlyList<List<Vec3>> outlines)
        {
            if (outlines == null || outlines.Count == 0) return false;
            double px0 = c.Start.X, py0 = c.Start.Y;
            // Probes reach 15 cm past each face, along the global X and Y axes only. A column 0.3
            // m wide is probed 0.3 m from its centre each way.
            double ex = StructuralLayoutValidator.ColumnHalfExtent(c, 1, 0) + FacadeProbeM;
            double ey = StructuralLayoutValidator.ColumnHalfExtent(c, 0, 1) + FacadeProbeM;
            bool onAny(double px, double py) => outlines.Any(o => o != null && o.Count >= 3
                && StructuralLayoutValidator.PointInPolygon(new Vec3(px, py, 0), o));
            // The centre must be inside some outline, and at least one of the four probes must
            // fall outside every outline.
            return onAny(px0, py0)
                && (!onAny(px0 + ex, py0) || !onAny(px0 - ex, py0) || !onAny(px0, py0 + ey) || !onAny(px0, py0 - ey));
        }

        // "room N" (1-based) of the room boundary the column stands in, for
        // the standing-in-wall message; empty when none contains it.
        private static string RoomOf(PlacedMember c, IReadOnlyList<List<Vec3>> roomBoundaries)
        {
            if (roomBoundaries == null) return "";
            int n = 0;
            foreach (var ob in roomBoundaries)
            {
                // The counter advances before the test, so null or degenerate boundaries still use
                // up a number. Room n is always list index n−1.
                n++;
                if (ob != null && ob.Count >= 3 && StructuralLayoutValidator.PointInPolygon(c.Start, ob))
                    return $" — inside room {n}";
            }
            return "";
        }

        // ============================================================
        // Column in a wall must be TURNED along it, not stand across it
        // ============================================================
        // A column standing in a wall keeps its short side across the wall: the
        // short side spans the wall thickness and the long side runs ALONG the
        // wall, so the wall hides it. A column whose long side spans the wall
        // sticks out of it; it is reported unless it keeps the orientation of
        // the column below it, or turning it would run it into an opening.
        public static void TurnedToHideInWall(
            List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<List<Vec3>> outlines,
            List<LayoutViolation> v,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings = null)
        {
            var frames = StructuralLayoutValidator.BuildWallFrames(walls, outlines);
            if (frames.Count == 0) return;
            // A missing openings list is treated as empty. Each opening's host wall is looked up
            // once here for all columns.
            var ops = (openings ?? new List<StructuralLayoutValidator.WallOpening>())
                .Where(o => o.WidthM > 1e-4)
                .Select(o => (o, host: StructuralLayoutValidator.HostWallOf(o, walls))).ToList();
            foreach (var c in columns)
            {
                if (c.Start == null || Math.Abs(c.WidthM - c.DepthM) < 1e-6) continue; // round: no orientation to get wrong
                if (WallBeamResolver.IsJogColumn(c)) continue;
                var govern = StructuralLayoutValidator.GoverningWalls(c, frames, outlines);
                // A column governed by no wall, or by several walls as at a junction, is not
                // judged here.
                if (govern.Count != 1) continue;
                var f = govern[0];
                double across = StructuralLayoutValidator.ColumnHalfExtent(c, f.NX, f.NY) * 2.0; // extent spanning the wall
                // The along-wall direction is the normal turned by 90 degrees, (−NY, NX).
                double along = StructuralLayoutValidator.ColumnHalfExtent(c, -f.NY, f.NX) * 2.0;
                if (across <= along + 1e-6) continue; // already the short side across
                double skinIn = Math.Max(0, across - f.Wall.ThicknessM);      // what the 'across' orientation really costs
                double turnedSkin = Math.Max(0, along - f.Wall.ThicknessM);    // what framing along the wall costs
                // Example: a 0.3 × 0.6 column with its 0.6 side across a 0.2 m wall sticks out 0.4
                // m, and turned it sticks out 0.1 m, so it is reported. In a 0.6 m wall both costs
                // are 0 and it is skipped. A column is only reported when turning it reduces what
                // sticks out.
                if (skinIn <= turnedSkin + 1e-6) continue;
                // A column keeping the orientation of the column below it stays as it is.
                var copiedBelow = OrientedLikeColumnBelow(c, columns);
                // Keeping the orientation of the column below is checked before openings, so such
                // a column always gets this warning.
                if (copiedBelow != null)
                {
                    v.Add(LayoutViolation.Warning(
                        "column_turned_across_its_wall", StructuralLayoutValidator.Tag(c),
                        "Column " + StructuralLayoutValidator.Tag(c) + " stands across the "
                        + StructuralLayoutValidator.F(f.Wall.ThicknessM) + " m wall of its storey on purpose: it keeps the "
                        + "orientation of column " + StructuralLayoutValidator.Tag(copiedBelow)
                        + " under it, and a column keeps the same orientation on every floor. It is "
                        + StructuralLayoutValidator.F(skinIn) + " m proud of the wall — no change needed."));
                    continue;
                }
                // Long side along the wall would run into a doorway or window opening.
                if (ops.Count > 0 && !AlongFitsBetweenOpenings(c, f, across, ops, walls))
                {
                    v.Add(LayoutViolation.Warning(
                        "column_turned_across_its_wall", StructuralLayoutValidator.Tag(c),
                        "Column " + StructuralLayoutValidator.Tag(c) + " stands turned across the "
                        + StructuralLayoutValidator.F(f.Wall.ThicknessM) + " m wall on purpose: the solid wall between the "
                        + "doors and windows around it is shorter than its " + StructuralLayoutValidator.F(across) + " m long side, "
                        + "so along the wall it would run into an opening. It is kept as it is, "
                        + StructuralLayoutValidator.F(skinIn) + " m proud of the wall — no change needed."));
                    continue;
                }
                var vio = LayoutViolation.Error(
                    "column_turned_across_its_wall", StructuralLayoutValidator.Tag(c),
                    "Column " + StructuralLayoutValidator.Tag(c) + " is " + StructuralLayoutValidator.F(c.WidthM) + " x "
                    + StructuralLayoutValidator.F(c.DepthM) + " m and its LONG side (" + StructuralLayoutValidator.F(across)
                    + " m) spans the " + StructuralLayoutValidator.F(f.Wall.ThicknessM) + " m wall it stands in, instead "
                    + "of running along it. That leaves " + StructuralLayoutValidator.F(skinIn) + " m of column sticking out "
                    + "of the wall; turning the same section 90 degrees leaves "
                    + StructuralLayoutValidator.F(turnedSkin) + " m. A wall is there to HIDE the column — the short side spans "
                    + "the thickness, the long side runs along the wall. Swap this column's width_m and depth_m; do not "
                    + "resize it and do not move it. If a beam arriving across that wall makes you want the other orientation, the wall wins here — 'column_not_aligned_with_beam' is only a warning for exactly this reason.");
                v.Add(vio);
            }
        }

        // The column of the level below that this column corresponds to, when
        // the two are turned the same way; null otherwise.
        private static PlacedMember OrientedLikeColumnBelow(PlacedMember c, List<PlacedMember> columns)
        {
            var cb = ColumnPlacementResolver.ColumnContinued(c, columns);
            // A column below matches only with the same rotation (within 1e-6°) and the same side
            // being the larger. Equal sides count as width being the larger.
            return cb != null
                && Math.Abs(cb.RotationDeg - c.RotationDeg) < 1e-6
                && (cb.WidthM >= cb.DepthM) == (c.WidthM >= c.DepthM)
                ? cb : null;
        }

        // Whether the column, turned so its long side runs along the wall, has a
        // position within one long side either way along the wall where it still
        // stands in a wall and clears every opening. If not, turning it would put
        // it into an opening, so it is reported as deliberately across instead.
        private static bool AlongFitsBetweenOpenings(
            PlacedMember c, StructuralLayoutValidator.WallFrame f, double longSide,
            List<(StructuralLayoutValidator.WallOpening o, StructuralLayoutValidator.WallLine? host)> ops,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            double t1x = -f.NY, t1y = f.NX; // along the wall, perpendicular to the normal
            // Scans from one long side before to one long side past the current centre in 5 cm
            // steps. The 1e-9 slack keeps the last step despite rounding in the repeated addition.
            // A 0.6 m long side gives 25 positions.
            for (double s = -longSide; s <= longSide + 1e-9; s += PierStepM)
            {
                double cx = c.Start.X + t1x * s, cy = c.Start.Y + t1y * s;
                var probe = c.Clone();
                // Swapping width and depth while keeping the rotation gives the section turned 90
                // degrees.
                probe.WidthM = c.DepthM; probe.DepthM = c.WidthM; // the turned orientation
                probe.Start = new Vec3(cx, cy, c.Start.Z);
                // A column without an end keeps none; otherwise the end moves with the start.
                probe.End = c.End == null ? null : new Vec3(cx, cy, c.End.Z);
                // Only positions where the turned probe still stands in a wall, within 5 cm, are
                // tried against the openings.
                if (!StructuralLayoutValidator.ColumnStandsInAWall(probe, walls, PierStepM)) continue;
                if (ops.All(o => !StructuralLayoutValidator.ColumnConflictsWithOpening(probe, cx, cy, o.o, o.host)))
                    return true;
            }
            return false;
        }
    }
}
