using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Revit.Services;
using Serilog;
using Material = BrasaVan.StructuralAnalysis.Core.Models.Material;

namespace BrasaVan.StructuralAnalysis.Revit.Extraction
{
    /// <summary>
    /// Extracts geometry and metadata from a Revit document.
    /// </summary>
    public class RevitExtractor
    {
        private int _memberCounter = 0;
        private int _plateCounter = 0;
        private int _sectionCounter = 0;
        private readonly Dictionary<string, int> _sectionIdByName = new Dictionary<string, int>();

        private const double FtToMm = 304.8;

        // Floor-level elevations collected once per document so a vertical column
        // or wall that spans several storeys can be split into one piece per storey.
        private List<double> _levelElevationsFeet = new List<double>();
        private List<double> _levelElevationsY = new List<double>();

        // Physical element → its AnalyticalMember. Built once per document in
        // `BuildPhysicalToAnalyticalMap`, read per member inside `ExtractMember`.
        private Dictionary<ElementId, AnalyticalMember> _physicalToAnalytical =
            new Dictionary<ElementId, AnalyticalMember>();

        // Count and Z range (metres) of resolved analytical curves, logged once
        // per Extract().
        private int _analyticalCurveResolved = 0;
        private double _analyticalCurveMinZ_m = double.PositiveInfinity;
        private double _analyticalCurveMaxZ_m = double.NegativeInfinity;

        /// <summary>
        /// Records a foundation element's bounding-box footprint and its top and bottom
        /// elevations as support evidence.
        /// </summary>
        private static void ExtractFoundation(Element elem, PhysicalModel model)
        {
            var bb = elem.get_BoundingBox(null);
            if (bb == null) return;
            long revitId = elem.Id.Value;
            // Uses the four corners of the axis-aligned bounding box at its top Z. A rotated
            // footing therefore gives its enclosing rectangle, not its true outline.
            var footprint = new[] {
                (bb.Min.X, bb.Min.Y), (bb.Max.X, bb.Min.Y),
                (bb.Max.X, bb.Max.Y), (bb.Min.X, bb.Max.Y) }
                .Select(c => RevitUnitConverter.RevitToSkyCiv(c.Item1, c.Item2, bb.Max.Z))
                .Select(c => new Point3D(c.Item1, c.Item2, c.Item3)).ToList();
            // Converted bounding-box minimum. Its second component becomes BottomY, in step with
            // TopY taken from the footprint's Y.
            var top = RevitUnitConverter.RevitToSkyCiv(bb.Min.X, bb.Min.Y, bb.Min.Z);
            // Kind follows the element's class only: WallFoundation is strip, Floor is raft, and
            // everything else is pad.
            var kind = elem is WallFoundation ? "strip" : (elem is Floor ? "raft" : "pad");
            // Keyed by element id, so the same element seen twice overwrites its entry.
            string key = "F" + revitId;
            model.Foundations[key] = new FoundationElement
            {
                Id = key, RevitElementId = revitId, SourceGuid = elem.UniqueId, Kind = kind,
                Footprint = footprint, TopY = footprint[0].Y, BottomY = top.Item2
            };
        }

