using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Ties frame member ends that lie near a wall plate's edge to that wall with a rigid link.
    ///
    /// <para>Every frame node is projected onto the closest point of the wall plate's polygon
    /// boundary. A node farther than <see cref="ReuseNodeM"/> from that point qualifies. It must
    /// also lie within half the wall thickness plus half the deepest member at the node. Such a
    /// node is linked to an existing node within <see cref="ReuseNodeM"/> of the landing point.
    /// When there is none, a new node is created at the landing point.</para>
    /// </summary>
    public static class WallFrameLinker
    {
        /// <summary>
        /// Reuse tolerance: a frame-node end at or within this distance of a wall plate edge is
        /// not linked, and an existing node within this distance of the landing point is reused.
        /// </summary>
        public const double ReuseNodeM = 0.025;

        /// <summary>What linking changed.</summary>
        public sealed class Report
        {
            public int WallsConsidered { get; set; }
            public int WallsLinked { get; set; }
            public int LinksAdded { get; set; }
        }

        /// <summary>
        /// Links frame-member ends to wall plate edges in <paramref name="model"/>, in place.
        /// </summary>
        public static Report Link(SkyCivModel model)
        {
            var report = new Report();
            // With no plates or no members, the report stays all zero.
            if (model.Plates == null || model.Plates.Count == 0 || model.Members.Count == 0) return report;

            // Which members touch each node.
            var membersAtNode = new Dictionary<int, List<SkyCivMember>>();
            foreach (var m in model.Members.Values)
            {
                Add(membersAtNode, m.NodeA, m); Add(membersAtNode, m.NodeB, m);
            }

            // Ids continue one past the largest numeric key, and non-numeric keys count as 0. For
            // example, keys "3", "7" and "x" give 8.
            int nextNodeId = (model.Nodes.Keys.Select(k => int.TryParse(k, out var v) ? v : 0).DefaultIfEmpty(0).Max()) + 1;
            int nextMemberId = (model.Members.Keys.Select(k => int.TryParse(k, out var v) ? v : 0).DefaultIfEmpty(0).Max()) + 1;

            // Only frame nodes already in the model have anything here to link in; the scan below
            // tests each against every wall plate edge.
            var frameNodeIds = membersAtNode.Keys.Where(id => model.Nodes.ContainsKey(id.ToString(CultureInfo.InvariantCulture))).ToList();

            foreach (var kv in model.Plates)
            {
                // Only plates whose category is "Wall", in any letter case, are linked.
                if (!int.TryParse(kv.Key, out var wallKey)
                    || !model.PlateCategoryMap.TryGetValue(wallKey, out var cat)
                    || !string.Equals(cat, "Wall", StringComparison.OrdinalIgnoreCase)) continue;

                var plate = kv.Value;
                // Walls without a polygon or a positive thickness are skipped and are not counted
                // as considered.
                if (plate.Nodes.Count < 3 || plate.Thickness <= 0) continue;
                report.WallsConsidered++;

                var wallCornerIds = new HashSet<int>(plate.Nodes);
                // Corner coordinates in plate order. Edge i runs from corner i to corner (i+1) mod
                // count.
                var wallEdges = plate.Nodes.Select(id =>
                {
                    var n = model.Nodes[id.ToString(CultureInfo.InvariantCulture)];
                    return (n.X, n.Y, n.Z);
                }).ToList();

                int linkedHere = 0;
                foreach (int frameId in frameNodeIds)
                {
                    if (wallCornerIds.Contains(frameId)) continue; // already a corner of this wall

                    var membersHere = membersAtNode[frameId];
                    // The deepest member at this node sets how far off the wall face its end may sit.
                    double memberDepthM = membersHere.Select(m => JointNodeMerger.MemberDepthM(model, m)).DefaultIfEmpty(0.0).Max();
                    // For example, a 0.2 m wall with a 0.4 m deep member gives a 0.1 + 0.2 = 0.3 m
                    // window.
                    double depthM = 0.5 * plate.Thickness + 0.5 * memberDepthM; // maximum wall-depth offset
                    var frame = model.Nodes[frameId.ToString(CultureInfo.InvariantCulture)];

                    // Project this frame-node end to the closest point on the wall plate's own
                    // polygon boundary, not just its nodes.
                    var p = (x: frame.X, y: frame.Y, z: frame.Z);
                    (double x, double y, double z) best = default;
                    double bestDist = double.MaxValue;
                    for (int i = 0; i < wallEdges.Count; i++)
                    {
                        var candidate = Closest(p, wallEdges[i], wallEdges[(i + 1) % wallEdges.Count]);
                        double cd = Dist(p, candidate);
                        if (cd < bestDist) { bestDist = cd; best = candidate; }
                    }
                    // Only nodes between 0.025 m and depthM from the boundary are linked. If
                    // depthM is 0.025 m or less, nothing links.
                    if (bestDist <= ReuseNodeM || bestDist > depthM) continue;

                    // Reuse a node already within reuse tolerance of the landing point.
                    int wallNodeId = model.Nodes
                        .Where(x => Dist((x.Value.X, x.Value.Y, x.Value.Z), best) <= ReuseNodeM)
                        .Select(x => int.Parse(x.Key, CultureInfo.InvariantCulture))
                        .DefaultIfEmpty(0).First();

                    if (wallNodeId == frameId) continue;
                    // 0 stands for "no reusable node found".
                    if (wallNodeId == 0)
                    {
                        // Nothing to reuse within reuse tolerance: create the landing node
                        // exactly on the wall edge.
                        wallNodeId = nextNodeId++;
                        // The new node goes straight into model.Nodes, so later frame nodes and
                        // later walls can reuse it. It is never scanned as a frame node itself.
                        model.Nodes[wallNodeId.ToString(CultureInfo.InvariantCulture)] = new SkyCivNode
                        {
                            X = best.x, Y = best.y, Z = best.z
                        };
                    }

                    // A rigid link carrying the section of the deepest member touching this frame node.
                    var template = membersHere.OrderByDescending(m => JointNodeMerger.MemberDepthM(model, m)).First();
                    // The section comes from the deepest member at the frame node, the same one
                    // that set depthM.
                    model.Members[nextMemberId++.ToString(CultureInfo.InvariantCulture)] = new SkyCivMember
                    {
                        Type = "rigid",
                        NodeA = frameId,
                        NodeB = wallNodeId,
                        SectionId = template.SectionId
                    };
                    linkedHere++;
                }

                // WallsLinked counts only walls that got at least one link.
                if (linkedHere > 0) { report.WallsLinked++; report.LinksAdded += linkedHere; }
            }

            return report;
        }

        /// <summary>
        /// Orients each rigid link so that a supported node is its start, and turns a rigid link
        /// into a normal member when its end is supported or shares a node with a link already kept.
        /// Returns the number of changes made.
        /// </summary>
        public static int Finalize(SkyCivModel model)
        {
            // Any node carrying a support counts as a wall node here.
            var wallNodes = new HashSet<int>(model.Supports.Values.Select(s => s.Node));
            var seen = new HashSet<int>();              // end nodes of links already kept
            var used = new HashSet<int>();              // start nodes of links already kept
            int changed = 0;

            // Snapshot of the rigid links, which are handled in enumeration order. Which link is
            // kept and which is demoted depends on that order.
            foreach (var m in model.Members.Values.Where(x => x.Type == "rigid").ToList())
            {
                // Only when exactly the end is supported, the ends are swapped so that the
                // supported node becomes NodeA.
                if (wallNodes.Contains(m.NodeB) && !wallNodes.Contains(m.NodeA))
                {
                    (m.NodeA, m.NodeB) = (m.NodeB, m.NodeA);
                    changed++;
                }

                // A swap and a demotion each count as a change, so one link can add 2 to the
                // total.
                if (wallNodes.Contains(m.NodeB) || seen.Contains(m.NodeB) || used.Contains(m.NodeB) || seen.Contains(m.NodeA))
                {
                    m.Type = "normal";
                    changed++;
                    continue;
                }

                // Only kept links are recorded; demoted ones do not block later links.
                seen.Add(m.NodeB); used.Add(m.NodeA);
            }

            return changed;
        }

        private static void Add(Dictionary<int, List<SkyCivMember>> map, int node, SkyCivMember m)
        {
            if (!map.TryGetValue(node, out var list)) map[node] = list = new List<SkyCivMember>();
            list.Add(m);
        }

        private static double Dist((double x, double y, double z) a, (double x, double y, double z) b)
            => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        /// <summary>Closest point on segment <paramref name="a"/>–<paramref name="b"/> to
        /// <paramref name="p"/>, by clamped projection over 3D points.</summary>
        private static (double x, double y, double z) Closest((double x, double y, double z) p,
            (double x, double y, double z) a, (double x, double y, double z) b)
        {
            double ex = b.x - a.x, ey = b.y - a.y, ez = b.z - a.z;
            double lenSq = ex * ex + ey * ey + ez * ez;
            // t is clamped to [0,1], so the point stays on the segment and can be a corner. A
            // zero-length edge returns a.
            double t = lenSq <= 0 ? 0 : Math.Max(0, Math.Min(1,
                ((p.x - a.x) * ex + (p.y - a.y) * ey + (p.z - a.z) * ez) / lenSq));
            return (a.x + t * ex, a.y + t * ey, a.z + t * ez);
        }
    }
}
