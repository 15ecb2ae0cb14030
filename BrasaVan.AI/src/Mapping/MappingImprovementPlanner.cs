using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.AI.Mapping
{
    /// <summary>
    /// What the improve panel asks for: the goal, which kinds of proposal to look for, and
    /// the scope. Scopes narrow what gets checked and what the carbon coverage is measured
    /// against.
    /// </summary>
    public sealed class MappingProposalRequest
    {
        public MappingGoal Goal { get; set; } = MappingGoal.FixGaps;

        // Which kinds of proposal to look for. Null means all of them.
        public ISet<MappingImprovementReason> Reasons { get; set; }

        /// <summary>
        /// Blank matches every row. Otherwise it must be a case-insensitive substring of the row's
        /// category.
        /// </summary>
        public string Category { get; set; }
        public string Material { get; set; }
    }

    /// <summary>
    /// Everything the deterministic tool knows about one row before it is shown. The host
    /// (the mapping panel) reads this from its grid; the tool never sees the grid itself.
    /// </summary>
    public sealed class MappingRowFacts
    {
        public string RowKey { get; set; } = "";
        public string Category { get; set; }
        public string Material { get; set; } = "";
        public string MaterialClass { get; set; }

        /// Type metadata, used for scoping and for the steel product form check.
        public string Family { get; set; }
        public string TypeName { get; set; }

        public MappingState Carbon { get; set; }
        public string Record { get; set; }
        public string Database { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Compared both with 0.8 and with a candidate's Score, so it has to be on the Score scale.
        /// </summary>
        public double Confidence { get; set; }
        public bool NeedsReview { get; set; }
        public string ReviewReason { get; set; }
        public double NowFactor { get; set; }
        public double NowCostEurPerM3 { get; set; }
        public double NowCarbonKg { get; set; }
        public double NowCostEur { get; set; }
        public string NowCostProduct { get; set; }
        public string NowCostSource { get; set; }
        public int ElementCount { get; set; }
        public double VolumeM3 { get; set; }
        public bool IsLayered { get; set; }
    }

    /// <summary>
    /// A record a deterministic query found, before any model draft. The host builds these
    /// from real database hits and never from the model's writing.
    /// </summary>
    public sealed class MappingCandidate
    {
        public string Record { get; set; }
        public string RecordId { get; set; }
        public string Database { get; set; }
        public string Unit { get; set; }
        public double Score { get; set; }
        public bool NeedsReview { get; set; }
        public string ReviewReason { get; set; }

        /// Which goal the candidate was found to serve. Fix the gaps: any valid
        /// record, which is what the mapping uses. Lower carbon or cost: a strict improvement.
        public MappingGoal Goal { get; set; }

        public double Factor { get; set; }
        public string CostProduct { get; set; }
        public string CostSource { get; set; }
        public double CostEurPerM3 { get; set; }

        /// Per element, where the database holds a unit factor. Null means it does not, and
        /// the figure is not shown as carbon.
        public double? CarbonChangeKg { get; set; }
        /// <summary>
        /// Per element, and negative means cheaper. A null never makes a cost proposal and counts
        /// as zero in coverage.
        /// </summary>
        public double? CostChangeEur { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// One proposed change. NowRecord is the record the mapping holds today; Proposed is the
    /// database record the host found. Reasoning is built from the row and the candidate.
    /// </summary>
    public sealed class MappingProposalRow
    {
        public string RowKey { get; set; } = "";
        public string Material { get; set; } = "";
        public string NowRecord { get; set; } = "";
        public string NowDatabase { get; set; } = "";
        public string NowUnit { get; set; } = "";
        public string NowCostProduct { get; set; } = "";
        public string NowCostSource { get; set; } = "";
        public double NowCarbonKg { get; set; }
        public double NowCostEur { get; set; }
        public int ElementCount { get; set; }

        public MappingCandidate Proposed { get; set; } = new MappingCandidate();

        public string Reasoning { get; set; } = "";

        /// Computed from the two records, not written by the model. Empty unless the
        /// proposal lowers a key property.
        public string Warning { get; set; } = "";
    }

    /// <summary>
    /// One group of proposals that share a reason.
    /// </summary>
    public sealed class MappingProposalGroup
    {
        public string Id { get; set; } = "";
        public MappingImprovementReason Reason { get; set; }
        public string Title { get; set; } = "";

        /// Fixed per reason. Every proposal carries it so the shopper sees why it is there.
        public string Explanation { get; set; } = "";

        public List<MappingProposalRow> Rows { get; set; } = new List<MappingProposalRow>();

        /// Rows past MappingImprovementPlanner.MaxRowsPerGroup that the group does not show.
        public int RowsNotShown { get; set; }
    }

    /// <summary>
    /// What the proposals, once applied, take out of the headline number. Deltas over one
    /// scope: summing before and after instead would count any row the proposals miss as a
    /// change, which the statement does not show.
    /// </summary>
    public sealed class MappingProposalCoverage
    {
        public int ScopeRows { get; set; }
        public int ProposedRows { get; set; }
        public double ScopeNow { get; set; }
        public double ProposedBefore { get; set; }
        public double ProposedAfter { get; set; }
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Everything one run of the tool produced.
    /// </summary>
    public sealed class MappingProposalSet
    {
        public string Id { get; set; } = "";
        public List<MappingProposalGroup> Groups { get; set; } = new List<MappingProposalGroup>();

        // Provenance, shown above the drawer so the shopper knows what was checked before
        // reading a single proposal row. RowsWithoutProposal counts rows for which no
        // sourced database record was found.
        public int RowsChecked { get; set; }
        public int RowsWithoutProposal { get; set; }
        public int RowsSetByHand { get; set; }
        /// <summary>
        /// One per scoped row that has no candidate beating it for the goal.
        /// </summary>
        public int RowsWithoutBetterOption { get; set; }
        public int RowsLayered { get; set; }
        public MappingProposalCoverage Coverage { get; set; }
    }

    /// <summary>
    /// Turns scoped mapping rows into arguable proposals. Deterministic end to end: which rows
    /// have a gap is decided here, and every value in a proposal comes from the host's lookups.
    /// </summary>
    public static class MappingImprovementPlanner
    {
        /// <summary>
        /// A public const, so code in other assemblies keeps the value it was built with until
        /// rebuilt.
        /// </summary>
        public const int MaxRowsPerGroup = 25;

        /// <summary>
        /// Every reason passed to IdOf, TitleOf or ExplanationOf needs an entry here, or the lookup
        /// throws KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<MappingImprovementReason, (string Id, string Title, string Explanation)> Wording =
            new Dictionary<MappingImprovementReason, (string, string, string)>
        {
            [MappingImprovementReason.SteelProductForm] = (
                "steel_product_form", "Steel product form",
                "The name says hollow section, pipe or tube, but the record is for beams and sections."),
            [MappingImprovementReason.NoMatch] = (
                "no_match", "No match yet",
                "These materials have no database record, so no carbon value is counted for them."),
            [MappingImprovementReason.ClassEstimate] = (
                "class_estimate", "Class estimate only",
                "Only a class average is used today, not a specific record."),
            [MappingImprovementReason.UnknownSource] = (
                "unknown_source", "Source not saved",
                "A value exists, but the saved mapping does not say where it came from."),
            [MappingImprovementReason.NeedsReview] = (
                "needs_review", "Match to check",
                "The current record scores low or is flagged for review. The proposed record scores higher."),
            [MappingImprovementReason.LowerCarbon] = (
                "lower_carbon", "Lower carbon",
                "A record of the same kind and unit that fits the material and has less carbon. Check what changes before you confirm."),
            [MappingImprovementReason.LowerCost] = (
                "lower_cost", "Lower cost",
                "A product of the same kind that fits the material and costs less. Check what changes before you confirm."),
            [MappingImprovementReason.DesignDecision] = (
                "design_decision", "Lower strength class: a decision for the engineer",
                "These records have a lower strength class or grade than the current one. Changing it is a design decision, not a mapping fix. Confirm only if the engineer agrees."),
        };

        public static string IdOf(MappingImprovementReason reason) => Wording[reason].Id;
        public static string TitleOf(MappingImprovementReason reason) => Wording[reason].Title;
        public static string ExplanationOf(MappingImprovementReason reason) => Wording[reason].Explanation;

        /// <summary>Which gap a saved row has, or null when it has none.</summary>
        public static MappingImprovementReason? ReasonFor(MappingRowFacts row)
        {
            // Hand-set rows never get a reason, not even the steel form one.
            if (row.Carbon == MappingState.Override) return null;
            if (HasWrongSteelForm(row)) return MappingImprovementReason.SteelProductForm;
            switch (row.Carbon)
            {
                case MappingState.NoMatch: return MappingImprovementReason.NoMatch;
                case MappingState.ClassEstimate: return MappingImprovementReason.ClassEstimate;
                case MappingState.Unknown: return MappingImprovementReason.UnknownSource;
                case MappingState.DatabaseMatch:
                    // Confidence 0 counts as unscored, not low: 0.75 is flagged, but 0 and 0.8 are
                    // not unless NeedsReview is set.
                    return row.NeedsReview || (row.Confidence > 0 && row.Confidence < 0.8)
                        ? MappingImprovementReason.NeedsReview : (MappingImprovementReason?)null;
                default: return null;
            }
        }

        // A "Hollow Section" mapped to a beam or section record: same rule the findings use,
        // steel basis rather than carbon. A database match satisfies the gap and is not a fault.
        private static bool HasWrongSteelForm(MappingRowFacts row)
        {
            var steel = string.Equals(row.MaterialClass, "Steel", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(row.MaterialClass, "Metal", StringComparison.OrdinalIgnoreCase);
            // Only a database match that names a record can carry the wrong steel form.
            if (!steel || row.Carbon != MappingState.DatabaseMatch || string.IsNullOrWhiteSpace(row.Record)) return false;

            // Family and type name fall back to empty, so a missing one does not stop the query
            // name from being built.
            var query = MatchScorer.QueryName(row.Material, row.Family ?? "", row.TypeName ?? "");
            var material = MaterialAttributeParser.Parse(query);
            var record = MaterialAttributeParser.Parse(row.Record);
            // A hollow-section name on a section-or-plate record is the only pairing flagged.
            return material.SteelForm == SteelForm.Hollow && record.SteelForm is SteelForm.Section or SteelForm.Plate;
        }

        public static async Task<MappingProposalSet> BuildAsync(
            IMappingImprovementHost host, MappingProposalRequest request, CancellationToken ct)
        {
            var set = new MappingProposalSet { Id = Guid.NewGuid().ToString("N") };

            var scoped = host.Rows().Where(r => InScope(r, request)).ToList();
            set.RowsChecked = scoped.Count;
            set.RowsSetByHand = scoped.Count(r => r.Carbon == MappingState.Override);
            // Hand-set layered rows are counted only as set by hand, so no row is counted twice.
            set.RowsLayered = scoped.Count(r => r.IsLayered && r.Carbon != MappingState.Override);

            // Layered types are mapped through their layers, and rows set by hand are left
            // as they are.
            var workable = scoped.Where(r => !r.IsLayered && r.Carbon != MappingState.Override).ToList();

            // FixGaps looks only for gaps. Any other goal looks only for alternatives and may get
            // coverage.
            var rowsByReason = request.Goal == MappingGoal.FixGaps
                ? await GapRowsAsync(host, workable, request.Reasons, set, ct)
                : await AlternativeRowsAsync(host, workable, request.Goal, set, ct);

            // Groups follow the enum's value order, not the order in which rows were found, and a
            // reason with no rows gets no group.
            foreach (MappingImprovementReason reason in Enum.GetValues(typeof(MappingImprovementReason)))
            {
                if (!rowsByReason.TryGetValue(reason, out var rows)) continue;
                // Most elements first, then material name ignoring case, so the cap keeps the rows
                // that reach the most elements.
                var ordered = rows.OrderByDescending(r => r.ElementCount).ThenBy(r => r.Material, StringComparer.OrdinalIgnoreCase).ToList();
                set.Groups.Add(new MappingProposalGroup
                {
                    Reason = reason,
                    Id = IdOf(reason),
                    Title = TitleOf(reason),
                    Explanation = ExplanationOf(reason),
                    Rows = ordered.Take(MaxRowsPerGroup).ToList(),
                    RowsNotShown = Math.Max(0, ordered.Count - MaxRowsPerGroup),
                });
            }

            if (request.Goal != MappingGoal.FixGaps)
                set.Coverage = CoverageOf(set, scoped, request.Goal);
            return set;
        }

        // Measured over the whole scope from the panel's own figures, so it is an estimate.
        // The design-decision proposals are excluded from both sides.
        private static MappingProposalCoverage CoverageOf(MappingProposalSet set, List<MappingRowFacts> scoped, MappingGoal goal)
        {
            // Any goal other than LowerCarbon is read as cost, matching the reason
            // AlternativeRowsAsync files rows under.
            var reason = goal == MappingGoal.LowerCarbon ? MappingImprovementReason.LowerCarbon : MappingImprovementReason.LowerCost;
            var proposals = set.Groups.Where(g => g.Id == IdOf(reason)).SelectMany(g => g.Rows).ToList();
            // Every design-decision row, shown or past the cap.
            var held = set.Groups.Where(g => g.Id == IdOf(MappingImprovementReason.DesignDecision)).Sum(g => g.Rows.Count + g.RowsNotShown);
            // Without a carbon or cost proposal there is no coverage at all, even when
            // design-decision rows exist.
            if (proposals.Count == 0) return null;

            var carbon = goal == MappingGoal.LowerCarbon;
            var unit = carbon ? "kgCO2e" : "EUR";
            double Before(MappingProposalRow r) => carbon ? r.NowCarbonKg : r.NowCostEur;
            // A proposal with no unit factor adds nothing to the change, so its row counts as
            // unchanged afterwards.
            double Change(MappingProposalRow r) => (carbon ? r.Proposed.CarbonChangeKg : r.Proposed.CostChangeEur) ?? 0;
            double ScopeValue(MappingRowFacts r) => carbon ? r.NowCarbonKg : r.NowCostEur;

            var before = proposals.Sum(Before);
            var change = proposals.Sum(Change);
            double after = before + change;
            // Summed over every scoped row, hand-set and layered ones included, so the share is of
            // the whole headline figure.
            double scopeNow = scoped.Sum(ScopeValue);

            var coverage = new MappingProposalCoverage
            {
                ScopeRows = scoped.Count,
                ProposedRows = proposals.Count,
                ScopeNow = scopeNow,
                ProposedBefore = before,
                ProposedAfter = after,
            };
            // The layered and held notes are added only when their counts are above zero.
            coverage.Text =
                $"Covers {proposals.Count} of {scoped.Count} rows in scope. Those {proposals.Count} rows: {Kg(before)} {unit} now, {Kg(after)} {unit} after " +
                $"({Signed(change)} {unit}, {Share(change, before)} of those rows). " +
                $"All {scoped.Count} rows in scope: {Kg(scopeNow)} {unit} now, so this change is {Share(change, scopeNow)} of the scope." +
                (set.RowsLayered > 0 ? $" {set.RowsLayered} layered type(s) are mapped through their layers: the layers are proposed on their own rows." : "") +
                (held > 0 ? $" {held} further row(s) would lower the strength class or grade and are not counted." : "");
            return coverage;
        }

        /// <summary>
        /// Whole units with thousands separators, whatever the machine's culture, so 12345.6
        /// becomes "12,346".
        /// </summary>
        private static string Kg(double v) => Math.Round(v, 0).ToString("N0", CultureInfo.InvariantCulture);
        private static string Signed(double v) => (v > 0 ? "+" : "") + Kg(v);
        private static string Share(double change, double basis) =>
            basis > 0 ? (change / basis * 100).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%" : "n/a";

        /// <summary>
        /// The material filter may hit material, family, type name or class, ignoring case, so
        /// "conc" matches "Concrete C30/37".
        /// </summary>
        private static bool InScope(MappingRowFacts r, MappingProposalRequest request) =>
            Contains(r.Category, request.Category)
            && (string.IsNullOrWhiteSpace(request.Material)
                || Contains(r.Material, request.Material) || Contains(r.Family, request.Material)
                || Contains(r.TypeName, request.Material) || Contains(r.MaterialClass, request.Material));

        /// <summary>
        /// A blank needle matches anything, and a null text is searched as empty.
        /// </summary>
        private static bool Contains(string text, string needle) =>
            string.IsNullOrWhiteSpace(needle) || (text ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

        private static async Task<Dictionary<MappingImprovementReason, List<MappingProposalRow>>> GapRowsAsync(
            IMappingImprovementHost host, List<MappingRowFacts> workable,
            ISet<MappingImprovementReason> only, MappingProposalSet set, CancellationToken ct)
        {
            var result = new Dictionary<MappingImprovementReason, List<MappingProposalRow>>();

            // Which gap each row holds, and only the rows that hold one and asked for one:
            // the candidate query is the real one and costs per run, so rows the caller did
            // not ask about never reach it.
            var reasoned = workable.Select(r => (Row: r, Reason: ReasonFor(r)))
                .Where(x => x.Reason.HasValue && (only == null || only.Contains(x.Reason.Value)))
                .ToList();
            // With no gap row asked for, the host is not queried.
            if (reasoned.Count == 0) return result;

            // One batched query covers all gap rows. Answers are keyed by RowKey, so rows sharing
            // a key share a candidate.
            var candidates = await host.FindCandidatesAsync(reasoned.Select(x => x.Row).ToList(), ct);
            foreach (var (row, reason) in reasoned)
            {
                // A row the host did not answer leaves the candidate null.
                candidates.TryGetValue(row.RowKey, out var candidate);
                if (!IsOffered(row, reason.Value, candidate))
                {
                    // Only rows with no sourced record count here. A candidate that repeats the
                    // current record or does not outscore it is dropped without a count.
                    if (candidate == null || !IsSourced(candidate)) set.RowsWithoutProposal++;
                    continue;
                }
                // This writes to the host's candidate object, and AddRouted reads this Goal to
                // decide whether the key property is checked.
                candidate.Goal = MappingGoal.FixGaps;
                AddRouted(result, reason.Value, row, candidate);
            }
            return result;
        }

        private static async Task<Dictionary<MappingImprovementReason, List<MappingProposalRow>>> AlternativeRowsAsync(
            IMappingImprovementHost host, List<MappingRowFacts> workable, MappingGoal goal,
            MappingProposalSet set, CancellationToken ct)
        {
            var result = new Dictionary<MappingImprovementReason, List<MappingProposalRow>>();
            // An empty scope returns before the host is asked.
            if (workable.Count == 0) return result;

            var reason = goal == MappingGoal.LowerCarbon ? MappingImprovementReason.LowerCarbon : MappingImprovementReason.LowerCost;
            var alternatives = await host.FindAlternativesAsync(workable, goal, ct);

            foreach (var row in workable)
            {
                alternatives.TryGetValue(row.RowKey, out var options);
                // A row missing from the host's answer has no options and counts as having no
                // better one.
                var better = (options ?? new List<MappingCandidate>()).Where(c => IsBetter(row, c, goal)).ToList();
                // Alternatives that keep the key property win. Only when none does is a lowering
                // one taken, and for a carbon goal AddRouted then sends it to the design-decision
                // group.
                var best = Rank(better.Where(c => MappingKeyProperty.Lowered(row.Record, c.Record) == null), goal)
                        ?? Rank(better, goal);
                if (best == null) { set.RowsWithoutBetterOption++; continue; }
                best.Goal = goal;
                AddRouted(result, reason, row, best);
            }
            return result;
        }

        private static MappingCandidate Rank(IEnumerable<MappingCandidate> candidates, MappingGoal goal) =>
            candidates.OrderByDescending(c => c.Score)
                      .ThenBy(c => goal == MappingGoal.LowerCarbon ? c.CarbonChangeKg : c.CostChangeEur)
                      .FirstOrDefault();

        // A proposal that would lower the strength class or grade is not a change the panel
        // offers: it is routed into its own design-decision group, with the same row, before
        // either group counts it.
        private static void AddRouted(Dictionary<MappingImprovementReason, List<MappingProposalRow>> result,
                                      MappingImprovementReason reason, MappingRowFacts row, MappingCandidate candidate)
        {
            // Cost proposals are never checked for a lowered property or an unstated grade, so
            // they stay in their own group with no warning.
            var lowered = candidate.Goal == MappingGoal.LowerCost ? null : MappingKeyProperty.Lowered(row.Record, candidate.Record);
            var notStated = lowered == null && candidate.Goal != MappingGoal.LowerCost && MappingKeyProperty.GradeNotStated(row.Record, candidate.Record);
            Add(result, lowered == null ? reason : MappingImprovementReason.DesignDecision, row, candidate, lowered, notStated);
        }

        private static void Add(Dictionary<MappingImprovementReason, List<MappingProposalRow>> result,
                                MappingImprovementReason reason, MappingRowFacts row, MappingCandidate candidate,
                                string loweredProperty, bool gradeNotStated)
        {
            // A reason's list is made on first use, so only reasons that got rows reach the
            // result.
            if (!result.TryGetValue(reason, out var rows)) result[reason] = rows = new List<MappingProposalRow>();
            rows.Add(new MappingProposalRow
            {
                RowKey = row.RowKey,
                Material = row.Material,
                NowRecord = row.Record ?? "",
                NowDatabase = row.Database ?? "",
                NowUnit = row.Unit ?? "",
                NowCostProduct = row.NowCostProduct ?? "",
                NowCostSource = row.NowCostSource ?? "",
                Proposed = candidate,
                Reasoning = MappingProposalReasoning.For(row, candidate, loweredProperty, gradeNotStated),
                // The shopper reads this only when the card carries it: it is not part of the
                // prose and the model is not asked for it.
                Warning = loweredProperty == null ? "" : "lower " + loweredProperty,
                NowCarbonKg = row.NowCarbonKg,
                NowCostEur = row.NowCostEur,
                ElementCount = row.ElementCount,
            });
        }

        // Goal-driven: the alternatives query already matched the material's own material
        // class and unit, so "same kind by class" holds. Comparisons are per element.
        private static bool IsBetter(MappingRowFacts row, MappingCandidate c, MappingGoal goal)
        {
            // Cost needs a named product, a named source and a negative change. Unit and record
            // sameness are not compared.
            if (goal == MappingGoal.LowerCost)
                return !string.IsNullOrWhiteSpace(c.CostProduct) && !string.IsNullOrWhiteSpace(c.CostSource)
                    && c.CostChangeEur.HasValue && c.CostChangeEur.Value < 0;
            // Carbon needs a sourced, different record in the same unit, with nulls read as empty.
            // A zero change is not better.
            return IsSourced(c) && !SameRecord(row, c)
                && string.Equals(row.Unit ?? "", c.Unit ?? "", StringComparison.OrdinalIgnoreCase)
                && c.CarbonChangeKg.HasValue && c.CarbonChangeKg.Value < 0;
        }

        private static bool IsOffered(MappingRowFacts row, MappingImprovementReason reason, MappingCandidate candidate)
        {
            if (candidate == null || !IsSourced(candidate)) return false;
            if (SameRecord(row, candidate)) return false;
            // Under review, the candidate must score strictly above the row's confidence, so 0.7
            // against 0.7 is not offered.
            return reason != MappingImprovementReason.NeedsReview || candidate.Score > row.Confidence;
        }

        private static bool IsSourced(MappingCandidate c) =>
            !string.IsNullOrWhiteSpace(c.Record) && !string.IsNullOrWhiteSpace(c.Database);

        /// <summary>
        /// Record, database and unit must all match, ignoring case and with nulls read as empty.
        /// The same record in another unit counts as different.
        /// </summary>
        private static bool SameRecord(MappingRowFacts row, MappingCandidate c) =>
            string.Equals(row.Record ?? "", c.Record ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(row.Database ?? "", c.Database ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(row.Unit ?? "", c.Unit ?? "", StringComparison.OrdinalIgnoreCase);
    }
}
