using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs
{
    // Where two slabs of one level meet edge to edge, and whether a beam or bearing wall carries
    // that joint.
    internal static class SlabJoints
    {
        private const double LevelToleranceM = 0.3;   // slabs this close in height share a level
        private const double LineToleranceM = 0.05;   // edges this close run on one line
        private const double MinJointM = 0.1;         // shorter shared runs are corners, not joints

        public static List<SlabThickness.Joint> Find(IReadOnlyList<PlacedMember> slabs, IEnumerable<PlacedMember>? beams,
            IEnumerable<PlacedMember>? columns, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        {
            var joints = new List<SlabThickness.Joint>();
            if (slabs == null) return joints;
            var beamList = (beams ?? Enumerable.Empty<PlacedMember>()).ToList();
            var valid = slabs.Where(s => s?.Outline != null && s.Outline.Count >= 3).ToList();
            for (int i = 0; i < valid.Count; i++)
                for (int j = i + 1; j < valid.Count; j++)
                {
                    var a = valid[i];
                    var b = valid[j];
                    if (Math.Abs(a.ElevationZ - b.ElevationZ) > LevelToleranceM) continue;
                    foreach (var (from, to) in SharedRuns(a.Outline, b.Outline))
                        joints.Add(new SlabThickness.Joint
                        {
                            A = a, B = b, From = from, To = to,
                            OnBeam = StructuralLayoutValidator.SlabEdgeCarried(a, from, to, beamList, walls)
                        });
                }
            return joints;
        }

        // The stretches where an edge of one outline lies on an edge of the other.
        private static IEnumerable<(Vec3 From, Vec3 To)> SharedRuns(IReadOnlyList<Vec3> p, IReadOnlyList<Vec3> q)
        {
            for (int i = 0; i < p.Count; i++)
            {
                var a0 = p[i];
                var a1 = p[(i + 1) % p.Count];
                double len = StructuralLayoutValidator.Dist2(a0, a1);
                if (len < MinJointM) continue;
                double ux = (a1.X - a0.X) / len, uy = (a1.Y - a0.Y) / len;
                for (int k = 0; k < q.Count; k++)
                {
                    var b0 = q[k];
                    var b1 = q[(k + 1) % q.Count];
                    // Both ends of the other edge must lie on this edge's line.
                    if (Math.Abs((b0.X - a0.X) * uy - (b0.Y - a0.Y) * ux) > LineToleranceM
                        || Math.Abs((b1.X - a0.X) * uy - (b1.Y - a0.Y) * ux) > LineToleranceM) continue;
                    double t0 = (b0.X - a0.X) * ux + (b0.Y - a0.Y) * uy;
                    double t1 = (b1.X - a0.X) * ux + (b1.Y - a0.Y) * uy;
                    double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(len, Math.Max(t0, t1));
                    if (hi - lo < MinJointM) continue;
                    yield return (new Vec3(a0.X + ux * lo, a0.Y + uy * lo, a0.Z), new Vec3(a0.X + ux * hi, a0.Y + uy * hi, a0.Z));
                }
            }
        }
    }
}
