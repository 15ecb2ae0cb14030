using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Removes overlaps between collinear members that meet at a node.  Where two movable members share a
/// node and the shorter one runs along the longer one in the same direction, the longer one is
/// re-pointed to start at the shorter one's far end, so the two follow each other along the line
/// instead of lying on top of each other.  This repeats until no such pair is left.
/// </summary>
public static class CollinearOverlapResolver
{
    /// <summary>Default tolerance: an endpoint within this offset from a target member's line is treated as on it.</summary>
    public const double LineToleranceM = 0.010;

    /// <summary>
    /// Changes the model in place and returns how many members were re-pointed. With fewer than two
    /// members it returns 0.
    /// </summary>
    public static int Resolve(SkyCivModel model, double tol = LineToleranceM)
    {
        if (model.Members is null || model.Members.Count < 2) return 0;
        int iterations = 0;
        // Each pass re-points one member, so this caps the work. Example: 10 members allow at most
        // 40 passes, and any pair still qualifying after the cap is left as it is.
        int maxIterations = model.Members.Count * 4;  // bound on the number of passes
        while (iterations < maxIterations && ResolveOne(model, tol)) iterations++;
        return iterations;
    }

    /// <summary>
    /// Resolves one overlapping pair on this pass: the longer member of the first qualifying pair is
    /// re-pointed and <c>true</c> is returned; <c>false</c> when no pair qualifies.
    /// </summary>
    private static bool ResolveOne(SkyCivModel model, double tol)
    {
        var members = model.Members;
        var nodes = model.Nodes;

        // Index every movable member by its endpoints, iterating in a deterministic order so a
        // re-run on the same model produces the same result.
        var nodeIndex = new Dictionary<int, List<(string key, SkyCivMember m)>>();
        // Keys are ordered ordinally, so the first qualifying pair, and with it the result, does
        // not depend on dictionary order.
        foreach (var kv in members.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var m = kv.Value;
            if (!Movable(m)) continue;
            foreach (int n in new[] { m.NodeA, m.NodeB })
            {
                // Each movable member is listed under both of its end nodes.
                if (!nodeIndex.TryGetValue(n, out var list)) nodeIndex[n] = list = new();
                list.Add((kv.Key, m));
            }
        }

        // Walk each junction node (ascending by node id) and test every pair of members meeting there.
        foreach (var kv in nodeIndex.OrderBy(kv => kv.Key))
        {
            int startId = kv.Key;
            var startList = kv.Value;
            if (startList.Count < 2) continue;
            // A junction missing from the node table has no position, so its pairs cannot be
            // measured.
            if (!nodes.TryGetValue(startId.ToString(), out var startNode)) continue;

            for (int i = 0; i < startList.Count; i++)
            {
                var memberI = startList[i].m;
                for (int j = i + 1; j < startList.Count; j++)
                {
                    var memberJ = startList[j].m;
                    // the two far ends must be different nodes
                    int oppI = Other(memberI, startId);
                    int oppJ = Other(memberJ, startId);
                    // Two members with the same far end span the same two nodes, so there is
                    // nothing to put one after the other.
                    if (oppI == oppJ) continue;

                    if (!nodes.TryGetValue(oppI.ToString(), out var oppINode)) continue;
                    if (!nodes.TryGetValue(oppJ.ToString(), out var oppJNode)) continue;

                    var vI = Sub(oppINode, startNode);
                    var vJ = Sub(oppJNode, startNode);
                    double lenI = Len(vI), lenJ = Len(vJ);
                    if (lenI < tol || lenJ < tol) continue;                                   // degenerate (start coincides with an opposite endpoint)
                    if (Math.Abs(lenI - lenJ) <= tol) continue;                               // tie

                    // the longer member is the carrier, the shorter one may lie along it
                    SkyCivMember carrier;
                    (double X, double Y, double Z) vCarrier, vShort;
                    double lenCarrier, lenShort;
                    int shortOpp;
                    if (lenI > lenJ)
                    {
                        carrier = memberI; vCarrier = vI; lenCarrier = lenI;
                        vShort = vJ; lenShort = lenJ; shortOpp = oppJ;
                    }
                    else
                    {
                        carrier = memberJ; vCarrier = vJ; lenCarrier = lenJ;
                        vShort = vI; lenShort = lenI; shortOpp = oppI;
                    }

                    // how far the shorter member reaches along the carrier, and how far its far end
                    // lies off the carrier's line
                    double along = Dot(vShort, vCarrier) / lenCarrier;
                    // A shorter member that points away from the carrier, or across it, does not
                    // lie along it.
                    if (along <= tol) continue;
                    // The off-line distance comes from Pythagoras on the short member's length and
                    // its reach along the carrier. Max(0, ...) absorbs a tiny negative value
                    // caused by rounding.
                    double offLine = Math.Sqrt(Math.Max(0.0, lenShort * lenShort - along * along));
                    if (offLine > tol) continue;

                    // the carrier now starts where the shorter member ends, so the two follow each other
                    if (carrier.NodeA == startId) carrier.NodeA = shortOpp; else carrier.NodeB = shortOpp;

                    // Returning after one change matters because the node index is now stale. The
                    // next pass rebuilds it. Example: carrier A–C of 6 m and short A–B of 2 m
                    // along it leave the carrier as B–C, 4 m long.
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True when the member may be re-pointed: not rigid, not closed on a single node, and without
    /// end offsets.
    /// </summary>
    private static bool Movable(SkyCivMember m) =>
        m.Type != "rigid"
        && m.NodeA != m.NodeB
        && m.OffsetAx == 0 && m.OffsetAy == 0 && m.OffsetAz == 0
        && m.OffsetBx == 0 && m.OffsetBy == 0 && m.OffsetBz == 0;

    private static int Other(SkyCivMember m, int n) => m.NodeA == n ? m.NodeB : m.NodeA;

    private static (double X, double Y, double Z) Sub(SkyCivNode a, SkyCivNode b) =>
        (a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    private static double Dot((double X, double Y, double Z) a, (double X, double Y, double Z) b) =>
        a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    private static double Len((double X, double Y, double Z) a) => Math.Sqrt(Dot(a, a));
}
