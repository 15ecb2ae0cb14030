using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalmeZa;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Pins members that are fully restrained at an end sitting on a plate node. Such an end can
/// reach the solve as a decoupled, singular block; releasing the end's rotations removes it.
///
/// When the member's far end carries neither a support nor another member, a support is
/// fabricated there so the released member stays restrained. Members deeper than
/// <see cref="MaxHostedMemberDepthMm"/> are treated as through members and left untouched.
/// </summary>
public static class PlateHostMismatchPinner
{
    /// <summary>
    /// Tallest member (section depth) the pin may release. Members with a known section depth
    /// above this value keep their end fixities.
    /// </summary>
    public const double MaxHostedMemberDepthMm = 150.0;

    /// <summary>
    /// Mutate <paramref name="model"/> in place: release the rotations of any member end that is
    /// fully fixed and sits on a plate node. Returns the number of release actions (a member may
    /// pin both ends).
    /// </summary>
    public static int Pin(Models.SkyCivModel model)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        // Without members or plates no end can sit on a plate node.
        if (model.Members.Count == 0 || (model.Plates?.Count ?? 0) == 0) return 0;

        var plateNodeSet = new HashSet<int>();
        if (model.Plates != null)
            foreach (var plate in model.Plates.Values)
                foreach (var n in plate.Nodes) plateNodeSet.Add(n);
        if (plateNodeSet.Count == 0) return 0;

        // Node-degree census: count every member endpoint (same incidence rule as
        // PlateBearingSupportInserter).
        var memberDegree = new Dictionary<int, int>();
        foreach (var m in model.Members.Values)
        {
            memberDegree[m.NodeA] = (memberDegree.TryGetValue(m.NodeA, out var da) ? da : 0) + 1;
            memberDegree[m.NodeB] = (memberDegree.TryGetValue(m.NodeB, out var db) ? db : 0) + 1;
        }

        var stockSupports = new HashSet<int>(model.Supports.Values.Select(s => s.Node));
        var nextSupportKey = (model.Supports.Keys
            .Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
            .DefaultIfEmpty(0)
            .Max()) + 1;

        var depthCache = new Dictionary<int, double?>();
        var actions = 0;
        var fabricated = 0;
        // The keys are copied first, so the loop reads a fixed set of members while it mutates
        // them and model.Supports.
        foreach (var memberKey in model.Members.Keys.ToList())
        {
            var member = model.Members[memberKey];

            // An unknown depth (null) does not exclude the member, so members with non-template
            // sections are still pinned.
            var depth = SectionDepthMm(member.SectionId, model, depthCache);
            if (depth.HasValue && depth.Value > MaxHostedMemberDepthMm)
                continue; // A through member keeps its end fixities.

            foreach (var (isA, nodeId, fix) in new[]
                     {
                         (true, member.NodeA, member.FixityA),
                         (false, member.NodeB, member.FixityB),
                     })
            {
                // This is an exact ordinal comparison, so lowercase or partly fixed codes are left
                // unchanged.
                if (fix != "FFFFFF")
                    continue; // Only a fully fixed end is released.
                if (!plateNodeSet.Contains(nodeId))
                    continue; // Not on a plate node.

                // The far end: where the member's restraint must come from once this end is released.
                var farNode = isA ? member.NodeB : member.NodeA;

                // A far end with a support or another member keeps the member restrained;
                // otherwise a support is fabricated there.
                var farRestrained = stockSupports.Contains(farNode) ||
                                    (memberDegree.TryGetValue(farNode, out var farDegree) && farDegree > 1);
                if (!farRestrained)
                {
                    // The support sets only Node, so its restraint code is whatever SkyCivSupport
                    // holds by default.
                    model.Supports[IdKey(nextSupportKey)] =
                        new Models.SkyCivSupport
                        {
                            Node = farNode,
                        };
                    nextSupportKey++;
                    // Recording the node prevents a second fabricated support there, from this
                    // member's other end or from a later member.
                    stockSupports.Add(farNode);
                    fabricated++;
                }

                // Release the MEMBER END rotations.
                if (isA)
                    member.FixityA = "FFFRRR";
                else
                    member.FixityB = "FFFRRR";
                // Counted per end, so a member pinned at both ends adds 2.
                actions++;
            }
        }

        if (fabricated > 0)
            DortaRex.Instance.Info($"[PlateHostMismatchPinner] fabricated {fabricated} fixed support(s) (FFFFFF) " +
                                    "at the far end of pinned members that had no other restraint");
        return actions;
    }

    /// <summary>
    /// Web depth (h, falling back to D) of a member's section in millimetres, or <c>null</c>
    /// when the section is not a template section or carries neither dimension. Results are
    /// cached per section id.
    /// </summary>
    private static double? SectionDepthMm(int sectionId, Models.SkyCivModel model,
        Dictionary<int, double?> cache)
    {
        if (cache.TryGetValue(sectionId, out var hit)) return hit;
        double? depth = null;
        // Only template sections yield a depth. Any other section type caches null.
        if (model.Sections.TryGetValue(sectionId.ToString(CultureInfo.InvariantCulture), out var boxed)
            && boxed is Models.SkyCivTemplateSection info)
        {
            var dims = info.Info?.Dimensions;
            if (dims != null)
            {
                // h wins over D when both are present.
                if (dims.TryGetValue("h", out var h)) depth = h;
                else if (dims.TryGetValue("D", out var dd)) depth = dd;
            }
        }
        // A null result is cached as well, so each section id is looked up at most once.
        cache[sectionId] = depth;
        return depth;
    }

    private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);
}
