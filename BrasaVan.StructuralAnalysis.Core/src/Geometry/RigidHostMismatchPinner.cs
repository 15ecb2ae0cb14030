using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Coarse rigid-fix cleanup for <b>FFFFFF-fixed member ends terminating on a much deeper
/// host member</b>.
///
/// <para>
/// <b>Pattern being targeted.</b>
/// A member end E is fixed FFFFFF. Its node N is also an endpoint of another member M.
/// When both section depths are known, M's structural depth is ≥
/// <see cref="DepthRatioThreshold"/> (2×) times E's section depth. When E's depth is
/// unknown but M's is known, M's depth is ≥ <see cref="CustomSectionHostDepthThresholdMm"/>.
/// Depth is read from the section template's Dimensions bag (<c>h</c>, else <c>D</c>).
/// </para>
///
/// <para>
/// Such an end is released to FFFRRR. If the member's far endpoint has no support and is
/// attached to no other member, a support is fabricated there. A count of fabricated
/// supports is logged.
/// </para>
/// </summary>
public static class RigidHostMismatchPinner
{
    /// <summary>
    /// 2× depth ratio threshold: the counterpart member must be at least twice as
    /// deep as the FFFFFF member.
    /// </summary>
    public const double DepthRatioThreshold = 2.0;

    /// <summary>
    /// Absolute counterpart depth threshold used when the FFFFFF member's own depth
    /// cannot be resolved.
    /// </summary>
    public const double CustomSectionHostDepthThresholdMm = 300.0;

    /// <summary>
    /// Applies the coarse rigid-mismatch pin to a model in place.
    /// </summary>
    /// <param name="skip">
    /// Member keys (the model's <c>Members</c> dictionary keys) whose FFFFFF ends must
    /// be left untouched. May be <c>null</c> or empty — in that case no members are skipped.
    /// </param>
    /// <returns>
    /// Total FFFFFF ends released. Returns 0 when the model has no members.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="model"/> is null.</exception>
    public static int Pin(SkyCivModel model, ISet<string>? skip = null)
    {
        // An empty model returns 0 before any index is built, and no supports are added.
        if (model is null) throw new ArgumentNullException(nameof(model));
        if (model.Members.Count == 0) return 0;

        // ── Build node-owner index needed to find the counterpart member ─────────
        // node ID → list of (memberKey, isA) pairs for every member attached.
        var owners = new Dictionary<int, List<(string memberKey, bool isA)>>();
        // A member is listed once under each end node. A member whose two ends share a node
        // appears twice there, and both entries are skipped by the self check below.
        foreach (var kv in model.Members)
        {
            AddOwner(owners, kv.Value.NodeA, kv.Key, isA: true);
            AddOwner(owners, kv.Value.NodeB, kv.Key, isA: false);
        }

        // ── Build per-node member-attachment count (for shared-support guard) ────
        var attachCount = new Dictionary<int, int>();
        // Counts member ends, not distinct members, so a node used by both ends of one member
        // counts 2.
        foreach (var m in model.Members.Values)
        {
            attachCount[m.NodeA] = attachCount.TryGetValue(m.NodeA, out var a) ? a + 1 : 1;
            attachCount[m.NodeB] = attachCount.TryGetValue(m.NodeB, out var b) ? b + 1 : 1;
        }

        // ── Index existing supports by node for idempotency ──────────────────────
        var existingSupportNodes = new HashSet<int>(
            model.Supports.Values.Select(s => s.Node));

        // Next key for new support entries.
        int nextSupportKey = (model.Supports.Keys
            .Select(k => { int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v); return v; })
            .DefaultIfEmpty(0)
            .Max()) + 1;

        // ── Section-depth cache keyed by SectionId ────────────────────────────────
        // Avoids repeated parsing when many members share the same section.
        var depthCache = new Dictionary<int, double?>();

        int mismatchCount    = 0;
        int fabricatedSupports = 0;

