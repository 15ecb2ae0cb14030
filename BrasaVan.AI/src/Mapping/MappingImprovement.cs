/*
 * Builds mapping proposals through the planner, keeps the latest set, and applies only rows the
 * user confirmed, by groups or by row keys, through the host. Each apply re-checks every row
 * against the live table and captures a snapshot before saving. It commits once at the end and
 * keeps the snapshots in a journal under an undo token. Any save or commit failure restores the
 * snapshots in reverse order. The static tool class turns model tool input into a proposal
 * request, serialises proposals, rows and status into JSON for the chat, and supplies the tool
 * schemas and guidance text. The session's state (the current set, the applied row keys and the
 * journals) is changed only while its single-slot semaphore is held, apart from ProposeAsync,
 * which replaces the set and clears the applied keys without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.AI.Mapping
{
    /// <summary>The result of the user applying reviewed improvements.</summary>
    public sealed class ApplyResult
    {
        /// <summary>
        /// False on every Fail result; true only after a commit in ApplyInternal or after a
        /// completed Undo.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// Number of journal entries, meaning rows saved and committed (or restored, for an undo).
        /// Skipped rows are not counted.
        /// </summary>
        public int Applied { get; set; }
        /// <summary>
        /// Set only by a successful apply, as a 32-character hex Guid; it is the key into the
        /// session's journals. Failures and undo results leave it empty.
        /// </summary>
        public string UndoToken { get; set; } = "";
        /// <summary>
        /// Filled only on the successful path; when every row is skipped, the reasons are joined
        /// into Message instead, because Fail returns a fresh result.
        /// </summary>
        public List<string> Skipped { get; set; } = new List<string>();
        public string Message { get; set; } = "";
    }

    /// <summary>Holds one proposal set, applies the rows the user confirmed, and lets that application be undone.
    /// Reads nothing but the host. Concurrent edits to the project are not merged: each proposed row is re-checked
    /// at apply and saved only if it is still as it was when it was proposed.</summary>
    public sealed class MappingImprovementSession
    {
        /// <summary>
        /// Supplies the live rows and snapshots, saves, restores and commits; the session never
        /// touches the project any other way.
        /// </summary>
        private readonly IMappingImprovementHost _host;
        /// <summary>
        /// One slot, taken with Wait(0): a second apply or undo arriving while one runs fails at
        /// once with a message instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Row keys applied and not yet undone, compared ignoring case to match the live-row
        /// dictionary; an apply skips any key here.
        /// </summary>
        private readonly HashSet<string> _appliedRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Journals are never removed: an undone one stays with Undone set, so Status can count it
        /// and Undo can refuse it a second time. Tokens from earlier proposal sets remain valid.
        /// </summary>
        private readonly Dictionary<string, Journal> _journals = new Dictionary<string, Journal>();

        public MappingImprovementSession(IMappingImprovementHost host)
        {
            _host = host;
        }

        /// <summary>All mapped rows as they are now, for a table that needs no proposal.</summary>
        public IReadOnlyList<MappingRowFacts> CurrentRows()
        {
            return _host.Rows();
        }

        /// <summary>The proposals of the last analyse, or null.</summary>
        public MappingProposalSet Current { get; private set; }

        /// <summary>
        /// A null request becomes the default one (goal fix_gaps). Replacing Current makes every
        /// earlier set id stale, so a later Apply with it fails as out of date. Clearing the
        /// applied keys lets rows applied under the old set be proposed and applied again.
        /// </summary>
        public async Task<MappingProposalSet> ProposeAsync(MappingProposalRequest request, CancellationToken ct)
        {
            MappingProposalSet set = await MappingImprovementPlanner.BuildAsync(_host, request ?? new MappingProposalRequest(), ct);
            Current = set;
            _appliedRows.Clear();
            return set;
        }

        /// <summary>The rows of the named groups of <paramref name="setId"/>, as proposed.</summary>
        public IReadOnlyList<MappingProposalRow> RowsOf(string setId, IEnumerable<string> confirmedGroupIds)
        {
            // An unknown or stale set id yields no rows; ApplyInternal then reports the set as out
            // of date rather than as empty.
            if (Current == null || Current.Id != setId) return new List<MappingProposalRow>();
            // Group ids match exactly, case-sensitively, unlike row keys, which ignore case.
            HashSet<string> ids = new HashSet<string>(confirmedGroupIds ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            return Current.Groups.Where(g => ids.Contains(g.Id)).SelectMany(g => g.Rows).ToList();
        }

        /// <summary>The rows of <paramref name="setId"/> whose keys the user confirmed, whatever group they are in.</summary>
        public IReadOnlyList<MappingProposalRow> RowsNamed(string setId, IEnumerable<string> rowKeys)
        {
            if (Current == null || Current.Id != setId) return new List<MappingProposalRow>();
            // Keys ignore case, so a confirmed key "Wall-1" selects a row keyed "wall-1".
            HashSet<string> keys = new HashSet<string>(rowKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            return Current.Groups.SelectMany(g => g.Rows).Where(r => keys.Contains(r.RowKey)).ToList();
        }

        /// <summary>
        /// True from a committed apply until its undo or the next ProposeAsync.
        /// </summary>
        public bool IsApplied(string rowKey)
        {
            return _appliedRows.Contains(rowKey);
        }

        /// <summary>Applies the rows of the named groups that are not applied yet.</summary>
        public Task<ApplyResult> Apply(string setId, IEnumerable<string> confirmedGroupIds)
        {
            // Rows are gathered before the gate is taken; ApplyInternal checks the set id again
            // under the gate in case a new proposal replaced it meanwhile.
            return ApplyInternal(setId, RowsOf(setId, confirmedGroupIds));
        }

        /// <summary>Applies the named rows of <paramref name="setId"/> that are not applied yet.</summary>
        public Task<ApplyResult> ApplyRows(string setId, IEnumerable<string> rowKeys)
        {
            return ApplyInternal(setId, RowsNamed(setId, rowKeys));
        }

        /// <summary>
        /// Steps, in order: filter out applied rows, re-check each against the live table, capture
        /// then save, commit once, then record the journal. A failure at any save or at commit
        /// restores everything saved so far and returns a failure.
        /// </summary>
        private async Task<ApplyResult> ApplyInternal(string setId, IReadOnlyList<MappingProposalRow> proposed)
        {
            if (!_gate.Wait(0)) return Fail("Another change is still running. Try again in a moment.");
            try
            {
                // Checked under the gate so the rows belong to the set that is current while
                // saving.
                if (Current == null || Current.Id != setId)
                    return Fail("This proposal is out of date. Ask for the improvements again.");
                // Confirming a group a second time saves only its rows not applied yet; if none
                // remain, the next line fails.
                List<MappingProposalRow> rows = proposed.Where(r => !_appliedRows.Contains(r.RowKey)).ToList();
                if (rows.Count == 0) return Fail("Nothing to apply: the rows were already applied or are not in this proposal.");

                // Re-check each proposed row against the table as it is now, and save it there.
                Dictionary<string, MappingRowFacts> current = _host.Rows().ToDictionary(r => r.RowKey, StringComparer.OrdinalIgnoreCase);
                // Entries are added in save order, with one snapshot per row taken just before it
                // is saved, so RestoreAll can walk them backwards.
                Journal journal = new Journal();
                ApplyResult result = new ApplyResult();
                foreach (MappingProposalRow row in rows)
                {
                    // A row whose key no longer exists, or whose mapping moved since the proposal,
                    // is skipped and noted; it does not abort the others.
                    if (!current.TryGetValue(row.RowKey, out MappingRowFacts now) || !UnchangedSinceProposed(now, row))
                    {
                        result.Skipped.Add(row.Material + ": changed since it was proposed");
                        continue;
                    }
                    try
                    {
                        // The snapshot is journaled before Save, so if Save throws, the failing
                        // row is restored along with those before it.
                        journal.Entries.Add((row.RowKey, _host.Capture(row.RowKey)));
                        await _host.Save(row.RowKey, row.Proposed);
                    }
                    catch (Exception ex)
                    {
                        // Already-saved rows in this application are restored: it is all or nothing.
                        await RestoreAll(journal);
                        return Fail("Nothing was changed: saving \"" + row.Material + "\" failed (" + ex.Message + ").");
                    }
                }
                // Every row was skipped, so nothing was saved and Commit is never called.
                if (journal.Entries.Count == 0)
                    return Fail("Nothing was changed: " + String.Join("; ", result.Skipped) + ".");

                // A single commit covers the whole batch; if it throws, every saved row is
                // restored from its snapshot and the failure returned.
                try { await _host.Commit(); }
                catch (Exception ex)
                {
                    await RestoreAll(journal);
                    return Fail("Nothing was changed: the changes could not be saved (" + ex.Message + ").");
                }

                // Rows count as applied only after the commit succeeded; a failed apply leaves the
                // applied set as it was.
                foreach ((string rowKey, object _) in journal.Entries) _appliedRows.Add(rowKey);
                // The "N" format gives 32 hex digits with no dashes; this token is the only handle
                // for undoing this batch.
                string token = Guid.NewGuid().ToString("N");
                _journals[token] = journal;
                result.Success = true;
                result.UndoToken = token;
                result.Applied = journal.Entries.Count;
                result.Message = "Applied " + result.Applied + " change(s). You can undo them.";
                return result;
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Restores every row of the journal in reverse order, then commits. Only after both
        /// succeed is the journal marked undone and its keys freed. If Restore or Commit throws,
        /// the exception propagates, the journal stays active, and the gate is still released by
        /// the finally.
        /// </summary>
        public async Task<ApplyResult> Undo(string undoToken)
        {
            if (!_gate.Wait(0)) return Fail("Another change is still running. Try again in a moment.");
            try
            {
                // A null token is looked up like any other unknown one; a token already undone is
                // refused rather than restored twice.
                if (!_journals.TryGetValue(undoToken ?? "", out Journal journal) || journal.Undone)
                    return Fail("There is nothing to undo for this change.");
                await RestoreAll(journal);
                await _host.Commit();
                journal.Undone = true;
                // Freeing the keys lets those rows be applied again: after the restore they again
                // match their proposed "now" values, so the re-check passes.
                foreach ((string rowKey, object _) in journal.Entries) _appliedRows.Remove(rowKey);
                return new ApplyResult
                {
                    Success = true,
                    Applied = journal.Entries.Count,
                    Message = "Undone: " + journal.Entries.Count + " row(s) are back as they were."
                };
            }
            finally { _gate.Release(); }
        }

        /// <summary>What the model may know about confirmed and undone changes.</summary>
        public object Status()
        {
            // applied_groups lists only groups that have at least one row and all of whose rows
            // are applied; a group with 3 of 4 rows applied is left out. The undone and
            // still_active counts span every journal since the session began, not only those of
            // the current set.
            return new
            {
                have_proposal = Current != null,
                proposal_id = Current?.Id,
                applied_rows = _appliedRows.Count,
                applied_groups = Current == null ? new List<string>()
                    : Current.Groups.Where(g => g.Rows.Count > 0 && g.Rows.All(r => _appliedRows.Contains(r.RowKey)))
                        .Select(g => g.Id).OrderBy(x => x).ToList(),
                undone = _journals.Values.Count(j => j.Undone),
                still_active = _journals.Values.Count(j => !j.Undone)
            };
        }

        private async Task RestoreAll(Journal journal)
        {
            // Reverse order: for entries A, B, C, the restores run C, B, A, undoing saves in the
            // opposite order they were made.
            for (int i = journal.Entries.Count - 1; i >= 0; i--)
                await _host.Restore(journal.Entries[i].RowKey, journal.Entries[i].Snapshot);
        }

        /// <summary>The row still carries what it did when it was proposed. Comparing only the record is not
        /// enough for replacing what something sources at all: there there was none to compare.</summary>
        private static bool UnchangedSinceProposed(MappingRowFacts now, MappingProposalRow proposed)
        {
            // Carbon goals (fix_gaps, lower_carbon) re-check record, database and unit, ignoring
            // case; a null live value is compared as empty text.
            if (proposed.Proposed.Goal != MappingGoal.LowerCost)
                return String.Equals(now.Record ?? "", proposed.NowRecord, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(now.Database ?? "", proposed.NowDatabase, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(now.Unit ?? "", proposed.NowUnit, StringComparison.OrdinalIgnoreCase);
            // A cheaper product replaces what the row sources; the carbon record may stay.
            return String.Equals(now.NowCostProduct ?? "", proposed.NowCostProduct, StringComparison.OrdinalIgnoreCase)
                && String.Equals(now.NowCostSource ?? "", proposed.NowCostSource, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Applied stays 0, UndoToken empty and Skipped empty; only Message carries the reason.
        /// </summary>
        private static ApplyResult Fail(string message)
        {
            return new ApplyResult { Success = false, Message = message };
        }

        /// <summary>
        /// One apply batch: the snapshots needed to put its rows back, and whether that has already
        /// been done.
        /// </summary>
        private sealed class Journal
        {
            /// <summary>
            /// Snapshot is whatever the host's Capture returned for the row, kept opaque and handed
            /// back unchanged to Restore.
            /// </summary>
            public List<(string RowKey, object Snapshot)> Entries = new List<(string RowKey, object Snapshot)>();
            public bool Undone;
        }
    }

    /// <summary>The only thing that applies proposals: the user, by confirming a group in the chat.</summary>
    public static class MappingImprovementTools
    {
        /// <summary>
        /// These names must match the names the chat dispatches on; the guidance text below embeds
        /// them so the model calls the same tools.
        /// </summary>
        public const string ProposeToolName = "propose_mapping_improvements";
        public const string StatusToolName = "get_mapping_improvement_status";
        public const string ListToolName = "list_mapping_rows";
        public const string GuidanceHeading = "## IMPROVING THE MATERIAL MAPPING";

        /// <summary>
        /// One heading line followed by each guidance line on its own line.
        /// </summary>
        public static string Guidance => GuidanceHeading + "\n"
            + string.Join("\n", GuidanceLines);

        /// <summary>
        /// A new JObject is built on every read. The reasons enum is produced from every
        /// MappingImprovementReason value through IdOf, so it offers exactly the ids that
        /// ReasonsFrom can map back.
        /// </summary>
        public static JObject ProposeToolDefinition => new JObject
        {
            ["name"] = ProposeToolName,
            ["description"] = "Reads the Material Mapping table and returns proposals grouped by reason. " +
                "Goal fix_gaps (default): steel product form, no match, class estimate, source not saved, match to check. " +
                "Goal lower_carbon or lower_cost: records or products of the same kind that fit the material and are better, with the change of carbon or cost worked out. " +
                "Each row has the material, what it has now, the proposed record with its database, unit, match score and a reasoning text. " +
                "Changes nothing: the user confirms each group or row in a card in the chat.",
            ["input_schema"] = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["reasons"] = new JObject
                    {
                        ["type"] = "array",
                        ["items"] = new JObject
                        {
                            ["type"] = "string",
                            ["enum"] = new JArray(Enum.GetValues(typeof(MappingImprovementReason)).Cast<MappingImprovementReason>()
                                .Select(MappingImprovementPlanner.IdOf).ToArray())
                        },
                        ["description"] = "Only these reasons. Omit for all."
                    },
                    ["goal"] = new JObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JArray("fix_gaps", "lower_carbon", "lower_cost"),
                        ["description"] = "What the user asked for. Default fix_gaps."
                    },
                    ["material"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Only rows whose material, family, type or class contains this text, for example concrete. Omit for all."
                    },
                    ["category"] = new JObject
                    {
                        ["type"] = "string",
                        ["description"] = "Only rows whose category contains this text, for example 'Walls'. Omit for all."
                    }
                }
            }
        };

        /// <summary>The mapping table as it is now. Read-only, for showing rows as a table in the chat.</summary>
        public static JObject ListToolDefinition => new JObject
        {
            ["name"] = ListToolName,
            ["description"] = "Lists the rows of the Material Mapping table as they are now: material, category, class, the carbon record with its database, unit and factor, the state (database match, class estimate, none), the cost product and the quantity. Read only. Optional filters: material (text in the material, family, type or class), category.",
            ["input_schema"] = new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["material"] = new JObject { ["type"] = "string", ["description"] = "Only rows whose material, family, type or class contains this text, for example paint. Omit for all." },
                    ["category"] = new JObject { ["type"] = "string", ["description"] = "Only rows whose category contains this text. Omit for all." }
                }
            }
        };

        /// <summary>The mapped rows, as the table the user can see in the Material mapping view. Compact: no cost
        /// figures beyond the row, and the quantity and carbon only as numbers.</summary>
        public static string ListResultJson(IReadOnlyList<MappingRowFacts> rows, JObject input)
        {
            // With null input, or a missing or blank filter, Matches accepts every row for that
            // filter.
            string material = input?.Value<string>("material"), category = input?.Value<string>("category");
            // The material filter passes when any one of material, class, family or type contains
            // it; the category filter must pass as well. At most 200 rows are listed, so with 350
            // matching rows, rows_listed is 200 while rows_in_project still reports the full row
            // count.
            List<MappingRowFacts> selected = rows.Where(r => Matches(r.Material, material) || Matches(r.MaterialClass, material) || Matches(r.Family, material) || Matches(r.TypeName, material))
                .Where(r => Matches(r.Category, category)).Take(200).ToList();
            // Factor is rounded to 4 decimals, volume to 3 and carbon to 1. review_reason is sent
            // only for rows needing review, otherwise null.
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                read_only = true,
                rows_in_project = rows.Count,
                rows_listed = selected.Count,
                rows = selected.Select(r => new
                {
                    material = r.Material,
                    category = r.Category,
                    @class = r.MaterialClass,
                    record = r.Carbon.ToString(),
                    database_record = r.Record,
                    database = r.Database,
                    unit = r.Unit,
                    factor = Math.Round(r.NowFactor, 4),
                    cost_product = r.NowCostProduct,
                    cost_source = r.NowCostSource,
                    elements = r.ElementCount,
                    volume_m3 = Math.Round(r.VolumeM3, 3),
                    carbon_kg = Math.Round(r.NowCarbonKg, 1),
                    layered_type = r.IsLayered,
                    review_reason = r.NeedsReview ? r.ReviewReason : null
                })
            });
        }

        /// <summary>
        /// Takes no arguments: the status comes entirely from the session's Status.
        /// </summary>
        public static JObject StatusToolDefinition => new JObject
        {
            ["name"] = StatusToolName,
            ["description"] = "Says whether a mapping proposal exists and which groups the user applied or undid. Read only.",
            ["input_schema"] = new JObject { ["type"] = "object", ["properties"] = new JObject() }
        };

        /// <summary>
        /// A missing goal becomes fix_gaps. Only the exact strings lower_carbon and lower_cost pick
        /// those goals; any other text, such as "cheaper", falls back to FixGaps.
        /// </summary>
        public static MappingProposalRequest RequestFrom(JObject input)
        {
            string goal = input?.Value<string>("goal") ?? "fix_gaps";
            return new MappingProposalRequest
            {
                Goal = goal == "lower_carbon" ? MappingGoal.LowerCarbon : goal == "lower_cost" ? MappingGoal.LowerCost : MappingGoal.FixGaps,
                Reasons = ReasonsFrom(input),
                Category = input?.Value<string>("category"),
                Material = input?.Value<string>("material")
            };
        }

        /// <summary>
        /// Returns null when reasons is absent, not an array, or empty, which the request carries
        /// as no reason filter. Ids that match no reason are dropped; if none match, the result is
        /// an empty set, not null.
        /// </summary>
        public static ISet<MappingImprovementReason> ReasonsFrom(JObject input)
        {
            if (!(input?["reasons"] is JArray list)) return null;
            // Each token's text is compared with IdOf of every reason, so an id must match
            // exactly, including case.
            List<string> ids = list.Select(t => t.ToString()).ToList();
            if (ids == null || ids.Count == 0) return null;
            MappingImprovementReason[] all = (MappingImprovementReason[])Enum.GetValues(typeof(MappingImprovementReason));
            return new HashSet<MappingImprovementReason>(all.Where(r => ids.Contains(MappingImprovementPlanner.IdOf(r))));
        }

        /// <summary>
        /// nothing_changed is always true because proposing never saves. Coverage figures are
        /// rounded to whole numbers and match scores to 2 decimals; Formatting.None keeps the JSON
        /// compact for the model.
        /// </summary>
        public static string ProposalResultJson(MappingProposalSet set)
        {
            return JsonConvert.SerializeObject(new
            {
                ok = true,
                nothing_changed = true,
                proposal_id = set.Id,
                rows_checked = set.RowsChecked,
                rows_set_by_hand = set.RowsSetByHand,
                rows_without_proposal = set.RowsWithoutProposal,
                rows_without_better_option = set.RowsWithoutBetterOption,
                layered_rows = set.RowsLayered,
                coverage = set.Coverage == null ? null : new
                {
                    scope_rows = set.Coverage.ScopeRows,
                    proposed_rows = set.Coverage.ProposedRows,
                    scope_now = Math.Round(set.Coverage.ScopeNow, 0),
                    proposed_before = Math.Round(set.Coverage.ProposedBefore, 0),
                    proposed_after = Math.Round(set.Coverage.ProposedAfter, 0),
                    text = set.Coverage.Text
                },
                groups = set.Groups.Select(g => new
                {
                    group = g.Id,
                    title = g.Title,
                    explanation = g.Explanation,
                    rows_not_shown = g.RowsNotShown,
                    rows = g.Rows.Select(r => new
                    {
                        row_key = r.RowKey,
                        material = r.Material,
                        element_count_now = r.ElementCount,
                        now = new { record = r.NowRecord, database = r.NowDatabase, unit = r.NowUnit, product = r.NowCostProduct, cost_source = r.NowCostSource },
                        reasoning = r.Reasoning,
                        warning = r.Warning,
                        proposed = new
                        {
                            record = r.Proposed.Record,
                            record_id = r.Proposed.RecordId,
                            database = r.Proposed.Database,
                            unit = r.Proposed.Unit,
                            factor = r.Proposed.Factor,
                            product = r.Proposed.CostProduct,
                            cost_source = r.Proposed.CostSource,
                            cost_eur_per_m3 = r.Proposed.CostEurPerM3,
                            carbon_change_kg = r.Proposed.CarbonChangeKg,
                            cost_change_eur = r.Proposed.CostChangeEur,
                            match_score = Math.Round(r.Proposed.Score, 2),
                            needs_review = r.Proposed.NeedsReview,
                            review_reason = r.Proposed.ReviewReason
                        }
                    })
                }),
                instruction = "Nothing has been changed. The user confirms each group in the card in the chat."
            }, Formatting.None);
        }

        /// <summary>
        /// Built once; the tool names are spliced in so each instruction refers to the tool
        /// actually offered.
        /// </summary>
        public static IReadOnlyList<string> GuidanceLines { get; } = new[]
        {
            "When the user asks you to improve the material mapping, call " + ProposeToolName + ". It only reads: it saves nothing. For a request such as a lower-carbon record or a cheaper product, call it with goal lower_carbon or lower_cost, and with material when the user names one.",
            "You cannot change a mapping. Only the user can, by confirming a group in the card shown in the chat, and every applied group can be undone there. Never say or imply that you applied, changed or fixed anything.",
            "After the tool returns, say in plain words how many rows are proposed in each group and why, with one or two examples. The card already shows the full table, so do not repeat it.",
            "Give each proposal exactly as the tool does: record, database, unit and match score from 0 to 1. Never invent a record, a score, a saving or a reason. If rows_without_proposal or rows_without_better_option is above zero, say that for those rows nothing sourced and better could be named, so none is proposed. Rows set by hand are never proposed over, and a layered type is never proposed as a whole: its layers are rows of their own and are proposed one by one. Name only records, databases and numbers the tool returned: never suggest a substitute material, a database or a figure from your own knowledge. Report what each row's reasoning says is lost or uncertain; do not add your own.",
            "A saving always comes with what it covers: use the coverage text from the tool (rows proposed of rows in scope, kg or EUR before and after, and its share of the whole scope), never a percentage for a subset on its own. A lower strength class or grade is a design decision for the engineer: present it only as the design_decision group with its warning, never as an equivalent mapping, and never offer it as the default.",
            "When the user asks to see the mapping, or a table of some rows (for example the paint rows), call " + ListToolName + " and show the rows it returns as a table: material, record, database, unit, factor, state. Do this even when " + ProposeToolName + " finds nothing better: the table of what is mapped now is always available. Say only what the tool returned.",
            "When the user says what they confirmed or undid, call " + StatusToolName + " and report only what it returns. Totals change when the analysis is run again."
        };

        /// <summary>True when no filter is given, or when the text contains it, ignoring case.</summary>
        internal static bool Matches(string text, string needle)
        {
            // A blank needle means no filter. A null text is searched as empty text, so it matches
            // only when there is no filter.
            return string.IsNullOrWhiteSpace(needle) || (text ?? "").IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