        public PhysicalModel Extract(Document doc)
        {
            Log.Information("Starting extraction from Revit document: {DocTitle}", doc.Title);

            var model = new PhysicalModel
            {
                Metadata = new ExtractionMetadata
                {
                    Timestamp = DateTime.UtcNow,
                    SourceFormat = "Revit_" + doc.Application.VersionNumber,
                    UnitSystem = GetProjectDisplayUnitSystem(doc),
                    ProjectName = doc.Title ?? "unknown"
                }
            };

            // Floors, walls, foundations, stairs and the beam snap each have their own try, so a
            // failure there is only logged and the later phases still run. Only a throw outside
            // them reaches the outer catch, for example from level collection or the member
            // collector.
            try
            {
                // Collect level elevations BEFORE the structural-element loop
                // so ExtractMember can consult them to split a vertical wall or
                // column into storey-bounded segments.
                CollectLevelElevations(doc);
                Log.Information("Collected {Count} floor-level elevations for column + wall splitting",
                    _levelElevationsFeet.Count);

                // Build the ElementId → AnalyticalMember map BEFORE the member-extraction
                // loop so ExtractMember can use the analytical centerlines.
                BuildPhysicalToAnalyticalMap(doc);

                // Collect structural columns and beams
                var collector = StructuralElementFilter.GetStructuralElementsCollector(doc);
                var structuralElements = collector.ToElements();

                Log.Information("Found {Count} structural frame/column elements", structuralElements.Count);

                foreach (var element in structuralElements)
                {
                    // Elements that are not FamilyInstances are skipped without a warning.
                    if (!(element is FamilyInstance fi)) continue;

                    try
                    {
                        ExtractMember(fi, model);
                    }
                    catch (Exception ex)
                    {
                        var warn = $"Error extracting element {element.Id}: {ex.Message}";
                        Log.Warning(ex, warn);
                        model.Warnings.Add(warn);
                    }
                }

                // Extract floor plates separately
                try
                {
                    var floorCollector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Floors)
                        .OfClass(typeof(Floor))
                        .WhereElementIsNotElementType();

                    var floorElements = floorCollector.ToList();
                    Log.Information("Found {Count} floor elements", floorElements.Count);

                    foreach (var element in floorElements)
                    {
                        if (!(element is Floor floor)) continue;
                        try
                        {
                            ExtractFloorPlate(floor, model);
                            // ApplyLayerFacts writes onto plates matched by element id, so it must
                            // run after ExtractFloorPlate. A floor that produced no plate is
                            // simply not matched. If extraction throws, the facts step is skipped.
                            ApplyLayerFacts(model, floor, floor.FloorType, doc);
                        }
                        catch (Exception ex)
                        {
                            var warn = $"Error extracting floor {floor.Id}: {ex.Message}";
                            Log.Warning(ex, warn);
                            model.Warnings.Add(warn);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Floor extraction failed");
                }

                // Extract wall plates as shell elements
                try
                {
                    var wallCollector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Walls)
                        .OfClass(typeof(Wall))
                        .WhereElementIsNotElementType();

                    var wallElements = wallCollector.ToList();
                    Log.Information("Found {Count} wall elements (filtering structural)", wallElements.Count);

                    foreach (var element in wallElements)
                    {
                        if (!(element is Wall wall)) continue;
                        try
                        {
                            ExtractWallPlate(wall, model);
                            // Curtain and non-bearing walls are skipped and leave no plates, so
                            // their layer facts have nothing to attach to.
                            ApplyLayerFacts(model, wall, wall.WallType, doc);
                        }
                        catch (Exception ex)
                        {
                            var warn = $"Error extracting wall {wall.Id}: {ex.Message}";
                            Log.Warning(ex, warn);
                            model.Warnings.Add(warn);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Wall extraction failed");
                }

                // Foundations (individual footings, strip foundations, rafts) are collected as
                // spatial EVIDENCE of where the structure sits on the ground. They do not drive
                // the analytical model, but recording them lets downstream support detection
                // check which column ends are supported.
                try
                {
                    var fdnCollector = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType();
                    // Foundation elements without a bounding box are dropped inside
                    // ExtractFoundation without a warning.
                    foreach (var e in fdnCollector.ToElements()) ExtractFoundation(e, model);
                    Log.Information("Collected {Count} foundation elements as support evidence",
                        model.Foundations.Count);
                }
                catch (Exception ex) { Log.Warning(ex, "Foundation extraction failed"); }

                // Stairs are recorded as a COUNT in the source model only; they are not analysed.
                try
                {
                    model.Metadata.StairCount = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Stairs)
                        .WhereElementIsNotElementType().GetElementCount();
                    Log.Information("Counted {Count} stairs in the source model (not analysed)",
                        model.Metadata.StairCount);
                }
                catch (Exception ex) { Log.Warning(ex, "Stair count failed"); }

                // Snap horizontal beam centrelines that sit slightly off a floor level onto
                // that level's elevation, so beams meet the nodes placed at the level.
                try
                {
                    // This must run after every member exists. It uses the level elevations
                    // collected at the start. 0.6 m is the largest allowed gap between a beam's
                    // midpoint and a level.
                    SnapHorizontalBeamsToLevels(model, tolMetres: 0.6);
                }
                catch (Exception ex) { Log.Warning(ex, "Beam-to-level snap failed"); }

                // This counts segments and plates, not Revit elements. A column cut at two
                // interior levels adds 3, and a wall sliced into 4 cells adds 4.
                model.Metadata.TotalElements = _memberCounter + _plateCounter;
                // Errors are filled only by the outer catch. Per-element failures go to Warnings,
                // so they still leave the status "success".
                model.Metadata.ExtractionStatus = model.Errors.Count == 0 ? "success" : "partial";
                Log.Information(
                    "Extraction complete: {Members} linear members, {Plates} plate elements, {Warnings} warnings",
                    _memberCounter, _plateCounter, model.Warnings.Count);

                // Guarded because the min and max stay at ±infinity when no analytical curve
                // resolved.
                if (_analyticalCurveResolved > 0)
                {
                    Log.Information(
                        "Analytical curves resolved: {Count} elements, Z range {MinZ:F2}…{MaxZ:F2} m",
                        _analyticalCurveResolved, _analyticalCurveMinZ_m, _analyticalCurveMaxZ_m);
                }
            }
            catch (Exception ex)
            {
                var err = "Critical extraction error: " + ex.Message;
                Log.Error(ex, err);
                model.Errors.Add(err);
            }

            return model;
        }

        private void ExtractMember(FamilyInstance fi, PhysicalModel model)
        {
            // Prefer Revit's analytical curve; fall back to the LocationCurve
            // (or, for point-placed columns, the level span) when none is available.
            XYZ rawStart = null, rawEnd = null;
            bool usingAnalyticalCurve = false;
            // When an analytical curve is found, the justification correction below is skipped.
            if (TryGetAnalyticalCurve(fi, out rawStart, out rawEnd))
            {
                usingAnalyticalCurve = true;
                Log.Information("Using analytical model axis for {ElemId}", fi.Id.Value);
            }
            else
            {
                try
                {
                    // Only straight LocationCurves are read. A curved location that is not a
                    // LocationPoint leaves no axis and ends in the warning below.
                    if (fi.Location is LocationCurve lc && lc.Curve is Line line)
                    {
                        rawStart = line.GetEndPoint(0);
                        rawEnd = line.GetEndPoint(1);
                    }
                    else if (fi.Location is LocationPoint lp)
                    {
                        // Point-placed column: span from base level + offset to top level
                        // + offset, or the bounding box when the levels can't be read.
                        XYZ axisXY = lp.Point;
                        double? spanLow = null, spanHigh = null;
                        try
                        {
                            var botP = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
                            var topP = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                            var botOffP = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                            var topOffP = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                            if (botP != null && topP != null)
                            {
                                var botLvl = fi.Document.GetElement(botP.AsElementId()) as Level;
                                var topLvl = fi.Document.GetElement(topP.AsElementId()) as Level;
                                if (botLvl != null && topLvl != null)
                                {
                                    // A missing offset counts as 0. Level elevations and offsets
                                    // are both in internal feet.
                                    double botOff = botOffP?.AsDouble() ?? 0.0;
                                    double topOff = topOffP?.AsDouble() ?? 0.0;
                                    spanLow  = botLvl.Elevation + botOff;
                                    spanHigh = topLvl.Elevation + topOff;
                                }
                            }
                        }
                        catch { /* fall through to AABB fallback below */ }

                        // The bounding-box Z range replaces the level span when either level or
                        // its parameter could not be read.
                        if (!spanLow.HasValue || !spanHigh.HasValue)
                        {
                            var bbLp = fi.get_BoundingBox(null);
                            if (bbLp != null) { spanLow = bbLp.Min.Z; spanHigh = bbLp.Max.Z; }
                        }

                        // A span of 1e-6 ft or less leaves the endpoints null, and the member is
                        // reported as having no geometry.
                        if (spanLow.HasValue && spanHigh.HasValue && Math.Abs(spanHigh.Value - spanLow.Value) > 1e-6)
                        {
                            rawStart = new XYZ(axisXY.X, axisXY.Y, spanLow.Value);
                            rawEnd   = new XYZ(axisXY.X, axisXY.Y, spanHigh.Value);
                        }
                    }
                }
                catch { }

                // Z-justification correction applies to the LocationCurve fallback only;
                // analytical curves are already justification-corrected by Revit.
                if (rawStart != null && rawEnd != null)
                {
                    ApplyZJustificationCorrection(fi, ref rawStart, ref rawEnd);
                }
            }

            // The element produces no member and only a warning.
            if (rawStart == null || rawEnd == null)
            {
                model.Warnings.Add($"Element {fi.Id} has no extractable linear geometry");
                return;
            }

            // From here on the points are in converted coordinates, so splitting uses
            // _levelElevationsY rather than the feet list.
            var (startX, startY, startZ) = RevitUnitConverter.RevitToSkyCiv(rawStart.X, rawStart.Y, rawStart.Z);
            var (endX, endY, endZ) = RevitUnitConverter.RevitToSkyCiv(rawEnd.X, rawEnd.Y, rawEnd.Z);

            long revitId = fi.Id.Value;
            var memberType = DetermineMemberType(fi);
            var sectionId = GetOrCreateSection(fi, model);
            var materialId = GetOrCreateMaterial(fi, model);

            // FLOOR-LEVEL SPLITTING: a vertical column that spans several floor levels
            // decomposes into one LinearMember per storey. Non-vertical members and
            // other member types stay a single segment.
            var rotationAngle = GetRotationAngle(fi);
            var category = fi.Category?.Name ?? string.Empty;
            var fullStart = new Point3D(startX, startY, startZ);
            var fullEnd = new Point3D(endX, endY, endZ);

            // Only columns that pass the vertical test are split. Beams and raked columns always
            // stay one segment.
            var segments = (memberType == "column"
                            && ColumnSplitter.IsVertical(fullStart, fullEnd, 0.2))
                ? ColumnSplitter.Split(fullStart, fullEnd, _levelElevationsY, 0.025)
                : (IReadOnlyList<(Point3D Start, Point3D End)>)new[] { (fullStart, fullEnd) };

            for (int segIndex = 0; segIndex < segments.Count; segIndex++)
            {
                var (segStart, segEnd) = segments[segIndex];
                // Every segment gets its own id, but all segments share the element's revitId and
                // SourceGuid. A lookup by element id therefore returns every segment.
                _memberCounter++;
                double segLengthM = SegmentLengthM(segStart, segEnd);
                var member = new LinearMember
                {
                    Id = $"M{_memberCounter}",
                    RevitElementId = revitId,
                    SourceGuid = fi.UniqueId,
                    StartPoint = segStart,
                    EndPoint = segEnd,
                    Length = segLengthM,
                    MemberType = memberType,
                    SectionId = sectionId,
                    MaterialId = materialId,
                    RotationAngle = rotationAngle,
                    Category = category,
                    // Architectural columns leave load-bearing unknown (null);
                    // every other member is load-bearing.
                    LoadBearing = IsArchitecturalColumn(fi) ? (bool?)null : true
                };
                model.LinearMembers[member.Id] = member;

                // When the axis came from the analytical curve, record the analytical
                // endpoints at the member's two outer ends. Interior split points are
                // NOT analytically bound.
                if (usingAnalyticalCurve)
                {
                    // An unsplit member is both the first and the last segment, so it records both
                    // ends.
                    if (segIndex == 0)
                    {
                        model.AnalyticalConnections.Add(new AnalyticalConnection
                        {
                            RevitMemberId = revitId,
                            End = 0,
                            AnalyticalPoint = segStart
                        });
                    }
                    if (segIndex == segments.Count - 1)
                    {
                        model.AnalyticalConnections.Add(new AnalyticalConnection
                        {
                            RevitMemberId = revitId,
                            End = 1,
                            AnalyticalPoint = segEnd
                        });
                    }
                }
            }

            if (segments.Count > 1)
            {
                Log.Debug(
                    "Column elem {ElemId}: split into {N} segments across floor levels",
                    revitId, segments.Count);
            }
        }

        /// <summary>
        /// Straight-line segment length in metres (segments are in SkyCiv units).
        /// </summary>
        private static double SegmentLengthM(Point3D a, Point3D b)
        {
            // Uses whatever units the converted points are in. Points (0,0,0) and (3,4,0) give 5.
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Snaps near-horizontal beam segments onto the nearest floor-level elevation
        /// when they lie within the given tolerance of it, so beams meet the nodes placed
        /// at that level.
        ///
        /// Only near-horizontal segments are moved, so raked members and bracing are
        /// untouched. Analytical connections are updated alongside the geometry so the
        /// deviation record stays truthful.
        /// </summary>
        private void SnapHorizontalBeamsToLevels(PhysicalModel model, double tolMetres)
        {
            // With no levels or no members there is nothing to snap to.
            if (_levelElevationsY.Count == 0 || model.LinearMembers.Count == 0) return;

            int snapped = 0;
            double maxShift = 0;
            var touched = new HashSet<long>();
            foreach (var m in model.LinearMembers.Values)
            {
                // Only beams move. Columns keep their split points at the level lines.
                if (!string.Equals(m.MemberType, "beam", StringComparison.OrdinalIgnoreCase)) continue;
                var s = m.StartPoint; var e = m.EndPoint;
                double dx = e.X - s.X, dy = e.Y - s.Y, dz = e.Z - s.Z;
                // The ratio below divides the rise by this full 3D length. A 10 m beam rising 1.5
                // m gives 0.15 and counts as horizontal.
                double horiz = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (horiz < 1e-6) continue;
                // Horizontal test: the rise must be under 20 % of the length. Anything steeper
                // is genuinely raked (a pitched rafter or bracing) and is left alone.
                if (Math.Abs(dy) / horiz > 0.20) continue;

                // The nearest level is chosen by the beam's midpoint. For example, a midpoint at
                // 3.45 m with levels 0, 3.5 and 7 snaps to 3.5, a shift of 0.05. On a tie the
                // lower level is kept, because the comparison is strict and the levels are sorted.
                // Only the midpoint is tested, so the ends of a sloped beam can move further than
                // tolMetres.
                double memberZ = 0.5 * (s.Y + e.Y);
                double best = _levelElevationsY[0];
                double bestDelta = Math.Abs(memberZ - best);
                for (int i = 1; i < _levelElevationsY.Count; i++)
                {
                    double delta = Math.Abs(memberZ - _levelElevationsY[i]);
                    if (delta < bestDelta) { bestDelta = delta; best = _levelElevationsY[i]; }
                }
                if (bestDelta > tolMetres) continue;

                m.StartPoint = new Point3D(s.X, best, s.Z);
                m.EndPoint = new Point3D(e.X, best, e.Z);
                // Both ends now share one elevation, so the length becomes the plan length.
                m.Length = Math.Sqrt(dx * dx + dz * dz);
                if (bestDelta > maxShift) maxShift = bestDelta;
                touched.Add(m.RevitElementId);
                snapped++;
            }

            if (snapped == 0) return;

            // Keep the deviation record pointing at the truth: match each analytical
            // connection to its (possibly snapped) member by element id and end.
            if (model.AnalyticalConnections.Count > 0)
            {
                // Beams are never split, so each touched element id maps to exactly one member.
                var byElem = new Dictionary<long, (Point3D S, Point3D E)>();
                foreach (var m in model.LinearMembers.Values)
                {
                    if (!touched.Contains(m.RevitElementId)) continue;
                    byElem[m.RevitElementId] = (m.StartPoint, m.EndPoint);
                }
                foreach (var ac in model.AnalyticalConnections)
                {
                    if (!byElem.TryGetValue(ac.RevitMemberId, out var ep)) continue;
                    var node = ac.End == 0 ? ep.S : ep.E;
                    // X and Z of the analytical point are kept. Only Y follows the snapped member
                    // end.
                    ac.AnalyticalPoint = new Point3D(ac.AnalyticalPoint.X, node.Y, ac.AnalyticalPoint.Z);
                }
            }

            Log.Information(
                "Snapped {Snapped} horizontal beam centerlines to floor-level elevations (max shift {Mm:F1}mm)",
                snapped, maxShift * 1000.0);
        }

        /// <summary>
        /// Collect all Level elevations (in Revit internal feet and in metres) for the
        /// document. Used by <see cref="ExtractMember"/> to split vertical
        /// columns at every interior storey boundary.
        /// </summary>
        private void CollectLevelElevations(Document doc)
        {
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .ToList();

            // Cleared so a repeated Extract on the same instance does not accumulate levels.
            _levelElevationsFeet.Clear();
            _levelElevationsY.Clear();
            foreach (var lvl in levels)
            {
                _levelElevationsFeet.Add(lvl.Elevation);
                _levelElevationsY.Add(RevitUnitConverter.FeetToMeters(lvl.Elevation));
            }

            // Sorted ascending. Levels at equal elevations are kept as duplicates.
            _levelElevationsFeet.Sort();
            _levelElevationsY.Sort();
        }

        /// <summary>
        /// Build the physical-element → <c>AnalyticalMember</c> map ONCE per
        /// document so per-member lookup in <see cref="ExtractMember"/> is O(1).
        /// Each <c>AnalyticalMember</c> is enumerated and the association
        /// manager's <c>GetAssociatedElementId</c> gives the physical element.
        ///
        /// <para>
        /// Any failure leaves <c>_physicalToAnalytical</c> empty so every member
        /// falls back to the LocationCurve path — never abort the extract.
        /// </para>
        /// </summary>
        private void BuildPhysicalToAnalyticalMap(Document doc)
        {
            _physicalToAnalytical.Clear();
            try
            {
                var assocMgr = AnalyticalToPhysicalAssociationManager
                    .GetAnalyticalToPhysicalAssociationManager(doc);
                // A null manager leaves the map empty, so every member takes the LocationCurve
                // path.
                if (assocMgr == null)
                {
                    DalmeZa.DortaRex.Instance.Info(
                        "BuildPhysicalToAnalyticalMap: manager not available in this document");
                    return;
                }

                // Unbound analytical members return ElementId.InvalidElementId —
                // skip those to keep the map clean.
                int totalSeen = 0;
                foreach (var anaMember in new FilteredElementCollector(doc)
                    .OfClass(typeof(AnalyticalMember))
                    .Cast<AnalyticalMember>())
                {
                    totalSeen++;
                    var physicalId = assocMgr.GetAssociatedElementId(anaMember.Id);
                    // If two analytical members point at the same physical element, the last one
                    // enumerated wins.
                    if (physicalId != ElementId.InvalidElementId)
                        _physicalToAnalytical[physicalId] = anaMember;
                }

                DalmeZa.DortaRex.Instance.Info(
                    $"BuildPhysicalToAnalyticalMap: {_physicalToAnalytical.Count}/{totalSeen} " +
                    "AnalyticalMembers mapped to physical elements");
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Warn(
                    "BuildPhysicalToAnalyticalMap failed: all members will fall back to LocationCurve: " + ex.Message);
            }
        }

        private void ExtractFloorPlate(Floor floor, PhysicalModel model)
        {
            // Get floor thickness from the floor type
            double thickness = 0.2; // default 20cm in meters
            try
            {
                if (floor.FloorType != null)
                {
                    // The core thickness is in feet. A missing or non-double parameter keeps the
                    // 0.2 m default.
                    var structParam = floor.FloorType.get_Parameter(BuiltInParameter.STRUCTURAL_FLOOR_CORE_THICKNESS);
                    if (structParam != null && structParam.StorageType == StorageType.Double)
                    {
                        double thicknessFeet = structParam.AsDouble();
                        thickness = RevitUnitConverter.FeetToMeters(thicknessFeet);
                    }
                }
            }
            catch { }

            // Extract exact user-drawn boundary from top face outer loop (matches Revit UI)
            var vertices = ExtractTopFaceOuterLoopVertices(floor, thickness);

            // This also catches geometry failures, which return an empty or partial list.
            if (vertices.Count < 3)
            {
                model.Warnings.Add($"Floor {floor.Id} has insufficient boundary vertices ({vertices.Count})");
                return;
            }

            _plateCounter++;
            var plate = new PlateElement
            {
                Id = $"P{_plateCounter}",
                RevitElementId = floor.Id.Value,
                SourceGuid = floor.UniqueId,
                Vertices = vertices,
                Thickness = thickness,
                MaterialId = GetOrCreateMaterial(floor, model),
                PlateType = "shell",
                Category = "Floor"
            };

            model.PlateElements[plate.Id] = plate;
            Log.Debug("Extracted floor plate {PlateId}: {VertexCount} boundary vertices, thickness={Thickness:F3}m",
                plate.Id, vertices.Count, thickness);
        }

        /// <summary>
        /// Extract EXACT top-face outer loop vertices (user-drawn boundary, what Revit UI displays).
        /// Uses Revit's geometry API on the top horizontal face (maximum Z) instead of bounding box.
        /// Returns vertices in SkyCiv COORDINATES with METERS.
        /// </summary>
        private List<Point3D> ExtractTopFaceOuterLoopVertices(Element elem, double thicknessFallback)
        {
            var vertices = new List<Point3D>();

            try
            {
                var geometryElement = elem.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
                if (geometryElement == null) return vertices;

                // Find top horizontal face (maximum Z, normal pointing up: Z > 0.5)
                PlanarFace topFace = null;
                double topFaceMaxZ = double.MinValue;

                foreach (var geomObj in geometryElement)
                {
                    Solid solid = geomObj as Solid;

                    if (solid == null)
                    {
                        if (geomObj is GeometryInstance gi)
                        {
                            var instGeom = gi.GetInstanceGeometry();
                            // Only the first solid with positive volume in an instance is used.
                            solid = instGeom?.OfType<Solid>()
                                .FirstOrDefault(s => s.Volume > 0);
                        }
                    }

                    // Solids under 1e-9 ft³ are treated as empty.
                    if (solid == null || solid.Volume < 1e-9) continue;

                    foreach (Face face in solid.Faces)
                    {
                        if (!(face is PlanarFace pf)) continue;

                        // Check for upward-facing surface: normal Z > 0.5
                        if (pf.FaceNormal.Z < 0.5) continue;

                        // A normal Z of at least 0.5 means the face is within 60° of straight up.
                        // The face with the highest origin wins, and on a tie the first found is
                        // kept.
                        double faceOriginZ = pf.Origin.Z;
                        if (faceOriginZ > topFaceMaxZ)
                        {
                            topFaceMaxZ = faceOriginZ;
                            topFace = pf;
                        }
                    }
                }

                if (topFace == null) return vertices;

                // Extract outer loop (EdgeLoops[0]): exact user-drawn boundary
                var outerLoop = topFace.EdgeLoops[0];
                var seenCoords = new HashSet<string>(); // Skip duplicate vertices
                foreach (Edge edge in outerLoop)
                {
                    var curve = edge.AsCurve();
                    // Only start points are taken. In a closed loop each edge starts where the
                    // previous one ended, so each corner appears once. A curved edge contributes
                    // only its start point.
                    var ep = curve.GetEndPoint(0); // Start point in feet
                    // A 4-decimal key in feet is about 0.03 mm, so corners closer than that merge
                    // into one.
                    string coordKey = $"{ep.X:F4}|{ep.Y:F4}|{ep.Z:F4}";

                    if (!seenCoords.Add(coordKey)) continue;

                    var (skyX, skyY, skyZ) = RevitUnitConverter.RevitToSkyCiv(ep.X, ep.Y, ep.Z);
                    vertices.Add(new Point3D(skyX, skyY, skyZ));
                }
            }
            catch (Exception ex)
            {
                // Returns whatever was collected before the failure.
                Log.Debug(ex, "ExtractTopFaceOuterLoopVertices failed for {ElemId}", elem.Id);
            }

            return vertices;
        }

        private void ExtractWallPlate(Wall wall, PhysicalModel model)
        {
            // Curtain walls are building envelope, not structural
            if (wall.WallType?.Kind == WallKind.Curtain)
            {
                Log.Debug("Skipping curtain wall {WallId}", wall.Id);
                model.Metadata.NonStructuralExcludedCount++;
                RecordFlagged(model.Metadata.NonStructuralExcludedElements, wall, "Curtain wall");
                return;
            }

            // Non-structural walls: check if wall is marked as non-bearing
            try
            {
                var structUsageParam = wall.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM);
                // A wall with no usage parameter, or whose read throws, is kept as structural.
                // Only the value 0 excludes it.
                if (structUsageParam != null)
                {
                    int structUsage = structUsageParam.AsInteger();
                    // StructuralWallUsage: 0=NonBearing, 1=Bearing, 2=Shear, 3=Retaining
                    // Include only Bearing (1), Shear (2), Retaining (3)
                    if (structUsage == 0) // NonBearing
                    {
                        Log.Debug("Skipping non-structural wall {WallId}", wall.Id);
                        model.Metadata.NonStructuralExcludedCount++;
                        RecordFlagged(model.Metadata.NonStructuralExcludedElements, wall, "Non-bearing wall");
                        return;
                    }
                }
            }
            catch { }

            var locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null)
            {
                model.Warnings.Add($"Wall {wall.Id} has no LocationCurve");
                return;
            }
            var curve = locationCurve.Curve;

            // Z-extents start at the LocationCurve endpoint Z and are refined by the
            // wall's level constraints below.
            double baseZFeet = curve.GetEndPoint(0).Z;
            double topZFeet = baseZFeet;

            // Revit UI order: Base Constraint + Base Offset, then Top Constraint + Top Offset,
            // or Unconnected Height when the wall has no top level.
            try
            {
                // A throw anywhere in this block keeps the Z range set so far. In the worst case
                // that is the LocationCurve Z for both ends, which the bounding-box fallback then
                // handles.
                var baseLevel = wall.Document.GetElement(
                    wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId()
                    ?? ElementId.InvalidElementId) as Level;
                // WALL_HEIGHT_TYPE holds the top level's id. An invalid id gives null and the
                // unconnected-height path.
                var topLevel = wall.Document.GetElement(
                    wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId()
                    ?? ElementId.InvalidElementId) as Level;
                double baseOffFt = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0;
                double topOffFt  = wall.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET )?.AsDouble() ?? 0;
                if (baseLevel != null) baseZFeet = baseLevel.Elevation + baseOffFt;
                if (topLevel != null) topZFeet = topLevel.Elevation + topOffFt;
                else
                {
                    var heightParam = wall.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                    if (heightParam != null && heightParam.StorageType == StorageType.Double)
                        topZFeet = baseZFeet + heightParam.AsDouble();
                }
            }
            catch { }

