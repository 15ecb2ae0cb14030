/*
 * Handles the per-row actions of the material mapping view model. Family, instance and layer rows
 * get their commands and callbacks from the three Wire methods. Lookups from any row go through
 * LookupRowsAsync, which uses the batch AI call when it is set and the grouped mapping call
 * otherwise. Layer edits run in a modal editor, are saved through the layer service and then
 * trigger a full rescan. Class prices are planned for a row or its whole class first, and only the
 * planned rows are written and saved. Alternatives and offers are attached to Type rows without
 * changing them until the user picks, keeps or accepts all.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Asks the auto-mapper for the best record for one layer material and converts it to an
        /// AssemblyLayer. It returns null when there is no auto-map delegate, when the answer is
        /// null or holds no non-null entry, or when the record's carbon factor is zero or negative.
        /// The layer editor session uses it as its record lookup.
        /// </summary>
        private async Task<AssemblyLayer> FindLayerRecordAsync(string material, string materialClass)
        {
            if (RequestAutoMap == null) return null;
            // A one-row request with family "Assembly", the material as both type and Revit name,
            // and a nominal volume of 1.0 m3, so the matcher has a name, a class and a non-zero
            // volume to work from.
            var stub = new CarbonMaterialMapping
            {
                FamilyName = "Assembly", FamilyTypeName = material,
                OriginalRevitMaterialName = material,
                MaterialClass = materialClass, TotalVolumeM3 = 1.0
            };
            // The null-conditional covers a null answer list, and FirstOrDefault skips null
            // entries. For example, [null, recordA] gives recordA.
            var best = (await RequestAutoMap(new List<CarbonMaterialMapping> { stub }))?.FirstOrDefault(r => r != null);
            // A record with factor 0 counts as no match, so the editor gets null rather than a
            // zero-carbon layer.
            if (best == null || best.EmbodiedCarbonKgCo2eM3 <= 0) return null;
            return new AssemblyLayer
            {
                MaterialName       = material,
                MaterialClass      = best.MaterialClass ?? materialClass,
                RecordName         = best.MaterialDataName,
                DatabaseSource     = best.DatabaseSource,
                EmbodiedCarbon     = best.EmbodiedCarbonKgCo2eM3,
                CarbonUnit         = best.CarbonUnit,
                EpdStage           = best.EpdStage,
                Density            = best.Density,
                CostEurM3          = best.CostEurM3,
                CostSource         = best.CostSource
            };
        }

        // Opens the layer editor on the current stack.
        private Task EditLayersAsync(FamilyMappingRow row)
        {
            // Without a layer service nothing can be stored. The method reports this and stops.
            // The EditLayersCommand can-execute also requires _layerService, so this mainly guards
            // direct calls.
            if (_layerService == null)
            {
                StatusText = "Layers cannot be edited here.";
                return Task.CompletedTask;
            }
            DortaRex.Instance.Info(
                $"User clicked EDIT LAYERS on: {row.FamilyName}/{row.FamilyTypeName}");

            // StartingLayers provides the layer list the editor opens with and the assembly name,
            // returned through the out parameter.
            var layers = StartingLayers(row, out var assemblyName);

            // The window is declared before the session so that the save and cancel callbacks can
            // capture it and close it. It is assigned before ShowDialog, so it is set by the time
            // the user can press either button.
            Views.LayerEditorWindow window = null;
            var session = new LayerEditSession(
                row.FamilyName + ": " + row.FamilyTypeName, layers, assemblyName, _assemblyLibrary,
                FindLayerRecordAsync,
                async result =>
                {
                    // The dialog is closed first, and then the edit is stored and the model is
                    // rescanned.
                    window?.Close();
                    await ApplyLayerEditAsync(row, result);
                },
                () => window?.Close());
            window = new Views.LayerEditorWindow(session);
            // ShowDialog blocks until the editor closes. The returned task is already complete and
            // does not represent the apply step started by the save callback.
            window.ShowDialog();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A reset clears the stored stack for the family type, so the model's own layers come
        /// back. Otherwise the stored stack is replaced with the edited layers and assembly name.
        /// In both cases the store is saved, one change is marked and a rescan follows.
        /// </summary>
        private async Task ApplyLayerEditAsync(FamilyMappingRow row, AssemblyEditResult result)
        {
            if (result.ResetToModel)
                _layerService.ClearStack(row.FamilyName, row.FamilyTypeName);
            else
                _layerService.ReplaceWithStack(row.FamilyName, row.FamilyTypeName, row.Category,
                    result.Layers, result.AssemblyName);
            _layerService.Save();
            MarkMappingsChanged(1);
            DortaRex.Instance.Info(
                $"[MaterialMapping] Layers of {row.FamilyName}/{row.FamilyTypeName}: " +
                (result.ResetToModel ? "back to the model's layers"
                                     : $"{result.Layers.Count} layers from the editor"));
            // The rescan rebuilds the rows, so the layer rows reflect the stack that was just
            // saved.
            await ScanElementsAsync();
        }

        /// <summary>
        /// Returns the family rows that take a class price and share the origin's material class,
        /// compared without case. A null class counts as empty, so two rows with no class match
        /// each other. The origin is included only if it takes a class price itself.
        /// </summary>
        private List<FamilyMappingRow> ClassPriceRows(FamilyMappingRow origin) =>
            UnifiedRows.OfType<FamilyMappingRow>().Where(r => r.TakesClassPrice &&
                    string.Equals(r.MaterialClass ?? string.Empty, origin.MaterialClass ?? string.Empty,
                                           StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>
        /// Works out, without writing anything, what a class price would do. With all=false only
        /// the origin is planned, even if it does not take class prices. Each row's price is
        /// converted to EUR per m3 from its volume, area and mapping density. Rows that convert go
        /// into Apply with their own value, and the others are counted by the input they lack.
        /// </summary>
        private ClassPricePlan PlanClassPrice(FamilyMappingRow origin, double priceEur, ClassPriceUnit unit, bool all)
        {
            var plan = new ClassPricePlan();
            foreach (var r in all ? ClassPriceRows(origin) : new List<FamilyMappingRow> { origin })
            {
                var material = r.GetMapping();
                // The conversion depends on the row, so one typed price can give a different
                // EUR/m3 value on each row.
                var conversion = ClassPrice.ToEurM3(priceEur, unit, r.VolumeM3, r.AreaM2, material.Density);
                if (conversion.Ok)
                    plan.Apply.Add(new KeyValuePair<FamilyMappingRow, double>(r, conversion.EurM3));
                else if (conversion.Missing == "density")
                    plan.NeedsDensity++;
                else if (conversion.Missing == "area")          // area price, row has none
                    plan.NeedsArea++;
                else
                    plan.NeedsVolume++;
            }
            return plan;
        }

        // Write the price to every row the plan says, then save.
        private void ApplyClassPrice(ClassPricePlan plan, double typed, string currency, ClassPriceUnit unit)
        {
            // The reasoning text is built once with the current time, so every row in this plan
            // gets the same text.
            var reasoning = ClassPrice.Reasoning(typed, currency, unit, DateTime.Now);

            // Each row receives the EUR/m3 value computed for it in the plan, not the typed price.
            foreach (var pair in plan.Apply)
                pair.Key.SetYourPrice(pair.Value, reasoning);

            // The store is saved once after all rows are written, and then the number of changed
            // rows is marked.
            _service.Save();
            MarkMappingsChanged(plan.Apply.Count);

            // An empty LeftOutText means every planned row was priced. For example, 1 applied with
            // nothing left out gives "Your price saved on 1 row."
            var leftOut = plan.LeftOutText;
            StatusText = $"Your price saved on {plan.Apply.Count} {(plan.Apply.Count == 1 ? "row" : "rows")}."
                + (leftOut.Length > 0 ? " Left without a price: " + leftOut + "." : string.Empty);
            DortaRex.Instance.Info($"[MaterialMapping] Your price saved on {plan.Apply.Count} row(s): {reasoning}");
        }

        /// <summary>
        /// Connects a family row's delegates and commands to this view model. Each lambda captures
        /// the row. Edit and lookup are disabled while auto-mapping or scanning is running, and
        /// they also need their service or delegate to be present.
        /// </summary>
        private void WireRowCommands(FamilyMappingRow row)
        {
            row.PlanPrice = PlanClassPrice;
            row.ApplyPrice = ApplyClassPrice;
            // Gives the row the number of rows the "all in class" option would touch, so that
            // number can be shown before the price is applied.
            row.CountPriceRows = r => ClassPriceRows(r).Count;
            row.EditLayersCommand = new RelayCommand(async _ => await EditLayersAsync(row),
                _ => _layerService != null && !IsAutoMapping && !IsScanningElements);
            row.ChangeMaterialCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info($"User clicked CHANGE MATERIAL on family row: {row.FamilyName}/{row.FamilyTypeName}");
                OpenBrowser(row);
            });
            row.ResetMappingCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info($"User clicked RESET MAPPING on family row: {row.FamilyName}/{row.FamilyTypeName}");
                // The mapping is reset in the service and the row then re-reads its values.
                _service.ResetToDefault(row.MappingKey);
                row.RefreshAll();
                MarkMappingsChanged(1);
            });
            row.LookupCommand = new RelayCommand(async _ => await LookupRowAsync(row),
                _ => RequestAutoMap != null && !IsAutoMapping && !IsScanningElements);
            row.IsolateCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info($"User clicked ISOLATE row: {row.FamilyName}/{row.FamilyTypeName}");
                // The row is selected first, so the colour-by-instance request works on this row.
                // The command stays disabled until that request delegate is set.
                SelectedRow = row;
                RequestColorByInstanceMaterial?.Invoke();
            }, _ => RequestColorByInstanceMaterial != null);
            // Selection and mapping changes on the row report back here. Each mapping change
            // counts as one change.
            row.SelectionChanged = OnRowSelectionChanged;
            row.MappingChanged = () => MarkMappingsChanged(1);
        }

        private void WireInstanceRowCommands(InstanceMappingRow row)
        {
            // Instance rows have no layer editing and no class pricing, only change, reset and
            // lookup.
            row.ChangeMaterialCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info(
                    $"User clicked CHANGE MATERIAL on instance row: {row.FamilyName}/{row.FamilyTypeName} [{row.InstanceMaterialName}]");
                OpenBrowser(row);
            });
            row.ResetMappingCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info(
                    $"User clicked RESET MAPPING on instance row: {row.FamilyName}/{row.FamilyTypeName} [{row.InstanceMaterialName}]");
                // The reset clears the instance override's carbon record back to default values:
                // no record, factor 0, kgCO2e/m3, Unknown stage, Default source and confidence
                // 0.5.
                var o = row.GetOverride();
                o.MaterialDataName = null;
                o.EmbodiedCarbonKgCo2eM3 = 0;
                o.CarbonUnit = "kgCO2e/m3";
                o.EpdStage = "Unknown";
                o.Source = MappingSource.Default;
                o.Confidence = 0.5;
                // A price the user set on the instance survives the reset. Otherwise the cost
                // fields are cleared and then refilled from the family type's mapping by
                // ApplyCostFallback.
                if (!o.CostOverridden)
                {
                    // No own price: fall back to the family's own mapping, else nothing
                    o.CostEurM3 = 0;
                    o.CostSku = null;
                    o.CostProductName = null;
                    ApplyCostFallback(o, _service.FindMapping(o.FamilyName, o.FamilyTypeName));
                }
                // The override is stored only when an instance service exists, but the row is
                // refreshed and the change is marked either way.
                _instanceService?.UpsertOverride(o);
                row.RefreshAll();
                MarkMappingsChanged(1);
            });
            row.LookupCommand = new RelayCommand(async _ => await LookupInstanceRowAsync(row),
                _ => RequestAutoMap != null && !IsAutoMapping && !IsScanningElements);
            row.SelectionChanged = OnRowSelectionChanged;
            row.MappingChanged = () => MarkMappingsChanged(1);
        }

        private void WireLayerRowCommands(LayerMappingRow row)
        {
            // Layer rows get the same change, reset and lookup commands as instance rows, with the
            // layer index added to the log text.
            row.ChangeMaterialCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info(
                    $"User clicked CHANGE MATERIAL on layer row: {row.FamilyName}/{row.FamilyTypeName} [layer {row.LayerIndex}: {row.RevitMaterialName}]");
                OpenBrowser(row);
            });
            row.ResetMappingCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info(
                    $"User clicked RESET MAPPING on layer row: {row.FamilyName}/{row.FamilyTypeName} [layer {row.LayerIndex}]");
                // This is the same reset as for instance rows: carbon fields go back to defaults
                // and cost is kept or refilled from the family mapping. The result is written to
                // the layer service.
                var o = row.GetOverride();
                o.MaterialDataName = null;
                o.EmbodiedCarbonKgCo2eM3 = 0;
                o.CarbonUnit = "kgCO2e/m3";
                o.EpdStage = "Unknown";
                o.Source = MappingSource.Default;
                o.Confidence = 0.5;
                if (!o.CostOverridden)
                {
                    o.CostEurM3 = 0;
                    o.CostSku = null;
                    o.CostProductName = null;
                    ApplyCostFallback(o, _service.FindMapping(o.FamilyName, o.FamilyTypeName));
                }
                _layerService?.UpsertOverride(o);
                row.RefreshAll();
                MarkMappingsChanged(1);
            });
            row.LookupCommand = new RelayCommand(async _ => await LookupLayerRowAsync(row),
                _ => RequestAutoMap != null && !IsAutoMapping && !IsScanningElements);
            row.SelectionChanged = OnRowSelectionChanged;
            row.MappingChanged = () => MarkMappingsChanged(1);
        }

        /// <summary>
        /// Counts stale rows of every kind in UnifiedRows. It is recomputed on each read, so
        /// bindings refresh only when RaiseOutdated is called.
        /// </summary>
        public int OutdatedCount => UnifiedRows.Count(r => r.IsStale);
        public bool HasOutdated => OutdatedCount > 0;

        // What the strip button says.
        public string RefreshOutdatedText => "Refresh " + OutdatedCount + " outdated";

        // Re-asks the outdated rows, leaving the user's own picks alone.
        private Task RefreshOutdatedAsync() =>
            LookupRowsAsync(UnifiedRows.Where(r => r.IsStale && !r.IsUserOverride).ToList());

        /// <summary>
        /// These three properties are computed and do not notify on their own, so callers raise
        /// them together after rows change staleness.
        /// </summary>
        private void RaiseOutdated()
        {
            OnPropertyChanged(nameof(OutdatedCount));
            OnPropertyChanged(nameof(HasOutdated));
            OnPropertyChanged(nameof(RefreshOutdatedText));
        }

        // Routes every Material-table lookup through the batch AI call when there is one;
        // otherwise one grouped call.
        private Task LookupRowsAsync(IReadOnlyCollection<IMappingRow> rows) =>
            RequestAIBatchMap != null ? AIBatchMapAsync(rows, null) : MapRowsAsync(rows, true);

        // The quiet pass: ask for alternatives for the checked Type rows, offer only the
        // real improvements, change nothing without a click.
        private async Task FindAlternativesCheckedAsync()
        {
            // The delegate is read once into a local, so the null check and the call use the same
            // value. Without it the method returns without any status message, and only checked
            // Type rows take part.
            var request = RequestAlternatives;
            var typeRows = CheckedRows.OfType<FamilyMappingRow>().ToList();
            if (request == null) return;
            if (typeRows.Count == 0)
            {
                StatusText = "Alternatives are found for Type rows. Check a Type row first.";
                return;
            }

            StatusText = $"Finding alternatives for {typeRows.Count} row{(typeRows.Count == 1 ? "" : "s")}...";
            try
            {
                // One request covers all checked rows, and the answers are keyed by each row's
                // MappingKey.
                var answers = await request(typeRows.Select(r => r.GetMapping()).ToList());
                int shown = 0;
                foreach (var row in typeRows)
                {
                    // A row with no answer gets a null entry passed to Set. Its Use and Browse
                    // commands are rebuilt on every pass so they capture this row.
                    answers.TryGetValue(row.MappingKey, out var entry);
                    row.Alternatives.UseCommand = new RelayCommand(p =>
                    { if (p is MappingAlternativeItem alt) UseAlternative(row, alt.Alternative); });
                    row.Alternatives.BrowseAllCommand = new RelayCommand(_ => OpenBrowser(row));
                    row.Alternatives.Set(row.AlternativesBasis(), CurrentPickText(row), entry);
                    // The count covers only rows where Set left at least one alternative to show.
                    // No mapping is changed in this loop.
                    if (row.Alternatives.HasAlternatives) shown++;
                }
                StatusText = $"Looked at {typeRows.Count} row{(typeRows.Count == 1 ? "" : "s")} for alternatives; " +
                             $"{shown} with another record that moves the carbon by more than 5 t or 5% (or an uncertain match). " +
                             "Nothing was changed.";
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and shown in the status text. Nothing is
                // rethrown.
                DortaRex.Instance.Warn("[MaterialMapping] Find alternatives failed: " + ex.Message);
                StatusText = "Could not find alternatives: " + ex.Message;
            }
        }

        /// <summary>
        /// Counts Type rows whose alternatives are offers and still list at least one item. This
        /// count drives HasOffers and whether the accept-all command can run.
        /// </summary>
        public int OfferCount => UnifiedRows.OfType<FamilyMappingRow>()
            .Count(r => r.Alternatives.IsOffer && r.Alternatives.HasAlternatives);

        public bool HasOffers => OfferCount > 0;

        // one button: move every offered row onto its first other.json record
        public ICommand AcceptAllOffersCommand => _acceptAllOffersCommand
            ?? (_acceptAllOffersCommand = new RelayCommand(_ => AcceptAllOffers(), _ => HasOffers));

        // Attach the proposals to the Type rows. Choosing one is the only thing that changes a row.
        public void ShowOffers(IReadOnlyDictionary<string, MappingAlternativesEntry> offers)
        {
            // A null argument becomes an empty dictionary, so ApplyOffersToRows can look keys up
            // without a null check.
            _offers = offers ?? new Dictionary<string, MappingAlternativesEntry>();
            ApplyOffersToRows();
        }

        // Stamps the offers onto the rows that have one.
        private void ApplyOffersToRows()
        {
            foreach (var row in UnifiedRows.OfType<FamilyMappingRow>())
            {
                // Rows without an offer are skipped and keep whatever alternatives they already
                // had. Offered rows also get a Keep command, which the checked-rows pass does not
                // add.
                if (!_offers.TryGetValue(row.MappingKey, out var entry)) continue;
                row.Alternatives.UseCommand = new RelayCommand(p =>
                { if (p is MappingAlternativeItem a) UseAlternative(row, a.Alternative); });
                row.Alternatives.KeepCommand = new RelayCommand(_ => KeepCurrent(row));
                row.Alternatives.BrowseAllCommand = new RelayCommand(_ => OpenBrowser(row));
                row.Alternatives.Set(row.AlternativesBasis(), CurrentPickText(row), entry);
            }
            // The counts are computed, so they are raised after the rows change.
            OnPropertyChanged(nameof(OfferCount));
            OnPropertyChanged(nameof(HasOffers));
        }

        // move every valid offer in one go
        private void AcceptAllOffers()
        {
            // The filtered rows are copied to a list before any row changes, because each
            // UseAlternative clears that row's alternatives, which the filter reads. Items[0] is
            // the first listed alternative.
            foreach (var row in UnifiedRows.OfType<FamilyMappingRow>()
                .Where(r => r.Alternatives.IsOffer && r.Alternatives.HasAlternatives).ToList())
                UseAlternative(row, row.Alternatives.Items[0].Alternative);

            OnPropertyChanged(nameof(OfferCount));
            OnPropertyChanged(nameof(HasOffers));
            // Totals are not recalculated here, which is why the status text asks the user to run
            // Analyze.
            StatusText = "The offered rows now use the matcher record. Run Analyze to see the new totals.";
        }

        // keep the current record and make it the user's own choice
        private void KeepCurrent(FamilyMappingRow row)
        {
            // Keeps the current record but makes it a user override with confidence 1.0 and no
            // carbon score basis. It then stores and saves the mapping and clears the offer, so
            // the row drops out of OfferCount.
            if (row == null) return;
            var m = row.GetMapping();
            m.Source = MappingSource.UserOverride;
            m.CarbonScoreBasis = null;
            m.Confidence = 1.0;
            _service.UpsertMachineRewrite(m);
            _service.Save();
            row.Alternatives.Clear();
            OnPropertyChanged(nameof(OfferCount));
            OnPropertyChanged(nameof(HasOffers));
            StatusText = "Kept the current record. It is now your choice.";
        }

        // names the engine's current pick so the popup can say it stays if nothing else clears the bar
        private static string CurrentPickText(FamilyMappingRow row) =>
            "Current pick stays: " + (string.IsNullOrWhiteSpace(row.MaterialName) ? "-" : row.MaterialName)
            + (row.ECI > 0 ? " (" + row.EciDisplay + ")" : string.Empty);

        // The user's pick from the alternatives popup: same carbon mapping as a browser pick,
        // with a note saying it came from the alternatives list
        private void UseAlternative(FamilyMappingRow row, MappingAlternative a)
        {
            // Builds a new mapping that takes identity and cost fields from the current mapping
            // and carbon fields from the alternative. A blank unit becomes kgCO2e/m3, and a record
            // id of " 42 " is stored as "42", while a blank id is stored as null.
            if (row == null || a == null) return;
            var current = row.GetMapping();
            var pick = new CarbonMaterialMapping
            {
                FamilyName               = current.FamilyName,
                FamilyTypeName           = current.FamilyTypeName,
                MaterialClass            = current.MaterialClass,
                OriginalRevitMaterialName= current.OriginalRevitMaterialName,
                MaterialDataName         = a.Name,
                DatabaseSource           = MappingLabels.RealCarbonSource(a.Source, null),
                EmbodiedCarbonKgCo2eM3   = a.Factor,
                CarbonUnit               = string.IsNullOrWhiteSpace(a.Unit) ? "kgCO2e/m3" : a.Unit,
                EpdStage                 = "Unknown",
                Density                  = a.Density,
                // the record id stays with the pick so reports audit the exact other.json entry
                MatchedRecordId          = string.IsNullOrWhiteSpace(a.RecordId) ? null : a.RecordId.Trim(),
                Confidence               = 1.0,
                Notes                    = "Picked from the alternatives list.",
                Source                   = MappingSource.UserOverride,
                CostEurM3                = current.CostEurM3,
                CostSku                  = current.CostSku,
                CostProductName          = current.CostProductName,
                CostSource               = current.CostSource,
                CostConfidence           = current.CostConfidence,
                CostReasoning            = current.CostReasoning
            };
            ApplyBrowserResult(row, pick);
            // Clearing the list removes this row from OfferCount.
            row.Alternatives.Clear();
        }

        /// <summary>
        /// Single-row lookups wrap the row in an array, so they follow the same batch-or-grouped
        /// choice as multi-row lookups.
        /// </summary>
        private Task LookupLayerRowAsync(LayerMappingRow row) => LookupRowsAsync(new IMappingRow[] { row });
        private Task LookupInstanceRowAsync(InstanceMappingRow row) => LookupRowsAsync(new IMappingRow[] { row });
        private Task LookupRowAsync(FamilyMappingRow row) => LookupRowsAsync(new IMappingRow[] { row });

        /// <summary>
        /// IsScanningElements stays true for the whole scan, which disables edit and lookup
        /// commands. The finally block resets it on success and on failure.
        /// </summary>
        private async Task ScanElementsAsync()
        {
            if (RequestScanElements == null) { StatusText = "Scan not available."; return; }

            IsScanningElements = true;
            StatusText = "Scanning Revit model…";
            DortaRex.Instance.Info("[MaterialMapping] ScanElementsAsync: starting Revit model scan");
            try
            {
                // A null result is treated as an empty element list. LoadRows then gets zero
                // elements, and the status reports that no structural elements were found.
                var elements = (await RequestScanElements())?.ToList() ?? new List<ElementData>();
                DortaRex.Instance.Info($"[MaterialMapping] Scan complete: {elements.Count} elements returned from Revit");
                // LoadRows rebuilds UnifiedRows from the scanned elements, so the status count
                // below reflects the new rows.
                LoadRows(elements);
                StatusText = UnifiedRows.Count > 0
                    ? $"{UnifiedRows.Count} mappings loaded - assign materials, then Apply to Model"
                    : "No structural elements found in the model.";
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[MaterialMapping] ScanElementsAsync failed: " + ex.Message, ex);
                StatusText = "Scan failed: " + ex.Message;
            }
            finally
            {
                IsScanningElements = false;
            }
        }

        // The layer rows still on the default mapping that name a Revit material.
        private List<LayerMappingRow> WaitingLayerRows() =>
            UnifiedRows.OfType<LayerMappingRow>()
                .Where(r => r.GetOverride().Source == MappingSource.Default &&
                            !string.IsNullOrWhiteSpace(r.RevitMaterialName))
                .ToList();

        // One stub per (family type, revit material) over all its loaded instances
        private static List<CarbonMaterialMapping> LayerStubs(List<LayerMappingRow> layerRows) =>
            layerRows.GroupBy(r => r.FamilyName + "|" + r.FamilyTypeName + "|" + r.RevitMaterialName,
                                    StringComparer.OrdinalIgnoreCase)
                .Select(g => new CarbonMaterialMapping
                {
                    FamilyName                = g.First().FamilyName,
                    FamilyTypeName            = g.First().FamilyTypeName,
                    OriginalRevitMaterialName = g.First().RevitMaterialName,
                    MaterialClass             = g.First().MaterialClass,
                    Category                  = g.First().Category,
                    TotalVolumeM3             = g.Sum(r => r.VolumeM3)
                })
                .ToList();
    }
}
