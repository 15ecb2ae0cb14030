// The stand-in's own model file (no Revit counterpart; Revit opens .rvt files): a JSON description that
// Application.OpenDocumentFile turns into a Document. Lengths are metres ("units": "metric", the default) or feet
// ("imperial"); densities kg/m³; points [x, y] or [x, y, z]. Example: stubs/RevitHost/example-frame.json.
//   levels      [{name, elevation}]
//   materials   [{name, class (a StructuralAssetClass: Concrete, Metal, Wood…; none = no structural asset), density, color "#RRGGBB"}]
//   wallTypes   [{name, kind (Basic|Curtain|Stacked), layers: [{function (MaterialFunctionAssignment), width, material}]}]
//   floorTypes  [{name, layers}]
//   families    [{name, category (a BuiltInCategory), types: [{name, material, b, h (named parameters),
//                width, height (structural section parameters), openingWidth, openingHeight, thickness}]}]
//   elements    [{kind: column {type, at, base, top, baseOffset, topOffset, rotation}
//                       | beam {type, from, to, level, zJustification, rotation}
//                       | wall {type, from, to, base, top | height, structural}
//                       | floor {type, level, outline, holes, structural}
//                       | footing | instance {type, at, level, host (another element's id)},
//                 id, comments, parameters: {BuiltInParameter or name: value in internal units}}]
//   views       ["{3D}", …]  (the first is the active view)
using System.Globalization;
using System.Text.Json;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        public static Document Load(Application app, string path)
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var root = json.RootElement;
            bool metric = Str(root, "units", "metric") != "imperial";
            double ft = metric ? 1 / 0.3048 : 1.0;
            var doc = new Document(app, Path.GetFullPath(path), metric);
            if (Str(root, "title", null) is { } title) doc.Title = title;

            doc.Load(() =>
            {
                var levels = new Dictionary<string, Level>();
                var materials = new Dictionary<string, Material>();
                var types = new Dictionary<string, ElementType>();

                doc.AddNew(new FillPatternElement(doc, new FillPattern("<Solid fill>", true)));
                doc.AddNew(new FillPatternElement(doc, new FillPattern("Crosshatch", false)));

                foreach (var l in Array(root, "levels"))
                {
                    var level = doc.AddNew(new Level(doc, Num(l, "elevation") * ft));
                    level.InitName(Str(l, "name", "Level"));
                    levels[level.Name] = level;
                }

                foreach (var m in Array(root, "materials"))
                {
                    var mat = doc.AddNew(new Material(doc, Str(m, "name", "Material")) { MaterialClass = Str(m, "class", string.Empty) });
                    if (Str(m, "color", null) is { Length: 7 } hex)
                        mat.Color = new Color(Convert.ToByte(hex.Substring(1, 2), 16), Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));
                    if (Enum.TryParse<StructuralAssetClass>(Str(m, "class", string.Empty), true, out var cls))
                    {
                        // Revit keeps densities per cubic foot.
                        var asset = new StructuralAsset(mat.Name, cls) { Density = Num(m, "density") / 35.3147 };
                        mat.StructuralAssetId = doc.AddNew(new PropertySetElement(doc, asset)).Id;
                    }
                    materials[mat.Name] = mat;
                }

                ElementId MaterialId(JsonElement e) =>
                    Str(e, "material", null) is { } name ? (materials.TryGetValue(name, out var m) ? m.Id : throw new InvalidDataException("Unknown material: " + name)) : ElementId.InvalidElementId;

                CompoundStructure Layers(JsonElement t) => new(Array(t, "layers").Select(l => new CompoundStructureLayer(
                    Num(l, "width") * ft, Enum.Parse<MaterialFunctionAssignment>(Str(l, "function", "Structure"), true), MaterialId(l))));

                void HostType(HostObjAttributes type, JsonElement t)
                {
                    type.InitName(Str(t, "name", "Type"));
                    type.Structure = Layers(t);
                    var core = type.Structure.GetLayers().Where(l => l.Function == MaterialFunctionAssignment.Structure).ToList();
                    type.SetParam(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, StorageType.ElementId, core.FirstOrDefault()?.MaterialId ?? ElementId.InvalidElementId);
                    if (type is FloorType) type.SetParam(BuiltInParameter.STRUCTURAL_FLOOR_CORE_THICKNESS, StorageType.Double, core.Sum(l => l.Width), readOnly: true);
                    Extra(type, t);
                    types[type.Name] = doc.AddNew(type);
                }

                foreach (var t in Array(root, "wallTypes"))
                    HostType(new WallType(doc) { Kind = Enum.Parse<WallKind>(Str(t, "kind", "Basic"), true) }, t);
                foreach (var t in Array(root, "floorTypes"))
                    HostType(new FloorType(doc), t);

                foreach (var f in Array(root, "families"))
                {
                    var category = Enum.Parse<BuiltInCategory>(Str(f, "category", "OST_GenericModel"));
                    var family = doc.AddNew(new Family(doc, Str(f, "name", "Family"), category));
                    foreach (var t in Array(f, "types"))
                    {
                        var sym = new FamilySymbol(doc, family, category);
                        sym.InitName(Str(t, "name", "Type"));
                        sym.SetParam(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, StorageType.ElementId, MaterialId(t));
                        // Concrete families carry "b"/"h"; steel shapes the structural section parameters.
                        if (t.TryGetProperty("b", out _)) sym.SetParam("b", StorageType.Double, Num(t, "b") * ft);
                        if (t.TryGetProperty("h", out _)) sym.SetParam("h", StorageType.Double, Num(t, "h") * ft);
                        if (t.TryGetProperty("width", out _)) sym.SetParam(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, StorageType.Double, Num(t, "width") * ft);
                        if (t.TryGetProperty("height", out _)) sym.SetParam(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, StorageType.Double, Num(t, "height") * ft);
                        // Doors and windows: their opening size; footings: their thickness.
                        foreach (var (key, name) in new[] { ("openingWidth", "Width"), ("openingHeight", "Height"), ("thickness", "Thickness") })
                            if (t.TryGetProperty(key, out _)) sym.SetParam(name, StorageType.Double, Num(t, key) * ft);
                        if (t.TryGetProperty("active", out var act) && !act.GetBoolean()) sym.Deactivate();
                        Extra(sym, t);
                        types[sym.Name] = doc.AddNew(sym);
                    }
                }

                Level LevelNamed(JsonElement e, string key) =>
                    Str(e, key, null) is { } name ? (levels.TryGetValue(name, out var l) ? l : throw new InvalidDataException("Unknown level: " + name)) : null;
                T TypeNamed<T>(JsonElement e) where T : ElementType =>
                    types.TryGetValue(Str(e, "type", string.Empty), out var t) && t is T typed ? typed : throw new InvalidDataException($"Unknown {typeof(T).Name}: {Str(e, "type", "")}");
                XYZ Point(JsonElement e, string key, double z)
                {
                    var a = e.GetProperty(key).EnumerateArray().Select(v => v.GetDouble() * ft).ToArray();
                    return new XYZ(a[0], a[1], a.Length > 2 ? a[2] : z);
                }

                var elementsById = new Dictionary<string, Element>();
                foreach (var e in Array(root, "elements"))
                {
                    Element made;
                    switch (Str(e, "kind", string.Empty).ToLowerInvariant())
                    {
                        case "column":
                        {
                            var sym = TypeNamed<FamilySymbol>(e);
                            var bottom = LevelNamed(e, "base") ?? throw new InvalidDataException("A column needs a base level.");
                            var top = LevelNamed(e, "top");
                            var fi = new FamilyInstance(doc, sym, StructuralType.Column)
                            {
                                LevelId = bottom.Id,
                                Location = new LocationPoint(Point(e, "at", bottom.Elevation), Num(e, "rotation") * Math.PI / 180),
                            };
                            fi.SetParam(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, bottom.Id);
                            fi.SetParam(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, Num(e, "baseOffset") * ft);
                            fi.SetParam(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, top?.Id ?? ElementId.InvalidElementId);
                            fi.SetParam(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, Num(e, "topOffset") * ft);
                            made = fi;
                            break;
                        }
                        case "beam":
                        {
                            var level = LevelNamed(e, "level") ?? throw new InvalidDataException("A beam needs a level.");
                            var fi = new FamilyInstance(doc, TypeNamed<FamilySymbol>(e), StructuralType.Beam)
                            {
                                LevelId = level.Id,
                                Location = new LocationCurve(Line.CreateBound(Point(e, "from", level.Elevation), Point(e, "to", level.Elevation))),
                            };
                            fi.SetParam(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, level.Id);
                            fi.SetParam(BuiltInParameter.Z_JUSTIFICATION, StorageType.Integer, (int)Num(e, "zJustification"));
                            fi.SetParam(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, StorageType.Double, Num(e, "rotation") * Math.PI / 180);
                            made = fi;
                            break;
                        }
                        case "footing":
                        case "instance":
                        {
                            var sym = TypeNamed<FamilySymbol>(e);
                            var level = LevelNamed(e, "level") ?? levels.Values.First();
                            var fi = new FamilyInstance(doc, sym, Str(e, "kind", "") == "footing" ? StructuralType.Footing : StructuralType.NonStructural)
                            {
                                LevelId = level.Id,
                                Location = new LocationPoint(Point(e, "at", level.Elevation), Num(e, "rotation") * Math.PI / 180),
                            };
                            if (Str(e, "host", null) is { } host) fi.Host = elementsById[host];
                            fi.SetParam(BuiltInParameter.FAMILY_LEVEL_PARAM, StorageType.ElementId, level.Id);
                            made = fi;
                            break;
                        }
                        case "wall":
                        {
                            var bottom = LevelNamed(e, "base") ?? throw new InvalidDataException("A wall needs a base level.");
                            var top = LevelNamed(e, "top");
                            var wall = new Wall(doc)
                            {
                                TypeId = TypeNamed<WallType>(e).Id,
                                LevelId = bottom.Id,
                                Location = new LocationCurve(Line.CreateBound(Point(e, "from", bottom.Elevation), Point(e, "to", bottom.Elevation))),
                            };
                            wall.SetParam(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, bottom.Id);
                            wall.SetParam(BuiltInParameter.WALL_BASE_OFFSET, StorageType.Double, Num(e, "baseOffset") * ft);
                            wall.SetParam(BuiltInParameter.WALL_HEIGHT_TYPE, StorageType.ElementId, top?.Id ?? ElementId.InvalidElementId);
                            wall.SetParam(BuiltInParameter.WALL_TOP_OFFSET, StorageType.Double, Num(e, "topOffset") * ft);
                            wall.SetParam(BuiltInParameter.WALL_USER_HEIGHT_PARAM, StorageType.Double, Num(e, "height") * ft);
                            wall.SetParam(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM, StorageType.Integer, Bool(e, "structural") ? 1 : 0);
                            wall.SetParam(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, Bool(e, "structural") ? 1 : 0);
                            made = wall;
                            break;
                        }
                        case "floor":
                        {
                            var level = LevelNamed(e, "level") ?? throw new InvalidDataException("A floor needs a level.");
                            var loops = new List<List<XYZ>> { e.GetProperty("outline").EnumerateArray().Select(p => Pt(p, ft, level.Elevation)).ToList() };
                            loops.AddRange(Array(e, "holes").Select(h => h.EnumerateArray().Select(p => Pt(p, ft, level.Elevation)).ToList()));
                            var floor = new Floor(doc) { TypeId = TypeNamed<FloorType>(e).Id, LevelId = level.Id, Sketch = loops };
                            floor.SetParam(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, level.Id);
                            floor.SetParam(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, StorageType.Integer, Bool(e, "structural") ? 1 : 0);
                            // Revit's computed area: the outline less its holes (square feet).
                            double Area(List<XYZ> l) => Math.Abs(l.Select((p, i) => p.X * l[(i + 1) % l.Count].Y - l[(i + 1) % l.Count].X * p.Y).Sum()) / 2;
                            floor.SetParam(BuiltInParameter.HOST_AREA_COMPUTED, StorageType.Double, Area(loops[0]) - loops.Skip(1).Sum(Area), readOnly: true);
                            made = floor;
                            break;
                        }
                        default:
                            throw new InvalidDataException("Unknown element kind: " + Str(e, "kind", "(none)"));
                    }
                    made.SetParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, Str(e, "comments", string.Empty));
                    made.SetParam(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, string.Empty);
                    Extra(made, e);
                    doc.AddNew(made);
                    if (Str(e, "id", null) is { } key) elementsById[key] = made;
                }

                var views = Array(root, "views").Select(v => v.GetString()).ToList();
                if (views.Count == 0) views.Add("{3D}");
                foreach (var name in views) doc.AddNew(new View3D(doc, name));
                doc.ActiveView = doc.AllElements().OfType<View>().First();
                // Every project carries named line patterns (Solid is built in and no element); added last so ids stay put.
                doc.AddNew(new LinePatternElement(doc, "Dash"));
            });
            return doc;
        }

        static XYZ Pt(JsonElement p, double ft, double z)
        {
            var a = p.EnumerateArray().Select(v => v.GetDouble() * ft).ToArray();
            return new XYZ(a[0], a[1], a.Length > 2 ? a[2] : z);
        }

        /// <summary>"parameters": {"NAME": value} — a built-in parameter's name or a plain one, values in internal units.</summary>
        static void Extra(Element element, JsonElement e)
        {
            if (!e.TryGetProperty("parameters", out var ps)) return;
            foreach (var p in ps.EnumerateObject())
            {
                var (storage, value) = p.Value.ValueKind switch
                {
                    JsonValueKind.String => (StorageType.String, (object)p.Value.GetString()),
                    JsonValueKind.True or JsonValueKind.False => (StorageType.Integer, p.Value.GetBoolean() ? 1 : 0),
                    _ when p.Value.TryGetInt32(out var i) && !p.Value.GetRawText().Contains('.') => (StorageType.Integer, i),
                    _ => (StorageType.Double, p.Value.GetDouble()),
                };
                element.SetParam(p.Name, storage, value);
            }
        }

        static IEnumerable<JsonElement> Array(JsonElement e, string name) =>
            e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

        static string Str(JsonElement e, string name, string fallback) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;

        static double Num(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0.0;

        static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    }
}
