namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// A derived value shown with its tone and the reason for it.
/// </summary>
public class ResultTag
{
    public string Label { get; set; } = string.Empty;

    /// <summary>Tone of the tag; "neutral" by default.</summary>
    public string Tone { get; set; } = "neutral";

    /// <summary>
    /// Defaults to empty, so a tag may carry no reason.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}
