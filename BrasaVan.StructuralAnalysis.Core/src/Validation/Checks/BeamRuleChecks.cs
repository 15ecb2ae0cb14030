using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;
using Slabs = BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using Layout = BrasaVan.StructuralAnalysis.Core.Layout;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>
    /// Static checks over a beam layout. Each check appends its findings to the shared list v and
    /// reports nothing else, so a finding from one check never stops another.
    /// </summary>
    internal static class BeamRuleChecks
    {
        /// <summary>
        /// Used twice below: as the length under which an edge wall counts as short, and as the
        /// widest offset of a parallel supported line from that wall.
        /// </summary>
        private const double MaxBayCantileverM = 1.5;

        /// <summary>
        /// The checks run in this fixed order, which is also the order of their findings in v.
        /// cantilevers may be null and is passed only to the panel check.
        /// </summary>
        public static void All(List<PlacedMember> beams, List<PlacedMember> columns, List<PlacedMember> slabs, IReadOnlyList<WallLine> walls, IReadOnlyList<double> levels, double maxColumnSpacingM, double tolM, List<LayoutViolation> v, IReadOnlyList<Slabs.CantileverRegion> cantilevers = null)
        {
            SecondaryBeamsOnPrimaries(beams, columns, walls, tolM, v);
            ColumnsHaveFrameAction(columns, beams, v);
            PanelsEnclosed(slabs, beams, columns, walls, v, cantilevers);
            OpeningsFramed(slabs, beams, walls, v, columns);
            WallsCarriedByBeams(walls, slabs, beams, levels, v);
            SpansEconomical(beams, columns, walls, maxColumnSpacingM, tolM, v);
            DepthsAdequate(beams, columns, walls, v);
            NotSideBySide(beams, walls, v);
            WallsHaveBeams(walls, beams, slabs, levels, v);
        }

        // ---- a secondary beam rests on a primary beam, not another secondary one ----

        private static void SecondaryBeamsOnPrimaries(List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<WallLine> walls, double tolM, List<LayoutViolation> v)
        {
            foreach (PlacedMember b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                // Each end is judged on its own, so one beam can get two warnings, one per end.
                foreach ((Vec3 pt, string which) in new[] { (b.Start, "start"), (b.End, "end") })
                {
                    // An end on a column or wall, or the free tip of a cantilever, needs no host
                    // beam.
                    if (EndOnVerticalSupport(pt, columns, walls, tolM) || CantileverTip(b, pt, columns, walls, tolM)) continue;

                    var host = beams.Where(o => BeamCarriesBeamEnd(o, b, pt, tolM)).ToList();
                    // An end that rests on no beam at all is not this check's concern.
                    if (host.Count == 0) continue;
                    // One host that is a cantilever or acts as primary at this point is enough to
                    // accept the end. The warning names only the first host found.
                    if (host.Any(o => IsCantileverBeam(o) || CarriesAsPrimary(o, pt, columns, walls, tolM))) continue;

                    v.Add(LayoutViolation.Warning("beam_on_secondary_beam", Tag(b),
                        $"Beam {Tag(b)}'s {which} at ({F(pt.X)}, {F(pt.Y)}) rests on beam {Tag(host[0])}, which is itself a SECONDARY beam there " +
                        "(no column or load-bearing wall carries it on both sides of that point). " +
                        "A secondary beam may rest on a PRIMARY beam only — carry this end on to a primary beam or a column, or put a column under the junction."));
                }
            }
        }

        // ---- every column at a beam level carries beams in both directions ----

        private static void ColumnsHaveFrameAction(List<PlacedMember> columns, List<PlacedMember> beams, List<LayoutViolation> v)
        {
            foreach (PlacedMember c in columns)
            {
                if (c.Start == null) continue;
                double top = ColumnTopZ(c);
                // A column whose top is more than 0.3 m from every beam level has no beam level
                // there and is not judged.
                if (!beams.Any(b => b.Start != null && b.End != null && Math.Abs(BeamZ(b) - top) <= 0.3)) continue;
                (bool alongX, bool alongY) = FrameDirections(c, beams);
                if (alongX && alongY) continue;
                v.Add(LayoutViolation.Warning("column_no_frame_action", Tag(c),
                    $"Column {Tag(c)} at ({F(c.Start.X)}, {F(c.Start.Y)}) carries " +
                    (alongX || alongY ? "beams in the " + (alongX ? "X" : "Y") + " direction only" : "no beam at all") +
                    $" at z = {F(top)}. Every column must connect to at least two beams running in PERPENDICULAR directions — that frame action is what lets the structure resist lateral load. " +
                    $"Add a beam in the {(alongX ? "Y" : alongY ? "X" : "X and the Y")} direction from it to the nearest column or primary beam."));
            }
        }

        // ---- slab panels must be fully enclosed by beams along their whole outline ----
        //
        // The defect is a slab edge with no beam along it, or a beam that stops inside a
        // panel; the fix is a rectangle of beams and columns.

        private static void PanelsEnclosed(List<PlacedMember> slabs, List<PlacedMember> beams, List<PlacedMember> columns,
            IReadOnlyList<WallLine> walls, List<LayoutViolation> v, IReadOnlyList<Slabs.CantileverRegion> cantilevers)
        {
            // With no beams at all, nothing is checked rather than reporting every panel as open.
            if (beams.Count == 0) return;
            // Panels are traced from the slabs together with the beams and columns that divide
            // them.
            foreach (SlabPanel p in AllSlabPanels(slabs.Concat(beams).Concat(columns), walls))
            {
                if (p.IsStrip || SlabDeclaresCantilever(p.Slab)) continue;
                // A panel inside a declared cantilever region is not an under-beamed panel.
                if (Slabs.CantileverRegions.Holds(cantilevers, p.Slab, (p.X0 + p.X1) * 0.5, (p.Y0 + p.Y1) * 0.5)) continue;

                if (!p.Rectangular)
                    v.Add(LayoutViolation.Warning("slab_panel_not_enclosed", Tag(p.Slab),
                        $"A panel of slab {Tag(p.Slab)} within x {F(p.X0)}..{F(p.X1)}, y {F(p.Y0)}..{F(p.Y1)} is not closed into a rectangle by beams — a beam stops inside it instead of reaching the next support. " +
                        "Every slab panel must be fully enclosed by beams: carry that beam on to the beam or column opposite."));
                else
                    ReportMissingSides(p, v);

                // The limit is 4 m for a one-way panel and 6 m for a two-way one. The 1e-6 lets a
                // span of exactly the limit pass. For example, a two-way panel with a 6.2 m short
                // side warns, and so does a one-way panel at 4.5 m.
                double limit = p.OneWay ? 4.0 : 6.0;
                // Only rectangular panels get the span check. A non-rectangular one has already
                // been reported above.
                if (p.Rectangular && p.Short > limit + 1e-6)
                    v.Add(LayoutViolation.Warning("slab_panel_span_long", Tag(p.Slab),
                        $"Slab {Tag(p.Slab)} panel {p.Describe()} spans {F(p.Short)} m, beyond {(p.OneWay ? F(4.0) + " m for a one-way panel — add a distribution (secondary) beam" : "the economical " + F(6.0) + " m — add a secondary beam or a column")} to shorten it."));
            }
        }

        private static void ReportMissingSides(SlabPanel p, List<LayoutViolation> v)
        {
            // Only the sides the panel requires are checked: per the message, two long sides when
            // one-way and all four when two-way.
            var missing = p.RequiredSides.Where(s => !s.Supported).ToList();
            if (missing.Count == 0) return;
            v.Add(LayoutViolation.Warning("slab_panel_not_enclosed", Tag(p.Slab),
                $"Slab {Tag(p.Slab)} panel {p.Describe()} has no beam along " +
                string.Join(", ", missing.Select(s => s.AlongX
                    ? $"its side y = {F(s.Cross)} (x {F(s.Lo)}..{F(s.Hi)})"
                    : $"its side x = {F(s.Cross)} (y {F(s.Lo)}..{F(s.Hi)})")) +
                ". " + (p.OneWay
                    ? "A one-way panel needs beams on at least its two long sides."
                    : "A two-way panel needs beams on all four sides.")));
        }

        // ---- every opening is framed by beams along all its edges ----

        private static void OpeningsFramed(List<PlacedMember> slabs, List<PlacedMember> beams, IReadOnlyList<WallLine> walls, List<LayoutViolation> v, List<PlacedMember> columns)
        {
            if (beams.Count == 0) return;
            foreach ((PlacedMember slab, Vec3 pa, Vec3 pb, List<Vec3> openingSegment) in UnframedOpeningEdges(slabs, beams, walls, columns, false))
            {
                // A recess is not an opening that needs framing.
                if (Slabs.Recesses.RecessedAreas.IsRecessHole(slab, openingSegment, slabs)) continue;
                v.Add(LayoutViolation.Warning("opening_edge_unframed", Tag(slab),
                    $"The opening in slab {Tag(slab)} has an edge from ({F(pa.X)}, {F(pa.Y)}) to ({F(pb.X)}, {F(pb.Y)}) with no beam along it. " +
                    "Place beams around every opening (stairs, lift, shafts), each end on a column or a primary beam."));
            }
        }

        // ---- a slab under a wall carries a beam along the wall ----
        //
        // Leads with the beam under the wall; a thicker or drop slab is offered only where
        // no beam can be placed.

        private static void WallsCarriedByBeams(IReadOnlyList<WallLine> walls, List<PlacedMember> slabs, List<PlacedMember> beams, IReadOnlyList<double> levels, List<LayoutViolation> v)
        {
            foreach ((WallLine w, PlacedMember slab) in WallsOnSlabsWithoutBeams(walls, slabs, beams, levels))
                v.Add(LayoutViolation.Warning("wall_not_on_beam", Tag(slab),
                    $"The {WallKind(w)} wall from ({F(w.A.X)}, {F(w.A.Y)}) to ({F(w.B.X)}, {F(w.B.Y)}), {F(w.ThicknessM)} m thick, stands on slab {Tag(slab)} " +
                    $"at z = {F(w.BaseZM)} with no beam under it. Place a beam under it along its line, from support to support. " +
                    $"Where no beam can be placed there, use a THICKER or DROP slab under the wall instead (the slab is {F(slab.ThicknessM)} m) — and state that decision."));
        }

        // ---- every span is economical: 4–6 m ----

        private static void SpansEconomical(List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<WallLine> walls, double maxColumnSpacingM, double tolM, List<LayoutViolation> v)
        {
            foreach (ColumnSpan s in ColumnSpansAlongBeamLines(beams, columns, tolM))
            {
                if (s.ClearM <= 6.0 + 1e-6) continue;
                // A bay the engineer widened past the limit is accepted.
                if (maxColumnSpacingM > 0 && s.ClearM > maxColumnSpacingM + 1e-6) continue;
                v.Add(LayoutViolation.Warning("beam_span_uneconomical", Tag(s.Beams[0]),
                    $"The beam line between columns {Tag(s.A)} and {Tag(s.B)} spans {F(s.ClearM)} m, beyond the economical {F(4.0)}–{F(6.0)} m range. " +
                    "No clear wall position between them could take an intermediate column; its depth is sized for the full span — say so in the Notes."));
            }
            foreach (PlacedMember b in beams)
            {
                // a primary beam's spans are covered by the column-span check above
                if (b.Start == null || b.End == null || IsPrimaryBeam(b, columns, walls, tolM)) continue;
                // A beam with no spans found falls back to its plan length end to end.
                double longest = BeamSpans(b, columns, beams).DefaultIfEmpty(Dist2(b.Start, b.End)).Max();
                if (longest <= 6.0 + 1e-6) continue;
                v.Add(LayoutViolation.Warning("beam_span_uneconomical", Tag(b),
                    $"Secondary beam {Tag(b)} spans {F(longest)} m, beyond the economical {F(6.0)} m. " +
                    "Shorten it with a column or a primary beam under it, or size it for the span and say so."));
            }
        }

        // ---- beam depth suits its span ----

        private static void DepthsAdequate(List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<WallLine> walls, List<LayoutViolation> v)
        {
            foreach (PlacedMember b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                (double required, double span, string clearSpan, bool _, var supports) = RequiredBeamDepth(b, columns, beams, walls);
                // A transfer beam is exempt from the too-deep report.
                bool carriedByLayout = (b.Reason ?? "").IndexOf("transfer", StringComparison.OrdinalIgnoreCase) >= 0;
                // 0.999999 stands for 1.0 m with room for rounding. Without supports there is no
                // span to judge, so no depth finding is made.
                if (supports.Count > 0 && required >= 0.999999 && !carriedByLayout)
                {
                    string msg = $"Beam {Tag(b)}'s span of {F(span)} m needs a {F(required)} m deep beam ({clearSpan}) — {F(1.0)} m or more is not a practical beam, " +
                        "and no column could be placed under it automatically. Shorten the span: a column under it where a wall below can take one, or a primary beam across it on columns.";
                    // An existing beam is reported as a warning, not an error.
                    v.Add(Layout.ExistingBeams.Is(b)
                        ? LayoutViolation.Warning("beam_too_deep", Tag(b), msg)
                        : LayoutViolation.Error("beam_too_deep", Tag(b), msg));
                }
                // This check is separate from the one above, so a beam can be reported both too
                // deep and too shallow.
                if (supports.Count == 0 || b.DepthM >= required - 1e-6) continue;
                v.Add(LayoutViolation.Warning("beam_too_shallow", Tag(b),
                    $"Beam {Tag(b)} is {F(b.DepthM)} m deep; its governing span of {F(span)} m needs {F(required)} m ({clearSpan}, never under {F(0.4)} m), applied uniformly along the whole beam."));
            }
        }

        // Two parallel beams at the same level, between 0.1 m and 0.75 m apart and
        // overlapping by at least 0.3 m, are one beam too many — unless each sits in a
        // wall and those walls stand alike on their beams.
        private static void NotSideBySide(List<PlacedMember> beams, IReadOnlyList<WallLine> walls, List<LayoutViolation> v)
        {
            // Cantilever and cantilever-edge beams never count as duplicates. Beams for which
            // TryAxis fails are dropped.
            var axes = beams.Where(b => !IsCantileverBeam(b) && !IsCantileverEdgeBeam(b))
                            .Select(b => {
                                bool ok = TryAxis(b, out bool alongX, out double along, out double lo, out double hi);
                                return (b, ok, alongX, along, lo, hi);
                            })
                            .Where(t => t.ok).ToList();

            // Each unordered pair is compared once. The finding is tagged with the later beam, b.
            for (int i = 0; i < axes.Count; i++)
            for (int j = i + 1; j < axes.Count; j++)
            {
                var (a, _, axA, alongA, loA, hiA) = axes[i];
                var (b, _, axB, alongB, loB, hiB) = axes[j];
                // Only beams in the same direction whose levels differ by 0.05 m or less are
                // compared.
                if (axA != axB || Math.Abs(BeamZ(a) - BeamZ(b)) > 0.05) continue;
                double gap = Math.Abs(alongA - alongB);
                if (gap <= 0.1 || gap > 0.75) continue;                       // the same line, or not side by side
                if (Math.Min(hiA, hiB) - Math.Max(loA, loB) < 0.3) continue;  // too little overlap
                // Beams that each sit in their own wall, standing alike, are both needed.
                if (BeamConnectivityResolver.OwnWalls(a, b, walls) && SameStoreyWalls(a, b, walls)) continue;
                v.Add(LayoutViolation.Warning("beams_side_by_side", Tag(b),
                    $"Beams {Tag(a)} and {Tag(b)} run side by side {F(gap)} m apart along the same stretch — one beam is enough there. " +
                    "Keep the one under the wall above (the load it carries) or the one on the line through the columns it serves, and drop the other."));
            }
        }

        // Both beams sit in a wall, and the two walls stand alike on their beams' levels.
        private static bool SameStoreyWalls(PlacedMember a, PlacedMember b, IReadOnlyList<WallLine> walls)
            => WallBeamSitsIn(a, walls) is { } wa && WallBeamSitsIn(b, walls) is { } wb
                && WallStandsOn(wa, BeamZ(a)) == WallStandsOn(wb, BeamZ(b));

        // ---- masonry walls standing on a framed slab's edge / stepped-down band carry a beam along the wall, from support to support ----

        private static void WallsHaveBeams(IReadOnlyList<WallLine> walls, List<PlacedMember> beams, List<PlacedMember> slabs, IReadOnlyList<double> levels, List<LayoutViolation> v)
        {
            // With no walls, no levels or no beams there is nothing to check.
            if (walls == null || levels == null || levels.Count == 0 || beams.Count == 0) return;
            // Every level above the lowest is checked for walls without a beam along them.
            double lowest = levels.Min();
            // Levels within 0.5 m of the lowest are skipped. Distinct drops only exactly equal
            // levels.
            foreach (double z in levels.Where(l => l > lowest + 0.5).Distinct())
            {
                var beamsHere = beams.Where(b => b.Start != null && b.End != null && Math.Abs(BeamZ(b) - z) <= 0.3).ToList();
                if (beamsHere.Count == 0) continue;
                // The median beam level stands for the beam line at this level.
                double beamZ = beamsHere.Select(BeamZ).OrderBy(x => x).ElementAt(beamsHere.Count / 2);
                // Slabs need at least three outline points and an elevation within 0.3 m of the
                // level.
                var slabsHere = slabs.Where(s => s.Outline != null && s.Outline.Count >= 3 && Math.Abs(s.ElevationZ - z) <= 0.3).ToList();
                foreach (WallLine w in walls)
                {
                    if (!WallNeedsBeamAlong(w, z, slabsHere) || WallHasBeamAlong(w, beamZ, beamsHere)) continue;
                    // Where slabs sit at this level, only a wall under one of them counts.
                    if (slabsHere.Count > 0 && !UnderSlab(w, z, slabsHere)) continue;
                    string where = $"wall ({F(w.A.X)}, {F(w.A.Y)})–({F(w.B.X)}, {F(w.B.Y)})";
                    // Worked out even for load-bearing walls, but it changes only edge-wall
                    // messages and severity.
                    bool couldBeCantilever = CouldBeShortCantilever(w, beamZ, beamsHere, walls);
                    string message = $"The {(w.IsStructural ? "load-bearing" : "edge")} wall from ({F(w.A.X)}, {F(w.A.Y)}) to ({F(w.B.X)}, {F(w.B.Y)}) rises to z = {F(z)} with no beam along it there. " +
                        "Every wall on a slab edge or step, and every load-bearing wall, carries a beam along its whole length, end to end — a door or window in it is taken as wall — each end on a column or a beam." +
                        (w.IsStructural ? "" : couldBeCantilever
                            ? $" Its slab edge is within {F(MaxBayCantileverM)} m of a supported line, so it may be a short cantilever: say which it is."
                            : " An edge wall is not load-bearing: without that beam the slab edge over it rests on nothing.");
                    // An edge wall whose slab edge could be the end of a cantilever is a
                    // warning, not an error: the engineer may have said whether it is one.
                    v.Add(w.IsStructural || couldBeCantilever
                        ? LayoutViolation.Warning("wall_without_beam", where, message)
                        : LayoutViolation.Error("wall_without_beam", where, message));
                }
            }
        }

        // An edge wall that may be the free edge of a short cantilever: a short wall close
        // to a supported line, or one with a parallel supported line within the cantilever
        // limit along most of its length.
        private static bool CouldBeShortCantilever(WallLine w, double z, List<PlacedMember> beams, IReadOnlyList<WallLine> walls)
        {
            double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y, lenM = Math.Sqrt(dx * dx + dy * dy);
            if (lenM < 1e-6) return true; // a plan dot is not a wall to veto over
            double ux = dx / lenM, uy = dy / lenM;
            double angW = AngleDeg(w.A, w.B);
            // Supported lines: the beams given and the load-bearing walls rising to this level.
            var supported = beams.Select(b => (b.Start, b.End))
                .Concat(walls.Where(o => o.IsStructural && WallRisesTo(o, z)).Select(o => (o.A, o.B)))
                .ToList();
            // A short wall is sampled at seven points, from end to end in sixths. A 1.2 m wall is
            // tried every 0.2 m, and any point within 0.3 m of a supported line is enough.
            if (lenM <= MaxBayCantileverM)
                // A short wall near a supported line at any of seven points along it.
                for (int step = 0; step <= 6; step++)
                {
                    Vec3 edge = new Vec3(w.A.X + dx * step / 6.0, w.A.Y + dy * step / 6.0, z);
                    if (supported.Any(l => DistanceToSegment(edge, l.Item1, l.Item2) <= 0.3)) return true;
                }
            foreach (var (p1, p2) in supported)
            {
                if (AngleBetweenDeg(AngleDeg(p1, p2), angW) > 3.0) continue;   // must run PARALLEL
                // Perpendicular distance of p1 from the wall's line, taken from the cross product
                // with the wall's unit direction. Only p1 is used because the line is already
                // within 3 degrees of parallel.
                double off = Math.Abs((p1.X - w.A.X) * -uy + (p1.Y - w.A.Y) * ux);
                if (off < 0.05 || off > MaxBayCantileverM) continue;           // and be a bay of the edge
                // pa and pb project the line's ends onto the wall axis, measured from A.
                double pa = (p1.X - w.A.X) * ux + (p1.Y - w.A.Y) * uy;
                double pb = (p2.X - w.A.X) * ux + (p2.Y - w.A.Y) * uy;
                // The overlap is clipped to the wall, 0..lenM. For example, on a 5 m wall a line
                // projecting from 1 to 6 gives 5 - 1 = 4, exactly 0.8 of the length, so it counts.
                double overlap = Math.Min(lenM, Math.Max(pa, pb)) - Math.Max(0.0, Math.Min(pa, pb));
                if (overlap >= 0.8 * lenM) return true;                        // and span its span
            }
            return false;
        }

        // The wall's midpoint lies inside a slab at this level or within 0.5 m of its edge.
        private static bool UnderSlab(WallLine w, double z, List<PlacedMember> slabsHere)
        {
            // Only the midpoint decides. A wall whose ends reach past a slab still counts if its
            // middle is within 0.5 m of one.
            Vec3 mid = new Vec3((w.A.X + w.B.X) / 2.0, (w.A.Y + w.B.Y) / 2.0, z);
            return slabsHere.Any(s => PointInPolygon(mid, s.Outline) || DistanceToPolygonEdge(mid, s.Outline) <= 0.5);
        }
    }
}
