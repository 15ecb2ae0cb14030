/*
 * Input shapes for structural check results sent with a unified analysis: per-member and per-plate
 * utilisation ratios, plus an optional analysis date and an engine label.
 */
namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System;
using System.Collections.Generic;

/// <summary>
/// Input payload of structural check results: one result per member and plate.
/// </summary>
public class StructuralResultDto
{
    public List<MemberResultInputDto> Members { get; set; } = new();
    public List<PlateResultInputDto> Plates { get; set; } = new();
    public DateTime? AnalysisDate { get; set; }
    /// <summary>
    /// Defaults to a generic engine label, so a payload that omits it still carries a non-empty
    /// engine name.
    /// </summary>
    public string AnalysisEngine { get; set; } = "Structural Analysis Engine";
}

public class MemberResultInputDto
{
    public string? ElementId { get; set; }
    public double CombinedRatio { get; set; }
    public double AxialRatio { get; set; }
    public double BendingYRatio { get; set; }
    public double BendingZRatio { get; set; }
    public double ShearYRatio { get; set; }
    public double ShearZRatio { get; set; }
    public string? GoverningCheck { get; set; }
    /// <summary>
    /// Integer index of the governing load combination; it reads zero when the payload leaves it
    /// unset.
    /// </summary>
    public int GoverningLoadCombo { get; set; }
    public string? Status { get; set; }
    public string? StatusColor { get; set; }
}

public class PlateResultInputDto
{
    public string? ElementId { get; set; }
    public double VonMisesRatio { get; set; }
    public double CombinedRatio { get; set; }
    public string? GoverningCheck { get; set; }
    public string? Status { get; set; }
    public string? StatusColor { get; set; }
}
