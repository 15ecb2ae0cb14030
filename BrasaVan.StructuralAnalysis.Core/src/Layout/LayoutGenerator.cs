/*
 * Builds a structural layout from a model snapshot. It marks walls that carry load, seeds columns
 * and missing slab levels, and adds existing beams. It then runs the layout engine on that shared
 * member list, which the engine can change in place. Afterwards it finds which existing columns
 * and beams were dropped and why, and gathers the validation issues. In wall-bearing mode it moves
 * frame-only checks into a count and warns on each transfer beam. Summarise reduces a result to
 * counts and a capped list of error lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    public static class LayoutGenerator
    {
        public sealed class Result
        {
            public LayoutMode Mode { get; set; }
            /// <summary>
            /// Recomputed from Violations on every read, keeping only entries whose Severity equals
            /// "error" exactly.
            /// </summary>
            public List<LayoutViolation> Errors =>
                Violations.Where(v => v.Severity == "error").ToList();
            public List<PlacedMember> Members { get; set; } = new List<PlacedMember>();
            public StructuralLayoutEngine Engine { get; set; } = null;
            public List<LayoutViolation> Violations { get; set; } = new List<LayoutViolation>();
            /// <summary>
            /// Each pair is a member tag and the reason it was dropped.
            /// </summary>
            public List<(string Member, string What)> DroppedExistingColumns { get; set; } = new List<(string, string)>();
            public List<(string Member, string What)> DroppedExistingBeams { get; set; } = new List<(string, string)>();
            public ExistingBeams.Report ExistingBeamReport { get; set; } = new ExistingBeams.Report();
            /// <summary>
            /// Keyed by check code, counting how many issues of that code were left out in
            /// wall-bearing mode.
            /// </summary>
            public Dictionary<string, int> FrameChecksLeftOut { get; set; } = new Dictionary<string, int>();
        }

        public static Result Generate(ModelSnapshot model, (double X, double Y) spacing, string slabSystem,
            bool foundations = true, Action<string> onStep = null, LayoutMode mode = LayoutMode.Frame)
        {
            var members = new List<PlacedMember>();
            // The marked snapshot replaces model for every later step, so seeding, beam adding and
            // the engine all see the carrying-wall marks; carryingErrors are joined to the
            // engine's issues after validation.
            var (marked, carryingErrors) = ExistingBeams.MarkCarryingWalls(model);
            model = marked;
            Seed(members, model, spacing.X);
            // Wall-bearing mode keeps only columns whose Reason starts with "existing"; a null
            // Reason counts as empty, so those columns are removed.
            if (mode == LayoutMode.WallBearing)
                members.RemoveAll(m => m.Type == PlacedMemberType.Column
                    && !(m.Reason ?? "").StartsWith("existing", StringComparison.Ordinal));
            var (addedBeams, report) = ExistingBeams.AddTo(members, model.ForStructure());
            // Taken before the engine runs, so checking later which of these are no longer in
            // members shows the ones the engine removed.
            var existingColumns = members.Where(m => m.Type == PlacedMemberType.Column
                && (m.Reason ?? "").StartsWith("existing", StringComparison.Ordinal)).ToList();
            // The engine gets the same members list and may add or remove entries in it, which the
            // dropped-member checks below rely on.
            var engine = StructuralLayoutEngine.Run(model, members, null, spacing,
                StructuralLayoutOptions.Resolve(slabSystem, mode), foundations, onStep: onStep);
            // The reason is the last ColumnPlacement entry with the same tag, or fixed text when
            // none exists.
            var droppedExistingColumns = existingColumns.Where(d => !members.Contains(d))
                .Select(e => (e.Tag ?? "column", engine.ColumnPlacement.LastOrDefault(a => a.Member == e.Tag)?.What
                    ?? "removed by the layout rules (no reason recorded)")).ToList();
            var droppedExistingBeams = addedBeams.Where(d => !members.Contains(d))
                .Select(e => (e.Tag ?? "beam", DroppedReason(engine, e.Tag))).ToList();
            var issues = engine.Validate(members).Concat(carryingErrors).ToList();
            var frameChecksLeftOut = new Dictionary<string, int>();
            if (mode == LayoutMode.WallBearing)
            {
                foreach (var v in issues.Where(v => FrameOnlyChecks.Contains(v.Code)))
                    frameChecksLeftOut[v.Code] = (frameChecksLeftOut.TryGetValue(v.Code, out var n) ? n : 0) + 1;
                issues = issues.Where(v => !FrameOnlyChecks.Contains(v.Code)).ToList();
                // One warning is added per member that WallBearingFraming.IsTransfer accepts,
                // using "beam" when the tag is null.
                issues.AddRange(members.Where(WallBearingFraming.IsTransfer).Select(m =>
                    LayoutViolation.Warning("transfer_beam_wall_load_not_sized", m.Tag ?? "beam",
                    "Beam " + m.Tag + ": Carries the wall above. Its size comes from a span rule that does not include the wall's load. Check it in the Safety Check.")));
            }
            return new Result
            {
                Members = members,
                Engine = engine,
                Violations = issues,
                DroppedExistingColumns = droppedExistingColumns,
                DroppedExistingBeams = droppedExistingBeams,
                ExistingBeamReport = report,
                Mode = mode,
                FrameChecksLeftOut = frameChecksLeftOut
            };
        }

        // The reason a detector gave for removing a beam.
        private static string DroppedReason(StructuralLayoutEngine engine, string tag) =>
            engine.BeamConnectivity.LastOrDefault(a => a.Member == tag)?.What
                ?? engine.BeamRules.LastOrDefault(a => a.Member == tag)?.What
                ?? engine.UncoveredRemovals.LastOrDefault(a => a.Member == tag)?.What
                ?? engine.StairActions.LastOrDefault(a => a.Member == tag)?.What
                ?? engine.SlabActions.LastOrDefault(a => a.Member == tag)?.What
                ?? "changed by the layout rules into other beams, or removed (no single reason recorded)";

        /// <summary>
        /// Columns are proposed first, then slab members are added for any structural slab levels
        /// still missing; it returns what ColumnProposer.AddTo returns, which Generate does not
        /// use.
        /// </summary>
        public static List<PlacedMember> Seed(List<PlacedMember> members, ModelSnapshot model, double minSpacing)
        {
            var droppedColumns = ColumnProposer.AddTo(members, model, minSpacing);
            SlabResolver.AddMissingLevels(members, model.ForStructure().SlabLevels());
            return droppedColumns;
        }

        /// <summary>
        /// Runs Generate and hands its result, with the same spacing and the selection, to
        /// LayoutProposal.From.
        /// </summary>
        public static LayoutProposal Propose(ModelSnapshot model, (double X, double Y) spacing, string slabSystem,
            bool foundations = true, Action<string> onStep = null, LayoutMode mode = LayoutMode.Frame, ElementSelection selection = null) =>
            LayoutProposal.From(model, Generate(model, spacing, slabSystem, foundations, onStep, mode), spacing, selection);

        /// <summary>
        /// Caps how many error lines Summarise lists.
        /// </summary>
        public const int MaxErrorLines = 20;
        public static readonly HashSet<string> FrameOnlyChecks = new HashSet<string>(StringComparer.Ordinal)
        {
             "building_corner_unsupported", "building_corner_cantilevered", "level_not_framed", "wall_without_beam", "wall_not_on_beam",
             "slab_panel_not_enclosed", "slab_edge_unsupported", "column_no_frame_action",
             "column_off_shared_grid_line", "column_not_aligned_with_beam", "opening_edge_off_beam", "opening_edge_unframed"
        };

        public static object Summarise(Result result, (double X, double Y) spacing, string slabSystemKey)
        {
            var errors = result.Errors;
            // Groups by level rounded to two decimals and the lowercased type name, so members at
            // 3.004 and 3.001 share level 3.0.
            var beamsByLevel = result.Members.GroupBy(m => (Level: Math.Round(LevelOf(m), 2), Type: m.Type.ToString().ToLowerInvariant()))
                .OrderBy(g => g.Key.Level).ThenBy(g => g.Key.Type)
                .Select(g => new { level = g.Key.Level, type = g.Key.Type, count = g.Count() }).ToList();
            // generated is true only with no errors; warnings counts every non-error violation;
            // with 25 errors, 20 lines are listed and moreErrors is 5.
            return new
            {
                generated = errors.Count == 0,
                slabSystem = slabSystemKey,
                gridSpacing = new { x = spacing.X, y = spacing.Y },
                beamsByLevel,
                errorCount = errors.Count,
                warnings = result.Violations.Count - errors.Count,
                errors = errors.Take(MaxErrorLines).Select(e => e.Code + " " + e.Member + ": " + FirstSentence(e.Message)).ToList(),
                moreErrors = Math.Max(0, errors.Count - MaxErrorLines)
            };
        }
        /// <summary>
        /// Slabs use ElevationZ; other members use the lower Z of their two ends, with a missing
        /// end counting as 0.
        /// </summary>
        private static double LevelOf(PlacedMember m) => m.Type == PlacedMemberType.Slab ? m.ElevationZ : Math.Min(m.Start?.Z ?? 0, m.End?.Z ?? 0);
        private static string FirstSentence(string text)
        {
            // Cuts after the first ". ", keeping the period, so "Beam B1: Carries the wall above.
            // Its size…" gives "Beam B1: Carries the wall above."; with no match, or a match at
            // position 0, the whole text is returned.
            var i = text.IndexOf(". ", StringComparison.Ordinal);
            return i > 0 ? text.Substring(0, i + 1) : text;
        }
    }
}