            // Fallback: if topZFeet still equals baseZFeet, use the bounding box extents.
            if (System.Math.Abs(topZFeet - baseZFeet) < 1e-6)
            {
                // The bounding box spans the whole wall, so its Z extent replaces both base and
                // top.
                var bbPre = wall.get_BoundingBox(null);
                if (bbPre != null)
                {
                    baseZFeet = bbPre.Min.Z;
                    topZFeet  = bbPre.Max.Z;
                }
            }

            // Even the bounding box gave no height, so no plate can be built.
            if (System.Math.Abs(topZFeet - baseZFeet) < 1e-6)
            {
                model.Warnings.Add($"Wall {wall.Id} has zero height, skipping");
                return;
            }

            // Wall thickness from Wall.Width.
            double thickness = 0.2;
            try
            {
                // Wall.Width is in feet: 0.656 ft is about 0.2 m. If reading it fails, the 0.2 m
                // default stays.
                thickness = RevitUnitConverter.FeetToMeters(wall.Width);
            }
            catch { }
            
            int materialId = GetOrCreateMaterialForWall(wall, model);
            long revitId = wall.Id.Value;

            bool isCurved = !(curve is Line);
            List<XYZ> curveTessellation;

            if (curve is Line line)
            {
                curveTessellation = new List<XYZ> { line.GetEndPoint(0), line.GetEndPoint(1) };
            }
            else
            {
                var points = curve.Tessellate();
                if (points == null || points.Count < 2)
                {
                    model.Warnings.Add($"Wall {wall.Id}: curve tessellation returned no points, skipping");
                    return;
                }

                // Cap chord length at 0.5 m: longer chords are subdivided evenly.
                const double MaxChordFt = 0.5 / 0.3048;
                // Then drop interior points closer than 0.15 m to the previous kept point.
                const double MinChordFt = 0.15 / 0.3048;

                var dense = new List<XYZ> { points[0] };
                for (int k = 1; k < points.Count; k++)
                {
                    double chord = points[k - 1].DistanceTo(points[k]);
                    // A chord longer than 0.5 m is cut into equal pieces. For example, 1.2 m needs
                    // ceil(2.4) = 3 pieces of 0.4 m. The last piece ends on points[k], so that
                    // point is never added twice.
                    if (chord > MaxChordFt)
                    {
                        int pieces = (int)Math.Ceiling(chord / MaxChordFt);
                        for (int s = 1; s <= pieces; s++)
                        {
                            double t = (double)s / pieces;
                            dense.Add(new XYZ(
                                points[k - 1].X + t * (points[k].X - points[k - 1].X),
                                points[k - 1].Y + t * (points[k].Y - points[k - 1].Y),
                                points[k - 1].Z + t * (points[k].Z - points[k - 1].Z)));
                        }
                    }
                    else
                    {
                        dense.Add(points[k]);
                    }
                }
                curveTessellation = dense;

                if (curveTessellation.Count > 2)
                {
                    // The first and last points are always kept, so the final chord can end up
                    // shorter than 0.15 m.
                    var thinned = new List<XYZ> { curveTessellation[0] };
                    for (int k = 1; k < curveTessellation.Count - 1; k++)
                    {
                        if (thinned[thinned.Count - 1].DistanceTo(curveTessellation[k]) >= MinChordFt)
                            thinned.Add(curveTessellation[k]);
                    }
                    thinned.Add(curveTessellation[curveTessellation.Count - 1]);
                    curveTessellation = thinned;
                }
            }

