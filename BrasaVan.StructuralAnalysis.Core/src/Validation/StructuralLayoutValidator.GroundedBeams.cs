using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static partial class StructuralLayoutValidator
    {
        /// <summary>Plan distance from a point to a closed polygon: 0 inside it, else to its nearest edge.</summary>
        internal static double DistToPoly(Vec3 p, IReadOnlyList<Vec3> poly) =>
            PointInPolygon(p, poly) ? 0 : DistanceToPolygonEdge(p, poly);

        /// <summary>Plan cross product of (b − a) and (c − a): positive when c lies left of a→b.</summary>
        internal static double Cross(Vec3 a, Vec3 b, Vec3 c) =>
            (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        /// <summary>The turn a→b→c makes: positive counter-clockwise, negative clockwise, 0 straight.</summary>
        internal static double Turn(Vec3 a, Vec3 b, Vec3 c) => Cross(a, b, c);

        internal static double DistanceToSegment(double x, double y, Vec3 a, Vec3 b) =>
            DistanceToSegment(new Vec3(x, y, 0), a, b);

        internal static bool PointInPolygon(double x, double y, IReadOnlyList<Vec3> poly) =>
            PointInPolygon(new Vec3(x, y, 0), poly);

        /// <summary>
        /// The beams whose load reaches the ground: both ends on a column or wall (or a cantilever
        /// root), on a grounded beam, or overhanging a grounded support. The set grows until no
        /// beam joins it, so beams that only carry each other stay out.
        /// </summary>
        internal static HashSet<PlacedMember> GroundedBeams(IEnumerable<PlacedMember> beams, IEnumerable<PlacedMember> columns,
            IReadOnlyList<WallLine> walls, double tolM = DefaultToleranceM)
        {
            var list = beams.Where(b => b.Start != null && b.End != null).ToList();
            var cols = columns.ToList();
            var grounded = new HashSet<PlacedMember>();
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var b in list)
                {
                    if (grounded.Contains(b)) continue;
                    bool Carried(Vec3 pt) => EndOnVerticalSupport(pt, cols, walls, tolM)
                        || CantileverTip(b, pt, cols, walls, tolM)
                        || list.Any(o => grounded.Contains(o) && BeamCarriesBeamEnd(o, b, pt, tolM))
                        || OverhangsGroundedSupport(b, pt, list, grounded, cols, tolM);
                    if (!Carried(b.Start) || !Carried(b.End)) continue;
                    grounded.Add(b);
                    changed = true;
                }
            }
            return grounded;
        }

        /// <summary>
        /// Whether the end of <paramref name="b"/> at <paramref name="pt"/> overhangs a grounded
        /// support: within a cantilever's reach of the end, the beam passes over a column or rests
        /// on a grounded beam.
        /// </summary>
        internal static bool OverhangsGroundedSupport(PlacedMember b, Vec3 pt, IEnumerable<PlacedMember> beams,
            ICollection<PlacedMember> grounded, IEnumerable<PlacedMember> columns, double tolM)
        {
            if (b.Start == null || b.End == null) return false;
            Vec3 other = Dist2(pt, b.Start) <= Dist2(pt, b.End) ? b.End : b.Start;
            double len = Dist2(pt, other);
            if (len < 1e-9) return false;
            double reach = Math.Min(len, MaxCantileverBeamM);
            for (double d = tolM * 2; d <= reach + 1e-9; d += 0.05)
            {
                double t = d / len;
                var q = new Vec3(pt.X + (other.X - pt.X) * t, pt.Y + (other.Y - pt.Y) * t, pt.Z + (other.Z - pt.Z) * t);
                if (columns.Any(c => c.Type == PlacedMemberType.Column && ColumnCarriesBeamEnd(c, q, tolM))
                    || beams.Any(o => grounded.Contains(o) && BeamCarriesBeamEnd(o, b, q, tolM)))
                    return true;
            }
            return false;
        }
    }
}
