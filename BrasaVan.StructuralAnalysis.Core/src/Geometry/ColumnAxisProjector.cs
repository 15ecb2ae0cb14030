using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Result of a column-axis projection pass.
/// </summary>
public sealed class ColumnAxisProjectionResult
{
    public int ColumnsProcessed { get; init; }
    public int EndpointsProjected { get; init; }
    /// <summary>
    /// This holds the largest vertical (Y) offset of any mapping, not the full 3D distance.
    /// </summary>
    public double MaxProjectionMm { get; init; }
}

/// <summary>
/// Pre-solve repair that closes small gaps at the ends of vertical columns.
///
/// The members split the nodes into connected groups; the largest group is the main frame.
/// Every end of a vertical column member (category "Structural Columns", or no category) that
/// lies outside the main frame is mapped onto the nearest main-frame node found within
/// <see cref="HorizTolMetres"/> and the projection limit.  The mapped ends are then merged
/// through <see cref="GeometryHealer.MergeNodes"/>.
/// </summary>
public static class ColumnAxisProjector
{
    /// <summary>
    /// Default maximum gap between a vertical column-member endpoint and the node it is
    /// projected onto: 300 mm.
    /// </summary>
    public const double DefaultMaxProjectionMetres = 0.3;

    /// <summary>
    /// Horizontal drift tolerance: the connection target must be within this
    /// distance of the column endpoint's X/Z position (25 mm).
    /// </summary>
    public const double HorizTolMetres = 0.025;

    /// <summary>
    /// A column counts as vertical while its horizontal run is at most 0.2 of its rise. Example: a
    /// 3 m rise allows up to 0.6 m of run.
    /// </summary>
    private const double SlopeRatioThreshold = 0.2;
    private const double MinVerticalRiseMetres = 0.001;
    private const string ColumnCategory = "Structural Columns";

    /// <summary>
    /// Maps the vertical-column endpoints that lie outside the largest connected group onto the
    /// nearest node of that group and merges them.
    /// </summary>
    public static ColumnAxisProjectionResult Project(SkyCivModel model, double maxProjectionMetres = DefaultMaxProjectionMetres)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        if (maxProjectionMetres <= 0) throw new ArgumentOutOfRangeException(nameof(maxProjectionMetres), "maxProjectionMetres must be positive");

        // 1. Build member adjacency + connected node set.
        var (nodeIds, adj) = BuildMemberAdjacency(model);
        // A model with no members returns an all-zero result.
        if (nodeIds.Count == 0) return new ColumnAxisProjectionResult();

        // 2. Detect small components, then locally project their nodes.
        var components = FindComponents(nodeIds, adj);
        // A single group means every node is already on the main frame.
        if (components.Count <= 1) return new ColumnAxisProjectionResult();

        // After sorting, the largest group is first. Groups of equal size leave the choice of main
        // frame to the sort.
        components.Sort((a, b) => b.Count.CompareTo(a.Count));
        var grid = AnchorGrid(model, components[0]);
        var mergeMap = MapColumnEndpoints(model, grid, SmallComponentNodes(components), maxProjectionMetres, out int columnsProcessed, out double maxActual);

        if (mergeMap.Count == 0)
        {
            DalmeZa.DortaRex.Instance.Info(
                $"ColumnAxisProjector: {columnsProcessed} column(s) examined, 0 endpoints projected " +
                $"(no disconnected endpoints within h={HorizTolMetres * 1000:F0}mm v={maxProjectionMetres * 1000:F0}mm)");
            return new ColumnAxisProjectionResult { ColumnsProcessed = columnsProcessed };
        }

