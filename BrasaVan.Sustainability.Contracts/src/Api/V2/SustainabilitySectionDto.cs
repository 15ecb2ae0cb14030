namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;

/// <summary>
/// Flattened sustainability summary used by V2. Carries <see cref="SummaryDto"/> plus the
/// V2-only fields.
/// </summary>
public class SustainabilitySectionDto
{
    /// <summary>
    /// Null when no summary was produced.
    /// </summary>
    public SummaryDto? Summary { get; set; }
    public double RSsdEurPerM2 { get; set; }
    public string? Rating { get; set; }
    public double GrossFloorAreaM2 { get; set; }
    /// <summary>
    /// Keyed by category name.
    /// </summary>
    public Dictionary<string, CategoryBreakdownDto> CategoryBreakdown { get; set; } = new();
    /// <summary>
    /// Nullable, so "no structural data" is distinguishable from an average of 0.0.
    /// </summary>
    public double? AverageCapacityRatio { get; set; }
    /// <summary>BrasaVan extension: priced carbon-/cost-equivalent (EUR) of structural inefficiency.</summary>
    public double StructuralEfficiencyPenaltyEur { get; set; }
    /// <summary>BrasaVan extension: the penalty as a percentage of the total cost.</summary>
    public double StructuralEfficiencyPenaltyPercent { get; set; }
    /// <summary>Right-sizing recommendations; null when none apply.</summary>
    public RightSizingResult? RightSizing { get; set; }
    /// <summary>Proxy-stage results; null when not requested.</summary>
    public HmsProxyStagesResult? HmsProxyStages { get; set; }
    /// <summary>BrasaVan extension: low-confidence material matches for review.</summary>
    public List<MappingReviewItem>? MappingReview { get; set; }
    /// <summary>BrasaVan extension: whole-life carbon result block.</summary>
    public HmsComplianceResult? HmsCompliance { get; set; }
    /// <summary>BrasaVan extension: material-match counters.</summary>
    public MatchQualityDto? MatchQuality { get; set; }
}
