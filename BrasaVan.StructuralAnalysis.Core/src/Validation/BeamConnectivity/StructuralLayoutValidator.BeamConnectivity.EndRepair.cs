/*
 * Moves an unsupported beam end along the beam's own plan direction onto the nearest column,
 * structural wall or same-elevation beam. The move is an extension or a shortening of up to 1.5 m.
 * Run visits each eligible beam and tries its start and then its end. MoveEnd rewrites the
 * endpoint in place and returns a log entry. In vertical-only mode, an end counts as supported
 * only when it rests on a column, a wall or a grounded beam. Only these supports are offered as
 * targets in that mode.
 */
namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BrasaVan.StructuralAnalysis.Core.Layout;
    using BrasaVan.StructuralAnalysis.Core.Models;

    // Extend or shorten a floating beam end onto the grid-aligned support along its own axis.
    internal sealed class EndRepair
    {
        private readonly List<PlacedMember> _members;
        private readonly List<PlacedMember> _beams;
        private readonly List<PlacedMember> _columns;
        private readonly IReadOnlyList<StructuralLayoutValidator.WallLine> _walls;
        private readonly IReadOnlyList<StructuralLayoutValidator.VerticalVoid> _voids;
        private readonly bool _verticalOnly;
        /// <summary>
        /// This is the set of beams that can count as supports in vertical-only mode. When it is
        /// null, no beam counts as a support in that mode.
        /// </summary>
        private readonly HashSet<PlacedMember> _grounded;

        private EndRepair(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids,
            bool verticalOnly,
            HashSet<PlacedMember> grounded)
        {
            _members = members;
            // The beam and column lists are taken once, at construction. Ends moved later are
            // still seen, because the lists hold the same member objects.
            _beams = ConnectivityCommon.Beams(members);
            _columns = ConnectivityCommon.Columns(members);
            _walls = walls;
            _voids = voids;
            _verticalOnly = verticalOnly;
            _grounded = grounded;
        }

        public static void Run(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked,
            List<BeamConnectivityResolver.Action> log,
            bool verticalOnly = false,
            HashSet<PlacedMember> only = null,
            HashSet<PlacedMember> grounded = null,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids = null)
        {
            EndRepair repair = new EndRepair(members, walls, voids, verticalOnly, grounded);
            foreach (PlacedMember beam in repair._beams)
            {
                // Locked beams, beams that ExistingBeams.Is reports as existing, and beams outside
                // the only set (when one is given) are left untouched.
                if (locked(beam) || ExistingBeams.Is(beam) || (only != null && !only.Contains(beam)))
                {
                    continue;
                }

                // The start is tried first. If it moves, the end's direction is then measured from
                // the new start.
                foreach (bool isStart in new[] { true, false })
                {
                    BeamConnectivityResolver.Action act = repair.MoveEnd(beam, isStart);
                    if (act != null)
                    {
                        log.Add(act);
                    }
                }
            }
        }

        private BeamConnectivityResolver.Action MoveEnd(PlacedMember beam, bool isStart)
        {
            Vec3 pt = isStart ? beam.Start : beam.End;
            // o is the opposite end, so the unit vector (ux, uy) points outward. A positive S
            // extends the beam and a negative S shortens it.
            Vec3 o = isStart ? beam.End : beam.Start;
            if (Supported(beam, pt))
            {
                return null;
            }

            double lx = pt.X - o.X;
            double ly = pt.Y - o.Y;
            double lm = Math.Sqrt(lx * lx + ly * ly);
            if (lm < 1e-6)
            {
                return null;
            }

            double ux = lx / lm;
            double uy = ly / lm;
            // The stub length bounds any shortening. For example, lm=1.0 gives minS=-0.7, leaving
            // at least 0.3 m, while lm=4 gives minS=-1.5.
            const double StubLen = 0.3;
            // Never flip across the member.
            double minS = -Math.Min(1.5, lm - StubLen);
            const double MaxS = 1.5;
            // Only extensions are checked against vertical voids. Shortening stays on the existing
            // member and is not checked.
            var cands = SupportsAlong(beam, pt, ux, uy)
                .Where(k => k.S >= minS && k.S <= MaxS && Math.Abs(k.S) > 1e-6)
                .Where(k => k.S < 0 || !StructuralLayoutValidator.CrossesVoid(
                    pt,
                    new Vec3(pt.X + ux * k.S, pt.Y + uy * k.S, pt.Z),
                    pt.Z,
                    _voids,
                    _members));
            // The smallest move wins. When no candidate is left, FirstOrDefault yields the default
            // tuple, whose Desc is null.
            var best = cands.OrderBy(k => Math.Abs(k.S)).FirstOrDefault();
            if (best.Desc == null)
            {
                return null;
            }

            // The end moves only in plan and keeps its elevation.
            Vec3 np = new Vec3(pt.X + ux * best.S, pt.Y + uy * best.S, pt.Z);
            if (isStart)
            {
                beam.Start = np;
            }
            else
            {
                beam.End = np;
            }

            return new BeamConnectivityResolver.Action
            {
                Member = ConnectivityCommon.Tag(beam),
                What = string.Format("{0} {1} {2} m onto {3}", isStart ? "start" : "end", best.S > 0 ? "extended" : "shortened", ConnectivityCommon.R(Math.Abs(best.S)), best.Desc) + (_verticalOnly ? " to complete its load path" : " — it had no support")
            };
        }

        private bool Supported(PlacedMember beam, Vec3 pt)
        {
            if (_verticalOnly)
            {
                // In this mode, support from a beam counts only if that beam is grounded and
                // carries this end.
                return StructuralLayoutValidator.EndOnVerticalSupport(pt, _columns, _walls)
                    || (_grounded != null && _beams.Any(o => _grounded.Contains(o) && StructuralLayoutValidator.BeamCarriesBeamEnd(o, beam, pt)));
            }

            // Outside vertical-only mode, EndSupported decides, given all beams, columns and
            // walls.
            return StructuralLayoutValidator.EndSupported(beam, pt, _beams, _columns, _walls);
        }

        // Distances along the direction (ux, uy) to supports of this end.
        private List<(double S, string Desc)> SupportsAlong(PlacedMember beam, Vec3 pt, double ux, double uy)
        {
            List<(double S, string Desc)> hits = new List<(double S, string Desc)>();
            foreach (PlacedMember c in _columns)
            {
                double? s = ColumnLanding(c, pt, ux, uy);
                if (s != null)
                {
                    hits.Add((s.Value, "column " + (c.Tag ?? "column")));
                }
            }

            // Non-structural walls are never targets.
            if (_walls != null)
            {
                foreach (StructuralLayoutValidator.WallLine w in _walls.Where(w => w.IsStructural))
                {
                    double s;
                    if (ConnectivityCommon.LineHitsSegment(pt, ux, uy, w.A, w.B, out s))
                    {
                        hits.Add((s, "a load-bearing wall"));
                    }
                }
            }

            foreach (PlacedMember o in _beams)
            {
                // The beam itself is excluded. In vertical-only mode, only grounded beams are
                // candidates.
                if (ReferenceEquals(o, beam) || (_verticalOnly && (_grounded == null || !_grounded.Contains(o))))
                {
                    continue;
                }

                // Only beams whose mid elevation is within 0.05 of the end's Z can receive it.
                if (Math.Abs(ConnectivityCommon.MidZ(o) - pt.Z) > 0.05)
                {
                    continue;
                }

                double s;
                if (ConnectivityCommon.LineHitsSegment(pt, ux, uy, o.Start, o.End, out s))
                {
                    hits.Add((s, "beam " + ConnectivityCommon.Tag(o)));
                }
            }

            return hits;
        }

        private static double? ColumnLanding(PlacedMember column, Vec3 pt, double ux, double uy)
        {
            double s;
            // Rotated columns use their own landing test, which returns the distance along the
            // line or null.
            if (StructuralLayoutValidator.IsRotated(column))
            {
                double? tt = StructuralLayoutValidator.LineLandsOnColumn(column, pt, ux, uy);
                if (tt == null)
                {
                    return null;
                }

                s = tt.Value;
            }
            else
            {
                double vx = column.Start.X - pt.X;
                double vy = column.Start.Y - pt.Y;
                // s is the projection of the column centre onto the line, and the cross term is
                // the perpendicular offset. For example, with pt=(0,0), u=(1,0) and a column at
                // (1.2,0.1), s=1.2 and the offset is 0.1.
                s = vx * ux + vy * uy;
                if (Math.Abs(vx * -uy + vy * ux) > StructuralLayoutValidator.ColumnHalfExtent(column, -uy, ux) + 0.05)
                {
                    return null;
                }
            }

            Vec3 q = new Vec3(pt.X + ux * s, pt.Y + uy * s, pt.Z);
            // The landed point must also pass ColumnCarriesBeamEnd, so a line that only grazes the
            // column is rejected.
            return StructuralLayoutValidator.ColumnCarriesBeamEnd(column, q) ? (double?)s : null;
        }
    }
}
