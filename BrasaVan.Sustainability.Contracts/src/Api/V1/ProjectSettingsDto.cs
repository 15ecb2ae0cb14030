namespace BrasaVan.Sustainability.Contracts.Api.V1;

/// <summary>
/// Project block of the analysis request. Properties are optional; missing values fall back to
/// defaults.
/// </summary>
public class ProjectSettingsDto
{
    /// <summary>
    /// Optional. Missing values fall back to defaults.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>Lower-case region code.</summary>
    public string? Region { get; set; }

    /// <summary>"FI" or "EN" — controls translation of category names in the response.</summary>
    public string? ModelLanguage { get; set; }

    /// <summary>
    /// When set to true, ClimateCity must also be given, otherwise the request fails with
    /// CLIMATE_DATA_MISSING.
    /// </summary>
    public bool IncludeOperationalEnergy { get; set; } = false;
    /// <summary>
    /// City whose climate data drives operational energy.
    /// </summary>
    public string? ClimateCity { get; set; }
    /// <summary>
    /// Prices and rates are nullable, so "not given" falls back to a default rather than being read
    /// as zero.
    /// </summary>
    public double? ElectricityPrice { get; set; }
    public string? HeatingSystem { get; set; }
    public double? HeatPrice { get; set; }
    public double? DiscountRate { get; set; }
    public double? EscalationRate { get; set; }

    /// <summary>
    /// Building lifetime in years for the EN 15978 whole-life carbon calculation (default 50).
    /// </summary>
    public int BuildingLifetimeYears { get; set; } = 50;

    /// <summary>
    /// Total Gross Floor Area in square meters.
    /// </summary>
    public double? GrossFloorAreaM2 { get; set; }

    /// <summary>
    /// Building ventilation strategy for the operational-energy preset.
    /// </summary>
    public string? VentilationStrategy { get; set; }

    /// <summary>
    /// Building occupancy class for the operational-energy preset.
    /// </summary>
    public string? OccupancyType { get; set; }

    /// <summary>
    /// Opt-in for the proxy-stage report. Off by default.
    /// </summary>
    public bool IncludeHmsProxyStages { get; set; } = false;

    /// <summary>
    /// Reinforcement-steel allowance (null when unconfigured = off).
    /// </summary>
    public ReinforcementAllowanceDto? ReinforcementAllowance { get; set; }

    /// <summary>The exterior-enclosure and roof-deck GFA exclusions.</summary>
    public GfaExclusionsDto? GfaExclusions { get; set; }
}
