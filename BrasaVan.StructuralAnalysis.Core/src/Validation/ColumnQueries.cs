using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Shared queries for the vertical-column placement passes.
    /// </summary>
    internal static class ColumnQueries
    {
        /// <summary>
        /// The shortest column a cut may leave.
        /// </summary>
        private const double MinCutColumnM = 1.0;

        /// <summary>
        /// How far below the current top a cut plane must lie.
        /// </summary>
        private const double MinCutBelowTopM = 0.300001;

        /// <summary>
        /// Tolerance for a cut column still touching a wall frame.
        /// </summary>
        private const double WallAttachToleranceM = 0.05;

        /// <summary>
        /// Drops any column whose Start is null, so callers can read Start freely. End may still be
        /// null.
        /// </summary>
        public static List<PlacedMember> Columns(IReadOnlyList<PlacedMember> m)
            => m.Where(x => x.Type == BrasaVan.StructuralAnalysis.Core.Models.PlacedMemberType.Column && x.Start != null).ToList();

        /// <summary>
        /// A beam needs both ends, unlike a column.
        /// </summary>
        public static List<PlacedMember> Beams(IReadOnlyList<PlacedMember> m)
            => m.Where(x => x.Type == BrasaVan.StructuralAnalysis.Core.Models.PlacedMemberType.Beam && x.Start != null && x.End != null).ToList();

        /// <summary>
        /// Independent of which end is higher. Start.Z 3.0 with End.Z 0.0 gives Top 3.0 and Bottom
        /// 0.0. With End null both return Start.Z. Start must not be null.
        /// </summary>
        public static double Top(PlacedMember c) => c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z);
        public static double Bottom(PlacedMember c) => c.End == null ? c.Start.Z : Math.Min(c.Start.Z, c.End.Z);

        /// <summary>
        /// Cut <paramref name="c"/> back so it ends at the highest slab top
        /// or floor top below its current top where it still stands.
        /// </summary>
        /// <returns>True when the column was cut; <paramref name="level"/> then holds the new top.</returns>
        public static bool TryCutBackTop(PlacedMember c, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> standsThere, out double level)
        {
            // Set first so the out value is assigned on every return. It carries no meaning when
            // the result is false.
            level = 0;
            // Both ends are needed, because SetTop writes into whichever end is higher.
            if (c.Start == null || c.End == null) return false;
            double bottom = Bottom(c), top = Top(c);
            // Candidates are slab elevations (slabs with at least 3 outline points) and floor
            // tops. Each must be at least 1.0 above the bottom and at least 0.300001 below the
            // top, and they are tried highest first so the first accepted cut removes the least.
            // With bottom 0 and top 6, levels 5.8 and 3.0: 5.8 is dropped (above 5.699999) and 3.0
            // is tried.
            foreach (var z in members.Where(m => m.Type == BrasaVan.StructuralAnalysis.Core.Models.PlacedMemberType.Slab && m.Outline != null && m.Outline.Count >= 3)
                                     .Select(s => s.ElevationZ)
                         .Concat((floors ?? Array.Empty<BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.FloorFootprint>())
                         .Where(f => f.Outline != null && f.Outline.Count >= 3).Select(f => f.TopZ))
                         .Where(z => z >= bottom + MinCutColumnM && z <= top - MinCutBelowTopM)
                         .Distinct()
                         .OrderByDescending(z => z))
            {
                // The trial top is set on the clone. c's own top is set only once the checks below
                // pass.
                var probe = c.Clone();
                SetTop(probe, z);
                // A level where the column would not stand is skipped, and the next lower level is
                // tried.
                if (!standsThere(probe)) continue;
                // Cutting the shaft back off a flush column must not take
                // the flush off it: a cut that leaves the footprint
                // touching no wall frame at all is refused.
                if (walls != null && walls.Count > 0
                    && !StructuralLayoutValidator.ColumnStandsInAWall(probe, walls, WallAttachToleranceM)) return false;
                // Reached only when the probe stands and, if walls were given, still touches one.
                // A wall miss above returns at once without trying any lower level.
                SetTop(c, z);
                level = z;
                return true;
            }
            // No candidate level, or none where the column stands. c is left as it was.
            return false;
        }

        /// <summary>
        /// When both ends are at the same height, End is the one written. End must not be null.
        /// </summary>
        private static void SetTop(PlacedMember c, double z)
        {
            if (c.End.Z >= c.Start.Z) c.End.Z = z; else c.Start.Z = z;
        }

        /// <summary>
        /// A scratch column at (x,y) carrying <paramref name="c"/>'s own
        /// footprint and base.
        /// </summary>
        public static PlacedMember Probe(PlacedMember c, double x, double y)
            => Probe(c, x, y, c.WidthM, c.DepthM);

        /// <summary>
        /// Only type, size and the two end points are set on the new column. Both Z values come
        /// from c, and a null End stays null.
        /// </summary>
        public static PlacedMember Probe(PlacedMember c, double x, double y, double w, double d)
            => new BrasaVan.StructuralAnalysis.Core.Models.PlacedMember
            {
                Type = BrasaVan.StructuralAnalysis.Core.Models.PlacedMemberType.Column, WidthM = w, DepthM = d,
                Start = new Vec3(x, y, c.Start.Z),
                End = c.End == null ? null : new Vec3(x, y, c.End.Z),
            };
    }
}
