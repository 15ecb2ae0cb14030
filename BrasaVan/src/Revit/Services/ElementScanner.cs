using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using DalmeZa;
using BrasaVan.Revit.InfoReaders;
using Autodesk.Revit.DB;
using RevitGfaExtractor = BrasaVan.Revit.Services.RevitGfaExtractor;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// All caches are instance fields and are cleared at the start of each ScanAsync, so answers
    /// from one scan are not carried into the next.
    /// </summary>
    public class ElementScanner
    {
        private readonly Document _doc;
        private readonly IProgress<ScanProgress> _progress;
        /// <summary>
        /// Set by ScanAsync before any collection happens. CollectElements and the processing loop
        /// poll it, so a cancellation stops the scan between elements with an
        /// OperationCanceledException.
        /// </summary>
        private CancellationToken _cancellationToken;
        
        /// <summary>
        /// Categories gathered by CollectElements, combined into one logical OR filter. An element
        /// outside these categories never reaches ExtractElementData. A category added here and not
        /// listed in ReportCategory is labelled with Revit's own category name.
        /// </summary>
        private static readonly BuiltInCategory[] TargetCategories = new[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_Railings,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Ceilings
        };

        /// <summary>
        /// Built lazily by LevelHasCharacterisedExteriorWall; null means it has not yet been built
        /// for this scan.
        /// </summary>
        private HashSet<ElementId> _levelsWithCharacterisedExteriorWall;
        /// <summary>
        /// Guards EnsureEnergyContext so the floor and roof collection and the geometry computation
        /// run only once per scan. ResetPerScanCaches sets it back to false.
        /// </summary>
        private bool _energyContextInitialised;
        /// <summary>
        /// True when at least one floor sits on a level at elevation zero or above. When it is
        /// false, no floor is taken as the ground slab by its level elevation.
        /// </summary>
        private bool _projectHasAnyAboveGradeFloor;
        /// <summary>
        /// Lowest elevation, in feet, among the levels of above-grade floors; 0 when there are
        /// none.
        /// </summary>
        private double _lowestAboveGradeFloorElevationFt;
        /// <summary>
        /// Tolerance in feet for matching a floor's level to the lowest above-grade floor level.
        /// With the lowest level at 0 ft, a floor on a level at 0.4 ft is still the ground slab and
        /// one at 0.6 ft is not.
        /// </summary>
        private const double TOPMOST_LEVEL_TOLERANCE_FT = 0.5;

        // All Floor/RoofBase elements' bounding boxes, computed once per scan
        // instead of re-collecting a FilteredElementCollector per Floor.
        private List<(ElementId Id, BoundingBoxXYZ Box)> _floorAndRoofBboxes;

        // What the geometry says -- which walls are the envelope, which horizontals
        // are footprint cells, and what share of each horizontal's area is thermal
        // envelope. Null when the model has nothing to compute from, or when the
        // computation failed; every read below then declines rather than guessing.
        private RevitGfaGeometry.Outcome _gfaGeometry;

        /// <summary>
        /// Threshold above which ReportUValue logs a warning instead of an info line.
        /// </summary>
        private const double IMPLAUSIBLE_U_VALUE_W_M2K = 10.0;
        /// <summary>
        /// Vertical slack in feet used by CoversAnotherFloor and HasNothingAbove, so floors meeting
        /// at nearly the same height still count as below or above each other.
        /// </summary>
        private const double COPLANAR_TOLERANCE_FT = 0.1;
        // 0.5 m in feet.
        private const double WallAboveGradeMinFt = 1.6404199475065615;

        /// <summary>
        /// Maps an element's built-in category to the label used in reports and in
        /// ElementData.Category. Edge slabs are grouped with floors, and fascias and gutters with
        /// roofs. Architectural columns and any unlisted category keep Revit's category name, and a
        /// missing category gives "Unknown". OpeningAreaM2 and LogVolumeDiagnostics compare against
        /// these exact strings, so renaming a label changes their results.
        /// </summary>
        private static string ReportCategory(Element elem)
        {            
        Category cat = elem.Category;
        if (cat == null)
            return "Unknown";
        // The category id value is cast to the enum. A category that is not built in matches no
        // case and falls to the default.
        BuiltInCategory bic = (BuiltInCategory)cat.Id.Value;
        switch (bic)
        {
            case BuiltInCategory.OST_Floors:
            case BuiltInCategory.OST_EdgeSlab:
                return "Floors";

            case BuiltInCategory.OST_Roofs:
            case BuiltInCategory.OST_Fascia:
            case BuiltInCategory.OST_Gutter:
                return "Roofs";

            case BuiltInCategory.OST_Walls:
                return "Walls";

            case BuiltInCategory.OST_Ceilings:
                return "Ceilings";

            case BuiltInCategory.OST_Doors:
                return "Doors";

            case BuiltInCategory.OST_Windows:
                return "Windows";

            case BuiltInCategory.OST_StructuralColumns:
                return "Structural Columns";

            case BuiltInCategory.OST_StructuralFraming:
                return "Structural Framing";

            case BuiltInCategory.OST_StructuralFoundation:
                return "Structural Foundations";

            case BuiltInCategory.OST_Stairs:
                return "Stairs";

            case BuiltInCategory.OST_Ramps:
                return "Ramps";

            case BuiltInCategory.OST_Railings:
                return "Railings";

            default:
                return cat.Name;
        }
        }

        /// <summary>
        /// Level id to level name, filled by GetLevelName.
        /// </summary>
        private Dictionary<ElementId, string> _levelCache = new Dictionary<ElementId, string>();
        // Keyed by element id. Assessed once: it walks the footprint and reads a
        // wall type for every wall it is asked about.
        private Dictionary<ElementId, WallEnvelopeAssessment> _wallAssessments =
            new Dictionary<ElementId, WallEnvelopeAssessment>();
        // Keyed by wall type id: the question only ever depends on the type, so
        // every instance of a type shares one answer.
        private Dictionary<ElementId, bool> _wallTypeHasU = new Dictionary<ElementId, bool>();
        /// <summary>
        /// Element id value to combined capacity ratio. BuildCapacityRatioLookup replaces the whole
        /// dictionary at the start of each processing pass.
        /// </summary>
        private Dictionary<long, double> _capacityRatioByElementId = new Dictionary<long, double>();
        /// <summary>
        /// Element id value to sizing mode and exclusion. An entry exists only for ids that also
        /// have a ratio and a non-empty governing mode.
        /// </summary>
        private Dictionary<long, CapacitySizing> _capacitySizingByElementId = new Dictionary<long, CapacitySizing>();
        /// <summary>
        /// Level id to footprint loop. A null footprint is cached too, so a level without one is
        /// not asked again.
        /// </summary>
        private Dictionary<ElementId, CurveLoop> _levelFootprintCache = new Dictionary<ElementId, CurveLoop>();

        /// <summary>
        /// Result of ComputeWallAssessment, cached per wall in _wallAssessments and read both for
        /// surface classification and for the wall fields on ElementData.
        /// </summary>
        private sealed class WallEnvelopeAssessment
        {
            /// <summary>
            /// True only when the wall counts as thermal envelope. Every early return in
            /// ComputeWallAssessment leaves it false unless that return sets it.
            /// </summary>
            public bool IsEnvelope;
            /// <summary>
            /// The wall type's function as text; null when the type cannot be read.
            /// </summary>
            public string Function;
            /// <summary>
            /// Set only when the footprint test ran. Null means the shell, the type, the accessory
            /// rule or the level decided first.
            /// </summary>
            public bool? OnFootprintBoundary;
            /// <summary>
            /// True when the accessory rule kept an exterior wall out of the envelope.
            /// </summary>
            public bool IsAccessory;
        }
        
        /// <summary>
        /// A null document is rejected. Progress is optional, and every report is skipped when it
        /// is absent.
        /// </summary>
        public ElementScanner(Document doc, IProgress<ScanProgress> progress = null)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
            _progress = progress;
        }

        /// <summary>
        /// Runs one full scan and returns one ElementData per kept element. Elements with no volume
        /// or no material, excluded hardscape, and doors without material quantities are absent.
        /// Awaiting a completed task continues synchronously, so the whole scan runs on the calling
        /// thread.
        /// </summary>
        public async Task<List<ElementData>> ScanAsync(CancellationToken cancellationToken = default)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The parameter map store and the per-scan caches are cleared before anything is read,
            // so answers from an earlier scan, or from the document before an edit, are not
            // reused.
            BrasaVan.Core.Caching.ParametersMapStore.Reset();
            ResetPerScanCaches();
            
            // Stored before CollectElements runs, because that method reads the field and not the
            // argument.
            _cancellationToken = cancellationToken;
            
            cancellationToken.ThrowIfCancellationRequested();
            await Task.CompletedTask;
            List<Element> elements = CollectElements();
            // Progress is 0.2 after collection, rises from 0.2 to 0.8 during processing, and
            // reaches 1.0 at the end.
            ReportProgress(0.2, $"Collected {elements.Count:N0} elements");

            // Elements are processed one at a time: a floor is judged against
            // the bounding boxes of the others, and the Revit API is not
            // thread-safe.
            List<ElementData> results = ProcessElementsSingleThreaded(elements);

            sw.Stop();
            ReportProgress(1.0, $"Scan complete: {results.Count:N0} elements in {sw.ElapsedMilliseconds}ms");
            BrasaVan.Core.Caching.ParametersMapStore.LogTelemetry(nameof(ElementScanner) + ".ScanAsync");

            // Per-category and per-material totals in the log, so a regression in
            // volume extraction (double counting, a filter going wrong) is visible.
            LogVolumeDiagnostics(results);
            // Runs after the volume diagnostics. Both only write to the log and leave the results
            // unchanged.
            LogQuantityPlausibility(results);

            return results;
        }

        /// <summary>
        /// The capacity lookups are not cleared here, because BuildCapacityRatioLookup replaces
        /// them at the start of each pass. Setting _energyContextInitialised to false makes the
        /// next EnsureEnergyContext call rebuild the bounding boxes and geometry from the
        /// document's current state.
        /// </summary>
        private void ResetPerScanCaches()
        {
            _levelCache.Clear();
            _wallAssessments.Clear();
            _wallTypeHasU.Clear();
            _levelsWithCharacterisedExteriorWall = null;
            _levelFootprintCache.Clear();
            _loggedUValueTypes.Clear();
            _floorAndRoofBboxes = null;
            _gfaGeometry = null;
            _energyContextInitialised = false;
        }

        /// <summary>
        /// Logs volume totals by category, each floor and roof with its roof layers, walls by type
        /// and level with how they were classified, the fifteen largest structural framing and
        /// column volumes, totals by material class, and the grand total. All volumes are in cubic
        /// metres, as stored on ElementData.
        /// </summary>
        private void LogVolumeDiagnostics(List<ElementData> results)
        {
            // This doesn't change any value, only surfaces them.
            var byCategory = results
                .GroupBy(r => r.Category ?? "(none)")
                .OrderByDescending(g => g.Sum(r => r.Volume));

            foreach (var group in byCategory)
            {
                double total = group.Sum(r => r.Volume);
                DortaRex.Instance.Info($"[ElementScanner] Volume by category: '{group.Key}' - {group.Count()} element(s), {total:N2} m^3 total");
            }

            foreach (var floor in results.Where(r => string.Equals(r.Category, "Floors", StringComparison.OrdinalIgnoreCase)))
            {
                DortaRex.Instance.Info(
                    $"[ElementScanner] Floor volume: {floor.ElementId} '{floor.FamilyTypeName ?? floor.FamilyName}' " +
                    $"contributes {floor.Volume:N2} m^3 (area {floor.AreaM2:N2} m^2)");
            }

            foreach (var roof in results.Where(r => string.Equals(r.Category, "Roofs", StringComparison.OrdinalIgnoreCase)))
            {
                DortaRex.Instance.Info(
                    $"[ElementScanner] Roof volume: {roof.ElementId} '{roof.FamilyTypeName ?? roof.FamilyName}' " +
                    $"({roof.MaterialClass ?? "?"}) contributes {roof.Volume:N2} m^3 (area {roof.AreaM2:N2} m^2)");
                if (roof.Layers != null && roof.Layers.Count > 0)
                {
                    foreach (var layer in roof.Layers)
                    {
                        DortaRex.Instance.Info(
                            $"[ElementScanner] Roof {roof.ElementId} layer: '{layer.MaterialName}' " +
                            $"({layer.MaterialClass}), {layer.ThicknessM * 1000.0:N0} mm, {layer.VolumeM3:N3} m^3, " +
                            $"structural={layer.IsStructural}");
                    }
                }
                else
                {
                    DortaRex.Instance.Warn(
                        $"[ElementScanner] Roof {roof.ElementId}: Layers is empty, no per-layer breakdown exists, " +
                        $"downstream cost/carbon can only see the single MaterialClass='{roof.MaterialClass}' above.");
                }
            }

            // Walls grouped by type and level, with how each group was classified.
            var walls = results.Where(r =>
                string.Equals(r.Category, "Walls", StringComparison.OrdinalIgnoreCase)).ToList();
            // Walls with the same type name on different levels form separate groups. A missing
            // type name falls back to the family name, then to "Unknown".
            var wallsByType = walls.GroupBy(r => (r.FamilyTypeName ?? r.FamilyName ?? "Unknown", r.Level))
                .OrderByDescending(g => g.Count());
            foreach (var group in wallsByType)
            {
                double totalArea = group.Sum(r => r.AreaM2 ?? 0.0);
                // The guard never triggers in practice, because a group produced by GroupBy always
                // holds at least one element.
                double avgAreaM2 = group.Count() > 0 ? totalArea / group.Count() : 0.0;
                double totalVolume = group.Sum(r => r.Volume);
                string surfaceBreakdown = string.Join(
                    ", ",
                    group.GroupBy(r => r.SurfaceType ?? "(none)")
                         .OrderByDescending(g => g.Count())
                         .Select(g => $"{g.Key}={g.Count()}"));
                string phaseBreakdown = string.Join(
                    ", ",
                    group.GroupBy(r => r.Phase ?? "(none)")
                         .OrderByDescending(g => g.Count())
                         .Select(g => $"{g.Key}={g.Count()}"));
                double totalLengthM = group.Sum(r => r.LengthM ?? 0.0);
                string functionBreakdown = string.Join(
                    ", ",
                    group.GroupBy(r => r.WallFunction ?? "(unreadable)")
                         .OrderByDescending(g => g.Count())
                         .Select(g => $"{g.Key}={g.Count()} ({g.Sum(r => r.AreaM2 ?? 0.0):N2} m^2)"));
                // "not tested" counts walls whose footprint test never ran, because the shell, the
                // type function, the accessory rule or the level decided first.
                string footprintBreakdown = string.Join(
                    ", ",
                    group.GroupBy(r => r.WallOnFootprintBoundary.HasValue
                             ? (r.WallOnFootprintBoundary.Value ? "on" : "off")
                             : "not tested")
                         .OrderByDescending(g => g.Count())
                         .Select(g => $"{g.Key}={g.Count()}"));
                // Counts only walls the accessory rule left out; a null or false WallIsAccessory
                // is not counted.
                int left = group.Count(r => r.WallIsAccessory == true);
                DortaRex.Instance.Info(
                    $"[ElementScanner] Wall type '{group.Key.Item1}' on level '{group.Key.Item2}': " +
                    $"{group.Count()} element(s), {totalArea:N2} m^2 total ({avgAreaM2:N3} m^2 avg), " +
                    $"{totalVolume:N2} m^3 total, {totalLengthM:N2} m centerline length total, " +
                    $"surface type: {surfaceBreakdown}, phase: {phaseBreakdown}, " +
                    $"function: {functionBreakdown}, on footprint boundary: {footprintBreakdown}, " +
                    $"left out as accessory (exterior, no heat-transfer coefficient, " +
                    $"level has walls that do): {left}");
            }

            // The largest structural members by volume, so a single implausible
            // member volume can be traced even when the totals look plausible.
            string[] structuralCategories = { "Structural Framing", "Structural Columns" };
            foreach (var structCategory in structuralCategories)
            {
                // Takes the top 15 per category by volume. Ties keep their input order, because
                // OrderByDescending is a stable sort.
                var worst = results
                    .Where(r => string.Equals(r.Category, structCategory, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.Volume)
                    .Take(15);
                foreach (var member in worst)
                {
                    DortaRex.Instance.Info(
                        $"[ElementScanner] {structCategory} volume: {member.ElementId} " +
                        $"'{member.FamilyTypeName ?? member.FamilyName}' ({member.MaterialClass ?? "?"}) " +
                        $"contributes {member.Volume:N3} m^3");
                }
            }

            var byMaterialClass = results.GroupBy(r => r.MaterialClass ?? "(none)").OrderByDescending(g => g.Sum(r => r.Volume));
            foreach (var group in byMaterialClass)
            {
                double total = group.Sum(r => r.Volume);
                DortaRex.Instance.Info($"[ElementScanner] Volume by material class: '{group.Key}' - {group.Count()} element(s), {total:N2} m^3 total");
            }

            double grandTotal = results.Sum(r => r.Volume);
            DortaRex.Instance.Info($"[ElementScanner] Volume total: {results.Count} element(s), {grandTotal:N2} m^3");
        }

        /// <summary>
        /// Collects instances, not types, in TargetCategories. Elements without a category and
        /// those IsValidElement rejects are dropped, and cancellation is checked for each element.
        /// </summary>
        private List<Element> CollectElements()
        {
            // Pre-allocate a reasonable capacity
            List<Element> elements = new List<Element>(5000);
            
            // Apply category filter first
            LogicalOrFilter categoryFilter = new LogicalOrFilter(
                TargetCategories.Select(cat => (ElementFilter)new ElementCategoryFilter(cat)).ToList()
            );
            
            FilteredElementCollector collector = new FilteredElementCollector(_doc)
                .WherePasses(categoryFilter)
                .WhereElementIsNotElementType();

            foreach (Element elem in collector)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                
                if (elem.Category == null) continue;
                
                // Quick filter by category name
                if (!IsValidElement(elem)) continue;
                
                elements.Add(elem);
            }

            return elements;
        }

        /// <summary>
        /// Builds the capacity lookup and starts the material breakdown before the loop, so every
        /// ElementData can take its capacity ratio and be recorded. A failure on one element is
        /// logged and that element is skipped. The cancellation check sits outside the try, so it
        /// ends the whole scan.
        /// </summary>
        private List<ElementData> ProcessElementsSingleThreaded(List<Element> elements)
        {
            BuildCapacityRatioLookup();
            MaterialBreakdownCollector.Begin();
            List<ElementData> results = new List<ElementData>(elements.Count);
            int processed = 0;
            int totalCount = elements.Count;

            // Single-threaded to avoid API conflicts
            foreach (Element elem in elements)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                
                try
                {
                    ElementData elementData = ExtractElementData(elem);
                    if (elementData != null)
                    {
                        results.Add(elementData);
                    }
                    
                    // Only elements that did not throw are counted, and progress is reported every
                    // 100 of them. With 1,000 elements, the 500th reports 0.2 + 0.5 × 0.6 = 0.5.
                    processed++;
                    if (processed % 100 == 0)
                    {
                        double progress = 0.2 + (processed / (double)totalCount * 0.6);
                        ReportProgress(progress, $"Processing: {processed:N0}/{totalCount:N0}");
                    }
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Warn($"[ElementScanner] Error processing element {elem.Id}: {ex.Message}");
                }
            }

            return results;
        }

        /// <summary>
        /// Builds one ElementData, or returns null to leave the element out. Hardscape exclusion
        /// and the volume and material checks come first, so later lookups are not spent on
        /// elements that will be dropped. Doors are handled after the record is built, and their
        /// volume and material are overwritten from their material quantities.
        /// </summary>
        private ElementData ExtractElementData(Element elem)
        {
            // A floor judged to be exterior hardscape is dropped, unless its bounding box lies on
            // top of another floor; then it stays in the scan.
            if (elem is Floor floorForOtherHardscape
                && RevitGfaExtractor.IsExteriorHardscape(floorForOtherHardscape, _doc, out string exclusionReason)
                && !CoversAnotherFloor(floorForOtherHardscape))
            {
                DortaRex.Instance.Info($"[ElementScanner] Floor {elem.Id}: '{elem.Name}' EXCLUDED from scan ({exclusionReason})");
                return null;
            }

            double volumeFeet3 = GetElementVolume(elem, out string volumeSource);
            // Zero or negative volume drops the element. This includes a volume parameter that is
            // present but holds zero.
            if (volumeFeet3 <= 0) return null;

            var (material, materialName, materialId, materialDensity) = GetPrimaryMaterial(elem);
            // GetPrimaryMaterial returns -1 only when it found no material at all.
            if (materialId == -1) return null;

            string levelName = this.GetLevelName(elem);
            long elementIdValue = 0;
#pragma warning disable CS0618
            elementIdValue = elem.Id.Value;
#pragma warning restore CS0618

            double? areaM2 = GetAreaM2(elem);
            double? thicknessM = GetThicknessM(elem);
            double? lengthM = GetLengthM(elem);
            string surfaceType = GetSurfaceType(elem);
            // Orientation is looked up only for elements that have a surface type.
            string orientation = surfaceType != null ? GetOrientation(elem) : null;
            double? uValueOverride = GetUValueOverride(elem);
            // Share of the element's area that is thermal envelope, where the
            // geometry knows it; only a partial share is recorded.
            double? envelopeAreaM2 = null;
            if (areaM2.HasValue)
            {
                double? share = null;
                // Only floors get a geometry share for the roof and slab types. A RoofBase classed
                // as roof gets no share and keeps its full area.
                if ((surfaceType == "roof" || surfaceType == "ground_slab" || surfaceType == "exposed_floor")
                    && elem is Floor geometryFloor)
                {
                    share = FloorEnvelopeShare(geometryFloor, surfaceType);
                }
                else if (surfaceType == "exterior_wall" && elem is Wall geometryWall)
                {
                    share = WallOutsideShare(geometryWall);
                }
                // For example, an area of 100 m^2 with a share of 0.4 records 40 m^2. A share of
                // 1.0 or more, or no share at all, leaves EnvelopeAreaM2 null.
                if (share.HasValue && share.Value < 1.0)
                    envelopeAreaM2 = areaM2.Value * share.Value;
            }
            var (familyName, familyTypeName) = GetFamilyInfo(elem);
            string instanceMaterialName = GetInstanceMaterialName(elem);

            // Area is 0 when unknown while AreaM2 stays null, so readers can tell the two cases
            // apart. Volume is converted from cubic feet to cubic metres. Phase falls back to
            // "Existing" when the created phase id resolves to no element.
            ElementData elementData = new ElementData
            {
                StatedStrengthMpa = StructuralStrength.ConcreteMpa(material),
                ElementId = elementIdValue,
                UniqueId = elem.UniqueId,
                Category = ReportCategory(elem),
                FamilyName = familyName,
                FamilyTypeName = familyTypeName,
                Level = levelName,
                Volume = UnitUtils.ConvertFromInternalUnits(volumeFeet3, UnitTypeId.CubicMeters),
                VolumeSource = volumeSource,
                BoundingBoxVolumeM3 = BoundingBoxVolumeM3(elem),
                Area = areaM2 ?? 0.0,
                AreaM2 = areaM2,
                ThicknessM = thicknessM,
                LengthM = lengthM,
                SurfaceType = surfaceType,
                Orientation = orientation,
                UValueOverride = uValueOverride,
                EnvelopeAreaM2 = envelopeAreaM2,
                MaterialClass = material.MaterialClass,
                MaterialName = materialName,
                MaterialId = materialId,
                MaterialDensity = materialDensity,
                InstanceMaterialName = instanceMaterialName,
                Phase = _doc.GetElement(elem.CreatedPhaseId)?.Name ?? "Existing"
            };

            // AssessWall is cached, so this reuses the answer GetSurfaceType already computed for
            // the same wall.
            if (elem is Wall wallEnvelopeCheck)
            {
                var assessment = AssessWall(wallEnvelopeCheck);
                elementData.WallFunction = assessment.Function;
                elementData.WallOnFootprintBoundary = assessment.OnFootprintBoundary;
                elementData.WallIsAccessory = assessment.IsAccessory;
            }

            // Per-layer breakdown: host elements (walls, floors, roofs, ceilings)
            // by their layers over the element's area, everything else by its
            // materials.
            if (elem is Wall || elem is Floor || elem is RoofBase || elem is Ceiling)
            {
                // A missing area is passed to the layer extractor as 0.
                double geometryArea = areaM2 ?? 0.0;
                var geometryLayers = CompoundLayerExtractor.Extract(elem, geometryArea);
                if (geometryLayers != null && geometryLayers.Count > 0)
                    elementData.Layers = geometryLayers;
            }
            else
            {
                var muLayers = CompoundLayerExtractor.ExtractMultiMaterial(elem);
                if (muLayers != null && muLayers.Count > 0)
                    elementData.Layers = muLayers;
            }

            // Doors are costed from their material quantities; a door without
            // any is left out of the scan.
            if (elem.Category != null &&
                elem.Category.Id.IdValue() == (long)BuiltInCategory.OST_Doors)
            {
                // For doors, the total volume becomes the sum of the material quantities and the
                // primary material is the one with the largest volume. Layers are kept only when
                // there are two or more. For example, 0.03 m^3 of timber and 0.01 m^3 of glass
                // give 0.04 m^3, with timber as primary.
                var quantityLayers = CompoundLayerExtractor.ExtractMaterialQuantities(elem);
                if (quantityLayers.Count == 0)
                    return null;
                elementData.Volume = quantityLayers.Sum(q => q.VolumeM3);
                var primary = quantityLayers
                    .OrderByDescending(q => q.VolumeM3)
                    .First();
                elementData.MaterialName = primary.MaterialName;
                elementData.MaterialClass = primary.MaterialClass;
                elementData.MaterialId = primary.MaterialId;
                elementData.MaterialDensity = primary.DensityKgM3;
                elementData.Layers = quantityLayers.Count > 1 ? quantityLayers : null;
            }

            PopulateCapacityRatioFromSTR(elementData, elementIdValue);

            MaterialBreakdownCollector.Record(elem, elementData);
            return elementData;
        }

        /// <summary>
        /// Fills the capacity lookups from the analysis session cache for this document's path.
        /// Member results are read before plate results, and only the first reliable result for
        /// each element id is kept, so a member result wins over a plate result with the same id.
        /// If an exception is thrown, the entries gathered so far are still installed.
        /// </summary>
        private void BuildCapacityRatioLookup()
        {
            Dictionary<long, double> lookup = new Dictionary<long, double>();
            Dictionary<long, CapacitySizing> sizingLookup = new Dictionary<long, CapacitySizing>();
            try
            {
                BrasaVan.StructuralAnalysis.Core.Session.AnalysisSessionCache cache =
                    BrasaVan.StructuralAnalysis.Core.Session.AnalysisSessionCache.ForDocument(_doc.PathName);
                if (cache?.CapacityResults != null)
                {
                    foreach (BrasaVan.StructuralAnalysis.Core.Models.MemberCapacityResult result in cache.CapacityResults.Values)
                    {
                        // Only members whose analysis is reliable contribute.
                        if (result == null || !result.IsReliable()) continue;
                        if (!lookup.ContainsKey(result.RevitElementId))
                        {
                            lookup[result.RevitElementId] = result.CombinedRatio;
                            if (!string.IsNullOrEmpty(result.GoverningMode))
                                sizingLookup[result.RevitElementId] = ToSizing(result.GoverningMode, result.SizingExcluded);
                        }
                    }
                }

                // Plates (slabs/walls) are keyed by Revit element id with the same
                // GoverningMode and SizingExcluded semantics as members.
                if (cache?.PlateCapacityResults != null)
                {
                    foreach (BrasaVan.StructuralAnalysis.Core.Models.PlateCapacityResult result in cache.PlateCapacityResults.Values)
                    {
                        if (result == null || !result.IsReliable()) continue;
                        if (!lookup.ContainsKey(result.RevitElementId))
                        {
                            lookup[result.RevitElementId] = result.CombinedRatio;
                            if (!string.IsNullOrEmpty(result.GoverningMode))
                                sizingLookup[result.RevitElementId] = ToSizing(result.GoverningMode, result.SizingExcluded);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ElementScanner] Error building capacity ratio lookup: " + ex.Message);
            }
            _capacityRatioByElementId = lookup;
            _capacitySizingByElementId = sizingLookup;
        }

        private static CapacitySizing ToSizing(string mode, string excluded)
            => new CapacitySizing { Mode = mode, Excluded = excluded };

        /// <summary>
        /// Sizing is attached only together with a ratio, never on its own.
        /// </summary>
        private void PopulateCapacityRatioFromSTR(ElementData elementData, long revitElementId)
        {
            // Elements without a reliable result are absent from the lookup, so
            // CapacityRatio stays null for them.
            if (_capacityRatioByElementId.TryGetValue(revitElementId, out double r))
            {
                elementData.CapacityRatio = r;
                if (_capacitySizingByElementId.TryGetValue(revitElementId, out CapacitySizing s))
                    elementData.CapacitySizing = s;
            }
        }

        /// <summary>
        /// Doors and windows with a readable width and height use width × height. Other elements,
        /// and openings without those values, use DimensionExtractor, where a result of 0 or less
        /// becomes null.
        /// </summary>
        private double? GetAreaM2(Element elem)
        {
            // Doors and windows take their area from width and height.
            double? opening = OpeningAreaM2(elem);
            if (opening != null) return opening;
            double areaM2 = DimensionExtractor.ExtractAreaM2(elem);
            return areaM2 > 0 ? areaM2 : (double?)null;
        }

        // Width and height parameters of doors and windows, read from the
        // instance first and then from its type.
        private static readonly BuiltInParameter[] WidthParams =
        {
            BuiltInParameter.GENERIC_WIDTH,
            BuiltInParameter.FAMILY_WIDTH_PARAM,
            BuiltInParameter.DOOR_WIDTH,
            BuiltInParameter.WINDOW_WIDTH
        };
        private static readonly BuiltInParameter[] HeightParams =
        {
            BuiltInParameter.GENERIC_HEIGHT,
            BuiltInParameter.FAMILY_HEIGHT_PARAM,
            BuiltInParameter.DOOR_HEIGHT,
            BuiltInParameter.WINDOW_HEIGHT
        };

        // Returns null when width/height can't be read, letting the caller fall
        // back to the generic DimensionExtractor path instead of reporting 0.
        private static double? OpeningAreaM2(Element elem)
        {
            string category = ReportCategory(elem);
            if (category != "Doors" && category != "Windows")
                return null;

            // For example, a width of 0.9 m and a height of 2.1 m give 1.89 m^2.
            double width = FirstLength(elem, WidthParams);
            double height = FirstLength(elem, HeightParams);
            return width > 0 && height > 0 ? width * height : (double?)null;
        }

        /// <summary>
        /// Returns, in metres, the first positive double among the candidate parameters, or 0 when
        /// none qualifies. Every candidate is checked on the instance before any is checked on its
        /// type.
        /// </summary>
        private static double FirstLength(Element elem, BuiltInParameter[] candidates)
        {
            Element elementType = elem.Document.GetElement(elem.GetTypeId());
            Element[] sources = { elem, elementType };
            foreach (var source in sources)
            {
                if (source == null) continue;
                foreach (var bip in candidates)
                {
                    var param = source.get_Parameter(bip);
                    if (param != null && param.HasValue && param.StorageType == StorageType.Double && param.AsDouble() > 0)
                        return UnitUtils.ConvertFromInternalUnits(param.AsDouble(), UnitTypeId.Meters);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the thickness parameter that matches the element kind. Other kinds, a missing or
        /// non-positive value, and any exception all give null.
        /// </summary>
        private double? GetThicknessM(Element elem)
        {
            // The type's own width/thickness parameter, converted from feet.
            try
            {
                BuiltInParameter bip;
                if (elem is Wall) bip = BuiltInParameter.WALL_ATTR_WIDTH_PARAM;
                else if (elem is Floor) bip = BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM;
                else if (elem is RoofBase) bip = BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM;
                else return null;

                var param = elem.get_Parameter(bip);
                if (param == null || !param.HasValue) return null;

                double thicknessM = UnitUtils.ConvertFromInternalUnits(param.AsDouble(), UnitTypeId.Meters);
                return thicknessM > 0.0 ? thicknessM : (double?)null;
            }
            catch
            {
                return null;
            }
        }

        private double? GetLengthM(Element elem)
        {
            // A wall's length is read from its LocationCurve directly; other
            // elements go through DimensionExtractor.
            try
            {
                if (elem is Wall wall)
                {
                    if (!(wall.Location is LocationCurve locationCurve))
                        return null;
                    // The location curve's length in feet, converted to metres; for an arc this is
                    // the length along the arc.
                    double lengthM = UnitUtils.ConvertFromInternalUnits(locationCurve.Curve.Length, UnitTypeId.Meters);
                    return lengthM > 0.0 ? lengthM : (double?)null;
                }

                double geometryLengthM = DimensionExtractor.ExtractLengthM(elem);
                return geometryLengthM > 0.0 ? geometryLengthM : (double?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Classifies an element's thermal surface. Walls go by AssessWall; floors by the geometry,
        /// then by level and openness to the sky. Roofs are always "roof" and curtain wall panels
        /// "exterior_wall". Windows and doors go by the shell, or else by their host wall. Null
        /// means the element is not an envelope surface.
        /// </summary>
        private string GetSurfaceType(Element elem)
        {
            if (elem is Wall wall)
                return IsWallExteriorAndOnPerimeter(wall) ? "exterior_wall" : "interior";

            if (elem is Floor floor)
            {
                EnsureEnergyContext();
                Level floorLevel = _doc.GetElement(floor.LevelId) as Level;
                // Uses the floor's level elevation, not the floor's own height. A floor without a
                // level counts as being at 0.
                double elevationAboveGround = floorLevel?.Elevation ?? 0.0;

                // Floors below grade are not classified.
                if (elevationAboveGround < 0.0) return null;
                // The geometry decides first where it has a result for this floor.
                BrasaVan.Core.Services.GfaCoverage.FloorResult cell = FloorCellResult(floor);
                if (cell != null)
                {
                    // For example, ground 30 m^2 and exposed 10 m^2 give ground_slab, and ground 0
                    // with exposed 5 gives exposed_floor. With neither but roof 12, the floor is a
                    // roof. With all three at zero it gets null, and the level tests below are not
                    // tried.
                    bool horizontal = cell.GroundM2 + cell.ExposedM2 > 0.0;
                    return horizontal
                        ? (cell.GroundM2 >= cell.ExposedM2 ? "ground_slab" : "exposed_floor")
                        : (cell.RoofM2 > 0.0 ? "roof" : null);
                }
                // Without a geometry answer, a floor on the lowest above-grade floor level, within
                // the tolerance, is the ground slab.
                bool isGroundFloor = _projectHasAnyAboveGradeFloor
                    && Math.Abs(elevationAboveGround - _lowestAboveGradeFloorElevationFt) <= TOPMOST_LEVEL_TOLERANCE_FT;

                if (isGroundFloor) return "ground_slab";

                // Any other floor is a roof only when it is open to the sky.
                return IsOpenToSky(floor) ? "roof" : null;
            }

            if (elem is RoofBase)
                return "roof";

            if (elem.Category != null && elem.Category.Id?.Value == (long)BuiltInCategory.OST_CurtainWallPanels)
                return "exterior_wall";

            if (elem is FamilyInstance fiWall
                && IsWindowOrDoorHostedExternally(fiWall, out string hostedOpeningType))
            {
                return hostedOpeningType;
            }

            return null;
        }

        /// <summary>
        /// Returns true, with openingType set to "window" or "door", when the opening faces
        /// outside. Only these two categories are considered.
        /// </summary>
        private bool IsWindowOrDoorHostedExternally(FamilyInstance fi, out string openingType)
        {
            openingType = null;
            long catId = fi.Category?.Id?.Value ?? 0;
            bool isWindow = catId == (long)BuiltInCategory.OST_Windows;
            bool isDoor = catId == (long)BuiltInCategory.OST_Doors;
            if (!isWindow && !isDoor)
                return false;

            // The building shell decides first; only when it cannot tell does
            // the host wall's own assessment decide.
            bool? hostedFacingOutside = FacesOutside(fi);
            if (hostedFacingOutside == false)
                return false;

            // When the shell gives no answer, the opening counts only if its host is a wall that
            // AssessWall takes as envelope.
            if (hostedFacingOutside == null)
            {
                if (!(fi.Host is Wall hostWall) || !IsWallExteriorAndOnPerimeter(hostWall))
                    return false;
            }

            openingType = isWindow ? "window" : "door";
            return true;
        }

        private bool IsWallExteriorAndOnPerimeter(Wall wall)
            => AssessWall(wall).IsEnvelope;

        // One assessment per wall, asked several times across a scan, so compute once.
        private WallEnvelopeAssessment AssessWall(Wall wall)
        {
            // Assessments are cached by wall id and kept until the next scan's reset.
            if (_wallAssessments.TryGetValue(wall.Id, out WallEnvelopeAssessment cached)) return cached;
            var assessment = ComputeWallAssessment(wall);
            _wallAssessments[wall.Id] = assessment;
            return assessment;
        }

        // Whether the wall's type carries a U-value (or thermal resistance).
        private bool WallTypeHasU(Wall wall)
        {
            ElementId typeId = wall.GetTypeId();
            if (_wallTypeHasU.TryGetValue(typeId, out bool known)) return known;
            // A type counts when GetUValueOverride finds a positive U-value or a positive thermal
            // resistance on it.
            bool has = GetUValueOverride(wall).HasValue;
            _wallTypeHasU[typeId] = has;
            return has;
        }

        /// <summary>
        /// Tells whether the wall's level has any exterior-function wall whose type carries a
        /// U-value. On first use the set is built from every wall in the document, then reused for
        /// the rest of the scan.
        /// </summary>
        private bool LevelHasCharacterisedExteriorWall(ElementId levelId)
        {
            if (_levelsWithCharacterisedExteriorWall == null)
            {
                // Built once per scan: the levels that have an exterior wall
                // whose type carries a U-value.
                _levelsWithCharacterisedExteriorWall = new HashSet<ElementId>();
                var walls = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Wall))
                    .WhereElementIsNotElementType()
                    .Cast<Wall>();
                foreach (var wall in walls)
                {
                    // Only the type's declared function counts here, not the shell result.
                    if (_doc.GetElement(wall.GetTypeId()) is WallType wt
                        && wt.Function == WallFunction.Exterior
                        && WallTypeHasU(wall))
                        _levelsWithCharacterisedExteriorWall.Add(wall.LevelId);
                }
            }
            return _levelsWithCharacterisedExteriorWall.Contains(levelId);
        }

        /// <summary>
        /// Decides in this order: the type function, the shell, the accessory rule, the below-grade
        /// check, and finally the shell again or the level footprint. Each early return leaves
        /// IsEnvelope false unless it sets it.
        /// </summary>
        private WallEnvelopeAssessment ComputeWallAssessment(Wall wall)
        {
            var assessment = new WallEnvelopeAssessment();
            bool exteriorFunction = false;
            bool kindIndisputable = false;
            try
            {
                // If reading the type throws, the catch treats the wall as exterior, so the shell
                // or the footprint can still decide.
                var wallType = _doc.GetElement(wall.GetTypeId()) as WallType;
                assessment.Function = wallType?.Function.ToString();
                exteriorFunction = wallType?.Function == WallFunction.Exterior;
                // Foundation and retaining walls are never the envelope, whatever
                // the footprint says -- the type's own function decides first.
                kindIndisputable = wallType?.Function == WallFunction.Foundation
                                || wallType?.Function == WallFunction.Retaining;
            }
            catch { exteriorFunction = true; }

            // The geometry overrules the type's declared function when it has an answer.
            bool? shell = kindIndisputable ? false : ShellWall(wall);
            // For foundation and retaining walls, shell is false without asking the geometry.
            // exteriorFunction therefore becomes false and the wall returns just below as not
            // envelope.
            if (shell.HasValue) exteriorFunction = shell.Value;

            if (!exteriorFunction) return assessment;

            // No U-value and this level already has characterised exterior walls:
            // an accessory, kept out of the envelope.
            if (WallAccessoryRule.IsAccessory(true, WallTypeHasU(wall), LevelHasCharacterisedExteriorWall(wall.LevelId)))
            {
                assessment.IsAccessory = true;
                return assessment;
            }

            // On a level below grade a wall is only the envelope when the shell
            // says so and its top reaches above grade.
            var scanLevel = _doc.GetElement(wall.LevelId) as Level;
            // For example, a wall on a level at -10 ft with no base offset and a 12 ft height tops
            // out at 2 ft. That is above the 1.64 ft limit, so the wall continues when the shell
            // says true; with its top at 1 ft it would stop here.
            if (scanLevel != null && scanLevel.Elevation < 0
                && (shell != true || WallTopElevationFt(wall, scanLevel) <= WallAboveGradeMinFt))
                return assessment;

            if (shell.HasValue)
            {
                // The building shell decides when it can.
                assessment.IsEnvelope = shell.Value;
                return assessment;
            }

            // Otherwise the level's footprint decides; without a footprint or a
            // location curve the wall is taken as envelope.
            EnsureEnergyContext();
            var footprint = GetOrComputeLevelFootprint(wall.LevelId);
            // A missing footprint or location curve makes the wall envelope without any footprint
            // test, so OnFootprintBoundary stays null.
            if (footprint == null || wall.Location is not LocationCurve locationCurve)
            {
                assessment.IsEnvelope = true;
                return assessment;
            }

            // The wall's location curve is tested against the level footprint with a tolerance of
            // 1.5, passed as is.
            assessment.OnFootprintBoundary = BuildingFootprintAnalyzer.IsOnFootprintBoundary(footprint, locationCurve.Curve, 1.5);
            assessment.IsEnvelope = assessment.OnFootprintBoundary.Value;
            return assessment;
        }

        // Per-scan cache, not a static: footprints are specific to one document.
        private CurveLoop GetOrComputeLevelFootprint(ElementId levelId)
        {
            if (_levelFootprintCache.TryGetValue(levelId, out CurveLoop cached)) return cached;
            var footprint = BuildingFootprintAnalyzer.TryGetLevelFootprint(_doc, levelId);
            _levelFootprintCache[levelId] = footprint;
            return footprint;
        }

        /// <summary>
        /// Top height in feet: the level elevation plus the base offset plus the unconnected
        /// height, with a missing parameter counting as 0.
        /// </summary>
        private static double WallTopElevationFt(Wall wall, Level level)
        {
            double ParameterFt(BuiltInParameter bip)
            {
                Parameter param = wall.get_Parameter(bip);
                return param == null || !param.HasValue ? 0.0 : param.AsDouble();
            }

            return level.Elevation
                 + ParameterFt(BuiltInParameter.WALL_BASE_OFFSET) + ParameterFt(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        }

        /// <summary>
        /// True when another floor's bounding box overlaps this floor in plan and its top is no
        /// more than 0.1 ft above this floor's bottom. Roofs in the shared list are skipped, and an
        /// unreadable box gives false.
        /// </summary>
        private bool CoversAnotherFloor(Floor floor)
        {
            BoundingBoxXYZ box;
            try { box = floor.get_BoundingBox(null); }
            catch { return false; }
            if (box == null) return false;

            EnsureEnergyContext();
            foreach (var (id, bbox) in _floorAndRoofBboxes)
            {
                if (id == floor.Id || bbox == null) continue;
                if (!(_doc.GetElement(id) is Floor)) continue;
                // For example, with this floor's bottom at 0.00 ft, another floor's top at 0.05 ft
                // passes this test. A top at 0.20 ft is skipped as not below.
                if (bbox.Max.Z > box.Min.Z + COPLANAR_TOLERANCE_FT) continue;

                // The comparisons are strict, so boxes that only touch at an edge in plan do not
                // overlap.
                bool overlaps = bbox.Min.X < box.Max.X && bbox.Max.X > box.Min.X
                             && bbox.Min.Y < box.Max.Y && bbox.Max.Y > box.Min.Y;
                if (overlaps) return true;
            }
            return false;
        }

        // True when no floor or roof overlaps this floor in plan from above.
        private bool HasNothingAbove(Floor floor)
        {
            // Relies on _floorAndRoofBboxes already being filled; its only caller reaches it
            // through OpenShare, which calls EnsureEnergyContext first. An unreadable box counts
            // as nothing above.
            BoundingBoxXYZ box;
            try { box = floor.get_BoundingBox(null); }
            catch { return true; }
            if (box == null) return true;

            foreach (var (id, bbox) in _floorAndRoofBboxes)
            {
                if (id == floor.Id) continue;
                if (bbox == null) continue;
                // Only floors and roofs whose bottom is at or above this floor's top, less 0.1 ft,
                // are candidates; lower ones are skipped.
                if (bbox.Min.Z < box.Max.Z - COPLANAR_TOLERANCE_FT) continue;

                bool overlaps = bbox.Min.X < box.Max.X && bbox.Max.X > box.Min.X
                             && bbox.Min.Y < box.Max.Y && bbox.Max.Y > box.Min.Y;
                if (overlaps) return false;
            }
            return true;
        }

        // Bounding boxes of Floors and RoofBases are collected once for the whole
        // scan, instead of a fresh FilteredElementCollector per Floor.
        private void EnsureEnergyContext()
        {
            if (_energyContextInitialised) return;

            double? lowestFloorLevelElevation = null;
            bool anyFloor = false;
            var allFloors = new FilteredElementCollector(_doc)
                .OfClass(typeof(Floor))
                .WhereElementIsNotElementType()
                .Cast<Floor>()
                .ToList();
            // Floors without a level, or on a level below 0, are left out of the lowest-level
            // search. They still get a bounding box in the loop below.
            foreach (var floor in allFloors)
            {
                // Floors on levels below grade are left out of this signal.
                var floorLevel = _doc.GetElement(floor.LevelId) as Level;
                if (floorLevel == null || floorLevel.Elevation < 0.0) continue;
                anyFloor = true;
                if (lowestFloorLevelElevation == null || floorLevel.Elevation < lowestFloorLevelElevation.Value)
                    lowestFloorLevelElevation = floorLevel.Elevation;
            }
            _projectHasAnyAboveGradeFloor = anyFloor;
            _lowestAboveGradeFloorElevationFt = lowestFloorLevelElevation ?? 0.0;

            _floorAndRoofBboxes = new List<(ElementId, BoundingBoxXYZ)>();
            foreach (var floor in allFloors)
            {
                BoundingBoxXYZ bbox;
                // A failed box read is stored as null, and both bounding-box tests skip null
                // entries.
                try { bbox = floor.get_BoundingBox(null); } catch { bbox = null; }
                _floorAndRoofBboxes.Add((floor.Id, bbox));
            }

            var roofs = new FilteredElementCollector(_doc)
                .OfClass(typeof(RoofBase))
                .WhereElementIsNotElementType();
            foreach (var roof in roofs)
            {
                BoundingBoxXYZ bbox;
                try { bbox = roof.get_BoundingBox(null); } catch { bbox = null; }
                _floorAndRoofBboxes.Add((roof.Id, bbox));
            }

            // Computed once per scan. A null outcome, or one without a result, makes every
            // geometry read below return null so the callers fall back to other tests.
            _gfaGeometry = RevitGfaGeometry.TryCompute(_doc, null);

            _energyContextInitialised = true;
        }

        /// <summary>
        /// Reads true or false from the geometry's shell-wall map, which is keyed by the id's
        /// string form. Returns null when there is no map or the wall is not in it.
        /// </summary>
        private bool? ShellWall(Wall wall)
        {
            EnsureEnergyContext();
            if (_gfaGeometry?.Result?.ShellWalls == null) return null;
            return _gfaGeometry.Result.ShellWalls.TryGetValue(wall.Id.ToString(), out bool shell) ? shell : (bool?)null;
        }

        /// <summary>
        /// Finds this floor's geometry result by its id string, treating a NotChecked result as
        /// absent.
        /// </summary>
        private BrasaVan.Core.Services.GfaCoverage.FloorResult FloorCellResult(Floor floor)
        {
            EnsureEnergyContext();
            var result = _gfaGeometry?.Floors.FirstOrDefault(f => f.Id == floor.Id.ToString())?.Result;
            return result != null && result.NotChecked ? null : result;
        }
        /// <summary>
        /// Fraction of the floor's area that lies outside the envelope: ground plus exposed area
        /// for slabs and exposed floors, roof area for roofs. For example, enclosed 80, sheltered
        /// 10, external 10 and other open 0 give 100 m^2, and ground 40 with exposed 0 then gives
        /// 0.4. Returns null when there is no result or the area sum is 0.
        /// </summary>
        private double? FloorEnvelopeShare(Floor floor, string surfaceType)
        {
            var result = FloorCellResult(floor);
            if (result == null) return null;
            double floorArea = result.EnclosedM2 + result.ShelteredM2 + result.ExternalM2 + result.OtherOpenM2;
            if (floorArea <= 0.0) return null;
            double outside = surfaceType == "ground_slab" || surfaceType == "exposed_floor"
                ? result.GroundM2 + result.ExposedM2
                : result.RoofM2;
            return outside / floorArea;
        }
        /// <summary>
        /// Only shell walls get a share. Any other wall, or a shell wall missing from the map,
        /// gives null.
        /// </summary>
        private double? WallOutsideShare(Wall wall)
        {
            EnsureEnergyContext();
            if (_gfaGeometry?.Result?.WallOutsideShare == null || ShellWall(wall) != true) return null;
            return _gfaGeometry.Result.WallOutsideShare.TryGetValue(wall.Id.ToString(), out double share) ? share : (double?)null;
        }

        /// <summary>
        /// Asks the geometry whether the opening's location faces outside. Plan X and Y, and the
        /// foot height, are converted from feet to metres with 0.3048 and passed with a tolerance
        /// of 0.25, with height as the second coordinate. The foot height comes from the bounding
        /// box bottom, or else from the location point. Returns null when there is no geometry
        /// result or the instance has no location point.
        /// </summary>
        private bool? FacesOutside(FamilyInstance fi)
        {
            EnsureEnergyContext();
            if (_gfaGeometry?.Result == null || !(fi.Location is LocationPoint point)) return null;
            BoundingBoxXYZ box;
            try { box = fi.get_BoundingBox(null); } catch { box = null; }
            double footFeet = (box?.Min.Z ?? point.Point.Z) * 0.3048;
            return BrasaVan.Core.Services.GfaCoverage.FacesOutside(
                _gfaGeometry.Result, point.Point.X * 0.3048, footFeet, point.Point.Y * 0.3048, 0.25);
        }

        // Share of the floor's area that is open to the sky, where the geometry
        // has checked the floor.
        private double? OpenShare(Floor floor)
        {
            EnsureEnergyContext();
            var result = _gfaGeometry?.Floors.FirstOrDefault(f => f.Id == floor.Id.ToString())?.Result;
            if (result == null || result.NotChecked) return null;
            double floorArea = result.EnclosedM2 + result.ShelteredM2 + result.ExternalM2 + result.OtherOpenM2;
            // For example, enclosed 60, sheltered 20, external 15 and other open 5 give (15 + 5) /
            // 100 = 0.2.
            return floorArea > 0.0 ? (result.ExternalM2 + result.OtherOpenM2) / floorArea : (double?)null;
        }

        /// <summary>
        /// Any open share above 0 makes the floor a roof. Without a checked geometry result, the
        /// bounding-box test decides.
        /// </summary>
        private bool IsOpenToSky(Floor floor)
        {
            var share = OpenShare(floor);
            return share.HasValue ? share.Value > 0.0 : HasNothingAbove(floor);
        }

        /// <summary>
        /// Roofs are "horizontal" and floors have no orientation. Walls, and instances hosted by a
        /// wall, take the wall's direction, and anything else defaults to "S".
        /// </summary>
        private string GetOrientation(Element elem)
        {
            if (elem is RoofBase) return "horizontal";
            if (elem is Floor) return null;

            if (elem is Wall wall) return GetWallOrientation(wall);

            // Doors and windows inherit the orientation of their host wall.
            if (elem is FamilyInstance fi && fi.Host is Wall fiHost)
                return GetWallOrientation(fiHost);

            return "S";
        }

        /// <summary>
        /// Derives the label from the direction of the location line, from its start to its end, so
        /// reversing a wall's line flips the label by 180°. A missing location curve or any
        /// exception gives "S".
        /// </summary>
        private string GetWallOrientation(Wall wall)
        {
            try
            {
                if (!(wall.Location is LocationCurve locationCurve))
                    return "S";

                XYZ direction = (locationCurve.Curve.GetEndPoint(1) - locationCurve.Curve.GetEndPoint(0)).Normalize();

                // The angle is measured with Y negated. Direction (1,0) gives 0° and N, (0,-1)
                // gives 90° and E, and (0,1) gives -90°, which becomes 270° and W.
                double degrees = Math.Atan2(-direction.Y, direction.X) * (180.0 / Math.PI);
                if (degrees < 0) degrees += 360;

                return DegreesToCardinal(degrees);
            }
            catch
            {
                return "S";
            }
        }

        /// <summary>
        /// Eight 45° sectors centred on 0°, 45° and so on. For example, 100° gives E and 340° wraps
        /// back to N.
        /// </summary>
        private static string DegreesToCardinal(double deg)
        {
            if (deg < 22.5) return "N";
            if (deg < 67.5) return "NE";
            if (deg < 112.5) return "E";
            if (deg < 157.5) return "SE";
            if (deg < 202.5) return "S";
            if (deg < 247.5) return "SW";
            if (deg < 292.5) return "W";
            if (deg < 337.5) return "NW";
            return "N";
        }

        /// <summary>
        /// Reads from the element's type: a positive heat transfer coefficient first, otherwise a
        /// positive thermal resistance inverted. For example, R = 2.5 m^2·K/W gives U = 0.4
        /// W/(m^2·K). Any exception, or neither value, gives null.
        /// </summary>
        private double? GetUValueOverride(Element elem)
        {
            try
            {
                Element typeElem = _doc.GetElement(elem.GetTypeId());
                if (typeElem == null) return null;

                Parameter uParam = typeElem.get_Parameter(BuiltInParameter.ANALYTICAL_HEAT_TRANSFER_COEFFICIENT);
                if (uParam != null && uParam.HasValue)
                {
                    double raw = uParam.AsDouble();
                    double uSI = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.WattsPerSquareMeterKelvin);
                    if (uSI > 0)
                    {
                        ReportUValue(typeElem, "ANALYTICAL_HEAT_TRANSFER_COEFFICIENT", raw, uSI);
                        return uSI;
                    }
                }

                Parameter rParam = typeElem.get_Parameter(BuiltInParameter.ANALYTICAL_THERMAL_RESISTANCE);
                if (rParam != null && rParam.HasValue)
                {
                    double raw = rParam.AsDouble();
                    double rSI = UnitUtils.ConvertFromInternalUnits(raw, UnitTypeId.SquareMeterKelvinsPerWatt);
                    if (rSI > 0)
                    {
                        double u = 1.0 / rSI;
                        ReportUValue(typeElem, "ANALYTICAL_THERMAL_RESISTANCE", raw, u);
                        return u;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Type ids that ReportUValue has already logged in this scan.
        /// </summary>
        private readonly HashSet<long> _loggedUValueTypes = new HashSet<long>();

        /// <summary>
        /// Logs each type once per scan, since the id set is cleared in ResetPerScanCaches. Values
        /// above the implausible limit are logged as warnings. Logging failures are swallowed, so
        /// they never affect the U-value returned.
        /// </summary>
        private void ReportUValue(Element typeElem, string parameterName, double raw, double uSI)
        {
            try
            {
                long typeId = typeElem.Id.IdValue();
                if (!_loggedUValueTypes.Add(typeId)) return;

                string message =
                    $"[ElementScanner] U-value for type '{typeElem.Name}' from {parameterName}: " +
                    $"raw={raw:F4}, U={uSI:F3} W/(m²·K)";

                if (uSI > IMPLAUSIBLE_U_VALUE_W_M2K)
                {
                    DortaRex.Instance.Warn(
                        message + $" - implausible (over {IMPLAUSIBLE_U_VALUE_W_M2K:F0}), which usually means " +
                        $"the reading was converted from the wrong unit. Operational energy scales directly with this, so treat the energy figure as suspect.");
                }
                else
                {
                    DortaRex.Instance.Info(message);
                }
            }
            catch
            {
            }
        }
        private double RailingSolidVolume(Element elem)
        {
            // Geometry only: a railing's bounding box would overstate its volume.
            // An unmeasured railing is named instead.
            double solid = SolidGeometryVolume(elem);
            if (solid <= 0.0)
                DortaRex.Instance.Warn($"[ElementScanner] Railing {elem.Id} '{elem.Name}' has no solid volume; it is left unmeasured, no bounding-box estimate is used.");
            return solid;
        }

        // Total solid volume of an element's geometry, in cubic feet. Walks instanced
        // geometry down to its Solid objects.
        private double SolidGeometryVolume(Element elem)
        {
            // Fine detail level, so the fullest solids available are read; references are not
            // needed for volume.
            Autodesk.Revit.DB.Options opts = new Autodesk.Revit.DB.Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false
            };
            double total = 0.0;
            try
            {
                Autodesk.Revit.DB.GeometryElement geo = elem.get_Geometry(opts);
                if (geo != null) total = SumSolidVolume(geo);

                // A stair without solids of its own is measured from its runs,
                // landings and supports.
                if (total <= 0.0 && elem is Autodesk.Revit.DB.Architecture.Stairs stairs)
                {
                    foreach (ElementId id in
                        stairs.GetStairsRuns().Concat(stairs.GetStairsLandings()).Concat(stairs.GetStairsSupports()))
                    {
                        Autodesk.Revit.DB.GeometryElement part = _doc.GetElement(id)?.get_Geometry(opts);
                        if (part != null) total += SumSolidVolume(part);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, the volume gathered before the exception is still returned.
                DortaRex.Instance.Warn($"[ElementScanner] {elem.Category?.Name ?? "?"} {elem.Id} geometry could not be read: {ex.Message}");
            }
            return total;
        }

        /// <summary>
        /// Sums the solids that have faces and a positive volume, and recurses into geometry
        /// instances in their transformed form. Curves and other geometry objects are ignored.
        /// </summary>
        private static double SumSolidVolume(Autodesk.Revit.DB.GeometryElement geo)
        {
            double total = 0.0;
            foreach (object o in geo)
            {
                if (o is Autodesk.Revit.DB.Solid s && s.Faces.Size > 0 && s.Volume > 0.0)
                {
                    total += s.Volume;
                }
                else if (o is Autodesk.Revit.DB.GeometryInstance gi)
                {
                    Autodesk.Revit.DB.GeometryElement inst = gi.GetInstanceGeometry();
                    if (inst != null) total += SumSolidVolume(inst);
                }
            }
            return total;
        }

        // Warnings only: implausible quantities are logged, the scan result is
        // not changed.
        private static void LogQuantityPlausibility(List<ElementData> results)
        {
            BrasaVan.Sustainability.Contracts.Domain.QuantityPlausibilityReport report =
                BrasaVan.Sustainability.Contracts.Domain.QuantityPlausibility.CheckAll(results.Select(BrasaVan.Sustainability.Contracts.Domain.QuantityPlausibility.ToFacts));

            foreach (BrasaVan.Sustainability.Contracts.Domain.QuantityWarning warning in report.Warnings)
                DortaRex.Instance.Warn($"[ElementScanner] Quantity plausibility: {warning}");
            DortaRex.Instance.Info($"[ElementScanner] {report.SummaryLine()}");
        }

        // The element's bounding-box volume in cubic metres, published beside the
        // measured volume, never instead of it.
        private static double? BoundingBoxVolumeM3(Element elem)
        {
            // The box's extents are multiplied together, so anything that does not fill its box
            // gives more than its solid volume. For example, 10 × 2 × 1 ft = 20 ft^3, about 0.57
            // m^3.
            BoundingBoxXYZ box = elem.get_BoundingBox(null);
            if (box == null) return null;
            double cubicFeet = (box.Max.X - box.Min.X) * (box.Max.Y - box.Min.Y) * (box.Max.Z - box.Min.Z);
            return UnitUtils.ConvertFromInternalUnits(cubicFeet, UnitTypeId.CubicMeters);
        }

        /// <summary>
        /// Returns cubic feet and names its source. It tries, in order, the computed host volume or
        /// a cached "Volume" parameter ("parameter"), railing solids, and wall or floor area times
        /// thickness ("dimensions"). Last comes DimensionExtractor, whose cubic metres are
        /// converted back. A parameter that has a value ends the search, even when that value is
        /// zero.
        /// </summary>
        private double GetElementVolume(Element elem, out string source)
        {
            source = "parameter";

            var volumeParam = elem.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (volumeParam != null && volumeParam.HasValue)
            {
                return volumeParam.AsDouble(); // Revit internal (cubic feet)
            }

            volumeParam = BrasaVan.Core.Caching.ParametersMapStore.GetCachedParameter(elem, "Volume");
            if (volumeParam != null && volumeParam.HasValue)
            {
                return volumeParam.AsDouble();
            }

            if (elem is Autodesk.Revit.DB.Architecture.Railing)
            {
                source = "solids";
                return RailingSolidVolume(elem);
            }

            double calculatedVolume = CalculateVolumeFromDimensions(elem);
            if (calculatedVolume > 0)
            {
                source = "dimensions";
                return calculatedVolume;
            }

            double fallbackM3 = DimensionExtractor.ExtractVolumeM3(elem, out string fallbackSource);
            if (fallbackM3 > 0)
            {
                if (fallbackSource == "bounding_box")
                {
                    // A bounding box is only an upper bound on a non-rectangular
                    // member's volume: the solids are preferred when they give one,
                    // otherwise the bounding box is kept and flagged as low confidence.
                    double solidM3 = SolidGeometryVolume(elem);
                    if (solidM3 > 0)
                    {
                        DortaRex.Instance.Info(
                            $"[ElementScanner] Volume for {elem.Category?.Name ?? "?"} {elem.Id}: '{elem.Name}' " +
                            $"measured from its solids ({UnitUtils.ConvertFromInternalUnits(solidM3, UnitTypeId.CubicMeters):N3} m^3), " +
                            $"not its bounding box ({fallbackM3:N3} m^3).");
                        source = "solids";
                        return solidM3;
                    }
                    source = "bounding_box";
                    DortaRex.Instance.Warn(
                        $"[ElementScanner] Volume for {elem.Category?.Name ?? "?"} {elem.Id}: '{elem.Name}' " +
                        $"came from the bounding-box fallback ({fallbackM3:N3} m^3), low confidence for a non-rectangular " +
                        $"member, treat as suspect until checked against the real geometry.");
                }
                // Converted back to internal cubic feet so that every path returns the same unit.
                // Fallback sources other than the bounding box pass through without the solid
                // check.
                return UnitUtils.ConvertToInternalUnits(fallbackM3, UnitTypeId.CubicMeters);
            }

            return 0;
        }

        /// <summary>
        /// For example, a wall with 200 ft^2 of computed area and a 0.5 ft width gives 100 ft^3.
        /// Other element kinds, missing parameters and any exception give 0.
        /// </summary>
        private double CalculateVolumeFromDimensions(Element elem)
        {
            try
            {
                if (elem is Wall wall)
                {
                    var areaParam = wall.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                    var widthParam = wall.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM);
                    
                    if (areaParam?.HasValue == true && widthParam?.HasValue == true)
                    {
                        return areaParam.AsDouble() * widthParam.AsDouble();
                    }
                }
                else if (elem is Floor floor)
                {
                    var areaParam = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                    var thicknessParam = floor.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                    
                    if (areaParam?.HasValue == true && thicknessParam?.HasValue == true)
                    {
                        return areaParam.AsDouble() * thicknessParam.AsDouble();
                    }
                }
            }
            catch { }
            
            return 0;
        }

        private (string FamilyName, string FamilyTypeName) GetFamilyInfo(Element elem)
            => GetFamilyInfo(_doc, elem);

        // Family and type name of any element: a family instance's own family and
        // symbol, otherwise the category name and the element type's name.
        internal static (string FamilyName, string FamilyTypeName) GetFamilyInfo(Document doc, Element elem)
        {
            // Family instances report their symbol's family and name. Other elements report their
            // category name and their element type's name. Missing parts become "Unknown", and on
            // an exception everything except the category name does.
            try
            {
                if (elem is FamilyInstance fi)
                {
                    string family = fi.Symbol?.Family?.Name ?? elem.Category?.Name ?? "Unknown";
                    string type = fi.Symbol?.Name ?? "Unknown";
                    return (family, type);
                }

                string category = elem.Category?.Name ?? "Unknown";
                var elementType = doc.GetElement(elem.GetTypeId()) as ElementType;
                string fallbackType = elementType?.Name ?? "Unknown";
                return (category, fallbackType);
            }
            catch
            {
                return (elem.Category?.Name ?? "Unknown", "Unknown");
            }
        }

        /// <summary>
        /// Returns the instance's structural material name only when it differs from the type's, so
        /// a material set for the whole type is not repeated. Returns null otherwise, or on any
        /// error.
        /// </summary>
        private string GetInstanceMaterialName(Element elem)
        {
            try
            {
                Parameter p = elem.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                if (p == null || !p.HasValue) return null;
                ElementId matId = p.AsElementId();
                if (matId == ElementId.InvalidElementId) return null;
                var type = _doc.GetElement(elem.GetTypeId()) as ElementType;
                if (type != null)
                {
                    Parameter tp = type.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    if (tp?.HasValue == true && tp.AsElementId() == matId) return null;
                }
                return _doc.GetElement(matId) is Material mat && !string.IsNullOrEmpty(mat.Name) ? mat.Name : null;
            }
            catch { return null; }
        }
        
        /// <summary>
        /// Prefers the type's structural material, and otherwise takes the first of the element's
        /// non-paint material ids. An id of -1, with name "Unknown" and density 0, means no
        /// material was found, and ExtractElementData then drops the element.
        /// </summary>
        private (Material Material, string Name, long Id, double Density) GetPrimaryMaterial(Element elem)
        {
            // Fast path: Try type-level material
            ElementId typeId = elem.GetTypeId();
            if (typeId != ElementId.InvalidElementId)
            {
                if (_doc.GetElement(typeId) is ElementType elemType)
                {
                    var matParam = elemType.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                    if (matParam?.HasValue == true)
                    {
                        ElementId matId = matParam.AsElementId();
                        if (matId != ElementId.InvalidElementId && _doc.GetElement(matId) is Material material)
                        {
                            long idValue = 0;
#pragma warning disable CS0618
                            idValue = matId.Value;
#pragma warning restore CS0618
                            return (material, material.Name, idValue, GetMaterialDensity(material));
                        }
                    }
                }
            }

            // Slow path: Get all material IDs
            ICollection<ElementId> materialIds = elem.GetMaterialIds(false);
            if (materialIds != null && materialIds.Any())
            {
                ElementId primaryId = materialIds.First();
                if (_doc.GetElement(primaryId) is Material mat)
                {
                    long idValue = 0;
#pragma warning disable CS0618
                    idValue = primaryId.Value;
#pragma warning restore CS0618
                    return (mat, mat.Name, idValue, GetMaterialDensity(mat));
                }
            }

            return (null, "Unknown", -1, 0);
        }

        /// <summary>
        /// Takes the density from the structural asset first, then from the thermal asset, each
        /// only when positive, and returns 0 when neither gives one. A failed structural read is
        /// logged and the thermal read is still tried. For example, 68 per cubic foot becomes about
        /// 2,401 per cubic metre.
        /// </summary>
        private double GetMaterialDensity(Material material)
        {
            try
            {
                ElementId structuralAssetId = material.StructuralAssetId;
                if (structuralAssetId != ElementId.InvalidElementId)
                {
                    if (_doc.GetElement(structuralAssetId) is PropertySetElement propSet)
                    {
                        StructuralAsset asset = propSet.GetStructuralAsset();
                        if (asset != null)
                        {
                            double density = asset.Density;
                            if (density > 0)
                            {
                                return density * 35.3147; // per cubic foot to per cubic metre
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ElementScanner] Error getting density: " + ex.Message);
            }

            try
            {
                ElementId thermalAssetId = material.ThermalAssetId;
                if (thermalAssetId != ElementId.InvalidElementId && _doc.GetElement(thermalAssetId) is PropertySetElement thermSet)
                {
                    double density = thermSet.GetThermalAsset()?.Density ?? 0.0;
                    if (density > 0)
                    {
                        return density * 35.3147;
                    }
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ElementScanner] Error getting thermal density: " + ex.Message);
            }

            return 0.0;
        }

        /// <summary>
        /// A missing level id gives "No Level". A level id that resolves to nothing gives
        /// "Unknown", which is cached like a real name.
        /// </summary>
        private string GetLevelName(Element elem)
        {
            ElementId levelId = elem.LevelId;
            
            if (levelId == ElementId.InvalidElementId)
                return "No Level";
            
            if (_levelCache.TryGetValue(levelId, out string cachedName))
                return cachedName;
            
            Element level = _doc.GetElement(levelId);
            string levelName = level?.Name ?? "Unknown";
            _levelCache[levelId] = levelName;
            return levelName;
        }

        /// <summary>
        /// Drops any element whose category name contains "Panel" or "Mullion", compared
        /// case-sensitively.
        /// </summary>
        private bool IsValidElement(Element elem)
        {
            if (elem.Category?.Name?.Contains("Panel") == true)
                return false;

            if (elem.Category?.Name?.Contains("Mullion") == true)
                return false;

            return true;
        }

        /// <summary>
        /// Sends nothing when no progress sink was given.
        /// </summary>
        private void ReportProgress(double fraction, string message)
        {
            _progress?.Report(new ScanProgress
            {
                Fraction = fraction,
                Message = message
            });
        }
    }
}
