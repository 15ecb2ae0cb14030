using Autodesk.Revit.DB;
using static BrasaVan.StructuralAnalysis.Core.Layout.ModelSnapshot;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// <summary>
/// Reads every <b>placed</b> column (structural framing + architecture) from the active
/// document and every loaded model link.
///
/// <para>Coordinates are converted host-feet → project metres. Elements without a
/// bounding box are skipped, and each instance is read from its bounding box.</para>
/// </summary>
internal static class RealColumns
{
    internal static List<ExistingColumn> Collect(Document doc)
    {
        var list = new List<ExistingColumn>();
        // A failure anywhere ends collection silently, and the columns read before it are still
        // returned.
        try
        {
            foreach (var m in ModelDocuments.HostAndLinks(doc))
            {
                // Each category carries its own structural flag, which is passed through to every
                // column read from it.
                foreach (var (cat, structural) in new[]
                {
                    (BuiltInCategory.OST_StructuralColumns, true),
                    (BuiltInCategory.OST_Columns, false),
                })
                {
                    foreach (var el in new FilteredElementCollector(m.Doc)
                                 .OfCategory(cat).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType())
                    {
                        var c = Read(el, m.Transform, structural);
                        // Read gives null for an element without a bounding box or one whose read
                        // throws, so such elements are skipped.
                        if (c != null) list.Add(c);
                    }
                }
            }
        }
        catch { }
        return list;
    }

    private static ExistingColumn? Read(Element el, Transform xf, bool structural)
    {
        try
        {
            var bb = el.get_BoundingBox(null);
            if (bb == null) return null;

            var corners = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
            }.Select(xf.OfPoint).ToList();
            // Extents are taken over the transformed corners so that they lie in host coordinates.
            double xmin = corners.Min(p => p.X), xmax = corners.Max(p => p.X);
            double ymin = corners.Min(p => p.Y), ymax = corners.Max(p => p.Y);
            double zmin = corners.Min(p => p.Z), zmax = corners.Max(p => p.Z);

            // Host point (converted) where the family is point-hosted; bounding-box centre otherwise.
            var pt = (el as FamilyInstance)?.Location as LocationPoint;
            // The fallback takes Z from the box bottom, not its mid-height.
            var hostC = pt != null ? xf.OfPoint(pt.Point) : new XYZ((xmin + xmax) / 2, (ymin + ymax) / 2, zmin);

            double turn = 0;
            if ((el as FamilyInstance)?.Location is LocationPoint lp)
            {
                // The element's radians become degrees, plus the link's own turn. If this throws,
                // turn stays 0 and the column counts as axis-aligned.
                try { turn = lp.Rotation * 180.0 / Math.PI + RevitGeometry.TurnDeg(xf); } catch { }
            }
            double dx = xmax - xmin, dy = ymax - ymin;
            // A column turned off the axes takes its extents in its own rotated frame instead of the
            // axis-aligned box; a 0/90 column keeps its bounding-box size.
            double tt = ((turn % 90) + 90) % 90;
            // The fold maps turn into [0, 90): -30° gives 60° and 450° gives 0°.
            if (tt > 1 && tt < 89 && RevitGeometry.Extents(el, xf, turn * Math.PI / 180.0) is { } fit)
            {
                dx = fit.Item2 - fit.Item1;
                dy = fit.Item4 - fit.Item3;
            }

            // Feet to metres: 10 ft gives 3.048 m. Lengths round to 0.1 mm and the turn to 0.001°.
            return new ExistingColumn(
                Math.Round(hostC.X * 0.3048, 4), Math.Round(hostC.Y * 0.3048, 4),
                Math.Round(zmin * 0.3048, 4), Math.Round(zmax * 0.3048, 4),
                Math.Round(dx * 0.3048, 4), Math.Round(dy * 0.3048, 4),
                Math.Round(turn, 3), structural);
        }
        catch { return null; }
    }
}
