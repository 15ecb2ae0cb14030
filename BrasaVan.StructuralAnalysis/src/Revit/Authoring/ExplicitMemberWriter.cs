using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Revit.Preview;
using BrasaVan.StructuralAnalysis.Revit.Services;

namespace BrasaVan.StructuralAnalysis.Revit.Authoring
{
    // Places the beams, columns, slabs and foundations described by a layout as structural elements.
    public class ExplicitMemberWriter
    {
        private const double SameColumnM = 0.1;        // centre within 10 cm = same column, don't duplicate
        private const double MinBeamLengthFt = 0.001;  // skip a beam whose start and end coincide
        /// <summary>
        /// Rotations of this magnitude or less skip the rotate call.
        /// </summary>
        private const double MinRotationDeg = 1e-6;
        /// <summary>
        /// Equal to 1 / 0.3048, so the two conversions invert each other.
        /// </summary>
        private const double MetreToFoot = 3.280839895013123;
        private const double FootToMetre = 0.3048;
        // DirectShape ApplicationId — identifies the shapes this writer creates.
        private const string ApplicationId = "BrasaVan.StructuralModel";

        private readonly Document _doc;
        private bool _warnedNoColumnSection;
        private bool _warnedNoBeamSection;
        // Materials for foundations, slabs and slabs on grade, created on first use.
        private ElementId _foundationMaterialId;
        private ElementId _slabMaterialId;
        private ElementId _slabOnGradeMaterialId;

        public int Columns { get; private set; }
        public int ColumnsAlreadyInModel { get; private set; }
        public int Beams { get; private set; }
        public int Floors { get; private set; }
        // Slabs whose solid could not be built (e.g. a self-intersecting outline or opening) —
        // counted and warned about; nothing is created for them.
        public int SlabsFailed { get; private set; }
        public int Foundations { get; private set; }
        // Foundations whose solid could not be built — counted and warned about; nothing is
        // created for them.
        public int FoundationsFailed { get; private set; }
        // Preview elements this run deleted before placing.
        public int PreviewDeleted { get; private set; }
        public List<string> Warnings { get; } = new List<string>();

        // Every structural column already in the model, at its footprint centre (metres) and
        // vertical span. A new column at the same spot that overlaps at least half of its span
        // with one of these is skipped rather than stacked on top.
        private List<(double X, double Y, double ZLo, double ZHi)> _standing = new List<(double, double, double, double)>();
        // One sized symbol per distinct (width, depth) in mm — columns and beams each keep
        // their own cache.
        private readonly Dictionary<string, FamilySymbol> _colSymbolCache = new Dictionary<string, FamilySymbol>();
        private readonly Dictionary<string, FamilySymbol> _beamSymbolCache = new Dictionary<string, FamilySymbol>();

