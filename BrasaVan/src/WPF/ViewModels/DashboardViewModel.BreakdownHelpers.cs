using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        private bool _canExportBreakdown;
        private string _strBusyBanner;
        private System.Windows.Window _progressWindow;

        /// <summary>Raised by the config shortcut; the view switches to the Configuration tab.</summary>
        public event Action NavigateToConfigRequested;

        /// <summary>The engine's busy notice (queue position, retry), shown above the structural panel.</summary>
        public string StrBusyBanner
        {
            get => _strBusyBanner;
            set { _strBusyBanner = value; OnPropertyChanged(nameof(StrBusyBanner)); }
        }

        /// <summary>True while the opened breakdown category has element rows to export.</summary>
        public bool CanExportBreakdown
        {
            get => _canExportBreakdown;
            private set { _canExportBreakdown = value; OnPropertyChanged(nameof(CanExportBreakdown)); }
        }

        // Headline tiles of the opened breakdown category.
        public string BreakdownCategoryName => BreakdownDetail.Selected?.Category ?? string.Empty;
        public string BreakdownCategoryHeading => BreakdownDetail.Selected is { } c ? $"{c.Category} · {c.ElementCount} elements" : string.Empty;
        public string BreakdownCategoryCo2 => BreakdownDetail.Selected is { } c ? $"{c.TotalCarbon / 1000.0:N1} tCO₂e" : string.Empty;
        public string BreakdownCategoryCost => BreakdownDetail.Selected is { } c ? FormatCurrency(c.DisplayedTotalCost) : string.Empty;
        public int BreakdownCategoryElementCount => BreakdownDetail.Selected?.ElementCount ?? 0;
        public string BreakdownCategoryGfa => BreakdownDetail.Selected is { } c && GrossFloorArea > 0
            ? $"{c.TotalCarbon / GrossFloorArea:N1} kgCO₂e/m²" : string.Empty;

        /// <summary>The scanned elements of the last run (empty before one).</summary>
        private IEnumerable<ElementData> ByElement => _currentElements ?? Enumerable.Empty<ElementData>();

        private List<CategoryBreakdownViewModel> GetCategoryBreakdownWithOneDecimal() => CategoryBreakdown.ToList();

        /// <summary>Re-applies the safety list's filter to its rows.</summary>
        private void ApplySafetyFilter() => SafetyCheckRowsView?.Refresh();

        /// <summary>A breakdown instance given by its element id, shown in Revit the way a row is.</summary>
        private void ShowBreakdownElementLikeRevitSelection(string id)
        {
            if (long.TryParse(id, out var elementId)) ShowBreakdownElementsInRevit(new[] { elementId });
        }

        /// <summary>
        /// Load combinations or area loads changed: the capacity ratios no longer match them, so the
        /// loads are marked changed and the next structural run recomputes the ratios.
        /// </summary>
        private void CalculateStrengthRatios() => LoadsModified = true;

        /// <summary>Refreshes the loads tables the report preview shows.</summary>
        private void RebuildLoadReportPreview()
        {
            OnPropertyChanged(nameof(LoadCombinations));
            OnPropertyChanged(nameof(AreaLoads));
        }

        /// <summary>Runs a mapping-page data-source action, reporting a failure on the page.</summary>
        private async Task RunMappingDataSourceActionAsync(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex)
            {
                MappingViewModel.StatusText = $"Failed: {ex.Message}";
                DalmeZa.DortaRex.Instance.Error("[Mapping] data-source action failed", ex);
            }
        }
    }
}

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>The penalty-curve plot's scale: the multiplier range above 1 and the plot size in pixels.</summary>
    internal struct CurveBounds
    {
        public double yRange;
        public double plotWidth;
        public double plotHeight;
    }
}

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel
    {
        /// <summary>
        /// Assigns one unmapped row from the server's match: the matched record's factor, unit, density and
        /// provenance, then the first priced feed product of the row's material class. Rows the server did
        /// not match give null. At most as many rows run at once as the gate allows.
        /// </summary>
        private async Task<CarbonMaterialMapping> PredictAndAssignMaterialTaskAsync(
            CarbonMaterialMapping m,
            System.Threading.SemaphoreSlim gate,
            IReadOnlyDictionary<CarbonMaterialMapping, BrasaVan.WPF.Services.SustainabilityEngineClient.MaterialMatchResult> serverMatch,
            IReadOnlyList<BrasaVan.WPF.Services.SustainabilityEngineClient.PriceFeedProduct> costProducts)
        {
            await gate.WaitAsync();
            try
            {
                if (!serverMatch.TryGetValue(m, out var r) || r.Match == null) return null;
                var rec = r.Match;
                m.MaterialDataName = rec.Name;
                m.EmbodiedCarbonKgCo2eM3 = rec.EmbodiedCarbon;
                m.CarbonUnit = rec.CarbonUnit ?? "kgCO2e/m3";
                m.TakeRecordProvenance(rec);
                if (rec.Density > 0) m.Density = rec.Density;
                m.Source = MappingSource.Database;
                m.Confidence = r.Score;
                m.CarbonScoreBasis = r.ScoreBasis;
                m.CarbonNeedsReview = r.NeedsReview;
                m.CarbonReviewReason = r.ReviewReason;

                var product = costProducts?.FirstOrDefault(p => p.PriceEurM3 > 0
                    && string.Equals(p.MaterialClass, m.MaterialClass, StringComparison.OrdinalIgnoreCase));
                if (product != null && !m.CostOverridden)
                {
                    m.CostEurM3 = product.PriceEurM3;
                    m.CostSource = product.Source;
                    m.CostSku = product.Sku;
                    m.CostProductName = product.Name;
                }
                return m;
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
