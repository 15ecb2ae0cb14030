using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using Serilog;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        /*
         * Members joined rigidly to their nodes, and plates joined at their nodes, form rigid
         * groups. A group is held when its support points, together with the hinge points it
         * shares with groups already held, span a surface, or when it is a single member
         * fixed in torsion at one end and touching at least two distinct points. A support
         * counts as holding only if it restrains a rotation. Each pass then fixes one hinged
         * end of every group still not held to a held neighbour, until a pass fixes nothing.
         * Returns the number of ends fixed.
         */
        public static int HoldEveryRigidBody(SkyCivModel model)
        {
            int holds = 0;

            // Only nodes whose key parses as an integer get a position; members, plates and
            // supports at other nodes take part in no hinge or support point.
            var positions = new Dictionary<int, (double, double, double)>();
            foreach (var kv in model.Nodes)
                if (int.TryParse(kv.Key, out var nid))
                    positions[nid] = (kv.Value.X, kv.Value.Y, kv.Value.Z);

            // Fixing an end merges two groups, so each pass rebuilds the groups from the current
            // fixities; the 200-pass cap bounds the work if ends keep being fixed.
            for (int pass = 0; pass < 200; pass++)
            {
                var parent = new Dictionary<string, string>();
                var hinges = new Dictionary<string, List<(string Other, (double, double, double) At, SkyCivMember Member, bool AtA)>>();
                var held = new HashSet<string>();

                // Returns the group root and creates a single-element group on first sight, so
                // every key that is looked up ends up in parent and therefore in roots.
                string Find(string x)
                {
                    if (!parent.TryGetValue(x, out var p))
                    {
                        parent[x] = x;
                        return x;
                    }
                    var root = x;
                    while (parent[root] != root) root = parent[root];
                    while (x != root)
                    {
                        var next = parent[x];
                        if (next != root) parent[x] = root;
                        x = next;
                    }
                    return root;
                }

                void Union(string x, string y)
                {
                    var rx = Find(x);
                    var ry = Find(y);
                    if (rx != ry) parent[rx] = ry;
                }

                void AddHinge(string from, string to, (double, double, double) at, SkyCivMember member, bool atA)
                {
                    if (!hinges.TryGetValue(from, out var list))
                        hinges[from] = list = new List<(string Other, (double, double, double) At, SkyCivMember Member, bool AtA)>();
                    list.Add((to, at, member, atA));
                }

                // A member joins the group of each node it is held at; a plate joins all its nodes.
                foreach (var n in positions.Keys) Find("n" + n);
                foreach (var kv in model.Members)
                {
                    Find("m" + kv.Key);
                    if (Held(kv.Value.FixityA)) Union("m" + kv.Key, "n" + kv.Value.NodeA);
                    if (Held(kv.Value.FixityB)) Union("m" + kv.Key, "n" + kv.Value.NodeB);
                }
                foreach (var plate in (model.Plates ?? new Dictionary<string, SkyCivPlate>()).Values)
                    for (int i = 1; i < plate.Nodes.Count; i++)
                        Union("n" + plate.Nodes[0], "n" + plate.Nodes[i]);

                // Every released end between two different groups is a hinge, seen from both sides.
                foreach (var kv in model.Members)
                {
                    foreach (var atA in new[] { true, false })
                    {
                        int node = atA ? kv.Value.NodeA : kv.Value.NodeB;
                        if (Held(atA ? kv.Value.FixityA : kv.Value.FixityB) || !positions.ContainsKey(node))
                            continue;
                        var memberRoot = Find("m" + kv.Key);
                        var nodeRoot = Find("n" + node);
                        // A released end whose node is already in the member's group, through
                        // another member or a plate, joins nothing new and is not a hinge.
                        if (memberRoot == nodeRoot)
                            continue;
                        AddHinge(memberRoot, nodeRoot, positions[node], kv.Value, atA);
                        AddHinge(nodeRoot, memberRoot, positions[node], kv.Value, atA);
                    }
                }

                var supportPoints = new Dictionary<string, List<(double, double, double)>>();
                foreach (var support in model.Supports.Values)
                {
                    if (!positions.ContainsKey(support.Node))
                        continue;
                    var root = Find("n" + support.Node);
                    // Only a six-character code whose last three characters are not all R marks
                    // the group held outright. For example, FFFRRR does not hold it, while FFFFRR
                    // does. Any other support still adds its point.
                    if (support.RestraintCode.Length == 6 && support.RestraintCode.Substring(3) != "RRR") held.Add(root);
                    if (!supportPoints.TryGetValue(root, out var pts))
                        supportPoints[root] = pts = new List<(double, double, double)>();
                    pts.Add(positions[support.Node]);
                }

                var membersOf = new Dictionary<string, List<SkyCivMember>>();
                foreach (var kv in model.Members)
                {
                    var root = Find("m" + kv.Key);
                    if (!membersOf.TryGetValue(root, out var list))
                        membersOf[root] = list = new List<SkyCivMember>();
                    list.Add(kv.Value);
                }

                var nodeRoots = new HashSet<string>(positions.Keys.Select(n => Find("n" + n)));
                var roots = new HashSet<string>(parent.Keys.Select(Find));

                // Holding one group can give its neighbours enough held hinge points, so sweeps
                // repeat until one adds nothing. held only grows, so this ends.
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    // The candidate list is fixed when the sweep starts. Groups held earlier in
                    // the same sweep already count as held neighbours for the groups checked after
                    // them.
                    foreach (var root in roots.Where(r => !held.Contains(r)).ToList())
                    {
                        var points = new List<(double, double, double)>();
                        if (supportPoints.TryGetValue(root, out var own)) points.AddRange(own);
                        if (hinges.TryGetValue(root, out var hs))
                            points.AddRange(hs.Where(h => held.Contains(h.Other)).Select(h => h.At));

                        bool isHeld = NotInOneLine(points);
                        // The single-member rule applies only to a group that holds no node, which
                        // is a member released at both ends. Its fourth fixity character is the
                        // torsion position.
                        if (!isHeld && !nodeRoots.Contains(root) && membersOf.TryGetValue(root, out var members) && members.Count == 1)
                            isHeld = points.Distinct().Count() >= 2 && (members[0].FixityA[3] == 'F' || members[0].FixityB[3] == 'F');
                        if (isHeld)
                        {
                            held.Add(root);
                            grew = true;
                        }
                    }
                }

                // A group still free is fixed at one end it shares with a held group.
                int fixedNow = 0;
                foreach (var root in roots.Where(r => !held.Contains(r)))
                {
                    if (!hinges.TryGetValue(root, out var hs))
                        continue;
                    // At most one end per free group is fixed in each pass, which keeps the
                    // stiffening to the fewest ends the next pass still finds needed.
                    var hinge = hs.FirstOrDefault(h => held.Contains(h.Other));
                    // With no hinge to a held group, FirstOrDefault yields the default tuple,
                    // whose Member is null.
                    if (hinge.Member == null)
                        continue;
                    // This writes the model's member directly, so the next pass sees the merged
                    // group.
                    if (hinge.AtA) hinge.Member.FixityA = "FFFFFF"; else hinge.Member.FixityB = "FFFFFF";
                    fixedNow++;
                }

                holds += fixedNow;
                if (fixedNow == 0)
                    break;
            }

            return holds;
        }

        private static bool NotInOneLine(List<(double,double,double)> pts)
        {
            // Points on one line carry a direction but span no surface.
            var distinct = pts.Distinct().ToList();
            for (int a = 0; a < distinct.Count; a++)
                for (int b = a + 1; b < distinct.Count; b++)
                    for (int c = b + 1; c < distinct.Count; c++)
                    {
                        double ux = distinct[b].Item1 - distinct[a].Item1, uy = distinct[b].Item2 - distinct[a].Item2, uz = distinct[b].Item3 - distinct[a].Item3;
                        double vx = distinct[c].Item1 - distinct[a].Item1, vy = distinct[c].Item2 - distinct[a].Item2, vz = distinct[c].Item3 - distinct[a].Item3;
                        // This is the length of the cross product, which is twice the triangle's
                        // area. For example, (0,0,0), (1,0,0) and (0,1,0) give 1, well above the
                        // 0.01 tolerance. With fewer than three distinct points, the result is
                        // always false.
                        double area = Math.Sqrt(Math.Pow(uy*vz - uz*vy, 2) + Math.Pow(uz*vx - ux*vz, 2) + Math.Pow(ux*vy - uy*vx, 2));
                        if (area > 0.01) return true;
                    }
            return false;
        }

        public int LastStabilisedEnds { get; private set; }
        public Core.Geometry.WallFrameLinker.Report LastWallLinkReport { get; private set; } = new();
        public Core.Geometry.WallBearingConnector.Report LastWallBearingReport { get; private set; } = new();

        /// <summary>
        /// Whether connected props are released at T-junctions.
        /// </summary>
        public bool TjunctionReleaseConnectedProps { get; set; }

        /// <summary>
        /// Whether joists are seated on the girders they cross; off by default.
        /// </summary>
        public bool SeatJoistsOnGirders { get; set; }

        /// <summary>
        /// Called with the pass name and the model each time the supports of a stage are recorded.
        /// </summary>
        public Action<string, SkyCivModel>? StageProbe { get; set; }

        private void RecordSupports(string pass, SkyCivModel m)
        {
            // The probe runs before the counts are taken, so any change it makes to the model
            // shows in this stage's entry.
            StageProbe?.Invoke(pass, m);
            var floorNodes = new HashSet<int>();
            foreach (var kv in m.PlateCategoryMap)
                if (kv.Value == "Floor" && m.Plates != null && m.Plates.TryGetValue(kv.Key.ToString(), out var pl)) floorNodes.UnionWith(pl.Nodes);
            // Each entry holds the pass name, the total number of supports, the number of fully
            // fixed supports, and the number of supports at nodes of plates categorised as Floor.
            LastSupportTrail.Add((pass, m.Supports.Count,
                m.Supports.Values.Count(x => x.RestraintCode == "FFFFFF"),
                m.Supports.Values.Count(x => floorNodes.Contains(x.Node))));
        }

        // Half the magnitude of the summed cross products of consecutive boundary nodes — the
        // area of a planar polygon from its boundary nodes, in either direction of travel.
        // Degenerate (collinear) boundaries contribute nothing; a missing node gives 0.
        private static double PolygonArea(SkyCivModel model, List<int> nodeIds)
        {
            double ax = 0, ay = 0, az = 0;
            // For example, the unit square (0,0,0), (1,0,0), (1,1,0), (0,1,0) sums to az = 2,
            // which gives an area of 1. An empty list or a list of two nodes gives 0.
            int n = nodeIds.Count;
            for (int i = 0; i < n; i++)
            {
                if (!model.Nodes.TryGetValue(nodeIds[i].ToString(), out var a)) return 0;
                if (!model.Nodes.TryGetValue(nodeIds[(i + 1) % n].ToString(), out var b)) return 0;
                ax += a.Y * b.Z - a.Z * b.Y;
                ay += a.Z * b.X - a.X * b.Z;
                az += a.X * b.Y - a.Y * b.X;
            }
            return 0.5 * Math.Sqrt(ax * ax + ay * ay + az * az);
        }

        public void PrepareSource(PhysicalModel physical)
        {
            // A repeat call with the same instance does nothing, even if its contents have
            // changed. An equal but distinct instance is prepared again.
            if (ReferenceEquals(_prepared, physical)) return;
            // This is set before the steps run, so a later call with this instance returns at once
            // even if a step below threw.
            _prepared = physical;

            // Material naming from the physical model's own per-element mapping, which is
            // independent of the section name.
            if (MaterialFromMapping)
            {
                var (m, mod, f) = ApplyMaterialFromMapping(physical);
                Log.Information("Material mapping: {Mapped} element(s) take their mapped material, {Model} members their file's material over the name, {Finish} plates marked finish", m, mod, f);
            }
            if (MemberMaterialFromSource)
                Log.Information("Member materials: {Count} unrecognised members take their source material",
                    ApplyMemberMaterialFromSource(physical));
            if (PlateMaterialFromLayers)
                Log.Information("Plate materials: {Count} unrecognised plates take their structural layer's class",
                    ApplyPlateMaterialFromLayers(physical));
            // The non-bearing run follows the material mapping above, and is decided from the
            // walls that hold up others in the source.
            _nonStructural = NonStructuralFromSource ? ApplyNonStructuralFromSource(physical, WallsHoldingUpOthers(physical)) : null;
            // The log takes Item3 as the kept count and Item2 as the count with no statement, and
            // Item4 gives the "without" count out of the total.
            if (_nonStructural is { } ns)
                Log.Information("Non-structural: {Left} element(s) left out, {Kept} wall(s) stated non-bearing kept as the vertical structure, {NotStated} without a load-bearing statement, {Without} of {Elements} with no structural information", ns.Item1.Count, ns.Item3.Count, ns.Item2.Count, ns.Item4.Item2, ns.Item4.Item1);
        }
    }
}
