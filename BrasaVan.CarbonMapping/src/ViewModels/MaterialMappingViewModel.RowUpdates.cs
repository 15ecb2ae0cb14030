/*
 * Reconciles the carbon figures measured by the analysis with this panel's own preview figures. It
 * rebuilds the grid's Type, instance and layer rows from their services and fills in missing
 * costs. It also writes a record picked in the browser onto a row and builds the starting layer
 * list for the designer. _analysedTypeCarbon and _analysedLayerCarbon hold the analysed figures
 * between calls. ApplyAnalysedCarbon fills them, and both it and RepopulateUnifiedRows call
 * PutAnalysedCarbonOnRows, so a rebuilt row still shows the last analysed figure. Rows are always
 * built first, then linked to their layers, then given analysed figures and offers, and only then
 * are the view and totals refreshed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Takes the elements the analysis has just measured and records, per Type row and per
        /// layer row, the analysed kgCO₂e next to this panel's own preview figure (carbon × quantity).
        /// The figures are then pushed onto the rows and the category totals are rebuilt.
        /// </summary>
        public void ApplyAnalysedCarbon(IEnumerable<ElementData> analysedElements)
        {
            // Both sums use case-insensitive keys, so elements that share a Type add together. For
            // example, two walls of one Type with TotalCarbon 120 and 80 give that key 200.
            var typeKg = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var layerKg = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            // A null sequence counts as empty. Both sums then stay empty, so every row's analysed
            // figure is cleared further down.
            foreach (var element in analysedElements ?? Enumerable.Empty<ElementData>())
            {
                // An element with no family name adds to neither sum, including its layers.
                if (element == null || string.IsNullOrWhiteSpace(element.FamilyName))
                    continue;

                // These keys are later looked up against the preview totals and row MappingKeys,
                // so a figure only lands on a row whose key comes out the same.
                string typeKey = CarbonMaterialMapping.BuildKey(element.FamilyName, element.FamilyTypeName);
                typeKg[typeKey] = (typeKg.TryGetValue(typeKey, out var t) ? t : 0d)
                                  + element.TotalCarbon;

                // A null Layers list counts as no layers, and null entries are skipped one by one.
                foreach (var layer in element.Layers ?? new List<MaterialLayer>())
                {
                    if (layer == null) continue;
                    // Each layer accumulates under its own key, independent of the Type-level figure.
                    string layerKey = LayerMaterialOverride.BuildKey(element.FamilyName,
                                                                     element.FamilyTypeName,
                                                                     layer.LayerIndex);
                    // Layers that share family, type and LayerIndex across several elements are
                    // summed, just like the Type figure.
                    layerKg[layerKey] = (layerKg.TryGetValue(layerKey, out var l) ? l : 0d)
                                        + layer.TotalCarbon;
                }
            }

            // (analysed, preview) per row; only rows that have a preview figure are kept.
            var typeTotals = MappingCategoryTotals.TypePreviews(UnifiedRows);
            // Keeps only Types that also have a preview figure, as the pair (analysed, preview).
            // For example, sums {A: 200, B: 50} with previews {A: 180} give {A: (200, 180)}, and B
            // is dropped.
            _analysedTypeCarbon = typeKg
                .Where(kv => typeTotals.ContainsKey(kv.Key))
                .ToDictionary(kv => kv.Key,
                              kv => (kv.Value, typeTotals[kv.Key]),
                              StringComparer.OrdinalIgnoreCase);

            // Walks the layer rows rather than the sums, so analysed layers without a row are
            // dropped. Two layer rows whose keys differ only by case would make ToDictionary
            // throw.
            _analysedLayerCarbon = UnifiedRows.OfType<LayerMappingRow>()
                .Where(r => layerKg.ContainsKey(r.MappingKey))
                .ToDictionary(r => r.MappingKey,
                              r => (layerKg[r.MappingKey], MappingCategoryTotals.LayerPreviewKgCo2e(r)),
                              StringComparer.OrdinalIgnoreCase);

            // Both sums in this line cover Type rows only. Layer figures appear only in the gap
            // lines below.
            DortaRex.Instance.Info(
                $"[MaterialMapping] Analysed carbon applied: " +
                $"{_analysedTypeCarbon.Count} Type rows, {_analysedLayerCarbon.Count} layer rows, " +
                $"{_analysedTypeCarbon.Values.Sum(v => v.Item1):N0} kgCO2e " +
                $"(preview was {_analysedTypeCarbon.Values.Sum(v => v.Item2):N0})");

            // The largest gaps, by magnitude, so the log shows what actually moved rather than
            // one aggregate that hides which families are the problem.
            foreach (var gap in _analysedTypeCarbon.Concat(_analysedLayerCarbon)
                                                   .OrderByDescending(kv => Math.Abs(kv.Value.Item1 - kv.Value.Item2))
                                                   .Take(10)
                                                   .Where(kv => Math.Abs(kv.Value.Item1 - kv.Value.Item2) >= 1d))
            {
                // The loop takes the ten largest absolute gaps and then drops any under 1 kg, so
                // it can log fewer than ten lines. The custom format always shows a sign: analysed
                // 200 and preview 180 print as "+20".
                DortaRex.Instance.Info(
                    $"[MaterialMapping]   gap {gap.Value.Item1 - gap.Value.Item2:+#,0;-#,0} kgCO2e: " +
                    $"'{gap.Key}' analysed {gap.Value.Item1:N0}, preview {gap.Value.Item2:N0}");
            }

            // Figures go onto the rows before the totals are rebuilt from them.
            PutAnalysedCarbonOnRows();

            _headerTotals = null;
            _typeCoverage = null;
            RecomputeCategoryTotals();

            // Only Type rows are refreshed here. Layer rows get their new value through the
            // Analysed setter alone.
            foreach (var row in UnifiedRows.OfType<FamilyMappingRow>())
                row.RefreshAll();
        }

        /// <summary>
        /// Pushes the analysed figures onto the rows, clearing them on rows that have none.
        /// Idempotent, so it is safe to call on every repopulation: the figure stays put
        /// after a rebuild rather than reverting to the preview.
        /// </summary>
        private void PutAnalysedCarbonOnRows()
        {
            // A row without an entry is set to null, which wipes a figure from an earlier run. The
            // cast gives both branches of the conditional the same nullable type.
            foreach (var row in UnifiedRows.OfType<FamilyMappingRow>())
                row.Analysed = _analysedTypeCarbon.TryGetValue(row.MappingKey, out var t)
                    ? t : ((double, double)?)null;

            foreach (var row in UnifiedRows.OfType<LayerMappingRow>())
                row.Analysed = _analysedLayerCarbon.TryGetValue(row.MappingKey, out var l)
                    ? l : ((double, double)?)null;
        }

        /// <summary>
        /// The order matters. Type rows come first because they fill byKey, which the instance and
        /// layer passes read. Layer rows must all exist before they are grouped onto their Types.
        /// </summary>
        private void RepopulateUnifiedRows()
        {
            // Fold every group up before the rows are rebuilt.
            CollapseAllGroups();

            // Starts from an empty list, so rows from any earlier pass are all replaced.
            UnifiedRows.Clear();

            // Populate Type rows
            IEnumerable<CarbonMaterialMapping> mappings = _service.GetAllMappings().OrderBy(m => m.FamilyName).ThenBy(m => m.FamilyTypeName);
            // A null _activeKeys means no filter. Otherwise only mappings whose keys are in it get
            // a Type row.
            if (_activeKeys != null)
                mappings = mappings.Where(m => _activeKeys.Contains(m.MappingKey));

            // If two mappings share a key (ignoring case), byKey keeps the later one, but each
            // mapping still gets its own row.
            var byKey = new Dictionary<string, CarbonMaterialMapping>(StringComparer.OrdinalIgnoreCase);

            foreach (var m in mappings)
            {
                byKey[m.MappingKey] = m;
                var row = new FamilyMappingRow(m, _service);
                WireRowCommands(row);
                UnifiedRows.Add(row);
            }

            // Populate Instance rows
            if (_instanceService != null)
            {
                // Only overrides whose key the instance service reports as in the model are shown.
                // They are sorted by family, type and then instance material name.
                var instances = _instanceService.GetAllOverrides()
                    .Where(o => _instanceService.IsInModel(o.MappingKey))
                    .OrderBy(o => o.FamilyName).ThenBy(o => o.FamilyTypeName).ThenBy(o => o.InstanceMaterialName);

                foreach (var ov in instances)
                {
                    // typeMapping stays null when no Type row was built for this pair, for
                    // instance when _activeKeys filtered it out. The cost fallback then can only
                    // use the class default.
                    byKey.TryGetValue(CarbonMaterialMapping.BuildKey(ov.FamilyName, ov.FamilyTypeName), out var typeMapping);
                    ApplyCostFallback(ov, typeMapping);
                    var row = new InstanceMappingRow(ov, _instanceService, typeMapping);
                    WireInstanceRowCommands(row);
                    UnifiedRows.Add(row);
                }
            }

            // Populate Layer rows
            if (_layerService != null)
            {
                // Same filter as the instance pass, but sorted by LayerIndex so each Type's layers
                // appear in stack order.
                var layers = _layerService.GetAllOverrides()
                    .Where(o => _layerService.IsInModel(o.MappingKey))
                    .OrderBy(o => o.FamilyName).ThenBy(o => o.FamilyTypeName).ThenBy(o => o.LayerIndex);

                foreach (var ov in layers)
                {
                    byKey.TryGetValue(CarbonMaterialMapping.BuildKey(ov.FamilyName, ov.FamilyTypeName), out var typeMapping);
                    ApplyCostFallback(ov, typeMapping);
                    var row = new LayerMappingRow(ov, _layerService, typeMapping);
                    WireLayerRowCommands(row);
                    UnifiedRows.Add(row);
                }
            }

            // Attach layers to the owning Type when present
            var layersByType = UnifiedRows.OfType<LayerMappingRow>()
                .GroupBy(l => CarbonMaterialMapping.BuildKey(l.FamilyName, l.FamilyTypeName), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<LayerMappingRow>)g.ToList(), StringComparer.OrdinalIgnoreCase);

            // A Type row with no layer rows is given null rather than an empty list.
            foreach (var row in UnifiedRows.OfType<FamilyMappingRow>())
                row.SetLayers(layersByType.TryGetValue(row.MappingKey, out var ls) ? ls : null);

            // A rebuild can happen apart from the arrival of analysed carbon (a tab switch,
            // a filter), so the analysed figures are put back on the new rows.
            PutAnalysedCarbonOnRows();

            ApplyOffersToRows();

            // The view refresh comes after every row, link and figure is in place, so the grid
            // sorts and filters the finished list.
            _rowsView.Refresh();
            RepopulateFilterOptions();
            RecomputeCategoryTotals();
            RaiseOutdated();
        }

        /// <summary>
        /// When the override has no cost of its own and the Type mapping has none either, the
        /// override is seeded with the service's class default cost instead of being left at €0.
        /// A user's own entry and any real offer are kept; a class default seeded earlier is
        /// cleared once the Type mapping carries a cost.
        /// </summary>
        private void ApplyCostFallback(InstanceMaterialOverride ov, CarbonMaterialMapping typeMapping)
        {
            // A hand-entered cost is never replaced. Otherwise the cases run as follows. A
            // positive cost from any source other than "Class default" is kept. If the Type
            // mapping has a positive cost, a class default seeded earlier is cleared to 0, and a
            // zero cost simply stays 0. If neither applies, the service's class default is written
            // in.
            if (ov == null || ov.CostOverridden) return;   // user's own entry
            // The match ignores case and uses the same literal this method writes below, which is
            // how a seeded default is recognised on later passes.
            bool currentIsDefault = string.Equals(ov.CostSource, "Class default",
                                                  StringComparison.OrdinalIgnoreCase);
            if (ov.CostEurM3 > 0 && !currentIsDefault)
                return;   // a real offer , keep it

            if (typeMapping != null && typeMapping.CostEurM3 > 0)
            {
                // The mapping-level cost beats a class default, so clear a default seeded earlier.
                if (currentIsDefault)
                {
                    // Clearing only the cost fields leaves the Type mapping's cost to apply. A
                    // cost of 0 with a null source also means the next pass will not treat this as
                    // a default.
                    ov.CostEurM3 = 0;
                    ov.CostSource = null;
                    ov.CostConfidence = 0;
                    ov.CostProductName = null;
                    ov.CostReasoning = null;
                }
                return;
            }

            // The override's own class comes first and the Type mapping's is the fallback. klass
            // can be null when both are blank or typeMapping is null.
            string klass = string.IsNullOrWhiteSpace(ov.MaterialClass) ? typeMapping?.MaterialClass : ov.MaterialClass;
            ov.CostEurM3 = _service.ClassDefaultCost(klass);
            // A class with no positive default leaves the override at 0 with every cost detail
            // field cleared.
            if (ov.CostEurM3 <= 0) { ov.CostSource = null; ov.CostConfidence = 0;
                ov.CostProductName = null; ov.CostReasoning = null; return; }
            ov.CostSource = "Class default";
            // The fixed low confidence of 0.2 sets these seeded figures apart from real offers.
            ov.CostConfidence = 0.2;
            // A class of "Concrete" gives "Concrete (class default)". A blank class gives
            // "Material (class default)".
            ov.CostProductName = (string.IsNullOrWhiteSpace(klass) ? "Material" : klass)
                                 + " (class default)";
            ov.CostReasoning = _service.ClassDefaultCostReasoning(klass);
        }

        /// <summary>Layer (LayerMaterialOverride) variant , see ApplyCostFallback.</summary>
        private void ApplyCostFallback(LayerMaterialOverride ov, CarbonMaterialMapping typeMapping)
        {
            // Same steps as the instance version, line for line, so a change to one should be made
            // to both.
            if (ov == null || ov.CostOverridden) return;   // user's own entry
            bool currentIsDefault = string.Equals(ov.CostSource, "Class default",
                                                  StringComparison.OrdinalIgnoreCase);
            if (ov.CostEurM3 > 0 && !currentIsDefault)
                return;   // a real offer , keep it

            if (typeMapping != null && typeMapping.CostEurM3 > 0)
            {
                // The mapping-level cost beats a class default, so clear a default seeded earlier.
                if (currentIsDefault)
                {
                    ov.CostEurM3 = 0;
                    ov.CostSource = null;
                    ov.CostConfidence = 0;
                    ov.CostProductName = null;
                    ov.CostReasoning = null;
                }
                return;
            }

            // As in the instance version, the override's class comes first and the Type mapping's
            // class is the fallback.
            string klass = string.IsNullOrWhiteSpace(ov.MaterialClass) ? typeMapping?.MaterialClass : ov.MaterialClass;
            ov.CostEurM3 = _service.ClassDefaultCost(klass);
            if (ov.CostEurM3 <= 0) { ov.CostSource = null; ov.CostConfidence = 0;
                ov.CostProductName = null; ov.CostReasoning = null; return; }
            // This literal must match the one in the comparison above, or a default seeded here
            // would later be taken for a real offer.
            ov.CostSource = "Class default";
            ov.CostConfidence = 0.2;
            ov.CostProductName = (string.IsNullOrWhiteSpace(klass) ? "Material" : klass)
                                 + " (class default)";
            ov.CostReasoning = _service.ClassDefaultCostReasoning(klass);
        }

        /// <summary>
        /// Copies the chosen record onto the object the row already holds, saves it through the
        /// row's service, refreshes the row and logs the change. A null row or result does nothing
        /// at all. Any other row type copies nothing, but MarkMappingsChanged(1) still runs.
        /// </summary>
        public void ApplyBrowserResult(IMappingRow row, CarbonMaterialMapping result)
        {
            if (row == null || result is null) return;

            if (row is FamilyMappingRow familyRow)
            {
                var m = familyRow.GetMapping();          // preserve identity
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
                m.CostEurM3 = result.CostEurM3;
                m.CostSource = result.CostSource;
                m.CostSku = result.CostSku;
                m.CostProductName = result.CostProductName;
                m.CostConfidence = result.CostConfidence;
                m.CostReasoning = result.CostReasoning;
                m.CarbonConfidence = result.CarbonConfidence;
                m.CarbonReasoning = result.CarbonReasoning;
                m.Source = result.Source;
                m.Confidence = result.Confidence;
                // Only the Type branch copies EmbodiedCarbonOverridden. The instance and layer
                // branches leave that flag as it was.
                m.EmbodiedCarbonOverridden = result.EmbodiedCarbonOverridden;
                m.Notes = result.Notes;
                // The mapping time is stamped at apply time in UTC, not taken from result.
                m.MappedAt = DateTime.UtcNow;

                // The "browse" argument is handed to the service along with the mapping.
                _service.UpsertMapping(m, "browse");

                familyRow.RefreshAll();
                DortaRex.Instance.Info($"[MaterialMapping] BrowserApply (family): {familyRow.FamilyName}/{familyRow.FamilyTypeName} → '{result.MaterialDataName}' " +
                    $"({result.DatabaseSource}, ECI={result.EmbodiedCarbonKgCo2eM3:F1}, €/m³={result.CostEurM3:F0}, conf={result.Confidence:P0})");
                StatusText = $"Applied: {result.MaterialDataName} → {familyRow.FamilyName} / {familyRow.FamilyTypeName}";
                CarbonMappingDiary.LogMappingChange(
                    familyRow.FamilyName, familyRow.FamilyTypeName, result.MaterialDataName,
                    result.DatabaseSource, result.EmbodiedCarbonKgCo2eM3);
            }
            else if (row is InstanceMappingRow instanceRow)
            {
                var ov = instanceRow.GetOverride();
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
                ov.CostEurM3 = result.CostEurM3;
                ov.CostSource = result.CostSource;
                ov.CostSku = result.CostSku;
                ov.CostProductName = result.CostProductName;
                ov.CostConfidence = result.CostConfidence;
                ov.CostReasoning = result.CostReasoning;
                ov.CarbonConfidence = result.CarbonConfidence;
                ov.CarbonReasoning = result.CarbonReasoning;
                ov.Source = result.Source;
                ov.Confidence = result.Confidence;
                ov.Notes = result.Notes;
                ov.MappedAt = DateTime.UtcNow;

                // With no instance service the change is not saved, yet the row is still
                // refreshed, the status set and the diary written.
                _instanceService?.UpsertOverride(ov);

                instanceRow.RefreshAll();
                DortaRex.Instance.Info($"[MaterialMapping] BrowserApply (instance): {instanceRow.FamilyName}/{instanceRow.FamilyTypeName} [{instanceRow.InstanceMaterialName}] → '{result.MaterialDataName}' " +
                    $"({result.DatabaseSource}, ECI={result.EmbodiedCarbonKgCo2eM3:F1}, €/m³={result.CostEurM3:F0})");
                StatusText = $"Applied: {result.MaterialDataName} → {instanceRow.InstanceMaterialName}";
                // The type argument to the diary joins the type and instance material name, so one
                // entry names the exact material.
                CarbonMappingDiary.LogMappingChange(
                    instanceRow.FamilyName, instanceRow.FamilyTypeName + " / " + instanceRow.InstanceMaterialName,
                    result.MaterialDataName, result.DatabaseSource, result.EmbodiedCarbonKgCo2eM3);
            }
            else if (row is LayerMappingRow layerRow)
            {
                var ov = layerRow.GetOverride();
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
                ov.CostEurM3 = result.CostEurM3;
                ov.CostSource = result.CostSource;
                ov.CostSku = result.CostSku;
                ov.CostProductName = result.CostProductName;
                ov.CostConfidence = result.CostConfidence;
                ov.CostReasoning = result.CostReasoning;
                ov.CarbonConfidence = result.CarbonConfidence;
                ov.CarbonReasoning = result.CarbonReasoning;
                ov.Source = result.Source;
                ov.Confidence = result.Confidence;
                ov.Notes = result.Notes;
                ov.MappedAt = DateTime.UtcNow;

                // As with instances, a null layer service skips saving but not the refresh, status
                // or diary.
                _layerService?.UpsertOverride(ov);

                layerRow.RefreshAll();
                DortaRex.Instance.Info($"[MaterialMapping] BrowserApply (layer): {layerRow.FamilyName}/{layerRow.FamilyTypeName} [layer {layerRow.LayerIndex}: {layerRow.RevitMaterialName}] → '{result.MaterialDataName}' " +
                    $"({result.DatabaseSource}, ECI={result.EmbodiedCarbonKgCo2eM3:F1}, €/m³={result.CostEurM3:F0})");
                StatusText = $"Applied: {result.MaterialDataName} → {layerRow.RevitMaterialName}";
                CarbonMappingDiary.LogMappingChange(
                    layerRow.FamilyName, $"{layerRow.FamilyTypeName} / layer {layerRow.LayerIndex}: {layerRow.RevitMaterialName}",
                    result.MaterialDataName, result.DatabaseSource, result.EmbodiedCarbonKgCo2eM3);
            }

            // Counts exactly one change, whichever branch ran.
            MarkMappingsChanged(1);
        }

        /// <summary>
        /// The stratigraphy to seed the designer with. An existing stack wins outright and
        /// also supplies the assembly name. Otherwise the Type's layer rows are used, in
        /// layer order; the result is empty when there are none.
        /// </summary>
        private List<AssemblyLayer> StartingLayers(FamilyMappingRow row, out string assemblyName)
        {
            // assemblyName stays null unless a saved stack is found.
            assemblyName = null;

            var stack = _layerService.StackOf(row.FamilyName, row.FamilyTypeName);
            if (stack.Count > 0)
            {
                // The name is read from the first layer in the stack.
                assemblyName = stack[0].AssemblyName;
                // Saved layers keep the order StackOf returns them in. Thickness is stored in
                // metres, so 0.2 m becomes 200 mm.
                return stack.Select(o => new AssemblyLayer
                {
                    MaterialName = o.OriginalLayerMaterialName,
                    MaterialClass = o.MaterialClass,
                    RecordName = o.MaterialDataName,
                    DatabaseSource = o.DatabaseSource,
                    EmbodiedCarbon = o.EmbodiedCarbonKgCo2eM3,
                    CarbonUnit = o.CarbonUnit,
                    EpdStage = o.EpdStage,
                    Density = o.Density,
                    CostEurM3 = o.CostEurM3,
                    CostSource = o.CostSource,
                    ThicknessMm = o.ThicknessM * 1000.0,
                }).ToList();
            }

            // Matches the Type by family and type name, ignoring case, and sorts by LayerIndex. It
            // reads from UnifiedRows, so it only sees layer rows that the last rebuild kept.
            var layers = UnifiedRows.OfType<LayerMappingRow>()
                .Where(l => string.Equals(l.FamilyName, row.FamilyName, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(l.FamilyTypeName, row.FamilyTypeName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(l => l.LayerIndex)
                .ToList();

            // Row thickness is already in millimetres, so nothing is converted here. EpdStage is
            // not set on this path.
            return layers.Select(l => new AssemblyLayer
            {
                MaterialName = l.RevitMaterialName,
                MaterialClass = l.MaterialClass,
                // Record fields only when the layer has a carbon figure.
                RecordName = l.ECI > 0 ? l.MaterialName : null,
                DatabaseSource = l.ECI > 0 ? l.CarbonSourceName : null,
                EmbodiedCarbon = l.ECI,
                CarbonUnit = l.CarbonUnit,
                Density = l.Density,
                CostEurM3 = l.CostEurM3,
                CostSource = l.CostSourceName,
                ThicknessMm = l.ThicknessMm,
            }).ToList();
        }
    }
}
