namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// The shared capacity-ratio colour scale. It has three bands:
///   &lt; 0.65   under-utilised (amber)
///   0.65–0.8  the acceptable range (green)
///   > 0.8   over-stressed (red)
/// </summary>
public static class CapacityColorScale
{
    /// <summary>The lower edge of the acceptable (green) band; anything below is amber.</summary>
    public const double OptimalMin = 0.65;

    /// <summary>The upper edge of the acceptable (green) band; anything above is red.</summary>
    public const double OptimalMax = 0.8;

    /// <summary>0 = under-utilised (&lt; 0.65), 1 = acceptable (0.65–0.8), 2 = over-stressed (> 0.8).</summary>
    public static int BandIndex(double ratio)
        => ratio < OptimalMin ? 0 : ratio <= OptimalMax ? 1 : 2;

    /// <summary>The band colour as a <c>#RRGGBB</c> string.</summary>
    public static string Hex(double ratio) => Hexes[BandIndex(ratio)];

    /// <summary>The band colour by band index (see <see cref="BandIndex"/>).</summary>
    public static string HexOfBand(int band) => Hexes[band];

    /// <summary>
    /// Order must match BandIndex: 0 amber, 1 green, 2 red. HexOfBand throws
    /// IndexOutOfRangeException for any band outside 0–2. Ratios of exactly 0.65 and 0.8 are both
    /// green, and NaN falls to red.
    /// </summary>
    private static readonly string[] Hexes = ["#D97706", "#2D9A63", "#EF4444"];
}
