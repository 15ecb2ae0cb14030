using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>One flag shown beside a calculation: what to look out for, and how loudly.</summary>
public class CalcNoteFlag
{
    public string Text { get; set; } = string.Empty;

    /// <summary>"warning" or "neutral".</summary>
    public string Tone { get; set; } = "neutral";
}

/// <summary>
/// The wording of the calculation notes and the structural panel: check names, section labels,
/// inputs, step formulas, units, tags and the notices about what was not analysed.
/// </summary>
public static class CalcNoteFormat
{
    private static readonly Dictionary<string, (string Name, string Clause)> Checks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Axial"] = ("Axial resistance", "EN 1993-1-1 6.2.4"),
        ["Bending"] = ("Bending resistance", "EN 1993-1-1 6.2.5"),
        ["BendingY"] = ("Bending resistance (major axis)", "EN 1993-1-1 6.2.5"),
        ["BendingZ"] = ("Bending resistance (minor axis)", "EN 1993-1-1 6.2.5"),
        ["Shear"] = ("Shear resistance", "EN 1993-1-1 6.2.6"),
        ["ShearY"] = ("Shear resistance (major axis)", "EN 1993-1-1 6.2.6"),
        ["ShearZ"] = ("Shear resistance (minor axis)", "EN 1993-1-1 6.2.6"),
        ["Combined"] = ("Combined bending and axial force", "EN 1993-1-1 6.2.9"),
        ["Buckling"] = ("Member buckling", "EN 1993-1-1 6.3"),
        ["VonMises"] = ("Von Mises stress", "EN 1993-1-1 6.2.1"),
        ["Punching"] = ("Punching shear", "EN 1992-1-1 6.4"),
        ["Slenderness"] = ("Wall slenderness", "EN 1996-1-1 5.5.1.4"),
    };

    private static string N(double v, string format = "0.##") => v.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>The display name and code clause of a check type; unknown types are spelt out from their id.</summary>
    public static (string Name, string Clause) CheckName(string? checkType)
    {
        if (string.IsNullOrWhiteSpace(checkType)) return (string.Empty, string.Empty);
        if (Checks.TryGetValue(checkType, out var known)) return known;
        var words = string.Concat(checkType.Select((c, i) => i > 0 && char.IsUpper(c) && !char.IsUpper(checkType[i - 1]) ? " " + char.ToLowerInvariant(c) : c.ToString()));
        return (words.Replace('_', ' '), string.Empty);
    }

    /// <summary>Whether the trace carries a ratio worth showing: a demand against a positive capacity.</summary>
    public static bool HasRatio(CapacityTrace? trace) =>
        trace != null && !trace.IsNoDemand && trace.CapacityValue > 0 && !double.IsNaN(trace.Ratio) && !double.IsInfinity(trace.Ratio);

    public static string RatioPercent(double ratio) => N(ratio * 100, "0") + " %";

    /// <summary>The bar's fill (the ratio) and its limit mark (full capacity), in percent; no ratio fills nothing.</summary>
    public static (double FillPct, double LimitPct) RatioBar(double? ratio) => ((ratio ?? 0) * 100, 100);

    public static string VerdictLabel(CapacityTrace? trace) =>
        trace == null ? "No calculation"
        : trace.IsNoDemand ? "No demand"
        : !HasRatio(trace) ? "Not checked"
        : trace.Ratio <= 1.0 ? "Within capacity" : "Over capacity";

    /// <summary>Every input of the trace that has a label.</summary>
    public static List<TraceInput> Inputs(CapacityTrace? trace) =>
        (trace?.Inputs ?? new List<TraceInput>()).Where(i => i != null && !string.IsNullOrWhiteSpace(i.Label)).ToList();

    /// <summary>The inputs listed in the table: all but the section, which heads the panel.</summary>
    public static List<TraceInput> ListedInputs(CapacityTrace? trace) =>
        Inputs(trace).Where(i => !IsSection(i)).ToList();

    /// <summary>The section the trace checks, from its "Section" input; empty when it has none.</summary>
    public static string Section(CapacityTrace? trace) =>
        Inputs(trace).FirstOrDefault(IsSection) is { } s ? SplitValueSource(s.Value).Value : string.Empty;

    private static bool IsSection(TraceInput i) => string.Equals(i.Label.Trim(), "Section", StringComparison.OrdinalIgnoreCase);

    /// <summary>"355 (EN 10025-2)" splits into the value and where it came from; a value without a source keeps an empty one.</summary>
    public static (string Value, string Source) SplitValueSource(string? value)
    {
        var v = (value ?? string.Empty).Trim();
        int open = v.LastIndexOf(" (", StringComparison.Ordinal);
        return v.EndsWith(")", StringComparison.Ordinal) && open > 0
            ? (v.Substring(0, open).Trim(), v.Substring(open + 2, v.Length - open - 3).Trim())
            : (v, string.Empty);
    }

    /// <summary>A unit as shown: squares and cubes raised; empty, "-" and "none" show nothing.</summary>
    public static string UnitText(string? unit)
    {
        var u = (unit ?? string.Empty).Trim();
        if (u.Length == 0 || u == "-" || u.Equals("none", StringComparison.OrdinalIgnoreCase)) return string.Empty;
        return u.Replace("m2", "m²").Replace("m3", "m³").Replace("m4", "m⁴");
    }

    /// <summary>The code clause a step formula starts with in brackets, "[EN 1993-1-1 6.2.5] M / Mc" → "EN 1993-1-1 6.2.5".</summary>
    public static string StepClause(string? formula)
    {
        var f = (formula ?? string.Empty).TrimStart();
        int close = f.IndexOf(']');
        return f.StartsWith("[", StringComparison.Ordinal) && close > 0 ? f.Substring(1, close - 1).Trim() : string.Empty;
    }

    /// <summary>The step formula without its leading clause.</summary>
    public static string StepFormula(string? formula)
    {
        var f = (formula ?? string.Empty).TrimStart();
        int close = f.IndexOf(']');
        return f.StartsWith("[", StringComparison.Ordinal) && close > 0 ? f.Substring(close + 1).Trim() : f.Trim();
    }

    /// <summary>The step that gives the ratio: the last one; -1 when there are none.</summary>
    public static int GoverningStepIndex(List<TraceStep>? steps) => (steps?.Count ?? 0) - 1;

    /// <summary>
    /// The tags of a result row: the trace's own tags, then "not checked", "no demand",
    /// reliability, system stability and assumed inputs, each with its reason.
    /// </summary>
    public static List<ResultTag> RowTags(CapacityTrace? trace, string? reliability = null, string? reason = null,
        string? stability = null, string? governingCheck = null)
    {
        var tags = new List<ResultTag>(trace?.Tags ?? new List<ResultTag>());
        reliability ??= trace?.Reliability;
        reason ??= trace?.ReliabilityReason;
        if (governingCheck == "UnassessedMaterial")
            tags.Add(new ResultTag { Label = "not checked", Tone = "warning", Reason = reason ?? "the material could not be assessed" });
        else if (governingCheck == "NoDemand" || trace?.IsNoDemand == true)
            tags.Add(new ResultTag { Label = "no demand", Reason = "no load reaches this element under the load combinations" });
        else if (!string.IsNullOrEmpty(reliability) && reliability != "reliable")
            tags.Add(new ResultTag { Label = reliability.Replace('_', ' '), Tone = "warning", Reason = reason ?? string.Empty });
        if (stability == "unstable")
            tags.Add(new ResultTag { Label = "unstable system", Tone = "warning", Reason = "the structural system is a mechanism; ratios are indicative" });
        else if (stability == "not_assessable")
            tags.Add(new ResultTag { Label = "system not assessed", Tone = "warning", Reason = "the system's stability could not be assessed" });
        if (trace?.Inputs?.Any(i => i.IsAssumed) == true)
            tags.Add(new ResultTag { Label = "assumed inputs", Reason = string.Join(", ", trace.Inputs.Where(i => i.IsAssumed).Select(i => i.Label)) });
        return tags;
    }

    /// <summary>What to look out for in one calculation; the reliability flag is left out when the job message already says it.</summary>
    public static List<CalcNoteFlag> Flags(CapacityTrace? trace, bool jobMessageShown)
    {
        var flags = new List<CalcNoteFlag>();
        if (trace == null) return flags;
        if (!jobMessageShown && !string.IsNullOrEmpty(trace.Reliability) && trace.Reliability != "reliable")
            flags.Add(new CalcNoteFlag { Tone = "warning", Text = string.IsNullOrEmpty(trace.ReliabilityReason) ? "This result is " + trace.Reliability.Replace('_', ' ') + "." : trace.ReliabilityReason! });
        if (trace.IsNoDemand)
            flags.Add(new CalcNoteFlag { Text = "No load reaches this element under the load combinations." });
        var assumed = Inputs(trace).Where(i => i.IsAssumed).Select(i => i.Label).ToList();
        if (assumed.Count > 0)
            flags.Add(new CalcNoteFlag { Text = "Assumed, not read from the model: " + string.Join(", ", assumed) + "." });
        return flags;
    }

    /// <summary>The first selected id that has a row, or null.</summary>
    public static long? SelectedRowId(IEnumerable<long> rowIds, ICollection<long>? selectedIds)
    {
        var rows = new HashSet<long>(rowIds ?? Enumerable.Empty<long>());
        foreach (var id in selectedIds ?? Array.Empty<long>())
            if (rows.Contains(id)) return id;
        return null;
    }

    public static string? StairsNotAnalysedText(int? stairCount) =>
        stairCount is > 0 ? $"{stairCount} stair{(stairCount == 1 ? " is" : "s are")} not analysed: stairs are left out of the structural model." : null;

    public static string NonStructuralReasonText(string? reason) => reason switch
    {
        "non_bearing" => "non-load-bearing wall",
        "finish_material" => "finish material, not structure",
        "above_footing" => "support above its footing",
        "removed_by_model_build" => "removed while building the analysis model",
        "merged_with_overlapping_member" => "merged with an overlapping member",
        "foundation_not_checked" => "foundation not checked",
        null or "" => "not assessed",
        _ => reason.Replace('_', ' '),
    };

    public static string? NonStructuralSummary(int count) =>
        count <= 0 ? null : $"{count} element{(count == 1 ? " is" : "s are")} not assessed.";

    /// <summary>Why the structural card shows no average ratio; null when it has one to show.</summary>
    public static string? StructuralCardNotAssessedText(string? stabilityStatus, int scoredCount) =>
        stabilityStatus == "not_assessable" ? "Not assessed: the structural system could not be assessed."
        : scoredCount == 0 ? "Not assessed: no element produced a capacity ratio."
        : null;

    /// <summary>The loads the ratios rest on.</summary>
    public static string LoadBasisText(CapacityCheckParameters? p)
    {
        p ??= new CapacityCheckParameters();
        if (!p.ApplyFloorLoads) return "Self weight only: floor loads are off.";
        return $"Live load {N(p.LiveLoad_kNm2)} kN/m² ({p.LiveLoadSource()}); finishes {N(p.FloorFinishes_kNm2)} kN/m² "
               + $"and partitions {N(p.PartitionLoad_kNm2)} kN/m²; ULS {N(p.UlsDeadLoadFactor)} G + {N(p.UlsLiveLoadFactor)} Q.";
    }

    /// <summary>The model-quality note for supports that sit above the footing under them.</summary>
    public static string SupportsAboveFootingText(int count, double minMm, double maxMm) =>
        $"{count} support{(count == 1 ? "" : "s")} sit{(count == 1 ? "s" : "")} "
        + (Math.Abs(maxMm - minMm) < 0.5 ? $"{N(minMm, "0")} mm" : $"{N(minMm, "0")}–{N(maxMm, "0")} mm")
        + " above the footing under them; they are analysed where they stand, not at the footing.";
}
