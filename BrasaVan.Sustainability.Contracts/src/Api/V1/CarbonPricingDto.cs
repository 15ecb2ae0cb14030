namespace BrasaVan.Sustainability.Contracts.Api.V1;

/// <summary>
/// Carbon-cost pricing selection: a named level and the application method.
/// </summary>
public class CarbonPricingDto
{
    /// <summary>"none", "conservative", "balanced" or "strong".</summary>
    public string? Level { get; set; }

    /// <summary>
    /// Price per tonne of CO2, so 100 means 0.1 per kg.
    /// </summary>
    public double? CustomPricePerTco2 { get; set; }

    /// <summary>"shadow" (the default) or "accounting".</summary>
    public string Method { get; set; } = "shadow";
}
