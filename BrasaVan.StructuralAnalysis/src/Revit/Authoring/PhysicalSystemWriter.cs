using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Systems;
using BrasaVan.StructuralAnalysis.Revit.Services;

namespace BrasaVan.StructuralAnalysis.Revit.Authoring
{
    /// <summary>
    /// Writes the actual structural elements for the chosen layout + system, level by level.
    /// For each planned level above the base: a covering slab and, with a post-and-beam system,
    /// beams along the grid; columns rise from each storey to the next planned level.
    /// The snapped preview grid elements are erased first.
    /// Pure main-thread Revit API work, no networking. Grid lines come from
    /// <see cref="ColumnGridPlanner"/>. All measurements are derived from the placed grid.
    /// </summary>
    public class PhysicalSystemWriter
    {
        private readonly Document _doc;

        private const int MaxLevels = 12;    // safety cap for very tall/odd grids

        /// <summary>Elements created, per category (framing beams, columns, floors).</summary>
        public int Columns { get; private set; }
        public int Beams { get; private set; }
        public int Floors { get; private set; }

        /// <summary>Levels where a floor already existed — the writer leaves that slab and
        /// adds only the columns/beams.</summary>
        public int FloorsSkipped { get; private set; }

        /// <summary>How many snapped "preview" grid elements the writer erased.</summary>
        public int PreviewDeleted { get; private set; }

        /// <summary>Non-fatal problems (no structural family loaded, a single placement failed…).</summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <param name="doc">The document to write into.</param>
        public PhysicalSystemWriter(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>Writes the structural system through model space (metres in, feet for the API).</summary>
        /// <param name="grid">The grid providing levels and span lines.</param>
        /// <param name="system">The structural system to build.</param>
        /// <param name="estDepthM">Estimated beam/slab depth in metres (kept for API compatibility).</param>
        /// <param name="addColumns">When true, add columns at grid lines even if the grid has none.</param>
        /// <param name="previewElementIds">The snapped preview grid's element ids (deleted).</param>
        public void Write(StructuralGrid grid, StructuralSystemType system, double estDepthM, bool addColumns,
                          IEnumerable<long> previewElementIds)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));

            // Previews are erased before any check, so they are removed even when the
            // missing-levels return below places nothing.
            DeletePreview(previewElementIds);

            // Only these three systems get beams. Any other system gets slabs and columns only.
            bool postBeam = system == StructuralSystemType.TwoWayBeamAndSlab
                            || system == StructuralSystemType.CompositeSteelDeck
                            || system == StructuralSystemType.OneWayBeamAndSlab;
            // Two-way beam-and-slab and composite deck systems span beams in both directions.
            bool twoWay = system == StructuralSystemType.TwoWayBeamAndSlab
                          || system == StructuralSystemType.CompositeSteelDeck;
            // Columns are placed when the grid already has them or when the caller asks for them.
            bool wantCols = grid.HasColumns || addColumns;

            List<Level> levels = GetLevelsByElevation();
            if (levels.Count == 0)
            {
                Warnings.Add("No Levels in the document; cannot place structural elements.");
                return;
            }

            // Planned structural levels (metres, may include the synthetic base level), sorted.
            var plan = new List<double>(grid.LevelElevations);
            // Sorting makes index 0 the lowest level and lets each column run from plan[i - 1] up
            // to plan[i].
            plan.Sort();
            if (plan.Count == 0)
                plan.Add(grid.TypicalStoreyHeight > 1.0 ? grid.TypicalStoreyHeight : 3.5);

            // Grid spans drive slab/beam/column layout — a single span still gets a slab and its beams.
            (List<double> aLines, List<double> bLines) =
                ColumnGridPlanner.Plan(grid, addColumns: addColumns);
            // The first and last entries are taken as the extent, so both lists must be non-empty
            // and sorted ascending. Indexing [0] throws on an empty list.
            double minA = aLines[0], maxA = aLines[aLines.Count - 1];
            double minB = bLines[0], maxB = bLines[bLines.Count - 1];

