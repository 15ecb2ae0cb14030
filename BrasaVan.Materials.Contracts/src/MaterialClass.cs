using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Materials.Contracts;

/// <summary>
/// Canonical material-class vocabulary. A source's per-element material label is normalized to one
/// of these via <see cref="Normalize"/>.
/// </summary>
public static class MaterialClass
{
    public const string Concrete = "Concrete";
    public const string Metal = "Metal";
    public const string Steel = "Steel";
    public const string Aluminum = "Aluminum";
    public const string Wood = "Wood";
    public const string Plywood = "Plywood";
    public const string Insulation = "Insulation";
    public const string Masonry = "Masonry";
    public const string Glass = "Glass";
    public const string Carpet = "Carpet";
    public const string Ceramic = "Ceramic";
    public const string Stone = "Stone";
    public const string Plastic = "Plastic";
    public const string Textile = "Textile";
    public const string Paint = "Paint";
    public const string PaintOrCoating = "PaintOrCoating";
    public const string Earth = "Earth";
    public const string Soil = "Soil";
    public const string Gas = "Gas";
    public const string Liquid = "Liquid";
    /// <summary>
    /// Exact match runs before aliases, so this label stays itself rather than becoming Aluminum
    /// through the "aluminized" substring check.
    /// </summary>
    public const string AluminizedSteelPainted = "Aluminized Steel - Painted";
    public const string Generic = "Generic";
    public const string Default = "Default";
    public const string Unassigned = "Unassigned";
    public const string Miscellaneous = "Miscellaneous";
    /// <summary>
    /// Inside this class the name System refers to this constant, so any fully qualified System.X
    /// reference written here would not compile; rely on the using directive instead.
    /// </summary>
    public const string System = "System";
    public const string Other = "Other";

    /// <summary>
    /// Exact matching and IsKnown both read only this list, so a new constant not added here is
    /// never recognized.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        Concrete, Metal, Steel, Aluminum, Wood, Plywood, Insulation, Masonry, Glass,
        Carpet, Ceramic, Stone, Plastic, Textile, Paint, PaintOrCoating, Earth, Soil, Gas, Liquid,
        AluminizedSteelPainted, Generic, Default, Unassigned, Miscellaneous, System, Other,
    };

    /// <summary>
    /// The structural subset of the canon.
    /// </summary>
    public static readonly IReadOnlyList<string> Structural = new[]
    {
        Concrete, Metal, Steel, Aluminum, Wood, Insulation, Masonry, Glass,
    };

    /// <summary>
    /// Maps a source's raw material label to a canonical class. Exact (case-insensitive) match to a
    /// canon token wins; otherwise the first alias (in list order) found as a case-insensitive substring
    /// of the label decides, so "Concrete, Cast-in-Place" → Concrete and "ASTM A970 | Steel" → Steel.
    /// Labels that match no canon pass through trimmed. Empty input normalizes to Other.
    /// </summary>
    public static string Normalize(string materialClass)
    {
        if (string.IsNullOrWhiteSpace(materialClass))
            return Other;

        var trimmed = materialClass.Trim();

        // Returns the canon spelling, so "  concrete " becomes "Concrete".
        var exact = All.FirstOrDefault(c => string.Equals(c, trimmed, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
            return exact;

        // Aliases are tested before any canon-wide substring match. For example, "Glass fibre
        // insulation" yields Insulation because insulation precedes glass in the list.
        foreach (var (alias, canonical) in AliasSubstrings)
        {
            if (trimmed.IndexOf(alias, StringComparison.OrdinalIgnoreCase) >= 0)
                return canonical;
        }

        // The result may fall outside All; callers can test it with IsKnown.
        return trimmed;
    }

    /// <summary>
    /// True if the class is one of the canon tokens (case-insensitive).
    /// </summary>
    public static bool IsKnown(string materialClass) =>
        !string.IsNullOrWhiteSpace(materialClass) &&
        All.Any(c => string.Equals(c, materialClass, StringComparison.OrdinalIgnoreCase));

    // Order matters: the first alias found in the label wins, so steel is checked before metal.
    private static readonly (string Alias, string Canonical)[] AliasSubstrings =
    {
        ("concrete", Concrete),
        ("aluminium", Aluminum),
        ("aluminum", Aluminum),
        ("steel", Steel),
        ("metal", Metal),
        ("rebar", Metal),
        ("reinforcement", Metal),
        ("timber", Wood),
        ("wood", Wood),
        ("brick", Masonry),
        ("masonry", Masonry),
        ("insulation", Insulation),
        ("glass", Glass),
    };
}
