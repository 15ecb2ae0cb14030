namespace BrasaVan.Sustainability.Contracts.Domain.Hms;

using System.Collections.Generic;

/// <summary>
/// The whole-life carbon result block. Stage figures are the EN 15978 per-stage
/// distribution of the reported whole-life total per m².
/// </summary>
public class HmsComplianceResult
{
    /// <summary>Gross floor area the per-m² figures are normalised against.</summary>
    public double GrossFloorAreaM2 { get; set; }

    /// <summary>
    /// Divisor of the annual figures, e.g. 500 kg CO2e/m² over 50 years gives
    /// TotalAnnualKgCo2ePerM2 of 10. TotalKgCo2e is the per-m² total times GrossFloorAreaM2, e.g.
    /// 500 × 2000 m² = 1,000,000.
    /// </summary>
    public int CalculationPeriodYears { get; set; }

    /// <summary>True when Class 2 or 3 data would be submitted.</summary>
    public bool IsSubmissionMandatory { get; set; }

    /// <summary>Reported whole-life total per year of the calculation period.</summary>
    public double TotalAnnualKgCo2ePerM2 { get; set; }

    /// <summary>Reported whole-life total kg CO2e per m².</summary>
    public double TotalKgCo2ePerM2 { get; set; }

    /// <summary>Reported whole-life total kg CO2e over the whole GFA.</summary>
    public double TotalKgCo2e { get; set; }

    /// <summary>Optional Module D benefit per m²/year, separately reported.</summary>
    public double ModuleDAnnualKgCo2ePerM2 { get; set; }

    /// <summary>
    /// Stages can include rows with IsIncludedInTotal false (Module D). Only the included rows
    /// reconcile with TotalKgCo2ePerM2.
    /// </summary>
    public List<HmsStageResult> Stages { get; set; } = new List<HmsStageResult>();
    public List<HmsCoverageRow> Coverage { get; set; } = new List<HmsCoverageRow>();
    /// <summary>
    /// All collections and nested blocks are initialised, so a result built without them still
    /// serialises with empty arrays and objects rather than nulls.
    /// </summary>
    public HmsDataQuality DataQuality { get; set; } = new HmsDataQuality();

    /// <summary>
    /// Version of the reference data set the result was produced with; null when none applies.
    /// </summary>
    public string? ReferenceDataVersion { get; set; }

    /// <summary>
    /// Retrieval date of the reference data snapshot; null when none applies.
    /// </summary>
    public string? ReferenceDataRetrieved { get; set; }

    /// <summary>
    /// EN 15978 coverage warnings and other disclosed calculation notes.
    /// </summary>
    public List<string> Warnings { get; set; } = new List<string>();

    /// <summary>
    /// The resolved reference numbers the engine applied, so exports never drift from
    /// the engine constants.
    /// </summary>
    public HmsAppliedReferences AppliedReferences { get; set; } = new HmsAppliedReferences();

    /// <summary>
    /// True when the result is ready for submission.
    /// </summary>
    public bool IsSubmissionReady { get; set; }
}
