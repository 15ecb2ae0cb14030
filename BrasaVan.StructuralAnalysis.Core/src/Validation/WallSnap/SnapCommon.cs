/*
 * Translates a column in plan, shifting its start and, when present, its end by the same X and Y
 * offsets while leaving Z unchanged.
 */
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.WallSnap
{
    internal static class SnapCommon
    {
        public const double NegligibleShiftM = 1e-4;

        public static void MoveColumn(PlacedMember c, double dx, double dy)
        {
            c.Start.X += dx;
            c.Start.Y += dy;
            if (c.End is not null)
            {
                c.End.X += dx;
                c.End.Y += dy;
            }
        }
    }
}
