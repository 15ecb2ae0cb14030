namespace BrasaVan.Sustainability.Contracts.Domain.Hms;


/// <summary>One EN 15978 life-cycle stage's contribution to a whole-life total.</summary>
public class HmsStageResult
{
    public HmsStage Stage { get; set; }

    /// <summary>Display code, e.g. <c>A1</c>, <c>B4</c>, <c>B6</c>, <c>D</c>.</summary>
    public string? Code { get; set; }

    /// <summary>Stage kg CO2e/m².</summary>
    public double KgCo2ePerM2 { get; set; }
    /// <summary>
    /// Same stage figure per year of the calculation period. KgCo2e is the figure over the whole
    /// GFA.
    /// </summary>
    public double AnnualKgCo2ePerM2 { get; set; }
    public double KgCo2e { get; set; }
    public HmsStageBasis Basis { get; set; }

    /// <summary>False for the optional Module D, which is reported separately and excluded from the total.</summary>
    public bool IsIncludedInTotal { get; set; } = true;

    /// <summary>
    /// Free-text note for the stage, e.g. why a basis was chosen.
    /// </summary>
    public string? Note { get; set; }
}
