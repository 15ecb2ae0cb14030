using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>Checks on the beams: line, level, width, support at each end, overlaps and crossings.</summary>
    internal static class BeamChecks
    {
        /// <summary>Both ends of a beam must sit at the same level.</summary>
        public static void Horizontal(List<PlacedMember> beams, List<LayoutViolation> v)
        {
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                double dz = Math.Abs(b.End.Z - b.Start.Z);
                // A difference of up to 2 mm between the end heights is accepted.
                if (dz > 0.002)
                    v.Add(LayoutViolation.Error("beam_not_horizontal", StructuralLayoutValidator.Tag(b),
                        $"Beam {StructuralLayoutValidator.Tag(b)} has start z = {StructuralLayoutValidator.F(b.Start.Z)} m but end z = {StructuralLayoutValidator.F(b.End.Z)} m — a {StructuralLayoutValidator.F(dz)} m mismatch. Every beam must be perfectly horizontal: both ends at the SAME z, matching the top of the column (or level) each end lands on. This is not a rounding difference to leave — it draws a genuinely sloped beam. Set both ends to the same z."));
            }
        }

        /// <summary>
        /// A beam runs along X or along Y, unless it is an existing beam or it follows a wall,
        /// slab edge or opening edge that itself runs at an angle.
        /// </summary>
        public static void AxisAligned(List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
                                       List<LayoutViolation> v, IEnumerable<IReadOnlyList<Vec3>>? edgeLoops = null)
        {
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                double dx = Math.Abs(b.End.X - b.Start.X);
                double dy = Math.Abs(b.End.Y - b.Start.Y);
                // Within 5 mm on either axis counts as aligned. For example, ΔX = 3.0 m with ΔY =
                // 0.004 m passes.
                if (dx <= 0.005 || dy <= 0.005) continue;
                if (StructuralLayoutValidator.IsExistingBeam(b) || StructuralLayoutValidator.SlantAllowed(b.Start, b.End, walls, edgeLoops)) continue;
                v.Add(LayoutViolation.Error("beam_not_axis_aligned", StructuralLayoutValidator.Tag(b),
                    $"Beam {StructuralLayoutValidator.Tag(b)} is slanted in plan (ΔX = {StructuralLayoutValidator.F(b.End.X - b.Start.X)} m, ΔY = {StructuralLayoutValidator.F(b.End.Y - b.Start.Y)} m). Every beam must run strictly along the X axis or the Y axis — ΔY = 0 or ΔX = 0. Put both ends on the same grid line, and frame any off-line connection with X/Y beams — a slanted beam is only for a wall, slab edge or opening edge that itself runs at an angle, laid along it."));
            }
        }

        /// <summary>Each end of every beam must land on a support.</summary>
        public static void EndsSupported(List<PlacedMember> beams, List<PlacedMember> columns,
                                         IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, List<LayoutViolation> v, double tolM)
        {
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                // Each end is checked on its own, so a beam with nothing under either end gets two
                // errors.
                CheckEnd(b, b.Start, "start", beams, columns, walls, v, tolM);
                CheckEnd(b, b.End, "end", beams, columns, walls, v, tolM);
            }
        }

        /// <summary>
        /// An end carried by another beam (and not by a column or wall) must reach that beam's
        /// axis, so the analysis model gets a real connection.
        /// </summary>
        public static void EndsReachSupportingBeam(List<PlacedMember> beams, List<PlacedMember> columns,
                                                   IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, List<LayoutViolation> v, double tolM)
        {
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                foreach (var (pt, which) in new[] { (b.Start, "start"), (b.End, "end") })
                {
                    // An end on a column or wall does not need to reach any beam axis, so its gap
                    // is not checked.
                    if (StructuralLayoutValidator.EndOnVerticalSupport(pt, columns, walls, tolM)) continue;
                    var carriers = beams.Where(o => StructuralLayoutValidator.BeamCarriesBeamEnd(o, b, pt, tolM)).ToList();
                    if (carriers.Count == 0) continue;
                    // With several carriers, the one whose axis is nearest decides. Any gap above
                    // 1e-6 m then warns, even a gap inside tolM.
                    var carrier = carriers.OrderBy(o => StructuralLayoutValidator.DistanceToSegment(pt, o.Start!, o.End!)).First();
                    double gap = StructuralLayoutValidator.DistanceToSegment(pt, carrier.Start!, carrier.End!);
                    if (gap <= 1e-6) continue;
                    v.Add(LayoutViolation.Warning("beam_end_short_of_supporting_beam", StructuralLayoutValidator.Tag(b),
                        $"Beam {StructuralLayoutValidator.Tag(b)}'s {which} stops {StructuralLayoutValidator.F(gap)} m short of the axis of beam {StructuralLayoutValidator.Tag(carrier)} that carries it: extend it to the axis so the analysis model has a real connection there."));
                }
            }
        }

        /// <summary>
        /// A beam longer than the maximum column spacing must be broken by columns (or by the
        /// tips of cantilevers under it), unless a load-bearing wall carries it along its whole line.
        /// </summary>
        public static void SpanImplausible(List<PlacedMember> beams, List<PlacedMember> columns,
                                           IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, List<LayoutViolation> v,
                                           double tolM, double maxSpacingM)
        {
            // A zero or negative maximum turns the check off.
            if (maxSpacingM <= 0) return;
            foreach (var c in beams)
            {
                if (c.Start == null || c.End == null) continue;
                double len = StructuralLayoutValidator.Dist2(c.Start, c.End);
                if (len <= maxSpacingM + 1e-6) continue;

                // Carried along its full line by a load-bearing wall.
                if (StructuralLayoutValidator.TryAxis(c, out bool horizontal, out double line, out double lo, out double hi))
                {
                    var wall = StructuralLayoutValidator.WallForBeamLine(horizontal, line, lo, hi, StructuralLayoutValidator.BeamZ(c), walls, out bool partOnly, true);
                    // Only a load-bearing wall under the whole line exempts the beam. A partition,
                    // or a wall under only part of it, falls through to the station count.
                    if (wall.HasValue && wall.Value.IsStructural && !partOnly) continue;
                }

                // len is above maxSpacingM, which is positive here, so this never divides by zero.
                double ux = (c.End.X - c.Start.X) / len, uy = (c.End.Y - c.Start.Y) / len;
                var stations = new List<double> { 0, len };
                stations.AddRange(StructuralLayoutValidator.CantileverTipsUnder(c, beams));
                foreach (var col in columns)
                {
                    if (col.Start == null) continue;
                    // s is the column's position projected onto the beam's axis, in metres from
                    // the start. Columns at or beyond either end are skipped because 0 and len are
                    // already stations.
                    double s = (col.Start.X - c.Start.X) * ux + (col.Start.Y - c.Start.Y) * uy;
                    if (s <= 0 || s >= len) continue;
                    // The test point is on the beam at the column's station and at the beam's
                    // level. A column counts only where ColumnCarriesBeamEnd accepts that point.
                    var at = new Vec3(c.Start.X + ux * s, c.Start.Y + uy * s, StructuralLayoutValidator.BeamZ(c));
                    if (StructuralLayoutValidator.ColumnCarriesBeamEnd(col, at, tolM)) stations.Add(s);
                }
                stations.Sort();
                double longest = 0;
                // For a 9 m beam with a 6 m maximum and one carrying column at 4 m, the stations
                // are 0, 4 and 9, the longest piece is 5 m, and there is no warning. With no
                // column the longest piece is 9 m and it is reported.
                for (int i = 1; i < stations.Count; i++) longest = Math.Max(longest, stations[i] - stations[i - 1]);
                if (longest > maxSpacingM + 1e-6)
                    v.Add(LayoutViolation.Warning("beam_span_implausible", StructuralLayoutValidator.Tag(c),
                        $"Beam {StructuralLayoutValidator.Tag(c)} spans {StructuralLayoutValidator.F(longest)} m between its supports, more than the {StructuralLayoutValidator.F(maxSpacingM)} m maximum column spacing: columns should break it. Check what carries it before relying on its size."));
            }
        }

        private static void CheckEnd(PlacedMember beam, Vec3 pt, string which, List<PlacedMember> beams,
                                     List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
                                     List<LayoutViolation> v, double tolM)
        {
            if (StructuralLayoutValidator.EndSupported(beam, pt, beams, columns, walls, tolM)) return;

            // If a column stands within reach of the point at some OTHER level, the likeliest
            // intent is a column that belongs two storeys and should have risen to this one. Say
            // so, because that is a plausibility check — the validator can show that nothing
            // rises there, not that the column was meant to.
            var other = columns.FirstOrDefault(c => c.Start != null && !StructuralLayoutValidator.ColumnCarriesBeamEnd(c, pt, tolM) &&
                StructuralLayoutValidator.Dist2(pt, c.Start!) - StructuralLayoutValidator.ColumnHalfExtent(c, pt.X - c.Start!.X, pt.Y - c.Start.Y) <= tolM);

            if (other != null)
            {
                v.Add(LayoutViolation.Error("unsupported_beam_end", StructuralLayoutValidator.Tag(beam),
                    $"Beam {which} at ({StructuralLayoutValidator.F(pt.X)}, {StructuralLayoutValidator.F(pt.Y)}, {StructuralLayoutValidator.F(pt.Z)}) sits over column {StructuralLayoutValidator.Tag(other)}, but that column belongs to another storey (it does not rise to z = {StructuralLayoutValidator.F(pt.Z)}). Continue the column up to this level — vertical continuity — or move the end onto a column, load-bearing wall or beam of this storey."));
                // One message per end: the nearest-support message is not added as well.
                return;
            }

            // Nearest structural support and its distance, to make the message actionable.
            var (nearest, near2d) = NearestSupport(beam, pt, beams, columns, walls);
            v.Add(LayoutViolation.Error("unsupported_beam_end", StructuralLayoutValidator.Tag(beam),
                $"Beam {which} at ({StructuralLayoutValidator.F(pt.X)}, {StructuralLayoutValidator.F(pt.Y)}, {StructuralLayoutValidator.F(pt.Z)}) has no support within {StructuralLayoutValidator.F(tolM)} m — nearest is {near2d} at {StructuralLayoutValidator.F(nearest)} m. EVERY beam end must land on a structural support: a column rising to this level, another beam on the same storey (anywhere along its span), or a LOAD-BEARING wall — never an architectural partition. Extend, shorten or reconnect the end onto one, or add a column there."));
        }

        private static (double dist, string what) NearestSupport(PlacedMember beam, Vec3 pt,
            List<PlacedMember> beams, List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
        {
            double best = double.MaxValue; string what = "nothing";
            foreach (var c in columns)
            {
                if (c.Start == null) continue;
                // The distance is measured to the column's face. It goes negative when the point
                // is inside the column's outline, so such a column wins over any beam or wall.
                var d = StructuralLayoutValidator.Dist2(pt, c.Start) -
                        StructuralLayoutValidator.ColumnHalfExtent(c, pt.X - c.Start.X, pt.Y - c.Start.Y);
                if (d < best) { best = d; what = "column " + StructuralLayoutValidator.Tag(c); }
            }
            foreach (var o in beams)
            {
                if (o == beam || o.Start == null || o.End == null) continue;
                // Beams whose mid-height is more than 1 m from the end's z are on another storey
                // and are not offered as nearest.
                if (Math.Abs((o.Start.Z + o.End.Z) * 0.5 - pt.Z) > 1.0) continue;
                var d = StructuralLayoutValidator.DistanceToSegment(pt, o.Start, o.End);
                if (d < best) { best = d; what = "beam " + StructuralLayoutValidator.Tag(o); }
            }
            if (walls != null)
                foreach (var w in walls.Where(w => w.IsStructural))
                {
                    // The distance runs to the wall face and is floored at zero, so an end inside
                    // the wall reads as 0 m. Only load-bearing walls are offered, so a partition
                    // is never named as the nearest support.
                    var d = Math.Max(0, StructuralLayoutValidator.DistanceToSegment(pt, w.A, w.B) - w.ThicknessM * 0.5);
                    if (d < best) { best = d; what = "a load-bearing wall"; }
                }
            return (best, what);
        }

        // ------------------------------------------------------------------
        // Every beam must be able to carry its own weight all the way down.
        //
        // A beam end that lands on a column, a wall or another beam is NOT enough: the support it
        // lands on can itself be floating. Beams two metres high, spanning a room, with all four
        // ends resting on other beams and no column anywhere — that analyzes cleanly and is not a
        // building. So each beam must reach the ground along a CHAIN:
        //
        //   beam -> beams supporting it -> ... -> a column, or a load-bearing wall
        //
        // and a column must actually rise to where the beam sits. An end that rests on another
        // beam counts when that beam is already grounded, or when the beam overhangs a grounded
        // support (<see cref="StructuralLayoutValidator.OverhangsGroundedSupport"/>).
        //
        // The grounded set grows until nothing more can be added: two beams that frame into EACH
        // OTHER support one another, so a per-beam test would either loop forever or wave both
        // through. Beams that never join the set are reported.
        // ------------------------------------------------------------------
        public static void ReachTheGround(List<PlacedMember> beams, List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
            List<LayoutViolation> v, double tolM)
        {
            // With no beams there is nothing to ground.
            if (beams.Count == 0) return;

            // For each beam end, the OTHER beams under it within tolerance.
            var overNear = new Dictionary<PlacedMember, (List<PlacedMember> St, List<PlacedMember> En)>();

            // A beam that reaches its own support outright at both ends is grounded from the start.
            var structural = new HashSet<PlacedMember>();
            foreach (var b in beams)
            {
                // A beam missing an end never enters overNear, so this check never grounds or
                // reports it.
                if (b.Start == null || b.End == null) continue;
                overNear[b] = BeamsUnderEnds(b, beams, tolM);
                if (AtOwnSupport(b, b.Start, tolM, columns, walls) && AtOwnSupport(b, b.End, tolM, columns, walls))
                    structural.Add(b);
            }

            // Repeat until a pass adds no beam: a beam newly grounded can in turn ground the
            // beams that rest on it.
            bool changed = true;
            // Each pass that sets changed adds at least one beam, and the set cannot grow past the
            // beam count, so the loop ends after at most one pass more than the number of beams.
            // The set is read live, so a beam added earlier in a pass can already ground later
            // beams in that same pass.
            while (changed)
            {
                changed = false;
                foreach (var b in beams)
                {
                    if (structural.Contains(b) || b.Start == null || b.End == null) continue;
                    if (!overNear.TryGetValue(b, out var near)) continue;

                    // Each end needs its own support, a grounded beam under it, or a grounded
                    // support under its overhang.
                    bool supportsStart = AtOwnSupport(b, b.Start, tolM, columns, walls) || near.St.Any(structural.Contains);
                    bool supportsEnd = AtOwnSupport(b, b.End, tolM, columns, walls) || near.En.Any(structural.Contains);
                    // The overhang test runs only for an end with no direct support. It is given
                    // the current grounded set, so it can succeed on a later pass even if it fails
                    // now.
                    bool startGrounded = supportsStart ||
                        StructuralLayoutValidator.OverhangsGroundedSupport(b, b.Start, beams, structural, columns, tolM);
                    bool endGrounded = supportsEnd ||
                        StructuralLayoutValidator.OverhangsGroundedSupport(b, b.End, beams, structural, columns, tolM);
                    if (!startGrounded || !endGrounded) continue;

                    structural.Add(b);
                    changed = true;
                }
            }

            // Whatever is left over does not reach the ground. Only beams with something under
            // both ends are reported here — a beam with an end on nothing is an unsupported end,
            // reported by the end checks.
            foreach (var b in beams)
            {
                if (structural.Contains(b) || b.Start == null || b.End == null ||
                    !overNear.TryGetValue(b, out var near)) continue;

                // Unlike the loop, any beam under the end counts here, grounded or not. So only
                // beams that rest on something at both ends, yet never joined the set, are
                // reported.
                bool startSupported = AtOwnSupport(b, b.Start, tolM, columns, walls) || near.St.Count > 0;
                bool endSupported   = AtOwnSupport(b, b.End,   tolM, columns, walls) || near.En.Count > 0;
                if (!(startSupported && endSupported)) continue;

                v.Add(LayoutViolation.Error("beam_no_load_path", StructuralLayoutValidator.Tag(b),
                    $"Beam {StructuralLayoutValidator.Tag(b)} has both ends supported, but the beams carrying it never reach a column or a bearing wall — the load has nowhere to go. Every beam needs a COMPLETE load path: slab/wall -> beam -> column or structural wall -> foundation. This is what happens when beams frame into each other in a ring, or a secondary lands on a secondary that lands back on it. Run at least one beam in this group onto a column or a bearing wall, or add a column under it."));
            }
        }

        /// <summary>An end on a vertical support, or the tip of a cantilever.</summary>
        private static bool AtOwnSupport(PlacedMember b, Vec3 pt, double tolM, List<PlacedMember> columns,
                                         IReadOnlyList<StructuralLayoutValidator.WallLine>? walls) =>
            StructuralLayoutValidator.EndOnVerticalSupport(pt, columns, walls, tolM)
            || StructuralLayoutValidator.CantileverTip(b, pt, columns, walls, tolM);

        /// <summary>
        /// The other beams under each end of <paramref name="b"/>: within tolerance of the end in
        /// plan and at most a metre away in height.
        /// </summary>
        private static (List<PlacedMember> St, List<PlacedMember> En) BeamsUnderEnds(
            PlacedMember b, List<PlacedMember> beams, double tolM)
        {
            var st = new List<PlacedMember>();
            var en = new List<PlacedMember>();
            foreach (var o in beams)
            {
                if (o == b || o.Start == null || o.End == null) continue;
                double oZ = (o.Start.Z + o.End.Z) * 0.5;
                // The height band runs from this beam's start z to the other beam's mid-height, 1
                // m either way, so beams on other storeys are not taken as carriers. One beam can
                // land in both lists.
                if (Math.Abs(oZ - b.Start!.Z) > 1.0) continue;
                if (StructuralLayoutValidator.DistanceToSegment(b.Start, o.Start, o.End) <= tolM) st.Add(o);
                if (StructuralLayoutValidator.DistanceToSegment(b.End!, o.Start, o.End) <= tolM) en.Add(o);
            }
            return (st, en);
        }

        // ------------------------------------------------------------------
        // The reason a beam is there
        // ------------------------------------------------------------------

        /// <summary>
        /// A beam must say why it is there: the reason is read against the span and the supports
        /// the beam landed on.
        /// </summary>
        public static void PurposeStated(List<PlacedMember> beams, List<LayoutViolation> v)
        {
            foreach (var b in beams)
            {
                // Null, empty and whitespace-only reasons all count as missing.
                if (!string.IsNullOrWhiteSpace(b.Reason)) continue;
                v.Add(LayoutViolation.Warning("beam_purpose_not_stated", StructuralLayoutValidator.Tag(b),
                    $"Beam {StructuralLayoutValidator.Tag(b)} was sent with no 'reason'. Every beam needs a structural purpose you can state: it carries a wall, it breaks a slab span that is otherwise too long, it supports another beam, it frames a stair or slab opening, or it transfers load to a column or bearing wall. Give the reason with the member so it can be read against the span and the supports the beam actually landed on — and if no purpose fits, the beam should not be drawn at all. Do not assume a wall needs a beam under it: check whether the wall bears anything and whether the slab can already span safely between its existing supports."));
            }
        }

        // ------------------------------------------------------------------
        // A beam must be one member between its supports, not two that only stop together
        // ------------------------------------------------------------------

        /// <summary>
        /// Beams that lie on one line, end to end, must meet over a support.
        ///
        /// A short gap between them with nothing in it is reported; so are two beams meeting over
        /// a column with different widths, and two beams meeting with no column, load-bearing
        /// wall or crossing beam under the joint.
        /// </summary>
        public static void ContinuousOverSupports(List<PlacedMember> beams, List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, List<LayoutViolation> v)
        {
            var cand = beams
                .Where(b => b.Start != null && b.End != null && !StructuralLayoutValidator.IsCantileverBeam(b))
                .Select(b =>
                {
                    double dx = b.End!.X - b.Start!.X, dy = b.End.Y - b.Start.Y;
                    // Each direction needs more than 5 mm of length along its own axis. A beam
                    // shorter than that both ways is neither and drops out of the pairing.
                    bool ax = Math.Abs(dy) <= 0.005 && Math.Abs(dx) > 0.005;
                    bool ay = Math.Abs(dx) <= 0.005 && Math.Abs(dy) > 0.005;
                    double lo = ax ? Math.Min(b.Start!.X, b.End!.X) : Math.Min(b.Start!.Y, b.End!.Y);
                    double hi = ax ? Math.Max(b.Start!.X, b.End!.X) : Math.Max(b.Start!.Y, b.End!.Y);
                    return (b, axisOk: ax || ay, horizontal: ax, line: ax ? (b.Start.Y + b.End.Y) * 0.5 : (b.Start.X + b.End.X) * 0.5, lo, hi, z: (b.Start.Z + b.End.Z) * 0.5);
                })
                .Where(t => t.axisOk).ToList();

            for (int i = 0; i < cand.Count; i++)
                for (int j = i + 1; j < cand.Count; j++)
                {
                    var a = cand[i]; var c = cand[j];
                    // A pair needs the same direction, centre lines within 0.1 m and mid-heights
                    // within 0.05 m. Anything else is not one line.
                    if (a.horizontal != c.horizontal || Math.Abs(a.line - c.line) > 0.1 || Math.Abs(a.z - c.z) > 0.05) continue;
                    // The names are crossed: lo is the smaller of the two far ends and hi the
                    // larger of the two near ends, so hi - lo is the gap between the beams when
                    // positive and their overlap when negative. For a from 0 to 4 and c from 4.3
                    // to 8, lo = 4 and hi = 4.3, a 0.3 m gap.
                    double lo = Math.Min(a.hi, c.hi), hi = Math.Max(a.lo, c.lo);
                    // Beams that overlap by more than 5 cm are not an end-to-end pair and are
                    // skipped. So is a beam lying inside the other: a from 0 to 10 and c from 2 to
                    // 4 gives -2.
                    if (hi - lo < -0.05) continue;
                    // The joint between them, at the centre line.
                    var mid = a.horizontal
                        ? new Vec3((lo + hi) * 0.5, a.line, a.z)
                        : new Vec3(a.line, (lo + hi) * 0.5, a.z);
                    // This is the direction along the line, used to take each column's half extent
                    // along it.
                    double ux = a.horizontal ? 1 : 0, uy = a.horizontal ? 0 : 1;
                    // A column standing in the joint, inside the region they meet over.
                    var gap = columns.FirstOrDefault(cc => cc.Start != null && StructuralLayoutValidator.ColumnCarriesBeamEnd(cc, mid, 0.05)
                        && (a.horizontal ? cc.Start!.X : cc.Start!.Y) - StructuralLayoutValidator.ColumnHalfExtent(cc, ux, uy) <= lo + 0.05
                        && (a.horizontal ? cc.Start!.X : cc.Start!.Y) + StructuralLayoutValidator.ColumnHalfExtent(cc, ux, uy) >= hi - 0.05);
                    double g = hi - lo;
                    // Three cases follow: a gap wider than 5 cm with no column, a column in the
                    // joint, and ends meeting within 5 cm with no column. A gap over 0.5 m with no
                    // column gets no message here.
                    if (gap == null && g > 0.05)
                    {
                        // No column between them: a short gap with nothing carrying it is reported;
                        // a longer one is left to the per-end checks.
                        if (g <= 0.5 && !JointCarried(a.b, c.b, mid, beams, columns, walls))
                            v.Add(LayoutViolation.Warning("beam_gap", StructuralLayoutValidator.Tag(c.b),
                                $"Beams {StructuralLayoutValidator.Tag(a.b)} and {StructuralLayoutValidator.Tag(c.b)} lie on one line with a {StructuralLayoutValidator.F(g)} m gap between their ends at ({StructuralLayoutValidator.F(mid.X)}, {StructuralLayoutValidator.F(mid.Y)}) and nothing in it — no column, load-bearing wall or beam. Close it: run one beam through, or end both on the same support."));
                    }
                    else if (gap != null)
                    {
                        // The two ends meet over the column; their widths must match so the faces
                        // line up.
                        if (Math.Abs(a.b.WidthM - c.b.WidthM) > 0.01)
                            v.Add(LayoutViolation.Warning("beam_not_continuous", StructuralLayoutValidator.Tag(c.b),
                                $"Beams {StructuralLayoutValidator.Tag(a.b)} and {StructuralLayoutValidator.Tag(c.b)} continue each other over column {StructuralLayoutValidator.Tag(gap)} but are {StructuralLayoutValidator.F(a.b.WidthM)} m and {StructuralLayoutValidator.F(c.b.WidthM)} m wide, so their faces do not line up. Give the line one width — the wall's — so it reads and works as one continuous beam."));
                        continue;
                    }
                    else
                    {
                        // Ends meeting within 5 cm with no column pass if a load-bearing wall or
                        // another beam carries the joint.
                        if (JointCarried(a.b, c.b, mid, beams, columns, walls)) continue;
                        v.Add(LayoutViolation.Warning("beam_not_continuous", StructuralLayoutValidator.Tag(c.b),
                            $"Beams {StructuralLayoutValidator.Tag(a.b)} and {StructuralLayoutValidator.Tag(c.b)} lie on one line and meet end to end at ({StructuralLayoutValidator.F(mid.X)}, {StructuralLayoutValidator.F(mid.Y)}) with no column, load-bearing wall or crossing beam under the joint — a hinge in the middle of the line. Draw them as one beam, or put a support under the joint."));
                    }
                }
        }

        /// <summary>What carries the joint between two collinear beams, below it.</summary>
        private static bool JointCarried(PlacedMember a, PlacedMember b, Vec3 at, List<PlacedMember> beams,
            List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls) =>
            columns.Any(c => c.Start != null && StructuralLayoutValidator.ColumnCarriesBeamEnd(c, at, 0.05))
            || (walls != null && walls.Any(w => w.IsStructural && StructuralLayoutValidator.WallCarriesBeamEnd(w, at, 0.05)))
            || beams.Any(o => !ReferenceEquals(o, a) && !ReferenceEquals(o, b)
                && StructuralLayoutValidator.BeamCarriesBeamEnd(o, a, at, 0.05));

        // ------------------------------------------------------------------
        // Width suits the wall it is in
        // ------------------------------------------------------------------

        /// <summary>
        /// A beam is 0.12–0.30 m wide, and a beam within a wall is no wider than the wall, so it
        /// does not stand out past the wall's faces.
        /// </summary>
        public static void WidthSuitsWall(List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls, List<LayoutViolation> v)
        {
            foreach (var b in beams)
            {
                // Every beam is 0.12–0.30 m wide.
                if (b.WidthM < 0.119 || b.WidthM > 0.301)
                {
                    // The bounds 0.119 and 0.301 leave 1 mm of slack around 0.12 and 0.30 m, so
                    // widths given as exactly 0.12 or 0.30 pass.
                    v.Add(LayoutViolation.Error("beam_width_out_of_range", StructuralLayoutValidator.Tag(b),
                        $"Beam {StructuralLayoutValidator.Tag(b)} has width_m = {StructuralLayoutValidator.F(b.WidthM)} m. A beam is {StructuralLayoutValidator.F(0.12)}–{StructuralLayoutValidator.F(0.30)} m wide: the thickness of the wall it sits in, or {StructuralLayoutValidator.F(0.25)} m in open floor — only depth_m grows with span."));
                    // An out-of-range width gets this one error and skips the wall comparison.
                    continue;
                }
                var band = StructuralLayoutValidator.WallBeamSitsIn(b, walls);
                if (band == null) continue;
                // The wall thickness is clamped into 0.12–0.30 first. A 0.10 m wall allows 0.12 m,
                // and a 0.40 m wall allows 0.30 m, each plus the 1 cm slack below.
                double sized = Math.Max(0.12, Math.Min(0.30, band.Value.ThicknessM));
                if (b.WidthM <= sized + 0.01) continue;
                v.Add(LayoutViolation.Warning("beam_wider_than_wall", StructuralLayoutValidator.Tag(b),
                    $"Beam {StructuralLayoutValidator.Tag(b)} is {StructuralLayoutValidator.F(b.WidthM)} m wide in a {StructuralLayoutValidator.F(band.Value.ThicknessM)} m wall, so it shows past the wall's faces. Make it {StructuralLayoutValidator.F(StructuralLayoutValidator.BeamWidthFor(b, walls))} m wide — the wall's thickness — and size its depth for the span."));
            }
        }

        // ------------------------------------------------------------------
        // A beam must fit between the head of an opening and the beam above it
        // ------------------------------------------------------------------

        /// <summary>
        /// A beam over a door or window must not be deeper than the room left between the
        /// opening's head and the beam's level.
        /// </summary>
        public static void ClearOfOpenings(List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
            IReadOnlyList<StructuralLayoutValidator.WallOpening>? openings, List<LayoutViolation> v)
        {
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                var hit = StructuralLayoutValidator.OpeningUnderBeam(b, walls, openings);
                if (hit == null) continue;
                var (free, opening) = hit.Value;
                // There is 1 cm of tolerance: a depth up to free + 0.01 m passes.
                if (b.DepthM <= free + 0.01) continue;
                v.Add(LayoutViolation.Warning("beam_cuts_opening", StructuralLayoutValidator.Tag(b),
                    $"Beam {StructuralLayoutValidator.Tag(b)} is {StructuralLayoutValidator.F(b.DepthM)} m deep; its soffit at z = {StructuralLayoutValidator.F(StructuralLayoutValidator.BeamZ(b) - b.DepthM)} is below the head of the {opening.Kind} under it (z = {StructuralLayoutValidator.F(opening.TopZM)}), so only {StructuralLayoutValidator.F(free)} m fits. Lower the opening head, or add a column beside the opening to shorten the span — the beam depth stays uniform; state the decision."));
            }
        }

        /// <summary>
        /// A beam over open floor must leave at least 2.2 m clear under it.
        /// </summary>
        public static void Headroom(List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
            IReadOnlyList<double> levels, List<LayoutViolation> v)
        {
            foreach (var b in beams)
            {
                var under = StructuralLayoutValidator.ClearHeightUnder(b, walls, levels);
                if (under == null) continue;
                var (clear, floor) = under.Value;
                // Exactly 2.2 m of clearance passes; the 1e-6 absorbs rounding.
                if (clear >= 2.2 - 1e-6) continue;
                v.Add(LayoutViolation.Warning("beam_low_headroom", StructuralLayoutValidator.Tag(b),
                    $"Beam {StructuralLayoutValidator.Tag(b)} crosses open floor with only {StructuralLayoutValidator.F(clear)} m clear under it (floor at z = {StructuralLayoutValidator.F(floor)}), less than {StructuralLayoutValidator.F(2.2)} m. Move it over a wall line, or shorten its span with a column in a wall."));
            }
        }

        // ------------------------------------------------------------------
        // Two beams crossing at mid-span need a column under the crossing
        // ------------------------------------------------------------------

        /// <summary>
        /// A beam that crosses another beam at mid-span needs a column under the crossing: two
        /// members carry the load between them there, and dropping one on the other without a
        /// support leaves the point hanging.
        ///
        /// A beam end that lands ON a beam is fine and is not what this checks: the load path is
        /// then taken by the beam it rests on. Collinear beams are ContinuousOverSupports' job.
        /// </summary>
        public static void CrossingsHaveColumns(List<PlacedMember> beams, List<PlacedMember> columns, List<LayoutViolation> v)
        {
            for (int i = 0; i < beams.Count; i++)
            {
                var a = beams[i];
                if (a.Start == null || a.End == null) continue;
                for (int j = i + 1; j < beams.Count; j++)
                {
                    var b = beams[j];
                    if (b.Start == null || b.End == null) continue;
                    // Pairs whose mid-heights differ by more than 1 m are on different storeys and
                    // are not compared.
                    if (Math.Abs((a.Start.Z + a.End.Z) * 0.5 - (b.Start.Z + b.End.Z) * 0.5) > 1.0) continue;

                    // Proper crossing at interior parameters (not an end-on junction).
                    double axX = a.End.X - a.Start.X, axY = a.End.Y - a.Start.Y;
                    double bxX = b.End.X - b.Start.X, bxY = b.End.Y - b.Start.Y;
                    // This is the 2D cross product of the two directions. Near zero means the
                    // beams are parallel or collinear in plan.
                    double det = axX * bxY - axY * bxX;
                    if (Math.Abs(det) < 1e-9) continue; // parallel or collinear — handled by ContinuousOverSupports
                    double cx = b.Start.X - a.Start.X, cy = b.Start.Y - a.Start.Y;
                    // t runs along a and u along b, each 0 at the start and 1 at the end. For a
                    // from (0,0) to (4,0) and b from (2,−1) to (2,3): det = 16, t = 0.5, u = 0.25,
                    // and they cross at (2, 0).
                    double t = (cx * bxY - cy * bxX) / det;
                    double u = (cx * axY - cy * axX) / det;
                    // Both parameters must be strictly inside, with a 0.1% margin at each end, so
                    // beams touching at an end do not count as crossing.
                    if (t <= 0.001 || t >= 0.999) continue;
                    if (u <= 0.001 || u >= 0.999) continue;

                    // The crossing point takes a's mid-height as its z.
                    var pt = new Vec3(a.Start.X + t * axX, a.Start.Y + t * axY, (a.Start.Z + a.End.Z) * 0.5);
                    // Framing INTO another beam needs no column: a member that ENDS on another is
                    // carried by it. The members are centrelines, so an end within half the other
                    // beam's width of the crossing counts as ending on it.
                    double reachA = Math.Min(StructuralLayoutValidator.Dist2(a.Start, pt), StructuralLayoutValidator.Dist2(a.End, pt));
                    double reachB = Math.Min(StructuralLayoutValidator.Dist2(b.Start, pt), StructuralLayoutValidator.Dist2(b.End, pt));
                    // reachA is how far a's nearer end lies from the crossing. Within half of b's
                    // width, a counts as ending on b: for a 0.25 m wide b, an end 0.12 m from the
                    // crossing passes.
                    if (reachA <= b.WidthM * 0.5 + 1e-6 || reachB <= a.WidthM * 0.5 + 1e-6) continue;

                    // A column within 1.2 m of the crossing carries both beams.
                    bool supported = StructuralLayoutValidator.AnyColumnWithin(columns, pt, 1.2);
                    if (supported) continue;

                    // Each pair is tested once (j above i) and reported on the first beam only.
                    v.Add(LayoutViolation.Error("beam_crossing_unsupported", StructuralLayoutValidator.Tag(a),
                        $"Beams {StructuralLayoutValidator.Tag(a)} and {StructuralLayoutValidator.Tag(b)} cross at ({StructuralLayoutValidator.F(pt.X)}, {StructuralLayoutValidator.F(pt.Y)}) with no column under the crossing (nearest is more than {StructuralLayoutValidator.F(1.2)} m away). A crossing carries the combined load of both beams and takes a column. Either put one there, or make one of the two END on the other instead of running past it — a beam framing INTO another is carried by it and needs no column."));
                }
            }
        }
    }
}
