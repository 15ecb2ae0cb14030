using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Reporting;

namespace BrasaVan.WPF.ViewModels
{
    // ── Category Breakdown panel ───────────────────────────
    public class CategoryBreakdownViewModel : INotifyPropertyChanged
    {
        private List<CategoryTypeRow> _typeRows;

        public List<CategoryElementRow> Elements { get; set; } = new List<CategoryElementRow>();

        /// <summary>
        /// Grouped once on first read. Replacing or editing Elements afterwards does not regroup.
        /// </summary>
        public List<CategoryTypeRow> TypeRows => _typeRows ?? (_typeRows = CategoryTypeRow.Group(Elements));

        /// <summary>
        /// Reading this header triggers the grouping of TypeRows.
        /// </summary>
        public string ElementsHeader =>
            $"{Elements.Count:N0} elements in {TypeRows.Count:N0} types in {Category}, highest carbon first";

        /// <summary>
        /// A new panel shows the amber "Estimated" tier until a tier is set.
        /// </summary>
        private string _dataQualityTier = "Estimated"; // "Verified" | "Product EPD" | "Generic Data" | "Estimated"
        public string Category { get; set; }
        public int ElementCount { get; set; }
        public double TotalCarbon { get; set; }
        public double MaterialCost { get; set; }
        public double CarbonCost { get; set; }
        public double TotalCost { get; set; }
        public double Confidence { get; set; }
        public double OperationalCost { get; set; }
        public double OperationalEnergy { get; set; }
        public double Volume { get; set; }

        /// <summary>
        /// Category total cost as displayed; falls back to TotalCost while no positive value is set.
        /// </summary>
        private double _displayedTotalCost;
        public double DisplayedTotalCost
        {
            // A zero or negative displayed cost falls back to TotalCost, so a real zero cannot be
            // shown while TotalCost is nonzero.
            get { return _displayedTotalCost > 0 ? _displayedTotalCost : TotalCost; }
            set { _displayedTotalCost = value; OnPropertyChanged(nameof(DisplayedTotalCost)); OnPropertyChanged(nameof(DisplayedTotalCostFormatted)); }
        }

        public string CarbonShareFormatted => $"{_carbonSharePct:N1}%";
        private double _carbonSharePct;
        public double CarbonSharePct
        {
            get => _carbonSharePct;
            // Every property derived from the carbon share is raised here, including the ratio
            // properties that also depend on the cost share.
            set { _carbonSharePct = value; OnPropertyChanged(nameof(CarbonSharePct)); OnPropertyChanged(nameof(CarbonShareFormatted)); OnPropertyChanged(nameof(CarbonShareBarWidth)); OnPropertyChanged(nameof(CarbonShareEmptyWidth)); OnPropertyChanged(nameof(CarbonCostRatio)); OnPropertyChanged(nameof(CarbonCostRatioLabel)); OnPropertyChanged(nameof(CarbonCostRatioColor)); OnPropertyChanged(nameof(IsHighCarbonRatio)); }
        }

        /// <summary>
        /// Shares are expected on a 0-100 scale: 35 gives 35* filled and 65* empty. The 0.01 floor
        /// keeps both star weights positive at 0% and 100%.
        /// </summary>
        public System.Windows.GridLength CarbonShareBarWidth => new System.Windows.GridLength(Math.Max(0.01, _carbonSharePct), System.Windows.GridUnitType.Star);
        public System.Windows.GridLength CarbonShareEmptyWidth => new System.Windows.GridLength(Math.Max(0.01, 100 - _carbonSharePct), System.Windows.GridUnitType.Star);

        public string MaterialCostShareFormatted => $"{_materialCostSharePct:N1}%";
        private double _materialCostSharePct;
        public double MaterialCostSharePct
        {
            get => _materialCostSharePct;
            // Raises the ratio properties as well, since CarbonCostRatio divides by this share.
            set { _materialCostSharePct = value; OnPropertyChanged(nameof(MaterialCostSharePct)); OnPropertyChanged(nameof(MaterialCostShareFormatted)); OnPropertyChanged(nameof(CarbonCostRatio)); OnPropertyChanged(nameof(CarbonCostRatioLabel)); OnPropertyChanged(nameof(CarbonCostRatioColor)); OnPropertyChanged(nameof(IsHighCarbonRatio)); }
        }

