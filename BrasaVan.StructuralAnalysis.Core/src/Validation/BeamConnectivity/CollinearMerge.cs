using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity
{
    // Joins beam pairs the user drew as two segments of the same straight line (merge, or
    // overlap trim when one is already carried by a beam at the same level). One beam over a
    // line needs one beam — a column or load-bearing wall at the joint then makes it a clean
    // continuous structural line, and leaving it as two simple spans is the wrong structure.
    internal sealed class CollinearMerge
    {
        /// <summary>
        /// A wall counts as on a beam line when its centreline lies within half its thickness plus
        /// this distance. For a 0.2 m wall, that is 0.25 m.
        /// </summary>
        private const double WallReachM = 0.15;

        private readonly List<PlacedMember> _members;
        private readonly IReadOnlyList<StructuralLayoutValidator.WallLine> _walls;
        private readonly Func<PlacedMember, bool> _locked;
        private readonly List<BeamConnectivityResolver.Action> _log;
        private readonly List<List<Vec3>> _voids;

        private CollinearMerge(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked, List<BeamConnectivityResolver.Action> log,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids)
        {
            _members = members; _walls = walls; _locked = locked; _log = log;
            // A null voids list is treated as having no voids.
            _voids = (voids ?? Array.Empty<StructuralLayoutValidator.VerticalVoid>()).Select(v => v.Corners).ToList();
        }

        public static void Run(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            Func<PlacedMember, bool> locked, List<BeamConnectivityResolver.Action> log,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids = null)
        {
            var pass = new CollinearMerge(members, walls, locked, log, voids);
            ConnectivityCommon.UntilNoPairChanges(members, pass.MergePair);
        }

        private bool MergePair(PlacedMember a, PlacedMember b, List<PlacedMember> beams, List<PlacedMember> columns)
        {
            if (!ConnectivityCommon.OnAxis(a) || !ConnectivityCommon.OnAxis(b)
                || StructuralLayoutValidator.IsCantileverBeam(a) || StructuralLayoutValidator.IsCantileverBeam(b)) return false;
            var la = new BeamLine(a); var lb = new BeamLine(b);
            // Levels within 0.05 m count as the same floor.
            if (la.AlongX != lb.AlongX || Math.Abs(la.Z - lb.Z) > 0.05) return false;
            double apart = Math.Abs(la.Cross - lb.Cross);
            bool existingA = ExistingBeams.Is(a), existingB = ExistingBeams.Is(b);
            // A long way apart: only a pair of new beams on the wall below and the wall above is merged.
            if (apart > 0.5)
                return apart <= 0.75 && !existingA && !existingB && MergeAboveAndBelow(a, b, la, lb, columns);
            // One of them is the model's existing beam: the new member gives way where they overlap.
            if (existingA || existingB)
            {
                double over = Math.Min(la.Hi, lb.Hi) - Math.Max(la.Lo, lb.Lo);
                // Two existing beams are never touched. The overlap must be more than 0.05 m
                // before anything is trimmed.
                if (existingA == existingB || over <= 0.05) return false;
                return existingA ? ExistingWins(a, b, la, lb, apart) : ExistingWins(b, a, lb, la, apart);
            }
            bool parallel = apart > 0.1;
            if (parallel && BeamConnectivityResolver.OwnWalls(a, b, _walls))
                return MergeAboveAndBelow(a, b, la, lb, columns);
            double overlap = Math.Min(la.Hi, lb.Hi) - Math.Max(la.Lo, lb.Lo);
            return overlap > 0.05
                ? MergeOverlap(a, b, la, lb, apart, columns)
                : JoinEndToEnd(a, b, la, lb, parallel, beams, columns);
        }

        // The stretch shared with the model's own beam belongs to that beam. The user's member is cut
        // to what sticks out past it — or removed outright when less than 0.3 m is left on either side.
        private bool ExistingWins(PlacedMember existing, PlacedMember own, BeamLine le, BeamLine lo, double apart)
        {
            if (_locked(own)) return false;
            // stump0..stump1 is the stretch shared with the existing beam. Any part of our member
            // sticking out at least 0.3 m on either side of it is kept.
            double stump0 = Math.Max(le.Lo, lo.Lo), stump1 = Math.Min(le.Hi, lo.Hi);
            bool leftLeft = stump0 - lo.Lo >= 0.3, leftRight = lo.Hi - stump1 >= 0.3;
            string why = $"the wall line is already framed by the model's own beam {ConnectivityCommon.Tag(existing)} ({ConnectivityCommon.R(apart)} m apart)";
            if (!leftLeft && !leftRight)
            {
                _members.Remove(own);
                _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(own), What = "removed: " + why + " — no beam of ours beside it" });
                return true;
            }
            double own0 = lo.Lo, own1 = lo.Hi;
            if (leftLeft && leftRight)
            {
                // Sticking out on both sides: a copy keeps the far stretch, the member the near one.
                var right = own.Clone();
                new BeamLine(right).SetSpan(right, stump1, own1);
                _members.Add(right);
                lo.SetSpan(own, own0, stump0);
            }
            else if (leftLeft) lo.SetSpan(own, own0, stump0);
            else lo.SetSpan(own, stump1, own1);
            _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(own),
                What = "trimmed to the stretch outside the model's own beam " + ConnectivityCommon.Tag(existing) + ": " + why });
            return true;
        }

        // Two overlapping segments of one line: a contained one is a duplicate, two drawn side by side
        // become one beam over the whole stretch, and the rest are trimmed to meet end to end.
        private bool MergeOverlap(PlacedMember a, PlacedMember b, BeamLine la, BeamLine lb, double apart, List<PlacedMember> columns)
        {
            bool beside = apart > 0.1;
            // The 0.05 m slack treats near-equal ends as contained. When both spans match, b is
            // the one removed unless it is locked.
            bool bContained = lb.Lo >= la.Lo - 0.05 && lb.Hi <= la.Hi + 0.05;
            bool aContained = la.Lo >= lb.Lo - 0.05 && la.Hi <= lb.Hi + 0.05;
            if (bContained && !_locked(b)) { RemoveContained(a, b, beside, apart, columns); return true; }
            if (aContained && !_locked(a)) { RemoveContained(b, a, beside, apart, columns); return true; }
            if (beside)
            {
                if (_locked(a) || _locked(b)) return false;
                // The longer member is kept, with a kept on a tie, and it takes the greater depth
                // of the two.
                var (keep, drop) = la.Length >= lb.Length ? (a, b) : (b, a);
                new BeamLine(keep).SetSpan(keep, Math.Min(la.Lo, lb.Lo), Math.Max(la.Hi, lb.Hi));
                keep.DepthM = Math.Max(a.DepthM, b.DepthM);
                // This runs while the dropped member still has its position, since its columns and
                // opening edge are read from it.
                LineThroughColumns(keep, drop, columns);
                _members.Remove(drop);
                _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(keep),
                    What = $"merged with beam {ConnectivityCommon.Tag(drop)}, drawn beside it {ConnectivityCommon.R(apart)} m apart — one beam over the whole stretch, not two side by side" });
                return true;
            }
            return TrimOverlap(a, b, la, lb);
        }

        // One of them contained in the other: the longer is the real member, the shorter its duplicate.
        private void RemoveContained(PlacedMember keep, PlacedMember drop, bool beside, double apart, List<PlacedMember> columns)
        {
            // A locked member that is kept is never moved.
            if (!_locked(keep)) LineThroughColumns(keep, drop, columns);
            _members.Remove(drop);
            _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(drop),
                What = beside ? $"removed: drawn beside beam {ConnectivityCommon.Tag(keep)} ({ConnectivityCommon.R(apart)} m apart) along the same stretch — one beam, not two side by side"
                              : "removed: duplicate of beam " + ConnectivityCommon.Tag(keep) });
        }

        // Partly overlapping on one line: the shorter (unlocked) member is cut to meet the other end
        // to end, or removed when less than 0.3 m of it is left.
        private bool TrimOverlap(PlacedMember a, PlacedMember b, BeamLine la, BeamLine lb)
        {
            // The member that gets trimmed is b when a is locked, and otherwise the shorter one,
            // with a on a tie. When both are locked, a is chosen and the check below gives up.
            var (to, from) = (_locked(b) || (!_locked(a) && lb.Length > la.Length)) ? (a, b) : (b, a);
            var (l, other) = ReferenceEquals(to, a) ? (la, lb) : (lb, la);
            if (_locked(to)) return false;
            double s = l.Lo, e = l.Hi;
            // This keeps the part of the member past the far end of the other one. If the member
            // reaches beyond the other's high end it keeps that part, otherwise the part before
            // its low end. Trimming 4–10 against 0–6 gives 6–10, and 0–6 against 4–10 gives 0–4.
            if (l.Hi > other.Hi) s = other.Hi; else e = other.Lo;
            // Less than 0.3 m remaining means the member only duplicated the other, so it is
            // removed.
            if (e - s < 0.3)
            {
                _members.Remove(to);
                _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(to), What = "removed: it only overlapped beam " + ConnectivityCommon.Tag(from) });
            }
            else
            {
                l.SetSpan(to, s, e);
                _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(to),
                    What = "trimmed to meet beam " + ConnectivityCommon.Tag(from) + " end to end instead of overlapping it" });
            }
            return true;
        }

        // Two segments of one line meeting end to end (or across a small gap): one continuous beam over
        // the whole stretch, whether a column, a crossing beam or a load-bearing wall is at the joint.
        private bool JoinEndToEnd(PlacedMember a, PlacedMember b, BeamLine la, BeamLine lb, bool beside,
            List<PlacedMember> beams, List<PlacedMember> columns)
        {
            // A positive value is the gap between the ends. Down to -0.05 m, a slight overlap is
            // still treated as meeting end to end.
            double gap = Math.Max(la.Lo, lb.Lo) - Math.Min(la.Hi, lb.Hi);
            if (gap < -0.05) return false; // the overlap pass owns what the members cross over
            // When there is a gap, j0..j1 is the gap itself. When the ends overlap slightly, the
            // two values are reversed. With a at 0–4 and b at 4.3–8, the gap is 0.3, j0 is 4, j1
            // is 4.3 and the junction is at 4.15.
            double j0 = Math.Min(la.Hi, lb.Hi), j1 = Math.Max(la.Lo, lb.Lo);
            var junction = la.At((j0 + j1) * 0.5);
            // Supports are checked in order: a column first, then a crossing beam, then a wall.
            // The first one found is the support named in the log.
            var supportColumn = ColumnUnderJoint(columns, la, junction, j0, j1);
            // A gap over half a metre is only bridged when a column stands under it.
            if (supportColumn == null && gap > 0.5) return false;
            var crossing = supportColumn == null ? CrossingAtJoint(beams, a, b, la, junction, gap) : null;
            bool wallSupported = supportColumn == null && crossing == null && _walls != null
                && _walls.Any(w => StructuralLayoutValidator.WallCarriesBeamEnd(w, junction, Math.Max(0.05, gap * 0.5)));
            // Locked members and the model's existing beams are never joined end to end.
            if (_locked(a) || _locked(b) || ExistingBeams.Is(a) || ExistingBeams.Is(b)) return false;
            if (crossing != null && SecondaryAcross(la, lb, a, b, crossing, junction, columns)) return false;
            var (keep, drop) = la.Length >= lb.Length ? (a, b) : (b, a);
            new BeamLine(keep).SetSpan(keep, Math.Min(la.Lo, lb.Lo), Math.Max(la.Hi, lb.Hi));
            keep.DepthM = Math.Max(a.DepthM, b.DepthM);
            // Segments less than 0.1 m apart already share one line, so only members set side by
            // side are placed again.
            if (beside) LineThroughColumns(keep, drop, columns);
            _members.Remove(drop);
            // Which support the joint crossed belongs in the technical report — a column on the axis,
            // a crossing beam, or a load-bearing wall below the line.
            var under = supportColumn != null ? "column " + (supportColumn.Tag ?? "column")
                      : crossing != null ? "beam " + ConnectivityCommon.Tag(crossing)
                      : wallSupported ? "a load-bearing wall" : null;
            _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(keep),
                What = under != null
                    ? "made continuous with beam " + ConnectivityCommon.Tag(drop) + " over " + under + " — one continuous beam over its supports, not separate simple spans"
                    : gap > 0.05
                        ? $"merged with beam {ConnectivityCommon.Tag(drop)} across a {ConnectivityCommon.R(gap)} m gap with no support in it — one continuous beam"
                        : "merged with beam " + ConnectivityCommon.Tag(drop) + ": two segments of one line meeting with no support between them" });
            return true;
        }

        // A column carrying the junction whose footprint along the line covers the whole joint.
        private static PlacedMember ColumnUnderJoint(List<PlacedMember> columns, BeamLine line, Vec3 junction, double j0, double j1)
            => columns.FirstOrDefault(c =>
            {
                if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(c, junction, 0.05)) return false;
                double p = line.AlongX ? c.Start.X : c.Start.Y;
                double half = StructuralLayoutValidator.ColumnHalfExtent(c, line.AlongX ? 1 : 0, line.AlongX ? 0 : 1);
                // The column's footprint along the line, p ± half, must span the whole joint from
                // j0 to j1, with 0.05 m slack at each side.
                return p - half <= j0 + 0.05 && p + half >= j1 - 0.05;
            });

        // Another beam at the same level, running across the line, that passes by the junction.
        private static PlacedMember CrossingAtJoint(List<PlacedMember> beams, PlacedMember a, PlacedMember b, BeamLine line, Vec3 junction, double gap)
            => beams.FirstOrDefault(o =>
            {
                if (ReferenceEquals(o, a) || ReferenceEquals(o, b)) return false;
                var lo = new BeamLine(o);
                // Treating the crossing beam as a zero-thickness wall measures the junction's
                // distance from its axis.
                return lo.AlongX != line.AlongX && Math.Abs(lo.Z - line.Z) <= 0.05
                    && StructuralLayoutValidator.DistanceFromPointToWall(junction, new StructuralLayoutValidator.WallLine(o.Start, o.End, 0, false)) <= Math.Max(0.05, gap * 0.5 + 0.05);
            });

        // Whether the crossing beam runs through the junction mid-span and is not the primary one
        // over the joined member — then the two stay separate spans resting on it.
        private bool SecondaryAcross(BeamLine la, BeamLine lb, PlacedMember a, PlacedMember b, PlacedMember crossing, Vec3 junction, List<PlacedMember> columns)
        {
            var lc = new BeamLine(crossing);
            double on = lc.AlongX ? junction.X : junction.Y;
            // A crossing beam that only ends at the junction does not split the line, so the join
            // goes ahead.
            if (on <= lc.Lo + 0.05 || on >= lc.Hi - 0.05) return false; // the crossing meets the new member only at its end
            double s0 = Math.Min(la.Lo, lb.Lo), s1 = Math.Max(la.Hi, lb.Hi);
            int supported = ConnectivityCommon.SupportedEnds(la.At(s0), la.At(s1), columns, _walls);
            // The two segments stay apart only when the merged span would not be the primary
            // member over the crossing beam.
            return !ConnectivityCommon.PrimaryOver(supported, Math.Max(a.DepthM, b.DepthM), s1 - s0,
                ConnectivityCommon.SupportedEnds(crossing.Start, crossing.End, columns, _walls), crossing.DepthM, lc.Length);
        }

        // Two parallel beams close together, one carrying a wall above and the other sitting on a wall
        // below: one beam is enough. The one on the wall below is kept when the wall above needs no beam
        // of its own (or the slab carries it), otherwise the one under the wall above stays.
        private bool MergeAboveAndBelow(PlacedMember a, PlacedMember b, BeamLine la, BeamLine lb, List<PlacedMember> columns)
        {
            if (_walls == null || StructuralLayoutValidator.IsCantileverEdgeBeam(a) || StructuralLayoutValidator.IsCantileverEdgeBeam(b)) return false;
            var aAbove = WallAlong(la, above: true); var aBelow = WallAlong(la, above: false);
            var bAbove = WallAlong(lb, above: true); var bBelow = WallAlong(lb, above: false);
            PlacedMember carrier, seated;
            StructuralLayoutValidator.WallLine below;
            bool seatedCarriesToo;
            // The carrier has a wall above and none below it, and the seated member has a wall
            // below. If the seated member also has a wall above, seatedCarriesToo is set.
            if (aAbove.HasValue && !aBelow.HasValue && bBelow.HasValue) { carrier = a; seated = b; below = bBelow.Value; seatedCarriesToo = bAbove.HasValue; }
            else if (bAbove.HasValue && !bBelow.HasValue && aBelow.HasValue) { carrier = b; seated = a; below = aBelow.Value; seatedCarriesToo = aAbove.HasValue; }
            else return false;
            double far = Math.Abs(la.Cross - lb.Cross);
            bool close = far <= 0.55;
            // When both members carry a wall above, they are merged only when they are at most
            // 0.55 m apart.
            if (seatedCarriesToo && !close) return false;
            var slabs = _members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            bool keepSeated = seatedCarriesToo || StructuralLayoutValidator.WallNeedsBeamAlong(below, la.Z, slabs)
                || (close && LeavesAColumn(seated, carrier, columns));
            var (keep, drop) = keepSeated ? (seated, carrier) : (carrier, seated);
            var lk = new BeamLine(keep); var ld = new BeamLine(drop);
            // Only a member lying within the kept one's span is dropped.
            if (_locked(drop) || ld.Lo < lk.Lo - 0.05 || ld.Hi > lk.Hi + 0.05) return false;
            // A member that serves a column the kept one doesn't serve, or that alone holds up a
            // heavy wall off this line, is kept.
            if (LeavesAColumn(drop, keep, columns) || LeavesAWallUncarried(drop, ld)) return false;
            _members.Remove(drop);
            string kind = below.IsStructural ? "load-bearing "
                : StructuralLayoutValidator.WallOnSlabEdge(below, la.Z, slabs) ? "edge " : "";
            _log.Add(new BeamConnectivityResolver.Action { Member = ConnectivityCommon.Tag(drop),
                What = keepSeated
                    ? $"removed: drawn {ConnectivityCommon.R(far)} m beside beam {ConnectivityCommon.Tag(keep)} on the {kind}wall below — one beam, and the slab carries the wall above this close to it"
                    : $"removed: drawn {ConnectivityCommon.R(far)} m beside beam {ConnectivityCommon.Tag(keep)}, which carries the wall above — one beam, laid under the wall above; the wall below takes it eccentrically" });
            return true;
        }

        // Whether dropping the member leaves a column it served without the kept member serving it.
        private static bool LeavesAColumn(PlacedMember drop, PlacedMember keep, List<PlacedMember> columns)
            => BeamColumnTrimmer.ColumnsServedByBeam(drop, columns).Except(BeamColumnTrimmer.ColumnsServedByBeam(keep, columns)).Any();

        // Whether a heavy wall off this line, standing at its level, is carried only with the member in place.
        private bool LeavesAWallUncarried(PlacedMember drop, BeamLine line)
        {
            // Only beams with both ends set are counted when asking whether the wall is carried.
            var beams = _members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
            var rest = beams.Where(b => !ReferenceEquals(b, drop)).ToList();
            // A wall counts only if it is carried with the member in place and not without it.
            // Walls on this line are left out, because they are the walls the merge is dealing
            // with.
            return _walls.Any(w => StructuralLayoutValidator.WallStandsOn(w, line.Z) && StructuralLayoutValidator.IsHeavyWall(w)
                && !OnLine(w, line)
                && StructuralLayoutValidator.WallAboveIsCarried(w, w.BaseZM, beams, _walls)
                && !StructuralLayoutValidator.WallAboveIsCarried(w, w.BaseZM, rest, _walls));
        }

        // A wall parallel to the line whose centreline lies within half its thickness plus the reach of it.
        private static bool OnLine(StructuralLayoutValidator.WallLine w, BeamLine line)
            => (line.AlongX ? Math.Abs(w.B.Y - w.A.Y) < 0.001 : Math.Abs(w.B.X - w.A.X) < 0.001)
            && Math.Abs((line.AlongX ? w.A.Y : w.A.X) - line.Cross) <= w.ThicknessM * 0.5 + WallReachM;

        private System.Nullable<StructuralLayoutValidator.WallLine> WallAlong(BeamLine line, bool above)
        {
            foreach (var w in _walls)
            {
                if (!OnLine(w, line)) continue;
                // A wall above stands on the beam's level, and a wall below rises to it.
                if (above ? !StructuralLayoutValidator.WallStandsOn(w, line.Z) : !StructuralLayoutValidator.WallRisesTo(w, line.Z)) continue;
                double lo = line.AlongX ? Math.Min(w.A.X, w.B.X) : Math.Min(w.A.Y, w.B.Y);
                double hi = line.AlongX ? Math.Max(w.A.X, w.B.X) : Math.Max(w.A.Y, w.B.Y);
                // The wall must share at least the smaller of 1 m and a third of the beam's
                // length. A 2.4 m beam needs 0.8 m of shared length, and a 6 m beam needs 1 m.
                if (Math.Min(line.Hi, hi) - Math.Max(line.Lo, lo) >= Math.Min(1.0, line.Length / 3.0)) return w;
            }
            return null;
        }

        // Places the kept member's line, then — where either member lay on a slab opening's edge and the
        // new line runs into the opening — puts it back on that edge.
        private void LineThroughColumns(PlacedMember keep, PlacedMember other, List<PlacedMember> columns)
        {
            var line = new BeamLine(keep);
            double keepCross = line.Cross, otherCross = new BeamLine(other).Cross;
            var holed = _members.Where(m => m.Type == PlacedMemberType.Slab && m.Holes != null && m.Holes.Count > 0).ToList();
            var edges = new List<double>();
            // The opening edges are read before PlaceLine, because PlaceLine moves the kept member
            // off its current cross position.
            if (holed.Count > 0)
            {
                if (BeamColumnTrimmer.OnOpeningEdge(keep, line.AlongX, keepCross, holed)) edges.Add(keepCross);
                if (BeamColumnTrimmer.OnOpeningEdge(other, line.AlongX, otherCross, holed)) edges.Add(otherCross);
            }
            PlaceLine(keep, other, columns);
            if (edges.Count == 0) return;
            var placed = new BeamLine(keep);
            var openings = StructuralLayoutValidator.FloorOpeningsAt(_members, placed.Z, _voids);
            // The member is moved back only when its placed line runs into an opening. The edges
            // are tried with the kept member's own edge first, and the first one clear of the
            // opening is used.
            if (openings.Count == 0 || !IntoOpening(placed, placed.Cross, keep.WidthM, openings)) return;
            foreach (double cross in edges)
                if (!IntoOpening(placed, cross, keep.WidthM, openings))
                {
                    placed.SetCross(keep, cross);
                    return;
                }
        }

        // Whether either long face of a beam at this cross position runs more than 0.1 m through a floor opening.
        private bool IntoOpening(BeamLine line, double cross, double widthM, IReadOnlyList<StructuralLayoutValidator.FloorOpening> openings)
        {
            // Each long face is tested 0.03 m inside the face. A 0.3 m wide beam is tested at
            // ±0.12 m. Below 0.06 m of width, only the centreline is tested.
            double inset = Math.Max(0, widthM * 0.5 - 0.03);
            foreach (double d in new[] { -inset, inset })
            {
                var p0 = line.AlongX ? new Vec3(line.Lo, cross + d, line.Z) : new Vec3(cross + d, line.Lo, line.Z);
                var p1 = line.AlongX ? new Vec3(line.Hi, cross + d, line.Z) : new Vec3(cross + d, line.Hi, line.Z);
                if (StructuralLayoutValidator.LengthInFloorOpenings(p0, p1, openings, _members, 0) > 0.1) return true;
            }
            return false;
        }

        // Centres the kept member on the wall under its line, then moves it across only as far as needed
        // to pass through every column either member served, staying within reach of that wall.
        private void PlaceLine(PlacedMember keep, PlacedMember other, List<PlacedMember> columns)
        {
            var line = new BeamLine(keep);
            var wall = StructuralLayoutValidator.WallForBeamLine(line.AlongX, line.Cross, line.Lo, line.Hi, line.Z, _walls, out bool _, false);
            // With no wall, the reach is infinite, so wallCross has no effect on the bounds.
            double wallCross = 0, reach = double.PositiveInfinity;
            if (wall.HasValue)
            {
                var w = wall.Value;
                wallCross = line.AlongX ? w.A.Y : w.A.X;
                // The reach is half the wall's thickness plus half the beam's width, so the beam's
                // face still touches the wall. A 0.2 m wall with a 0.3 m beam gives 0.25 m.
                reach = (w.ThicknessM + keep.WidthM) * 0.5;
                line.SetCross(keep, wallCross);
            }
            var placed = new BeamLine(keep);
            var served = BeamColumnTrimmer.ColumnsServedByBeam(keep, columns)
                .Union(BeamColumnTrimmer.ColumnsServedByBeam(other, columns)).ToList();
            if (served.Count == 0) return;
            double At(PlacedMember c) => placed.AlongX ? c.Start.Y : c.Start.X;
            double Half(PlacedMember c) => StructuralLayoutValidator.ColumnHalfExtent(c, placed.AlongX ? 0 : 1, placed.AlongX ? 1 : 0);
            // These bounds are the overlap of every served column's cross-wise footprint, inset by
            // 0.01 m, further limited to within reach of the wall. Columns 0.4 m wide centred at
            // 2.0 and 2.1 give 1.91 to 2.19.
            double lo = Math.Max(served.Max(c => At(c) - Half(c) + 0.01), wallCross - reach);
            double hi = Math.Min(served.Min(c => At(c) + Half(c) - 0.01), wallCross + reach);
            // If no position passes through every column within reach, the beam stays centred on
            // the wall, or where it was when there is no wall.
            if (lo > hi) return;
            // Clamping moves the beam the shortest distance that gets it into the window.
            placed.SetCross(keep, Math.Min(Math.Max(placed.Cross, lo), hi));
        }
    }
}
