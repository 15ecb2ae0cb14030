using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using Serilog;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Multi-stage fixpoint near-node healer for a parsed <see cref="SkyCivModel"/>.
/// Absorbs small gaps left between beam ends so the member connectivity graph
/// becomes connected.
///
/// Connectivity is computed per-member only — never per-plate.
/// </summary>
public sealed class GeometryHealer
{
    /// <summary>
    /// Heals near-node gaps in <paramref name="model"/> in place and returns a report.
    /// </summary>
    /// <remarks>
    /// <see cref="HealingReport.QualityGatePassed"/> is computed from the residual
    /// orphan-node count relative to the number of member endpoints — small orphan
    /// counts keep the gate green, while a larger residual logs a warning and writes
    /// a residual sidecar for the project.
    /// </remarks>
    public HealingReport Heal(SkyCivModel model, HealingTolerances tolerances, string projectName = "unknown")
    {
        if (model is null) throw new System.ArgumentNullException(nameof(model));
        if (tolerances is null) throw new System.ArgumentNullException(nameof(tolerances));

        int nodesBefore = model.Nodes.Count;
        int membersBefore = model.Members.Count;
        int componentsBefore = CountMemberComponents(model);

        double maxMergeMetres = 0.0;
        int stageReached = 0;
        int totalMerges = 0;

        // Stages 1-3 run with increasing tolerances until the model is connected.
        var stages = new (double h, double v, int stage)[]
        {
            (tolerances.Stage1Horiz, tolerances.Stage1Vert, 1),
            (tolerances.Stage2Horiz, tolerances.Stage2Vert, 2),
            (tolerances.Stage3Horiz, tolerances.Stage3Vert, 3),
        };

        foreach (var (h, v, stageId) in stages)
        {
            // A model with no members has zero components and also stops here, so no stage runs
            // and StageReached stays 0.
            if (CountMemberComponents(model) <= 1) break;
            // Set before merging, so StageReached names the last stage that ran even when it
            // merged nothing.
            stageReached = stageId;

            // Each stage makes one pass against a fresh largest-component snapshot. Components
            // still loose after it fall through to the next, wider stage.
            int merges = MergeIntoLargestComponent(model, h, v, out double stageMaxMerge);
            totalMerges += merges;
            if (stageMaxMerge > maxMergeMetres) maxMergeMetres = stageMaxMerge;

            // Tolerances are in metres and logged in millimetres. For example, 0.025 logs as 25mm.
            Log.Information(
                "GeometryHealer stage {Stage}: {Merges} merges at h={H:F0}mm v={V:F0}mm",
                stageId, merges, h * 1000.0, v * 1000.0);
        }

        // Final tolerance fallback. Run the stage-4 tolerance in a convergence
        // loop: each pass uses a fresh largest-component snapshot so that nodes
        // absorbed earlier no longer pre-seed the target.
        if (CountMemberComponents(model) > 1)
        {
            stageReached = 4;
            int passesRun = 0;
            // This loop ends: a pass that merges removes those node ids from every member, and no
            // later pass can bring them back, so the member node set strictly shrinks.
            while (true)
            {
                double passMax = 0.0;
                int merges = MergeIntoLargestComponent(
                    model,
                    tolerances.Stage4Horiz,
                    tolerances.Stage4Vert,
                    out double threadMax);
                totalMerges += merges;
                // The largest merge of this pass is folded into the run-wide maximum, which the
                // report gives in millimetres.
                if (threadMax > passMax) passMax = threadMax;
                if (passMax > maxMergeMetres) maxMergeMetres = passMax;
                passesRun++;

                // Only passes that merged are logged. The final zero-merge pass still counts in
                // passesRun.
                if (merges > 0)
                    Log.Information(
                        "GeometryHealer stage 4 pass {Pass}: {Merges} merges at h={H:F0}mm v={V:F0}mm",
                        passesRun, merges, tolerances.Stage4Horiz * 1000.0, tolerances.Stage4Vert * 1000.0);

                // Bail once a pass merges zero nodes (converged) or once the
                // model is fully connected.
                if (merges == 0 || CountMemberComponents(model) <= 1) break;
            }
        }

        int nodesAfter = model.Nodes.Count;
        int membersAfter = model.Members.Count;
        int componentsAfter = CountMemberComponents(model);
        // Orphans are the nodes of every component strictly smaller than the largest. Components
        // tied for largest size are all excluded.
        var orphanedMemberNodes = GetOrphanedMemberNodes(model);
        int memberEndpointNodes = CountMemberEndpointNodes(model);
        // Gate: orphans must be a small fraction of the member endpoints so a
        // mostly-connected model with a handful of fragments stays green, but a
        // geometrically fragmented model is flagged.
        int allowedOrphans = System.Math.Max(2, memberEndpointNodes / 200);
        // Integer division with a floor of 2. For example, 1000 endpoints allow 5 orphans, while
        // 300 endpoints allow 300/200 = 1, raised to 2.
        bool gatePassed = orphanedMemberNodes.Count <= allowedOrphans;

        if (gatePassed)
        {
            Log.Information(
                "GeometryHealer DONE: nodes {NodesBefore}→{NodesAfter}, members {MembersBefore}→{MembersAfter}, components {ComponentsBefore}→{ComponentsAfter}, max merge {MaxMm:F1}mm at stage {Stage} — gate PASSED",
                nodesBefore, nodesAfter, membersBefore, membersAfter, componentsBefore, componentsAfter,
                maxMergeMetres * 1000.0, stageReached);
        }
        else
        {
            Log.Warning(
                "GeometryHealer DONE: nodes {NodesBefore}→{NodesAfter}, members {MembersBefore}→{MembersAfter}, components {ComponentsBefore}→{ComponentsAfter}, max merge {MaxMm:F1}mm at stage {Stage} — gate FAILED: {Residual} residual disconnected nodes (threshold {Threshold}); results will be marked degraded",
                nodesBefore, nodesAfter, membersBefore, membersAfter, componentsBefore, componentsAfter,
                maxMergeMetres * 1000.0, stageReached, orphanedMemberNodes.Count, allowedOrphans);
        }

        // The merge distance is tracked in metres and stored in millimetres, matching the report's
        // unit.
        var report = new HealingReport(
            NodesBefore: nodesBefore,
            NodesAfter: nodesAfter,
            MembersBefore: membersBefore,
            MembersAfter: membersAfter,
            ConnectedComponentsBefore: componentsBefore,
            ConnectedComponentsAfter: componentsAfter,
            MaxMergeDistanceMm: maxMergeMetres * 1000.0,
            StageReached: stageReached,
            TotalMerges: totalMerges,
            QualityGatePassed: gatePassed,
            ResidualDisconnectedNodeIds: orphanedMemberNodes);

        // Emit the residual sidecar when the gate failed. Best-effort: a sidecar
        // write failure must never fail healing.
        if (!gatePassed)
        {
            try
            {
                ResidualSidecar.Dump(model, report, tolerances, projectName);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "ResidualSidecar.Dump failed — sidecar not written for {Project}", projectName);
            }
        }