            FloorType floorType = FindFloorType();
            // Every system except the composite steel deck prefers a concrete-named family. When
            // none matches, the first symbol of the category is used anyway.
            bool concrete = system != StructuralSystemType.CompositeSteelDeck;
            FamilySymbol beamSym = postBeam ? FindSymbol(BuiltInCategory.OST_StructuralFraming, concrete) : null;
            FamilySymbol colSym = wantCols ? FindSymbol(BuiltInCategory.OST_StructuralColumns, concrete) : null;

            if (postBeam && beamSym == null)
                Warnings.Add("No structural framing family is loaded in this model, so beams could not be created. " +
                             "Load a structural framing (beam) family and re-run.");
            if (wantCols && colSym == null)
                Warnings.Add("No structural column family is loaded in this model, so columns could not be created. " +
                             "Load a structural column family and re-run.");
            if (floorType == null)
                Warnings.Add("No floor type is available, so the slab could not be created.");

            // Existing floors, by elevation — don't stack a new slab on top.
            var existingFloorElevsFeet = CollectExistingFloorElevationsFeet();

            // Planned levels past the twelfth get no slab, beams or columns.
            int planned = Math.Min(plan.Count, MaxLevels);
            for (int i = 0; i < planned; i++)
            {
                double y = plan[i];
                // The synthetic base (terre-plein) level has no building structure above it.
                bool hasStructureHere = i > 0 || plan.Count == 1;

                // Planned elevations snap to the nearest existing Revit level. Several planned
                // levels can map to the same Level, and on a tie the lower one wins because the
                // comparison is strict.
                Level lv = NearestLevel(levels, y);

                if (hasStructureHere)
                {
                    // A single line in either direction gives min == max and a zero-area outline,
                    // so no slab is attempted.
                    if (floorType != null && maxA > minA && maxB > minB)
                        CreateFloor(floorType, lv, minA, minB, maxA, maxB, y, existingFloorElevsFeet);

                    // Beams span the GRID: along each span line at each column line (2-way combo).
                    if (beamSym != null)
                        CreateBeams(aLines, bLines, beamSym, lv, y, twoWay);
                }

                // Columns rise from the planned level below UP to this one.
                if (colSym != null && i > 0)
                {
                    // If both planned elevations snap to the same Level, the column's base and top
                    // are that same level.
                    Level baseLv = NearestLevel(levels, plan[i - 1]);
                    CreateColumns(aLines, bLines, colSym, baseLv, lv, plan[i - 1]);
                }
            }
        }

        /// <summary>Creates a column at every grid intersection, base→next level.</summary>
        private void CreateColumns(List<double> aLines, List<double> bLines, FamilySymbol sym,
                                   Level baseLevel, Level topLevel, double baseY)
        {
            Activate(sym);
            // Planned elevations are in metres. Revit's internal length unit is feet.
            double y = baseY * RevitUnitConverter.FeetPerMeter;

            foreach (double a in aLines)
            {
                foreach (double b in bLines)
                {
                    try
                    {
                        var location = new XYZ(a * RevitUnitConverter.FeetPerMeter,
                                               b * RevitUnitConverter.FeetPerMeter,
                                               y);
                        FamilyInstance col = _doc.Create.NewFamilyInstance(
                            location, sym, baseLevel, StructuralType.Column);

                        // Column spans the BASE level up to the NEXT planned level.
                        col.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(baseLevel.Id);
                        // These parameters may be absent on some families. The null-conditional
                        // calls then skip the assignment instead of throwing.
                        Parameter top = col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                        top?.Set(topLevel.Id);
                        // Columns start exactly at their base level — the slab's extrusion depth
                        // is what bites into the structure below, not a column offset.
                        col.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(0.0);
                        col.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(0.0);
                        Columns++;
                    }
                    catch (Exception ex)
                    {
                        // One failed intersection is recorded and the rest still get columns.
                        // Columns counts successes only.
                        Warnings.Add($"Column at ({a:F1},{b:F1}) failed: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Beams along the grid at a level's Y: whole span lines between the column rings
        /// (a-direction at each b-line), plus b-direction lines between rings when two-way.
        /// </summary>
        private void CreateBeams(List<double> aLines, List<double> bLines, FamilySymbol sym,
                                 Level level, double levelY, bool twoWay)
        {
            Activate(sym);
            double y = levelY * RevitUnitConverter.FeetPerMeter;
            double minA = aLines[0], maxA = aLines[aLines.Count - 1];
            double minB = bLines[0], maxB = bLines[bLines.Count - 1];

            // a-direction span lines: one per b line, between the first and last a lines.
            foreach (double b in bLines)
                TryBeam(sym, level,
                        new XYZ(minA * RevitUnitConverter.FeetPerMeter, b * RevitUnitConverter.FeetPerMeter, y),
                        new XYZ(maxA * RevitUnitConverter.FeetPerMeter, b * RevitUnitConverter.FeetPerMeter, y));

            if (twoWay)
            {
                // b-direction span lines: one per a line.
                foreach (double a in aLines)
                    TryBeam(sym, level,
                            new XYZ(a * RevitUnitConverter.FeetPerMeter, minB * RevitUnitConverter.FeetPerMeter, y),
                            new XYZ(a * RevitUnitConverter.FeetPerMeter, maxB * RevitUnitConverter.FeetPerMeter, y));
            }
        }

        private void TryBeam(FamilySymbol sym, Level level, XYZ p0, XYZ p1)
        {
            // With one line in a direction, the first and last coordinates are equal, so the span
            // collapses to a point. It is skipped instead of letting Line.CreateBound throw on a
            // zero-length curve.
            if (p0.DistanceTo(p1) < 0.001) return;        // degenerate (single column in this direction)
            try
            {
                Line line = Line.CreateBound(p0, p1);
                _doc.Create.NewFamilyInstance(line, sym, level, StructuralType.Beam);
                Beams++;
            }
            catch (Exception ex)
            {
                Warnings.Add($"Beam failed: {ex.Message}");
            }
        }

        /// <summary>Builds a slab over the grid extent at a level's elevation.</summary>
        private void CreateFloor(FloorType floorType, Level level,
                                 double a0, double b0, double a1, double b1, double levelY,
                                 List<double> existingFloorElevsFeet)
        {
            // Never stack a slab: if there's already a floor at/near this elevation, leave it
            // (it's kept) and add only the columns/beams.
            double elevFt = levelY * RevitUnitConverter.FeetPerMeter;
            // 0.6 m × 3.28084 ft/m ≈ 1.9685 ft. An existing floor whose elevation is within this
            // of the planned level counts as already there, so one at 3.0 m suppresses a slab
            // planned at 3.5 m. The comparison is strict.
            const double tolFt = 1.9685039370078736;   // ≈600 mm
            foreach (double f in existingFloorElevsFeet)
            {
                if (Math.Abs(f - elevFt) < tolFt)
                {
                    FloorsSkipped++;
                    Warnings.Add("A floor already exists at level '" + level.Name +
                                 "', so no new slab was created there (kept the existing one).");
                    return;
                }
            }

            try
            {
                double y = levelY * RevitUnitConverter.FeetPerMeter;
                var pts = new[]
                {
                    new XYZ(a0 * RevitUnitConverter.FeetPerMeter, b0 * RevitUnitConverter.FeetPerMeter, y),
                    new XYZ(a1 * RevitUnitConverter.FeetPerMeter, b0 * RevitUnitConverter.FeetPerMeter, y),
                    new XYZ(a1 * RevitUnitConverter.FeetPerMeter, b1 * RevitUnitConverter.FeetPerMeter, y),
                    new XYZ(a0 * RevitUnitConverter.FeetPerMeter, b1 * RevitUnitConverter.FeetPerMeter, y)
                };
                var loop = new CurveLoop();
                for (int i = 0; i < pts.Length; i++)
                    loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Length]));

                Floor.Create(_doc, new List<CurveLoop> { loop }, floorType.Id, level.Id);
                Floors++;
            }
            catch (Exception ex)
            {
                Warnings.Add($"Floor failed: {ex.Message}");
            }
        }

        /// <summary>Erases the snapped "preview" grid elements.</summary>
        private void DeletePreview(IEnumerable<long> ids)
        {
            if (ids == null) return;
            foreach (long raw in ids)
            {
                try
                {
                    ElementId eid = ToElementId(raw);
                    // Ids no longer in the document are skipped, so PreviewDeleted counts only
                    // actual deletions. Any delete error is swallowed.
                    if (_doc.GetElement(eid) != null)
                    {
                        _doc.Delete(eid);
                        PreviewDeleted++;
                    }
                }
                catch
                {
                    // already gone / not deletable — ignore
                }
            }
        }

        /// <summary>Elevations (feet) of existing floors in the document, so we
        /// don't stack a new slab on a level that already has one.</summary>
        private List<double> CollectExistingFloorElevationsFeet()
        {
            var result = new List<double>();
            var floors = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Floors).OfClass(typeof(Floor)).WhereElementIsNotElementType();
            foreach (Element e in floors)
            {
                double? elev = null;
                // For a level-hosted floor this is the level's elevation, not the slab surface.
                // Any height offset from the level is ignored here.
                if (e.LevelId != ElementId.InvalidElementId && _doc.GetElement(e.LevelId) is Level lev)
                {
                    elev = lev.Elevation;                          // feet
                }
                else
                {
                    // Floors without a usable level fall back to the bottom of their bounding box.
                    var bb = e.get_BoundingBox(null);              // feet
                    if (bb != null) elev = bb.Min.Z;
                }
                if (elev.HasValue) result.Add(elev.Value);
            }
            return result;
        }

        private List<Level> GetLevelsByElevation()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();
        }

        /// <summary>The Revit level whose elevation is nearest (elevMetres).</summary>
        private static Level NearestLevel(List<Level> levels, double elevMetres)
        {
            double targetFeet = elevMetres * RevitUnitConverter.FeetPerMeter;
            // Callers ensure levels is non-empty, so levels[0] is a valid starting pick.
            Level best = levels[0];
            double bestDiff = double.MaxValue;
            foreach (Level l in levels)
            {
                double diff = Math.Abs(l.Elevation - targetFeet);
                if (diff < bestDiff) { bestDiff = diff; best = l; }
            }
            return best;
        }

        private FloorType FindFloorType()
        {
            var all = new FilteredElementCollector(_doc)
                .OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
            var floorsCat = new ElementId(BuiltInCategory.OST_Floors);
            // Prefer a type in the Floors category.
            FloorType byCat = all.FirstOrDefault(t => t.Category != null && t.Category.Id == floorsCat);
            // Falls back to any floor type when none is in the Floors category. Returns null only
            // when the document has no floor types.
            return byCat ?? all.FirstOrDefault();
        }

        private FamilySymbol FindSymbol(BuiltInCategory category, bool preferConcrete = false)
        {
            var all = new FilteredElementCollector(_doc)
                .OfCategory(category).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().ToList();
            // With no symbols in the category this returns null, and the caller turns that into a
            // warning.
            if (!preferConcrete || all.Count == 0) return all.FirstOrDefault();
            FamilySymbol conc = all.FirstOrDefault(s => IsConcreteFamily(s));
            return conc ?? all.FirstOrDefault();
        }

        private static bool IsConcreteFamily(FamilySymbol sym)
        {
            string n = ((sym.Family?.Name ?? "") + " " + (sym.Name ?? "")).ToUpperInvariant();
            // The family name and type name are joined with a space, so a family "Beam RC" with
            // type "300x600" yields "BEAM RC 300X600" and matches " RC ".
            bool concrete = n.Contains("CONCRETE") || n.Contains("RC-") || n.Contains(" RC ");
            return concrete;
        }

        private void Activate(FamilySymbol sym)
        {
            // A family symbol must be active before NewFamilyInstance can place it. Regenerate
            // runs only when activation actually happened.
            if (sym != null && !sym.IsActive)
            {
                sym.Activate();
                _doc.Regenerate();
            }
        }

        /// <summary>Converts a raw 64-bit element id to an <see cref="ElementId"/>.</summary>
        private static ElementId ToElementId(long raw)
        {
            return new ElementId(raw);
        }
    }
}
