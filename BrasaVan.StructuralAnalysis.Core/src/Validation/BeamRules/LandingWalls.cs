using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using static BrasaVan.StructuralAnalysis.Core.Validation.BeamRules.BeamRulesCommon;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>
    /// [R5 walls on landings] A heavy wall band must not stand on a stair landing's unsupported
    /// floor without a beam directly under it.
    ///
    /// For every heavy wall whose base is a landing and whose line is along an axis, and which no
    /// beam rides yet:
    ///  1. put a "wall beam" along the wall's own line at its own level, from support to support;
    ///  2. or put a cantilever beam from a column at one of the wall's ends out under the wall;
    ///  3. or let a beam on the same line that ends at the wall run out under it, where its
    ///     back-span is long enough.
    /// The walls are tried in two rounds; only the last round flags a wall nothing could carry.
    /// </summary>
    internal static class LandingWalls
    {
        /// <summary>Height band between the landing's top and the wall's base.</summary>
        private const double OnLandingM = 0.30;

        /// <summary>How far a column's face may lie from a wall's end and still be that end's column.</summary>
        private const double EndReachM = 0.30;

        /// <summary>How far a beam's end may lie from a wall's end and still reach it.</summary>
        private const double EdgeReachM = 0.30;

        /// <summary>How far a slab's elevation may lie from the landing and still count for the wall.</summary>
        private const double StoreyReachM = 4.0;

        /// <summary>Number of passes over the walls of a landing.</summary>
        private const int Rounds = 2;

        /// <summary>A beam may run on under a wall only if its own span is at least this many times the
        /// length it runs on.</summary>
        private const double BackSpanRatio = 2.0;

        public static void Apply(RuleContext ctx, List<BeamRulesResolver.Action> log)
        {
            if (ctx.Voids == null || ctx.Walls == null) return;
            // The unsupported-column rule leaves alone the columns that carry nothing while this rule runs.
            ctx.Ignore(ctx.Columns.Where(c => UnsupportedColumns.CarriesNothing(c, ctx.Members)).ToList());
            try
            {
                Frame(ctx, log);
            }
            finally
            {
                // The ignore list is cleared even if framing throws, so later rules see every
                // column.
                ctx.Ignore(null);
            }
        }

        private static void Frame(RuleContext ctx, List<BeamRulesResolver.Action> log)
        {
            // Several voids may share one stair. Each stair's landings are handled once, under the
            // first void's kind.
            foreach (var v in ctx.Voids
                .Where(v => v.Stair != null).GroupBy(v => v.Stair).Select(g => g.First()))
            {
                // A missing landing list counts as empty. Outlines with fewer than three points
                // bound no area and are skipped.
                foreach (var l in (v.Stair.Landings ?? new List<StairLanding>())
                    .Where(l => l.Outline != null && l.Outline.Count >= 3))
                {
                    double z = l.TopZ;
                    var box = PlanBox.Of(l.Outline);
                    // R5 walls are: a heavy wall band, bearing on this landing, along an axis.
                    var carrying = ctx.Walls.Where(w =>
                        StructuralLayoutValidator.IsHeavyWall(w) && !double.IsNaN(w.BaseZM) && Math.Abs(w.BaseZM - z) <= OnLandingM
                        && AlongAnAxis(w) && OnLanding(w, box) && PastTheFloors(ctx, w, z)).ToList();
                    // The filter is re-evaluated per wall while the loop runs. A wall already
                    // ridden by a beam added for an earlier wall, in this round or the last, is
                    // skipped. A wall that failed in round 0 gets a second try once other walls'
                    // beams exist.
                    for (int round = 0; round < Rounds; round++)
                    foreach (var w in carrying.Where(w => !StructuralLayoutValidator.WallHasBeamAlong(w, z, ctx.Beams)))
                        Carry(ctx, w, carrying, z, v.Kind, round == Rounds - 1, log);
                }
            }
        }

        private static void Carry(RuleContext ctx, WallLine w, List<WallLine> onLanding, double z,
            string kind, bool lastRound, List<BeamRulesResolver.Action> log)
        {
            // This is within 1 mm. AlongAnAxis has already ensured that one of the two directions
            // holds.
            bool alongX = Math.Abs(w.B.Y - w.A.Y) < 1e-3;
            double line = alongX ? w.A.Y : w.A.X;
            string rule = "5 walls on landings";
            // The wall's beam: from support to support along the wall's own line, at its own level.
            if (BeamPlacement.TryBeamAlongEdge(ctx, alongX, line, w.A, w.B, z, ctx.NextTag("LB", kind.Replace(" ", "")),
                $"carries the heavy masonry wall standing on {kind}'s landing at z = {R(z)}, from support to support (added automatically)",
                out var beam, out string detail, w.ThicknessM))
            {
                // The first option that succeeds ends the wall's handling. A wall beam is
                // preferred to a cantilever, and a cantilever to a stretched beam.
                log.Add(new BeamRulesResolver.Action { Rule = rule, Member = beam.Tag,
                    What = $"added under the wall from ({R(w.A.X)}, {R(w.A.Y)}) to ({R(w.B.X)}, {R(w.B.Y)}) on {kind}'s landing, {detail}" });
                return;
            }
            // No support on the wall's own line: a column at one of the wall's ends carries a cantilever.
            var cant = Cantilever(ctx, w, onLanding, alongX, line, z, kind);
            if (cant != null)
            {
                log.Add(new BeamRulesResolver.Action { Rule = rule, Member = cant.Value.beam.Tag,
                    What = $"cantilever beam added from column {StructuralLayoutValidator.Tag(cant.Value.column)} under the wall on {kind}'s landing at z = {R(z)}: the wall reaches " +
                        $"{R(StructuralLayoutValidator.Dist2(cant.Value.beam.Start, cant.Value.beam.End))} m past the column and nothing under its end could carry a column" });
                return;
            }
            // No column at the wall's end either: the beam on the wall's line inside the building runs out under it.
            var run = RunOn(ctx, w, onLanding, alongX, line, z);
            if (run != null)
            {
                log.Add(new BeamRulesResolver.Action { Rule = rule, Member = run.Value.beam.Tag,
                    What = $"carried on {R(run.Value.length)} m past its last support as a cantilever under the wall on {kind}'s landing at z = {R(z)}: no column stands at " +
                        $"the wall's root, so the beam on the same line inside the building ({R(run.Value.distance)} m behind) runs out under it and holds it" });
                return;
            }
            // Earlier rounds stay silent, so a wall carried in a later round is never flagged.
            if (lastRound)
                log.Add(new BeamRulesResolver.Action { Rule = rule, Member = kind,
                    What = $"no beam can be placed under the wall from ({R(w.A.X)}, {R(w.A.Y)}) to ({R(w.B.X)}, {R(w.B.Y)}) on {kind}'s landing at z = {R(z)}: " +
                        "no column or beam at its ends and none it could run out from — flagged, not decided" });
        }

        /// <summary>[R5] The nearest column to the wall's line that carries a beam end at the wall's level
        /// and stands at exactly one of the wall's ends gets a cantilever beam out to the wall's other
        /// end, at most 1.5 m past the column's face and along a clear path. Returns the beam and its
        /// column.</summary>
        private static (PlacedMember beam, PlacedMember column)? Cantilever(RuleContext ctx, WallLine w,
            List<WallLine> onLanding, bool alongX, double line, double z, string kind)
        {
            double a = alongX ? Math.Min(w.A.X, w.B.X) : Math.Min(w.A.Y, w.B.Y);
            double b = alongX ? Math.Max(w.A.X, w.B.X) : Math.Max(w.A.Y, w.B.Y);
            // Columns without an end point are skipped. The column nearest the wall's line that
            // passes every test wins.
            foreach (var column in ctx.Columns.Where(c => c.End != null)
                .OrderBy(c => Math.Abs((alongX ? c.Start.Y : c.Start.X) - line)))
            {
                double g = alongX ? column.Start.X : column.Start.Y;
                var cornerPt = alongX ? new Vec3(g, line, z) : new Vec3(line, g, z);
                // The column must already take a beam end where the wall's line passes it, within
                // 0.05 m. The cantilever starts on the wall's line, not at the column's centre.
                if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(column, cornerPt, 0.05)) continue;
                double half = alongX
                    ? StructuralLayoutValidator.ColumnHalfExtent(column, 1, 0)
                    : StructuralLayoutValidator.ColumnHalfExtent(column, 0, 1);
                bool atB = Math.Abs(g - b) <= half + EndReachM;
                bool atA = Math.Abs(g - a) <= half + EndReachM;
                // A column within reach of both ends, as on a short wall, is skipped just like one
                // at neither end. The cantilever needs a single root.
                if (atB == atA) continue;
                double end = Corner(onLanding, w, alongX,
                    atB ? a : b, line);
                // The 1.5 m limit is measured from the column's face, not its centre.
                if (Math.Abs(end - g) - half > 1.5) continue;
                var to = alongX ? new Vec3(end, line, z) : new Vec3(line, end, z);
                if (!BeamPlacement.PathClear(ctx, cornerPt, to, z, 0.75)) continue;
                var bm = BeamPlacement.AddBeam(ctx, cornerPt, to,
                    ctx.NextTag("LB", column),
                    $"cantilever beam from column {StructuralLayoutValidator.Tag(column)} out under the heavy masonry wall standing on {kind}'s landing at z = {R(z)}: the wall reaches " +
                    $"{R(Math.Abs(end - g))} m past the column and nothing under its end could carry a column (a cantilever of up to {R(1.5)} m; added automatically)");
                return (bm, column);
            }
            return null;
        }

        /// <summary>[R5 backspan] A free beam at the wall's level, on the wall's line, that ends at one of
        /// the wall's ends and starts behind it, has its end moved out under the wall to the wall's other
        /// end — if that run is at most 1.5 m, the beam's own span is at least
        /// <see cref="BackSpanRatio"/> times the run, and the path is clear. Returns the beam, the run's
        /// length and the beam's span.</summary>
        private static (PlacedMember beam, double length, double distance)? RunOn(RuleContext ctx,
            WallLine w, List<WallLine> onLanding, bool alongX, double line, double z)
        {
            double a = alongX ? Math.Min(w.A.X, w.B.X) : Math.Min(w.A.Y, w.B.Y);
            double b = alongX ? Math.Max(w.A.X, w.B.X) : Math.Max(w.A.Y, w.B.Y);
            foreach (var d in ctx.Beams)
            {
                // Locked beams, existing beams and beams already cantilevering are never
                // stretched.
                if (ctx.Locked(d) || ExistingBeams.Is(d) || StructuralLayoutValidator.IsCantileverBeam(d)) continue;
                if (Math.Abs(StructuralLayoutValidator.BeamZ(d) - z) > OnLandingM) continue;
                if (!StructuralLayoutValidator.TryAxis(d, out bool ax, out double lineM, out double sA, out double sB)
                    || ax != alongX) continue;
                // The lateral tolerance is half of both widths plus 0.05 m. A 0.20 m wall and a
                // 0.30 m beam give 0.30 m.
                if (Math.Abs(lineM - line) > (w.ThicknessM + d.WidthM) / 2.0 + 0.05) continue;
                bool backA = Math.Abs(sB - a) <= EdgeReachM && sA < a;
                bool backB = Math.Abs(sA - b) <= EdgeReachM && sB > b;
                // The beam must end at exactly one wall end and start behind it, away from the
                // wall. A beam that already overlaps the wall fails both tests.
                if (backA == backB) continue;
                double end = Corner(onLanding, w, alongX,
                    backA ? b : a, line);
                // The run is measured from the beam's current end to the new one. Example: beam
                // 0.0–4.1, wall 4.0–5.2 with no corner gives a run of 1.1 m, and a span of 4.1 ≥ 2
                // × 1.1 passes.
                double length = Math.Abs(end - (backA ? sB : sA));
                double distance = sB - sA;
                if (length > 1.5 || distance < BackSpanRatio * length) continue;
                // Operator precedence makes this (start >= end) == backA ? Start : End. With backA
                // the moved end is the one with the larger coordinate; otherwise it is the one
                // with the smaller. This holds whichever way the beam was drawn.
                var seam = (alongX ? d.Start.X : d.Start.Y) >= (alongX ? d.End.X : d.End.Y)
                    == backA ? d.Start : d.End;
                var overMember = alongX ? new Vec3(end, line, seam.Z) : new Vec3(line, end, seam.Z);
                if (!BeamPlacement.PathClear(ctx, seam, overMember, z, 0.75)) continue;
                // Only the plan position moves. The end keeps its own Z, so a beam slightly off
                // the landing's level stays at its level.
                seam.X = overMember.X; seam.Y = overMember.Y;
                return (d, length, distance);
            }
            return null;
        }

        /// <summary>End of the wall's beam: the wall's own end, unless another wall of the landing running
        /// across it meets it there, in which case the end moves onto that wall's line.</summary>
        private static double Corner(List<WallLine> onLanding, WallLine w, bool alongX,
            double end, double line)
        {
            var pt = alongX ? new Vec3(end, line, 0) : new Vec3(line, end, 0);
            foreach (var o in onLanding.Where(o => !o.Equals(w)
                && (alongX ? Math.Abs(o.B.X - o.A.X) < 1e-3
                           : Math.Abs(o.B.Y - o.A.Y) < 1e-3)))
                if (StructuralLayoutValidator.DistanceToSegment(pt, o.A, o.B) <= (o.ThicknessM + w.ThicknessM) / 2.0
                    + 0.05)
                    return alongX ? o.A.X : o.A.Y;
            return end;
        }

        private static bool AlongAnAxis(WallLine w) =>
            Math.Abs(w.B.Y - w.A.Y) < 1e-3
            || Math.Abs(w.B.X - w.A.X) < 1e-3;

        /// <summary>A heavy wall qualifies when there are slabs within [R2]'s 4 m of the landing and none
        /// of them lies under the wall's midpoint.</summary>
        private static bool PastTheFloors(RuleContext ctx, WallLine w, double z)
        {
            var mid = new Vec3((w.A.X + w.B.X) / 2.0, (w.A.Y + w.B.Y) / 2.0, 0);
            var slabs = ctx.Slabs.Where(s => Math.Abs(s.ElevationZ - z) <= StoreyReachM).ToList();
            // With no slab within 4 m, no wall on this landing qualifies.
            return slabs.Count > 0 && !slabs.Any(s => StructuralLayoutValidator.PointInPolygon(mid, s.Outline));
        }

        /// <summary>The wall's midpoint lies within the landing's box widened by half the wall's
        /// thickness plus 0.3 m.</summary>
        private static bool OnLanding(WallLine w, PlanBox box)
        {
            var mid = new Vec3((w.A.X + w.B.X) / 2.0, (w.A.Y + w.B.Y) / 2.0, 0);
            // A 0.20 m wall widens the box by 0.40 m on every side.
            double r = w.ThicknessM / 2.0 + 0.30;
            return mid.X >= box.MinX - r && mid.X <= box.MaxX + r
                && mid.Y >= box.MinY - r && mid.Y <= box.MaxY + r;
        }
    }
}
