/*
 * Downgrades layout placement errors about columns and beams carried over from the drawn model to
 * warnings, because the layout keeps those members where they are. Apply indexes members by tag
 * and then keeps only error violations whose code is a placement code and whose named member is
 * existing. It rewrites their severity and message in place, and for "columns_too_close" both
 * columns named in the message must be existing.
 */
using System.Text.RegularExpressions;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

public static class ExistingMemberReview
{
    /// <summary>
    /// These are the codes that judge a member's position; violations with any other code keep
    /// their severity.
    /// </summary>
    private static readonly HashSet<string> PositionCodes = new(StringComparer.Ordinal)
    {
        "columns_too_close", "column_not_flush_with_exterior_wall", "column_not_flush_with_interior_wall",
        "column_not_along_angled_wall", "column_not_in_wall", "column_turned_across_its_wall",
        "column_outside_building", "outside_footprint", "unsupported_beam_end",
    };

    /// A column or beam carried over from the drawn model: the checker must not move it, so a layout
    /// check that judges it out of place reports it and keeps it.
    public static bool IsExisting(PlacedMember m) => m.Reason != null && m.Reason.StartsWith("existing", StringComparison.Ordinal)
        && (m.Type == PlacedMemberType.Column || m.Type == PlacedMemberType.Beam);

    /// Turns a layout-placement error that names an existing member into a warning.
    public static void Apply(List<LayoutViolation> violations, IReadOnlyList<PlacedMember> members)
    {
        var byTag = new Dictionary<string, PlacedMember>(StringComparer.Ordinal);
        // If two members share a tag, the later one wins.
        foreach (var m in members) if (!string.IsNullOrEmpty(m.Tag)) byTag[m.Tag] = m;
        foreach (var v in violations)
        {
            if (v.Severity != "error" || !PositionCodes.Contains(v.Code)) continue;
            if (!IsExistingTag(v.Member, ref byTag)) continue;
            if (v.Code == "columns_too_close")
            {
                // From "Columns C3 and C7 are ..." it takes C3 and C7. If the text does not match,
                // the error stays an error.
                var tags = TwoColumns.Match(v.Message);
                if (!tags.Success || !IsExistingTag(tags.Groups[1].Value, ref byTag) || !IsExistingTag(tags.Groups[2].Value, ref byTag))
                    continue;
            }
            v.Severity = "warning";
            v.Message = "The model's own " + (byTag[v.Member].Type == PlacedMemberType.Beam ? "beam" : "column") + " " + v.Member
                + ", kept as drawn: review it, the layout does not move it. " + v.Message;
        }
    }

    /// <summary>
    /// Each tag is a run of non-space characters, so punctuation stuck to a tag becomes part of it
    /// and the lookup fails.
    /// </summary>
    private static readonly Regex TwoColumns = new(@"Columns (\S+) and (\S+) are", RegexOptions.Compiled);

    /// <summary>
    /// A tag not found among the members counts as not existing.
    /// </summary>
    private static bool IsExistingTag(string tag, ref Dictionary<string, PlacedMember> byTag)
        => byTag.TryGetValue(tag, out var m) && IsExisting(m);
}