            // Straight walls are decomposed by the openings the model itself carries
            // (doors and windows, from the hosting opening elements) plus the level lines.
            if (!isCurved && curveTessellation.Count == 2)
            {
                // Opening positions are compared against the chord in feet and against baseZFeet
                // and topZFeet, so they share those units. If any opening exists, the grid path
                // replaces the storey slicing below and the method returns.
                var openings = WallOpeningReader.GetOpenings(
                    wall, curveTessellation[0], curveTessellation[1], baseZFeet, topZFeet);
                if (openings.Count > 0)
                {
                    AddWallSegmentsWithOpenings(curveTessellation[0], curveTessellation[1],
                        baseZFeet, topZFeet, thickness, materialId, revitId, wall.UniqueId,
                        openings, model);
                    Log.Debug(
                        "Extracted wall {WallId} → {OpenCount} openings detected, decomposed into grid plates, height={H:F3}m, thickness={T:F3}m",
                        revitId, openings.Count,
                        RevitUnitConverter.FeetToMeters(topZFeet - baseZFeet), thickness);
                    return;
                }
            }

            // Slice each baseline segment into one plate per storey along the floor
            // levels that fall strictly inside the wall's Z-range.
            var zBreakpoints = BuildWallZBreakpointsFeet(baseZFeet, topZFeet, _levelElevationsFeet);

