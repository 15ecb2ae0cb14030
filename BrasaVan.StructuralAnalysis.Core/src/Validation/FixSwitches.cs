namespace BrasaVan.StructuralAnalysis.Core.Validation;

/// <summary>Feature flags for behavior corrections that could affect
/// data already verified in production. Default off.</summary>
internal static class FixSwitches
{
    /// <summary>Merge co-planar slab-edge samples before the 2D/3D
    /// classifier runs, for multi-story models.</summary>
    internal static bool MergeStackedFloors;
}
