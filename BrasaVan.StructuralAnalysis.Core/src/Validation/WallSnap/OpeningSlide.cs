/*
 * Moves columns along their wall so they no longer stand in an opening. For each positioned
 * column, the walls from GoverningWalls are tried in order until one slide succeeds. On a given
 * wall, the openings on the column's storey near that wall are collected, and the first one the
 * column overlaps along the wall becomes the blocker. The column is then placed flush against the
 * blocker's near edge, or failing that its far edge. A candidate position is rejected if it
 * overlaps any opening on that wall, leaves the wall's thickness, or overlaps another column on
 * the same level.
 */
using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.WallSnap
{
    internal static class OpeningSlide
    {
        private const double OpeningOnWallReachM = 0.3;

        public static void Apply(List<PlacedMember> columns, List<StructuralLayoutValidator.WallFrame> frames,
            List<List<Vec3>> outlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            Dictionary<PlacedMember, string> reasons, ColumnWallSnapper.Diagnostics diagnostics)
        {
            if (openings == null || openings.Count == 0) return;

            foreach (var c in columns)
            {
                if (c.Start is null) continue;
                foreach (var f in StructuralLayoutValidator.GoverningWalls(c, frames, outlines))
                {
                    if (TrySlideAlong(c, f, openings, columns, reasons, diagnostics)) break;
                }
            }
        }

        private static bool TrySlideAlong(PlacedMember c, StructuralLayoutValidator.WallFrame f,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            List<PlacedMember> columns, Dictionary<PlacedMember, string> reasons,
            ColumnWallSnapper.Diagnostics diagnostics)
        {
            double dirX = f.Wall.B.X - f.Wall.A.X;
            double dirY = f.Wall.B.Y - f.Wall.A.Y;
            double dirLen = Math.Sqrt(dirX * dirX + dirY * dirY);
            if (dirLen < 1e-9) return false;
            // Unit tangent along the wall, used to measure positions along it.
            double tx = dirX / dirLen, ty = dirY / dirLen;

            var onWall = OpeningsOnWall(c, f, openings);
            if (onWall.Count == 0) return false;

            double halfC = StructuralLayoutValidator.ColumnHalfExtent(c, tx, ty);

            // True when the column's span along the wall overlaps the opening by more than 1e-6 m;
            // edges that exactly touch return false.
            bool Clear(StructuralLayoutValidator.WallOpening o, Vec3 p)
                => o.WidthM * 0.5 + halfC - Math.Abs((p.X - o.Centre.X) * tx + (p.Y - o.Centre.Y) * ty) > 1e-6;

            int blockerIdx = onWall.FindIndex(o => Clear(o, c.Start));
            if (blockerIdx < 0) return false;
            var blocker = onWall[blockerIdx];

            // Centre distance at which the column's face just meets the opening's edge. A 0.9 m
            // opening and a 0.15 m half extent give 0.6 m, so a column 0.2 m past the centre is
            // placed 0.6 m past it.
            double reach = blocker.WidthM * 0.5 + halfC;
            // A column exactly at the opening centre tries the positive tangent direction first.
            int side = (c.Start.X - blocker.Centre.X) * tx + (c.Start.Y - blocker.Centre.Y) * ty >= 0 ? 1 : -1;

            foreach (double s in new[] { side, -side })
            {
                double nx = blocker.Centre.X + s * reach * tx;
                double ny = blocker.Centre.Y + s * reach * ty;
                var candidate = new Vec3(nx, ny, c.Start.Z);

                // Checking every opening on the wall, not just the blocker, keeps the column from
                // landing in a neighbouring opening.
                if (onWall.Exists(o => Clear(o, candidate))) continue;
                if (StructuralLayoutValidator.DistanceFromPointToWall(candidate, f.Wall) > f.Wall.ThicknessM * 0.5 + 1e-6) continue;
                if (HitsColumn(c, nx, ny, columns)) continue;

                SnapCommon.MoveColumn(c, nx - c.Start.X, ny - c.Start.Y);
                diagnostics.ColumnsSlidClearOfOpenings++;
                // An existing reason is kept, with a space before the new sentence; the distance
                // printed is reach, measured from the opening centre.
                reasons[c] = (reasons.TryGetValue(c, out string prev) && prev.Length > 0 ? prev + " " : "") +
                             "Slid " + StructuralLayoutValidator.F(reach) + " m along its wall to clear a " + blocker.Kind + " centred at (" +
                             StructuralLayoutValidator.F(blocker.Centre.X) + ", " + StructuralLayoutValidator.F(blocker.Centre.Y) + ").";
                return true;
            }

            return false;
        }

        private static List<StructuralLayoutValidator.WallOpening> OpeningsOnWall(PlacedMember c, StructuralLayoutValidator.WallFrame f,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            var onWall = new List<StructuralLayoutValidator.WallOpening>();
            foreach (var o in openings)
            {
                // Openings narrower than 0.1 mm, on another storey, or whose centre lies more than
                // half the wall thickness plus 0.3 m from the wall are ignored.
                if (o.WidthM <= 1e-4) continue;
                if (!StructuralLayoutValidator.OpeningOnColumnStorey(o, c)) continue;
                if (StructuralLayoutValidator.DistanceFromPointToWall(o.Centre, f.Wall) > f.Wall.ThicknessM * 0.5 + OpeningOnWallReachM) continue;
                onWall.Add(o);
            }
            return onWall;
        }

        private static bool HitsColumn(PlacedMember c, double x, double y, List<PlacedMember> columns)
        {
            foreach (var other in columns)
            {
                if (ReferenceEquals(other, c) || other.Start is null) continue;
                if (Math.Abs(other.Start.Z - c.Start.Z) > 1e-3) continue;
                // Overlap is tested with the column at the candidate position and a near-zero
                // tolerance.
                if (StructuralLayoutValidator.ColumnsOverlap(c, x, y, other, 1e-9)) return true;
            }
            return false;
        }
    }
}
