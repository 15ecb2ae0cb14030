namespace BrasaVan.StructuralAnalysis.Core.Geometry;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// Dead-end safeguard: adds a fully fixed support (<c>FFFFFF</c>) at every node that exactly one
/// member touches, unless the node already has a support or is one of the given plate nodes.
/// Returns the number of supports added.
/// </summary>
public static class DeadEndSupportInserter
{
    /// <summary>
    /// A null plateNodes excludes no node.
    /// </summary>
    public static int Insert(SkyCivModel model, ISet<int> plateNodes = null)
    {
        // A null model, or one without members, gets no supports.
        if (model is null || model.Members.Count == 0) return 0;
        var degree = new Dictionary<int, int>();
        foreach (var m in model.Members.Values)
        {
            // Degree counts member ends, so a member from a node to itself gives that node 2 and
            // never makes it a dead end.
            degree[m.NodeA] = (degree.TryGetValue(m.NodeA, out var countA) ? countA : 0) + 1;
            degree[m.NodeB] = (degree.TryGetValue(m.NodeB, out var countB) ? countB : 0) + 1;
        }
        // Any existing support on a node skips it, whatever its restraint.
        var supported = new HashSet<int>(model.Supports.Values.Select(s => s.Node));
        var deadEnds = new HashSet<int>();
        foreach (var m in model.Members.Values)
        {
            foreach (var node in new[] { m.NodeA, m.NodeB })
            {
                if (supported.Contains(node)) continue;
                if (plateNodes != null && plateNodes.Contains(node)) continue;
                if (!degree.TryGetValue(node, out var count) || count != 1) continue;
                deadEnds.Add(node);
            }
        }
        if (deadEnds.Count == 0) return 0;
        // Support ids continue above the largest numeric key. Non-numeric keys count as 0.
        var next = model.Supports.Keys.Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1;
        foreach (var node in deadEnds)
        {
            model.Supports[next.ToString(CultureInfo.InvariantCulture)] = new SkyCivSupport { Node = node, RestraintCode = "FFFFFF" };
            next++;
        }
        return deadEnds.Count;
    }
}
