using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BrasaVan.Revit.Services;
using DalmeZa;

namespace BrasaVan.Revit.InfoReaders;

/// <summary>
/// Computes a level's actual building footprint (plan outline) from the model's
/// own floor geometry. This is the robust way to give every Wall a footprint
/// association: the perimeter Walls and the floor slab at the same level share
/// the same building outline, so a wall centreline lying on a floor edge
/// identifies its level unambiguously — no perimeter heuristic, no per-model
/// tuning. Empty/absent means "not computed", never an error: analysis falls
/// back to its proximity heuristics.
/// </summary>
public static class BuildingFootprintAnalyzer
{
    // Feet. Wall centrelines run on or near the slab edge (offset by the slab
    // thickness only), so a small tolerance covers the floor-to-wall merge.
    private const double DEFAULT_TOLERANCE_FT = 1.5;
    // Fraction of a wall's centreline that must be on the footprint boundary.
    private const double BOUNDARY_MATCH_FRACTION = 0.7;

    /// <summary>
    /// The outer boundary loop of the level's plan footprint, or null when no
    /// floors are hosted at that level (footprint unknown → caller falls back).
    /// </summary>
    public static CurveLoop? TryGetLevelFootprint(Document doc, ElementId levelId)
    {
        try
        {
            // Exterior hardscape floors are left out: they can reach far beyond
            // the building and would swamp its own outline in a level-wide blob.
            var floors = new FilteredElementCollector(doc)
                .OfClass(typeof(Floor))
                .WhereElementIsNotElementType()
                .Cast<Floor>()
                .Where(f => f.LevelId == levelId)
                .Where(f => !RevitGfaExtractor.IsExteriorHardscape(f, doc, out _))
                .ToList();

            // Returns null rather than an empty loop, so callers can tell that the footprint is
            // unknown.
            if (floors.Count == 0) return null;

            Solid? union = null;
            foreach (var floor in floors)
            {
                var solid = GetLargestSolid(floor);
                // Floors with no solid or zero volume are skipped. If every floor is skipped, the
                // union stays null and the result is null.
                if (solid == null || solid.Volume <= 0) continue;

                if (union == null)
                {
                    union = solid;
                    continue;
                }

                try
                {
                    union = BooleanOperationsUtils.ExecuteBooleanOperation(
                        union, solid, BooleanOperationsType.Union);
                }
                catch (Exception ex)
                {
                    // A failed union drops this floor's outline, so say so.
                    DortaRex.Instance.Warn(
                        $"[BuildingFootprintAnalyzer] Union failed for floor {floor.Id} at level {levelId}: {ex.Message}. " +
                        "Its plan outline is excluded from this level's footprint.");
                }
            }

            // The union can have several horizontal faces; the largest one stands for the level's
            // outline.
            return union == null ? null : GetOuterLoopOfLargestHorizontalFace(union);
        }
        catch (Exception ex)
        {
            // Deliberately warn, not debug: analysis downgrading to proximity
            // heuristics is a real quality degradation operators must see.
            DortaRex.Instance.Warn($"[BuildingFootprintAnalyzer] Could not compute footprint for level {levelId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Picks the largest solid by volume from the top-level geometry and one level of instance
    /// geometry. A geometry read failure skips that floor.
    /// </summary>
    private static Solid? GetLargestSolid(Element elem)
    {
        var options = new Options
        {
            ComputeReferences = false,
            IncludeNonVisibleObjects = false
        };

        GeometryElement geom;
        try { geom = elem.get_Geometry(options); }
        catch { return null; }
        if (geom == null) return null;

        Solid? largest = null;
        double largestVol = 0;

        foreach (GeometryObject obj in geom)
        {
            if (obj is Solid s && s.Volume > largestVol)
            {
                largest = s;
                largestVol = s.Volume;
                continue;
            }

            if (obj is GeometryInstance inst)
            {
                GeometryElement instGeom;
                try { instGeom = inst.GetInstanceGeometry(); } catch { continue; }
                if (instGeom == null) continue;

                foreach (var gObj in instGeom)
                {
                    if (gObj is Solid s2 && s2.Volume > largestVol)
                    {
                        largest = s2;
                        largestVol = s2.Volume;
                    }
                }
            }
        }

        return largest;
    }

    /// <summary>The largest near-horizontal planar face's exterior boundary loop.</summary>
    private static CurveLoop? GetOuterLoopOfLargestHorizontalFace(Solid solid)
    {
        PlanarFace? best = null;
        var bestArea = 0.0;

        foreach (Face face in solid.Faces)
        {
            if (face is not PlanarFace pf) continue;
            // Horizontal-ish only (normal Z near ±1 = slab top/bottom faces).
            if (Math.Abs(pf.FaceNormal.Z) < 0.9) continue;

            // The top and bottom faces of a flat slab have near-equal area. On an exact tie, the
            // face seen first is kept.
            if (pf.Area > bestArea) { bestArea = pf.Area; best = pf; }
        }

        if (best == null) return null;

        IList<CurveLoop> loops;
        try { loops = best.GetEdgesAsCurveLoops(); }
        catch { return null; }

        if (loops == null || loops.Count == 0) return null;

        // The outer boundary is the loop enclosing the greatest plan area.
        CurveLoop? outer = null;
        // Absolute area is used because loop orientation varies. Openings and courtyards are inner
        // loops enclosing less area, so they never win.
        var outerArea = 0.0;
        foreach (var loop in loops)
        {
            var a = Math.Abs(SignedPlanArea(loop));
            if (a > outerArea) { outerArea = a; outer = loop; }
        }

        return outer;
    }

    /// <summary>Shoelace signed area of a loop's plan projection (0 with fewer than three points).</summary>
    private static double SignedPlanArea(CurveLoop loop)
    {
        // Tessellations of adjacent curves repeat their shared endpoints. A repeated point adds
        // zero to the shoelace sum.
        var pts = new List<XYZ>();
        foreach (var curve in loop)
            pts.AddRange(curve.Tessellate());

        if (pts.Count < 3) return 0;

        double area = 0;
        // For example, the square (0,0),(2,0),(2,2),(0,2) sums to 0+4+4+0 = 8, giving an area of
        // 4. Counter-clockwise loops come out positive.
        for (int i = 0; i < pts.Count; i++)
        {
            var p1 = pts[i];
            // The modulo wraps the last point back to the first, closing the polygon.
            var p2 = pts[(i + 1) % pts.Count];
            area += (p1.X * p2.Y) - (p2.X * p1.Y);
        }
        return area / 2.0;
    }

    /// <summary>
    /// True when a wall's centreline lies along the level footprint boundary —
    /// i.e. the wall is a perimeter wall at that level.
    /// </summary>
    public static bool IsOnFootprintBoundary(CurveLoop footprint, Curve wallCurve,
        double toleranceFt = DEFAULT_TOLERANCE_FT)
    {
        // A null footprint or a null wall curve means not on the boundary.
        if (footprint == null || wallCurve == null) return false;

        var samples = new List<XYZ>();
        try
        {
            // The endpoints and midpoint are added on top of the tessellation, so they carry extra
            // weight. A straight wall yields five samples, with each endpoint counted twice.
            samples.Add(wallCurve.GetEndPoint(0));
            samples.Add(wallCurve.Evaluate(0.5, true));
            samples.Add(wallCurve.GetEndPoint(1));
            samples.AddRange(wallCurve.Tessellate());
        }
        catch
        {
            return false;
        }

        if (samples.Count == 0) return false;

        // Footprint boundary is planar: compare in plan (XY) at its own Z.
        double footZ;
        // The footprint is planar, so the first curve's start Z serves for the whole loop.
        try { footZ = footprint.First().GetEndPoint(0).Z; }
        catch { return false; }

        int onBoundary = 0;
        foreach (var p in samples)
        {
            // Projecting onto the footprint's plane means the wall's height above the slab never
            // counts as distance.
            var planar = new XYZ(p.X, p.Y, footZ);
            double minDist = double.MaxValue;

            foreach (var curve in footprint)
            {
                try
                {
                    var d = curve.Distance(planar);
                    if (d < minDist) minDist = d;
                }
                catch { /* skip curve on error */ }
            }

            // The tolerance is in feet: 1.5 by default.
            if (minDist <= toleranceFt) onBoundary++;
        }

        // For example, 4 of 5 samples within tolerance gives 0.8 ≥ 0.7, which passes. Three of 5
        // gives 0.6, which fails.
        return (double)onBoundary / samples.Count >= BOUNDARY_MATCH_FRACTION;
    }
}
