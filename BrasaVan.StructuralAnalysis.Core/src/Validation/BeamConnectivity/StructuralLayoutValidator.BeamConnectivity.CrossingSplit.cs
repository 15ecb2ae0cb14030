/*
 * Splits one beam of a crossing pair at the point where it passes through another beam at the same
 * elevation, so that it ends there instead of crossing. Run repeats SplitPair over member pairs
 * until no pair changes. Pairs that both lie on a grid axis go through the axis-aligned test, and
 * all other pairs go through the general plan-intersection test. Both paths skip crossings near
 * beam ends, crossings over a column, and locked members. Both then pick which beam is the primary
 * and replace the other beam in the shared member list with its pieces.
 */
namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BrasaVan.StructuralAnalysis.Core.Models;

    // Split the secondary beam at its crossing with a same-elevation primary.
    internal sealed class CrossingSplit
    {
        /// <summary>
        /// CrossInside rejects slanted pairs whose plan directions meet at less than this many
        /// degrees, by comparing the sine of their angle with sin 3°, so nearly parallel beams are
        /// never treated as crossing.
        /// </summary>
        private const double SlantedCrossingMinDeg = 3d;
        /// <summary>
        /// A piece shorter than this (0.3) is dropped when a beam is cut. StubOver also uses it as
        /// the reach within which a beam end counts as close to the crossing.
        /// </summary>
        private const double StubM = 0.3;

        private readonly List<PlacedMember> _members;
        private readonly IReadOnlyList<StructuralLayoutValidator.WallLine> _walls;
        /// <summary>
        /// A member for which this returns true is never cut. If both beams of a pair are locked,
        /// the pair is left as it is.
        /// </summary>
        private readonly Func<PlacedMember, bool> _locked;
        private readonly List<BeamConnectivityResolver.Action> _log;

        private CrossingSplit(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked,
            List<BeamConnectivityResolver.Action> log)
        {
            _members = members;
            _walls = walls;
            _locked = locked;
            _log = log;
        }

        public static void Run(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked,
            List<BeamConnectivityResolver.Action> log)
        {
            CrossingSplit split = new CrossingSplit(members, walls, locked, log);
            // SplitPair returns true only after it has replaced a member in the shared list. That
            // is the change signal that UntilNoPairChanges receives.
            ConnectivityCommon.UntilNoPairChanges(members, split.SplitPair);
        }

        private bool SplitPair(
            PlacedMember a,
            PlacedMember b,
            List<PlacedMember> beams,
            List<PlacedMember> columns)
        {
            return ConnectivityCommon.OnAxis(a) && ConnectivityCommon.OnAxis(b)
                ? SplitAxisCrossing(a, b, columns)
                : SplitSlantedCrossing(a, b, columns);
        }

        private bool SplitAxisCrossing(PlacedMember a, PlacedMember b, List<PlacedMember> columns)
        {
            BeamLine bla = new BeamLine(a);
            BeamLine blb = new BeamLine(b);
            // Axis-aligned beams must run in different directions, one along X and one along Y,
            // and their elevations must be within 0.05 of each other.
            if (bla.AlongX == blb.AlongX || Math.Abs(bla.Z - blb.Z) > 0.05)
            {
                return false;
            }

            // The crossing must lie more than 0.05 inside each span, so beams that only meet at or
            // near an end are not split.
            if (blb.Cross <= bla.Lo + 0.05 || blb.Cross >= bla.Hi - 0.05)
            {
                return false;
            }

            if (bla.Cross <= blb.Lo + 0.05 || bla.Cross >= blb.Hi - 0.05)
            {
                return false;
            }

            Vec3 p = bla.At(blb.Cross);
            // If a column already carries a beam end at the crossing point, the point is treated
            // as a column joint and the pair is not split.
            if (columns.Any(c => StructuralLayoutValidator.ColumnCarriesBeamEnd(c, p)))
            {
                return false;
            }

            // If only one of the two beams has a stub near the crossing that is not on a vertical
            // support, the pair is left unsplit.
            if (StubOver(a, p, columns) != StubOver(b, p, columns))
            {
                return false;
            }

            // PrimaryOver compares the supported ends, depths and lengths of the two beams. The
            // line that is kept goes with the secondary, because that is the beam being cut.
            bool aOverSupported = ConnectivityCommon.PrimaryOver(
                ConnectivityCommon.SupportedEnds(a.Start, a.End, columns, _walls), a.DepthM, bla.Length,
                ConnectivityCommon.SupportedEnds(b.Start, b.End, columns, _walls), b.DepthM, blb.Length);

            PlacedMember primary;
            PlacedMember secondary;
            BeamLine line;
            if (aOverSupported)
            {
                primary = a;
                secondary = b;
                line = blb;
            }
            else
            {
                primary = b;
                secondary = a;
                line = bla;
            }

            // When the chosen secondary is locked, the roles swap. The line is then taken from the
            // beam that was first chosen as primary, which is a when aOverSupported is true.
            if (_locked(secondary))
            {
                if (_locked(primary))
                {
                    return false;
                }

                PlacedMember swap = secondary;
                secondary = primary;
                primary = swap;
                line = aOverSupported ? bla : blb;
            }

            // The cut is the crossing coordinate along the secondary's own axis. For example, with
            // Lo=0, Hi=5 and cut=0.2, the first piece (0.2 long) is dropped and only the piece
            // from 0.2 to 5 is kept.
            double cut = line.AlongX ? p.X : p.Y;
            List<PlacedMember> outParts = new List<PlacedMember>();
            if (cut - line.Lo >= StubM)
            {
                outParts.Add(line.Part(secondary, line.Lo, cut));
            }

            if (line.Hi - cut >= StubM)
            {
                outParts.Add(line.Part(secondary, cut, line.Hi));
            }

            // If both pieces are shorter than StubM, outParts is empty and Replace removes the
            // secondary without putting anything in its place.
            Replace(secondary, outParts, primary, p);
            return true;
        }

        private bool SplitSlantedCrossing(PlacedMember a, PlacedMember b, List<PlacedMember> columns)
        {
            // Sloped or slanted members are compared by their mid-length elevations, within 0.05.
            if (Math.Abs(ConnectivityCommon.MidZ(a) - ConnectivityCommon.MidZ(b)) > 0.05)
            {
                return false;
            }

            Vec3 x;
            if (!CrossInside(a, b, out x))
            {
                return false;
            }

            if (columns.Any(c => StructuralLayoutValidator.ColumnCarriesBeamEnd(c, x)))
            {
                return false;
            }

            if (StubOver(a, x, columns) != StubOver(b, x, columns))
            {
                return false;
            }

            // Returns the pair with the primary first. Grounded beams take priority over the size
            // comparison.
            Tuple<PlacedMember, PlacedMember> order = SlantedPrimaryFirst(a, b, columns);
            PlacedMember primary = order.Item1;
            PlacedMember secondary = order.Item2;
            if (_locked(secondary))
            {
                if (_locked(primary))
                {
                    return false;
                }

                PlacedMember swap = secondary;
                secondary = primary;
                primary = swap;
            }

            // The cut point takes the secondary's start elevation, so both pieces meet at that Z.
            Vec3 cut = new Vec3(x.X, x.Y, secondary.Start.Z);
            List<PlacedMember> outParts = new List<PlacedMember>();
            // Piece lengths are measured with Dist2 and compared with StubM, the same way as on
            // the axis path.
            if (StructuralLayoutValidator.Dist2(secondary.Start, cut) >= StubM)
            {
                outParts.Add(PartBetween(secondary, secondary.Start, cut));
            }

            if (StructuralLayoutValidator.Dist2(cut, secondary.End) >= StubM)
            {
                outParts.Add(PartBetween(secondary, cut, secondary.End));
            }

            Replace(secondary, outParts, primary, x);
            return true;
        }

        private Tuple<PlacedMember, PlacedMember> SlantedPrimaryFirst(
            PlacedMember a,
            PlacedMember b,
            List<PlacedMember> columns)
        {
            // The grounded set is rebuilt from the current member list on every call, so it
            // reflects splits made earlier in the same run.
            HashSet<PlacedMember> grounded = StructuralLayoutValidator.GroundedBeams(
                ConnectivityCommon.Beams(_members), columns, _walls);
            bool ag = grounded.Contains(a);
            bool bg = grounded.Contains(b);
            if (ag != bg)
            {
                return ag ? Tuple.Create(a, b) : Tuple.Create(b, a);
            }

            // If both beams are grounded, or neither is, the choice falls back to PrimaryOver,
            // using Dist2 lengths.
            bool aOverSupported = ConnectivityCommon.PrimaryOver(
                ConnectivityCommon.SupportedEnds(a.Start, a.End, columns, _walls), a.DepthM,
                StructuralLayoutValidator.Dist2(a.Start, a.End),
                ConnectivityCommon.SupportedEnds(b.Start, b.End, columns, _walls), b.DepthM,
                StructuralLayoutValidator.Dist2(b.Start, b.End));
            return aOverSupported ? Tuple.Create(a, b) : Tuple.Create(b, a);
        }

        private static bool CrossInside(PlacedMember a, PlacedMember b, out Vec3 p)
        {
            // On failure p keeps a.Start. Callers ignore it when the method returns false.
            p = a.Start;
            double ux = a.End.X - a.Start.X;
            double uy = a.End.Y - a.Start.Y;
            double vx = b.End.X - b.Start.X;
            double vy = b.End.Y - b.Start.Y;
            // denom is the plan cross product of the two direction vectors. Dividing its absolute
            // value by la·lb gives the sine of the angle between them, and denom is never zero
            // once that check passes.
            double denom = ux * vy - uy * vx;
            double la = Math.Sqrt(ux * ux + uy * uy);
            double lb = Math.Sqrt(vx * vx + vy * vy);
            if (la < 1e-6 || lb < 1e-6)
            {
                return false;
            }

            if (Math.Abs(denom) / (la * lb) < Math.Sin(SlantedCrossingMinDeg * Math.PI / 180d))
            {
                return false;
            }

            double wx = b.Start.X - a.Start.X;
            double wy = b.Start.Y - a.Start.Y;
            // t1 and t2 are the fractions along a and b where they meet. For example, a from (0,0)
            // to (4,0) and b from (2,-1) to (2,1) give denom=8 and t1=t2=0.5, so p=(2,0).
            double t1 = (wx * vy - wy * vx) / denom;
            double t2 = (wx * uy - wy * ux) / denom;
            // Converted to metres, the crossing must be more than 0.05 from each end of both
            // beams.
            if (t1 * la <= 0.05 || (1d - t1) * la <= 0.05 || t2 * lb <= 0.05 || (1d - t2) * lb <= 0.05)
            {
                return false;
            }

            // The point takes a's start elevation. The caller sets the secondary's Z separately.
            p = new Vec3(a.Start.X + ux * t1, a.Start.Y + uy * t1, a.Start.Z);
            return true;
        }

        private static PlacedMember PartBetween(PlacedMember beam, Vec3 start, Vec3 end)
        {
            // The clone keeps every other property of the beam. Only the two endpoints are set, as
            // new Vec3 values.
            PlacedMember part = beam.Clone();
            part.Start = new Vec3(start.X, start.Y, start.Z);
            part.End = new Vec3(end.X, end.Y, end.Z);
            return part;
        }

        private bool StubOver(PlacedMember beam, Vec3 at, List<PlacedMember> columns)
        {
            double ds = StructuralLayoutValidator.Dist2(beam.Start, at);
            double de = StructuralLayoutValidator.Dist2(beam.End, at);
            // When the crossing is more than StubM from both ends, the beam has no stub there.
            if (Math.Min(ds, de) > StubM)
            {
                return false;
            }

            Vec3 near = ds <= de ? beam.Start : beam.End;
            // A stub counts only when the nearer end rests on no column or wall.
            return !StructuralLayoutValidator.EndOnVerticalSupport(near, columns, _walls);
        }

        private void Replace(
            PlacedMember secondary,
            List<PlacedMember> parts,
            PlacedMember primary,
            Vec3 at)
        {
            // Pieces go into the secondary's former index, in order, so the rest of the list keeps
            // its order.
            int idx = _members.IndexOf(secondary);
            _members.RemoveAt(idx);
            for (int k = 0; k < parts.Count; k++)
            {
                // With two pieces, the tags get suffixes .1 and .2. A single remaining piece keeps
                // the original tag unchanged.
                parts[k].Tag = parts.Count > 1 ? string.Format("{0}.{1}", ConnectivityCommon.Tag(secondary), k + 1) : ConnectivityCommon.Tag(secondary);
                _members.Insert(idx + k, parts[k]);
            }

            _log.Add(new BeamConnectivityResolver.Action
            {
                Member = ConnectivityCommon.Tag(secondary),
                What = string.Format("secondary to beam {0} at ({1}, {2}): split so it frames into the primary instead of crossing it", ConnectivityCommon.Tag(primary), ConnectivityCommon.R(at.X), ConnectivityCommon.R(at.Y))
            });
        }
    }
}
