namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;

/// <summary>
/// Unified analysis request: one request carries the element array plus project,
/// carbon-pricing and structural inputs; the response carries sustainability and
/// structural sections together.
/// </summary>
public class UnifiedAnalysisRequest
{
    /// <summary>Elements to analyse.</summary>
    public List<ElementDto> Elements { get; set; } = new List<ElementDto>();

    /// <summary>Project settings: region, location, financial defaults.</summary>
    public ProjectSettingsDto? Project { get; set; }

    /// <summary>Carbon-cost pricing level and method.</summary>
    public CarbonPricingDto? CarbonPricing { get; set; }

    /// <summary>Structural check results; optional.</summary>
    public StructuralResultDto? StructuralResults { get; set; }

    /// <summary>Capacity-ratio to penalty mapping.</summary>
    public StructuralEfficiencyConfig? StructuralEfficiency { get; set; }

    /// <summary>Whole-life calculation config.</summary>
    public HmsComplianceConfig? HmsCompliance { get; set; }

    /// <summary>Live load override in kN/m².</summary>
    public double? LiveLoadKnPerM2 { get; set; }

    /// <summary>Client platform, e.g. "rhino" or "web".</summary>
    public string? ClientPlatform { get; set; }
}
