using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>
    /// Beam rule 4: beams around the openings cut in slabs, around stair openings, and along the
    /// unsupported edges of slabs.
    /// </summary>
    internal static class EdgeFraming
    {
        /// <summary>
        /// Two rounds over the opening edges, with the inner-corner framing run between them.
        /// </summary>
        const int OpeningRounds = 2;

        /// <summary>
        /// Stair edges whose lines differ by up to 0.375 m are grouped onto one side.
        /// </summary>
        const double StairEdgeStepM = 0.375;
        const double HalfBeamM = 0.125;
        /// <summary>
        /// Used as the point-matching tolerance, the level tolerance and the side-probe distance.
        /// </summary>
        const double SideProbeM = 0.05;

        /// <summary>Frames the openings (apertures) cut in slabs.</summary>
        public static void Openings(RuleContext ctx, List<BeamRulesResolver.Action> log)
        {
            for (var pass = 0; pass < OpeningRounds; pass++)
            {
                // The corner round runs before the second edge round, so it sees the beams the first
                // round added.
                if (pass == 1) InnerCorners(ctx, log);
                // Recomputed on every round so that the second round skips edges framed by the
                // first round or by the corner pass.
                var edges = StructuralLayoutValidator.UnframedOpeningEdges(
                    ctx.Slabs.Where(x => !ctx.Locked(x)), ctx.Beams, ctx.Walls, ctx.Columns, ctx.WholeOpeningEdges);
                foreach (var (s, a, b, hole) in edges)
                {
                    // Edges a beam or wall already carries are left as they are.
                    if (ctx.WholeOpeningEdges ? StructuralLayoutValidator.OpeningEdgeCarried(s, a, b, ctx.Beams, ctx.Walls) : StructuralLayoutValidator.SlabEdgeCarried(s, a, b, ctx.Beams, ctx.Walls)) continue;
                    // Failures are logged only on the second round, because an edge that cannot be
                    // framed on the first round may be framed once the corner beams exist.
                    FrameOpeningEdge(ctx, s, a, b, hole, pass == 1, log);
                }
            }
        }

        /// <summary>
        /// Frames one opening edge with a beam half a beam width off the edge, on the slab side of the
        /// edge (a sheared edge gets a beam on its shifted line). An edge that cannot be
        /// framed is logged on the last round only.
        /// </summary>
        static void FrameOpeningEdge(RuleContext ctx, PlacedMember s, Vec3 a, Vec3 b, List<Vec3> hole, bool lastRound, List<BeamRulesResolver.Action> log)
        {
            var horizontal = Math.Abs(b.Y - a.Y) < 0.001; // the edge runs along X
            // Despite its name, this is true only for a sheared edge, one that runs along neither
            // X nor Y; edges along Y fall to the else branch with horizontal false.
            var vertical = !horizontal && Math.Abs(b.X - a.X) >= 0.001;
            var recessed = RecessedAreas.IsRecessHole(s, hole, ctx.Slabs);
            var tag = ctx.NextTag("OB", s);
            var purpose = recessed
                ? $"beam at the step of the recessed panel in slab {StructuralLayoutValidator.Tag(s)} — the slab changes level here and the panel is cast against this beam's face (added automatically)"
                : $"frames the opening in slab {StructuralLayoutValidator.Tag(s)} — beam rule 4: beams around every opening (added automatically)";
            bool radial;
            PlacedMember member;
            string detail;
            if (vertical)
            {
                // The shifted line is the one whose points fall outside the opening, which is the
                // slab side.
                var (shifted, far) = BeamPlacement.Shifted(a, b, HalfBeamM, s.ElevationZ,
                    (x, y) => !StructuralLayoutValidator.PointInPolygon(new Vec3(x, y, 0), hole));
                radial = BeamPlacement.TryBeamAlongLine(ctx, shifted, far, s.ElevationZ, tag, purpose,
                    out member, out detail, 0.75, primaryFirst: true);
            }
            else
            {
                // Pushes the beam onto the slab side of the edge, found by probing just off the
                // edge's midpoint. For example, with the opening below an edge at y = 8, sign = +1
                // and line = 8.125.
                var sign = SlabSide(hole, a, b, horizontal);
                var line = (horizontal ? a.Y : a.X) + sign * HalfBeamM;
                radial = BeamPlacement.TryBeamAlongEdge(ctx, horizontal, line, a, b, s.ElevationZ,
                    tag, purpose, out member, out detail, 0.75, primaryFirst: true);
            }
            if (radial) log.Add(new BeamRulesResolver.Action
            {
                Rule = "4 openings", Member = member.Tag,
                What = recessed
                    ? $"added at the step of the recessed panel in slab {StructuralLayoutValidator.Tag(s)}, {detail}"
                    : $"added along the opening edge in slab {StructuralLayoutValidator.Tag(s)}, {detail}",
            });
            else if (lastRound) log.Add(new BeamRulesResolver.Action
            {
                Rule = "4 openings", Member = StructuralLayoutValidator.Tag(s),
                What = $"opening edge ({BeamRulesCommon.R(a.X)}, {BeamRulesCommon.R(a.Y)})–({BeamRulesCommon.R(b.X)}, {BeamRulesCommon.R(b.Y)}) left unframed: no column or beam within {BeamRulesCommon.R(6)} m of its ends to carry a beam",
            });
        }

        /// <summary>
        /// Frames the inner corners of slab openings. First, every axis-aligned side of an inner corner
        /// that is at least 1 m long and not yet on a beam gets a cantilever from a nearby column and the
        /// strips it carries (<see cref="FrameCornerOnEdges"/>). Then every unframed axis-aligned opening
        /// edge that ends at an inner corner gets a beam from the corner column, parallel to the edge, to
        /// the support past its far end.
        /// </summary>
        static void InnerCorners(RuleContext ctx, List<BeamRulesResolver.Action> log)
        {
            // Copied to lists before looping, since members are added and removed inside the loop.
            foreach (var s in ctx.Slabs.Where(x => !ctx.Locked(x) && x.Holes != null && x.Holes.Count > 0).ToList())
            {
                // Holes with fewer than four vertices are skipped.
                foreach (var hole in s.Holes.Where(h => h != null && h.Count >= 4).ToList())
                {
                    foreach (var p in StructuralLayoutValidator.OpeningInnerCorners(hole))
                    {
                        foreach (var far in new[] { p.H, p.W })
                        {
                            var alongX = Math.Abs(far.Y - p.Corner.Y) < 0.001;
                            // && binds tighter than ||, so this reads "(along neither axis) or
                            // shorter than 1 m".
                            if (!alongX && Math.Abs(far.X - p.Corner.X) >= 0.001 || StructuralLayoutValidator.Dist2(p.Corner, far) < 1)
                                continue; // diagonal or short side
                            if (OnBeam(ctx, s, p.Corner, far))
                                continue; // the side already runs on a beam
                            var column = CornerColumn(ctx, s, p, alongX ? p.Corner.Y : p.Corner.X, alongX);
                            if (column == null) continue;
                            // The result is ignored, since a corner that cannot be framed this way
                            // is left to the edge pass below.
                            FrameCornerOnEdges(ctx, s, hole, p, far, column, log);
                        }
                    }
                }
            }

            // Opening edges still unframed that end at an inner corner: a beam from the corner column,
            // parallel to the edge, out to the support past the edge's far end.
            foreach (var (s, a, b, hole) in StructuralLayoutValidator.UnframedOpeningEdges(
                ctx.Slabs.Where(x => !ctx.Locked(x)), ctx.Beams, ctx.Walls, ctx.Columns, false))
            {
                // Sheared edges are skipped; only edges along X or Y are framed here.
                var horizontal = Math.Abs(b.Y - a.Y) < 0.001; // the edge runs along X
                var alongX = horizontal;
                if (!horizontal && Math.Abs(b.X - a.X) >= 0.001) continue; // sheared edge
                var edge = horizontal ? a.Y : a.X;
                foreach (var k in StructuralLayoutValidator.OpeningInnerCorners(hole).Where(c =>
                    StructuralLayoutValidator.Dist2(c.Corner, a) <= SideProbeM || StructuralLayoutValidator.Dist2(c.Corner, b) <= SideProbeM))
                {
                    var column = CornerColumn(ctx, s, k, edge, alongX);
                    if (column == null) continue;
                    // Despite its name, this is the edge's end away from the inner corner; the
                    // beam spans from the column to it.
                    var near = StructuralLayoutValidator.Dist2(k.Corner, a) <= SideProbeM ? b : a;
                    // The beam runs on the column's own line, not the edge's, so it sits between
                    // 0.125 m and 1 m back from the edge, as CornerColumn requires.
                    var colE = alongX ? column.Start.Y : column.Start.X;
                    var colA = alongX ? column.Start.X : column.Start.Y;
                    var nearA = alongX ? near.X : near.Y;
                    if (!BeamPlacement.TryBeamAlong(ctx, alongX, colE, Math.Min(colA, nearA), Math.Max(colA, nearA), s.ElevationZ,
                        ctx.NextTag("OB", s),
                        $"frames the corner of slab {StructuralLayoutValidator.Tag(s)}'s opening where it turns: runs from column {StructuralLayoutValidator.Tag(column)} parallel to the opening edge, {BeamRulesCommon.R(Math.Abs(colE - edge))} m back from it, to the support past its far end — the slab between them is a short cantilever (beam rule 4, added automatically)",
                        out var member, out var detail, primaryFirst: false)) continue;
                    log.Add(new BeamRulesResolver.Action { Rule = "4 openings", Member = member.Tag, What = $"added beside the opening edge in slab {StructuralLayoutValidator.Tag(s)} where the opening turns a corner, {detail}" });
                    // One beam per edge, even when both of its ends are inner corners.
                    break;
                }
            }
        }

        /// <summary>
        /// Frames an inner corner of an opening whose two sides form a pure L:
        /// <list type="bullet">
        /// <item>a CANTILEVER from the column on the short side's line out to the long side's line
        /// (between half a beam and 1.5 m long, on a clear path);</item>
        /// <item>a STRIP along the long side's line from the long side's far end to the cantilever's tip,
        /// replacing the column ties that ran beside it — if the strip cannot be built, the cantilever is
        /// removed and the ties are put back;</item>
        /// <item>a beam from the column along the opening side opposite the long side, when the column
        /// stands on that side's line and the side is not already on a beam.</item></list>
        /// Returns false when nothing was built.
        /// </summary>
        static bool FrameCornerOnEdges(RuleContext ctx, PlacedMember s, List<Vec3> hole,
            (Vec3 Corner, Vec3 H, Vec3 W) k, Vec3 far, PlacedMember column, List<BeamRulesResolver.Action> log)
        {
            var z = s.ElevationZ;
            var near = StructuralLayoutValidator.Dist2(k.H, far) < SideProbeM ? k.W : k.H; // the other side's end point
            var longAlongX = Math.Abs(far.Y - k.Corner.Y) < 0.001;
            var shortAlongX = Math.Abs(near.Y - k.Corner.Y) < 0.001;
            // An L needs one side along X and one along Y. Two sides along the same axis, or a
            // diagonal side (false for both), stop here.
            if (longAlongX == shortAlongX) return false; // not a pure L

            // The lines half a beam off each side, on the slab's side; the cantilever runs along the
            // short side's line from the column out to the long side's line.
            var longLine = (longAlongX ? k.Corner.Y : k.Corner.X) + SlabSide(hole, k.Corner, far, longAlongX) * HalfBeamM;
            var shortLine = (shortAlongX ? k.Corner.Y : k.Corner.X) + SlabSide(hole, k.Corner, near, shortAlongX) * HalfBeamM;
            var reach = shortAlongX ? column.Start.Y : column.Start.X;
            var backEdge = shortAlongX ? column.Start.X : column.Start.Y;
            // The column counts as on the short side's line when its centre is within its own half
            // extent across that line.
            if (Math.Abs(reach - shortLine) > StructuralLayoutValidator.ColumnHalfExtent(column, shortAlongX ? 0 : 1, shortAlongX ? 1 : 0)) return false; // column not on the short side's line
            var cantEnd = shortAlongX ? new Vec3(backEdge, shortLine, z) : new Vec3(shortLine, backEdge, z);
            var cantFar = shortAlongX ? new Vec3(longLine, shortLine, z) : new Vec3(shortLine, longLine, z);
            var cantLen = StructuralLayoutValidator.Dist2(cantEnd, cantFar);
            // The cantilever must be between 0.125 m and 1.5 m long; shorter means the column
            // already reaches the long side's line.
            if (cantLen > 1.5 || cantLen < HalfBeamM) return false; // cantilever too long, or the line is already met
            if (!BeamPlacement.PathClear(ctx, cantEnd, cantFar, z, 0.75)) return false; // something already runs along that line

            // The strip on the long side's line: from the long side's far end to the cantilever's tip.
            var cantRow = longAlongX ? far.X : far.Y;
            var cantTip = longAlongX ? cantFar.X : cantFar.Y;
            var spanLo = Math.Min(cantRow, cantTip);
            var spanHi = Math.Max(cantRow, cantTip);
            // Column ties from this column that run beside the strip on its line are replaced by it.
            var existing = ctx.Beams.Where(b => b.Reason != null && b.Reason.StartsWith("frame action: column", StringComparison.Ordinal)
                && Math.Abs(StructuralLayoutValidator.BeamZ(b) - z) <= SideProbeM
                && StructuralLayoutValidator.TryAxis(b, out var ex, out var eExtra, out var eLo, out var eHi) && ex == longAlongX
                && Math.Abs(eExtra - longLine) <= 0.75 && Math.Min(spanHi, eHi) - Math.Max(spanLo, eLo) > 0
                && (StructuralLayoutValidator.ColumnCarriesBeamEnd(column, b.Start, SideProbeM) || StructuralLayoutValidator.ColumnCarriesBeamEnd(column, b.End, SideProbeM))).ToList();
            // The matching ties are taken out before the cantilever and strip are placed; they are
            // logged as removed only once the strip succeeds.
            foreach (var x in existing) ctx.Members.Remove(x);
            var cantMember = BeamPlacement.AddBeam(ctx, cantEnd, cantFar, ctx.NextTag("OB", column), $"cantilever beam from column {StructuralLayoutValidator.Tag(column)} along the short edge of slab {StructuralLayoutValidator.Tag(s)}'s opening where it turns a corner: its tip carries the beam " +
                $"on the long edge, {BeamRulesCommon.R(cantLen)} m out (beam rule 4, added automatically)");
            if (!BeamPlacement.TryBeamAlong(ctx, longAlongX, longLine, spanLo, spanHi, z, ctx.NextTag("OB", s),
                $"frames the edge of slab {StructuralLayoutValidator.Tag(s)}'s opening where it turns a corner, its face on the edge, from the support past its far end to the tip of the cantilever from column {StructuralLayoutValidator.Tag(column)} (beam rule 4, added automatically)",
                out var stripMember, out var stripDetail, primaryFirst: false))
            {
                // Rollback: the cantilever is removed and the ties restored, so a failed strip
                // leaves the member set as it was, though the restored ties now sit at the end of
                // the list.
                ctx.Members.Remove(cantMember);
                ctx.Members.AddRange(existing); // put back the ties removed above
                return false;
            }
            foreach (var x in existing) log.Add(new BeamRulesResolver.Action { Rule = "4 openings", Member = StructuralLayoutValidator.Tag(x), What = $"removed: column {StructuralLayoutValidator.Tag(column)} is now framed both ways by the beams on the opening's edges, and this tie ran beside the edge beam" });
            log.Add(new BeamRulesResolver.Action { Rule = "4 openings", Member = cantMember.Tag, What = $"cantilever added from column {StructuralLayoutValidator.Tag(column)} along the short edge of slab {StructuralLayoutValidator.Tag(s)}'s opening where it turns a corner ({BeamRulesCommon.R(cantLen)} m)" });
            log.Add(new BeamRulesResolver.Action { Rule = "4 openings", Member = stripMember.Tag, What = $"added on the edge of slab {StructuralLayoutValidator.Tag(s)}'s opening where it turns a corner, {stripDetail}" });

            // The opening side through the short side's end point, parallel to the long side: a beam
            // from the column to that side's far corner when the column stands on its line.
            var di = hole.FindIndex(p => StructuralLayoutValidator.Dist2(p, near) < SideProbeM);
            // From here on nothing undoes the cantilever and strip, so every early exit still
            // returns true.
            if (di < 0) return true;
            var dJ = hole[(di + 1) % hole.Count];
            // The neighbour of the short side's end that is not the inner corner itself.
            var dFar = StructuralLayoutValidator.Dist2(dJ, k.Corner) < SideProbeM ? hole[(di + hole.Count - 1) % hole.Count] : dJ;
            // Continues only when this side runs along the same axis as the long side.
            if (Math.Abs(dFar.Y - near.Y) < 0.001 != longAlongX) return true; // not parallel to the long side
            if (OnBeam(ctx, s, near, dFar)) return true;
            var farLine = (longAlongX ? near.Y : near.X) + SlabSide(hole, near, dFar, longAlongX) * HalfBeamM;
            var jamb = longAlongX ? column.Start.Y : column.Start.X;
            var jambA = longAlongX ? column.Start.X : column.Start.Y;
            if (Math.Abs(jamb - farLine) > StructuralLayoutValidator.ColumnHalfExtent(column, longAlongX ? 0 : 1, longAlongX ? 1 : 0)) return true; // the column is not on this side's line
            var dFarA = longAlongX ? dFar.X : dFar.Y;
            if (BeamPlacement.TryBeamAlong(ctx, longAlongX, farLine, Math.Min(jambA, dFarA), Math.Max(jambA, dFarA), z, ctx.NextTag("OB", s),
                $"frames the edge of slab {StructuralLayoutValidator.Tag(s)}'s opening from column {StructuralLayoutValidator.Tag(column)} at the corner, its face on the edge (beam rule 4, added automatically)",
                out var farMember, out var farDetail, primaryFirst: false))
                log.Add(new BeamRulesResolver.Action { Rule = "4 openings", Member = farMember.Tag, What = $"added on the edge of slab {StructuralLayoutValidator.Tag(s)}'s opening from the corner column, {farDetail}" });
            // True even when this last beam could not be placed; false only when no cantilever and
            // strip were built.
            return true;
        }

        /// <summary>-1 when a small step in +Y (or +X) from the side's midpoint lands in the opening, +1 otherwise.</summary>
        static double SlabSide(List<Vec3> hole, Vec3 a, Vec3 b, bool alongX)
        {
            var mx = (a.X + b.X) * 0.5;
            var my = (a.Y + b.Y) * 0.5;
            // The probe steps 0.05 m off the midpoint, so it tests the area next to the middle of
            // the side rather than near the corners.
            var probe = alongX ? new Vec3(mx, my + SideProbeM, a.Z) : new Vec3(mx + SideProbeM, my, a.Z);
            return StructuralLayoutValidator.PointInPolygon(probe, hole) ? -1 : 1;
        }

        /// <summary>Whether the opening edge between these ends is already on a beam.</summary>
        static bool OnBeam(RuleContext ctx, PlacedMember s, Vec3 a, Vec3 b) =>
            OpeningFraming.Verify(s, ctx.Slabs, ctx.Beams, ctx.Walls).Any(e => e.Status == "on_beam"
                && ((StructuralLayoutValidator.Dist2(e.A, a) < SideProbeM && StructuralLayoutValidator.Dist2(e.B, b) < SideProbeM)
                    || (StructuralLayoutValidator.Dist2(e.A, b) < SideProbeM && StructuralLayoutValidator.Dist2(e.B, a) < SideProbeM)));

        /// <summary>
        /// The column nearest the corner, within 2 m of it, whose top is at the slab's level, that stands
        /// on the slab's side of the corner and more than half a beam but at most 1 m off the edge line.
        /// </summary>
        static PlacedMember? CornerColumn(RuleContext ctx, PlacedMember s, (Vec3 Corner, Vec3 H, Vec3 W) k, double edge, bool alongX) =>
            ctx.Columns
                .Where(c =>
                {
                    // Written as a negated <= so that a NaN level or distance rejects the column
                    // rather than passing it.
                    if (c.Start == null || !(Math.Abs(StructuralLayoutValidator.ColumnTopZ(c) - s.ElevationZ) <= SideProbeM)
                        || !(StructuralLayoutValidator.Dist2(c.Start, k.Corner) <= 2)
                        || !StructuralLayoutValidator.OnSlabSideOfCorner(c.Start, k))
                        return false;
                    // The column must be more than half a beam and at most 1 m from the edge line,
                    // measured across it.
                    var d = Math.Abs((alongX ? c.Start.Y : c.Start.X) - edge);
                    return d > HalfBeamM && d <= 1;
                })
                .OrderBy(c => StructuralLayoutValidator.Dist2(c.Start, k.Corner))
                .FirstOrDefault();

        /// <summary>
        /// Frames the stair openings: every edge of a stair's opening region that has slab beyond it and
        /// is not already carried by a wall or beam is grouped with the edges on the same side, and each
        /// group gets one beam.
        /// </summary>
        public static void StairOpenings(RuleContext ctx, List<BeamRulesResolver.Action> log)
        {
            if (ctx.Voids == null) return;
            foreach (var vd in ctx.Voids)
            {
                if (vd.Stair == null) continue;
                var slabs = StructuralLayoutValidator.SlabsAtStairTop(vd.Stair, ctx.Members);
                // If any slab at the stair top is locked, the whole stair opening is left alone.
                if (slabs.Count == 0 || slabs.Any(ctx.Locked)) continue;
                // The beam goes at the highest of the slabs at the stair top.
                var z = slabs.Max(s => s.ElevationZ);
                var region = StructuralLayoutValidator.StairOpeningRegion(vd.Corners, vd.Stair, ctx.Members);
                var edges = StructuralLayoutValidator.RegionEdges(region, z)
                    .Where(e => SlabBeyond(slabs, e.Item1, e.Item2, e.Item3) && !StructuralLayoutValidator.EdgeIsCarried(e.Item1, e.Item2, z, ctx.Walls, ctx.Beams, 0.5))
                    .ToList();
                foreach (var group in StairEdgeGroups(edges))
                    FrameStairSide(ctx, vd, slabs[0], group, z, log);
            }
        }

        /// <summary>
        /// Whether two stair-opening edges lie on one line (within the stair step) and touch or overlap
        /// along it (a gap of up to 50 mm still counts).
        /// </summary>
        static bool SameStairSide((Vec3 A, Vec3 B, string Side) o, (Vec3 A, Vec3 B, string Side) d)
        {
            // North and south edges run along X, so their line is a Y coordinate.
            var vertical = d.Side == "south" || d.Side == "north";
            var line = vertical ? d.A.Y : d.A.X;
            var groupLine = vertical ? o.A.Y : o.A.X;
            var lo = vertical ? Math.Min(d.A.X, d.B.X) : Math.Min(d.A.Y, d.B.Y);
            var hi = vertical ? Math.Max(d.A.X, d.B.X) : Math.Max(d.A.Y, d.B.Y);
            var gLo = vertical ? Math.Min(o.A.X, o.B.X) : Math.Min(o.A.Y, o.B.Y);
            var gHi = vertical ? Math.Max(o.A.X, o.B.X) : Math.Max(o.A.Y, o.B.Y);
            // A gap of up to 50 mm still groups: edges spanning 0–2 and 2.04–3 overlap by −0.04.
            return Math.Abs(groupLine - line) <= StairEdgeStepM && Math.Min(hi, gHi) - Math.Max(lo, gLo) >= -0.05;
        }

        /// <summary>
        /// Frames one side of a stair opening: a beam half a beam width outside the group's outermost
        /// edge, spanning all its edges.
        /// </summary>
        static void FrameStairSide(RuleContext ctx, StructuralLayoutValidator.VerticalVoid vd, PlacedMember slab, List<(Vec3 A, Vec3 B, string Side)> group, double z, List<BeamRulesResolver.Action> log)
        {
            var side = group[0].Side;
            var vertical = side == "south" || side == "north";
            // Any side other than south, north or east is treated as west. The line sits half a
            // beam outside the outermost edge of the group.
            var line = side switch { "south" => group.Min(e => e.A.Y) - HalfBeamM, "north" => group.Max(e => e.A.Y) + HalfBeamM, "east" => group.Max(e => e.A.X) + HalfBeamM, _ => group.Min(e => e.A.X) - HalfBeamM };
            var lo = group.Min(e => vertical ? Math.Min(e.A.X, e.B.X) : Math.Min(e.A.Y, e.B.Y));
            var hi = group.Max(e => vertical ? Math.Max(e.A.X, e.B.X) : Math.Max(e.A.Y, e.B.Y));
            var tag = StructuralLayoutValidator.Tag(slab);
            if (BeamPlacement.TryBeamAlong(ctx, vertical, line, lo, hi, z, ctx.NextTag("OB", slab),
                $"frames the {side} edge of {vd.Kind}'s opening in slab {tag}, where the slab stops as the Revit floor leaves the stair open — beam rule 4: beams around every opening (added automatically)",
                out var member, out var detail, primaryFirst: true))
                log.Add(new BeamRulesResolver.Action { Rule = "4 openings", Member = member.Tag, What = $"added along the {side} edge of {vd.Kind}'s opening in slab {tag}, {detail}" });
            else log.Add(new BeamRulesResolver.Action { Rule = "4 openings", Member = tag, What = $"the {side} edge of {vd.Kind}'s opening left unframed: no column or beam within {BeamRulesCommon.R(6)} m of its ends to carry a beam" });
        }
        static bool SlabBeyond(List<PlacedMember> slabs, Vec3 a, Vec3 b, string side)
        {
            var ox = side == "east" ? 1.0 : side == "west" ? -1.0 : 0.0;
            var oy = side == "north" ? 1.0 : side == "south" ? -1.0 : 0.0;
            // Probes 0.2 m past the edge midpoint on the named side. An unknown side gives no
            // offset, so the midpoint itself is probed.
            var x = (a.X + b.X) * 0.5 + ox * 0.2;
            var y = (a.Y + b.Y) * 0.5 + oy * 0.2;
            return slabs.Any(s => StructuralLayoutValidator.SlabCovers(s, x, y));
        }

        /// <summary>Groups stair-opening edges into the continuous faces of each side.</summary>
        static List<List<(Vec3 A, Vec3 B, string Side)>> StairEdgeGroups(List<(Vec3 A, Vec3 B, string Side)> edges)
        {
            var groups = new List<List<(Vec3 A, Vec3 B, string Side)>>();
            foreach (var d in edges)
            {
                // An edge joins the first group on its side that has any matching edge. Groups are
                // never merged, so the grouping can depend on edge order.
                var g = groups.FirstOrDefault(x => x[0].Side == d.Side && x.Any(o => SameStairSide(o, d)));
                if (g != null) g.Add(d); else groups.Add(new List<(Vec3 A, Vec3 B, string Side)> { d });
            }
            return groups;
        }

        /// <summary>
        /// Frames every unsupported edge of the slabs that are neither locked nor declared cantilevers.
        /// </summary>
        public static void SlabEdges(RuleContext ctx, List<BeamRulesResolver.Action> log)
        {
            foreach (var s in ctx.Slabs.Where(x => !ctx.Locked(x) && !StructuralLayoutValidator.SlabDeclaresCantilever(x)))
                for (var i = 0; i < s.Outline.Count; i++)
                    FrameSlabEdge(ctx, s, s.Outline[i], s.Outline[(i + 1) % s.Outline.Count], log);
        }

        static void FrameSlabEdge(RuleContext ctx, PlacedMember s, Vec3 a, Vec3 b, List<BeamRulesResolver.Action> log)
        {
            var horizontal = Math.Abs(b.Y - a.Y) < 0.001; // the edge runs along X
            var vertical = Math.Abs(b.X - a.X) < 0.001;   // the edge runs along Y
            var sheared = !horizontal && !vertical;
            var length = Math.Sqrt((b.X - a.X) * (b.X - a.X)
                + (b.Y - a.Y) * (b.Y - a.Y));
            // Edges shorter than 1.5 m are never framed, and a zero-length closing edge from a
            // repeated first point ends here too.
            if (length < 1.5) return;
            if (StructuralLayoutValidator.SlabEdgeCarried(s, a, b, ctx.Beams, ctx.Walls)) return;
            // A cantilever's open edge is allowed to stay open.
            if (CantileverRegions.OpenEdgeOf(ctx.Cantilevers, s, a, b) != null) return;
            var tag = ctx.NextTag("EB", s);
            var purpose = $"edge beam along slab {StructuralLayoutValidator.Tag(s)}'s edge — beam rules 3 and 4: beams along every building edge (added automatically)";
            bool radial;
            PlacedMember member;
            string detail;
            if (sheared)
            {
                // No perpendicular off an arbitrary slope: the edge's line shifted by half a beam.
                var (shifted, far) = BeamPlacement.Shifted(a, b, HalfBeamM, s.ElevationZ, (x, y) =>
                    StructuralLayoutValidator.PointInPolygon(new Vec3(x, y, 0), s.Outline));
                radial = BeamPlacement.TryBeamAlongLine(ctx, shifted, far, s.ElevationZ,
                    tag, purpose, out member, out detail, 0.75, primaryFirst: false);
            }
            else
            {
                var mx = (a.X + b.X) * 0.5; var my = (a.Y + b.Y) * 0.5;
                // The sign points toward the slab interior, probed 0.2 m off the midpoint.
                var sign = horizontal
                    ? (StructuralLayoutValidator.PointInPolygon(new Vec3(mx, my + 0.2, 0), s.Outline) ? 1 : -1)
                    : (StructuralLayoutValidator.PointInPolygon(new Vec3(mx + 0.2, my, 0), s.Outline) ? 1 : -1);
                var line = (horizontal ? a.Y : a.X) + sign * HalfBeamM;
                radial = BeamPlacement.TryBeamAlongEdge(ctx, horizontal, line, a, b, s.ElevationZ,
                    tag, purpose, out member, out detail, 0.75, primaryFirst: false);
            }
            // Unlike openings, a slab edge that cannot be framed is not logged.
            if (radial) log.Add(new BeamRulesResolver.Action
            {
                Rule = "4 building edges", Member = member.Tag,
                What = $"added along slab {StructuralLayoutValidator.Tag(s)}'s unsupported {BeamRulesCommon.R(length)} m edge, {detail}",
            });
        }
    }
}
