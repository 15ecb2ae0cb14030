// Stand-in for Revit's element classes (Autodesk.Revit.DB, RevitAPI.dll): Element, ElementType, Level, Material,
// Family, FamilySymbol, FamilyInstance, Wall, Floor, their types and compound structures, Opening, WallFoundation,
// PropertySetElement, FillPatternElement. Geometry is worked out from the element's location and parameters each
// time it is asked for (lengths in feet).
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        readonly Dictionary<string, Parameter> _params = new();
        string _name = string.Empty;

        internal Element(Document document, BuiltInCategory category)
        {
            Document = document;
            Category = category == BuiltInCategory.INVALID ? null : Category.Of(category);
        }

        public Document Document { get; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public Category Category { get; internal set; }
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

        public virtual string Name
        {
            get => _name;
            set { var old = _name; Document.Touch(this, () => _name = old); _name = value; }
        }

        internal void InitName(string name) => _name = name ?? string.Empty;

        Location _location;
        public Location Location
        {
            get => _location;
            internal set { _location = value; if (value != null) value.Owner = this; }
        }

        internal ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;

        public Parameter get_Parameter(BuiltInParameter parameterId) => _params.TryGetValue(parameterId.ToString(), out var p) ? p : null;

        public Parameter LookupParameter(string name) => _params.TryGetValue(name, out var p) ? p : BoundParameter(name);

        internal Parameter SetParam(string name, StorageType storage, object value, bool readOnly = false)
        {
            var p = new Parameter(this, name, storage, value, readOnly);
            _params[name] = p;
            return p;
        }

        internal Parameter SetParam(BuiltInParameter bip, StorageType storage, object value, bool readOnly = false) =>
            SetParam(bip.ToString(), storage, value, readOnly);

        internal void CopyParamsFrom(Element source)
        {
            foreach (var p in source._params.Values) SetParam(p.Definition.Name, p.StorageType, p.RawValue, p.IsReadOnly);
        }

        internal double Double(BuiltInParameter bip, double fallback = 0) => get_Parameter(bip) is { } p ? p.AsDouble() : fallback;

        internal Level LevelOf(BuiltInParameter bip) => get_Parameter(bip) is { } p ? Document.GetElement(p.AsElementId()) as Level : null;

        /// <summary>The geometry the element has now; none for non-physical elements.</summary>
        internal virtual IEnumerable<GeometryObject> Shape() => Enumerable.Empty<GeometryObject>();

        /// <summary>
        /// The options argument is ignored in this stub, so detail level, view and other settings
        /// change nothing, unlike Revit, where they decide which geometry comes back.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            var shape = Shape().ToList();
            return shape.Count == 0 ? null : new GeometryElement(shape);
        }

        /// <summary>
        /// The view argument is ignored here, so the box is always built from the model shape,
        /// whereas in Revit passing a view can give a view-specific box.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) =>
            BoundingBoxXYZ.Around(Shape().SelectMany(o => o is Solid s ? s.Vertices() : o is Curve c ? c.Tessellate() : Enumerable.Empty<XYZ>()));

        /// <summary>
        /// This stub ignores returnPaintMaterials and never adds painted materials, whereas Revit
        /// returns paint materials when it is true; the ids here come only from the element's
        /// structural material parameter and its type's layers or structural material, not from the
        /// geometry.
        /// </summary>
        public virtual ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials)
        {
            var ids = new List<ElementId>();
            void Add(Parameter p) { if (p != null && p.AsElementId() != ElementId.InvalidElementId && !ids.Contains(p.AsElementId())) ids.Add(p.AsElementId()); }
            Add(get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM));
            var type = Document.GetElement(TypeId);
            if (type is HostObjAttributes host && host.GetCompoundStructure() is { } cs)
            {
                foreach (var l in cs.GetLayers())
                    if (l.MaterialId != ElementId.InvalidElementId && !ids.Contains(l.MaterialId)) ids.Add(l.MaterialId);
            }
            else if (type != null) Add(type.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM));
            return ids;
        }

        /// <summary>Elements hosted by this one (doors, windows, openings) that pass the filter.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.AllElements()
                .Where(e => (e is FamilyInstance fi && fi.Host == this || e is Opening o && o.Host == this) && (filter == null || filter.PassesFilter(e)))
                .Select(e => e.Id).ToList();

        public override string ToString() => $"{GetType().Name} {Id} '{Name}'";
    }

    public partial class ElementType : Element
    {
        internal ElementType(Document document, BuiltInCategory category) : base(document, category) { }

        public string FamilyName { get; internal set; } = string.Empty;

        /// <summary>A copy of this type under a new name, with the same parameters.</summary>
        public virtual ElementType Duplicate(string name)
        {
            // No check is made here for a name already used by another type, while Revit throws an
            // ArgumentException when the new name is already in use.
            var copy = (ElementType)MemberwiseCloneShallow();
            copy.InitName(name);
            copy.CopyParamsFrom(this);
            return Document.AddNew(copy);
        }

        internal virtual ElementType MemberwiseCloneShallow() => new ElementType(Document, Category?.BuiltInCategory ?? BuiltInCategory.INVALID) { FamilyName = FamilyName };
    }

    public partial class Level : Element
    {
        internal Level(Document document, double elevation) : base(document, BuiltInCategory.OST_Levels) { Elevation = elevation; }

        /// <summary>Feet above the project origin.</summary>
        public double Elevation { get; }
        /// <summary>
        /// This is equal to Elevation in this stub; in Revit, ProjectElevation is measured from the
        /// project base point and Elevation from the level's elevation base, so the two can differ.
        /// </summary>
        public double ProjectElevation => Elevation;
    }

    public enum StructuralAssetClass { Undefined, Basic, Generic, Metal, Concrete, Wood, Liquid, Gas, Plastic }

    public partial class StructuralAsset
    {
        public StructuralAsset(string name, StructuralAssetClass assetClass) { Name = name; StructuralAssetClass = assetClass; }
        public string Name { get; set; }
        public StructuralAssetClass StructuralAssetClass { get; }
        /// <summary>Mass density in kg per cubic foot (Revit's internal unit).</summary>
        public double Density { get; set; }
    }

    public partial class PropertySetElement : Element
    {
        readonly StructuralAsset _asset;
        internal PropertySetElement(Document document, StructuralAsset asset) : base(document, BuiltInCategory.INVALID) { _asset = asset; InitName(asset.Name); }
        public StructuralAsset GetStructuralAsset() => _asset;
    }

    public partial class Material : Element
    {
        Color _color = new Color(127, 127, 127);
        Color _surface = Color.InvalidColorValue;
        int _transparency;

        internal Material(Document document, string name) : base(document, BuiltInCategory.OST_Materials) { InitName(name); }

        public static ElementId Create(Document document, string name)
        {
            if (document.AllElements().OfType<Material>().Any(m => m.Name == name)) throw new ArgumentException("A material with this name exists.", nameof(name));
            return document.AddNew(new Material(document, name)).Id;
        }

        public string MaterialClass { get; internal set; } = string.Empty;
        public ElementId StructuralAssetId { get; internal set; } = ElementId.InvalidElementId;

        public Color Color
        {
            get => _color;
            set { var old = _color; Document.Touch(this, () => _color = old); _color = value; }
        }

        public int Transparency
        {
            get => _transparency;
            set { var old = _transparency; Document.Touch(this, () => _transparency = old); _transparency = value; }
        }

        public Color SurfaceForegroundPatternColor
        {
            get => _surface;
            set { var old = _surface; Document.Touch(this, () => _surface = old); _surface = value; }
        }
    }

    public partial class Family : Element
    {
        internal Family(Document document, string name, BuiltInCategory category) : base(document, BuiltInCategory.INVALID)
        {
            InitName(name);
            FamilyCategory = Category.Of(category);
        }

        public Category FamilyCategory { get; }
    }

    public partial class FamilySymbol : ElementType
    {
        bool _active = true;

        internal FamilySymbol(Document document, Family family, BuiltInCategory category) : base(document, category)
        {
            Family = family;
            FamilyName = family?.Name ?? string.Empty;
        }

        public Family Family { get; }
        public bool IsActive => _active;

        public void Activate()
        {
            if (_active) return;
            Document.Touch(this, () => _active = false);
            _active = true;
        }

        internal void Deactivate() => _active = false;

        internal override ElementType MemberwiseCloneShallow() => new FamilySymbol(Document, Family, Category.BuiltInCategory);

        /// <summary>Section width and depth (feet): the structural section parameters, else "b" and "h".</summary>
        internal (double B, double H) Section()
        {
            double Get(BuiltInParameter bip, string name) =>
                get_Parameter(bip)?.AsDouble() is > 0 and var v ? v : LookupParameter(name)?.AsDouble() is > 0 and var w ? w : 1.0;
            return (Get(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "b"), Get(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "h"));
        }
    }

    public partial class FamilyInstance : Element
    {
        internal FamilyInstance(Document document, FamilySymbol symbol, Structure.StructuralType structuralType) : base(document, symbol.Category.BuiltInCategory)
        {
            Symbol = symbol;
            TypeId = symbol.Id;
            StructuralType = structuralType;
            InitName(symbol.Name);
        }

        public FamilySymbol Symbol { get; }
        public Element Host { get; internal set; }
        public Structure.StructuralType StructuralType { get; }
        public override string Name { get => Symbol.Name; set => base.Name = value; }

        internal override IEnumerable<GeometryObject> Shape()
        {
            if (Location is LocationCurve lc && lc.Curve is Line line)
            {
                var (b, h) = Symbol.Section();
                var u = line.Direction;
                var w = Math.Abs(u.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(u).Normalize();
                var up = u.CrossProduct(w);
                // Z justification: 0 top (section hangs below the curve), 1 centre, 2/3 origin/bottom (sits above it).
                int zj = get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.AsInteger() ?? 0;
                double lo = zj == 0 ? -h : zj == 1 ? -h / 2 : 0, hi = lo + h;
                var p = line.GetEndPoint(0);
                var profile = new List<XYZ> { p + w * (-b / 2) + up * lo, p + w * (b / 2) + up * lo, p + w * (b / 2) + up * hi, p + w * (-b / 2) + up * hi };
                yield return new Solid(new List<List<XYZ>> { profile }, line.GetEndPoint(1) - p) { MaterialId = MaterialId() };
            }
            else if (Location is LocationPoint lp)
            {
                var (b, h) = Symbol.Section();
                double bottom, top;
                if (StructuralType == Structure.StructuralType.Column || Category?.BuiltInCategory == BuiltInCategory.OST_Columns)
                {
                    var baseLevel = LevelOf(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
                    var topLevel = LevelOf(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                    bottom = (baseLevel?.Elevation ?? lp.Point.Z) + Double(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                    top = topLevel != null ? topLevel.Elevation + Double(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM) : bottom + 10.0;
                }
                else if (Host is Wall wall && wall.Location is LocationCurve wc && wc.Curve is Line wl)
                {
                    // A door or window: its width along the wall, through the wall's thickness, from the sill up.
                    b = Symbol.LookupParameter("Width")?.AsDouble() ?? b;
                    double height = Symbol.LookupParameter("Height")?.AsDouble() ?? h;
                    var dir = wl.Direction;
                    var n = XYZ.BasisZ.CrossProduct(dir);
                    var c = lp.Point;
                    var plan = new List<XYZ> { c - dir * (b / 2) - n * (wall.Width / 2), c + dir * (b / 2) - n * (wall.Width / 2), c + dir * (b / 2) + n * (wall.Width / 2), c - dir * (b / 2) + n * (wall.Width / 2) };
                    yield return new Solid(new List<List<XYZ>> { plan }, XYZ.BasisZ * height);
                    yield break;
                }
                else
                {
                    // A footing or other point-placed family: the section in plan, its thickness below the point.
                    top = lp.Point.Z;
                    bottom = top - (Symbol.LookupParameter("Thickness")?.AsDouble() ?? 1.0);
                }
                if (top - bottom < 1e-9) yield break;
                var rot = Transform.CreateRotationAtPoint(XYZ.BasisZ, lp.Rotation, lp.Point);
                var pt = new XYZ(lp.Point.X, lp.Point.Y, bottom);
                var corners = new List<XYZ> { pt + new XYZ(-b / 2, -h / 2, 0), pt + new XYZ(b / 2, -h / 2, 0), pt + new XYZ(b / 2, h / 2, 0), pt + new XYZ(-b / 2, h / 2, 0) }
                    .Select(rot.OfPoint).ToList();
                yield return new Solid(new List<List<XYZ>> { corners }, XYZ.BasisZ * (top - bottom)) { MaterialId = MaterialId() };
            }
        }

        ElementId MaterialId() => GetMaterialIds(false).FirstOrDefault() ?? ElementId.InvalidElementId;
    }

    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }

    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width; Function = function; MaterialId = materialId;
        }

        /// <summary>Feet.</summary>
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public partial class CompoundStructure
    {
        readonly List<CompoundStructureLayer> _layers;
        internal CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { _layers = layers.ToList(); }
        public IList<CompoundStructureLayer> GetLayers() => _layers.ToList();
        public int LayerCount => _layers.Count;
        public double GetWidth() => _layers.Sum(l => l.Width);
    }

    public partial class HostObjAttributes : ElementType
    {
        internal CompoundStructure Structure;

        internal HostObjAttributes(Document document, BuiltInCategory category) : base(document, category) { }

        public CompoundStructure GetCompoundStructure() => Structure;
    }

    public enum WallKind { Unknown = -1, Basic = 0, Curtain = 1, Stacked = 2 }

    public partial class WallType : HostObjAttributes
    {
        internal WallType(Document document) : base(document, BuiltInCategory.OST_Walls) { }
        public WallKind Kind { get; internal set; } = WallKind.Basic;
        public double Width => Structure?.GetWidth() ?? 0;
        internal override ElementType MemberwiseCloneShallow() => new WallType(Document) { Kind = Kind, Structure = Structure };
    }

    public partial class FloorType : HostObjAttributes
    {
        internal FloorType(Document document) : base(document, BuiltInCategory.OST_Floors) { }
        internal override ElementType MemberwiseCloneShallow() => new FloorType(Document) { Structure = Structure };
    }

    public partial class Wall : HostObject
    {
        internal Wall(Document document) : base(document, BuiltInCategory.OST_Walls) { }

        public WallType WallType => Document.GetElement(TypeId) as WallType;
        public double Width => WallType?.Width ?? 0;

        internal (double Base, double Top) Heights()
        {
            double bottom = (LevelOf(BuiltInParameter.WALL_BASE_CONSTRAINT)?.Elevation ?? ((LocationCurve)Location).Curve.GetEndPoint(0).Z)
                + Double(BuiltInParameter.WALL_BASE_OFFSET);
            var topLevel = LevelOf(BuiltInParameter.WALL_HEIGHT_TYPE);
            double top = topLevel != null ? topLevel.Elevation + Double(BuiltInParameter.WALL_TOP_OFFSET) : bottom + Double(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            return (bottom, top);
        }

        internal override IEnumerable<GeometryObject> Shape()
        {
            if (!(Location is LocationCurve lc && lc.Curve is Line line) || Width <= 0) yield break;
            var (bottom, top) = Heights();
            if (top - bottom < 1e-9) yield break;
            var n = XYZ.BasisZ.CrossProduct(line.Direction) * (Width / 2);
            XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
            a = new XYZ(a.X, a.Y, bottom); b = new XYZ(b.X, b.Y, bottom);
            yield return new Solid(new List<List<XYZ>> { new() { a - n, b - n, b + n, a + n } }, XYZ.BasisZ * (top - bottom));
        }
    }

    public partial class Floor : HostObject
    {
        internal List<List<XYZ>> Sketch = new();

        internal Floor(Document document) : base(document, BuiltInCategory.OST_Floors) { }

        public FloorType FloorType => Document.GetElement(TypeId) as FloorType;

        /// <summary>A floor whose top lies at the level, with the loops as its outline (the first) and holes.</summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
        {
            if (!(document.GetElement(floorTypeId) is FloorType)) throw new ArgumentException("Not a floor type.", nameof(floorTypeId));
            if (!(document.GetElement(levelId) is Level)) throw new ArgumentException("Not a level.", nameof(levelId));
            if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen())) throw new ArgumentException("The profile must be closed loops.", nameof(profile));
            var floor = new Floor(document) { TypeId = floorTypeId, LevelId = levelId, Sketch = profile.Select(l => l.Points()).ToList() };
            floor.SetParam(BuiltInParameter.LEVEL_PARAM, StorageType.ElementId, levelId);
            floor.SetParam(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, StorageType.Integer, 0);
            return document.AddNew(floor);
        }

        internal override IEnumerable<GeometryObject> Shape()
        {
            double thickness = FloorType?.GetCompoundStructure()?.GetWidth() ?? 0;
            if (Sketch.Count == 0 || thickness <= 0) yield break;
            double top = (Document.GetElement(LevelId) as Level)?.Elevation ?? Sketch[0][0].Z;
            var loops = Sketch.Select(l => l.Select(p => new XYZ(p.X, p.Y, top)).ToList()).ToList();
            yield return new Solid(loops, XYZ.BasisZ * -thickness);
        }
    }

    public class WallFoundation : Element
    {
        internal WallFoundation(Document document) : base(document, BuiltInCategory.OST_StructuralFoundation) { }
    }

    public partial class Opening : Element
    {
        internal Opening(Document document) : base(document, BuiltInCategory.INVALID) { }
        public Element Host { get; internal set; }
    }

    public class FillPatternElement : Element
    {
        readonly FillPattern _pattern;
        internal FillPatternElement(Document document, FillPattern pattern) : base(document, BuiltInCategory.INVALID) { _pattern = pattern; InitName(pattern.Name); }
        public FillPattern GetFillPattern() => _pattern;
    }
}
