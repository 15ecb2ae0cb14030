using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// A wall that no floor covers is not a bearing wall. This sorts walls by
    /// whether a floor covers them, and finds the openings, beams and columns
    /// that stand only on uncovered walls.
    /// </summary>
    public static class UncoveredWalls
    {
        /// <summary>
        /// Minimum share of a wall that must lie on a floor.
        /// </summary>
        public const double MinCoveredShare = 0.50;

        /// <summary>
        /// A floor whose top lies within this distance of a wall's top is the
        /// floor over it.
        /// </summary>
        private const double TopBandM = 0.6;

        /// <summary>
        /// A floor whose top lies within this distance of a wall's base is the
        /// floor it stands on.
        /// </summary>
        private const double BaseBandM = 0.3;

        /// <summary>
        /// A wall centreline may sit this far, plus half the wall's thickness,
        /// past a slab edge and still stand on it.
        /// </summary>
        private const double EdgeReachM = 0.3;

        /// <summary>Walls shorter than this carry no decision.</summary>
        private const double MinWallLengthM = 0.05;

        /// <summary>
        /// Spacing of the samples along a wall, in metres.
        /// </summary>
        private const double SampleStepM = 0.5;

        private const int MinSamples = 5;
        private const int MaxSamples = 40;

        /// <summary>
        /// Extra reach past a wall's half-thickness when matching a beam to the
        /// wall it follows.
        /// </summary>
        private const double WallPadM = 0.2;

        /// <summary>The walls, split by whether a floor covers them.</summary>
        public sealed class Split
        {
            public List<WallLine> Covered { get; set; } = new List<WallLine>();
            public List<Uncovered> Uncovered { get; set; } = new List<Uncovered>();

            /// <summary>
            /// The uncovered walls as a list.
            /// </summary>
            public List<WallLine> UncoveredWallLines { get => Uncovered.Select(u => u.Wall).ToList(); }
        }

        /// <summary>An uncovered wall, with the reason in plain words.</summary>
        public sealed class Uncovered
        {
            public WallLine Wall { get; set; }

            /// <summary>The share of its length lying on a floor.</summary>
            public double Share { get; set; }

            /// <summary>Why it is not a bearing wall — stated back to the user.</summary>
            public string Why { get; set; } = "";
        }

        /// <summary>One removed member, for the report.</summary>
        public sealed class Action
        {
            public string Member { get; set; } = "";
            public string What { get; set; } = "";
        }

        /// <summary>
        /// Partitions a model's walls by whether a floor covers them. Every wall
        /// of <paramref name="walls"/> is returned, in exactly one of the two
        /// lists, in input order.
        /// <para>
        /// With no floors there is nothing to judge: every wall is covered. A
        /// wall whose ends carry no elevation is also left covered. A wall that
        /// stands on a covered wall is covered as well.
        /// </para>
        /// </summary>
        /// <param name="walls">Every wall line.</param>
        /// <param name="floors">The floor footprints the walls are judged against.</param>
        public static Split Classify(IReadOnlyList<WallLine> walls, IReadOnlyList<FloorFootprint> floors)
        {
            var split = new Split();
            if (walls == null) return split;

            var judged = walls.Select(w => (w, Judge(w, floors))).ToList();
            // A null verdict means no decision, and such a wall counts as covered just like one
            // judged covered.
            var covered = judged.Select(j => j.Item2.Covered != false).ToArray();

            // A wall standing on a covered wall is covered too; repeat until
            // nothing changes.
            bool moved = true;
            while (moved)
            {
                moved = false;
                for (int i = 0; i < judged.Count; i++)
                {
                    if (covered[i]) continue;
                    // The covered wall k is passed as the upper wall, so uncovered wall i flips to
                    // covered when a covered wall stands on it. Walls only ever flip from
                    // uncovered to covered, so the loop ends after at most one pass per wall.
                    if (Enumerable.Range(0, judged.Count).Any(k => covered[k] && StackedOn(judged[k].w, judged[i].w)))
                    { covered[i] = true; moved = true; }
                }
            }

            for (int i = 0; i < judged.Count; i++)
            {
                if (covered[i]) split.Covered.Add(judged[i].w);
                else split.Uncovered.Add(new Uncovered
                {
                    Wall = judged[i].w,
                    Share = judged[i].Item2.Share,
                    Why = judged[i].Item2.Why
                });
            }
            return split;
        }

        /// <summary>
        /// <paramref name="upper"/> stands on <paramref name="lower"/>: its base
        /// meets lower's top, lower lies along upper's line within half the
        /// thicker wall's thickness, and at least half of lower's length lies
        /// under <paramref name="upper"/>.
        /// </summary>
        private static bool StackedOn(WallLine upper, WallLine lower)
        {
            // NaN fails every comparison, so without this check a missing elevation would slip
            // past the band test instead of rejecting the pair.
            if (double.IsNaN(upper.BaseZM) || double.IsNaN(lower.TopZM)
                || Math.Abs(upper.BaseZM - lower.TopZM) > BaseBandM) return false;

            double lenLower = Dist2(lower.A, lower.B), lenUpper = Dist2(upper.A, upper.B);
            if (lenLower < MinWallLengthM || lenUpper < MinWallLengthM) return false;
            double across = Math.Max(upper.ThicknessM, lower.ThicknessM) * 0.5;

            double ux = (upper.B.X - upper.A.X) / lenUpper, uy = (upper.B.Y - upper.A.Y) / lenUpper;
            // Perpendicular distance of a point from upper's infinite line, not from the segment.
            // Lengthwise position is checked separately below.
            double Asp(Vec3 p) => Math.Abs(-(p.X - upper.A.X) * uy + (p.Y - upper.A.Y) * ux);
            if (Asp(lower.A) > across || Asp(lower.B) > across) return false;

            double ta = (lower.A.X - upper.A.X) * ux + (lower.A.Y - upper.A.Y) * uy;
            double tb = (lower.B.X - upper.A.X) * ux + (lower.B.Y - upper.A.Y) * uy;
            // Lower's ends are projected onto upper's axis and clipped to [0, lenUpper]. For
            // example, with upper 4 m long and lower spanning 3 to 6, the overlap is min(6,4) −
            // max(3,0) = 1, which is under the 1.5 needed. Disjoint walls give a negative overlap
            // and fail.
            double overlap = Math.Min(Math.Max(ta, tb), lenUpper) - Math.Max(Math.Min(ta, tb), 0);
            return overlap >= lenLower * 0.5;
        }

        /// <summary>Judges one wall by the floors at its top or base. <c>Covered == null</c> = no decision.</summary>
        internal static (bool? Covered, double Share, string Why) Judge(WallLine w, IReadOnlyList<FloorFootprint> floors)
        {
            if (floors == null || floors.Count == 0) return (null, 1, "");
            if (double.IsNaN(w.BaseZM) || double.IsNaN(w.TopZM)) return (null, 1, "");
            double len = Math.Sqrt((w.B.X - w.A.X) * (w.B.X - w.A.X) + (w.B.Y - w.A.Y) * (w.B.Y - w.A.Y));
            if (len < MinWallLengthM) return (null, 1, "");

            var usable = floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
            var onLevel = usable.Where(f => Math.Abs(f.TopZ - w.TopZM) <= TopBandM).ToList();
            bool atTop = onLevel.Count > 0;
            // Floors at the top level win. Floors at the base are judged only when no floor lies
            // within TopBandM of the top.
            var set = atTop ? onLevel : usable.Where(f => Math.Abs(f.TopZ - w.BaseZM) <= BaseBandM).ToList();
            string where = atTop ? "the floor over it" : "the floor it stands on";
            // No usable floor at either level means no decision, and Classify leaves such a wall
            // covered.
            if (set.Count == 0) return (null, 1, "");

            double reach = w.ThicknessM * 0.5 + EdgeReachM;

            // Floors above the wall count too, but only when the wall stands on
            // a floor at its base.
            var higher = atTop ? HigherFloorsIfStandingOnOne(w, usable, reach) : new List<FloorFootprint>();

            double share = CoveredShare(w, len, set, higher, reach);
            // The epsilon lets a share of exactly one half pass despite floating-point error.
            bool covered = share >= MinCoveredShare - 1e-9;
            // The reason is built even for covered walls. It names the first matching floor in
            // input order.
            string why = $"only {Math.Round(share * 100)}% of its {Math.Round(len, 2)} m length lies on {where} " +
                         $"(z = {Math.Round(set[0].TopZ, 2)}; it needs at least {Math.Round(50.0)}%)";
            return (covered, share, why);
        }

        /// <summary>
        /// The floors above the wall's top — but only when the wall's midpoint
        /// stands on a floor at its base; otherwise none.
        /// </summary>
        private static List<FloorFootprint> HigherFloorsIfStandingOnOne(WallLine w, List<FloorFootprint> valid, double reach)
        {
            var mid = new Vec3((w.A.X + w.B.X) / 2, (w.A.Y + w.B.Y) / 2, 0);
            // Higher floors must top out more than TopBandM above the wall top, so floors already
            // counted at the top level are not counted twice.
            return valid.Any(f => Math.Abs(f.TopZ - w.BaseZM) <= BaseBandM && OnFloor(mid, f, reach))
                ? valid.Where(f => f.TopZ > w.TopZM + TopBandM).ToList()
                : new List<FloorFootprint>();
        }

        /// <summary>The share of sample points along the wall that lie on one of
        /// the given floors or, when given, one of the floors above.</summary>
        private static double CoveredShare(WallLine w, double len, List<FloorFootprint> set,
                                           List<FloorFootprint> higher, double reach)
        {
            // For example, a 3 m wall gets ceil(3/0.5) = 6 samples, a 1 m wall gets 2 raised to 5,
            // and a 30 m wall gets 60 capped at 40.
            int n = Math.Max(MinSamples, Math.Min(MaxSamples, (int)Math.Ceiling(len / SampleStepM)));
            int hits = 0;
            for (int i = 0; i < n; i++)
            {
                // Samples sit at the midpoints of n equal pieces, so the wall ends themselves are
                // never tested.
                double t = (i + 0.5) / n;
                var p = new Vec3(w.A.X + (w.B.X - w.A.X) * t, w.A.Y + (w.B.Y - w.A.Y) * t, 0);
                if (set.Any(f => OnFloor(p, f, reach)) || higher.Any(f => OnFloor(p, f, reach))) hits++;
            }
            return (double)hits / n;
        }

        /// <summary>
        /// Decides whether plan point <paramref name="p"/> lies on floor
        /// <paramref name="f"/>: inside its outline or past its edge by no more
        /// than <paramref name="reach"/>, and not inside one of its holes by more
        /// than <paramref name="reach"/>.
        /// </summary>
        /// <param name="p">The plan point to test (XY plane).</param>
        /// <param name="f">The floor whose outline and holes are tested.</param>
        /// <param name="reach">Edge tolerance — half the wall thickness plus <see cref="EdgeReachM"/>.</param>
        private static bool OnFloor(Vec3 p, FloorFootprint f, double reach)
        {
            // A point outside the outline still counts when it lies within reach of the outline's
            // edge.
            if (!PointInPolygon(p, f.Outline) && DistanceToPolygonEdge(p, f.Outline) > reach) return false;
            // A hole removes a point only when the point lies deeper than reach inside it. Null
            // holes and holes with fewer than three points are ignored.
            return f.Holes == null
                || !f.Holes.Any(h => h != null && h.Count >= 3 && PointInPolygon(p, h) && DistanceToPolygonEdge(p, h) > reach);
        }

        /// <summary>
        /// The openings whose host wall is not one of <paramref name="split"/>'s
        /// uncovered walls. An opening with no host wall is kept.
        /// </summary>
        /// <param name="openings">Every placed opening.</param>
        /// <param name="allWalls">All identified walls, for host resolution.</param>
        /// <param name="split">The wall split whose uncovered set decides which openings go.</param>
        public static List<WallOpening> OpeningsOnCoveredWalls(IReadOnlyList<WallOpening> openings,
                                                                IReadOnlyList<WallLine> allWalls, Split split)
        {
            var openingList = openings?.ToList() ?? new List<WallOpening>();
            // Split must not be null. With nothing uncovered, a copy of the input is returned
            // unchanged, and a null openings list gives an empty list.
            if (split.Uncovered.Count == 0 || allWalls == null) return openingList;
            var unc = new HashSet<WallLine>(split.UncoveredWallLines);
            // The `is var h` pattern always matches. It only captures the host wall so that it is
            // resolved once. Matching against the uncovered set relies on WallLine's Equals and
            // GetHashCode.
            return openingList.Where(o => HostWallOf(o, allWalls) is var h && (h == null || !unc.Contains(h.Value))).ToList();
        }

        /// <summary>
        /// Removes the beams and columns that stand only on uncovered walls,
        /// except those in <paramref name="keep"/>, and reports each removal.
        /// </summary>
        public static List<Action> RemoveMembers(List<PlacedMember> members, Split split,
                                                  ICollection<PlacedMember> keep = null)
        {
            var actions = new List<Action>();
            if (members == null || split.Uncovered.Count == 0) return actions;
            // OnUncoveredOnly returns a finished list, so removing from members inside this loop
            // does not disturb the enumeration.
            foreach (var (m, why) in OnUncoveredOnly(members, split, keep))
            {
                // List.Remove drops only the first equal entry.
                members.Remove(m);
                actions.Add(new Action { Member = Tag(m), What = "removed: " + why });
            }
            return actions;
        }

        /// <summary>
        /// The warnings a <see cref="RemoveMembers"/> pass would clear.
        /// </summary>
        public static List<LayoutViolation> Violations(IEnumerable<PlacedMember> members, Split split)
        {
            var violations = new List<LayoutViolation>();
            if (members == null || split.Uncovered.Count == 0) return violations;
            foreach (var (m, why) in OnUncoveredOnly(members.ToList(), split, null))
                violations.Add(new LayoutViolation
                {
                    Severity = "warning", Code = "member_on_uncovered_wall",
                    Member = Tag(m),
                    Message = $"{m.Type} {Tag(m)} {why}. " +
                              $"A wall no floor covers carries no columns and no beams — remove it."
                });
            return violations;
        }

        /// <summary>
        /// The beams and columns whose only host wall is an uncovered one, with
        /// the reason. Members in <paramref name="keep"/> are skipped, and a
        /// column that still carries a column which is not being removed stays;
        /// that is repeated until nothing changes.
        /// </summary>
        private static List<(PlacedMember Member, string Reason)> OnUncoveredOnly(
            List<PlacedMember> members, Split split, ICollection<PlacedMember> keep)
        {
            var found = new List<(PlacedMember Member, string Reason)>();
            foreach (var m in members)
            {
                // Kept members are never candidates. They also stay out of the removal set, so a
                // kept column above counts as carried and protects the column below it.
                if (keep != null && keep.Contains(m)) continue;
                var why = WhyOnUncoveredOnly(m, split);
                if (why != null) found.Add((m, why));
            }
            while (true)
            {
                var gone = new HashSet<PlacedMember>(found.Select(f => f.Member));
                // Only columns can be restored, because CarriesAColumnLeft is false for every
                // other type. A candidate is in the removal set itself, so it never counts as
                // carrying itself. Each pass that restores something shrinks the removal set,
                // which can expose more carriers; the loop stops when a pass restores nothing.
                if (found.RemoveAll(f => CarriesAColumnLeft(f.Member, members, gone)) == 0) break;
            }
            return found;
        }

        /// <summary>
        /// Whether column <paramref name="c"/> carries another column that is not
        /// in <paramref name="gone"/>: one whose bottom sits at its top, at its
        /// position.
        /// </summary>
        private static bool CarriesAColumnLeft(PlacedMember c, List<PlacedMember> members, HashSet<PlacedMember> gone) =>
            c.Type == PlacedMemberType.Column && c.Start != null && c.End != null
            && members.Any(o => o.Type == PlacedMemberType.Column && !gone.Contains(o)
                                && o.Start != null && o.End != null
                                && Math.Abs(Math.Min(o.Start.Z, o.End.Z) - Math.Max(c.Start.Z, c.End.Z)) <= 0.3
                                && Dist2(o.Start, c.Start) <= 0.3);

        /// <summary>
        /// Why a column or beam stands only on uncovered walls, or null to keep it.
        /// </summary>
        private static string WhyOnUncoveredOnly(PlacedMember m, Split split)
        {
            var unc = split.UncoveredWallLines;
            if (m.Type == PlacedMemberType.Column && m.Start != null)
                return WhyColumnOnUncoveredOnly(m, split, unc);   // or nothing — keep
            if (m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                return WhyBeamOnUncoveredOnly(m, split, unc);     // or nothing — keep
            return null;
        }

        /// <summary>The wall reason for a column on an uncovered wall, or null to keep it.</summary>
        private static string WhyColumnOnUncoveredOnly(PlacedMember c, Split split, List<WallLine> unc)
        {
            if (!ColumnStandsInAWall(c, unc, MinWallLengthM)) return null;
            // A column that also stands in a covered wall has support there, so it stays.
            if (ColumnStandsInAWall(c, split.Covered, MinWallLengthM)) return null;   // covered wall carries one too
            // Cannot fail, because an uncovered wall holding this column was just found. The first
            // such wall in split order is the one named.
            var host = unc.First(u => ColumnStandsInAWall(c, new List<WallLine> { u }, MinWallLengthM));
            return $"stands only in the wall {Describe(host)}, which no floor covers — {WhyUncovered(split, host)}";
        }

        /// <summary>The wall reason for a beam on an uncovered wall, or null to keep it.</summary>
        private static string WhyBeamOnUncoveredOnly(PlacedMember b, Split split, List<WallLine> unc)
        {
            var host = FollowedWall(b, unc);
            if (host == null) return null;                 // keep
            // A beam that also follows a covered wall stays.
            if (FollowedWall(b, split.Covered) != null) return null;   // a covered wall runs there too — keep
            return $"follows only the wall {Describe(host.Value)}, which no floor covers — {WhyUncovered(split, host.Value)}";
        }

        /// <summary>
        /// First cannot fail for walls taken from UncoveredWallLines, since those come from this
        /// same list.
        /// </summary>
        private static string WhyUncovered(Split split, WallLine w) =>
            split.Uncovered.First(u => u.Wall.Equals(w)).Why;

        private static string Describe(WallLine w) =>
            $"({R(w.A.X)}, {R(w.A.Y)})–({R(w.B.X)}, {R(w.B.Y)})";

        /// <summary>
        /// The axis-parallel wall the beam runs along: parallel to it, reaching
        /// or standing on the beam's level, near the beam's line, and overlapping
        /// at least half of its run. The wall with the largest overlap wins.
        /// </summary>
        private static WallLine? FollowedWall(PlacedMember b, IReadOnlyList<WallLine> walls)
        {
            // A beam that is not axis-parallel finds no wall and is kept.
            if (!TryAxis(b, out bool fixedY, out double aFixed, out double aLo, out double aHi)) return null;
            double z = BeamZ(b), aRun = aHi - aLo;
            // A beam with a zero-length run has no overlap to measure and is kept.
            if (aRun < 1e-6) return null;
            WallLine? best = null; double bestOverlap = 0;
            foreach (var o in walls)
            {
                // Only walls parallel to an axis within 1e-3 can match. Diagonal and zero-length
                // walls are always skipped.
                bool onX = Math.Abs(o.B.Y - o.A.Y) < 1e-3 && Math.Abs(o.B.X - o.A.X) > 1e-3;
                bool onY = Math.Abs(o.B.X - o.A.X) < 1e-3 && Math.Abs(o.B.Y - o.A.Y) > 1e-3;
                if (fixedY ? !onX : !onY) continue;
                // The wall reaches the beam's level or stands on it.
                if (!WallRisesTo(o, z) && !WallStandsOn(o, z)) continue;
                // The wall's line lies near the beam's line.
                double across = Math.Max(o.ThicknessM * 0.5 + WallPadM, 0.5);
                // The lateral tolerance never drops below 0.5 m. For example, a 0.2 m wall gives
                // 0.1 + 0.2 = 0.3, which is raised to 0.5.
                if (Math.Abs((fixedY ? o.A.Y : o.A.X) - aFixed) > across) continue;
                double ofs = o.ThicknessM * 0.5 + WallPadM;
                double wA = (fixedY ? Math.Min(o.A.X, o.B.X) : Math.Min(o.A.Y, o.B.Y)) - ofs;
                double wB = (fixedY ? Math.Max(o.A.X, o.B.X) : Math.Max(o.A.Y, o.B.Y)) + ofs;
                // The wall is lengthened by ofs at both ends. For example, a wall from 0 to 4 with
                // 0.2 m thickness covers −0.3 to 4.3, so a beam from 3 to 7 overlaps 1.3 of its 4
                // m run. That is under the 2 needed.
                double overlap = Math.Min(aHi, wB) - Math.Max(aLo, wA);
                // Because the comparison is strict, on a tie the earlier wall in the list keeps
                // the match.
                if (overlap < aRun * 0.5 - 1e-9 || overlap <= bestOverlap) continue;
                best = o; bestOverlap = overlap;
            }
            return best;
        }

        /// <summary>
        /// Rounding is only for the coordinates shown in messages.
        /// </summary>
        private static double R(double v) => Math.Round(v, 3);
    }
}
