// Stand-in for more of Revit's element API (Autodesk.Revit.DB, RevitAPI.dll): roofs, ceilings, links, rebar, wall
// functions, per-material volumes and areas, thermal assets, project location and information, groups and phases,
// opening boundaries, curve and edge helpers. Quantities are worked out from the element's stand-in geometry.
namespace Autodesk.Revit.DB
{
    public class RoofBase : HostObject
    {
        internal List<List<XYZ>> Footprint = new();
        internal RoofBase(Document document) : base(document, BuiltInCategory.OST_Roofs) { }
        public RoofType RoofType => Document.GetElement(TypeId) as RoofType;

        internal override IEnumerable<GeometryObject> Shape()
        {
            double t = RoofType?.GetCompoundStructure()?.GetWidth() ?? 0;
            if (Footprint.Count == 0 || t <= 0) yield break;
            yield return new Solid(Footprint, XYZ.BasisZ * t);
        }
    }

    public class RoofType : HostObjAttributes { internal RoofType(Document document) : base(document, BuiltInCategory.OST_Roofs) { } }

    public class Ceiling : HostObject
    {
        internal List<List<XYZ>> Sketch = new();
        internal Ceiling(Document document) : base(document, BuiltInCategory.OST_Ceilings) { }

        internal override IEnumerable<GeometryObject> Shape()
        {
            double t = (Document.GetElement(TypeId) as CeilingType)?.GetCompoundStructure()?.GetWidth() ?? 0;
            if (Sketch.Count == 0 || t <= 0) yield break;
            yield return new Solid(Sketch, XYZ.BasisZ * t);
        }
    }

    public class CeilingType : HostObjAttributes { internal CeilingType(Document document) : base(document, BuiltInCategory.OST_Ceilings) { } }

