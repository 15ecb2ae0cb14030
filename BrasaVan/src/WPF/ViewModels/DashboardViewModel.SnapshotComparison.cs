using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// Represents a single optimization snapshot as a bar chart data point
    /// </summary>
    public class SnapshotBarItem : INotifyPropertyChanged
    {
        private bool _isBaseline;
        private bool _isHovered;
        private bool _isSelected;
        private double _barHeightPercentage;
        private string _displayValue;
        
        public string Name { get; set; }
        public string Timestamp { get; set; }
        public double TotalCost { get; set; }
        public double TotalCarbon { get; set; }
        public double MaterialCost { get; set; }
        public double CarbonCostValue { get; set; }

        public double EnergyCost { get; set; }
        public double TotalEnergy { get; set; }
        public double SsdScore { get; set; }
        public double CapacityRatio { get; set; }
        // Carbon per gross floor area; zero while no area is known.
        public double GrossFloorArea { get; set; }
        /// <summary>
        /// Worked example: 50,000 TotalCarbon over 1,000 GrossFloorArea gives 50. A zero or
        /// negative area gives 0 instead of dividing.
        /// </summary>
        public double CarbonIntensity => GrossFloorArea > 0 ? TotalCarbon / GrossFloorArea : 0.0;
        public bool IsCurrent { get; set; }
        
        /// <summary>
        /// Notifies only on a real change. BarColorBrush and BaselineLabel are derived from this
        /// flag, so they are raised with it.
        /// </summary>
        public bool IsBaseline
        {
            get => _isBaseline;
            set
            {
                if (_isBaseline != value)
                {
                    _isBaseline = value;
                    OnPropertyChanged(nameof(IsBaseline));
                    OnPropertyChanged(nameof(BarColorBrush)); // Update bar color when baseline changes
                    OnPropertyChanged(nameof(BaselineLabel)); // Update baseline label
                }
            }
        }
        
        // Baseline label - returns "BASELINE" if baseline, empty string otherwise
        public string BaselineLabel => _isBaseline ? "BASELINE" : string.Empty;
        
        public bool IsHovered
        {
            get { return _isHovered; }
            set
            {
                if (_isHovered != value)
                {
                    _isHovered = value;
                    OnPropertyChanged(nameof(IsHovered));
                    OnPropertyChanged(nameof(Opacity)); // Update opacity when hover state changes
                    OnPropertyChanged(nameof(BarScale)); // Update scale for visual feedback
                }
            }
        }
        
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                    OnPropertyChanged(nameof(BarColorBrush)); // Update color when selection changes
                    OnPropertyChanged(nameof(Opacity)); // Update opacity when selection changes
                }
            }
        }
        
        /// <summary>
        /// Raises on every set, even when the value is unchanged.
        /// </summary>
        public double BarHeightPercentage 
        { 
            get { return _barHeightPercentage; }
            set 
            { 
                _barHeightPercentage = value; 
                OnPropertyChanged(nameof(BarHeightPercentage)); 
            } 
        }
        
        public string DisplayValue 
        { 
            get { return _displayValue; }
            set 
            { 
                _displayValue = value; 
                OnPropertyChanged(nameof(DisplayValue)); 
            } 
        }
        
        // Color logic for visual comparison
        public SolidColorBrush BarColorBrush
        {
            // Selection outranks baseline, so a bar that is both selected and baseline takes the
            // selection color. Each read builds a new, unfrozen brush.
            get
            {
                string colorHex;
                if (_isSelected) // For snapshots: dark (current selection)
                {
                    colorHex = "#1A2436";
                }
                else if (_isBaseline) // Blue main (baseline)
                {
                    colorHex = "#4B7CA8";
                }
                else // Gray light (all others)
                {
                    colorHex = "#94A3B8";
                }
                // Convert hex color to SolidColorBrush explicitly
                try
                {
                    string hex = colorHex.TrimStart('#');
                    byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
                    return new SolidColorBrush(Color.FromRgb(r, g, b));
                }
                catch
                {
                    return new SolidColorBrush(Colors.Gray);
                }
            }
        }
        
        // Visual emphasis properties
        public double Opacity
        {
            // IsCurrent raises no change notification, so the view re-reads Opacity only when
            // IsSelected or IsHovered change.
            get
            {
                if (_isSelected) return 1.0;
                if (_isHovered) return 1.0;
                if (IsCurrent) return 1.0;
                return 0.5; // Non-current snapshots
            }
        }
        
        /// <summary>
        /// A 200 px bar draws at 216 px while hovered.
        /// </summary>
        public double BarScale => _isHovered ? 1.08 : 1.0; // Slight scale up on hover
        
        // Snapshot data references
        public OptSnapshot SnapshotData { get; set; }
        public SSDResult ResultData { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Represents a category comparison item with baseline and delta data
    /// </summary>
    public class CategoryComparisonItem
    {
        /// <summary>
        /// A DeltaPercent of exactly 0 counts as a decrease: green pill, and "↓ 0.0%" when HasDelta
        /// is set. -12.34 reads "↓ 12.3%". DeltaLabel is empty whenever HasDelta is false.
        /// </summary>
        public string Category { get; set; }
        
        // Baseline formatted value (string)
        public string BaselineFormatted { get; set; } = "";
        
        // Delta formatted value (string) for pill label
        public string DeltaFormatted { get; set; }
        
        // Delta percentage for pill color and direction
        public double DeltaPercent { get; set; }
        
        // Whether delta exists (for visibility toggle)
        public bool HasDelta { get; set; }
        
        // Delta pill color (amber for an increase, green otherwise)
        public string DeltaPillColor => DeltaPercent > 0 ? "#D97706" : "#2D9A63";
        
        // Delta direction label
        public string DeltaLabel => HasDelta ? (DeltaPercent > 0 ? "↑" : "↓") + $" {Math.Abs(DeltaPercent):0.0}%" : "";
    }

    /// <summary>
    /// Represents a material source
    /// </summary>
    public class MaterialSourceItem
    {
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string Source { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// String concatenation treats a null part as empty, so a missing RegionName gives "
        /// (Source)".
        /// </summary>
        public string DisplayName => RegionName + " (" + Source + ")";
    }
}
