namespace BrasaVan.Sustainability.Contracts.Domain.Hms;

using System.Collections.Generic;

/// <summary>
/// Resolved reference numbers applied by the engine for one result
/// (<see cref="HmsComplianceResult.AppliedReferences"/>): electricity and district-heat factors,
/// energy rates, the service-life rows in effect, per-system kg/m² and the top-up factor.
/// Carried next to the result so exports never drift from the constants the engine used.
/// </summary>
public class HmsAppliedReferences
{
    /// <summary>
    /// Emission factors in kg CO2e per kWh, as applied to this result.
    /// </summary>
    public double ElectricityFactorKgPerKwh { get; set; }
    public double HeatFactorKgPerKwh { get; set; }
    /// <summary>
    /// These are carried as text, not the config enums, so an export shows the resolved names
    /// without referencing the enum types.
    /// </summary>
    public string? BuildingCategory { get; set; }
    public string? EnergyClass { get; set; }
    public string? HeatingSource { get; set; }
    public double HeatingKwhPerM2 { get; set; }
    public double ElectricityKwhPerM2 { get; set; }
    public double TechnicalSystemsKgPerM2 { get; set; }
    /// <summary>False when the technical-systems defaults were not applied.</summary>
    public bool TechnicalSystemsApplied { get; set; }
    /// <summary>
    /// Factor behind the concrete top-up that HmsDataQuality reports separately.
    /// </summary>
    public double TopUpFactor { get; set; }
    public double DefaultServiceLifeYears { get; set; }
    public string? ServiceLifeSource { get; set; }
    /// <summary>
    /// Service-life rows in effect for this result. Materials not listed use
    /// DefaultServiceLifeYears.
    /// </summary>
    public List<HmsServiceLifeRow> ServiceLives { get; set; } = new List<HmsServiceLifeRow>();
}

/// <summary>One applied service-life row: the material class and the design service life in years.</summary>
public class HmsServiceLifeRow
{
    public string? MaterialClass { get; set; }
    public double Years { get; set; }
}
