// Stand-in for Revit's rooms, stairs and railings (Autodesk.Revit.DB.Architecture, Autodesk.Revit.DB: SpatialElement,
// SpatialElementBoundaryOptions, BoundarySegment; RevitAPI.dll): spaces bounded by closed loops of curves and stairs made of
// runs and landings, held in the in-memory document.
namespace Autodesk.Revit.DB
{
    public class SpatialElement : Element
    {
        internal List<List<Curve>> Boundary = new();
        internal SpatialElement(Document document, BuiltInCategory category) : base(document, category) { }

        /// <summary>Plan area of the outer boundary, square feet.</summary>
        public double Area => Boundary.Count == 0 ? 0 : Math.Abs(Poly.PlanArea(Boundary[0].Select(c => c.GetEndPoint(0)).ToList()));

        /// <summary>
        /// The options are ignored in this stub, so every boundary location gives the same stored
        /// loops, unlike Revit, which measures the boundary at the chosen location.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
            Boundary.Select(loop => (IList<BoundarySegment>)loop.Select(c => new BoundarySegment(c)).ToList()).ToList();
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class BoundarySegment
    {
        readonly Curve _curve;
        internal BoundarySegment(Curve curve) { _curve = curve; }
        public Curve GetCurve() => _curve;
        /// <summary>
        /// Always the invalid id in this stub, unlike Revit, which gives the element that forms the
        /// segment.
        /// </summary>
        public ElementId ElementId { get; internal set; } = ElementId.InvalidElementId;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room(Document document) : base(document, BuiltInCategory.OST_Rooms) { }
        public string Number { get; set; } = string.Empty;
    }

    public class Stairs : Element
    {
        internal Stairs(Document document) : base(document, BuiltInCategory.OST_Stairs) { }
        /// <summary>Feet.</summary>
        public double BaseElevation { get; internal set; }
        public double TopElevation { get; internal set; }
        public ICollection<ElementId> GetStairsRuns() => Parts<StairsRun>();
        public ICollection<ElementId> GetStairsLandings() => Parts<StairsLanding>();
        /// <summary>
        /// Always empty in this stub, unlike Revit, which returns the ids of the stair's supports.
        /// </summary>
        public ICollection<ElementId> GetStairsSupports() => new List<ElementId>();
        ICollection<ElementId> Parts<T>() where T : Element =>
            Document.AllElements().OfType<T>().Where(e => e is StairsRun r ? r.StairsId == Id : e is StairsLanding l && l.StairsId == Id).Select(e => e.Id).ToList();
    }

    public class StairsRun : Element
    {
        internal StairsRun(Document document) : base(document, BuiltInCategory.OST_StairsRuns) { }
        internal ElementId StairsId = ElementId.InvalidElementId;
        internal List<XYZ> Footprint = new();
        internal List<XYZ> Path = new();
        public double BaseElevation { get; internal set; }
        public double TopElevation { get; internal set; }
        public CurveLoop GetFootprintBoundary() => CurveLoop.Closed(Footprint);
        public CurveLoop GetStairsPath() => CurveLoop.Open(Path);
    }

    public class StairsLanding : Element
    {
        internal StairsLanding(Document document) : base(document, BuiltInCategory.OST_StairsLandings) { }
        internal ElementId StairsId = ElementId.InvalidElementId;
        public double BaseElevation { get; internal set; }
    }

    public class Railing : Element
    {
        internal Railing(Document document) : base(document, BuiltInCategory.OST_StairsRailing) { }
        internal List<XYZ> PathPoints = new();
        public IList<Curve> GetPath() => CurveLoop.Open(PathPoints).ToList();
    }
}
