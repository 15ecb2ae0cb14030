namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// One design input read off the model, carried verbatim with its unit.
/// </summary>
public class TraceInput
{
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// The value is kept as a string, so it is shown exactly as supplied with no rounding here. Its
    /// unit is held separately and may be empty.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;

    /// <summary>True when the value was substituted by a default rather than
    /// read off the model.</summary>
    public bool IsAssumed { get; set; }
}

/// <summary>
/// One line of working: a formula, the quantities substituted into it, and the value they
/// give.
/// </summary>
public class TraceStep
{
    public string Formula { get; set; } = string.Empty;
    public string Substitution { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
}