        return report;
    }

    // ──────────────────────────────────────────────────────────────────────
    // Internal helpers — pure graph algorithms operating on SkyCivModel.
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>Counts connected components over the member-only adjacency graph.</summary>
    private static int CountMemberComponents(SkyCivModel model)
    {
        // Each call rebuilds the graph from the current Members, so counts reflect merges applied
        // so far.
        var adj = BuildMemberAdjacency(model);
        var nodesInUse = adj.Item1; // union of all node ids in members
        if (nodesInUse.Count == 0) return 0;

        var visited = new HashSet<int>();
        int components = 0;
        foreach (int start in nodesInUse)
        {
            if (visited.Contains(start)) continue;
            components++;
            DfsFlood(start, adj.Item2, visited, collectInto: null);
        }
        return components;
    }

    /// <summary>
    /// Counts unique member endpoints (union of NodeA / NodeB across
    /// <see cref="SkyCivModel.Members"/>). Used by the diagnostic gate.
    /// </summary>
    private static int CountMemberEndpointNodes(SkyCivModel model)
    {
        var endpoints = new HashSet<int>();
        foreach (var m in model.Members.Values)
        {
            endpoints.Add(m.NodeA);
            endpoints.Add(m.NodeB);
        }
        return endpoints.Count;
    }

    private static List<int> GetOrphanedMemberNodes(SkyCivModel model)
    {
        var adj = BuildMemberAdjacency(model);
        var nodesInUse = adj.Item1;
        if (nodesInUse.Count == 0) return new List<int>();

        var components = FindComponents(nodesInUse, adj.Item2);
        if (components.Count <= 1) return new List<int>();

        var largest = components.Max(c => c.Count);
        return components
            .Where(c => c.Count < largest)
            .SelectMany(c => c)
            .ToList();
    }


    /// <summary>Returns the node-id sets of every connected component over the members graph.</summary>
    private static List<HashSet<int>> FindComponents(
        HashSet<int> nodeIds,
        Dictionary<int, HashSet<int>> adj)
    {
        var visited = new HashSet<int>();
        var components = new List<HashSet<int>>();
        foreach (int start in nodeIds)
        {
            if (visited.Contains(start)) continue;
            var collected = new HashSet<int>();
            DfsFlood(start, adj, visited, collected);
            components.Add(collected);
        }
        return components;
    }

    /// <summary>
    /// Generic DFS flood, marking <paramref name="visited"/> and optionally
    /// collecting node ids into <paramref name="collectInto"/>.
    /// </summary>
    private static void DfsFlood(
        int start,
        Dictionary<int, HashSet<int>> adj,
        HashSet<int> visited,
        HashSet<int>? collectInto)
    {
        var stack = new Stack<int>();
        stack.Push(start);
        while (stack.Count > 0)
        {
            int n = stack.Pop();
            // A node can be pushed more than once. Repeats are skipped when popped, and the
            // explicit stack avoids recursion depth on long beam chains.
            if (!visited.Add(n)) continue;
            collectInto?.Add(n);
            if (adj.TryGetValue(n, out var nbrs))
            {
                foreach (var nb in nbrs) stack.Push(nb);
            }
        }
    }

    /// <summary>
    /// Builds the member-only adjacency graph: every NodeA/NodeB pair of every
    /// member contributes one undirected edge. Operates on model.Members exclusively
    /// — plate nodes stay isolated by construction.
    /// </summary>
    private static (HashSet<int> nodesInUse, Dictionary<int, HashSet<int>> adj) BuildMemberAdjacency(SkyCivModel model)
    {
        var nodesInUse = new HashSet<int>();
        var adj = new Dictionary<int, HashSet<int>>();

        foreach (var m in model.Members.Values)
        {
            nodesInUse.Add(m.NodeA);
            nodesInUse.Add(m.NodeB);

            // The set-based neighbour lists turn parallel members into one edge. A self-loop
            // member lists its node as its own neighbour, which the flood skips as already
            // visited.
            if (!adj.TryGetValue(m.NodeA, out var setA)) adj[m.NodeA] = setA = new HashSet<int>();
            if (!adj.TryGetValue(m.NodeB, out var setB)) adj[m.NodeB] = setB = new HashSet<int>();
            setA.Add(m.NodeB);
            setB.Add(m.NodeA);
        }

        return (nodesInUse, adj);
    }

    /// <summary>
    /// Merges nearby nodes into the largest connected component. For each node of
    /// every non-largest component, finds the nearest node of the largest component
    /// within the tolerances and builds a single-pass merge mapping. Applies the map
    /// once to members, plates, supports, point loads and area loads; removes
    /// merged-away nodes; de-duplicates member collisions. Returns the number of
    /// merged nodes.
    /// </summary>
    /// <param name="model">Model to mutate in place.</param>
    /// <param name="hTol">Horizontal tolerance (XZ plane, metres).</param>
    /// <param name="vTol">Vertical tolerance (Y axis, metres).</param>
    /// <param name="maxMergeMetres">Set to the largest single merge distance for this stage.</param>
    /// <remarks>
    /// A candidate qualifies when its vertical offset is within <paramref name="vTol"/>
    /// and its XZ distance is within <paramref name="hTol"/>; among qualifying
    /// candidates the smallest 3D euclidean distance wins.
    /// </remarks>
    private static int MergeIntoLargestComponent(
        SkyCivModel model,
        double hTol,
        double vTol,
        out double maxMergeMetres)
    {
        maxMergeMetres = 0.0;

        var adj = BuildMemberAdjacency(model);
        var nodesInUse = adj.Item1;
        if (nodesInUse.Count == 0) return 0;

        var comps = FindComponents(nodesInUse, adj.Item2);
        if (comps.Count <= 1) return 0;

        // The largest component is the merge target.
        comps.Sort((a, b) => b.Count.CompareTo(a.Count));
        // Equal-sized components keep no defined order, because List.Sort is not stable. Among
        // ties, the target is whichever sorts first.
        var largest = comps[0];

        // Snapshot the largest component's coordinates.
        var largestPositions = new List<(int id, double x, double y, double z)>(largest.Count);
        foreach (int ln in largest)
        {
            // Largest-component ids without a Nodes entry have no coordinates and cannot be
            // targets. If none have coordinates, nothing merges.
            if (model.Nodes.TryGetValue(IdKey(ln), out var nd))
                largestPositions.Add((ln, nd.X, nd.Y, nd.Z));
        }
        if (largestPositions.Count == 0) return 0;

        // This is the squared horizontal tolerance, so it can be compared with squared XZ
        // distances without a square root. For example, hTol 0.05 m gives 0.0025.
        double maxDist = hTol * hTol;
        var mergeMap = new Dictionary<int, int>();

        // Targets come only from the largest component, snapshotted before any mutation. No merge
        // target is ever also a key, so one lookup per reference is enough.
        for (int ci = 1; ci < comps.Count; ci++)
        {
            var comp = comps[ci];
            foreach (int missingId in comp)
            {
                // A loose node without coordinates is left unmerged.
                if (!model.Nodes.TryGetValue(IdKey(missingId), out var missingNode)) continue;

                int? bestTarget = null;
                double bestDist = double.MaxValue;

                foreach (var (id, x, y, z) in largestPositions)
                {
                    double dy = missingNode.Y - y;
                    // Y is the vertical axis. It gets its own tolerance, separate from the XZ
                    // radius.
                    if (System.Math.Abs(dy) > vTol) continue; // vertical-only gate

                    double dx = missingNode.X - x;
                    double dz = missingNode.Z - z;
                    double xzSq = dx * dx + dz * dz;

                    // Horizontal tolerance check.
                    if (xzSq > maxDist) continue;

                    // Tiebreaker: 3D euclidean among vertical-eligible candidates.
                    double dist3 = xzSq + dy * dy;
                    // The comparison is strict, so on equal distances the candidate met first in
                    // snapshot order wins.
                    if (dist3 < bestDist)
                    {
                        bestDist = dist3;
                        bestTarget = id;
                    }
                }

                if (bestTarget.HasValue)
                {
                    mergeMap[missingId] = bestTarget.Value;
                    double dist = System.Math.Sqrt(bestDist);
                    if (dist > maxMergeMetres) maxMergeMetres = dist;
                }
            }
        }

        if (mergeMap.Count == 0) return 0;
        // This is the number of nodes merged, not the number of components joined.
        ApplyMergeMap(model, mergeMap);
        return mergeMap.Count;
    }

    /// <summary>
    /// Public-API entry point for tests and stages that have already selected
    /// the mergeMap. Mutates the model in place, remaps node references, and
    /// removes merged-away nodes. Returns the number of nodes removed.
    /// </summary>
    public static int MergeNodes(SkyCivModel model, Dictionary<int, int> mergeMap)
    {
        if (model is null) throw new System.ArgumentNullException(nameof(model));
        if (mergeMap is null) throw new System.ArgumentNullException(nameof(mergeMap));

        // Drop no-op entries (already-canonical) — they would shadow the actual remove.
        var cleaned = new Dictionary<int, int>(mergeMap.Count);
        foreach (var kv in mergeMap)
            if (kv.Key != kv.Value) cleaned[kv.Key] = kv.Value;

        if (cleaned.Count == 0) return 0;

        ApplyMergeMap(model, cleaned);
        return cleaned.Count;
    }

    /// <summary>
    /// Each reference is looked up once, so targets must not themselves be keys. With a→b and b→c,
    /// a's references end on b, whose node step 6 removes.
    /// </summary>
    internal static void ApplyMergeMap(SkyCivModel model, Dictionary<int, int> mergeMap)
    {
        // 1. Members — apply the remap; members whose two ends now coincide are
        //    dropped in step 7.
        foreach (var m in model.Members.Values)
        {
            if (mergeMap.TryGetValue(m.NodeA, out int na)) m.NodeA = na;
            if (mergeMap.TryGetValue(m.NodeB, out int nb)) m.NodeB = nb;
        }

        // 2. Plates
        if (model.Plates is not null)
        {
            foreach (var p in model.Plates.Values)
            {
                for (int i = 0; i < p.Nodes.Count; i++)
                if (mergeMap.TryGetValue(p.Nodes[i], out int pn)) p.Nodes[i] = pn;
            }
        }

        // 3. Supports — dedupe duplicates at the resulting canonical node.
        foreach (var s in model.Supports.Values)
            if (mergeMap.TryGetValue(s.Node, out int sn)) s.Node = sn;

        var seenSupportByNode = new Dictionary<int, string>();
        var supportsToRemove = new List<string>();
        // This runs over all supports, not only remapped ones. Any two supports sharing a node
        // collapse into the first one enumerated.
        foreach (var supportEntry in model.Supports)
        {
            string sid = supportEntry.Key;
            var sup = supportEntry.Value;
            // A null or empty restraint code counts as fully fixed.
            string normalized = string.IsNullOrEmpty(sup.RestraintCode) ? "FFFFFF" : sup.RestraintCode;
            if (!seenSupportByNode.TryGetValue(sup.Node, out var prevSid))
            {
                seenSupportByNode[sup.Node] = sid;
                continue;
            }
            var prev = model.Supports[prevSid];
            string prevCode = string.IsNullOrEmpty(prev.RestraintCode) ? "FFFFFF" : prev.RestraintCode;
            var m_c = new char[System.Math.Max(prevCode.Length, normalized.Length)];
            for (int i = 0; i < m_c.Length; i++)
            {
                char ca = i < prevCode.Length ? char.ToUpperInvariant(prevCode[i]) : 'R';
                char cb = i < normalized.Length ? char.ToUpperInvariant(normalized[i]) : 'R';
                // Positions combine per character: F if either side is F, otherwise R. Letters are
                // upper-cased, a shorter code is padded with R, and any other character becomes R.
                // For example, "FFFRRR" with "FRFRRF" gives "FFFRRF".
                m_c[i] = (ca == 'F' || cb == 'F') ? 'F' : 'R';
            }
            prev.RestraintCode = new string(m_c);
            supportsToRemove.Add(sid);
        }
        // Removal waits until enumeration ends, because changing a dictionary while enumerating it
        // can throw.
        foreach (var sid in supportsToRemove) model.Supports.Remove(sid);

        // 4. Point loads
        if (model.PointLoads is not null)
        {
            foreach (var pl in model.PointLoads.Values)
            {
                // Only nodal loads ("n") that carry a node are remapped. Other point-load types
                // keep their Node value.
                if (pl.Type == "n" && pl.Node.HasValue && mergeMap.TryGetValue(pl.Node.Value, out int plm))
                    pl.Node = plm;
            }
        }

        // 5. Area loads
        if (model.AreaLoads is not null)
        {
            foreach (var al in model.AreaLoads.Values)
            {
                for (int i = 0; i < al.Nodes.Count; i++)
                    if (mergeMap.TryGetValue(al.Nodes[i], out int an)) al.Nodes[i] = an;
            }
        }

        // 6. Remove merged-away nodes (mergeMap keys) from the dictionary
        foreach (int removed in mergeMap.Keys)
            model.Nodes.Remove(IdKey(removed));

        // 7. Merge member collisions — healing can merge a beam's own end onto a
        //    neighbour, turning two beams into parallel duplicates of one member
        //    or into a self-loop. Collapse each duplicate family into a single member.
        var seenByEndpoints = new Dictionary<(int, int), string>();
        var membersToRemove = new List<string>();
        foreach (var kv in model.Members)
        {
            var m = kv.Value;
            // Self-loops are dropped even when KeepParallelMembers is set.
            if (m.NodeA == m.NodeB)
            {
                membersToRemove.Add(kv.Key); // self-loop
                continue;
            }
            // The key is the unordered endpoint pair, so A→B and B→A count as duplicates.
            var pair = m.NodeA < m.NodeB ? (m.NodeA, m.NodeB) : (m.NodeB, m.NodeA);
            // First means first in Members enumeration order, and that member keeps its Revit
            // mapping.
            if (seenByEndpoints.TryGetValue(pair, out var prevKey))
            {
                // Parallel duplicates are kept when the model asks for it.
                if (model.KeepParallelMembers) continue;
                // First occurrence wins; its Revit mapping survives, the duplicate's
                // is dropped and its Revit id is remapped onto the canonical one.
                membersToRemove.Add(kv.Key);
                // A Revit remap is recorded only when both member keys parse as integers, both
                // have Revit ids, and those ids differ.
                if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int dupKey)
                    && int.TryParse(prevKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out int canonKey)
                    && model.SkyCivMemberToRevitId.TryGetValue(dupKey, out long dupRevitId)
                    && model.SkyCivMemberToRevitId.TryGetValue(canonKey, out long canonRevitId)
                    && dupRevitId != canonRevitId)
                {
                    model.DuplicateRevitIdToCanonicalRevitId[dupRevitId] = canonRevitId;
                }
            }
            else
            {
                seenByEndpoints[pair] = kv.Key;
            }
        }
        foreach (var key in membersToRemove)
        {
            // A key that does not parse as an integer is removed from Members only. The side
            // tables are keyed by int and stay untouched.
            if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int removedKey))
            {
                model.SkyCivMemberToRevitId.Remove(removedKey);
                model.MemberMaterialIds.Remove(removedKey);
            }
            model.Members.Remove(key);
        }

    }

    /// <summary>
    /// Nodes are keyed by the invariant decimal string of the id, so every lookup formats the id
    /// the same way whatever the current culture.
    /// </summary>
    private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);
}