        // ── Per-member scan ───────────────────────────────────────────────────────
        foreach (var kv in model.Members.ToList())
        {
            string memberKey = kv.Key;
            var    member    = kv.Value;

            // Skip members the caller wants left untouched.
            if (skip != null && skip.Contains(memberKey)) continue;

            // Compute this member's section depth once (Section template path).
            double? memberDepth = GetMemberDepth(member.SectionId, model, depthCache);

            // Examine both ends of this member.
            foreach (var (isA, nodeId, fixity) in new[]
            {
                (true,  member.NodeA, member.FixityA),
                (false, member.NodeB, member.FixityB),
            })
            {
                // Only FFFFFF ends.
                if (fixity != "FFFFFF") continue;

                // Find a DIFFERENT member that is attached at this node.
                if (!owners.TryGetValue(nodeId, out var sharedMembers)) continue;

                bool hasMismatchedCounterpart = false;
                foreach (var (otherKey, _) in sharedMembers)
                {
                    // Only other members can act as host. A member never qualifies against itself.
                    if (otherKey == memberKey) continue;
                    var other = model.Members[otherKey];

                    double? otherDepth = GetMemberDepth(other.SectionId, model, depthCache);

                    // The ratio test does not depend on units. With a 150 deep member, a 300 host
                    // qualifies and a 299 host does not. A zero own depth lets any host with a
                    // known depth qualify.
                    if (memberDepth != null && otherDepth != null)
                    {
                        // Both depths known → compare numerically.
                        if (otherDepth.Value >= DepthRatioThreshold * memberDepth.Value)
                        {
                            hasMismatchedCounterpart = true;
                            break;
                        }
                    }
                    else if (memberDepth == null && otherDepth != null)
                    {
                        // Own depth unknown → compare counterpart against the absolute threshold.
                        if (otherDepth.Value >= CustomSectionHostDepthThresholdMm)
                        {
                            hasMismatchedCounterpart = true;
                            break;
                        }
                    }
                }

                if (!hasMismatchedCounterpart) continue;

                // ── Fabricate a support at the far endpoint ──────────────────────
                int farHost   = isA ? member.NodeB : member.NodeA;

                // Only add if no support references the far node and no other member restrains it.
                bool farRestrained = existingSupportNodes.Contains(farHost)
                    || (attachCount.TryGetValue(farHost, out var farCount) && farCount > 1);
                // Restrained means an existing support, or more than one member end at the far
                // node. Only a far end that dangles free gets a support, so releasing the near end
                // does not leave the member unstable.
                if (!farRestrained)
                {
                    // Keys continue after the highest numeric key; keys that are not numeric count
                    // as 0. For example, keys "3" and "A" give "4", and no supports gives "1".
                    model.Supports[nextSupportKey.ToString(CultureInfo.InvariantCulture)] = new SkyCivSupport
                    {
                        Node = farHost,
                    };
                    nextSupportKey++;
                    // Recorded at once, so a later end pointing at the same far node does not add
                    // a second support.
                    existingSupportNodes.Add(farHost);
                    fabricatedSupports++;
                }

                // ── Apply the coarse rigid-mismatch pin ───────────────────────────
                if (isA)
                    member.FixityA = "FFFRRR";
                else
                    member.FixityB = "FFFRRR";
                // Counts released ends, not members or supports. A member with both ends released
                // counts 2, and the release happens whether or not a support was added.
                mismatchCount++;
            }
        }

        if (fabricatedSupports > 0)
        {
            DortaRex.Instance.Info($"[RigidHostMismatchPinner] fabricated {fabricatedSupports} fixed support(s) (FFFFFF) " +
                      $"at the far end of pinned members that had no other restraint");
        }

        return mismatchCount;
    }

    // --- Private helpers ---

    /// <summary>
    /// Registers a (memberKey, isA) entry in the node-owner index.
    /// </summary>
    private static void AddOwner(
        Dictionary<int, List<(string memberKey, bool isA)>> owners,
        int nodeId,
        string memberKey,
        bool isA)
    {
        if (!owners.TryGetValue(nodeId, out var list))
            owners[nodeId] = list = new List<(string, bool)>();
        list.Add((memberKey, isA));
    }

    /// <summary>
    /// Resolves the structural depth (h, else D) for the section referenced by
    /// <paramref name="sectionId"/>, using the cache to avoid repeated parsing.
    /// Returns null when the section is missing, not a
    /// <see cref="SkyCivTemplateSection"/>, or has no parseable depth in its bag.
    /// </summary>
    private static double? GetMemberDepth(
        int sectionId,
        SkyCivModel model,
        Dictionary<int, double?> cache)
    {
        // Null results are cached too, so a section with no usable depth is looked up only once.
        if (cache.TryGetValue(sectionId, out var cached)) return cached;

        double? depth = null;
        if (model.Sections.TryGetValue(sectionId.ToString(CultureInfo.InvariantCulture), out var sec) &&
            sec is SkyCivTemplateSection ts)
        {
            var dims = ts.Info?.Dimensions;
            if (dims != null)
            {
                // 'h' = depth axis.
                if (dims.TryGetValue("h", out double hVal)) depth = hVal;
                // 'D' = outer diameter for circular hollow sections — same semantic as h.
                else if (dims.TryGetValue("D", out double dVal)) depth = dVal;
            }
        }

        cache[sectionId] = depth;
        return depth;
    }
}
