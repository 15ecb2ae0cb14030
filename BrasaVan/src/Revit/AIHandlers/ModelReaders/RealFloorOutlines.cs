using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Revit.Services;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// <summary>
///     Floor slabs and roof regions as <see cref="StructuralLayoutValidator.FloorFootprint" />s in host
///     metres: each from the top of the element's solid, its largest loop the outline and the other loops
///     its holes. Floors come from the host model and every loaded link.
/// </summary>
internal static class RealFloorOutlines
{
    private const double FeetToMetres = 0.3048;

    internal static List<StructuralLayoutValidator.FloorFootprint> CollectDetailed(Document doc)
    {
        var floors = new List<StructuralLayoutValidator.FloorFootprint>();
        try
        {
            foreach (var md in ModelDocuments.HostAndLinks(doc))
            foreach (var el in new FilteredElementCollector(md.Doc).OfCategory(BuiltInCategory.OST_Floors).WhereElementIsNotElementType())
            {
                // A floor whose top face does not read is skipped.
                var top = Faces(el, n => n.Z > 0.99).OrderByDescending(f => f.Origin.Z).ThenByDescending(f => f.Area).FirstOrDefault();
                var fp = top == null ? null : Footprint(el, top, md.Transform, md.Doc == doc ? "model" : "link", isRoof: false);
                if (fp != null) floors.Add(fp);
            }
        }
        catch { /* keep what was read */ }
        return floors;
    }

    /// <summary>Each upward-facing planar face of a roof is one region, at the highest point of its outline.</summary>
    internal static IEnumerable<StructuralLayoutValidator.FloorFootprint> RoofRegions(Element roof, Transform xf, string source)
    {
        foreach (var face in Faces(roof, n => n.Z > 0.1))
        {
            var fp = Footprint(roof, face, xf, source, isRoof: true);
            if (fp != null) yield return fp;
        }
    }

    private static StructuralLayoutValidator.FloorFootprint? Footprint(Element el, PlanarFace face, Transform xf, string source, bool isRoof)
    {
        List<List<Vec3>> loops;
        try
        {
            loops = face.GetEdgesAsCurveLoops()
                .Select(cl => RevitGeometry.LoopPoints(cl).Select(p => xf.OfPoint(p).ToMeters()).ToList())
                .Where(l => l.Count >= 3)
                .OrderByDescending(l => Math.Abs(PlanArea(l)))
                .ToList();
        }
        catch { return null; }
        if (loops.Count == 0) return null;

        var type = el.Document.GetElement(el.GetTypeId()) as HostObjAttributes;
        double? thickness = type?.GetCompoundStructure()?.GetWidth() * FeetToMetres;
        bool? structural = el.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL) is { } p ? p.AsInteger() == 1 : null;
        return new StructuralLayoutValidator.FloorFootprint(
            loops[0], loops.Skip(1).ToList(), loops[0].Max(v => v.Z), source,
            type?.Name ?? el.Name ?? string.Empty, isRoof, thickness, structural);
    }

    private static IEnumerable<PlanarFace> Faces(Element el, Func<XYZ, bool> facing)
    {
        GeometryElement? geom;
        try { geom = el.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Medium }); }
        catch { yield break; }
        if (geom == null) yield break;
        foreach (var s in RevitGeometry.Solids(geom))
        foreach (Face f in s.Faces)
            if (f is PlanarFace pf && facing(pf.FaceNormal)) yield return pf;
    }

    private static double PlanArea(List<Vec3> pts) =>
        pts.Select((p, i) => p.X * pts[(i + 1) % pts.Count].Y - pts[(i + 1) % pts.Count].X * p.Y).Sum() / 2;
}
