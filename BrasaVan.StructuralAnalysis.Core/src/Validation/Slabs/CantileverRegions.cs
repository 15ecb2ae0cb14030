namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BrasaVan.StructuralAnalysis.Core.Models;

    /// <summary>
    /// Finds the parts of a floor that project past the building below - a room over an entrance, a
    /// BALCONY, an oriel. Such a part has nothing under it for most of its span, so its load goes out
    /// to a cantilever and the edge it does not reach over must be a propped one that the facade
    /// carries (logic/slab-logic.md, balcony / cantilever). This file recognises one from the model to
    /// carry that consequence, rather than reading a drawing of it.
    /// </summary>
    public static class CantileverRegions
    {
        /// <summary>The holding edge stops at the slab thickness and the free edges carry the load
        /// (logic/slab-logic.md, balcony / cantilever).</summary>
        public const double SlabOnlyM = 1.5;

        /// <summary>Beyond this the part is a deck or a roof.</summary>
        public const double MaxDepthM = 2.5;

        /// <summary>A free edge the wall under it runs back against is nothing projecting at all: the
        /// building ends in a wall there, and the wall may stand a hair inside or outside the floor
        /// footprint edge, so a difference this small is placement rounding and not a projection.</summary>
        public const double BackLineReachM = 0.5;

        /// <summary>The depth tolerance for a building slab's own free edge.</summary>
        public const double DepthToleranceM = 0.05;

        /// <summary>Under this it is a lip - an eave drop or a rebate - and the element can leave it
        /// out. Over it the element forms it itself (slab_element_process_expected, 3).</summary>
        private const double MinDepthM = 0.3;

        /// <summary>The element models every level at or below its own and leaves anything higher to
        /// the building above, so a deck a whole storey below is not carried by this slab at all.</summary>
        private const double StoreyGapM = 1.0;

        /// <summary>How close a point outside the outline has to be to count as resting on its edge.</summary>
        internal const double OnEdgeM = 0.05;

        /// <summary>A support sits on the part or within this of its edge: it bears on or bonds to the
        /// projection, rather than standing behind it.</summary>
        private const double SupportReachM = 0.15;

        /// <summary>A wall has to meet the level it carries, not pass a storey below it.</summary>
        private const double LevelReachM = 0.3;

        private const int WallSamples = 5;

        public static List<CantileverRegion> Find(
            IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            var found = new List<CantileverRegion>();
            // Null members, null floors or no floors give an empty list. Walls may be null, since
            // every use of them checks for that first.
            if (members == null || floors == null || floors.Count == 0) return found;
            // A column needs a Start because support is tested at that point.
            var columns = members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && PlanCells.IsRectilinear(m.Outline)))
            {
                var below = FloorsBelow(slab.ElevationZ, floors);
                // The cell decomposition needs rectilinear outlines, so a single non-rectilinear
                // floor below skips the whole slab.
                if (below.Count == 0 || below.Any(f => !PlanCells.IsRectilinear(f.Outline))) continue;
                foreach (var outline in OutsideFloorsBelow(slab, below))
                {
                    // Depth is the farthest any outline vertex lies outside the floors below,
                    // measured to the nearest of them. A vertex 1.2 m past the facade gives 1.2.
                    var depth = outline.Max(p => below.Min(f => StructuralLayoutValidator.PointInPolygon(p, f.Outline)
                        ? 0.0 : StructuralLayoutValidator.DistanceToPolygonEdge(p, f.Outline)));
                    // Both bounds are inclusive, so depths of exactly 0.3 and 2.5 m pass.
                    if (depth < MinDepthM || depth > MaxDepthM) continue;
                    if (SupportedFromBelow(outline, below, slab.ElevationZ, walls, columns)) continue;
                    var free = FreeEdges(outline, below, slab.ElevationZ, walls);
                    found.Add(new CantileverRegion
                    {
                        Slab = slab,
                        Outline = outline,
                        DepthM = depth,
                        FreeEdges = free,
                        BackEdges = Edges(outline).Where(e => !free.Any(f => ReferenceEquals(f.Item1, e.Item1)
                            && ReferenceEquals(f.Item2, e.Item2))).ToList(),
                        CarriesWalls = free.Any(e => e.Item3)
                            || (walls != null && walls.Any(w => StructuralLayoutValidator.WallStandsOn(w, slab.ElevationZ)
                                && StructuralLayoutValidator.IsHeavyWall(w)
                                && OverRegion(Mid(w), outline, below, w.ThicknessM * 0.5 + SupportReachM))),
                    });
                }
            }
            return found;
        }

        // ---------------------------------------------------------------------
        // what it overhangs
        // ---------------------------------------------------------------------

        /// <summary>
        /// The floors the element seats this slab on: the top level more than a metre below, and only
        /// those within LevelReachM of it. Anything deeper - a lower-ground deck - is the level above's
        /// own work, so a slab over a single level sees nothing under its projection and is not one of these.
        /// </summary>
        private static List<StructuralLayoutValidator.FloorFootprint> FloorsBelow(double z, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors)
        {
            var below = floors
                .Where(f => f.Outline != null && f.Outline.Count >= 3 && f.TopZ < z - 1.0).ToList();
            if (below.Count == 0) return below;
            var top = below.Max(f => f.TopZ);
            // Keeps the topmost floor below and any within LevelReachM of it. With a slab at 6.0
            // and floors topping at 3.0, 2.8 and 0.0, the first two remain. The 1e-6 keeps a floor
            // exactly 0.3 m lower despite rounding.
            return below.Where(f => f.TopZ >= top - (LevelReachM + 1e-6)).ToList();
        }

        /// <summary>
        /// The parts of this slab's plan that no floor beneath holds. The loops come out of the same
        /// elementary-cell decomposition the rest of the envelope uses (PlanCells) - never an offset
        /// polygon union - and are kept only when their shoelace area is positive, which is the
        /// hole-or-island tie-break. An island in the gap is a covered light well, not a projection,
        /// and the element drops it.
        /// </summary>
        private static List<List<Vec3>> OutsideFloorsBelow(PlacedMember slab, List<StructuralLayoutValidator.FloorFootprint> below)
        {
            // Every vertex coordinate of the slab and of the floors below becomes a grid line, so
            // each of their edges falls on a cell boundary.
            var xc = slab.Outline.Select(p => p.X).Concat(below.SelectMany(f => f.Outline.Select(p => p.X))).ToList();
            var yc = slab.Outline.Select(p => p.Y).Concat(below.SelectMany(f => f.Outline.Select(p => p.Y))).ToList();
            var plan = PlanCells.Of(xc, yc, (x, y) => StructuralLayoutValidator.SlabCovers(slab, x, y)
                && !below.Any(f => StructuralLayoutValidator.PointInPolygon(new Vec3(x, y, 0), f.Outline)));
            // Only loops with positive signed area are kept, so loops wound the other way never
            // become regions.
            return plan.Loops(slab.ElevationZ).Where(l => StructuralLayoutValidator.SignedArea(l) > 0.0).ToList();
        }

        // ---------------------------------------------------------------------
        // what holds the part up
        // ---------------------------------------------------------------------

        private static bool SupportedFromBelow(List<Vec3> outline, List<StructuralLayoutValidator.FloorFootprint> below,
            double z, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<PlacedMember> columns)
        {
            // Only a column topping out within 0.30 m of this level counts. Its Start point must
            // be over the part and clear of every floor below.
            if (columns.Any(c => Math.Abs(StructuralLayoutValidator.ColumnTopZ(c) - z) <= 0.30
                && OverRegion(c.Start, outline, below, SupportReachM))) return true;
            return walls != null && walls.Any(w => StructuralLayoutValidator.WallRisesTo(w, z)
                && Enumerable.Range(0, WallSamples).Any(k => OverRegion(Along(w, (k + 0.5) / WallSamples), outline, below,
                    w.ThicknessM * 0.5 + SupportReachM)));
        }

        /// <summary>On the projection or within reach of its edge, and on no floor under it - over a
        /// support part the supporting element forms on its own slab.</summary>
        private static bool OverRegion(Vec3 p, List<Vec3> outline, List<StructuralLayoutValidator.FloorFootprint> below, double reach)
            => Near(p, outline, reach) && !below.Any(f => Near(p, f.Outline, reach));

        // ---------------------------------------------------------------------
        // what it must carry itself
        // ---------------------------------------------------------------------

        /// <summary>The plan edges whose midpoint lies on the edge of no floor below, each with whether
        /// a heavy wall stands along it at this level.</summary>
        private static List<(Vec3, Vec3, bool)> FreeEdges(List<Vec3> outline, List<StructuralLayoutValidator.FloorFootprint> below,
            double z, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            var result = new List<(Vec3, Vec3, bool)>();
            foreach (var e in Edges(outline))
            {
                var (a, b) = e;
                var mid = new Vec3((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, a.Z);
                // An edge whose midpoint lies within OnEdgeM of a floor-below edge sits on the
                // facade and is a back edge. Every other edge is free.
                if (!below.Any(f => StructuralLayoutValidator.DistanceToPolygonEdge(mid, f.Outline) <= OnEdgeM))
                    result.Add((a, b, WallStandsAlong(a, b, z, walls)));
            }
            return result;
        }

        /// <summary>
        /// Includes the closing edge from the last vertex back to the first.
        /// </summary>
        private static IEnumerable<(Vec3, Vec3)> Edges(List<Vec3> outline)
            => outline.Select((a, i) => (a, outline[(i + 1) % outline.Count]));

        /// <summary>A heavy wall standing on this edge at this level: the edge is sampled at five
        /// evenly spaced points, and a wall must lie within reach of more than half of them.</summary>
        private static bool WallStandsAlong(Vec3 a, Vec3 b, double z, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            if (walls == null) return false;
            var standing = walls.Where(w => StructuralLayoutValidator.WallStandsOn(w, z) && StructuralLayoutValidator.IsHeavyWall(w)).ToList();
            var alongEdge = Enumerable.Range(0, WallSamples).Count(k =>
            {
                // Samples sit at 0.1, 0.3, 0.5, 0.7 and 0.9 of the edge and never on its ends, so
                // a wall that only meets a corner does not count.
                var t = (k + 0.5) / WallSamples;
                var p = new Vec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0);
                return standing.Any(w => StructuralLayoutValidator.DistanceToSegment(p, w.A, w.B) <= w.ThicknessM * 0.5 + SupportReachM);
            });
            // More than half means at least three of the five samples.
            return alongEdge * 2 > WallSamples;
        }

        // ---------------------------------------------------------------------
        // the queries the emit path asks
        // ---------------------------------------------------------------------

        /// <summary>The recognised projection of this slab with a free edge, carrying no wall, that
        /// lies along the given edge at that edge's midpoint.</summary>
        public static CantileverRegion OpenEdgeOf(IEnumerable<CantileverRegion> regions, PlacedMember slab, Vec3 a, Vec3 b)
        {
            if (regions == null) return null;
            var mid = new Vec3((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, 0);
            // Only free edges without a wall qualify. Returns the first matching region, or null.
            return regions.FirstOrDefault(r => ReferenceEquals(r.Slab, slab)
                && r.FreeEdges.Any(e => !e.Item3 && StructuralLayoutValidator.DistanceToSegment(mid, e.Item1, e.Item2) <= OnEdgeM));
        }

        /// <summary>Whether a recognised projection of this slab holds the given plan point.</summary>
        public static bool Holds(IEnumerable<CantileverRegion> regions, PlacedMember slab, double x, double y)
            => regions != null && regions.Any(r => ReferenceEquals(r.Slab, slab)
                && StructuralLayoutValidator.PointInPolygon(new Vec3(x, y, 0), r.Outline));

        /// <summary>The projection at this level whose outline holds the corner or has it on its edge.</summary>
        public static CantileverRegion AtCorner(IEnumerable<CantileverRegion> regions, Vec3 corner, double z)
        {
            if (regions == null) return null;
            // The level tolerance matches FloorsBelow. Returns null when the list is null or no
            // region matches.
            return regions.FirstOrDefault(r => Math.Abs(r.Slab.ElevationZ - z) <= LevelReachM + 1e-6
                && Near(corner, r.Outline, OnEdgeM));
        }

        public static string Describe(CantileverRegion r)
        {
            // Width and height are the outline's bounding box and are independent of the depth.
            var w = r.Outline.Max(p => p.X) - r.Outline.Min(p => p.X);
            var h = r.Outline.Max(p => p.Y) - r.Outline.Min(p => p.Y);
            return $"a cantilevered part of slab {StructuralLayoutValidator.Tag(r.Slab)} ({Math.Round(w, 2)} x {Math.Round(h, 2)} m, {Math.Round(r.DepthM, 2)} m past the floor below"
                + (r.CarriesWalls ? ", with walls standing on it" : "") + ")";
        }

        // ---------------------------------------------------------------------
        // geometry
        // ---------------------------------------------------------------------

        /// <summary>Whether a point lies on a polygon or within reach of its edge.</summary>
        private static bool Near(Vec3 p, IReadOnlyList<Vec3> poly, double reach)
            => StructuralLayoutValidator.PointInPolygon(p, poly)
                || StructuralLayoutValidator.DistanceToPolygonEdge(p, poly) <= reach;

        private static Vec3 Mid(StructuralLayoutValidator.WallLine w) => Along(w, 0.5);
        /// <summary>
        /// t = 0 gives A and t = 1 gives B. Z is zero because only plan distance is tested.
        /// </summary>
        private static Vec3 Along(StructuralLayoutValidator.WallLine w, double t)
            => new Vec3(w.A.X + (w.B.X - w.A.X) * t, w.A.Y + (w.B.Y - w.A.Y) * t, 0);
    }
}
