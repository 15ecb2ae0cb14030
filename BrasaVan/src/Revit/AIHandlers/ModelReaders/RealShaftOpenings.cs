using Autodesk.Revit.DB;
using static BrasaVan.StructuralAnalysis.Core.Layout.ModelSnapshot;
using BrasaVan.StructuralAnalysis.Core.Models;
using unit = BrasaVan.StructuralAnalysis.Revit.Services.RevitUnitConverter;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// Shaft openings as plan loops, metres, each paired with its top, so callers can drop any shaft above the
/// tower's last storey. Openings hosted by walls are not shafts and are skipped.
internal static class RealShaftOpenings
{
    private const double JoinFt = 0.001;   // coinciding endpoints may store slightly different values
    private const double MinSizeFt = 1e-6;  // drops zero-size placement marks

    /// <summary>
    /// Drops the tops, so these shafts can no longer be checked against the last storey.
    /// </summary>
    internal static List<List<Vec3>> Collect(Document doc) => CollectDetailed(doc).Shafts;

    internal static (List<List<Vec3>> Shafts, List<double> Tops) CollectDetailed(Document doc)
    {
        var shafts = new List<List<Vec3>>();
        var tops = new List<double>();
        try
        {
            foreach (var md in ModelDocuments.HostAndLinks(doc)) AddShafts(md.Doc, md.Transform, shafts, tops);
        }
        catch { }
        return (shafts, tops);
    }

    private static void AddShafts(Document d, Transform xf, List<List<Vec3>> shafts, List<double> tops)
    {
        foreach (var oe in new FilteredElementCollector(d).OfClass(typeof(Opening)).WhereElementIsNotElementType())
        {
            // Besides skipping wall-hosted openings, the pattern also rejects any element that is
            // not an Opening.
            if (oe is not Opening op || IsWallHosted(op)) continue;
            BoundingBoxXYZ? bb;
            try { bb = oe.get_BoundingBox(null); }
            catch { continue; }
            if (bb is null) continue;
            // A sliver that is too thin in either plan direction is dropped, even if it is long in
            // the other.
            if (bb.Max.X - bb.Min.X <= MinSizeFt || (bb.Max.Y - bb.Min.Y) <= MinSizeFt) continue;

            // The top is in host coordinates and metres, and is shared by every loop of this
            // opening.
            double top = unit.ToMeters(xf.OfPoint(bb.Max)).Z;
            var loops = Loops(op);

            // A non-rectangular opening has an editable boundary; footprints follow it exactly. Fallback when
            // that is unreadable: the whole bounding box.
            if (loops.Count == 0) loops.Add(RevitGeometry.PlanCorners(bb, bb.Min.Z, Transform.Identity));

            foreach (var loop in loops)
            {
                // Every loop is flattened to the opening's bottom plane, then moved by the link
                // transform. The bounding-box fallback is built with Identity so it is not
                // transformed twice.
                shafts.Add(loop.ConvertAll(p => unit.ToMeters(xf.OfPoint(new XYZ(p.X, p.Y, bb.Min.Z)))));
                // One top per loop keeps tops index-aligned with shafts; an opening with two loops
                // adds its top twice.
                tops.Add(top);
            }
        }
    }

    /// Openings cut into walls (doors, windows, wall cuts) are not shafts.
    private static bool IsWallHosted(Opening op)
    {
        Element? host = null;
        try { host = op.Host; }
        catch { }
        return host is Wall;
    }

    /// The opening's editable boundary as coincident-joined loops; empty if it can't be read or is rectangular.
    private static List<List<XYZ>> Loops(Opening op)
    {
        var loops = new List<List<XYZ>>();
        if (!TryBoundaryCurves(op, out var pool)) return loops;

        // Each pass removes at least the chain's first curve, so the loop always ends.
        while (pool.Count > 0)
        {
            var chain = ChainFromFirst(pool);
            if (chain.Count > 1 && Near(chain[^1], chain[0])) chain.RemoveAt(chain.Count - 1);  // loops are closed implicitly
            // A chain of fewer than three points encloses no area and is dropped; its curves are
            // still used up.
            if (chain.Count >= 3) loops.Add(chain);
        }
        return loops;
    }

    /// Rectangular boundaries fall back to the bounding box.
    private static bool TryBoundaryCurves(Opening op, out List<Curve> curves)
    {
        curves = new List<Curve>();
        try
        {
            // A rectangular boundary yields no loops, which sends the caller to the bounding box.
            if (op.IsRectBoundary) return false;
            foreach (var c in op.BoundaryCurves) curves.Add(c);
            return true;
        }
        catch { return false; }
    }

    /// Start at the first curve — boundary curves list in no guaranteed order — then join the others end to end.
    private static List<XYZ> ChainFromFirst(List<Curve> curves)
    {
        var pts = curves[0].Tessellate().ToList();
        curves.RemoveAt(0);
        // Joining stops once the chain returns to its start point. The count check guards an empty
        // tessellation.
        while (pts.Count > 0 && !Near(pts[^1], pts[0]))
        {
            var end = pts[^1];
            int n = curves.FindIndex(c => Near(c.GetEndPoint(0), end) || Near(c.GetEndPoint(1), end));
            if (n < 0) break;   // open polyline, or a gap — keep what chained
            var nx = curves[n].Tessellate().ToList();
            // Boundary curves can run either way. Reversing puts the shared end first, and Skip(1)
            // avoids repeating that point.
            if (!Near(nx[0], end)) nx.Reverse();
            pts.AddRange(nx.Skip(1));
            curves.RemoveAt(n);
        }
        return pts;
    }

    /// <summary>
    /// Only plan position is compared; Z does not matter because every point is later flattened to
    /// one plane.
    /// </summary>
    private static bool Near(XYZ a, XYZ b) => Math.Abs(a.X - b.X) <= JoinFt && Math.Abs(a.Y - b.Y) <= JoinFt;
}
