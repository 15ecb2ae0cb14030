using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// The ratio's calc sheet: what governed, from what, and what that demand or capacity value
/// is built from. The ratio itself stays on <see cref="MemberCapacityResult"/>; this is a
/// peer record carrying the supporting detail.
/// </summary>
public class CapacityTrace
{
    /// <summary>Revit element id.</summary>
    public long RevitElementId { get; set; }

    public string ElementType { get; set; } = string.Empty;
    public string CheckType { get; set; } = string.Empty;

    /// <summary>Raw demand value.</summary>
    public double DemandValue { get; set; }
    public string DemandUnit { get; set; } = string.Empty;
    /// <summary>
    /// These are the headings for the demand and capacity values. They fall back to "Actual" and
    /// "Allowable" when a check does not set its own.
    /// </summary>
    public string DemandLabel { get; set; } = "Actual";

    /// <summary>Raw capacity value.</summary>
    public double CapacityValue { get; set; }
    public string CapacityUnit { get; set; } = string.Empty;
    public string CapacityLabel { get; set; } = "Allowable";

    /// <summary>The result's ratio, carried verbatim.</summary>
    public double Ratio { get; set; }

    /// <summary>
    /// Material inputs, each with its own unit; may be null.
    /// </summary>
    public System.Collections.Generic.List<TraceInput>? Material { get; set; }

    /// <summary>
    /// The design inputs, each with its own unit. <c>IsAssumed</c> marks an input
    /// substituted by a default rather than carried on the model.
    /// </summary>
    public List<TraceInput> Inputs { get; set; } = new();

    /// <summary>Derived values; may be null.</summary>
    public List<ResultTag>? Tags { get; set; }

    /// <summary>
    /// Steps and Inputs start as empty lists and can be iterated without null checks. Material and
    /// Tags have no default, so they need null checks.
    /// </summary>
    public List<TraceStep> Steps { get; set; } = new();

    public string CodeReference { get; set; } = string.Empty;

    /// <summary>Mirrors the result's reliability; <see cref="ReliabilityReason"/>
    /// carries the <em>why</em>.</summary>
    public string Reliability { get; set; } = "reliable";
    /// <summary>
    /// Defaults to null even when Reliability is "reliable".
    /// </summary>
    public string? ReliabilityReason { get; set; }

    /// <summary>True when there is no demand.</summary>
    public bool IsNoDemand { get; set; }
}
