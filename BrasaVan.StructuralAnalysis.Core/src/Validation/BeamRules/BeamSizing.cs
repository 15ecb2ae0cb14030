using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    // --- beams sizing (split from BeamRulesBeams) ---
    internal static class BeamSizing
    {
        /// <summary>
        /// Recomputes the width of every beam from its walls, leaving the kept beams as they are.
        /// </summary>
        public static void ApplyWidths(List<PlacedMember> members, ICollection<PlacedMember>? keep,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            // Beams without both ends are skipped; a null keep re-derives the width of every beam.
            foreach (var b in members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null
                                                 && (keep == null || !keep.Contains(m))))
                b.WidthM = StructuralLayoutValidator.BeamWidthFor(b, walls);
        }

        // =====================================================================
        // STEP 3: SIZING (depth) — + NOTE the correction on every beam above an opening
        // =====================================================================
        public static List<BeamRulesResolver.Sizing> Size(List<PlacedMember> members, ICollection<PlacedMember>? keep,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, IReadOnlyList<StructuralLayoutValidator.WallOpening>? openings)
        {
            var changes = new List<BeamRulesResolver.Sizing>();
            // A null member list gives an empty change list.
            if (members == null) return changes;
            // 'keep' = beams whose depth is set by hand; they are not re-derived below.
            var columns = members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            // Kept and existing beams stay in allBeams, so they still count as supports and
            // neighbours when the sized beams are measured, though their own depth is never
            // changed.
            var allBeams = members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
            // existing beams are not sized
            var sized = allBeams.Where(m => (keep == null || !keep.Contains(m)) && !ExistingBeams.Is(m)).ToList();
            foreach (var b in sized)
            {
                // A beam with no spans gets no Sizing entry, so later matching and the opening
                // note pass over it.
                var change = SizeBeam(b, columns, slabs, allBeams, walls);
                if (change != null) changes.Add(change);
            }
            // Only beams with a non-transfer Sizing entry and a new depth under 1.00 m are
            // matched; transfer and deep beams keep their own depth. DepthM here is already the
            // value SizeBeam set.
            MatchAlongLines(sized.Where(b => changes.Any(s => s.Member == StructuralLayoutValidator.Tag(b) && s.Kind != "transfer")
                                             && b.DepthM < MaxSharedDepthM).ToList(), changes);

            // Runs after matching so the depth checked against the opening is the final, possibly
            // deepened one; its note replaces the matching note.
            foreach (var b in sized) NoteOpeningUnder(b, changes, walls, openings);
            return changes;
        }

        private static void MatchAlongLines(List<PlacedMember> beams, List<BeamRulesResolver.Sizing> changes)
        {
            // A contiguous beam line — its members collinear (same cross line, touching ends) — sizes at one depth (REQUIREMENTS 2.6):
            // sizing is per member, so a line whose spans straddle a band boundary would break it into
            // several depths; the shallower members are deepened to the deepest one on the line.
            var lines = beams.Select(b => StructuralLayoutValidator.TryAxis(b, out bool ax, out double cross, out double lo, out double hi)
                                             ? (b, ax, cross, lo, hi, z: StructuralLayoutValidator.BeamZ(b)) : default).Where(l => l.b != null).ToList();
            int[] group = Enumerable.Range(0, lines.Count).ToArray();
            // Union-find root lookup with path compression: each visit repoints the entry at its
            // root.
            int Eps(int i) => group[i] == i ? i : (group[i] = Eps(group[i]));
            bool JoinedAlongLine(int ai, int bi)
            {
                var (_, axa, ca, lo1, hi1, za) = lines[ai]; var (_, axb, cb, lo2, hi2, zb) = lines[bi];
                // Beams must run the same way and lie within 0.05 m of each other both across the
                // line and in level.
                if (axa != axb || Math.Abs(ca - cb) > 0.05 || Math.Abs(za - zb) > 0.05) return false;
                // Gap along the line is the later start minus the earlier end, negative when they
                // overlap: 0..4 and 4.5..8 give 0.5, joined; 0..4 and 5..8 give 1.0, not joined.
                return Math.Max(lo1, lo2) - Math.Min(hi1, hi2) <= 0.7;
            }
            for (int i = 0; i < lines.Count; i++)
                for (int j = i + 1; j < lines.Count; j++)
                    if (JoinedAlongLine(i, j)) group[Eps(i)] = Eps(j);
            foreach (var g in Enumerable.Range(0, lines.Count).GroupBy(Eps).Where(g => g.Count() > 1).Select(g => g.Select(i => lines[i].b).ToList()))
            {
                double depth = g.Max(b => b.DepthM);
                // The 1e-6 margin leaves beams that already equal the deepest one up to floating
                // noise untouched.
                foreach (var b in g.Where(b => b.DepthM < depth - 1e-6))
                {
                    b.DepthM = depth;
                    var s = changes.FirstOrDefault(x => x.Member == StructuralLayoutValidator.Tag(b));
                    // Only the target depth and note change; RequiredM and Rule keep the beam's
                    // own values.
                    if (s != null) { s.ToDepthM = BeamRulesCommon.R(depth); s.Note = $"deepened to {BeamRulesCommon.R(depth)} m to match the beams it continues along the same line — one depth along a beam line"; }
                }
            }
        }

        private static BeamRulesResolver.Sizing? SizeBeam(PlacedMember b, List<PlacedMember> columns, List<PlacedMember> slabs, List<PlacedMember> allBeams,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            // width first: the depth below depends on it
            b.WidthM = StructuralLayoutValidator.BeamWidthFor(b, walls);
            var span = StructuralLayoutValidator.RequiredBeamDepth(b, columns, allBeams, walls);
            if (span.Spans.Count == 0) return null;
            // Transfer is read from Reason by a case-insensitive substring; a null Reason counts
            // as not transfer.
            bool transfer = (b.Reason ?? "").IndexOf("transfer", StringComparison.OrdinalIgnoreCase) >= 0;
            double from = b.DepthM;
            // Transfer: current depth rounded up to 0.05, never below required, so 0.62 with 0.70
            // required gives 0.70. Otherwise required rounded up to a 0.10 class, 0.63 gives 0.70,
            // ignoring the current depth, so a beam can come out shallower.
            double to = transfer ? Math.Max(Up(from - 1e-9), span.Required) : Standard(span.Required);
            var sz = new BeamRulesResolver.Sizing
            {
                Member = StructuralLayoutValidator.Tag(b), Kind = transfer ? "transfer" : StructuralLayoutValidator.EdgeOrOpeningBeam(b, slabs) ?? "interior",
                SpansM = span.Spans.Select(BeamRulesCommon.R).ToList(), Continuous = span.Continuous,
                GoverningSpanM = BeamRulesCommon.R(span.GoverningSpan), Rule = span.Rule,
                RequiredM = BeamRulesCommon.R(span.Required), FromDepthM = BeamRulesCommon.R(from),
                ToDepthM = BeamRulesCommon.R(to), WidthM = BeamRulesCommon.R(b.WidthM)
            };
            b.DepthM = to;
            return sz;
        }

        /// <summary>
        /// When a sized beam's soffit cuts into the opening under it, notes this on the beam's sizing
        /// together with the remedies (lower the opening head, or add a column beside the opening).
        /// </summary>
        private static void NoteOpeningUnder(PlacedMember b, List<BeamRulesResolver.Sizing> changes, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<StructuralLayoutValidator.WallOpening>? openings)
        {
            var s = changes.FirstOrDefault(x => x.Member == StructuralLayoutValidator.Tag(b));
            // Noted only when the beam has a Sizing entry, an opening is found under it and the
            // depth exceeds the head rise.
            if (s == null || StructuralLayoutValidator.OpeningUnderBeam(b, walls, openings) is not (var headRise, var o) || b.DepthM <= headRise + 1e-6) return;
            s.Note = $"its soffit at z = {BeamRulesCommon.R(StructuralLayoutValidator.BeamZ(b) - b.DepthM)} cuts into the {o.Kind} under it (head at z = {BeamRulesCommon.R(o.TopZM)}): " +
                     $"the {BeamRulesCommon.R(b.DepthM)} m depth ({s.Rule}) is kept uniform along the beam — lower the opening head, or add a column " +
                     "beside the opening to shorten the span";
        }

        // =====================================================================
        // step 3 — depth rounding
        // =====================================================================
        private const double DepthStepM = 0.05;         // rounding step for transfer beam depths
        private const double DepthClassM = 0.10;        // standard depth class
        private const double MaxSharedDepthM = 1.00;    // beams this deep are not matched along a line
        private const double LineToleranceM = 0.05;     // collinearity tolerance
        private const double LineJoinM = 0.7;           // along-gap that still counts as contiguous
        private static double Up(double depth) => Math.Ceiling(depth / DepthStepM - 1e-9) * DepthStepM;
        /// <summary>
        /// The -1e-9 keeps an exact multiple from rising a class: 0.70 stays 0.70. Up is not
        /// rounded to 3 places, Standard is.
        /// </summary>
        private static double Standard(double depth) => Math.Round(Math.Ceiling(depth / DepthClassM - 1e-9) * DepthClassM, 3);
    }
}