            for (int i = 0; i < curveTessellation.Count - 1; i++)
            {
                // Both points are taken at base height only to drop zero-length baseline pieces.
                var p1 = new XYZ(curveTessellation[i].X, curveTessellation[i].Y, baseZFeet);
                var p2 = new XYZ(curveTessellation[i + 1].X, curveTessellation[i + 1].Y, baseZFeet);
                if (p1.DistanceTo(p2) < 1e-6) continue;

                for (int j = 0; j < zBreakpoints.Count - 1; j++)
                {
                    double zLowFeet  = zBreakpoints[j];
                    double zHighFeet = zBreakpoints[j + 1];
                    // Coincident breakpoints produce no plate.
                    if (zHighFeet - zLowFeet < 1e-6) continue;

                    var v1 = new XYZ(curveTessellation[i].X,         curveTessellation[i].Y,         zLowFeet);
                    var v2 = new XYZ(curveTessellation[i + 1].X,     curveTessellation[i + 1].Y,     zLowFeet);
                    var v3 = new XYZ(curveTessellation[i + 1].X,     curveTessellation[i + 1].Y,     zHighFeet);
                    var v4 = new XYZ(curveTessellation[i].X,         curveTessellation[i].Y,         zHighFeet);

                    var wallVertices = new List<Point3D>(4);
                    foreach (var fp in new[] { v1, v2, v3, v4 })
                    {
                        var (skyX, skyY, skyZ) = RevitUnitConverter.RevitToSkyCiv(fp.X, fp.Y, fp.Z);
                        wallVertices.Add(new Point3D(skyX, skyY, skyZ));
                    }

                    // Plate ids run across floors and walls alike. One wall yields one plate per
                    // baseline segment per storey, all carrying the wall's element id, which
                    // ApplyLayerFacts matches on.
                    _plateCounter++;
                    var wallPlate = new PlateElement
                    {
                        Id = $"P{_plateCounter}",
                        RevitElementId = revitId,
                        SourceGuid = wall.UniqueId,
                        Vertices = wallVertices,
                        Thickness = thickness,
                        MaterialId = materialId,
                        PlateType = "shell",
                        Category = "Wall"
                    };

                    model.PlateElements[wallPlate.Id] = wallPlate;
                }
            }

            string typeLabel = isCurved ? "curved" : "straight";
            Log.Debug(
                "Extracted wall {WallId} → {Baseline} baseline segments × {Vert} vertical slices ({Type}), height={H:F3}m, thickness={T:F3}m",
                revitId,
                curveTessellation.Count - 1,
                zBreakpoints.Count - 1, typeLabel,
                RevitUnitConverter.FeetToMeters(topZFeet - baseZFeet), thickness);
        }

        /// <summary>
        /// Build the set of vertical Z breakpoints (internal feet) for a wall.
        /// Always contains [baseZFeet, topZFeet]; interior Revit Level
        /// elevations more than 25 mm inside both ends are added and sorted.
        /// </summary>
        private static List<double> BuildWallZBreakpointsFeet(
            double baseZFeet, double topZFeet, IReadOnlyList<double> levelElevationsFeet)
        {
            // 25 mm is about 0.082 ft. A level within that distance of either end is dropped so no
            // sliver plate forms. For example, base 0 ft, top 10 ft and levels at 0.05, 4 and 9.95
            // give [0, 4, 10].
            const double MinSegFt = 0.025 / 0.3048;

            double lowF = Math.Min(baseZFeet, topZFeet);
            double hiF  = Math.Max(baseZFeet, topZFeet);

            // SortedSet removes duplicates and sorts ascending, so the result is ascending even
            // when base lies above top.
            var set = new SortedSet<double>(Comparer<double>.Default) { baseZFeet, topZFeet };
            foreach (var lvl in levelElevationsFeet)
            {
                if (lvl <= lowF + MinSegFt || lvl >= hiF - MinSegFt) continue;
                set.Add(lvl);
            }
            return set.ToList();
        }

        private string DetermineMemberType(FamilyInstance fi)
        {
            // Architectural and structural columns are both typed "column";
            // everything else is a beam.
            var cat = fi.Category?.Id;
            // Anything without a category, and every non-column category including braces, is
            // typed beam.
            if (cat == null) return "beam";

            var catId = cat.Value;
            if (catId == (long)BuiltInCategory.OST_Columns) return "column";
            if (catId == (long)BuiltInCategory.OST_StructuralColumns) return "column";

            return "beam";
        }

        /// <summary>
        /// Whether the FamilyInstance is an architectural column (OST_Columns).
        /// </summary>
        private static bool IsArchitecturalColumn(FamilyInstance fi)
        {
            var cat = fi.Category?.Id;
            if (cat == null) return false;
            return cat.Value == (long)BuiltInCategory.OST_Columns;
        }

        /// <summary>
        /// Read a positive length parameter as mm, or null if missing/zero, so a
        /// zero-valued dimension falls through to the next source instead of
        /// producing a 0 mm section.
        /// </summary>
        private static double? ReadPositiveLengthMm(Parameter p)
            => (p == null || p.StorageType != StorageType.Double || p.AsDouble() <= 0.0)
                ? null
                : (double?)(p.AsDouble() * FtToMm);

