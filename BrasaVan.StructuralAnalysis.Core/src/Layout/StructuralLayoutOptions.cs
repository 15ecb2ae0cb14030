using BrasaVan.StructuralAnalysis.Core.Models;
#pragma warning disable CS8618

namespace BrasaVan.StructuralAnalysis.Core.Layout;

/// <summary>
/// The options a structural layout runs with: the slab system, the slab level mode,
/// the layout mode and the recessed-area settings.
/// </summary>
public sealed class StructuralLayoutOptions
{
    public string SlabSystemKey { get; set; } = "solid_slab";
    /// <summary>
    /// Only Resolve sets this. An instance built any other way keeps null here despite the
    /// non-nullable type.
    /// </summary>
    public SlabSystemRule SlabSystem { get; set; } = null!;
    public string SlabLevelMode { get; set; } = "";
    public LayoutMode Mode { get; set; } = LayoutMode.Frame;
    public RecessedAreaSettings Recesses { get; set; }
        = new RecessedAreaSettings();

    /// <summary>The configured structural-layout settings, or null if they cannot be read.</summary>
    public static StructuralLayoutSettings? Configured()
    {
        // A load that throws and a load that returns nothing both give null, so Resolve then works
        // from defaults.
        try { return Config.ConfigLoader.Load()?.StructuralLayout; }
        catch { return null; }
    }

    /// <summary>
    /// Resolves the slab system that was asked for against the configured settings, and takes the
    /// slab level mode and recessed-area settings from the same configuration.
    /// </summary>
    public static StructuralLayoutOptions Resolve(string? requestedSlabSystem,
        LayoutMode mode = LayoutMode.Frame)
    {
        var section = Configured();
        // The section may be null here.
        var (key, rule) = SlabSystemRule.Resolve(requestedSlabSystem, section);
        return new StructuralLayoutOptions
        {
            Mode = mode,
            SlabSystemKey = key,
            SlabSystem = rule,
            SlabLevelMode = Validation.Slabs.Thickness.SlabThickness
                .NormalizeMode(section?.SlabThicknessPerLevel),
            Recesses = section?.RecessedAreas ?? new RecessedAreaSettings(),
        };
    }
}
