using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Geometry;

/// <summary>
/// Bottom-of-slab support-node generation. A member endpoint that is connected to a single member
/// and sits inside the plan footprint of a nearby plate would otherwise leave an unreachable
/// degree of freedom; this inserter gives every such endpoint a real support.
///
/// <para><b>Algorithm</b>, per call:</para>
/// <list type="number">
///   <item>Per-node member-degree census over all member endpoints. Candidates are nodes with
///         exactly one member, no existing support and not in the given plate-node set.</item>
///   <item>Plate footprint test: for each candidate, find the plate that does not already
///         contain the node, whose centroid Y is within the vertical tolerance of the node's Y,
///         whose XZ-projected polygon contains the candidate's (X, Z), and whose vertical
///         distance is the smallest.</item>
///   <item>On a match: add a <c>FFFRRR</c> <c>SkyCivSupport</c> at the node under the next
///         integer key after the highest existing support key.</item>
/// </list>
/// </summary>
public static class PlateBearingSupportInserter
{
    /// <summary>
    /// Default vertical-proximity band between a candidate node and a plate's centroid Y.
    /// Anything beyond 0.75 m is meaningfully "out of plane" — refusing the insert keeps a stray
    /// distant plate from accidentally restraining a remote member endpoint.
    /// </summary>
    public const double DefaultVerticalToleranceM = 0.75;

    /// <summary>
    /// Mutates <paramref name="model"/> in place by adding one <c>FFFRRR</c> (translations fixed,
    /// rotations released) <c>SkyCivSupport</c> per below-plate single-member endpoint. Returns
    /// the number of supports inserted.
    /// </summary>
    /// <param name="model">Mutated in place.</param>
    /// <param name="verticalToleranceMetres">
    /// Max <c>|plateCentroid.Y − node.Y|</c> for a match. Default
    /// <see cref="DefaultVerticalToleranceM"/> (0.75 m).
    /// </param>
    /// <param name="plateNodes">
    /// Nodes the census skips; they never receive a support from this call.
    /// </param>
    /// <returns>
    /// The number of supports inserted into <c>model.Supports</c>. Zero when no candidate matched
    /// any plate.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="model"/> is <c>null</c>.
    /// </exception>
    public static int Insert(
        Models.SkyCivModel model,
        double verticalToleranceMetres = DefaultVerticalToleranceM,
        ISet<int>? plateNodes = null)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        // A model without plates has no footprints to test against, so nothing is inserted.
        if (model.Plates == null || model.Plates.Count == 0) return 0;
        if (model.Members.Count == 0) return 0;

        // ------------------------------------------------------------------
        // STEP 1: SINGLE-MEMBER NODE CENSUS.
        // Counts every member-endpoint degree (Members keyed by NodeA/NodeB).
        // Operates on the raw member graph (independent of Plate.Nodes).
        // ------------------------------------------------------------------
        var memberDegree = new Dictionary<int, int>();
        foreach (var member in model.Members.Values)
        {
            // A member with NodeA equal to NodeB adds 2 to that node, so that node is never a
            // single-member candidate.
            memberDegree[member.NodeA] =
                (memberDegree.TryGetValue(member.NodeA, out var da) ? da : 0) + 1;
            memberDegree[member.NodeB] =
                (memberDegree.TryGetValue(member.NodeB, out var db) ? db : 0) + 1;
        }

        // Any existing support excludes the node, whatever its restraint code.
        var stockSupports = new HashSet<int>(model.Supports.Values.Select(s => s.Node));

        var singleMemberCandidates = new List<(int NodeId, double X, double Y, double Z)>();
        var visited = new HashSet<int>();
        foreach (var member in model.Members.Values)
        {
            foreach (var nodeId in new[] { member.NodeA, member.NodeB })
            {
                // A node shared by several members is checked once, so no node is listed as a
                // candidate twice.
                if (!visited.Add(nodeId))
                    continue; // Already covered a duplicate endpoint on an earlier member.
                // Endpoints missing from model.Nodes have no coordinates and are skipped.
                if (!model.Nodes.TryGetValue(IdKey(nodeId), out var node))
                    continue;
                if (stockSupports.Contains(nodeId))
                    continue; // Designer already restrained — don't double-insert.
                if (plateNodes is not null && plateNodes.Contains(nodeId))
                    continue;
                if (!memberDegree.TryGetValue(nodeId, out var deg) || deg != 1)
                    continue; // Not a single-member endpoint.

                singleMemberCandidates.Add((nodeId, node.X, node.Y, node.Z));
            }
        }

        if (singleMemberCandidates.Count == 0) return 0;