        /// <summary>
        /// Resolves section properties for the given FamilyInstance: the type's
        /// section parameters, then the "b"/"h" parameters, then (for columns
        /// with no other dimension) the bounding box.
        /// </summary>
        private int GetOrCreateSection(FamilyInstance fi, PhysicalModel model)
        {
            string sectionName = fi.Name;
            string sectionType = "generic";
            double? width = null, height = null, diameter = null, thickness = null, flangeThickness = null;

            try
            {
                var symbol = fi.Symbol;
                if (symbol != null)
                {
                    sectionName = symbol.Name;
                    string nameLower = sectionName.ToLower();
                    string familyLower = (symbol.Family?.Name ?? string.Empty).ToLower();
                    string combinedLower = nameLower + " " + familyLower;
                    // The tests run in this order, so a name containing both "column" and "beam"
                    // becomes column. "l-" matches anywhere in the combined name.
                    if (combinedLower.Contains("column")) sectionType = "column";
                    else if (combinedLower.Contains("beam")) sectionType = "beam";
                    else if (combinedLower.Contains("tube") || combinedLower.Contains("pipe")) sectionType = "tube";
                    else if (combinedLower.Contains("angle") || combinedLower.Contains("l-")) sectionType = "angle";
                    else sectionType = "generic";

                    // Joists: tag them and withhold geometry.
                    if (FrameSectionDimensionResolver.ShouldWithholdGeometry(sectionName, symbol.Family?.Name))
                    {
                        // No dimensions are read for joists, so width and height stay null.
                        sectionType = "joist";
                    }
                    else
                    {
                        double? typeHeight = ReadPositiveLengthMm(
                            symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT));
                        double? typeWidth = ReadPositiveLengthMm(
                            symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH));
                        try
                        {
                            diameter = ReadPositiveLengthMm(
                                symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_DIAMETER));
                        }
                        catch { }
                        thickness = ReadPositiveLengthMm(
                            symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_I_WEBTHICKNESS));
                        try
                        {
                            flangeThickness = ReadPositiveLengthMm(
                                symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_I_FLANGETHICKNESS));
                        }
                        catch { }

                        double? paramB = ReadPositiveLengthMm(symbol.LookupParameter("b") ?? fi.LookupParameter("b"));
                        double? paramH = ReadPositiveLengthMm(symbol.LookupParameter("h") ?? fi.LookupParameter("h"));

                        bool isColumn = DetermineMemberType(fi) == "column";
                        double? bboxWidth = null, bboxDepth = null;

                        // Columns with no section dimension at all fall back to the
                        // plan extents of the instance bounding box.
                        if (isColumn && !typeWidth.HasValue && !typeHeight.HasValue && !diameter.HasValue
                            && (!paramB.HasValue || !paramH.HasValue))
                        {
                            try
                            {
                                var bb = fi.get_BoundingBox(null);
                                if (bb != null)
                                {
                                    // These are plan extents converted from feet to mm: 1.0 × 1.5
                                    // ft gives 304.8 × 457.2 mm. For a rotated column they are the
                                    // enclosing axis-aligned extents.
                                    bboxWidth = (bb.Max.X - bb.Min.X) * FtToMm;
                                    bboxDepth = (bb.Max.Y - bb.Min.Y) * FtToMm;
                                }
                            }
                            catch { }
                        }

                        var (resolvedWidth, resolvedHeight, source) =
                            FrameSectionDimensionResolver.Resolve(
                                isColumn,
                                typeWidth,
                                typeHeight,
                                paramB,
                                paramH,
                                bboxWidth,
                                bboxDepth);

                        width  = resolvedWidth;
                        height = resolvedHeight;

                        // A bounding-box result only arises for columns, so a generic name is
                        // retyped to column.
                        if (source == SectionDimensionSource.ColumnPlanBoundingBox &&
                            sectionType == "generic")
                        {
                            sectionType = "column";
                        }
                        // Unresolved results (None) are not logged.
                        if (source != SectionDimensionSource.None)
                        {
                            Log.Debug(
                                "Section '{Name}' (element {ElemId}): dims from {Source} ({W:F0}×{H:F0}mm)",
                                sectionName, fi.Id, source, width, height);
                        }
                    }
                }
            }
            catch { }

            // Sections are cached by type name only. The first instance resolved under a name
            // fixes the width, height, type and material for every later instance with that name,
            // whatever its own parameters or bounding box say.
            if (!_sectionIdByName.TryGetValue(sectionName, out int sectionId))
            {
                sectionId = ++_sectionCounter;
                _sectionIdByName[sectionName] = sectionId;
            }
            // This is checked apart from the name map, so a section already in model.Sections is
            // never rebuilt or overwritten.
            if (!model.Sections.ContainsKey(sectionId))
            {
                // The section's material comes from the first instance seen under this name.
                int sectionMatId = ReadMaterialFromRevit(fi, model);
                model.Sections[sectionId] = new Section
                {
                    Id = sectionId,
                    Name = sectionName,
                    SectionType = sectionType,
                    MaterialId = sectionMatId,
                    Width = width,
                    Height = height,
                    Diameter = diameter,
                    Thickness = thickness,
                    FlangeThickness = flangeThickness
                };

                Log.Debug("Created section {SectionId}: {Name} (type={Type}, h={H}mm, w={W}mm)",
                    sectionId, sectionName, sectionType,
                    height.HasValue ? height.Value.ToString("F0") : "?",
                    width.HasValue  ? width.Value.ToString("F0") : "?");
            }
            return sectionId;
        }

        private int GetOrCreateMaterial(FamilyInstance fi, PhysicalModel model) => ReadMaterialFromRevit(fi, model);
        private int GetOrCreateMaterial(Floor floor, PhysicalModel model) => ReadMaterialFromRevit(floor, model);
        private int GetOrCreateMaterialForWall(Wall wall, PhysicalModel model) => ReadMaterialFromRevit(wall, model);

        /// <summary>
        /// Read material from any Element: the structural material of its type, then of
        /// the instance, then the first of GetMaterialIds().
        /// </summary>
        private static int ReadMaterialFromRevit(Element elem, PhysicalModel model)
        {
            try
            {
                var doc = elem.Document;
                // STRUCTURAL_MATERIAL_PARAM is an ElementId parameter: read it as an element id.
                var matId = ElementId.InvalidElementId;
                {
                    // Read the parameter on the TYPE element first, then FALL BACK to the
                    // instance only when the type read returns Invalid.
                    var typeElemId = elem.GetTypeId();
                    // The type's structural material wins. The instance parameter is read only
                    // when the type gives Invalid.
                    if (typeElemId != null && typeElemId != ElementId.InvalidElementId)
                    {
                        var typeEl = doc.GetElement(typeElemId);
                        var typeParam = typeEl?.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                        if (typeParam != null && typeParam.StorageType == StorageType.ElementId)
                            matId = typeParam.AsElementId();
                    }
                    if (matId == ElementId.InvalidElementId)
                    {
                        var mp = elem.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                        if (mp != null && mp.StorageType == StorageType.ElementId)
                            matId = mp.AsElementId();
                    }
                }
                if (matId == ElementId.InvalidElementId)
                {
                    // The false argument leaves painted materials out. The first id returned is
                    // used.
                    var matIds = elem.GetMaterialIds(false);
                    if (matIds != null && matIds.Count > 0) matId = matIds.First();
                }
                // The id must resolve to a Material element. Anything else, including a read that
                // throws, ends in the fallback below.
                if (matId != null && matId != ElementId.InvalidElementId
                    && doc.GetElement(matId) is Autodesk.Revit.DB.Material revitMat)
                {
                    // The Revit material is added to model.Materials even when the element is then
                    // routed to a fallback id, so it still appears in the material list.
                    int id = GetOrAddRevitMaterial(revitMat, doc, model);
                    // A material with no resolvable class or density goes through the
                    // fallback supply so the element is recorded as defaulted.
                    return model.Materials[id].DensityAssumed
                        ? GetFallbackMaterial("other", model, elem)
                        : id;
                }
            }
            catch (Exception ex) { Log.Debug(ex, "ReadMaterialFromRevit failed for element {ElemId}", elem.Id); }

            // Absolute last resort: Revit supplied no usable material at all.
            return GetFallbackMaterial("other", model, elem);
        }

        /// <summary>
        /// Resolve a Revit Material to its class / grade / density.
        /// Uses the structural asset for class and density, falling back to
        /// name-based classification via StructuralMaterialClass.FromName().
        /// </summary>
        private static int GetOrAddRevitMaterial(Autodesk.Revit.DB.Material revitMat, Document doc, PhysicalModel model)
        {
            // Keeps the low 31 bits of the Revit id so the key is a non-negative int. An id of
            // 1234567 stays 1234567. Each Revit material is built once and then reused by every
            // later element.
            int id = (int)(revitMat.Id.Value & 0x7FFFFFFF);
            if (model.Materials.ContainsKey(id)) return id;

            string name = revitMat.Name;
            string matClass = StructuralMaterialClass.FromName(name);
            double density = 0;

            try
            {
                if (revitMat.StructuralAssetId != ElementId.InvalidElementId)
                {
                    if (doc.GetElement(revitMat.StructuralAssetId) is PropertySetElement psElem)
                    {
                        var asset = psElem.GetStructuralAsset();
                        matClass = asset.StructuralAssetClass switch
                        {
                            StructuralAssetClass.Metal    => StructuralMaterialClass.FromName(revitMat.Name) == StructuralMaterialClass.Aluminium
                                ? StructuralMaterialClass.Aluminium : StructuralMaterialClass.Steel,
                            StructuralAssetClass.Concrete => StructuralMaterialClass.Concrete,
                            StructuralAssetClass.Wood     => StructuralMaterialClass.Wood,
                            _                             => StructuralMaterialClass.Other
                        };
                        // 35.3147 is the number of cubic feet in a cubic metre, so a
                        // per-cubic-foot density becomes per cubic metre. For example, 70.8 per
                        // ft³ gives about 2500 per m³. A zero or negative asset density leaves 0,
                        // so the typical value below applies.
                        if (asset.Density > 0) density = asset.Density * 35.3147;
                    }
                }
            }
            catch { }

            // A typical-value density for an unclassified material is an assumption:
            // tag it DensityAssumed. Grade is the grade found in the name, else the name.
            bool densityAssumed = density <= 0 && matClass == StructuralMaterialClass.Other;
            // Only class Other with no asset density is flagged as assumed. Concrete, steel,
            // aluminium and wood take their typical density without the flag.
            if (density <= 0) density = StructuralMaterialClass.TypicalDensity(matClass);

            var extractedGrade = ExtractGradeFromName(revitMat.Name);
            model.Materials[id] = new Material
            {
                Id = id,
                Name = revitMat.Name,
                Class = matClass,
                Grade = string.IsNullOrEmpty(extractedGrade) ? revitMat.Name : extractedGrade,
                Density = density,
                DensityAssumed = densityAssumed
            };

            Log.Debug("Resolved Revit material '{Name}' → class={Class}, density={Density:F0} kg/m³",
                revitMat.Name, matClass, density);
            return id;
        }

        /// <summary>
        /// Records per-element facts on every plate of the element: load-bearing status,
        /// and from the type's compound structure the structural thickness, whether a
        /// structural deck exists, the structural material class, and whether the
        /// assembly is finish-only.
        /// </summary>
        private static void ApplyLayerFacts(
            PhysicalModel model, Element elem,
            HostObjAttributes type, Document doc)
        {
            long elemId = GetElementIdValue(elem.Id);
            // Load-bearing evidence: WALL_STRUCTURAL_USAGE_PARAM for walls (0 NonBearing,
            // 1 Bearing, 2 Shear, 3 Retaining), FLOOR_PARAM_IS_STRUCTURAL for floors.
            var lbParam = elem.get_Parameter(elem is Wall
                ? BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM
                : BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            // Uses greater than 0, so wall usage 1, 2 or 3 and a structural floor flag of 1 give
            // true, and 0 gives false. A missing or non-integer parameter gives null, which
            // overwrites any earlier value on the plates.
            bool? elemLb = (lbParam != null && lbParam.StorageType == StorageType.Integer)
                ? (bool?)(lbParam.AsInteger() > 0) : null;
            foreach (var pl in model.PlateElements.Values
                .Where(pl => pl.RevitElementId == elemId)) pl.LoadBearing = elemLb;

            var cs = type?.GetCompoundStructure();
            if (cs == null) return;
            var layers = cs.GetLayers();

            // An assembly counts as finish-only when it has layers of non-zero width but none of
            // them is structure, substrate or structural deck. For example, 12 mm plaster plus 50
            // mm insulation counts; any width of structure layer does not.
            bool finishOnly =
                layers.Any(l => l.Width > 0) &&
                !layers.Any(l => l.Width > 0 && (l.Function == MaterialFunctionAssignment.Structure
                    || l.Function == MaterialFunctionAssignment.Substrate
                    || l.Function == MaterialFunctionAssignment.StructuralDeck));

            // Without a structure-function layer, fall back to the widest concrete,
            // masonry or wood layer.
            double structWidth = layers
                .Where(l => l.Function == MaterialFunctionAssignment.Structure)
                .Sum(l => l.Width);
            // If no layer is marked Structure, the widest layer whose material name classifies as
            // concrete, masonry or wood is used. If there is none, the result is 0.
            if (structWidth <= 0)
                structWidth = layers
                    .Where(l => doc.GetElement(l.MaterialId) is Autodesk.Revit.DB.Material m
                        && (StructuralMaterialClass.FromName(m.Name)
                            is StructuralMaterialClass.Concrete or StructuralMaterialClass.Masonry or StructuralMaterialClass.Wood))
                    .Select(l => l.Width).DefaultIfEmpty(0).Max();
            bool composite = layers.Any(l => l.Function == MaterialFunctionAssignment.StructuralDeck);
            // Takes the class of the widest Structure layer whose material name classifies as
            // something other than Other. With no such layer the result is null, and null is
            // written to StructuralClass.
            string deckClass = layers
                .Where(l => l.Function == MaterialFunctionAssignment.Structure)
                .Select(l => (l.Width, cls: doc.GetElement(l.MaterialId) is Autodesk.Revit.DB.Material m
                    ? StructuralMaterialClass.FromName(m.Name) : StructuralMaterialClass.Other))
                .Where(x => x.cls != StructuralMaterialClass.Other)
                .OrderByDescending(x => x.Width).Select(x => x.cls).FirstOrDefault();

            long id = GetElementIdValue(elem.Id);
            foreach (var plate in model.PlateElements.Values.Where(pl => pl.RevitElementId == id))
            {
                // StructuralThickness is left unchanged when no structural width was found. The
                // width is in feet: 0.656 ft is about 0.2 m.
                if (structWidth > 0)
                    plate.StructuralThickness = RevitUnitConverter.FeetToMeters(structWidth);
                plate.CompositeDeck = composite;
                plate.StructuralClass = deckClass;
                // FinishOnly is only ever set to true here, never reset to false.
                if (finishOnly) plate.FinishOnly = true;
            }
        }

        /// <summary>
        /// Last-resort material supply when Revit yields no usable material, so the
        /// material list stays complete and every section can resolve a material_id.
        /// <list type="bullet">
        /// <item>concrete → 2 ("C25/30", density 2500)</item>
        /// <item>unknown wall/floor → 4 ("Unknown material", density 2400, DensityAssumed)</item>
        /// <item>other unknown → 3 ("Unknown material", density 7850, DensityAssumed)</item>
        /// <item>anything else → 1 ("S355", density 7850)</item>
        /// </list>
        /// </summary>
        private static int GetFallbackMaterial(
            string matClass, PhysicalModel model, Element elem)
        {
            // This is counted on every call, including repeat calls for the same element.
            model.Metadata.DefaultMaterialElementCount++;
            bool isConcrete = matClass == StructuralMaterialClass.Concrete;
            bool isUnknownNonEmpty = matClass == StructuralMaterialClass.Other;
            bool isMwall = isUnknownNonEmpty && (elem is Floor || elem is Wall);
            // Example mappings: class Other on a Wall or Floor gives 4 (density 2400). Other on
            // any other element gives 3 (7850). Concrete gives 2 (2500). Any other class gives 1
            // (7850).
            int fallbackId = isConcrete ? 2 : (isMwall ? 4 : (isUnknownNonEmpty ? 3 : 1));
            string fallbackName = isConcrete ? "C25/30"
                                : (isUnknownNonEmpty ? "Unknown material" : "S355");
            // Each fallback id is created once. The class passed on that first call is what gets
            // stored.
            if (!model.Materials.ContainsKey(fallbackId))
            {
                model.Materials[fallbackId] = new Material
                {
                    Id = fallbackId,
                    Name = fallbackName,
                    Class = matClass,
                    Grade = fallbackName,
                    Density = isConcrete ? 2500 : (isMwall ? 2400 : 7850),
                    DensityAssumed = isUnknownNonEmpty
                };
            }

            // Record the element so the defaulted-material list can link to it.
            RecordFlagged(model.Metadata.DefaultMaterialElements, elem,
                "Defaulted to " + fallbackName);

            return fallbackId;
        }

        private static void RecordFlagged(List<FlaggedElementRef> list, Element elem, string reason)
        {
            try
            {
                list.Add(new FlaggedElementRef
                {
                    ElementId = GetElementIdValue(elem.Id),
                    Category = elem.Category?.Name ?? "Unknown category",
                    LevelName = GetLevelName(elem),
                    Reason = reason
                });
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "RecordFlagged failed for element {ElemId}", elem?.Id);
            }
        }

        private static long GetElementIdValue(ElementId id)
        {
            return id.Value;
        }

        private static string GetLevelName(Element elem)
        {
            try
            {
                var doc = elem.Document;
                var levelId = ElementId.InvalidElementId;
                // A FamilyInstance's own level wins. Other elements try the schedule level, then
                // the level, then the family level parameter.
                if (elem is FamilyInstance fi && fi.LevelId != ElementId.InvalidElementId)
                {
                    levelId = fi.LevelId;
                }
                else
                {
                    var p = elem.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM)
                        ?? elem.get_Parameter(BuiltInParameter.LEVEL_PARAM)
                        ?? elem.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                    if (p != null && p.StorageType == StorageType.ElementId) levelId = p.AsElementId();
                }
                if (levelId != ElementId.InvalidElementId && doc.GetElement(levelId) is Level lvl) return lvl.Name;
            }
            catch { }
            return "Unknown level";
        }

        /// <summary>"metric" / "imperial" — the project's own display units.</summary>
        private static string GetProjectDisplayUnitSystem(Document doc)
        {
            try
            {
                var units = doc.GetUnits();
                var typeId = units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId();
                // The substring "meters" also matches millimeters and centimeters, so those count
                // as metric. Feet and inches give imperial. A read failure gives metric.
                return typeId.TypeId.IndexOf("meters", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "metric" : "imperial";
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Could not read the project's display unit system - defaulting metadata to 'metric'.");
                return "metric";
            }
        }

        private static string ExtractGradeFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // Matches a whole-word S plus three digits, C plus two digits with an optional /two
            // digits, or GL plus digits with an optional letter, ignoring case, and returns it
            // uppercased. For example, "Concrete c30/37" gives "C30/37" and "Steel S355" gives
            // "S355". No match returns empty, and the caller then uses the full name.
            var match = System.Text.RegularExpressions.Regex.Match(name, @"\b(S\d{3}|C\d{2}(/\d{2})?|GL\d+[a-z]?)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Value.ToUpperInvariant() : string.Empty;
        }

        /// <summary>
        /// Look up the <see cref="AnalyticalMember"/> mapped to this element by
        /// <see cref="BuildPhysicalToAnalyticalMap"/> and return its curve endpoints
        /// as the member's start/end points. The resolved Z range (metres) is tracked
        /// for the extraction summary.
        /// </summary>
        private bool TryGetAnalyticalCurve(FamilyInstance fi, out XYZ start, out XYZ end)
        {
            start = null;
            end = null;
            try
            {
                if (_physicalToAnalytical.TryGetValue(fi.Id, out var anaMember))
                {
                    var ac = anaMember.GetCurve();

                    // A curve of 1e-6 ft or shorter counts as absent, and the member falls back to
                    // the LocationCurve.
                    if (ac != null && ac.Length > 1e-6)
                    {
                        start = ac.GetEndPoint(0);
                        end   = ac.GetEndPoint(1);

                        // 0.3048 m per foot. The min and max cover both ends of every resolved
                        // curve.
                        double zS_m = start.Z * 0.3048;
                        double zE_m = end.Z * 0.3048;
                        _analyticalCurveResolved++;
                        if (zS_m < _analyticalCurveMinZ_m) _analyticalCurveMinZ_m = zS_m;
                        if (zE_m < _analyticalCurveMinZ_m) _analyticalCurveMinZ_m = zE_m;
                        if (zS_m > _analyticalCurveMaxZ_m) _analyticalCurveMaxZ_m = zS_m;
                        if (zE_m > _analyticalCurveMaxZ_m) _analyticalCurveMaxZ_m = zE_m;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "TryGetAnalyticalCurve lookup failed, will use LocationCurve");
            }

            return false;
        }

        /// <summary>
        /// Z-justification correction for LocationCurve-derived, near-horizontal members:
        /// shifts the axis by half the instance's bounding-box depth (feet).
        ///
        ///   z_just == 0 → shift DOWN by H/2
        ///   z_just == 3 → shift UP by H/2
        ///   z_just == 1 → no change
        ///
        /// Not applied to analytical curves, which Revit has already justified.
        /// </summary>
        private static void ApplyZJustificationCorrection(
            FamilyInstance fi, ref XYZ rawStart, ref XYZ rawEnd)
        {
            try
            {
                double segLen = rawStart.DistanceTo(rawEnd);
                if (segLen < 1e-6) return;

                // Near-horizontal members only — steep members get no correction.
                if (Math.Abs(rawStart.Z - rawEnd.Z) / segLen > 0.2) return;

                var zJustParam = fi.get_Parameter(BuiltInParameter.Z_JUSTIFICATION);
                if (zJustParam == null || zJustParam.StorageType != StorageType.Integer) return;
                int zJust = zJustParam.AsInteger();
                // Centre justification needs no shift. Values other than 0, 1 and 3 give a zero
                // shift and return below.
                if (zJust == 1) return;

                var bb = fi.get_BoundingBox(null);
                if (bb == null) return;
                // The full bounding-box height of the instance is taken as the section depth.
                double hFt = bb.Max.Z - bb.Min.Z;
                // Sanity: must be a plausible section depth.
                if (hFt < 0.05 || hFt > 5.0) return;

                // The accepted depth range of 0.05–5 ft is about 15 mm to 1.52 m. For example, a 2
                // ft deep member with z_just 0 moves both ends down 1 ft.
                double shiftFt = zJust switch
                {
                    0 => -hFt / 2.0,
                    3 => +hFt / 2.0,
                    _ => 0.0
                };
                if (Math.Abs(shiftFt) < 1e-4) return;

                // Depth and shift are logged in inches, 12 per foot.
                Log.Information("Z-justification correction: z_just={J} depth={D:F1}\" shift={S:F2}\" for elem {Id}",
                    zJust, hFt * 12, shiftFt * 12, fi.Id.Value);

                rawStart = new XYZ(rawStart.X, rawStart.Y, rawStart.Z + shiftFt);
                rawEnd   = new XYZ(rawEnd.X,   rawEnd.Y,   rawEnd.Z   + shiftFt);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "ApplyZJustificationCorrection failed");
            }
        }

        /// <summary>
        /// Gets rotation angle (in degrees) from family instance.
        /// Returns 0.0 if rotation data not available.
        /// </summary>
        private double GetRotationAngle(FamilyInstance fi)
        {
            try
            {
                // Attempt to read rotation from the instance
                Parameter rotParam = null;
                try { rotParam = fi.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE); } catch { }

                // The instance value wins over the symbol value. For example, π/2 radians gives
                // 90°.
                if (rotParam != null && rotParam.StorageType == StorageType.Double)
                {
                    // Rotation parameter is in radians; convert to degrees
                    return rotParam.AsDouble() * (180.0 / Math.PI);
                }

                // Fallback: try to read from FamilySymbol level
                var symbol = fi.Symbol;
                if (symbol != null)
                {
                    try
                    {
                        var symRotParam = symbol.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
                        if (symRotParam != null && symRotParam.StorageType == StorageType.Double)
                        {
                            return symRotParam.AsDouble() * (180.0 / Math.PI);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not extract rotation angle from element, using default 0°");
            }

            return 0.0; // No rotation by default
        }

        /// <summary>
        /// Partition the wall rectangle (baseline × height) at each hosted opening's
        /// edges and at the interior floor levels, and emit one plate per cell whose
        /// midpoint does not lie inside an opening. Every plate carries the wall's
        /// element id.
        /// </summary>
        private void AddWallSegmentsWithOpenings(
            XYZ p0, XYZ p1, double baseZ, double topZ, double thickness, int matId, long revitId,
            string uniqueId, List<WallOpening> openings, PhysicalModel model)
        {
            if (openings == null || openings.Count == 0) return;

            // The 25 mm rule applies to level lines only. Opening edges, sills and heads are added
            // at their exact positions.
            const double MinSegFt = 0.025 / 0.3048;
            double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
            double chordLen = Math.Sqrt(dx * dx + dy * dy);
            if (chordLen < 1e-6) return;

            // Unit direction along the chord, so a u distance in feet maps back to a plan point
            // from p0.
            double ux = dx / chordLen, uy = dy / chordLen;

            var uWall = new SortedSet<double>(Comparer<double>.Default) { 0, chordLen };
            var vWall = new SortedSet<double>(Comparer<double>.Default) { baseZ, topZ };

            // Horizontal (u) breakpoints at the opening edges along the wall.
            foreach (var op in openings)
            {
                uWall.Add(op.ULeft);
                uWall.Add(op.URight);

                // Opening sill and head heights also split the wall vertically.
                if (op.VBase > baseZ && op.VBase < topZ) vWall.Add(op.VBase);
                if (op.VTop  > baseZ && op.VTop  < topZ) vWall.Add(op.VTop);
            }

            // Level elevations inside the wall's Z-extent.
            foreach (var lvl in _levelElevationsFeet)
            {
                if (lvl <= baseZ + MinSegFt || lvl >= topZ - MinSegFt) continue;
                vWall.Add(lvl);
            }

            var uBp = uWall.ToList();
            var vBp = vWall.ToList();

            for (int i = 0; i < uBp.Count - 1; i++)
            {
                double uLo = uBp[i], uHi = uBp[i + 1];
                // Cells thinner than 1e-4 ft in either direction are skipped.
                if (uHi - uLo < 1e-4) continue;

                for (int j = 0; j < vBp.Count - 1; j++)
                {
                    double vLo = vBp[j], vHi = vBp[j + 1];
                    if (vHi - vLo < 1e-4) continue;

                    double uMid = (uLo + uHi) / 2.0;
                    double vMid = (vLo + vHi) / 2.0;
                    // A cell is dropped only if its midpoint lies strictly inside an opening. For
                    // example, a wall 10 ft long and 10 ft high with an opening at u 3–5 and v 0–7
                    // gives u breakpoints 0, 3, 5, 10 and v breakpoints 0, 7, 10. That is six
                    // cells, and five plates after the opening cell is removed.
                    bool inOpening = openings.Any(op => uMid > op.ULeft && uMid < op.URight
                                                     && vMid > op.VBase && vMid < op.VTop);
                    if (inOpening) continue;

                    var v1 = new XYZ(p0.X + uLo * ux, p0.Y + uLo * uy, vLo);
                    var v2 = new XYZ(p0.X + uHi * ux, p0.Y + uHi * uy, vLo);
                    var v3 = new XYZ(p0.X + uHi * ux, p0.Y + uHi * uy, vHi);
                    var v4 = new XYZ(p0.X + uLo * ux, p0.Y + uLo * uy, vHi);

                    var wallVertices = new List<Point3D>(4);
                    foreach (var fp in new[] { v1, v2, v3, v4 })
                    {
                        var (skyX, skyY, skyZ) = RevitUnitConverter.RevitToSkyCiv(fp.X, fp.Y, fp.Z);
                        wallVertices.Add(new Point3D(skyX, skyY, skyZ));
                    }

                    _plateCounter++;
                    var wallPlate = new PlateElement
                    {
                        Id = $"P{_plateCounter}",
                        RevitElementId = revitId,
                        SourceGuid = uniqueId,
                        Vertices = wallVertices,
                        Thickness = thickness,
                        MaterialId = matId,
                        PlateType = "shell",
                        Category = "Wall"
                    };

                    model.PlateElements[wallPlate.Id] = wallPlate;
                }
            }
        }
    }
}
