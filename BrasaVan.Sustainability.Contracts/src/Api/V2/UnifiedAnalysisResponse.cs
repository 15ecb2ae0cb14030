namespace BrasaVan.Sustainability.Contracts.Api.V2;

using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;

/// <summary>
/// Unified analysis response ("2.0" schema tag). Carries the sustainability fields
/// (project, sustainability, per-element results) and a nested structural section.
/// </summary>
public class UnifiedAnalysisResponse
{
    /// <summary>
    /// Defaults to true, so a response built without setting it reports success.
    /// </summary>
    public bool Success { get; set; } = true;
    /// <summary>
    /// Schema tag of this shape. It defaults to "2.0" and differs from the V1 response.
    /// </summary>
    public string SchemaVersion { get; set; } = "2.0";
    /// <summary>
    /// Non-nullable: unless set, it serialises as DateTime.MinValue.
    /// </summary>
    public DateTime CalculationDate { get; set; }
    public ProjectEchoDto? Project { get; set; }
    public SustainabilitySectionDto? Sustainability { get; set; }
    public StructuralSectionDto? Structural { get; set; }
    public List<UnifiedElementDto> Elements { get; set; } = new();
    public List<string> CalculationLog { get; set; } = new();
    public QuantityPlausibilityReport? QuantityReview { get; set; }
    public AnalysisDiagnosticsDto? Diagnostics { get; set; }
}
