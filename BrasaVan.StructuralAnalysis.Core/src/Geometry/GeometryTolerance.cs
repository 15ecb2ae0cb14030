namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>Default linear tolerances for structural modeling (metres).</summary>
public static class GeometryTolerance
{
    /// <summary>Default node / axis distance tolerance (m).</summary>
    public const double DefaultNodeTolerance = 0.001;

    /// <summary>Coarser checks (e.g. cluster joint sweep) when needed.</summary>
    public const double LooseTolerance = 0.01;

    /// <summary>Tight angular or length tests (m).</summary>
    public const double TightTolerance = 0.0001;
}
