namespace BrasaVan.Sustainability.Contracts.Api.V2;

/// <summary>
/// Per-analysis material-match counters surfaced in V2 responses.
/// </summary>
public class MatchQualityDto
{
    /// <summary>
    /// Counters for one analysis.
    /// </summary>
    public int TotalElements { get; set; }
    public int Matched { get; set; }
    public int Confirmed { get; set; }
    public int HighConfidence { get; set; }
    public int NeedsCheck { get; set; }
    public int Unrated { get; set; }
}