        public ExplicitMemberWriter(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        public void Write(IReadOnlyList<PlacedMember> members, IEnumerable<long> previewIds)
        {
            // Runs before the standing-column scan, so deleted preview elements are never counted
            // as existing columns.
            DeletePreview(previewIds);
            var levels = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            // The preview has already been deleted by this point, even though nothing is placed.
            if (levels.Count == 0) { Warnings.Add("No Levels in the document; cannot place structural elements."); return; }

            bool needBeams = members.Any(m => m.Type == PlacedMemberType.Beam);
            bool needColumns = members.Any(m => m.Type == PlacedMemberType.Column);
            // Looked up only when needed, so a layout without beams or columns gives no
            // missing-family warning.
            var beamSym = needBeams ? FindSymbol(BuiltInCategory.OST_StructuralFraming) : null;
            var colSym = needColumns ? FindSymbol(BuiltInCategory.OST_StructuralColumns) : null;
            if (needBeams && beamSym == null) Warnings.Add("No structural framing (beam) family is loaded; beams skipped. Load a beam family and re-run.");
            if (needColumns && colSym == null) Warnings.Add("No structural column family is loaded; columns skipped. Load a column family and re-run.");

            // Bottom elevation of each column that stands on a foundation.
            var startsOn = BrasaVan.StructuralAnalysis.Core.Validation.FoundationResolver.ColumnStartsOnFoundations(members);
            // Taken once before the loop. Columns placed during this run are not added, so two
            // members at the same spot in one layout are both placed.
            _standing = needColumns ? StandingColumns() : new List<(double, double, double, double)>();
            foreach (var m in members)
            {
                // One member's failure becomes a warning, and the remaining members are still
                // placed.
                try { Place(m, levels, beamSym, colSym, startsOn); }
                catch (Exception ex) { Warnings.Add($"{m.Type} ('{m.Tag}') failed: {ex.Message}"); }
            }
        }

        private void Place(PlacedMember m, List<Level> levels, FamilySymbol beamSym, FamilySymbol colSym, IReadOnlyDictionary<PlacedMember, double> startsOn)
        {
            switch (m.Type)
            {
                case PlacedMemberType.Beam:
                    // Members without both endpoints are skipped with no warning and no count.
                    if (beamSym == null || m.Start == null || m.End == null) return;
                    PlaceBeam(beamSym, levels, m); break;
                case PlacedMemberType.Column:
                    if (colSym == null || m.Start == null || m.End == null) return;
                    PlaceColumn(colSym, levels, m, startsOn.TryGetValue(m, out var t) ? t : (double?)null); break;
                case PlacedMemberType.Slab:
                    // An outline with fewer than three points cannot enclose an area. It is
                    // skipped with no warning and no count.
                    if (m.Outline == null || m.Outline.Count < 3) return;
                    PlaceSlab(m); break;
                case PlacedMemberType.Foundation:
                    // Only Start is needed; it is the footing's plan centre.
                    if (m.Start == null) return;
                    PlaceFoundation(m); break;
            }
        }

        // Removes the preview elements with the given ids. Ids that are already gone are
        // skipped silently.
        private void DeletePreview(IEnumerable<long> ids)
        {
            if (ids == null) return;
            foreach (var raw in ids)
            {
                try
                {
                    var eid = ToElementId(raw);
                    // Other failures to delete are also swallowed and not counted in
                    // PreviewDeleted.
                    if (_doc.GetElement(eid) != null) { _doc.Delete(eid); PreviewDeleted++; }
                }
                catch { }
            }
        }

        private void PlaceBeam(FamilySymbol baseSym, List<Level> levels, PlacedMember m)
        {
            var sym = BeamSymbolFor(baseSym, m.WidthM, m.DepthM);
            Activate(sym);
            var s = RevitUnitConverter.ToFeet(m.Start);
            var e = RevitUnitConverter.ToFeet(m.End);
            // Distance is in feet; 0.001 ft is about 0.3 mm.
            if (s.DistanceTo(e) < MinBeamLengthFt) return;
            var curve = Line.CreateBound(s, e);
            // Hosted on the level nearest the lower end.
            var level = NearestLevel(levels, Math.Min(m.Start.Z, m.End.Z));
            var fi = _doc.Create.NewFamilyInstance(curve, sym, level, StructuralType.Beam);
            JustifyTop(fi);
            // Stop the beam at each column's face rather than letting it auto-join into it.
            EndExactlyAtColumnFaces(fi);
            Beams++;
        }

        // The beam's placement curve is its top edge, so structural tops align and the
        // section hangs below.
        private static void JustifyTop(FamilyInstance beam)
        {
            beam.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(0);       // Minus/Below: curve = top edge
            beam.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(0.0);     // plan curve = centreline
            beam.get_Parameter(BuiltInParameter.START_Y_OFFSET_VALUE)?.Set(0.0);
        }

        private static void EndExactlyAtColumnFaces(FamilyInstance beam)
        {
            // Best-effort only: a beam whose end joins cannot be disallowed still gets placed.
            try { StructuralFramingUtils.DisallowJoinAtEnd(beam, 0); } catch { }
            try { StructuralFramingUtils.DisallowJoinAtEnd(beam, 1); } catch { }
            beam.get_Parameter(BuiltInParameter.START_EXTENSION)?.Set(0.0);
            beam.get_Parameter(BuiltInParameter.END_EXTENSION)?.Set(0.0);
        }

        private void PlaceColumn(FamilySymbol baseSym, List<Level> levels, PlacedMember m, double? startZ = null)
        {
            // A column already in the model on (or close enough to) this spot, reaching the same
            // storeys — skip it no matter which symbol it was made with.
            if (AlreadyStanding(m)) { ColumnsAlreadyInModel++; return; }
            // Runs after the duplicate check, so skipped columns never create sized types.
            var sym = ColumnSymbolFor(baseSym, m.WidthM, m.DepthM);
            Activate(sym);
            // Bottom at the lower of the column's own start and the foundation top it stands on.
            var bottomZ = Math.Min(m.Start.Z, m.End.Z);
            // Example: a column starting at 0.0 m on a footing whose top is −0.6 m gets its bottom
            // at −0.6 m. A foundation top above the column's own start changes nothing.
            if (startZ.HasValue) bottomZ = Math.Min(bottomZ, startZ.Value);
            var topZ = Math.Max(m.Start.Z, m.End.Z);
            var baseLevel = NearestLevel(levels, bottomZ);
            var topLevel = NearestLevel(levels, topZ);
            // Plan position comes from Start only; the column is placed vertically.
            var placementPoint = new XYZ(m.Start.X * MetreToFoot, m.Start.Y * MetreToFoot, bottomZ * MetreToFoot);
            var fi = _doc.Create.NewFamilyInstance(placementPoint, sym, baseLevel, StructuralType.Column);
            fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(baseLevel.Id);
            fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topLevel.Id);
            // Offsets are feet relative to the chosen level, since Level.Elevation is in feet. A
            // bottom at −0.6 m over a level at 0 gives −1.9685 ft.
            fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(bottomZ * MetreToFoot - baseLevel.Elevation);
            fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(topZ * MetreToFoot - topLevel.Elevation);
            if (Math.Abs(m.RotationDeg) > MinRotationDeg)
                ElementTransformUtils.RotateElement(_doc, fi.Id, Line.CreateBound(placementPoint, placementPoint + XYZ.BasisZ), m.RotationDeg * Math.PI / 180.0);
            Columns++;
        }

