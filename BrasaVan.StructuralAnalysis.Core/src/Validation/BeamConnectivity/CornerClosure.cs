/*
 * Moves the near ends of two beams on one level, one whose TryAxis reports vertical and one that
 * does not, onto the plan corner where their axis lines cross. Run handles near ends that are both
 * within 0.6 of the corner and unsupported, and needs a column close to the corner on at least one
 * beam. CantileverCorners handles near ends farther than 0.6 that sit on columns or walls, at an
 * unsupported corner of a suspended slab. Both skip locked or existing members and gaps that cross
 * a void, and log one Action per move. Beam and column lists are built once per call and are not
 * rebuilt after a move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    internal static class CornerClosure
    {
        private const double ReachM = 0.6;
        private const double WallAlongM = 0.35;

        /// <summary>
        /// Where two beams on the same level stop just short of the corner they would meet at, with
        /// neither end supported, both are carried on to the corner: the beam that runs past its last
        /// column carries the other as a short cantilever.
        /// </summary>
        public static void Run(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked,
            List<BeamConnectivityResolver.Action> log,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids)
        {
            var beams = ConnectivityCommon.Beams(members);
            var columns = ConnectivityCommon.Columns(members);
            foreach (var a in beams)
                foreach (var b in beams)
                {
                    if (ReferenceEquals(a, b) || Fixed(a, locked) || Fixed(b, locked)) continue;
                    if (Math.Abs(ConnectivityCommon.MidZ(a) - ConnectivityCommon.MidZ(b)) > ConnectivityCommon.LevelTol) continue;
                    // The corner takes its X from b's axis constant and its Y from a's; a pair in
                    // the other orientation is met when the outer loop reaches the other beam.
                    if (!StructuralLayoutValidator.TryAxis(a, out var av, out var ac, out var alo, out var ahi) || !av) continue;
                    if (!StructuralLayoutValidator.TryAxis(b, out var bv, out var bc, out var blo, out var bhi) || bv) continue;

                    var corner = new Vec3(bc, ac, a.Start.Z);
                    var endA = Nearer(a, corner);
                    var endB = Nearer(b, corner);
                    double da = StructuralLayoutValidator.Dist2(endA, corner);
                    double db = StructuralLayoutValidator.Dist2(endB, corner);
                    // Both gaps must be within 0.6, and a pair whose ends both already lie within
                    // Tol of the corner is done: gaps 0.4 and 0.03 go on and both ends move, while
                    // a gap of 0.7 stops the pair.
                    if (da > ReachM || db > ReachM || (da <= ConnectivityCommon.Tol && db <= ConnectivityCommon.Tol)) continue;
                    // Only lengthening is allowed, never pulling an end back.
                    if (!Beyond(a, endA, corner) || !Beyond(b, endB, corner)) continue;
                    // An end that is already carried needs no closure.
                    if (StructuralLayoutValidator.EndSupported(a, endA, beams, columns, walls, ConnectivityCommon.Tol) ||
                        StructuralLayoutValidator.EndSupported(b, endB, beams, columns, walls, ConnectivityCommon.Tol)) continue;
                    // At least one beam must have a column close to the corner to carry the other
                    // as a cantilever.
                    if (!Overhangs(a, corner, columns) && !Overhangs(b, corner, columns)) continue;
                    if (StructuralLayoutValidator.CrossesVoid(endA, corner, corner.Z, voids, members, null) ||
                        StructuralLayoutValidator.CrossesVoid(endB, corner, corner.Z, voids, members, null)) continue;

                    // Only X and Y change, so each end keeps its own Z.
                    endA.X = corner.X; endA.Y = corner.Y;
                    endB.X = corner.X; endB.Y = corner.Y;
                    log.Add(new BeamConnectivityResolver.Action
                    {
                        Member = ConnectivityCommon.Tag(a),
                        What = $"meets beam {ConnectivityCommon.Tag(b)} at the corner ({ConnectivityCommon.R(corner.X)}, {ConnectivityCommon.R(corner.Y)}), both carried on to it: the corner has no column, so the beam that runs past " +
                               "its last column carries the other as a short cantilever and the slab edge stays framed all round"
                    });
                }
        }

        /// <summary>
        /// Where two beams end on columns or walls short of a slab corner that has no support, the
        /// nearer one runs on to the corner as a cantilever and the other runs on to rest on its tip,
        /// so both walls of the projecting part stay framed.
        /// </summary>
        public static void CantileverCorners(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked,
            List<BeamConnectivityResolver.Action> log,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids)
        {
            // A null wall list ends the method at once.
            if (walls == null) return;
            var beams = ConnectivityCommon.Beams(members);
            var columns = ConnectivityCommon.Columns(members);
            foreach (var beam in beams)
                foreach (var cross in beams)
                {
                    if (ReferenceEquals(beam, cross) || Fixed(beam, locked) || Fixed(cross, locked)) continue;
                    if (Math.Abs(ConnectivityCommon.MidZ(beam) - ConnectivityCommon.MidZ(cross)) > ConnectivityCommon.LevelTol) continue;
                    if (!StructuralLayoutValidator.TryAxis(beam, out var av, out var ac, out var alo, out var ahi) || !av) continue;
                    if (!StructuralLayoutValidator.TryAxis(cross, out var bv, out var bc, out var blo, out var bhi) || bv) continue;

                    var corner = new Vec3(bc, ac, beam.Start.Z);
                    var endA = Nearer(beam, corner);
                    var endB = Nearer(cross, corner);
                    double da = StructuralLayoutValidator.Dist2(endA, corner);
                    double db = StructuralLayoutValidator.Dist2(endB, corner);
                    // The opposite range to Run: both gaps must exceed 0.6, so no pair passes the
                    // distance tests of both methods.
                    if (da <= ReachM || db <= ReachM) continue;
                    if (!Beyond(beam, endA, corner) || !Beyond(cross, endB, corner)) continue;
                    if (!StructuralLayoutValidator.EndOnVerticalSupport(endA, columns, walls, ConnectivityCommon.Tol) ||
                        !StructuralLayoutValidator.EndOnVerticalSupport(endB, columns, walls, ConnectivityCommon.Tol)) continue;
                    // The corner must itself lack a column or wall and lie near the outline of a
                    // suspended slab.
                    if (StructuralLayoutValidator.EndOnVerticalSupport(corner, columns, walls, ConnectivityCommon.Tol) ||
                        !AtASlabCorner(members, corner)) continue;

                    PlacedMember outer, along;
                    Vec3 outerEnd, alongEnd;
                    double d, dFar;
                    // The shorter gap becomes the cantilever and the other beam runs on to rest on
                    // its tip; equal gaps make the vertical beam the cantilever.
                    if (da <= db) { outer = beam; along = cross; outerEnd = endA; alongEnd = endB; d = da; dFar = db; }
                    else { outer = cross; along = beam; outerEnd = endB; alongEnd = endA; d = db; dFar = da; }
                    // Example: gaps 1.2 and 3.0 pass; a cantilever over 2.5 or a far gap over 6.0
                    // stops the pair.
                    if (d > 2.5 || dFar > 6.0) continue;
                    if (!AlongAWall(outerEnd, corner, walls) || !AlongAWall(alongEnd, corner, walls)) continue;
                    if (StructuralLayoutValidator.CrossesVoid(outerEnd, corner, corner.Z, voids, members, null) ||
                        StructuralLayoutValidator.CrossesVoid(alongEnd, corner, corner.Z, voids, members, null)) continue;

                    outerEnd.X = corner.X; outerEnd.Y = corner.Y;
                    alongEnd.X = corner.X; alongEnd.Y = corner.Y;
                    log.Add(new BeamConnectivityResolver.Action
                    {
                        Member = ConnectivityCommon.Tag(outer),
                        What = $"runs on {ConnectivityCommon.R(d)} m past its last column as a cantilever to the corner ({ConnectivityCommon.R(corner.X)}, {ConnectivityCommon.R(corner.Y)}), where no column can stand, and beam {ConnectivityCommon.Tag(along)} " +
                               $"runs on {ConnectivityCommon.R(dFar)} m to rest on its tip: the corner of the projecting part is framed along both its walls"
                    });
                }
        }

        /// <summary>
        /// The slab must be above grade, have at least three outline points, lie within 0.3 of the
        /// corner height, and have an outline corner within 0.35 of the point.
        /// </summary>
        private static bool AtASlabCorner(List<PlacedMember> members, Vec3 p) =>
            members.Any(s => s.Type == PlacedMemberType.Slab && !s.OnGrade && s.Outline != null && s.Outline.Count >= 3 &&
                Math.Abs(s.ElevationZ - p.Z) <= ConnectivityCommon.MinPartM &&
                StructuralLayoutValidator.PolygonCorners(s.Outline).Any(k => StructuralLayoutValidator.Dist2(k, p) <= WallAlongM));

        private static bool AlongAWall(Vec3 from, Vec3 to, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            // The test uses the midpoint of the gap at the corner height.
            var mid = new Vec3((from.X + to.X) * 0.5, (from.Y + to.Y) * 0.5, to.Z);
            // A gap whose Y values match is taken as running along X, any other as running along
            // Y.
            bool alongX = Math.Abs(from.Y - to.Y) < 1e-6;
            // The wall must run the same way, reach or stand on that level, and pass within half
            // its thickness plus 0.35 of the midpoint: a 0.2 thick wall allows 0.45.
            return walls.Any(w => (alongX ? Math.Abs(w.A.Y - w.B.Y) < 1e-3 : Math.Abs(w.A.X - w.B.X) < 1e-3) &&
                              (StructuralLayoutValidator.WallRisesTo(w, to.Z) || StructuralLayoutValidator.WallStandsOn(w, to.Z)) &&
                              StructuralLayoutValidator.DistanceToSegment(mid, w.A, w.B) <= w.ThicknessM * 0.5 + WallAlongM);
        }

        /// <summary>Members the solver must not move: pinned by the caller, or part of the existing structure.</summary>
        private static bool Fixed(PlacedMember b, Func<PlacedMember, bool> locked) =>
            locked(b) || ExistingBeams.Is(b);

        /// <summary>
        /// On a tie the Start end is taken.
        /// </summary>
        private static Vec3 Nearer(PlacedMember b, Vec3 p) =>
            StructuralLayoutValidator.Dist2(b.Start, p) <= StructuralLayoutValidator.Dist2(b.End, p) ? b.Start : b.End;

        /// <summary>
        /// Compares the far end's distance to the corner with its distance to the chosen end, with
        /// 1e-6 slack: far end at 0, near end at 4, corner at 4.3 passes, corner at 3.8 fails.
        /// </summary>
        private static bool Beyond(PlacedMember b, Vec3 end, Vec3 p)
        {
            var away = ReferenceEquals(end, b.Start) ? b.End : b.Start;
            return StructuralLayoutValidator.Dist2(away, p) >= StructuralLayoutValidator.Dist2(away, end) - 1e-6;
        }

        private static bool Overhangs(PlacedMember b, Vec3 p, List<PlacedMember> columns)
        {
            // The far end is taken from the corner, the End on a tie, and sets the direction
            // searched along the beam.
            var reach = StructuralLayoutValidator.Dist2(b.Start, p) <= StructuralLayoutValidator.Dist2(b.End, p) ? b.End : b.Start;
            double len = StructuralLayoutValidator.Dist2(reach, p);
            // A far end on the corner gives no direction, so no overhang.
            if (len < 1e-6) return false;
            double ux = (reach.X - p.X) / len, uy = (reach.Y - p.Y) / len;
            foreach (var column in columns)
            {
                double along = (column.Start.X - p.X) * ux + (column.Start.Y - p.Y) * uy;
                // A column counts only when its Start projects between 0.05 and 1.5 from the
                // corner and before the far end: corner (0,0), far end (5,0), column at (1.2,
                // 0.02) is tested at (1.2, 0).
                if (along <= 0.05 || along > 1.5 || along >= len) continue;
                if (StructuralLayoutValidator.ColumnCarriesBeamEnd(column, new Vec3(p.X + ux * along, p.Y + uy * along, p.Z), 0.05)) return true;
            }
            return false;
        }
    }
}
