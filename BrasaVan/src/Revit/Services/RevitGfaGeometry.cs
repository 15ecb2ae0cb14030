/*
 * Builds a gross-floor-area classification from Revit geometry by turning every floor, roof,
 * ceiling, wall and railing into a set of grid-cell keys at a 0.25 m pitch and passing those
 * layers to GfaCoverage.Classify. Floors are read first: each one gives a layer of top-face cells
 * with its height, and its underside is added to the covers. Roof and ceiling soffits join the
 * covers. Walls and railings become thin layers widened from their location curves. Per-floor
 * results are matched back to floors by list position and logged. Any exception turns the whole
 * computation into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DalmeZa;
using BrasaVan.Core.Services;
using BrasaVan.Sustainability.Services;
using Layer = BrasaVan.Core.Services.GfaCoverage.Layer;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// GFA calculation by geometry. It reads the model's own floors, roofs,
    /// ceilings, walls and railings, projects them onto a horizontal grid and
    /// classifies each floor's area by what covers and surrounds it. Wall and
    /// railing footprints stand in for the shell around a floor. Returns null
    /// when nothing usable was read so the caller falls back to the
    /// name-based sum.
    /// </summary>
    public static class RevitGfaGeometry
    {
        /// <summary>
        /// Revit's internal length unit is the foot, so every coordinate and width read from the
        /// model is scaled by this factor.
        /// </summary>
        private const double FeetToMetres = 0.3048;

        /// <summary>
        /// Floors must be collected before anything else, because the method stops with null when
        /// no floor yields cells. Otherwise it returns an Outcome whose Floors list follows the
        /// order of the floor collector.
        /// </summary>
        public static Outcome TryCompute(Document doc, CalculationLogger logger)
        {
            try
            {
                var floors = new List<Layer>();
                var floorInfos = new List<FloorInfo>();
                var covers = new List<Layer>();

                foreach (var floor in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Floors)
                             .WhereElementIsNotElementType()
                             .OfType<Floor>())
                {
                    var area = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                    // A floor without a computed area gets no layer and no FloorInfo, so it is
                    // left out of both totals.
                    if (area == null || !area.HasValue) continue;

                    var id = floor.Id.ToString();
                    // Converts square feet to square metres, since 0.3048² is 0.09290304; for
                    // example, 100 ft² becomes 9.29 m².
                    var fallbackM2 = area.AsDouble() * 0.09290304;
                    // The floor is still added when its cells are null, carrying FallbackAreaM2,
                    // so that it can be counted whole instead of being dropped.
                    var cells = FaceCells(floor, HostObjectUtils.GetTopFaces(floor),
                        out double topZ);
                    var level = doc.GetElement(floor.LevelId) as Level;
                    // A floor counts as below grade only when its level has a negative elevation.
                    // A floor whose level does not resolve counts as above grade.
                    bool belowGrade = level != null && level.Elevation < 0;
                    floors.Add(new Layer
                    {
                        Id = id,
                        Y = topZ,
                        Cells = cells,
                        FallbackAreaM2 = fallbackM2,
                        BelowGrade = belowGrade
                    });
                    // This entry is kept at the same index as the layer added just above. The
                    // result pairing after Classify depends on that.
                    floorInfos.Add(new FloorInfo
                    {
                        Id = id,
                        Name = floor.Name,
                        AreaM2 = fallbackM2
                    });

                    // The floor's underside covers whatever lies below it.
                    var under = FaceCells(floor, HostObjectUtils.GetBottomFaces(floor),
                        out double bottomZ);
                    if (under != null)
                        covers.Add(new Layer { Id = id, Y = bottomZ, Cells = under });
                }

                // Returns null when there are no floors or none of them rasterized, so nothing is
                // classified against empty geometry.
                if (floors.Count == 0 || floors.All(f => f.Cells == null))
                    return null;

                foreach (var roof in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Roofs)
                             .WhereElementIsNotElementType()
                             .OfType<HostObject>())
                {
                    // A roof whose bottom faces cannot be read yields an empty list, which makes
                    // FaceCells return null and leaves the roof out of the covers.
                    var soffit = FaceCells(roof, SafeBottomFaces(roof), out double soffitZ);
                    if (soffit != null)
                        covers.Add(new Layer { Id = roof.Id.ToString(), Y = soffitZ, Cells = soffit });
                }
                foreach (var ceiling in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Ceilings)
                             .WhereElementIsNotElementType()
                             .OfType<HostObject>())
                {
                    var ceiling0 = FaceCells(ceiling, SafeBottomFaces(ceiling), out double ceilingZ);
                    if (ceiling0 != null)
                        covers.Add(new Layer
                        { Id = ceiling.Id.ToString(), Y = ceilingZ, Cells = ceiling0 });
                }

                var walls = new List<Layer>();
                foreach (var wall in new FilteredElementCollector(doc)
                             .OfClass(typeof(Wall))
                             .WhereElementIsNotElementType()
                             .Cast<Wall>())
                {
                    try
                    {
                        // The half-width is in metres. A wall about 0.656 ft (0.2 m) wide gives
                        // 0.1 m, which widens its cells by ceil(0.1/0.25) = 1 cell. A wall whose
                        // location is not a curve yields null and is skipped.
                        var layer = ThinCells(wall, (wall.Location as LocationCurve)?.Curve,
                            wall.Width * FeetToMetres / 2);
                        if (layer != null) walls.Add(layer);
                    }
                    catch { /* a wall that will not be read does not count as shell */ }
                }

                // Railings count as shell as well, at a nominal half-width.
                var railings = new List<Layer>();
                foreach (var railing in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_StairsRailing)
                             .WhereElementIsNotElementType()
                             .OfType<Railing>())
                {
                    try
                    {
                        // Railings have no location curve of their own, so their path curves are
                        // passed in. The 0.05 m half-width still widens them by one cell.
                        var layer = ThinCells(railing, null, 0.05, railing.GetPath());
                        if (layer != null) railings.Add(layer);
                    }
                    catch { }
                }

                // Takes whichever level the collector yields first as the reference for the
                // elevation offset.
                var level0 = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level)).Cast<Level>().FirstOrDefault();
                // The offset between the project elevation and the level's elevation, scaled by
                // FeetToMetres. It is null when the model has no level.
                double? pitchFt = level0 != null
                      ? (level0.ProjectElevation - level0.Elevation) * FeetToMetres
                      : null;
                // The 0.25 here is the same cell size used by FaceCells and ThinCells, so all
                // three must change together for cell keys to line up.
                var result = GfaCoverage.Classify(floors, covers, walls, railings,
                    0.25, pitchFt);

                // Assumes result.Floors has one entry per input floor, in input order.
                for (int i = 0; i < floorInfos.Count; i++)
                    floorInfos[i].Result = result.Floors[i];

                var summary = $"[RevitGfaGeometry] {floors.Count} floors, {covers.Count} covers, " +
                              $"{walls.Count} walls ({result.ShellWalls.Count(kv => kv.Value)} shell), " +
                              $"{railings.Count} railings: " +
                              $"enclosed {result.EnclosedM2:N2} m^2, sheltered {result.ShelteredM2:N2}, " +
                              $"external {result.ExternalM2:N2}, other open {result.OtherOpenM2:N2}, " +
                              $"floors not checked {result.NotCheckedCount}, " +
                              $"enclosure not checked on {result.EnclosureNotCheckedCount}";
                logger?.LogInfo(summary);
                DortaRex.Instance.Info(summary);

                // Only floors with more than 0.01 m² of sheltered, external or other-open area, or
                // with unread geometry, get a line of their own.
                foreach (var fi in floorInfos.Where(f => f.Result.OtherOpenM2 > 0.01
                    || f.Result.ExternalM2 > 0.01 || f.Result.ShelteredM2 > 0.01
                    || f.Result.NotChecked))
                {
                    var floorLine = $"[RevitGfaGeometry] Floor {fi.Id} '{fi.Name}': " +
                                    $"enclosed {fi.Result.EnclosedM2:N1}, sheltered {fi.Result.ShelteredM2:N1}, " +
                                    $"external {fi.Result.ExternalM2:N1}, other open {fi.Result.OtherOpenM2:N1} m^2" +
                                    (fi.Result.NotChecked ? " (geometry not read, counted whole)" : string.Empty);
                    logger?.LogInfo(floorLine);
                    DortaRex.Instance.Info(floorLine);
                }

                return new Outcome { Result = result, Floors = floorInfos };
            }
            catch (Exception ex)
            {
                // Any failure in reading or classifying is reported as a warning. Returning null
                // makes the caller use the name-based sum.
                var failure = "[RevitGfaGeometry] Geometry rule failed, the name-based sum is used: " + ex.Message;
                logger?.LogWarning(failure);
                DortaRex.Instance.Warn(failure);
                return null;
            }
        }

        /// <summary>
        /// Holds per-floor identity and the fallback area. Result stays unset until Classify has
        /// run.
        /// </summary>
        public sealed class FloorInfo
        {
            public string Id;
            public string Name;
            public double AreaM2;
            public GfaCoverage.FloorResult Result;
        }

        public sealed class Outcome
        {
            public GfaCoverage.Result Result;
            public List<FloorInfo> Floors = new List<FloorInfo>();
        }

        /// <summary>
        /// Turns an exception from reading bottom faces into an empty list, so a single odd host
        /// does not abort the whole computation.
        /// </summary>
        private static IList<Reference> SafeBottomFaces(HostObject host)
        {
            try { return HostObjectUtils.GetBottomFaces(host); }
            catch { return new List<Reference>(); }
        }

        // World-space cells of a host's faces, plus the area-weighted average
        // z of the triangles in metres. Null when the faces do not read.
        private static HashSet<long> FaceCells(Element host, IList<Reference> refs, out double z)
        {
            // z is set to 0 on every null return, so callers must check the returned cells before
            // using z.
            z = 0;
            if (refs == null || refs.Count == 0) return null;
            var cells = new HashSet<long>();
            double zSum = 0, areaSum = 0;
            foreach (var r in refs)
            {
                // References that do not resolve to a Face are skipped.
                if (host.GetGeometryObjectFromReference(r) is not Face face) continue;
                var mesh = face.Triangulate();
                if (mesh == null) continue; // a face that does not tessellate is skipped, not fatal
                for (int i = 0; i < mesh.NumTriangles; i++)
                {
                    var t = mesh.get_Triangle(i);
                    var v0 = t.get_Vertex(0); var v1 = t.get_Vertex(1); var v2 = t.get_Vertex(2);
                    GfaCoverage.RasterizeTriangle(
                        v0.X * FeetToMetres, v0.Y * FeetToMetres,
                        v1.X * FeetToMetres, v1.Y * FeetToMetres,
                        v2.X * FeetToMetres, v2.Y * FeetToMetres, cells, 0.25);
                    // Half the absolute cross product gives the triangle's plan area in square
                    // feet. For example, (0,0), (2,0), (0,2) gives |2·2 − 0|/2 = 2. Vertical
                    // triangles give zero and do not weight the height.
                    double a = Math.Abs((v1.X - v0.X) * (v2.Y - v0.Y) - (v2.X - v0.X) * (v1.Y - v0.Y)) / 2.0;
                    zSum += (v0.Z + v1.Z + v2.Z) / 3.0 * a;
                    areaSum += a;
                }
            }
            // Returns null when nothing rasterized or when every triangle was vertical, which
            // would otherwise divide by zero.
            if (cells.Count == 0 || areaSum <= 0) return null;
            // Area-weighted mean height. For example, areas 2 and 6 at heights 10 ft and 14 ft
            // give (20 + 84)/8 = 13 ft, or 3.96 m.
            z = zSum / areaSum * FeetToMetres;
            return cells;
        }

        // Cells of a thin element rasterized from its location curves, widened
        // by the element's half-width so that a wall mid-line marks its faces,
        // not only the centre. Null when the element has no curve.
        private static Layer ThinCells(Element e, Curve curve, double halfWidthM,
            IEnumerable<Curve> more = null)
        {
            var curves = new List<Curve>();
            if (curve != null) curves.Add(curve);
            if (more != null) foreach (var c in more) curves.Add(c);
            // A thin element needs at least one curve and a bounding box, or it yields null.
            if (curves.Count == 0) return null;
            var bb = e.get_BoundingBox(null);
            if (bb == null) return null;
            var cells = new HashSet<long>();
            foreach (var c in curves)
            {
                // Each curve is flattened to a polyline, and every cell touched by a segment
                // between consecutive points is marked.
                var pts = c.Tessellate();
                for (int i = 0; i + 1 < pts.Count; i++)
                    GfaCoverage.TouchSegment(pts[i].X * FeetToMetres, pts[i].Y * FeetToMetres,
                        pts[i + 1].X * FeetToMetres, pts[i + 1].Y * FeetToMetres, cells, 0.25);
            }
            // Dilation grows each cell into a square of (2·dilate+1)² cells, so dilate 1 turns one
            // cell into a 3×3 block. A zero half-width leaves the cells as touched.
            int dilate = (int)Math.Ceiling(halfWidthM / 0.25);
            if (dilate > 0)
            {
                var grown = new HashSet<long>(cells);
                foreach (var k in cells)
                {
                    int cx = GfaCoverage.Ix(k), cz = GfaCoverage.Iz(k);
                    for (int dx = -dilate; dx <= dilate; dx++)
                        for (int dz = -dilate; dz <= dilate; dz++)
                            grown.Add(GfaCoverage.Key(cx + dx, cz + dz));
                }
                cells = grown;
            }
            return new Layer
            {
                Id = e.Id.ToString(),
                Y = bb.Min.Z * FeetToMetres,
                TopY = bb.Max.Z * FeetToMetres,
                Cells = cells
            };
        }
    }
}
