namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>Capacity band of a result, in <see cref="CapacityColorScale.BandIndex"/> order.</summary>
public enum CapacityStatus
{
    Underutilised,
    Optimal,
    Overstressed
}

/// <summary>Member kinds used as keys of per-kind settings.</summary>
public static class MemberKind
{
    public const string Slab = "slab";
    public const string Wall = "wall";
}
