namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>Where a section&apos;s span-governing dimension came from.</summary>
public enum SectionDimensionSource
{
    /// <summary>
    /// First member, so an unset field defaults to None.
    /// </summary>
    None,
    StructuralSectionParameters,
    NamedTypeParameters,
    ColumnPlanBoundingBox,
}
