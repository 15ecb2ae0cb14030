using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        // ── AI Batch Map helpers ──────────────────────────────────────────────

        /// <summary>
        /// Runs the AI to map the currently-selected rows. With no selection
        /// it maps only the rows that are still UNMAPPED (the original behaviour);
        /// with a selection it maps those rows regardless — the user explicitly asked
        /// — and leaves every row they didn't select untouched.
        /// </summary>
        private async Task AIBatchMapAsync(IReadOnlyCollection<IMappingRow> selection, AutoMapRun auto = null)
        {
            if (RequestAIBatchMap == null)
            {
                // ViewModel-only tests construct this class directly (nothing
                // sets up RequestAIBatchMap) — no service to rescue in that
                // case; report and bail.
                StatusText = "AI Batch Map not available.";
                return;
            }

            // Mapping before a scan would find nothing to map: with no scan there's
            // no model layer to map. Scan first so pressing "AI Batch Map" straight
            // after opening the window does something useful.
            if (auto == null && _activeKeys == null && RequestScanElements != null)
            {
                DortaRex.Instance.Info("[MaterialMapping] Mapping requested before a scan: scanning the model first");
                // Only manual runs scan first, and only when no scan has produced active keys yet.
                await ScanElementsAsync();
            }

            // An automatic pass skips keys already in auto.Tried. A manual run takes the
            // selection, or the unmapped rows when there is none.
            var scope = auto != null
                ? AutoMapping.RowsToAutoMap(UnifiedRows, auto.Tried).Cast<IMappingRow>().ToList()
                : MappingRunScope.RowsToMap(UnifiedRows, selection);
            if (scope.Count == 0)
            {
                // An empty selection and nothing unmapped, or an empty selection with rows excluded.
                StatusText = selection != null ? "Select the rows to look up first." : "Nothing to map.";
                return;
            }

            // A FRESH run restarts each of the rows in scope (an automatic pass keeps
            // what it already found — see AutoMapRun).
            if (auto == null)
            {
                // Only manual runs reset the rows in scope. An automatic pass keeps its earlier
                // results.
                foreach (var row in scope)
                    row.ResetMappingCommand?.Execute(null);
            }

            var inScope = new HashSet<IMappingRow>(scope);
            var layered = MappingRunScope.LayeredTypeKeys(UnifiedRows);

            // The layered keys are computed once above. This check is read at the two places that
            // decide whether the database lookup still has work.
            bool NeedsCompoundFill() => auto != null || layered.Any();

            // Family-level rows in scope. A layered type submits like any other row.
            var toMap = UnifiedRows.OfType<FamilyMappingRow>()
                                 .Where(r => inScope.Contains(r))
                                 .Select(r => r.GetMapping())
                                 .ToList();

            // Instance-level rows in scope.
            var instanceRows = UnifiedRows.OfType<InstanceMappingRow>()
                                 .Where(r => inScope.Contains(r))
                                 .ToList();
            var instanceStubs = instanceRows.Select(r => new CarbonMaterialMapping
            {
                FamilyName = r.FamilyName,
                FamilyTypeName = r.FamilyTypeName,
                OriginalRevitMaterialName = r.InstanceMaterialName,
                MaterialClass = r.MaterialClass,   // give the AI the row's structural class…
                Category = r.Category,             // …and its Revit category, which refines it
            }).ToList();

            if (toMap.Count == 0 && instanceStubs.Count == 0)
            {
                // Nothing left for the AI — but there may still be lookup work, so run
                // the database lookup instead of stopping here having done no mapping at all.
                if (NeedsCompoundFill() && RequestAutoMap != null)
                {
                    // Nothing needs the AI, but automatic passes and layered types still go
                    // through the database lookup.
                    await MapRowsAsync(selection, reset: false);
                    return;
                }
                StatusText = "All families already have a database mapping.";
                return;
            }

            var allStubs = toMap.Concat(instanceStubs).ToList();

            int totalToMap = allStubs.Count;
            // An automatic pass records how many rows it submitted.
            if (auto != null) auto.Attempted = totalToMap;
            IsAutoMapping = true;
            StatusText = $"Running AI analysis on {totalToMap} unmapped row{(totalToMap > 1 ? "s" : "")}…";
            DortaRex.Instance.Info($"[MaterialMapping] AIBatchMap: submitting {toMap.Count} family rows + {instanceStubs.Count} instance rows to Claude");

            // Two in-scope instance rows with the same family|type|material key, ignoring case,
            // make ToDictionary throw, so these keys must be unique.
            var instanceRowByKey = instanceRows.ToDictionary(
                r => $"{r.FamilyName}|{r.FamilyTypeName}|{r.InstanceMaterialName}",
                StringComparer.OrdinalIgnoreCase);

            // Everything submitted this pass only COUNTS as mapped once a result is
            // applied to it — every other row is reported as still unmapped after the
            // request, so the user is offered the manual Browse path for it.
            var unresolvedFamilyKeys = new HashSet<string>(toMap.Select(m => m.MappingKey), StringComparer.OrdinalIgnoreCase);
            // These keys, the dictionary keys above and instanceKey below must all stay in the
            // same "family|type|material" form, compared ignoring case. Otherwise instance results
            // never find their rows.
            var unresolvedInstanceKeys = new HashSet<string>(
                instanceStubs.Select(s => $"{s.FamilyName}|{s.FamilyTypeName}|{s.OriginalRevitMaterialName}"),
                StringComparer.OrdinalIgnoreCase);

            try
            {
                // A manual run sends one request; an automatic pass splits it into
                // batches (see RequestInBatchesAsync) and reports progress per batch.
                var enriched = auto != null
                    ? await RequestInBatchesAsync(allStubs, auto)
                    : (await RequestAIBatchMap(allStubs))?.ToList() ?? new List<CarbonMaterialMapping>();
                DortaRex.Instance.Info($"[MaterialMapping] AIBatchMap: received {enriched.Count} results from Claude");

                int matched = 0;
                int skipped = 0;

                foreach (var result in enriched)
                {
                    // Accept the carbon data, the cost data, or both.
                    bool hasCarbon = !string.IsNullOrWhiteSpace(result?.MaterialDataName) && (result?.EmbodiedCarbonKgCo2eM3 ?? 0) > 0;
                    bool hasCost = !string.IsNullOrWhiteSpace(result?.CostProductName) && (result?.CostEurM3 ?? 0) > 0;
                    // The row's confidence is the better of the carbon and cost confidences, e.g.
                    // carbon 0.72 and cost 0.40 give 0.72. Only when both are 0 does the overall
                    // Confidence stand in, e.g. 0 and 0 with Confidence 0.55 give 0.55.
                    double bestConf = Math.Max(result?.CarbonConfidence ?? 0, result?.CostConfidence ?? 0);
                    if (bestConf <= 0) bestConf = result?.Confidence ?? 0;

                    if (result == null || result.Source == MappingSource.Default || (!hasCarbon && !hasCost))
                    {
                        skipped++;
                        DortaRex.Instance.Warn($"[MaterialMapping] AIBatchMap skipped result: MaterialDataName='{result?.MaterialDataName}', " +
                                                $"CostProductName='{result?.CostProductName}', Source={result?.Source}, " +
                                                $"BestConf={bestConf:P0}");
                        continue;
                    }

                    // Distinguish instance-level vs family-level result
                    string instanceKey = result.FamilyName + "|" + result.FamilyTypeName + "|" + result.OriginalRevitMaterialName;
                    InstanceMappingRow instanceRow = null;

                    // An instance result must carry a material name, match a key still unresolved,
                    // and find its row. The key is removed once applied, so only the first result
                    // per instance key lands on that instance row. A later one with the same key
                    // goes to the family lookup below.
                    if (!string.IsNullOrEmpty(result.OriginalRevitMaterialName) &&
                        unresolvedInstanceKeys.Contains(instanceKey) &&
                        instanceRowByKey.TryGetValue(instanceKey, out instanceRow))
                    {
                        // Instance-level result
                        var ov = instanceRow.GetOverride();
                        // Only the half that passed its check is copied. A carbon-only result
                        // leaves any earlier cost data on the override as it was, and the reverse
                        // holds for cost-only.
                        if (hasCarbon)
                        {
                            ov.MaterialDataName = result.MaterialDataName;
                            ov.DatabaseSource = result.DatabaseSource;
                            ov.EmbodiedCarbonKgCo2eM3 = result.EmbodiedCarbonKgCo2eM3;
                            ov.CarbonUnit = result.CarbonUnit;
                            ov.EpdStage = result.EpdStage;
                            ov.GwpFossil = result.GwpFossil;
                            ov.GwpBiogenic = result.GwpBiogenic;
                            ov.MatchedRecordId = result.MatchedRecordId;
                            ov.GwpLuluc = result.GwpLuluc;
                            ov.Density = result.Density;
                            ov.CarbonConfidence = result.CarbonConfidence;
                            ov.CarbonReasoning = result.CarbonReasoning;
                        }
                        if (hasCost)
                        {
                            ov.CostEurM3 = result.CostEurM3;
                            ov.CostSource = result.CostSource;
                            ov.CostSku = result.CostSku;
                            ov.CostProductName = result.CostProductName;
                            ov.CostConfidence = result.CostConfidence;
                            ov.CostReasoning = result.CostReasoning;
                        }
                        // Source, confidence and notes are always overwritten, whichever half was
                        // applied.
                        ov.Source = result.Source;
                        ov.Confidence = bestConf;
                        ov.Notes = result.Notes;

                        _instanceService?.UpsertOverride(ov);
                        instanceRow.RefreshAll();
                        matched++;
                        unresolvedInstanceKeys.Remove(instanceKey);

                        DortaRex.Instance.Info($"[MaterialMapping] AIBatchMap applied (instance): {ov.FamilyName}/{ov.FamilyTypeName}/{ov.InstanceMaterialName} → " +
                                                 $"EPD='{result.MaterialDataName}' (conf={bestConf:P0}, ECI={result.EmbodiedCarbonKgCo2eM3:F1})");
                        StatusText = $"Processed {matched}/{totalToMap}…";
                    }
                    else
                    {
                        // Family-level result
                        var row = UnifiedRows.OfType<FamilyMappingRow>()
                            .FirstOrDefault(r => r.MappingKey == result.MappingKey);
                        if (row == null)
                        {
                            DortaRex.Instance.Warn($"[MaterialMapping] AIBatchMap no row for key '{result.MappingKey}' ({result.FamilyName}/{result.FamilyTypeName})");
                            skipped++;
                            continue;
                        }

                        // Apply AI result to the row
                        var m = row.GetMapping();
                        if (hasCarbon)
                        {
                            m.MaterialDataName = result.MaterialDataName;
                            m.DatabaseSource = result.DatabaseSource;
                            m.EmbodiedCarbonKgCo2eM3 = result.EmbodiedCarbonKgCo2eM3;
                            m.CarbonUnit = result.CarbonUnit;
                            m.EpdStage = result.EpdStage;
                            m.GwpFossil = result.GwpFossil;
                            m.GwpBiogenic = result.GwpBiogenic;
                            m.MatchedRecordId = result.MatchedRecordId;
                            m.GwpLuluc = result.GwpLuluc;
                            m.Density = result.Density;
                            m.CarbonConfidence = result.CarbonConfidence;
                            m.CarbonReasoning = result.CarbonReasoning;
                        }
                        if (hasCost)
                        {
                            m.CostEurM3 = result.CostEurM3;
                            m.CostSource = result.CostSource;
                            m.CostSku = result.CostSku;
                            m.CostProductName = result.CostProductName;
                            m.CostConfidence = result.CostConfidence;
                            m.CostReasoning = result.CostReasoning;
                        }
                        m.Source = result.Source;
                        m.Confidence = bestConf;
                        m.Notes = result.Notes;

                        _service.UpsertMapping(m, "ai");
                        row.RefreshAll();
                        matched++;
                        // A cost-only family result counts toward matched, but it is not recorded
                        // as mapped. Its key also stays unresolved, so the database lookup still
                        // runs for it.
                        if (auto != null && hasCarbon) auto.MappedKeys.Add(result.MappingKey);
                        // A family row counts as resolved only once it has an EPD name.
                        if (hasCarbon) unresolvedFamilyKeys.Remove(result.MappingKey);
                        DortaRex.Instance.Info($"[MaterialMapping] AIBatchMap applied: {m.FamilyName}/{m.FamilyTypeName} → " +
                                                 $"EPD='{result.MaterialDataName}' " +
                                                 $"(conf={result.Confidence:P0}, ECI={result.EmbodiedCarbonKgCo2eM3:F1}) | " +
                                                 $"CostSrc='{result.CostSource ?? "-"}' Product='{result.CostProductName ?? "-"}' €/m³={result.CostEurM3:F0}");
                        StatusText = $"Processed {matched}/{totalToMap}…";
                    }
                }

                // Both stores are saved once after all results are applied, not per row.
                _service.Save();
                _instanceService?.Save();
                // AI-created mappings are real mapping changes too - see MarkMappingsChanged.
                if (matched > 0) MarkMappingsChanged(matched);

                var unresolvedNames = unresolvedFamilyKeys.Concat(unresolvedInstanceKeys).ToList();
                DortaRex.Instance.Info($"[MaterialMapping] AIBatchMap done: {matched}/{totalToMap} applied, {skipped} skipped, mappings saved");
                // An automatic pass stops here. It skips the database lookup and the final status,
                // since the caller drives those per round.
                if (auto != null)
                {
                    // Every submitted family row whose call did not die counts as tried, so a
                    // later automatic pass does not re-send rows the AI already answered or
                    // could not match; rows of a failed call stay retryable.
                    foreach (var k in toMap.Select(x => x.MappingKey))
                        if (!auto.NotRunKeys.Contains(k)) auto.Tried?.Add(k);
                    StatusText = $"Automatic AI mapping: {matched}/{totalToMap} matched.";
                    // "Real progress" is what the automatic batch gate may trust.
                    if (matched > 0) AiMapStepDone = true;
                    return;
                }
                else if (unresolvedNames.Count > 0 || NeedsCompoundFill())
                {
                    if (unresolvedNames.Count > 0)
                        DortaRex.Instance.Warn($"[MaterialMapping] AIBatchMap: {unresolvedNames.Count} row(s) still unmapped after this pass - " +
                                                 string.Join(", ", unresolvedNames));

                    // The rows the AI left unmapped (and any compound layers) fall through to
                    // the database lookup; rows the AI did map are left untouched.
                    if (RequestAutoMap != null)
                    {
                        DortaRex.Instance.Info($"[MaterialMapping] AIBatchMap: running the database lookup for the {unresolvedNames.Count} row(s) AI left unmapped and any compound layers");
                        await MapRowsAsync(selection, reset: false);
                        // Recount what is still unmapped after the lookup.
                        unresolvedNames = UnifiedRows.OfType<FamilyMappingRow>().Where(r => r.IsLayered && r.IsCarbonEstimate)
                              .Select(r => r.MappingKey)
                              .Concat(UnifiedRows.OfType<InstanceMappingRow>()
                                                 .Where(r => r.IsLayered && r.IsCarbonEstimate)
                                                 .Select(r => $"{r.FamilyName}|{r.FamilyTypeName}|{r.InstanceMaterialName}"))
                              .ToList();
                        // The flag is set again after the lookup. The finally block clears it when
                        // the method ends.
                        IsAutoMapping = true;
                        DortaRex.Instance.Info($"[MaterialMapping] AIBatchMap + lookup: {unresolvedNames.Count} row(s) still unmapped");
                    }
                }
                // For example, 3 of 10 matched with 7 unresolved shows the first 5 names followed
                // by "(+2 more, see log)." When nothing matched, the message points to the manual
                // Lookup and Browse paths.
                StatusText = matched > 0
                    ? unresolvedNames.Count > 0
                        ? $"Done - {matched}/{totalToMap} matched by AI. {unresolvedNames.Count} still unmapped: {string.Join(", ", unresolvedNames.Take(5))}" +
                          (unresolvedNames.Count > 5 ? $" (+{unresolvedNames.Count - 5} more, see log)." : ".")
                        : $"Done - {matched}/{totalToMap} matched by AI. Click 'Apply to Model' to persist."
                    : $"AI could not match {totalToMap} row{(totalToMap > 1 ? "s" : "")} - use Lookup on a row or Browse for manual selection.";
                // Only real matches count as progress; an empty result does NOT stamp it.
                if (matched > 0) AiMapStepDone = true;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error($"[MaterialMapping] AIBatchMap failed: {ex.Message}", ex);
                StatusText = $"AI batch map failed: {ex.Message}";
                // An automatic run must KNOW the call died, not see a normal, settleable-
                // looking outcome: an interruption must stay retryable, and an empty result
                // must not be mistaken for "the AI answered and found nothing".
                if (auto != null) throw;
            }
            finally
            {
                // This runs on success, an early return after the try, and a rethrow alike, so the
                // busy flag never stays set.
                IsAutoMapping = false;
                CollapseAllGroups();
            }
        }

        /// <summary>
        /// Sends the stubs to the AI in batches of 30 rows. One call carrying the
        /// whole model at once kept failing at the bridge's deadline on large
        /// projects; smaller batches let each call finish well inside it.
        /// </summary>
        private async Task<List<CarbonMaterialMapping>> RequestInBatchesAsync(
            List<CarbonMaterialMapping> stubs, AutoMapRun auto)
        {
            var all = new List<CarbonMaterialMapping>();
            // Batches of 30 rows. For example, 65 stubs make three calls over rows 0–29, 30–59 and
            // 60–64. Progress is reported as 0/65, 30/65 and 60/65, then 65/65 after the loop.
            for (int i = 0; i < stubs.Count; i += 30)
            {
                auto.OnProgress?.Invoke(i, stubs.Count);
                var batch = stubs.Skip(i).Take(30).ToList();
                List<CarbonMaterialMapping> got = null;
                // This is reset before each batch, so the check below sees only this batch's
                // failures.
                LastAiFailedCalls = 0;
                try
                {
                    got = (await RequestAIBatchMap(batch))?.ToList();
                }
                catch (Exception ex)
                {
                    // The failure is logged and the loop continues, so later batches still run.
                    // The got value stays null, which marks the whole batch not-run below.
                    DortaRex.Instance.Warn($"[MaterialMapping] Automatic AI mapping batch failed: {ex.Message}");
                }
                // A batch row with no answer from a failed call is marked not-run rather
                // than tried, so the round's database lookup or a later automatic pass can
                // still settle it.
                var answered = new HashSet<string>((got ?? new List<CarbonMaterialMapping>()).Select(r => r.MappingKey), StringComparer.OrdinalIgnoreCase);
                // If the whole call failed, every row in the batch is marked not-run. If the call
                // returned but reported failed sub-calls, only the rows with no answer are marked.
                if (got == null || LastAiFailedCalls > 0)
                    foreach (var m in batch.Where(m => !answered.Contains(m.MappingKey)))
                        auto.NotRunKeys.Add(m.MappingKey);   // call died: retryable, not futile

                if (got != null) all.AddRange(got);
                got = null;   // the batch's response can hold a large object graph (every row's ProductOptions/Remarks)
            }
            auto.OnProgress?.Invoke(stubs.Count, stubs.Count);
            return all;
        }

        // ── Save All (saves and applies to model if possible) ────────────────
        private void SaveAll()
        {
            int total = UnifiedRows.Count;
            // The mapped count covers family rows only, while the total counts every row, instance
            // rows included.
            int mapped = UnifiedRows.OfType<FamilyMappingRow>().Count(r => r.GetMapping().Source != MappingSource.Default);
            DortaRex.Instance.Info($"[MaterialMapping] SaveAll: saving {total} rows ({mapped} mapped) and applying to model");
            _service.Save();
            // Without a model writer, the mappings are only saved, and the user is told to re-run
            // Analysis.
            if (RequestApplyToModel != null)
            {
                StatusText = "Mappings saved - writing ECI values to Revit model…";
                RequestApplyToModel();
            }
            else
            {
                StatusText = "Mappings saved - re-run Analysis to see updated carbon scores.";
            }
        }

        // ============================================================ INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>One active filter as the header of an Excel-like column can display it.</summary>
        public sealed class FilterToken
        {
            public string Kind { get; }
            public string Value { get; }
            public ICommand RemoveCommand { get; }

            public FilterToken(string kind, string value, Action remove)
            {
                Kind = kind;
                Value = value;
                // The command parameter is ignored. Each execution just calls the remove callback.
                RemoveCommand = new RelayCommand(_ => remove());
            }
        }

        /// <summary>One row of a column filter's checkbox popup.</summary>
        public sealed class FilterChoice
        {
            public string Label { get; }
            public string CountText { get; }
            public bool IsSelected { get; }
            public ICommand ApplyCommand { get; }

            public FilterChoice(string label, int count, bool isSelected, Action apply)
            {
                Label = label;
                // "N0" uses the current culture, e.g. 1234 shows as "1,234" under en-US.
                CountText = count.ToString("N0");
                IsSelected = isSelected;
                ApplyCommand = new RelayCommand(_ => apply());
            }
        }

        /// <summary>Registers a column filter under the given key, wired to the shared
        /// <see cref="ColumnFilter"/> callbacks for candidate rows, applying and sorting.</summary>
        private void AddColumnFilter(string key, string sortMember, Func<IMappingRow, string> value,
            IDictionary<string, ColumnFilter> filters)
        {
            // Setting the key replaces any filter already registered under it.
            filters[key] = new ColumnFilter(key, sortMember, value, RowsPassingOtherFilters,
                OnColumnFilterApplied, SortRows);
        }

        // ============================================================ Busy flags

        /// <summary>Clears the busy indicator when disposed.</summary>
        private sealed class BusyToken : IDisposable
        {
            private MaterialMappingViewModel _owner;
            public BusyToken(MaterialMappingViewModel owner) { _owner = owner; }
            public void Dispose()
            {
                // The owner is cleared on the first Dispose, so a second call changes nothing.
                if (_owner == null) return;
                _owner._busyMessage = null;
                _owner.NotifyBusyChanged();
                _owner = null;
            }
        }
    }
}
