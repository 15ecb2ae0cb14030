// Stand-in for Revit's solid geometry (Autodesk.Revit.DB, RevitAPI.dll): GeometryElement/Instance, Solid, Face,
// PlanarFace, Edge, Options, SolidOptions, GeometryCreationUtilities, BooleanOperationsUtils and
// ElementTransformUtils. Solids are planar-faced prisms (extrusions of polygon loops); volumes are exact for those.
// Boolean differences are worked out for vertical prisms cut by convex vertical prisms only; Revit's geometry
// kernel is not re-created.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public partial class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _objects;

        internal GeometryElement(IEnumerable<GeometryObject> objects) { _objects = objects.ToList(); }

        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Only solids and curves are transformed. Any other object, including a nested geometry
        /// instance, comes back unchanged, whereas Revit transforms every object.
        /// </summary>
        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_objects.Select(o => o is Solid s ? s.Transformed(transform) : o is Curve c ? c.CreateTransformed(transform) : o));
    }

    public partial class GeometryInstance : GeometryObject
    {
        readonly GeometryElement _symbol;

        internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbol = symbolGeometry; Transform = transform; }

        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => _symbol.GetTransformed(Transform);
    }

    public partial class Edge : GeometryObject
    {
        readonly XYZ _a, _b;
        internal Edge(XYZ a, XYZ b) { _a = a; _b = b; }
        public double ApproximateLength => _a.DistanceTo(_b);
        public Curve AsCurve() => Line.CreateBound(_a, _b);
        public XYZ Evaluate(double parameter) => _a + (_b - _a) * parameter;
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        readonly List<Edge> _edges;
        internal EdgeArray(IEnumerable<Edge> edges) { _edges = edges.ToList(); }
        public int Size => _edges.Count;
        public bool IsEmpty => _edges.Count == 0;
        public Edge this[int index] => _edges[index];
        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        readonly List<EdgeArray> _loops;
        internal EdgeArrayArray(IEnumerable<EdgeArray> loops) { _loops = loops.ToList(); }
        public int Size => _loops.Count;
        public bool IsEmpty => _loops.Count == 0;
        public EdgeArray this[int index] => _loops[index];
        public IEnumerator<EdgeArray> GetEnumerator() => _loops.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class Face : GeometryObject
    {
        public abstract EdgeArrayArray EdgeLoops { get; }
        public abstract double Area { get; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
    }

    public partial class PlanarFace : Face
    {
        readonly List<List<XYZ>> _loops;

        internal PlanarFace(List<List<XYZ>> loops, XYZ normal)
        {
            _loops = loops;
            FaceNormal = normal;
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin => _loops[0][0];

        public override EdgeArrayArray EdgeLoops =>
            new EdgeArrayArray(_loops.Select(l => new EdgeArray(l.Select((p, i) => new Edge(p, l[(i + 1) % l.Count])))));

        public override double Area =>
            Math.Abs(Poly.Newell(_loops[0]).DotProduct(FaceNormal)) / 2 - _loops.Skip(1).Sum(h => Math.Abs(Poly.Newell(h).DotProduct(FaceNormal)) / 2);

        internal List<List<XYZ>> Loops => _loops;
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> _faces;
        internal FaceArray(IEnumerable<Face> faces) { _faces = faces.ToList(); }
        public int Size => _faces.Count;
        public bool IsEmpty => _faces.Count == 0;
        public Face this[int index] => _faces[index];
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Solid : GeometryObject
    {
        // The prism this solid is: polygon loops (outer first, then holes) swept along Sweep.
        internal readonly List<List<XYZ>> BaseLoops;
        internal readonly XYZ Sweep;
        /// <summary>
        /// A boolean difference only adds to this number, and the base loops stay as they were.
        /// Faces, Edges and GetBoundingBox therefore still show the uncut prism, unlike Revit,
        /// whose result has the cut geometry.
        /// </summary>
        readonly double _removed;

        internal Solid(List<List<XYZ>> baseLoops, XYZ sweep, double removedVolume = 0)
        {
            BaseLoops = baseLoops; Sweep = sweep; _removed = removedVolume;
        }

        public double Volume
        {
            get
            {
                var n = Poly.Newell(BaseLoops[0]);
                var len = n.GetLength();
                if (len < 1e-12) return 0;
                double area = len / 2 - BaseLoops.Skip(1).Sum(h => Math.Abs(Poly.Newell(h).DotProduct(n / len)) / 2);
                return Math.Max(0, area * Math.Abs(Sweep.DotProduct(n / len)) - _removed);
            }
        }

        public FaceArray Faces
        {
            get
            {
                var n = Poly.Newell(BaseLoops[0]).Normalize();
                // The base face looks away from the sweep, the far face along it.
                var baseNormal = n.DotProduct(Sweep) > 0 ? n.Negate() : n;
                var faces = new List<Face>
                {
                    new PlanarFace(BaseLoops, baseNormal),
                    new PlanarFace(BaseLoops.Select(l => l.Select(p => p + Sweep).ToList()).ToList(), baseNormal.Negate()),
                };
                for (int li = 0; li < BaseLoops.Count; li++)
                {
                    var loop = BaseLoops[li];
                    var m = Poly.Newell(loop).Normalize();
                    for (int i = 0; i < loop.Count; i++)
                    {
                        XYZ p = loop[i], q = loop[(i + 1) % loop.Count];
                        var outward = (q - p).CrossProduct(m);
                        if (li > 0) outward = outward.Negate();
                        var normal = (q - p).CrossProduct(Sweep).Normalize();
                        if (normal.DotProduct(outward) < 0) normal = normal.Negate();
                        faces.Add(new PlanarFace(new List<List<XYZ>> { new() { p, q, q + Sweep, p + Sweep } }, normal));
                    }
                }
                return new FaceArray(faces);
            }
        }

        /// <summary>
        /// Every face lists its own edges, so an edge shared by two faces appears twice, while
        /// Revit's Solid.Edges lists each edge once.
        /// </summary>
        public EdgeArray Edges => new EdgeArray(Faces.SelectMany(f => f.EdgeLoops.SelectMany(l => l)));

        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(Vertices());

        internal IEnumerable<XYZ> Vertices() => BaseLoops[0].Concat(BaseLoops[0].Select(p => p + Sweep));

        internal Solid Transformed(Transform t) =>
            new Solid(BaseLoops.Select(l => l.Select(t.OfPoint).ToList()).ToList(), t.OfVector(Sweep), _removed);

        internal double Removed => _removed;
        internal ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    }

    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; set; }
        public ElementId GraphicsStyleId { get; set; }
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
            CreateExtrusionGeometry(profileLoops, extrusionDir, extrusionDist, null);

        /// <summary>Sweeps closed planar loops (the first is the outline, the others holes) along a direction.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist, SolidOptions options)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("At least one loop is required.");
            if (extrusionDist <= 0) throw new ArgumentException("The extrusion distance must be positive.");
            // Each loop needs three or more curves here, so a closed loop of one or two curves,
            // such as a circle made of two arcs, is refused, though Revit extrudes it.
            foreach (var loop in profileLoops)
                if (loop.IsOpen() || loop.NumberOfCurves() < 3) throw new ArgumentException("Each profile loop must be closed.");
            var loops = profileLoops.Select(l => l.Points()).ToList();
            var normal = Poly.Newell(loops[0]);
            if (normal.GetLength() < 1e-9) throw new ArgumentException("The outline encloses no area.");
            var sweep = extrusionDir.Normalize() * extrusionDist;
            if (Math.Abs(sweep.DotProduct(normal.Normalize())) < 1e-9) throw new ArgumentException("The direction lies in the profile's plane.");
            return new Solid(loops, sweep) { GraphicsStyleId = options?.GraphicsStyleId ?? ElementId.InvalidElementId, MaterialId = options?.MaterialId ?? ElementId.InvalidElementId };
        }
    }

    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static class BooleanOperationsUtils
    {
        /// <summary>
        /// Difference of a vertical prism and a convex vertical prism: the volume the two share is removed. Other
        /// cases are beyond the stand-in and throw, as Revit does when an operation fails.
        /// </summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (booleanType != BooleanOperationsType.Difference || !Vertical(solid0) || !Vertical(solid1))
                throw new InvalidOperationException("The stand-in only subtracts vertical prisms.");
            // Only the cutter's outer loop is used, so holes in the cutter do not reduce the
            // volume removed, unlike a difference computed by Revit.
            var cutter = Poly.Ccw(solid1.BaseLoops[0]);
            if (!Poly.IsConvex(cutter)) throw new InvalidOperationException("The stand-in only cuts with convex prisms.");
            var (a0, a1) = ZRange(solid0);
            var (b0, b1) = ZRange(solid1);
            double dz = Math.Min(a1, b1) - Math.Max(a0, b0);
            if (dz <= 0) return new Solid(solid0.BaseLoops, solid0.Sweep, solid0.Removed) { MaterialId = solid0.MaterialId };
            double area = Math.Abs(Poly.PlanArea(Poly.Clip(solid0.BaseLoops[0], cutter)))
                - solid0.BaseLoops.Skip(1).Sum(h => Math.Abs(Poly.PlanArea(Poly.Clip(h, cutter))));
            return new Solid(solid0.BaseLoops, solid0.Sweep, solid0.Removed + Math.Max(0, area) * dz) { MaterialId = solid0.MaterialId };
        }

        static bool Vertical(Solid s) => Math.Abs(s.Sweep.X) < 1e-9 && Math.Abs(s.Sweep.Y) < 1e-9
            && s.BaseLoops.All(l => l.All(p => Math.Abs(p.Z - l[0].Z) < 1e-9));

        static (double, double) ZRange(Solid s)
        {
            double z = s.BaseLoops[0][0].Z;
            return (Math.Min(z, z + s.Sweep.Z), Math.Max(z, z + s.Sweep.Z));
        }
    }

    public static class ElementTransformUtils
    {
        public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
        {
            var e = document.GetElement(elementId) ?? throw new ArgumentException("No such element.", nameof(elementId));
            if (e.Location == null || !e.Location.Rotate(axis, angle)) throw new InvalidOperationException("The element cannot be rotated.");
        }
    }

    /// <summary>Polygon helpers of the stand-in.</summary>
    internal static class Poly
    {
        /// <summary>Newell's normal: its length is twice the polygon's area.</summary>
        public static XYZ Newell(IReadOnlyList<XYZ> p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }

        public static double PlanArea(IReadOnlyList<XYZ> p)
        {
            double s = 0;
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) s += p[j].X * p[i].Y - p[i].X * p[j].Y;
            return s / 2;
        }

        public static List<XYZ> Ccw(List<XYZ> p) => PlanArea(p) >= 0 ? p : Enumerable.Reverse(p).ToList();

        public static bool IsConvex(List<XYZ> ccw)
        {
            for (int i = 0; i < ccw.Count; i++)
            {
                XYZ a = ccw[i], b = ccw[(i + 1) % ccw.Count], c = ccw[(i + 2) % ccw.Count];
                if ((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X) < -1e-9) return false;
            }
            return true;
        }

        /// <summary>Sutherland–Hodgman: the part of a plan polygon inside a convex counter-clockwise polygon.</summary>
        public static List<XYZ> Clip(List<XYZ> subject, List<XYZ> convexCcw)
        {
            var output = subject;
            for (int i = 0; i < convexCcw.Count && output.Count > 0; i++)
            {
                XYZ a = convexCcw[i], b = convexCcw[(i + 1) % convexCcw.Count];
                double Side(XYZ p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
                var input = output;
                output = new List<XYZ>();
                for (int j = 0; j < input.Count; j++)
                {
                    XYZ p = input[j], q = input[(j + 1) % input.Count];
                    double sp = Side(p), sq = Side(q);
                    if (sp >= 0) output.Add(p);
                    if (sp >= 0 != sq >= 0)
                    {
                        double t = sp / (sp - sq);
                        output.Add(p + (q - p) * t);
                    }
                }
            }
            return output;
        }
    }
}
