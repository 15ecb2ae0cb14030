using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using Serilog;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        /// <summary>
        /// Drops members whose two endpoint nodes are at (effectively) the
        /// same coordinates. A zero-length member makes SkyCiv reject the whole
        /// model even when every other member is perfectly usable.
        ///
        /// A member with no real span can't be analysed anyway, so dropping it
        /// with a warning lets the rest of the model be submitted.
        /// </summary>
        internal static void RemoveDegenerateMembers(SkyCivModel skyCiv)
        {
            var removed = new List<string>();
            // Keys are collected first and removed afterwards, because removing entries while
            // enumerating the dictionary would throw.
            foreach (var kvp in skyCiv.Members)
            {
                var member = kvp.Value;
                // A member whose endpoint node is missing is kept. Only a measured length below 1
                // mm removes a member.
                if (!skyCiv.Nodes.TryGetValue(member.NodeA.ToString(), out var nodeA)) continue;
                if (!skyCiv.Nodes.TryGetValue(member.NodeB.ToString(), out var nodeB)) continue;

                double dx = nodeA.X - nodeB.X;
                double dy = nodeA.Y - nodeB.Y;
                double dz = nodeA.Z - nodeB.Z;
                double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // 0.001 m = 1 mm, a member this close to zero-length is
                // degenerate, SkyCiv would reject it anyway.
                if (length < 0.001) removed.Add(kvp.Key);
            }

            foreach (var key in removed)
            {
                skyCiv.Members.Remove(key);
                // Clean the lookup entries keyed by the member id too.
                if (int.TryParse(key, out int intKey))
                {
                    skyCiv.SkyCivMemberToRevitId.Remove(intKey);
                    skyCiv.MemberMaterialIds.Remove(intKey);
                    skyCiv.MemberCategoryMap.Remove(intKey);
                    skyCiv.MemberSourceGuidMap.Remove(intKey);
                }
            }

            // The log lists at most 30 ids, but the count always covers every removed member.
            if (removed.Count > 0)
                Log.Warning("Dropped {Count} member(s) whose two endpoints are closer than 1mm apart (zero-length, SkyCiv rejects the whole model over even one): {Ids}",
                    removed.Count, string.Join(", ", removed.Take(30)));
        }

        /// <summary>
        /// Removes any SkyCiv node that no member and no plate (shell) references,
        /// a floating node is not a meaningful structural element. Supports left
        /// on a removed node are dropped as well.
        /// </summary>
        internal static void PruneUnreferencedNodes(SkyCivModel skyCiv)
        {
            var referencedNodeIds = new HashSet<string>();
            foreach (var member in skyCiv.Members.Values)
            {
                referencedNodeIds.Add(member.NodeA.ToString());
                referencedNodeIds.Add(member.NodeB.ToString());
            }

            // Plates may be null, in which case only members reference nodes.
            if (skyCiv.Plates != null)
            {
                foreach (var plate in skyCiv.Plates.Values)
                {
                    foreach (var nodeId in plate.Nodes) referencedNodeIds.Add(nodeId.ToString());
                }
            }

            int pruned = skyCiv.Nodes.Keys.Count(k => !referencedNodeIds.Contains(k));
            if (pruned > 0)
            {
                // ToList snapshots the keys before removal so the dictionary isn't changed during
                // enumeration.
                foreach (var k in skyCiv.Nodes.Keys.Where(k => !referencedNodeIds.Contains(k)).ToList())
                    skyCiv.Nodes.Remove(k);

                Log.Information("Pruned {Count} node(s) not referenced by any member or plate before submission", pruned);
            }

            // Supports must never be left dangling on a missing node.
            foreach (var badKey in skyCiv.Supports.Where(kv => !skyCiv.Nodes.ContainsKey(kv.Value.Node.ToString())).Select(kv => kv.Key).ToList())
                skyCiv.Supports.Remove(badKey);
        }

        /// <summary>
        /// Reports any input member (by Revit element id) that was merged away
        /// into another member: it is listed in
        /// SkyCivModel.DuplicateRevitIdToCanonicalRevitId and no surviving SkyCiv
        /// member still refers to its original id.
        /// </summary>
        public static void ReportLayoutMembersMergedAway(
            SkyCivModel model,
            Dictionary<long, string> sourceMembers)
        {
            // Seeded from members already listed, so repeated calls or earlier paths never create
            // a second entry for the same id.
            var alreadyReported = new HashSet<long>(model.NotAssessed.Where(x => x.Kind == "member").Select(x => x.RevitElementId));
            foreach (var kvp in sourceMembers)
            {
                // Only elements recorded as merged into another one are of
                // interest here, and only when no surviving SkyCiv member still
                // owns this original Revit element id.
                if (!model.DuplicateRevitIdToCanonicalRevitId.TryGetValue(kvp.Key, out _)) continue;

                // A split member's pieces all keep its original Revit id, so one surviving piece
                // means the element is still assessed.
                bool anyPieceStillOwnsThisOriginalId = model.SkyCivMemberToRevitId.Values.Contains(kvp.Key);
                if (anyPieceStillOwnsThisOriginalId) continue;

                if (alreadyReported.Add(kvp.Key))
                {
                    model.NotAssessed.Add(new NotAssessedElement
                    {
                        RevitElementId = kvp.Key,
                        SourceGuid = kvp.Value,
                        Kind = "member",
                        Reason = "merged_with_overlapping_member",
                    });
                }
            }
        }

        /// <summary>
        /// Catch-all for any physical element that never made it into
        /// SkyCivModel.NotAssessed by an earlier path, every Revit element that
        /// went into this translation must end up either assessed (present in
        /// SkyCivMemberToRevitId/SkyCivPlateToRevitId) or listed in NotAssessed.
        /// Matched by Revit element id, not source GUID, since a GUID may be empty.
        /// </summary>
        public static void ReportUnaccounted(SkyCivModel model, Dictionary<long, string> sourceMembers, Dictionary<long, string> sourcePlates)
        {
            var placedMemberIds = new HashSet<long>(model.SkyCivMemberToRevitId.Values);
            var placedPlateIds = new HashSet<long>(model.SkyCivPlateToRevitId.Values);
            // Keyed by kind as well as id, so a member and a plate with the same Revit id don't
            // suppress each other's report.
            var alreadyReported = new HashSet<(string, long)>(
                model.NotAssessed.Select(x => (x.Kind, x.RevitElementId)));

            foreach (var kvp in sourceMembers)
            {
                if (placedMemberIds.Contains(kvp.Key)) continue;
                // A member merged into another one is reported by
                // ReportLayoutMembersMergedAway instead.
                if (model.DuplicateRevitIdToCanonicalRevitId.ContainsKey(kvp.Key)) continue;
                // Members already reported by an earlier path, under any reason, are not listed
                // again.
                if (alreadyReported.Contains(("member", kvp.Key))) continue;

                model.NotAssessed.Add(new NotAssessedElement
                {
                    RevitElementId = kvp.Key,
                    SourceGuid = kvp.Value,
                    Kind = "member",
                    Reason = "removed_by_model_build",
                });
            }

            foreach (var kvp in sourcePlates)
            {
                if (placedPlateIds.Contains(kvp.Key)) continue;
                if (alreadyReported.Contains(("plate", kvp.Key))) continue;

                model.NotAssessed.Add(new NotAssessedElement
                {
                    RevitElementId = kvp.Key,
                    SourceGuid = kvp.Value,
                    Kind = "plate",
                    Reason = "removed_by_model_build",
                });
            }
        }

        /// <summary>
        /// Renumbers every node in the model, in-place, to reduce matrix
        /// bandwidth, a post-pass applied after the whole model is built.
        ///
        /// Nothing here changes a member's nodeA/nodeB pair, a plate's node
        /// list, a support location, or a coordinate value, only WHICH integer
        /// label each existing node carries.
        ///
        /// Uses Reverse Cuthill-McKee, a cheap graph pass.
        /// </summary>
        internal static void RenumberNodesForBandwidth(SkyCivModel skyCiv)
        {
            if (skyCiv.Nodes.Count == 0) return;

            // Only nodes whose current keys parse as integers participate in the
            // renumber pass, anything else is left untouched, never dropped.
            var nodeIds = skyCiv.Nodes.Keys
                .Select(k =>
                {
                    // Parsed with the invariant culture so labels read and written here match
                    // regardless of the machine's locale.
                    return int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                        ? v
                        : (int?)null;
                })
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .ToList();

            // With no integer-keyed node there is nothing to relabel, and the model is left
            // unchanged.
            if (nodeIds.Count == 0) return;

            // Build an adjacency graph from every member and every plate's
            // perimeter edges (plate edges form a closed loop and are part of
            // the same matrix structure).
            var adjacency = new Dictionary<int, HashSet<int>>(nodeIds.Count);
            foreach (var id in nodeIds) adjacency[id] = new HashSet<int>();

            void Connect(int a, int b)
            {
                // A member whose ends share a node would otherwise list that node as its own
                // neighbour.
                if (a == b) return;
                // Endpoints with non-integer keys, or with no node at all, stay out of the graph.
                if (!adjacency.ContainsKey(a) || !adjacency.ContainsKey(b)) return; // endpoint not a known node
                adjacency[a].Add(b);
                adjacency[b].Add(a);
            }

            // Breadth-first walk over the seed's whole component that returns its lowest-degree
            // node. A tie keeps the node found first, so the seed wins any tie with itself.
            int MinDegreeNodeInComponent(int seed)
            {
                var pending = new Queue<int>();
                var seen = new HashSet<int> { seed };
                pending.Enqueue(seed);
                int best = seed;
                int bestDegree = adjacency[seed].Count;
                while (pending.Count > 0)
                {
                    int current = pending.Dequeue();
                    int degree = adjacency[current].Count;
                    if (degree < bestDegree)
                    {
                        best = current;
                        bestDegree = degree;
                    }

                    foreach (var next in adjacency[current])
                    {
                        if (seen.Add(next))
                            pending.Enqueue(next);
                    }
                }
                return best;
            }

            foreach (var member in skyCiv.Members.Values)
                Connect(member.NodeA, member.NodeB);

            if (skyCiv.Plates != null)
            {
                foreach (var plate in skyCiv.Plates.Values)
                {
                    for (int i = 0; i < plate.Nodes.Count; i++)
                        Connect(plate.Nodes[i], plate.Nodes[(i + 1) % plate.Nodes.Count]);
                }
            }

            // Reverse Cuthill-McKee: BFS from a low-degree node, visiting neighbours
            // in increasing-degree order, then reverse the final order.
            var visited = new HashSet<int>();
            var rcmOrder = new List<int>(nodeIds.Count);

            // Start each disconnected component from its own lowest-degree node,
            // trying seeds in increasing-degree order.
            foreach (var startSeed in nodeIds.OrderBy(id => adjacency[id].Count))
            {
                if (visited.Contains(startSeed)) continue;

                int start = MinDegreeNodeInComponent(startSeed);
                var queue = new Queue<int>();
                queue.Enqueue(start);
                visited.Add(start);

                while (queue.Count > 0)
                {
                    int node = queue.Dequeue();
                    rcmOrder.Add(node);

                    // Neighbours are queued lowest degree first. OrderBy is stable, so equal
                    // degrees keep the set's enumeration order.
                    foreach (var neighbour in adjacency[node].OrderBy(id => adjacency[id].Count))
                    {
                        if (visited.Add(neighbour))
                            queue.Enqueue(neighbour);
                    }
                }
            }

            // Nodes dequeued from the low-degree end are numbered last. Whole components also end
            // up in reverse order.
            rcmOrder.Reverse();

            // Old node id → new node id, strictly sequential 1..N.
            var oldToNew = new Dictionary<int, int>(rcmOrder.Count);
            // Labels are assigned by position in the reversed order, so rcmOrder [7, 3, 9] gives
            // 7→1, 3→2 and 9→3.
            for (int i = 0; i < rcmOrder.Count; i++)
                oldToNew[rcmOrder[i]] = i + 1;

            // Rebuild SkyCivModel.Nodes as a NEW dictionary, relabelled, rather than
            // mutating keys in place while iterating it.
            var newNodes = new Dictionary<string, SkyCivNode>(skyCiv.Nodes.Count);
            foreach (var kvp in skyCiv.Nodes)
            {
                // Keys that don't parse keep their original string, so nodes left out of the graph
                // are carried over unchanged.
                if (int.TryParse(kvp.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var oldId)
                    && oldToNew.TryGetValue(oldId, out var newId))
                {
                    newNodes[newId.ToString(CultureInfo.InvariantCulture)] = kvp.Value;
                }
                else
                {
                    newNodes[kvp.Key] = kvp.Value;
                }
            }
            // The whole dictionary is replaced. The old instance keeps its old labels and is not
            // modified.
            skyCiv.Nodes = newNodes;

            foreach (var member in skyCiv.Members.Values)
            {
                // An endpoint with no mapping keeps its current value, which also covers nodes
                // outside the graph.
                if (oldToNew.TryGetValue(member.NodeA, out var a)) member.NodeA = a;
                if (oldToNew.TryGetValue(member.NodeB, out var b)) member.NodeB = b;
            }

            if (skyCiv.Plates != null)
            {
                foreach (var plate in skyCiv.Plates.Values)
                {
                    for (int i = 0; i < plate.Nodes.Count; i++)
                    {
                        if (oldToNew.TryGetValue(plate.Nodes[i], out var n)) plate.Nodes[i] = n;
                    }
                }
            }

            // Support keys stay as they are, only the node each support
            // targets is remapped to its new label.
            foreach (var support in skyCiv.Supports.Values)
            {
                // Support keys stay unchanged, and a support whose node has no mapping keeps its
                // current target.
                if (oldToNew.TryGetValue(support.Node, out var n)) support.Node = n;
            }

            Log.Information("Renumbered {Count} node(s) for solver bandwidth (Reverse Cuthill-McKee), no connectivity or coordinate changed", oldToNew.Count);
        }

        // ----------------------------------------------------------
        //  Stub loads for unloaded members
        // ----------------------------------------------------------

        /// <summary>
        /// Gives every member that carries no distributed or point load a small
        /// uniform 1 kN/m stub distributed load (global axes, full length, load
        /// group "DL"), so each member has some demand to assess in an
        /// early-design model. Members that already carry a load are skipped.
        /// </summary>
        private static void ApplyStubLoadsToUnloadedMembers(SkyCivModel skyCiv)
        {
            // Point loads without a member don't mark any member as loaded.
            var loadedMemberIds = new HashSet<int>();
            if (skyCiv.DistributedLoads != null)
            {
                foreach (var dl in skyCiv.DistributedLoads.Values) loadedMemberIds.Add(dl.Member);
            }

            if (skyCiv.PointLoads != null)
            {
                foreach (var pl in skyCiv.PointLoads.Values)
                {
                    if (pl.Member.HasValue) loadedMemberIds.Add(pl.Member.Value);
                }
            }

            // Created when absent so the stub loads have somewhere to go.
            if (skyCiv.DistributedLoads == null) skyCiv.DistributedLoads = new Dictionary<string, SkyCivDistributedLoad>();

            // The next free load key is the largest numeric key plus one, and non-numeric keys
            // count as 0. Keys "3", "7" and "x" give 8, and an empty dictionary gives 1.
            int dlCounter = skyCiv.DistributedLoads.Keys
                .Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var idv) ? idv : 0)
                .DefaultIfEmpty(0)
                .Max() + 1;
            int stubCount = 0;

            foreach (var kvp in skyCiv.Members)
            {
                // Members with non-integer keys can't be referenced by a load's integer Member
                // field and get no stub.
                if (!int.TryParse(kvp.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var memberId)) continue;
                // Only loads present before this pass count, since stubs added in this loop target
                // members that were unloaded.
                if (loadedMemberIds.Contains(memberId)) continue;

                // Negative global Y over 0 to 100 of the member spans its full length, matching
                // the 1 kN/m stub described above.
                skyCiv.DistributedLoads[dlCounter.ToString(CultureInfo.InvariantCulture)] = new SkyCivDistributedLoad
                {
                    Member = memberId,
                    YMagA = -1.0,
                    YMagB = -1.0,
                    PositionA = 0.0,
                    PositionB = 100.0,
                    LoadGroup = "DL",
                    Axes = "global",
                };
                dlCounter++;
                stubCount++;
            }

            if (stubCount > 0)
                DalmeZa.DortaRex.Instance.Info($"[StubLoad] Applied 1 kN/m stub DL to {stubCount} member(s) with no physical loads "
                    + "(early-design placeholder, ensures every member has assessable demand)");
            else
                DalmeZa.DortaRex.Instance.Info("[StubLoad] All members already carry physical loads, no stub DL entries added");
        }

        #region Analytical seed
        /// <summary>
        /// Pre-merge analytical seed: groups the physical model's
        /// AnalyticalConnections by their analytical point (rounded to the
        /// millimetre), resolves each connection to the SkyCiv node at the
        /// matching end of its member (nearest piece end for split members),
        /// and merges every group of two or more distinct nodes into the
        /// smallest node id via GeometryHealer.MergeNodes. Logs the number of
        /// groups, the merges done and the largest distance a merged node moved.
        /// </summary>
        private static void ApplyAnalyticalSeedPreMerge(BrasaVan.StructuralAnalysis.Core.Models.PhysicalModel physical, BrasaVan.StructuralAnalysis.Core.Models.SkyCivModel skyCiv) {
            // Without analytical connections there are no groups and no merges.
            if (physical.AnalyticalConnections.Count == 0) return;

            // Step B, source Revit id → its SkyCiv piece(s).
            var sourceToPieces = new Dictionary<long, List<BrasaVan.StructuralAnalysis.Core.Models.SkyCivMember>>(skyCiv.SkyCivMemberToRevitId.Count);
            // Ordered by SkyCiv member id so each piece list is built in the same order every run.
            // NearestPieceEnd keeps the first of equally near ends, so this order settles ties.
            foreach (var kvp in skyCiv.SkyCivMemberToRevitId.OrderBy(kv => kv.Key)) {
                // Map entries whose member has already been removed, for example as degenerate,
                // are skipped.
                if (!skyCiv.Members.TryGetValue(kvp.Key.ToString(CultureInfo.InvariantCulture), out var piece)) continue;
                if (!sourceToPieces.TryGetValue(kvp.Value, out var bucket)) sourceToPieces[kvp.Value] = bucket = new List<BrasaVan.StructuralAnalysis.Core.Models.SkyCivMember>(1);
                bucket.Add(piece);
            }

            // Step C, group the AnalyticalConnections by their analytical point,
            // rounded to the millimetre.
            var connectionsByCentroid = new Dictionary<string, List<(int nodeId, double x, double y, double z)>>(StringComparer.Ordinal);
            foreach (var conn in physical.AnalyticalConnections) {
                // Connections whose member has no surviving SkyCiv piece are ignored.
                if (!sourceToPieces.TryGetValue(conn.RevitMemberId, out var pieces)) continue;

                int anchorNodeId;
                // With a single piece, End 0 picks NodeA and any other value picks NodeB. Split
                // members fall back to the piece end nearest the analytical point.
                if (pieces.Count == 1) anchorNodeId = conn.End == 0 ? pieces[0].NodeA : pieces[0].NodeB;
                else if (!NearestPieceEnd(skyCiv, pieces, conn.AnalyticalPoint, out anchorNodeId)) continue;

                var key = AnalyticalKey(conn.AnalyticalPoint.X, conn.AnalyticalPoint.Y, conn.AnalyticalPoint.Z);
                if (!connectionsByCentroid.TryGetValue(key, out var bucket)) connectionsByCentroid[key] = bucket = new List<(int, double, double, double)>(2);
                bucket.Add((anchorNodeId, conn.AnalyticalPoint.X, conn.AnalyticalPoint.Y, conn.AnalyticalPoint.Z));
            }

            // Step D, collapse every group down to ONE anchor node.
            // Prefers the smallest node id for determinism.
            var nodeUnion = new Dictionary<int, int>(); // loser → fixed winner
            double maxDriftM = 0.0;
            int groupCount = 0;
            foreach (var bucket in connectionsByCentroid.Values) {
                var uniqueNodeIds = new HashSet<int>();
                foreach (var (nodeId, _, _, _) in bucket) uniqueNodeIds.Add(nodeId);
                // Several connections resolving to the same node form no merge and are not counted
                // as a group.
                if (uniqueNodeIds.Count < 2) continue; // singleton group, nothing to merge
                groupCount++;

                int anchorNodeId = int.MaxValue;
                // The smallest id becomes the anchor, so the result doesn't depend on dictionary
                // order.
                foreach (var id in uniqueNodeIds) if (id < anchorNodeId) anchorNodeId = id;

                double ax = 0, ay = 0, az = 0;
                // The anchor's coordinates are the reference point for the drift measured below.
                if (skyCiv.Nodes.TryGetValue(anchorNodeId.ToString(CultureInfo.InvariantCulture), out var anchorNode)) {
                    ax = anchorNode.X; ay = anchorNode.Y; az = anchorNode.Z;
                }

                foreach (var id in uniqueNodeIds) {
                    if (id == anchorNodeId) continue;
                    // A node that falls into more than one group keeps only the anchor of the last
                    // group processed, because each assignment overwrites the earlier one.
                    nodeUnion[id] = anchorNodeId;

                    if (skyCiv.Nodes.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var loserNode)) {
                        double dx = loserNode.X - ax, dy = loserNode.Y - ay, dz = loserNode.Z - az;
                        // Drift is in metres, and the log multiplies by 1000 and rounds. For
                        // example 0.0124 m prints as "12mm".
                        double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        if (dist > maxDriftM) maxDriftM = dist;
                    }
                }
            }

            // The merge count returned here is only logged. The node map holds each loser and its
            // anchor.
            int totalMerges = BrasaVan.StructuralAnalysis.Core.Geometry.GeometryHealer.MergeNodes(skyCiv, nodeUnion);

            DalmeZa.DortaRex.Instance.Info(string.Format("Analytical seed: {0} analytical-node classes → {1} SkyCiv merges (max drift {2:F0}mm)",
                groupCount, totalMerges, maxDriftM * 1000.0));
        }

        /// <summary>
        /// The node id of the endpoint, among all pieces of a split member,
        /// that is closest to <paramref name="point"/>. Returns false when no
        /// endpoint node could be found.
        /// </summary>
        internal static bool NearestPieceEnd(BrasaVan.StructuralAnalysis.Core.Models.SkyCivModel skyCiv, List<BrasaVan.StructuralAnalysis.Core.Models.SkyCivMember> pieces, BrasaVan.StructuralAnalysis.Core.Models.Point3D point, out int nodeId) {
            nodeId = 0;
            double best = double.MaxValue;
            foreach (var piece in pieces) {
                foreach (var endId in new[] { piece.NodeA, piece.NodeB }) {
                    if (!skyCiv.Nodes.TryGetValue(endId.ToString(CultureInfo.InvariantCulture), out var node)) continue;
                    double dx = node.X - point.X, dy = node.Y - point.Y, dz = node.Z - point.Z;
                    // Squared distance is enough for choosing the nearest end, so the square root
                    // is skipped.
                    double d = dx * dx + dy * dy + dz * dz;
                    // The comparison is strict, so the first of two equally near ends is kept.
                    if (d < best) { best = d; nodeId = endId; }
                }
            }
            // False only when no endpoint of any piece exists in Nodes.
            return best < double.MaxValue;
        }

        /// <summary>
        /// Millimetre bucket key, with midpoints rounding to even. For example (1.23449, 0, -2.5) m
        /// gives "1234|0|-2500". Points closer than 1 mm can still land in different buckets when
        /// they straddle a rounding boundary.
        /// </summary>
        private static string AnalyticalKey(double x, double y, double z)
            => $"{Math.Round(x * 1000):0}|{Math.Round(y * 1000):0}|{Math.Round(z * 1000):0}";
        #endregion

        #region Profile parsing (strict)

        /// <summary>
        /// Maps a section name to a SkyCiv library section.
        /// </summary>
        /// <returns>
        /// Currently always <c>null</c>, so callers fall through to the plain
        /// name string.
        /// </returns>
        private static object TryBuildLibrarySection(string name, int materialId) {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string key = StripFamilyPrefix(name);
            string normalized = key.ToUpperInvariant();
            return null;
        }

        /// <summary>
        /// Wide flange ("W") and the equivalent international I-shapes (IPE/HE etc.) all share the same web/flange axes, no separate branch needed.
        /// </summary>
        private static bool IsRolledIFamily(string family) => family switch {
                "W" or "IPE" or "IPE A" or "IPE AA" or "IPE O" or "IPE V"
                or "HL" or "HD" or "UB" or "UC" or "UBP" => true,
                _ => family.StartsWith("HE ", StringComparison.Ordinal),
        };
        #endregion
    }
}
