using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        // State the material-assignment helpers share by reference.
        private struct AssignState
        {
            public MaterialAssigner assign;
        }

        // The physical model the structural-material test reads.
        private struct PhysicalState
        {
            public PhysicalModel physical;
        }

        // Frame connectivity the end-release helpers read: the analytical model, plate nodes,
        // rotation-restrained supports and the member ends at each node (member, is end A).
        private struct FrameState
        {
            public SkyCivModel model;
            public HashSet<int> plateNodes;
            public HashSet<int> rotationSupport;
            public Dictionary<int, List<(SkyCivMember, bool)>> at;
        }

        /// <summary>
        /// Puts the floor area loads on the analytical model: on each floor plate that came from
        /// one of <paramref name="floors"/>, its dead load (finishes and partitions) and its live
        /// load, from the plate material's entry in FloorLoadMaterials when there is one, else
        /// the capacity-check defaults. Returns the load basis, or null when no floor took a
        /// load. The host document and view are accepted from the add-in and not read here.
        /// </summary>
        public static string ApplyFloorLoads(SkyCivModel model, IEnumerable<PlateElement> floors, object doc = null, object view = null)
        {
            if (model?.Plates == null || floors == null) return null;
            var defaults = new CapacityCheckParameters();
            var floorIds = new HashSet<long>(floors.Select(f => f.RevitElementId));
            model.AreaLoads ??= new Dictionary<string, SkyCivAreaLoad>();
            int next = model.AreaLoads.Keys.Select(k => int.TryParse(k, out var i) ? i : 0).DefaultIfEmpty(0).Max() + 1;
            int loaded = 0;
            foreach (var kv in model.Plates)
            {
                if (!int.TryParse(kv.Key, out var plateId) || !model.SkyCivPlateToRevitId.TryGetValue(plateId, out var revitId)
                    || !floorIds.Contains(revitId)) continue;
                var (qk, g1k) = model.FloorLoadMaterials.TryGetValue(kv.Value.MaterialId, out var m)
                    ? m : (defaults.LiveLoad_kNm2, defaults.FloorFinishes_kNm2 + defaults.PartitionLoad_kNm2);
                model.AreaLoads[(next++).ToString()] = new SkyCivAreaLoad { Magnitude = g1k, Type = "two_way", Nodes = new List<int>(kv.Value.Nodes), LoadGroup = "DL" };
                model.AreaLoads[(next++).ToString()] = new SkyCivAreaLoad { Magnitude = qk, Type = "two_way", Nodes = new List<int>(kv.Value.Nodes), LoadGroup = "LL" };
                loaded++;
            }
            return loaded == 0 ? null : CalcNoteFormat.LoadBasisText(defaults);
        }

        // The consolidated node for a raw point: the grid returns the node already within the
        // merge tolerance, or takes this point as a new node under the next node id.
        private static string GetOrCreateNode(SkyCivModel skyCiv, SpatialHashGrid grid, Dictionary<int, string> nodeMap,
            ref int nextNodeId, int rawId, double x, double y, double z)
        {
            var g = grid.Insert(nextNodeId, x, y, z);
            string nodeId = g.Id.ToString();
            if (g.Id == nextNodeId)
            {
                skyCiv.Nodes[nodeId] = new SkyCivNode { X = g.X, Y = g.Y, Z = g.Z };
                nextNodeId++;
            }
            nodeMap[rawId] = nodeId;
            return nodeId;
        }

        // The canonical node a point snaps onto: of the nodes within the horizontal radius and
        // the merge tolerance in height (Y up), the one created first. The gap is logged when the
        // point moves to another node.
        private static string SnapToCanonical(SkyCivModel skyCiv, SpatialHashGrid grid, List<GridNode> allCanonical,
            double horizSnapRadius, GeometryRepairLog repairLog, string nodeId, double x, double y, double z)
        {
            var best = grid.Query(x, y, z, horizSnapRadius, MergeTolerance).OrderBy(n => n.Id).FirstOrDefault();
            if (best == null || best.Id.ToString() == nodeId) return nodeId;
            repairLog?.Record("snap", horizSnapRadius,
                Math.Sqrt((best.X - x) * (best.X - x) + (best.Y - y) * (best.Y - y) + (best.Z - z) * (best.Z - z)));
            return best.Id.ToString();
        }

        private static bool TryGetNode(SkyCivModel model, int node, out SkyCivNode n) =>
            model.Nodes.TryGetValue(node.ToString(), out n);

        // True when a fixity code holds the member's bending at that end (no rotation released).
        private static bool Held(string fixity) => !(fixity.Length == 6 && fixity.Substring(3).Contains('R'));

        private static long MemberRevitId(SkyCivModel model, int memberId) =>
            model.SkyCivMemberToRevitId.TryGetValue(memberId, out var id) ? id : 0;

        // A beam piece of a source beam whose material is steel.
        private static bool IsSteelBeam(SkyCivModel model, ISet<long> beamSourceIds, int memberId) =>
            beamSourceIds.Contains(MemberRevitId(model, memberId))
            && model.MemberMaterialIds.TryGetValue(memberId, out var materialId)
            && model.Materials.Values.Any(m => m.Id == materialId && string.Equals(m.Class, "steel", StringComparison.OrdinalIgnoreCase));

        // A member with a free end: no other member, plate or support at one of its nodes.
        private static bool IsCantileverBeam(SkyCivModel model, int memberId)
        {
            if (!model.Members.TryGetValue(memberId.ToString(), out var m)) return false;
            var plates = (model.Plates ?? new Dictionary<string, SkyCivPlate>()).Values;
            bool Free(int node) => !model.Members.Any(kv => kv.Key != memberId.ToString() && (kv.Value.NodeA == node || kv.Value.NodeB == node))
                                   && !model.Supports.Values.Any(s => s.Node == node)
                                   && !plates.Any(p => p.Nodes.Contains(node));
            return Free(m.NodeA) || Free(m.NodeB);
        }

        // A piece that may not be pinned against: part of a cantilever element, or itself ending
        // free (no other member and no support at one of its nodes).
        private static bool BlocksPin(SkyCivModel model, Dictionary<int, List<int>> membersByNode, HashSet<int> supports,
            HashSet<long> cantilevers, int memberId)
        {
            if (cantilevers.Contains(MemberRevitId(model, memberId))) return true;
            if (!model.Members.TryGetValue(memberId.ToString(), out var m)) return true;
            return new[] { m.NodeA, m.NodeB }.Any(n => !supports.Contains(n)
                && (!membersByNode.TryGetValue(n, out var at) || at.All(o => o == memberId)));
        }

        // A node a beam frames into a column or a wall at: a plate node, a support, or a node of
        // a column member.
        private static bool AtPlateColumn(SkyCivModel model, ISet<long> columnSourceIds, HashSet<int> supports,
            HashSet<int> plateNodes, int node) =>
            plateNodes.Contains(node) || supports.Contains(node)
            || model.Members.Any(kv => (kv.Value.NodeA == node || kv.Value.NodeB == node)
                                       && int.TryParse(kv.Key, out var id) && columnSourceIds.Contains(MemberRevitId(model, id)));

        // A support standing on one of the lattice's slab-on-grade points.
        private static bool IsOnGradeSupport(SkyCivModel model, SkyCivSupport support, LevelGridLattice.Report report)
        {
            if (!TryGetNode(model, support.Node, out var n)) return false;
            double plan = Math.Max(report.PlanToleranceM, MergeTolerance), level = Math.Max(report.LevelToleranceM, MergeTolerance);
            return report.OnGradeSupports.Any(q => Math.Abs(q.Y - n.Y) <= level
                && Math.Sqrt((q.X - n.X) * (q.X - n.X) + (q.Z - n.Z) * (q.Z - n.Z)) <= plan);
        }

        // An independent deep copy of a physical model.
        private static PhysicalModel CopyOf(PhysicalModel physical) =>
            JsonConvert.DeserializeObject<PhysicalModel>(JsonConvert.SerializeObject(physical));

        // Revit ids of the elements that reach the ground: those at the model's lowest level,
        // and everything touching them, element by element (boxes padded by the snap radius).
        private static HashSet<long> SupportedElements(PhysicalModel physical)
        {
            var boxes = physical.PlateElements.Values.Where(p => p.Vertices.Count > 0)
                .Select(p => (Id: p.RevitElementId, Box: BoundsOf(p.Vertices, p.Thickness / 2d + SnapRadius)))
                .Concat(physical.LinearMembers.Values
                    .Select(m => (Id: m.RevitElementId, Box: BoundsOf(new[] { m.StartPoint, m.EndPoint }, SnapRadius))))
                .ToList();
            var supported = new HashSet<long>();
            if (boxes.Count == 0) return supported;
            double ground = boxes.Min(b => b.Box.min.Y) + 2 * SnapRadius;
            var reached = new bool[boxes.Count];
            var queue = new Queue<int>();
            for (int i = 0; i < boxes.Count; i++)
                if (boxes[i].Box.min.Y <= ground) { reached[i] = true; queue.Enqueue(i); }
            while (queue.Count > 0)
            {
                int i = queue.Dequeue();
                supported.Add(boxes[i].Id);
                for (int j = 0; j < boxes.Count; j++)
                    if (!reached[j] && BoxOverlap(boxes[i].Box, boxes[j].Box)) { reached[j] = true; queue.Enqueue(j); }
            }
            return supported;
        }
    }
}
