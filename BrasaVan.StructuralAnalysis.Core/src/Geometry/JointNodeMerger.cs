/*
 * Merges member end nodes that sit a small distance apart into one node, then repoints members,
 * plates and supports at the surviving node. Merge first measures each end node's section depth
 * and member count, buckets eligible nodes in a spatial hash grid, and greedily maps near
 * neighbours onto a keeper, busiest node first. The resulting merged-to-keeper map drives the
 * renumbering, after which zero-length and duplicate members are dropped and the merged nodes
 * deleted. MemberDepthM supplies the depth used both here and by JointRegion, and the Report
 * carries the counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// 構件中心線交會之處，只差圓整誤差就不會自己併成同一個 SkyCiv 節點。
    /// 這裡把聚在一起的端點黏合回去，可黏合的門檻由相關端點的斷面深度決定
    /// （以免把真正很短的短柱誤併掉）。
    /// </summary>
    public static class JointNodeMerger
    {
        /// <summary>絕對上限，單位 m（10 cm）。</summary>
        public const double DefaultCapM = 0.10;

        /// <summary>一構件端點可併入另一端點時，距離須 ≤ 斷面深度的這個
        /// 比例（0.5＝深度一半）。</summary>
        public const double DepthFraction = 0.5;

        /// <summary>合併聚在一起的構件端點（見類別說明）。</summary>
        public static Report Merge(SkyCivModel model, double capM = DefaultCapM,
            GeometryRepairLog log = null)
        {
            var report = new Report();
            // With fewer than two nodes or no members there is nothing to merge, so the model is
            // returned untouched with a zeroed report.
            if (model.Nodes.Count < 2 || model.Members.Count == 0) return report;
            // 作用在端點上的集中力會隨端點改號而打錯位置。
            if ((model.PointLoads?.Count ?? 0) > 0) return report;

            // 斷面深度與度數都針對「原始」端點算。度數計入所有構件；取不到
            // 斷面的構件會把其端點深度設成 0，該端點便不參與黏併。
            var depth = new Dictionary<string, double>();
            var degree = new Dictionary<string, int>();
            foreach (var m in model.Members.Values)
            {
                double d = MemberDepthM(model, m);
                foreach (var k in new[] { m.NodeA.ToString(), m.NodeB.ToString() })
                {
                    degree[k] = degree.TryGetValue(k, out int g) ? g + 1 : 1;
                    // One member without a readable depth pins the end to 0 for good, because the
                    // Min branch only runs while the stored value is positive; e.g. depths 0.4,
                    // then 0, then 0.3 leave 0.
                    if (d <= 0) { depth[k] = 0; continue; }
                    if (!depth.TryGetValue(k, out double cur)) depth[k] = d;
                    else if (cur > 0) depth[k] = Math.Min(cur, d);
                }
            }

            // 構件分屬的版面（剪力牆與樓板的實體元素）。兩個端點共屬任一
            // 版時絕不黏併：那代表牆角或樓板邊上的兩個頂點來自同一個 Revit
            // 元素，是設計者刻意分開接上兩片版的邊。凌駕於圓整誤差門檻
            // 之上。
            var plateOf = new Dictionary<string, HashSet<string>>();
            if (model.Plates != null)
                foreach (var kv in model.Plates)
                    foreach (var nn in kv.Value.Nodes)
                    {
                        string wk = nn.ToString();
                        if (!plateOf.TryGetValue(wk, out var ps))
                            plateOf[wk] = ps = new HashSet<string>();
                        ps.Add(kv.Key);
                    }

            // Only ends with a positive depth can merge or act as keepers.
            var ids = model.Nodes.Keys.Where(k => depth.TryGetValue(k, out double v) && v > 0).ToList();
            if (ids.Count < 2) return report;

            // Mixes the three cell indices into one long key; distinct cells may share a key,
            // which only adds candidates that the distance test below rejects.
            long CellKey(int ix, int iy, int iz) => ((long)ix * 73856093L) ^ ((long)iy * 19349663L) ^ ((long)iz * 83492791L);
            // 以 capM 為格寬的 cell list，找鄰格內的候選。
            int Cell(double v) => (int)Math.Floor((v / capM));
            // Because maxD below never exceeds capM, any node close enough to merge lies at most
            // one cell away on each axis, so the 27 surrounding cells cover every candidate.
            var grid = new Dictionary<long, List<string>>();
            foreach (var id in ids)
            {
                SkyCivNode n = model.Nodes[id];
                long k = CellKey(Cell(n.X), Cell(n.Y), Cell(n.Z));
                if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<string>();
                l.Add(id);
            }

            var target = new Dictionary<string, string>();
            var taken = new HashSet<string>();
            // Higher-degree ends are visited first so they become keepers; ties break by ordinal
            // id so the visiting order is fixed.
            foreach (var id in ids.OrderByDescending(k => degree.TryGetValue(k, out int g) ? g : 0).ThenBy(k => k, StringComparer.Ordinal))
            {
                // A node already chosen as keeper or already mapped away is not revisited, so each
                // merged node points at a keeper that is itself never remapped and one Repl lookup
                // is enough.
                if (taken.Contains(id) || target.ContainsKey(id)) continue;
                SkyCivNode p = model.Nodes[id];
                for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!grid.TryGetValue(CellKey(Cell(p.X) + dx, Cell(p.Y) + dy, Cell(p.Z) + dz), out var cell)) continue;
                    foreach (var o in cell)
                    {
                        if (o == id || taken.Contains(o) || target.ContainsKey(o)) continue;
                        SkyCivNode q = model.Nodes[o];
                        double dist = Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y) + (p.Z - q.Z) * (p.Z - q.Z));
                        // The threshold is the cap or half the shallower of the two depths,
                        // whichever is smaller: with capM 0.10, depths 0.12 and 0.40 give
                        // min(0.10, 0.06) = 0.06 m, so ends 0.08 m apart stay separate.
                        double maxD = Math.Min(capM, DepthFraction * Math.Min(depth[id], depth[o]));
                        // Exactly coincident ends (within 1e-9) are skipped here rather than
                        // merged.
                        if (dist <= 1e-9 || dist > maxD) continue;
                        // 共屬同一版面的兩個端點刻意不併（見上方 plateOf 說明）。
                        if (SharePlate(plateOf, id, o)) continue;
                        // 併往度數較高的端點（同度時則字典序較小的 id，兩端才會收斂到同一個點）。
                        target[o] = id;
                        // Marking the keeper taken stops a later, lower-ranked node from absorbing
                        // it.
                        taken.Add(id);
                        log?.Record("joint merge", maxD, dist);
                        report.NodesMerged++;
                    }
                }
            }
            // With no merges the model is left unchanged.
            if (target.Count == 0) return report;

            // 併過去的構件若兩端都落在同一個節點就成了零長構件，會把其它被併端點
            // 一起拖進來。它本來就是要被併掉的重疊構件，直接移除。
            foreach (var m in model.Members.Values)
            {
                // Nodes are keyed by string while member ends are ints, hence the round trip
                // through Repl.
                m.NodeA = int.Parse(Repl(target, m.NodeA.ToString()));
                m.NodeB = int.Parse(Repl(target, m.NodeB.ToString()));
            }
            if (model.Plates != null)
                foreach (var pl in model.Plates.Values)
                    pl.Nodes = pl.Nodes.Select(n => int.Parse(Repl(target, n.ToString()))).ToList();

            // 支承掛在被併掉的端點上時，要接去保留端點；同節點兩筆支承的約束
            // 逐分量「或」回去（取較嚴格的邊界條件）。
            var supAt = new Dictionary<string, SkyCivSupport>();
            // Iterates a snapshot so a later support landing on an already used node can be
            // removed mid-loop; the first one seen keeps its key and absorbs the other's
            // restraints.
            foreach (var kv in model.Supports.ToList())
            {
                int moved = kv.Value.Node;
                kv.Value.Node = int.Parse(Repl(target, moved.ToString()));
                if (supAt.TryGetValue(kv.Value.Node.ToString(), out var keep))
                {
                    keep.RestraintCode = Union(keep.RestraintCode, kv.Value.RestraintCode);
                    model.Supports.Remove(kv.Key);
                }
                else supAt[kv.Value.Node.ToString()] = kv.Value;
            }

            // 端點改號後，部分構件可能行為同為另一構件的重複，或成了零長構件。
            var firstByEnds = new Dictionary<string, string>();
            // Members are walked in numeric key order, non-numeric keys last, so the lowest
            // numeric id survives among duplicates.
            foreach (var kv in model.Members.OrderBy(k => int.TryParse(k.Key, out int n) ? n : int.MaxValue).ToList())
            {
                SkyCivMember m = kv.Value;
                // Both ends now map to the same keeper, so the member has collapsed to zero
                // length.
                if (m.NodeA == m.NodeB) { RemoveMember(model, kv.Key); report.MembersRemoved++; continue; }
                // The key ignores direction, so A to B and B to A count as the same member.
                string key = m.NodeA < m.NodeB ? $"{m.NodeA}_{m.NodeB}" : $"{m.NodeB}_{m.NodeA}";
                if (firstByEnds.TryGetValue(key, out string first))
                {
                    // 重複構件併入較早的 ID，並把被移除構件的元素 ID 改記到
                    // 規範 ID 下：Revit 那頭該元素的支承荷載要寫回它建立時
                    // 的 SkyCiv ID，忠實匯出到 JSON 才對得上。
                    if (int.TryParse(kv.Key, out int fromId) && int.TryParse(first, out int toId)
                        && model.SkyCivMemberToRevitId.TryGetValue(fromId, out long r1)
                        && model.SkyCivMemberToRevitId.TryGetValue(toId, out long r2)
                        && r1 > 0 && r2 > 0)
                        model.DuplicateRevitIdToCanonicalRevitId[r1] = r2;
                    RemoveMember(model, kv.Key);
                    report.DuplicateMembersRemoved++;
                }
                else firstByEnds[key] = kv.Key;
            }

            // Merged nodes are deleted last, after every member, plate and support has been
            // repointed.
            foreach (var id in target.Keys) model.Nodes.Remove(id);
            return report;
        }

        private static string Repl(Dictionary<string, string> target, string n)
        {
            // Ids absent from the map are their own keepers.
            return target.TryGetValue(n, out var t) ? t : n;
        }

        private static bool SharePlate(Dictionary<string, HashSet<string>> plateOf, string a, string b)
        {
            // False when either node lies on no plate.
            return plateOf.TryGetValue(a, out var sa) && plateOf.TryGetValue(b, out var sb) && sa.Overlaps(sb);
        }

        private static string Union(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b;
            // Codes of different lengths are not combined; a is kept as is.
            if (string.IsNullOrEmpty(b) || a.Length != b.Length) return a;
            char[] chars = a.ToCharArray();
            // A position that is 'F' in either code ends up 'F'; e.g. FFFRRR with RRRFFF gives
            // FFFFFF.
            for (int i = 0; i < chars.Length; i++) if (b[i] == 'F') chars[i] = 'F';
            return new string(chars);
        }

        private static void RemoveMember(SkyCivModel model, string id)
        {
            model.Members.Remove(id);
            // The side maps are keyed by numeric id, so a non-numeric key only leaves Members.
            if (!int.TryParse(id, out int n)) return;
            model.SkyCivMemberToRevitId.Remove(n);
            model.MemberMaterialIds.Remove(n);
            model.MemberCategoryMap.Remove(n);
            model.MemberSourceGuidMap.Remove(n);
        }

        /// <summary>構件 SkyCiv 斷面的淨深度，單位 m；取不到則為 0。</summary>
        internal static double MemberDepthM(SkyCivModel model, SkyCivMember m)
        {
            // A missing or null section gives depth 0, which excludes the member's ends from
            // merging.
            if (!model.Sections.TryGetValue(m.SectionId.ToString(), out var o) || o == null) return 0;
            var s = o as Newtonsoft.Json.Linq.JObject ?? Newtonsoft.Json.Linq.JObject.FromObject(o);
            // Sections carrying a load_section entry report no depth.
            if (s["load_section"] != null) return 0;
            var dims = s["info"] is Newtonsoft.Json.Linq.JObject info ? info["dimensions"] as Newtonsoft.Json.Linq.JObject : null;
            if (dims is null) return 0;
            // h is tried before D; the first positive value wins and is divided by 1000, so
            // dimensions are read as millimetres.
            foreach (var key in new[] { "h", "D" })
            {
                if (dims[key] != null && double.TryParse((dims[key] as Newtonsoft.Json.Linq.JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
                    return v / 1000.0;
            }
            return 0;
        }

        /// <summary>
        /// Counts from one Merge call; all stay zero when an early return fires.
        /// </summary>
        public sealed class Report
        {
            public int NodesMerged { get; set; }
            public int MembersRemoved { get; set; }
            public int DuplicateMembersRemoved { get; set; }
        }
    }
}
