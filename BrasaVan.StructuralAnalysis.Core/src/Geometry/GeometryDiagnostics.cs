using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Residual total, axis-distance buckets and per-category counts.
    /// </summary>
    public sealed record DiagnosticResult(
        int TotalResidual,
        IReadOnlyDictionary<string, int> AxisDistanceBuckets,
        IReadOnlyDictionary<string, int> ByCategory);

    /// <summary>
    /// Diagnostics only — logs residual main-component members vs
    /// still-disconnected nodes after healing. No bridge, no snap, no routing.
    /// <para>
    /// When the disconnected node has main-component segments nearby, reports the
    /// nearest segment grouped by axis-distance bucket ([0–25mm], [25–100mm], [100–500mm],
    /// [500mm–2m], [2m+]) and by Revit framing category (DiagnosticResult.ByCategory).
    /// </para>
    /// <para>
    /// When the model has no main-component segments at all (HasMainComponentSegments=false),
    /// the node is counted in the [no candidate] bucket.
    /// </para>
    /// </summary>
    public static class GeometryDiagnostics
    {
        /// <summary>
        /// Upper bounds are inclusive and must stay ascending. BucketIndex takes the first bucket
        /// whose bound is at or above the distance, so exactly 0.025 m lands in [0-25mm]. The
        /// infinite last bound takes every larger finite distance.
        /// </summary>
        private static readonly (string Label, double MaxMetres)[] Buckets =
        {
            ("[0-25mm]",   0.025),
            ("[25-100mm]", 0.1),
            ("[100-500mm]", 0.5),
            ("[500mm-2m]", 2.0),
            ("[2m+]",      double.PositiveInfinity),
        };

        private const string NoCandidateLabel = "[no candidate]";
        /// <summary>
        /// Used both when building the grid and in every query, so it limits which segments can
        /// become candidates.
        /// </summary>
        private const double SegmentIndexRadius = 2.0;

        // Per-node details for every residual disconnected node.
        public static IReadOnlyList<ResidualNodeDetail> ComputeDetails(
            SkyCivModel model,
            HealingReport report)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (report == null) throw new ArgumentNullException(nameof(report));

            // No residuals means no graph work at all.
            if (report.ResidualDisconnectedNodeIds.Count == 0)
                return Array.Empty<ResidualNodeDetail>();

            // The main component is recomputed from the model, not taken from the report.
            var mainNodeIds = FindMainComponentNodeIds(model);
            var mainMembersWithIds = CollectMainComponentMembersWithIds(model, mainNodeIds);
            // False when the model has no members, or when no main-component member has
            // coordinates for both of its nodes.
            bool hasMainComponent = mainMembersWithIds.Count > 0;

            // Spatial hash over main-component segments. Each segment is bucketed at
            // the endpoints and midpoint; id encodes the member index as (memberIdx*3 + k)
            // so query results map back to distinct member indices.
            var grid = new SpatialHashGrid(0, SegmentIndexRadius);
            var longMemberIdx = new List<int>();
            for (int m = 0; m < mainMembersWithIds.Count; m++)
            {
                var seg = mainMembersWithIds[m].Segment;
                // Only the two endpoints and the midpoint are indexed. A short segment becomes a
                // candidate only when the query returns one of these three points; longer
                // segments are always candidates.
                double sx = seg.Bx - seg.Ax, sy = seg.By - seg.Ay, sz = seg.Bz - seg.Az;
                if (sx * sx + sy * sy + sz * sz > 4 * SegmentIndexRadius * SegmentIndexRadius) longMemberIdx.Add(m);
                int baseId = m * 3;
                grid.Insert(baseId, seg.Ax, seg.Ay, seg.Az);
                grid.Insert(baseId + 1, (seg.Ax + seg.Bx) * 0.5, (seg.Ay + seg.By) * 0.5, (seg.Az + seg.Bz) * 0.5);
                grid.Insert(baseId + 2, seg.Bx, seg.By, seg.Bz);
            }

            var endpointIndex = BuildEndpointIndex(model);
            var details = new List<ResidualNodeDetail>(report.ResidualDisconnectedNodeIds.Count);
            // These scratch buffers are reused for every node and copied before being stored in a
            // detail.
            var nearbyMemberIdx = new HashSet<int>();
            var adjacentIds = new List<int>(4);
            var nodeCategories = new List<string>(4);

            foreach (int nodeId in report.ResidualDisconnectedNodeIds)
            {
                // Residual ids missing from model.Nodes are skipped, so the result can be shorter
                // than the report's residual list.
                if (!model.Nodes.TryGetValue(IdKey(nodeId), out SkyCivNode? node)) continue;

                // Adjacent model members (by member number) and the Revit categories
                // they resolve to. Members without a mapped category count as "(unknown)".
                adjacentIds.Clear();
                nodeCategories.Clear();
                if (endpointIndex.TryGetValue(nodeId, out var idsAtNode))
                {
                    foreach (int mid in idsAtNode)
                    {
                        adjacentIds.Add(mid);
                        // An empty category string counts as "(unknown)", the same as an unmapped
                        // member.
                        string category = model.MemberCategoryMap.TryGetValue(mid, out var c) && !string.IsNullOrEmpty(c)
                            ? c
                            : "(unknown)";
                        if (!nodeCategories.Contains(category)) nodeCategories.Add(category);
                    }
                }

                nearbyMemberIdx.Clear();
                foreach (var gn in grid.Query(node.X, node.Y, node.Z, SegmentIndexRadius, SegmentIndexRadius))
                {
                    // Three grid ids map back to one member index: ids 12, 13 and 14 all give 4.
                    // The set removes the duplicates.
                    nearbyMemberIdx.Add(gn.Id / 3);
                }
                foreach (int li in longMemberIdx) nearbyMemberIdx.Add(li);

                NearestSegmentInfo? nearest = null;
                // With no query hit, nearest stays null even when the main component has segments.
                // Compute puts such nodes in the last distance bucket.
                if (hasMainComponent && nearbyMemberIdx.Count > 0)
                {
                    double bestD2 = double.PositiveInfinity;
                    foreach (int idx in nearbyMemberIdx)
                    {
                        if (idx < 0 || idx >= mainMembersWithIds.Count) continue;
                        var (nodeA, nodeB, seg) = mainMembersWithIds[idx];
                        var detail = PointToSegmentDetails(node.X, node.Y, node.Z, seg);
                        double d2 = detail.Dist * detail.Dist;
                        // Strict less-than keeps the first segment found on a tie, in hash-set
                        // enumeration order.
                        if (d2 < bestD2)
                        {
                            bestD2 = d2;
                            nearest = new NearestSegmentInfo(
                                nodeA,
                                nodeB,
                                detail.Dist,
                                detail.HDist,
                                detail.VDist,
                                detail.T);
                        }
                    }
                }

                details.Add(new ResidualNodeDetail(
                    nodeId,
                    node.X, node.Y, node.Z,
                    adjacentIds.Count > 0 ? new List<int>(adjacentIds) : Array.Empty<int>(),
                    nodeCategories.Count > 0 ? new List<string>(nodeCategories) : Array.Empty<string>(),
                    nearest,
                    hasMainComponent));
            }

            return details;
        }

        /// <summary>
        /// Groups the residual node details by axis-distance bucket and by category.
        /// Returns null when there are no residuals.
        /// </summary>
        public static DiagnosticResult? Compute(
            SkyCivModel model,
            HealingReport report)
        {
            var details = ComputeDetails(model, report);
            // Also null when every residual id was missing from model.Nodes, even if the report
            // lists residuals.
            if (details.Count == 0) return null;

            var axisBuckets = new int[Buckets.Length];
            int byNoCandidate = 0;
            var byCategory = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (var d in details)
            {
                if (!d.HasMainComponentSegments)
                {
                    // No main-component segments exist at all. Surface as an
                    // explicit bucket so the diagnostic isn't silently empty.
                    byNoCandidate++;
                }
                else if (d.NearestSegment == null)
                {
                    // Main component has segments but none within the scan radius.
                    axisBuckets[Buckets.Length - 1]++;
                }
                else
                {
                    axisBuckets[BucketIndex(d.NearestSegment.DistM)]++;
                }

                // A node may attach to several members of different categories;
                // count it once per distinct category it touches.
                if (d.Categories.Count > 0)
                {
                    foreach (var c in d.Categories)
                    {
                        // Category counts can add up to more than TotalResidual, because a node
                        // touching two categories is counted under both.
                        byCategory.TryGetValue(c, out int cur);
                        byCategory[c] = cur + 1;
                    }
                }
                else
                {
                    // "(no-member)" marks nodes with no member in the endpoint index. It is
                    // separate from "(unknown)", which means a member without a mapped category.
                    byCategory.TryGetValue("(no-member)", out int cur);
                    byCategory["(no-member)"] = cur + 1;
                }
            }

            // Every bucket label is written, zeros included, and [no candidate] is added after the
            // distance buckets.
            var bucketDict = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < Buckets.Length; i++) bucketDict[Buckets[i].Label] = axisBuckets[i];
            bucketDict[NoCandidateLabel] = byNoCandidate;

            return new DiagnosticResult(
                details.Count,
                bucketDict,
                byCategory);
        }

        /// <summary>
        /// Compute diagnostics and write an [Info] log (if DortaRex is enabled at Info level).
        /// No-op when there are no residual disconnected nodes.
        /// </summary>
        public static void Report(
            SkyCivModel model,
            HealingReport report)
        {
            var r = Compute(model, report);
            if (r == null) return;

            string bucketSummary = string.Join(", ",
                r.AxisDistanceBuckets.Select(kv => $"{kv.Key}={kv.Value}"));
            string categorySummary = r.ByCategory.Count == 0
                ? "(no categories resolved)"
                : string.Join(", ",
                    r.ByCategory.OrderByDescending(kv => kv.Value)
                        .Select(kv => $"{kv.Key}={kv.Value}"));

            DortaRex.Instance.Info(
                $"[GeometryDiagnostics] Residual axis-distance buckets ({r.TotalResidual} nodes): {bucketSummary}");
            DortaRex.Instance.Info(
                $"[GeometryDiagnostics] Residual by Revit category: {categorySummary}");
        }

        // ---- private implementation -------------------------------------------------

        internal readonly struct Segment
        {
            public readonly double Ax, Ay, Az, Bx, By, Bz;
            public Segment(double ax, double ay, double az, double bx, double by, double bz)
            { Ax = ax; Ay = ay; Az = az; Bx = bx; By = by; Bz = bz; }
        }

        private readonly struct SegDistResult
        {
            public readonly double Dist;
            public readonly double HDist;
            public readonly double VDist;
            public readonly double T;
            public SegDistResult(double dist, double hDist, double vDist, double t)
            { Dist = dist; HDist = hDist; VDist = vDist; T = t; }
        }

        /// <summary>
        /// Finds the closest point on segment AB, treating Y as vertical: HDist uses X and Z, and
        /// VDist is |Y|. Example: A=(0,0,0), B=(2,0,0), P=(1,0.3,0.4) gives T=0.5, HDist 0.4, VDist
        /// 0.3, Dist 0.5.
        /// </summary>
        private static SegDistResult PointToSegmentDetails(double px, double py, double pz, Segment seg)
        {
            double dx = seg.Bx - seg.Ax;
            double dy = seg.By - seg.Ay;
            double dz = seg.Bz - seg.Az;
            double len2 = dx * dx + dy * dy + dz * dz;
            double t;
            // A segment shorter than about 1e-6 is treated as point A, which avoids dividing by a
            // near-zero length.
            if (len2 < 1e-12) t = 0;
            else
            {
                t = ((px - seg.Ax) * dx + (py - seg.Ay) * dy + (pz - seg.Az) * dz) / len2;
                // Clamping keeps the closest point on the segment. Past an end, the distance is
                // measured to that endpoint.
                if (t < 0) t = 0;
                else if (t > 1) t = 1;
            }
            double cx = seg.Ax + t * dx, cy = seg.Ay + t * dy, cz = seg.Az + t * dz;
            double ex = px - cx, ey = py - cy, ez = pz - cz;
            double horizSq = ex * ex + ez * ez;
            double dist = Math.Sqrt(horizSq + ey * ey);
            return new SegDistResult(dist, Math.Sqrt(horizSq), Math.Abs(ey), t);
        }

        /// <summary>
        /// Largest connected component by node count. Iterative DFS so very large
        /// models don't blow the call stack.
        /// </summary>
        private static HashSet<int> FindMainComponentNodeIds(SkyCivModel model)
        {
            var adj = new Dictionary<int, HashSet<int>>(model.Members.Count * 2);
            foreach (var m in model.Members.Values)
            {
                if (!adj.TryGetValue(m.NodeA, out var a)) adj[m.NodeA] = a = new HashSet<int>();
                if (!adj.TryGetValue(m.NodeB, out var b)) adj[m.NodeB] = b = new HashSet<int>();
                a.Add(m.NodeB);
                b.Add(m.NodeA);
            }

            var visited = new HashSet<int>();
            var main = new HashSet<int>();
            foreach (int start in adj.Keys)
            {
                if (visited.Contains(start)) continue;
                var comp = new HashSet<int>();
                var stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int n = stack.Pop();
                    // A node can be pushed more than once through different neighbours. Add
                    // returning false drops the repeats.
                    if (!visited.Add(n)) continue;
                    comp.Add(n);
                    if (adj.TryGetValue(n, out var neighbours))
                    {
                        foreach (int nb in neighbours) stack.Push(nb);
                    }
                }
                // Strict greater-than keeps the first of equally sized components, in adj.Keys
                // order. An empty model returns an empty set.
                if (comp.Count > main.Count) main = comp;
            }
            return main;
        }

        /// <summary>Segments whose endpoints both belong to the main component, paired with their two endpoint node ids.</summary>
        internal static List<(int NodeA, int NodeB, Segment Segment)> CollectMainComponentMembersWithIds(
            SkyCivModel model,
            HashSet<int> mainNodeIds)
        {
            var list = new List<(int NodeA, int NodeB, Segment Segment)>(model.Members.Count);
            foreach (var m in model.Members.Values)
            {
                if (!mainNodeIds.Contains(m.NodeA) || !mainNodeIds.Contains(m.NodeB)) continue;
                // Members with missing node coordinates are dropped, so a main component can still
                // yield no segments.
                if (!model.Nodes.TryGetValue(IdKey(m.NodeA), out var na)) continue;
                if (!model.Nodes.TryGetValue(IdKey(m.NodeB), out var nb)) continue;
                list.Add((m.NodeA, m.NodeB, new Segment(na.X, na.Y, na.Z, nb.X, nb.Y, nb.Z)));
            }
            return list;
        }

        /// <summary>
        /// For each SkyCiv node, list of member keys (numeric strings in
        /// <see cref="SkyCivModel.Members"/>) that touch it.
        /// </summary>
        private static Dictionary<int, List<int>> BuildEndpointIndex(SkyCivModel model)
        {
            var index = new Dictionary<int, List<int>>(model.Members.Count * 2);
            foreach (var kv in model.Members)
            {
                int memberId;
                // Member keys that are not integer strings are skipped, so those members never
                // show as adjacent.
                if (!int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out memberId))
                    continue;

                AddEndpoint(index, kv.Value.NodeA, memberId);
                AddEndpoint(index, kv.Value.NodeB, memberId);
            }
            return index;
        }

        private static void AddEndpoint(
            Dictionary<int, List<int>> index,
            int nodeId,
            int memberId)
        {
            if (!index.TryGetValue(nodeId, out var list))
                index[nodeId] = list = new List<int>(2);
            // A member whose NodeA equals its NodeB is listed twice for that node.
            list.Add(memberId);
        }

        private static int BucketIndex(double metres)
        {
            // Falls through only for NaN, which no bound accepts. NaN also lands in the last
            // bucket.
            for (int i = 0; i < Buckets.Length; i++)
                if (metres <= Buckets[i].MaxMetres) return i;
            return Buckets.Length - 1;
        }

        /// <summary>
        /// Invariant culture keeps keys such as "12" matching the model's dictionary keys whatever
        /// the current culture.
        /// </summary>
        private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}
