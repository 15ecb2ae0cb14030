/*
 * Extracts plan geometry in feet from Revit elements. It collects solids through nested instances
 * and turns curve loops into point rings. It also provides the ring's signed area and an element's
 * extents in a plan frame rotated by a given angle.
 */
using Autodesk.Revit.DB;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

// Shared solid, surface and ring helpers for the wall-layout geometry readers.
internal static class RevitGeometry {
    /// <summary>
    /// Used both as a point-distance tolerance in feet and as a minimum solid volume.
    /// </summary>
    private const double SamePointFt = 1e-6;

    internal static IEnumerable<Solid> Solids(GeometryElement geo) {
        foreach (GeometryObject go in geo) {
            // Thinner solids are dropped; nested instances are recursed through
            // `GetInstanceGeometry`, which yields their transformed geometry.
            if (go is Solid s && s.Volume > SamePointFt) {
                yield return s;
            } else if (go is GeometryInstance gi) {
                foreach (Solid s2 in Solids(gi.GetInstanceGeometry())) {
                    yield return s2;
                }
            }
        }
    }

    internal static List<XYZ> LoopPoints(CurveLoop loop) {
        List<XYZ> pts = new();
        foreach (Curve c in loop) {
            foreach (XYZ p in c.Tessellate()) {
                // Skips repeated points where one curve's end meets the next curve's start.
                if (pts.Count == 0
                    || pts[^1].DistanceTo(p) > SamePointFt) {
                    pts.Add(p);
                }
            }
        }

        // Drops the closing point so the first vertex is not repeated.
        if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) < SamePointFt) {
            pts.RemoveAt(pts.Count - 1);
        }
        return pts;
    }

    // Shoelace formula; the signed area.
    internal static double SignedArea(List<XYZ> pts) {
        // Uses X and Y only; the result is positive for counter-clockwise rings. For example,
        // (0,0), (1,0), (1,1), (0,1) sum to 2, giving 1.
        double sum = 0;
        for (int i = 0; i < pts.Count; i++) {
            XYZ a = pts[i];
            XYZ b = pts[(i + 1) % pts.Count];
            sum += (a.X * b.Y) - (b.X * a.Y);
        }
        return sum * 0.5;
    }

    // Tessellated extents of an element's solids, transformed and rotated
    // into the frame at the given angle (u, v in plan, z up, feet).
    internal static (double uMin, double uMax, double vMin, double vMax,
                     double zMin, double zMax)? Extents(
        Element el, Transform xf, double angleRad) {

        GeometryElement geo;
        try {
            geo = el.get_Geometry(
                new Options { DetailLevel = ViewDetailLevel.Fine });
        } catch {
            return null;
        }

        if (geo == null) {
            return null;
        }

        double cos = Math.Cos(angleRad);
        double sin = Math.Sin(angleRad);
        double uMin = double.MaxValue, uMax = double.MinValue;
        double vMin = double.MaxValue, vMax = double.MinValue;
        double zMin = double.MaxValue, zMax = double.MinValue;

        foreach (Solid solid in Solids(geo)) {
            foreach (Edge edge in solid.Edges) {
                foreach (XYZ p in edge.Tessellate()) {
                    XYZ w = xf.OfPoint(p);
                    // Projects onto axes turned by the angle; at 90° the point (0,2) gives u = 2
                    // and v = 0.
                    double u = (w.X * cos) + (w.Y * sin);
                    double v = (-w.X * sin) + (w.Y * cos);
                    uMin = Math.Min(uMin, u);
                    uMax = Math.Max(uMax, u);
                    vMin = Math.Min(vMin, v);
                    vMax = Math.Max(vMax, v);
                    zMin = Math.Min(zMin, w.Z);
                    zMax = Math.Max(zMax, w.Z);
                }
            }
        }

        // If no edge yields a point, the minimum stays above the maximum and null is returned.
        return uMax < uMin ? null : (uMin, uMax, vMin, vMax, zMin, zMax);
    }

    internal static List<XYZ> PlanCorners(
        BoundingBoxXYZ bb, double z, Transform xf) {
        // Corners run min-min, max-min, max-max, min-max, all at the given Z.
        return new[] {
            (bb.Min.X, bb.Min.Y), (bb.Max.X, bb.Min.Y),
            (bb.Max.X, bb.Max.Y), (bb.Min.X, bb.Max.Y)
        }.Select(c => xf.OfPoint(new XYZ(c.Item1, c.Item2, z))).ToList();
    }

    internal static double TurnDeg(Transform xf) {
        // The plan angle of the transform's X axis, in degrees within (-180, 180].
        return Math.Atan2(xf.BasisX.Y, xf.BasisX.X) * 180 / Math.PI;
    }
}
