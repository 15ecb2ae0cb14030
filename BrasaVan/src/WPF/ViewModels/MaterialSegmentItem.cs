using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Reporting;

namespace BrasaVan.WPF.ViewModels;

/// <summary>
/// One material segment of a row, rendered as a proportional strip.
/// </summary>
public class MaterialSegmentItem
{
    private System.Windows.Media.SolidColorBrush _colorBrush;

    public string Material { get; set; }
    public string ColorHex { get; set; } = "#94A3B8";
    public double Value { get; set; }              // this segment's value
    /// <summary>
    /// A zero or negative total makes WidthFraction 0. Value 30 against 100 gives 0.3; 120 clamps
    /// to 1 and -5 clamps to 0.
    /// </summary>
    public double RowTotalValue { get; set; }  // value the segments are drawn against
    public string FormattedValue { get; set; }     // pre-formatted value, shown instead of Value when set
    // Carries its own metric's unit so the tooltip reads right whether it
    // shows mass (kgCO₂e) or a formatted value (e.g. "$1,234.56").
    public string Tooltip => Material + ": " + (string.IsNullOrEmpty(FormattedValue) ? Value.ToString("N0") : FormattedValue);
    public string PercentageLabel { get; set; }    // "30.1 %" of the row total

    // This segment's share of the row's total value (WidthFraction × row extent = pill width).
    public double WidthFraction => RowTotalValue > 0 ? System.Math.Max(0.0, System.Math.Min(1.0, Value / RowTotalValue)) : 0.0;

    public System.Windows.Media.SolidColorBrush ColorBrush
    {
        get
        {
            // The brush is built once and cached, so a later change to ColorHex is not picked up.
            if (_colorBrush != null) return _colorBrush;
            try
            {
                // A null ColorHex uses the default color. A value under six hex digits throws and
                // returns the shared gray, which is not cached, so parsing is retried on each
                // read.
                var hex = (ColorHex ?? "94A3B8").TrimStart('#');
                byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);
                _colorBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
                _colorBrush.Freeze();
                return _colorBrush;
            }
            catch { return System.Windows.Media.Brushes.Gray; }
        }
    }
}
