using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    // Beam rule 3, for cantilever regions. From each column on a region's back line a
    // cantilever beam runs out to the nearest free edge ahead. A beam is placed along each
    // back edge. Where a wall stands on a free edge parallel to the back line, an edge beam
    // is laid under it across the cantilever beams.
    //
    // Only Action lines are emitted.
    internal static class CantileverFraming
    {
        private const double BackLineReachM = 0.5;
        private const double LevelReachM = 0.3;
        private const double MinRunM = 0.3;

        public static void Apply(RuleContext ctx, List<BeamRulesResolver.Action> log)
        {
            if (ctx.Cantilevers == null)
                return;
            // Regions whose slab is locked are left untouched.
            foreach (var region in ctx.Cantilevers.Where(r => !ctx.Locked(r.Slab)))
            {
                double z = region.Slab.ElevationZ;
                // When false, no cantilever beams or edge beams under walls are made, but
                // back-line beams still are.
                bool beams = region.CarriesWalls || region.NeedsCantileverBeams;
                // Only columns whose top is within 0.3 m of the slab level count.
                var columns = ctx.Columns.Where(c => Math.Abs(StructuralLayoutValidator.ColumnTopZ(c) - z) <= LevelReachM).ToList();
                var outs = new List<BeamRulesResolver.Action>();
                // A column near two back edges, as at a corner, is tested against each edge and
                // can get one cantilever beam out from each.
                foreach (var (a, b) in region.BackEdges)
                foreach (var col in columns)
                {
                    if (beams && StructuralLayoutValidator.DistanceToSegment(col.Start, a, b) <= BackLineReachM)
                    {
                        var beamOut = BeamOut(ctx, region, col, a, b, z);
                        if (beamOut != null)
                            outs.Add(beamOut);
                    }
                }

                // A region that carries no wall and got only one cantilever beam keeps none:
                // one beam alone frames none of its edges, so the slab carries the part as a
                // cantilever.
                PlacedMember lone = null;
                // outs[0] has already been added to ctx.Members, so keeping none means removing it
                // by tag. If no member has that tag, the action is logged as added.
                if (outs.Count == 1 && !region.CarriesWalls)
                    lone = ctx.Members.FirstOrDefault(m => m.Tag == outs[0].Member);
                if (lone != null)
                {
                    ctx.Members.Remove(lone);
                    log.Add(new BeamRulesResolver.Action
                    {
                        Rule = "3 cantilevers",
                        Member = lone.Tag,
                        What = "not kept: only one column stands on the back line of " + CantileverRegions.Describe(region)
                            + ", and one cantilever beam alone frames none of its edges — the slab carries the part as a cantilever"
                    });
                }
                else
                    log.AddRange(outs);
                // A beam along each edge of the back line, support to support.
                foreach (var (a, b) in region.BackEdges)
                {
                    var edgeBeam = BeamOnBackLine(ctx, region, a, b, z);
                    if (edgeBeam != null)
                        log.Add(edgeBeam);
                }
                // An edge beam under each wall on a free edge parallel to the back line.
                foreach (var (a, b, hasWall) in region.FreeEdges.Where(e => beams && e.Item3 && CantileverFraming.ParallelToBack(region, e.Item1, e.Item2)))
                {
                    var tie = BeamAlongTips(ctx, region, a, b, z);
                    if (tie != null)
                        log.Add(tie);
                }
            }
        }

        // Whether the segment a–b runs parallel to any edge of the back line.
        private static bool ParallelToBack(CantileverRegion region, Vec3 a, Vec3 b) =>
            region.BackEdges.Any(e => Math.Abs((e.Item2.X - e.Item1.X) * (b.Y - a.Y) - (e.Item2.Y - e.Item1.Y) * (b.X - a.X)) < 1e-6);

        // An edge beam under the wall on a free edge: the edge, set off by an eighth of a metre,
        // is cut by the cantilever beams at this level, and the beam runs from the first crossing
        // to the last. None where fewer than two cantilever beams cross it.
        private static BeamRulesResolver.Action BeamAlongTips(RuleContext ctx, CantileverRegion region, Vec3 a, Vec3 b, double z)
        {
            double len = StructuralLayoutValidator.Dist2(a, b);
            if (len < 1e-6)
                return null;
            double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
            double setOut = 0.125;
            // Set off to the left of a→b by 0.125 m: for a=(0,0), b=(2,0), p0=(0,0.125).
            Vec3 p0 = new Vec3(a.X - uy * setOut, a.Y + ux * setOut, z);
            Vec3 p1 = new Vec3(b.X - uy * setOut, b.Y + ux * setOut, z);
            // Any cantilever beam within 0.05 m of this level counts, whichever region it was
            // added for.
            var candidates = ctx.Beams
                .Where(o => Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= 0.05 && StructuralLayoutValidator.IsCantileverBeam(o))
                .Select(o => CantileverFraming.Crossing(p0, p1, o)).OfType<double>().OrderBy(s => s).ToList();
            // One crossing gives no run between beams.
            if (candidates.Count < 2)
                return null;
            double s0 = candidates[0], s1 = candidates[candidates.Count - 1];
            // p0–p1 is the edge shifted, so it has length len and s·len is metres from p0: len=4
            // and s=0.25 put the point 1 m along.
            Vec3 from = new Vec3(p0.X + ux * s0 * len, p0.Y + uy * s0 * len, z);
            Vec3 to = new Vec3(p0.X + ux * s1 * len, p0.Y + uy * s1 * len, z);
            // Runs under 0.3 m are dropped.
            if (StructuralLayoutValidator.Dist2(from, to) < CantileverFraming.MinRunM || !BeamPlacement.PathClear(ctx, from, to, z, CantileverFraming.BackLineReachM))
                return null;
            var added = BeamPlacement.AddBeam(ctx, from, to, ctx.NextTag("EB", region.Slab),
                "edge beam on cantilever beams out from the columns on the back line: it carries the wall on the free edge of "
                    + CantileverRegions.Describe(region) + " (beam rule 3, added automatically)");
            return new BeamRulesResolver.Action
            {
                Rule = "3 cantilevers",
                Member = added.Tag,
                What = $"added under the wall on the free edge of {CantileverRegions.Describe(region)}, "
                    + $"{BeamRulesCommon.R(StructuralLayoutValidator.Dist2(from, to))} m across {candidates.Count} cantilever beams"
            };
        }

        // The crossing of segment p0–p1 with beam o, as a parameter in [0,1] along it (from p0), if
        // the two cross.
        private static double? Crossing(Vec3 p0, Vec3 p1, PlacedMember o)
        {
            double rx = p1.X - p0.X, ry = p1.Y - p0.Y, dx = o.End.X - o.Start.X, dy = o.End.Y - o.Start.Y;
            double det = rx * dy - ry * dx;
            // Parallel or collinear beams never count as crossings.
            if (Math.Abs(det) < 1e-9)
                return null;
            double ox = o.Start.X - p0.X, oy = o.Start.Y - p0.Y;
            double t = (ox * dy - oy * dx) / det, u = (ox * ry - oy * rx) / det;
            // The 1e-6 slack keeps a beam that ends exactly on the line, so t may fall just
            // outside [0,1].
            return t >= -1e-6 && t <= 1 + 1e-6 && u >= -1e-6 && u <= 1 + 1e-6 ? (double?)t : null;
        }

        private static BeamRulesResolver.Action BeamOnBackLine(RuleContext ctx, CantileverRegion region, Vec3 a, Vec3 b, double z)
        {
            double len = StructuralLayoutValidator.Dist2(a, b);
            // A back-line beam is placed only along edges that run along X or Y within 1 mm.
            bool horiz = Math.Abs(b.Y - a.Y) < 0.001;
            bool vert = Math.Abs(b.X - a.X) < 0.001;
            // Edges shorter than 0.3 m get no beam.
            if (len < CantileverFraming.MinRunM || (!horiz && !vert))
                return null;
            double nx = (b.X - a.X) / len, ny = (b.Y - a.Y) / len;
            double setOut = 0.125;
            // Set off to the right of a→b, opposite to the direction BeamOut takes from the same
            // edge: for a=(0,0), b=(4,0), from=(0,−0.125) while cantilever beams run +Y.
            Vec3 from = new Vec3(a.X + ny * setOut, a.Y - nx * setOut, z);
            Vec3 to = new Vec3(b.X + ny * setOut, b.Y - nx * setOut, z);
            if (!BeamPlacement.TryBeamAlongEdge(ctx, horiz, horiz ? from.Y : from.X, from, to, z,
                ctx.NextTag("BL", region.Slab), "beam along the back line of " + CantileverRegions.Describe(region)
                    + ": the cantilever is carried from it, support to support (beam rule 3, added automatically)",
                out var added, out string how, CantileverFraming.BackLineReachM))
                return null;
            return new BeamRulesResolver.Action
            {
                Rule = "3 cantilevers",
                Member = added.Tag,
                What = "added along the back line of " + CantileverRegions.Describe(region) + ", " + how
            };
        }

        // Beam rule 3: a cantilever beam out from a column on the back line, across the back edge
        // to the nearest free edge ahead. None where that edge lies more than 3 m away, where it
        // carries no wall and the region needs no cantilever beams, or where the path is not clear.
        private static BeamRulesResolver.Action BeamOut(RuleContext ctx, CantileverRegion region, PlacedMember column, Vec3 a, Vec3 b, double z)
        {
            double len = StructuralLayoutValidator.Dist2(a, b);
            if (len < 1e-6)
                return null;
            // The left normal of a→b, so the beam's side depends on the edge's direction: a=(0,0),
            // b=(4,0) gives (0,1), and the beam heads +Y.
            double nx = -(b.Y - a.Y) / len, ny = (b.X - a.X) / len; // outward, across the back edge
            Vec3 from = new Vec3(column.Start.X, column.Start.Y, z);
            var freeEdge = FreeEdgeAhead(region, from, nx, ny);
            // The && binds tighter than ||: an edge without a wall is still used when the region
            // needs cantilever beams.
            if (freeEdge == null || freeEdge.Value.reach > 3.0 || !freeEdge.Value.hasWall && !region.NeedsCantileverBeams)
                return null;
            var to = new Vec3(from.X + nx * freeEdge.Value.reach, from.Y + ny * freeEdge.Value.reach, z);
            // Clearance here is checked with 0.75 rather than the 0.5 used for the back line and
            // edge beams.
            if (!BeamPlacement.PathClear(ctx, from, to, z, 0.75))
                return null;
            var added = BeamPlacement.AddBeam(ctx, from, to, ctx.NextTag("CB", column),
                "cantilever beam from column " + StructuralLayoutValidator.Tag(column) + " out to the free edge of "
                    + CantileverRegions.Describe(region) + ": it carries "
                    + (freeEdge.Value.hasWall ? "the wall standing on that edge and the beam under it" : "that edge")
                    + " (beam rule 3, added automatically)");
            return new BeamRulesResolver.Action
            {
                Rule = "3 cantilevers",
                Member = added.Tag,
                What = $"added from column {StructuralLayoutValidator.Tag(column)} out {BeamRulesCommon.R(freeEdge.Value.reach)} m to the free edge of {CantileverRegions.Describe(region)}, "
                    + "carrying " + (freeEdge.Value.hasWall ? "the wall on that edge" : "that edge") + " as a cantilever"
            };
        }

        // The nearest free edge ahead of the column, along (nx, ny): its distance and whether
        // a wall runs along it.
        private static (double reach, bool hasWall)? FreeEdgeAhead(CantileverRegion region, Vec3 from, double nx, double ny)
        {
            (double, bool)? best = null;
            foreach (var (a, b, wall) in region.FreeEdges)
            {
                double rx = b.X - a.X, ry = b.Y - a.Y;
                double det = nx * ry - ny * rx;
                if (Math.Abs(det) < 1e-9)
                    continue;
                double ox = a.X - from.X, oy = a.Y - from.Y;
                // (nx, ny) is a unit vector, so t is in metres.
                double t = (ox * ry - oy * rx) / det;               // distance along the direction
                double u = (ox * ny - oy * nx) / det;               // position along the edge, 0..1
                // Edges behind the column, or nearer than 0.3 m (such as an edge the column stands
                // on), are skipped, as are lines that meet the edge beyond its ends.
                if (u < -1e-6 || u > 1 + 1e-6 || t < 0.3)
                    continue;
                if (best == null || t < best.Value.Item1)
                    best = (t, wall);
            }
            return best;
        }
    }
}
