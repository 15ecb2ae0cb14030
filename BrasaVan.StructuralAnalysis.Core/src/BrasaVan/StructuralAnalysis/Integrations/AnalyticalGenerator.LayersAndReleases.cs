using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;
namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        // Last Level-Grid-Lattice report.
        public LevelGridLattice.Report LastLatticeReport { get; private set; }
        // Structural container assignment. Every plate whose structural class is a
        // known class (RC/S/C) and whose material has no known class gets a material
        // of that class, overriding the per-part material. When the class spans the
        // whole build-up the class default density is used; otherwise density and its
        // source are taken over from the original material. Plates without a class
        // (or unknown) keep their material. Returns the count assigned.
        internal static int ApplyPlateMaterialFromLayers(PhysicalModel physical)
        {
            // (original material id, class) → new material id; a class spanning the
            // whole build-up is keyed as "whole:<class>".
            var classMatId = new Dictionary<(int orig, string cls), int>();
            // New ids start above the highest existing id, or at 1 for an empty model.
            var nextId = physical.Materials.Keys.DefaultIfEmpty(0).Max() + 1;
            int applied = 0;
            foreach (var p in physical.PlateElements.Values)
            {
                var cls = p.StructuralClass;
                if (cls == null || !KnownClasses.Contains(cls) ||
                    !physical.Materials.TryGetValue(p.MaterialId, out var orig)) continue;
                // A material that already has a known class stays with the plate.
                if (KnownClasses.Contains(orig.Class)) continue; // Material-bound: keep
                // The whole build-up case applies only when the class has a default density.
                bool whole = p.WholeBuildUpClass == cls && ClassDensity.ContainsKey(cls);
                // The key includes the original material so each new material can carry that
                // original's density and source. Plates sharing both reuse one material.
                if (!classMatId.TryGetValue((p.MaterialId, whole ? "whole:" + cls : cls), out var newId))
                {
                    newId = nextId++;
                    classMatId[(p.MaterialId, whole ? "whole:" + cls : cls)] = newId;
                    physical.Materials[newId] = new Material
                    {
                        Id = newId, Name = cls, Class = cls, Grade = "",
                        Density = whole ? ClassDensity[cls] : orig.Density,
                        DensityAssumed = !whole && orig.DensityAssumed,
                        Source = "model",
                        DensitySource = whole ? "default" : orig.DensitySource,
                        DensityBasis = whole
                            ? $"{ClassDensity[cls]:0} kg/m3 ({ClassDensityBasis})"
                            : orig.DensityBasis,
                    };
                }
                // The count covers every reassigned plate, not the number of new materials.
                p.MaterialId = newId;
                applied++;
            }
            return applied;
        }
        // Reduced-thickness slices. Where a plate's structural depth is smaller than
        // its written thickness, the plate becomes a constant-area SLICE of the true
        // build-up: thickness = structural depth, density scaled by t_full/t_struct so
        // density*thickness*A = the true material mass. Idempotent.
        internal static int ApplyStructuralLayerThickness(SkyCivModel model,
            IReadOnlyDictionary<int, double> structuralByPlate)
        {
            var clamped = new Dictionary<(int orig, long scaleKey), int>();
            // Material keys are strings, and non-numeric keys count as 0. New ids therefore start
            // above the highest numeric key, or at 1 when there is none.
            var nextId = model.Materials.Keys.Select(k => int.TryParse(k, out var v) ? v : 0)
                .DefaultIfEmpty(0).Max() + 1;
            int applied = 0;
            foreach (var kv in structuralByPlate)
            {
                var plateId = kv.Key;
                var tStruct = kv.Value;
                // On a second run the thickness already equals the structural depth, so the plate
                // is skipped; this is what keeps the pass idempotent.
                if (model.Plates == null || !model.Plates.TryGetValue(plateId.ToString(), out var sp) ||
                    tStruct <= 0 || tStruct >= sp.Thickness)
                    continue; // not in the writer (edge/transparency) or no clamp
                if (!model.Materials.TryGetValue(sp.MaterialId.ToString(), out var orig)) continue;
                var scale = sp.Thickness / tStruct;
                // The ratio is rounded to four decimals so plates of one material and one
                // thickness ratio share one scaled material. For example, 300 mm written over 200
                // mm structural gives scale 1.5 and key 15000, and density 2400 becomes 3600, so
                // 3600 × 0.2 equals 2400 × 0.3 per unit area.
                var key = ((int)sp.MaterialId, (long)Math.Round(scale * 10000)); // per-plate scale
                if (!clamped.TryGetValue(key, out var newId))
                {
                    newId = nextId++;
                    clamped[key] = newId;
                    model.Materials[newId.ToString()] = new SkyCivMaterial
                    {
                        Id = newId, Name = orig.Name, Class = orig.Class,
                        Density = orig.Density * scale,
                        ElasticityModulus = orig.ElasticityModulus,
                        PoissonsRatio = orig.PoissonsRatio,
                        YieldStrength = orig.YieldStrength, UltimateStrength = orig.UltimateStrength,
                        MaterialSource = orig.MaterialSource,
                        DensitySource = orig.DensitySource,
                        DensityBasis = orig.DensityBasis,
                        MappedRecordId = orig.MappedRecordId,
                        MappedRecordName = orig.MappedRecordName,
                        MappingConfirmed = orig.MappingConfirmed,
                    };
                    // A material with an assumed density passes that flag on to its scaled copy.
                    if (model.DensityAssumedMaterialIds.Contains(sp.MaterialId))
                        model.DensityAssumedMaterialIds.Add(newId); // stays flagged
                }
                // Thickness is overwritten only after the scale has been taken from the written
                // thickness; in the other order the scale would be 1.
                sp.Thickness = tStruct;        // constant-area slice: structural depth
                sp.MaterialId = newId;
                // The plate-to-material map is kept in step with the plate itself.
                model.PlateMaterialIds[plateId] = newId;
                applied++;
            }
            return applied;
        }
        // Rolls back Supports added since `before`.
        private static void RemoveSupportsAddedSince(SkyCivModel model, HashSet<string> before)
        {
            // The keys are copied first because removing entries while enumerating the dictionary
            // would throw.
            foreach (var key in model.Supports.Keys.Where(k => !before.Contains(k)).ToList())
                model.Supports.Remove(key);
        }
        // Skip-and-assess outcome data: members touching a support node are reported
        // as not assessed (one entry per source element), never vanishing silently.
        internal static List<NotAssessedElement> SupportsAboveFootingElements(
            SkyCivModel model, ISet<int> supportNodes)
        {
            var seen = new HashSet<string>();
            var results = new List<NotAssessedElement>();
            foreach (var kv in model.Members)
            {
                var key = kv.Key;
                var m = kv.Value;
                if (!int.TryParse(key, out var mid) ||
                    (!supportNodes.Contains(m.NodeA) && !supportNodes.Contains(m.NodeB))) continue;
                long revitId = 0;
                // A member with no mapping keeps revitId 0 and is then reported only if it has a
                // GUID.
                model.SkyCivMemberToRevitId.TryGetValue(mid, out revitId);
                model.MemberSourceGuidMap.TryGetValue(mid, out var guid);
                if (revitId == 0 && string.IsNullOrEmpty(guid)) continue; // no source element
                if (model.SyntheticRevitIds.Contains(revitId)) continue;  // gap-fill stub
                // Pieces split from one source element share its id, so each element is reported
                // once. The key is the Revit id, or the GUID when that id is 0.
                if (!seen.Add(revitId != 0 ? revitId.ToString() : guid)) continue; // dedupe
                results.Add(new NotAssessedElement
                {
                    RevitElementId = revitId, SourceGuid = guid,
                    Kind = "member", Reason = "above_footing",
                });
            }
            return results;
        }
        // Pins fully fixed ends (FFFFFF → FFFFRR) of steel beams where the end has
        // other pieces of the same source element, none of them blocks the pin, and
        // the node qualifies. Returns the number of ends changed.
        internal static int PinSteelBeamEnds(SkyCivModel model,
            ISet<long> beamSourceIds, ISet<long> columnSourceIds)
        {
            // Members with non-numeric keys are left out of pinning.
            var members = model.Members
                .Where(kv => int.TryParse(kv.Key, out _))
                .ToDictionary(kv => int.Parse(kv.Key, CultureInfo.InvariantCulture),
                              kv => kv.Value);
            var membersByNode = members
                .SelectMany(kv => new[] { (kv.Value.NodeA, kv.Key), (kv.Value.NodeB, kv.Key) })
                .GroupBy(e => e.Item1)
                .ToDictionary(g => g.Key, g => g.Select(e => e.Item2).ToList());
            var supports = new HashSet<int>(model.Supports.Values.Select(sp => sp.Node));
            var cantilevers = new HashSet<long>(
                members.Where(kv => IsCantileverBeam(model, kv.Key))
                    .Select(kv => MemberRevitId(model, kv.Key)));
            var plateNodes = new HashSet<int>(
                (model.Plates ?? new Dictionary<string, SkyCivPlate>())
                    .Values.SelectMany(p => p.Nodes));
            int changed = 0;
            foreach (var kv in members)
            {
                var id = kv.Key;
                var m = kv.Value;
                var src = MemberRevitId(model, id);
                if (src == 0 || !IsSteelBeam(model, beamSourceIds, id)) continue;
                foreach (var atNodeA in new[] { true, false })
                {
                    var node = atNodeA ? m.NodeA : m.NodeB;
                    // The node's list always holds this member itself, so it is excluded. Only
                    // other pieces of the same source element count.
                    var candidates = membersByNode[node]
                        .Where(mid => mid != id && MemberRevitId(model, mid) == src).ToList();
                    if (candidates.Count == 0 ||
                        candidates.Any(mid => BlocksPin(model, membersByNode, supports, cantilevers, mid)) ||
                        !AtPlateColumn(model, columnSourceIds, supports, plateNodes, node)) continue;
                    // Only fully fixed ends are pinned; an end that already carries any release
                    // stays as it is, and the count covers only ends actually changed.
                    if (atNodeA && m.FixityA == "FFFFFF")
                    {
                        m.FixityA = "FFFFRR"; changed++;
                    }
                    if (!atNodeA && m.FixityB == "FFFFFF")
                    {
                        m.FixityB = "FFFFRR"; changed++;
                    }
                }
            }
            return changed;
        }
        // Release-code stabilisation: torsional releases become fixed, collinear
        // two-member chains off the plates are made continuous, and members loose at
        // both ends get a released end fixed again. Returns the number of changes.
        public static int StabiliseReleaseCodes(SkyCivModel model)
        {
            int changed = 0;
            foreach (var r in model.Members.Values)
            {
                // Only six-character codes are touched: the fourth position becomes F and the
                // other five are kept.
                if (r.FixityA.Length == 6 && r.FixityA[3] == 'R') { r.FixityA = r.FixityA.Substring(0, 3) + "F" + r.FixityA.Substring(4); changed++; }
                if (r.FixityB.Length == 6 && r.FixityB[3] == 'R') { r.FixityB = r.FixityB.Substring(0, 3) + "F" + r.FixityB.Substring(4); changed++; }
            }
            // R008 post-pass — collinear non-plate chain: a node joining exactly two
            // members that continue each other releases nothing physically; both ends
            // there become fully fixed.
            var plateNodes = new HashSet<int>((model.Plates ?? new Dictionary<string, SkyCivPlate>())
                .Values.SelectMany(p => p.Nodes));
            var nodeMembers = new Dictionary<int, List<(SkyCivMember m, bool atA)>>();
            foreach (var mm in model.Members.Values)
            {
                if (!nodeMembers.TryGetValue(mm.NodeA, out var la)) nodeMembers[mm.NodeA] = la = new List<(SkyCivMember, bool)>();
                la.Add((mm, true));
                if (!nodeMembers.TryGetValue(mm.NodeB, out var lb)) nodeMembers[mm.NodeB] = lb = new List<(SkyCivMember, bool)>();
                lb.Add((mm, false));
            }
            foreach (var kv in nodeMembers)
            {
                var nodeKey = kv.Key;
                var meList = kv.Value;
                // Nodes on plates, and nodes joining any number of members other than two, are
                // left as they are.
                if (meList.Count != 2 || plateNodes.Contains(nodeKey)) continue;
                double[] releaseAxisAt(SkyCivMember m, bool atA)
                {
                    if (!TryGetNode(model, atA ? m.NodeA : m.NodeB, out var from) ||
                        !TryGetNode(model, atA ? m.NodeB : m.NodeA, out var to))
                        return null;
                    var d = new[] { to.X - from.X, to.Y - from.Y, to.Z - from.Z };
                    var nl = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
                    // A zero-length member gives no direction, so its node is skipped.
                    return nl < 1e-6 ? null : new[] { d[0] / nl, d[1] / nl, d[2] / nl };
                }
                var dirs = new double[2][];
                for (int i = 0; i < 2; i++) dirs[i] = releaseAxisAt(meList[i].m, meList[i].atA);
                if (dirs[0] == null || dirs[1] == null) continue;
                // Each direction points away from the shared node, so members that continue each
                // other point opposite ways and their dot product is near -1. A limit of -0.996 is
                // about 175°, so only pairs within roughly 5° of straight are made continuous.
                if (dirs[0][0] * dirs[1][0] + dirs[0][1] * dirs[1][1] + dirs[0][2] * dirs[1][2] > -0.996) continue;
                // Collinear beam pair confirmed — fix both ends at the shared node.
                foreach (var (m, atA) in meList)
                {
                    if (atA && m.FixityA != "FFFFFF") { m.FixityA = "FFFFFF"; changed++; }
                    if (!atA && m.FixityB != "FFFFFF") { m.FixityB = "FFFFFF"; changed++; }
                }
            }

            // A member loose at both ends (released, or not anchored through its chain)
            // is a mechanism: fix its own released end, otherwise the first released
            // end of another member at one of its nodes.
            var rotationSupport = new HashSet<int>(model.Supports.Values
                .Where(x => x.RestraintCode.Length == 6 && x.RestraintCode.Substring(3) != "RRR")
                .Select(x => x.Node));
            var frame = new FrameState { model = model, plateNodes = plateNodes, rotationSupport = rotationSupport, at = nodeMembers };
            // Fixpoint: a re-fixed end can anchor a neighbour's chain, so passes repeat
            // until nothing changes.
            for (int iter = 0; iter < 100; iter++)
            {
            // Passes are capped at 100 so the loop always ends, and it stops early once a pass
            // changes nothing.
            int before = changed;
            foreach (var ma in model.Members.Values)
            {
                bool aMov = IsEndPin(ma, true) || !ReleasedRotationNode(ma.NodeA, ma, ref frame);
                bool bMov = IsEndPin(ma, false) || !ReleasedRotationNode(ma.NodeB, ma, ref frame);
                // A member with either end held is left alone. Each pass fixes at most one end per
                // member, trying its own A end before its own B end.
                if (!(aMov && bMov)) continue;
                if (IsEndPin(ma, true))
                {
                    ma.FixityA = "FFFFFF"; changed++;
                    continue;
                }
                if (IsEndPin(ma, false))
                {
                    ma.FixityB = "FFFFFF"; changed++;
                    continue;
                }
                // With no own release, the first explicitly released end of another member at node
                // A is fixed, else one at node B; only one such end is fixed per pass.
                foreach (var nd in new[] { ma.NodeA, ma.NodeB })
                {
                    var released = nodeMembers.TryGetValue(nd, out var atNode)
                        ? atNode.FirstOrDefault(e => e.m != ma && IsEndPin(e.m, e.atA))
                        : default;
                    // A default tuple means this node has no released neighbour, or no entry at
                    // all.
                    if (released.m == null) continue;
                    if (released.atA) released.m.FixityA = "FFFFFF";
                    else released.m.FixityB = "FFFFFF";
                    changed++;
                    break;
                }
            }
            if (changed == before) break;
            }

            // Its count is added to the total returned.
            changed += HoldEveryRigidBody(model);
            return changed;
        }
    }
}
