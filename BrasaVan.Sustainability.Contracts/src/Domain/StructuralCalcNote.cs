namespace BrasaVan.Sustainability.Contracts.Domain;

using System.Collections.Generic;

/// <summary>
/// Structured calculation note for one structural element: inputs, calculation steps
/// and the code reference of the governing check.
/// </summary>
public class StructuralCalcNote
{
    /// <summary>
    /// ElementId is numeric here, while the API element DTOs carry it as a string.
    /// </summary>
    public long ElementId { get; set; }
    public string? Name { get; set; }
    public string? Section { get; set; }
    public string? Check { get; set; }
    public string? CodeReference { get; set; }
    /// <summary>
    /// Capacity ratio of the governing check, on the scale where 1.0 means 100 % of capacity.
    /// </summary>
    public double Ratio { get; set; }
    /// <summary>Governing demand, e.g. "1.35DL + 1.5LL".</summary>
    public string? Demand { get; set; }
    /// <summary>Governing design capacity, e.g. "43.7 kN".</summary>
    public string? Capacity { get; set; }
    /// <summary>
    /// The three lists start empty rather than null, so a note with no tags, inputs or steps
    /// serialises as empty arrays.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public List<StructuralCalcNoteInput> Inputs { get; set; } = new();
    public List<StructuralCalcNoteStep> Steps { get; set; } = new();
}

public class StructuralCalcNoteInput
{
    public string? Label { get; set; }
    public string? Value { get; set; }
    /// <summary>True when the value is an assumed default rather than measured input.</summary>
    public bool IsAssumed { get; set; }
}

/// <summary>
/// Formula, Substitution and Result are display strings. Nothing here evaluates them.
/// </summary>
public class StructuralCalcNoteStep
{
    public string? Formula { get; set; }
    public string? Substitution { get; set; }
    public string? Result { get; set; }
}