        // All mappings go to one merge call, after every endpoint has been examined against the
        // unchanged model.
        int mergedCount = GeometryHealer.MergeNodes(model, mergeMap);
        DalmeZa.DortaRex.Instance.Info(
            $"ColumnAxisProjector: {columnsProcessed} column(s) examined, {mergedCount} endpoint(s) projected " +
            $"(max Y-offset {maxActual * 1000:F1}mm, h≤{HorizTolMetres * 1000:F0}mm)");
        return new ColumnAxisProjectionResult
        {
            ColumnsProcessed = columnsProcessed,
            EndpointsProjected = mergedCount,
            MaxProjectionMm = maxActual * 1000.0,
        };
    }

    /// <summary>
    /// Only members that pass the category check, have both nodes in the table and are vertical are
    /// counted in columnsProcessed.
    /// </summary>
    private static Dictionary<int, int> MapColumnEndpoints(
        SkyCivModel model,
        SpatialHashGrid grid,
        HashSet<int> smallCompNodes,
        double maxProjectionMetres,
        out int columnsProcessed,
        out double maxActual)
    {
        var mergeMap = new Dictionary<int, int>();
        maxActual = 0.0;
        columnsProcessed = 0;

        foreach (var kv in model.Members)
        {
            // Members whose key is not an integer are skipped. Members with no category entry are
            // treated as columns.
            if (!IsColumnCategory(model, kv.Key)) continue;

            SkyCivMember m = kv.Value;
            if (!model.Nodes.TryGetValue(IdKey(m.NodeA), out SkyCivNode? a)) continue;
            if (!model.Nodes.TryGetValue(IdKey(m.NodeB), out SkyCivNode? b)) continue;
            if (!IsVertical(a, b)) continue;
            columnsProcessed++;

            // An end shared by two columns is mapped only once. The first column to reach it
            // decides the target.
            TryProject(m.NodeA, a, smallCompNodes, mergeMap, grid, maxProjectionMetres, ref maxActual);
            TryProject(m.NodeB, b, smallCompNodes, mergeMap, grid, maxProjectionMetres, ref maxActual);
        }

        return mergeMap;
    }

    private static bool IsColumnCategory(SkyCivModel model, string memberKey)
    {
        if (!int.TryParse(memberKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) return false;
        return !(model.MemberCategoryMap.TryGetValue(id, out string? cat))
            || string.Equals(cat, ColumnCategory, StringComparison.OrdinalIgnoreCase);
    }

    /// <returns><c>true</c> when the column axis is vertical for projection (horizontal run within ratio × |dY|).</returns>
    private static bool IsVertical(SkyCivNode a, SkyCivNode b)
    {
        double absY = Math.Abs(b.Y - a.Y);
        // Rises under 1 mm are not treated as columns, which also keeps the slope division away
        // from zero.
        if (absY < MinVerticalRiseMetres) return false;
        double dX = b.X - a.X;
        double dZ = b.Z - a.Z;
        double horizontalRun = Math.Sqrt(dX * dX + dZ * dZ);
        return horizontalRun / absY <= SlopeRatioThreshold;
    }

    /// <summary>
    /// Examine one column-axis endpoint: if it lies outside the main component, search the
    /// main-component grid for the nearest node and stage the (column endpoint → target) mapping
    /// in <paramref name="mergeMap"/>.  No-op when already mapped, when the endpoint is in the
    /// main component, or when no node qualifies.
    /// </summary>
    private static void TryProject(int nodeId, SkyCivNode at,
        HashSet<int> smallCompNodes, Dictionary<int, int> mergeMap, SpatialHashGrid grid,
        double maxProjectionMetres, ref double maxActual)
    {
        // Ends already on the main frame are left where they are.
        if (!smallCompNodes.Contains(nodeId)) return;
        if (mergeMap.ContainsKey(nodeId)) return;

        int targetId = -1;
        double bestDist = double.MaxValue;
        double bestActual = double.MaxValue;
        foreach (var g in grid.Query(at.X, at.Y, at.Z, HorizTolMetres, maxProjectionMetres))
        {
            double dx = g.X - at.X;
            double dy = g.Y - at.Y;
            double dz = g.Z - at.Z;
            double d2 = dx * dx + dy * dy + dz * dz;
            // The nearest candidate is chosen by full 3D distance, compared squared. With the
            // strict comparison, the first of equally near candidates wins.
            if (d2 < bestDist)
            {
                bestDist = d2;
                // Only the vertical part of the gap is kept, because that is what MaxProjectionMm
                // reports.
                bestActual = Math.Abs(dy);
                targetId = g.Id;
            }
        }

        // With no candidate in range, the end stays unmapped and the column keeps its gap.
        if (targetId < 0) return;
        mergeMap[nodeId] = targetId;
        if (bestActual > maxActual) maxActual = bestActual;
    }

    /// <summary>
    /// Build the undirected node adjacency of all members, together with the set of node ids
    /// they use.  The adjacency is pre-sized to <c>2 × |members|</c>.
    /// </summary>
    private static (HashSet<int> NodeIds, Dictionary<int, HashSet<int>> Adj) BuildMemberAdjacency(SkyCivModel model)
    {
        // This is only a starting capacity; the dictionary still grows if more nodes turn up.
        int expectedNodes  = model.Members.Count * 2;
        var nodeIds        = new HashSet<int>();
        var adj            = new Dictionary<int, HashSet<int>>(expectedNodes);

        foreach (SkyCivMember m in model.Members.Values)
        {
            // Only nodes used by some member take part, so a node on no member never belongs to a
            // group.
            nodeIds.Add(m.NodeA);
            nodeIds.Add(m.NodeB);

            if (!adj.TryGetValue(m.NodeA, out var nbrA)) adj[m.NodeA] = nbrA = new();
            if (!adj.TryGetValue(m.NodeB, out var nbrB)) adj[m.NodeB] = nbrB = new();
            nbrA.Add(m.NodeB);
            nbrB.Add(m.NodeA);
        }

        return (nodeIds, adj);
    }

    /// <summary>
    /// Identify every connected component (DFS) in the undirected member adjacency graph
    /// for the supplied node-id set.  Returns the components in the discovery order so
    /// the caller can sort them by size without re-walking.
    /// </summary>
    private static List<HashSet<int>> FindComponents(HashSet<int> nodeIds, Dictionary<int, HashSet<int>> adj)
    {
        var visited = new HashSet<int>();
        var result  = new List<HashSet<int>>();
        // The search uses an explicit stack instead of recursion, so a long chain of members
        // cannot exhaust the call stack. A node may be pushed more than once; the visited check
        // drops the repeats.
        foreach (int start in nodeIds)
        {
            if (visited.Contains(start)) continue;
            var comp    = new HashSet<int>();
            var stack   = new Stack<int>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                int n = stack.Pop();
                if (!visited.Add(n)) continue;
                comp.Add(n);
                if (adj.TryGetValue(n, out var nbrs))
                    foreach (int nb in nbrs) stack.Push(nb);
            }
            result.Add(comp);
        }
        return result;
    }

    private static SpatialHashGrid AnchorGrid(SkyCivModel model, HashSet<int> mainComponent)
    {
        var grid = new SpatialHashGrid(0.0, HorizTolMetres);
        foreach (int id in mainComponent)
        {
            // Nodes missing from the table are not inserted, so they can never be projection
            // targets.
            if (model.Nodes.TryGetValue(IdKey(id), out SkyCivNode? n))
                grid.Insert(id, n.X, n.Y, n.Z);
        }
        return grid;
    }

    /// <summary>
    /// Relies on the list already being sorted by size: every group except the first counts as
    /// small.
    /// </summary>
    private static HashSet<int> SmallComponentNodes(List<HashSet<int>> components)
    {
        var small = new HashSet<int>();
        for (int i = 1; i < components.Count; i++)
            foreach (int n in components[i]) small.Add(n);
        return small;
    }

    /// <summary>
    /// The invariant culture keeps these keys in plain digits, whatever the current culture.
    /// </summary>
    private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);
}
