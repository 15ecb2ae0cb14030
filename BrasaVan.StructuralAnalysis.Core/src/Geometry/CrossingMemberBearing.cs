namespace BrasaVan.StructuralAnalysis.Core.Geometry;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

/// <summary>
/// Joins crossing <b>member</b> pairs that pass one above the other without meeting at a node.
///
/// Two such chords cross mid-span but meet at NO node, so the member above cannot deliver load
/// to the one below. This pass joins only a genuine <b>CROSSING</b>: two SEPARATE members that
/// share no node, neither vertical nor shorter than the default depth, mutually inclined
/// (<c>|cosθ| &lt;= 0.866</c>, i.e. at least 30°), each crossed AT SPAN (or at an end that is
/// already a through-joint), whose closest points lie within half their summed depths plus a
/// slack and are offset mostly vertically. Same-direction members never join: they have no
/// crossing.
///
/// The fix splits each member at its closest point (a split node within 25 mm on the same
/// member is reused) and adds one short member from the lower member's point to the upper one,
/// fully fixed at its lower end and with the last two rotations released at its upper end.
/// A crossing whose two points are already connected through a shared node is left alone.
/// All pairs are judged against the original geometry; the splits are applied afterwards.
/// </summary>
public static class CrossingMemberBearing
{
    /// <summary>Pairs whose directions have |cosθ| above this (closer than about 30°) are not
    /// crossings.</summary>
    const double MinCrossAngleCos = 0.866;

    /// <summary>Slack (m) added to the half summed depths of a pair when testing how close the
    /// two members pass.</summary>
    const double Slack_m = 0.05;

    /// <summary>Member vertical: |cosθ| with the global Y (=height) axis. Vertical members excluded.</summary>
    const double MaxVerticalCos = 0.9;

    /// <summary>The offset between the two crossing points must have at least this |cosθ| with
    /// the global Y axis, so one member lies above the other.</summary>
    const double GapUpCos = 0.5;

    /// <summary>Fraction of a member's span from either end within which a crossing counts as
    /// sitting at that end.</summary>
    const double TEpsilon = 0.02;

    /// <summary>Depth (m) used for a member without a section depth; also the shortest member
    /// considered.</summary>
    const double DefaultDepth_m = 0.3;

    /// <summary>Cap (m) on a member's depth.</summary>
    const double MaxDepth_m = 1.0;

