namespace BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// A timber strength class: characteristic strengths (MPa), stiffness, whether it is
/// glulam, and where the values came from.
/// </summary>
public sealed record TimberClass(
    string Grade,
    double Fmk,
    double Fc0k,
    double E005,
    bool Glulam,
    string Source,
    double Ft0k,
    double Fvk);
