// Stand-in for Revit's geometry value types (Autodesk.Revit.DB, RevitAPI.dll): XYZ, Transform, BoundingBoxXYZ,
// Curve, Line, CurveLoop and the element locations. Coordinates are Revit's internal feet; the arithmetic is real.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : i == 2 ? Z : throw new ArgumentOutOfRangeException(nameof(i));

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ p) => Subtract(p).GetLength();
        public XYZ Add(XYZ p) => new XYZ(X + p.X, Y + p.Y, Z + p.Z);
        public XYZ Subtract(XYZ p) => new XYZ(X - p.X, Y - p.Y, Z - p.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ p) => X * p.X + Y * p.Y + Z * p.Z;
        public XYZ CrossProduct(XYZ p) => new XYZ(Y * p.Z - Z * p.Y, Z * p.X - X * p.Z, X * p.Y - Y * p.X);
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : Divide(l); }
        public bool IsAlmostEqualTo(XYZ p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(XYZ p, double tolerance) => DistanceTo(p) <= tolerance;

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);

        public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
    }

    /// <summary>An affine map: a 3×3 basis and an origin.</summary>
    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Rotation about an axis through the origin (Rodrigues' formula), angle in radians.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            var k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Rot(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            var t = new Transform(XYZ.Zero, Rot(XYZ.BasisX), Rot(XYZ.BasisY), Rot(XYZ.BasisZ));
            t.Origin = point - t.OfVector(point);
            return t;
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
    }

    public partial class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }

        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;

        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            bool any = false;
            foreach (var p in points)
            {
                any = true;
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            return any ? new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) } : null;
        }
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        /// <summary>
        /// This is fixed to true in the stub, so every curve here counts as bound. Revit's
        /// Curve.IsBound is false for unbound curves.
        /// </summary>
        public bool IsBound => true;
        public abstract IList<XYZ> Tessellate();
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateTransformed(Transform transform);
    }

    public partial class Line : Curve
    {
        /// <summary>Revit refuses curves shorter than this (feet).</summary>
        internal const double ShortCurveTolerance = 0.00256;

        readonly XYZ _a, _b;

        Line(XYZ a, XYZ b) { _a = a; _b = b; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new ArgumentNullException(endpoint1 == null ? nameof(endpoint1) : nameof(endpoint2));
            if (endpoint1.DistanceTo(endpoint2) < ShortCurveTolerance)
                throw new ArgumentException("Curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Origin => _a;
        public XYZ Direction => (_b - _a).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? _a : index == 1 ? _b : throw new ArgumentOutOfRangeException(nameof(index));
        public override double Length => _a.DistanceTo(_b);
        public override IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
        public override XYZ Evaluate(double parameter, bool normalized) =>
            _a + (_b - _a) * (normalized ? parameter : parameter / Length);
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_a), transform.OfPoint(_b));
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        readonly List<Curve> _curves = new();

        public void Append(Curve curve)
        {
            if (_curves.Count > 0 && !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0), 1e-6))
                throw new ArgumentException("The curve does not start where the loop ends.");
            _curves.Add(curve);
        }

        public int NumberOfCurves() => _curves.Count;
        public bool IsOpen() => _curves.Count == 0 || !_curves[^1].GetEndPoint(1).IsAlmostEqualTo(_curves[0].GetEndPoint(0), 1e-6);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal List<XYZ> Points() => _curves.Select(c => c.GetEndPoint(0)).ToList();
    }

    public abstract class Location
    {
        internal Element Owner { get; set; }
        public abstract bool Move(XYZ translation);
        public abstract bool Rotate(Line axis, double angle);
    }

    public partial class LocationPoint : Location
    {
        XYZ _point;
        double _rotation;

        internal LocationPoint(XYZ point, double rotation = 0) { _point = point; _rotation = rotation; }

        public XYZ Point
        {
            get => _point;
            set { var old = _point; Owner?.Document.Touch(Owner, () => _point = old); _point = value; }
        }

        /// <summary>Rotation about the vertical axis through the point, radians.</summary>
        public double Rotation => _rotation;

        public override bool Move(XYZ translation) { Point = _point + translation; return true; }

        public override bool Rotate(Line axis, double angle)
        {
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            var oldRot = _rotation;
            Point = t.OfPoint(_point);
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) < 1e-9)
            {
                Owner?.Document.Touch(Owner, () => _rotation = oldRot);
                _rotation += angle * Math.Sign(axis.Direction.Z);
            }
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        Curve _curve;

        internal LocationCurve(Curve curve) { _curve = curve; }

        public Curve Curve
        {
            get => _curve;
            set { var old = _curve; Owner?.Document.Touch(Owner, () => _curve = old); _curve = value; }
        }

        public override bool Move(XYZ translation) { Curve = _curve.CreateTransformed(Transform.CreateTranslation(translation)); return true; }

        public override bool Rotate(Line axis, double angle)
        {
            Curve = _curve.CreateTransformed(Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
            return true;
        }
    }
}
