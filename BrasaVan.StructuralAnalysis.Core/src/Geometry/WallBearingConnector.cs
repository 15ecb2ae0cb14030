/*
 * Post-processes a structural model in place before analysis, so that each wall plate is either
 * anchored or tied to whatever carries it. Connect sorts plates into walls and floors by
 * PlateCategoryMap and then judges each wall by its bottom edge. A wall can sit on a lower wall,
 * on a floor slab or on the ground, or it can hang. Ground and floor walls get FFFRRR supports
 * written straight into model.Supports, while a stacked wall records node merges and an (upper,
 * lower) pair. The merges are resolved to final targets and reverted wherever they would fold two
 * nodes of one plate together; MergeLocally then applies them to members, plates, supports and
 * nodes, and CleanPlateRings drops degenerate plates. Only after that does
 * MakeSharedEdgeConforming insert the lower wall's top-edge nodes into the upper wall's ring, so
 * it works on the merged node ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// 计算前的墙体锚固后处理:
    /// <list type="bullet">
    ///   <item><b>(a) 直接落地墙</b>:底边高度不超过整栋最低参考高度加 <see cref="GroundToleranceM"/> 的墙,沿底边补支座。</item>
    ///   <item><b>(b) 楼板承载墙</b>:底边落在楼板上(高差在容差内、水平投影在楼板内)的墙,给底边上不与杆件相连的节点补支座;
    ///         既无下方墙体也无楼板、又高于地面的挂空墙不处理。</item>
    ///   <item><b>(c) 上下叠墙</b>:顶边与本墙底边高差在 <see cref="StackVerticalToleranceM"/> 以内、水平投影贴合的下方墙体视为叠墙,
    ///         本墙底边折点并到下墙顶边最近的折点,并在共用边上补齐下墙的折点。</item>
    /// </list>
    /// </summary>
    public static class WallBearingConnector
    {
        /// <summary>上下叠墙底/顶边高度差阈值(米)。</summary>
        public const double StackVerticalToleranceM = 0.6;

        /// <summary>叠墙水平投影"对叠"判定阈值(米)。</summary>
        public const double StackPlanToleranceM = 0.6;

        /// <summary>
        /// 叠墙底边折点并到下墙顶边折点的最大距离(米)。
        /// </summary>
        public const double StackMergeRadiusM = 0.9;

        /// <summary>底边高出整栋最低参考高度不超过此值的墙体判定为"直接落地"(米)。</summary>
        public const double GroundToleranceM = 0.3;

        /// <summary>落边容差带(米)。</summary>
        private const double EdgeBandM = 0.05;

        /// <summary>
        /// Counters filled by Connect; WallsConsidered also counts walls skipped for having fewer
        /// than two bottom-edge nodes, so the category counters need not add up to it.
        /// </summary>
        public sealed class Report
        {
            /// <summary>考察的墙体数量。</summary>
            public int WallsConsidered { get; set; }
            /// <summary>直接落在地面上的墙体数量(补底部支座)。</summary>
            public int WallsOnFoundation { get; set; }
            /// <summary>补入的墙底支座数量。</summary>
            public int FoundationSupportsAdded { get; set; }
            /// <summary>识别为叠在下方墙体上的墙体数量。</summary>
            public int WallsStacked { get; set; }
            /// <summary>合并掉的重复节点数量。</summary>
            public int NodesMerged { get; set; }
            /// <summary>插入上层墙面共用边的折点数量。</summary>
            public int EdgeNodesInserted { get; set; }
            /// <summary>不直接落地、由楼板承载的墙体数量。</summary>
            public int WallsOnFloor { get; set; }
            /// <summary>补入的楼板承载墙底支座数量。</summary>
            public int FloorBearingSupportsAdded { get; set; }
            /// <summary>不生成支座的"挂空墙":没有下方叠墙、也没有楼板,且高于地面。</summary>
            public int HangingWallsLeftAlone { get; set; }
        }

        /// <summary>
        /// 就地处理模型:把墙体底边补齐支座、把上下叠墙体合并到共用边上。
        /// </summary>
        public static Report Connect(SkyCivModel model)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            var report = new Report();
            // A model without plates gets an all-zero report and is left unchanged.
            if (model.Plates == null || model.Plates.Count == 0) return report;

            // A wall must have a numeric key mapped to "Wall" and every node resolvable to a
            // position, which is what lets the later Pos(n)! and Y(n) calls skip null checks.
            var walls = model.Plates.Where(kv => IsWall(kv.Key, "Wall") && kv.Value.Nodes.All(n => Pos(n) != null))
                                    .ToDictionary(kv => kv.Key, kv => kv.Value);
            // Floors also need at least one node, because their average height is taken below.
            var floors = model.Plates.Where(kv => IsWall(kv.Key, "Floor") && kv.Value.Nodes.Count > 0 && kv.Value.Nodes.All(n => Pos(n) != null))
                                     .ToDictionary(kv => kv.Key, kv => kv.Value);
            // Without walls the method returns before touching supports or nodes.
            if (walls.Count == 0) return report;

            // 整栋最低参考高度:有楼板时取各楼板平均高度的最低值,否则取全模型最低节点。
            double baseY = floors.Count > 0
                ? floors.Values.Min(f => f.Nodes.Average(n => Y(n)))
                : model.Nodes.Values.Min(n => n.Y);
            // Example: floors averaging 0.0 m and 3.0 m give baseY 0.0 and groundY 0.3, so a free
            // wall with its bottom at 0.25 is grounded, while one at 0.5 hangs.
            double groundY = baseY + GroundToleranceM;

            // Add returning false on this set is what stops a second support on one node; it also
            // collects the nodes supported during this run.
            var supportedNodes = new HashSet<int>(model.Supports.Values.Select(s => s.Node));
            // 与杆件相连的节点不补楼板承载支座。
            var memberNodes = new HashSet<int>(model.Members.Values.SelectMany(m => new[] { m.NodeA, m.NodeB }));
            // 支座编号接在现有最大编号之后,并跳过已有支座节点,避免给同一节点支座两次。
            int nextSupportId = (model.Supports.Keys.Select(k =>
            {
                int v;
                return int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
            }).DefaultIfEmpty(0).Max()) + 1;

            // ---- (a)+(b) 逐片墙体处理 ----
            var merge = new Dictionary<int, int>();     // 墙体节点 -> 要并入的共用节点
            // The first element is the wall being processed and the second is the wall found
            // beneath it; these pairs are only used after merging.
            var stackPairs = new List<(string Upper, string Lower)>();
            foreach (var wall in walls)
            {
                var wp = wall.Value;
                report.WallsConsidered++;
                var (yb, bottomNodes) = PlateEdgeNodes(wp, bottom: true);
                // Such walls get no support, stack or floor handling but remain counted in
                // WallsConsidered.
                if (bottomNodes.Count < 2) continue;

                // 参考点:底边折点在水平投影上的平均位置,高度取底边高度。
                var rest = bottomNodes.Select(n => Pos(n)!.Value).ToList();
                // Reference point: mean plan position of the bottom-edge nodes at the bottom
                // height.
                var rp = (X: rest.Average(p => p.X), Y: yb, Z: rest.Average(p => p.Z));

                // (b) 处理方式由支撑关系决定:
                //   · 下方墙体的顶边与本墙底边对齐、水平投影贴合 → 叠墙,底边并到下墙顶边;
                //   · 底边落在楼板上(高差在容差内、参考点在楼板水平投影内) → 楼板承载,底边上不连杆件的节点补支座;
                //   · 底边高于整栋最低参考高度 → 挂空墙,不处理;
                //   · 否则直接落地墙 → 沿底边补支座。
                string? stackUpKey = null;
                List<int>? upperBottomNodes = null;
                // Starting at the tolerance means only candidates strictly closer than 0.6 m in
                // plan qualify, and each better hit lowers the bar, so the closest one wins.
                double stackDist = StackPlanToleranceM;
                foreach (var cand in walls)
                {
                    if (cand.Key == wall.Key) continue;
                    var (ytc, tnc) = PlateEdgeNodes(cand.Value, bottom: false);   // 候选墙的顶边
                    // Example: yb = 3.0 accepts a candidate whose top is anywhere from 2.4 to 3.6.
                    if (Math.Abs(ytc - yb) > StackVerticalToleranceM || tnc.Count < 2) continue;
                    // The candidate's bottom must lie more than EdgeBandM below yb, so a wall
                    // starting at the same level is never taken as the support.
                    if (PlateEdgeNodes(cand.Value, bottom: true).Y >= yb - EdgeBandM) continue;   // 候选墙底边须低于本墙底边
                    // 距离取参考点到候选墙顶边任意两折点连线段的最小值
                    double d = double.MaxValue;
                    // Every pair of top nodes is tried, not only neighbouring ones in the ring.
                    for (int i = 0; i < tnc.Count; i++)
                        for (int j = i + 1; j < tnc.Count; j++)
                            d = Math.Min(d, PlanSegmentDistance(rp, Pos(tnc[i])!.Value, Pos(tnc[j])!.Value));
                    if (d < stackDist)
                    {
                        stackDist = d;
                        // stackUpKey ends up holding the key of the lower candidate, and
                        // upperBottomNodes holds that candidate's top-edge nodes.
                        stackUpKey = cand.Key;
                        upperBottomNodes = tnc;
                    }
                }

                if (stackUpKey == null)
                {
                    // StackPlanToleranceM serves here as the vertical tolerance between the
                    // floor's average node height and yb; rp must also fall inside the floor
                    // outline in plan.
                    bool onFloor = floors.Values.Any(f =>
                        Math.Abs(f.Nodes.Average(n => Pos(n)!.Value.Y) - yb) <= StackPlanToleranceM
                        && InsidePlan(rp, f.Nodes.Select(n => Pos(n)!.Value).ToList()));
                    // The floor test runs before the ground test, so a wall on a slab at ground
                    // level is counted as floor-bearing.
                    if (onFloor)
                    {
                        report.WallsOnFloor++;
                        foreach (int n in bottomNodes)
                        {
                            // Because of the short-circuit, a member node is never added to
                            // supportedNodes here, so a later grounded wall can still support it.
                            if (memberNodes.Contains(n) || !supportedNodes.Add(n)) continue;
                            // nextSupportId starts above every numeric key, so this indexer adds a
                            // support rather than replacing one.
                            model.Supports[nextSupportId.ToString(CultureInfo.InvariantCulture)] = new SkyCivSupport
                            {
                                Node = n,
                                RestraintCode = "FFFRRR"
                            };
                            nextSupportId++;
                            report.FloorBearingSupportsAdded++;
                        }
                        continue;
                    }
                    if (yb > groundY)
                    {
                        // 挂空墙:既没有下方叠墙、也没有楼板,且高于地面 → 不加支座
                        report.HangingWallsLeftAlone++;
                        continue;
                    }
                    report.WallsOnFoundation++;
                    // Unlike the floor case, every bottom-edge node is supported, including ones
                    // joined to members.
                    foreach (int n in bottomNodes)
                    {
                        if (!supportedNodes.Add(n)) continue;   // 该节点已有支座,不重复
                        model.Supports[nextSupportId.ToString(CultureInfo.InvariantCulture)] = new SkyCivSupport
                        {
                            Node = n,
                            RestraintCode = "FFFRRR"
                        };
                        nextSupportId++;
                        report.FoundationSupportsAdded++;
                    }
                    continue;
                }

                report.WallsStacked++;
                stackPairs.Add((wall.Key, stackUpKey));
                // 合并:当前墙体的每个底边折点,并到下层墙体顶边折点中最近的那个(距离须小于合并半径)
                foreach (int n in bottomNodes)
                {
                    var pn = Pos(n)!.Value;
                    // Nearest is measured in 3D among the lower wall's top-edge nodes.
                    int best = upperBottomNodes!.OrderBy(t => Distance(pn, Pos(t)!.Value)).First();
                    // Only a distinct node within 0.9 m is merged; if a node belongs to several
                    // walls, the last wall processed decides its target.
                    if (best != n && Distance(pn, Pos(best)!.Value) < StackMergeRadiusM) merge[n] = best;
                }
            }

            // With no merges the node ids are already final, so shared edges are made conforming
            // straight away.
            if (merge.Count == 0)
            {
                foreach (var (upperKey, lowerKey) in stackPairs)
                    report.EdgeNodesInserted += MakeSharedEdgeConforming(model, upperKey, lowerKey, Pos);
                return report;
            }

            // ---- 合并重复节点 ----
            // 先把每个合并目标沿链解析到最终节点;同一板件内多个节点并到同一目标时只保留第一个,
            // 其余撤销合并,直到不再变化。
            var find = merge.Keys.ToDictionary(k => k, k =>
            {
                // The walk follows the chain to its end and stops when a node repeats; for example
                // {4→9, 9→12} gives find[4] = 12 and find[9] = 12, and the cycle {1→2, 2→1} leaves
                // find[1] = 1.
                var visited = new HashSet<int>();
                int id = k;
                while (merge.TryGetValue(id, out int next) && visited.Add(id)) id = next;
                return id;
            });
            bool changed = true;
            // Each pass that sets changed removes at least one entry, so the loop ends; it must
            // repeat because a reverted node now targets itself and can collide anew.
            while (changed)
            {
                changed = false;
                foreach (var plate in model.Plates.Values)
                {
                    var target = new Dictionary<int, int>();
                    foreach (int n in plate.Nodes.Distinct())
                    {
                        int t = find.TryGetValue(n, out int u) ? u : n;
                        // Example: plate nodes 5 and 7 both resolving to 9 lose both entries; if
                        // node 9 itself is first in the plate, only 7's entry is removed.
                        if (!target.TryGetValue(t, out int first))
                            target[t] = n;
                        else
                        {
                            // 目标已被本板件其它节点占用:撤销这些节点的合并记录
                            if (find.Remove(n)) changed = true;
                            if (first != t && find.Remove(first)) changed = true;
                        }
                    }
                }
            }

            // NodesMerged is the number of entries left in find after the reverts.
            report.NodesMerged = MergeLocally(model, find);
            // Merging can leave repeated ids inside plate rings, which this step removes.
            CleanPlateRings(model);

            // ---- 共用边:把下墙顶边上落在上墙边内的折点插入上墙面 ----
            foreach (var (upperKey, lowerKey) in stackPairs)
            {
                report.EdgeNodesInserted += MakeSharedEdgeConforming(model, upperKey, lowerKey, Pos);
            }

            return report;

            // ---- 局部工具 ----

            // 按板件编号在分类表中判定分类(Wall/Floor)。
            bool IsWall(string plateKey, string category)
            {
                // Keys that do not parse or have no map entry count as neither category.
                if (int.TryParse(plateKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)
                    && model.PlateCategoryMap.TryGetValue(id, out string? cat))
                    return string.Equals(cat, category, StringComparison.OrdinalIgnoreCase);
                return false;
            }

            (double X, double Y, double Z)? Pos(int id)
                => model.Nodes.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out var n)
                    ? ((double, double, double)?)(n.X, n.Y, n.Z)
                    : null;

            // Only safe for nodes already known to have positions, which the wall and floor
            // filters guarantee.
            double Y(int id) => Pos(id)!.Value.Y;

            // 取板件最低(或最高)高度,以及与该高度差值在 EdgeBandM 内的折点(去重)。
            (double Y, List<int> Nodes) PlateEdgeNodes(SkyCivPlate plate, bool bottom)
            {
                var ys = plate.Nodes.Select(n => Y(n)).ToList();
                // An empty plate yields NaN and no nodes; callers reject it through the node
                // count.
                if (ys.Count == 0) return (double.NaN, new List<int>());
                double t = bottom ? ys.Min() : ys.Max();
                // Example: with a minimum of 0.00, a node at 0.04 joins the edge and one at 0.06
                // does not.
                var edge = plate.Nodes.Where(n => Math.Abs(Y(n) - t) < EdgeBandM).Distinct().ToList();
                return (t, edge);
            }
        }

        // =======================================================================================
        //  内部工具
        // =======================================================================================

        private static int MergeLocally(SkyCivModel model, Dictionary<int, int> merge)
        {
            // Root does a single lookup, so the values in this map must already be final targets,
            // as Connect resolves them.
            var find = merge;
            // 杆件
            var dead = new List<string>();
            foreach (var kv in model.Members)
            {
                var m = kv.Value;
                // Only members collapsed by this merge are removed; members that were already
                // zero-length without a merge are kept.
                bool touched = find.ContainsKey(m.NodeA) || find.ContainsKey(m.NodeB);
                m.NodeA = Root(m.NodeA, ref find);
                m.NodeB = Root(m.NodeB, ref find);
                if (touched && m.NodeA == m.NodeB) dead.Add(kv.Key);
            }
            foreach (var d in dead)
            {
                model.Members.Remove(d);
                // The id maps are only cleared for numeric member keys.
                if (int.TryParse(d, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                {
                    model.SkyCivMemberToRevitId.Remove(id);
                    model.MemberMaterialIds.Remove(id);
                }
            }
            // 板件
            foreach (var plate in model.Plates.Values)
                for (int i = 0; i < plate.Nodes.Count; i++) plate.Nodes[i] = Root(plate.Nodes[i], ref find);
            // 支座:被合并节点上若已有支座,把两个支座的约束码逐位合并(任一方为 'F' 即取 'F')
            var seen = new Dictionary<int, string>();   // 节点 -> 已存在的支座 key
            // The list snapshot allows removal during the loop; the first support met on a node is
            // the one kept.
            foreach (var kv in model.Supports.ToList())
            {
                kv.Value.Node = Root(kv.Value.Node, ref find);
                if (!seen.TryGetValue(kv.Value.Node, out string? existKey))
                {
                    seen[kv.Value.Node] = kv.Key;
                    continue;
                }
                var keep = model.Supports[existKey];
                // Missing codes count as all free; example: "FFFRRR" with "RRRFFF" gives "FFFFFF",
                // and positions past the shorter code follow the longer one.
                string a = string.IsNullOrEmpty(keep.RestraintCode) ? "FFFFFF" : keep.RestraintCode;
                string b = string.IsNullOrEmpty(kv.Value.RestraintCode) ? "FFFFFF" : kv.Value.RestraintCode;
                var merged = new char[Math.Max(a.Length, b.Length)];
                for (int i = 0; i < merged.Length; i++)
                {
                    bool free = (i < a.Length && char.ToUpperInvariant(a[i]) == 'F') || (i < b.Length && char.ToUpperInvariant(b[i]) == 'F');
                    merged[i] = free ? 'F' : 'R';
                }
                keep.RestraintCode = new string(merged);
                model.Supports.Remove(kv.Key);
            }
            // 节点本身
            foreach (int from in merge.Keys)
                model.Nodes.Remove(from.ToString(CultureInfo.InvariantCulture));
            return merge.Count;
        }

        /// <summary>清理板件节点环:去掉连续重复及首尾重复的节点,
        /// 不同节点少于 3 个的板件连同其映射一并删除。</summary>
        private static void CleanPlateRings(SkyCivModel model)
        {
            // The list snapshot allows plates to be removed while iterating.
            foreach (var kv in model.Plates.ToList())
            {
                var nodes = new List<int>();
                // Example: [1,2,2,3,1] collapses to [1,2,3,1], and the closing duplicate is then
                // dropped to give [1,2,3].
                foreach (var n in kv.Value.Nodes)
                    if (nodes.Count == 0 || nodes[nodes.Count - 1] != n)
                        nodes.Add(n);
                if (nodes.Count > 1 && nodes[0] == nodes[nodes.Count - 1])
                    nodes.RemoveAt(nodes.Count - 1);
                kv.Value.Nodes = nodes;
                // This applies to every plate, floors included, and also clears the plate's
                // category, source and material maps.
                if (nodes.Distinct().Count() < 3)
                {
                    model.Plates.Remove(kv.Key);
                    if (int.TryParse(kv.Key, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out int id))
                    {
                        model.PlateCategoryMap.Remove(id);
                        model.SkyCivPlateToRevitId.Remove(id);
                        model.PlateMaterialIds.Remove(id);
                        model.PlateSourceGuidMap.Remove(id);
                    }
                }
            }
        }

        /// <summary>
        /// 上下墙体共用边:上层墙面某条边的两端都在下层墙面顶边上时,把下层顶边上落在该边内部
        /// (垂距小于 <see cref="EdgeBandM"/>)且尚未属于上层墙面的折点,按沿边顺序插入该边,
        /// 使上下墙共用同一组边节点。
        /// </summary>
        private static int MakeSharedEdgeConforming(SkyCivModel model, string upperKey, string lowerKey,
                                                    Func<int, (double, double, double)?> P)
        {
            // A plate removed by CleanPlateRings yields no insertions.
            if (!model.Plates.TryGetValue(upperKey, out var up) || !model.Plates.TryGetValue(lowerKey, out var lo)) return 0;
            var loY = lo.Nodes.Select(n => P(n) is (_, var y, _) p ? y : double.NaN).Where(y => !double.IsNaN(y)).ToList();
            if (loY.Count == 0) return 0;
            // Nodes without positions are ignored when finding the lower plate's top height.
            double topY = loY.Max();
            // Despite its name, this set holds the lower plate's nodes within EdgeBandM of its top
            // height.
            var bottomNodeSet = new HashSet<int>(lo.Nodes.Where(n => P(n) is (_, var yy, _) && Math.Abs(yy - topY) < EdgeBandM));

            int inserted = 0;
            var res = up.Nodes;
            var exists = new HashSet<int>(res);
            var newNodes = new List<int>(res.Count + 4);
            for (int i = 0; i < res.Count; i++)
            {
                // The modulo adds the closing edge from the last node back to the first.
                int a = res[i], b = res[(i + 1) % res.Count];
                newNodes.Add(a);
                // Only upper edges whose two ends both lie on the lower plate's top edge are
                // filled.
                if (!bottomNodeSet.Contains(a) || !bottomNodeSet.Contains(b) || P(a) is not (var ax, var ay, var az) || P(b) is not (var bx, var by, var bz)) continue;

                double ex = bx - ax, ey = by - ay, ez = bz - az, len2 = ex * ex + ey * ey + ez * ez;
                // Zero-length edges are skipped to avoid dividing by zero.
                if (len2 < 1e-12) continue;
                var onEdge = new List<(double t, int node)>();
                foreach (int n in bottomNodeSet)
                {
                    // exists keeps nodes already in the ring, or inserted on an earlier edge, from
                    // being added twice.
                    if (exists.Contains(n) || P(n) is not (var nx, var ny, var nz)) continue;
                    double t = ((nx - ax) * ex + (ny - ay) * ey + (nz - az) * ez) / len2;   // 投影到上边线的参数
                    // Example: for a=(0,3,0), b=(4,3,0) and n=(1,3,0.02), t = 0.25 and the
                    // distance is 0.02, so n is inserted; t near 0 or 1 would duplicate an
                    // endpoint.
                    if (t <= 1e-3 || t >= 1 - 1e-3) continue;
                    double dx = ax + t * ex - nx, dy = ay + t * ey - ny, dz = az + t * ez - nz;   // 到边线的垂距
                    if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < EdgeBandM) onEdge.Add((t, n));
                }
                // Sorting by t keeps the inserted nodes in order from a to b.
                foreach (var (t, n) in onEdge.OrderBy(x => x.t))
                {
                    newNodes.Add(n);
                    exists.Add(n);
                    inserted++;
                }
            }
            up.Nodes = newNodes;
            return inserted;
        }

        /// <summary>
        /// Full 3D Euclidean distance, used for choosing merge targets.
        /// </summary>
        private static double Distance((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// 参考点到线段在水平投影(XZ)上的最短距离。
        /// </summary>
        private static double PlanSegmentDistance((double X, double Y, double Z) p,
                                                  (double X, double Y, double Z) a,
                                                  (double X, double Y, double Z) b)
        {
            double ex = b.X - a.X, ez = b.Z - a.Z;
            double len2 = ex * ex + ez * ez;
            // The projection is clamped to the segment, and a degenerate segment measures to a.
            // Example: p=(1,·,1), a=(0,·,0), b=(2,·,0) gives t = 0.5 and a distance of 1.
            double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * ex + (p.Z - a.Z) * ez) / len2));
            double dx = p.X - (a.X + t * ex), dz = p.Z - (a.Z + t * ez);
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>射线法:参考点是否在多边形的水平投影(XZ)内。</summary>
        private static bool InsidePlan((double X, double Y, double Z) p,
                                       List<(double X, double Y, double Z)> poly)
        {
            bool inside = false;
            // j trails i, so every consecutive edge is visited, including the closing edge.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                // Each edge that straddles p.Z and crosses the +X ray from p flips the result; an
                // odd count means inside.
                if ((a.Z > p.Z) != (b.Z > p.Z)
                    && p.X < (b.X - a.X) * (p.Z - a.Z) / (b.Z - a.Z + 1e-15) + a.X)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>查合并表:被合并的节点返回其目标节点,否则原样返回。</summary>
        private static int Root(int n, ref Dictionary<int, int> find)
        {
            // Nodes without an entry map to themselves.
            return find.TryGetValue(n, out int t) ? t : n;
        }
    }
}
