/*
 * Plain data classes for everything the PDF report shows, with one section object per part of the
 * report. ReportDataBuilder.Build fills them. Most figures arrive as preformatted strings, while a
 * few raw numbers stay as doubles: floor area, monetised euros, per-class volume, cost and carbon,
 * and snapshot totals. Every section and list starts non-null, so any field of a new ReportData
 * can be read without a null check. StructuralNotes is the one section that may be null.
 */
using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Reporting;

/// <summary>Everything the PDF report shows, already formatted for the template.</summary>
public sealed class ReportData
{
    public ReportMeta Report { get; set; } = new();
    public ProjectSection Project { get; set; } = new();
    public ScoreSection Score { get; set; } = new();
    public TotalsSection Totals { get; set; } = new();
    public CarbonSection Carbon { get; set; } = new();
    public EnergySection Energy { get; set; } = new();
    public StructuralSection Structural { get; set; } = new();
    public CompositionSection Composition { get; set; } = new();
    public EngineSection Engine { get; set; } = new();
    public MaterialSection Material { get; set; } = new();
    public List<SnapshotSummary> Snapshots { get; set; } = new();
    /// <summary>
    /// Defaults to an empty array rather than null.
    /// </summary>
    public IReadOnlyList<ModelViewImage> ModelViews { get; set; } = Array.Empty<ModelViewImage>();
    public NarrativeSection Narrative { get; set; } = new();
    public List<Recommendation> Recommendations { get; set; } = new();
    /// <summary>
    /// Stays null unless assigned. StructuralNotesSection.From builds one from a notes list.
    /// </summary>
    public StructuralNotesSection? StructuralNotes { get; set; }
}

