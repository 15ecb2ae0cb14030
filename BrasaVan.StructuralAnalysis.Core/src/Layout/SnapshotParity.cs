using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// Compares two ModelSnapshots — what the platform thinks is in the building — to each
    /// other, so the export paths can be held to one definition of "the same building".
    ///
    /// Tolerances: positions within 50 mm, thicknesses and section dimensions within 50 mm,
    /// levels within 20 mm, and heights within 300 mm.
    /// </summary>
    public static class SnapshotParity
    {
        /// <summary>
        /// One proposal against the other. Proposals with the same hash are the same and
        /// report nothing; otherwise the storey levels, the members of each type (each matched
        /// to its nearest partner) and the number of checks per severity and code are compared.
        /// </summary>
        public static List<string> CompareProposals(LayoutProposal revit, LayoutProposal ifc)
        {
            var diffs = new List<string>();
            // Equal hashes are taken as equal proposals, and nothing else is compared.
            if (revit.Hash == ifc.Hash) return diffs;
            var rz = revit.Storeys.Select(s => s.LevelZ).ToList();
            var iz = ifc.Storeys.Select(s => s.LevelZ).ToList();
            // Zip runs only once the counts agree, so it never silently drops extra storeys.
            if (rz.Count != iz.Count || rz.Zip(iz, (x, y) => Math.Abs(x - y)).Any(d => d > Tolerances.LevelM))
                diffs.Add("storeys: Revit at [" + string.Join(", ", rz.Select(z => z.ToString("0.##"))) +
                    "], IFC at [" + string.Join(", ", iz.Select(z => z.ToString("0.##"))) + "]");
            // Only these four member types are compared; members of any other type are ignored.
            foreach (string type in new[] { "column", "beam", "slab", "foundation" })
            {
                var rm = revit.Storeys.SelectMany(s => s.Members).Where(m => m.Type == type).ToList();
                var im = ifc.Storeys.SelectMany(s => s.Members).Where(m => m.Type == type).ToList();
                Pair(type + "s", rm, im, MemberDistance, diffs, (a, b) => {
                    var d = new List<string>();
                    if (Math.Abs(a.WidthM - b.WidthM) > Tolerances.ThicknessM || Math.Abs(a.DepthM - b.DepthM) > Tolerances.ThicknessM)
                        d.Add($"section {a.WidthM:0.###} x {a.DepthM:0.###} vs {b.WidthM:0.###} x {b.DepthM:0.###}");
                    // Thickness is compared for slabs only.
                    if (type == "slab" && Math.Abs(a.ThicknessM - b.ThicknessM) > Tolerances.ThicknessM)
                        d.Add($"thickness {a.ThicknessM:0.###} vs {b.ThicknessM:0.###}");
                    return d;
                });
            }
            // Counts, not which lines: the question for the checks is how many of each
            // severity and code there are on each side.
            var rc = revit.Checks.GroupBy(c => c.Severity + " " + c.Code).ToDictionary(g => g.Key, g => g.Count());
            var ic = ifc.Checks.GroupBy(c => c.Severity + " " + c.Code).ToDictionary(g => g.Key, g => g.Count());
            // Sorted keys keep the output order stable. A key found on one side only counts as 0
            // on the other.
            foreach (string key in rc.Keys.Union(ic.Keys).OrderBy(k => k))
                if (Of(rc, key) != Of(ic, key))
                    diffs.Add($"checks: {key} x{Of(rc, key)} in Revit, x{Of(ic, key)} in IFC");
            return diffs;
        }

        private static int Of(Dictionary<string, int> counts, string key) =>
            counts.TryGetValue(key, out int n) ? n : 0;

        public static class Tolerances
        {
            public const double PositionM = 0.05;
            public const double ThicknessM = 0.05;
            public const double LevelM = 0.02;
            public const double HeightM = 0.3;
        }

        public static List<string> Compare(ModelSnapshot revit, ModelSnapshot ifc)
        {
            var diffs = new List<string>();

            // Levels are sorted so input order does not matter, then compared by rank.
            var rl = revit.Levels.OrderBy(z => z).ToList();
            var il = ifc.Levels.OrderBy(z => z).ToList();
            if (rl.Count != il.Count)
                diffs.Add($"levels: {rl.Count} in Revit, {il.Count} in IFC");
            else for (int i = 0; i < rl.Count; i++)
                if (Math.Abs(rl[i] - il[i]) > Tolerances.LevelM)
                    diffs.Add($"level {i}: z {rl[i]:0.###} in Revit, {il[i]:0.###} in IFC (engine on-level value {Tolerances.LevelM} m)");

            // A foundation level on one side only counts as a difference.
            if ((revit.FoundationLevelZ.HasValue != ifc.FoundationLevelZ.HasValue) ||
                (revit.FoundationLevelZ.HasValue && ifc.FoundationLevelZ.HasValue &&
                 Math.Abs(revit.FoundationLevelZ.Value - ifc.FoundationLevelZ.Value) > Tolerances.LevelM))
                diffs.Add($"foundation level: {revit.FoundationLevelZ?.ToString("0.###") ?? "none"} in Revit, {ifc.FoundationLevelZ?.ToString("0.###") ?? "none"} in IFC");

            // Collinear pieces of one wall are merged on each side first, so neither side
            // reads the other's single wall as several.
            var revitWalls = NormaliseWalls(revit.Walls);
            var ifcWalls = NormaliseWalls(ifc.Walls);
            Pair("walls", revitWalls, ifcWalls, WallDistance, diffs, (r, i) =>
            {
                var d = new List<string>();
                if (Math.Abs(r.ThicknessM - i.ThicknessM) > Tolerances.ThicknessM)
                    d.Add($"thickness {r.ThicknessM:0.###} vs {i.ThicknessM:0.###}");
                if (r.IsStructural != i.IsStructural)
                    d.Add($"load-bearing {r.IsStructural} vs {i.IsStructural}");
                if (HeightDiffers(r.BaseZM, i.BaseZM))
                    d.Add($"base {r.BaseZM:0.###} vs {i.BaseZM:0.###}");
                if (HeightDiffers(r.TopZM, i.TopZM))
                    d.Add($"top {r.TopZM:0.###} vs {i.TopZM:0.###}");
                return d;
            });

            Pair("floors", revit.Floors, ifc.Floors, FloorDistance, diffs, (r, i) =>
            {
                var d = new List<string>();
                if (Math.Abs(r.TopZ - i.TopZ) > Tolerances.LevelM)
                    d.Add($"top {r.TopZ:0.###} vs {i.TopZ:0.###}");
                // The area allowance scales with the outline's perimeter.
                double ra = Area(r.Outline), ia = Area(i.Outline);
                double perimeter = Perimeter(r.Outline);
                // The allowance comes from the Revit outline only. A 10 x 10 m floor has a 40 m
                // perimeter, so areas may differ by up to 2 m².
                double tolerance = perimeter * 0.05;
                if (Math.Abs(ra - ia) > tolerance)
                    d.Add($"area {ra:0.##} vs {ia:0.##} m² (allowed {tolerance:0.##})");
                return d;
            });

            // Openings are matched by plan position only; height is ignored.
            Pair("openings", revit.Openings, ifc.Openings, (r, i) => Plan(r.Centre, i.Centre), diffs,
                (r, i) => r.Kind != i.Kind ? new List<string> { "kind " + r.Kind + " vs " + i.Kind } : new List<string>());
            Pair("columns", revit.Columns, ifc.Columns,
                (r, i) => Math.Sqrt((r.X - i.X) * (r.X - i.X) + (r.Y - i.Y) * (r.Y - i.Y)), diffs, (r, i) =>
                {
                    var d = new List<string>();
                    if (HeightDiffers(r.BaseZ, i.BaseZ)) d.Add($"base {r.BaseZ:0.###} vs {i.BaseZ:0.###}");
                    if (HeightDiffers(r.TopZ, i.TopZ)) d.Add($"top {r.TopZ:0.###} vs {i.TopZ:0.###}");
                    return d;
                });
            Pair("beams", revit.Beams, ifc.Beams,
                (r, i) => Math.Min(
                    Math.Max(Math.Sqrt((r.X1 - i.X1) * (r.X1 - i.X1) + (r.Y1 - i.Y1) * (r.Y1 - i.Y1)), Math.Sqrt((r.X2 - i.X2) * (r.X2 - i.X2) + (r.Y2 - i.Y2) * (r.Y2 - i.Y2))),
                    Math.Max(Math.Sqrt((r.X1 - i.X2) * (r.X1 - i.X2) + (r.Y1 - i.Y2) * (r.Y1 - i.Y2)), Math.Sqrt((r.X2 - i.X1) * (r.X2 - i.X1) + (r.Y2 - i.Y1) * (r.Y2 - i.Y1)))), diffs, (r, i) =>
                {
                    // The top allowance is the cross-path HeightM; sections keep the
                    // member tolerance of 50 mm.
                    var d = new List<string>();
                    // Beam tops may differ by 300 mm.
                    if (Math.Abs(r.TopZ - i.TopZ) > Tolerances.HeightM) d.Add($"top {r.TopZ:0.###} vs {i.TopZ:0.###}");
                    if (Math.Abs(r.WidthM - i.WidthM) > Tolerances.ThicknessM || Math.Abs(r.DepthM - i.DepthM) > Tolerances.ThicknessM)
                        d.Add($"section {r.WidthM:0.###} x {r.DepthM:0.###} vs {i.WidthM:0.###} x {i.DepthM:0.###}");
                    return d;
                });
            Pair("foundations", revit.Foundations, ifc.Foundations,
                (r, i) => Math.Sqrt((r.X - i.X) * (r.X - i.X) + (r.Y - i.Y) * (r.Y - i.Y)), diffs, (r, i) =>
                {
                    var d = new List<string>();
                    if (Math.Abs(r.TopZ - i.TopZ) > Tolerances.HeightM) d.Add($"top {r.TopZ:0.###} vs {i.TopZ:0.###}");
                    // Each plan is taken as long side by short side, so 1.2 x 2.0 and 2.0 x 1.2
                    // agree.
                    double rw = Math.Max(r.WidthM, r.LengthM), rl2 = Math.Min(r.WidthM, r.LengthM);
                    double iw = Math.Max(i.WidthM, i.LengthM), il2 = Math.Min(i.WidthM, i.LengthM);
                    if (Math.Abs(rw - iw) > 0.05 || Math.Abs(rl2 - il2) > 0.05)
                        d.Add($"plan {rw:0.###} x {rl2:0.###} vs {iw:0.###} x {il2:0.###}");
                    return d;
                });
            // Stairs are matched on vertical distance alone, within 20 mm, with no plan position.
            // Nothing is compared after that, so only unpartnered stairs are reported.
            Pair("stairs", revit.Stairs, ifc.Stairs,
                (r, i) => Math.Max(Math.Abs(r.BaseZ - i.BaseZ), Math.Abs(r.TopZ - i.TopZ)), diffs, (r, i) => new List<string>(),
                Tolerances.LevelM);
            return diffs;
        }

        /// <summary>
        /// NaN on one side only counts as a difference; NaN on both sides agrees.
        /// </summary>
        private static bool HeightDiffers(double a, double b) =>
            double.IsNaN(a) != double.IsNaN(b) || (!double.IsNaN(a) && Math.Abs(a - b) > Tolerances.HeightM);

        private static double Plan(Vec3 a, Vec3 b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // A wall is the same line whichever end it starts at, so its reach from a partner is
        // the nearer of the two end pairings, not the gap between centres.
        private static double WallDistance(WallLine r, WallLine i) =>
            Math.Min(Math.Max(Plan(r.A, i.A), Plan(r.B, i.B)), Math.Max(Plan(r.A, i.B), Plan(r.B, i.A)));

        /// <summary>
        /// A floor outline is a loop, and a loop drawn the other way or starting at another
        /// vertex is the same floor. So distance is measured from each side's vertices to the
        /// whole of the other outline, and the floor's top and area carry the comparison.
        /// </summary>
        private static double FloorDistance(FloorFootprint r, FloorFootprint i)
        {
            // MaxValue is above any reach, so a floor with no outline is never matched and is
            // counted as unpartnered.
            if (r.Outline == null || i.Outline == null || r.Outline.Count == 0 || i.Outline.Count == 0)
                return double.MaxValue;
            // Each side's farthest vertex from the nearest vertex of the other side; the larger of
            // the two is the distance. The same square starting at another corner or drawn the
            // other way gives 0.
            return Math.Max(
                r.Outline.Max(p => i.Outline.Min(q => Plan(p, q))),
                i.Outline.Max(p => r.Outline.Min(q => Plan(p, q))));
        }

        /// <summary>
        /// The two sides emit their members in different order, so matching the two lists
        /// front-to-back pairs unrelated members. Each gets the nearest unclaimed partner
        /// of its kind; a slab is measured by its outline, a beam by both its ends,
        /// anything else by its start.
        /// </summary>
        private static double MemberDistance(LayoutProposal.ProposedMember a, LayoutProposal.ProposedMember b)
        {
            if (a.Type == "slab")
            {
                // A slab's reach from a partner is its outline's, both ways (the same measure
                // the floor comparison takes).
                var oa = a.Outline; var ob = b.Outline;
                if (oa.Count == 0 || ob.Count == 0) return double.MaxValue;
                return Math.Max(
                    oa.Max(p => ob.Min(q => Plan(p, q))),
                    ob.Max(p => oa.Min(q => Plan(p, q))));
            }
            // A member with no start is never matched.
            if (a.Start == null || b.Start == null) return double.MaxValue;
            // A beam is the same line however it runs, so the reach is the straight pairing
            // taken either way round; everything else keeps its anchor's reach.
            if (a.Type == "beam" && a.End != null && b.End != null)
                return Math.Min(
                    Math.Max(Plan(a.Start, b.Start), Plan(a.End, b.End)),
                    Math.Max(Plan(a.Start, b.End), Plan(a.End, b.Start)));
            return Plan(a.Start, b.Start);
        }

        /// <summary>A boundary has some area only with at least three corners.</summary>
        private static double Area(List<Vec3> p) => p == null || p.Count < 3 ? 0 : Math.Abs(SignedArea(p));

        /// <summary>Length of the closed outline in plan.</summary>
        private static double Perimeter(List<Vec3> p)
        {
            if (p == null || p.Count < 2) return 0;
            double d = 0;
            // The modulo joins the last vertex back to the first. A two-point outline counts its
            // segment twice.
            for (int i = 0; i < p.Count; i++) d += Plan(p[i], p[(i + 1) % p.Count]);
            return d;
        }

        /// <summary>
        /// Merges walls that are pieces of one wall until no two of them merge any more.
        /// </summary>
        public static List<WallLine> NormaliseWalls(IEnumerable<WallLine> walls)
        {
            // The result is a new list, so the caller's walls are not changed.
            var list = walls.ToList();
            bool merged = true;
            // The scan restarts after every merge because indices shift and the merged wall may
            // now reach others. Each merge removes one wall, so the loop ends.
            while (merged)
            {
                merged = false;
                for (int i = 0; i < list.Count && !merged; i++)
                    for (int j = i + 1; j < list.Count && !merged; j++)
                    {
                        WallLine? combined = TryMerge(list[i], list[j]);
                        if (combined.HasValue)
                        {
                            list[i] = combined.Value;
                            list.RemoveAt(j);
                            merged = true;
                        }
                    }
            }
            return list;
        }

        /// <summary>
        /// Two walls are one when they agree in thickness, load-bearing and heights, the second
        /// lies on the first's line and the two overlap or touch along it; the merged wall
        /// runs over both.
        /// </summary>
        private static WallLine? TryMerge(WallLine a, WallLine b)
        {
            if (Math.Abs(a.ThicknessM - b.ThicknessM) > Tolerances.ThicknessM || a.IsStructural != b.IsStructural)
                return null;
            if (HeightDiffers(a.BaseZM, b.BaseZM) || HeightDiffers(a.TopZM, b.TopZM))
                return null;
            double dx = a.B.X - a.A.X, dy = a.B.Y - a.A.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length wall has no direction to measure along, so it never merges.
            if (length < 1e-9) return null;
            double ux = dx / length, uy = dy / length;

            // Perpendicular offset of a point from the wall's line.
            double Offset(Vec3 p) => Math.Abs((p.X - a.A.X) * uy - (p.Y - a.A.Y) * ux);
            // A point's position along the wall's own line.
            double Along(Vec3 p) => (p.X - a.A.X) * ux + (p.Y - a.A.Y) * uy;

            // Offset is the cross product with the unit direction; Along is the dot product. For a
            // = (0,0)-(4,0) and b = (3.98,0.01)-(7,0), both offsets are at most 0.01, b spans
            // 3.98..7, and the merged wall runs 0..7.
            if (Offset(b.A) > Tolerances.PositionM || Offset(b.B) > Tolerances.PositionM) return null;
            double start = 0, end = length;
            double otherStart = Math.Min(Along(b.A), Along(b.B));
            double otherEnd = Math.Max(Along(b.A), Along(b.B));
            // Gaps of up to 50 mm along the line still count as touching, so the pieces merge
            // across them.
            if (otherStart > end + Tolerances.PositionM || start > otherEnd + Tolerances.PositionM) return null;
            double from = Math.Min(start, otherStart);
            double to = Math.Max(end, otherEnd);
            // WallLine is a struct, so this is a copy; thickness and load-bearing come from a.
            WallLine merged = a;
            merged = merged with { A = new Vec3(a.A.X + ux * from, a.A.Y + uy * from, a.A.Z) };
            merged = merged with { B = new Vec3(a.A.X + ux * to, a.A.Y + uy * to, a.B.Z) };
            // HeightDiffers has already passed, so both values are NaN or neither is; NaN stays
            // NaN.
            merged = merged with { BaseZM = double.IsNaN(a.BaseZM) ? a.BaseZM : Math.Min(a.BaseZM, b.BaseZM) };
            merged = merged with { TopZM = double.IsNaN(a.TopZM) ? a.TopZM : Math.Max(a.TopZM, b.TopZM) };
            return merged;
        }

        private static void Pair<T>(string what, IReadOnlyList<T> revit, IReadOnlyList<T> ifc,
            Func<T, T, double> distance, List<string> diffs, Func<T, T, List<string>> compare, double? reach = null)
        {
            // Each Revit element, in order, takes the nearest unclaimed IFC element; where
            // none is within reach, it has no partner.
            double reachM = reach ?? Tolerances.PositionM;
            // The pool is a copy, so the caller's IFC list is left untouched.
            var pool = ifc.ToList();
            int unmatched = 0;
            foreach (var r in revit)
            {
                T match = default;
                double best = double.MaxValue;
                bool found = false;
                foreach (var candidate in pool)
                {
                    double d = distance(r, candidate);
                    // The strict < keeps the earliest candidate on a tie. A candidate at MaxValue
                    // is never taken, so found stays false.
                    if (d < best) { best = d; match = candidate; found = true; }
                }
                if (!found || best > reachM) { unmatched++; continue; }
                // Matching is greedy in Revit order. A claimed IFC element is gone, so an earlier
                // Revit element can take a partner that a later one fits better.
                pool.Remove(match);
                diffs.AddRange(compare(r, match).Select(d => what + ": " + d));
            }
            // Only counts are reported for unpartnered elements, not which ones.
            if (unmatched > 0)
                diffs.Add($"{what}: {unmatched} of {revit.Count} Revit elements have no IFC partner within {reachM} m");
            if (pool.Count > 0)
                diffs.Add($"{what}: {pool.Count} of {ifc.Count} IFC elements have no Revit partner within {reachM} m");
        }
    }
}
