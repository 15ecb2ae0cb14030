using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Revit.Services;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// <summary>
///     Turns Revit <see cref="Wall" /> instances into the
///     <see cref="StructuralLayoutValidator.WallLine" />s the validator scans: one centre-line
///     segment per wall. The segment is taken from the outline of the largest horizontal face of
///     the wall solid when that outline is a plain prism of the wall's width. Otherwise the
///     location curve and width are read instead.
/// </summary>
internal static class RealWallLines
{
    internal static List<StructuralLayoutValidator.WallLine> Collect(Document doc)
    {
        List<StructuralLayoutValidator.WallLine> lines = new();
        try
        {
            foreach (ModelDocument m in ModelDocuments.HostAndLinks(doc))
                AddWallLines(m.Doc, m.Transform, lines);
        }
        catch
        {
            // Bad input: fall back and do what we can with what's there.
        }

        return lines;
    }

    private static void AddWallLines(Document d, Transform xf, List<StructuralLayoutValidator.WallLine> lines)
    {
        foreach (Element e in new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Walls)
                     .OfClass(typeof(Wall)).WhereElementIsNotElementType())
        {
            if (!(e as Wall is { } w)) continue;
            bool structural = IsStructural(w);
            (double baseZ, double topZ) = HeightRange(w, xf);
            // The face outline is preferred. The location curve is used only when the outline is
            // missing or is not a plain prism of the wall's width.
            if (TryFromFootprint(w, xf, out StructuralLayoutValidator.WallLine footprint))
            {
                lines.Add(WithUsage(footprint, structural, baseZ, topZ));
                continue;
            }

            if (TryFromLocationCurve(w, xf, out StructuralLayoutValidator.WallLine located))
                lines.Add(WithUsage(located, structural, baseZ, topZ));
        }
    }

    private static bool IsStructural(Wall w)
    {
        try
        {
            Parameter? p = w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM);
            // A missing parameter counts as non-structural. Any non-zero value counts as
            // structural.
            return (p?.AsInteger() ?? 0) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///     The wall's vertical extent in metres, from its bounding box in host co-ordinates.
    ///     NaN when the bounding box is unavailable.
    /// </summary>
    private static (double BaseZ, double TopZ) HeightRange(Element el, Transform xf)
    {
        try
        {
            BoundingBoxXYZ? bb = el.get_BoundingBox(null);
            if (bb == null) return (double.NaN, double.NaN);
            double a = xf.OfPoint(bb.Min).Z * 0.3048;
            double b = xf.OfPoint(bb.Max).Z * 0.3048;
            // Min and max are taken because the transform may flip Z.
            return (Math.Min(a, b), Math.Max(a, b));
        }
        catch
        {
            return (double.NaN, double.NaN);
        }
    }

    private static StructuralLayoutValidator.WallLine WithUsage(
        StructuralLayoutValidator.WallLine line, bool structural, double baseZ, double topZ) =>
        new(line.A, line.B, line.ThicknessM, structural, baseZ, topZ);

    private static bool TryFromFootprint(Wall w, Transform xf, out StructuralLayoutValidator.WallLine line)
    {
        line = default;
        double width;
        try
        {
            width = w.Width;
        }
        catch
        {
            return false;
        }

        const double minLengthM = 1e-6;
        // Width is in feet. Zero or negative width rules out the face-based path.
        if (!(width * 0.3048 is var thicknessM && thicknessM > minLengthM)) return false;
        const double minSpreadToleranceM = 0.02, spreadToleranceShare = 0.25;
        List<Vec3>? pts = LargestHorizontalLoopMetres(w, xf);
        // A closed rectangular outline needs at least four corners.
        if (pts == null || pts.Count < 4) return false;
        double length = RunningDirection(pts, out double dirX, out double dirY);
        if (length < minLengthM) return false;
        // This is the running direction turned 90° counter-clockwise. It is a unit vector because
        // the direction is.
        double nx = -dirY, ny = dirX; // unit normal to the running direction
        double alongMin = double.MaxValue, alongMax = double.MinValue; // extent along the wall
        double acrossMin = double.MaxValue, acrossMax = double.MinValue; // extent across it
        foreach (Vec3 p in pts)
        {
            double along = p.X * dirX + p.Y * dirY;
            double across = p.X * nx + p.Y * ny;
            alongMin = Math.Min(alongMin, along);
            alongMax = Math.Max(alongMax, along);
            acrossMin = Math.Min(acrossMin, across);
            acrossMax = Math.Max(acrossMax, across);
        }

        var spread = acrossMax - acrossMin;
        // The tolerance is the larger of 2 cm and a quarter of the thickness. For a 0.20 m wall it
        // is 0.05 m, so the spread must fall between 0.15 and 0.25 m. For a 0.06 m wall it is 0.02
        // m.
        if (Math.Abs(spread - thicknessM) > Math.Max(minSpreadToleranceM, thicknessM * spreadToleranceShare))
            return false; // not a plain prism of the declared width

        // The line runs through the middle of the across extent, which places it on the centre
        // line. Its ends are the extreme positions along the wall.
        var mid = (acrossMin + acrossMax) * 0.5;
        // Every outline point lies on one horizontal face, so the first point's Z is the face
        // elevation.
        var z = pts[0].Z;
        Vec3 a = new(dirX * alongMin + nx * mid, dirY * alongMin + ny * mid, z);
        Vec3 b = new(dirX * alongMax + nx * mid, dirY * alongMax + ny * mid, z);
        // The usage flag and the height range are placeholders here. WithUsage replaces them.
        line = new StructuralLayoutValidator.WallLine(a, b, thicknessM, false, double.NaN, double.NaN);
        return true;
    }

    /// <summary>
    ///     Longest edge of the outline and the unit vector along it. For a plain wall prism
    ///     this is the wall's running direction.
    /// </summary>
    private static double RunningDirection(List<Vec3> pts, out double dirX, out double dirY)
    {
        dirX = 0;
        dirY = 0;
        // With the search starting at zero, a zero-length edge is never picked. If every edge is
        // degenerate, the result is 0 and the direction stays (0, 0), which the caller rejects.
        const double minRunMetres = 0.0; // longest edge, any edge at all
        var best = minRunMetres;
        for (int i = 0; i < pts.Count; i++)
        {
            // The modulo wraps back to the first point, so the closing edge is also measured.
            Vec3 from = pts[i], to = pts[(i + 1) % pts.Count];
            double ex = to.X - from.X, ey = to.Y - from.Y;
            var len = Math.Sqrt(ex * ex + ey * ey);
            if (len <= best) continue;
            best = len;
            dirX = ex / len;
            dirY = ey / len;
        }

        return best;
    }

    private static bool TryFromLocationCurve(Wall w, Transform xf, out StructuralLayoutValidator.WallLine line)
    {
        line = default;
        // Walls without a location curve produce no line.
        if (!(((Element)w).Location is LocationCurve lc) || lc.Curve == null)
            return false;
        try
        {
            XYZ a = xf.OfPoint(lc.Curve.GetEndPoint(0));
            XYZ b = xf.OfPoint(lc.Curve.GetEndPoint(1));
            line = new StructuralLayoutValidator.WallLine(RevitUnitConverter.ToMeters(a), RevitUnitConverter.ToMeters(b),
                w.Width * 0.3048, false, double.NaN, double.NaN);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///     Outer boundary of the element's largest horizontal face, in host metres. Horizontal is
    ///     the face normal's vertical component reaching 0.99 (within 8° of straight up or down).
    ///     Null when the element has no horizontal face.
    /// </summary>
    private static List<Vec3>? LargestHorizontalLoopMetres(Element el, Transform xf)
    {
        PlanarFace? face = LargestHorizontalFace(el);
        if (face == null) return null;
        List<XYZ>? loop = OuterLoop(face);
        return loop == null
            ? null
            : loop.Select(p => RevitUnitConverter.ToMeters(xf.OfPoint(p))).ToList();
    }

    private static PlanarFace? LargestHorizontalFace(Element el)
    {
        Options opts = new()
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false,
            DetailLevel = ViewDetailLevel.Medium
        };
        GeometryElement? geom;
        try
        {
            geom = el.get_Geometry(opts);
        }
        catch
        {
            return null;
        }

        if (geom == null) return null;
        PlanarFace? best = null;
        // A normal Z of 0.99 or more (about 8° from vertical) counts as horizontal. The absolute
        // value admits both top and bottom faces.
        const double horizontalMinZ = 0.99;
        double bestArea = 0;
        foreach (Solid s in RevitGeometry.Solids(geom))
        foreach (Face f in s.Faces)
        {
            if (!(f is PlanarFace pf) || Math.Abs(pf.FaceNormal.Z) < horizontalMinZ)
                continue;
            // With a strict comparison, the first face found wins a tie.
            if (pf.Area <= bestArea) continue;
            bestArea = pf.Area;
            best = pf;
        }

        return best;
    }

    private static List<XYZ>? OuterLoop(PlanarFace face)
    {
        List<XYZ>? best = null;
        double bestArea = 0;
        try
        {
            foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
            {
                List<XYZ> pts = RevitGeometry.LoopPoints(loop);
                if (pts.Count < 3) continue;
                // The absolute value makes loop winding irrelevant. The largest loop is taken as
                // the outer boundary, since any hole loops enclose less.
                double area = Math.Abs(RevitGeometry.SignedArea(pts));
                if (area <= bestArea) continue;
                bestArea = area;
                best = pts;
            }
        }
        catch
        {
            return null;
        }

        return best;
    }
}
