/*
 * Builds the safety-check table for the dashboard and holds its settings-panel properties.
 * RebuildSafetyCheckRows reads the analysis session cache for the open document, keyed by its path
 * or "Unsaved". It fills SafetyCheckRows in three passes: elements with a traced ratio, elements
 * whose capacity is gated or unreliable, and elements the analysis left out. It then refreshes the
 * category picker, restores the selection and syncs the Calculation Details panel. The settings
 * properties raise change notifications for the values derived from them, and several save
 * preferences through _prefsService, ignoring any save failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using DalmeZa;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using BrasaVan.AI;
using BrasaVan.AI.UI;
using BrasaVan.Revit.Commands;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.Sustainability.Services;
using BrasaVan.Revit.Events;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Creates the two filter commands. The stress filter command accepts either the enum value
        /// itself or its name as a string, so a binding can pass either form.
        /// </summary>
        private void InitSafetyCheckCommands()
        {
            SetStressFilterCommand = new RelayCommand(param =>
            {
                // The typed value is tried first, then the name is parsed. A name that does not
                // parse, or any other parameter type, leaves StressFilter unchanged.
                if (param is SafetyStressFilter typed)
                    StressFilter = typed;
                else if (param is string name && Enum.TryParse<SafetyStressFilter>(name, out var parsed))
                    StressFilter = parsed;
            });
            // Reset returns the panel to "everything", which is the whole point of the
            // button: clicking Governing/Compliant is a drill-down, and without a way back
            // it reads as "clicking a card destroyed the report".
            ResetSafetyFilterCommand = new RelayCommand(_ =>
            {
                SelectedCategory = AllCategoriesLabel;
                StressFilter = SafetyStressFilter.All;
            });
        }

        /// <summary>
        /// Rebuilds the rows from scratch on every call, in three passes over different sources.
        /// Each pass appends to the same collection, so the final order is: traced rows by falling
        /// ratio, then gated or unreliable rows by falling ratio, then not-assessed rows in cache
        /// order.
        /// </summary>
        private void RebuildSafetyCheckRows(StructuralEfficiencyConfig config)
        {
            // With no collection there is nothing to fill. The method returns before the selection
            // or the side panel are touched.
            if (SafetyCheckRows == null) return;
            // Traces are keyed by element id; the run's session cache holds them.
            // No trace -> no drill-in.
            //
            // Alongside the traces, the run holds WHICH elements it could not assess:
            // the governing summary only saw the survivors, so without adding these rows
            // every filter and the count run over a check that quietly left out the part
            // the user most needs to see.
            Dictionary<long, BrasaVan.StructuralAnalysis.Core.Models.CapacityTrace> traces = null;
            List<BrasaVan.StructuralAnalysis.Core.Models.NotAssessedElement> notAssessed = null;
            BrasaVan.StructuralAnalysis.Core.Session.AnalysisSessionCache cache = null;
            try
            {
                // An unsaved document has no path and uses the "Unsaved" key. LookupTrace applies
                // the same rule, so both methods read the same cached run.
                var path = _uidoc?.Document?.PathName;
                if (string.IsNullOrEmpty(path)) path = "Unsaved";
                // Any failure here leaves cache, traces and notAssessed null, and the rebuild
                // carries on as if no run were cached.
                cache = BrasaVan.StructuralAnalysis.Core.Session.AnalysisSessionCache.ForDocument(path);
                traces = cache?.CapacityTraces;
                notAssessed = cache?.NotAssessedElements;
            }
            catch { }

            // Preserve the selection across rebuilds (filter changes re-sort and would
            // otherwise reset the drill-in to the first row).
            var prevId = _selectedSafetyRow?.ElementId;
            // Cleared before the passes. prevId was captured above, so the selection can still be
            // found again after the rows are replaced.
            SafetyCheckRows.Clear();

            // Only ratios from 0 to 50 inclusive enter this pass; missing, negative or larger
            // values are dropped here. Highest ratio comes first, for example 1.30, 0.92, 0.41.
            foreach (var e in _currentElements
                .Where(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value >= 0 && e.CapacityRatio.Value <= 50)
                .OrderByDescending(e => e.CapacityRatio.Value))
            {
                var ratio = e.CapacityRatio.Value;
                var grade = ZoneGrades[BrasaVan.StructuralAnalysis.Core.Models.CapacityColorScale.BandIndex(ratio)];
                // "-" stays in these cells only when no trace dictionary exists at all. When
                // traces exist, any element without a trace is skipped further down.
                string demand = "-", capacity = "-";
                bool hasTrace = false, isNoDemand = false;
                BrasaVan.StructuralAnalysis.Core.Models.CapacityTrace t = null;
                // Traces are looked up by the element id. A hit supplies the demand and capacity
                // text, the no-demand flag and the trace used for the row tags.
                if (traces != null && traces.TryGetValue(e.ElementId, out var tr))
                {
                    t = tr;
                    demand = FormatTraceValue(tr.DemandValue, tr.DemandUnit, tr.DemandLabel);
                    capacity = FormatTraceValue(tr.CapacityValue, tr.CapacityUnit, tr.CapacityLabel);
                    hasTrace = true;
                    isNoDemand = tr.IsNoDemand;
                }
                // Case 7: a member with no design action is not capacity-checked (a pure web
                // stud takes nothing of its own; it stabilises the flange). The engine blanks
                // its ratio, so it normally leaves the sustainability vector and never reaches
                // this list. A demand-free run keeps the ratio instead, and the same stud would
                // show up here as "0% capacity, no load" -- a strength grade for something that
                // was never strength-checked. Omit it, carry on with the next row.
                if (isNoDemand) continue;
                // Without a trace a row drills into nothing, so it is not a professional
                // fact: omit it.
                if (traces != null && !hasTrace)
                {
                    continue;
                }

                // The colour and the text come from the same ratio. "F2" rounds to two decimals in
                // the current culture, so 0.8567 shows as "0.86".
                var hex = BrasaVan.StructuralAnalysis.Core.Models.CapacityColorScale.Hex(ratio);
                var ratioText = ratio.ToString("F2");

                // Name falls back to the category, then to "Element". RightSizingText is empty
                // when _rightSizingByUniqueId has no entry for the UniqueId; a null UniqueId is
                // looked up as the empty string.
                SafetyCheckRows.Add(new SafetyCheckRowItem
                {
                    Name = !string.IsNullOrEmpty(e.ElementName) ? e.ElementName : (e.Category ?? "Element"),
                    ElementId = e.ElementId,
                    Category = e.Category ?? "-",
                    DemandText = demand,
                    CapacityText = capacity,
                    CapacityRatio = ratio,
                    CapacityRatioText = ratioText,
                    ColorHex = hex,
                    UniqueId = e.UniqueId ?? string.Empty,
                    HasTrace = hasTrace,
                    IsNoDemand = isNoDemand,
                    Tags = BrasaVan.StructuralAnalysis.Core.Models.CalcNoteFormat.RowTags(t),
                    RightSizingText = _rightSizingByUniqueId.TryGetValue(e.UniqueId ?? string.Empty, out var rs)
                        ? RightSizingWording.Row(rs) : string.Empty,
                });
            }

            // `stability` is one per system and repeats on every row; it is a reading aid,
            // not a per-element fact.
            string stability = cache?.Stability?.Status;

            // Case 2: material gate. A member can be delivered with a sustainability result
            // (in _currentElements) while its capacity result is missing or unreliable
            // (UnassessedMaterial / not_estimable) - it was in neither existing list, so it
            // was silently dropped. CapacityResults and PlateCapacityResults carry those
            // same members. Case 7 (NoDemand) is NOT added - it never enters the
            // sustainability vector, so adding its row here would contradict it.
            var checkedRows = new List<(long el, double ratio, string rel, string reason, string gov)>();
            // Member and plate results are merged into one tuple list, so a single filter and
            // grouping handles both kinds.
            foreach (var r in cache?.CapacityResults?.Values ?? System.Linq.Enumerable.Empty<BrasaVan.StructuralAnalysis.Core.Models.MemberCapacityResult>())
                checkedRows.Add((r.RevitElementId, r.CombinedRatio, r.Reliability, r.ReliabilityReason, r.GoverningCheck));
            foreach (var r in cache?.PlateCapacityResults?.Values ?? System.Linq.Enumerable.Empty<BrasaVan.StructuralAnalysis.Core.Models.PlateCapacityResult>())
                checkedRows.Add((r.RevitElementId, r.CombinedRatio, r.Reliability, r.ReliabilityReason, r.GoverningCheck));
            // Keeps ids above 0 that are either material-gated or carry a non-null reliability
            // other than "reliable" while not governed by NoDemand. A null reliability or
            // "reliable" is dropped unless gated. Grouping keeps the highest-ratio entry per
            // element, so an id with both a member and a plate result yields one row.
            foreach (var r in checkedRows
                .Where(r => r.el > 0 && (r.gov == "UnassessedMaterial"
                                         || (r.rel is not null && r.rel != "reliable" && r.gov != "NoDemand")))
                .GroupBy(r => r.el)
                .Select(g => g.OrderByDescending(r => r.ratio).First())
                .OrderByDescending(r => r.ratio))
            {
                // An element already listed by the traced pass keeps that row, and its gated or
                // unreliable duplicate is skipped.
                if (SafetyCheckRows.Any(x => x.ElementId == r.el)) continue;
                BrasaVan.StructuralAnalysis.Core.Models.CapacityTrace t = null;
                var hasTrace = traces != null && traces.TryGetValue(r.el, out t);
                // The presented element supplies the name, category and UniqueId. Only when it is
                // absent is the Revit element fetched; a failed lookup leaves it null, so the row
                // falls back to "Element" and "-".
                var presented = _currentElements.FirstOrDefault(e => e.ElementId == r.el);
                Element revitElement = null;
                if (presented == null)
                { try { revitElement = _uidoc?.Document?.GetElement(ElementIdCompat.ToElementId(r.el)); } catch { } }
                // A gated row shows no ratio: NaN, empty text and a fixed neutral colour. Its
                // demand cell carries the reason from the "not checked" tag instead.
                var gated = r.gov == "UnassessedMaterial";
                var tags = BrasaVan.StructuralAnalysis.Core.Models.CalcNoteFormat.RowTags(hasTrace ? t : null, r.rel, r.reason, stability, r.gov);
                // Non-gated ratios use "F2" below 1000 and "G3" from 1000 up. For example, 1234.5
                // becomes "1.23E+03", which keeps extreme overloads narrow.
                SafetyCheckRows.Add(new SafetyCheckRowItem
                {
                    Name = string.IsNullOrEmpty(presented?.ElementName) ? (presented?.Category ?? revitElement?.Name ?? "Element") : presented.ElementName,
                    ElementId = r.el,
                    Category = presented?.Category ?? revitElement?.Category?.Name ?? "-",
                    DemandText = gated ? tags.FirstOrDefault(x => x.Label == "not checked")?.Reason ?? "-" : (hasTrace ? FormatTraceValue(t.DemandValue, t.DemandUnit, t.DemandLabel) : "-"),
                    CapacityText = !gated && hasTrace ? FormatTraceValue(t.CapacityValue, t.CapacityUnit, t.CapacityLabel) : "-",
                    CapacityRatio = gated ? double.NaN : r.ratio,   // "not checked", not "0%" (no demand)
                    CapacityRatioText = gated ? string.Empty : r.ratio.ToString(r.ratio < 1000 ? "F2" : "G3"),
                    ColorHex = gated ? "#94A3B8" : BrasaVan.StructuralAnalysis.Core.Models.CapacityColorScale.Hex(r.ratio),
                    UniqueId = presented?.UniqueId ?? string.Empty,
                    HasTrace = hasTrace,
                    Tags = tags,
                });
            }

            // A member that never entered the check has no result at all, so the loop
            // above could not have found it: it is present in Revit, and yet does not
            // exist as far as this panel was concerned.
            foreach (var a in notAssessed ?? new List<BrasaVan.StructuralAnalysis.Core.Models.NotAssessedElement>())
            {
                // Ids of 0 or below cannot be resolved to a Revit element and get no row.
                if (a.RevitElementId <= 0) continue;
                Element revitElement = null;
                // If the lookup fails or returns null, the name falls back by kind: "plate"
                // becomes "Floor or wall" and anything else becomes "Member".
                try { revitElement = _uidoc?.Document?.GetElement(ElementIdCompat.ToElementId(a.RevitElementId)); } catch { }
                SafetyCheckRows.Add(new SafetyCheckRowItem
                {
                    Name = revitElement?.Name ?? (a.Kind == "plate" ? "Floor or wall" : "Member"),
                    ElementId = a.RevitElementId,
                    Category = revitElement?.Category?.Name ?? "-",
                    DemandText = NotAssessedText(a.Reason),
                    CapacityText = "-",
                    CapacityRatio = double.NaN,   // "not checked", not "0%" (no demand)
                    CapacityRatioText = string.Empty,
                    ColorHex = "#94A3B8",
                    Tags = new List<BrasaVan.StructuralAnalysis.Core.Models.ResultTag>
                    {
                        new BrasaVan.StructuralAnalysis.Core.Models.ResultTag { Label = "not assessed", Tone = "neutral", Reason = NotAssessedText(a.Reason) }
                    },
                    UniqueId = a.SourceGuid ?? string.Empty,
                });
            }

            // Runs after all three passes, so categories that appear only on gated or not-assessed
            // rows still show in the picker.
            RebuildAvailableCategories();

            // Restore the prior selection if that element is still in the list.
            if (prevId.HasValue)
            {
                // The rows are new objects, so the selection is matched by element id. If that
                // element is gone, SelectedSafetyRow is not changed here.
                var restored = SafetyCheckRows.FirstOrDefault(r => r.ElementId == prevId.Value);
                if (restored != null) SelectedSafetyRow = restored;
            }

            // Refresh the open Calculation Details panel for the current re-run, or close it
            // if the selected element is no longer present.
            if (ActiveSidePanel == SidePanelMode.CalcDetails)
            {
                // The panel is reopened only when its element is still listed and has a trace.
                // Otherwise it is cleared and closed, so it never shows figures from a previous
                // run.
                var sel = SafetyCheckRows.FirstOrDefault(r => r.ElementId == _calcDetailsElementId);
                if (sel != null && sel.HasTrace)
                    OpenCalcDetails(sel);
                else
                {
                    CalcDetailsViewModel?.Clear();
                    ActiveSidePanel = SidePanelMode.None;
                }
            }
        }

        /// <summary>
        /// Why a member was not assessed, said in full sentences.
        /// </summary>
        private static string NotAssessedText(string reason) => reason switch
        {
            "too_narrow_to_mesh" => "Not assessed: too narrow for the analysis to model, so it was left out.",
            "no_support" => "Not assessed: not connected to anything that can carry it, so it was left out.",
            "foundation_not_checked" => "Not checked: serves as a support only.",
            _ => "Not assessed: left out of the analysis.",
        };

        /// <summary>
        /// Builds the demand and capacity cell text with two decimals. Examples: (12.345, "kN")
        /// gives "12.35 kN"; (240, "MPa") gives "σ = 240.00 MPa" and ignores the label; (0.5, "-",
        /// "k") gives "k = 0.50"; an empty unit and label give "0.50".
        /// </summary>
        private static string FormatTraceValue(double value, string unit, string label)
        {
            var num = value.ToString("F2");
            if (string.IsNullOrEmpty(unit) || unit == "-") return string.IsNullOrEmpty(label) ? num : $"{label} = {num}";
            if (unit == "MPa") return $"σ = {num} MPa";
            return $"{num} {unit}";
        }

        /// <summary>
        /// Populate <see cref="AvailableCategories"/> from the distinct categories present in
        /// the current rows (alphabetical, after the "All" entry) and fall back to All when
        /// the previously picked category no longer exists in the new run.
        /// </summary>
        private void RebuildAvailableCategories()
        {
            // Without the collection the method returns, and the category filter is left as it is.
            if (AvailableCategories == null) return;
            // Distinct and the sort both ignore case. When spellings differ only in case, the
            // first one met in row order is the one shown.
            var distinct = SafetyCheckRows
                .Select(r => r.Category ?? "-")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The All entry is always added first, so it stays at index 0 above the alphabetical
            // list.
            AvailableCategories.Clear();
            AvailableCategories.Add(AllCategoriesLabel);
            foreach (var c in distinct) AvailableCategories.Add(c);

            // Force the filter back to All so the user never gets stuck pointing at a
            // category that no longer exists.
            if (!AvailableCategories.Contains(_selectedCategory, StringComparer.OrdinalIgnoreCase))
                SelectedCategory = AllCategoriesLabel;
        }

        /// <summary>
        /// Fetch the capacity trace for this element from the analysis session cache.
        /// Null when no run is cached. Keyed by the document path.
        /// </summary>
        private BrasaVan.StructuralAnalysis.Core.Models.CapacityTrace LookupTrace(long elementId)
        {
            // Uses the same path-or-"Unsaved" key as RebuildSafetyCheckRows. Any exception is
            // logged as a warning and the method returns null, the same result as a missing trace.
            try
            {
                var path = _uidoc?.Document?.PathName;
                if (string.IsNullOrEmpty(path)) path = "Unsaved";
                var cache = BrasaVan.StructuralAnalysis.Core.Session.AnalysisSessionCache.ForDocument(path);
                if (cache?.CapacityTraces != null && cache.CapacityTraces.TryGetValue(elementId, out var t))
                    return t;
            }
            catch (Exception ex) { DalmeZa.DortaRex.Instance.Warn($"[Safety] Trace lookup failed for {elementId}: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// The three derived properties are computed from this flag and have no setters of their
        /// own, so their notifications are raised here. This setter does not save preferences.
        /// </summary>
        public bool UseAutoMode
        {
            get => _useAutoMode;
            set
            {
                if (_useAutoMode == value) return;
                _useAutoMode = value;
                OnPropertyChanged(nameof(UseAutoMode));
                OnPropertyChanged(nameof(ShowManualControls));
                OnPropertyChanged(nameof(ShowAutoControls));
                OnPropertyChanged(nameof(DatabaseModeLabel));
            }
        }

        public bool ShowManualControls => !UseAutoMode;

        public bool ShowAutoControls => UseAutoMode;

        public string DatabaseModeLabel => UseAutoMode ? "Automatic (API + Cache)" : "Manual (Excel Only)";

        /// <summary>
        /// On a change, the source info, the climate and the material source are updated in that
        /// order, then preferences are saved. A failed save is swallowed, so the region change
        /// still takes effect.
        /// </summary>
        public string SelectedRegion
        {
            get => _selectedRegion;
            set
            {
                if (_selectedRegion == value) return;
                _selectedRegion = value;
                OnPropertyChanged(nameof(SelectedRegion));
                UpdateDatabaseSourceInfo();
                UpdateClimateBasedOnRegion();
                AutoSwitchMaterialSource(value);
                try { _prefsService.Save(BuildPrefs()); } catch { }
            }
        }

        /// <summary>
        /// This setter has no equality check and always notifies, including DatabaseSourceShort,
        /// which is derived from this text.
        /// </summary>
        public string DatabaseSourceInfo
        {
            get => _databaseSourceInfo;
            set
            {
                _databaseSourceInfo = value;
                OnPropertyChanged(nameof(DatabaseSourceInfo));
                OnPropertyChanged(nameof(DatabaseSourceShort));
            }
        }

        public IReadOnlyList<string> DatasetChips
        {
            get => _datasetChips;
            private set
            {
                _datasetChips = value;
                OnPropertyChanged(nameof(DatasetChips));
            }
        }

        public IReadOnlyList<ManufacturerCountryGroup> ManufacturerGroups
        {
            get => _manufacturerGroups;
            private set
            {
                _manufacturerGroups = value;
                OnPropertyChanged(nameof(ManufacturerGroups));
            }
        }

        public string ManufacturerSummary
        {
            get => _manufacturerSummary;
            private set
            {
                _manufacturerSummary = value;
                OnPropertyChanged(nameof(ManufacturerSummary));
            }
        }

        public bool ShowManufacturers
        {
            get => _showManufacturers;
            set
            {
                _showManufacturers = value;
                OnPropertyChanged(nameof(ShowManufacturers));
                OnPropertyChanged(nameof(ManufacturersToggleText));
            }
        }

        public string ManufacturersToggleText => _showManufacturers ? "Hide" : "Show";

        public ICommand ToggleManufacturersCommand =>
            _toggleManufacturersCommand ??= new RelayCommand(_ => ShowManufacturers = !ShowManufacturers);

        /// <summary>
        /// The first match wins, checked in the order Ökobaudat, CO2data, EC3; the manufacturer
        /// suffix is added independently. For example, "EC3 + Manufacturer EPDs" gives "EC3 +
        /// manufacturer EPDs". Contains here is ordinal and case-sensitive.
        /// </summary>
        public string DatabaseSourceShort
        {
            get
            {
                string source;
                if (_databaseSourceInfo.Contains("Ökobaudat")) source = "Ökobaudat DE/AT/CH";
                else if (_databaseSourceInfo.Contains("CO2data")) source = "CO2data.fi Nordic";
                else if (_databaseSourceInfo.Contains("EC3")) source = "EC3";
                else source = "Material database";
                return source + (_databaseSourceInfo.Contains("Manufacturer EPDs") ? " + manufacturer EPDs" : "");
            }
        }

        public ObservableCollection<string> AvailableRegions { get; private set; }

        /// <summary>
        /// Values not in AvailableModelLanguages are ignored silently, so the selection always
        /// stays one of the offered entries.
        /// </summary>
        public string SelectedModelLanguage
        {
            get => _selectedModelLanguage;
            set
            {
                if (_selectedModelLanguage == value || !AvailableModelLanguages.Contains(value)) return;
                _selectedModelLanguage = value;
                OnPropertyChanged(nameof(SelectedModelLanguage));
                try { _prefsService.Save(BuildPrefs()); } catch { }
            }
        }

        /// <summary>
        /// When no tuple matches, FirstOrDefault returns the default tuple, so the code is the
        /// default of the second item, which is null for a string.
        /// </summary>
        private string ModelLanguageCode => ModelLanguages.FirstOrDefault(l => l.Item1 == _selectedModelLanguage).Item2;

        /// <summary>
        /// Pushes the flag to the live handler before saving, so the handler's state changes even
        /// if saving fails.
        /// </summary>
        public bool IsLiveModeEnabled
        {
            get => _isLiveModeEnabled;
            set
            {
                if (_isLiveModeEnabled == value) return;
                _isLiveModeEnabled = value;
                OnPropertyChanged(nameof(IsLiveModeEnabled));
                ApplyLiveModeToHandler();
                PersistPreferences();
            }
        }

        /// <summary>
        /// When no handler exists only the field changes. The callback is set again each time and
        /// skips while IsCalculating is true, so model edits during a run do not start a second
        /// one. CalculateAsync is not awaited.
        /// </summary>
        private void ApplyLiveModeToHandler()
        {
            var handler = BrasaVan.Revit.App.LiveSSDHandler;
            if (handler == null) return;
            handler.RecalculateCallback = () =>
            {
                if (IsCalculating) return;
                CalculateAsync();
            };
            handler.IsLiveModeEnabled = _isLiveModeEnabled;
        }

        /// <summary>
        /// Save failures are swallowed, so toggling a setting never throws into the UI.
        /// </summary>
        private void PersistPreferences()
        {
            try { _prefsService.Save(BuildPrefs()); } catch { }
        }

        /// <summary>
        /// Currencies are compared by code, so a different object with the same code is a no-op,
        /// and so is null to null. SetCurrencyAsync is not awaited; the formatted figures refresh
        /// later through OnCurrencyProviderChanged.
        /// </summary>
        public CurrencyInfo SelectedCurrency
        {
            get => _selectedCurrency;
            set
            {
                if (_selectedCurrency?.Code == value?.Code) return;
                _selectedCurrency = value;
                OnPropertyChanged(nameof(SelectedCurrency));
                OnPropertyChanged(nameof(CurrencySymbol));
                if (value != null)
                    CurrencyProvider.Instance.SetCurrencyAsync(value.Code);
            }
        }

        public string CurrencySymbol => _selectedCurrency?.Symbol ?? CurrencyProvider.Instance.Symbol;

        /// <summary>
        /// Converts from the provider's base currency and prefixes the symbol with no space. With
        /// symbol "$" and a converted value of 1234.6, "N0" gives "$1,235" under an en-US culture.
        /// </summary>
        internal static string FormatCurrency(double eurValue, string numberFormat = "N0")
        {
            var provider = CurrencyProvider.Instance;
            var converted = provider.ConvertFromBase(eurValue);
            return provider.Symbol + converted.ToString(numberFormat, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Only Symbol, ExchangeRate, Current and Format trigger a refresh. The formatted strings
        /// are re-announced by name, and the pie chart and breakdown are refreshed only when a
        /// result exists.
        /// </summary>
        private void OnCurrencyProviderChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Symbol" && e.PropertyName != "ExchangeRate" && e.PropertyName != "Current" && e.PropertyName != "Format") return;
            OnPropertyChanged("RssdScoreFormatted");
            OnPropertyChanged("MaterialCostFormatted");
            OnPropertyChanged("CarbonCostFormatted");
            OnPropertyChanged("TotalCostFormatted");
            OnPropertyChanged("MaterialCostPerM2Formatted");
            OnPropertyChanged("CarbonCostPerM2Formatted");
            OnPropertyChanged("EnergyCostPerM2Formatted");
            OnPropertyChanged("OperationalCostFormatted");
            OnPropertyChanged("LifecycleCostFormatted");
            OnPropertyChanged("HeatingCostFormatted");
            OnPropertyChanged("CoolingCostFormatted");
            OnPropertyChanged("StructuralEfficiencyPenaltyFormatted");
            OnPropertyChanged("StructuralEfficiencyPenaltyPerM2Formatted");
            OnPropertyChanged(nameof(CurrencySymbol));
            if (_currentResult != null)
            {
                UpdatePieChart(_currentResult);
                foreach (var item in CategoryBreakdown) item.RefreshCurrencyFormatted();
            }
        }

        public ObservableCollection<SnapshotBarItem> ComparisonBarChartData { get; private set; }

        /// <summary>
        /// On hover the hovered snapshot is shown; on leave (null) the view falls back to the
        /// selected snapshot. If neither exists, the detail view is left untouched.
        /// </summary>
        public SnapshotBarItem HoveredSnapshot
        {
            get => _hoveredSnapshot;
            set
            {
                if (_hoveredSnapshot == value) return;
                _hoveredSnapshot = value;
                OnPropertyChanged(nameof(HoveredSnapshot));
                if (value != null)
                    UpdateComparisonDetailView(value);
                else if (_selectedSnapshot != null)
                    UpdateComparisonDetailView(_selectedSnapshot);
            }
        }

        /// <summary>
        /// Bars, the detail view and the delta are recomputed only when chart data exists;
        /// otherwise only the index is stored.
        /// </summary>
        public int SelectedComparisonMetricIndex
        {
            get => _selectedComparisonMetricIndex;
            set
            {
                if (_selectedComparisonMetricIndex == value) return;
                _selectedComparisonMetricIndex = value;
                OnPropertyChanged(nameof(SelectedComparisonMetricIndex));
                if (ComparisonBarChartData != null && ComparisonBarChartData.Any())
                {
                    UpdateComparisonBarsForMetric(value);
                    UpdateComparisonDetailView(HoveredSnapshot ?? SelectedSnapshot);
                    RefreshComparisonDelta(HoveredSnapshot ?? SelectedSnapshot);
                }
            }
        }

        public ComparisonResult ComparisonResult
        {
            get => _comparisonResult;
            set
            {
                if (_comparisonResult == value) return;
                _comparisonResult = value;
                OnPropertyChanged(nameof(ComparisonResult));
                OnPropertyChanged(nameof(ShowComparison));
            }
        }

        public bool ShowComparison => ComparisonResult != null;

        public ObservableCollection<CategoryComparisonItem> ComparisonCostChartData { get; private set; }

        /// <summary>
        /// This setter has no equality check, so setting the same index again still re-highlights
        /// the baseline and recomputes the delta.
        /// </summary>
        public int BaselineBarIndex
        {
            get => _baselineBarIndex;
            set
            {
                _baselineBarIndex = value;
                OnPropertyChanged(nameof(BaselineBarIndex));
                RefreshBaselineHighlight();
                RefreshComparisonDelta(HoveredSnapshot ?? SelectedSnapshot);
            }
        }

        public ICommand SetBaselineCommand { get; private set; }

        public string ComparisonBaselineName
        {
            get => _comparisonBaselineName;
            private set
            {
                _comparisonBaselineName = value;
                OnPropertyChanged(nameof(ComparisonBaselineName));
            }
        }

        public string ComparisonSelectedName
        {
            get => _comparisonSelectedName;
            private set
            {
                _comparisonSelectedName = value;
                OnPropertyChanged(nameof(ComparisonSelectedName));
            }
        }

        public string ComparisonDeltaCarbonFormatted
        {
            get => _comparisonDeltaCarbonFormatted;
            private set
            {
                _comparisonDeltaCarbonFormatted = value;
                OnPropertyChanged(nameof(ComparisonDeltaCarbonFormatted));
            }
        }

        public string ComparisonDeltaCarbonColor
        {
            get => _comparisonDeltaCarbonColor;
            private set
            {
                _comparisonDeltaCarbonColor = value;
                OnPropertyChanged(nameof(ComparisonDeltaCarbonColor));
            }
        }

        public string ComparisonDeltaMaterialCostFormatted
        {
            get => _comparisonDeltaMaterialCostFormatted;
            private set
            {
                _comparisonDeltaMaterialCostFormatted = value;
                OnPropertyChanged(nameof(ComparisonDeltaMaterialCostFormatted));
            }
        }

        public string ComparisonDeltaMaterialCostColor
        {
            get => _comparisonDeltaMaterialCostColor;
            private set
            {
                _comparisonDeltaMaterialCostColor = value;
                OnPropertyChanged(nameof(ComparisonDeltaMaterialCostColor));
            }
        }

        public string ComparisonDeltaSsdFormatted
        {
            get => _comparisonDeltaSsdFormatted;
            private set
            {
                _comparisonDeltaSsdFormatted = value;
                OnPropertyChanged(nameof(ComparisonDeltaSsdFormatted));
            }
        }

        public string ComparisonDeltaSsdColor
        {
            get => _comparisonDeltaSsdColor;
            private set
            {
                _comparisonDeltaSsdColor = value;
                OnPropertyChanged(nameof(ComparisonDeltaSsdColor));
            }
        }

        public bool HasComparisonDelta
        {
            get => _hasComparisonDelta;
            private set
            {
                _hasComparisonDelta = value;
                OnPropertyChanged(nameof(HasComparisonDelta));
            }
        }

        /// <summary>
        /// Changes of 0.01 or less are ignored; for example, 50.00 to 50.005 raises nothing. The
        /// text property is notified too, so the box shows the stored value.
        /// </summary>
        public double CarbonPrice
        {
            get => _carbonPrice;
            set
            {
                if (Math.Abs(_carbonPrice - value) > 0.01)
                {
                    _carbonPrice = value;
                    OnPropertyChanged(nameof(CarbonPrice));
                    OnPropertyChanged(nameof(CarbonPriceText));
                }
            }
        }

        /// <summary>
        /// Parsing and display both use the invariant culture: "1,250.50" parses to 1250.5 and
        /// shows as "1,250.50". Text that does not parse leaves the price unchanged.
        /// </summary>
        public string CarbonPriceText
        {
            get => _carbonPrice.ToString("N2", CultureInfo.InvariantCulture);
            set
            {
                if (double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                    CarbonPrice = parsed;
            }
        }

        /// <summary>
        /// This setter does not validate the value; only BuildingLifetimeYearsText rejects values
        /// of zero or below.
        /// </summary>
        public int BuildingLifetimeYears
        {
            get => _buildingLifetimeYears;
            set
            {
                if (_buildingLifetimeYears == value) return;
                _buildingLifetimeYears = value;
                OnPropertyChanged(nameof(BuildingLifetimeYears));
                OnPropertyChanged(nameof(BuildingLifetimeYearsText));
                OnPropertyChanged(nameof(StudyPeriodFormatted));
            }
        }

        public string BuildingLifetimeYearsText
        {
            get => _buildingLifetimeYears.ToString(CultureInfo.InvariantCulture);
            set
            {
                // Text such as "0", "-5" or "abc" is ignored, and the previous lifetime stays.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
                    BuildingLifetimeYears = parsed;
            }
        }

        /// <summary>
        /// For example, a lifetime of 50 shows as "50 years". It is notified from the
        /// BuildingLifetimeYears setter.
        /// </summary>
        public string StudyPeriodFormatted => $"{BuildingLifetimeYears} years";
    }
}
