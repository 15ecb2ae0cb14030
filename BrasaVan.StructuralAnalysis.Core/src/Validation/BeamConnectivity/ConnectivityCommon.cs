/*
 * Shared filters, tolerances and plan geometry for the beam connectivity passes. It picks beams
 * and columns out of a member list, counts supported ends and ranks two beams against each other.
 * It also intersects a plan line with a segment and repeats a pair edit until a pass changes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    internal static class ConnectivityCommon
    {
        public const double Tol = 0.05;
        public const double LineTol = 0.1;
        public const double LevelTol = 0.05;
        public const double MinPartM = 0.3;
        /// <summary>
        /// Caps UntilNoPairChanges at 200 passes, so a pair edit that keeps reporting a change
        /// still ends.
        /// </summary>
        private const int MaxPasses = 200;

        public static List<PlacedMember> Beams(List<PlacedMember> members)
        {
            return members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
        }

        public static List<PlacedMember> Columns(List<PlacedMember> members)
        {
            return members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
        }

        public static bool OnAxis(PlacedMember beam)
        {
            bool vertical;
            double constA, lo, hi;
            return StructuralLayoutValidator.TryAxis(beam, out vertical, out constA, out lo, out hi);
        }

        public static double MidZ(PlacedMember beam) => (beam.Start.Z + beam.End.Z) * 0.5;

        public static string Tag(PlacedMember member) => string.IsNullOrWhiteSpace(member.Tag) ? "beam" : member.Tag;

        public static double R(double value) => Math.Round(value, 3);

        public static void UntilNoPairChanges(
            List<PlacedMember> members,
            Func<PlacedMember, PlacedMember, List<PlacedMember>, List<PlacedMember>, bool> changePair)
        {
            // Each pass rebuilds the lists, scans pairs i<j and stops at the first pair whose
            // changePair returns true, then starts again; it returns once a whole pass changes
            // nothing.
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                bool anyChange = false;
                var beams = Beams(members);
                var columns = Columns(members);

                for (int i = 0; i < beams.Count && !anyChange; i++)
                    for (int j = i + 1; j < beams.Count && !anyChange; j++)
                        anyChange = changePair(beams[i], beams[j], beams, columns);

                if (!anyChange) return;
            }
        }

        public static int SupportedEnds(
            Vec3 a,
            Vec3 b,
            List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls) =>
            (StructuralLayoutValidator.EndOnVerticalSupport(a, columns, walls, Tol) ? 1 : 0)
            + (StructuralLayoutValidator.EndOnVerticalSupport(b, columns, walls, Tol) ? 1 : 0);

        /// <summary>
        /// More supported ends wins, then the deeper beam when depths differ by over 1e-6, then the
        /// shorter or equal length, so a full tie favours A: ends 1 and 1, depths 0.5 and 0.5,
        /// lengths 4 and 6 gives A.
        /// </summary>
        public static bool PrimaryOver(
            int endsA, double depthA, double lengthA,
            int endsB, double depthB, double lengthB)
        {
            if (endsA != endsB) return endsA > endsB;
            if (Math.Abs(depthA - depthB) > 1e-6) return depthA > depthB;
            return lengthA <= lengthB;
        }

        /// <summary>
        /// s is the multiple of (ux, uy) from p to the crossing and t the fraction along a to b,
        /// true when t lies in [0, 1]: p (0,0), u (1,0), a (2,-1), b (2,1) gives det 2, s 2, t 0.5.
        /// </summary>
        public static bool LineHitsSegment(Vec3 p, double ux, double uy, Vec3 a, Vec3 b, out double s)
        {
            s = 0;
            double ex = b.X - a.X, ey = b.Y - a.Y;
            double det = ux * ey - uy * ex;
            if (Math.Abs(det) < 1e-9) return false;
            double dx = a.X - p.X, dy = a.Y - p.Y;
            s = (dx * ey - dy * ex) / det;
            double t = (dx * uy - dy * ux) / det;
            return t >= -1e-6 && t <= 1.0 + 1e-6;
        }
    }
}
