namespace BrasaVan.Sustainability.Contracts.Domain.Hms;

/// <summary>
/// User-facing inputs for the whole-life carbon calculation.
/// A project opts in with <see cref="Enabled"/>; the remaining property defaults reproduce a
/// standard residential submission.
/// </summary>
public class HmsComplianceConfig
{
    /// <summary>
    /// Whole-package opt-in for the calculation. Default false so existing projects
    /// keep their current numbers until the user enables it.
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>Building category of the calculation.</summary>
    public HmsBuildingCategory BuildingCategory { get; set; } = HmsBuildingCategory.ResidentialHousing;

    /// <summary>Scope class of the reported life-cycle stages.</summary>
    public HmsScopeClass ScopeClass { get; set; } = HmsScopeClass.Class2;

    /// <summary>Heat source for the reference fallback.</summary>
    public HmsHeatingSource HeatingSource { get; set; } = HmsHeatingSource.DistrictHeating;

    /// <summary>B6 basis: averages or measured data.</summary>
    public HmsB6Basis B6Basis { get; set; } = HmsB6Basis.HmsAverages;

    /// <summary>Calculation period in years (default 50).</summary>
    public int CalculationPeriodYears { get; set; } = 50;

    /// <summary>Add the optional beyond-life-cycle Module D to the reported total.</summary>
    public bool IncludeModuleD { get; set; } = false;

    /// <summary>
    /// Count technical-system defaults. The user enters the system counts.
    /// </summary>
    public bool IncludeTechnicalSystemDefaults { get; set; } = true;

    /// <summary>
    /// System counts that go with IncludeTechnicalSystemDefaults. All four are zero by default, so
    /// a project that enables the defaults still has to enter its counts. IsSubmissionMandatory
    /// below depends only on ScopeClass, not on these counts or on Enabled.
    /// </summary>
    public int LiftCount { get; set; } = 0;
    public int EscalatorCount { get; set; } = 0;
    public int StoreyCount { get; set; } = 0;
    public int SolarPanelCount { get; set; } = 0;

    /// <summary>True when the scope class is Class 2 or Class 3.</summary>
    public bool IsSubmissionMandatory => ScopeClass == HmsScopeClass.Class2 || ScopeClass == HmsScopeClass.Class3;
}
