namespace BrasaVan.Sustainability.Contracts.Api.V1;

/// <summary>
/// Optional reinforcement-steel allowance: a per-category allowance adds rebar mass and
/// cost on top of the reinforced-concrete quantity; ApplyExposedUplift scales the
/// allowance by the element's exposed-area ratio.
/// </summary>
public class ReinforcementAllowanceDto
{
    /// <summary>
    /// Off by default. The remaining settings have no effect without it.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Per-category steel allowance in kg per m³ of concrete.</summary>
    public System.Collections.Generic.Dictionary<string, double>? KgPerM3ByCategory { get; set; }

    /// <summary>Scale the allowance by the element's exposed-area ratio.</summary>
    public bool ApplyExposedUplift { get; set; }

    /// <summary>The steel material.</summary>
    public RebarMaterialDto? RebarMaterial { get; set; }

    /// <summary>Cost override; falls back to the material's cost from its source.</summary>
    public double? CostEurM3 { get; set; }

    /// <summary>Per-category steel share in percent.</summary>
    public System.Collections.Generic.Dictionary<string, double>? PercentByCategory { get; set; }

    /// <summary>The kgCO₂e per kg steel override; falls back to the steel material's source factor.</summary>
    public double? FactorKgCo2ePerKg { get; set; }

    /// <summary>
    /// Label for where an overriding FactorKgCo2ePerKg came from.
    /// </summary>
    public string? FactorSource { get; set; }
}
