namespace BrasaVan.Sustainability.Contracts.Api.V1;

/// <summary>
/// A steel material chosen from a regional material source. RecordIdentifier is the stable
/// cross-source pin; Name the human label. Cost, when present, is the source's EUR per m³.
/// </summary>
public class RebarMaterialDto
{
    public string? Name { get; set; }
    public string? Source { get; set; }
    public string? RecordIdentifier { get; set; }
    /// <summary>
    /// Read together with Unit. DensityKgM3 links mass and volume, e.g. 240 kg at 7850 kg/m³ is
    /// about 0.031 m³.
    /// </summary>
    public double Value { get; set; }
    public string? Unit { get; set; }
    /// <summary>The steel density the m³ basis assumes (kg/m³).</summary>
    public double DensityKgM3 { get; set; }
    /// <summary>
    /// Nullable: absent when the source gives no match confidence.
    /// </summary>
    public double? Confidence { get; set; }
    /// <summary>EUR per m³; null where the source publishes no cost.</summary>
    public double? CostEurM3 { get; set; }
}
