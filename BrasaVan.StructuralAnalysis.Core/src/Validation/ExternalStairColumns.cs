using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    // Removes the column at every outside corner of a staircase that sticks out past the building,
    // where no column belongs.
    //
    // A staircase corner that sits outside the floor can pick up a column of its own, and that
    // column stands outside the building.  It is removed: every column the plan is drawn with
    // stands on the floor within its walls.
    //
    // A corner sits outside the floor when StructuralLayoutValidator.StairCornerIsOutside says so
    // against the floor's outlines.
    public static class ExternalStairColumns
    {
        public sealed class Removal
        {
            public string Member { get; set; } = "";
            public double X { get; set; }
            public double Y { get; set; }
            public string Reason { get; set; } = "";
        }

        // stairFootprints: one entry per staircase — its corners.
        // realFloorOutlines: the floor's real outlines, if the building has them — see
        // StructuralLayoutValidator.CombineOutlines.
        // keep: columns to leave in place whatever their corner says.
        public static List<Removal> Remove(List<PlacedMember> members, IReadOnlyList<List<Vec3>>? stairFootprints,
            IReadOnlyList<List<Vec3>>? realFloorOutlines, ICollection<PlacedMember>? keep = null)
        {
            var removed = new List<Removal>();
            // Without members or staircases there is nothing to remove.
            if (members == null || stairFootprints == null || stairFootprints.Count == 0) return removed;

            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            var outlines = StructuralLayoutValidator.CombineOutlines(slabs, realFloorOutlines);
            // With no floor outline, no corner can be judged outside, so nothing is removed.
            if (outlines.Count == 0) return removed;

            for (var i = 0; i < stairFootprints.Count; i++)
            {
                var footprint = stairFootprints[i];
                if (footprint == null || footprint.Count == 0) continue;

                // The staircase number is 1-based, so the report reads "Staircase 1" for the first
                // footprint.
                RemoveAtOutsideCorners(members, footprint, i + 1, outlines, keep, removed);
            }
            return removed;
        }

        // At each corner of the staircase that sits outside the floor, the columns there that are
        // themselves outside the floor are removed.  Whether the staircase counts as an external
        // stair (see StructuralLayoutValidator.IsExternalStair) only changes the reason reported.
        private static void RemoveAtOutsideCorners(
            List<PlacedMember> members, List<Vec3> corners, int stairIndex,
            List<List<Vec3>> outlines, ICollection<PlacedMember>? keep, List<Removal> removed)
        {
            // This is computed once per staircase and used only in the reason text.
            var external = StructuralLayoutValidator.IsExternalStair(corners, outlines);

            foreach (var corner in corners.Where(k => StructuralLayoutValidator.StairCornerIsOutside(k, outlines)))
            {
                foreach (var column in ColumnsOutsideAt(members, corner, outlines, keep))
                {
                    // Removal edits the caller's list in place. The candidates were copied with
                    // ToList first, so a column removed at one corner is not found, or reported,
                    // again at a later one.
                    members.Remove(column);
                    removed.Add(new Removal
                    {
                        Member = string.IsNullOrWhiteSpace(column.Tag) ? "column" : column.Tag!,
                        X = Math.Round(column.Start!.X, 4),
                        Y = Math.Round(column.Start.Y, 4),
                        Reason = Reason(stairIndex, external, corner),
                    });
                }
            }
        }

        // A column is "at" a staircase corner when its start is within 1 m of the corner's point,
        // and it is only taken when its own start is outside the floor too.
        private static List<PlacedMember> ColumnsOutsideAt(List<PlacedMember> members, Vec3 corner,
            List<List<Vec3>> outlines, ICollection<PlacedMember>? keep)
            => members
                .Where(c => c.Type == PlacedMemberType.Column
                            && c.Start != null
                            && (keep == null || !keep.Contains(c))
                            && StructuralLayoutValidator.Dist2(c.Start, corner) <= 1.0
                            && StructuralLayoutValidator.StairCornerIsOutside(c.Start, outlines))
                .ToList();

        private static string Reason(int stairIndex, bool external, Vec3 corner)
            => (external
                    ? $"Staircase {stairIndex} is an external stair (two or more corners outside the building envelope); "
                    : $"Staircase {stairIndex}'s corner is outside the building envelope; ")
               + $"no column is placed at its outside corner ({corner.X:0.###}, {corner.Y:0.###}).";
    }
}
