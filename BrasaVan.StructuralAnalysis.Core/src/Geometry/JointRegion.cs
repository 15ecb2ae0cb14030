/*
 * Detects very short members between joined members and makes both their ends rigid. FindStubs
 * builds a node-to-members index, then compares each member's length against a limit set by the
 * shallowest neighbouring section at its ends, using the same cap and depth fraction as
 * JointNodeMerger; Rigidify then takes that id set and fixes both end fixities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// 梁柱交會處的短構件：找出比交會區還短的構件，並把它們的兩端剛接。
    /// </summary>
    public static class JointRegion
    {
        /// <summary>找出比交會區小的短構件：長度小於上限與相鄰構件較淺斷面
        /// 深度一半兩者中的較小值。</summary>
        public static HashSet<string> FindStubs(SkyCivModel model, double capM = JointNodeMerger.DefaultCapM)
        {
            // Maps each node to the members touching it; every member endpoint is entered, so the
            // lookup in NodeNeighborDepth always finds its node.
            var owners = new Dictionary<int, List<string>>();
            foreach (var kv in model.Members)
            {
                var m = kv.Value;
                if (!owners.TryGetValue(m.NodeA, out var a)) owners[m.NodeA] = a = new List<string>();
                a.Add(kv.Key);
                if (!owners.TryGetValue(m.NodeB, out var b)) owners[m.NodeB] = b = new List<string>();
                b.Add(kv.Key);
            }
            var stubs = new HashSet<string>();
            foreach (var kv in model.Members)
            {
                var id = kv.Key; var m = kv.Value;
                // Members whose end nodes are missing from the node table are skipped.
                if (!model.Nodes.TryGetValue(m.NodeA.ToString(), out var na)
                    || !model.Nodes.TryGetValue(m.NodeB.ToString(), out var nb)) continue;
                double len = Math.Sqrt((na.X - nb.X) * (na.X - nb.X)
                                     + (na.Y - nb.Y) * (na.Y - nb.Y)
                                     + (na.Z - nb.Z) * (na.Z - nb.Z));
                // The shallower end decides; if either end has no neighbour with a readable depth,
                // depth is 0 and the member is not a stub. Example: neighbour depths 0.40 and 0.30
                // give 0.30, limit min(0.10, 0.15) = 0.10 m, so a 0.08 m member qualifies.
                double depth = Math.Min(NodeNeighborDepth(model, owners, m.NodeA, id),
                                        NodeNeighborDepth(model, owners, m.NodeB, id));
                // 兩個相鄰構件的斷面深度中較淺者決定交會區的淨寬；取不到就不補。
                if (depth > 0 && len < Math.Min(capM, JointNodeMerger.DepthFraction * depth))
                    stubs.Add(id);
            }
            return stubs;
        }

        /// <summary>把交會區短構件的兩端釘死成 FFFFFF（剛結點）。回傳改動的
        /// 端數。</summary>
        public static int Rigidify(SkyCivModel model, IEnumerable<string> stubs)
        {
            int n = 0;
            foreach (var id in stubs)
            {
                // Unknown ids are ignored; an end already FFFFFF is not counted, so repeated ids
                // add nothing.
                if (!model.Members.TryGetValue(id, out var m)) continue;
                if (m.FixityA != "FFFFFF") { m.FixityA = "FFFFFF"; n++; }
                if (m.FixityB != "FFFFFF") { m.FixityB = "FFFFFF"; n++; }
            }
            return n;
        }

        /// <summary>與該端點相交的量得到深度的構件中，取最淺者的深度。沒有就 0。</summary>
        static double NodeNeighborDepth(SkyCivModel model, Dictionary<int, List<string>> owners, int node, string self)
        {
            // The member itself is excluded, so only its neighbours' depths count.
            var best = (from k in owners[node] where k != self
                        let d = JointNodeMerger.MemberDepthM(model, model.Members[k])
                        where d > 0 select d).ToList();
            return best.Count == 0 ? 0 : best.Min();
        }
    }
}
