/*
 * Output summary of structural checks in a unified response: counts of analysed members and
 * plates, average and maximum member capacity ratios, and counts per utilisation band.
 */
namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System;

/// <summary>
/// Structural-results section of the V2 unified analysis response.
/// </summary>
public class StructuralSectionDto
{
    public int MembersAnalyzed { get; set; }
    public int PlatesAnalyzed { get; set; }
    public double AverageMemberCapacityRatio { get; set; }
    public double MaxMemberCapacityRatio { get; set; }
    public int EfficientCount { get; set; }
    public int OptimalCount { get; set; }
    public int HighlyStressedCount { get; set; }
    public int OverstressedCount { get; set; }
    public DateTime? AnalysisDate { get; set; }
    /// <summary>
    /// Same default label as the request payload's engine field.
    /// </summary>
    public string AnalysisEngine { get; set; } = "Structural Analysis Engine";
}
