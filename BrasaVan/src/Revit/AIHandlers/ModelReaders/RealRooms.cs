using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Models;
using Room = BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses.RecessedAreas.Room;
using unit = BrasaVan.StructuralAnalysis.Revit.Services.RevitUnitConverter;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// Outer loop of each placed room, metres, from the host model and every loaded link. Points follow the boundary
/// segments in the order the Revit API reports them.
internal static class RealRooms
{
    private const double SamePointM = 1e-6;

    internal static List<List<Vec3>> Collect(Document doc) =>
        CollectNamed(doc).ConvertAll(r => r.Outline);

    /// Each room with its outline, its name and the elevation of its outline.
    internal static List<Room> CollectNamed(Document doc)
    {
        var rooms = new List<Room>();
        // Default boundary options, shared by every document, so all rooms are bounded the same
        // way.
        var options = new SpatialElementBoundaryOptions();
        try { foreach (var md in ModelDocuments.HostAndLinks(doc)) Harvest(md.Doc, md.Transform, options, rooms); }
        catch { /* keep what was read */ }
        return rooms;
    }

    /// Rooms without area (unplaced or not enclosed) are skipped.
    private static void Harvest(Document doc, Transform xf, SpatialElementBoundaryOptions options, List<Room> rooms)
    {
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
        {
            if (e is not SpatialElement room) continue;
            // Area is in square feet. Unplaced or unenclosed rooms report zero and are skipped; a
            // throw skips the room too.
            try { if (room.Area <= SamePointM) continue; }
            catch { continue; }

            IList<IList<BoundarySegment>>? loops;
            try { loops = room.GetBoundarySegments(options); }
            catch { continue; }
            if (loops is null || loops.Count == 0) continue;

            var outline = OuterLoop(loops, xf);
            if (outline is null) continue;
            // The room's elevation is taken from its first outline vertex, in host metres.
            rooms.Add(new Room(RoomName(room), outline, outline[0].Z));
        }
    }

    /// The room's Name parameter, falling back to the element name when it is unset.
    private static string RoomName(SpatialElement room)
    {
        try
        {
            string name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "";
            // An empty name parameter is treated like a missing one. Any throw gives "" rather
            // than dropping the room.
            return name.Length > 0 ? name : room.Name ?? "";
        }
        catch { return ""; }
    }

    /// The loop enclosing the largest area is the outline; the others are holes within it.
    private static List<Vec3>? OuterLoop(IList<IList<BoundarySegment>> loops, Transform xf)
    {
        List<Vec3>? outer = null;
        // Starting at zero means a loop with no area is never chosen. If every loop is degenerate,
        // the result is null and the room is skipped.
        double best = 0;
        foreach (var loop in loops)
        {
            var pts = LoopPoints(loop, xf);
            if (pts.Count < 3) continue;
            double area = Math.Abs(SignedArea(pts));
            // On equal areas the first loop is kept.
            if (area <= best) continue;
            best = area;
            outer = pts;
        }
        return outer;
    }

    /// Tessellated because walls join arcs to lines and a point list is all the engine takes.
    private static List<Vec3> LoopPoints(IList<BoundarySegment> loop, Transform xf)
    {
        var pts = new List<Vec3>();
        foreach (var seg in loop)
        {
            Curve? curve;
            try { curve = seg.GetCurve(); }
            catch { continue; }   // a degenerate segment otherwise removes the whole room
            if (curve is null) continue;
            foreach (var p in curve.Tessellate())
            {
                var v = unit.ToMeters(xf.OfPoint(p));
                // Each tessellated segment starts where the previous one ended. Dropping near
                // repeats avoids zero-length edges, compared in metres after conversion.
                if (pts.Count == 0 || Math.Abs(pts[^1].X - v.X) > SamePointM || Math.Abs(pts[^1].Y - v.Y) > SamePointM) pts.Add(v);
            }
        }
        // The loop closes implicitly, so a repeated closing vertex is dropped.
        if (pts.Count >= 3 && Math.Abs(pts[0].X - pts[^1].X) < SamePointM && Math.Abs(pts[0].Y - pts[^1].Y) < SamePointM) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    /// Shoelace; the sign follows the loop's winding and is used only to rank loops by area.
    private static double SignedArea(List<Vec3> pts)
    {
        double a = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            // Shoelace term. For the unit square (0,0),(1,0),(1,1),(0,1) the terms sum to 2,
            // giving area 1.
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }
}
