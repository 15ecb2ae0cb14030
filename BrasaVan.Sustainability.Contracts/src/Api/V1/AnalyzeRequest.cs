namespace BrasaVan.Sustainability.Contracts.Api.V1;

using System.Collections.Generic;

/// <summary>
/// The top-level body POSTed to /v1/analyze.
/// </summary>
public class AnalyzeRequest
{
    /// <summary>
    /// Starts empty. The service rejects an empty list with NO_ELEMENTS rather than returning
    /// zeroes.
    /// </summary>
    public List<ElementDto> Elements { get; set; } = new List<ElementDto>();
    public ProjectSettingsDto? Project { get; set; }
    public CarbonPricingDto? CarbonPricing { get; set; }
}
