using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Resolves T-junctions: member endpoints outside the main connectivity component
/// that lie on (or near) another member's axis are snapped onto that axis, and the
/// receiving member is split at the snapped node. Passes repeat until nothing splits.
/// </summary>
public static class MemberTjunctionSubdivider
{
    /// <summary>
    /// Default axis tolerance in metres.
    /// </summary>
    public const double DefaultAxisTolerance = 0.1;

    /// <summary>Parameter-space endpoint epsilon (strict interior required).</summary>
    private const double TEndpointEpsilon = 0.001;

    /// <summary>Maximum split-and-reassign iterations before giving up.</summary>
    private const int MaxIterations = 10;

    /// <summary>Uniform-grid cell size in metres used to bucket main-member hosts.</summary>
    private const double HostCellSize_m = 1.0;

    /// <summary>
    /// Per-host bounding-box cells beyond which the host is routed to the oversized
    /// bucket instead of being replicated across the grid.
    /// </summary>
    private const long MaxCellsPerHost = 4096;

    /// <summary>
    /// Cell key sentinel for hosts too large to replicate across the grid.
    /// </summary>
    private static readonly (int, int, int) OversizedCell = (int.MinValue, int.MinValue, int.MinValue);

    /// <summary>
    /// Runs single passes until one splits nothing or MaxIterations (10) is reached. Each pass
    /// re-reads the model, so a node snapped in one pass can join a host's component in the next.
    /// The totals leave out CandidatesTested.
    /// </summary>
    public static TjunctionSubdivisionResult Subdivide(SkyCivModel model, double axisTolerance = 0.1, bool releaseConnectedProps = false)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));

        // Snapshot taken before any pass, so that ReleaseConnectedProps only removes supports this
        // call added.
        var supportsBefore = new HashSet<string>(model.Supports.Keys);

        int totalSplit = 0;
        int totalSubMembers = 0;
        int totalNodesSnapped = 0;

        for (int iter = 0; iter < MaxIterations; iter++)
        {
            var sw0 = Stopwatch.StartNew();
            int membersIn = model.Members.Count;
            var pass = SubdivideSinglePass(model, axisTolerance);
            DortaRex.Instance.Info(
                $"[MemberTjunctionSubdivider] pass {iter + 1}: {membersIn} member(s) in, " +
                $"{pass.MembersSplit} split, {pass.SubMembersCreated} sub-member(s), " +
                $"{pass.CandidatesTested} candidate test(s), {sw0.ElapsedMilliseconds}ms");
            if (pass.MembersSplit == 0)
                break;

            totalSplit += pass.MembersSplit;
            totalSubMembers += pass.SubMembersCreated;
            totalNodesSnapped += pass.NodesSnapped;
        }

        if (releaseConnectedProps)
            ReleaseConnectedProps(model, supportsBefore);

        return new TjunctionSubdivisionResult(totalSplit, totalSubMembers, totalNodesSnapped);
    }

    /// <summary>
    /// Removes supports that were added during subdivision (not present in
    /// <paramref name="supportsBefore"/>) whose node is now connected to more than
    /// one member.
    /// </summary>
    private static void ReleaseConnectedProps(SkyCivModel model, HashSet<string> supportsBefore)
    {
        // Degrees are counted after all passes, so the sub-members created by the splits count
        // towards them.
        var degree = new Dictionary<int, int>();
        foreach (var m in model.Members.Values)
        {
            degree.TryGetValue(m.NodeA, out int da); degree[m.NodeA] = da + 1;
            degree.TryGetValue(m.NodeB, out int db); degree[m.NodeB] = db + 1;
        }

        // Supports added during subdivision whose node now has more than one member.
        var fabricated = model.Supports
            .Where(kv => !supportsBefore.Contains(kv.Key)
                         && degree.TryGetValue(kv.Value.Node, out int d) && d > 1)
            .Select(kv => kv.Key)
            .ToList();
        foreach (string k in fabricated)
            model.Supports.Remove(k);
        DortaRex.Instance.Info(
            $"[MemberTjunctionSubdivider] released {fabricated.Count} fabricated prop(s) whose node was later connected");
    }

    private static TjunctionSubdivisionResult SubdivideSinglePass(SkyCivModel model, double axisTolerance)
    {
        // Node ids of the main connectivity component; endpoints outside it are
        // the candidates for snapping onto a host axis.
        var mainComponentNodeIds = FindMainComponentNodeIds(model);
        // With no main component there is nothing to snap onto, so the pass reports no work and
        // the loop stops.
        if (mainComponentNodeIds.Count == 0)
            return TjunctionSubdivisionResult.Empty;

        // Query nodes: member endpoints outside the main component, with the
        // members that own them.
        var queryNodeIds = new HashSet<int>();
        // One node can be the end of several members outside the main component. Each owner gets
        // its snapped end pinned and its far end checked.
        var nodeOwners = new Dictionary<int, List<(string MemberKey, bool IsA)>>();
        foreach (var entry in model.Members)
        {
            string key = entry.Key;
            var mem = entry.Value;
            if (!mainComponentNodeIds.Contains(mem.NodeA))
            {
                queryNodeIds.Add(mem.NodeA);
                AddOwner(nodeOwners, mem.NodeA, key, isA: true);
            }
            if (!mainComponentNodeIds.Contains(mem.NodeB))
            {
                queryNodeIds.Add(mem.NodeB);
                AddOwner(nodeOwners, mem.NodeB, key, isA: false);
            }
        }
        if (queryNodeIds.Count == 0)
            return TjunctionSubdivisionResult.Empty;

        // Degrees are taken before this pass snaps or splits anything. The restraint check on far
        // ends uses these pre-split counts.
        var connectivityCount = new Dictionary<int, int>();
        foreach (var mem in model.Members.Values)
        {
            connectivityCount.TryGetValue(mem.NodeA, out int ca);
            connectivityCount[mem.NodeA] = ca + 1;
            connectivityCount.TryGetValue(mem.NodeB, out int cb);
            connectivityCount[mem.NodeB] = cb + 1;
        }
        var supportedNodes = new HashSet<int>(model.Supports.Values.Select(s => s.Node));

        // Support keys that are not integers count as 0. For example, keys "1", "3" and "abc" give
        // 4, and no keys give 1.
        int nextSupportId = (model.Supports.Keys
            .Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sid) ? sid : 0)
            .DefaultIfEmpty(0)
            .Max()) + 1;

        // Connected-component id per node.
        var nodeComponent = BuildComponentIds(model);

        // Build host arrays once per pass (O(M)).
        var hosts = new Dictionary<string, MainMemberGeom>(model.Members.Count);
        var hostComponent = new Dictionary<string, int>(model.Members.Count);
        // Host coordinates are captured here. A node snapped later in this pass is not seen at its
        // new position until the next pass.
        foreach (var entry in model.Members)
        {
            string key = entry.Key;
            var mem = entry.Value;
            if (!model.Nodes.TryGetValue(IdKey(mem.NodeA), out var na)) continue;
            if (!model.Nodes.TryGetValue(IdKey(mem.NodeB), out var nb)) continue;
            if (!nodeComponent.TryGetValue(mem.NodeA, out int comp)) continue;
            hosts[key] = new MainMemberGeom(mem, na.X, na.Y, na.Z, nb.X, nb.Y, nb.Z);
            hostComponent[key] = comp;
        }
        if (hosts.Count == 0)
            return TjunctionSubdivisionResult.Empty;

        // Spatial hash grid of host bounding boxes.
        var grid = BuildHostIndex(hosts, axisTolerance);

        // For every query node, project onto the candidate hosts and keep the
        // nearest valid interior projection.
        var splitsByMember = new Dictionary<string, List<(double T, int NodeId)>>();
        int membersSplit = 0;
        int nodesSnapped = 0;
        int supportsFabricated = 0;
        long candidatesTested = 0;
        // Comparing squared distances skips Math.Sqrt for candidates that are out of range.
        double tol2 = axisTolerance * axisTolerance;

        foreach (int qid in queryNodeIds)
        {
            if (!model.Nodes.TryGetValue(IdKey(qid), out var qn)) continue;

            // Candidate discovery: nearest host by strict-interior axis distance.
            string? bestKey = null;
            // Starting at the tolerance means only a strictly closer projection can win. A point
            // exactly at the tolerance is never snapped.
            double bestDist = axisTolerance;
            double bp_t = 0, bp_ax = 0, bp_ay = 0, bp_az = 0;
            double qx = qn.X, qy = qn.Y, qz = qn.Z;
            nodeComponent.TryGetValue(qid, out int qComp);

            foreach (var key in CandidateHosts(grid, qx, qy, qz))
            {
                candidatesTested++;
                if (!hosts.TryGetValue(key, out var h)) continue;
                // Skip same-component hosts — projecting onto the query node's own
                // member would just nudge it onto itself.
                if (hostComponent.TryGetValue(key, out int hc) && hc == qComp)
                    continue;

                double ex = h.Bx - h.Ax;
                double ey = h.By - h.Ay;
                double ez = h.Bz - h.Az;
                double lenSq = ex * ex + ey * ey + ez * ez;
                // A host shorter than about 1e-6 m would make t divide by almost zero.
                if (lenSq < 1e-12)
                    continue;
                // This is the projection parameter along A→B. For example, A=(0,0,0), B=(4,0,0)
                // and query (1,0.05,0) give t=0.25, projection (1,0,0) and distance 0.05, which is
                // inside the 0.1 default.
                double t = ((qx - h.Ax) * ex + (qy - h.Ay) * ey + (qz - h.Az) * ez) / lenSq;
                // The epsilon is in parameter space, not metres. On a 4 m host, 0.001 keeps the
                // split at least 4 mm from either end.
                if (t <= TEndpointEpsilon || t >= 1.0 - TEndpointEpsilon)
                    continue; // no self-split near own ends
                double projX = h.Ax + t * ex;
                double projY = h.Ay + t * ey;
                double projZ = h.Az + t * ez;
                double dx = qx - projX;
                double dy = qy - projY;
                double dz = qz - projZ;
                double d2 = dx * dx + dy * dy + dz * dz;
                if (d2 > tol2)
                    continue;
                double d = Math.Sqrt(d2);
                // Strict < means that on a tie the first candidate in enumeration order wins.
                if (d < bestDist)
                {
                    bestDist = d;
                    bestKey = key;
                    bp_t = t; bp_ax = projX; bp_ay = projY; bp_az = projZ;
                }
            }

            if (bestKey is null)
                continue;

            // Snap query node onto the winning host.
            var snapNode = model.Nodes[IdKey(qid)];
            snapNode.X = bp_ax;
            snapNode.Y = bp_ay;
            snapNode.Z = bp_az;
            nodesSnapped++;

            // The snapped end becomes pinned; if the member's far end has no
            // support and no other member, give it a fixed support.
            if (nodeOwners.TryGetValue(qid, out var squatterOwners))
            {
                foreach (var (memberKey, isA) in squatterOwners)
                {
                    if (!model.Members.TryGetValue(memberKey, out var squatterMember))
                        continue;
                    // The far end decides whether the member could turn into a mechanism once its
                    // snapped end is only pinned.
                    int survivingNode = isA ? squatterMember.NodeB : squatterMember.NodeA;
                    bool survivingRestrained =
                        supportedNodes.Contains(survivingNode) ||
                        (connectivityCount.TryGetValue(survivingNode, out int survDeg) && survDeg > 1);
                    if (!survivingRestrained)
                    {
                        // Adding the node to supportedNodes stops a second owner sharing the same
                        // far node from getting another support.
                        model.Supports[IdKey(nextSupportId)] = new SkyCivSupport { Node = survivingNode };
                        nextSupportId++;
                        supportedNodes.Add(survivingNode);
                        supportsFabricated++;
                    }
                    if (isA)
                        squatterMember.FixityA = "FFFRRR";
                    else
                        squatterMember.FixityB = "FFFRRR";
                }
            }

            // A host can receive several snapped nodes in one pass. They are all applied together
            // below.
            if (!splitsByMember.TryGetValue(bestKey, out var list))
                splitsByMember[bestKey] = list = new List<(double, int)>();
            list.Add((bp_t, qid));
        }

        if (supportsFabricated > 0)
            DortaRex.Instance.Info(
                $"[MemberTjunctionSubdivider] fabricated {supportsFabricated} fixed support(s) (FFFFFF) " +
                "at the far end of pinned residual members that had no other restraint");

        if (splitsByMember.Count == 0)
            return TjunctionSubdivisionResult.Empty;

        // Apply splits — replace each split member with sorted sub-members.
        int nextMemberId = model.Members.Keys
            .Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mid) ? mid : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;

        int membersCreated = 0;
        foreach (var entry in splitsByMember)
        {
            string originalKey = entry.Key;
            var splits = entry.Value;
            if (!hosts.TryGetValue(originalKey, out var host)) continue;
            var original = host.Member;
            // Sorting by t puts the chain nodes in order along the axis. Unsorted, the sub-members
            // would overlap instead of tiling the host.
            splits.Sort((a, b) => a.T.CompareTo(b.T));

            // Dedup companion list by node id.
            var companions = DeduplicateByNode(splits);

            // A key that is not an integer leaves oldMemId at 0 and skips the map removals below.
            int oldMemId = 0;
            bool hasOrigId = int.TryParse(originalKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out oldMemId);
            long oldRevitId = 0;
            int oldMaterial = 0;
            string? oldCategory = null;
            // Zero and null are treated as "no mapping" when the sub-members are given these
            // values below.
            model.SkyCivMemberToRevitId.TryGetValue(oldMemId, out oldRevitId);
            model.MemberMaterialIds.TryGetValue(oldMemId, out oldMaterial);
            model.MemberCategoryMap.TryGetValue(oldMemId, out oldCategory);

            // The original is removed before its sub-members are added, so the model never holds
            // both.
            model.Members.Remove(originalKey);
            if (hasOrigId)
            {
                model.SkyCivMemberToRevitId.Remove(oldMemId);
                model.MemberMaterialIds.Remove(oldMemId);
                model.MemberCategoryMap.Remove(oldMemId);
            }

            // Example: host 10→11 with companions at t 0.25 (node 20) and 0.6 (node 21) gives the
            // chain 10,20,21,11. That makes three sub-members. The first keeps FixityA, the last
            // keeps FixityB, and the inner ends are "FFFFFF".
            var chainNodes = new List<int> { original.NodeA };
            foreach (var (_, nodeId) in companions)
                chainNodes.Add(nodeId);
            chainNodes.Add(original.NodeB);

            int last = chainNodes.Count - 1;
            for (int i = 0; i < last; i++)
            {
                int na = chainNodes[i];
                int nb = chainNodes[i + 1];
                if (na == nb) // split projected onto an existing main node
                    continue;

                var sub = new SkyCivMember
                {
                    Type = original.Type,
                    NodeA = na,
                    NodeB = nb,
                    SectionId = original.SectionId,
                    RotationAngle = original.RotationAngle,
                    // Interior breakpoints are fully fixed; only the outer ends keep
                    // the original member's fixity.
                    FixityA = i == 0 ? original.FixityA : "FFFFFF",
                    FixityB = i == last - 1 ? original.FixityB : "FFFFFF",
                    OffsetAx = original.OffsetAx,
                    OffsetAy = original.OffsetAy,
                    OffsetAz = original.OffsetAz,
                    OffsetBx = original.OffsetBx,
                    OffsetBy = original.OffsetBy,
                    OffsetBz = original.OffsetBz
                };
                string subKey = IdKey(nextMemberId);
                model.Members[subKey] = sub;
                // Every sub-member inherits the original's external id, material and category
                // under its own new id.
                if (oldRevitId != 0)
                    model.SkyCivMemberToRevitId[nextMemberId] = oldRevitId;
                if (oldMaterial != 0)
                    model.MemberMaterialIds[nextMemberId] = oldMaterial;
                if (oldCategory is not null)
                    model.MemberCategoryMap[nextMemberId] = oldCategory;
                nextMemberId++;
                membersCreated++;
            }

            membersSplit++;
        }

        return new TjunctionSubdivisionResult(membersSplit, membersCreated, nodesSnapped, candidatesTested);
    }

    // ------------------------------------------------------------------
    // Uniform grid of host bounding boxes, dilated by the axis tolerance.
    // ------------------------------------------------------------------

    /// <summary>
    /// Buckets main-member hosts into the uniform grid. A host whose bounding box
    /// spans more than <see cref="MaxCellsPerHost"/> cells is routed to the oversized
    /// bucket so memory stays bounded on pathological/huge hosts.
    /// </summary>
    /// <param name="hosts">Main-member geometry keyed by member id.</param>
    /// <param name="axisTolerance">Tolerance in metres, used to dilate the bounding box.</param>
    /// <returns>
    /// A dictionary keyed by grid cell (or <see cref="OversizedCell"/>), whose values
    /// are member-id key lists registered for that cell.
    /// </returns>
    private static Dictionary<(int, int, int), List<string>> BuildHostIndex(
        Dictionary<string, MainMemberGeom> hosts, double axisTolerance)
    {
        // The capacity of 4 per host is only a presizing hint. A host can register in many more
        // cells.
        var index = new Dictionary<(int, int, int), List<string>>(hosts.Count * 4);
        foreach (var entry in hosts)
        {
            string key = entry.Key;
            var g = entry.Value;
            // The box is dilated by the tolerance so that a query point within tolerance of the
            // axis falls in one of the host's cells. That is why CandidateHosts looks at one cell
            // only. Example: host (0,0,0)→(10,0,0) with tolerance 0.1 spans x cells -1..10, y
            // -1..0 and z -1..0, which is 12×2×2 = 48 cells.
            int ix0 = CellOf(Math.Min(g.Ax, g.Bx) - axisTolerance);
            int ix1 = CellOf(Math.Max(g.Ax, g.Bx) + axisTolerance);
            int iy0 = CellOf(Math.Min(g.Ay, g.By) - axisTolerance);
            int iy1 = CellOf(Math.Max(g.Ay, g.By) + axisTolerance);
            int iz0 = CellOf(Math.Min(g.Az, g.Bz) - axisTolerance);
            int iz1 = CellOf(Math.Max(g.Az, g.Bz) + axisTolerance);
            // Casting the first factor to long makes the whole product long, so the cell count
            // cannot overflow int.
            long spanCells = (long)(ix1 - ix0 + 1) * (iy1 - iy0 + 1) * (iz1 - iz0 + 1);
            if (spanCells > MaxCellsPerHost)
            {
                Add(index, OversizedCell, key);
                continue;
            }
            for (int ix = ix0; ix <= ix1; ix++)
                for (int iy = iy0; iy <= iy1; iy++)
                    for (int iz = iz0; iz <= iz1; iz++)
                        Add(index, (ix, iy, iz), key);
        }
        return index;
    }

    private static void Add(Dictionary<(int, int, int), List<string>> index, (int, int, int) cell, string key)
    {
        if (!index.TryGetValue(cell, out var list))
            index[cell] = list = new List<string>();
        list.Add(key);
    }

    /// <summary>
    /// Floor rather than truncation, so -0.1 maps to cell -1 and not 0.
    /// </summary>
    private static int CellOf(double v) => (int)Math.Floor(v / HostCellSize_m);

    /// <summary>
    /// Yields all host keys registered in the query point's own cell (host boxes are
    /// already dilated by the tolerance) OR in the oversized bucket. Oversized hosts
    /// are always tested regardless of distance — they are rare (routed there only
    /// when their bounding box exceeds <see cref="MaxCellsPerHost"/>).
    /// </summary>
    /// <param name="index">Host index from <see cref="BuildHostIndex"/>.</param>
    /// <param name="x">Query X (metres).</param>
    /// <param name="y">Query Y (metres).</param>
    /// <param name="z">Query Z (metres).</param>
    /// <returns>Candidate host keys; the caller must distance-gate each one.</returns>
    private static IEnumerable<string> CandidateHosts(
        Dictionary<(int, int, int), List<string>> index, double x, double y, double z)
    {
        // A point is looked up in exactly one cell. Hosts registered only in neighbouring cells
        // are never returned.
        if (index.TryGetValue((CellOf(x), CellOf(y), CellOf(z)), out var near))
            foreach (var key in near)
                yield return key;
        // Oversized hosts are returned for every query. Each one costs a projection test per query
        // node.
        if (index.TryGetValue(OversizedCell, out var oversized))
            foreach (var key in oversized)
                yield return key;
    }

    // ------------------------------------------------------------------
    // Connected components via an adjacency dictionary built from the
    // current member list.
    // ------------------------------------------------------------------
    private static Dictionary<int, int> BuildComponentIds(SkyCivModel model)
    {
        // Components are rebuilt from the current members each pass. Nodes that no member uses get
        // no entry.
        var adj = new Dictionary<int, List<int>>(model.Members.Count * 2);
        foreach (var m in model.Members.Values)
        {
            if (!adj.TryGetValue(m.NodeA, out var la)) adj[m.NodeA] = la = new List<int>();
            if (!adj.TryGetValue(m.NodeB, out var lb)) adj[m.NodeB] = lb = new List<int>();
            la.Add(m.NodeB);
            lb.Add(m.NodeA);
        }

        var comp = new Dictionary<int, int>(adj.Count);
        int nextId = 0;
        var stack = new Stack<int>();
        // Component ids are 0-based and follow the key enumeration order. Only equality between
        // ids is meaningful.
        foreach (int seed in adj.Keys)
        {
            if (comp.ContainsKey(seed)) continue;
            int id = nextId++;
            stack.Push(seed);
            comp[seed] = id;
            while (stack.Count > 0)
            {
                int u = stack.Pop();
                foreach (int v in adj[u])
                {
                    if (comp.ContainsKey(v)) continue;
                    comp[v] = id;
                    stack.Push(v);
                }
            }
        }
        return comp;
    }

    /// <summary>
    /// Delegates to <see cref="StructuralConnectivity.FindMainComponentNodeIds(SkyCivModel, bool)"/>
    /// with the flag set to <c>false</c>.
    /// </summary>
    /// <param name="model">The model to analyse.</param>
    /// <returns>Node ids of the main component.</returns>
    private static HashSet<int> FindMainComponentNodeIds(SkyCivModel model)
        => StructuralConnectivity.FindMainComponentNodeIds(model, false);

    /// <summary>
    /// Removes repeated node ids, keeping the first (lowest T) occurrence.
    /// </summary>
    /// <param name="pts">Split projections already sorted by normalised T.</param>
    /// <returns>A list with repeated host node ids removed; the original instance if ≤ 1 entry.</returns>
    private static List<(double T, int NodeId)> DeduplicateByNode(List<(double T, int NodeId)> pts)
    {
        // With one entry or none the input list itself is returned, not a copy.
        if (pts.Count <= 1) return pts;
        var seen = new HashSet<int>();
        var dedup = new List<(double T, int NodeId)>(pts.Count);
        foreach (var p in pts)
        {
            if (seen.Add(p.NodeId)) dedup.Add(p);
        }
        return dedup;
    }

    private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Records that <paramref name="memberKey"/> owns <paramref name="nodeId"/> as its
    /// A or B endpoint.
    /// </summary>
    /// <param name="owners">Accumulator map from node id to owning members.</param>
    /// <param name="nodeId">Endpoint node.</param>
    /// <param name="memberKey">Member id key string.</param>
    /// <param name="isA"><c>true</c> if nodeId is the A endpoint; <c>false</c> if B.</param>
    private static void AddOwner(
        Dictionary<int, List<(string MemberKey, bool IsA)>> owners,
        int nodeId, string memberKey, bool isA)
    {
        if (!owners.TryGetValue(nodeId, out var list))
            owners[nodeId] = list = new List<(string, bool)>();
        list.Add((memberKey, isA));
    }

    // ------------------------------------------------------------------
    // Host geometry cache.
    // ------------------------------------------------------------------
    private readonly struct MainMemberGeom
    {
        public readonly SkyCivMember Member;
        public readonly double Ax, Ay, Az;
        public readonly double Bx, By, Bz;

        public MainMemberGeom(SkyCivMember m, double ax, double ay, double az, double bx, double by, double bz)
        {
            Member = m;
            Ax = ax; Ay = ay; Az = az;
            Bx = bx; By = by; Bz = bz;
        }
    }
}
