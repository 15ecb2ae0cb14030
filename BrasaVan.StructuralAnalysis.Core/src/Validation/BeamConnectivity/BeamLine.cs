using System;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    /// <summary>
    /// Axis coordinates of an axis-aligned beam: which way it runs, where that
    /// line is in the other horizontal direction, and its end points along it.
    /// </summary>
    internal readonly struct BeamLine
    {
        public readonly bool AlongX;

        /// <summary>The ACROSS coordinate: y for an x-beam, x for a y-beam.</summary>
        public readonly double Cross;

        /// <summary>Low and high end along the axis (x for an x-beam, y otherwise).</summary>
        public readonly double Lo, Hi;

        /// <summary>Mean Z of the two ends.</summary>
        public readonly double Z;

        public BeamLine(PlacedMember beam)
        {
            // Ties, including a 45° or zero-length beam, count as running along X.
            AlongX = Math.Abs(beam.End.Y - beam.Start.Y) <=
                     Math.Abs(beam.End.X - beam.Start.X);
            // Mean of both ends' across coordinates, so a slightly skewed beam gets its midline.
            Cross = AlongX ? (beam.Start.Y + beam.End.Y) * 0.5
                           : (beam.Start.X + beam.End.X) * 0.5;
            double p = AlongX ? beam.Start.X : beam.Start.Y;
            double q = AlongX ? beam.End.X : beam.End.Y;
            Lo = Math.Min(p, q);
            Hi = Math.Max(p, q);
            Z = (beam.Start.Z + beam.End.Z) * 0.5;
        }

        /// <summary>
        /// Extent along the axis only; the offset across and Z are ignored.
        /// </summary>
        public double Length => Hi - Lo;

        /// <summary>The point at an along-coordinate, at this beam's Z.</summary>
        public Vec3 At(double along) =>
            AlongX ? new Vec3(along, Cross, Z) : new Vec3(Cross, along, Z);

        /// <summary>Rewrite the two end points to span the given along range,
        /// keeping each end's own Z.</summary>
        public void SetSpan(PlacedMember beam, double lo, double hi)
        {
            // Start always takes lo and End hi, whatever order the ends had. Each keeps its own Z
            // rather than the mean Z from At.
            var a = At(lo);
            var b = At(hi);
            beam.Start = new Vec3(a.X, a.Y, beam.Start.Z);
            beam.End = new Vec3(b.X, b.Y, beam.End.Z);
        }

        public void SetCross(PlacedMember beam, double cross)
        {
            // Writes into the existing end points. Cross, Lo and Hi of this value are not updated
            // and describe the old line afterwards.
            if (AlongX)
            {
                beam.Start.Y = cross;
                beam.End.Y = cross;
            }
            else
            {
                beam.Start.X = cross;
                beam.End.X = cross;
            }
        }

        /// <summary>A new beam with the same tag, section, material and reason,
        /// spanning a different stretch of this same axis.</summary>
        public PlacedMember Part(PlacedMember beam, double lo, double hi)
        {
            // Only the listed properties carry over, and both ends lie on this line's Cross.
            var a = At(lo);
            var b = At(hi);
            return new PlacedMember
            {
                Type = PlacedMemberType.Beam,
                Tag = beam.Tag,
                Start = new Vec3(a.X, a.Y, beam.Start.Z),
                End = new Vec3(b.X, b.Y, beam.End.Z),
                WidthM = beam.WidthM,
                DepthM = beam.DepthM,
                SizeM = beam.SizeM,
                Material = beam.Material,
                Reason = beam.Reason,
            };
        }
    }
}
