using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// For each connected sub-graph of <i>model</i> that is smaller than the main structure and contains no support node,
    /// inserts fixed supports (FFFFFF) at the sub-graph's base-level nodes so it no longer floats. Members of all isolated
    /// sub-graphs are then tagged so their zero-force results are classified as NoDemand.
    /// </summary>
    public static class IsolatedSubstructureSupportInserter
    {
        private const string FixedRestraint = "FFFFFF";

        /// <summary>
        /// Minimum Y-range (metres) to treat a sub-group as "flat". Groups with
        /// Y-range >= this threshold are 3D structures (e.g. tapered mast segments,
        /// rafter frames) and only their nodes near Y_min are supported — the
        /// structure continues upward.
        /// Groups with Y-range < this threshold are flat footing/pad slabs where
        /// all nodes are at the same level (within tolerance) and are all supported.
        /// </summary>
        private const double FlatSubgraphThreshold = 1.0;

        /// <summary>Tolerance (metres) for "base level" detection on non-flat sub-groups.
        /// Nodes within this distance of Y_min are considered base nodes.
        /// Small enough that genuine elevated nodes on a 3D structural cluster
        /// (e.g. tapered mast segments with 1m+ Y variation) are never mistaken
        /// for a base.</summary>
        private const double BaseLevelTolerance = 0.05;

        /// <summary>
        /// Returns the number of supports added. Mutates model.Supports and
        /// model.IsolatedMemberRevitIds; a null model throws.
        /// </summary>
        public static int Reinforce(SkyCivModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (model.Members.Count == 0) return 0;

            var adj = BuildAdjacency(model);
            if (adj.Count == 0) return 0;

            var components = FindAllComponents(adj);
            if (components.Count <= 1) return 0;

            int mainSize = components.Max(c => c.Count);

            // Every component of the largest size counts as main. Sizes 10, 10 and 3 leave only
            // the 3-node group, and all-equal sizes leave none.
            var orphanComponents = components.Where(c => c.Count < mainSize).ToList();
            if (orphanComponents.Count == 0) return 0;

            // Grows as supports are added, so no node gets two.
            var supportedNodes = new HashSet<int>(model.Supports.Values.Select(s => s.Node));

            // New support keys continue after the largest numeric key, and non-numeric keys count
            // as 0. Keys "1", "7" and "A" start the sequence at 8.
            int fixedCodeSequence = (model.Supports.Keys
                                         .Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0)
                                         .DefaultIfEmpty(0)
                                         .Max()) + 1;

            int addedCount = 0;
            int alreadySupportedCount = 0;

            foreach (var component in orphanComponents)
            {
                // A group with any support gets no new supports, but its members are still tagged
                // below.
                if (component.Any(n => supportedNodes.Contains(n)))
                {
                    alreadySupportedCount++;
                    continue;
                }

                // Y is the elevation axis here. Ids missing from model.Nodes are ignored.
                double minY = double.MaxValue;
                double maxY = double.MinValue;
                foreach (int nodeId in component)
                {
                    if (model.Nodes.TryGetValue(IdKey(nodeId), out var nd))
                    {
                        if (nd.Y < minY) minY = nd.Y;
                        if (nd.Y > maxY) maxY = nd.Y;
                    }
                }

                // No node of the group was found in model.Nodes, so there is nothing to support.
                if (minY == double.MaxValue)
                {
                    continue;
                }

                double yRange = maxY - minY;
                // A flat group's tolerance spans its whole range plus 1 mm, so every node is
                // supported: a 0.4 m range gives 0.401 m. Taller groups get only nodes within 50
                // mm of the lowest.
                double tolerance = yRange < FlatSubgraphThreshold
                    ? yRange + 0.001
                    : BaseLevelTolerance;

                int nodesInserted = 0;
                foreach (int nodeId in component)
                {
                    if (!model.Nodes.TryGetValue(IdKey(nodeId), out var nd))
                        continue;

                    if (Math.Abs(nd.Y - minY) > tolerance)
                        continue;

                    if (supportedNodes.Contains(nodeId))
                        continue;

                    model.Supports[IdKey(fixedCodeSequence)] = new SkyCivSupport
                    {
                        Node          = nodeId,
                        RestraintCode = FixedRestraint,
                    };
                    supportedNodes.Add(nodeId);
                    fixedCodeSequence++;
                    addedCount++;
                    nodesInserted++;
                }

                if (nodesInserted == 0)
                {
                    DortaRex.Instance.Warn($"[IsolatedSubstructureSupportInserter] Sub-graph of {component.Count} nodes: " +
                        $"no unsupported base node found at Y={minY:F3}m ± {BaseLevelTolerance * 1000:F0}mm");
                }
            }

            if (addedCount > 0)
                DortaRex.Instance.Info($"[IsolatedSubstructureSupportInserter] Added {addedCount} fixed support(s) " +
                    $"(FFFFFF) across {orphanComponents.Count - alreadySupportedCount} isolated sub-structure(s) " +
                    $"({alreadySupportedCount} already had supports)");
            else
                DortaRex.Instance.Info($"[IsolatedSubstructureSupportInserter] All {orphanComponents.Count} " +
                    $"isolated sub-structure(s) already had support nodes — none added");

            // Mark members in isolated sub-graphs for NoDemand classification.
            // Force-0 results are expected for these members (no load path to the main structure).
            if (orphanComponents.Count > 0 && model.SkyCivMemberToRevitId.Count > 0)
            {
                var isolatedNodeIds = new HashSet<int>();
                foreach (var component in orphanComponents)
                {
                    foreach (int nodeId in component)
                        isolatedNodeIds.Add(nodeId);
                }

                foreach (var kvp in model.Members)
                {
                    var member = kvp.Value;
                    // One endpoint in an isolated group is enough to tag the member. Members with
                    // a non-integer key or no Revit id mapping are skipped.
                    if (isolatedNodeIds.Contains(member.NodeA) || isolatedNodeIds.Contains(member.NodeB))
                    {
                        // Find the Revit element ID for this member
                        if (int.TryParse(kvp.Key, out int memberId) &&
                            model.SkyCivMemberToRevitId.TryGetValue(memberId, out long revitId))
                        {
                            model.IsolatedMemberRevitIds.Add(revitId);
                        }
                    }
                }

                // Logs the collection's total size, which includes any ids added before this call.
                if (model.IsolatedMemberRevitIds.Count > 0)
                    DortaRex.Instance.Info($"[IsolatedSubstructureSupportInserter] Tagged {model.IsolatedMemberRevitIds.Count} " +
                        $"member(s) as isolated-sub-graph (NoDemand expected — no load path to main structure)");
            }

            return addedCount;
        }

        private static Dictionary<int, HashSet<int>> BuildAdjacency(SkyCivModel model)
            => StructuralConnectivity.BuildAdjacency(model, includePlates: false);

        /// <summary>
        /// Iterative depth-first search, so large groups cannot overflow the call stack. Only nodes
        /// reachable from adjacency keys appear.
        /// </summary>
        private static List<HashSet<int>> FindAllComponents(Dictionary<int, HashSet<int>> adj)
        {
            var visited    = new HashSet<int>();
            var components = new List<HashSet<int>>();

            foreach (int nodeId in adj.Keys)
            {
                if (visited.Contains(nodeId)) continue;

                var component = new HashSet<int>();
                var stack     = new Stack<int>();
                stack.Push(nodeId);

                while (stack.Count > 0)
                {
                    int current = stack.Pop();
                    // A node can be pushed several times before it is popped; repeats are skipped
                    // here.
                    if (!visited.Add(current)) continue;
                    component.Add(current);

                    if (adj.TryGetValue(current, out var neighbours))
                    {
                        foreach (int nb in neighbours) stack.Push(nb);
                    }
                }

                components.Add(component);
            }

            return components;
        }

        /// <summary>
        /// Invariant culture keeps these keys matching the model's string ids.
        /// </summary>
        private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}
