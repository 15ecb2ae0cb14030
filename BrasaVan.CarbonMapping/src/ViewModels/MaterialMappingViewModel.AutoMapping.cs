using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// Two-tab material mapping: "Material Mapping" (one row per Revit family-type)
    /// and "Family Mapping" (one row per placed instance, with type-parameter columns).
    /// </summary>
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        /// <summary>Looks the given compound layer rows up and copies the match onto
        /// every layer row of that (family, type, layer material).</summary>
        private async Task<int> MapLayersAsync(
            System.Collections.Generic.List<LayerMappingRow> layerRows,
            System.Collections.Generic.List<CarbonMaterialMapping> layerStubs)
        {
            int matched = 0;
            if (layerStubs.Count == 0 || RequestAutoMap == null)
                return matched;

            foreach (var result in (await RequestAutoMap(layerStubs)) ?? Enumerable.Empty<CarbonMaterialMapping>())
            {
                // A layer result needs a positive carbon value to be applied; a cost-only result
                // is skipped here, unlike on the family and instance path.
                if (result == null || result.EmbodiedCarbonKgCo2eM3 <= 0)
                    continue;
                // Key is family|type|material, compared ignoring case, so "Wall|Basic 200|Brick"
                // matches a stub or row keyed "wall|basic 200|BRICK".
                var layerKey = result.FamilyName + "|" + result.FamilyTypeName + "|" + result.OriginalRevitMaterialName;

                var stub = layerStubs.FirstOrDefault(x =>
                    string.Equals(x.FamilyName + "|" + x.FamilyTypeName + "|" + x.OriginalRevitMaterialName, layerKey, StringComparison.OrdinalIgnoreCase));
                var materialClass = result.MaterialClass ?? stub?.MaterialClass; // legacy: a stored result may lack it
                // CarbonUnit rides along.
                var refuse = NonMaterial.ReasonNotToApply(materialClass, result.OriginalRevitMaterialName,
                    stub?.Category, result.CarbonUnit, stub?.TotalVolumeM3 ?? 0, true);
                // A non-null reason from NonMaterial means the row stays unmapped; it is logged so
                // the skip can be traced.
                if (refuse != null)
                {
                    DortaRex.Instance.Info("[MaterialMapping] AutoMap layer: " + layerKey + " left unmapped: " + refuse);
                    continue;
                }

                // One result is applied to every layer row sharing its key, so a material used in
                // three layers of one type fills all three and adds 3 to matched; matched counts
                // layer rows, not results.
                foreach (var layerRow in layerRows.Where(r =>
                    string.Equals(r.FamilyName + "|" + r.FamilyTypeName + "|" + r.RevitMaterialName, layerKey, StringComparison.OrdinalIgnoreCase)))
                {
                    var ov = layerRow.GetOverride();
                    ov.MaterialDataName = result.MaterialDataName;
                    ov.DatabaseSource = result.DatabaseSource;
                    ov.EmbodiedCarbonKgCo2eM3 = result.EmbodiedCarbonKgCo2eM3;
                    ov.CarbonUnit = result.CarbonUnit; // liter scores ride in *per liter*, never in m³ factors
                    ov.EpdStage = result.EpdStage;
                    ov.GwpFossil = result.GwpFossil;
                    ov.GwpBiogenic = result.GwpBiogenic;
                    ov.MatchedRecordId = result.MatchedRecordId;
                    ov.GwpLuluc = result.GwpLuluc;
                    // A result without a density keeps the row's existing density instead of
                    // clearing it.
                    if (result.Density > 0) ov.Density = result.Density;
                    ov.CarbonConfidence = result.CarbonConfidence;
                    ov.CarbonScoreBasis = result.CarbonScoreBasis;
                    ov.CarbonNeedsReview = result.CarbonNeedsReview;
                    ov.CarbonReviewReason = result.CarbonReviewReason;
                    ov.CarbonReasoning = result.CarbonReasoning;
                    // A cost the user set by hand survives a lookup; cost fields are copied only
                    // when no override exists and the result has a positive cost.
                    if (!ov.CostOverridden && result.CostEurM3 > 0)
                    {
                        ov.CostEurM3 = result.CostEurM3;
                        ov.CostSource = result.CostSource;
                        ov.CostSku = result.CostSku;
                        ov.CostProductName = result.CostProductName;
                        ov.CostConfidence = result.CostConfidence;
                        ov.CostReasoning = result.CostReasoning;
                    }
                    ov.Source = result.Source;
                    ov.Confidence = result.Confidence;
                    ov.Notes = result.Notes;
                    ov.MappedAt = DateTime.UtcNow;
                    // With no layer service the row is still updated in memory and counted, but
                    // nothing is stored.
                    _layerService?.UpsertOverride(ov);
                    layerRow.RefreshAll();
                    matched++;
                    DortaRex.Instance.Info($"[MaterialMapping] AutoMap layer: {ov.FamilyName}/{ov.FamilyTypeName} [layer {ov.LayerIndex}: {layerRow.RevitMaterialName}] → {result.MaterialDataName} (ECI={result.EmbodiedCarbonKgCo2eM3:F1} {result.CarbonUnit})");
                }
            }
            return matched;
        }

        /// <summary>Looks up any compound layer materials a scan just added, so they
        /// get carbon data automatically without a manual mapping run. A mapping
        /// pass still in flight is waited for first; if it keeps running past the
        /// limit, nothing is started.</summary>
        private async Task MapNewLayersAfterScanAsync()
        {
            if (RequestAutoMap == null)
                return;
            // Polls every 500 ms for at most 600 rounds, so the wait is capped at 300 s.
            for (int waited = 0; IsAutoMapping && waited < 600; waited++)
                await Task.Delay(500); // an in-flight lookup must settle before this one starts

            if (IsAutoMapping)
                return; // it kept running past the limit — never start a second pass

            // Only once the model has been mapped at least once.
            if (!UnifiedRows.OfType<FamilyMappingRow>().Any(r => r.GetMapping().Source != MappingSource.Default))
                return;

            var layerRows = WaitingLayerRows();
            if (layerRows.Count == 0)
                return;

            try
            {
                DortaRex.Instance.Info($"[MaterialMapping] Scan found {layerRows.Count} compound layer row(s) not yet mapped: looking them up");
                // The layer service is saved even when nothing matched.
                var matched = await MapLayersAsync(layerRows, LayerStubs(layerRows));
                _layerService?.Save();
                DortaRex.Instance.Info($"[MaterialMapping] Layer lookup after scan: {matched}/{layerRows.Count} mapped");
                // The chip counts are only raised when at least one row changed.
                if (matched > 0)
                {
                    OnPropertyChanged("UnmappedRowCount");
                    OnPropertyChanged("UnmappedChipText");
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged as a warning and not rethrown.
                DortaRex.Instance.Warn("[MaterialMapping] Layer lookup after scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A null selection means the default scope: every row still waiting for carbon data.
        /// </summary>
        private Task AutoMapAsync() => MapRowsAsync(null);

        /// <summary>A family row still waits for the database when it has no
        /// mapping source or no carbon value.</summary>
        private static bool WaitsForCarbon(FamilyMappingRow r) =>
            r.GetMapping().Source == MappingSource.Default || r.GetMapping().EmbodiedCarbonKgCo2eM3 <= 0;

        /// <summary>Looks the given rows up — or every row still waiting for
        /// carbon data, the default scope (MappingRunScope). reset clears the
        /// matched state of the scope first, so a run can re-map rows that were
        /// already mapped.</summary>
        private async Task MapRowsAsync(IReadOnlyCollection<IMappingRow> selection, bool reset = true)
        {
            if (RequestAutoMap == null)
            {
                StatusText = "Auto-map not available.";
                return;
            }
            if (_activeKeys == null && RequestScanElements != null)
            {
                // With nothing scanned yet this run would map outdated rows instead.
                DortaRex.Instance.Info("[MaterialMapping] Mapping requested before a scan: scanning the model first");
                await ScanElementsAsync();
            }
            var scope = MappingRunScope.RowsToMap(UnifiedRows, selection);
            if (scope.Count == 0)
            {
                StatusText = selection != null ? "Select the rows to look up first." : "Nothing to map.";
                return;
            }
            // Resetting must come before the filters below: they keep only rows without a mapping,
            // so a reset is what lets already-mapped rows be looked up again.
            if (reset)
            {
                foreach (var row in scope)
                    row.ResetMappingCommand?.Execute(null);
            }
            var inScope = new HashSet<IMappingRow>(scope);
            // Family types that have compound layers are left out of the family path; their carbon
            // comes per layer instead.
            var layered = MappingRunScope.LayeredTypeKeys(UnifiedRows);
            var toMap = UnifiedRows.OfType<FamilyMappingRow>()
                .Where(r => inScope.Contains(r) && WaitsForCarbon(r) && !layered.Contains(r.MappingKey))
                .Select(r => r.GetMapping())
                .ToList();
            var instanceRows = UnifiedRows.OfType<InstanceMappingRow>()
                .Where(r => inScope.Contains(r) && r.GetOverride().Source == MappingSource.Default)
                .ToList();
            var instanceStubs = instanceRows.Select(r => new CarbonMaterialMapping
            {
                FamilyName = r.FamilyName,
                FamilyTypeName = r.FamilyTypeName,
                OriginalRevitMaterialName = r.InstanceMaterialName,
                MaterialClass = r.MaterialClass, // the class the scan determined
                Category = r.Category,
            }).ToList();
            // Compound-layer materials are looked up separately and their results
            // applied per layer instead of going through the instance path.
            var layerRows = WaitingLayerRows()
                .Where(inScope.Contains)
                .ToList();
            var layerStubs = LayerStubs(layerRows);

            if (toMap.Count == 0 && instanceStubs.Count == 0 && layerStubs.Count == 0)
            {
                StatusText = "All families already have a database mapping.";
                return;
            }

            // Set only after every early return above, and cleared in the finally block, so a
            // waiting after-scan lookup is never blocked by a run that did not start.
            IsAutoMapping = true;
            // Total counts layer rows, not layer materials, because MapLayersAsync counts each
            // layer row it fills; 3 family + 2 instance + 4 layer rows gives 9.
            int total = toMap.Count + instanceStubs.Count + layerRows.Count;
            StatusText = $"Searching the material databases for {total} rows…";
            DortaRex.Instance.Info($"[MaterialMapping] AutoMap: {toMap.Count} family rows + {instanceStubs.Count} instance rows + {layerStubs.Count} layer materials");

            try
            {
                // Family and instance stubs go to the database in one call; layers are looked up
                // in a second, separate call.
                var allStubs = toMap.Concat(instanceStubs).ToList();
                var results = await RequestAutoMap(allStubs);
                var enriched = results?.ToList() ?? new List<CarbonMaterialMapping>();
                int matched = 0;

                matched += await MapLayersAsync(layerRows, layerStubs);

                // Instance rows sharing a key, ignoring case, are queued, and each result fills
                // the next row of its key.
                var instanceRowByKey = instanceRows.GroupBy(
                    r => r.FamilyName + "|" + r.FamilyTypeName + "|" + r.InstanceMaterialName,
                    StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => new Queue<InstanceMappingRow>(g), StringComparer.OrdinalIgnoreCase);

                foreach (var result in enriched)
                {
                    if (result == null) continue;
                    bool hasEci = result.EmbodiedCarbonKgCo2eM3 > 0;
                    bool hasCost = result.CostEurM3 > 0;
                    // Unlike layers, a result is applied here when it has either a positive carbon
                    // value or a positive cost.
                    if (!hasEci && !hasCost) continue;

                    var instanceKey = result.FamilyName + "|" + result.FamilyTypeName + "|" + result.OriginalRevitMaterialName;
                    // An instance row is tried first; a result with no material name or no
                    // matching instance key falls back to a family row by MappingKey.
                    if (!string.IsNullOrEmpty(result.OriginalRevitMaterialName) &&
                        instanceRowByKey.TryGetValue(instanceKey, out var instanceQueue) && instanceQueue.Count > 0)
                    {
                        var instanceRow = instanceQueue.Dequeue();
                        var ov = instanceRow.GetOverride();
                        ov.MaterialDataName = result.MaterialDataName;
                        ov.DatabaseSource = result.DatabaseSource;
                        ov.EmbodiedCarbonKgCo2eM3 = result.EmbodiedCarbonKgCo2eM3;
                        ov.CarbonUnit = result.CarbonUnit; // liter scores ride in *per liter*, never in m³ factors
                        ov.EpdStage = result.EpdStage;
                        ov.GwpFossil = result.GwpFossil;
                        ov.GwpBiogenic = result.GwpBiogenic;
                        ov.MatchedRecordId = result.MatchedRecordId;
                        ov.GwpLuluc = result.GwpLuluc;
                        ov.Density = result.Density;
                        ov.Source = result.Source;
                        ov.Confidence = result.Confidence;
                        ov.Notes = result.Notes;
                        // On this path cost is copied as is, with no check for a manual cost
                        // override.
                        ov.CostEurM3 = result.CostEurM3;
                        ov.CostSource = result.CostSource;
                        ov.CostSku = result.CostSku;
                        ov.CostProductName = result.CostProductName;
                        ov.CostConfidence = result.CostConfidence;
                        ov.CostReasoning = result.CostReasoning;
                        ov.CarbonConfidence = result.CarbonConfidence;
                        ov.CarbonReasoning = result.CarbonReasoning;
                        ov.MappedAt = DateTime.UtcNow;
                        _instanceService?.UpsertOverride(ov);
                        instanceRow.RefreshAll();
                        matched++;
                        DortaRex.Instance.Info($"[MaterialMapping] AutoMap instance: {ov.FamilyName}/{ov.FamilyTypeName}/{ov.InstanceMaterialName} → ECI={ov.EmbodiedCarbonKgCo2eM3:F1}, Cost={ov.CostEurM3:F0}€/m³");
                    }
                    else
                    {
                        var familyRow = UnifiedRows.OfType<FamilyMappingRow>()
                            .FirstOrDefault(r => r.MappingKey == result.MappingKey);
                        if (familyRow != null)
                        {
                            var m = familyRow.GetMapping();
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
                            m.Source = result.Source;
                            m.Confidence = result.Confidence;
                            m.Notes = result.Notes;
                            m.CostEurM3 = result.CostEurM3;
                            m.CostSource = result.CostSource;
                            m.CostSku = result.CostSku;
                            m.CostProductName = result.CostProductName;
                            m.CostConfidence = result.CostConfidence;
                            m.CostReasoning = result.CostReasoning;
                            m.CarbonConfidence = result.CarbonConfidence;
                            m.CarbonReasoning = result.CarbonReasoning;
                            m.MappedAt = DateTime.UtcNow;
                            _service.UpsertMapping(m, "auto");
                            familyRow.RefreshAll();
                            matched++;
                            DortaRex.Instance.Info($"[MaterialMapping] AutoMap family: {m.FamilyName}/{m.FamilyTypeName} → {result.MaterialDataName} (ECI={result.EmbodiedCarbonKgCo2eM3:F1}, Cost={result.CostEurM3:F0}€/m³)");
                        }
                    }
                    // Results skipped above do not update the progress text.
                    StatusText = $"Matched {matched}/{total}…";
                }

                // Saving happens only after all results are applied; an exception earlier leaves
                // changed rows in memory but not saved.
                _service.Save();
                _instanceService?.Save();
                _layerService?.Save();
                // Rows changed are only flagged when something matched.
                if (matched > 0)
                    MarkMappingsChanged(matched);

                DortaRex.Instance.Info($"[MaterialMapping] AutoMap done: {matched}/{total} matched, mappings saved");
                StatusText = matched > 0
                    ? $"Done - {matched}/{total} matched. Click 'Apply to Model' to persist."
                    : $"No matches found for {total} rows - try Browse for manual selection.";
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[MaterialMapping] AutoMap failed: " + ex.Message, ex);
                StatusText = "Auto-map failed: " + ex.Message;
            }
            finally
            {
                IsAutoMapping = false;
                // Runs after every run, including failed ones.
                CollapseAllGroups();
            }
        }

        /// <summary>
        /// No selection and no run record: a manual AI run over the default scope.
        /// </summary>
        private Task AIBatchMapAsync() => AIBatchMapAsync(null, null);

        /// <summary>How many model calls the last automatic AI mapping run could
        /// not complete — read by the frontend after AutoMapUnmappedAsync returns.</summary>
        public int LastAiFailedCalls { get; set; }

        /// <summary>Lets the AI work the remaining unmapped rows in one run over
        /// the whole scope; rows are mapped in the grid like a manual run.
        /// Refused while another mapping run or a scan is still going.
        ///
        /// What comes back is a review of the run: the rows it mapped, the rows
        /// it could not run and how many rows it attempted.</summary>
        public async Task<AutoMappingReview> AutoMapUnmappedAsync(ISet<string> tried, Action<int, int> onProgress = null)
        {
            // Unavailability and refusal come back as a failed review instead of an exception.
            if (RequestAIBatchMap == null)
                return AutoMappingReview.Failed("the AI mapping is not available in this session");
            // Running alongside another mapping run or a scan is refused.
            if (IsAutoMapping || IsScanningElements)
                return AutoMappingReview.Failed("another mapping run is still going");

            // The run record carries the caller's tried set and progress callback in, and the
            // mapped keys, not-run keys and attempted count out.
            var run = new AutoMapRun
            {
                Tried = tried,
                OnProgress = onProgress,
            };
            try
            {
                await AIBatchMapAsync(null, run);
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[MaterialMapping] Automatic AI mapping failed: " + ex.Message, ex);
                return AutoMappingReview.Failed(ex.Message);
            }

            // The review is built from the rows as they stand after the run.
            return AutoMapping.BuildReview(UnifiedRows, run.MappedKeys, run.NotRunKeys, run.Attempted, null);
        }
    }
}