    /// <summary>Finds the crossings, splits the crossed members and adds one bearing member per
    /// crossing. Returns how many bearings were added and how many members were split.</summary>
    public static Report Join(SkyCivModel model)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        // Candidate members with unit direction D, capped depth and the min/max corners of their
        // bounding box. Indices into this list identify members for the rest of the pass.
        var segs = new List<(string Id, SkyCivMember M, V A, V B, V D, double Depth, V Lo, V Hi)>();
        foreach (var entry in model.Members)
        {
            var m = entry.Value;
            // Rigid links and members whose two ends are the same node are never joined.
            if (m.Type == "rigid" || m.NodeA == m.NodeB) continue;
            // A member with an end node missing from the node table is skipped rather than
            // failing.
            if (!model.Nodes.TryGetValue(Key(m.NodeA), out var na) || !model.Nodes.TryGetValue(Key(m.NodeB), out var nb)) continue;
            var a = new V(na.X, na.Y, na.Z);
            var b = new V(nb.X, nb.Y, nb.Z);
            var ab = b - a;
            var len = ab.Len;
            // Members shorter than 0.3 m, or within about 26° of vertical (|Y|/len above 0.9),
            // drop out.
            if (len < DefaultDepth_m || Math.Abs(ab.Y) / len > MaxVerticalCos) continue;
            var depth = Math.Min(MaxDepth_m, Depth(model, m));
            segs.Add((entry.Key, m, a, b, ab * (1.0 / len), depth, V.Min(a, b), V.Max(a, b)));
        }
        // Node adjacency of the model, extended as bearings are added so a pair is never joined twice.
        var adj = new Dictionary<int, HashSet<int>>();
        // Built from every member, rigid links included, so a connection through any member
        // counts.
        foreach (var m in model.Members.Values) { Add(adj, m.NodeA, m.NodeB); Add(adj, m.NodeB, m.NodeA); }
        // Through-joints: nodes where two members leave in OPPOSITE directions (collinear pass).
        var through = new HashSet<int>();
        var under = new Dictionary<int, List<V>>();
        // Each direction is stored pointing away from its node: D at NodeA, -D at NodeB.
        foreach (var seg in segs)
        {
            if (!under.TryGetValue(seg.M.NodeA, out var listA)) under[seg.M.NodeA] = listA = new List<V>();
            listA.Add(seg.D);
            if (!under.TryGetValue(seg.M.NodeB, out var listB)) under[seg.M.NodeB] = listB = new List<V>();
            listB.Add(seg.D * -1);
        }
        foreach (var entry in under)
        {
            var leaves = entry.Value;
            // Two directions with a dot below -0.99 (within about 8° of opposite) mark the node as
            // a through-joint.
            for (var i = 0; i < leaves.Count; i++)
                for (var j = i + 1; j < leaves.Count; j++)
                    if (leaves[i].Dot(leaves[j]) < -0.99)
                        through.Add(entry.Key);
        }
        var repairs = new List<(int M1, int M2, double T1, double T2, bool Upper)>();
        for (var i = 0; i < segs.Count; i++)
            for (var j = i + 1; j < segs.Count; j++)
            {
                var (_, ma, a0, a1, da, depthA, loA, hiA) = segs[i];
                var (_, mb, b0, b1, db, depthB, loB, hiB) = segs[j];
                // Example: depths 0.3 and 0.5 m give a reach of 0.4 + 0.05 = 0.45 m.
                var reach = (depthA + depthB) / 2 + Slack_m;
                // Bounding boxes grown by reach must overlap on all three axes. This cheap test
                // runs before the closest-point solve.
                if (hiA.X + reach < loB.X || hiB.X + reach < loA.X ||
                    hiA.Y + reach < loB.Y || hiB.Y + reach < loA.Y ||
                    hiA.Z + reach < loB.Z || hiB.Z + reach < loA.Z) continue;
                if (Math.Abs(da.Dot(db)) > MinCrossAngleCos) continue;
                // Members sharing an end node already meet there.
                if (ma.NodeA == mb.NodeA || ma.NodeA == mb.NodeB || ma.NodeB == mb.NodeA || ma.NodeB == mb.NodeB) continue;
                var (t1, t2) = Closest(a0, a1, b0, b1);
                // May snap t1 or t2 to 0 or 1 when the crossing sits at a through-joint end.
                if (!AtSpanOrThrough(ref t1, ma, through) || !AtSpanOrThrough(ref t2, mb, through)) continue;
                var p1 = a0 + (a1 - a0) * t1;
                var p2 = b0 + (b1 - b0) * t2;
                var gap = p1 - p2;
                var dist = gap.Len;
                // Gaps under 0.1 mm get no bearing. This also keeps the division on the next line
                // away from zero.
                if (dist > reach || dist < 0.0001) continue;
                // The offset must lie within 60° of vertical (|gap.Y|/dist at least 0.5).
                if (Math.Abs(gap.Y) / dist < GapUpCos) continue;
                // Upper is true when member i's point is the higher one.
                repairs.Add((i, j, t1, t2, gap.Y > 0));
            }
        // With nothing to join, the model is left untouched.
        if (repairs.Count == 0) return new Report(0, 0);
        // New ids start above the largest numeric key. Non-numeric keys count as 0, so an empty or
        // all-text table starts at 1.
        var nextNode = model.Nodes.Keys.Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1;
        var nextMember = model.Members.Keys.Select(k => int.TryParse(k, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1;
        // Split nodes per candidate index, collected across all repairs, so a member crossed twice
        // becomes several pieces in one split.
        var splitsOf = new Dictionary<int, List<(double T, int Node)>>();
        var joined = 0;
        // Bearings wait until every split is applied, so their ids follow all piece ids.
        var pending = new List<(SkyCivMember Member, int MaterialId)>();
        foreach (var (m1, m2, t1, t2, upper) in repairs)
        {
            var n1 = NodeAt(m1, t1);
            var n2 = NodeAt(m2, t2);
            // Skips points already linked directly or through one shared node, including a pair
            // joined earlier in this loop.
            if (Joined(adj, n1, n2)) continue;
            // The bearing rises from the lower member's point to the upper member's point.
            var host = upper ? m2 : m1;
            var lower = upper ? n2 : n1;
            var higher = upper ? n1 : n2;
            // A non-numeric host id becomes 0 for the material lookup. A missing material is kept
            // as 0, and no material is then assigned.
            var hostId = int.TryParse(segs[host].Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            pending.Add((new SkyCivMember
            {
                NodeA = lower,
                NodeB = higher,
                SectionId = segs[host].M.SectionId,
                FixityA = "FFFFFF",
                FixityB = "FFFFRR",
            }, model.MemberMaterialIds.TryGetValue(hostId, out var material) ? material : 0));
            // Recorded so later repairs touching these nodes see the new link.
            Add(adj, lower, higher); Add(adj, higher, lower);
            joined++;
        }
        foreach (var entry in splitsOf)
        {
            var id = segs[entry.Key].Id;
            var orig = segs[entry.Key].M;
            var chain = new List<int> { orig.NodeA };
            // Example: splits at t = 0.7 and 0.3 give NodeA, node(0.3), node(0.7), NodeB, which
            // makes three pieces.
            chain.AddRange(entry.Value.OrderBy(x => x.T).Select(x => x.Node));
            chain.Add(orig.NodeB);
            var numeric = int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var num);
            model.SkyCivMemberToRevitId.TryGetValue(num, out var revitId);
            model.MemberMaterialIds.TryGetValue(num, out var materialId);
            model.MemberCategoryMap.TryGetValue(num, out var category);
            model.MemberSourceGuidMap.TryGetValue(num, out var sourceGuid);
            // The original is removed before its pieces are added, since the first piece may reuse
            // its key.
            model.Members.Remove(id);
            if (numeric)
            {
                model.SkyCivMemberToRevitId.Remove(num);
                model.MemberMaterialIds.Remove(num);
                model.MemberCategoryMap.Remove(num);
                model.MemberSourceGuidMap.Remove(num);
            }
            for (var k = 0; k < chain.Count - 1; k++)
            {
                // The first piece keeps the original member's id.
                var pieceId = k == 0 && numeric ? num : nextMember++;
                // Only the outer ends keep the original fixities. Inner split ends are fully fixed
                // so the member stays continuous through its split nodes.
                model.Members[Key(pieceId)] = new SkyCivMember
                {
                    Type = orig.Type,
                    NodeA = chain[k],
                    NodeB = chain[k + 1],
                    SectionId = orig.SectionId,
                    RotationAngle = orig.RotationAngle,
                    FixityA = k == 0 ? orig.FixityA : "FFFFFF",
                    FixityB = k == chain.Count - 2 ? orig.FixityB : "FFFFFF",
                    OffsetAx = orig.OffsetAx,
                    OffsetAy = orig.OffsetAy,
                    OffsetAz = orig.OffsetAz,
                    OffsetBx = orig.OffsetBx,
                    OffsetBy = orig.OffsetBy,
                    OffsetBz = orig.OffsetBz,
                };
                // Zero and null mean no entry, so pieces copy only the mappings the original had.
                if (revitId != 0) model.SkyCivMemberToRevitId[pieceId] = revitId;
                if (materialId != 0) model.MemberMaterialIds[pieceId] = materialId;
                if (category != null) model.MemberCategoryMap[pieceId] = category;
                if (sourceGuid != null) model.MemberSourceGuidMap[pieceId] = sourceGuid;
            }
        }
        foreach (var (member, materialOfBearing) in pending)
        {
            var bearingId = nextMember++;
            model.Members[Key(bearingId)] = member;
            if (materialOfBearing != 0) model.MemberMaterialIds[bearingId] = materialOfBearing;
        }
        DortaRex.Instance.Info($"[CrossingMemberBearing] {joined} crossing(s) joined, {splitsOf.Count} member(s) split");
        // MembersSplit counts each member once, however many split nodes it received.
        return new Report(joined, splitsOf.Count);

        // Node at parameter t of a segment: an end node, an earlier split node within 25 mm, or a new one.
        int NodeAt(int segIndex, double t)
        {
            // Snapped through-joint crossings use the end node and record no split.
            if (t <= 0) return segs[segIndex].M.NodeA;
            if (t >= 1) return segs[segIndex].M.NodeB;
            if (!splitsOf.TryGetValue(segIndex, out var splits)) splitsOf[segIndex] = splits = new List<(double T, int Node)>();
            var span = (segs[segIndex].B - segs[segIndex].A).Len;
            foreach (var split in splits)
                if (Math.Abs(split.T - t) * span < 0.025) return split.Node;
            // The point comes from the original member geometry, not from any earlier piece.
            var point = segs[segIndex].A + (segs[segIndex].B - segs[segIndex].A) * t;
            var node = nextNode++;
            model.Nodes[Key(node)] = new SkyCivNode { X = point.X, Y = point.Y, Z = point.Z };
            splits.Add((t, node));
            return node;
        }
    }

    static bool AtSpanOrThrough(ref double t, SkyCivMember m, HashSet<int> through)
    {
        // A crossing near an end counts only where that end is a through-joint; it then snaps
        // to the end node.
        if (t > TEpsilon && t < 0.98) return true;                    // normal interior crossing
        if (t <= TEpsilon && through.Contains(m.NodeA)) { t = 0; return true; }
        if (t >= 0.98 && through.Contains(m.NodeB)) { t = 1; return true; }
        return false;                                   // only bails at endpoints WITHOUT a through-joint there
    }

    static bool Joined(Dictionary<int, HashSet<int>> adj, int x, int y)
    {
        // A point meeting itself counts as joined.
        if (x == y) return true;
        // A node with no neighbours, such as a fresh split node, is never joined.
        if (!adj.TryGetValue(x, out var ox)) return false;
        if (ox.Contains(y)) return true;
        // A common neighbour means the two points already connect through a shared node.
        return adj.TryGetValue(y, out var oy) && ox.Overlaps(oy);
    }

    static void Add(Dictionary<int, HashSet<int>> adj, int x, int y)
    {
        if (!adj.TryGetValue(x, out var o)) adj[x] = o = new HashSet<int>();
        o.Add(y);
    }

    // Section depth in m, or the default when the section gives none.
    static double Depth(SkyCivModel model, SkyCivMember m)
    {
        var d = JointNodeMerger.MemberDepthM(model, m);
        // A depth of zero or less falls back to 0.3 m.
        return d > 0 ? d : DefaultDepth_m;
    }

    // Closest points of the two finite segments (standard) — the crossing location
    static (double, double) Closest(V p0, V p1, V q0, V q1)
    {
        var da = p1 - p0;
        var db = q1 - q0;
        var dc = p0 - q0;
        var aa = da.Dot(da);
        var ab = da.Dot(db);
        var bb = db.Dot(db);
        var ac = da.Dot(dc);
        var bc = db.Dot(dc);
        var den = aa * bb - ab * ab;
        // Near-parallel segments (den about 0) start from t = 0.
        var t = den > 1e-12 ? Clamp01((ab * bc - bb * ac) / den) : 0.0;
        var u = bb > 1e-12 ? Clamp01((ab * t + bc) / bb) : 0.0;
        // t is recomputed from the clamped u so both parameters agree when u hits an end.
        // Zero-length segments give 0.
        t = aa > 1e-12 ? Clamp01((ab * u - ac) / aa) : 0.0;
        return (t, u);
    }

    static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

    /// <summary>
    /// Invariant culture writes ids in the same form as the parsed keys, whatever the locale.
    /// </summary>
    static string Key(int id) => id.ToString(CultureInfo.InvariantCulture);

    public sealed record Report(int Bearings, int MembersSplit);

    readonly record struct V(double X, double Y, double Z)
    {
        public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V operator *(V a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public double Dot(V o) => X * o.X + Y * o.Y + Z * o.Z;
        public double Len => Math.Sqrt(Dot(this));
        public static V Min(V a, V b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        public static V Max(V a, V b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }
}
