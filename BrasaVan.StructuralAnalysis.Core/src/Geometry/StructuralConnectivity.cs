using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Undirected node-connectivity from a model's frame members (and, optionally, plate edges).
    /// It states which nodes are joined by a member, with no knowledge of foundations or supports.
    /// </summary>
    public static class StructuralConnectivity
    {
        /// <summary>Build node-id -> set-of-adjacent-node-ids from the model's frame members; optionally
        /// also from plate boundaries.</summary>
        public static Dictionary<int, HashSet<int>> BuildAdjacency(SkyCivModel model, bool includePlates = false)
        {
            // The capacity is only a size hint. A member whose two ends are the same node adds no
            // key, so such a node is absent from the map.
            var adj = new Dictionary<int, HashSet<int>>(model.Members.Count * 2);
            foreach (var kv in model.Members)
            {
                var m = kv.Value;
                AddEdge(m.NodeA, m.NodeB, adj);
            }
            if (includePlates && model.Plates != null)
            {
                foreach (var kv in model.Plates)
                {
                    var ids = kv.Value.Nodes;
                    // A plate with fewer than two nodes has no edge to add.
                    if (ids.Count < 2)
                    {
                        continue;
                    }
                    // Boundary polygons may repeat the closing node; the chain closes itself and the
                    // zero-length edge of a repeated node is ignored by AddEdge.
                    for (int i = 0; i < ids.Count; i++)
                    {
                        AddEdge(ids[i], ids[(i + 1) % ids.Count], adj);
                    }
                }
            }
            return adj;
        }

        /// <summary>Connected components of an adjacency map, in discovery order.</summary>
        public static List<HashSet<int>> FindComponents(Dictionary<int, HashSet<int>> adj)
        {
            var seen = new HashSet<int>();
            var comps = new List<HashSet<int>>();
            // Every key has at least one neighbour, so each component has two or more nodes.
            // Components come in the order adj.Keys enumerates.
            foreach (var start in adj.Keys)
            {
                if (seen.Contains(start))
                {
                    continue;
                }
                var comp = new HashSet<int>();
                var stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int n = stack.Pop();
                    // A node may be pushed once per neighbour; this check keeps it from being
                    // counted or expanded twice.
                    if (!seen.Add(n))
                    {
                        continue;
                    }
                    comp.Add(n);
                    if (adj.TryGetValue(n, out var nbrs))
                    {
                        foreach (var nb in nbrs)
                        {
                            stack.Push(nb);
                        }
                    }
                }
                comps.Add(comp);
            }
            return comps;
        }

        /// <summary>Node ids of the model's largest connected component (over frames; optionally plates).</summary>
        public static HashSet<int> FindMainComponentNodeIds(SkyCivModel model, bool includePlates = false)
        {
            if (model.Members.Count == 0 && !(includePlates && model.Plates != null))
            {
                return new HashSet<int>();
            }
            var comps = FindComponents(BuildAdjacency(model, includePlates));
            var best = new HashSet<int>();
            foreach (var c in comps)
            {
                // The strict comparison keeps the first of equally large components.
                if (c.Count > best.Count)
                {
                    best = c;
                }
            }
            return best;
        }

        private static void AddEdge(int a, int b, Dictionary<int, HashSet<int>> adj)
        {
            if (a == b)
            {
                return;
            }
            if (!adj.TryGetValue(a, out var sa))
            {
                adj[a] = sa = new HashSet<int>();
            }
            if (!adj.TryGetValue(b, out var sb))
            {
                adj[b] = sb = new HashSet<int>();
            }
            // Duplicate members between the same two nodes collapse here. Storing both directions
            // keeps the map symmetric.
            sa.Add(b);
            sb.Add(a);
        }
    }
}
