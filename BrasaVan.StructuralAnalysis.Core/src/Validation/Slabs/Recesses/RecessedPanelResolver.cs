/*
 * Turns each requested recess region into edits of the shared member list. Regions are handled
 * largest first. Each one is rejected with a reason unless its drop lies in (0, 0.3] m and a
 * single unrecessed slab on its level surrounds it. An existing matching hole in that slab is
 * reused, or a new one is cut. A slab matching the region is reused as the panel, or a new one is
 * appended. The panel then takes the opening's outline, the surrounding slab's elevation and the
 * drop as RecessM. Members in the keep set are neither cut nor refilled. Every region yields one
 * outcome whose What text says what happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses.RecessedCommon;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;

// Sinks the floor for each requested recess region: cuts an opening into the slab around it
// and sets a lowered panel into that opening.
internal sealed class RecessedPanelResolver
{
    // How much two outlines must have in common to count as the same area.
    private const double SameAreaShare = 0.8;

    // How much of the pocket a slab must cover to be the one around it.
    private const double InsideShare = 0.9;
    /// <summary>
    /// The caller's list, changed in place: panels are appended, and holes are added to slabs in
    /// it.
    /// </summary>
    private readonly List<PlacedMember> _members;
    /// <summary>
    /// Members that must stay as they are. Null means none are locked.
    /// </summary>
    private readonly ICollection<PlacedMember> _keep;
    /// <summary>
    /// Counts panels added during one Resolve call, so new tags run RS1-…, RS2-… without repeating
    /// across regions.
    /// </summary>
    private int _panels;

    private RecessedPanelResolver(List<PlacedMember> members, ICollection<PlacedMember> keep)
    {
        _members = members;
        _keep = keep;
    }

    internal static List<RecessedAreas.Outcome> Resolve(
        List<PlacedMember> members, IReadOnlyList<RecessedAreas.Region> regions,
        ICollection<PlacedMember> keep)
    {
        var outcomes = new List<RecessedAreas.Outcome>();
        if (members == null || regions == null) return outcomes;

        var resolver = new RecessedPanelResolver(members, keep);
        // Panels and openings added for an earlier, larger region are already in _members when
        // later regions are resolved. Added panels have RecessM > 0, so SlabAround never picks
        // them as a surrounding slab.
        foreach (var region in regions.OrderByDescending(g => g.AreaM2))
            outcomes.Add(resolver.ResolveRegion(region));
        return outcomes;
    }

    private bool IsLocked(PlacedMember m) => _keep != null && _keep.Contains(m);

    private RecessedAreas.Outcome ResolveRegion(RecessedAreas.Region region)
    {
        var outcome = new RecessedAreas.Outcome { Region = region };
        // A drop of zero or less, or above 0.3 m, is rejected; exactly 0.3 m is accepted.
        if (region.DropM <= 0 || region.DropM > 0.3)
            return NotRecessed(outcome, $"not recessed: a {Mm(region.DropM)} mm drop is not a recess");

        // Candidates are elevated slabs with a usable outline within 0.3 m of the region's level.
        // These include panels already recessed.
        var level = _members.Where(m =>
                m.Type == PlacedMemberType.Slab && !m.OnGrade && m.Outline != null && m.Outline.Count >= 3 &&
                Math.Abs(m.ElevationZ - region.LevelZ) <= 0.3)
            .ToList();
        var samples = Samples(region.Outline);
        if (samples.Count == 0)
            return NotRecessed(outcome, "not recessed: its boundary encloses no area");

        // A slab that already shares at least 80% with the region is reused as the panel rather
        // than adding another.
        var panel = level.FirstOrDefault(s => Shared(s.Outline, region.Outline) >= SameAreaShare);
        // The panel is excluded, so a slab matching the region cannot also be the slab around it.
        var main = SlabAround(level, panel, samples);
        if (main == null)
            return NotRecessed(outcome, panel == null
                ? "not recessed: no slab on its level around it"
                : $"not recessed: slab {Tag(panel)} covers it with no slab around it — a floor " +
                  "of its own, not a recess in one");

        // A hole already matching the region is reused, so resolving the same region again does
        // not cut a second opening.
        var opening = main.Holes?.FirstOrDefault(h =>
            h != null && h.Count >= 3 && Shared(h, region.Outline) >= SameAreaShare);
        // Checked before any cut, so a refused region leaves the slab unchanged. With no matched
        // opening, every valid hole touching a sample point counts as another opening.
        if (HasOtherOpening(main, opening, samples))
            return NotRecessed(outcome, $"not recessed: slab {Tag(main)} already has another opening " +
                                        "(a stair or shaft) inside it — left as it is");
        if (opening == null)
        {
            // A locked slab with no matching hole is not cut.
            if (IsLocked(main))
                return NotRecessed(outcome, $"not recessed: slab {Tag(main)} is already in the " +
                                            "model and is not cut");
            opening = CutOpening(main, region);
        }

        // A locked panel is reported as existing and is not refilled. An opening found or cut
        // above stays in the slab.
        if (panel != null && IsLocked(panel))
        {
            outcome.Main = main;
            outcome.Panel = panel;
            outcome.What = $"panel {Tag(panel)} is already in the model";
            return outcome;
        }

        panel ??= AddPanel(main);
        FillPanel(panel, main, opening, region);
        outcome.Main = main;
        outcome.Panel = panel;
        outcome.What = $"{region.Kind} ({region.Source}): slab {Tag(main)} recessed {Mm(region.DropM)} mm " +
                       $"over {F(region.AreaM2)} m² — panel {Tag(panel)}, its top at z = " +
                       $"{F(main.ElevationZ - region.DropM)}, set into an opening cut in {Tag(main)}; " +
                       "every step gets a beam (beams around every opening)";
        return outcome;
    }

    private static RecessedAreas.Outcome NotRecessed(RecessedAreas.Outcome outcome, string why)
    {
        outcome.What = why;
        return outcome;
    }

    // The largest unrecessed slab on the level, other than the panel, that covers most of the pocket.
    private static PlacedMember SlabAround(
        List<PlacedMember> level, PlacedMember panel, List<Vec3> samples) =>
        level.Where(s => !ReferenceEquals(s, panel) && s.RecessM <= 0 &&
                         samples.Count(p => StructuralLayoutValidator.PointInPolygon(p, s.Outline)) >=
                         InsideShare * samples.Count)
            .OrderByDescending(s => Math.Abs(StructuralLayoutValidator.SignedArea(s.Outline)))
            .FirstOrDefault();

    private static bool HasOtherOpening(PlacedMember main, List<Vec3> opening, List<Vec3> samples) =>
        main.Holes != null && main.Holes.Any(h =>
            !ReferenceEquals(h, opening) && h != null && h.Count >= 3 &&
            samples.Any(p => StructuralLayoutValidator.PointInPolygon(p, h)));

    /// <summary>
    /// The hole is stored at the slab's elevation with clockwise winding and appended to its hole
    /// list, which is created when null.
    /// </summary>
    private static List<Vec3> CutOpening(PlacedMember main, RecessedAreas.Region region)
    {
        var opening = Orient(region.Outline, main.ElevationZ, ccw: false);
        (main.Holes ??= new List<List<Vec3>>()).Add(opening);
        return opening;
    }

    /// <summary>
    /// Only type, tag, material and thickness are set here. FillPanel supplies the geometry.
    /// </summary>
    private PlacedMember AddPanel(PlacedMember main)
    {
        var panel = new PlacedMember
        {
            Type = PlacedMemberType.Slab, Tag = $"RS{++_panels}-{Tag(main)}",
            Material = main.Material, ThicknessM = main.ThicknessM
        };
        _members.Add(panel);
        return panel;
    }

    /// <summary>
    /// The outline is a counter-clockwise copy of the opening, so the panel and the hole do not
    /// share a list. Any earlier holes of a reused slab are dropped. The elevation stays at the
    /// surrounding slab's level, and the drop is carried only in RecessM.
    /// </summary>
    private static void FillPanel(PlacedMember panel, PlacedMember main, List<Vec3> opening, RecessedAreas.Region region)
    {
        panel.Outline = Orient(opening, main.ElevationZ, ccw: true);
        panel.Holes = new List<List<Vec3>>();
        panel.ElevationZ = main.ElevationZ;
        panel.RecessM = region.DropM;
        panel.Reason =
            $"recessed {region.Kind} panel ({region.Source}): its top {Mm(region.DropM)} mm below the " +
            $"level, set into an opening in slab {Tag(main)} and carried by the beams at its steps " +
            "(added automatically)";
    }
}
