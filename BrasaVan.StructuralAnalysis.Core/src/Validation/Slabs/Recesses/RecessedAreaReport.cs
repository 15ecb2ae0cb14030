/*
 * Builds an anonymous findings object from resolution outcomes. It details each completed outcome
 * whose panel is still among the members, lists each incomplete one with its reason, and words the
 * summary by how many panel edges RecessedSteps.Unframed reports.
 */
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;

/// <summary>The findings notice for <see cref="RecessedAreas" />'s cut-outs.</summary>
internal static class RecessedAreaReport
{
    public static object Build(
        IReadOnlyList<PlacedMember> members,
        IReadOnlyList<RecessedAreas.Outcome> outcomes,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        // Only beams with both end points can frame a step.
        var beams = members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
        // A completed outcome whose panel is no longer among the members is neither listed as
        // recessed nor as skipped, though it still counts in areas.
        var recessed = outcomes.Where(o => o.Done && members.Contains(o.Panel)).ToList();
        var unframed = recessed.Sum(o => RecessedSteps.Unframed(o.Panel, beams, walls).Count);

        return new
        {
            areas = outcomes.Count,
            recessed = recessed.Select(o => Recessed(o, beams, walls)).ToList(),
            skipped = outcomes.Where(o => !o.Done).Select(o => new { kind = o.Region.Kind, found = o.Region.Source, reason = o.What })
                .ToList(),
            summary = unframed == 0
                ? "Every recessed panel is set into an opening in its level's slab and every step has a beam under it."
                : unframed + " step(s) have no beam under them (see 'recess_step_without_beam'): run a beam along " +
                  "each step, support to support.",
        };
    }

    /// <summary>
    /// Example: a panel with RecessM 0.15 and ElevationZ 3.0 reports dropMm 150 and panelTopZ 2.85.
    /// </summary>
    static object Recessed(RecessedAreas.Outcome outcome, List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        var panel = outcome.Panel;
        return new
        {
            kind = outcome.Region.Kind,
            found = outcome.Region.Source,
            slab = RecessedCommon.Tag(outcome.Main),
            panel = RecessedCommon.Tag(panel),
            dropMm = Math.Round(panel.RecessM * 1000.0),
            areaM2 = SlabCommon.R(outcome.Region.AreaM2),
            levelZ = SlabCommon.R(panel.ElevationZ),
            panelTopZ = SlabCommon.R(panel.ElevationZ - panel.RecessM),
            steps = Steps(panel, beams, walls),
        };
    }

    static List<object> Steps(PlacedMember panel, List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        // Each panel edge is one step. framed names the beam found by BeamAlong, otherwise "a
        // load-bearing wall" when SlabEdgeCarried holds, otherwise null.
        return RecessedSteps.Edges(panel).Select(e => (object)new
        {
            from = new { x = SlabCommon.R(e.A.X), y = SlabCommon.R(e.A.Y) },
            to = new { x = SlabCommon.R(e.B.X), y = SlabCommon.R(e.B.Y) },
            lengthM = SlabCommon.R(SlabCommon.Len(e.A, e.B)),
            framed = RecessedSteps.BeamAlong(e.A, e.B, panel.ElevationZ, beams)
                     ?? (StructuralLayoutValidator.SlabEdgeCarried(panel, e.A, e.B, beams, walls) ? "a load-bearing wall" : null),
        }).ToList();
    }

}
