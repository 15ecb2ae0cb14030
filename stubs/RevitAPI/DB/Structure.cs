// Stand-in for Revit's Autodesk.Revit.DB.Structure (RevitAPI.dll): structural types, framing joins, the
// analytical model (members and panels) and its association with physical elements.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }

    public static class StructuralFramingUtils
    {
        /// <summary>Marks an end of a framing element as not joining; end is 0 or 1.</summary>
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end)
        {
            if (familyInstance?.Location is not LocationCurve) throw new ArgumentException("Not a framing element.", nameof(familyInstance));
            if (end is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(end));
            var name = end == 0 ? "Start Join Disallowed" : "End Join Disallowed";
            var p = familyInstance.LookupParameter(name) ?? familyInstance.SetParam(name, StorageType.Integer, 0);
            p.Set(1);
        }
    }

    public abstract class AnalyticalElement : Element
    {
        internal AnalyticalElement(Document document, BuiltInCategory category) : base(document, category) { }
    }

    public class AnalyticalMember : AnalyticalElement
    {
        Curve _curve;

        AnalyticalMember(Document document, Curve curve) : base(document, BuiltInCategory.OST_AnalyticalMember)
        {
            _curve = curve;
            InitName("Analytical Member");
        }

        public static AnalyticalMember Create(Document document, Curve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            return document.AddNew(new AnalyticalMember(document, curve));
        }

        public Curve GetCurve() => _curve;

        internal override IEnumerable<GeometryObject> Shape() { yield return _curve; }
    }

    public class AnalyticalPanel : AnalyticalElement
    {
        readonly CurveLoop _outer;

        AnalyticalPanel(Document document, CurveLoop outer) : base(document, BuiltInCategory.OST_AnalyticalPanel)
        {
            _outer = outer;
            InitName("Analytical Panel");
        }

        /// <summary>A panel from a closed, planar loop of at least three curves.</summary>
        public static AnalyticalPanel Create(Document document, CurveLoop curveLoop)
        {
            if (curveLoop == null || curveLoop.IsOpen() || curveLoop.NumberOfCurves() < 3)
                throw new ArgumentException("The loop must be closed and have at least three curves.", nameof(curveLoop));
            var pts = curveLoop.Points();
            var n = Poly.Newell(pts);
            if (n.GetLength() < 1e-9) throw new ArgumentException("The loop encloses no area.", nameof(curveLoop));
            var unit = n.Normalize();
            if (pts.Any(p => Math.Abs((p - pts[0]).DotProduct(unit)) > 1e-6)) throw new ArgumentException("The loop is not planar.", nameof(curveLoop));
            return document.AddNew(new AnalyticalPanel(document, curveLoop));
        }

        public CurveLoop GetOuterContour() => _outer;

        /// <summary>Square feet.</summary>
        internal double Area => Poly.Newell(_outer.Points()).GetLength() / 2;

        internal override IEnumerable<GeometryObject> Shape() => _outer;
    }

    /// <summary>
    /// Which physical element an analytical element stands for. Analytical elements in the stand-in are made by
    /// AnalyticalMember/AnalyticalPanel.Create and tied to nothing, so none has a physical element.
    /// </summary>
    public class AnalyticalToPhysicalAssociationManager
    {
        readonly Document _doc;

        AnalyticalToPhysicalAssociationManager(Document doc) { _doc = doc; }

        public static AnalyticalToPhysicalAssociationManager GetAnalyticalToPhysicalAssociationManager(Document document) => new(document);

        public ElementId GetAssociatedElementId(ElementId id) =>
            _doc.GetElement(id) is AnalyticalElement ? ElementId.InvalidElementId : throw new ArgumentException("Not an analytical element.", nameof(id));
    }
}