        // ------------------------------------------------------------------
        // STEP 2: PRE-COMPUTE PLATE FOOTPRINTS.
        // Per plate ring: ordered XZ vertices + plate centroid Y.
        // Used by the per-candidate point-in-polygon scan in STEP 3.
        // Skip plates with fewer than 3 valid node-refs.
        // ------------------------------------------------------------------
        var plateFootprints = new List<(string PlateKey, List<(double X, double Y, double Z)> PolyXZ, double CentroidY, HashSet<int> NodeIds)>();
        foreach (var plateKvp in model.Plates)
        {
            var plate = plateKvp.Value;
            if (plate.Nodes.Count < 3)
                continue;

            var polyXZ = new List<(double X, double Y, double Z)>(plate.Nodes.Count);
            var valid = true;
            foreach (var nodeId in plate.Nodes)
            {
                // A plate that references any missing node is dropped whole, not tested with a
                // partial polygon.
                if (!model.Nodes.TryGetValue(IdKey(nodeId), out var node))
                {
                    valid = false;
                    break;
                }
                polyXZ.Add((node.X, node.Y, node.Z));
            }
            if (!valid || polyXZ.Count < 3)
                continue;

            var plateNodesSet = new HashSet<int>(plate.Nodes);
            // The centroid Y is the plain mean of vertex Y, not area-weighted, and a repeated node
            // counts twice. Example: vertex Y values 3, 3, 3, 3.3 give 3.075.
            plateFootprints.Add((plateKvp.Key, polyXZ, polyXZ.Average(p => p.Y), plateNodesSet));
        }

        // ------------------------------------------------------------------
        // STEP 3: PER-CANDIDATE POINT-IN-POLYGON-WITH-VERTICAL-PROXIMITY SCAN.
        // For each candidate, find the BEST matching plate:
        //   plate.NodeIds does NOT contain candidate.NodeId  (not its own plate)
        //   |plate.CentroidY − candidate.Y| <= verticalToleranceMetres
        //   pointInPolygonXZ(plate.Polygon, candidate.X, candidate.Z) == true
        // "Best" = the lowest |verticalDistance|.
        // ------------------------------------------------------------------
        var inserted = 0;

        // Next support key (max + 1 from existing stock supports).
        var nextSupportKey = (model.Supports.Keys
            .Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0)
            .DefaultIfEmpty(0)
            .Max()) + 1;

        // Support keys start at the highest integer key plus 1, and non-numeric keys parse as 0.
        // Example: keys "1", "4", "A" seed 5. The key advances only when a support is inserted.
        foreach (var candidate in singleMemberCandidates)
        {
            double bestVerticalDistance = double.MaxValue;
            var bestPlateKey = (string?)null;

            foreach (var plateInfo in plateFootprints)
            {
                if (plateInfo.NodeIds.Contains(candidate.NodeId))
                    continue; // Candidate already belongs to this plate — not a candidate for us.

                // The distance is signed, so a node may sit above or below the plate. Only its
                // magnitude is compared against the tolerance.
                var verticalDistance = candidate.Y - plateInfo.CentroidY;
                if (Math.Abs(verticalDistance) > verticalToleranceMetres)
                    continue;

                // Prefer the plate whose centroid Y is closer.
                if (Math.Abs(verticalDistance) >= Math.Abs(bestVerticalDistance) && bestPlateKey is not null)
                    continue;

                // The polygon test runs after the cheaper vertical checks. A plate is accepted
                // only when both the band and the footprint match.
                if (!PointInPolygonXZ(candidate.X, candidate.Z, plateInfo.PolyXZ))
                    continue;

                // On equal vertical distance the plate seen first is kept, because the earlier
                // check skips any distance greater than or equal to the best.
                bestVerticalDistance = verticalDistance;
                bestPlateKey = plateInfo.PlateKey;
            }

            // Candidates outside every footprint, or outside the band of every plate, get no
            // support.
            if (bestPlateKey == null)
                continue; // No footprint match.

            // ------------------------------------------------------------------
            // STEP 4: INSERT THE SUPPORT.
            // Insert a new SkyCivSupport keyed by integer-string (Json.NET round-trip-
            // safe), seeded at max + 1 of the existing support keys.
            model.Supports[IdKey(nextSupportKey)] = new Models.SkyCivSupport
            {
                Node = candidate.NodeId,
                RestraintCode = "FFFRRR", // FFF = translations fixed; RRR = rotations released.
            };
            nextSupportKey++;
            // The return value always equals the number of new entries in model.Supports.
            inserted++;
        }

        return inserted;
    }

    /// <summary>
    /// Standard even-odd ray-cast XZ-polygon containment test. The polygon is
    /// in CCW or CW order in the XZ plane; the ray fires horizontally from
    /// <c>(x, z)</c> and counts crossings.
    /// </summary>
    /// <param name="x">The candidate's X coordinate.</param>
    /// <param name="z">The candidate's Z coordinate.</param>
    /// <param name="pts">Ordered polygon vertices in XZ. Must have at least 3 entries.</param>
    private static bool PointInPolygonXZ(double x, double z, List<(double X, double Y, double Z)> pts)
    {
        var inside = false;
        var n = pts.Count;
        for (var i = 0; i < n; i++)
        {
            var (xi, _, zi) = pts[i];
            // The modulo closes the ring, so the last vertex need not repeat the first.
            var (xj, _, zj) = pts[(i + 1) % n];
            // The half-open comparison counts a vertex lying on the ray only once. It also skips
            // horizontal edges (zi == zj), so the division below never divides by zero.
            if ((zi > z) != (zj > z))
            {
                var xCross = xi + (z - zi) * (xj - xi) / (zj - zi);
                // Only crossings to the right of the point toggle the result. Example: for the
                // square (0,0), (2,0), (2,2), (0,2), the point (1,1) crosses only the edge at x =
                // 2, so it is inside. Points exactly on an edge may fall either way.
                if (x < xCross)
                    inside = !inside;
            }
        }
        return inside;
    }

    private static string IdKey(int id) => id.ToString(CultureInfo.InvariantCulture);
}
