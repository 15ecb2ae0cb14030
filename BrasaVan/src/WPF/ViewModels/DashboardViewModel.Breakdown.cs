using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Reporting;

namespace BrasaVan.WPF.ViewModels;

// View model for one carbon hotspot. CarbonSharePct and VolumeSharePct sit on the same
// 0-100 scale, so the bar's gap to the volume share reads directly as carbon intensity:
// equal shares mean even intensity, a wider carbon part means carbon-heavy per unit of volume.
public class CarbonHotspotItem
{
    public string Category { get; set; }
    public double CarbonKg { get; set; }
    public double CarbonSharePct { get; set; }
    public double VolumeSharePct { get; set; }
    public double VolumeM3 { get; set; }
    public bool IsEstimate { get; set; }

    /// <summary>
    /// 2,400 kg reads "2 t"; 950 kg reads "950 kg".
    /// </summary>
    public string CarbonFormatted =>
        CarbonKg >= 1000 ? $"{CarbonKg / 1000:N0} t" : $"{CarbonKg:N0} kg";

    public string CarbonAndVolumeFormatted => $"{CarbonFormatted} / {VolumeM3:N0} m³";

    /// <summary>
    /// GridLength rejects negative values, and a share over 100 would make the rest negative.
    /// Clamping keeps both parts positive: a 100% share gives a 0.01* rest rather than 0*.
    /// </summary>
    private static System.Windows.GridLength Star(double pct) =>
        new System.Windows.GridLength(Math.Max(0.01, Math.Min(100.0, pct)), System.Windows.GridUnitType.Star);

    public System.Windows.GridLength CarbonBarWidth => Star(CarbonSharePct);
    public System.Windows.GridLength CarbonBarRest => Star(100.0 - CarbonSharePct);
    public System.Windows.GridLength VolumeBarWidth => Star(VolumeSharePct);
    public System.Windows.GridLength VolumeBarRest => Star(100.0 - VolumeSharePct);

    public string Tooltip =>
        $"{Category}: {CarbonSharePct:N1}% of the carbon, {VolumeSharePct:N1}% of the volume";
}
