/*
 * Works out which beams, columns and load-bearing walls have a support path down to the ground,
 * then explains any member without one as a text chain. The constructor filters the inputs, fixes
 * the ground height and fills the public Beams, Columns and Walls sets in a single fixed-point
 * pass, so those sets are complete once construction returns. The Why methods walk downward from a
 * member through the first support that is not yet grounded, sharing one seen set and a depth cap,
 * until they reach a member that rests on nothing or loops back. Root then cuts that text down to
 * its last link.
 */
using BrasaVan.StructuralAnalysis.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Grows the set of grounded members upwards from the foundation.  A column is grounded when
    /// something owns its base -- the foundation, a grounded column below it, a grounded beam, or a
    /// grounded load-bearing wall.  The Why methods give the chain that leads to the missing support.
    /// </summary>
    internal sealed class LoadPathGraph
    {
        /// <summary>
        /// Depth cap for the Chain and WallChain recursion; past eight links the trace stops and
        /// reports a ring.
        /// </summary>
        private const int MaxChain = 8;

        private readonly List<PlacedMember> _beams;
        private readonly List<PlacedMember> _columns;
        private readonly List<StructuralLayoutValidator.WallLine> _walls;
        private readonly double _columnGround;
        private readonly double _levelGround;
        private readonly double _tol;

        public HashSet<PlacedMember> Beams { get; } = new HashSet<PlacedMember>();
        public HashSet<PlacedMember> Columns { get; } = new HashSet<PlacedMember>();
        public List<StructuralLayoutValidator.WallLine> Walls { get; } = new List<StructuralLayoutValidator.WallLine>();

        public LoadPathGraph(List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, IReadOnlyList<double> levels, double tolM)
        {
            // Members without both end points are dropped here, so they never enter any grounded
            // set.
            _beams = beams.Where(b => b.Start != null && b.End != null).ToList();
            _columns = columns.Where(c => c.Start != null && c.End != null).ToList();
            // A null wall list is treated as empty, and only structural walls take part.
            _walls = (walls ?? new List<StructuralLayoutValidator.WallLine>()).Where(w => w.IsStructural).ToList();
            _tol = tolM;

            // Lowest column base, or negative infinity when there are no columns.
            _columnGround = _columns.Select(Base).DefaultIfEmpty(double.NegativeInfinity).Min();
            // With no levels, the lowest column base stands in. For example, with column bases at
            // 0.0 and 3.0, ground is 0.0 and any base up to 1.0 counts as foundation.
            _levelGround = levels != null && levels.Count > 0 ? levels.Min() : _columnGround;

            Spread();
        }

        private void Spread()
        {
            // Repeats until a whole pass adds nothing. Sets only grow and the member lists are
            // finite, so the loop ends. A beam grounded late in one pass can ground a column on
            // the next pass.
            var changed = true;
            while (changed)
            {
                changed = false;
                foreach (var c in _columns)
                    if (!Columns.Contains(c) && ColumnGrounded(c)) { Columns.Add(c); changed = true; }
                foreach (var w in _walls)
                    if (!Walls.Contains(w) && WallGrounded(w)) { Walls.Add(w); changed = true; }
                foreach (var b in _beams)
                    if (!Beams.Contains(b) && EndGrounded(b, b.Start) && EndGrounded(b, b.End)) { Beams.Add(b); changed = true; }
            }
        }

        private bool ColumnGrounded(PlacedMember c)
        {
            var baseZ = Base(c);
            // Anything within 1.0 of the level ground counts as foundation. With a lowest level
            // of 0.0 and a lowest column base of -0.5, a base at 0.9 is grounded.
            if (baseZ <= _levelGround + 1.0) return true;

            // A column directly below helps only if it is already in the grounded set.
            var below = ColumnPlacementResolver.ColumnBelow(c, _columns);
            if (below != null && Columns.Contains(below)) return true;

            // Only beams and walls already grounded can carry the column.
            return BeamsUnder(c, Beams).Any() || WallsUnder(c, Walls).Any();
        }

        /// <summary>A wall under does not supply it -- something must already carry it down.</summary>
        private bool WallGrounded(StructuralLayoutValidator.WallLine w)
            => (double.IsNaN(w.BaseZM) || w.BaseZM <= _levelGround + 1.0)
               || StructuralLayoutValidator.WallAboveIsCarried(w, w.BaseZM, Beams, Walls);

        /// <summary>
        /// A beam is grounded only when both of its ends pass this test. Each test looks at
        /// grounded members, except the overhang test, which also gets the full beam list.
        /// </summary>
        private bool EndGrounded(PlacedMember b, Vec3 pt)
            => Columns.Any(c => StructuralLayoutValidator.ColumnCarriesBeamEnd(c, pt, _tol))
            || Walls.Any(w => StructuralLayoutValidator.WallCarriesBeamEnd(w, pt, _tol))
            || Beams.Any(o => StructuralLayoutValidator.BeamCarriesBeamEnd(o, b, pt, _tol))
            || StructuralLayoutValidator.CantileverTip(b, pt, Columns, Walls, _tol)
            || StructuralLayoutValidator.OverhangsGroundedSupport(b, pt, _beams, Beams, Columns, _tol);

        /// <summary>
        /// Lower end height, whichever end the column was drawn from.
        /// </summary>
        private static double Base(PlacedMember c) => Math.Min(c.Start.Z, c.End.Z);

        /// <summary>
        /// A beam counts if it lies within just over 0.30 of the column base in height and within
        /// 0.30 in plan of the column's Start point.
        /// </summary>
        private IEnumerable<PlacedMember> BeamsUnder(PlacedMember c, IEnumerable<PlacedMember> beams)
            => beams.Where(b => Math.Abs(StructuralLayoutValidator.BeamZ(b) - Base(c)) <= 0.300001
                            && StructuralLayoutValidator.DistanceToSegment(c.Start, b.Start, b.End) <= 0.30);

        private IEnumerable<StructuralLayoutValidator.WallLine> WallsUnder(PlacedMember c, IEnumerable<StructuralLayoutValidator.WallLine> walls)
        {
            // The test point is the column's plan position, taken at its base height. For a wall
            // 0.2 thick, the plan reach is 0.1 + 0.30 = 0.40.
            var foot = new Vec3(c.Start.X, c.Start.Y, Base(c));
            return walls.Where(w => StructuralLayoutValidator.WallReachesUpTo(w, foot.Z)
                                 && StructuralLayoutValidator.DistanceToSegment(foot, w.A, w.B) <= w.ThicknessM * 0.5 + 0.30);
        }

        /// <summary>
        /// Each call starts with a fresh seen set, so separate explanations do not affect one
        /// another.
        /// </summary>
        public string WhyColumn(PlacedMember c) => Chain(c, new HashSet<object>(), 0);
        public string WhyBeam(PlacedMember b) => Chain(b, new HashSet<object>(), 0);
        public string WhyWall(StructuralLayoutValidator.WallLine w) => WallChain(w, new HashSet<object>(), 0);

        /// <summary>
        /// "A-1 → B-2 → foundation missing at B-2" -- the last link is the thing to fetch, and the
        /// rest is the account of how the check arrived there.
        /// </summary>
        public static string Root(string chain)
        {
            // With no arrow in the text, the whole string is returned.
            var parts = chain.Split(new[] { " → " }, StringSplitOptions.None);
            return parts[parts.Length - 1];
        }

        private string Chain(PlacedMember m, HashSet<object> seen, int depth)
        {
            // A member met again, or a chain that grows too deep, ends the trace with the ring
            // message.
            if (!seen.Add(m) || depth > MaxChain)
                return Name(m) + ", whose end rests only on beams that in turn rest on it — a closed ring with no column or load-bearing wall under that joint";

            if (m.Type == PlacedMemberType.Column)
            {
                // A column below is followed first, whether or not it is grounded.
                var below = ColumnPlacementResolver.ColumnBelow(m, _columns);
                if (below != null) return Name(m) + " → " + Chain(below, seen, depth + 1);

                var under = BeamsUnder(m, _beams).FirstOrDefault(b => !Beams.Contains(b));
                if (under != null) return Name(m) + " → " + Chain(under, seen, depth + 1);

                // WallLine is a value type, so the nullable cast lets FirstOrDefault return null
                // instead of an empty wall.
                var wall = WallsUnder(m, _walls).Where(w => !Walls.Contains(w)).Select(w => (StructuralLayoutValidator.WallLine?)w).FirstOrDefault();
                if (wall != null) return Name(m) + " → " + WallChain(wall.Value, seen, depth + 1);

                return Name(m) + ", which has nothing under its base at z = " + StructuralLayoutValidator.F(Base(m));
            }

            // Only the first end that is not grounded is traced. Ends that are grounded are
            // skipped.
            foreach (var pt in new[] { m.Start, m.End })
            {
                if (EndGrounded(m, pt)) continue;

                // EndGrounded has already failed for this end, so any column found here is one
                // that is not grounded.
                var col = _columns.FirstOrDefault(c => !seen.Contains(c) && StructuralLayoutValidator.ColumnCarriesBeamEnd(c, pt, _tol));
                if (col != null) return Name(m) + " → " + Chain(col, seen, depth + 1);

                var onIt = _beams.Where(o => StructuralLayoutValidator.BeamCarriesBeamEnd(o, m, pt, _tol)).ToList();
                var onward = onIt.FirstOrDefault(o => !seen.Contains(o));
                if (onward != null) return Name(m) + " → " + Chain(onward, seen, depth + 1);
                // Beams do carry this end, but all of them are already in the chain, so the
                // supports form a ring.
                if (onIt.Count > 0) return Name(m) + ", whose end rests only on beams that in turn rest on it — a closed ring with no column or load-bearing wall under that joint";

                var wall = _walls.Where(w => StructuralLayoutValidator.WallCarriesBeamEnd(w, pt, _tol)).Select(w => (StructuralLayoutValidator.WallLine?)w).FirstOrDefault();
                if (wall != null) return Name(m) + " → " + WallChain(wall.Value, seen, depth + 1);

                return Name(m) + ", whose end at (" + StructuralLayoutValidator.F(pt.X) + ", " + StructuralLayoutValidator.F(pt.Y) + ") rests on nothing";
            }

            // Reached only when both ends are grounded.
            return Name(m);
        }

        private string WallChain(StructuralLayoutValidator.WallLine w, HashSet<object> seen, int depth)
        {
            var label = "load-bearing wall (" + StructuralLayoutValidator.F(w.A.X) + ", " + StructuralLayoutValidator.F(w.A.Y)
                      + ")–(" + StructuralLayoutValidator.F(w.B.X) + ", " + StructuralLayoutValidator.F(w.B.Y) + ")";
            if (!seen.Add(w) || depth > MaxChain)
                return label + ", which sits in a ring of members resting on each other";

            // The test point is the wall's plan midpoint at its base height. The plan reach is at
            // least 0.50: for thickness 0.2 it is max(0.30, 0.50) = 0.50, and for 0.8 it is 0.60.
            var mid = new Vec3((w.A.X + w.B.X) * 0.5, (w.A.Y + w.B.Y) * 0.5, w.BaseZM);
            var under = _beams.FirstOrDefault(b => !Beams.Contains(b)
                && Math.Abs(StructuralLayoutValidator.BeamZ(b) - w.BaseZM) <= 0.30
                && StructuralLayoutValidator.DistanceToSegment(mid, b.Start, b.End) <= Math.Max(w.ThicknessM * 0.5 + 0.20, 0.50));
            if (under != null) return label + " → " + Chain(under, seen, depth + 1);

            return label + ", which has nothing under it at z = " + StructuralLayoutValidator.F(w.BaseZM);
        }

        /// <summary>
        /// Any member whose type is not Column is named as a beam.
        /// </summary>
        private static string Name(PlacedMember m) => (m.Type == PlacedMemberType.Column ? "column" : "beam") + " " + StructuralLayoutValidator.Tag(m);
    }
}
