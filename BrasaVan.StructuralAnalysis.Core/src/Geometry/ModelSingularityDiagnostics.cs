using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Detects "free-spin" members: twisting-free members whose torsional stiffness is carried only by
/// other members that share their end nodes. When such free-spin members meet — collinearly, with
/// both ends also pinned — no torsion path remains, the global stiffness matrix is rank-deficient,
/// and the solver reports a singular matrix. Nothing is thrown: the diagnostic reports them and the
/// user fixes the end fixity or adds a common support.
/// </summary>
public static class ModelSingularityDiagnostics
{
    private const int TorsionIndex = 3; // the X-rotation char of a member fixity
    private const double ParallelToleranceDegrees = 10.0;

    /// <summary>
    /// Returns an empty list when nothing is found. Results follow the enumeration order of
    /// model.Members, and each member appears at most once.
    /// </summary>
    public static IReadOnlyList<FreeSpinMember> FindFreeSpinMembers(Models.SkyCivModel model)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));

        // Node → member keys (incidence).
        var nodeToMembers = new Dictionary<int, List<string>>();
        foreach (var kvp in model.Members)
        {
            Add(nodeToMembers, kvp.Value.NodeA, kvp.Key);
            Add(nodeToMembers, kvp.Value.NodeB, kvp.Key);
        }

        // A node with any rotational restraint (bearing, fixed, end fixity) gives its members a
        // torsional reaction elsewhere — not singular.
        var rotationallyRestrained = new HashSet<int>(
            model.Supports.Values.Where(s => !ReleasesAnyRotation(s.RestraintCode)).Select(s => s.Node));

        var found = new List<FreeSpinMember>();
        foreach (var kvp in model.Members)
        {
            var member = kvp.Value;
            // Only members released in torsion at both ends are candidates, because a member fixed
            // in torsion at either end carries its own twist.
            if (!ReleasesTorsion(member.FixityA) || !ReleasesTorsion(member.FixityB)) continue;

            var axis = AxisOf(model, member);
            // Zero-length members and members with a missing end node are skipped and never
            // reported.
            if (axis is null) continue;

            bool hasPath = false;
            foreach (var node in new[] { member.NodeA, member.NodeB })
            {
                if (rotationallyRestrained.Contains(node)) { hasPath = true; break; }
                if (!nodeToMembers.TryGetValue(node, out var peers)) continue;
                foreach (var peerKey in peers)
                {
                    if (peerKey == kvp.Key) continue;
                    var peer = model.Members[peerKey];
                    // The peer's fixity is read at the end that touches the shared node. A peer
                    // with both ends on that node is read at end A.
                    var peerFixity = peer.NodeA == node ? peer.FixityA : peer.FixityB;
                    if (ReleasesAllRotations(peerFixity)) continue;            // can't carry torsion
                    var peerAxis = AxisOf(model, peer);
                    if (peerAxis is null) continue;
                    // Peers whose axes lie within 10° of this member's axis, in either direction,
                    // are not counted as a torsion path.
                    if (IsParallel(axis.Value, peerAxis.Value)) continue;      // col/beam pair: their path
                    hasPath = true;
                    break;
                }
                if (hasPath) break;
            }

            if (!hasPath)
                found.Add(new FreeSpinMember(kvp.Key, member.NodeA, member.NodeB));
        }

        return found;
    }

    /// <summary>
    /// The code must be exactly 6 characters, and index 3 is the first rotation character. A null
    /// or wrongly sized code counts as not released, so that member is never reported.
    /// </summary>
    private static bool ReleasesTorsion(string? fixity) =>
        fixity != null && fixity.Length == 6 && char.ToUpperInvariant(fixity[TorsionIndex]) == 'R';

    /// <summary>
    /// True only when all three rotation characters (indices 3 to 5) are R, in either case.
    /// </summary>
    private static bool ReleasesAllRotations(string? fixity) =>
        fixity != null && fixity.Length == 6 &&
        fixity.Substring(3).All(c => char.ToUpperInvariant(c) == 'R');

    private static bool ReleasesAnyRotation(string? restraintCode) =>
        restraintCode != null && restraintCode.Length == 6 &&
        restraintCode.Substring(3).All(c => char.ToUpperInvariant(c) == 'R');

    private static (double X, double Y, double Z)? AxisOf(Models.SkyCivModel model, Models.SkyCivMember m)
    {
        if (!model.Nodes.TryGetValue(Key(m.NodeA), out var a) ||
            !model.Nodes.TryGetValue(Key(m.NodeB), out var b)) return null;
        double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 1e-9) return null;
        return (dx / len, dy / len, dz / len);
    }

    private static bool IsParallel((double X, double Y, double Z) u, (double X, double Y, double Z) v)
    {
        // Abs makes an antiparallel axis count as parallel. The clamp keeps Acos off values just
        // above 1 from rounding, which would give NaN. Example: a dot of 0.99 gives about 8.1°, so
        // the axes count as parallel.
        double dot = Math.Abs(u.X * v.X + u.Y * v.Y + u.Z * v.Z);
        if (dot > 1) dot = 1;
        return Math.Acos(dot) * 180 / Math.PI < ParallelToleranceDegrees;
    }

    private static string Key(int id) => id.ToString(CultureInfo.InvariantCulture);

    private static void Add(Dictionary<int, List<string>> map, int node, string memberKey)
    {
        if (!map.TryGetValue(node, out var list)) map[node] = list = new List<string>();
        list.Add(memberKey);
    }

    public sealed record FreeSpinMember(string MemberKey, int NodeA, int NodeB);
}