        // Every structural column already in the model, reduced to
        // (centre X, centre Y, bottom Z, top Z) in metres.
        private List<(double X, double Y, double ZLo, double ZHi)> StandingColumns()
        {
            var o = new List<(double, double, double, double)>();
            var cols = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_StructuralColumns).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType();
            foreach (var e in cols)
            {
                var b = e.get_BoundingBox(null);
                if (b == null) continue;
                // Box centre and extremes are converted from feet to metres, matching PlacedMember
                // coordinates.
                o.Add(((b.Min.X + b.Max.X) * .5 * FootToMetre, (b.Min.Y + b.Max.Y) * .5 * FootToMetre,
                    b.Min.Z * FootToMetre, b.Max.Z * FootToMetre));
            }
            return o;
        }

        // Same spot (kept within SameColumnM) and the existing column's vertical span overlaps
        // at least half of what this column would add.
        private bool AlreadyStanding(PlacedMember m)
        {
            var lo = Math.Min(m.Start.Z, m.End.Z);
            var hi = Math.Max(m.Start.Z, m.End.Z);
            // Example: a new column from 3.0 to 6.0 m adds a 3 m span. An existing one from 0 to
            // 4.5 m overlaps it by 4.5 − 3.0 = 1.5 m, which is at least half, so the new one is
            // skipped. The plan distance uses the new column's Start against the existing
            // bounding-box centre.
            return _standing.Any(s => Math.Sqrt((s.X - m.Start.X) * (s.X - m.Start.X) + (s.Y - m.Start.Y) * (s.Y - m.Start.Y)) <= SameColumnM
                && Math.Min(s.ZHi, hi) - Math.Max(s.ZLo, lo) >= 0.5 * (hi - lo));
        }

        private FamilySymbol ColumnSymbolFor(FamilySymbol baseSym, double widthM, double depthM)
            => SizedSymbolFor(baseSym, widthM, depthM, _colSymbolCache, "Column", ref _warnedNoColumnSection);

        private FamilySymbol BeamSymbolFor(FamilySymbol baseSym, double widthM, double depthM)
            => SizedSymbolFor(baseSym, widthM, depthM, _beamSymbolCache, "Beam", ref _warnedNoBeamSection);

        private FamilySymbol SizedSymbolFor(FamilySymbol baseSym, double widthM, double depthM,
            Dictionary<string, FamilySymbol> cache, string kind, ref bool warnedFlag)
        {
            var w = BrasaVan.StructuralAnalysis.Core.Layout.LayoutPhysicalModel.SectionMm(widthM);
            var h = BrasaVan.StructuralAnalysis.Core.Layout.LayoutPhysicalModel.SectionMm(depthM);
            // The key is in millimetres, so sizes with equal SectionMm values share one symbol.
            if (w <= 0 || h <= 0) return baseSym; // no designed size known — keep the family default
            var key = $"{w}x{h}";
            if (cache.TryGetValue(key, out var sym)) return sym;
            FamilySymbol result = baseSym;
            try { result = ExistingOrDuplicated(baseSym, $"BrasaVan {w}x{h}", widthM, depthM, kind, ref warnedFlag); }
            catch (Exception ex) { Warnings.Add($"Could not create a {w}x{h} mm {kind.ToLowerInvariant()} type: {ex.Message}. Used the family's default section."); result = baseSym; }
            // The fallback to baseSym is cached too, so later members of the same size neither
            // retry the duplicate nor warn again.
            cache[key] = result;
            return result;
        }