        /// <summary>
        /// Carbon per volume value (kgCO₂e/m³) when Volume is greater than zero, otherwise no value is shown.
        /// </summary>
        public double CarbonPerM3 => Volume > 0 ? TotalCarbon / Volume : 0;
        /// <summary>
        /// Without a positive Volume, both texts show "-".
        /// </summary>
        public string CarbonPerM3Formatted => CarbonPerM3 > 0 ? $"{CarbonPerM3:N0}" : "-";
        public string CarbonPerM3Display => CarbonPerM3 > 0 ? $"{CarbonPerM3:N0} kgCO₂e/m³" : "-";

        /// <summary>
        /// Color for the data-quality label: emerald - Verified, blue - Product EPD,
        /// light blue - Generic Data, amber - Estimated, red - anything else.
        /// </summary>
        public System.Windows.Media.SolidColorBrush DataQualityColor
        {
            get
            {
                // Each read builds a new brush. Any tier string outside the four known ones, null
                // included, turns red.
                return _dataQualityTier switch
                {
                    "Verified" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)),       // #10B981
                    "Product EPD" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 78, 216)),    // #1D4ED8
                    "Generic Data" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(96, 165, 250)),  // #60A5FA
                    "Estimated" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)),     // #F59E0B
                    _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))                 // #EF4444
                };
            }
        }

        public string DataQualityTier
        {
            get => _dataQualityTier;
            // DataQualityColor is derived from the tier, so it is raised with it.
            set { _dataQualityTier = value; OnPropertyChanged(nameof(DataQualityTier)); OnPropertyChanged(nameof(DataQualityColor)); }
        }

        /// <summary>
        /// Carbon share divided by cost share for this category (carbon-intensity index).
        /// A ratio of 1.5 or more means the category is far more carbon intensive than its cost
        /// suggests (a high-carbon material category), a priority for optimization. Zero when cost is not set.
        /// </summary>
        public double CarbonCostRatio => _materialCostSharePct > 0 ? _carbonSharePct / _materialCostSharePct : 0;

        /// <summary>
        /// True when the category's carbon share is at least 1.5 times its cost share, which is
        /// the threshold for the high carbon ratio warning.
        /// </summary>
        public bool IsHighCarbonRatio => CarbonCostRatio >= 1.5;

        /// <summary>Tooltip for the high carbon ratio badge.</summary>
        public string HighCarbonRatioTooltip => $"Carbon share is {CarbonCostRatio:N1} times the cost share: a priority for carbon reduction";

        /// <summary>
        /// A 30% carbon share against a 20% cost share gives 1.50, reading "1.50x" and counting as
        /// high. A zero cost share gives 0 and reads "-".
        /// </summary>
        public string CarbonCostRatioLabel => CarbonCostRatio > 0 ? $"{CarbonCostRatio:N2}x" : "-";

        public System.Windows.Media.SolidColorBrush CarbonCostRatioColor
        {
            get
            {
                // Uses the same 1.5 threshold as IsHighCarbonRatio; change both together.
                if (CarbonCostRatio >= 1.5) return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11)); // amber: high carbon ratio
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));                              // neutral
            }
        }

        public string VolumeFormatted => Volume > 0 ? $"{Volume:N0} m³" : "-";
        public string TotalCarbonFormatted => $"{TotalCarbon:N0} kgCO₂e";
        /// <summary>
        /// Currency text comes from the shared formatter, so it goes stale until
        /// RefreshCurrencyFormatted is called.
        /// </summary>
        public string MaterialCostFormatted => DashboardViewModel.FormatCurrency(MaterialCost, "N0");
        public string CarbonCostFormatted => DashboardViewModel.FormatCurrency(CarbonCost, "N0");
        public string TotalCostFormatted => DashboardViewModel.FormatCurrency(TotalCost, "N0");
        public string DisplayedTotalCostFormatted => DashboardViewModel.FormatCurrency(DisplayedTotalCost, "N0");
        public string OperationalCostFormatted => DashboardViewModel.FormatCurrency(OperationalCost, "N0");

        /// <summary>
        /// Raises change notifications for every currency-formatted property.
        /// </summary>
        public void RefreshCurrencyFormatted()
        {
            // Only the formatted texts are raised; the numeric cost properties do not change with
            // the currency format.
            OnPropertyChanged(nameof(MaterialCostFormatted));
            OnPropertyChanged(nameof(CarbonCostFormatted));
            OnPropertyChanged(nameof(TotalCostFormatted));
            OnPropertyChanged(nameof(DisplayedTotalCostFormatted));
            OnPropertyChanged(nameof(OperationalCostFormatted));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
