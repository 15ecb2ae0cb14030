namespace BrasaVan.Sustainability.Contracts.Api.V2;

/// <summary>
/// One assembly layer in the unified-analysis response: the per-layer carbon and cost, the matched
/// record provenance, the density basis and the match quality.
/// </summary>
public class UnifiedMaterialLayerDto
{
    public string? MaterialName { get; set; }
    public string? MaterialClass { get; set; }
    /// <summary>
    /// Layer thickness in metres, e.g. 0.2 for a 200 mm layer.
    /// </summary>
    public double ThicknessM { get; set; }
    public double VolumeM3 { get; set; }
    public double DensityKgM3 { get; set; }
    public bool IsStructural { get; set; }
    public double CarbonFactor { get; set; }
    public string? CarbonUnit { get; set; }
    /// <summary>
    /// Layer carbon in kg CO2e, on the basis given by CarbonFactor and CarbonUnit.
    /// </summary>
    public double CarbonKgCo2eq { get; set; }
    public double MaterialCostEur { get; set; }
    public string? DataSource { get; set; }
    public string? CostSource { get; set; }
    public string? MatchedRecordName { get; set; }
    public string? MatchedRecordId { get; set; }
    public bool SourceIsForeign { get; set; }
    /// <summary>Module A stage of the matched data row, e.g. "A1-A3".</summary>
    public string? EpdStage { get; set; }
    /// <summary>
    /// Same 0..1 confidence scale as the element result.
    /// </summary>
    public double Confidence { get; set; }
    public string? MatchBasis { get; set; }
    /// <summary>
    /// Nullable, unlike DensityKgM3 above, so "no density applied" can be told apart from zero.
    /// </summary>
    public double? DensityUsedKgM3 { get; set; }
    public string? DensityBasis { get; set; }
    public string? DensityWarning { get; set; }
}
