/*
 * Turns a PlacedMember's metre outline and holes into a Revit slab solid. Loops are flattened to
 * the top elevation in feet, oriented (outer counter-clockwise, holes clockwise) and extruded
 * downward by the thickness. Openings with every vertex inside the outline and no overlap with
 * another opening are first tried as inner loops of one extrusion, which is kept only if its
 * volume matches. The other openings, or all of them when that fails, are subtracted one by one,
 * and any that cannot be cut are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Revit
{
    public static class SlabSolidFactory
    {
        /// <summary>
        /// VolumeTolerance is a relative 2% error allowed by the inner-loop volume check; the other
        /// two are in feet.
        /// </summary>
        private const double MergeFt = 0.01, VolumeTolerance = 0.02, CutterOverrunFt = 0.05;

        public static Solid TryBuild(PlacedMember m, SolidOptions opt) => TryBuild(m, opt, out _);

        /// <summary>
        /// Returns null for fewer than 3 usable outline points or a thickness under 0.0001 ft;
        /// openingsCut counts openings removed both as inner loops and by boolean cuts.
        /// </summary>
        public static Solid TryBuild(PlacedMember m, SolidOptions opt, out int openingsCut)
        {
            openingsCut = 0;
            if (m?.Outline == null || m.Outline.Count < 3) return null;
            double thickFt = m.ThicknessM * 3.280839895013123;
            if (thickFt < 0.0001) return null;
            // A negative recess counts as zero; e.g. elevation 3.0 m with recess 0.05 m puts the
            // top at 2.95 m, about 9.678 ft.
            double topZ = (m.ElevationZ - Math.Max(0.0, m.RecessM)) * 3.280839895013123;
            var outer = Orient(ToFeet(m.Outline, topZ), ccw: true);
            if (outer.Count < 3) return null;
            var openings = OpeningLoops(m.Holes, topZ);
            var inner = InnerLoops(outer, openings);
            Solid plate = PlateWithInnerLoops(outer, inner, topZ, thickFt, opt);
            List<List<XYZ>> cutters = openings;
            if (plate != null)
            {
                openingsCut += inner.Count;
                // Contains matches by reference, which works because inner holds the same list
                // objects as openings.
                cutters = openings.Where(h => !inner.Contains(h)).ToList();
            }
            else
            {
                plate = Extrude(outer, new List<List<XYZ>>(), topZ, thickFt, opt);
                if (plate == null) return null;
            }
            plate = CutThrough(plate, cutters, topZ, thickFt, opt, out int cut);
            openingsCut += cut;
            return plate;
        }

        private static List<List<XYZ>> OpeningLoops(List<List<Vec3>> holes, double topZ) =>
            (holes ?? new List<List<Vec3>>())
                .Where(h => h != null && h.Count >= 3)
                .Select(h => Orient(ToFeet(h, topZ), ccw: false))
                .Where(h => h.Count >= 3)
                .ToList();

        private static List<List<XYZ>> InnerLoops(List<XYZ> outer, List<List<XYZ>> openings)
        {
            var insidePlate = openings.Where(h => h.All(p => Inside(p, outer))).ToList();
            // Both openings of a pair whose bounding boxes overlap are left for boolean cutting.
            return insidePlate.Where(h => !insidePlate.Any(o => !ReferenceEquals(o, h) && Overlap(h, o))).ToList();
        }

        private static Solid PlateWithInnerLoops(
            List<XYZ> outer, List<List<XYZ>> inner, double topZ, double thickFt, SolidOptions opt)
        {
            Solid solid = Extrude(outer, inner, topZ, thickFt, opt);
            if (solid == null || inner.Count == 0) return solid;
            // E.g. a 10×10 ft outline, 1 ft thick, with a 2×2 ft hole expects 96 cu ft and passes
            // when the actual volume is within 1.92 cu ft of that.
            double expected = (Math.Abs(Area(outer)) - inner.Sum(h => Math.Abs(Area(h)))) * thickFt;
            return Math.Abs(solid.Volume - expected) > VolumeTolerance * Math.Max(expected, 1e-6) ? null : solid;
        }

        private static Solid CutThrough(
            Solid plate, List<List<XYZ>> openings, double topZ, double thickFt, SolidOptions opt, out int cut)
        {
            cut = 0;
            foreach (var hole in openings)
            {
                // Counter-clockwise because the cutter is its own outer loop; it starts 0.05 ft
                // above the top and, being 0.1 ft deeper than the plate, ends 0.05 ft below the
                // bottom.
                Solid prism = Extrude(Orient(hole, ccw: true), new List<List<XYZ>>(),
                    topZ + CutterOverrunFt, thickFt + 0.1, opt);
                if (prism == null) continue;
                Solid after = TrySubtract(plate, prism);
                if (after == null) continue;
                plate = after;
                cut++;
            }
            return plate;
        }

        private static Solid TrySubtract(Solid plate, Solid prism)
        {
            try
            {
                double before = plate.Volume;
                Solid r = BooleanOperationsUtils.ExecuteBooleanOperation(plate, prism, BooleanOperationsType.Difference);
                // Null when nothing was removed or the operation threw, so CutThrough skips this
                // opening and keeps the previous plate.
                return r != null && r.Volume > 1e-9 && r.Volume < before - 1e-9 ? r : null;
            }
            catch { return null; }
        }

        private static Solid Extrude(List<XYZ> outer, List<List<XYZ>> holes, double topZ, double depthFt, SolidOptions opt)
        {
            try
            {
                var loops = new List<CurveLoop> { Loop(outer, topZ) };
                foreach (var h in holes) loops.Add(Loop(h, topZ));
                // The profile at topZ is extruded along negative Z, so depthFt runs downward from
                // the top face.
                return GeometryCreationUtilities.CreateExtrusionGeometry(loops, -XYZ.BasisZ, depthFt, opt);
            }
            catch { return null; }
        }

        private static CurveLoop Loop(List<XYZ> pts, double z)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = new XYZ(pts[i].X, pts[i].Y, z);
                var b = new XYZ(pts[(i + 1) % pts.Count].X, pts[(i + 1) % pts.Count].Y, z);
                loop.Append(Line.CreateBound(a, b));
            }
            return loop;
        }

        private static List<XYZ> ToFeet(List<Vec3> src, double z)
        {
            var pts = new List<XYZ>();
            foreach (var v in src)
            {
                var p = new XYZ(v.X * 3.280839895013123, v.Y * 3.280839895013123, z);
                // A point within 0.01 ft of the last kept point is merged into it, e.g. vertices
                // 0.002 m (about 0.0066 ft) apart.
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(p) > MergeFt) pts.Add(p);
            }
            // A closing duplicate of the first point is dropped because Loop joins the ends
            // itself.
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= MergeFt)
                pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        private static double Area(List<XYZ> p)
        {
            double s = 0;
            // Positive for counter-clockwise order, e.g. the unit square (0,0),(1,0),(1,1),(0,1)
            // gives 1.
            for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) s += p[j].X * p[i].Y - p[i].X * p[j].Y;
            return s * 0.5;
        }

        /// <summary>
        /// Zero area counts as clockwise, so such a loop is reversed when ccw is requested.
        /// </summary>
        private static List<XYZ> Orient(List<XYZ> p, bool ccw) =>
            Area(p) > 0 == ccw ? p : Enumerable.Reverse(p).ToList();

        private static bool Inside(XYZ p, List<XYZ> poly)
        {
            bool inside = false;
            // Even-odd test: each edge crossing the ray from p towards +X flips the result.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if (poly[i].Y > p.Y != poly[j].Y > p.Y &&
                    p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Strict comparisons, so bounding boxes that only touch along an edge do not count as
        /// overlapping.
        /// </summary>
        private static bool Overlap(List<XYZ> a, List<XYZ> b) =>
            a.Max(p => p.X) > b.Min(p => p.X) && b.Max(p => p.X) > a.Min(p => p.X)
            && a.Max(p => p.Y) > b.Min(p => p.Y) && b.Max(p => p.Y) > a.Min(p => p.Y);
    }
}
