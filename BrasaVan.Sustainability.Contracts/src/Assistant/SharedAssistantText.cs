namespace BrasaVan.Sustainability.Contracts.Assistant;

using System.Collections.Generic;

/// <summary>
/// The one place the assistant's phrasing rules are written down, shared by every
/// client so the rules live once and the clients stay in step.
/// </summary>
public static class SharedAssistantText
{
    /// <summary>
    /// Tool and parameter names inside these texts (recommend_structural_system, layout_mode,
    /// layout_slab_system, generate_structural_layout, slab_system, has_structural_data) must match
    /// the tools they refer to. Renaming one side alone leaves the text naming something that no
    /// longer exists. A new constant reaches clients only once it is also added to All() under its
    /// key.
    /// </summary>
    public const string ImposedLoadDescription =
        "Imposed (live) load q_k in kN/m2, recorded in the rationale. "
        + "Take it from the building-type presets in Settings (EN 1991-1-1 Table 6.2 "
        + "recommended values: residential 2.0, office 3.0 ...) and cite that table; "
        + "do not call it your own assumption. National Annex may differ.";

    // Field names of tool results are not to be shown to the user.
    public const string NeverQuoteFieldNames =
        "Never quote a tool result's or context's field names (such as has_structural_data) "
        + "to the user: say it in plain words, for example \"the Safety Check has not been run yet\".";

    // The structural layout follows the recommended structural system.
    public const string LayoutFollowsRecommendation =
        "After recommend_structural_system, lay the structure out with the system it put "
            + "first: pass the recommended layout_mode and layout_slab_system as layout_mode "
            + "and slab_system of generate_structural_layout. Say which layout mode and floor "
            + "system you used and that the user can ask for the other mode. If the first "
            + "system has no layout_slab_system (a steel deck), say the layout is concrete only.";

    /// <summary>Text slots a client needs that are NOT tool descriptions, by key.</summary>
    public static IReadOnlyDictionary<string, string> All() => new Dictionary<string, string>
    {
        ["imposed_load_description"] = ImposedLoadDescription,
        ["never_quote_field_names"] = NeverQuoteFieldNames,
        ["layout_follows_recommendation"] = LayoutFollowsRecommendation,
    };
}
