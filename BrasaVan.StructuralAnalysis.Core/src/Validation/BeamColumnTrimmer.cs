using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Corrects small errors in placed beams: levels slightly sloping beams, lays beams
    /// on the line of the wall or columns that carry them, and moves a beam's end to the
    /// face of the column it frames into. Members are edited in place, not rebuilt.
    /// </summary>
    public static class BeamColumnTrimmer
    {
        /// <summary>
        /// How far, measured across a beam's own run, a column may sit off the beam and
        /// still count as served by it.
        /// </summary>
        internal const double ServeLateralM = 0.5;
        private const double NegligibleShiftM = 0.0001;
        private const double ColumnLineAgreementM = 0.02;
        private const double MaxFaceGapM = 0.4;
        private const double MinRemainingM = 0.3;
        /// <summary>
        /// A beam counts as running along a wall only if their directions agree to within
        /// ~11 degrees.
        /// </summary>
        private const double ParallelCosine = 0.98;
        /// <summary>Below this, an axis is treated as zero - the wall runs exactly along X or Y.</summary>
        private const double AxisSine = 0.001;
        /// <summary>
        /// How far beyond half the wall's thickness plus the beam's width the beam's ends
        /// may lie across the wall and still count as on it.
        /// </summary>
        private const double WallReachExtraM = 0.35;
        /// <summary>
        /// Added to the distance of a wall the beam does not stand on, so that of two walls
        /// within reach the one the beam stands on is preferred.
        /// </summary>
        private const double LowerWallPenalty = 10d;
        /// <summary>
        /// How much of the beam's run must lie along the wall for the wall to count as
        /// under it - this much, or a third of the beam's length if that is less.
        /// </summary>
        private const double MinWallOverlapM = 1d;
        /// <summary>
        /// How close a beam's run must be to exactly along X or exactly along Y to be
        /// treated as running along that axis.
        /// </summary>
        private const double AxisAlignedM = 0.005;
        private const double FaceInsetM = 0.01;
        private const double FarFaceSlackM = 0.01;
        private const double OpeningSampleStepM = 0.25;
        /// <summary>
        /// How far inside a beam's side faces it is sampled when testing whether a
        /// candidate line stands over a hole.
        /// </summary>
        private const double OpeningSampleInsetM = 0.02;
        /// <summary>
        /// How much of a hole's edge a beam must run along for that edge to count as an
        /// edge of the opening the beam bounds.
        /// </summary>
        private const double EdgeShare = 0.6;
        /// <summary>
        /// How far beyond half the beam's width a line may lie from a hole's edge and
        /// still be on that edge.
        /// </summary>
        private const double EdgeFaceTolM = 0.03;
        /// <summary>
        /// How far off another beam's own line a candidate line may lie and still be that
        /// beam's run.
        /// </summary>
        private const double LineBeamM = 0.15;
        /// <summary>How near two beams must run along the same line to count as end to end.</summary>
        private const double SameLineM = 0.001;
        /// <summary>
        /// How close in height two beams must lie to be considered at one level.
        /// </summary>
        private const double SameLevelM = 0.05;
        /// <summary>
        /// How far below a beam a column's top may lie and still carry the beam.
        /// </summary>
        private const double ColumnTopBelowBeamM = 0.3;
        /// <summary>
        /// How far below a beam a column's base must lie at least for the column to
        /// carry the beam.
        /// </summary>
        private const double ColumnBottomBelowBeamM = 0.5;

        /// <summary>
        /// One change made to a member.
        /// </summary>
        public sealed class Correction
        {
            public string Member { set; get; } = "";
            public string Kind { set; get; } = "";
            public string End { set; get; } = "";
            public string Column { set; get; } = "";
            public double FromX { set; get; }
            public double FromY { set; get; }
            public double ToX { set; get; }
            public double ToY { set; get; }
            public double FromZ { set; get; }
            public double ToZ { set; get; }
            /// <summary>
            /// The size of the change in metres, whether a trim, an extension, a shift or a rise.
            /// </summary>
            public double TrimmedM { set; get; }
        }

        public static List<Correction> Trim(IReadOnlyList<PlacedMember> members)
        {
            // Without walls no wall frames exist, so beams are aligned to column centres only.
            return Trim(members, null, null);
        }

        /// <summary>
        /// Levels, aligns and trims the placed beams in place and returns the corrections
        /// made. The walls and the real floor outlines give the wall frames beams are laid
        /// along; the voids are floor openings a beam must not be moved into.
        /// </summary>
        public static List<Correction> Trim(IReadOnlyList<PlacedMember> members,
                                            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
                                            IReadOnlyList<List<Vec3>> realFloorOutlines,
                                            IReadOnlyList<List<Vec3>> voids = null)
        {
            var corrections = new List<Correction>();
            if (members == null || members.Count == 0) return corrections;

            // Beams missing an end, and those ExistingBeams.Is selects, are never edited.
            var beams = members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null && !ExistingBeams.Is(m)).ToList();
            if (beams.Count == 0) return corrections;
            // Levelling runs first so that alignment and snapping compare beam heights, wall
            // heights and joints at the beams' final height.
            foreach (var beam in beams)
                TryLevel(beam, corrections);

            var columns = members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            // Every slab is passed on; the hole tests below skip slabs that have no holes.
            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            var frames = WallFrames(members, walls, realFloorOutlines);
            AlignAcross(beams, columns, slabs, frames, voids, corrections);
            SnapEndsToColumnFaces(beams, columns, corrections);
            return corrections;
        }

        /// <summary>
        /// The wall frames built from the given walls and the slabs' combined outlines;
        /// none when there are no walls.
        /// </summary>
        private static List<StructuralLayoutValidator.WallFrame> WallFrames(IReadOnlyList<PlacedMember> members,
                                                                                   IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
                                                                                   IReadOnlyList<List<Vec3>> realFloorOutlines)
        {
            if (walls == null || walls.Count == 0) return new List<StructuralLayoutValidator.WallFrame>();

            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            return StructuralLayoutValidator.BuildWallFrames(walls, StructuralLayoutValidator.CombineOutlines(slabs, realFloorOutlines));
        }

        /// <summary>
        /// Lays every beam that does not continue another on its line either on the line
        /// of the wall under it or, failing that, on its columns' centres.
        /// </summary>
        private static void AlignAcross(List<PlacedMember> beams, List<PlacedMember> columns,
                                        List<PlacedMember> slabs, List<StructuralLayoutValidator.WallFrame> frames,
                                        IReadOnlyList<List<Vec3>> voids, List<Correction> corrections)
        {
            foreach (var beam in beams)
            {
                // A beam whose run meets another's end to end on the same line is not moved
                // across, since that would offset it from the line the two share. Beams are
                // handled in list order, and each sees earlier beams already moved.
                if (ContinuesOnItsLine(beam, beams)) continue;
                // TryAlignToWall returns true whenever a wall is found under the beam, even when
                // it declines to move it, so column-centre alignment is only tried for beams with
                // no wall under them.
                if (TryAlignToWall(beam, frames, columns, slabs, beams, voids, corrections)) continue;
                TryAlignToColumnCentres(beam, columns, slabs, corrections);
            }
        }

        /// <summary>
        /// Moves beam ends to the face of the column they frame into. An end joined to
        /// another beam on the same line is left alone, and no end is moved so far that
        /// less than `MinRemainingM` of the beam remains.
        /// </summary>
        private static void SnapEndsToColumnFaces(List<PlacedMember> beams, List<PlacedMember> columns,
                                                   List<Correction> corrections)
        {
            if (columns.Count == 0) return;

            foreach (var beam in beams)
            {
                // An end that meets another beam's end on the same line is a splice, not a column
                // joint, so it is not snapped.
                if (!JointAt(beam, beam.Start, beams)) TrySnapEndToColumnFace(beam, true, columns, corrections);
                if (!JointAt(beam, beam.End, beams)) TrySnapEndToColumnFace(beam, false, columns, corrections);
            }
        }

        /// <summary>
        /// Raises the lower end of a slightly sloping beam to the height of its higher end.
        /// Beams whose ends differ by more than a metre are left as they are.
        /// </summary>
        private static void TryLevel(PlacedMember beam, List<Correction> corrections)
        {
            double s = beam.Start.Z;
            double e = beam.End.Z;
            double d = Math.Abs(e - s);
            // A difference below NegligibleShiftM counts as already level. More than a metre is
            // left as it stands.
            if (d <= NegligibleShiftM) return;
            if (d > 1d) return;

            // The lower end is raised. For ends at 3.00 and 3.02, both become 3.02 and the record
            // shows 0.02.
            double z = Math.Max(s, e);
            corrections.Add(new Correction
            {
                Member = Name(beam, "beam"),
                Kind = "levelled",
                End = "both",
                FromX = Round(beam.Start.X), FromY = Round(beam.Start.Y), ToX = Round(beam.Start.X), ToY = Round(beam.Start.Y),
                FromZ = Round(Math.Min(s, e)), ToZ = Round(z), TrimmedM = Round(d),
            });
            beam.Start.Z = z;
            beam.End.Z = z;
        }

        /// <summary>
        /// Lays a beam's run on the line of the wall it runs along. A move that would
        /// take the beam off an opening's edge onto another beam's line, or into a floor
        /// opening, is not made. Returns whether a wall was found under the beam.
        /// </summary>
        private static bool TryAlignToWall(PlacedMember beam, List<StructuralLayoutValidator.WallFrame> frames,
                                           List<PlacedMember> columns, List<PlacedMember> slabs, List<PlacedMember> beams,
                                           IReadOnlyList<List<Vec3>> voids, List<Correction> corrections)
        {
            var frame = WallUnder(beam, frames);
            if (frame == null) return false;

            var wf = frame.Value;
            double wxTarget = WallLineTarget(beam, wf, columns, beams, slabs);
            // Each end gets its own shift, so a beam slightly skewed to the wall ends up parallel
            // to it on the target line. The record shows only the start's move, with the larger of
            // the two shifts.
            double wadj = wxTarget - Across(beam.Start, wf);
            double wadj2 = wxTarget - Across(beam.End, wf);
            if (Math.Abs(wadj) < NegligibleShiftM && Math.Abs(wadj2) < NegligibleShiftM) return true;

            bool alongXWall = Math.Abs(beam.End.Y - beam.Start.Y) <= AxisAlignedM;
            bool alongYWall = Math.Abs(beam.End.X - beam.Start.X) <= AxisAlignedM;
            // Beams counting as both or neither axis skip the opening checks below.
            if (alongXWall != alongYWall)
            {
                double wline = alongXWall ? beam.Start.Y : beam.Start.X;
                // This is where the beam's start would lie on its own axis after the move. For an
                // along-X beam, only the Y part of the shift applies.
                double cand = wline + wadj * (alongXWall ? wf.NY : wf.NX);
                // The move is skipped when it would take a beam off an opening's edge onto a line
                // another beam already runs along. This check only applies to beams close to
                // exactly along X or Y; others are moved without it.
                if (OnOpeningEdge(beam, alongXWall, wline, slabs) && !OnOpeningEdge(beam, alongXWall, cand, slabs)
                    && LineHasBeam(beam, alongXWall, cand, beams))
                    return true;
                // For a wall the beam does not stand on, the move is skipped when it would take a
                // beam off an opening's edge and into a floor opening that its current line
                // avoids.
                if (!StructuralLayoutValidator.WallStandsOn(wf.Wall, StructuralLayoutValidator.BeamZ(beam))
                    && OnOpeningEdge(beam, alongXWall, wline, slabs) && InFloorOpening(beam, alongXWall, cand, slabs, voids)
                    && !InFloorOpening(beam, alongXWall, wline, slabs, voids))
                    return true;
            }
            corrections.Add(new Correction
            {
                Member = Name(beam, "beam"), Kind = "laid on its wall's line", End = "both",
                FromX = Round(beam.Start.X), FromY = Round(beam.Start.Y), ToX = Round(beam.Start.X + wadj * wf.NX), ToY = Round(beam.Start.Y + wadj * wf.NY),
                FromZ = Round(beam.Start.Z), ToZ = Round(beam.Start.Z), TrimmedM = Round(Math.Max(Math.Abs(wadj), Math.Abs(wadj2))),
            });
            beam.Start.X += wadj * wf.NX;
            beam.Start.Y += wadj * wf.NY;
            beam.End.X += wadj2 * wf.NX;
            beam.End.Y += wadj2 * wf.NY;
            return true;
        }

        /// <summary>
        /// The wall a beam runs along, if it runs along one at all: of the walls parallel
        /// to it, within reach across it, standing on or rising to its height and running
        /// under enough of it, the nearest - preferring one the beam stands on.
        /// </summary>
        private static StructuralLayoutValidator.WallFrame? WallUnder(PlacedMember beam, List<StructuralLayoutValidator.WallFrame> frames)
        {
            if (!TryUnit(beam.Start, beam.End, out double bux, out double buy, out double blen)) return null;

            bool squareBeam = Math.Abs(bux) <= AxisSine || Math.Abs(buy) <= AxisSine;

            StructuralLayoutValidator.WallFrame? best = null;
            double bestGap = double.MaxValue;
            foreach (var wf in frames)
            {
                // A beam along X or Y is never matched to a skewed wall.
                if (squareBeam && StructuralLayoutValidator.IsSkewed(wf.Wall)) continue;

                double ex = wf.Wall.B.X - wf.Wall.A.X, ey = wf.Wall.B.Y - wf.Wall.A.Y;
                double elen = Math.Sqrt(ex * ex + ey * ey);
                if (elen < 1e-9) continue;
                // The absolute value accepts a wall drawn in either direction.
                if (Math.Abs((ex / elen) * bux + (ey / elen) * buy) < ParallelCosine) continue;

                double aStart = Across(beam.Start, wf);
                double aEnd = Across(beam.End, wf);
                // The full beam width is used here. For a 0.2 m wall and a 0.3 m beam, reach is
                // 0.1 + 0.3 + 0.35 = 0.75 m from the wall's line.
                double reach = wf.Wall.ThicknessM * 0.5 + beam.WidthM + WallReachExtraM;
                if (Math.Abs(aStart) > reach || Math.Abs(aEnd) > reach) continue;

                // The wall must stand on or rise to the beam's height.
                double beamZ = (beam.Start.Z + beam.End.Z) * 0.5;
                if (!StructuralLayoutValidator.WallStandsOn(wf.Wall, beamZ)
                    && !StructuralLayoutValidator.WallRisesTo(wf.Wall, beamZ)) continue;

                // And the wall must run under enough of the beam.
                double tt0 = ((beam.Start.X - wf.Wall.A.X) * ex + (beam.Start.Y - wf.Wall.A.Y) * ey) / elen;
                double tt1 = ((beam.End.X - wf.Wall.A.X) * ex + (beam.End.Y - wf.Wall.A.Y) * ey) / elen;
                // The beam ends are projected onto the wall's axis and clipped to the wall's
                // length. A wall 5 m long under a beam projecting to 4..7 gives an overlap of 1 m.
                // A 2 m beam needs min(1, 0.667) = 0.667 m.
                double overlap = Math.Min(Math.Max(tt0, tt1), elen) - Math.Max(Math.Min(tt0, tt1), 0d);
                if (overlap < Math.Min(MinWallOverlapM, blen / 3)) continue;

                // Of two walls within reach, the one the beam stands on wins.
                double gap = Math.Max(Math.Abs(aStart), Math.Abs(aEnd)) + (StructuralLayoutValidator.WallStandsOn(wf.Wall, beamZ) ? 0d : LowerWallPenalty);
                if (gap < bestGap) { bestGap = gap; best = wf; }
            }
            return best;
        }

        /// <summary>
        /// The line, measured across the wall, a beam is laid on along its wall.
        ///
        /// Without columns the beam is laid against the wall's face. Columns that agree on
        /// one line set it instead: on a perimeter wall the beam's face is set flush with
        /// their faces, elsewhere the beam is centred on them. Failing that, the wall line
        /// is clamped into the band all the columns pass through.
        /// </summary>
        private static double WallLineTarget(PlacedMember beam, StructuralLayoutValidator.WallFrame wf,
                                             List<PlacedMember> columns, List<PlacedMember> beams,
                                             List<PlacedMember> slabs)
        {
            double half = (beam.WidthM - wf.Wall.ThicknessM) * 0.5;
            // Places the beam's centre so that one face is flush with a wall face. For a 0.3 m
            // beam on a 0.2 m wall, half is 0.05. On a perimeter wall the centre goes to -0.05, so
            // the beam spans -0.2 to 0.1 and is flush with the wall's +normal face at 0.1.
            // Interior walls pick the side from the sign of NX+NY, so parallel walls lean the same
            // way.
            double wallLine = wf.IsPerimeter ? -half : (wf.NX + wf.NY >= 0d ? half : -half);

            bool onSlab = WallLineOnSlab(beam, wf, wallLine, slabs);
            // Only when the target line lies on an elevated slab, columns whose nearest beam end
            // rests on another beam rather than the column are dropped.
            var served = ColumnsServedByBeam(beam, columns).Where(c => !onSlab || !EndHeldByABeamInstead(beam, c, beams)).ToList();
            if (served.Count == 0) return wallLine;

            if (wf.IsPerimeter)
            {
                // A cantilever whose columns stand out past the wall's face keeps the wall line.
                var faces = served.Select(c => Across(c.Start, wf) + StructuralLayoutValidator.ColumnHalfExtent(c, wf.NX, wf.NY)).ToList();
                // An overhang is a cantilever whose columns' outer faces stand more than
                // ColumnLineAgreementM past the wall's +normal face.
                bool overhang = StructuralLayoutValidator.IsCantileverBeam(beam)
                                    && faces.Max() > wf.Wall.ThicknessM * 0.5 + ColumnLineAgreementM;
                // Sets the beam's +normal face flush with the average of the columns' outer faces.
                // This is used only if those faces agree within ColumnLineAgreementM and the beam
                // still overlaps the wall.
                double faceLine = faces.Average() - beam.WidthM * 0.5;
                if (!overhang
                    && faces.Max() - faces.Min() <= ColumnLineAgreementM
                    && Math.Abs(faceLine) <= (wf.Wall.ThicknessM + beam.WidthM) * 0.5 + NegligibleShiftM)
                    return faceLine;
            }
            else
            {
                var cen = served.Select(c => Across(c.Start, wf)).ToList();
                double cenLine = cen.Average();
                if (cen.Max() - cen.Min() <= ColumnLineAgreementM
                    && Math.Abs(cenLine) <= wf.Wall.ThicknessM * 0.5 + beam.WidthM * 0.5)
                    return cenLine;
            }

            // Falls back to clamping the wall line into the band every served column passes
            // through; if there is no such band, the wall line is kept.
            return ThroughAll(served, c => Across(c.Start, wf),
                                       c => StructuralLayoutValidator.ColumnHalfExtent(c, wf.NX, wf.NY), out var lo, out var hi)
                ? Math.Min(Math.Max(wallLine, lo), hi)
                : wallLine;
        }

        /// <summary>
        /// Whether a slab at the beam's level, not on grade, covers the point on the
        /// target line beside the beam's midpoint.
        /// </summary>
        private static bool WallLineOnSlab(PlacedMember beam, StructuralLayoutValidator.WallFrame wf, double target, List<PlacedMember> slabs)
        {
            double z = StructuralLayoutValidator.BeamZ(beam);
            var mid = new Vec3((beam.Start.X + beam.End.X) * 0.5, (beam.Start.Y + beam.End.Y) * 0.5, z);
            double d = target - Across(mid, wf);
            double x = mid.X + d * wf.NX, y = mid.Y + d * wf.NY;
            // Slabs on grade, or more than 0.3 m from the beam's height, do not count.
            return slabs.Any(s => !s.OnGrade && Math.Abs(s.ElevationZ - z) <= 0.3
                               && StructuralLayoutValidator.SlabCovers(s, x, y));
        }

        /// <summary>
        /// Whether the beam's end nearest the column is not carried by the column but by
        /// another beam.
        /// </summary>
        private static bool EndHeldByABeamInstead(PlacedMember beam, PlacedMember column, List<PlacedMember> beams)
        {
            var end = StructuralLayoutValidator.Dist2(beam.Start, column.Start) <= StructuralLayoutValidator.Dist2(beam.End, column.Start)
                ? beam.Start : beam.End;
            return !StructuralLayoutValidator.ColumnCarriesBeamEnd(column, end, SameLevelM)
                && beams.Any(o => !ReferenceEquals(o, beam) && StructuralLayoutValidator.BeamCarriesBeamEnd(o, beam, end, SameLevelM));
        }

        /// <summary>
        /// Centres an axis-aligned beam on the line of the columns it serves, or moves it
        /// into the band they all pass through. The move is not made when it is
        /// negligible, larger than `MaxFaceGapM`, carries the beam further over openings
        /// or takes it off an opening's edge.
        /// </summary>
        private static void TryAlignToColumnCentres(PlacedMember beam, List<PlacedMember> columns,
                                                    List<PlacedMember> slabs, List<Correction> corrections)
        {
            double dx = beam.End.X - beam.Start.X;
            double dy = beam.End.Y - beam.Start.Y;
            // Requiring a run longer than AxisAlignedM keeps zero-length beams from counting as
            // both along X and along Y.
            bool alongX = Math.Abs(dy) <= AxisAlignedM && Math.Abs(dx) > AxisAlignedM;
            bool alongY = Math.Abs(dx) <= AxisAlignedM && Math.Abs(dy) > AxisAlignedM;
            if (!alongX && !alongY) return;

            var served = ColumnsServedByBeam(beam, columns);
            if (served.Count == 0) return;

            Func<PlacedMember, double> centre = c => alongX ? c.Start.Y : c.Start.X;
            Func<PlacedMember, double> halfExtent = c => StructuralLayoutValidator.ColumnHalfExtent(c, alongX ? 0d : 1d, alongX ? 1d : 0d);
            var centres = served.Select(centre).ToList();
            double current = alongX ? (beam.Start.Y + beam.End.Y) * 0.5 : (beam.Start.X + beam.End.X) * 0.5;
            double target;
            // Columns agreeing within ColumnLineAgreementM give their average centre line.
            // Otherwise the beam's current line is clamped into their common band, and with no
            // common band nothing moves.
            if (centres.Max() - centres.Min() <= ColumnLineAgreementM)
                target = centres.Average();
            else if (ThroughAll(served, centre, halfExtent, out var lo, out var hi))
                target = Math.Min(Math.Max(current, lo), hi);
            else
                return;

            double shift = Math.Abs(target - current);
            // Shifts larger than MaxFaceGapM are left alone rather than moved.
            if (shift < NegligibleShiftM || shift > MaxFaceGapM) return;
            // A move that puts more of the beam's sample points inside holes than before is not
            // made.
            if (InOpenings(beam, alongX, target, slabs) > InOpenings(beam, alongX, current, slabs)) return;
            if (OnOpeningEdge(beam, alongX, current, slabs) && !OnOpeningEdge(beam, alongX, target, slabs)) return;

            corrections.Add(new Correction
            {
                Member = Name(beam, "beam"), Kind = "centred on its columns", End = "both",
                FromX = Round(beam.Start.X), FromY = Round(beam.Start.Y),
                ToX = Round(alongX ? beam.Start.X : target), ToY = Round(alongX ? target : beam.Start.Y),
                FromZ = Round(beam.Start.Z), ToZ = Round(beam.Start.Z), TrimmedM = Round(shift),
            });
            // Both ends get the same cross coordinate, which also removes any off-axis drift up to
            // AxisAlignedM.
            if (alongX)
            {
                beam.Start.Y = target;
                beam.End.Y = target;
            }
            else
            {
                beam.Start.X = target;
                beam.End.X = target;
            }
        }

        /// <summary>
        /// How many sample points along a beam laid on the given line fall inside a hole
        /// of a slab at the beam's level.
        /// </summary>
        private static int InOpenings(PlacedMember beam, bool alongX, double line, List<PlacedMember> slabs)
        {
            double z = StructuralLayoutValidator.BeamZ(beam);
            // Beams narrower than 0.12 m are sampled as if 0.12 m wide.
            double side = Math.Max(beam.WidthM, 0.12) * 0.5 - OpeningSampleInsetM;
            double lo = alongX ? Math.Min(beam.Start.X, beam.End.X) : Math.Min(beam.Start.Y, beam.End.Y);
            double hi = alongX ? Math.Max(beam.Start.X, beam.End.X) : Math.Max(beam.Start.Y, beam.End.Y);
            var holes = slabs.Where(s => s.Holes != null && Math.Abs(s.ElevationZ - z) <= 0.3)
                             .SelectMany(s => s.Holes)
                             .Where(h => h != null && h.Count >= 3)
                             .ToList();
            if (holes.Count == 0) return 0;

            // At least two steps. A 1 m beam gives 4 steps, 5 positions and 15 sample points, each
            // counted once even where holes overlap.
            int steps = Math.Max(2, (int)Math.Ceiling((hi - lo) / OpeningSampleStepM));
            int count = 0;
            for (int i = 0; i <= steps; i++)
            {
                double t = lo + (hi - lo) * i / steps;
                foreach (double offset in new[] { -side, 0d, side })
                {
                    var p = alongX ? new Vec3(t, line + offset, z) : new Vec3(line + offset, t, z);
                    if (holes.Any(h => StructuralLayoutValidator.PointInPolygon(p, h))) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Whether a beam laid on the given line runs along an edge of a hole in a slab at
        /// its level.
        /// </summary>
        internal static bool OnOpeningEdge(PlacedMember beam, bool alongX, double line, List<PlacedMember> slabs)
        {
            double z = StructuralLayoutValidator.BeamZ(beam);
            double half = Math.Max(beam.WidthM, 0.12) * 0.5;
            double lo = alongX ? Math.Min(beam.Start.X, beam.End.X) : Math.Min(beam.Start.Y, beam.End.Y);
            double hi = alongX ? Math.Max(beam.Start.X, beam.End.X) : Math.Max(beam.Start.Y, beam.End.Y);
            var holes = slabs.Where(s => s.Holes != null && Math.Abs(s.ElevationZ - z) <= 0.3)
                             .SelectMany(s => s.Holes)
                             .Where(h => h != null && h.Count >= 3);
            foreach (var hole in holes)
            {
                for (int i = 0; i < hole.Count; i++)
                {
                    var p = hole[i];
                    // The last vertex wraps to the first, so the closing edge is tested too.
                    var q = hole[(i + 1) % hole.Count];
                    if (alongX ? Math.Abs(q.Y - p.Y) > AxisAlignedM : Math.Abs(q.X - p.X) > AxisAlignedM) continue;

                    double edgeLine = alongX ? p.Y : p.X;
                    double edgeLo = alongX ? Math.Min(p.X, q.X) : Math.Min(p.Y, q.Y);
                    double edgeHi = alongX ? Math.Max(p.X, q.X) : Math.Max(p.Y, q.Y);
                    // Only edges at least 1 m long count, and the beam's run must cover at least
                    // EdgeShare of the edge. For a 0.3 m beam, the line must lie within 0.18 m of
                    // the edge.
                    if (edgeHi - edgeLo < 1d || Math.Min(hi, edgeHi) - Math.Max(lo, edgeLo) < EdgeShare * (edgeHi - edgeLo)) continue;
                    if (Math.Abs(line - edgeLine) <= half + EdgeFaceTolM) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether a beam laid on the given line stands in a floor opening at its level.
        /// </summary>
        private static bool InFloorOpening(PlacedMember beam, bool alongX, double line, List<PlacedMember> slabs,
                                           IReadOnlyList<List<Vec3>> voids)
        {
            double z = StructuralLayoutValidator.BeamZ(beam);
            var openings = StructuralLayoutValidator.FloorOpeningsAt(slabs, z, voids);
            if (openings.Count == 0) return false;

            var start = alongX ? new Vec3(beam.Start.X, line, z) : new Vec3(line, beam.Start.Y, z);
            var end = alongX ? new Vec3(beam.End.X, line, z) : new Vec3(line, beam.End.Y, z);
            return StructuralLayoutValidator.StandsInFloorOpening(start, end, beam.WidthM, openings, slabs);
        }

        /// <summary>
        /// Whether another beam at the same level runs along the given line and overlaps
        /// this beam's run.
        /// </summary>
        private static bool LineHasBeam(PlacedMember beam, bool alongX, double line, List<PlacedMember> beams)
        {
            double z = StructuralLayoutValidator.BeamZ(beam);
            double lo = alongX ? Math.Min(beam.Start.X, beam.End.X) : Math.Min(beam.Start.Y, beam.End.Y);
            double hi = alongX ? Math.Max(beam.Start.X, beam.End.X) : Math.Max(beam.Start.Y, beam.End.Y);
            return beams.Any(o => !ReferenceEquals(o, beam)
                                  && Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= 0.3
                                  && StructuralLayoutValidator.TryAxis(o, out bool oAlongX, out double oLine, out double oLo, out double oHi)
                                  && oAlongX == alongX
                                  && Math.Abs(oLine - line) <= LineBeamM
                                  && Math.Min(hi, oHi) - Math.Max(lo, oLo) > 0.3);
        }

        /// <summary>
        /// The band every column passes through, each inset a little from its faces.
        /// Returns whether the band is not empty.
        /// </summary>
        private static bool ThroughAll(List<PlacedMember> cols, Func<PlacedMember, double> centre,
                                       Func<PlacedMember, double> half, out double lo, out double hi)
        {
            // Each column gives the interval between its faces, pulled in by FaceInsetM, and the
            // band is their intersection. For example, columns centred at 0 and 0.3 with
            // half-extent 0.2 give lo 0.11 and hi 0.19. Callers must pass at least one column,
            // since Max and Min throw on an empty list.
            lo = cols.Max(c => centre(c) - half(c) + FaceInsetM);
            hi = cols.Min(c => centre(c) + half(c) - FaceInsetM);
            return lo <= hi;
        }

        /// <summary>
        /// Moves one end of a beam to the face of the column it frames into, unless that
        /// would leave less than `MinRemainingM` of the beam.
        /// </summary>
        private static void TrySnapEndToColumnFace(PlacedMember beam, bool isStart, List<PlacedMember> columns,
                                                   List<Correction> corrections)
        {
            var end = isStart ? beam.Start : beam.End;
            var other = isStart ? beam.End : beam.Start;
            // The unit vector points from this end toward the other. When the start is snapped
            // first, the end's pass sees the new start.
            if (!TryUnit(end, other, out double ux, out double uy, out double len)) return;

            var column = ColumnFramedInto(beam, end, ux, uy, columns, out double face);
            if (column == null) return;

            // Face is measured from the end into the beam, so a positive face pulls the end inward
            // (a trim) and a negative face pushes it outward (an extension). For example, a 0.4 m
            // column centred 0.5 m beyond the end gives face -0.3, and the beam is extended by
            // 0.3.
            double x = end.X + ux * face;
            double y = end.Y + uy * face;
            double moved = Math.Abs(face);
            if (moved < NegligibleShiftM) return;
            // An end is not moved if that would leave less than MinRemainingM of the beam. For
            // example, 5 m less a 0.2 m trim leaves 4.8 m.
            if (len - face < MinRemainingM) return;

            corrections.Add(new Correction
            {
                Member = Name(beam, "beam"),
                Kind = face > 0d ? "trimmed to column face" : "extended to column face",
                End = isStart ? "start" : "end",
                Column = Name(column, "column"),
                FromX = Round(end.X), FromY = Round(end.Y), ToX = Round(x), ToY = Round(y),
                FromZ = Round(end.Z), ToZ = Round(end.Z), TrimmedM = Round(moved),
            });
            end.X = x;
            end.Y = y;
        }

        /// <summary>
        /// The column a beam's end frames into: of the columns at the beam's height whose
        /// face lies near the end, the one whose top is nearest the end's height, then the
        /// one whose face is nearest.
        /// </summary>
        private static PlacedMember ColumnFramedInto(PlacedMember beam, Vec3 pt, double ux, double uy,
                                                     List<PlacedMember> columns, out double bestFace)
        {
            PlacedMember best = null;
            bestFace = 0d;
            double bestDrop = double.MaxValue;
            double bestDistance = double.MaxValue;
            foreach (var column in columns)
            {
                if (column.Start == null) continue;
                // A column counts only if its top is no more than ColumnTopBelowBeamM below the
                // end and its base at least ColumnBottomBelowBeamM below it.
                if (ColumnQueries.Top(column) < pt.Z - ColumnTopBelowBeamM
                    || ColumnQueries.Bottom(column) > pt.Z - ColumnBottomBelowBeamM) continue;
                if (!TryFaceAhead(column, beam, pt, ux, uy, out double face, out double chord)) continue;
                // Face runs from the end toward the beam's other end, so face minus chord is the
                // column's near face. A beam that stops up to MaxFaceGapM short of a column is
                // still caught. A column whose near face lies more than FarFaceSlackM inside the
                // run is one the beam passes over, and is skipped.
                if (face < -MaxFaceGapM || face > chord + FarFaceSlackM) continue;

                double drop = Math.Abs(ColumnQueries.Top(column) - pt.Z);
                // Columns whose top is nearest the end's height win; within 1e-6 of that, the
                // nearer face wins.
                if (drop < bestDrop - 1e-6 || (Math.Abs(drop - bestDrop) <= 1e-6 && Math.Abs(face) < bestDistance))
                {
                    best = column;
                    bestFace = face;
                    bestDrop = drop;
                    bestDistance = Math.Abs(face);
                }
            }
            return best;
        }

        /// <summary>
        /// Where, measured along the beam from its end, the column's face meets the beam,
        /// and the length of the beam's line inside the column. Returns false when the
        /// column does not lie across the beam's line.
        /// </summary>
        private static bool TryFaceAhead(PlacedMember column, PlacedMember beam, Vec3 pt, double ux, double uy,
                                         out double face, out double chord)
        {
            face = chord = 0d;
            if (StructuralLayoutValidator.IsRotated(column))
            {
                // Rotated columns take the face where the beam's band, half its width either side,
                // leaves the column, and the chord from entry to exit.
                if (!StructuralLayoutValidator.LineThroughColumn(column, pt, ux, uy, beam.WidthM * 0.5, out double enter, out double exit))
                    return false;
                face = exit;
                chord = exit - enter;
                return true;
            }

            double nx = -uy;
            double ny = ux;
            double lateral = (column.Start.X - pt.X) * nx + (column.Start.Y - pt.Y) * ny;
            // The column must overlap the beam's band across its run.
            if (Math.Abs(lateral) > StructuralLayoutValidator.ColumnHalfExtent(column, nx, ny) + beam.WidthM * 0.5) return false;

            double along = (column.Start.X - pt.X) * ux + (column.Start.Y - pt.Y) * uy;
            double half = StructuralLayoutValidator.ColumnHalfExtent(column, ux, uy);
            // The face kept is the column's side toward the beam's interior. For a 0.4 m column
            // centred on the end, along is 0 and face is 0.2, so the end is trimmed back to that
            // face.
            face = along + half;
            chord = 2d * half;
            return true;
        }

        /// <summary>
        /// Whether another beam on the same line and level has an end at this end.
        /// </summary>
        private static bool JointAt(PlacedMember beam, Vec3 end, List<PlacedMember> beams)
        {
            if (!StructuralLayoutValidator.TryAxis(beam, out bool axis, out double cross, out _, out _)) return false;

            double z = StructuralLayoutValidator.BeamZ(beam);
            return beams.Any(o => !ReferenceEquals(o, beam)
                                  && StructuralLayoutValidator.TryAxis(o, out bool oAxis, out double oCross, out _, out _)
                                  && oAxis == axis
                                  && Math.Abs(oCross - cross) <= SameLineM
                                  && Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= SameLevelM
                                  && (StructuralLayoutValidator.Dist2(o.Start, end) <= 0.001 || StructuralLayoutValidator.Dist2(o.End, end) <= 0.001));
        }

        /// <summary>
        /// Whether another beam on the same line and level continues this one end to end.
        /// </summary>
        private static bool ContinuesOnItsLine(PlacedMember beam, List<PlacedMember> beams)
        {
            if (!StructuralLayoutValidator.TryAxis(beam, out bool axis, out double cross, out double lo, out double hi)) return false;

            double z = StructuralLayoutValidator.BeamZ(beam);
            return beams.Any(o => !ReferenceEquals(o, beam)
                                  && StructuralLayoutValidator.TryAxis(o, out bool oAxis, out double oCross, out double oLo, out double oHi)
                                  && oAxis == axis
                                  && Math.Abs(oCross - cross) <= SameLineM
                                  && Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= SameLevelM
                                  && (Math.Abs(oLo - hi) <= SameLineM || Math.Abs(oHi - lo) <= SameLineM));
        }

        internal static List<PlacedMember> ColumnsServedByBeam(PlacedMember beam, IEnumerable<PlacedMember> columns)
        {
            return ColumnsNearBeam(beam, columns, ServeLateralM);
        }

        internal static List<PlacedMember> ColumnsOnBeam(PlacedMember beam, IEnumerable<PlacedMember> columns)
        {
            return ColumnsNearBeam(beam, columns, 0d);
        }

        /// <summary>
        /// The columns at the beam's height that lie on or beside its run, within the
        /// given lateral distance or their own half width across it.
        /// </summary>
        private static List<PlacedMember> ColumnsNearBeam(PlacedMember beam, IEnumerable<PlacedMember> columns, double lateralM)
        {
            var near = new List<PlacedMember>();
            if (!TryUnit(beam.Start, beam.End, out double ux, out double uy, out double len)) return near;

            double nx = -uy;
            double ny = ux;
            double z = (beam.Start.Z + beam.End.Z) * 0.5;
            foreach (var column in columns)
            {
                if (column.Type != PlacedMemberType.Column || column.Start == null) continue;
                if (ColumnQueries.Top(column) < z - ColumnTopBelowBeamM
                    || ColumnQueries.Bottom(column) > z - ColumnBottomBelowBeamM) continue;

                double along = (column.Start.X - beam.Start.X) * ux + (column.Start.Y - beam.Start.Y) * uy;
                double lateral = (column.Start.X - beam.Start.X) * nx + (column.Start.Y - beam.Start.Y) * ny;
                double halfAlong = StructuralLayoutValidator.ColumnHalfExtent(column, ux, uy);
                // The lateral allowance is the larger of the column's own half-extent across the
                // beam and lateralM. With 0 only columns the beam's line crosses are kept.
                if (Math.Abs(lateral) > Math.Max(StructuralLayoutValidator.ColumnHalfExtent(column, nx, ny), lateralM)) continue;
                // Along the run, the window extends by the column's half-extent plus MaxFaceGapM
                // past each end.
                if (along < -halfAlong - MaxFaceGapM || along > len + halfAlong + MaxFaceGapM) continue;
                near.Add(column);
            }
            return near;
        }

        private static bool TryUnit(Vec3 from, Vec3 to, out double ux, out double uy, out double len)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            len = Math.Sqrt(dx * dx + dy * dy);
            ux = uy = 0d;
            // Lengths are taken in plan only. A run shorter than 1e-9 returns false with a zero
            // vector.
            if (len < 1e-9) return false;

            ux = dx / len;
            uy = dy / len;
            return true;
        }

        private static double Across(Vec3 p, StructuralLayoutValidator.WallFrame f)
        {
            // This is the signed distance from the wall's line through A, positive on the side the
            // frame's normal points to.
            return (p.X - f.Wall.A.X) * f.NX + (p.Y - f.Wall.A.Y) * f.NY;
        }

        private static string Name(PlacedMember m, string fallback)
        {
            return string.IsNullOrWhiteSpace(m.Tag) ? fallback : m.Tag;
        }

        private static double Round(double v)
        {
            // Rounding applies only to the records; coordinates are stored unrounded.
            return Math.Round(v, 4);
        }
    }
}
