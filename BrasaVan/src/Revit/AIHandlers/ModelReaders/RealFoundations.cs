using Autodesk.Revit.DB;
using static BrasaVan.StructuralAnalysis.Core.Layout.ModelSnapshot;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// Placed structural foundations: centre, elevation, plan size, depth and rotation, read from the bounding extents
/// in the foundation's own rotated frame and given in metres and degrees.
internal static class RealFoundations
{
    internal static List<ExistingFoundation> Collect(Document doc)
    {
        var found = new List<ExistingFoundation>();
        // Foundations are read from every loaded link as well as the host model.
        try { foreach (var md in ModelDocuments.HostAndLinks(doc)) CollectFromDocument(md.Doc, md.Transform, found); }
        catch { /* keep what was read */ }
        return found;
    }

    private static void CollectFromDocument(Document doc, Transform xf, List<ExistingFoundation> found)
    {
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType())
        {
            var f = Read(e, xf);
            if (f is not null) found.Add(f);
        }
    }

    private static ExistingFoundation? Read(Element el, Transform xf)
    {
        try
        {
            // A foundation without a point location is skipped.
            var loc = (el as FamilyInstance)?.Location as LocationPoint;
            if (loc is null) return null;

            // Adding the link's turn expresses the instance rotation in the host model's plan.
            double deg = loc.Rotation * 180 / Math.PI + RevitGeometry.TurnDeg(xf);
            double rad = deg * Math.PI / 180;

            if (RevitGeometry.Extents(el, xf, rad) is not { } w) return null;
            var (x0, x1, y0, y1, zLow, zHigh) = w;

            double c = Math.Cos(rad), s = Math.Sin(rad);
            // This centre lies in the rotated frame. The next lines turn it back into plan: at
            // 90°, (1,0) becomes (0,1), then feet become metres.
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;

            // Elevation is the top of the extents and depth is top minus bottom. Lengths are
            // rounded to 0.1 mm and the angle to 0.001°.
            return new ExistingFoundation(
                Math.Round((cx * c - cy * s) * 0.3048, 4),
                Math.Round((cx * s + cy * c) * 0.3048, 4),
                Math.Round(zHigh * 0.3048, 4),
                Math.Round((x1 - x0) * 0.3048, 4),
                Math.Round((y1 - y0) * 0.3048, 4),
                Math.Round((zHigh - zLow) * 0.3048, 4),
                Math.Round(deg, 3));
        }
        catch { return null; }
    }
}
