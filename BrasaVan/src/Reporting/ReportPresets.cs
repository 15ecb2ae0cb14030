/*
 * Lists every report section id in page order and maps each preset to the subset of ids it prints.
 * The ids are the ones RenderHtml tests against, so an id added here prints nothing until a
 * matching section exists there.
 */
using System.Collections.Generic;

namespace BrasaVan.Reporting;

/// <summary>
/// Section presets. The first four follow the export dialog's preset combo, which casts its index
/// (ReportExportDialog); the dashboard's report panel names its own four (then Custom = 5).
/// </summary>
public enum ReportPreset
{
    /// <summary>
    /// Values 0 to 3 must stay equal to the dialog combo's indices, because the dialog casts the
    /// index to this enum.
    /// </summary>
    ClientFull = 0,
    DesignOptionsBrief = 1,
    InternalRnD = 2,
    ImpactOnly = 3,
    /// <summary>
    /// Custom has no entry in Map, so indexing Map with it throws KeyNotFoundException.
    /// </summary>
    Custom = 5,
    QuickSummary = 6,
    Technical = 7,
    ClientReady = 8,
    Everything = 9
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

    /// <summary>
    /// Everything and InternalRnD share the very array All, so changing an element through either
    /// one changes All too. ClientFull is All without structural-appendix.
    /// </summary>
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
