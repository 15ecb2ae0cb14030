using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Subdivides plate rings so members that terminate ON a plate edge become nodes of that
/// plate's ring.
///
/// What it does: for every plate ring with at least 3 nodes, each member endpoint that is not
/// already on the ring is projected onto every ring edge. It is inserted onto the edge it lies
/// closest to, provided the projection falls strictly inside the edge, the vertical offset is
/// within the vertical tolerance, and the plan offset (and, for a non-degenerate ring, the
/// in-plane offset) is within the plan tolerance.
///
/// Insertions on each edge are spliced into the ring in order of their position along the
/// edge; consecutive duplicates are dropped.
/// </summary>
public static class PlateEdgeSubdivider
{
    /// <summary>
    /// Distance a member-endpoint node may sit from a plate edge segment, in plan and in the
    /// plate's plane, and still count as terminating on it.
    /// </summary>
    public const double DefaultPlanToleranceM = 0.15;

    /// <summary>
    /// Vertical-proximity band, same role as
    /// <see cref="PlateBearingSupportInserter.DefaultVerticalToleranceM"/> (0.75 m): only
    /// edge points within this Y-band of a node are considered.
    /// </summary>
    public const double DefaultVerticalToleranceM = 0.75;

    private const double FractionEpsilon = 1e-3; // Projections this close to an edge corner are not inserted.

    /// <summary>
    /// Rewrite every plate ring of <paramref name="model"/> to contain a node at each member
    /// endpoint that terminates on one of the ring's edges. Mutates the model in place.
    /// </summary>
    /// <returns>Number of ring nodes inserted.</returns>
    public static int Subdivide(
        Models.SkyCivModel model,
        double planToleranceMetres = DefaultPlanToleranceM,
        double verticalToleranceMetres = DefaultVerticalToleranceM)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        if (model.Plates == null || model.Plates.Count == 0) return 0;

        var memberNodeSet = new HashSet<int>();
        foreach (var member in model.Members.Values)
        {
            memberNodeSet.Add(member.NodeA);
            memberNodeSet.Add(member.NodeB);
        }
        // With no member endpoints there is nothing to splice, so every ring stays as it was.
        if (memberNodeSet.Count == 0) return 0;

        var nodeXyz = new List<(int Id, double X, double Y, double Z)>(memberNodeSet.Count);
        foreach (var id in memberNodeSet)
        {
            // Endpoints missing from model.Nodes are never inserted.
            if (model.Nodes.TryGetValue(IdKey(id), out var node))
                nodeXyz.Add((id, node.X, node.Y, node.Z));
        }

