/*
 * Reads a Revit model and its loaded links into plain anonymous objects, in metres, for structural
 * layout: walls, floors with roof regions, columns, doors and windows, stairs, rooms and levels.
 * Sources builds the list of documents to read, each paired with the transform into host
 * coordinates. Every element reader then walks that list, converts feet to metres through Ft and
 * rounds through R. The readers share one notes list for warnings and stop at MaxItems entries
 * through Truncated. Levels and the uncovered-wall check read only the host document, and Bounds
 * works on the objects that Walls and Floors return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.Revit.AIHandlers.ModelReaders;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout;

/// <summary>
/// All members are static and keep no state between calls; the caller owns the sources and notes
/// lists that are passed in.
/// </summary>
internal static class StructuralGeometryReader
{
    /// <summary>
    /// Cap per element list; Truncated stops a reader once its list reaches this count.
    /// </summary>
    private const int MaxItems = 400;
    /// <summary>
    /// Number of decimal places R keeps on every number it writes out.
    /// </summary>
    private const int Decimals = 4;
    /// <summary>
    /// Perpendicular distance, in feet, below which DropCollinear removes a vertex; 0.0033 ft is
    /// about 1 mm.
    /// </summary>
    private const double CollinearToleranceFt = 0.0033;
    /// <summary>
    /// Metres per foot. Revit reports lengths in feet, and each length is multiplied by this before
    /// output.
    /// </summary>
    private const double Ft = 0.3048;

    /// <summary>
    /// The host model always comes first with the identity transform, so its coordinates are the
    /// frame every link is mapped into.
    /// </summary>
    internal static List<GeometrySource> Sources(Document doc, List<string> notes)
    {
        var sources = new List<GeometrySource>
        {
            new GeometrySource { Doc = doc, Xf = Transform.Identity, Name = "host model" },
        };
        var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).WhereElementIsNotElementType();
        foreach (var el in links)
        {
            if (el is not RevitLinkInstance link) continue;
            Document? ldoc = null;
            // A link whose document cannot be fetched is handled the same way as an unloaded link.
            try { ldoc = link.GetLinkDocument(); } catch { }
            if (ldoc == null)
            {
                // Unloaded links are reported in notes and skipped, so the caller can tell that
                // some geometry is missing.
                notes.Add($"Link '{el.Name}' is not loaded, so its geometry was NOT read.");
                continue;
            }
            Transform xf;
            // If the link transform is null or throws, the identity is used, and that link's
            // geometry is read as if it shared the host origin.
            try { xf = link.GetTotalTransform() ?? Transform.Identity; }
            catch { xf = Transform.Identity; }
            sources.Add(new GeometrySource { Doc = ldoc, Xf = xf, Name = $"link '{el.Name}'" });
        }
        return sources;
    }

    internal static List<object> Walls(List<GeometrySource> sources, List<string> notes)
    {
        var list = new List<object>();
        foreach (var src in sources)
        {
            var walls = new FilteredElementCollector(src.Doc)
                .OfCategory(BuiltInCategory.OST_Walls).OfClass(typeof(Wall)).WhereElementIsNotElementType();
            foreach (var el in walls)
            {
                // Only walls with a location curve produce an entry. Walls without one have no
                // start and end points to report.
                if (el is not Wall w) continue;
                if (w.Location is not LocationCurve lc || lc.Curve == null) continue;
                list.Add(WallEntry(w, lc.Curve, src));
                // The check runs after each add, so the list stops at exactly MaxItems, and the
                // remaining sources are not read at all.
                if (Truncated(list, "Wall", notes)) return list;
            }
        }
        return list;
    }

    private static object WallEntry(Wall w, Curve c, GeometrySource src)
    {
        // The height comes from the user height parameter. When that is missing or zero, the
        // bounding box height is used instead.
        double height = 0;
        var hp = w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        if (hp != null && hp.HasValue) height = hp.AsDouble();
        var bb = w.get_BoundingBox(null);
        if (height <= 1e-6 && bb != null) height = bb.Max.Z - bb.Min.Z;
        // The base comes from the bounding box bottom, or from the curve start when there is no
        // box. These values are in link coordinates and are mapped into the host below.
        double baseZ = bb?.Min.Z ?? c.GetEndPoint(0).Z;
        double topZ = baseZ + height;
        // The structural flag is true when this parameter's integer value is non-zero. A missing
        // parameter reads as 0.
        var cp = w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() ?? 0;
        var start = src.Xf.OfPoint(c.GetEndPoint(0));
        var end = src.Xf.OfPoint(c.GetEndPoint(1));
        // The wall's plan azimuth along its location line, and its per-face
        // cover read from the wall type's cover settings.
        var dir = end - start;
        // Atan2(dx, dy) measures the angle clockwise from +Y toward +X. For example, (1,0) gives
        // 90°, (0,-1) gives 180° and (-1,0) gives -90°, which the +360 and modulo turn into 270°.
        double azRad = Math.Atan2(dir.X, dir.Y);
        double azDeg = (azRad * 180.0 / Math.PI + 360.0) % 360.0;
        var coverFaces = BrasaVan.Revit.AIHandlers.ModelReaders.RevitCoverSetting
            .ForWall(src.Doc, w, src.Xf);
        return new
        {
            id = w.UniqueId,
            start = Pt(start),
            end = Pt(end),
            length_m = R(c.Length * Ft),
            height_m = R(height * Ft),
            base_z_m = R(src.Xf.OfPoint(new XYZ(0, 0, baseZ)).Z * Ft),
            top_z_m = R(src.Xf.OfPoint(new XYZ(0, 0, topZ)).Z * Ft),
            thickness_m = R(w.Width * Ft),
            is_curved = !(c is Line),
            structural = cp != 0,
            level_id = w.LevelId == ElementId.InvalidElementId ? null : w.LevelId.Value.ToString(),
            azimuth_deg = R(azDeg),
            cover_faces = coverFaces,
            source = src.Name,
        };
    }

    /// <summary>
    /// Lists the walls no Revit Floor covers well enough that they must get
    /// neither columns nor beams.
    /// </summary>
    internal static object WallsNotCoveredByFloor(Document doc)
    {
        // Any failure while classifying is reported as count 0 with the exception message, so one
        // bad model does not stop the rest of the read.
        try
        {
            // Reads wall lines and floor outlines from the host document only; links are not
            // considered here.
            var split = UncoveredWalls.Classify(RealWallLines.Collect(doc), RealFloorOutlines.CollectDetailed(doc));
            return new
            {
                rule = "A wall no Revit Floor covers gets NO columns and NO beams. "
                     + "A wall is covered when at least 50 % of its length lies on "
                     + "the floor over it (the level it rises to; the floor it "
                     + "stands on where there is none there).",
                count = split.Uncovered.Count,
                uncovered = split.Uncovered.ConvertAll(u => new
                {
                    start = new { x = R(u.Wall.A.X), y = R(u.Wall.A.Y) },
                    end = new { x = R(u.Wall.B.X), y = R(u.Wall.B.Y) },
                    base_z_m = R(u.Wall.BaseZM),
                    top_z_m = R(u.Wall.TopZM),
                    why = u.Why,
                }),
            };
        }
        catch (Exception ex)
        {
            return new { count = 0, note = "not evaluated: " + ex.Message };
        }
    }

    internal static List<object> Floors(List<GeometrySource> sources, List<string> notes)
    {
        var list = new List<object>();
        foreach (var src in sources)
        {
            // The collector is limited to the Floor class, so the cast to Floor in FloorEntry
            // holds for every element it yields.
            var floors = new FilteredElementCollector(src.Doc)
                .OfCategory(BuiltInCategory.OST_Floors).OfClass(typeof(Floor)).WhereElementIsNotElementType();
            foreach (var el in floors)
            {
                var entry = FloorEntry(el, src, notes);
                if (entry == null) continue;
                list.Add(entry);
                if (Truncated(list, "Floor", notes)) return list;
            }
            // Roof regions are listed together with the floors.
            var roofs = new FilteredElementCollector(src.Doc)
                .OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType();
            foreach (var el in roofs)
            {
                foreach (var region in RealFloorOutlines.RoofRegions(el, src.Xf, src.Name))
                    list.Add(RoofEntry(el, region, src));
                // The cap is checked once per roof, after all of that roof's regions have been
                // added.
                if (Truncated(list, "Floor", notes)) return list;
            }
        }
        return list;
    }

    private static object? FloorEntry(Element el, GeometrySource src, List<string> notes)
    {
        var bb = el.get_BoundingBox(null);
        var loops = ExtractHorizontalLoops(el, src.Xf, out double topZ);
        // Exact means at least one loop with three or more points was read from a horizontal face.
        bool exact = loops is { Count: > 0 };
        object outline;
        var holes = new List<object>();
        List<List<XYZ>>? ordered = null;
        if (exact)
        {
            // Exterior ring is the one enclosing the largest area; every other
            // loop of the same face is a hole.
            ordered = loops!.OrderByDescending(l => Math.Abs(BrasaVan.Revit.AIHandlers.ModelReaders.RevitGeometry.SignedArea(l))).ToList();
            outline = PlanPoints(ordered[0]);
            for (int i = 1; i < ordered.Count; i++) holes.Add(PlanPoints(ordered[i]));
        }
        else
        {
            // With neither a readable face nor a bounding box, the floor is left out entirely and
            // no note is added.
            if (bb == null) return null;
            outline = BoundingRectangle(bb, src.Xf, out topZ);
            notes.Add($"Floor {el.Id} outline could not be read exactly; a bounding rectangle was used and is marked outline_is_exact=false.");
        }
        double area = 0;
        var ap = el.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
        // The computed area is converted from internal square feet to square metres. It stays 0
        // when the parameter has no value.
        if (ap != null && ap.HasValue) area = UnitUtils.ConvertFromInternalUnits(ap.AsDouble(), UnitTypeId.SquareMeters);
        // Slab thickness from the floor type's compound structure;
        // 0 means it could not be read.
        double thickness = 0;
        // The cast, the type lookup or the compound structure can all fail. Any exception leaves
        // the thickness at 0.
        try { thickness = ((Floor)el).FloorType?.GetCompoundStructure()?.GetWidth() ?? 0; }
        catch { }
        return new
        {
            id = el.UniqueId,
            top_z_m = R(topZ * Ft),
            thickness_m = R(thickness * Ft),
            area_m2 = R(area),
            outline_is_exact = exact,
            outline = outline,
            holes = holes,
            source = src.Name,
        };
    }

    /// <summary>
    /// Keeps only plan X and Y in metres. The Z of the loop points is dropped, because the face is
    /// flat and its elevation is reported separately as top_z_m.
    /// </summary>
    private static List<object> PlanPoints(List<XYZ> loop)
        => loop.Select(p => (object)new { x = R(p.X * Ft), y = R(p.Y * Ft) }).ToList();

    /// <summary>
    /// Transforms only the min and max corners and takes the axis-aligned rectangle they span in
    /// host plan. The corners are listed counter-clockwise from (minX, minY). The higher of the two
    /// transformed Z values becomes the top.
    /// </summary>
    private static List<object> BoundingRectangle(BoundingBoxXYZ b, Transform xf, out double topZFt)
    {
        var p1 = xf.OfPoint(b.Min);
        var p2 = xf.OfPoint(b.Max);
        double minX = Math.Min(p1.X, p2.X), maxX = Math.Max(p1.X, p2.X);
        double minY = Math.Min(p1.Y, p2.Y), maxY = Math.Max(p1.Y, p2.Y);
        topZFt = Math.Max(p1.Z, p2.Z);
        return new List<object>
        {
            new { x = R(minX * Ft), y = R(minY * Ft) },
            new { x = R(maxX * Ft), y = R(minY * Ft) },
            new { x = R(maxX * Ft), y = R(maxY * Ft) },
            new { x = R(minX * Ft), y = R(maxY * Ft) },
        };
    }

    /// <summary>
    /// The footprint values are rounded as given, without the Ft conversion the floor entries use.
    /// </summary>
    private static object RoofEntry(Element el, StructuralLayoutValidator.FloorFootprint fp, GeometrySource src)
        => new
        {
            id = el.UniqueId,
            is_roof = true,
            top_z_m = R(fp.TopZ),
            area_m2 = R(Math.Abs(fp.Outline.Select((p, i) => p.X * fp.Outline[(i + 1) % fp.Outline.Count].Y - fp.Outline[(i + 1) % fp.Outline.Count].X * p.Y).Sum()) * 0.5),
            outline_is_exact = true,
            outline = fp.Outline.Select(p => (object)new { x = R(p.X), y = R(p.Y) }).ToList(),
            holes = fp.Holes.Select(h => (object)h.Select(p => (object)new { x = R(p.X), y = R(p.Y) }).ToList()).ToList(),
            source = src.Name,
        };

    // ------------------------------------------------------------ floor outline

    /// <summary>
    /// Returns every loop of the floor's largest horizontal face in host
    /// coordinates, or null when the floor has no horizontal planar face or
    /// no loop could be read. Horizontal faces are flat, so dropping the Z
    /// loses nothing.
    /// </summary>
    private static List<List<XYZ>>? ExtractHorizontalLoops(Element el, Transform xf, out double topZFt)
    {
        // Stays 0 when no loops are returned; FloorEntry then replaces it with the bounding box
        // top.
        topZFt = 0;
        var face = LargestHorizontalFace(el);
        if (face == null) return null;
        List<List<XYZ>> loops;
        try
        {
            loops = face.GetEdgesAsCurveLoops()
                .Select(cl => LoopPoints(cl, xf))
                .Where(pts => pts.Count >= 3)
                .ToList();
        }
        catch { return null; }
        if (loops.Count == 0) return null;
        // Elevation of the face in host coordinates.
        topZFt = xf.OfPoint(new XYZ(0, 0, face.Origin.Z)).Z;
        return loops;
    }

    private static PlanarFace? LargestHorizontalFace(Element el)
    {
        GeometryElement? geo;
        // Geometry is read at fine detail with invisible objects excluded, so face areas match the
        // displayed solid.
        try { geo = el.get_Geometry(new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Fine }); }
        catch { return null; }
        if (geo == null) return null;
        PlanarFace? best = null;
        double bestArea = 0;
        foreach (var solid in EnumerateSolids(geo))
        {
            foreach (Face f in solid.Faces)
            {
                if (f is not PlanarFace pf) continue;
                // |Normal Z| ≥ 0.99 accepts faces tilted up to about 8.1° from level, facing
                // either up or down.
                if (Math.Abs(pf.FaceNormal.Z) < 0.99) continue;   // horizontal only
                // Strict > keeps the first face found when two faces have equal area.
                if (pf.Area > bestArea) { bestArea = pf.Area; best = pf; }
            }
        }
        return best;
    }

    /// <summary>
    /// Flattens one curve loop into ordered points. Every curve is tessellated,
    /// the closing duplicate is dropped, and collinear runs are collapsed.
    /// </summary>
    private static List<XYZ> LoopPoints(CurveLoop loop, Transform xf)
    {
        var pts = new List<XYZ>();
        foreach (var c in loop)
        {
            foreach (var p in c.Tessellate())
            {
                var hp = xf.OfPoint(p);
                // Adjacent curves share end points, so a point within 1e-6 ft of the last kept one
                // is skipped to avoid duplicates at each joint.
                if (pts.Count == 0 || pts[^1].DistanceTo(hp) > 1e-6) pts.Add(hp);
            }
        }
        // The closing point that repeats the first is removed, so the ring is stored open, with no
        // repeated vertex.
        if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) < 1e-6) pts.RemoveAt(pts.Count - 1);
        return DropCollinear(pts);
    }

    /// <summary>Drops a vertex when its neighbours are within tolerance of the straight line through them.</summary>
    private static List<XYZ> DropCollinear(List<XYZ> pts)
    {
        // Fewer than three points cannot form a ring, so they are returned unchanged.
        if (pts.Count < 3) return pts;
        var kept = new List<XYZ>(pts.Count);
        for (int i = 0; i < pts.Count; i++)
        {
            // The previous point is the last vertex kept, so a run of nearly straight points is
            // measured against the start of the run rather than against its neighbour. For the
            // first point, it wraps to the last original point.
            var a = kept.Count > 0 ? kept[^1] : pts[(i - 1 + pts.Count) % pts.Count];
            var p = pts[i];
            var b = pts[(i + 1) % pts.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Perpendicular distance of p from line a–b. For example, a=(0,0), p=(1,0.001),
            // b=(2,0) gives |−2·0.001|/2 = 0.001 ft, below tolerance, so p is dropped. When a and
            // b coincide, the plain distance to a is used instead.
            double dist = len < 1e-9 ? p.DistanceTo(a) : Math.Abs(dy * p.X - dx * p.Y + b.X * a.Y - b.Y * a.X) / len;
            if (dist > CollinearToleranceFt) kept.Add(p);
        }
        // If collapsing would leave fewer than three vertices, the original points are returned so
        // the ring survives.
        return kept.Count >= 3 ? kept : pts;
    }

    private static IEnumerable<Solid> EnumerateSolids(GeometryElement geo)
    {
        foreach (var go in geo)
        {
            // Solids with near-zero volume are skipped, since they carry no faces worth measuring.
            if (go is Solid s && s.Volume > 1e-9) yield return s;
            else if (go is GeometryInstance gi)
            {
                GeometryElement? inner = null;
                // Nested family geometry is read in the instance's placed position. An instance
                // whose geometry cannot be read is skipped, not treated as an error.
                try { inner = gi.GetInstanceGeometry(); } catch { }
                if (inner == null) continue;
                foreach (var s2 in EnumerateSolids(inner)) yield return s2;
            }
        }
    }

    internal static List<object> Columns(List<GeometrySource> sources, List<string> notes)
    {
        var list = new List<object>();
        // Structural and architectural columns are both read, structural first, into the same
        // list.
        var cats = new[] { BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns };
        foreach (var src in sources)
        {
            foreach (var cat in cats)
            {
                var cols = new FilteredElementCollector(src.Doc)
                    .OfCategory(cat).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType();
                foreach (var el in cols)
                {
                    var entry = ColumnEntry(el, src);
                    if (entry == null) continue;
                    list.Add(entry);
                    if (Truncated(list, "Column", notes)) return list;
                }
            }
        }
        return list;
    }

    private static object? ColumnEntry(Element el, GeometrySource src)
    {
        var fi = el as FamilyInstance;
        var bb = el.get_BoundingBox(null);
        XYZ? p = (fi?.Location as LocationPoint)?.Point;
        // Without a location point, the column is placed at the bounding box centre in plan, at
        // the box's bottom.
        if (p == null && bb != null) p = new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, bb.Min.Z);
        if (p == null) return null;
        // The top comes from the bounding box, or equals the base point Z when there is no box,
        // which gives zero height.
        double topFt = bb?.Max.Z ?? p.Z;
        double angleDeg = 0;
        // Rotation is in radians and is converted to degrees on output. It stays 0 if the location
        // cannot report it.
        if (fi?.Location is LocationPoint lp) { try { angleDeg = lp.Rotation; } catch { } }
        var hp = src.Xf.OfPoint(p);
        var hpTop = src.Xf.OfPoint(new XYZ(p.X, p.Y, topFt));
        return new
        {
            id = el.UniqueId,
            position = new { x = R(hp.X * Ft), y = R(hp.Y * Ft), z = R(hp.Z * Ft) },
            top_z_m = R(hpTop.Z * Ft),
            size_x_m = bb != null ? R((bb.Max.X - bb.Min.X) * Ft) : 0.0,
            size_y_m = bb != null ? R((bb.Max.Y - bb.Min.Y) * Ft) : 0.0,
            angle_deg = R(angleDeg * 180.0 / Math.PI),
            source = src.Name,
        };
    }

    internal static List<object> Openings(List<GeometrySource> sources, List<string> notes)
    {
        var list = new List<object>();
        var cats = new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows };
        foreach (var src in sources)
        {
            foreach (var cat in cats)
            {
                // The category decides the kind label: doors are "door" and every other element
                // here is "window".
                string kind = cat == BuiltInCategory.OST_Doors ? "door" : "window";
                var els = new FilteredElementCollector(src.Doc).OfCategory(cat).WhereElementIsNotElementType();
                foreach (var el in els)
                {
                    var entry = OpeningEntry(el, kind, src);
                    if (entry == null) continue;
                    list.Add(entry);
                    if (Truncated(list, "Opening", notes)) return list;
                }
            }
        }
        return list;
    }

    private static object? OpeningEntry(Element el, string kind, GeometrySource src)
    {
        var bb = el.get_BoundingBox(null);
        if (bb == null) return null;
        var mid = new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, (bb.Min.Z + bb.Max.Z) / 2.0);
        // The default width is the larger plan extent of the bounding box. This is replaced below
        // when the opening can be matched to its host wall.
        double widthM = R(Math.Max(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) * Ft);
        if (BrasaVan.Revit.AIHandlers.ModelReaders.RealWallOpenings.TryHosted(el, bb,
            out var hostHit, out double hostOpeningWidth, out _, out _))
        {
            // When the host lookup succeeds, the plan position moves to the host hit point and the
            // width becomes the opening width in the host. The Z stays at the box centre.
            mid = new XYZ(hostHit.X, hostHit.Y, mid.Z);
            widthM = R(hostOpeningWidth * Ft);
        }
        double heightM = R((bb.Max.Z - bb.Min.Z) * Ft);
        double baseZ = src.Xf.OfPoint(new XYZ(mid.X, mid.Y, bb.Min.Z)).Z;
        return new
        {
            id = el.UniqueId,
            kind = kind,
            host_id = (el as FamilyInstance)?.Host?.UniqueId,
            position = Pt(src.Xf.OfPoint(mid)),
            width_m = widthM,
            height_m = heightM,
            base_z_m = R(baseZ * Ft),
            top_z_m = R(src.Xf.OfPoint(new XYZ(mid.X, mid.Y, bb.Max.Z)).Z * Ft),
            source = src.Name,
        };
    }

    internal static List<object> Stairs(List<GeometrySource> sources, List<string> notes)
    {
        var list = new List<object>();
        foreach (var src in sources)
        {
            var stairs = new FilteredElementCollector(src.Doc)
                .OfCategory(BuiltInCategory.OST_Stairs).WhereElementIsNotElementType();
            foreach (var el in stairs)
            {
                var entry = StairEntry(el, src);
                if (entry == null) continue;
                list.Add(entry);
                if (Truncated(list, "Stair", notes)) return list;
            }
        }
        return list;
    }

    private static object? StairEntry(Element el, GeometrySource src)
    {
        var bb = el.get_BoundingBox(null);
        if (bb == null) return null;
        // The outline is the plan rectangle of the stair's bounding box;
        // landings and runs come from RealStairs.
        if (bb.Max.X - bb.Min.X <= 1e-6 || bb.Max.Y - bb.Min.Y <= 1e-6) return null;
        var corners = PlanCorners(bb, bb.Min.Z, src.Xf);
        // The base and top are rounded here already in metres, because they feed the staircase
        // test and RealStairs.Parts.
        double baseZ = Math.Round(src.Xf.OfPoint(bb.Min).Z * Ft, Decimals);
        double topZ = Math.Round(src.Xf.OfPoint(bb.Max).Z * Ft, Decimals);
        // Less than 1.2 m of rise is an entrance step, not a staircase:
        // no opening in the slab, no columns at its corners, no framing.
        bool isStaircase = topZ - baseZ >= 1.2;
        var parts = RealStairs.Parts(src.Doc, el, src.Xf, baseZ, topZ);
        // Item1 holds the landings and Item2 the runs returned by RealStairs.Parts.
        var landings = parts.Item1;
        var runs = parts.Item2;
        return new
        {
            id = el.UniqueId,
            outline = corners,
            base_z_m = baseZ,
            top_z_m = topZ,
            // Every landing with its plan outline and top level, every flight
            // with its base/top levels and path.
            landings = landings.Select(l => new
            {
                outline = l.Outline.Select(Pt).ToList(),
                top_z_m = R(l.TopZ),
            }).ToList(),
            runs = runs.Select(r => new
            {
                outline = r.Outline.Select(Pt).ToList(),
                base_z_m = R(r.BaseZ),
                top_z_m = R(r.TopZ),
                path = r.Path.Select(Pt).ToList(),
            }).ToList(),
            source = src.Name,
            // `reading_gap` explains why entrance steps get no stair treatment;
            // it is null for a real staircase.
            is_staircase = isStaircase,
            reading_gap = isStaircase ? null : "entrance/floor steps, not a staircase: no opening in the slab, no columns at its corners, no stair framing",
        };
    }

    /// <summary>
    /// Rounds the vector as given, with no Ft conversion, unlike the XYZ overload of Pt below.
    /// </summary>
    private static object Pt(Vec3 p) => new
    {
        x = R(p.X), y = R(p.Y), z = R(p.Z),
    };

    private static List<object> PlanCorners(BoundingBoxXYZ b, double z, Transform xf)
        => BrasaVan.Revit.AIHandlers.ModelReaders.RevitGeometry.PlanCorners(b, z, xf)
            .ConvertAll(Pt);

    internal static List<object> Rooms(List<GeometrySource> sources, List<string> notes)
    {
        var list = new List<object>();
        // One set of default boundary options is shared by every room in every source.
        var opts = new SpatialElementBoundaryOptions();
        foreach (var src in sources)
        {
            var rooms = new FilteredElementCollector(src.Doc)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType();
            foreach (var el in rooms)
            {
                if (el is not Room room) continue;
                // Rooms with zero area, such as unplaced or unenclosed ones, are skipped.
                if (room.Area <= 1e-6) continue;
                list.Add(RoomEntry(room, opts, src));
                if (Truncated(list, "Room", notes)) return list;
            }
        }
        return list;
    }

    private static object RoomEntry(Room room, SpatialElementBoundaryOptions opts, GeometrySource src)
    {
        var loops = RoomLoops(room, opts, src.Xf);
        var lvl = src.Doc.GetElement(room.LevelId) as Level;
        // A room without a readable level is given elevation 0 before the link transform is
        // applied.
        double elevFt = lvl?.Elevation ?? 0;
        double zM = src.Xf.OfPoint(new XYZ(0, 0, elevFt)).Z;
        // The number field takes the name parameter first, then the number parameter, then the
        // element name, stopping at the first one that is not null.
        string name = room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()
                      ?? room.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString()
                      ?? room.Name;
        return new
        {
            name = room.Name,
            number = name,
            area_m2 = R(UnitUtils.ConvertFromInternalUnits(room.Area, UnitTypeId.SquareMeters)),
            level_z_m = R(zM * Ft),
            outline = loops.Count > 0 ? loops[0] : new List<object>(),
            holes = loops.Count > 1 ? loops.Skip(1).ToList() : new List<List<object>>(),
            source = src.Name,
        };
    }

    private static List<List<object>> RoomLoops(Room room, SpatialElementBoundaryOptions opts, Transform xf)
    {
        var result = new List<List<object>>();
        try
        {
            var loops = room.GetBoundarySegments(opts);
            if (loops == null) return result;
            foreach (var loop in loops)
            {
                var pts = new List<object>();
                foreach (var seg in loop)
                {
                    // Each segment is tessellated and mapped into host plan in metres. Points are
                    // appended in segment order without removing repeats.
                    foreach (var p in seg.GetCurve().Tessellate())
                    {
                        var hp = xf.OfPoint(p);
                        pts.Add(new { x = R(hp.X * Ft), y = R(hp.Y * Ft) });
                    }
                }
                // A loop with fewer than three points cannot enclose area, so it is skipped.
                if (pts.Count < 3) continue;
                result.Add(pts);
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Reads levels from the given document only, sorted by rising elevation, with elevations in
    /// metres.
    /// </summary>
    internal static List<object> Levels(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => (object)new { name = l.Name, elevation_m = R(l.Elevation * Ft) })
            .ToList();

    /// <summary>
    /// Plan bounds of the walls' end points and the floors' outlines, or null
    /// when there are none.
    /// </summary>
    internal static object? Bounds(List<object> walls, List<object> floors)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

        // The dynamic access reads the anonymous objects built by WallEntry and FloorEntry. Their
        // coordinates are already in metres, so the bounds are too.
        foreach (dynamic dw in walls)
        {
            double sx = (double)dw.start.x, sy = (double)dw.start.y;
            double ex = (double)dw.end.x, ey = (double)dw.end.y;
            Bump(sx, sy, ref minX, ref minY, ref maxX, ref maxY);
            Bump(ex, ey, ref minX, ref minY, ref maxX, ref maxY);
        }

        foreach (dynamic df in floors)
        {
            foreach (dynamic p in df.outline) Bump((double)p.x, (double)p.y, ref minX, ref minY, ref maxX, ref maxY);
        }

        // The minimum is still untouched only when no wall end and no floor point was seen, for
        // example when both lists are empty.
        if (minX == double.MaxValue) return null;
        return new { min = new { x = R(minX), y = R(minY) }, max = new { x = R(maxX), y = R(maxY) } };
    }

    /// <summary>
    /// Returns true once the list has reached MaxItems, after adding one note naming the kind of
    /// list.
    /// </summary>
    private static bool Truncated(List<object> list, string kind, List<string> notes)
    {
        if (list.Count < MaxItems) return false;
        notes.Add($"{kind} list truncated at {MaxItems}; the model has more.");
        return true;
    }

    /// <summary>
    /// Converts from feet to metres and rounds each axis, for points already mapped into host
    /// coordinates.
    /// </summary>
    private static object Pt(XYZ p) => new { x = R(p.X * Ft), y = R(p.Y * Ft), z = R(p.Z * Ft) };

    /// <summary>
    /// Math.Round with its default midpoint rule, which rounds to even, to Decimals places.
    /// </summary>
    internal static double R(double v) => Math.Round(v, Decimals);

    /// <summary>
    /// Widens the running min/max box to include (x, y). Values are passed by ref so a single box
    /// accumulates across all calls.
    /// </summary>
    private static void Bump(double x, double y, ref double minX, ref double minY, ref double maxX, ref double maxY)
    {
        if (x < minX) minX = x;
        if (x > maxX) maxX = x;
        if (y < minY) minY = y;
        if (y > maxY) maxY = y;
    }

    /// <summary>
    /// One document to read, with the transform from its coordinates into host coordinates and the
    /// label written to each entry's source field.
    /// </summary>
    internal sealed class GeometrySource
    {
        public Document Doc = null!;
        public Transform Xf = null!;
        public string Name = "";
    }
}
