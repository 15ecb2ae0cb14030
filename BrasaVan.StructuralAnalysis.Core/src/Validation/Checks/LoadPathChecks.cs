using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>
    /// A load has to be able to get to the foundation.  The `LoadPathGraph` records what
    /// comes down to the ground, and this checks every member against it:
    ///
    ///     slab with one carried side   two opposite edges of a slab    `slab_load_path_partial`
    ///     a chain ending on air        the member that ends it         `load_path_broken`
    ///
    /// Findings of `load_path_broken` are grouped by the member that ends the chain, so one
    /// missing support is reported once rather than once for every member above it.
    /// There is no ruling about a load's own tributary area: which direction a slab spans is
    /// the engineer's to say, and this only asks that the two opposite edges of a slab carry
    /// it somewhere.
    /// </summary>
    internal static class LoadPathChecks
    {
        /// <summary>Shortest slab edge, and largest distance from an edge, that is taken into account.</summary>
        private const double MinEdgeM = 0.5;

        /// <summary>
        /// Appends findings to v and never removes any. A null cantilevers list means no slab is
        /// exempt from the two-opposite-edges rule.
        /// </summary>
        public static void All(
            List<PlacedMember> slabs,
            List<PlacedMember> beams,
            List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<double> levels,
            IReadOnlyList<CantileverRegion> cantilevers,
            double tolM,
            List<LayoutViolation> v)
        {
            // With neither beams nor columns there is no chain to follow, so slabs go unchecked as
            // well.
            if (beams.Count == 0 && columns.Count == 0) return;

            var graph = new LoadPathGraph(beams, columns, walls, levels, tolM);
            // Beams with local support; any of these that the graph does not bring down is a
            // broken chain.
            var local = StructuralLayoutValidator.GroundedBeams(beams, columns, walls, tolM);

            // What cannot come down, keyed by what ends the chain.  Grouping by `Root` means
            // a floor losing its column costs one line saying so, not one per floor above.
            var broken = new List<(string Member, string Why)>();

            // A column that stands on something whose support never reaches the ground, and
            // a locally grounded beam the graph could not carry down.  A column with no base
            // support at all is not reported here.
            var anchored = columns.Concat(beams).ToList();
            foreach (var c in columns.Where(c => c.Start != null && c.End != null && !graph.Columns.Contains(c)))
                if (UnsupportedColumns.BaseSupport(c, anchored) != null) broken.Add((StructuralLayoutValidator.Tag(c), graph.WhyColumn(c)));
            foreach (var b in beams.Where(b => local.Contains(b) && !graph.Beams.Contains(b)))
                broken.Add((StructuralLayoutValidator.Tag(b), graph.WhyBeam(b)));

            // A load-bearing wall that is itself carried, but whose load the graph cannot
            // take down to the foundation.
            if (walls != null)
                foreach (var w in walls.Where(w => w.IsStructural && !graph.Walls.Contains(w) && StructuralLayoutValidator.WallAboveIsCarried(w, w.BaseZM, beams, walls)))
                    broken.Add(("wall (" + StructuralLayoutValidator.F(w.A.X) + ", " + StructuralLayoutValidator.F(w.A.Y) + ")–(" + StructuralLayoutValidator.F(w.B.X) + ", " + StructuralLayoutValidator.F(w.B.Y) + ")", graph.WhyWall(w)));

            // Only a slab clearly above the lowest column base is suspended; anything lower
            // bears on the ground.
            var groundZ = columns.Where(c => c.Start != null && c.End != null).Select(c => Math.Min(c.Start.Z, c.End.Z))
                                 .DefaultIfEmpty(double.NegativeInfinity).Min();
            // An outline needs at least three points to enclose an area. With no columns groundZ
            // is negative infinity, so every slab that is neither recessed nor on grade counts as
            // suspended.
            foreach (var s in slabs.Where(s => s.Outline != null && s.Outline.Count >= 3
                                              // recessed or on grade: structurally below datum regardless of declared ElevationZ.
                                              && s.RecessM <= 0 && !s.OnGrade && s.ElevationZ > groundZ + 0.35))
            {
                var grounded = GroundedEdges(s, beams, graph);
                // A slab with no carried edge and no failing beam along any edge is not reported
                // here.
                if (grounded.Count == 0)
                {
                    // No edge reaches the foundation: when a beam along one of its edges is
                    // the one that fails to come down, the slab shares that beam's chain.
                    var hanging = EdgeBeam(s, beams, local, graph);
                    if (hanging != null) broken.Add((StructuralLayoutValidator.Tag(s), graph.WhyBeam(hanging)));
                }
                // A deliberate cantilever is left alone; any other slab needs two opposite
                // edges carried.
                else if (!StructuralLayoutValidator.SlabDeclaresCantilever(s) && (cantilevers == null || !cantilevers.Any(r => r.Slab == s)) && !Opposite(grounded))
                    v.Add(LayoutViolation.Warning("slab_load_path_partial", StructuralLayoutValidator.Tag(s),
                        "Slab " + StructuralLayoutValidator.Tag(s) + " reaches the foundation only through its " +
                        string.Join(", ", grounded.Select(e => e.Side).Distinct()) +
                        " edge(s) — no two opposite edges carry it. A slab spans between supports on opposite sides: carry the opposite edge on a beam or wall that reaches the foundation, " +
                        "or make the part beyond it a deliberate cantilever."));
            }

            // Root reduces an explanation to the member that ends its chain, so every member
            // sharing that root goes into one finding.
            foreach (var g in broken.GroupBy(b => LoadPathGraph.Root(b.Why)))
            {
                // A member can be added more than once, so tags are made distinct. The first tag
                // names the finding, and at most eight are listed before an ellipsis.
                var tags = g.Select(b => b.Member).Distinct().ToList();
                v.Add(LayoutViolation.Warning("load_path_broken", tags[0],
                    "The load of " + tags.Count + " member(s) never reaches the foundation — " + string.Join(", ", tags.Take(8)) + (tags.Count > 8 ? ", …" : "") +
                    " — because the chain under them ends at " + g.Key + ". For example: " + g.First().Why +
                    ". Every load needs a complete path: slab → beam/wall → column/wall → foundation; give that member a column, a load-bearing wall or a beam that reaches one."));
            }
        }

        /// <summary>
        /// A grounded beam the graph could not carry down, lying at the slab's level near the
        /// middle of one of its edges — the beam that edge hangs on.
        /// </summary>
        private static PlacedMember EdgeBeam(PlacedMember s, List<PlacedMember> beams, HashSet<PlacedMember> local, LoadPathGraph graph)
        {
            // prev starts at the last vertex so the closing edge is visited too: a four-point
            // outline gives edges 3→0, 0→1, 1→2 and 2→3.
            for (int i = 0, prev = s.Outline.Count - 1; i < s.Outline.Count; prev = i++)
            {
                var mid = new Vec3((s.Outline[prev].X + s.Outline[i].X) * 0.5, (s.Outline[prev].Y + s.Outline[i].Y) * 0.5, s.ElevationZ);
                // The beam must lie within 0.3 of the slab's level and within MinEdgeM of the
                // edge's midpoint. The first edge, in outline order, that has such a beam decides
                // the result.
                var b = beams.FirstOrDefault(b => local.Contains(b) && !graph.Beams.Contains(b)
                    && Math.Abs(b.Start.Z - s.ElevationZ) <= 0.3 && StructuralLayoutValidator.DistanceToSegment(mid, b.Start, b.End) <= MinEdgeM);
                if (b != null) return b;
            }
            return null;
        }

        /// <summary>The sides of <paramref name="s"/> a carried edge comes down along.</summary>
        private static List<(Vec3 A, Vec3 B, string Side)> GroundedEdges(PlacedMember s, List<PlacedMember> beams, LoadPathGraph graph)
        {
            var edges = new List<(Vec3 A, Vec3 B, string Side)>();
            for (int i = 0, prev = s.Outline.Count - 1; i < s.Outline.Count; prev = i++)
            {
                var a = s.Outline[prev];
                var b = s.Outline[i];
                if (StructuralLayoutValidator.Dist2(a, b) < MinEdgeM) continue;
                // Only beams the graph carries down count as support for an edge.
                if (!StructuralLayoutValidator.SlabEdgeCarried(s, a, b, beams, graph.Walls, graph.Beams.Contains)) continue;
                edges.Add((A: a, B: b, Side: Side(s, a, b)));
            }
            return edges;
        }

        /// <summary>
        /// The compass side each way of the edge's normal lies — the side whose outward
        /// direction does not lead back into the slab's own outline.  A slanted edge has
        /// no cardinal side and is named as such, never forced onto one.
        /// </summary>
        private static string Side(PlacedMember s, Vec3 a, Vec3 b)
        {
            var ex = b.X - a.X;
            var ey = b.Y - a.Y;
            var len = Math.Sqrt(ex * ex + ey * ey);
            // An edge is axis-aligned only when one of its components is within 0.001. Otherwise
            // it is slanted.
            if (Math.Abs(ex) > 0.001 && Math.Abs(ey) > 0.001) return "slanted";

            // This is the right-hand normal of a→b. For a=(0,0) and b=(4,0) it is (0,-1), and the
            // probe at (2,-0.2) lies outside a slab above y=0, so that edge is "south". When the
            // probe lands inside the outline, the normal is flipped.
            var nx = ey / len;
            var ny = -ex / len;
            if (StructuralLayoutValidator.PointInPolygon(new Vec3((a.X + b.X) * 0.5 + nx * 0.2, (a.Y + b.Y) * 0.5 + ny * 0.2, 0), s.Outline))
            {
                nx = -nx;
                ny = -ny;
            }
            // +Y reads as north and +X as east.
            return Math.Abs(ny) > 0.5 ? (ny > 0 ? "north" : "south") : (nx > 0 ? "east" : "west");
        }

        /// <summary>Two opposite sides of the outline are grounded — either pair reads as a span, as does any slanted edge.</summary>
        private static bool Opposite(List<(Vec3 A, Vec3 B, string Side)> edges)
        {
            // One carried slanted edge is enough on its own, whatever other sides are carried.
            var sides = new HashSet<string>(edges.Select(e => e.Side));
            return sides.Contains("north") && sides.Contains("south")
                || sides.Contains("east") && sides.Contains("west")
                || sides.Contains("slanted");
        }
    }
}
