using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using WallLine = BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.WallLine;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>Beam rule 5: a beam under every wall that stands on a slab without a beam under it.</summary>
    internal static class WallBeams
    {
        /// <summary>The shortest uncovered stretch of a wall that gets a beam of its own — shorter gaps are ignored.</summary>
        private const double MinStretchM = 0.5;

        /// <summary>How far a beam may sit from an edge's line and still stand under it — leaf beams the slab subdivision laid are off by fractions of a millimetre, real beams are metres off.</summary>
        private const double LineReachM = 0.05;

        /// <summary>How far a beam's level may differ from the wall's and still count as under it.</summary>
        private const double LevelTolM = 0.3;

        /// <summary>The reach passed to the beam placement.</summary>
        private const double BeamMaxOffsetM = 0.75;

        /// <summary>The longest beam laid under a light partition.</summary>
        private const double PartitionMaxSpanM = 6.0;

        public static void Apply(RuleContext ctx, IReadOnlyList<double> levels, List<BeamRulesResolver.Action> log)
        {
            // Only pairs the validator reports as having no beam under the wall reach this loop.
            foreach (var (w, s) in StructuralLayoutValidator.WallsOnSlabsWithoutBeams(ctx.Walls, ctx.Slabs, ctx.Beams, levels))
            {
                // A locked slab is left as the approved placement has it.
                if (ctx.Locked(s)) continue; // the approved placement decides this
                // a wall carried by a beam above it needs no beam under it
                if (StructuralLayoutValidator.WallAboveIsCarried(w, w.BaseZM, ctx.Beams, ctx.Walls))
                    continue;
                BeamUnderWall(ctx, w, s, log);
            }
        }

        private static void BeamUnderWall(RuleContext ctx, WallLine w, PlacedMember s, List<BeamRulesResolver.Action> log)
        {
            // A wall counts as straight only when it is exact to 1e-6 on one axis. If A equals B,
            // both flags are set and the X case wins.
            var alongX = Math.Abs(w.B.Y - w.A.Y) < 1e-6;
            var alongY = Math.Abs(w.B.X - w.A.X) < 1e-6;
            var kind = StructuralLayoutValidator.WallKind(w);
            // a light partition only gets a beam of at most <see cref="PartitionMaxSpanM"/> — no longer or deeper beam is made for one, and an uncarried partition is
            // left for the slab-structure check to flag, deciding nothing here.
            var lightPartition = !StructuralLayoutValidator.IsHeavyWall(w);
            // Heavy walls get no span limit at all.
            var maxOffsetM = lightPartition ? PartitionMaxSpanM : double.PositiveInfinity;
            // the beam is drawn at the slab's own level
            var beamZ = s.ElevationZ;
            // The tag is taken before placement, so the count advances even when no beam is laid.
            var id = ctx.NextTag("WB", s);
            var reason = "carries the " + kind + " wall standing on slab " + StructuralLayoutValidator.Tag(s) + " — beam rule 5: a beam under every wall on a slab (added automatically)";
            PlacedMember beam; string via;
            if (alongX || alongY ? BeamPlacement.TryBeamAlongEdge(ctx, alongX, alongX ? w.A.Y : w.A.X, w.A, w.B, beamZ, id, reason, out beam, out via, BeamMaxOffsetM, false, maxOffsetM)
                : BeamPlacement.TryBeamAlongLine(ctx, new Vec3(w.A.X, w.A.Y, beamZ), new Vec3(w.B.X, w.B.Y, beamZ), beamZ, id, reason, out beam, out via, BeamMaxOffsetM, false, maxOffsetM))
            {
                log.Add(new BeamRulesResolver.Action
                {
                    Rule = "5 walls on slabs", Member = beam.Tag,
                    What = "added under the " + kind + " wall from (" + BeamRulesCommon.R(w.A.X) + ", " + BeamRulesCommon.R(w.A.Y) + ") to ("
                        + BeamRulesCommon.R(w.B.X) + ", " + BeamRulesCommon.R(w.B.Y) + ") on slab " + StructuralLayoutValidator.Tag(s) + ", " + via,
                });
            }
            // a refused sweep of a straight wall still fills the uncovered stretches BETWEEN existing beams
            else if (!(alongX || alongY) || !UnderUncoveredStretches(ctx, w, s, alongX, beamZ, maxOffsetM, reason, kind, log))
            log.Add(new BeamRulesResolver.Action
            {
                Rule = "5 walls on slabs", Member = StructuralLayoutValidator.Tag(s),
                What = lightPartition
                    ? "no beam under the partition wall from (" + BeamRulesCommon.R(w.A.X) + ", " + BeamRulesCommon.R(w.A.Y) + ") to ("
                        + BeamRulesCommon.R(w.B.X) + ", " + BeamRulesCommon.R(w.B.Y)
                        + "): no column or beam close enough for a beam of at most " + BeamRulesCommon.R(PartitionMaxSpanM) + " m, and a longer, deeper beam is not worth it for a light partition"
                        + " — slab " + StructuralLayoutValidator.Tag(s) + " (" + BeamRulesCommon.R(s.ThicknessM) + " m) carries it; "
                        + "use a THICKER or DROP slab under it if needed — flagged, not decided"
                    : "no beam can be placed under the " + kind + " wall from (" + BeamRulesCommon.R(w.A.X) + ", " + BeamRulesCommon.R(w.A.Y) + ") to ("
                        + BeamRulesCommon.R(w.B.X) + ", " + BeamRulesCommon.R(w.B.Y) + "): no column or "
                        + "beam within " + BeamRulesCommon.R(PartitionMaxSpanM) + " m of its ends. Use a THICKER or DROP slab under it instead (slab "
                        + StructuralLayoutValidator.Tag(s) + " is " + BeamRulesCommon.R(s.ThicknessM) + " m) — flagged, not decided",
            });
        }

        /// <summary>Closes the holes existing beams leave under a straight wall run: the stretches of the wall's line that no beam covers get their own beam (<see cref="BeamPlacement.TryBeamAlongEdge"/>, within <paramref name="maxSpan"/>, on each maximal gap). True when a beam was laid.</summary>
        private static bool UnderUncoveredStretches(RuleContext ctx, WallLine w, PlacedMember s, bool alongX, double z,
            double maxSpan, string reason, string kind, List<BeamRulesResolver.Action> log)
        {
            // The wall's fixed cross coordinate and its run along the axis, in increasing order.
            var lineOffset = alongX ? w.A.Y : w.A.X;
            var runLo = alongX ? Math.Min(w.A.X, w.B.X) : Math.Min(w.A.Y, w.B.Y);
            var runHi = alongX ? Math.Max(w.A.X, w.B.X) : Math.Max(w.A.Y, w.B.Y);
            var claimed = new List<(double, double)>();
            foreach (var o in ctx.Beams)
            {
                // Only beams at the slab level within LevelTolM, and running the same axis, can
                // cover the wall.
                if (Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) > LevelTolM || !StructuralLayoutValidator.TryAxis(o, out var oAlongX, out var offset, out var lo, out var hi) || oAlongX != alongX)
                    continue;
                // a wall's own width is the reach left over after the line's: a SPANDREL (under/beside a WINDOW row) hugs the wall line by construction — the opening
                // is cut out of the wall but the spandrel stands ON the line — and must count as the wall's cover, or the cut masonry gets a beam of its own
                if (Math.Abs(offset - lineOffset) > (w.ThicknessM + o.WidthM) * 0.5 + LineReachM)
                    continue;
                // Claims are clipped to the wall's run; a beam that only touches the run or misses
                // it adds nothing.
                var cl = Math.Max(lo, runLo);
                var ch = Math.Min(hi, runHi);
                if (ch > cl) claimed.Add((cl, ch));
            }
            // With no claim, the whole-wall sweep has already failed, so returning false flags the
            // wall.
            if (claimed.Count == 0) return false;
            var gaps = new List<(double, double)>();
            var at = runLo;
            // Claims are walked by start; `at` is the furthest covered point so far. For run 0..10
            // with claims (2,4), (3,6), (6.3,9): gaps are (0,2) and (9,10), and 6..6.3 is too
            // short.
            foreach (var (cl, ch) in claimed.OrderBy(c => c.Item1))
            {
                if (cl - at >= MinStretchM) gaps.Add((at, cl));
                // Max keeps overlapping or nested claims from moving `at` backwards.
                at = Math.Max(at, ch);
            }
            if (runHi - at >= MinStretchM) gaps.Add((at, runHi));
            var laidAny = false;
            foreach (var (g0, g1) in gaps)
            {
                var start = alongX ? new Vec3(g0, lineOffset, z) : new Vec3(lineOffset, g0, z);
                var end = alongX ? new Vec3(g1, lineOffset, z) : new Vec3(lineOffset, g1, z);
                // Each gap gets its own tag. A gap that cannot take a beam is skipped, and the
                // rest are still tried.
                if (!BeamPlacement.TryBeamAlongEdge(ctx, alongX, lineOffset, start, end, z, ctx.NextTag("WB", s), reason, out var b, out var viaG, BeamMaxOffsetM, false, maxSpan)) continue;
                log.Add(new BeamRulesResolver.Action
                {
                    Rule = "5 walls on slabs", Member = b.Tag,
                    What = "added under the stretch of the " + kind + " wall from (" + BeamRulesCommon.R(start.X) + ", " + BeamRulesCommon.R(start.Y) + ") to ("
                        + BeamRulesCommon.R(end.X) + ", " + BeamRulesCommon.R(end.Y) + ") that no beam carries yet, on slab " + StructuralLayoutValidator.Tag(s) + ", " + viaG,
                });
                laidAny = true;
            }
            // True if any gap got a beam, even when other gaps stay bare.
            return laidAny;
        }

    }
}
