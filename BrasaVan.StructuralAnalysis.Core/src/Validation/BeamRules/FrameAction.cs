using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>
    /// Rule 2's frame action: at each column's framing level (where beams attach to
    /// it), for each of the two perpendicular directions, make sure the column has a
    /// connected beam along that direction. Where one is missing, this adds a beam
    /// (tagged <c>FA-nnn</c>) out to the best support in that direction. It adds
    /// nothing when no support is found, when two beams already run close alongside
    /// the wanted line, or when a long run would cross open floor instead of following walls.
    /// </summary>
    internal static class FrameAction
    {
        const double LevelReachM = 0.30;     // beam this close (vertically) to the column top counts as framing it
        const double ClearOfFaceM = 0.30;    // the run must start this far from the column's faces — no abutting
        const double CloseBeamM = 1.2;       // a beam with its own line within this far may already make that line
        const double AlongsideShare = 0.6;   // ...and only counts if it runs alongside for at least this share of a bay
        const double ShortTieM = 3.0;        // a run this short is a header/spandrel-sized tie, never a rule-2 line
        const double AlongWallsShare = 0.5;  // a run longer than that must follow the walls for at least this share
        const double HalfWidthM = 0.25;      // a beam closer than this to the wanted line is on it, not beside it

        public static void Apply(RuleContext ctx, double reach, List<BeamRulesResolver.Action> log)
        {
            foreach (var column in ctx.Columns)
            {
                // The framing level: the beam level nearest the column's top, within reach.
                double top = StructuralLayoutValidator.ColumnTopZ(column);
                var near = ctx.Beams
                    .Where(b => Math.Abs(StructuralLayoutValidator.BeamZ(b) - top) <= LevelReachM)
                    .OrderBy(b => Math.Abs(StructuralLayoutValidator.BeamZ(b) - top))
                    .FirstOrDefault();
                // No beam anywhere near the column — nothing to frame.
                if (near == null) continue;
                double z = StructuralLayoutValidator.BeamZ(near);

                foreach (var axisX in new[] { true, false })
                    FrameAlong(ctx, column, axisX, z, reach, log);
            }
        }

        static void FrameAlong(RuleContext ctx, PlacedMember column, bool axisX, double z, double reach,
            List<BeamRulesResolver.Action> log)
        {
            bool turned = StructuralLayoutValidator.IsRotated(column);
            double axisDeg = column.RotationDeg + (axisX ? 0.0 : 90.0);

            // Already carrying a beam along that direction — rule 2 satisfied here.
            // For an axis-aligned column that's beams in that X or Y run; for a turned
            // column it's beams along its own axis.
            if (turned ? BeamAlongAxis(ctx, column, axisDeg)
                       : (axisX ? StructuralLayoutValidator.FrameDirections(column, ctx.Beams).Item1
                                : StructuralLayoutValidator.FrameDirections(column, ctx.Beams).Item2)) return;

            // The best supporting line in that direction.
            BeamPlacement.Hit? support = BestSupport(ctx, column, turned, axisX, axisDeg, z, reach);
            if (support == null) return;

            var start = new Vec3(column.Start.X, column.Start.Y, z);
            var span = BetweenCloseBeams(ctx, start, support.Value.P, z);
            if (span != null)
            {
                var (withBeam, gap, oppositeBeam, gapOther) = span.Value;
                log.Add(new BeamRulesResolver.Action
                {
                    Rule = "2 frame action",
                    Member = StructuralLayoutValidator.Tag(column),
                    What = $"no beam added in the {(axisX ? "X" : "Y")} direction from column {StructuralLayoutValidator.Tag(column)}: beams {StructuralLayoutValidator.Tag(withBeam)} and " +
                           $"{StructuralLayoutValidator.Tag(oppositeBeam)} already run alongside it {BeamRulesCommon.R(gap)} m and {BeamRulesCommon.R(gapOther)} m away on either side — a third beam between them adds nothing",
                });
                return;
            }

            // Beams follow the walls: a run out to a line over open floor would put a
            // beam where no wall is. Tested only when the run is longer than a short tie.
            if (ctx.FrameAlongWalls
                && StructuralLayoutValidator.Dist2(start, support.Value.P) > ShortTieM
                && BeamPlacement.ShareOverWalls(ctx, start, support.Value.P, z) < AlongWallsShare)
            {
                log.Add(new BeamRulesResolver.Action
                {
                    Rule = "2 frame action",
                    Member = StructuralLayoutValidator.Tag(column),
                    What = $"no beam added in the {(axisX ? "X" : "Y")} direction from column {StructuralLayoutValidator.Tag(column)}: the " +
                           $"{BeamRulesCommon.R(StructuralLayoutValidator.Dist2(start, support.Value.P))} m run to {support.Value.What} " +
                           $"crosses open floor rather than following a wall — the slab ties the column that way instead of a beam through the room",
                });
                return;
            }

            var added = BeamPlacement.AddBeam(ctx, start, support.Value.P, ctx.NextTag("FA", column),
                $"frame action: column {StructuralLayoutValidator.Tag(column)} carried beams in one direction only — beam rule 2 needs two perpendicular " +
                $"directions at every column; runs to {support.Value.What} (added automatically)");
            log.Add(new BeamRulesResolver.Action
            {
                Rule = "2 frame action",
                Member = added.Tag,
                What = $"added {(turned ? $"along the column's own axis at {BeamRulesCommon.R((axisDeg % 180 + 180) % 180)}°" : $"in the {(axisX ? "X" : "Y")} direction")} " +
                       $"from column {StructuralLayoutValidator.Tag(column)} to {support.Value.What} ({BeamRulesCommon.R(support.Value.S)} m) — the column now carries beams in two perpendicular directions",
            });
        }

        // The best land a beam from this column can take that way, trying both senses
        // along the direction: a primary or vertical support with a clear path to it.
        // A turned column means its own axis, not X/Y; a slanted run must be allowed
        // by the walls and slab edges. Verticals are preferred, then runs along walls,
        // then shorter runs.
        static BeamPlacement.Hit? BestSupport(RuleContext ctx, PlacedMember column, bool turned, bool axisX,
            double axisDeg, double z, double reach)
        {
            (BeamPlacement.Hit H, double Score)? best = null;
            foreach (double sign in new[] { 1.0, -1.0 })
            {
                double dx = turned ? sign * Math.Cos(axisDeg * Math.PI / 180.0) : axisX ? sign : 0;
                double dy = turned ? sign * Math.Sin(axisDeg * Math.PI / 180.0) : axisX ? 0 : sign;
                var start = new Vec3(column.Start.X, column.Start.Y, z);
                // A run clears the column's own faces (it starts at its edge).
                double halfExtent = StructuralLayoutValidator.ColumnHalfExtent(column, dx, dy);
                var hit = BeamPlacement.SupportAlong(ctx, start, dx, dy, z, halfExtent + ClearOfFaceM,
                    reach + halfExtent, exclude: null, self: column);
                if (hit == null || !hit.Value.PrimaryOrVertical
                    || !BeamPlacement.PathClear(ctx, start, hit.Value.P, z, 0.75))
                    continue;
                if (Math.Abs(dx) > 0.001 && Math.Abs(dy) > 0.001 && !StructuralLayoutValidator.SlantAllowed(start, hit.Value.P, ctx.Walls,
                    StructuralLayoutValidator.SlabEdgeLoops(ctx.Members, ctx.Outlines))) continue;
                double score = (hit.Value.Vertical ? 0.0 : 10.0)
                    - BeamPlacement.ShareOverWalls(ctx, start, hit.Value.P, z) * 5.0 + hit.Value.S / 100.0;
                if (best == null || score < best.Value.Score) best = (hit.Value, score);
            }
            return best?.H;
        }

        // The nearest beams on either side that already run close to the wanted line
        // and alongside it for most of its length; null unless both sides have one.
        // Checked before the wall test.
        static (PlacedMember withBeam, double gap, PlacedMember opposite, double gapOther)?
            BetweenCloseBeams(RuleContext ctx, Vec3 from, Vec3 to, double z)
        {
            bool runX = Math.Abs(to.Y - from.Y) < 0.001; // along X, offset in Y
            if (!runX && Math.Abs(to.X - from.X) >= 0.001) return null;
            double axis = runX ? from.Y : from.X;
            double s0 = runX ? Math.Min(from.X, to.X) : Math.Min(from.Y, to.Y);
            double s1 = runX ? Math.Max(from.X, to.X) : Math.Max(from.Y, to.Y);
            (PlacedMember Beam, double Gap)? below = null, above = null;
            foreach (var other in ctx.Beams)
            {
                if (Math.Abs(StructuralLayoutValidator.BeamZ(other) - z) > LevelReachM) continue;
                if (!StructuralLayoutValidator.TryAxis(other, out bool otherRunsX, out double oa,
                        out double os0, out double os1) || otherRunsX != runX) continue;
                double d = oa - axis;
                if (Math.Abs(d) <= HalfWidthM || Math.Abs(d) > CloseBeamM) continue;
                if (Math.Min(s1, os1) - Math.Max(s0, os0) < (s1 - s0) * AlongsideShare) continue;
                if (d < 0 && (below == null || -d < below.Value.Gap)) below = (other, -d);
                if (d > 0 && (above == null || d < above.Value.Gap)) above = (other, d);
            }
            return below != null && above != null
                ? (below.Value.Beam, below.Value.Gap, above.Value.Beam, above.Value.Gap)
                : null;
        }

        // A beam serving this column and running within 45° of the given axis.
        static bool BeamAlongAxis(RuleContext ctx, PlacedMember column, double axisDeg)
        {
            var seed = new[] { column };
            return ctx.Beams.Any(b =>
                BeamColumnTrimmer.ColumnsServedByBeam(b, seed).Count > 0
                && StructuralLayoutValidator.AngleBetweenDeg(StructuralLayoutValidator.AngleDeg(b.Start, b.End), axisDeg) < 45.0);
        }

    }
}
