/*
 * Builds the dashboard's scenario comparison, manages material price sources and feeds, and
 * exports reports. A finished analysis is turned into an SSDResult by ExtractSSDResultFromUnified,
 * and BuildComparisonSnapshot turns a result or an optimisation snapshot into a ComparisonSnapshot
 * of metrics and category breakdown. Several of these builders read the shared _currentUnified
 * response before falling back to values on the result, so they should run while that field still
 * holds the matching analysis. RefreshBaselineHighlight and RefreshComparisonDelta both read
 * ComparisonBarChartData and _baselineBarIndex to mark the baseline bar and report percentage
 * changes against it. The material-source methods pick a regional source, switch the cost service
 * to it and refresh prices from the engine client's feeds.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrasaVan.Revit.Events;
using BrasaVan.Revit.Services;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.WPF.Services;
using BrasaVan.Sustainability.Services;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using DalmeZa;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for the main analysis dashboard.
    /// Handles analysis triggering, SSD display, and optimization control.
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Formats a comparison-trend metric value. Index 1 (total CO2e) is stored in kgCO2e
        /// and is re-scaled to tonnes above 1000 kg; index 5 is energy, index 7 is kgCO2e,
        /// all other metrics are formatted as currency.
        /// </summary>
        private static string FormatCategoryMetric(double value, int metricIndex)
        {
            // Worked example: metric 1 with 2500 gives "2.5 tCO₂e", and with 850 gives "850
            // kgCO₂e"; metric 7 is never re-scaled, so 2500 stays "2,500 kgCO₂e".
            return metricIndex switch
            {
                1 => value >= 1000 ? $"{value / 1000:N1} tCO\u2082e" : $"{value:N0} kgCO\u2082e",
                5 => $"{value:N0} kWh/yr",
                7 => $"{value:N0} kgCO\u2082e",
                _ => FormatCurrency(value, "N0")
            };
        }

        private void RefreshBaselineHighlight()
        {
            // Clears every bar's flag except the one at _baselineBarIndex, so at most one bar is
            // marked; an index past the end leaves no bar marked.
            if (ComparisonBarChartData == null) return;
            for (int i = 0; i < ComparisonBarChartData.Count; i++)
                ComparisonBarChartData[i].IsBaseline = i == _baselineBarIndex;
        }

        private void RefreshComparisonDelta(SnapshotBarItem? selectedItem)
        {
            // A delta needs at least two bars, a selection and a baseline index inside the list;
            // any other state hides the delta panel instead of showing stale figures.
            if (ComparisonBarChartData == null ||
                ComparisonBarChartData.Count < 2 ||
                selectedItem == null ||
                _baselineBarIndex >= ComparisonBarChartData.Count)
            {
                HasComparisonDelta = false;
                return;
            }

            var baseline = ComparisonBarChartData[_baselineBarIndex];
            // Bars are compared by reference, so selecting the baseline bar itself hides the delta
            // rather than showing 0%.
            if (ReferenceEquals(selectedItem, baseline))
            {
                HasComparisonDelta = false;
                return;
            }

            ComparisonBaselineName = baseline.Name;
            ComparisonSelectedName = selectedItem.Name;

            if (baseline.TotalCarbon > 0)
            {
                // Worked example: baseline 200 kg and selected 230 kg give (230 − 200) / 200 × 100
                // = +15.0%. Only "+" is added by hand because N1 formatting already prints the
                // minus sign for decreases, and an equal value shows "0.0%" with no sign.
                var pct = (selectedItem.TotalCarbon - baseline.TotalCarbon) / baseline.TotalCarbon * 100.0;
                var sign = pct > 0 ? "+" : "";
                ComparisonDeltaCarbonFormatted = $"{sign}{pct:N1}%  embodied carbon";
                // Increases get one color and decreases or no change get another, so a lower value
                // reads as the better outcome.
                ComparisonDeltaCarbonColor = pct > 0 ? "#D97706" : "#2D9A63";
            }
            else
            {
                // A zero or negative baseline would make the percentage divide by zero or flip
                // sign, so a dash and a neutral color are shown instead.
                ComparisonDeltaCarbonFormatted = "-";
                ComparisonDeltaCarbonColor = "#64748B";
            }

            // Same percentage rule as carbon, applied to material cost.
            if (baseline.MaterialCost > 0)
            {
                var pct = (selectedItem.MaterialCost - baseline.MaterialCost) / baseline.MaterialCost * 100.0;
                var sign = pct > 0 ? "+" : "";
                ComparisonDeltaMaterialCostFormatted = $"{sign}{pct:N1}%  material cost";
                ComparisonDeltaMaterialCostColor = pct > 0 ? "#D97706" : "#2D9A63";
            }
            else
            {
                ComparisonDeltaMaterialCostFormatted = "-";
                ComparisonDeltaMaterialCostColor = "#64748B";
            }

            // Same percentage rule again, applied to the SSD score.
            if (baseline.SsdScore > 0)
            {
                var pct = (selectedItem.SsdScore - baseline.SsdScore) / baseline.SsdScore * 100.0;
                var sign = pct > 0 ? "+" : "";
                ComparisonDeltaSsdFormatted = $"{sign}{pct:N1}%  SSD score (€/m²)";
                ComparisonDeltaSsdColor = pct > 0 ? "#D97706" : "#2D9A63";
            }
            else
            {
                ComparisonDeltaSsdFormatted = "-";
                ComparisonDeltaSsdColor = "#64748B";
            }

            // Set last, after all names and texts are filled, so the panel turns visible only with
            // a complete set of values.
            HasComparisonDelta = true;
        }

        private ComparisonSnapshot BuildComparisonSnapshot(BrasaVan.Sustainability.Contracts.Domain.SSDResult result)
        {
            // The metrics and breakdown are derived from the live result, while the overload below
            // reuses the figures already stored in an optimisation snapshot.
            return new ComparisonSnapshot
            {
                Metrics = BuildMetricsFromResult(result),
                Breakdown = BuildBreakdownFromResult(result)
            };
        }

        private ComparisonSnapshot BuildComparisonSnapshot(BrasaVan.Sustainability.Contracts.Domain.OptSnapshot snapshot)
        {
            return new ComparisonSnapshot
            {
                Metrics = snapshot.Metrics,
                Breakdown = snapshot.Breakdown
            };
        }

        private BrasaVan.Sustainability.Contracts.Domain.MetricsModel BuildMetricsFromResult(BrasaVan.Sustainability.Contracts.Domain.SSDResult result)
        {
            // Each metric takes the current unified response's value when there is one and the
            // result's value otherwise. That means it is only consistent when _currentUnified
            // belongs to the same analysis as result. Volume and element count always come from
            // the result.
            var unified = _currentUnified;
            var summary = unified?.Sustainability?.Summary;
            var sustainability = unified?.Sustainability;
            return new BrasaVan.Sustainability.Contracts.Domain.MetricsModel
            {
                TotalCost = summary?.TotalCostEur ?? result.TotalLifecycleCost,
                MaterialCost = summary?.TotalMaterialCostEur ?? result.MaterialCost,
                TotalCarbon = summary?.TotalCarbonKgCo2eq ?? result.TotalCarbon,
                TotalCarbonCost = summary?.TotalCarbonCostEur ?? result.TotalCarbonCost,
                TotalOperationalEnergy = summary?.TotalEnergyConsumptionKwh ?? result.TotalOperationalEnergy,
                TotalOperationalCost = summary?.TotalEnergyCostEur ?? result.TotalOperationalCost,
                HeatingEnergy = summary?.HeatingEnergyKwhYr ?? result.HeatingEnergy,
                CoolingEnergy = summary?.CoolingEnergyKwhYr ?? result.CoolingEnergy,
                HeatingCost = summary?.HeatingCostEur ?? result.HeatingCost,
                CoolingCost = summary?.CoolingCostEur ?? result.CoolingCost,
                GrossFloorArea = sustainability?.GrossFloorAreaM2 ?? result.GrossFloorArea,
                TotalVolume = result.TotalVolume,
                TotalElements = result.TotalElements,
                R_SSD = sustainability?.RSsdEurPerM2 ?? result.R_SSD,
                R_SSD_Rating = sustainability?.Rating ?? ComputeRating(sustainability?.RSsdEurPerM2 ?? result.R_SSD)
            };
        }

        /// <summary>
        /// Returns null, after logging a warning, when the response or its Sustainability section
        /// is missing; callers must handle null as "no usable analysis".
        /// </summary>
        private BrasaVan.Sustainability.Contracts.Domain.SSDResult? ExtractSSDResultFromUnified(UnifiedAnalysisResponse? unified)
        {
            if (unified == null)
            {
                DortaRex.Instance.Warn("ExtractSSDResultFromUnified: unified response is null - API call may have failed");
                _logger.LogWarning("ExtractSSDResultFromUnified: unified response is null");
                return null;
            }
            if (unified.Sustainability == null)
            {
                DortaRex.Instance.Warn(
                    $"ExtractSSDResultFromUnified: Sustainability section is null - Success={unified.Success}, Elements={unified.Elements?.Count ?? 0}, CalculationDate={unified.CalculationDate}");
                _logger.LogWarning(
                    $"ExtractSSDResultFromUnified: Sustainability section missing from API response (Elements={unified.Elements?.Count ?? 0})");
                return null;
            }

            var sustainability = unified.Sustainability;
            var summary = sustainability.Summary;
            // Elements are read without a null check from here on, so the response is expected to
            // carry an element list whenever Sustainability is present.
            var totalVolume = unified.Elements.Sum(e => e.VolumeM3);
            // A non-positive GFA is substituted with 1 m² so the per-m² metrics never divide by zero.
            var gfa = sustainability.GrossFloorAreaM2 > 0 ? sustainability.GrossFloorAreaM2 : 1.0;

            // Missing summary values default to 0 rather than null, so the result always has
            // numbers to display.
            var materialCost = summary?.TotalMaterialCostEur ?? 0;
            var carbonCost = summary?.TotalCarbonCostEur ?? 0;
            var energyCost = summary?.TotalEnergyCostEur ?? 0;

            // Elements with no category are grouped under the empty string, so they match only a
            // breakdown entry with an empty key.
            var elemsByCategory = unified.Elements
                .GroupBy(e => e.Category ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.ToList());

            var result = new BrasaVan.Sustainability.Contracts.Domain.SSDResult
            {
                CalculationDate = unified.CalculationDate,
                TotalElements = unified.Elements.Count,
                TotalCarbon = summary?.TotalCarbonKgCo2eq ?? 0,
                CarbonTax = 0,
                MaterialCost = materialCost,
                TotalCarbonCost = carbonCost,
                TotalCost = materialCost + carbonCost,
                TotalVolume = totalVolume,
                TotalOperationalEnergy = summary?.TotalEnergyConsumptionKwh ?? 0,
                TotalOperationalCost = summary?.TotalEnergyCostEur ?? 0,
                TotalLifecycleCost = summary?.TotalCostEur ?? 0,
                HeatingEnergy = summary?.HeatingEnergyKwhYr ?? 0,
                CoolingEnergy = summary?.CoolingEnergyKwhYr ?? 0,
                HeatingCost = summary?.HeatingCostEur ?? 0,
                CoolingCost = summary?.CoolingCostEur ?? 0,
                GrossFloorArea = sustainability.GrossFloorAreaM2,
                R_SSD = sustainability.RSsdEurPerM2,
                MaterialCostPerM2 = materialCost / gfa,
                CarbonCostPerM2 = carbonCost / gfa,
                EnergyCostPerM2 = energyCost / gfa,
                // Without a per-member ratio, the structural section's whole-model utilization is used;
                // proxy values outside (0, 50] are discarded.
                AverageCapacityRatio = sustainability.AverageCapacityRatio ?? (unified.Structural?.AverageMemberCapacityRatio is { } proxyRatio && proxyRatio > 0 && proxyRatio <= 50 ? proxyRatio : (double?)null),
                StructuralEfficiencyPenalty = sustainability.StructuralEfficiencyPenaltyEur,
                StructuralEfficiencyPenaltyPercent = sustainability.StructuralEfficiencyPenaltyPercent,
                RightSizing = sustainability.RightSizing,
                CategoryBreakdown = sustainability.CategoryBreakdown.Select(kvp =>
                    new BrasaVan.Sustainability.Contracts.Domain.CategoryBreakdown
                    {
                        Category = kvp.Key,
                        ElementCount = elemsByCategory.TryGetValue(kvp.Key, out var ecNull) ? ecNull.Count : 0,
                        TotalVolume = elemsByCategory.TryGetValue(kvp.Key, out var ecNull2) ? ecNull2.Sum(e => e.VolumeM3) : 0,
                        TotalCarbon = kvp.Value.CarbonKgCo2eq,
                        MaterialCost = kvp.Value.MaterialCostEur,
                        TotalCarbonCost = kvp.Value.CarbonCostEur,
                        TotalCost = kvp.Value.MaterialCostEur + kvp.Value.CarbonCostEur + kvp.Value.EnergyCostEur,
                        AverageConfidence = 0.0,
                        OperationalEnergyCost = kvp.Value.EnergyCostEur,
                        OperationalEnergy = kvp.Value.OperationalEnergyKwhYr
                    }).ToList()
            };

            return result;
        }

        private BrasaVan.Sustainability.Contracts.Domain.BreakdownModel BuildBreakdownFromResult(BrasaVan.Sustainability.Contracts.Domain.SSDResult result)
        {
            var breakdown = new BrasaVan.Sustainability.Contracts.Domain.BreakdownModel();
            // Category figures come from the current unified response when present; otherwise they
            // are rebuilt from the result's own breakdown. Duplicate category names in the result
            // would make ToDictionary throw in that branch.
            var canonical = _currentUnified?.Sustainability?.CategoryBreakdown
                ?? result.CategoryBreakdown.ToDictionary(
                    c => c.Category,
                    c => new BrasaVan.Sustainability.Contracts.Api.V1.CategoryBreakdownDto
                    {
                        MaterialCostEur = c.MaterialCost,
                        CarbonKgCo2eq = c.TotalCarbon,
                        CarbonCostEur = c.TotalCarbonCost,
                        EnergyCostEur = c.OperationalEnergyCost,
                        OperationalEnergyKwhYr = c.OperationalEnergy
                    });
            // Output follows the order of the result's categories. A category that is missing from
            // the canonical source is skipped entirely, so it appears neither in CostByCategory
            // nor in the item list.
            foreach (var cat in result.CategoryBreakdown)
            {
                if (!canonical.TryGetValue(cat.Category, out var dto))
                    continue;
                // CostByCategory holds material cost only, while each item's TotalCost adds carbon
                // and energy cost.
                breakdown.CostByCategory[cat.Category] = dto.MaterialCostEur;
                breakdown.CategoryBreakdowns.Add(new BrasaVan.Sustainability.Contracts.Domain.CategoryBreakdownItem
                {
                    Category = cat.Category,
                    ElementCount = cat.ElementCount,
                    MaterialCost = dto.MaterialCostEur,
                    TotalCarbon = dto.CarbonKgCo2eq,
                    TotalCarbonCost = dto.CarbonCostEur,
                    TotalCost = dto.MaterialCostEur + dto.CarbonCostEur + dto.EnergyCostEur,
                    OperationalEnergy = dto.OperationalEnergyKwhYr,
                    OperationalEnergyCost = dto.EnergyCostEur,
                    AverageConfidence = cat.AverageConfidence
                });
            }
            return breakdown;
        }

        /// <summary>
        /// Extracts rating letter from a SnapshotBarItem's metrics or result data.
        /// Prefers the canonical <c>MetricsModel.R_SSD_Rating</c> for snapshots; falls back
        /// to the structured <c>SSDResult.GetRating()</c> for live-analysis bars.
        /// Returns "" if unavailable.
        /// </summary>
        private static string RatingLetterFor(SnapshotBarItem b)
        {
            // Snapshot metrics win over the live result; if both are absent, raw is null and the
            // check below returns "".
            var raw = b.SnapshotData?.Metrics?.R_SSD_Rating ?? b.ResultData?.GetRating();
            if (string.IsNullOrWhiteSpace(raw) || raw == "N/A") return "";
            // Keeps the text before the first " - ". For example, "B - Good" gives "B" and a plain
            // "A" stays "A"; a separator at index 0 is ignored and the whole trimmed text is
            // returned.
            var idx = raw.IndexOf(" - ", StringComparison.Ordinal);
            return idx > 0 ? raw.Substring(0, idx).Trim() : raw.Trim();
        }


        private async void ExportComparisonReport()
        {
            // The export needs the selected bar's result data; without it the user is told and
            // nothing else runs.
            if (SelectedSnapshot?.ResultData == null)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Export Report", "No analysis result available for the selected comparison.");
                return;
            }

            if (_progressWindow != null)
                OnPropertyChanged(nameof(CanExportReport));

            // The catch keeps any export failure from escaping this async void handler and shows
            // it to the user instead.
            try
            {
                await ExportReportInlineAsync();
            }
            catch (Exception ex)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Export Report Error", $"Failed: {ex.Message}");
            }
        }

        private void PickReportLogo()
        {
            DortaRex.Instance.Info("User clicked PICK REPORT LOGO");
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Title = "Select client logo for cover page"
            };
            // The path changes only when the dialog returns true; cancelling keeps the previous
            // logo.
            if (BrasaVan.WPF.Services.FileDialogHost.ShowOnTop(dialog) == true)
                ReportLogoPath = dialog.FileName;
        }

        /// <summary>
        /// Inline export path: tries API server-side PDF first, falls back to PuppeteerSharp, then HTML.
        /// </summary>
        private async Task ExportReportInlineAsync()
        {
            DortaRex.Instance.Info("User clicked EXPORT REPORT");
            // Logs the click and delegates all export work to ExportPdfReportAsync.
            await ExportPdfReportAsync();
        }

        private void InitializeMaterialSources()
        {
            // Builds the fixed list of regional sources the selector can offer, then selects the
            // "IS" entry by default.
            AvailableMaterialSources = new ObservableCollection<MaterialSourceItem>
            {
                new MaterialSourceItem
                {
                    RegionCode = "IS",
                    RegionName = "Iceland",
                    Source = "husa.is / byko.is",
                    Version = "v1.0_2026-06"
                },
                new MaterialSourceItem
                {
                    RegionCode = "DE",
                    RegionName = "Germany",
                    Source = "BKI 2025",
                    Version = "v1.0_2026-06"
                }
            };
            SelectedMaterialSource = AvailableMaterialSources.FirstOrDefault(s => s.RegionCode == "IS");
        }

        private void UpdateMaterialSourceInfo()
        {
            // With no selection the previous info text is kept rather than cleared.
            if (SelectedMaterialSource != null)
            {
                MaterialSourceInfo = $"{SelectedMaterialSource.RegionName} ({SelectedMaterialSource.Source}) - {SelectedMaterialSource.Version}";
            }
        }

        private void ApplyMaterialSource()
        {
            if (_selectedMaterialSource == null) return;
            try
            {
                // The region is switched first so that LoadCostEntries reads the new region's
                // entries. If the switch throws, the info text and the entries are left unchanged
                // and the error is logged and shown.
                _costService.SwitchRegion(_selectedMaterialSource.RegionCode);
                MaterialSourceInfo = $"{_selectedMaterialSource.RegionName} ({_selectedMaterialSource.Source}) - {_selectedMaterialSource.Version}";
                LoadCostEntries();
                _logger.LogInfo("Material source switched to: " + _selectedMaterialSource.RegionName);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to apply material source", ex);
                TaskDialog.Show("Error", "Failed to switch material source: " + ex.Message);
            }
        }

        private static string PriceFeedReference(SustainabilityEngineClient.CostFeedEntry entry)
        {
            // Worked example: an empty Source and a SampleSize of 12 give "Price feed: vendor
            // price list, median of 12 listed product(s)". The read date is appended only when
            // SourceScrapedAtUtc is not the default DateTime.
            var vendor = string.IsNullOrWhiteSpace(entry.Source) ? "vendor" : entry.Source;
            var basis = entry.SampleSize > 0
                ? $"median of {entry.SampleSize} listed product(s)"
                : "median of its listed products";
            var date = entry.SourceScrapedAtUtc != default
                ? $", read {entry.SourceScrapedAtUtc:yyyy-MM-dd}"
                : string.Empty;
            return $"Price feed: {vendor} price list, {basis}{date}.";
        }

        private async Task LoadPriceFeedAsync()
        {
            DortaRex.Instance.Info("User clicked REFRESH PRICE FEED");
            // The loading flag blocks a second refresh while one is running, and the finally block
            // always clears it, even after a failure.
            if (_isPriceFeedLoading) return;
            IsPriceFeedLoading = true;
            try
            {
                // With no material source selected, prices are requested for "IS".
                var region = _selectedMaterialSource?.RegionCode ?? "IS";

                // Pull per-class prices from every available feed and apply them.
                var composite = await _sustainabilityEngineClient.GetCompositeCostsAsync(region);
                // A null or empty composite result sends control to the single-source branch
                // instead of applying an empty price set.
                if (composite != null && composite.Count > 0)
                {
                    // Prices, sources and references use the same keys with case-insensitive
                    // lookup. Keys that differ only in case would make ToDictionary throw, which
                    // lands in the "Feed error" path.
                    var prices = composite.ToDictionary(
                        kv => kv.Key, kv => kv.Value.UnitCostEurM3, StringComparer.OrdinalIgnoreCase);
                    var sources = composite.ToDictionary(
                        kv => kv.Key, kv => kv.Value.Source ?? "?", StringComparer.OrdinalIgnoreCase);
                    var references = composite.ToDictionary(
                        kv => kv.Key, kv => PriceFeedReference(kv.Value), StringComparer.OrdinalIgnoreCase);
                    _costService.ApplyPriceFeedDataWithSources(prices, sources, _useAutoPricingMode, references);
                    // Counts classes per source for the badge; for example, two classes from
                    // source a and one from source b gives "a:2, b:1".
                    var sourceCounts = composite
                        .GroupBy(kv => kv.Value.Source ?? "?")
                        .Select(g => $"{g.Key}:{g.Count()}")
                        .ToList();
                    // The backing field is set directly, so a single PriceFeedBadgeText
                    // notification is raised after either branch finishes.
                    _priceFeedBadgeText = _useAutoPricingMode
                        ? $"{prices.Count} prices (live) - {string.Join(", ", sourceCounts)}"
                        : $"{prices.Count} prices (paused) - {string.Join(", ", sourceCounts)}";
                    _logger.LogInfo($"Composite price feed loaded: {prices.Count} classes for {region} (sources: {string.Join(",", sourceCounts)})");
                }
                else
                {
                    // Fall back to a single source for this region.
                    var prices = await _sustainabilityEngineClient.GetRegionalCostsAsync(region, "bmvalla");
                    if (prices != null && prices.Count > 0)
                    {
                        _costService.ApplyPriceFeedData(prices, _useAutoPricingMode);
                        _priceFeedBadgeText = $"{prices.Count} prices (paused) - bmvalla";
                    }
                    else
                    {
                        _priceFeedBadgeText = "No data";
                    }
                }
                OnPropertyChanged(nameof(PriceFeedBadgeText));
            }
            catch (Exception ex)
            {
                // On any exception the badge shows "Feed error" and the change is raised here,
                // because the notification in the try block was skipped.
                _priceFeedBadgeText = "Feed error";
                _logger.LogError("Price feed fetch failed", ex);
                DortaRex.Instance.Error("Price feed fetch failed", ex);
                OnPropertyChanged(nameof(PriceFeedBadgeText));
            }
            finally
            {
                IsPriceFeedLoading = false;
            }
        }

        private void AutoSwitchMaterialSource(string regionCode)
        {
            // Null or empty codes are ignored, and a code that matches no available source leaves
            // the selection unchanged.
            if (string.IsNullOrEmpty(regionCode)) return;
            string code = ExtractRegionCode(regionCode);
            var target = AvailableMaterialSources
                ?.FirstOrDefault(s => s.RegionCode == code);
            // Assigns only when a different instance is found, so an unchanged region does not
            // re-run the selection setter.
            if (target != null && !ReferenceEquals(_selectedMaterialSource, target))
            {
                SelectedMaterialSource = target;
            }
        }

        public void SetHandlers(ExternalEvent writeParametersEvent, WriteParametersHandler writeParametersHandler, ExternalEvent heatmapEvent, HeatmapHandler heatmapHandler)
        {
            // Each argument is checked in turn, so a null later argument throws after the earlier
            // fields have already been assigned.
            _writeParametersEvent = writeParametersEvent ?? throw new ArgumentNullException(nameof(writeParametersEvent));
            _writeParametersHandler = writeParametersHandler ?? throw new ArgumentNullException(nameof(writeParametersHandler));
            _heatmapEvent = heatmapEvent ?? throw new ArgumentNullException(nameof(heatmapEvent));
            _heatmapHandler = heatmapHandler ?? throw new ArgumentNullException(nameof(heatmapHandler));
        }

        /// <summary>
        /// Command to write calculated demand/capacity RATIOS back into the Revit model.
        /// </summary>
        public ICommand WriteCapacityRatiosCommand { get; private set; }

        /// <summary>
        /// Status text for the write-back operation.
        /// </summary>
        public string WriteCapacityRatiosStatus
        {
            // The setter raises a change notification on every assignment, even when the value is
            // the same.
            get => _writeCapacityRatiosStatus;
            private set
            {
                _writeCapacityRatiosStatus = value;
                OnPropertyChanged(nameof(WriteCapacityRatiosStatus));
            }
        }

        /// <summary>
        /// Whether write operation is currently in progress.
        /// </summary>
        public bool IsWritingCapacityRatios
        {
            // Also raises CanWriteCapacityRatios, because that property's value depends on this
            // flag and bound controls must re-query it.
            get => _isWritingCapacityRatios;
            private set
            {
                _isWritingCapacityRatios = value;
                OnPropertyChanged(nameof(IsWritingCapacityRatios));
                OnPropertyChanged(nameof(CanWriteCapacityRatios));
            }
        }
    }
}
