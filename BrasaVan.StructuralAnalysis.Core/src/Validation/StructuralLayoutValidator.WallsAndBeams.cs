using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static partial class StructuralLayoutValidator
    {
        /// <summary>
        /// Each hole edge left unsupported, with its slab and hole polygon. wholeEdge switches to
        /// the stricter OpeningEdgeCarried test.
        /// </summary>
        internal static List<(PlacedMember Slab, Vec3 A, Vec3 B, List<Vec3> Holes)> UnframedOpeningEdges(
            IEnumerable<PlacedMember> slabs, IEnumerable<PlacedMember> beams,
            IReadOnlyList<WallLine> walls, IEnumerable<PlacedMember> columns = null, bool wholeEdge = false)
        {
            List<(PlacedMember, Vec3, Vec3, List<Vec3>)> missing = new List<(PlacedMember, Vec3, Vec3, List<Vec3>)>();
            List<PlacedMember> bl = beams.ToList();
            // Stays null when no columns are passed, and LedgeOnBeam then receives null.
            List<PlacedMember> cols = columns != null ? columns.ToList() : null;
            foreach (PlacedMember s in slabs)
            {
                if (s.Holes == null) continue;
                foreach (List<Vec3> hole in s.Holes)
                {
                    if (hole == null || hole.Count < 3) continue;
                    // Skip if the hole itself is too small to need support.
                    double hw = hole.Max(p => p.X) - hole.Min(p => p.X);
                    double hw2 = hole.Max(p => p.Y) - hole.Min(p => p.Y);
                    // Skips holes whose bounding box has no side of 1 m or more, or covers under
                    // 0.5 m². A 0.8 x 0.8 hole is skipped, and so is a 2.0 x 0.2 hole (area 0.4).
                    if (Math.Max(hw, hw2) < 1.0 || (hw * hw2) < 0.5) continue;

                    for (int i = 0; i < hole.Count; i++)
                    {
                        // Edge points take the slab's elevation; the hole vertices' own Z is
                        // ignored.
                        Vec3 a = new Vec3(hole[i].X, hole[i].Y, s.ElevationZ);
                        // The modulo closes the polygon with the edge from the last vertex back to
                        // the first.
                        Vec3 b = new Vec3(hole[(i + 1) % hole.Count].X, hole[(i + 1) % hole.Count].Y, s.ElevationZ);
                        if (Dist2(a, b) < 1.0) continue;
                        // An edge is missing support unless it is carried or sits as a ledge on a beam.
                        if ((wholeEdge ? !OpeningEdgeCarried(s, a, b, bl, walls)
                                       : !SlabEdgeCarried(s, a, b, bl, walls, null))
                            && !LedgeOnBeam(s, a, b, hole, bl, cols))
                            missing.Add((s, a, b, hole));
                    }
                }
            }
            return missing;
        }

        /// <summary>
        /// An opening edge counts as carried only when the whole edge is carried and its
        /// middle third, from one third to two thirds of its length, is carried as well.
        /// </summary>
        internal static bool OpeningEdgeCarried(PlacedMember s, Vec3 a, Vec3 b,
            IEnumerable<PlacedMember> beams, IReadOnlyList<WallLine> walls)
        {
            Vec3 Along(double t) => new Vec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

            // Both the full edge and its middle third must pass; failing the full edge returns at
            // once.
            if (!SlabEdgeCarried(s, a, b, beams, walls, null)) return false;
            return SlabEdgeCarried(s, Along(1.0 / 3.0), Along(2.0 / 3.0),
                beams, walls, null);
        }

        /// <summary>
        /// Walls above the lowest level that stand on a floor's slab (not over one of its
        /// holes) while no beam carries them, each paired with the slab it stands on.
        /// </summary>
        internal static List<(WallLine, PlacedMember)> WallsOnSlabsWithoutBeams(
            IReadOnlyList<WallLine> walls, IEnumerable<PlacedMember> slabs,
            IEnumerable<PlacedMember> beams, IReadOnlyList<double> levels)
        {
            List<(WallLine, PlacedMember)> missing = new List<(WallLine, PlacedMember)>();
            if (walls == null) return missing;
            List<PlacedMember> ss = slabs.Where(s => s.Outline != null && s.Outline.Count >= 3).ToList();
            if (ss.Count == 0) return missing;
            // Falls back to the lowest slab when no levels are given. Walls within 0.5 m above
            // this level are skipped.
            double lowest = (levels != null && levels.Count > 0) ? levels.Min()
                : ss.Min(s => s.ElevationZ);
            List<PlacedMember> bl = beams.ToList();
            foreach (WallLine w in walls)
            {
                // The ground floor's own walls stand on the foundation, not slabs.
                if (double.IsNaN(w.BaseZM) || w.BaseZM <= lowest + 0.5) continue;
                // Short stubs are skipped.
                if (Math.Sqrt(Math.Pow(w.B.X - w.A.X, 2) + Math.Pow(w.B.Y - w.A.Y, 2)) < 0.6) continue;
                Vec3 mid = new Vec3((w.A.X + w.B.X) * 0.5, (w.A.Y + w.B.Y) * 0.5, w.BaseZM);
                // When several slabs match, the first in list order is taken as host.
                PlacedMember host = ss.FirstOrDefault(s => Math.Abs(s.ElevationZ - w.BaseZM) <= 0.3
                    && PointInPolygon(mid, s.Outline) && !InAnyHole(s, mid));
                if (host == null) continue; // floats in an opening (or off the floor)
                if (WallAboveIsCarried(w, w.BaseZM, bl, walls)) continue;
                missing.Add((w, host));
            }
            return missing;
        }

        /// <summary>A wall stands on a floor whose surface lies within 0.3 m of the wall base.</summary>
        internal static bool WallStandsOn(WallLine w, double z)
            => !double.IsNaN(w.BaseZM) && Math.Abs(w.BaseZM - z) <= 0.3;

        /// <summary>A wall rises to a floor of surface z: its base lies below that floor and
        /// its top reaches it (with half a metre of slack). NaN = geometry unknown, counted
        /// as rising.</summary>
        internal static bool WallRisesTo(WallLine w, double z)
            => double.IsNaN(w.BaseZM) || double.IsNaN(w.TopZM)
               || (w.BaseZM < z - 0.5 && w.TopZM >= z - 0.5);

        /// <summary>The wall a beam line lies in — same long axis, within 0.5 m across,
        /// overlapping its extent meaningfully — and whether the wall stands on the beam
        /// level (<paramref name="upper"/>).</summary>
        internal static WallLine? WallForBeamLine(bool alongX, double cross, double lo, double hi,
            double z, IReadOnlyList<WallLine> walls, out bool upper, bool preferBelow = false)
        {
            upper = false;
            if (walls == null) return null;
            WallLine? best = null;
            double bestD = double.MaxValue;
            foreach (WallLine w in walls)
            {
                // A wall counts as running along X when its ends differ in Y by under 1 mm.
                // Diagonal walls match neither axis and are never chosen.
                bool wAlongX = Math.Abs(w.B.Y - w.A.Y) < 1e-3;
                bool wAlongY = Math.Abs(w.B.X - w.A.X) < 1e-3;
                if (alongX ? !wAlongX : !wAlongY) continue; // same long axis only
                double d = Math.Abs((alongX ? w.A.Y : w.A.X) - cross);
                if (d > 0.5) continue;
                double wMin = alongX ? Math.Min(w.A.X, w.B.X) : Math.Min(w.A.Y, w.B.Y);
                double wMax = alongX ? Math.Max(w.A.X, w.B.X) : Math.Max(w.A.Y, w.B.Y);
                // Require a meaningful overlap between the beam and the wall run.
                if (Math.Min(hi, wMax) - Math.Max(lo, wMin) < Math.Min(1.0, (hi - lo) / 3.0)) continue;
                bool atBeamLevel = WallStandsOn(w, z);
                bool floorRides = WallRisesTo(w, z);
                if (!atBeamLevel && !floorRides) continue;
                // The preferred reading costs nothing; the other one adds 10 to the cross offset.
                double cost = ((preferBelow ? floorRides : atBeamLevel) ? 0.0 : 10.0) + d;
                // upper reports the chosen wall's own reading, even when preferBelow picked it for
                // rising.
                if (cost < bestD) { bestD = cost; best = w; upper = atBeamLevel; }
            }
            return best;
        }

        /// <summary>Whether beams at/near level z run along the wall: at least six of seven
        /// points sampled along its run must lie near a beam.</summary>
        internal static bool WallHasBeamAlong(WallLine w, double z, IEnumerable<PlacedMember> beams)
        {
            List<PlacedMember> at = beams
                .Where(b => b.Start != null && b.End != null && Math.Abs(BeamZ(b) - z) <= 0.3)
                .ToList();
            int covered = 0;
            int samples = 7;
            for (int i = 0; i < samples; i++)
            {
                // Samples the centres of seven equal slices (1/14, 3/14 … 13/14), so the wall's
                // very ends are never tested.
                double t = (i + 0.5) / samples;
                Vec3 p = new Vec3(w.A.X + (w.B.X - w.A.X) * t, w.A.Y + (w.B.Y - w.A.Y) * t, z);
                // The reach is half the wall plus 0.2 m, but never under 0.5 m. A 0.2 m wall gets
                // 0.5, an 0.8 m wall gets 0.6.
                if (at.Any(b => DistanceToSegment(p, b.Start, b.End)
                                <= Math.Max(w.ThicknessM * 0.5 + 0.2, 0.5))) covered++;
            }
            // One uncovered sample out of seven is tolerated.
            return covered >= 6;
        }

        /// <summary>A wall of known height that rises to the floor at z and is at least
        /// 0.6 m long.</summary>
        internal static bool WallToFrameAt(WallLine w, double z)
        {
            if (double.IsNaN(w.BaseZM) || double.IsNaN(w.TopZM)) return false;
            // Unlike WallRisesTo, a wall with unknown base or top never qualifies.
            if (!(w.BaseZM < z - 0.5) || !(w.TopZM >= z - 0.5)) return false;
            return Math.Sqrt(Math.Pow(w.B.X - w.A.X, 2) + Math.Pow(w.B.Y - w.A.Y, 2)) >= 0.6;
        }

        /// <summary>
        /// A wall rising to level z needs a beam along it when it is structural or lies on
        /// a slab edge.
        /// </summary>
        internal static bool WallNeedsBeamAlong(WallLine w, double z,
            IEnumerable<PlacedMember> slabs)
            => WallToFrameAt(w, z) && (w.IsStructural || WallOnSlabEdge(w, z, slabs));

        internal static bool WallOnSlabEdge(WallLine w, double z, IEnumerable<PlacedMember> slabs)
        {
            // Slabs within 0.5 m of z count as this floor.
            List<PlacedMember> here = slabs.Where(s => Math.Abs(s.ElevationZ - z) <= 0.5).ToList();
            if (here.Count == 0) return true; // no slab judgement possible: keep the strict rule
            double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return false;
            // Normal direction of the wall line.
            double nx = -dy / len, ny = dx / len;
            double halfT = w.ThicknessM * 0.5 + 0.3; // just off each face
            // Sample five positions along the wall; a slab missing on one face, or at a
            // different height on each face, marks the wall as standing on a slab edge.
            foreach (double t in new[] { 0.15, 0.325, 0.5, 0.675, 0.85 })
            {
                double xm = w.A.X + dx * t, ym = w.A.Y + dy * t;
                double? su = SlabZAt(xm + nx * halfT, ym + ny * halfT);
                double? sv = SlabZAt(xm - nx * halfT, ym - ny * halfT);
                if (!su.HasValue && !sv.HasValue) continue;
                // Faces differing by more than 0.02 m, or a slab on one face only, mark an edge.
                // Positions with no slab on either face are ignored.
                if (!(su.HasValue && sv.HasValue) || Math.Abs(su.Value - sv.Value) > 0.02) return true;
            }
            return false;

            // The first slab in list order containing the point supplies its elevation.
            double? SlabZAt(double px, double py)
            {
                Vec3 p = new Vec3(px, py, z);
                foreach (PlacedMember s in here)
                    if (s.Outline != null && s.Outline.Count >= 3
                        && PointInPolygon(p, s.Outline) && !InAnyHole(s, p))
                        return s.ElevationZ;
                return null;
            }
        }

        /// <summary>How heavy a wall at least is: the structural flag, or a masonry-thick
        /// body (at least 0.195 m).</summary>
        internal static bool IsHeavyWall(WallLine w) => w.IsStructural || w.ThicknessM >= 0.195;

        internal static string WallKind(WallLine w)
            => w.IsStructural ? "load-bearing" : (IsHeavyWall(w) ? "heavy masonry" : "partition");

        /// <summary>The wall a beam sits in: the wall found for the beam's line whose axis
        /// lies within half its thickness + 0.1 m of the beam's centreline (widened when the
        /// beam already has that wall's engaged-beam width).</summary>
        internal static WallLine? WallBeamSitsIn(PlacedMember b, IReadOnlyList<WallLine> walls)
        {
            if (!TryAxis(b, out bool alongX, out double cross, out double lo, out double hi))
                return null;
            // preferBelow favours a wall rising up to the beam over one standing on the beam
            // level.
            WallLine? w = WallForBeamLine(alongX, cross, lo, hi, BeamZ(b), walls, out _, preferBelow: true);
            if (w == null) return null;
            double hereHalf = w.GetValueOrDefault().ThicknessM * 0.5 + 0.1;
            double hereWidth = WallBeamWidth(w.GetValueOrDefault());
            // A beam already at this wall's engaged width gets extra slack of half its difference
            // from 0.25 plus FootprintToleranceM. For a 0.20 m width that is 0.025 m more.
            if (Math.Abs(b.WidthM - hereWidth) < 1e-3) hereHalf += Math.Abs(0.25 - hereWidth) * 0.5 + FootprintToleranceM;
            return Math.Abs((alongX ? w.GetValueOrDefault().A.Y : w.GetValueOrDefault().A.X) - cross) > hereHalf ? null : w;
        }

        /// <summary>The beam width for a beam: the engaged-wall width of the wall it sits in,
        /// or 0.25 m when it sits in none.</summary>
        internal static double BeamWidthFor(PlacedMember b, IReadOnlyList<WallLine> walls)
        {
            WallLine? w = WallBeamSitsIn(b, walls);
            return w == null ? 0.25 : WallBeamWidth(w.GetValueOrDefault());
        }

        private static double WallBeamWidth(WallLine w)
            => Math.Round(Math.Min(0.30, Math.Max(MinBeamWidthM, Math.Floor(w.ThicknessM / 0.05 + 1e-6) * 0.05)), 3);

        /// <summary>
        /// The wall opening whose top lies below a beam in a wall rising to the beam,
        /// with the smallest vertical gap between the beam and the opening's top.
        /// The beam must lie across the opening's wall and overlap its span by more than 0.05 m.
        /// </summary>
        internal static (double Gap, WallOpening Opening)? OpeningUnderBeam(
            PlacedMember b, IReadOnlyList<WallLine> walls, IReadOnlyList<WallOpening> openings)
        {
            if (openings == null || walls == null
                || !TryAxis(b, out bool alongX, out double cross, out double lo, out double hi))
                return null;
            double beamTop = BeamZ(b);
            (double Gap, WallOpening Opening)? best = null;
            foreach (WallOpening op in openings)
            {
                // Openings whose top is unknown or at or above the beam top are skipped.
                if (double.IsNaN(op.TopZM) || op.TopZM >= beamTop) continue;
                if (op.WidthM <= MinDimensionM) continue; // zero span
                WallLine? host = HostWallOf(op, walls);
                if (host == null || !WallRisesTo(host.GetValueOrDefault(), beamTop)) continue;
                // The crossing tolerance is half the wall plus half the beam width.
                if (Math.Abs((alongX ? op.Centre.Y : op.Centre.X) - cross)
                    > host.GetValueOrDefault().ThicknessM * 0.5 + b.WidthM * 0.5) continue;
                double os = alongX ? op.Centre.X : op.Centre.Y;
                double ov = Math.Min(hi, os + op.WidthM * 0.5) - Math.Max(lo, os - op.WidthM * 0.5);
                // Overlap is measured along the beam axis. A beam from 0 to 4 and a 1.0 m opening
                // centred at 4.4 overlap by 0.1 and pass.
                if (ov <= 0.05) continue;
                double gap = beamTop - op.TopZM;
                // Keeps the smallest gap. On a tie the earlier opening stays.
                if (best == null || gap < best.GetValueOrDefault().Gap) best = (gap, op);
            }
            return best;
        }

        /// <summary>(clear height, level) for the highest level more than 1.5 m below the
        /// beam; null when there is none, or when the beam sits in a wall that rises to it.</summary>
        internal static (double Clear, double Level)? ClearHeightUnder(
            PlacedMember b, IReadOnlyList<WallLine> walls, IReadOnlyList<double> levels)
        {
            if (levels == null || b.Start == null || b.End == null) return null;
            double beamTop = BeamZ(b);
            // Only levels more than 1.5 m below the beam top count.
            List<double> below = levels.Where(l => l < beamTop - 1.5).ToList();
            if (below.Count == 0) return null;
            // A beam sitting in a wall that rises to its top is framed by that wall.
            WallLine? host = WallBeamSitsIn(b, walls);
            if (host != null && WallRisesTo(host.GetValueOrDefault(), beamTop)) return null;
            double level = below.Max();
            // Treats BeamZ as the beam's top, so the soffit is one depth lower. For example a top
            // of 6.0 and depth 0.5 over levels {0, 3.0, 4.8} gives level 3.0 and clear 2.5, since
            // 4.8 is not below 4.5.
            return (beamTop - b.DepthM - level, level);
        }

        /// <summary>Clear distance between column a (at ax, ay) and column b, net of both
        /// columns' half extents along the line joining them.</summary>
        internal static double ColumnClearDistance(PlacedMember a, double ax, double ay, PlacedMember b)
        {
            double dx = b.Start.X - ax;
            double dy = b.Start.Y - ay;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // Half extents are taken along the joining direction. The result turns negative when
            // the footprints overlap.
            return dist - ColumnHalfExtent(a, dx, dy) - ColumnHalfExtent(b, dx, dy);
        }

        /// <summary>
        /// Columns are compared only when their bases lie within 1 mm in height.
        /// </summary>
        internal static bool SpacingApplies(PlacedMember a, PlacedMember b)
            => a.Start != null && b.Start != null && Math.Abs(a.Start.Z - b.Start.Z) <= 1e-3;

        internal static List<ColumnSpan> ColumnSpansAlongBeamLines(IEnumerable<PlacedMember> beams,
            IEnumerable<PlacedMember> columns, double tolM)
        {
            // Only column-typed members with a start point are spaced.
            List<PlacedMember> cols = columns
                .Where(c => c.Type == PlacedMemberType.Column && c.Start != null)
                .ToList();
            List<ColumnSpan> spans = new List<ColumnSpan>();
            foreach (BeamLine line in BeamLines(beams)) spans.AddRange(SpansAlong(line, cols, tolM));
            return spans;
        }

        /// <summary>Groups axis-aligned beams into lines sharing direction, cross position
        /// and height (each within 0.05 m).</summary>
        private static List<BeamLine> BeamLines(IEnumerable<PlacedMember> beams)
        {
            List<BeamLine> lines = new List<BeamLine>();
            foreach (PlacedMember c in beams)
            {
                if (c.Type != PlacedMemberType.Beam || c.Start == null || c.End == null) continue;
                double dx = c.End.X - c.Start.X;
                double dy = c.End.Y - c.Start.Y;
                bool alongX;
                // Axis tolerance is 5 mm. Diagonal and near zero-length beams join no line.
                if (Math.Abs(dy) <= 0.005 && Math.Abs(dx) > 0.005) alongX = true;
                else if (Math.Abs(dx) <= 0.005 && Math.Abs(dy) > 0.005) alongX = false;
                else continue;
                double cross = alongX ? (c.Start.Y + c.End.Y) * 0.5 : (c.Start.X + c.End.X) * 0.5;
                double z = (c.Start.Z + c.End.Z) * 0.5;
                double lo = alongX ? Math.Min(c.Start.X, c.End.X) : Math.Min(c.Start.Y, c.End.Y);
                double hi = alongX ? Math.Max(c.Start.X, c.End.X) : Math.Max(c.Start.Y, c.End.Y);
                // Lines are matched against the first beam's cross position and height, which
                // never update. Beams can therefore chain into separate lines if each drifts under
                // 0.05 m from its neighbour.
                BeamLine line = lines.Find(g => g.AlongX == alongX
                    && Math.Abs(g.Line - cross) <= 0.05 && Math.Abs(g.Z - z) <= 0.05);
                if (line == null)
                {
                    line = new BeamLine { AlongX = alongX, Line = cross, Z = z };
                    lines.Add(line);
                }
                // Each beam keeps its own extent along the line.
                line.Items.Add((c, lo, hi));
            }
            return lines;
        }
    }
}