        var inserted = 0;
        foreach (var plateKvp in model.Plates)
        {
            var plate = plateKvp.Value;
            var ringCount = plate.Nodes.Count;
            if (ringCount < 3) continue;

            // There is one insertion bucket per edge. Edge e runs from ring[e] to ring[(e + 1) mod
            // n].
            var ringXyz = new List<List<(double T, int NodeId)>>(ringCount);
            for (var e = 0; e < ringCount; e++) ringXyz.Add(new List<(double, int)>());

            var existing = new HashSet<int>(plate.Nodes);
            // The normal comes from the original ring, so insertions never change it.
            var normal = UnitNormal(model, plate.Nodes);

            foreach (var (id, x, y, z) in nodeXyz)
            {
                // The set also grows with this plate's insertions, so a node lands on at most one
                // edge per plate. It may still be added to several plates.
                if (existing.Contains(id)) continue;

                var bestEdge = -1;
                double bestT = default;
                var bestDistance = double.MaxValue;

                for (var edgeIndex = 0; edgeIndex < ringCount; edgeIndex++)
                {
                    if (!model.Nodes.TryGetValue(IdKey(plate.Nodes[edgeIndex]), out var a)) continue;
                    if (!model.Nodes.TryGetValue(IdKey(plate.Nodes[(edgeIndex + 1) % ringCount]), out var b)) continue;
                    var dx = b.X - a.X;
                    var dy = b.Y - a.Y;
                    var dz = b.Z - a.Z;
                    var lengthSquared = dx * dx + dy * dy + dz * dz;
                    if (lengthSquared < 1e-12) continue;
                    // t is the 3D projection fraction along the edge. Example: a = (0,0,0), b =
                    // (4,0,0) and node (1, 0.1, 0.05) give t = 0.25.
                    var t = ((x - a.X) * dx + (y - a.Y) * dy + (z - a.Z) * dz) / lengthSquared;
                    // With an epsilon of 1e-3, a 4 m edge ignores projections within 4 mm of
                    // either corner, so ring corners are never duplicated.
                    if (t <= FractionEpsilon || t >= 1 - FractionEpsilon) continue;

                    var projX = a.X + t * dx;
                    var projY = a.Y + t * dy;
                    var projZ = a.Z + t * dz;
                    var offX = x - projX;
                    var offY = y - projY;
                    var offZ = z - projZ;
                    // The vertical offset is measured from the projected point, not from the plate
                    // centroid.
                    if (Math.Abs(offY) > verticalToleranceMetres) continue;

                    var planSquared = offX * offX + offZ * offZ;
                    if (planSquared > planToleranceMetres * planToleranceMetres) continue;

                    // A degenerate ring (null normal) is filtered only by the plan and vertical
                    // checks.
                    if (normal.HasValue)
                    {
                        // Offset within the plate's plane (normal component removed).
                        var n = normal.Value;
                        var along = offX * n.X + offY * n.Y + offZ * n.Z;
                        var inPlaneX = offX - along * n.X;
                        var inPlaneY = offY - along * n.Y;
                        var inPlaneZ = offZ - along * n.Z;
                        if (inPlaneX * inPlaneX + inPlaneY * inPlaneY + inPlaneZ * inPlaneZ
                            > planToleranceMetres * planToleranceMetres) continue;
                    }

                    // Squared 3D distance is enough to rank edges. On a tie the lower edge index
                    // wins, because ties are skipped.
                    var distance = planSquared + offY * offY;
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    bestEdge = edgeIndex;
                    bestT = t;
                }

                if (bestEdge < 0) continue;
                ringXyz[bestEdge].Add((bestT, id));
                existing.Add(id);
            }

            // Rebuild the ring in coedge order, splicing each edge's insertions in fractional
            // order; adjacent duplicates are dropped.
            var newRing = new List<int>(ringCount + 4);
            for (var edgeIndex = 0; edgeIndex < ringCount; edgeIndex++)
            {
                // This skips a ring node equal to the last node added, so repeated nodes in the
                // input ring collapse.
                if (newRing.Count == 0 || newRing[newRing.Count - 1] != plate.Nodes[edgeIndex])
                    newRing.Add(plate.Nodes[edgeIndex]);

                var edgeInsertions = ringXyz[edgeIndex];
                if (edgeInsertions.Count == 0) continue;

                // Sorting by t places insertions in walking order from ring[e] toward ring[e + 1].
                edgeInsertions.Sort((x, y) => x.T.CompareTo(y.T));
                foreach (var (_, nodeId) in edgeInsertions)
                {
                    if (newRing[newRing.Count - 1] == nodeId) continue;
                    newRing.Add(nodeId);
                    inserted++;
                }
            }
            if (newRing.Count >= 2 && newRing[0] == newRing[newRing.Count - 1])
                newRing.RemoveAt(newRing.Count - 1); // Drop a closing duplicate of the first node.

            // The ring list is replaced even when nothing was inserted.
            plate.Nodes = newRing;
        }

        return inserted;
    }

    /// <summary>
    /// Unit normal of a closed planar ring (Newell's method, translation-invariant). Returns
    /// <c>null</c> when the area vanishes so degenerate rings never enter the normal filter.
    /// </summary>
    private static (double X, double Y, double Z)? UnitNormal(
        Models.SkyCivModel model, List<int> ring)
    {
        double nx = 0, ny = 0, nz = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            if (!model.Nodes.TryGetValue(IdKey(ring[i]), out var a)
                || !model.Nodes.TryGetValue(IdKey(ring[(i + 1) % ring.Count]), out var b))
                return null;
            // These are Newell terms. Example: the ring (0,0,0), (1,0,0), (1,0,1), (0,0,1) gives
            // ny = -2 and the other terms 0, so the normal is (0,-1,0). Reversing the winding
            // flips the sign.
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // Zero area, for example collinear nodes, returns null.
        return len < 1e-9 ? null : (nx / len, ny / len, nz / len);
    }

    private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);
}
