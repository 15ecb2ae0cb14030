using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.StructuralAnalysis.Core.Models;
using Newtonsoft.Json.Linq;
using DalmeZa;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Seats each free joist END on the horizontal girder that runs across it, then splits that girder
    /// so the seat node becomes a member end.
    ///
    /// <para>
    /// A joist end is seated only if its node belongs to no other member, carries no support and is not
    /// a plate node. The girder must cross the joist's run at more than ~30 degrees, the end must lie
    /// within <see cref="PlanTolerance_m"/> of the girder in plan, strictly between its ends, and within
    /// the joist's depth above the girder (with a small slack). The closest girder in height wins.
    /// </para>
    ///
    /// <para>
    /// A seated end gets fixity <c>FFFFRR</c>. Each girder is cut at its seat nodes, ordered along it,
    /// into <c>seats + 1</c> members; inner ends are <c>FFFFFF</c>, and the girder's Revit id, material
    /// and category carry over to every piece.
    /// </para>
    /// </summary>
    public static class JoistBearingSeater
    {
        public sealed record Report(int EndsSeated, int HostsSplit);

        /// <summary>
        /// Plan distance within which a joist end counts as lying on a girder's line.
        /// </summary>
        public const double PlanTolerance_m = 0.2;

        private const double MaxSlope         = 0.2;
        private const double MinCrossAngleCos = 0.866;     // runs closer than ~30 degrees count as parallel
        private const double Slack_m          = 0.05;      // vertical tolerance around the joist's depth band
        private const double DefaultDepth_m   = 0.3;       // no section / no depth -> existing behaviour
        private const double MaxDepth_m       = 1.0;       // cap on a depth read from the section
        private const double TEpsilon         = 0.01;      // a seat this close to a girder end is not mid-member

        public static Report Seat(SkyCivModel model)
        {
            if (model is null) throw new System.ArgumentNullException(nameof(model));

            // 1. node degree + supported + plate boundary nodes     (never seat on any of these)
            var degree = new Dictionary<int, int>();
            foreach (var m in model.Members.Values)
            {
                degree[m.NodeA] = degree.TryGetValue(m.NodeA, out var a) ? a + 1 : 1;
                degree[m.NodeB] = degree.TryGetValue(m.NodeB, out var b) ? b + 1 : 1;
            }
            var supported = new HashSet<int>(model.Supports.Values.Select(s => s.Node));
            var plateNode = new HashSet<int>((model.Plates ?? new Dictionary<string, SkyCivPlate>()).Values.SelectMany(p => p.Nodes));

            var horizontal = model.Members
                .Where(kv => IsHorizontal(model, kv.Value))
                .ToList();

            // (seat-t, seated node) per girder to split
            var splits = new Dictionary<string, List<(double t, int node)>>();
            int endsSeated = 0;

            foreach (var hostEntry in horizontal)
            {
                string hostKey = hostEntry.Key;
                var host = hostEntry.Value;
                for (int end = 0; end < 2; end++)
                {
                    int bearing = end == 0 ? host.NodeA : host.NodeB;
                    if (degree.TryGetValue(bearing, out var d) && d > 1) continue;      // split joint / corner — never
                    if (supported.Contains(bearing) || plateNode.Contains(bearing)) continue;
                    if (!model.Nodes.TryGetValue(Key(bearing), out var q)) continue;

                    // Depth bounds how far above the girder a joist end may sit; it is capped at 1
                    // m.
                    double depth = Math.Min(DepthOf(model, host), MaxDepth_m);
                    var (u1, u2) = PlanDir(model, host);                  // along the run

                    string bestMember = null;
                    double bestRise = double.MaxValue, bestT = 0.0;

                    foreach (var candidate in horizontal)
                    {
                        string memberKey = candidate.Key;
                        var m = candidate.Value;
                        if (memberKey == hostKey || m.NodeA == host.NodeA || m.NodeA == host.NodeB || m.NodeB == host.NodeA || m.NodeB == host.NodeB) continue;
                        // The indexer cannot miss, because IsHorizontal required both nodes to
                        // exist.
                        var na = model.Nodes[Key(m.NodeA)]; var nb = model.Nodes[Key(m.NodeB)];
                        double mx = nb.X - na.X, mz = nb.Z - na.Z, mm = mx * mx + mz * mz;
                        if (mm < 1e-6) continue;
                        double ml = Math.Sqrt(mm);

                        // Absolute cosine between the joist's plan direction and the girder's;
                        // above 0.866 the two runs lie within about 30 degrees of each other, so
                        // the girder does not cross the joist.
                        if (Math.Abs((u1 * mx + u2 * mz) / ml) > MinCrossAngleCos) continue;     // parallel run: not a line

                        // Plan projection parameter along the girder, 0 at NodeA and 1 at NodeB. A
                        // girder from (0,0) to (10,0) with the end at x = 4 gives t = 0.4.
                        double t = ((q.X - na.X) * mx + (q.Z - na.Z) * mz) / mm;
                        // On a 10 m girder this keeps seats at least 0.1 m from either end, so a
                        // split never produces a near-zero piece.
                        if (t <= TEpsilon || t >= 1 - TEpsilon) continue;   // at-or-past an endpoint: NOT mid-member

                        double rise = Math.Sqrt(Sq(q.X - (na.X + t * mx)) + Sq(q.Z - (na.Z + t * mz)));
                        if (rise > PlanTolerance_m) continue;

                        // Height of the joist end above the girder line at t. With depth 0.3 an
                        // end is accepted from 0.05 below to 0.35 above.
                        double dz = q.Y - (na.Y + t * (nb.Y - na.Y));
                        if (dz < -Slack_m || dz > depth + Slack_m) continue;     // remote joist / girder soffit

                        // The smallest absolute height difference wins; on a tie the first girder
                        // found is kept.
                        if (Math.Abs(dz) < bestRise) { bestRise = Math.Abs(dz); bestMember = memberKey; bestT = t; }
                    }
                    if (bestMember == null) continue;

                    // --- SEAT -------------------------------------------------------
                    var cm = model.Members[bestMember];
                    var cna = model.Nodes[Key(cm.NodeA)]; var cnb = model.Nodes[Key(cm.NodeB)];
                    q.X = cna.X + bestT * (cnb.X - cna.X);
                    q.Y = cna.Y + bestT * (cnb.Y - cna.Y);
                    q.Z = cna.Z + bestT * (cnb.Z - cna.Z);            // move the joist end onto the girder line

                    if (end == 0) host.FixityA = "FFFFRR"; else host.FixityB = "FFFFRR";
                    if (!splits.TryGetValue(bestMember, out var lst)) splits[bestMember] = lst = new List<(double, int)>();
                    lst.Add((bestT, bearing));
                    // Marks the node as joined, so the degree check above rejects it from now on.
                    degree[bearing] = 2;                              // never seat the same end TWICE
                    endsSeated++;
                }
            }

            // 2. split each girder so the seat NODE is a member end; new keys follow the highest numeric key.
            int nextMemKey = model.Members.Keys.Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1;

            foreach (var split in splits)
            {
                string memberKey = split.Key;
                var studs = split.Value;
                var orig = model.Members[memberKey];
                var order = new List<int>() { orig.NodeA };
                // Sorting by t lays the seats out from NodeA to NodeB; Distinct keeps a node's
                // first position if it was recorded twice.
                order.AddRange(studs.OrderBy(s => s.t).Select(s => s.node).Distinct());
                order.Add(orig.NodeB);

                // The link maps are keyed by integer, so a girder with a non-numeric key passes no
                // Revit id, material or category to its pieces.
                bool keyNumeric = int.TryParse(memberKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ih);
                long revit = 0L; int mat = 0; string cat = null;
                if (keyNumeric) { model.SkyCivMemberToRevitId.TryGetValue(ih, out revit); model.MemberMaterialIds.TryGetValue(ih, out mat); model.MemberCategoryMap.TryGetValue(ih, out cat); }

                model.Members.Remove(memberKey);
                if (keyNumeric) { model.SkyCivMemberToRevitId.Remove(ih); model.MemberMaterialIds.Remove(ih); model.MemberCategoryMap.Remove(ih); }

                // order holds seats + 2 nodes, so two seats give three members.
                for (int i = 0; i < order.Count - 1; i++)
                {
                    model.Members[Key(nextMemKey)] = new SkyCivMember
                    {
                        Type = orig.Type, NodeA = order[i], NodeB = order[i + 1],
                        SectionId = orig.SectionId, RotationAngle = orig.RotationAngle,
                        FixityA = (i == 0) ? orig.FixityA : "FFFFFF",
                        FixityB = (i == order.Count - 2) ? orig.FixityB : "FFFFFF",
                        OffsetAx = orig.OffsetAx, OffsetAy = orig.OffsetAy, OffsetAz = orig.OffsetAz,
                        OffsetBx = orig.OffsetBx, OffsetBy = orig.OffsetBy, OffsetBz = orig.OffsetBz,
                    };
                    // A zero id or material, or a null category, means the girder had no entry, so
                    // none is written.
                    if (revit != 0L)    model.SkyCivMemberToRevitId[nextMemKey] = revit;
                    if (mat != 0)       model.MemberMaterialIds[nextMemKey] = mat;
                    if (cat != null)    model.MemberCategoryMap[nextMemKey] = cat;
                    nextMemKey++;
                }
            }

            DortaRex.Instance.Info($"[JoistBearingSeater] seated {endsSeated} member end(s) on {splits.Count} girder(s)");
            return new Report(endsSeated, splits.Count);
        }

        // --- helpers -----------------------------------------------------------

        private static bool IsHorizontal(SkyCivModel model, SkyCivMember m)
        {
            if (!model.Nodes.TryGetValue(Key(m.NodeA), out var na) || !model.Nodes.TryGetValue(Key(m.NodeB), out var nb)) return false;
            double p = System.Math.Sqrt(Sq(nb.X - na.X) + Sq(nb.Z - na.Z));
            // Needs a plan length over 0.3 m (DefaultDepth_m, so changing it changes this filter)
            // and a height change of at most 20% of the plan length. A 5 m run may change up to 1
            // m.
            return p > DefaultDepth_m && System.Math.Abs(nb.Y - na.Y) <= MaxSlope * p;
        }

        private static (double, double) PlanDir(SkyCivModel model, SkyCivMember m)
        {
            var na = model.Nodes[Key(m.NodeA)]; var nb = model.Nodes[Key(m.NodeB)];
            double p = System.Math.Sqrt(Sq(nb.X - na.X) + Sq(nb.Z - na.Z));
            // p is above 0.3 for every member passed here, since all of them passed IsHorizontal.
            return ((nb.X - na.X) / p, (nb.Z - na.Z) / p);
        }

        private static double DepthOf(SkyCivModel model, SkyCivMember m)
        {
            // Precedence: a DECLARED height (info.dimensions.h, in mm), then the inch depth in the
            // SJI joist designation of the section name.
            if (model.Sections.TryGetValue(m.SectionId.ToString(CultureInfo.InvariantCulture), out var raw) && raw != null)
            {
                var sec = raw as JObject ?? JObject.FromObject(raw);
                var hDims = sec["info"]?["dimensions"]?["h"];
                // The declared h is in millimetres, so 406 becomes 0.406 m.
                if (hDims != null && double.TryParse((hDims as JValue)?.ToString(CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out double dimsMm) && dimsMm > 0)
                    return dimsMm / 1000.0;
                string nm = sec["name"]?.ToString();
                var mat = nm == null ? null : SjiJoistDesignation.Pattern.Match(nm);
                // Group 1 is read as the depth in inches, so 16 becomes 0.4064 m.
                if (mat != null && mat.Success && double.TryParse(mat.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var inch))
                    return inch * 0.0254;
            }
            return DefaultDepth_m;
        }

        private static double Sq(double x) => x * x;
        private static string Key(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}
