/*
 * Relocates columns and keeps the beams that bear on them attached. Move shifts a column by an
 * offset and drags along beam ends in its old footprint. TryPlace stages every beam-end edit first
 * and writes nothing until all beams pass, so a rejected placement leaves the model unchanged.
 * StackToCarry finds the stacked columns that must follow a move. FlushOntoWalls and FlushRotated
 * slide a column along a wall normal so its faces line up with the wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
/// Moves a column and snaps the beam ends that rest on its old position
/// </summary>
internal static class ColumnMover
    {
        public static void Move(PlacedMember c, double mx, double my, List<PlacedMember> beams)
        {
            // The old centre is kept because beam ends are matched against the footprint before
            // the move, not after it.
            double oldX = c.Start.X, oldY = c.Start.Y;
            c.Start.X += mx; c.Start.Y += my;
            if (c.End != null) { c.End.X += mx; c.End.Y += my; }

            double moveLen = Math.Sqrt(mx * mx + my * my);
            // A zero offset leaves the column in place and touches no beams.
            if (moveLen < 1e-9) return;
            double mux = mx / moveLen, muy = my / moveLen;
            // Half extents along X and Y, plus a 0.05 tolerance, define the old footprint that
            // catches beam ends.
            double halfX = StructuralLayoutValidator.ColumnHalfExtent(c, 1, 0) + 0.05;
            double halfY = StructuralLayoutValidator.ColumnHalfExtent(c, 0, 1) + 0.05;

            foreach (PlacedMember beam in beams)
            {
                double bx = beam.End.X - beam.Start.X, by = beam.End.Y - beam.Start.Y;
                double blen = Math.Sqrt(bx * bx + by * by);
                // The cross product of the unit beam and move directions is the sine of the angle
                // between them. Beams more than about 0.1 off parallel are skipped, so moving
                // (1,0) never drags a beam running along (0,1).
                if (blen < 1e-9 || Math.Abs(bx / blen * muy - by / blen * mux) > 0.1) continue;
                foreach (Vec3 p in new[] { beam.Start, beam.End })
                    if (Math.Abs(p.X - oldX) <= halfX && Math.Abs(p.Y - oldY) <= halfY)
                    { p.X += mx; p.Y += my; }
            }
        }
        
        public static bool TryPlace(PlacementContext ctx, PlacedMember c, double nx, double ny, double nw, double nd,
            bool apply = true, bool guardCorners = true, bool keepLines = false)
        {
            double oldX = c.Start.X, oldY = c.Start.Y;
            if (guardCorners && PlacementRules.LeavesCorner(ctx, c, nx, ny)) return false;
            List<PlacedMember> columns = ColumnQueries.Columns(ctx.Members), beams = ColumnQueries.Beams(ctx.Members);
            // Each edit holds the carried end S with its new XY and, where the beam must be
            // re-lined, its far end E with new XY. Nothing changes before apply.
            var edits = new List<(Vec3 S, double SX, double SY, Vec3 E, double EX, double EY)>();
            foreach (PlacedMember beam in beams)
            foreach ((Vec3 bs, Vec3 be) in new[] { (beam.Start, beam.End), (beam.End, beam.Start) })
            {
                // Each beam is visited twice with its ends swapped, so whichever end rests on this
                // column becomes bs.
                if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(c, bs, 0.05)) continue;
                double dx = be.X - bs.X, dy = be.Y - bs.Y;
                // A beam counts as horizontal or vertical only within 0.005 in the cross axis.
                // Skewed beams just translate their carried end with the column.
                bool horizontal = Math.Abs(dy) <= 0.005 && Math.Abs(dx) > 0.005;
                bool vertical = Math.Abs(dx) <= 0.005 && Math.Abs(dy) > 0.005;
                if (!horizontal && !vertical) { edits.Add((bs, bs.X + nx - oldX, bs.Y + ny - oldY, null, 0, 0)); continue; }

                // shifted is the end's new position along the beam. trans is the beam's cross
                // coordinate, and [lo, hi] is the new column's span across the beam, using depth
                // for horizontal beams and width for vertical ones.
                double shifted = horizontal ? bs.X + (nx - oldX) : bs.Y + (ny - oldY);
                double trans = horizontal ? bs.Y : bs.X, along = horizontal ? ny : nx;
                double half = (horizontal ? nd : nw) / 2;
                double lo = along - half, hi = along + half;
                // If the beam line still crosses the new footprint, the end only slides along the
                // beam. For example, a horizontal beam at y=2 with ny=2.1 and nd=0.4 gives [1.9,
                // 2.3], so the end keeps y=2.
                if (trans >= lo - 1e-9 && trans <= hi + 1e-9)
                {
                    edits.Add((bs, horizontal ? shifted : trans, horizontal ? trans : shifted, null, 0, 0));
                    continue;
                }
                // keepLines rejects any placement that would force a beam onto a new line.
                if (keepLines) return false;

                // When the far end sits on another column, the new line must also fall within that
                // column's span.
                PlacedMember other = columns.FirstOrDefault(o =>
                    !ReferenceEquals(o, c) && StructuralLayoutValidator.ColumnCarriesBeamEnd(o, be, 0.05));
                if (other != null)
                {
                    double otherAlong = horizontal ? other.Start.Y : other.Start.X;
                    double otherHalf = StructuralLayoutValidator.ColumnHalfExtent(other, horizontal ? 0 : 1, horizontal ? 1 : 0);
                    lo = Math.Max(lo, otherAlong - otherHalf);
                    hi = Math.Min(hi, otherAlong + otherHalf);
                    // An empty intersection means no straight axis-aligned beam can join both
                    // columns.
                    if (lo > hi + 1e-9)
                        return false;
                }
                // The nearest line to the current one is chosen. For example, trans 2 with [2.2,
                // 2.5] gives 2.2.
                double target = Math.Min(Math.Max(trans, lo), hi);
                Vec3 nsv = horizontal ? new Vec3(be.X, target, be.Z) : new Vec3(target, be.Y, be.Z);
                // With no column at the far end, the shift is refused if it takes a supported far
                // end off its support.
                if (other == null
                    && StructuralLayoutValidator.EndSupported(beam, be,  beams, columns, ctx.Walls, 0.05)
                    && !StructuralLayoutValidator.EndSupported(beam, nsv, beams, columns, ctx.Walls, 0.05))
                    return false;

                edits.Add((bs, horizontal ? shifted : target,
                    horizontal ? target : shifted, be, nsv.X, nsv.Y));
            }

            // With apply false the call only reports whether the placement would succeed.
            if (!apply) return true;
            // Both endpoints take the same XY. The stored edit targets are absolute, so writing
            // the column first does not affect them.
            c.Start.X = nx; c.Start.Y = ny;
            if (c.End != null) { c.End.X = nx; c.End.Y = ny; }
            c.WidthM = nw; c.DepthM = nd;
            foreach (var edit in edits)
            {
                edit.S.X = edit.SX; edit.S.Y = edit.SY;
                if (edit.E != null) { edit.E.X = edit.EX; edit.E.Y = edit.EY; }
            }
            return true;
        }
        
        /// <summary>
        /// Returns the stacked columns that must move to (x, y) with size w by d so that c stays
        /// carried, or null if any of them can't. The search runs breadth-first through joints, c
        /// itself is excluded, and nothing is moved here.
        /// </summary>
        public static List<PlacedMember> StackToCarry(PlacementContext ctx, PlacedMember c, double x, double y, double w, double d,
            Func<PlacedMember, bool> locked, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            Vec3 seat = new Vec3(x, y, 0);
            var moved = new List<PlacedMember>();
            var seen = new HashSet<PlacedMember> { c };
            var queue = new Queue<PlacedMember>();
            queue.Enqueue(c);
            while (queue.Count > 0)
            {
                PlacedMember upper = queue.Dequeue();
                // The column list is snapshotted, and seen prevents a column from being examined
                // twice.
                foreach (PlacedMember o in ColumnQueries.Columns(ctx.Members).Where(o => !seen.Contains(o) && PlacementCommon.StackedAtAJoint(o, upper)).ToList())
                {
                    seen.Add(o);
                    // A column already within 0.3 of the seat by Dist2 is left out of the result
                    // and not expanded further.
                    if (StructuralLayoutValidator.Dist2(o.Start,seat) <= 0.3 ) continue;
                    // A single locked column fails the whole stack.
                    if (locked(o)) return null;
                    if (!PlacementRules.SpotOk(ctx, o, x, y, w, d, true) || !TryPlace(ctx, o, x, y, w, d, apply: false, guardCorners: false))
                        return null;
                    // The move is refused if the new pose lowers HiddenShare by more than 0.02, or
                    // if it adds pose problems.
                    if (StructuralLayoutValidator.HiddenShare(o, x, y, w, d, ctx.Walls)
                        < StructuralLayoutValidator.HiddenShare(o, ctx.Walls) - 0.02)
                        return null;
                    if (PlacementRules.PoseProblems(ctx, ColumnQueries.Probe(o, x, y, w, d), stairs, stairInfo, openings)
                        > PlacementRules.PoseProblems(ctx, o, stairs, stairInfo, openings))
                        return null;

                    moved.Add(o);
                    queue.Enqueue(o);
                }
            }
            return moved;
        }
        public static void FlushOntoWalls(PlacedMember p, List<StructuralLayoutValidator.WallFrame> frames,
            List<List<Vec3>> outlines, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, PlacedMember self = null, List<PlacedMember> members = null)
        {
            if (frames == null || frames.Count == 0 || p.Start == null) return;
            // The exterior-column-line skip applies only when both self and members are given.
            List<PlacedMember> otherColumns = self != null && members != null
                ? ColumnQueries.Columns(members).Where(o => o != self).ToList() : null;
            // Two passes are made because a shift against one governing wall can change the offset
            // measured from another.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (StructuralLayoutValidator.WallFrame frame in StructuralLayoutValidator.GoverningWalls(p, frames, outlines))
                {
                    if (otherColumns != null && !frame.IsPerimeter
                        && StructuralLayoutValidator.IsOnExteriorColumnLine(p, frame, otherColumns, walls, outlines))
                        continue;
                    // delta moves the column along the frame normal from its current offset to the
                    // target. Changes under 0.0001 are ignored.
                    double delta = StructuralLayoutValidator.TargetOffsetFromWall(p, frame, walls) - StructuralLayoutValidator.OffsetFromWall(p, frame);
                    if (Math.Abs(delta) < 0.0001) continue;
                    p.Start.X += delta * frame.NX; p.Start.Y += delta * frame.NY;
                    if (p.End != null) { p.End.X += delta * frame.NX; p.End.Y += delta * frame.NY; }
                }
            }
        }
        
        public static void FlushRotated(PlacedMember c, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, IReadOnlyList<List<Vec3>> outlines)
        {
            if (walls == null || c.Start == null || !StructuralLayoutValidator.IsRotated(c)) return;
            double rad = c.RotationDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            // (nx, ny) is the normal to the column's rotated local axis.
            double nx = -sin, ny = cos;
            StructuralLayoutValidator.WallLine? best = null;
            double bestDist = double.MaxValue;
            foreach (StructuralLayoutValidator.WallLine wall in walls)
            {
                if (!StructuralLayoutValidator.IsSkewed(wall) || !StructuralLayoutValidator.WallOnColumnStorey(wall, c)) continue;
                double dirx = wall.B.X - wall.A.X, diry = wall.B.Y - wall.A.Y;
                double len = Math.Sqrt(dirx * dirx + diry * diry);
                // The cross product over the length is the sine of the angle between the wall and
                // the column axis. Walls more than 3 degrees off are skipped.
                if (len < 1e-6 || Math.Abs(cos * diry - sin * dirx) / len > Math.Sin(3 * Math.PI / 180)) continue;
                double d = StructuralLayoutValidator.DistanceFromPointToWall(c.Start, wall);
                // The nearest qualifying wall within half its thickness plus 0.15 is chosen.
                if (d <= wall.ThicknessM / 2 + 0.15 && d < bestDist) { bestDist = d; best = wall; }
            }
            if (best == null) return;
            StructuralLayoutValidator.WallLine line = best.Value;
            double reach = line.ThicknessM / 2 + 0.3;
            Vec3 mid = new Vec3((line.A.X + line.B.X) / 2, (line.A.Y + line.B.Y) / 2, 0);
            bool Inside(double s) => outlines.Any(o => StructuralLayoutValidator.PointInPolygon(new Vec3(mid.X + nx * s, mid.Y + ny * s, 0), o));
            // The sign points toward whichever side of the wall midpoint lies inside an outline,
            // checked 0.3 past the wall face. It defaults to +1 when both or neither side is
            // inside.
            int sign = Inside(reach) && !Inside(-reach) ? 1 : Inside(-reach) && !Inside(reach) ? -1 : 1;
            double pos = (c.Start.X - line.A.X) * nx + (c.Start.Y - line.A.Y) * ny;
            // The target centre offset is sign times max(0, (depth - thickness) / 2). For example,
            // with depth 0.4, thickness 0.2, sign +1 and pos 0.03, the target is 0.1 and delta is
            // 0.07. The column's outer face then meets the wall's face, and the column projects
            // toward the positive side.
            double delta = sign * Math.Max(0, (c.DepthM - line.ThicknessM) / 2) - pos;
            c.Start.X += nx * delta; c.Start.Y += ny * delta;
            if (c.End != null) { c.End.X += nx * delta; c.End.Y += ny * delta; }
        }
    }
}
