using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Columns for the ends a wall meets the rest of the layout at (Stage 2 §3a).
    /// </summary>
    internal static class WallEndColumns
    {
        // Walls meeting at less than this angle count as running on one line, not crossing.
        private const double MinCrossingAngleDeg = 60;

        /// <summary>
        /// Places a new column at a wall end whose column satisfies a constraint.
        /// </summary>
        public static PlacedMember TryAddAtWallEnd(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, double minSpacingM, double endX, double endY, double ux, double uy, double baseZ, double topZ, double w, double d, string tag, string reason, double rotationDeg)
        {
            // With no walls there is no end to meet, so null is returned.
            if (walls == null || walls.Count == 0) return null;
            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM);

            // Both orientations are tried for an unrotated column; the one hiding most
            // of it in the walls wins.
            PlacedMember best = null;
            double bestShare = -1;
            // A rotated column keeps its given sides. Distinct drops the swapped pair of a square
            // one, so 0.4 × 0.4 is tried once while 0.3 × 0.6 is tried as 0.3 × 0.6 and 0.6 × 0.3.
            foreach (var s in (rotationDeg != 0 ? new[] { (w, d) } : new[] { (w, d), (d, w) }).Distinct())
            { var cw = s.Item1; var cd = s.Item2;
                PlacedMember p = AtWallEnd(ctx, endX, endY, ux, uy, baseZ, topZ, cw, cd, rotationDeg);

                // `true`: this is where §3a deliberately meets its wall — the one place a
                // column may end up touching one.
                if (!PlacementRules.NewColumnFits(ctx, p, stairs, stairInfo, true)) continue;
                double share = StructuralLayoutValidator.HiddenShare(p, ctx.Walls);
                // bestShare starts at -1, so the first fitting candidate is taken even at zero
                // share. A later one must beat it by more than 1e-6, so ties keep (w, d).
                if (share > bestShare + 1e-6) { bestShare = share; best = p; }
            }
            if (best == null) return null;
            Add(members, best, tag, reason, Math.Max(best.WidthM, best.DepthM));
            return best;
        }

        /// <summary>
        /// Places it where its square meets the wall's end exactly.
        /// </summary>
        private static PlacedMember AtWallEnd(PlacementContext ctx, double endX, double endY, double ux, double uy, double baseZ, double topZ, double cw, double cd, double rotationDeg)
        {
            PlacedMember p = new PlacedMember { Type = PlacedMemberType.Column, WidthM = cw, DepthM = cd, RotationDeg = rotationDeg };
            double h = StructuralLayoutValidator.ColumnHalfExtent(p, ux, uy);
            // The centre sits h along (ux, uy) past the end, so the column's back face lies on the
            // end. For example, end (0, 0), u = (1, 0) and h = 0.2 give centre (0.2, 0).
            double x = endX + ux * h, y = endY + uy * h;
            p.Start = new Vec3(x, y, baseZ); p.End = new Vec3(x, y, topZ);

            // A rotated column is flushed along its own frame; afterwards it is pulled
            // back to the wall end if the flush slid it along the wall.
            if (rotationDeg == 0) ColumnMover.FlushOntoWalls(p, ctx.Frames, ctx.Outlines, ctx.Walls);
            else ColumnMover.FlushRotated(p, ctx.Walls, ctx.Outlines);
            double along = (p.Start.X - endX) * ux + (p.Start.Y - endY) * uy;
            // The flushed centre should still be h from the end along (ux, uy). Up to 5 cm of
            // slide is kept. Beyond that only the along-wall part is undone, so with along 0.35
            // and h 0.2 it moves back 0.15.
            if (Math.Abs(along - h) > 0.05)
            {
                p.Start.X += (h - along) * ux; p.Start.Y += (h - along) * uy;
                p.End.X = p.Start.X; p.End.Y = p.Start.Y;
            }
            return p;
        }

        /// <summary>
        /// Places it against another wall its walls cross just short of their ends.
        /// </summary>
        public static PlacedMember TryAddInCrossingWall(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, double minSpacingM, StructuralLayoutValidator.WallLine own, Vec3 end, double baseZ, double topZ, double w, double d, string tag, string reason)
        {
            if (walls == null || walls.Count == 0) return null;
            var ctx = PlacementContext.Create(members, walls, realFloorOutlines, openings, minSpacingM);

            double ownAngle = StructuralLayoutValidator.AngleDeg(own.A, own.B);
            double thick = Math.Max(w, d);            // long side along the other wall
            double span = Math.Min(w, d);             // face exposed in this room
            // The storey a column of this height at this spot has, used to tell which
            // walls stand on it.
            var storey = new PlacedMember
            {
                Type = PlacedMemberType.Column,
                Start = new Vec3(end.X, end.Y, baseZ),
                End = new Vec3(end.X, end.Y, topZ),
            };

            foreach (var cand in walls)
            {
                if (!Crosses(cand, own, ownAngle, end, storey)) continue;

                // Crosses rejects walls shorter than 0.6, so cl is not zero and (tx, ty) is the
                // crossing wall's unit direction.
                double cl = StructuralLayoutValidator.Dist2(cand.A, cand.B);
                double tx = (cand.B.X - cand.A.X) / cl, ty = (cand.B.Y - cand.A.Y) / cl;
                // Which plan axis the crossing wall mainly runs along.
                bool xAxis = Math.Abs(tx) > Math.Abs(ty);
                // This is where the bend projects onto the crossing wall, measured from A; every
                // slide is an offset from here.
                double along = (end.X - cand.A.X) * tx + (end.Y - cand.A.Y) * ty;

                // Slide the column along the crossing wall, nearest spot first, until it
                // still covers the bend and fits.
                foreach (double shift in SlidesNearestFirst(thick))
                {
                    double s = along + shift;
                    // The centre must stay on the crossing wall's segment.
                    if (s < 0 || s > cl) continue;
                    double lw = xAxis ? thick : span, ld = xAxis ? span : thick;

                    var p = new PlacedMember
                    {
                        Type = PlacedMemberType.Column, WidthM = lw, DepthM = ld,
                        Start = new Vec3(cand.A.X + tx * s, cand.A.Y + ty * s, baseZ),
                        End = new Vec3(cand.A.X + tx * s, cand.A.Y + ty * s, topZ),
                    };

                    // Push the column flush against the wall's solids.
                    ColumnMover.FlushOntoWalls(p, ctx.Frames, ctx.Outlines, ctx.Walls);

                    // Undo any movement along the wall the flush introduced; the column
                    // keeps the slide.
                    double slackAlong = (p.Start.X - cand.A.X) * tx + (p.Start.Y - cand.A.Y) * ty - s;
                    // Only the along-wall part of the flush is removed, so the push across the
                    // wall stays and the centre is back at s.
                    p.Start.X -= tx * slackAlong; p.Start.Y -= ty * slackAlong;
                    p.End.X = p.Start.X; p.End.Y = p.Start.Y;

                    if (!StructuralLayoutValidator.PointInColumn(p, end, 0.05)) continue;     // walked away from its own bend
                    if (!PlacementRules.NewColumnFits(ctx, p, stairs, stairInfo, true)) continue;  // `true`: its own bend is where it meets its wall
                    Add(members, p, tag, reason, thick);
                    return p;
                }
            }
            return null;
        }

        // One wall at a bend, among the walls the column at the bend might belong to.
        //
        // It must be another, unskewed wall on the column's storey, meet the own wall
        // at a real angle, be longer than a crumb, and pass the bend within the two
        // half-thicknesses of the walls it joins.
        private static bool Crosses(StructuralLayoutValidator.WallLine x, StructuralLayoutValidator.WallLine own, double ownAngle, Vec3 end, PlacedMember storey)
        {
            if (x.Equals(own) || StructuralLayoutValidator.IsSkewed(x) || !StructuralLayoutValidator.WallOnColumnStorey(x, storey)) return false;
            if (StructuralLayoutValidator.AngleBetweenDeg(StructuralLayoutValidator.AngleDeg(x.A, x.B), ownAngle) < MinCrossingAngleDeg) return false;
            if (StructuralLayoutValidator.Dist2(x.A, x.B) < 0.6) return false;   // a crumb is no bend (§3a.7)
            // Walls 0.2 and 0.3 thick accept the bend up to 0.25 + 0.05 = 0.30 from the other
            // wall's line.
            return StructuralLayoutValidator.DistanceToSegment(end, x.A, x.B) <= (x.ThicknessM + own.ThicknessM) * 0.5 + 0.05;
        }

        /// <summary>
        /// Offsets run from -reach to +reach in 0.05 steps, ordered by size, and the stable sort
        /// puts -0.05 before +0.05. Reach 0.6 gives 25 offsets; reach 0.33 rounds to ±0.35.
        /// </summary>
        private static IEnumerable<double> SlidesNearestFirst(double reach) => Enumerable.Range(0, 2 * (int)System.Math.Round(reach / 0.05) + 1).Select(i => (i - System.Math.Round(reach / 0.05)) * 0.05).OrderBy(System.Math.Abs);

        private static void Add(List<PlacedMember> members, PlacedMember p, string tag, string reason, double size)
        {
            // This sets the tag, unique among members, along with size, material and reason on p
            // before appending it.
            p.Tag = PlacementCommon.UniqueColumnTag(members, tag);
            p.SizeM = size;
            p.Material = "concrete";
            p.Reason = reason;
            members.Add(p);
        }
    }
}
