/*
 * Turns opening edge checks into plain-language lines and a summary object. Describe picks one
 * sentence per edge from its status and gap flag. Build runs the edge verifier again over the
 * members and walls it is given, counts the edges by status, adds a Describe line for each edge
 * still off its support, and copies the list of moved beams it is handed.
 */
using BrasaVan.StructuralAnalysis.Core.Models;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;

/// <summary>
/// The prose half of the opening framing: the plain-language line for every edge, and the
/// summary of all edge sets.
/// </summary>
static class OpeningFramingReport
{
    public static string Describe(OpeningFraming.EdgeCheck e)
    {
        string where = $"the opening edge from ({SlabCommon.F(e.A.X)}, {SlabCommon.F(e.A.Y)}) to ({SlabCommon.F(e.B.X)}, {SlabCommon.F(e.B.Y)})";
        // The IsGap arm must stay ahead of the plain OffBeam arm, or gaps would read as overhangs;
        // OnBeam and any other status fall to the final "sits on" line.
        return e.Status switch
        {
            OpeningFraming.EdgeCheck.OffBeam when e.IsGap =>
                $"{where} stops {SlabCommon.F(e.OffByM)} m short of {e.Support} framing it — the beam stands in the opening and the slab has no bearing on it",
            OpeningFraming.EdgeCheck.Unframed =>
                $"{where} has no beam along it",
            OpeningFraming.EdgeCheck.OffBeam =>
                $"{where} runs {SlabCommon.F(e.OffByM)} m past the face of {e.Support} framing it — a slab lip overhanging into the opening",
            _ => $"{where} sits on {e.Support}",
        };
    }

    /// <summary>
    /// All three edge sets, with plain-language lines for the edges still off their support, and
    /// the beams that were moved.
    /// </summary>
    public static object Build(
        IReadOnlyList<PlacedMember> members,
        IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
        IReadOnlyList<OpeningFraming.Action> moved)
    {
        // Edges are verified afresh here, so the counts follow the member positions at the time of
        // the call, not any earlier check.
        var edges = OpeningEdgeVerifier.Verify(members, walls);
        // Kept as a list so still_off and still_off_detail come from the same set.
        var offBeam = edges.Where(e => e.Status == OpeningFraming.EdgeCheck.OffBeam).ToList();
        // The resolution text depends only on whether any edge is still off; unframed edges do not
        // change it.
        return new
        {
            edges_checked = edges.Count,
            framed_on_beam = edges.Count(e => e.Status == OpeningFraming.EdgeCheck.OnBeam),
            still_off = offBeam.Count,
            unframed = edges.Count(e => e.Status == OpeningFraming.EdgeCheck.Unframed),
            moved = moved.Select(a => new { member = a.Member, what = a.What }).ToList(),
            still_off_detail = offBeam.Select(e => new
            {
                slab = SlabCommon.TypedTag(e.Slab),
                edge = Describe(e),
            }).ToList(),
            resolution = offBeam.Count == 0
                ? "Every framed opening edge sits on its beam (or load-bearing wall) — no gap, no overhang."
                : "Each edge in 'still_off' is reported as 'opening_edge_off_beam': put the framing beam on the opening edge (its face on the edge), or a trimmer beam along it support to support — the opening's size stays as the stair / shaft needs it."
        };
    }
}
