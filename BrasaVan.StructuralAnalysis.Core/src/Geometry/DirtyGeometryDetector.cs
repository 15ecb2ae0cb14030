using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using DalmeZa;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Detects disconnected sub-structures and orphaned endpoint nodes in a SkyCiv model,
    /// so problems are caught before the model is sent for analysis.
    /// </summary>
    public class DirtyGeometryDetector
    {
        /// <summary>
        /// Returns one line per issue; an empty list means nothing was found. Graph nodes come only
        /// from member endpoints, so model nodes used by no member are never reported here.
        /// </summary>
        public List<string> DetectIssues(SkyCivModel model)
        {
            var issues = new List<string>();

            // An empty model yields exactly one issue and skips all graph work.
            if (model.Members.Count == 0)
            {
                issues.Add("No members in model.");
                return issues;
            }

            // Collect node IDs that are actually connected to at least one member
            var connectedNodeIds = new HashSet<int>();
            foreach (var m in model.Members.Values)
            {
                connectedNodeIds.Add(m.NodeA);
                connectedNodeIds.Add(m.NodeB);
            }

            // Build adjacency graph (node → set of neighbour nodes)
            var graph = new Dictionary<int, HashSet<int>>();
            foreach (var nodeId in connectedNodeIds)
                graph[nodeId] = new HashSet<int>();

            foreach (var m in model.Members.Values)
            {
                if (graph.ContainsKey(m.NodeA) && graph.ContainsKey(m.NodeB))
                {
                    graph[m.NodeA].Add(m.NodeB);
                    graph[m.NodeB].Add(m.NodeA);
                }
            }

            // DFS from each unvisited node to collect the connected components
            var reachable = new HashSet<int>();
            var components = new List<HashSet<int>>();

            foreach (var startNode in graph.Keys)
            {
                // Each node belongs to exactly one component, so nodes already reached from an
                // earlier start are skipped.
                if (reachable.Contains(startNode)) continue;

                var component = new HashSet<int>();
                // Iterative with an explicit stack, so call depth does not grow with the length of
                // the path walked through the graph.
                DfsVisit(startNode, graph, reachable, component);
                components.Add(component);
            }

            // If there are multiple components, the model is disconnected
            if (components.Count > 1)
            {
                var largestSize = components.Max(c => c.Count);
                // When several groups tie for largest, none of them counts as small. Sizes 10, 10
                // and 3 list only the 3-node group, while the header still says 3 sub-structures.
                var smallComponents = components.Where(c => c.Count < largestSize).ToList();
                // The ID issue below shows at most 50 IDs. With 120 nodes in small groups it
                // prints 50 and appends "+70 more".
                var smallNodeIds = smallComponents.SelectMany(c => c).ToList();

                issues.Add($"WARNING: Framing graph has {components.Count} disconnected " +
                           $"sub-structures. Largest connected group: {largestSize} nodes. " +
                           $"Disconnected groups: {string.Join(", ", smallComponents.Select(c => $"{c.Count} nodes"))}.");

                // Node IDs of every component smaller than the largest one.
                issues.Add("Disconnected member-node IDs: " +
                           string.Join(", ", smallNodeIds.Take(50)) +
                           (smallNodeIds.Count > 50 ? $" … (+{smallNodeIds.Count - 50} more)" : ""));

                // The logged count covers every node outside the largest group or groups, not just
                // the 50 listed.
                DortaRex.Instance.Warn(
                    $"Dirty geometry detected: {smallNodeIds.Count} disconnected framing nodes");
            }

            // Detect endpoint nodes without any neighbour
            var orphanedNodes = graph.Count(kv => kv.Value.Count == 0);
            if (orphanedNodes > 0)
            {
                issues.Add($"WARNING: {orphanedNodes} member-endpoint nodes have no adjacent members " +
                           $"(possibly duplicate or zero-length members).");
            }

            return issues;
        }

        /// <summary>
        /// Iterative depth-first traversal that collects one connected component.
        /// </summary>
        private void DfsVisit(
            int nodeId,
            Dictionary<int, HashSet<int>> graph,
            HashSet<int> visited,
            HashSet<int> component)
        {
            visited.Add(nodeId);
            component.Add(nodeId);
            var stack = new Stack<int>();
            stack.Push(nodeId);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                foreach (var neighbor in graph[current])
                {
                    if (visited.Add(neighbor))
                    {
                        component.Add(neighbor);
                        stack.Push(neighbor);
                    }
                }
            }
        }
    }
}
