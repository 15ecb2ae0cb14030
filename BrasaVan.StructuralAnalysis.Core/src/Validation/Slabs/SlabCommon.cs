using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs
{
    // The small helpers every slab step shares: names, rounding, lengths and support lines.
    internal static class SlabCommon
    {
        /// <summary>A beam or load-bearing wall line a slab can bear on, and what it is.</summary>
        internal sealed record SupportLine(Vec3 A, Vec3 B, string What);

        /// <summary>Plan area of a slab's outline, m².</summary>
        internal static double Area(PlacedMember slab) =>
            slab?.Outline == null || slab.Outline.Count < 3 ? 0 : Math.Abs(StructuralLayoutValidator.SignedArea(slab.Outline));

        /// <summary>
        /// An automatic beam depth: the span over the divisor, rounded up to 50 mm, never below
        /// the minimum.
        /// </summary>
        internal static double AutoBeamDepthM(double spanM, double divisor, double minDepthM) =>
            Math.Max(minDepthM, Math.Round(Math.Ceiling(spanM / divisor / 0.05 - 1e-9) * 0.05, 3));

        internal static string F(double d) => StructuralLayoutValidator.F(d);

        internal static double R(double v) => Math.Round(v, 3);

        /// <summary>Metres to whole millimetres, invariant culture: 0.15 gives "150".</summary>
        internal static string Mm(double m) => Math.Round(m * 1000.0).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>3D length between two points.</summary>
        internal static double Len(Vec3 a, Vec3 b) =>
            Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));

        /// <summary>Plan (XY) distance between two points.</summary>
        internal static double PlanDistance(Vec3 a, Vec3 b) => StructuralLayoutValidator.Dist2(a, b);

        /// <summary>A plan point as "(x, y)".</summary>
        internal static string Pt(Vec3 p) => $"({F(p.X)}, {F(p.Y)})";

        /// <summary>+1 for a counter-clockwise outline, −1 for a clockwise one.</summary>
        internal static double Orientation(IReadOnlyList<Vec3> outline) =>
            StructuralLayoutValidator.SignedArea(outline) >= 0 ? 1.0 : -1.0;

        /// <summary>
        /// The support lines at level z: beams starting within 0.3 m of it and structural walls
        /// reaching up to it.
        /// </summary>
        internal static List<SupportLine> SupportsAt(double z, IEnumerable<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            var lines = beams.Where(b => b.Start != null && b.End != null && Math.Abs(b.Start.Z - z) <= 0.3)
                .Select(b => new SupportLine(b.Start, b.End, "beam " + TypedTag(b))).ToList();
            if (walls != null)
                lines.AddRange(walls.Where(w => w.IsStructural && StructuralLayoutValidator.WallReachesUpTo(w, z))
                    .Select(w => new SupportLine(w.A, w.B, "a load-bearing wall")));
            return lines;
        }

        /// <summary>A slab's id, or "slab" when it has none.</summary>
        internal static string Tag(PlacedMember m) => string.IsNullOrWhiteSpace(m.Tag) ? "slab" : m.Tag;

        /// <summary>A member's id when it has one, its type when it stays anonymous.</summary>
        internal static string TypedTag(PlacedMember m) => StructuralLayoutValidator.Tag(m);
    }
}
