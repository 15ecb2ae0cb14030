// Stand-in for Revit's host objects and face references (Autodesk.Revit.DB: HostObject, HostObjectUtils, Reference,
// Mesh, MeshTriangle, Face.Triangulate, Element.GetGeometryObjectFromReference; RevitAPI.dll). A reference points at a
// face of the element's current geometry; a planar face triangulates as a fan of its outer loop.
namespace Autodesk.Revit.DB
{
    public class HostObject : Element
    {
        internal HostObject(Document document, BuiltInCategory category) : base(document, category) { }
    }

    public class Reference
    {
        internal Reference(Element element, GeometryObject geometry) { ElementId = element.Id; Geometry = geometry; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
        internal GeometryObject Geometry { get; }
    }

    public static class HostObjectUtils
    {
        public static IList<Reference> GetBottomFaces(HostObject hostObject) => Faces(hostObject, n => n.Z < -0.999);
        public static IList<Reference> GetTopFaces(HostObject hostObject) => Faces(hostObject, n => n.Z > 0.999);
        /// <summary>
        /// The side argument is ignored, so this returns every vertical planar face, whatever its
        /// side. Revit returns only the faces of the requested exterior or interior side.
        /// </summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side) => Faces(hostObject, n => Math.Abs(n.Z) < 0.001);

        static IList<Reference> Faces(HostObject host, Func<XYZ, bool> facing) =>
            host.Shape().OfType<Solid>().SelectMany(s => s.Faces).OfType<PlanarFace>().Where(f => facing(f.FaceNormal))
                .Select(f => new Reference(host, f)).ToList();
    }

    public enum ShellLayerType { Exterior, Interior }

    public partial class Element
    {
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.ElementId == Id ? reference.Geometry : null;
    }

    public class MeshTriangle
    {
        readonly XYZ[] _v;
        internal MeshTriangle(XYZ a, XYZ b, XYZ c) { _v = new[] { a, b, c }; }
        public XYZ get_Vertex(int index) => _v[index];
    }

    public class Mesh : GeometryObject
    {
        readonly List<MeshTriangle> _triangles;
        internal Mesh(List<MeshTriangle> triangles) { _triangles = triangles; }
        public int NumTriangles => _triangles.Count;
        public MeshTriangle get_Triangle(int index) => _triangles[index];
        public IList<XYZ> Vertices => _triangles.SelectMany(t => new[] { t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2) }).Distinct().ToList();
    }

    public abstract partial class Face
    {
        /// <summary>A fan of triangles over the outer loop (holes are not cut out).</summary>
        public Mesh Triangulate() => Triangulate(0.5);

        /// <summary>
        /// The levelOfDetail argument is ignored in this stub. Revit uses it, in the range 0 to 1,
        /// to set how finely the face is triangulated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail)
        {
            var outer = this is PlanarFace pf ? pf.Loops[0] : EdgeLoops[0].Select(e => e.Evaluate(0)).ToList();
            var tris = new List<MeshTriangle>();
            for (int i = 1; i + 1 < outer.Count; i++) tris.Add(new MeshTriangle(outer[0], outer[i], outer[i + 1]));
            return new Mesh(tris);
        }
    }
}
