using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using static BrasaVan.StructuralAnalysis.Core.Validation.BeamRules.BeamRulesCommon;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>
    /// Panel geometry rules:
    ///
    /// * "3 panels" — closing. A beam that ends inside a panel is carried on to the nearest
    ///   support along its own direction, at the beam's own depth. When no beam can be
    ///   carried on, an interior wall crossing the panel gets a beam laid along it, and an
    ///   L-shaped panel beside a stair opening is divided into rectangles along its inner side.
    /// * "7 one-way panel" / "6 economical span" — dividing. An enclosed panel spanning too
    ///   far gets a secondary beam across its long side, on a wall line near the ideal
    ///   position when there is one.
    /// * "6 economical span" — a panel whose short side is wider than an economical slab span
    ///   is divided by a beam on an existing beam line, a column line or a position near its
    ///   middle.
    /// </summary>
    internal static class PanelFraming
    {
        /// <summary>
        /// Upper bound on passes, each of which works on one panel; when it is reached, Apply
        /// returns and any panels still left are neither worked on nor logged.
        /// </summary>
        private const int MaxPasses = 60;

        /// <summary>
        /// Used both as the inside margin for beam ends and sides and as the level tolerance
        /// against the slab's elevation.
        /// </summary>
        private const double InsideMarginM = 0.3;

        /// <summary>The longest side the inner-side split is attempted on.</summary>
        private const double MaxInnerSplitPanelM = 15.0;

        /// <summary>
        /// The longest run the inner-side split accepts between a side's end and the panel's edge.
        /// </summary>
        private const double MaxInnerSplitRunM = 12.0;

        /// <summary>
        /// Step of the cross positions tried from the middle outward by the wide-panel split;
        /// also the share of a division's width within which a wall line replaces the ideal position.
        /// </summary>
        private const double WideStepM = 0.25;

        /// <summary>Panels whose short side is wider than this are divided by the wide-panel split.</summary>
        private const double WideTriggerM = 8.0;

        private const double WideSampleM = 1.0;

        /// <summary>How many cross positions are tried per division, in order.</summary>
        private const int MaxWideOptions = 24;

        /// <summary>The longest beam the wide-panel split adds.</summary>
        private const double MaxWideBeamM = 9.0;

        /// <summary>
        /// Tolerance for matching panel extents and the distance passed to SupportAlong.
        /// </summary>
        const double SamePanelM = 0.05;

        /// <summary>Closing, dividing and the wide-panel split, per panel found, until none is
        /// left or all are set aside.</summary>
        public static void Apply(RuleContext ctx, List<BeamRulesResolver.Action> log,
            double maxColumnSpanM)
        {
            // Keys set aside for good; NextPanel skips them.
            var failed = new HashSet<string>();
            // Keys seen once already; a key coming back means its first action left the panel's
            // extent and shape unchanged.
            var divided = new HashSet<string>();
            // Keys the inner-side split has been tried on, so it runs at most once per panel.
            var capped = new HashSet<string>();
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                // Panels are recomputed from the current members on every pass, so a beam added on
                // one pass reshapes the panels seen on the next.
                SlabPanel panel = NextPanel(ctx, failed);
                if (panel == null) return;

                // Extent and shape form the key, so a panel changed by an added beam comes back
                // under a new key and counts as new.
                string key = Key(panel);
                if (!divided.Add(key))
                {
                    // already worked on once: only the inner-side and wide-panel splits are left
                    if (!panel.Rectangular && capped.Add(key) && SplitAtInnerSide(ctx, panel, log)) continue;
                    if (SplitWidePanel(ctx, panel, log, maxColumnSpanM)) continue;
                    failed.Add(key);
                    continue;
                }

                // L-shaped panels are closed by an extension or a wall beam; open rectangular
                // panels only by a wall beam; enclosed rectangular panels are divided.
                bool applied = !panel.Rectangular ? ClosePanel(ctx, panel, log) || FrameWallInPanel(ctx, panel, log)
                    : !panel.Enclosed ? FrameWallInPanel(ctx, panel, log)
                    : SplitPanel(ctx, panel, log);
                // a panel that could not be closed gets divided along its inner side, once
                if (!applied && !panel.Rectangular && capped.Add(key)) applied = SplitAtInnerSide(ctx, panel, log);
                // failing that, a panel wider than an economical span is divided
                if (!applied) applied = SplitWidePanel(ctx, panel, log, maxColumnSpanM);
                // Something changed, so the next pass picks the next panel from the updated
                // layout.
                if (applied) continue;

                failed.Add(key);

                // Only L-shaped panels are logged here; SplitPanel logs its own failure.
                if (!panel.Rectangular)
                {
                    log.Add(new BeamRulesResolver.Action
                    {
                        Rule = "3 panels",
                        Member = Tag(panel.Slab),
                        What = "panel x " + R(panel.X0) + ".." + R(panel.X1) + ", y " + R(panel.Y0) + ".." + R(panel.Y1)
                            + " is not closed by beams, and no beam inside it can be carried on to a support"
                    });
                }
            }
        }

        /// <summary>
        /// The next panel to work on: L-shaped panels first, then panels not enclosed by beams,
        /// then enclosed panels spanning further than a slab should. Panels of locked slabs,
        /// strips, cantilevers, mostly angled slabs and panels already set aside are skipped.
        /// </summary>
        private static SlabPanel NextPanel(RuleContext ctx, HashSet<string> failed)
        {
            // The cantilever region test uses the panel's centre point.
            List<SlabPanel> all = AllSlabPanels(ctx.Members, ctx.Walls)
                .Where(p => !ctx.Locked(p.Slab) && !p.IsStrip && !SlabDeclaresCantilever(p.Slab)
                    && !MostlyAngled(p.Slab)
                    && !CantileverRegions.Holds(ctx.Cantilevers, p.Slab,
                        (p.X0 + p.X1) * 0.5, (p.Y0 + p.Y1) * 0.5))
                .Where(p => !failed.Contains(Key(p))).ToList();

            // Priority is L-shaped first, then open, then enclosed panels whose short side exceeds
            // 4 m for one-way or 6 m for two-way; the 1e-6 keeps a short side of exactly 4.0 or
            // 6.0 from being picked.
            SlabPanel panel = all.FirstOrDefault(q => !q.Rectangular)
                          ?? all.FirstOrDefault(q => !q.Enclosed)
                          ?? all.FirstOrDefault(q => q.Enclosed && q.Short > (q.OneWay ? 4.0 : 6.0) + 1e-6);
            return panel;
        }

        /// <summary>
        /// True when at least half of the slab's outline runs neither along 𝑥 nor along 𝑦.
        /// </summary>
        private static bool MostlyAngled(PlacedMember slab)
        {
            double perimeter = 0.0, angled = 0.0;
            for (int i = 0; i < slab.Outline.Count; i++)
            {
                // The index wraps so the closing edge from the last point back to the first is
                // counted.
                Vec3 a = slab.Outline[i], b = slab.Outline[(i + 1) % slab.Outline.Count];
                double len = Dist2(a, b);
                perimeter += len;
                // An edge is angled only when it moves more than 1 mm in both x and y. For a right
                // triangle with legs 3 and 4 along the axes, the perimeter is 12 and the angled
                // length is 5, so the result is false.
                if (Math.Abs(b.X - a.X) > 0.001 && Math.Abs(b.Y - a.Y) > 0.001) angled += len;
            }

            // An empty or zero-length outline gives false.
            return perimeter > 0 && angled >= perimeter * 0.5;
        }

        private static string Key(SlabPanel p)
        {
            return Tag(p.Slab) + "|" + R(p.X0) + "|" + R(p.X1) + "|" + R(p.Y0) + "|" + R(p.Y1)
                   + "|" + p.Rectangular;
        }

        /// <summary>
        /// Rule 3: of the axis-aligned beams at the slab's level that end inside the panel, the
        /// one whose free end is nearest a support along its own direction is carried on to it,
        /// at its own depth, unless the extension would pass through an opening.
        /// </summary>
        private static bool ClosePanel(RuleContext ctx, SlabPanel p, List<BeamRulesResolver.Action> log)
        {
            double z = p.Slab.ElevationZ;

            (PlacedMember beam, Vec3 end, BeamPlacement.Hit hit)? best = null;
            foreach (PlacedMember b in ctx.Beams.Where(b =>
                         Math.Abs(BeamZ(b) - z) <= InsideMarginM))
            {
                // Each beam is tried from both ends; e is the free end and o the other end, so the
                // direction points outward past e.
                foreach ((Vec3 e, Vec3 o) end in new[] { (b.Start, b.End), (b.End, b.Start) })
                {
                    Vec3 e = end.e;
                    // The free end must lie more than 0.3 m inside the panel's box on every side.
                    if (e.X <= p.X0 + InsideMarginM || e.X >= p.X1 - InsideMarginM
                        || e.Y <= p.Y0 + InsideMarginM || e.Y >= p.Y1 - InsideMarginM) continue;

                    double dx = e.X - end.o.X, dy = e.Y - end.o.Y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // A zero-length beam is skipped so the division below stays finite.
                    if (len < 1e-6) continue;
                    double ex = dx / len, ey = dy / len;
                    // Only axis-aligned beams are carried on.
                    if (Math.Abs(ex) > 0.001 && Math.Abs(ey) > 0.001) continue;

                    // The search reaches no further than the panel's own length in the beam's
                    // direction.
                    BeamPlacement.Hit? hit = BeamPlacement.SupportAlong(ctx, e, ex, ey, z,
                        SamePanelM, Math.Abs(ex) > 0.5 ? p.Lx : p.Ly, b);
                    if (hit == null || BeamPlacement.ThroughAnOpening(ctx, e, hit.Value.P, z)) continue;
                    // The nearest support over all candidate ends wins; on a tie the first one
                    // found is kept.
                    if (best == null || hit.Value.S < best.Value.hit.S) best = (b, e, hit.Value);
                }
            }

            if (best == null) return false;

            PlacedMember beam = best.Value.beam;
            Vec3 from = best.Value.end;
            BeamPlacement.Hit h = best.Value.hit;
            // The extension starts at the free end's plan position but at the beam's height, not
            // the slab's elevation.
            PlacedMember added = BeamPlacement.AddBeam(ctx,
                new Vec3(from.X, from.Y, BeamZ(beam)), h.P,
                Tag(beam) + "+",
                "continues beam " + Tag(beam) + " to " + h.What
                + " so the slab panel is fully enclosed by beams — beam rule 3 (added automatically)");
            // This replaces the depth AddBeam gave the new member.
            added.DepthM = beam.DepthM;   // the extension runs at the beam's own depth
            log.Add(new BeamRulesResolver.Action
            {
                Rule = "3 panels",
                Member = Tag(beam),
                What = "carried on " + R(h.S) + " m to " + h.What + ": it stopped inside a panel of slab "
                       + Tag(p.Slab) + ", which is now closed by beams"
            });
            return true;
        }

        /// <summary>
        /// Rule 3 by a wall: an axis-aligned interior wall at the slab's level that crosses the
        /// panel over at least a metre and has no beam along it yet gets one, longest wall first.
        /// </summary>
        private static bool FrameWallInPanel(RuleContext ctx, SlabPanel p, List<BeamRulesResolver.Action> log)
        {
            if (ctx.Walls == null) return false;

            double z = p.Slab.ElevationZ;
            // Longest first, so when several walls qualify the longest one that gets a beam wins.
            // Walls thinner than 60 mm are ignored.
            IOrderedEnumerable<WallLine> candidates = ctx.Walls
                .Where(w => (WallRisesTo(w, z) || WallStandsOn(w, z)) && w.ThicknessM >= 0.06)
                .OrderByDescending(w => Dist2(w.A, w.B));
            foreach (WallLine w in candidates)
            {
                // A wall counts as running along an axis when the other coordinate differs by less
                // than 1 mm.
                bool alongX = Math.Abs(w.B.Y - w.A.Y) < 0.001;
                bool alongY = Math.Abs(w.B.X - w.A.X) < 0.001;
                if (!alongX && !alongY) continue;

                double cross = alongX ? w.A.Y : w.A.X;
                // The wall line may lie up to 0.3 m outside the panel's box.
                if (cross < (alongX ? p.Y0 : p.X0) - InsideMarginM
                    || cross > (alongX ? p.Y1 : p.X1) + InsideMarginM) continue;

                double a0 = alongX ? Math.Min(w.A.X, w.B.X) : Math.Min(w.A.Y, w.B.Y);
                double a1 = alongX ? Math.Max(w.A.X, w.B.X) : Math.Max(w.A.Y, w.B.Y);
                // The wall must overlap the panel by at least 1 m along its run. For a wall at x
                // 2..5 and a panel at x 4..10 the overlap is 1.0, so the wall is accepted.
                if (Math.Min(a1, alongX ? p.X1 : p.Y1) - Math.Max(a0, alongX ? p.X0 : p.Y0) < 1.0) continue;

                if (WallHasBeamAlong(w, z, ctx.Beams)) continue;

                // The beam spans the whole wall from a0 to a1 and is not clipped to the panel.
                if (!BeamPlacement.TryBeamAlong(ctx, alongX, cross, a0, a1, z, ctx.NextTag("PW", p.Slab),
                        "beam along the interior wall from (" + R(w.A.X) + ", " + R(w.A.Y) + ") to (" + R(w.B.X) + ", " + R(w.B.Y)
                        + ") — it closes slab " + Tag(p.Slab) + "'s panel, hidden in the wall (beam rule 3, added automatically)", out PlacedMember added, out string how,
                        false)) continue;

                log.Add(new BeamRulesResolver.Action
                {
                    Rule = "3 panels",
                    Member = added.Tag,
                    What = "added along the interior wall at " + (alongX ? "y" : "x") + " = " + R(cross) + ", "
                           + how + ": it closes slab " + Tag(p.Slab) + "'s panel x " + R(p.X0) + ".." + R(p.X1)
                           + ", y " + R(p.Y0) + ".." + R(p.Y1)
                });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rule 3 for an L-shaped panel: a side inside the panel next to a stair opening is
        /// carried on from its end to the panel's edge, dividing the panel into rectangles.
        /// The line leaving the smallest pieces is tried first, then the shortest one.
        /// </summary>
        private static bool SplitAtInnerSide(RuleContext ctx, SlabPanel p, List<BeamRulesResolver.Action> log)
        {
            // The inner-side split is not attempted on panels whose long side exceeds 15 m.
            if (p.Long > MaxInnerSplitPanelM) return false;

            double z = p.Slab.ElevationZ;
            IEnumerable<(bool AlongX, double Cross, double A0, double A1)> options = InnerSideOptions(ctx, p, z)
                .OrderBy(o => o.AlongX
                    ? Math.Max(Math.Min(p.Lx, o.Cross - p.Y0), Math.Min(p.Lx, p.Y1 - o.Cross))
                    : Math.Max(Math.Min(p.Ly, o.Cross - p.X0), Math.Min(p.Ly, p.X1 - o.Cross)))
                .ThenBy(o => o.A1 - o.A0);
            foreach ((bool AlongX, double Cross, double A0, double A1) o in options)
            {
                if (!BeamPlacement.TryBeamAlong(ctx, o.AlongX, o.Cross, o.A0, o.A1, z, ctx.NextTag("PB", p.Slab),
                        "carries the line of the panel's inner edge across slab " + Tag(p.Slab)
                        + "'s L-shaped panel so it divides into rectangles — beam rule 3 (added automatically)",
                        out PlacedMember added, out string how, false)) continue;

                log.Add(new BeamRulesResolver.Action
                {
                    Rule = "3 panels",
                    Member = added.Tag,
                    What = "added at " + (o.AlongX ? "y" : "x") + " = " + R(o.Cross) + ", " + how
                           + ": it divides slab " + Tag(p.Slab) + "'s L-shaped panel x " + R(p.X0) + ".." + R(p.X1)
                           + ", y " + R(p.Y0) + ".." + R(p.Y1) + " into rectangles"
                });
                return true;
            }

            return false;
        }

        /// <summary>
        /// The runs from the ends of the panel's inner sides beside a stair opening to the
        /// panel's edge, on the line of a beam along the side when there is one.
        /// </summary>
        private static List<(bool AlongX, double Cross, double A0, double A1)> InnerSideOptions(RuleContext ctx,
            SlabPanel p, double z)
        {
            var options = new List<(bool AlongX, double Cross, double A0, double A1)>();
            foreach (PanelSide side in p.Sides)
            {
                double c0 = side.AlongX ? p.Y0 : p.X0;
                double c1 = side.AlongX ? p.Y1 : p.X1;
                // A side must lie more than 0.3 m inside the panel across its line and sit beside
                // a stair opening.
                if (side.Cross <= c0 + InsideMarginM || side.Cross >= c1 - InsideMarginM
                    || !BesideStair(ctx, side)) continue;

                double a0 = side.AlongX ? p.X0 : p.Y0;
                double a1 = side.AlongX ? p.X1 : p.Y1;
                // The cross position snaps to a nearby beam line so the new beam continues it.
                double cross = BeamLineNear(ctx, side, z);
                // Each run from the panel's edge to a side's end is kept when it is longer than
                // 0.3 m and at most 12 m. For a panel at x 0..10 and a side starting at x 4, the
                // run is 0..4.
                if (side.Lo - a0 > InsideMarginM && side.Lo - a0 <= MaxInnerSplitRunM)
                    options.Add((side.AlongX, cross, a0, side.Lo));
                if (a1 - side.Hi > InsideMarginM && a1 - side.Hi <= MaxInnerSplitRunM)
                    options.Add((side.AlongX, cross, side.Hi, a1));
            }

            return options;
        }

        /// <summary>
        /// The line of the beam nearest the side that runs along it within half a metre,
        /// or the side's own line when there is none.
        /// </summary>
        private static double BeamLineNear(RuleContext ctx, PanelSide s, double z)
        {
            // A beam qualifies when it is axis-aligned in the side's direction, at the slab's
            // level, within 0.5 m of the side's line and overlapping the side by more than 0.3 m.
            return ctx.Beams
                .Where(b => TryAxis(b, out bool alongX, out double cross, out double a0, out double a1)
                            && Math.Abs(BeamZ(b) - z) <= InsideMarginM
                            && alongX == s.AlongX
                            && Math.Abs(cross - s.Cross) <= 0.5
                            && Math.Min(a1, s.Hi) - Math.Max(a0, s.Lo) > InsideMarginM)
                .Select(b =>
                {
                    // TryAxis is called again only to read the cross value; the filter above has
                    // already proved it succeeds.
                    TryAxis(b, out bool _, out double cross, out double _, out double _);
                    return cross;
                })
                .OrderBy(c => Math.Abs(c - s.Cross))
                .DefaultIfEmpty(s.Cross)
                .First();
        }

        /// <summary>True when the side lies along an edge of a stair opening and overlaps it.</summary>
        private static bool BesideStair(RuleContext ctx, PanelSide s)
        {
            return ctx.Voids != null && ctx.Voids.Any(v =>
            {
                // Only voids that have a stair and at least three corners take part.
                if (v.Stair == null || v.Corners == null || v.Corners.Count < 3) return false;

                PlanBox box = PlanBox.Of(v.Corners);
                // The side must lie within 0.5 m of an edge line of the void's box and overlap
                // that edge by more than 0.3 m.
                const double near = 0.5;
                return s.AlongX
                    ? (Math.Abs(s.Cross - box.MinY) <= near || Math.Abs(s.Cross - box.MaxY) <= near)
                      && Math.Min(s.Hi, box.MaxX) - Math.Max(s.Lo, box.MinX) > InsideMarginM
                    : (Math.Abs(s.Cross - box.MinX) <= near || Math.Abs(s.Cross - box.MaxX) <= near)
                      && Math.Min(s.Hi, box.MaxY) - Math.Max(s.Lo, box.MinY) > InsideMarginM;
            });
        }

        /// <summary>
        /// Rules 6 and 7: an enclosed panel is divided across its long side by a secondary beam
        /// resting on primary beams or columns at both ends — at the first of the ideal
        /// positions x0 + L/n, or on a wall line near it.
        /// </summary>
        private static bool SplitPanel(RuleContext ctx, SlabPanel p, List<BeamRulesResolver.Action> log)
        {
            double z = p.Slab.ElevationZ;
            bool longX = p.LongAlongX;
            // One-way panels get round(Long/Short) pieces, at least 2; two-way panels are halved.
            // A one-way panel 12 x 4 gives n = 3 and an ideal position x0 + 4. Only this first
            // division is placed, and the rest is revisited as a new panel.
            int n = p.OneWay ? Math.Max(2, (int)Math.Round(p.Long / p.Short)) : 2;
            double ideal = (longX ? p.X0 : p.Y0) + p.Long / n;
            double c0 = longX ? p.Y0 : p.X0;
            double c1 = longX ? p.Y1 : p.X1;
            double mid = (c0 + c1) * 0.5;
            string rule = p.OneWay ? "7 one-way panel" : "6 economical span";

            foreach (double at in SplitPositions(ctx, p, longX, ideal, n, z))
            {
                Vec3 target = longX ? new Vec3(at, mid, z) : new Vec3(mid, at, z);
                // Supports are searched from the middle in both directions across the panel, up to
                // half its width plus 0.6 m.
                double reach = (c1 - c0) * 0.5 + 0.6;
                BeamPlacement.Hit? aHit = BeamPlacement.SupportAlong(ctx, target, longX ? 0 : -1, longX ? -1 : 0,
                    z, SamePanelM, reach);
                BeamPlacement.Hit? bHit = BeamPlacement.SupportAlong(ctx, target, longX ? 0 : 1, longX ? 1 : 0,
                    z, SamePanelM, reach);
                if (aHit == null || bHit == null) continue;
                // Both ends must rest on a member flagged as primary or vertical, so a secondary
                // beam never carries another.
                if (!aHit.Value.PrimaryOrVertical || !bHit.Value.PrimaryOrVertical) continue;
                if (!BeamPlacement.PathClear(ctx, aHit.Value.P, bHit.Value.P, z)) continue;

                PlacedMember beam = BeamPlacement.AddBeam(ctx, aHit.Value.P, bHit.Value.P, ctx.NextTag("SB", p.Slab),
                    "secondary (distribution) beam splitting slab " + Tag(p.Slab) + "'s "
                    + (p.OneWay ? "one-way" : "two-way") + " panel " + R(p.Lx) + " x " + R(p.Ly)
                    + " m, which spanned " + R(p.Short) + " m — beam rules 6 and 7 (added automatically)");
                log.Add(new BeamRulesResolver.Action
                {
                    Rule = rule,
                    Member = beam.Tag,
                    What = "added across slab " + Tag(p.Slab) + "'s panel " + p.Describe() + ", resting on "
                           + aHit.Value.What + " and " + bHit.Value.What
                           + (Math.Abs(at - ideal) > 1e-6 ? " (on the wall line there)" : "")
                });
                return true;
            }

            // This failure is logged even when Apply then divides the panel by a later split.
            log.Add(new BeamRulesResolver.Action
            {
                Rule = rule,
                Member = Tag(p.Slab),
                What = "panel " + p.Describe() + " spans " + R(p.Short)
                       + " m but no secondary beam can rest on primary beams across it"
            });
            return false;
        }

        /// <summary>
        /// Rule 6 for a panel whose short side is wider than an economical slab span: a beam is
        /// placed across it on an existing beam line, a column line or a position stepping out
        /// from the middle, in that order, resting on primary beams or columns at both ends. A
        /// beam that leaves the panel as wide as before is taken back again.
        /// </summary>
        private static bool SplitWidePanel(RuleContext ctx, SlabPanel p, List<BeamRulesResolver.Action> log,
            double maxColumnSpanM)
        {
            if (p.Short <= WideTriggerM + 1e-6) return false;
            double z = p.Slab.ElevationZ;

            // Only columns with an end point whose top lies within 0.3 m of the slab's level are
            // used.
            List<PlacedMember> columns = ctx.Columns.Where(c => c.End != null && Math.Abs(ColumnTopZ(c) - z) <= InsideMarginM).ToList();
            var options = new List<(bool AlongX, double Cross, int Tier, double Dist)>();
            foreach (bool alongX in new[] { true, false })
            {
                double c0 = alongX ? p.Y0 : p.X0, c1 = alongX ? p.Y1 : p.X1;
                double side = c1 - c0;
                // A direction is considered only when the width it divides exceeds 6 m.
                if (side <= 6.0 + 1e-6) continue;

                // cuts across the short side come first
                int tier = Math.Abs(side - p.Short) < 1e-6 ? 0 : 3;
                double idealCross = (c0 + c1) * 0.5;

                // existing beam lines
                foreach (PlacedMember b in ctx.Beams.Where(b => Math.Abs(BeamZ(b) - z) <= SamePanelM))
                    if (TryAxis(b, out bool bAlongX, out double bCross, out double bA0, out double bA1)
                        && bAlongX == alongX && AtPanel(bCross, c0, c1))
                        options.Add((alongX, bCross, tier, Math.Abs(bCross - idealCross)));

                // column lines
                foreach (PlacedMember c in columns)
                {
                    double cross = alongX ? c.Start.Y : c.Start.X;
                    if (AtPanel(cross, c0, c1)) options.Add((alongX, cross, tier + 1, Math.Abs(cross - idealCross)));
                }

                // then positions from the middle outward
                for (double off = 0; off <= side * 0.5; off += WideStepM)
                    foreach (double cross in new[] { idealCross - off, idealCross + off })
                        if (AtPanel(cross, c0, c1)) options.Add((alongX, cross, tier + 2, off));
            }

            IEnumerable<(bool AlongX, double Cross, int Tier, double Dist)> best = options
                .GroupBy(o => (o.AlongX, Math.Round(o.Cross, 2)))
                .Select(g => g.OrderBy(o => o.Tier).First())
                .OrderBy(o => o.Tier).ThenBy(o => o.Dist)
                .Take(MaxWideOptions);

            foreach ((bool alongX, double cross, _, _) in best)
            {
                double c0 = alongX ? p.X0 : p.Y0, c1 = alongX ? p.X1 : p.Y1;
                // Sample points run every 1 m along the line, starting 1 m in from each end, and
                // must fall on the slab itself.
                for (double w = c0 + 1.0; w < c1 - 1.0; w += 1.0)
                {
                    Vec3 target = alongX ? new Vec3(w, cross, z) : new Vec3(cross, w, z);
                    if (!SlabCovers(p.Slab, target.X, target.Y)) continue;

                    BeamPlacement.Hit? aHit = BeamPlacement.SupportAlong(ctx, target, alongX ? -1 : 0, alongX ? 0 : -1,
                        z, SamePanelM, c1 - c0 + 0.6);
                    BeamPlacement.Hit? bHit = BeamPlacement.SupportAlong(ctx, target, alongX ? 1 : 0, alongX ? 0 : 1,
                        z, SamePanelM, c1 - c0 + 0.6);
                    if (aHit == null || bHit == null || !aHit.Value.PrimaryOrVertical || !bHit.Value.PrimaryOrVertical) continue;

                    double gap = Dist2(aHit.Value.P, bHit.Value.P);
                    // The new beam must be between 0.8 m and 9 m long and have a clear path.
                    if (gap < 0.8 || gap > MaxWideBeamM || !BeamPlacement.PathClear(ctx, aHit.Value.P, bHit.Value.P, z)) continue;
                    // A beam from column to column is also kept within the given column span.
                    if (aHit.Value.Vertical && bHit.Value.Vertical && gap > maxColumnSpanM) continue;

                    PlacedMember beam = BeamPlacement.AddBeam(ctx, aHit.Value.P, bHit.Value.P, ctx.NextTag("SB", p.Slab),
                        "beam dividing slab " + Tag(p.Slab) + "'s panel " + R(p.Lx) + " x " + R(p.Ly)
                        + " m, wider than an economical slab span of " + R(6.0) + " m, "
                        + "from " + aHit.Value.What + " to " + bHit.Value.What + " — beam rule 6 (added automatically)");
                    // a beam that does not divide the panel is taken back, and the next position tried
                    if (StillAsWide(ctx, p))
                    {
                        ctx.Members.Remove(beam);
                        // This leaves the sample loop for this position and moves on to the next
                        // one.
                        break;
                    }
                    log.Add(new BeamRulesResolver.Action
                    {
                        Rule = "6 economical span",
                        Member = beam.Tag,
                        What = "added at " + (alongX ? "y" : "x") + " = " + R(cross) + " across slab " + Tag(p.Slab)
                               + "'s panel x " + R(p.X0) + ".." + R(p.X1) + ", y " + R(p.Y0) + ".." + R(p.Y1)
                               + ", from " + aHit.Value.What + " to " + bHit.Value.What + " (" + R(gap) + " m): the panel's"
                               + " short side was " + R(p.Short) + " m"
                    });
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True while the slab still has a panel with the same extent as <paramref name="p"/>.
        /// </summary>
        private static bool StillAsWide(RuleContext ctx, SlabPanel p)
        {
            // Only this slab's panels are recomputed, using all non-slab members, so other slabs
            // cannot match.
            return AllSlabPanels(ctx.Members.Where(m => m.Type != PlacedMemberType.Slab || m == p.Slab),
                    ctx.Walls)
                .Any(q => Math.Abs(q.X0 - p.X0) <= SamePanelM && Math.Abs(q.X1 - p.X1) <= SamePanelM
                          && Math.Abs(q.Y0 - p.Y0) <= SamePanelM && Math.Abs(q.Y1 - p.Y1) <= SamePanelM);
        }

        /// <summary>
        /// The positions tried for a division across the long side: wall lines running across
        /// it near the ideal position and at the slab's level first, then the ideal position.
        /// </summary>
        private static IEnumerable<double> SplitPositions(RuleContext ctx, SlabPanel p, bool longX,
            double ideal, int n, double z)
        {
            // The ideal position stays last; matching walls are inserted at the front, so the wall
            // met last in the list is tried first.
            var crosses = new List<double> { ideal };
            if (ctx.Walls != null)
                foreach (WallLine w in ctx.Walls)
                {
                    bool alongY = Math.Abs(w.B.X - w.A.X) < 1e-6;
                    bool alongX = Math.Abs(w.B.Y - w.A.Y) < 1e-6;
                    // Only walls that run across the long side qualify.
                    if (longX ? !alongY : !alongX) continue;

                    double wallCross = longX ? w.A.X : w.A.Y;
                    // A wall must lie within a quarter of one piece's length of the ideal
                    // position. For a long side of 12 with n = 3, the tolerance is 1.0 m.
                    if (Math.Abs(wallCross - ideal) > p.Long / n * WideStepM) continue;

                    // A wall with no base elevation counts as at the slab's level.
                    bool atLevel = double.IsNaN(w.BaseZM) || Math.Abs(w.BaseZM - z) <= InsideMarginM
                                   || Math.Abs(w.TopZM - z) <= InsideMarginM;
                    if (atLevel) crosses.Insert(0, wallCross);
                }
            // Distinct keeps the first occurrence, so a wall lying exactly on the ideal position
            // is still tried in the wall's place.
            return crosses.Distinct();
        }

        /// <summary>True when the cross position lies more than 0.8 m inside the band.</summary>
        private static bool AtPanel(double cross, double c0, double c1) => cross > c0 + 0.8 && cross < c1 - 0.8;

    }
}
