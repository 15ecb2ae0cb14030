using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    /// <summary>
    /// Generates analytical structural model from physical Revit model.
    /// Mesh-to-frame translation: plate boundaries + beams/columns → consolidated node network.
    /// </summary>
    public partial class AnalyticalGenerator
    {
        /// <summary>
        /// Transform PhysicalModel → SkyCivModel with proper node consolidation.
        /// 
        /// Algorithm:
        ///   Pass 1: Create unique node network from member endpoints
        ///   Pass 2: Snap member endpoints onto canonical nodes, drop zero-length members
        ///   Pass 3: Build members and plates from unique nodes
        ///   Pass 4: Consolidate materials/sections to allnode.json "unit" IDs
        /// </summary>
        public SkyCivModel TransformPhysicalToSkyCiv(PhysicalModel physical)
        {
            if (physical == null)
                throw new ArgumentNullException(nameof(physical));

            // PrepareSource runs before anything reads the physical model. The non-structural
            // result is read once, here, and attached to the output only at the very end.
            PrepareSource(physical);
            var nonStructural = _nonStructural;

            // Source GUID per Revit element, used to report elements that do not reach the model.
            var memberGuidsByRevitId = physical.LinearMembers.Values
                .Where(m => m.RevitElementId > 0)
                .GroupBy(m => m.RevitElementId)
                .ToDictionary(g => g.Key, g => g.First().SourceGuid);
            var plateGuidsByRevitId = physical.PlateElements.Values
                .Where(p => p.RevitElementId > 0)
                .GroupBy(p => p.RevitElementId)
                .ToDictionary(g => g.Key, g => g.First().SourceGuid);

            if (UseLattice)
            {
                // Runs on the physical model before Pass 1, so whatever it changes there is what
                // the node consolidation below sees.
                LastLatticeReport = LevelGridLattice.Apply(physical, GroundSlabSupports, BeamsAtTopOfSteel);
                var lattice = LastLatticeReport;
                Serilog.Log.Information(
                    "Lattice: grid {Angle:F1} deg, {U}x{V} grid lines, {Levels} levels, {Split} member(s) split, " +
                    "{Found} foundation(s), {Hanging} hanging feet, {Seats} stacked seat(s) linked",
                    lattice.AngleDeg, lattice.GridLinesU, lattice.GridLinesV, lattice.Levels,
                    lattice.MembersSplit, lattice.Foundations, lattice.HangingFeet, lattice.StackedSeats);
            }

            bool ifcSource = string.Equals(physical.Metadata?.SourceFormat, "IFC", StringComparison.OrdinalIgnoreCase);
            // Wall bearing is always eligible on IFC sources. Revit sources need
            // ConnectWallBearingForRevit as well.
            bool connectWallBearing = ConnectWallBearing && (ifcSource || ConnectWallBearingForRevit);
            LastWallBearingReport = null;

            // Wall piers are generated on IFC sources when walls are not connected to their bearing directly.
            if (ifcSource && !connectWallBearing)
            {
                // Floor elevation is the mean Y of the floor's vertices, with Y vertical as in the
                // solver settings. Floors with no vertices are skipped, because Average throws on
                // an empty sequence.
                WallPiers.FloorElevationsM = physical.PlateElements.Values
                    .Where(p => string.Equals(p.Category, "Floor", StringComparison.OrdinalIgnoreCase) && p.Vertices.Count > 0)
                    .Select(p => p.Vertices.Average(v => v.Y))
                    .ToList();
                LastWallPierReport = WallPierGenerator.Apply(physical, WallPiers);
                if (LastWallPierReport.AnyPiersCreated)
                {
                    Serilog.Log.Information(
                        "Wall piers: {Created} of {Considered} wall(s) got a vertical pier ({TooSmall} too narrow, {Degenerate} degenerate/not-vertical-enough).",
                        LastWallPierReport.PiersCreated,
                        LastWallPierReport.WallsConsidered,
                        LastWallPierReport.WallsSkippedTooSmall,
                        LastWallPierReport.WallsSkippedDegenerate);
                }
            }

            var skyCiv = new SkyCivModel
            {
                KeepParallelMembers = KeepParallelMembers,
                Settings = new SkyCivSettings
                {
                    Units = "metric",
                    Precision = "fixed",
                    PrecisionValues = 3,
                    EvaluationPoints = 9,
                    VerticalAxis = "Y",
                    SolverTimeout = 600
                }
            };

            Serilog.Log.Information("Transforming PhysicalModel → SkyCivModel (merge tolerance={Tol}mm, snap radius={Snap}mm)",
                25.0, 50.0);

            // The same grid serves node consolidation, plate boundary nodes and the mapping of
            // explicit supports.
            var grid = new SpatialHashGrid(MergeTolerance);
            var repairLog = new GeometryRepairLog();
            LastRepairLog = repairLog;
            var nodeMap = new Dictionary<int, string>(); // skyCivInt → nodeId

            // Passed by ref, so member endpoints and plate boundary vertices draw from one counter
            // of consolidated node ids.
            int nextNodeId = 1;

            // ========== PASS 1: Consolidate member endpoints into unique nodes ==========
            // Each wall/column/beam endpoint is registered in the spatial hash grid.
            // Nodes within the merge tolerance of each other are merged into one.
            int nextMemberNodeId = 1;
            var skyCivNodeIds = new Dictionary<string, (string StartNode, string EndNode)>();

            foreach (var kvp in physical.LinearMembers)
            {
                var member = kvp.Value;
                // Each member reserves two raw ids, used as nodeMap keys. Member k (counting from
                // 0) gets 2k+1 for its start and 2k+2 for its end, so the third member gets 5 and
                // 6. GetOrCreateNode returns the consolidated node id for each point.
                int startId = nextMemberNodeId;
                int endId = startId + 1;
                nextMemberNodeId += 2;

                var sn = GetOrCreateNode(skyCiv, grid, nodeMap, ref nextNodeId, startId, member.StartPoint.X, member.StartPoint.Y, member.StartPoint.Z);
                var en = GetOrCreateNode(skyCiv, grid, nodeMap, ref nextNodeId, endId, member.EndPoint.X, member.EndPoint.Y, member.EndPoint.Z);
                skyCivNodeIds[kvp.Key] = (sn, en);
            }

            Serilog.Log.Information("Pass 1 node consolidation: {RawEndpoints} endpoints → {UniqueNodes} unique nodes",
                physical.LinearMembers.Count * 2, skyCiv.Nodes.Count);

            // ========== PASS 2: Snap member endpoints onto canonical nodes ==========
            // IFC sources use a wider horizontal snap radius than Revit sources.
            var allCanonical = grid.GetAllNodes();
            bool isIfcSource = string.Equals(physical.Metadata?.SourceFormat, "IFC", StringComparison.OrdinalIgnoreCase);
            // IFC sources use a fixed 0.3 m radius whatever SnapRadius is set to.
            double horizSnapRadius = isIfcSource ? 0.3 : SnapRadius;
            var plateBoundaryCanonical = new Dictionary<string, (string StartNode, string EndNode)>();
            var skippedZeroLengthMembers = new List<long>();

            foreach (var kvp in physical.LinearMembers)
            {
                var member = kvp.Value;
                // Pass 2 indexes the Pass 1 map by the same key. Every entry of LinearMembers must
                // have been seen in Pass 1, so the collection must not change between the two
                // loops.
                var (startNodeId, endNodeId) = skyCivNodeIds[kvp.Key];

                string sn = SnapToCanonical(skyCiv, grid, allCanonical, horizSnapRadius, repairLog, startNodeId, member.StartPoint.X, member.StartPoint.Y, member.StartPoint.Z);
                string en = SnapToCanonical(skyCiv, grid, allCanonical, horizSnapRadius, repairLog, endNodeId, member.EndPoint.X, member.EndPoint.Y, member.EndPoint.Z);

                // Degenerate-member guard: skip members whose start and end collapse to the
                // same node, or whose endpoints snap within 1mm of each other (zero-length
                // after snapping). Zero-length members in SkyCiv produce "degenerated into
                // a point" errors and excess DOFs, making it impossible to determine
                // interaction ratios.
                bool nodesIdentical = sn == en;
                bool zeroLength = false;
                if (!nodesIdentical && skyCiv.Nodes.TryGetValue(sn, out var snNode)
                    && skyCiv.Nodes.TryGetValue(en, out var enNode))
                {
                    double dx = snNode.X - enNode.X;
                    double dy = snNode.Y - enNode.Y;
                    double dz = snNode.Z - enNode.Z;
                    // Coordinates are metric, so 0.001 is 1 mm. Example: nodes (0,0,0) and
                    // (0.0006,0,0.0006) are about 0.00085 apart, so the member is skipped even
                    // though the node ids differ.
                    double memberSnapFlipLen = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                    zeroLength = memberSnapFlipLen < 0.001; // < 1mm
                }

                if (nodesIdentical || zeroLength)
                {
                    Serilog.Log.Warning("Member {MemberId} (RevitId={RevitId}): endpoints {Reason} after snap, skipped",
                        kvp.Key, member.RevitElementId,
                        nodesIdentical ? "collapsed to same node" : "closer than 1mm apart despite distinct node IDs");
                    // The Revit id is recorded as is, so elements without one appear as 0 or a
                    // negative value in the list.
                    skippedZeroLengthMembers.Add(member.RevitElementId);
                    continue;
                }

                plateBoundaryCanonical[kvp.Key] = (sn, en);
            }

            if (skippedZeroLengthMembers.Count > 0)
            {
                // Only the first 30 ids are listed. With 45 skipped members the message ends "…
                // (+15 more)".
                string ids = string.Join(", ", skippedZeroLengthMembers.Take(30)) +
                    (skippedZeroLengthMembers.Count > 30 ? $"… (+{skippedZeroLengthMembers.Count - 30} more)" : "");
                DalmeZa.DortaRex.Instance.Warn(
                    $"[AnalyticalGenerator] {skippedZeroLengthMembers.Count} zero-length member(s) skipped " +
                    $"(both endpoints snapped to same node). RevitIds: {ids}");
            }

            // ========== Pass 3: Build SkyCiv members ==========

            // Section remapping: source section IDs → sequential IDs starting at 1.
            var sectionIdRemap = new Dictionary<int, int>();
            int nextSectionId = 1;
            foreach (var kvp in physical.Sections)
                sectionIdRemap[kvp.Key] = nextSectionId++;

            // Material remapping: source material IDs → sequential IDs starting at 1, in declaration order.
            var materialIdRemap = new Dictionary<int, int>();
            // Filled during the plate build and applied once the geometry is final.
            var structuralThicknessByPlateId = new Dictionary<int, double>();
            int nextMaterialId = 1;
            foreach (var kvp in physical.Materials)
                materialIdRemap[kvp.Key] = nextMaterialId++;

            // Member building: look up each member's canonical node IDs from Pass 2.
            // Skip members whose endpoints didn't survive the merge (zero-length or tiny).
            int nextSkyCivMemberId = 1;
            var emittedMemberNodePairs = new HashSet<string>();
            var emittedNodePairRevitIds = new Dictionary<string, long>();
            int duplicateEdgeCollapses = 0;

            foreach (var kvp in physical.LinearMembers)
            {
                var member = kvp.Value;
                if (!plateBoundaryCanonical.TryGetValue(kvp.Key, out var canonical))
                    continue; // already logged in Pass 2

                var (mStart, mEnd) = canonical;
                // The node pair key is order-independent, so A→B and B→A collide. The comparison
                // is ordinal on the strings, not numeric. For nodes "12" and "7" the key is "12_7"
                // whichever end comes first, because '1' sorts before '7'.
                string orderedPair = string.CompareOrdinal(mStart, mEnd) < 0
                    ? $"{mStart}_{mEnd}"
                    : $"{mEnd}_{mStart}";
                // Add runs first, so every pair is recorded even when KeepParallelMembers lets the
                // duplicate through. The alias is written only when both Revit ids are positive.
                // If the first member on a pair had no Revit id, canonicalRevitId stays 0 and no
                // alias is recorded.
                if (!emittedMemberNodePairs.Add(orderedPair) && !KeepParallelMembers)
                {
                    long dupRevitId = member.RevitElementId;
                    emittedNodePairRevitIds.TryGetValue(orderedPair, out long canonicalRevitId);
                    // Skip this duplicate and alias it to the canonical RevitId, so results for the
                    // duplicate map to the geometry that actually represents it in SkyCiv
                    if (dupRevitId > 0 && canonicalRevitId > 0)
                        skyCiv.DuplicateRevitIdToCanonicalRevitId[dupRevitId] = canonicalRevitId;
                    DalmeZa.DortaRex.Instance.Warn(
                        $"[AnalyticalGenerator] Duplicate edge skipped: RevitId={dupRevitId} shares " +
                        $"node pair {orderedPair} with canonical RevitId={canonicalRevitId}");
                    duplicateEdgeCollapses++;
                    continue;
                }

                // Member ids run 1, 2, 3… with no gaps, because skipped and duplicate members
                // never consume an id. Node ids must parse as integers here.
                skyCiv.Members[nextSkyCivMemberId.ToString()] = new SkyCivMember
                {
                    Type = "normal",
                    NodeA = int.Parse(mStart),
                    NodeB = int.Parse(mEnd),
                    SectionId = sectionIdRemap.TryGetValue(member.SectionId, out int remapped) ? remapped : 1,
                    RotationAngle = member.RotationAngle,
                    FixityA = "FFFFFF",
                    FixityB = "FFFFFF"
                };

                if (member.RevitElementId > 0)
                {
                    skyCiv.SkyCivMemberToRevitId[nextSkyCivMemberId] = member.RevitElementId;
                    // Members whose Id starts with "wallpier_" have their Revit id recorded as
                    // synthetic, which keeps them apart from source elements.
                    if (member.Id != null && member.Id.StartsWith("wallpier_", StringComparison.Ordinal))
                        skyCiv.SyntheticRevitIds.Add(member.RevitElementId);
                    // Recorded only for positive Revit ids, and read back as the canonical id when
                    // a later member lands on the same pair.
                    emittedNodePairRevitIds[orderedPair] = member.RevitElementId;
                }

                if (!string.IsNullOrEmpty(member.Category))
                    skyCiv.MemberCategoryMap[nextSkyCivMemberId] = member.Category;
                if (!string.IsNullOrEmpty(member.SourceGuid))
                    skyCiv.MemberSourceGuidMap[nextSkyCivMemberId] = member.SourceGuid;

                skyCiv.MemberMaterialIds[nextSkyCivMemberId] = sectionIdRemap.TryGetValue(member.SectionId, out int memberMatId) ? memberMatId : 1;
                nextSkyCivMemberId++;
            }

            Serilog.Log.Information("Member build complete: {Count} members ({Nodes} nodes), {Dups} duplicate-edge(s) aliased, {Aliases} alias entries recorded",
                skyCiv.Members.Count, skyCiv.Nodes.Count, duplicateEdgeCollapses, skyCiv.DuplicateRevitIdToCanonicalRevitId.Count);

            // ========== Build plates from merged mesh elements ==========
            // Plate boundary nodes are snapped onto existing nodes within the horizontal
            // snap radius, so plates share nodes with the frame and transfer load into it.
            if (physical.PlateElements.Count > 0)
            {
                // Coplanar fragments of one slab (cut where columns pass through) are
                // rejoined into single panels first, so the triangulator receives whole
                // polygons and the slab acts as one element in its plane.
                var merge = CoplanarPlateMerger.Merge(physical.PlateElements);
                // Absorbed fragments go into the same alias map as duplicate members, so their
                // results resolve to the panel that replaced them.
                var plateElements = merge.Plates;
                foreach (var absorbed in merge.AbsorbedRevitIdToCanonical)
                    skyCiv.DuplicateRevitIdToCanonicalRevitId[absorbed.Key] = absorbed.Value;
                if (merge.MergedAwayCount > 0)
                {
                    Serilog.Log.Information(
                        "Plate merge: {In} fragment(s) rejoined into {Out} panel(s) ({Away} absorbed). " +
                        "Absorbed elements report against the panel that replaced them.",
                        merge.InputCount, plateElements.Count, merge.MergedAwayCount);
                }

                skyCiv.Plates = new Dictionary<string, SkyCivPlate>();
                int nextPlateId = 1;
                // Plate boundary raw ids start at 2,000,000. They stay apart from the member
                // endpoint raw ids (1 to 2N) as long as there are fewer than 1,000,000 linear
                // members.
                int nextPlateBoundaryNodeId = 2000000;
                int plateBoundaryRepairs = 0;
                int platesSkippedDegenerate = 0;

                // Iterates the merged panels, not the original plate elements.
                foreach (var kvp in plateElements)
                {
                    var plateElem = kvp.Value;
                    var plateNodes = new List<int>();
                    var usedOnPlate = new HashSet<int>();
                    var seenVertexKeys = new HashSet<string>();

                    foreach (var vertex in plateElem.Vertices)
                    {
                        // Tessellated arcs produce many vertices within millimetres of one
                        // another. A vertex that rounds to one already taken at 1mm resolution
                        // is treated as the same corner, not a separate one.
                        var vertexKey = $"{vertex.X:F3}|{vertex.Y:F3}|{vertex.Z:F3}";
                        if (!seenVertexKeys.Add(vertexKey))
                            continue;

                        // A boundary raw id is consumed for every distinct vertex, including ones
                        // that later snap elsewhere or are dropped.
                        string pbNodeId = GetOrCreateNode(skyCiv, grid, nodeMap, ref nextNodeId, nextPlateBoundaryNodeId++, vertex.X, vertex.Y, vertex.Z);
                        string snapped = SnapToCanonical(skyCiv, grid, allCanonical, horizSnapRadius, repairLog, pbNodeId, vertex.X, vertex.Y, vertex.Z);
                        // Adjacent vertices of a ring can snap onto the same node. When the
                        // snapped node is already used on this plate, the vertex keeps its own
                        // boundary node instead; if that is also taken, the vertex is dropped,
                        // so the ring never gets a zero-length edge.
                        int intId = int.Parse(pbNodeId);
                        int intSnapped = int.Parse(snapped);
                        // Worked example: ring A, B, C where B snaps onto the same node as A. B
                        // then keeps its own boundary node id, and that counts as one repair. The
                        // vertex is dropped only when its own boundary node is already on this
                        // plate as well. So no node ever appears twice in plateNodes.
                        int boundaryNodeId = usedOnPlate.Contains(intSnapped) ? intId : intSnapped;
                        if (!usedOnPlate.Add(boundaryNodeId))
                        {
                            plateBoundaryRepairs++;
                            continue;
                        }

                        if (boundaryNodeId != intSnapped)
                            plateBoundaryRepairs++;
                        plateNodes.Add(boundaryNodeId);
                    }

                    // Fewer than three distinct nodes cannot enclose an area.
                    if (plateNodes.Count < 3)
                    {
                        Serilog.Log.Warning("Plate {PlateId}: only {Count} unique boundary nodes after snapping, skipped",
                            plateElem.Id, plateNodes.Count);
                        platesSkippedDegenerate++;
                        continue;
                    }

                    // Snapping can leave polygons with collinear or duplicated corners that
                    // SkyCiv's triangulator cannot mesh: "Plate is not a well constructed
                    // polygon" (error 140) then kills the entire solve. Drop degenerate plates here.
                    double plateArea = PolygonArea(skyCiv, plateNodes);
                    if (plateArea < MinPlateArea)
                    {
                        Serilog.Log.Warning(
                            "Plate {PlateId}: boundary encloses {Area:F6} m2 (below {Min:F6} m2), " +
                            "collinear or degenerate after snapping, skipped",
                            plateElem.Id, plateArea, MinPlateArea);
                        platesSkippedDegenerate++;
                        continue;
                    }

                    // A plate material missing from the remap falls back to material 1.
                    int matId = materialIdRemap.TryGetValue(plateElem.MaterialId, out int remappedMat) ? remappedMat : 1;

                    skyCiv.Plates[nextPlateId.ToString()] = new SkyCivPlate
                    {
                        Nodes = plateNodes,
                        Thickness = plateElem.Thickness,
                        MaterialId = matId,
                        Type = "shell",
                        CompositeDeck = CompositeDeckOneWay && plateElem.CompositeDeck ? (bool?)true : null
                    };
                    // Recorded whether or not CompositeDeckOneWay is on. The structural thickness
                    // is used when present, else the full thickness.
                    if (plateElem.CompositeDeck)
                        skyCiv.CompositeDeckPlates[nextPlateId] =
                            plateElem.StructuralThickness ?? plateElem.Thickness;

                    // Structural layers: the structural thickness is applied to the plate later,
                    // once the model geometry is final.
                    if (StructuralLayerThickness && plateElem.StructuralThickness is double layer)
                        structuralThicknessByPlateId[nextPlateId] = layer;

                    if (plateElem.RevitElementId > 0)
                        skyCiv.SkyCivPlateToRevitId[nextPlateId] = plateElem.RevitElementId;

                    // MaterialId belongs on every plate, not only those that carry a
                    // name or GUID.
                    skyCiv.PlateMaterialIds[nextPlateId] = matId;

                    if (!string.IsNullOrEmpty(plateElem.Category))
                        skyCiv.PlateCategoryMap[nextPlateId] = plateElem.Category;
                    if (!string.IsNullOrEmpty(plateElem.SourceGuid))
                        skyCiv.PlateSourceGuidMap[nextPlateId] = plateElem.SourceGuid;

                    nextPlateId++;
                }

                Serilog.Log.Information("Plate build complete: {Count} plates", skyCiv.Plates.Count);

                if (plateBoundaryRepairs > 0 || platesSkippedDegenerate > 0)
                {
                    Serilog.Log.Warning(
                        "Plate boundary repair: {Repaired} corner(s) kept unwelded to avoid a pinched ring, " +
                        "{Skipped} plate(s) skipped as degenerate. These would previously have been sent to " +
                        "SkyCiv as untriangulable polygons, failing the entire solve with error 140.",
                        plateBoundaryRepairs, platesSkippedDegenerate);
                }
            }

            // ========== Pass 4: Consolidate materials and sections to allnode.json unit IDs ==========
            var sectionSeqId = new Dictionary<int, int>();
            var unresolvedFallbackSectionIds = new HashSet<int>();

            // Fallback material for sections without a declared material: the first steel
            // material for steel section names, otherwise the first non-steel material.
            int defaultSteelMaterialId = physical.Materials.Values
                .Where(m => string.Equals(m.Class, "steel", StringComparison.OrdinalIgnoreCase))
                .Select(m => materialIdRemap.TryGetValue(m.Id, out int steelId) ? steelId : m.Id)
                .DefaultIfEmpty(1)
                .First();
            int defaultConcreteMaterialId = physical.Materials.Values
                .Where(m => !string.Equals(m.Class, "steel", StringComparison.OrdinalIgnoreCase))
                .Select(m => materialIdRemap.TryGetValue(m.Id, out int otherId) ? otherId : m.Id)
                .DefaultIfEmpty(2)
                .First();

            foreach (var kvp in physical.Sections)
            {
                var sec = kvp.Value;
                // sec.Id is expected to equal the dictionary key used for the remap. If it does
                // not, the raw source id is used unremapped.
                int seqId = sectionIdRemap.TryGetValue(sec.Id, out int sid) ? sid : sec.Id;

                int resolvedMatId = materialIdRemap.TryGetValue(sec.MaterialId, out int remappedMat)
                    ? remappedMat
                    : (IsSteelSectionName(sec.Name) ? defaultSteelMaterialId : defaultConcreteMaterialId);

                // Maps each sequential section id to its resolved material. The member back-fill
                // and the density check below both read it.
                sectionSeqId[seqId] = resolvedMatId;

                // Resolution order: library section first, then a template shape, then a custom
                // section with estimated properties.
                object skyCivSection = TryBuildLibrarySection(sec.Name, resolvedMatId);
                if (skyCivSection != null)
                {
                    string path = "<unknown>";
                    if (skyCivSection is SkyCivLibrarySection libSec && libSec.LoadSection != null)
                        path = string.Join(" → ", libSec.LoadSection);
                    Serilog.Log.Information("Section #{SeqId} '{Name}' → library [{Path}]", seqId, sec.Name, path);
                    skyCiv.Sections[seqId.ToString()] = skyCivSection;
                }
                else
                {
                    var templateSection = TryBuildTemplateSection(sec, resolvedMatId);
                    if (templateSection != null)
                    {
                        string shape = templateSection.Info?.Shape ?? "?";
                        Serilog.Log.Information("Section #{SeqId} '{Name}' → template shape '{Shape}'", seqId, sec.Name, shape);
                        skyCiv.Sections[seqId.ToString()] = templateSection;
                    }
                    else
                    {
                        var (est_area, est_iz, est_iy, est_j) = EstimateSectionPropertiesM2(sec.Name);
                        // An estimated area within 0.00001 m² of 0.0095 identifies the generic
                        // placeholder. Members using such a section are tagged unresolved below.
                        bool isWideFlangeAssumption = Math.Abs(est_area - 0.0095) < 0.00001;
                        if (isWideFlangeAssumption)
                            unresolvedFallbackSectionIds.Add(seqId);
                        Serilog.Log.Information("Section #{SeqId} '{Name}' → custom fallback (A={A:E2}m² Iy={Iy:E2}m⁴){Tag}",
                            seqId, sec.Name, est_area, est_iz, isWideFlangeAssumption ? " [unresolved]" : "");
                        skyCiv.Sections[seqId.ToString()] = new SkyCivCustomSection
                        {
                            Name = sec.Name,
                            MaterialId = resolvedMatId,
                            Area = est_area,
                            Iy = est_iy,
                            Iz = est_iz,
                            J = est_j
                        };
                    }
                }
            }

            StageProbe?.Invoke("members and plates built", skyCiv);

            // Runs before the material back-fill, so the back-fill reads each member's SectionId
            // as it stands after deduplication.
            DeduplicateSections(skyCiv, unresolvedFallbackSectionIds);

            // Back-fill MemberMaterialIds per actual member using resolved section IDs
            foreach (var kvp in skyCiv.Members)
            {
                // Members with a non-numeric key are left out of the back-fill.
                if (int.TryParse(kvp.Key, out int mKey))
                {
                    int memberSectionId = kvp.Value.SectionId;
                    skyCiv.MemberMaterialIds[mKey] = sectionSeqId.TryGetValue(memberSectionId, out int seqMatId)
                        ? seqMatId
                        : 1;
                }
            }

            if (unresolvedFallbackSectionIds.Count > 0)
            {
                foreach (var kvp in skyCiv.Members)
                {
                    if (!int.TryParse(kvp.Key, out int memberStringId)) continue;
                    if (!unresolvedFallbackSectionIds.Contains(kvp.Value.SectionId)) continue;
                    // Only members with a Revit id can be tagged, so the logged count can be lower
                    // than the number of members on placeholder sections.
                    if (!skyCiv.SkyCivMemberToRevitId.TryGetValue(memberStringId, out long unresolvedRevitId)) continue;
                    skyCiv.UnresolvedSectionRevitIds.Add(unresolvedRevitId);
                }
                DalmeZa.DortaRex.Instance.Info(
                    $"[Section] {skyCiv.UnresolvedSectionRevitIds.Count} member(s) tagged UnresolvedSection " +
                    $"(generic placeholder, no geometry data available)");
            }

            // Build SkyCivMaterial objects with the remapped sequential IDs
            foreach (var kvp in physical.Materials)
            {
                var mat = kvp.Value;
                // Class matching is exact and case-sensitive. Any other spelling becomes "other"
                // and takes the fallback properties below.
                string matClass = mat.Class switch
                {
                    "steel" => "steel",
                    "concrete" => "concrete",
                    "wood" => "wood",
                    "aluminium" => "aluminium",
                    "masonry" => "masonry",
                    _ => "other"
                };

                int matId = materialIdRemap.TryGetValue(mat.Id, out int remappedMatId) ? remappedMatId : mat.Id;

                // Flagged when the source marks the density as assumed or gives none, matching the
                // default density chosen below.
                if (mat.DensityAssumed || mat.Density <= 0)
                    skyCiv.DensityAssumedMaterialIds.Add(matId);

                skyCiv.Materials[matId.ToString()] = new SkyCivMaterial
                {
                    Id = matId,
                    Name = mat.Name,
                    Density = mat.Density > 0 ? mat.Density : StructuralMaterialClass.TypicalDensity(mat.Class),
                    ElasticityModulus = mat.Class == "steel" ? 210000 :
                                        mat.Class == "aluminium" ? 70000 :
                                        mat.Class == "concrete" ? 30000 :
                                        mat.Class == "masonry" ? 10000 :
                                        mat.Class == "wood" ? 11000 :
                                        (PlateMaterialFromLayers && mat.Density <= ConcreteWeightLimit) ? 30000 : 210000,
                    PoissonsRatio = mat.Class == "concrete" ? 0.2 :
                                    (PlateMaterialFromLayers && !KnownClasses.Contains(mat.Class) && mat.Density <= ConcreteWeightLimit) ? 0.2 : 0.3,
                    YieldStrength = mat.Class == "steel" ? 355 : mat.Class == "concrete" ? 30 : mat.Class == "wood" ? 24 : (double?)null,
                    UltimateStrength = mat.Class == "steel" ? 510 : mat.Class == "concrete" ? 45 : (double?)null,
                    Class = matClass,
                    MaterialSource = mat.Source ?? (KnownClasses.Contains(mat.Class) ? "model" : "default"),
                    DensitySource = mat.DensitySource ?? ((mat.DensityAssumed || mat.Density <= 0) ? "default" : "model"),
                    DensityBasis = mat.DensityBasis ?? ((mat.DensityAssumed || mat.Density <= 0) ? "assumed (register rule AssumedDensity)" : null),
                    MappedRecordId = mat.MappedRecordId,
                    MappedRecordName = mat.MappedRecordName,
                    MappingConfirmed = mat.MappingConfirmed
                };
            }

            // Per-section diagnostic: verify each section's density resolves correctly.
            var matDensityForSection = new HashSet<(int sectionId, int materialId)>();
            foreach (var kvp in skyCiv.Members)
            {
                if (!int.TryParse(kvp.Key, out int memberKey)) continue;
                int memberSectionId = kvp.Value.SectionId;
                int resolvedSectionMatId = sectionSeqId.TryGetValue(memberSectionId, out int smsm) ? smsm : 1;
                var key = (memberSectionId, resolvedSectionMatId);
                // Each section and material pair is checked once, however many members share it.
                if (!matDensityForSection.Add(key)) continue; // already logged this section+material combo

                bool matExists = skyCiv.Materials.TryGetValue(resolvedSectionMatId.ToString(System.Globalization.CultureInfo.InvariantCulture), out var resolvedMatInfo);
                double dens = matExists ? resolvedMatInfo.Density : 0;
                bool hasProblems = !matExists || dens == 0;

                if (hasProblems)
                {
                    DalmeZa.DortaRex.Instance.Warn(
                        $"[Section-Material] Section #{memberSectionId} → matId={resolvedSectionMatId}: " +
                        (matExists ? $"density={dens:F0} kg/m³ [ZERO DENSITY]" : "material NOT FOUND in model [DENSITY=0 risk]"));
                }
            }

            // "1.0 SW" is the permanent self-weight combination.
            skyCiv.LoadCombinations["1"] = new SkyCivLoadCombination
            {
                Name = "1.0 SW",
                SW1  = 1.0,
            };
            DalmeZa.DortaRex.Instance.Info("[AnalyticalGenerator] Load combination added: '1.0 SW' (SW1 × 1.0)");

            // Map explicit physical supports to SkyCiv nodes using the shared spatial hash grid.
            if (physical.Supports.Count > 0)
            {
                int supportNodeId = 1;
                foreach (var kvp in physical.Supports)
                {
                    var physSup = kvp.Value;
                    // Searches within the grid tolerance horizontally and vertically, then takes
                    // the nearest node by squared distance. A support with no node in range is
                    // dropped, not created.
                    var matchGridNode = grid.Query(physSup.Location.X, physSup.Location.Y, physSup.Location.Z, grid.Tolerance, grid.Tolerance)
                        .OrderBy(n => (n.X - physSup.Location.X) * (n.X - physSup.Location.X) + (n.Y - physSup.Location.Y) * (n.Y - physSup.Location.Y) + (n.Z - physSup.Location.Z) * (n.Z - physSup.Location.Z))
                        .FirstOrDefault();
                    if (matchGridNode != null && nodeMap.TryGetValue(matchGridNode.Id, out string mappedNodeId))
                    {
                        string restraintCode = physSup.RestraintCode;
                        // IFC 'S' (spring) normalized to 'R' (restrained) for structural checking.
                        restraintCode = System.Text.RegularExpressions.Regex.Replace(restraintCode, "S", "R");
                        skyCiv.Supports[supportNodeId.ToString()] = new SkyCivSupport
                        {
                            Node = int.Parse(mappedNodeId),
                            RestraintCode = restraintCode
                        };
                        supportNodeId++;
                    }
                }
                if (skyCiv.Supports.Count > 0)
                {
                    // Supports were empty before this block, so the count here is explicit
                    // supports only and Missed is raw minus mapped.
                    Serilog.Log.Information("Mapped {Count} explicit supports from PhysicalModel ({Raw} physical supports, {Missed} did not snap to a model node)",
                        skyCiv.Supports.Count, physical.Supports.Count, physical.Supports.Count - skyCiv.Supports.Count);
                }
                else
                {
                    Serilog.Log.Warning("Explicit support mapping produced 0 supports ({Raw} physical supports, none snapped to a model node). Falling back to base-level heuristic.",
                        physical.Supports.Count);
                }
            }

            // Heuristic fallback: no supports survived explicit mapping (e.g. Revit source,
            // which carries none). Pin the member-connected nodes at the base level.
            if (skyCiv.Supports.Count == 0)
            {
                // Collect all node IDs that are actually referenced by members
                var memberNodeIds = new HashSet<int>();
                foreach (var kvp in skyCiv.Members)
                {
                    memberNodeIds.Add(kvp.Value.NodeA);
                    memberNodeIds.Add(kvp.Value.NodeB);
                }

                // Find minimum Y among only member-connected nodes (not isolated plate nodes)
                var yValues = new List<double>();
                foreach (var kvp in skyCiv.Nodes)
                    if (memberNodeIds.Contains(int.Parse(kvp.Key))) yValues.Add(kvp.Value.Y);
                yValues.Sort();
                // A lone node far below the frame is geometric debris and mints an
                // empty level at its own elevation. Bearings have to stack into a
                // level, so take the lowest elevation carrying one.
                const int MinNodesPerBase = 3;
                // Worked example: member-connected Y values sorted as [-3.0, 0.0, 0.02, 0.05,
                // 0.08, 3.0]. At i=0 the 0.1 m window holds only -3.0. At i=1 it holds 0.0, 0.02,
                // 0.05 and 0.08, which is 4 nodes (at least 3), so minY = 0.0. If no elevation
                // gathers 3 nodes, minY stays at the lowest value. With no member nodes it stays
                // double.MaxValue and no support is placed.
                double minY = yValues.Count > 0 ? yValues[0] : double.MaxValue;
                for (int i = 0; i < yValues.Count; i++)
                {
                    int atElevation = 0;
                    for (int j = i; j < yValues.Count && yValues[j] - yValues[i] <= 0.1; j++)
                        atElevation++;
                    if (atElevation >= MinNodesPerBase)
                    {
                        minY = yValues[i];
                        break;
                    }
                }
                // The 1e-9 margin keeps floating-point noise from reporting a base-level shift
                // when minY is the lowest node.
                if (yValues.Count > 0 && minY > yValues[0] + 1e-9)
                    Serilog.Log.Information(
                        "Base level taken as Y={MinY:F3}m rather than the lowest node at Y={Lowest:F3}m: " +
                        "the lower elevation carries fewer than {MinNodes} member-connected nodes",
                        minY, yValues[0], MinNodesPerBase);
                int supportId = 1;

                foreach (var kvp in skyCiv.Nodes)
                {
                    // Nodes within 0.1 m of minY get a support. A lone node well below the chosen
                    // base, like -3.0 in the example above, is left without one.
                    if (Math.Abs(kvp.Value.Y - minY) <= 0.1 && memberNodeIds.Contains(int.Parse(kvp.Key)))
                    {
                        // Translations are fixed and rotations are released, which gives the pin
                        // supports the log reports.
                        skyCiv.Supports[supportId.ToString()] = new SkyCivSupport
                        {
                            Node = int.Parse(kvp.Key),
                            RestraintCode = "FFFRRR"
                        };
                        supportId++;
                    }
                }
                Serilog.Log.Information(
                    "Auto-detected {Count} pin supports at base Y={MinY:F3}m (tolerance={Tol}mm, minY from member-connected nodes only)",
                    skyCiv.Supports.Count, minY, 100.0);
                if (skyCiv.Supports.Count == 0)
                    Serilog.Log.Error("CRITICAL: 0 supports after heuristic, model will fail with Error Code 104. " +
                        "minY={MinY:F3}m, total nodes={Nodes}, member-connected nodes={Connected}",
                        minY, skyCiv.Nodes.Count, memberNodeIds.Count);
            }

            // ========== NEW: ColumnAxisProjector ==========
            // Runs once every node is minted and before the later geometry passes below,
            // so their node references are made against the projected axis.
            ApplyAnalyticalSeedPreMerge(physical, skyCiv);

            StageProbe?.Invoke("before column projection", skyCiv);

            var projectionResult = ColumnAxisProjector.Project(skyCiv, 0.3);
            RecordSupports("base + column projection", skyCiv);
            if (projectionResult.EndpointsProjected > 0)
                DalmeZa.DortaRex.Instance.Info(
                    $"ColumnAxisProjector: {projectionResult.ColumnsProcessed} column(s) examined, " +
                    $"{projectionResult.EndpointsProjected} endpoint(s) projected " +
                    $"(max Y-offset {projectionResult.MaxProjectionMm:F1}mm)");

            // Joint-node merge: nodes that should coincide at a joint are merged into one.
            if (DerivedTolerances)
            {
                LastJointMergeReport = JointNodeMerger.Merge(skyCiv, capM: 0.1, repairLog);
                Serilog.Log.Information(
                    "Joint node merge: {Nodes} node(s) merged, {Removed} member(s) removed, " +
                    "{Dups} duplicate member(s) removed",
                    LastJointMergeReport.NodesMerged,
                    LastJointMergeReport.MembersRemoved,
                    LastJointMergeReport.DuplicateMembersRemoved);
                RecordSupports("JointNodeMerger", skyCiv);
            }

            // ========== Post-Generation Geometry Healing ==========
            var healer = new GeometryHealer();
            var healingReport = healer.Heal(skyCiv, HealingTolerances.Default, physical.Metadata.ProjectName);

            // Secondary beam-on-girder seating runs before tee-splitting and T-junction
            // subdivision, on the same geometry the main analysis model uses.
            if (SeatJoistsOnGirders)
            {
                JoistBearingSeater.Seat(skyCiv);
                RecordSupports("JoistBearingSeater", skyCiv);
            }

            if (CrossingBearings)
            {
                CrossingMemberBearing.Join(skyCiv);
                RecordSupports("CrossingMemberBearing", skyCiv);
            }

            // Snapshot taken before the subdivider, so on a lattice model any supports it adds can
            // be stripped again.
            var supportsBeforeJointWork = new HashSet<string>(skyCiv.Supports.Keys);

            // ========== NEW: MemberTjunctionSubdivider ==========
            var subdivResult = MemberTjunctionSubdivider.Subdivide(
                skyCiv,
                axisTolerance: 0.1,
                releaseConnectedProps: TjunctionReleaseConnectedProps);
            
            if (UseLattice) RemoveSupportsAddedSince(skyCiv, supportsBeforeJointWork);
            RecordSupports("MemberTjunctionSubdivider", skyCiv);
            
            if (subdivResult.MembersSplit > 0)
                DalmeZa.DortaRex.Instance.Info(
                    $"[MemberTjunctionSubdivider] {subdivResult.MembersSplit} member(s) split, " +
                    $"{subdivResult.SubMembersCreated} sub-members created, " +
                    $"{subdivResult.NodesSnapped} node(s) snapped to axis");

            // Find the rigid stub ends before the joint-end pin pass, which reads them.
            HashSet<string> jointStubs = RigidJointRegions
                ? JointRegion.FindStubs(skyCiv, 0.1)
                : null;
            LastJointStubs = jointStubs?.Count ?? 0;

            // Snapshot supports before RigidHostMismatchPinner so lattice-primary supports
            // added inside the pinner can be removed after the call.
            var supportsBeforePiner = new HashSet<string>(skyCiv.Supports.Keys);

            int rigidHostMismatchPinned = RigidHostMismatchPinner.Pin(skyCiv, jointStubs);

            // On a lattice model the lattice supports are the sole source of support,
            // so any supports the pinner added are removed again.
            if (UseLattice)
                RemoveSupportsAddedSince(skyCiv, supportsBeforePiner);

            RecordSupports("RigidHostMismatchPinner", skyCiv);
            
            if (rigidHostMismatchPinned > 0)
                DalmeZa.DortaRex.Instance.Info(
                    $"[RigidHostMismatchPinner] {rigidHostMismatchPinned} member end(s) pinned");

            // ========== Wall-to-frame linking ==========
            // Wall plate edge nodes often sit on no member axis; rigid links join the
            // walls to the frame so their edges are held.
            if (LinkWallsToFrame)
            {
                LastWallLinkReport = WallFrameLinker.Link(skyCiv);
                Serilog.Log.Information(
                    "Wall links: {Links} rigid link(s) joining the frame to {Walls} of {Considered} wall(s)",
                    LastWallLinkReport.LinksAdded,
                    LastWallLinkReport.WallsLinked,
                    LastWallLinkReport.WallsConsidered);
            }

            // ========== NEW: PlateEdgeSubdivider ==========
            // Inserts beam-endpoint nodes that lie on plate edges into the plate boundaries,
            // so the frame and the plates share nodes.
            int plateEdgesSubdivided = PlateEdgeSubdivider.Subdivide(skyCiv, 0.15, 0.75);
            RecordSupports("PlateEdgeSubdivider", skyCiv);

            // Puts existing frame nodes onto the top and bottom edges of wall plates.
            if (WallEdgeNodes)
            {
                var wallPlates = skyCiv.PlateCategoryMap
                    .Where(kv => kv.Value == "Wall")
                    .Select(kv => kv.Key)
                    .ToList();
                // Uses the lattice's plan and level tolerances when a lattice ran, otherwise 0.15
                // and SnapRadius.
                int edgeNodesInserted = Core.Geometry.WallEdgeNodes.Insert(
                    skyCiv,
                    wallPlates,
                    LastLatticeReport?.PlanToleranceM ?? 0.15,
                    LastLatticeReport?.LevelToleranceM ?? SnapRadius);
                Serilog.Log.Information(
                    "Wall edge nodes: {Count} existing node(s) inserted into the top and bottom edges of {Walls} wall plate(s)",
                    edgeNodesInserted,
                    wallPlates.Count);
            }

            if (plateEdgesSubdivided > 0)
                DalmeZa.DortaRex.Instance.Info(
                    $"Plate-edge subdivision: inserted {plateEdgesSubdivided} beam-endpoint nodes onto plate boundaries");

            // Computed once: the set of nodes any plate boundary passes through.
            var plateNodeSet = LinkWallsToFrame || PlateAwareProps
                ? new HashSet<int>((skyCiv.Plates ?? new Dictionary<string, SkyCivPlate>()).Values.SelectMany(p => p.Nodes))
                : null;

            // Column feet that bear inside a floor's footprint with no other connection get
            // a support. On a lattice model the lattice machinery owns the supports.
            int plateBearingInserted = UseLattice
                ? 0
                : PlateBearingSupportInserter.Insert(skyCiv, verticalToleranceMetres: 0.75,
                    plateNodes: plateNodeSet);
            RecordSupports("PlateBearingSupportInserter", skyCiv);
            
            if (plateBearingInserted > 0)
                DalmeZa.DortaRex.Instance.Info(
                    $"Plate bearing: inserted {plateBearingInserted} support(s) for a column foot bearing " +
                    "inside a floor's footprint with no other connection");

            // A member end that touches nothing and sits in no plate would leave the
            // stiffness matrix singular; supporting it lets the model converge.
            int deadEndSupportsInserted = UseLattice ? 0
                : DeadEndSupportInserter.Insert(skyCiv, plateNodes: plateNodeSet);
            RecordSupports("DeadEndSupportInserter", skyCiv);
            
            if (deadEndSupportsInserted > 0)
                DalmeZa.DortaRex.Instance.Info(
                    $"Dead ends: inserted {deadEndSupportsInserted} support(s) for a member end touching " +
                    "nothing else and no plate nearby to explain it");

            // ========== Wall pier pruning ==========
            // Placed after the dead-end supports so redundancy is judged on the final support set.
            if (ifcSource && WallPiers.Enabled && WallPiers.PruneRedundant)
            {
                int pierRedundant = WallPierRedundancyPruner.Prune(skyCiv);
                if (pierRedundant > 0)
                    DalmeZa.DortaRex.Instance.Info(
                        $"[WallPierRedundancyPruner] {pierRedundant} wall pier(s) removed: every node " +
                        "they touch stays reachable to a support without them");
            }

            if (!UseLattice)
                IsolatedSubstructureSupportInserter.Reinforce(skyCiv);
            // Records the support state even when the inserter was skipped on a lattice model.
            RecordSupports("IsolatedSubstructureSupportInserter", skyCiv);

            // ========== Wall bearing connection ==========
            // Runs on the completed model, supports included, so what the walls stand on is settled.
            if (connectWallBearing)
            {
                var supportsBeforeWalls = new HashSet<string>(skyCiv.Supports.Keys);
                // On a lattice model, supports this connector adds are removed again right after.
                // Its report still counts them.
                LastWallBearingReport = WallBearingConnector.Connect(skyCiv);
                StageProbe?.Invoke("WallBearingConnector", skyCiv);
                if (UseLattice)
                    RemoveSupportsAddedSince(skyCiv, supportsBeforeWalls);
                var wallBearingReport = LastWallBearingReport;
                DalmeZa.DortaRex.Instance.Info(
                    $"[WallBearingConnector] {wallBearingReport.WallsConsidered} wall(s): " +
                    $"{wallBearingReport.WallsOnFoundation} on the foundation " +
                    $"({wallBearingReport.FoundationSupportsAdded} support(s)), " +
                    $"{wallBearingReport.WallsStacked} stacked on the wall below " +
                    $"({wallBearingReport.NodesMerged} node(s) merged, {wallBearingReport.EdgeNodesInserted} edge node(s) inserted), " +
                    $"{wallBearingReport.WallsOnFloor} on a floor ({wallBearingReport.FloorBearingSupportsAdded} bearing support(s)), " +
                    $"{wallBearingReport.HangingWallsLeftAlone} above ground with nothing below (left alone)");
            }

            // ========== DIAGNOSTIC: Pre-emission geometry health check ==========
            GeometryDiagnostics.Report(skyCiv, healingReport);

            // ========== POST-GENERATION: Detect and Log Connectivity Issues ==========
            // Run DirtyGeometryDetector on the final healed model to detect any residual disconnections
            var detector = new DirtyGeometryDetector();
            var dirtyIssues = detector.DetectIssues(skyCiv);
            
            if (dirtyIssues.Count > 0)
            {
                Serilog.Log.Warning("=== RESIDUAL CONNECTIVITY ISSUES (after healing) ===");
                foreach (var issue in dirtyIssues)
                    Serilog.Log.Warning("  {Issue}", issue);
                Serilog.Log.Warning("Healing reached stage {Stage}; check Revit model for genuine disconnections beyond {MaxMm:F0}mm drift.",
                    healingReport.StageReached, healingReport.MaxMergeDistanceMm);
            }
            else
            {
                Serilog.Log.Information("Connectivity check PASSED, model is fully connected ({Merges} healing merges applied, max {MaxMm:F1}mm)", healingReport.TotalMerges, healingReport.MaxMergeDistanceMm);
            }

            // Done after the diagnostics: the checker names nodes by number, which this
            // rewrite is about to change.
            if (jointStubs != null)
            {
                int rigidified = JointRegion.Rigidify(skyCiv, jointStubs);
                Serilog.Log.Information("Joint regions: {Stubs} stub member(s) kept rigid, {Ends} end(s) made rigid",
                    jointStubs.Count, rigidified);
            }

            if (LastWallLinkReport != null)
                Serilog.Log.Information("Wall links: {Changed} link(s) re-oriented or made ordinary members for the solver",
                    WallFrameLinker.Finalize(skyCiv));

            // ========== Lattice too-narrow plate cleanup ==========
            // Runs after the subdivider and pinner so those passes see the full lattice panel set.
            if (UseLattice && LastLatticeReport != null && !KeepNarrowPlates)
                LevelGridLattice.DropTooNarrowPlates(skyCiv, LastLatticeReport);

            if (StabiliseReleases)
            {
                LastStabilisedEnds = StabiliseReleaseCodes(skyCiv);
                Serilog.Log.Information("Stable releases: {Count} member end(s) keep torsion or are continuous through a splice",
                    LastStabilisedEnds);
            }

            // Steel beam ends framing into columns are pinned in bending.
            if (SimpleSteelBeamEnds)
            {
                // Hold the Revit ids of every member typed exactly "beam" or "column". Members
                // without a Revit id add their id (0 or less) to these sets.
                var steelBeamIds = new HashSet<long>(
                    physical.LinearMembers.Values.Where(m => m.MemberType == "beam").Select(m => m.RevitElementId));
                var columnGridIds = new HashSet<long>(
                    physical.LinearMembers.Values.Where(m => m.MemberType == "column").Select(m => m.RevitElementId));
                int pinnedEnds = PinSteelBeamEnds(skyCiv, steelBeamIds, columnGridIds);

                Serilog.Log.Information("Simple beam ends: {Count} steel beam end(s) pinned in bending", pinnedEnds);
            }

            // ========== NEW: LevelGridLattice FINAL SUPPORT RECONCILE ==========
            // Runs after all later passes so the final model contains only lattice-owned supports.
            if (UseLattice && LastLatticeReport != null)
            {
                LevelGridLattice.RemoveUnsupported(skyCiv, LastLatticeReport,
                    interiorJoints: InteriorPlateJoints);
                StageProbe?.Invoke("LevelGridLattice.RemoveUnsupported", skyCiv);
                Serilog.Log.Information(
                    "Lattice: {Members} member(s) and {Plates} plate(s) reach no support and are left out as not assessed",
                    LastLatticeReport.MembersNotAssessed,
                    LastLatticeReport.PlatesNotAssessed);
            }

            // Thickness is recorded during the plate build but applied only now, after every
            // geometry pass and the lattice plate cleanup.
            if (StructuralLayerThickness)
                Serilog.Log.Information(
                    "Structural layers: {Count} plates take their structural thickness, the rest of the build-up as weight",
                    ApplyStructuralLayerThickness(skyCiv, structuralThicknessByPlateId));

            // ========== NEW: CollinearOverlapResolver ==========
            // Collinear overlapping member ends are re-pointed by a 10mm nudge so they occupy
            // a distinct position from the longer member's nodes.
            {
                int overlapsFixed = CollinearOverlapResolver.Resolve(skyCiv, tol: 0.010);
                if (overlapsFixed > 0)
                    DalmeZa.DortaRex.Instance.Info(
                        $"[CollinearOverlapResolver] {overlapsFixed} overlapping member end(s) re-pointed");
            }
            // Probes the model after the overlap nudge and before the final cleanup.
            StageProbe?.Invoke("CollinearOverlapResolver", skyCiv);

            // Final cleanup, then renumber nodes to keep the stiffness matrix bandwidth small.
            RemoveDegenerateMembers(skyCiv);
            PruneUnreferencedNodes(skyCiv);
            RenumberNodesForBandwidth(skyCiv);
            RecordSupports("final", skyCiv);
            // Runs on the final model, so anything removed by the passes above is reported as
            // unaccounted.
            ReportUnaccounted(skyCiv, memberGuidsByRevitId, plateGuidsByRevitId);

            if (physical.Metadata.SourceFormat == "layout")
                ReportLayoutMembersMergedAway(skyCiv, memberGuidsByRevitId);

            // Spread footings, strip footings and pads take the size the model states.
            if (UseFoundationEvidence && UseLattice && LastLatticeReport != null
                && physical.Foundations.Count > 0)
            {
                // A new list is made, so the model does not share the collection with the physical
                // model.
                skyCiv.Foundations = new List<FoundationElement>(physical.Foundations.Values);

                var footingTrace = new List<string>();
                var liftedFeetMm = new List<double>();
                var liftedFootSupportNodeIds = new List<int>();
                skyCiv.FootingSupports = LevelGridLattice.FootingSupports(
                    skyCiv,
                    physical.Foundations.Values,
                    LastLatticeReport,
                    footingTrace,
                    liftedFeetMm,
                    edgeTolerance: FoundationEdgeTolerance,
                    nodesAboveFooting: liftedFootSupportNodeIds);
                foreach (var line in footingTrace)
                {
                    Serilog.Log.Information("Foundations trace: {Line}", line);
                }
                if (liftedFeetMm.Count > 0)
                {
                    (skyCiv.ModelQualityNotes ??= new List<string>()).Add(
                        CalcNoteFormat.SupportsAboveFootingText(
                            liftedFeetMm.Count,
                            liftedFeetMm.Min(),
                            liftedFeetMm.Max()));
                    skyCiv.SupportsAboveFootingElements = SupportsAboveFootingElements(
                        skyCiv,
                        new HashSet<int>(liftedFootSupportNodeIds));
                }

                // Replaced here. The slab-on-grade step below adds to this set rather than
                // replacing it.
                skyCiv.FoundedSupportNodes = new HashSet<int>(
                    skyCiv.FootingSupports.Values.SelectMany(v => v));

                Serilog.Log.Information(
                    "Foundations: {Founded} of {Supports} supports stand on a source foundation " +
                    "({Count} foundations)",
                    skyCiv.FoundedSupportNodes.Count,
                    skyCiv.Supports.Count,
                    physical.Foundations.Count);

                // A continuous footing bears linearly along its bottom edge, so the walls
                // standing on a strip footing get a line support along it.
                if (StripFootingLineSupports)
                {
                    var strips = Core.Geometry.StripFootingLineSupports.Apply(
                        skyCiv,
                        skyCiv.Foundations,
                        planToleranceM: FoundationEdgeTolerance
                            ? LastLatticeReport.PlanToleranceM
                            : 0d);
                    Serilog.Log.Information(
                        "Strip footings: {Walls} wall(s) held along their bottom edge, {Count} line support(s), {Length:F1} m; {Off} segment(s) leave the footing",
                        strips.WallsWithLineSupports,
                        strips.LineSupportsAdded,
                        strips.LengthM,
                        strips.SegmentsOffFooting);
                }
            }

            // Foundations are reported as not checked, once per element.
            if (ReportFoundationsNotChecked)
            {
                foreach (var f in physical.Foundations.Values)
                {
                    // An element counts as already reported only when kind, Revit id and GUID all
                    // match.
                    bool already = skyCiv.NotAssessed.Any(x =>
                        x.Kind == "foundation" && x.RevitElementId == f.RevitElementId && x.SourceGuid == f.SourceGuid);
                    if (!already)
                        skyCiv.NotAssessed.Add(new NotAssessedElement
                        {
                            RevitElementId = f.RevitElementId,
                            SourceGuid = f.SourceGuid,
                            Kind = "foundation",
                            Reason = "foundation_not_checked"
                        });
                }
            }

            // Needs the option on and a lattice report holding at least one on-grade support.
            if (GroundSlabSupports && LastLatticeReport is { OnGradeSupports: { Count: > 0 } } onGradeReport)
            {
                // Supports standing on the slab on grade count as founded supports.
                var onGradeNodes = skyCiv.Supports.Values
                    .Where(sp => IsOnGradeSupport(skyCiv, sp, onGradeReport))
                    .Select(sp => sp.Node)
                    .ToList();
                (skyCiv.FoundedSupportNodes ??= new HashSet<int>()).UnionWith(onGradeNodes);
                Serilog.Log.Information("Ground slab: {OnGrade} of {Supports} supports bear on a slab on grade",
                    onGradeNodes.Count, skyCiv.Supports.Count);
            }

            // ========== Stair chain ==========
            skyCiv.StairCount = physical.Metadata.StairCount > 0
                ? physical.Metadata.StairCount
                : (int?)null;

            // ========== Finalize report and return ==========
            // Nearest-neighbour measurement over the final node set.
            repairLog.MeasureNearestNeighbours(
                skyCiv.Nodes.Values.Select(n => (n.X, n.Y, n.Z)).ToList(), null);
            Serilog.Log.Information("Geometry repairs: {Repairs}", repairLog.Format());

            // Uses the value read right after PrepareSource.
            if (nonStructural.HasValue)
            {
                skyCiv.NonStructural = nonStructural.Value.Item1;
                skyCiv.LoadBearingNotStatedSourceIds = nonStructural.Value.Item2;
                skyCiv.NonBearingKeptSourceIds = nonStructural.Value.Item3;
                skyCiv.StructuralInfo = nonStructural.Value.Item4;
            }

            Serilog.Log.Information("SkyCivModel ready: {Nodes} nodes, {Members} members, {Plates} plates, {Sections} sections, {Materials} materials",
                skyCiv.Nodes.Count, skyCiv.Members.Count, skyCiv.Plates?.Count ?? 0, skyCiv.Sections.Count, skyCiv.Materials.Count);

            return skyCiv;
        }
    }
}
