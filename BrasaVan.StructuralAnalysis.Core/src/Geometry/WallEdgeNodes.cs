using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Adds a node on a wall edge where another member's end or another plate's corner lands on
    /// that edge.
    ///
    /// <para>Candidates are every member end and every corner of a non-wall plate. Only level
    /// edges are considered. A candidate is tested in plan first and by height second. It lands
    /// on the edge whose squared combined offset is smallest. A candidate at or beyond an edge's
    /// corner is never inserted.</para>
    /// </summary>
    public static class WallEdgeNodes
    {
        /// <summary>Adds edge nodes to <paramref name="model"/>'s wall plates and returns how many.</summary>
        public static int Insert(
            SkyCivModel model,
            IEnumerable<int> wallPlateKeys,
            double planToleranceM,
            double levelToleranceM)
        {
            if (model.Plates == null || model.Plates.Count == 0) return 0;

            // Duplicate wall keys collapse here; a key that names no plate simply matches nothing.
            var walls = new HashSet<int>(wallPlateKeys);
            var nodeIds = new HashSet<int>();
            // Both ends of every member are candidates, whatever the member type.
            foreach (var m in model.Members.Values) { nodeIds.Add(m.NodeA); nodeIds.Add(m.NodeB); }
            foreach (var p in model.Plates)
            {
                // The wall's own corners are the wall; anything else at a plate corner is a foreign node.
                if (!int.TryParse(p.Key, out var id) || !walls.Contains(id))
                    foreach (var n in p.Value.Nodes) nodeIds.Add(n);
            }

            // Ids with no node entry are dropped, so a dangling member end or plate corner is
            // never inserted.
            var points = nodeIds.Where(id => model.Nodes.ContainsKey(Key(id)))
                                .Select(id => (id, n: model.Nodes[Key(id)])).ToList();

            int added = 0;
            foreach (var kv in model.Plates)
            {
                if (!int.TryParse(kv.Key, out var wallKey) || !walls.Contains(wallKey)) continue;

                var plate = kv.Value;
                int count = plate.Nodes.Count;
                // Fewer than three corners is not a polygon, so that plate's node list is left as
                // it is.
                if (count < 3) continue;

                // onEdge[i] = (fractionAlongEdge, nodeId) pairs for edge i, where edge i runs
                // Nodes[i] -> Nodes[(i+1) % count].
                var onEdge = Enumerable.Range(0, count)
                                       .Select(_ => new List<(double t, int node)>()).ToList();
                // Rebuilt for each wall, so one node can be inserted into several walls but only
                // one edge of each.
                var corners = new HashSet<int>(plate.Nodes);

                foreach (var (id, n) in points)
                {
                    if (corners.Contains(id)) continue; // already on the wall

                    int bestEdge = -1;
                    double bestT = 0.0;
                    double bestDist = double.MaxValue;

                    int edgeCount = count; // plate.Nodes count — edges are i -> (i+1) mod count
                    for (int i = 0; i < edgeCount; i++)
                    {
                        if (!model.Nodes.TryGetValue(Key(plate.Nodes[i]), out var a)) continue;
                        if (!model.Nodes.TryGetValue(Key(plate.Nodes[(i + 1) % edgeCount]), out var b)) continue;

                        // In-plane first, height second.
                        if (Math.Abs(b.Y - a.Y) > levelToleranceM) continue; // not a level edge

                        double ex = b.X - a.X, ez = b.Z - a.Z;
                        double lenSq = ex * ex + ez * ez;
                        if (lenSq < 1e-12) continue; // zero-length edge

                        // The fraction along the edge in plan (X and Z), with Y as height. For
                        // example, edge (0,0) to (4,0) with the node at X=1 gives t=0.25.
                        double t = ((n.X - a.X) * ex + (n.Z - a.Z) * ez) / lenSq;
                        // On a 4 m edge this excludes points within 4 mm of either corner.
                        if (t <= 0.001 || t >= 0.999) continue; // at or beyond a corner — nothing to split there

                        double footX = a.X + t * ex, footZ = a.Z + t * ez;
                        double footY = a.Y + t * (b.Y - a.Y);
                        if (Math.Abs(n.Y - footY) > levelToleranceM) continue; // off the storey

                        double inPlaneSq = (n.X - footX) * (n.X - footX) + (n.Z - footZ) * (n.Z - footZ);
                        if (inPlaneSq > planToleranceM * planToleranceM) continue;

                        // The smallest combined squared offset wins, so a node near two edges goes
                        // to the closer one only.
                        double dist = inPlaneSq + (n.Y - footY) * (n.Y - footY);
                        if (dist < bestDist) { bestDist = dist; bestEdge = i; bestT = t; }
                    }

                    if (bestEdge < 0) continue;
                    onEdge[bestEdge].Add((bestT, id));
                    corners.Add(id); // a node serves one edge
                }

                // Corners keep their order, with each edge's inserted nodes placed after its start
                // corner and sorted by t.
                var rebuilt = new List<int>(count + 4);
                for (int i = 0; i < count; i++)
                {
                    // Stops two equal consecutive corners from appearing twice.
                    if (rebuilt.Count == 0 || rebuilt[rebuilt.Count - 1] != plate.Nodes[i])
                        rebuilt.Add(plate.Nodes[i]);

                    foreach (var (_, node) in onEdge[i].OrderBy(x => x.t))
                    {
                        if (rebuilt[rebuilt.Count - 1] == node) continue; // already the corner just added
                        rebuilt.Add(node);
                        added++;
                    }
                }

                // Drop a closing repeat of the first node.
                if (rebuilt.Count >= 2 && rebuilt[0] == rebuilt[rebuilt.Count - 1])
                    rebuilt.RemoveAt(rebuilt.Count - 1);

                // The list is replaced, and the returned count covers only the inserted nodes.
                plate.Nodes = rebuilt;
            }

            return added;
        }

        private static string Key(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}
