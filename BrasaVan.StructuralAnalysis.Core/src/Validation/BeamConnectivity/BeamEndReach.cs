using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    /// <summary>
    /// Moves beam ends onto the support that actually carries them.
    ///   • an end that sticks out past its support by at most 300 mm, with
    ///     nothing beyond to carry it, is pulled back onto that support;
    ///   • an end resting on a column or wall is taken on to the axis of a
    ///     crossing beam at the same level over that same support;
    ///   • an end carried by a crossing beam is moved onto that beam's axis.
    /// Each move is logged as an action.
    /// </summary>
    internal static class BeamEndReach
    {
        /// <summary>
        /// Largest overshoot that is pulled back. Beams no longer than twice this (0.6 m) are never
        /// pulled back, so even with both ends pulled a beam keeps some length.
        /// </summary>
        private const double PullBackM = 0.300;

        // Tolerance for a point lying inside a column's body or a beam's width.
        private const double BodyTolM = 0.001;

        /// <summary>
        /// Runs the three moves over both ends of every beam that is neither
        /// locked nor an existing beam, and returns what was changed.
        /// </summary>
        public static List<BeamConnectivityResolver.Action> Snap(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked)
        {
            var log = new List<BeamConnectivityResolver.Action>();
            var beams = members
                .Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                .ToList();
            var columns = members
                .Where(m => m.Type == PlacedMemberType.Column && m.Start != null)
                .ToList();

            foreach (var beam in beams)
            {
                if (locked(beam) || ExistingBeams.Is(beam)
                    || !StructuralLayoutValidator.TryAxis(beam, out bool alongX,
                            out double cross, out double lo, out double _))
                    continue;

                // The start is handled fully before the end, so the end's pull-back sees the
                // start's new position and the shortened length.
                foreach (bool isStart in new[] { true, false })
                {
                    // First step an overshooting end back onto its support.
                    var pulled = PullBack(beam, isStart, alongX, beams, columns, walls);
                    if (pulled != null) log.Add(pulled);

                    // An end resting on a column or wall is taken on to the
                    // axis of a crossing beam over that same support.
                    var pt = isStart ? beam.Start : beam.End;
                    if (StructuralLayoutValidator.EndOnVerticalSupport(pt, columns, walls, 0.05))
                    {
                        var onBeam = ReachBeamOverSupport(beam, isStart, alongX,
                                                          pt, beams, columns, walls);
                        if (onBeam.HasValue)
                            Apply(beam, isStart, onBeam.Value.To, onBeam.Value.Carrier, onBeam.Value.Delta, log);
                        // An end on a column or wall never reaches the crossing-beam step, even
                        // when no beam over the support was found.
                        continue;
                    }

                    // Otherwise, if a crossing beam carries this end, move the
                    // end onto that beam's axis, provided it is close enough.
                    foreach (var l in beams
                        .Where(o => StructuralLayoutValidator.BeamCarriesBeamEnd(o, beam, pt, 0.05)))
                    {
                        if (!StructuralLayoutValidator.TryAxis(l, out bool lAlongX,
                                out double lCross, out double _, out double _) ||
                            lAlongX == alongX)
                            continue;
                        // Only the first crossing carrier is used. If its axis is within 1e-6 m
                        // (already aligned) or more than 0.05 m away, no other carrier is tried.
                        // Example: an x-beam ending at x = 5.02 under a y-beam at x = 5.00 gives
                        // delta = -0.02, and the end moves to x = 5.00.
                        double near = alongX ? pt.X : pt.Y;
                        double delta = lCross - near;
                        if (Math.Abs(delta) <= 1e-6 ||
                            Math.Abs(delta) > 0.05)
                            break;
                        // Only the coordinate along this beam moves; the end
                        // keeps its own Z.
                        var to = alongX
                            ? new Vec3(lCross, pt.Y, pt.Z)
                            : new Vec3(pt.X, lCross, pt.Z);
                        if (isStart) beam.Start = to; else beam.End = to;
                        log.Add(new BeamConnectivityResolver.Action
                        {
                            Member = StructuralLayoutValidator.Tag(beam),
                            What = $"{(isStart ? "start" : "end")} moved {Math.Abs(delta):0.###} m onto the axis of beam {StructuralLayoutValidator.Tag(l)}, which carries it: a real connection, not a gap",
                        });
                        break;
                    }
                }
            }
            return log;
        }

        /// <summary>
        /// For an end carried by a column or wall, finds a crossing beam at
        /// the same level that runs over that support, within the support's
        /// half extent (or the wall's thickness) plus tolerance.  Returns the
        /// point on that beam's axis, the beam and the distance moved, as
        /// long as the new point still rests on a vertical support.
        /// </summary>
        private static (Vec3 To, PlacedMember Carrier, double Delta)? ReachBeamOverSupport(
            PlacedMember beam, bool isStart, bool alongX, Vec3 pt,
            List<PlacedMember> beams, List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            // A column gives its centre coordinate along this beam, so the crossing beam must pass
            // over it, and its half extent as reach. A wall gives no such coordinate, so no axis
            // check is made, and its thickness serves as reach.
            var carriers = columns
                    .Where(c => StructuralLayoutValidator.ColumnCarriesBeamEnd(c, pt, 0.05))
                    .Select(c => (face: (double?)(alongX ? c.Start.X : c.Start.Y),
                                  half: StructuralLayoutValidator.ColumnHalfExtent(c,
                                      alongX ? 1 : 0, alongX ? 0 : 1)))
                    .Concat((walls ?? new List<StructuralLayoutValidator.WallLine>())
                        .Where(w => StructuralLayoutValidator.WallCarriesBeamEnd(w, pt, 0.05))
                        .Select(w => (face: (double?)null, half: w.ThicknessM)));
            // The first carrier and crossing beam, in list order, that pass every test win.
            foreach (var w in carriers)
            {
                double? face = w.face;
                double half = w.half;
                foreach (var l in beams)
                {
                    if (ReferenceEquals(l, beam) || ExistingBeams.Is(l) ||
                        !StructuralLayoutValidator.TryAxis(l, out bool lAlongX,
                            out double lCross, out double lLo, out double lHi) ||
                        lAlongX == alongX)
                        continue;

                    // Only crossing beams at the same level, within 0.05 m in Z, are considered.
                    if (Math.Abs(StructuralLayoutValidator.BeamZ(l) -
                                 StructuralLayoutValidator.BeamZ(beam)) >
                        0.05)
                        continue;

                    double near = alongX ? pt.X : pt.Y;
                    // This is the end's coordinate along the crossing beam, which must fall within
                    // that beam's span plus 0.05 m.
                    double nearAlong = alongX ? pt.Y : pt.X;

                    // The crossing beam must pass over the column's axis and
                    // reach the end along its own length.
                    if (face != null && Math.Abs(face.Value - lCross) > 0.05)
                        continue;
                    if (nearAlong < lLo - 0.05 ||
                        nearAlong > lHi + 0.05)
                        continue;

                    double delta = lCross - near;
                    // Reach is half plus 0.05 m. With a column half extent of 0.2 m, an end up to
                    // 0.25 m from the crossing axis is taken on.
                    if (Math.Abs(delta) <= 1e-6 || Math.Abs(delta) > half + 0.05)
                        continue;

                    var to = alongX
                        ? new Vec3(lCross, pt.Y, pt.Z)
                        : new Vec3(pt.X, lCross, pt.Z);
                    // A move that would leave the end off every column and wall is rejected, and
                    // the search goes on.
                    if (!StructuralLayoutValidator.EndOnVerticalSupport(to, columns, walls, 0.05))
                        continue;

                    return (to, l, delta);
                }
            }
            return null;
        }

        private static BeamConnectivityResolver.Action PullBack(PlacedMember beam, bool isStart,
            bool alongX, List<PlacedMember> beams, List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            // Cantilever beams keep their overhang.
            if (StructuralLayoutValidator.IsCantileverBeam(beam)) return null;

            var pt = isStart ? beam.Start : beam.End;
            var other = isStart ? beam.End : beam.Start;
            double length = StructuralLayoutValidator.Dist2(pt, other);
            if (length <= PullBackM * 2.0) return null;

            double z = StructuralLayoutValidator.BeamZ(beam);

            // Columns that can carry a beam end at this level, and the other
            // beams at the same level.
            var columnsHere = columns.Where(c =>
                StructuralLayoutValidator.ColumnCarriesBeamEnd(c,
                    new Vec3(c.Start.X, c.Start.Y, pt.Z), 0.05)).ToList();
            // These are all other beams at the same level in either direction. InsideASupport uses
            // all of them; the search below uses only the crossing ones.
            var beamsHere = beams.Where(o => !ReferenceEquals(o, beam) &&
                Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= 0.05).ToList();

            // An end that already sits on a support stays where it is.
            if (InsideASupport(pt, columnsHere, beamsHere, walls)) return null;

            // Unit direction from the other end towards this one. A positive t below is the
            // distance from the end back to a support.
            double dirX = (pt.X - other.X) / length;
            double dirY = (pt.Y - other.Y) / length;

            // The nearest support behind the end, within the pull-back
            // distance: a crossing beam's axis or a column that carries it.
            double? best = null;
            var cand = "";
            foreach (var o in beamsHere)
            {
                if (!StructuralLayoutValidator.TryAxis(o, out bool oAlongX,
                        out double oCross, out double oLo, out double oHi))
                    continue;
                if (oAlongX == alongX) continue;

                // Example: an x-beam from x = 0 to x = 6.2 with a crossing axis at x = 6.0 gives t
                // = 0.2, and the end is pulled to 6.0. A support at or beyond the end (t ≤ 1e-6)
                // or more than 0.3 m behind it is ignored.
                double t = alongX ? (pt.X - oCross) * dirX : (pt.Y - oCross) * dirY;
                double oAlong = alongX ? pt.Y : pt.X;
                if (t <= 1e-6 || t > PullBackM || oAlong < oLo - 0.05 ||
                    oAlong > oHi + 0.05)
                    continue;
                if (best == null || t < best.Value) { best = t; cand = "the axis of beam " + StructuralLayoutValidator.Tag(o); }
            }
            foreach (var c in columnsHere)
            {
                // Projection of the column centre onto the beam line. ax is that foot point, which
                // must lie inside the column body and be carried by the column.
                double t = (pt.X - c.Start.X) * dirX + (pt.Y - c.Start.Y) * dirY;
                var ax = new Vec3(pt.X - dirX * t, pt.Y - dirY * t, pt.Z);
                if (t <= 1e-6 || t > PullBackM ||
                    !StructuralLayoutValidator.PointInColumn(c, ax, BodyTolM) ||
                    !StructuralLayoutValidator.ColumnCarriesBeamEnd(c, ax, 0.05))
                    continue;
                // A column replaces a beam only when nearer by more than 1e-6 m, so on a tie the
                // beam axis is kept.
                if (best == null || t < best.Value - 1e-6) { best = t; cand = "column " + StructuralLayoutValidator.Tag(c); }
            }
            // No support within 0.3 m behind the end, so nothing changes.
            if (!(best is double t2)) return null;

            // The new end lies t2 back along the beam's own direction and keeps the end's Z.
            var to = new Vec3(pt.X - dirX * t2, pt.Y - dirY * t2, pt.Z);
            // Leave the end alone if the stretch being cut off carries the
            // end of another beam at this level.
            if (beamsHere.Any(o => new[] { o.Start, o.End }.Any(e =>
                    StructuralLayoutValidator.DistanceToSegment(e, to, pt) <= 0.05 &&
                    StructuralLayoutValidator.Dist2(e, to) > 0.05 &&
                    StructuralLayoutValidator.BeamCarriesBeamEnd(beam, o, e, 0.05))))
                return null;

            if (isStart) beam.Start = to; else beam.End = to;
            return new BeamConnectivityResolver.Action
            {
                Member = StructuralLayoutValidator.Tag(beam),
                What = $"{(isStart ? "start" : "end")} pulled back {t2:0.###} m onto {cand}: it stuck out past the support that carries it, with nothing beyond to carry",
            };
        }

        // True while the end already lands on a support of its own: inside
        // the body of a column that carries it, within the width of another
        // beam, or on a wall that carries it.
        private static bool InsideASupport(Vec3 pt, List<PlacedMember> columns, List<PlacedMember> beams,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls) =>
            columns.Any(c => StructuralLayoutValidator.PointInColumn(c, pt, BodyTolM) &&
                             StructuralLayoutValidator.ColumnCarriesBeamEnd(c, pt, 0.05)) ||
            beams.Any(o => StructuralLayoutValidator.DistanceToSegment(pt, o.Start, o.End) <=
                           o.WidthM * 0.5 + BodyTolM) ||
            (walls != null && walls.Any(w => StructuralLayoutValidator.WallCarriesBeamEnd(w, pt, 0.0)));

        private static void Apply(PlacedMember beam, bool isStart,
            Vec3 to, PlacedMember carrier, double delta,
            List<BeamConnectivityResolver.Action> log)
        {
            if (isStart) beam.Start = to; else beam.End = to;
            log.Add(new BeamConnectivityResolver.Action
            {
                Member = StructuralLayoutValidator.Tag(beam),
                What = $"{(isStart ? "start" : "end")} taken on {Math.Abs(delta):0.###} m from the column face to the axis of beam {StructuralLayoutValidator.Tag(carrier)} over the same column: one connection, not a gap",
            });
        }
    }
}
