using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.WallSnap;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    // Pulls the columns a placement left floating off the walls into the walls, so each one stands
    // flush with a face of the wall it is meant to stand in instead of poking out of it.
    //
    // The passes that produce a placement know nothing about walls.  This pass runs after them and
    // knows about the walls and nothing else.
    //
    // What a column is moved *to* depends on what it stands in:
    //
    //   a corner column — between two walls that meet — shifts across BOTH of them, once across
    //       each, so one of its faces is flush with each wall.
    //
    //   a column standing in an interior wall goes flush with one of the wall's two faces.
    //
    //   a column standing in the exterior wall is shifted flush with the wall's outer face, so the
    //       excess projects inward only.
    //
    // After that, each column's position along its wall is aligned on the column grid, and a column
    // left standing in an opening is slid along its wall clear of it.  Beam ends that sat on a moved
    // column are dragged along with it.
    //
    // The widths are part of a column's geometry, so a column whose footprint the snap turns is
    // reported with its width and depth before and after.
    public static class ColumnWallSnapper
    {
        // A report line for a column the snap moved: its start (x, y) and footprint (width × depth)
        // before the snap, and where it stands after.
        public sealed class Correction
        {
            public string Member { get; set; } = "";
            public double FromX { get; set; }
            public double FromY { get; set; }
            public double ToX { get; set; }
            public double ToY { get; set; }
            public double DistanceM { get; set; }
            public double FromWidthM { get; set; }
            public double FromDepthM { get; set; }
            public double ToWidthM { get; set; }
            public double ToDepthM { get; set; }
            public string Reason { get; set; } = "";
        }

        // What the last Snap saw and did, for the placement report to print.  A column that
        // ends close to the wall it is supposed to stay in is not proof the snap ran —
        // WallsSeen/OutlinesSeen are the difference between a wall list that is genuinely empty and
        // one that never reached this pass.
        public sealed class Diagnostics
        {
            public int WallsSeen { get; set; }
            public int OutlinesSeen { get; set; }

            // Walls on the outline's boundary vs. walls it does not touch.
            public int PerimeterWalls { get; set; }
            public int InteriorWalls { get; set; }

            // Columns that no wall governs.
            public int ColumnsWithNoWall { get; set; }

            // Wall frames that StructuralLayoutValidator.LocalWallFrame turned, for a column, to a
            // different normal or perimeter flag than the shared frame had.
            public int OutwardFlipsApplied { get; set; }

            // Columns whose along-wall position finished aligned on the column grid
            // (WallSnap.ExteriorGridAlignment).
            public int GridAlignedColumns { get; set; }

            // Columns standing in two walls that were moved across both, one face flush with each —
            // the corners.
            public int ColumnsShiftedOnTwoWalls { get; set; }

            // Columns standing in one wall that were moved across it flush with one of its faces
            // (the exterior wall's, or an interior wall's).
            public int ColumnsShiftedOnOneWall { get; set; }

            // Columns whose footprint was turned by WallSnap.BuriedOrientation so it hides better in
            // its walls.
            public int ColumnsTurnedForBetterHiding { get; set; }

            // Columns that WallSnap.OpeningSlide slid along their wall clear of an opening.
            public int ColumnsSlidClearOfOpenings { get; set; }

            // A building with no wall lines arrives with walls fabricated from its outline, and this
            // is what flags it — the walls seen were that fallback, not what the user drew.
            public bool UsedFallbackEnvelope { get; set; }
        }

        // How far off a second wall's end may be when the column is not near an end of its own wall.
        private const double FallbackSecondWallSearchM = 4.0;

        // A second wall is the perpendicular wall THROUGH the column, not a wall anywhere within reach
        // of it: its end has to meet the known wall within this much beyond the wall's half thickness,
        // and near the known wall's end the search reaches only this far beyond the column's half size.
        private const double JunctionMeetToleranceM = 0.35;

        // How close a beam end must be to a column's old start to be moved with it.
        private const double BeamEndOnColumnM = 0.02;

        // members: the placement's members.  Every column the snap moves drags the beam ends on it
        //   along with it; a column that already sits on its walls is left alone and not reported.
        // walls: the building's wall segments — the same WallLine list the placement was validated
        //   against and the report prints.
        // realFloorOutlines: the floor's real outlines, if the building has them — see
        //   StructuralLayoutValidator.CombineOutlines.
        // minColumnSpacingM: the placement's ColumnSpacingM setting, or 0 to leave it out.  It is
        //   what a column's position along its wall is aligned against.
        //
        // This overload discards the diagnostics: it is for callers that only want the corrections.
        // The placement pipeline prints those diagnostics, so it calls an overload that returns them.
        public static List<Correction> Snap(
            IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>>? realFloorOutlines = null,
            double minColumnSpacingM = 0)
        {
            return Snap(members, walls, realFloorOutlines, minColumnSpacingM, out _);
        }

        // Without the storey's openings.
        public static List<Correction> Snap(
            IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>>? realFloorOutlines, double minColumnSpacingM,
            out Diagnostics diagnostics)
            => Snap(members, walls, realFloorOutlines, minColumnSpacingM, null, out diagnostics);

        // With the storey's openings, for the last placement rule: no column is left standing in one
        // — the placement report's "no column lands in an opening" line.
        public static List<Correction> Snap(
            IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>>? realFloorOutlines, double minColumnSpacingM,
            IReadOnlyList<StructuralLayoutValidator.WallOpening>? openings,
            out Diagnostics diagnostics)
        {
            diagnostics = new Diagnostics();

            // With no members there is nothing to snap, so the diagnostics stay all zero,
            // including WallsSeen.
            if (members == null || members.Count == 0) return new List<Correction>();

            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            var outlines = StructuralLayoutValidator.CombineOutlines(slabs, realFloorOutlines);
            var frames = StructuralLayoutValidator.BuildWallFrames(walls, outlines, out bool usedFallbackEnvelope);
            // This is recorded before the empty-frames return below, so a report can still tell
            // "walls arrived but none made a frame" apart from "no walls reached this pass".
            RecordWalls(diagnostics, walls, outlines, frames, usedFallbackEnvelope);
            if (frames.Count == 0) return new List<Correction>();

            // Columns with no start, and columns IsRotated flags, are never moved, aligned or
            // reported by this pass.
            var columns = members
                .Where(m => m.Type == PlacedMemberType.Column && m.Start != null && !StructuralLayoutValidator.IsRotated(m))
                .ToList();
            var beams = members
                .Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                .ToList();

            // The start and footprint of every column are captured before any pass moves it.
            // Report measures each correction against this, and beam ends are found at these old
            // starts.
            var origin = new Dictionary<PlacedMember, (double, double, double, double)>();
            var pin = new Dictionary<PlacedMember, ExteriorGridAlignment.AxisPin>();
            // Why each column sits where it does: which walls it ended up standing across,
            // or that it is a corner column standing in two.  Printed beside its
            // before/after position in the placement report.
            var reasons = new Dictionary<PlacedMember, string>();
            foreach (var column in columns)
            {
                // Width and depth are kept too, because BuriedOrientation can swap a column's
                // footprint without moving its start.
                origin[column] = (column.Start!.X, column.Start.Y, column.WidthM, column.DepthM);
                pin[column] = new ExteriorGridAlignment.AxisPin();
            }

            foreach (var column in columns)
            {
                // Each column is snapped on its own against the same shared frames. One column's
                // move never changes another column's walls.
                SnapToWalls(column, frames, outlines, walls, pin[column], reasons, diagnostics);
            }

            // Align each column along its walls on the column grid, using the axes its walls pinned.
            ExteriorGridAlignment.Align(columns, pin, reasons, minColumnSpacingM, diagnostics);

            // Slide a column left standing in an opening along its wall clear of it
            // — see WallSnap.OpeningSlide.
            OpeningSlide.Apply(columns, frames, outlines, openings, reasons, diagnostics);

            // Beam ends are dragged only here, after all three passes. A beam end therefore
            // follows the column's total travel, not each step of it.
            return Report(columns, beams, origin, reasons);
        }

        // Finds the walls that govern the column; with only one, a second wall meeting it at the
        // column is sought (WithFallbackSecondWall).  The column is then turned if that hides it
        // better, shifted flush with a face of each wall, and its axes are pinned for the grid
        // alignment.
        private static void SnapToWalls(
            PlacedMember col, List<StructuralLayoutValidator.WallFrame> frames, List<List<Vec3>> outlines,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, ExteriorGridAlignment.AxisPin pin,
            Dictionary<PlacedMember, string> reasons, Diagnostics diagnostics)
        {
            var constraints = StructuralLayoutValidator.GoverningWalls(col, frames, outlines);
            // A column no wall governs gets no shift, no pin and no reason. It stays where it is
            // unless a later pass moves it.
            if (constraints.Count == 0)
            {
                diagnostics.ColumnsWithNoWall++;
                return;
            }

            if (constraints.Count == 1)
                constraints = WithFallbackSecondWall(col, constraints, frames);

            // The frames are localised before the turn and the shift, so both of those work from
            // the column's own normals and perimeter flags.
            LocaliseAt(col, constraints, outlines, diagnostics);
            if (constraints.Count >= 2) diagnostics.ColumnsShiftedOnTwoWalls++;
            else diagnostics.ColumnsShiftedOnOneWall++;

            // The turn comes before the shift because it changes width and depth, and the flush
            // offset depends on them.
            var orientation = BuriedOrientation.Turn(col, constraints, walls);
            if (orientation.Turned) diagnostics.ColumnsTurnedForBetterHiding++;

            ShiftFlush(col, constraints, walls);
            // Pinned only after the final shift, so the grid alignment sees the wall-settled
            // position.
            pin.Pin(constraints);
            reasons[col] = DescribeReason(constraints)
                         + (orientation.Turned ? " " + orientation.Describe() : "");
        }

        // The frames are built once for the whole plan and shared between columns, but a local
        // decision is per column, not per wall, so each column gets its own copy of each frame.
        private static void LocaliseAt(
            PlacedMember col, List<StructuralLayoutValidator.WallFrame> constraints,
            List<List<Vec3>> outlines, Diagnostics diagnostics)
        {
            for (var k = 0; k < constraints.Count; k++)
            {
                // WallFrame is a value type (second.Value), so replacing an entry here changes
                // this column's list and never the shared frames.
                var decided = StructuralLayoutValidator.LocalWallFrame(constraints[k], col, outlines);
                // This is an exact comparison, so any change LocalWallFrame makes to the normal or
                // the flag counts as a flip.
                if (decided.NX != constraints[k].NX || decided.NY != constraints[k].NY
                    || decided.IsPerimeter != constraints[k].IsPerimeter)
                    diagnostics.OutwardFlipsApplied++;
                constraints[k] = decided;
            }
        }

        // Two passes so a column that stands in two walls lands flush with both: fixing one wall's
        // offset first can move the column off the other wall's face, so the second pass settles it.
        private static void ShiftFlush(
            PlacedMember col, List<StructuralLayoutValidator.WallFrame> constraints,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            // The second pass finds a delta below tolerance on a wall that is already flush. For a
            // single wall it is a no-op.
            for (var pass = 0; pass < 2; pass++)
            {
                foreach (var constraint in constraints)
                {
                    var delta = StructuralLayoutValidator.TargetOffsetFromWall(col, constraint, walls)
                              - StructuralLayoutValidator.OffsetFromWall(col, constraint);
                    // The 1e-4 m tolerance (0.1 mm) matches the one Report uses to decide whether
                    // a column moved.
                    if (Math.Abs(delta) < 1e-4) continue;
                    // The move is along the wall's normal only, so the column's position along the
                    // wall is left for the grid alignment.
                    SnapCommon.MoveColumn(col, delta * constraint.NX, delta * constraint.NY);
                }
            }
        }

        // When only one wall governs the column, look on the storey for a wall that is really
        // there: it runs across the known wall, one of its ends meets the known wall, and that end
        // is the nearest to the column.  A derived plan can miss such a wall as a governing wall,
        // and it is correct for the column to stand in it too.
        private static List<StructuralLayoutValidator.WallFrame> WithFallbackSecondWall(
            PlacedMember col, List<StructuralLayoutValidator.WallFrame> constraints,
            List<StructuralLayoutValidator.WallFrame> frames)
        {
            var known = constraints[0];

            StructuralLayoutValidator.WallFrame? second = null;

            // Near an end of the column's own wall, only look as far as the junction reaches;
            // elsewhere the wider search applies.
            var scan = Math.Min(
                StructuralLayoutValidator.Dist2(col.Start, known.Wall.A),
                StructuralLayoutValidator.Dist2(col.Start, known.Wall.B)) <= Math.Max(col.WidthM, col.DepthM) * 0.5 + JunctionMeetToleranceM
                    ? Math.Max(col.WidthM, col.DepthM) * 0.5 + JunctionMeetToleranceM
                    : FallbackSecondWallSearchM;

            foreach (var f in frames)
            {
                if (!IsJunctionPartner(col, f, known)) continue;
                var d = Math.Min(StructuralLayoutValidator.Dist2(col.Start, f.Wall.A), StructuralLayoutValidator.Dist2(col.Start, f.Wall.B));
                // The search radius shrinks to each hit, so the partner whose nearer end is
                // closest wins. The comparison is strict, so on an equal distance the earlier
                // frame is kept, and a wall exactly at the radius is never taken.
                if (d < scan) { scan = d; second = f; }
            }

            // With no partner found, the one-wall list is returned unchanged.
            return second == null ? constraints : new List<StructuralLayoutValidator.WallFrame> { known, second.Value };
        }

        // A partner wall is on the column's storey, is not the known wall, runs across it rather
        // than along it, and has an end that meets the known wall.
        private static bool IsJunctionPartner(PlacedMember col, StructuralLayoutValidator.WallFrame f, StructuralLayoutValidator.WallFrame known)
        {
            if (!StructuralLayoutValidator.WallOnColumnStorey(f.Wall, col)) return false;
            if (StructuralLayoutValidator.IsSameWall(f, known)) return false;
            // An absolute normal dot product above 0.5 means the walls are less than 60° apart, so
            // they run along each other rather than across.
            if (Math.Abs((f.NX * known.NX) + (f.NY * known.NY)) > 0.5) return false;
            var junction = Math.Min(
                StructuralLayoutValidator.DistanceFromPointToWall(f.Wall.A, known.Wall),
                StructuralLayoutValidator.DistanceFromPointToWall(f.Wall.B, known.Wall));
            // For example, on a 0.2 m thick known wall the partner's end must lie within 0.1 +
            // 0.35 = 0.45 m of it.
            return junction <= known.Wall.ThicknessM * 0.5 + JunctionMeetToleranceM;
        }

        private static string DescribeReason(List<StructuralLayoutValidator.WallFrame> constraints)
        {
            var perimeterCount = constraints.Count(f => f.IsPerimeter);
            var interiorCount = constraints.Count - perimeterCount;
            return perimeterCount switch
            {
                2 => "corner column: shifted twice, once across each of the two walls it stands at the intersection of, so one face is flush with each — concealed in both walls at once",
                1 when interiorCount == 1 => "shifted flush with the outer face of the exterior wall and with a face of the interior wall it meets",
                1 => "shifted flush with the exterior wall's outer face, so the excess projects inward only",
                _ => interiorCount == 2 ? "shifted flush with a face of each of the two interior walls it stands in" : "shifted flush with one face of the interior wall it stands in, so the excess projects to one side only",
            };
        }

        private static List<Correction> Report(
            List<PlacedMember> columns, List<PlacedMember> beams,
            Dictionary<PlacedMember, (double X, double Y, double W, double D)> origin,
            Dictionary<PlacedMember, string> reasons)
        {
            var corrections = new List<Correction>();
            foreach (var col in columns)
            {
                var o = origin[col];
                var dx = col.Start!.X - o.X;
                var dy = col.Start.Y - o.Y;
                var moved = Math.Sqrt((dx * dx) + (dy * dy));
                // A column turned in place without moving is still reported, because its footprint
                // changed.
                var resized = Math.Abs(col.WidthM - o.W) >= 1e-4 || Math.Abs(col.DepthM - o.D) >= 1e-4;
                if (moved < 1e-4 && !resized) continue;

                // Beams are dragged only when the start itself moved; a turn alone leaves beam
                // ends where they are.
                if (moved >= 1e-4) DragBeamEnds(beams, o.X, o.Y, col.Start.X, col.Start.Y);

                corrections.Add(new Correction
                {
                    Member = string.IsNullOrWhiteSpace(col.Tag) ? "column" : col.Tag!,
                    FromX = Round(o.X), FromY = Round(o.Y),
                    ToX = Round(col.Start.X), ToY = Round(col.Start.Y), DistanceM = Round(moved),
                    FromWidthM = Round(o.W), FromDepthM = Round(o.D),
                    ToWidthM = Round(col.WidthM), ToDepthM = Round(col.DepthM),
                    Reason = reasons.TryGetValue(col, out var reason) && reason.Length > 0 ? reason : "aligned to the structural layout",
                });
            }
            return corrections;
        }

        // A beam whose end sat on the column's old start is carried along with the column.
        // Every other end stays where it is.
        private static void DragBeamEnds(List<PlacedMember> beams, double oldX, double oldY, double newX, double newY)
        {
            foreach (var beam in beams)
            {
                // Both ends of a beam are tested against the old start, so a beam can have either
                // or both ends dragged by one column.
                if (IsAt(beam.Start!, oldX, oldY)) DragEnd(beam.Start!, beam.End!, newX - oldX, newY - oldY, newX, newY);
                if (IsAt(beam.End!, oldX, oldY)) DragEnd(beam.End!, beam.Start!, newX - oldX, newY - oldY, newX, newY);
            }
        }

        // When the column moved no more than 0.6 m across the beam, the end follows it to its new
        // point; further across, that would swing the beam across the room, so the end only moves
        // by the part of the travel along the beam's own axis.
        private static void DragEnd(Vec3 end, Vec3 other, double mx, double my, double newX, double newY)
        {
            var dx = end.X - other.X;
            var dy = end.Y - other.Y;
            var length = Math.Sqrt((dx * dx) + (dy * dy));
            // Dividing the cross product by the length gives the column's travel across the beam.
            // On a 5 m beam along x, a move of (0.2, 0.5) crosses 0.5 m, so the end jumps to the
            // new point. A move of (0.2, 1.0) crosses 1.0 m, so the end moves only 0.2 m along x.
            // A zero-length beam always follows the column.
            if (length < 1e-9 || Math.Abs((mx * dy) - (my * dx)) / length <= 0.6)
            {
                end.X = newX;
                end.Y = newY;
                return;
            }
            var along = ((mx * dx) + (my * dy)) / length;
            end.X += (dx / length) * along;
            end.Y += (dy / length) * along;
        }

        /// <summary>
        /// The match is a square 0.02 m either way on each axis, not a circle.
        /// </summary>
        private static bool IsAt(Vec3 p, double x, double y)
            => Math.Abs(p.X - x) <= BeamEndOnColumnM && Math.Abs(p.Y - y) <= BeamEndOnColumnM;

        /// <summary>
        /// Four decimals is 0.1 mm, the same scale as the movement tolerance.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 4);

        // How many walls the last Snap saw and how it classed them, and whether it had to
        // fabricate a fallback wall set from the building outline instead.
        private static void RecordWalls(
            Diagnostics diagnostics, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, List<List<Vec3>> outlines,
            List<StructuralLayoutValidator.WallFrame> frames, bool usedFallbackEnvelope)
        {
            // A null wall list counts as zero walls seen.
            diagnostics.WallsSeen = walls?.Count ?? 0;
            diagnostics.OutlinesSeen = outlines.Count;
            diagnostics.PerimeterWalls = frames.Count(f => f.IsPerimeter);
            diagnostics.InteriorWalls = frames.Count(f => !f.IsPerimeter);
            diagnostics.UsedFallbackEnvelope = usedFallbackEnvelope;
        }
    }
}
