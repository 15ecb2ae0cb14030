namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;

/// <summary>
/// Unified element result: sustainability fields flattened at the top level, plus a
/// nested structural block and the per-layer results.
/// </summary>
public class UnifiedElementDto
{
    // ---- sustainability fields ----
    public string? ElementId { get; set; }
    public string? ElementName { get; set; }
    public string? Category { get; set; }
    public string? MaterialClass { get; set; }
    public string? MaterialName { get; set; }
    /// <summary>
    /// Read together with CarbonUnit. The factor's basis (per kg, per m³…) is given by the unit,
    /// not fixed.
    /// </summary>
    public double CarbonFactor { get; set; }
    public string? CarbonUnit { get; set; }
    public string? MatchedRecordName { get; set; }
    public string? MatchedRecordId { get; set; }
    /// <summary>
    /// True when the matched data row comes from outside the project's region.
    /// </summary>
    public bool SourceIsForeign { get; set; }
    /// <summary>Module A stage of the matched data row, e.g. "A1-A3".</summary>
    public string? EpdStage { get; set; }
    public string? FamilyName { get; set; }
    public string? FamilyTypeName { get; set; }
    /// <summary>
    /// Element volume in m³.
    /// </summary>
    public double VolumeM3 { get; set; }
    public RightSizingElementResult? RightSizing { get; set; }
    /// <summary>Match confidence 0..1.</summary>
    public double Confidence { get; set; }
    public string? MatchBasis { get; set; }
    /// <summary>
    /// Null when no density was applied.
    /// </summary>
    public double? DensityUsedKgM3 { get; set; }
    public string? DensityBasis { get; set; }
    public string? DensityWarning { get; set; }
    public string? DataSource { get; set; }
    public string? CostBasis { get; set; }
    public string? CostSource { get; set; }
    public ElementMetricsDto? Sustainability { get; set; }
    /// <summary>
    /// Null for elements without structural results.
    /// </summary>
    public ElementStructuralDto? Structural { get; set; }
    /// <summary>
    /// Null when the element has no layer breakdown, as opposed to an empty list.
    /// </summary>
    public List<UnifiedMaterialLayerDto>? Layers { get; set; }
}

/// <summary>
/// Compact structural block carried inline on each element result.
/// </summary>
public class ElementStructuralDto
{
    public double CombinedRatio { get; set; }
    public double AxialRatio { get; set; }
    public double BendingYRatio { get; set; }
    public double BendingZRatio { get; set; }
    public double ShearYRatio { get; set; }
    public double ShearZRatio { get; set; }
    public string? GoverningCheck { get; set; }
    public int GoverningLoadCombo { get; set; }
    public string? Status { get; set; }
    public string? StatusColor { get; set; }
    public double? VonMisesRatio { get; set; }
}
