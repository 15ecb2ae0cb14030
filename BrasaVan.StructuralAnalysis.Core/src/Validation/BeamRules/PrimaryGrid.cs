using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using WallLine = BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.WallLine;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>Adds the PRIMARY frame along every wall line, so the beams laid later frame INTO it. Within one storey, along every line of two or more columns: the columns' wall LINE — the average of the column positions across it — joins each pair of adjacent columns that is not claimed already (a claim: an existing beam running most of that line within 0.75 m of it).</summary>
    /// <remarks>Bays shorter than 1 m are skipped — that is a sliver of a slab triangle, not a span; a bay longer than <c>maxSpanM</c> is skipped as well.</remarks>
    internal static class PrimaryGrid
    {
        /// <summary>How far a line's cross position may wander and still form one line.</summary>
        private const double LineTolM = 0.05;

        /// <summary>A bay no longer than this is a sliver of a diagonal slab triangle — there is nothing to bridge.</summary>
        private const double MinSpanM = 1.0;

        /// <summary>How much of a bay's wall line must sit under walls — a corner column meeting a wall's side shares less than this.</summary>
        private const double MinWallShare = 0.5;

        /// <summary>How completely an existing beam must run the line to count as a claim on it — so a mere stub near a line never blocks what is needed to connect the columns.</summary>
        private const double CoveredShare = 0.8;

        /// <summary>A column bay only frames slabs it rises to meet, within this distance of the slab's level.</summary>
        private const double SlabReachM = 0.3;

        /// <summary>The reach passed to the path check of a new beam.</summary>
        private const double BeamMaxOffsetM = 0.75;

        /// <summary>
        /// Columns without an end or standing rotated never frame a line; only axis-aligned grids
        /// are laid here.
        /// </summary>
        public static void Apply(RuleContext ctx, double maxSpanM, List<BeamRulesResolver.Action> log)
        {
            // The levels worth framing: where a slab actually stands.
            var columns = ctx.Columns.Where(c => c.End != null && !StructuralLayoutValidator.IsRotated(c)).ToList();
            // Tops are rounded to centimetres so float noise does not make near-equal levels
            // distinct; a level survives only within SlabReachM of a slab that is not on grade.
            var levels = columns.Select(c => Math.Round(StructuralLayoutValidator.ColumnTopZ(c), 2))
                .Where(z => ctx.Slabs.Any(s => !s.OnGrade && Math.Abs(s.ElevationZ - z) <= SlabReachM)).Distinct();
            var framed = new List<double>();
            foreach (var z in levels.OrderBy(l => l))
            {
                // A level within SlabReachM of one already framed belongs to that storey.
                if (framed.Any(f => Math.Abs(f - z) <= SlabReachM))
                    continue;
                framed.Add(z);
                // The storey takes every column whose top is within SlabReachM of the level, not
                // only those exactly at it.
                var storey = columns.Where(c => Math.Abs(StructuralLayoutValidator.ColumnTopZ(c) - z) <= SlabReachM).ToList();
                foreach (var alongX in new[] { true, false })
                    foreach (var line in Lines(storey, alongX))
                        for (var i = 0; i + 1 < line.Count; i++)
                            Lay(ctx, line[i], line[i + 1], alongX, z, maxSpanM, log);
            }
        }

        /// <summary>The columns of the storey grouped into lines running along X when <paramref name="alongX"/> is set (along Y otherwise), each in run order. A line of one column is no frame.</summary>
        private static IEnumerable<List<PlacedMember>> Lines(List<PlacedMember> columns, bool alongX)
        {
            // Sorted by the cross coordinate, so the first remaining column is always the lowest
            // one left.
            var parallel = columns.OrderBy(c => alongX ? c.Start.Y : c.Start.X).ToList();
            while (parallel.Count > 0)
            {
                // The tolerance is measured from this first column, not chained: columns at 0.00,
                // 0.04 and 0.08 give a line of two, and 0.08 starts the next.
                var at = alongX ? parallel[0].Start.Y : parallel[0].Start.X;
                var line = parallel.Where(c => Math.Abs((alongX ? c.Start.Y : c.Start.X) - at) <= LineTolM).ToList();
                // Taken columns leave the pool, so each column sits in at most one line per
                // direction. The loop always ends, because the line always holds parallel[0].
                parallel = parallel.Except(line).ToList();
                // A lone column is dropped here but was already removed from the pool.
                if (line.Count >= 2)
                    yield return line.OrderBy(c => alongX ? c.Start.X : c.Start.Y).ToList();
            }
        }

        private static void Lay(RuleContext ctx, PlacedMember c1, PlacedMember c2, bool alongX, double z, double maxSpanM, List<BeamRulesResolver.Action> log)
        {
            // Both ends sit on the averaged cross line, so the beam runs exactly along the axis
            // even when the columns differ by up to LineTolM. Columns at Y 3.00 and 3.04 give a
            // beam at Y 3.02.
            var cross = alongX ? (c1.Start.Y + c2.Start.Y) * 0.5 : (c1.Start.X + c2.Start.X) * 0.5;
            var a = alongX ? new Vec3(c1.Start.X, cross, z) : new Vec3(cross, c1.Start.Y, z);
            var b = alongX ? new Vec3(c2.Start.X, cross, z) : new Vec3(cross, c2.Start.Y, z);
            // The ends share cross and z, so the span is the along-line distance: columns at X 0
            // and 4.5 give 4.5 m.
            var span = StructuralLayoutValidator.Dist2(a, b);
            // Bays outside 1 m to maxSpanM, or already claimed, stop before the wall and path
            // checks.
            if (span < MinSpanM || span > maxSpanM || Covered(ctx, alongX, cross, alongX ? a.X : a.Y, alongX ? b.X : b.Y, z))
                return;
            if (BeamPlacement.ShareOverWalls(ctx, a, b, z) < MinWallShare || !BeamPlacement.PathClear(ctx, a, b, z, BeamMaxOffsetM))
                return;
            var beam = BeamPlacement.AddBeam(ctx, a, b, ctx.NextTag("PG", c1),
                "primary frame line: runs column " + StructuralLayoutValidator.Tag(c1) + " to column " + StructuralLayoutValidator.Tag(c2)
                + " along the wall line, laid before the other beams so they frame into it (added automatically)");
            log.Add(new BeamRulesResolver.Action
            {
                Rule = "primary frame lines", Member = beam.Tag,
                What = "added from column " + StructuralLayoutValidator.Tag(c1) + " to column " + StructuralLayoutValidator.Tag(c2)
                    + " (" + BeamRulesCommon.R(span) + " m) along the wall line",
            });
        }

        /// <summary>Whether beams already run this line for almost its whole span — beams that merely come near it, or run part of it, do not block the frame.</summary>
        private static bool Covered(RuleContext ctx, bool alongX, double cross, double a, double b, double z)
        {
            // Overlap is measured against the bay's length. In bay 0..5, a beam over 0.5..5
            // overlaps 4.5 > 4.0 and claims it; one over 0..3.5 does not.
            var lo = Math.Min(a, b);
            var hi = Math.Max(a, b);
            return ctx.Beams.Any(o => Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= LineTolM
                && StructuralLayoutValidator.TryAxis(o, out var of, out var oc, out var oa, out var ob)
                && of == alongX
                && Math.Abs(oc - cross) <= 0.75
                && Math.Min(hi, ob) - Math.Max(lo, oa) > CoveredShare * (hi - lo));
        }
    }
}