        private FamilySymbol ExistingOrDuplicated(FamilySymbol baseSym, string name, double widthM, double depthM, string kind, ref bool warnedFlag)
        {
            // A symbol with this exact name (and the same family) may already exist from a
            // previous run — reuse it rather than growing duplicates on every Apply.
            var existing = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Family != null && baseSym.Family != null && s.Family.Id == baseSym.Family.Id && s.Name == name);
            if (existing != null) return existing;
            // If the duplicate is not a FamilySymbol, the family default is used with no warning.
            if (!(baseSym.Duplicate(name) is FamilySymbol newSym)) return baseSym;
            if (SetSection(newSym, widthM * MetreToFoot, depthM * MetreToFoot)) return newSym;
            // Family doesn't expose width/depth-style parameters (non-parametric): discard the
            // duplicate and reuse the family's own size.
            _doc.Delete(newSym.Id);
            if (!warnedFlag)
            {   // once per column/beam kind whose family wouldn't take a width/depth, not per element
                warnedFlag = true;
                Warnings.Add($"{kind} family '{baseSym.Family?.Name}' exposes no width/depth (b/h) parameters, so {kind.ToLowerInvariant()}s were created at that family's own section instead of the designed rectangular sizes. Load a parametric rectangular {kind.ToLowerInvariant()} family for exact sections.");
            }
            return baseSym;
        }

        // Sets a family type's width/depth-style structural parameters (in feet).
        // True when both were accepted. Both checks run unconditionally (no short-circuit).
        private static bool SetSection(FamilySymbol sym, double widthFt, double depthFt)
        {
            bool setWidth = TrySet(sym, widthFt, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "b", "Width");
            bool setDepth = TrySet(sym, depthFt, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "h", "Depth", "Height");
            return setWidth && setDepth;
        }

        private static bool TrySet(FamilySymbol sym, double valueFt, BuiltInParameter bip, params string[] names)
        {
            // The built-in section parameter first, then the named ones on the type.
            var p = sym.get_Parameter(bip);
            // Set returns false when the value is refused, which moves on to the next candidate.
            if (IsSettableLength(p) && p.Set(valueFt)) return true;
            foreach (var n in names) { p = sym.LookupParameter(n); if (IsSettableLength(p) && p.Set(valueFt)) return true; }
            return false;
        }

        /// <summary>
        /// Only double-stored parameters can hold a length in feet.
        /// </summary>
        private static bool IsSettableLength(Parameter p) => p != null && !p.IsReadOnly && p.StorageType == StorageType.Double;

        private void PlaceSlab(PlacedMember m)
        {
            var solid = SlabSolidFactory.TryBuild(m, SlabOptions(m.OnGrade));
            // A null or zero-volume solid counts as a failure.
            if (solid == null || solid.Volume <= 0) { SlabsFailed++; Warnings.Add($"Slab '{m.Tag}' could not be built as a solid — check that its outline is a valid closed polygon and that every opening lies inside it without self-intersecting or overlapping another. Nothing was created for it."); return; }
            var ds = NewShape(new ElementId(BuiltInCategory.OST_GenericModel), "structural-slab", solid);
            try { ds.SetName((m.OnGrade ? "BrasaVan Slab on Grade" : "BrasaVan Structural Slab") + (string.IsNullOrWhiteSpace(m.Tag) ? "" : $" – {m.Tag}")); } catch { }
            // Thickness is rounded to whole millimetres: 0.2 m gives 200 mm.
            SetText(ds, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, $"{(m.OnGrade ? "S.O.G – " : "")}thickness = {Math.Round(m.ThicknessM * 1000)} mm");
            Floors++;
        }

        // Slab and slab-on-grade materials, created once and reused.
        private SolidOptions SlabOptions(bool onGrade)
        {
            // Materials are cached per writer instance. InvalidElementId means no graphics style.
            if (onGrade) { _slabOnGradeMaterialId ??= StructuralPreviewPalette.CreatedSlabOnGradeMaterial(_doc); return new SolidOptions(_slabOnGradeMaterialId, ElementId.InvalidElementId); }
            _slabMaterialId ??= StructuralPreviewPalette.CreatedSlabMaterial(_doc);
            return new SolidOptions(_slabMaterialId, ElementId.InvalidElementId);
        }

        private void PlaceFoundation(PlacedMember m)
        {
            var solid = FoundationSolid(m);
            if (solid == null || solid.Volume <= 0) { FoundationsFailed++; Warnings.Add($"Foundation '{m.Tag}' could not be built as a solid — check its size. Nothing was created for it."); return; }
            var category = new ElementId(BuiltInCategory.OST_StructuralFoundation);
            // Falls back to Generic Model when DirectShape does not accept the structural
            // foundation category.
            if (!DirectShape.IsValidCategoryId(category, _doc)) category = new ElementId(BuiltInCategory.OST_GenericModel);
            var ds = NewShape(category, "isolated-foundation", solid);
            try { ds.SetName($"BrasaVan Isolated Foundation – {m.Tag}{(string.IsNullOrWhiteSpace(m.ColumnTag) ? "" : $" (column {m.ColumnTag})")}"); } catch { }
            Foundations++;
        }

        // The footing's top is at its elevation, extruded up from (elevation − thickness), and
        // rotated about its own centre by the member's rotation.
        private Solid FoundationSolid(PlacedMember m)
        {
            // Same create-once rule as the slab materials.
            if (_foundationMaterialId == null) _foundationMaterialId = StructuralPreviewPalette.CreatedFoundationMaterial(_doc);
            var a = m.WidthM * 0.5 * MetreToFoot;
            var b = m.DepthM * 0.5 * MetreToFoot;
            var cx = m.Start.X * MetreToFoot;
            var cy = m.Start.Y * MetreToFoot;
            // Example: ElevationZ −0.5 m and thickness 0.6 m give a bottom at −1.1 m. The solid is
            // then extruded up to −0.5 m.
            var bottom = (m.ElevationZ - m.ThicknessM) * MetreToFoot;
            var rot = m.RotationDeg * Math.PI / 180.0;
            var cos = Math.Cos(rot);
            var sin = Math.Sin(rot);
            // Corners go counter-clockwise about the footing centre, then are turned by the
            // standard 2D rotation. At 90° the width runs along Y and the depth along X.
            var corners = new[] { (-a, -b), (a, -b), (a, b), (-a, b) }
                .Select(p => new XYZ(cx + p.Item1 * cos - p.Item2 * sin, cy + p.Item1 * sin + p.Item2 * cos, bottom)).ToArray();
            var loop = new CurveLoop();
            // An error creating these edge lines is not caught here. It reaches the per-member
            // warning in Write, not the FoundationsFailed count.
            for (int i = 0; i < corners.Length; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % corners.Length]));
            try
            {
                return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, m.ThicknessM * MetreToFoot,
                    new SolidOptions(_foundationMaterialId, ElementId.InvalidElementId));
            }
            catch { return null; }
        }

        private DirectShape NewShape(ElementId category, string dataId, Solid solid)
        {
            var ds = DirectShape.CreateElement(_doc, category);
            // These tags mark the shapes as created by this writer.
            ds.ApplicationId = ApplicationId; ds.ApplicationDataId = dataId;
            ds.SetShape(new List<GeometryObject> { solid });
            return ds;
        }

        // Sets a writable string parameter; failures are ignored.
        private static void SetText(Element e, BuiltInParameter bip, string value)
        {
            try { var p = e.get_Parameter(bip); if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(value); } catch { }
        }

        // Level whose elevation is nearest to the given elevation in metres.
        private static Level NearestLevel(List<Level> levels, double elevMetres)
        {
            var ft = elevMetres * MetreToFoot;
            Level best = levels[0]; double bestD = double.MaxValue;
            // Strict < keeps the first of equal distances. Levels are sorted ascending, so on a
            // tie the lower level wins: with levels at 0 and 3 m, 1.5 m gives the level at 0.
            // levels is never empty here, because Write returns first.
            foreach (var lv in levels) { var d = Math.Abs(lv.Elevation - ft); if (d < bestD) { bestD = d; best = lv; } }
            return best;
        }

        private FamilySymbol FindSymbol(BuiltInCategory category)
            => new FilteredElementCollector(_doc).OfCategory(category).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().FirstOrDefault();

        private void Activate(FamilySymbol sym)
        {
            if (sym == null || sym.IsActive) return;
            // A symbol must be active before instances of it are placed. Regenerate makes the
            // activation take effect before NewFamilyInstance.
            sym.Activate(); _doc.Regenerate();
        }

        private static ElementId ToElementId(long raw)
        {
            return new ElementId(raw);
        }
    }
}