public sealed class ReportMeta
{
    /// <summary>
    /// Build sets this to "BV-" followed by the UTC time as yyyyMMdd-HHmmss, while GeneratedAt
    /// holds local time.
    /// </summary>
    public string ReportId { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public string PreparedBy { get; set; } = string.Empty;
    public string RuntimeFormatted { get; set; } = string.Empty;
}

public sealed class ProjectSection
{
    public string Name { get; set; } = string.Empty;
    public string BuildingType { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public double GrossFloorAreaM2 { get; set; }
    public int ElementCount { get; set; }
    /// <summary>
    /// Build leaves this empty when no exclusion summary is passed. Otherwise it picks one of two
    /// fixed lines on GfaExclusionSummary, depending on GeometryBased.
    /// </summary>
    public string GfaExclusionNote { get; set; } = string.Empty;
}

public sealed class ScoreSection
{
    /// <summary>
    /// Stays "-" until Build sets it from the rating text before " - ".
    /// </summary>
    public string Letter { get; set; } = "-";
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Whole euros per m², formatted with N0 in invariant culture, so thousands are separated by
    /// commas.
    /// </summary>
    public string PerM2 { get; set; } = "0";
}

public sealed class TotalsSection
{
    /// <summary>
    /// Build sums material cost, carbon cost, energy cost and structural penalty here.
    /// MonetisedFormatted is the same value passed through ReportDataBuilder.Eur.
    /// </summary>
    public double MonetisedEur { get; set; }
    public string MonetisedFormatted { get; set; } = string.Empty;
}

public sealed class CarbonSection
{
    public string TotalTonnesFormatted { get; set; } = string.Empty;
    public string IntensityFormatted { get; set; } = string.Empty;
    /// <summary>
    /// Carbon cost at a fixed €100 per tonne, independent of EngineSection.CarbonPriceEurPerT.
    /// </summary>
    public string At100EurFormatted { get; set; } = string.Empty;
}

public sealed class EnergySection
{
    /// <summary>
    /// Build puts the whole energy cost here, which the narrative quotes as spanning the configured
    /// lifetime in years rather than a fixed fifty.
    /// </summary>
    public string FiftyYearFormatted { get; set; } = string.Empty;
    public string HeatingCostFormatted { get; set; } = string.Empty;
    public string CoolingCostFormatted { get; set; } = string.Empty;
    public string HeatingFractionFormatted { get; set; } = string.Empty;
    public string DhwFractionFormatted { get; set; } = string.Empty;
    public string IntensityFormatted { get; set; } = string.Empty;
    /// <summary>
    /// Shown as GWh with two decimals from 1,000,000 kWh upward, otherwise as MWh with one decimal.
    /// </summary>
    public string AnnualGwhFormatted { get; set; } = string.Empty;
    public string ClimateFacts { get; set; } = string.Empty;
}

public sealed class StructuralSection
{
    /// <summary>
    /// Elements whose combined ratio is 1,000 or more; these are kept out of every other figure.
    /// </summary>
    public int ErrorElementCount { get; set; }
    /// <summary>
    /// Valid ratios strictly above 1.0.
    /// </summary>
    public int OverstressedCount { get; set; }
    public string PenaltyFormatted { get; set; } = string.Empty;
    public string PenaltyPctFormatted { get; set; } = string.Empty;
    public string MaxCrFormatted { get; set; } = string.Empty;
    public string AvgCrFormatted { get; set; } = string.Empty;
    public CrDistribution Distribution { get; set; } = new();
    /// <summary>
    /// At most 20 entries, highest ratio first.
    /// </summary>
    public List<CriticalElement> CriticalElements { get; set; } = new();
}

/// <summary>Element counts by capacity-ratio band.</summary>
public sealed class CrDistribution
{
    /// <summary>
    /// Build counts bands in order: below 0.25, below 0.45, below optimal − 0.15, up to optimal, up
    /// to 1.0, up to 1.5, and above 1.5. With an optimal of 0.85, a ratio of 0.60 is Under and 0.75
    /// is Optimal.
    /// </summary>
    public int SeverelyUnder { get; set; }
    public int VeryUnder { get; set; }
    public int Under { get; set; }
    public int Optimal { get; set; }
    public int Approaching { get; set; }
    public int Over { get; set; }
    public int Critical { get; set; }
}

public sealed class CriticalElement
{
    public string ElementId { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Unrounded value; CrFormatted carries two decimals.
    /// </summary>
    public double Cr { get; set; }
    public string CrFormatted { get; set; } = string.Empty;
}

public sealed class CompositionSection
{
    public string MaterialEurPerM2Formatted { get; set; } = string.Empty;
    /// <summary>
    /// Percent fields hold one decimal and no % sign; the narrative appends the sign.
    /// </summary>
    public string MaterialPctFormatted { get; set; } = string.Empty;
    public string CarbonEurPerM2Formatted { get; set; } = string.Empty;
    public string CarbonPctFormatted { get; set; } = string.Empty;
    public string EnergyEurPerM2Formatted { get; set; } = string.Empty;
    public string EnergyPctFormatted { get; set; } = string.Empty;
    public string StructuralEurPerM2Formatted { get; set; } = string.Empty;
    public string StructuralPctFormatted { get; set; } = string.Empty;
}

public sealed class EngineSection
{
    public string ClimateCity { get; set; } = string.Empty;
    /// <summary>
    /// Build uses 0.85 when the project gives no value.
    /// </summary>
    public double OptimalCapacityRatio { get; set; }
    public int LifetimeYears { get; set; }
    public double CarbonPriceEurPerT { get; set; }
}

public sealed class MaterialSection
{
    /// <summary>
    /// Sorted by TotalEur, highest first; the first three become recommendations.
    /// </summary>
    public List<MaterialClassEntry> ByClassList { get; set; } = new();
}

public sealed class MaterialClassEntry
{
    /// <summary>
    /// "Unassigned" when an element's material class is blank.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public MaterialClassRow Row { get; set; } = new();
}

public sealed class MaterialClassRow
{
    public double VolumeM3 { get; set; }
    public double TotalEur { get; set; }
    public double CarbonKg { get; set; }
}

/// <summary>One saved design option for the optimisation-journey section.</summary>
public sealed class SnapshotSummary
{
    public string Name { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool IsBaseline { get; set; }
    public bool IsBest { get; set; }
    public double TotalCost { get; set; }
    public double TotalCarbon { get; set; }
    public double TotalEnergy { get; set; }
    public double AvgCapacityRatio { get; set; }
    public string SustainabilityLetter { get; set; } = string.Empty;
    /// <summary>
    /// Computed on every read, so it follows TotalCost and uses Eur's €, k or M form.
    /// </summary>
    public string TotalMonetisedFormatted => ReportDataBuilder.Eur(TotalCost);
}

public sealed class NarrativeSection
{
    public string ExecHeadline { get; set; } = string.Empty;
    public string ExecSubtext { get; set; } = string.Empty;
    public List<string> KeyFindings { get; set; } = new();
    public List<string> GreenFinancingPoints { get; set; } = new();
    public string ScoreInsight { get; set; } = string.Empty;
    public string ClimateContext { get; set; } = string.Empty;
    public string StructuralRootCause { get; set; } = string.Empty;
    public string JourneyNarrative { get; set; } = string.Empty;
    public string DesignJourneyText { get; set; } = string.Empty;
}

public sealed class Recommendation
{
    /// <summary>
    /// Build renumbers all recommendations from 1 once the list is complete.
    /// </summary>
    public int Rank { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ImpactValue { get; set; } = string.Empty;
    public string ImpactNote { get; set; } = string.Empty;
    /// <summary>
    /// Build sets "critical" only on the over-capacity recommendation.
    /// </summary>
    public string Severity { get; set; } = "normal";
}

/// <summary>The structural calculation-notes appendix.</summary>
public sealed class StructuralNotesSection
{
    public List<StructuralCalcNote> Notes { get; set; } = new();
    /// <summary>
    /// A null list becomes an empty one, so a section built this way starts with non-null Notes.
    /// </summary>
    public static StructuralNotesSection From(List<StructuralCalcNote> notes) => new() { Notes = notes ?? new List<StructuralCalcNote>() };
}
