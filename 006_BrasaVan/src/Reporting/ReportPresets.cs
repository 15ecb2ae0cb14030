using System.Collections.Generic;

namespace BrasaVan.Reporting;

/// <summary>
/// Section presets. The dashboard's report panel offers the first four (then Custom = 5); the export
/// dialog offers its own four.
/// </summary>
public enum ReportPreset
{
    QuickSummary = 0,
    Technical = 1,
    ClientReady = 2,
    Everything = 3,
    Custom = 5,
    ClientFull = 6,
    DesignOptionsBrief = 7,
    InternalRnD = 8,
    ImpactOnly = 9
}

public static class ReportPresets
{
    /// <summary>Every section id, in report order.</summary>
    public static readonly string[] All =
    {
        "cover", "toc", "exec-summary", "project-info", "sustainability-score", "embodied-carbon",
        "operational-energy", "material-cost", "structural-efficiency", "heat-maps", "critical-elements",
        "structural-appendix", "optimization-journey", "recommendations", "compliance", "methodology", "data-sources"
    };

    public static readonly IReadOnlyDictionary<ReportPreset, string[]> Map = new Dictionary<ReportPreset, string[]>
    {
        [ReportPreset.QuickSummary] = new[] { "cover", "exec-summary", "sustainability-score", "recommendations" },
        [ReportPreset.Technical] = new[] { "cover", "toc", "project-info", "sustainability-score", "embodied-carbon", "operational-energy",
            "material-cost", "structural-efficiency", "critical-elements", "structural-appendix", "methodology", "data-sources" },
        [ReportPreset.ClientReady] = new[] { "cover", "toc", "exec-summary", "project-info", "sustainability-score", "embodied-carbon",
            "operational-energy", "material-cost", "heat-maps", "optimization-journey", "recommendations", "compliance" },
        [ReportPreset.Everything] = All,
        [ReportPreset.ClientFull] = new[] { "cover", "toc", "exec-summary", "project-info", "sustainability-score", "embodied-carbon",
            "operational-energy", "material-cost", "structural-efficiency", "heat-maps", "critical-elements", "optimization-journey",
            "recommendations", "compliance", "methodology", "data-sources" },
        [ReportPreset.DesignOptionsBrief] = new[] { "cover", "exec-summary", "sustainability-score", "optimization-journey", "recommendations" },
        [ReportPreset.InternalRnD] = All,
        [ReportPreset.ImpactOnly] = new[] { "cover", "sustainability-score", "embodied-carbon", "operational-energy", "material-cost" },
    };
}