    /// <summary>A linked model placed in the host; the stand-in holds the link's document in memory.</summary>
    public class RevitLinkInstance : Element
    {
        readonly Document _link;
        readonly Transform _transform;
        /// <summary>
        /// A link instance gets BuiltInCategory.INVALID here, whereas Revit files link instances
        /// under OST_RvtLinks.
        /// </summary>
        internal RevitLinkInstance(Document host, Document link, Transform transform) : base(host, BuiltInCategory.INVALID) { _link = link; _transform = transform; }
        public Document GetLinkDocument() => _link;
        public Transform GetTotalTransform() => _transform;
    }

    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Retaining = 3, Soffit = 4, CoreShaft = 5 }

    public partial class WallType
    {
        public WallFunction Function { get; internal set; } = WallFunction.Exterior;
    }

    public partial class CompoundStructure
    {
        /// <summary>Index of the layer whose material is the structural one (-1 when none).</summary>
        public int StructuralMaterialIndex => _layers.FindIndex(l => l.Function == MaterialFunctionAssignment.Structure);
    }

    public partial class StructuralAsset
    {
        /// <summary>Concrete compressive strength in Revit's internal stress unit.</summary>
        public double ConcreteCompression { get; set; }
    }

    public class ThermalAsset
    {
        public ThermalAsset(string name) { Name = name; }
        public string Name { get; set; }
        /// <summary>kg per cubic foot.</summary>
        public double Density { get; set; }
        public double ThermalConductivity { get; set; }
    }

    public partial class PropertySetElement
    {
        internal ThermalAsset Thermal;
        public ThermalAsset GetThermalAsset() => Thermal;
    }

    public partial class Material
    {
        public ElementId ThermalAssetId { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class Opening
    {
        internal List<XYZ> Boundary = new();
        public bool IsRectBoundary => Boundary.Count == 0;
        public IList<XYZ> BoundaryRect => IsRectBoundary && get_BoundingBox(null) is { } box ? new List<XYZ> { box.Min, box.Max } : null;
        public IList<Curve> BoundaryCurves => CurveLoop.Closed(Boundary).ToList();
    }

    public partial class FamilyInstance
    {
        /// <summary>
        /// This stub derives the usage from StructuralType, so a beam always reads as Girder. In
        /// Revit the usage is a stored, settable value that can also be Joist, Purlin and others.
        /// </summary>
        public Structure.StructuralInstanceUsage StructuralUsage => StructuralType switch
        {
            Structure.StructuralType.Beam => Structure.StructuralInstanceUsage.Girder,
            Structure.StructuralType.Brace => Structure.StructuralInstanceUsage.Brace,
            Structure.StructuralType.Column => Structure.StructuralInstanceUsage.Column,
            _ => Structure.StructuralInstanceUsage.Undefined,
        };
    }

    public partial class Element
    {
        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; internal set; } = ElementId.InvalidElementId;

        /// <summary>
        /// Cubic feet of the material in this element: a compound host shares its volume among its layers by
        /// width; otherwise the solids made of the material count.
        /// </summary>
        public double GetMaterialVolume(ElementId materialId)
        {
            var solids = Shape().OfType<Solid>().ToList();
            if (Document.GetElement(TypeId) is HostObjAttributes host && host.GetCompoundStructure() is { } cs && cs.GetWidth() > 0)
                return solids.Sum(s => s.Volume) * cs.GetLayers().Where(l => l.MaterialId == materialId).Sum(l => l.Width) / cs.GetWidth();
            var own = GetMaterialIds(false);
            return solids.Where(s => s.MaterialId == materialId || (s.MaterialId == ElementId.InvalidElementId && own.FirstOrDefault() == materialId)).Sum(s => s.Volume);
        }

        /// <summary>Square feet of the material: its layer's volume over the layer width, else the solids' largest face.</summary>
        public double GetMaterialArea(ElementId materialId, bool usePaintMaterial)
        {
            // This stub always gives 0 for painted area, whereas Revit returns the area painted
            // with the material when usePaintMaterial is true.
            if (usePaintMaterial) return 0;
            if (Document.GetElement(TypeId) is HostObjAttributes host && host.GetCompoundStructure() is { } cs)
            {
                double w = cs.GetLayers().Where(l => l.MaterialId == materialId).Sum(l => l.Width);
                return w > 0 ? GetMaterialVolume(materialId) / w * cs.GetLayers().Count(l => l.MaterialId == materialId) : 0;
            }
            return GetMaterialVolume(materialId) > 0 ? Shape().OfType<Solid>().SelectMany(s => s.Faces).Select(f => f.Area).DefaultIfEmpty(0).Max() : 0;
        }
    }

    public class SiteLocation
    {
        internal SiteLocation() { }
        public string PlaceName { get; set; } = string.Empty;
        /// <summary>Radians.</summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class ProjectLocation : Element
    {
        readonly SiteLocation _site;
        internal ProjectLocation(Document document, SiteLocation site) : base(document, BuiltInCategory.INVALID) { _site = site; }
        public SiteLocation GetSiteLocation() => _site;
    }

    public class ProjectInfo : Element
    {
        /// <summary>
        /// Project information gets BuiltInCategory.INVALID here, whereas Revit files it under
        /// OST_ProjectInformation.
        /// </summary>
        internal ProjectInfo(Document document) : base(document, BuiltInCategory.INVALID) { }
        public string Number { get; set; } = string.Empty;
        public string ClientName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
    }

    public partial class Document
    {
        ProjectLocation _location;
        ProjectInfo _info;
        public ProjectLocation ActiveProjectLocation => _location ??= new ProjectLocation(this, new SiteLocation()) { Id = new ElementId(-2L), UniqueId = Title + "-location" };
        public ProjectInfo ProjectInformation => _info ??= new ProjectInfo(this) { Id = new ElementId(-3L), UniqueId = "project-info-" + Title };
        internal void SetSite(string placeName, double latitudeRad, double longitudeRad)
        {
            var site = ActiveProjectLocation.GetSiteLocation();
            site.PlaceName = placeName; site.Latitude = latitudeRad; site.Longitude = longitudeRad;
        }
    }

    public abstract partial class Curve
    {
        /// <summary>Shortest distance from the point to the curve (feet), over its tessellation.</summary>
        public double Distance(XYZ point)
        {
            var pts = Tessellate();
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                XYZ a = pts[i], ab = pts[i + 1] - pts[i];
                double len2 = ab.DotProduct(ab);
                double t = len2 < 1e-18 ? 0 : Math.Clamp((point - a).DotProduct(ab) / len2, 0, 1);
                best = Math.Min(best, point.DistanceTo(a + ab * t));
            }
            return best;
        }
    }

    public partial class CurveLoop
    {
        internal static CurveLoop Open(IReadOnlyList<XYZ> points)
        {
            var loop = new CurveLoop();
            for (int i = 0; i + 1 < points.Count; i++) loop.Append(Line.CreateBound(points[i], points[i + 1]));
            return loop;
        }

        internal static CurveLoop Closed(IReadOnlyList<XYZ> points)
        {
            var loop = Open(points);
            if (points.Count > 2) loop.Append(Line.CreateBound(points[^1], points[0]));
            return loop;
        }
    }

    public partial class Edge
    {
        public IList<XYZ> Tessellate() => AsCurve().Tessellate();
    }

    public partial class PlanarFace
    {
        public IList<CurveLoop> GetEdgesAsCurveLoops() => _loops.Select(l => (CurveLoop)CurveLoop.Closed(l)).ToList();
    }

    /// <summary>Passes exactly the elements with the given ids.</summary>
    public class ElementIdSetFilter : ElementFilter
    {
        readonly HashSet<ElementId> _ids;
        public ElementIdSetFilter(ICollection<ElementId> ids) { _ids = new HashSet<ElementId>(ids); }
        public override bool PassesFilter(Element element) => _ids.Contains(element.Id);
    }

    public partial class OverrideGraphicSettings
    {
        public ElementId ProjectionLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public ElementId CutLinePatternId { get; private set; } = ElementId.InvalidElementId;
        public OverrideGraphicSettings SetProjectionLinePatternId(ElementId id) { ProjectionLinePatternId = id; return this; }
        public OverrideGraphicSettings SetCutLinePatternId(ElementId id) { CutLinePatternId = id; return this; }
    }

    public partial class Transaction
    {
        FailureHandlingOptions _failureOptions;
        public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions ??= new FailureHandlingOptions();
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;
    }

    public partial class FailureHandlingOptions
    {
        /// <summary>
        /// This stub ignores the flag and returns the options unchanged, whereas Revit records it
        /// on the options.
        /// </summary>
        public FailureHandlingOptions SetForcedModalHandling(bool forced) => this;
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralInstanceUsage { Undefined, Wall, Column, Girder, Joist, Purlin, Brace, HorizontalBracing, KickerBracing, TrussChord, TrussWeb, Other }

    /// <summary>A reinforcement set: bars of one diameter hosted by an element.</summary>
    public class Rebar : Element
    {
        /// <summary>
        /// Rebar gets BuiltInCategory.INVALID here, whereas Revit files rebar under OST_Rebar.
        /// </summary>
        internal Rebar(Document document) : base(document, BuiltInCategory.INVALID) { }
        public int NumberOfBarPositions { get; internal set; }
        public double TotalLength { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>A named concrete cover distance (feet) that host faces refer to.</summary>
    public class RebarCoverType : Element
    {
        internal RebarCoverType(Document document, string name, double coverDistance) : base(document, BuiltInCategory.INVALID) { InitName(name); CoverDistance = coverDistance; }
        public double CoverDistance { get; set; }
    }
}
