using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Sprint 18.1 — redundant synthetic pier pruning, whole-model scope.
    ///
    /// A synthetic pier (all members sharing one synthetic Revit id) is
    /// redundant when every node it shares with the rest of the model is
    /// still reachable from a support through the remaining members once
    /// the pier is taken out: the loads find their way to the supports
    /// anyway, and the extra bar only adds redundancy.
    /// Piers are tested one after another in ascending Revit id order,
    /// each against the model as already pruned.
    /// </summary>
    public static class WallPierRedundancyPruner
    {
        /// <summary>
        /// Mutates <paramref name="model"/>: removes the pruned members and
        /// their SkyCivMemberToRevitId entries.
        /// Returns the number of piers pruned.
        /// </summary>
        public static int Prune(SkyCivModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));

            // Member ends are snapshotted here. `remaining` shrinks as piers are pruned, so later
            // piers are tested against the pruned model.
            var allMembers = new Dictionary<string, (int A, int B)>(model.Members.Count);
            foreach (var kv in model.Members)
                allMembers[kv.Key] = (kv.Value.NodeA, kv.Value.NodeB);
            var remaining = new Dictionary<string, (int A, int B)>(allMembers);

            // Group the synthetic pier members by their Revit id.
            var piersByRevitId = new Dictionary<long, List<string>>();
            foreach (var key in allMembers.Keys)
            {
                // Only members with integer keys, mapped to a Revit id listed as synthetic, are
                // pier candidates.
                if (!int.TryParse(key, out int memberId)) continue;
                if (!model.SkyCivMemberToRevitId.TryGetValue(memberId, out long revitId)) continue;
                if (!model.SyntheticRevitIds.Contains(revitId)) continue;
                if (!piersByRevitId.TryGetValue(revitId, out var list))
                    piersByRevitId[revitId] = list = new List<string>();
                list.Add(key);
            }
            if (piersByRevitId.Count == 0) return 0;

            var supportNodes = new HashSet<int>(model.Supports.Values.Select(s => s.Node));
            // With no supports nothing is reachable, so nothing is pruned.
            if (supportNodes.Count == 0) return 0;

            // Per pier: the nodes it shares with members outside the pier.
            var attachNodesByPier = new Dictionary<long, HashSet<int>>();
            foreach (var kv in piersByRevitId)
            {
                var own = new HashSet<string>(kv.Value);
                var pierNodes = new HashSet<int>();
                foreach (var key in own)
                {
                    if (allMembers.TryGetValue(key, out var ends))
                    {
                        pierNodes.Add(ends.A);
                        pierNodes.Add(ends.B);
                    }
                }
                var attachNodes = new HashSet<int>();
                foreach (var other in allMembers)
                {
                    if (own.Contains(other.Key)) continue;
                    if (pierNodes.Contains(other.Value.A)) attachNodes.Add(other.Value.A);
                    if (pierNodes.Contains(other.Value.B)) attachNodes.Add(other.Value.B);
                }
                attachNodesByPier[kv.Key] = attachNodes;
            }

            int prunedPiers = 0;
            // Ascending id order makes the result deterministic. Pruning an earlier pier can leave
            // a later one needed.
            foreach (var kv in piersByRevitId.OrderBy(p => p.Key))
            {
                var own = new HashSet<string>(kv.Value);
                var attachNodes = attachNodesByPier[kv.Key];
                // A pier that shares no node with other members is never pruned.
                if (attachNodes.Count == 0) continue;

                // Connectivity of the remaining model without this pier.
                var adjacency = new Dictionary<int, List<int>>();
                foreach (var member in remaining)
                {
                    if (own.Contains(member.Key)) continue;
                    AddEdge(adjacency, member.Value.A, member.Value.B);
                }

                // The search starts only from supports that still touch a remaining non-pier
                // member.
                var reached = new HashSet<int>(supportNodes.Where(adjacency.ContainsKey));
                var queue = new Queue<int>(reached);
                while (queue.Count > 0)
                {
                    int node = queue.Dequeue();
                    if (!adjacency.TryGetValue(node, out var neighbours)) continue;
                    foreach (int next in neighbours)
                        if (reached.Add(next)) queue.Enqueue(next);
                }

                // If any attachment node is unreachable without this pier, the pier stays.
                if (!attachNodes.All(reached.Contains)) continue;

                foreach (var memberKey in own)
                {
                    remaining.Remove(memberKey);
                    model.Members.Remove(memberKey);
                    if (int.TryParse(memberKey, out int memberId))
                        model.SkyCivMemberToRevitId.Remove(memberId);
                }
                prunedPiers++;
            }

            return prunedPiers;
        }

        private static void AddEdge(Dictionary<int, List<int>> adjacency, int a, int b)
        {
            if (!adjacency.TryGetValue(a, out var fromA)) adjacency[a] = fromA = new List<int>();
            fromA.Add(b);
            if (!adjacency.TryGetValue(b, out var fromB)) adjacency[b] = fromB = new List<int>();
            fromB.Add(a);
        }
    }
}
