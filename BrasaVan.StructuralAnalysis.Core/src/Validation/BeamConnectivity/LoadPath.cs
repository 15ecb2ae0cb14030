using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using static BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity.ConnectivityCommon;
using static BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity.EndRepair;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    /// <summary>
    /// Makes every beam's load path complete. Load flows beam end → column or bearing wall below →
    /// next storey, so an end that needs nothing beneath it must land on something that carries
    /// downward. Where it does not it is cut back to its support; if it cannot be, it is removed.
    /// </summary>
    internal sealed class LoadPath
    {
        /// <summary>
        /// Caps each repair loop at three passes. A fix in one pass can ground a beam that another
        /// beam rests on, so the loops repeat, but never more than this.
        /// </summary>
        private const int Rounds = 3;

        private readonly System.Collections.Generic.List<PlacedMember> _members;
        private readonly System.Collections.Generic.IReadOnlyList<WallLine> _walls;
        private readonly System.Func<PlacedMember, bool> _locked;
        private readonly System.Collections.Generic.List<BeamConnectivityResolver.Action> _log;
        private readonly bool _keepOverColumn;
        private readonly System.Collections.Generic.IReadOnlyList<VerticalVoid> _voids;
        /// <summary>
        /// Tolerance in metres for every support test here. It also stops a support sitting right
        /// at the end being found again as one further along the beam.
        /// </summary>
        private const double Tol = 0.05;

        private LoadPath(System.Collections.Generic.List<PlacedMember> members,
                         System.Collections.Generic.IReadOnlyList<WallLine> walls,
                         System.Func<PlacedMember, bool> locked,
                         System.Collections.Generic.List<BeamConnectivityResolver.Action> log,
                         bool keepOverColumn,
                         System.Collections.Generic.IReadOnlyList<VerticalVoid> voids)
        {
            _members = members;
            _walls = walls;
            _locked = locked;
            _log = log;
            _keepOverColumn = keepOverColumn;
            _voids = voids;
        }

        /// <summary>
        /// Changes members in place, moving beam ends or removing beams, and appends to log. The
        /// order matters: reconnect first, then cut back, then remove, so removal only hits beams
        /// that neither earlier step could land.
        /// </summary>
        public static void Run(System.Collections.Generic.List<PlacedMember> members,
                               System.Collections.Generic.IReadOnlyList<WallLine> walls,
                               System.Func<PlacedMember, bool> locked,
                               System.Collections.Generic.List<BeamConnectivityResolver.Action> log,
                               bool keepOverColumn,
                               System.Collections.Generic.IReadOnlyList<VerticalVoid> voids = null)
        {
            var st = new LoadPath(members, walls, locked, log, keepOverColumn, voids);
            if (st.AllGroundedAfterReconnecting()) return;   // the common case: nothing to do
            st.CutBackFloating();
            st.RemoveFloating();
        }

        /// <summary>
        /// Rebuilt from the current members on every call, because cuts and removals change which
        /// beams are grounded.
        /// </summary>
        private System.Collections.Generic.HashSet<PlacedMember> Grounded() =>
            GroundedBeams(Beams(_members), Columns(_members), _walls, Tol);

        // Lets EndRepair reconnect the floating beams, up to Rounds times, until nothing floats
        // or a round changes nothing.
        private bool AllGroundedAfterReconnecting()
        {
            for (int round = 0; round < Rounds; round++)
            {
                var grounded = Grounded();
                var floating = new System.Collections.Generic.HashSet<PlacedMember>(Beams(_members)
                    .Where(b => !grounded.Contains(b)));
                if (floating.Count == 0) return true;
                // EndRepair reports its changes only through the log, so an unchanged log count is
                // the signal that another round would do nothing.
                int before = _log.Count;
                EndRepair.Run(_members, _walls, _locked, _log, verticalOnly: true,
                    floating, grounded, _voids);
                if (_log.Count == before) break;
            }

            return false;
        }

        /// <summary>
        /// A beam whose end rests on nothing is sometimes a nominal overhang past a real support —
        /// it carries on to land on a load-bearing wall or a column, and only that inner end is the
        /// real support. Where one end is supported, the beam is just too long: cut it back to where
        /// the support is.
        /// </summary>
        private void CutBackFloating()
        {
            for (int round = 0; round < Rounds; round++)
            {
                var grounded = Grounded();
                bool changed = false;
                // Snapshot with ToList, since CutBack moves beam ends while the set is walked.
                // Locked beams and freshly made wall-bearing framing are never cut.
                foreach (var beam in Beams(_members).Where(b => !grounded.Contains(b) && !_locked(b)
                             && !Layout.WallBearingFraming.IsJustMade(b)).ToList())
                    changed |= CutBack(beam, grounded);
                if (!changed) return;
            }
        }

        /// <summary>
        /// Tries the start first, then the end. True if either end moved.
        /// </summary>
        private bool CutBack(PlacedMember beam, System.Collections.Generic.HashSet<PlacedMember> grounded)
        {
            var columns = Columns(_members);
            var beams = Beams(_members);
            bool changed = false;
            foreach (bool isStart in new[] { true, false })
            {
                Vec3 pt = isStart ? beam.Start : beam.End;
                // Read per end, so once the start has been cut the end's far point is the new
                // start.
                Vec3 far = isStart ? beam.End : beam.Start;
                // Already resting on a column or the structure — that end is fine.
                if (StructuralLayoutValidator.EndOnVerticalSupport(pt, columns, _walls, Tol)
                    || beams.Any(o => grounded.Contains(o) && BeamCarriesBeamEnd(o, beam, pt, Tol)))
                    continue;
                // An end resting (or almost resting) on a column of another storey is not cut back here
                // when such ends are to be kept; removal/reporting then keeps the column defect visible
                // instead of deleting the beam.
                bool storeyAbove = OverColumnOfAnotherStorey(pt, columns);
                // When such ends are kept, the end is left as it is so RemoveFloating can report
                // the column defect.
                if (storeyAbove && _keepOverColumn) continue;
                double dx = far.X - pt.X, dy = far.Y - pt.Y, len = System.Math.Sqrt(dx * dx + dy * dy);
                // A zero-length beam has no direction. This also returns without looking at the
                // other end.
                if (len < 1e-6) return changed;
                double ux = dx / len, uy = dy / len;
                // Supports are only looked for between Tol and 0.6 m short of the far end, so at
                // least 0.6 m of beam always remains. For example, a 5 m beam only accepts
                // supports from 0.05 m to 4.4 m along it.
                var supports = SupportsInside(beam, pt, ux, uy, len - 0.6, columns, beams, grounded);
                if (supports.Count == 0) return changed;   // nothing to fall back on — the floating pass removes it
                // The support nearest the floating end wins, so the least length is removed.
                var (cut, what) = supports.OrderBy(k => k.cut).First();
                // Only the plan position moves. The end keeps its height.
                var p = new Vec3(pt.X + ux * cut, pt.Y + uy * cut, pt.Z);
                if (isStart) beam.Start = p; else beam.End = p;
                _log.Add(new BeamConnectivityResolver.Action
                { Member = ConnectivityCommon.Tag(beam),
                  What = $"{(isStart ? "start" : "end")} cut back {ConnectivityCommon.R(cut)} m to {what}: nothing carried it there" + (storeyAbove ? " (a column below that could not be continued up)" : "") });
                changed = true;
            }
            return changed;
        }

        /// <summary>The supports lying between an end point and the far end, along the beam's own line — each
        /// the distance it sits from the end point, with what it is. A column counts only if it carries the beam line, a load-bearing wall only if the
        /// line meets it, a beam only if that beam is itself grounded and at this level.</summary>
        private System.Collections.Generic.List<(double cut, string what)> SupportsInside(
            PlacedMember beam, Vec3 pt, double ux, double uy, double maxS,
            System.Collections.Generic.List<PlacedMember> columns,
            System.Collections.Generic.List<PlacedMember> beams,
            System.Collections.Generic.HashSet<PlacedMember> grounded)
        {
            var found = new System.Collections.Generic.List<(double, string)>();
            foreach (var c in columns)
            {
                // Distance of the column along the beam line. The point at that distance is then
                // tested with ColumnCarriesBeamEnd, so a column that lies off the line is not
                // accepted.
                double s = (c.Start.X - pt.X) * ux + (c.Start.Y - pt.Y) * uy;
                if (s <= Tol || s > maxS) continue;
                var end = new Vec3(pt.X + ux * s, pt.Y + uy * s, pt.Z);
                if (StructuralLayoutValidator.ColumnCarriesBeamEnd(c, end, Tol)) found.Add((s, "column " + (c.Tag ?? "column")));
            }
            if (_walls != null)
                foreach (var w in _walls.Where(w => w.IsStructural && WallReachesUpTo(w, pt.Z)))
                    if (LineHitsSegment(pt, ux, uy, w.A, w.B, out double ws) && ws > Tol && ws <= maxS) found.Add((ws, "a load-bearing wall"));
            // Only other beams that are already grounded count, and only if their mid height is
            // within Tol of this end.
            foreach (var o in beams.Where(o => !ReferenceEquals(o, beam) && grounded.Contains(o) && System.Math.Abs(ConnectivityCommon.MidZ(o) - pt.Z) <= Tol))
                if (LineHitsSegment(pt, ux, uy, o.Start, o.End, out double bs) && bs > Tol && bs <= maxS) found.Add((bs, "beam " + ConnectivityCommon.Tag(o)));
            return found;
        }

        private void RemoveFloating()
        {
            // The grounded set is computed once. Removing beams in this loop does not recompute
            // it.
            var grounded = Grounded();
            var columns = Columns(_members);
            // Snapshot with ToList, because beams are removed from _members inside the loop.
            foreach (var beam in Beams(_members).Where(b => !grounded.Contains(b)).ToList())
            {
                if (_locked(beam) || Layout.ExistingBeams.Is(beam) || Layout.WallBearingFraming.IsJustMade(beam)) continue;   // keep what is already built
                bool endOverStoreyColumn = new[] { beam.Start, beam.End }.Any(pt => OverColumnOfAnotherStorey(pt, columns));
                // An end sitting over a column of another storey is a column floating in the air, not a
                // beam missing its downward path — deleting the beam would hide a Z-taxonomy defect. When
                // such ends are to be kept, keep the beam and let the report flag the column defect.
                if (endOverStoreyColumn && _keepOverColumn)
                {
                    _log.Add(new BeamConnectivityResolver.Action
                    { Member = ConnectivityCommon.Tag(beam),
                      What = "kept, but its load path is incomplete: an end sits over a column of another storey — continue that column up to this level" });
                    continue;
                }
                _members.Remove(beam);
                _log.Add(new BeamConnectivityResolver.Action
                { Member = ConnectivityCommon.Tag(beam),
                  What = endOverStoreyColumn
                         ? "removed: floating — an end sat over a column of another storey that could not be continued up to it, and no column, load-bearing wall or supported beam is within reach to carry it"
                         : "removed: floating — no column, load-bearing wall or supported beam within reach to carry it" });
            }
        }

        // An end near a column of another storey is not AT that column's axis, so support-proximity
        // here uses the effective footprint enclosing that point, not the axis (<see cref="ColumnHalfExtent"/>).
        private bool OverColumnOfAnotherStorey(Vec3 pt, System.Collections.Generic.List<PlacedMember> columns) =>
            !StructuralLayoutValidator.EndOnVerticalSupport(pt, columns, _walls, Tol)
            && columns.Any(c =>
                !StructuralLayoutValidator.ColumnCarriesBeamEnd(c, pt, Tol)
                && System.Math.Sqrt((pt.X - c.Start.X) * (pt.X - c.Start.X) + (pt.Y - c.Start.Y) * (pt.Y - c.Start.Y))
                   <= StructuralLayoutValidator.ColumnHalfExtent(c, pt.X - c.Start.X, pt.Y - c.Start.Y) + Tol);
    }
}
