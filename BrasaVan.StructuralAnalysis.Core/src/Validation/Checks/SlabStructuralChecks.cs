using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks;

/// <summary>
/// Each check only appends to the shared list v and never removes from it, so the order the checks
/// run in changes only the order of the findings.
/// </summary>
internal static class SlabStructuralChecks
{
    const double SpanDepthLimit = 35;

    /// <summary>
    /// Walks every edge of each non-recessed slab outline and warns on each long edge that nothing
    /// carries. It uses slab_cantilever_edge for declared or planted cantilevers and
    /// slab_edge_unsupported otherwise.
    /// </summary>
    public static void EdgesSupported(
        List<PlacedMember> slabs, List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<LayoutViolation> v,
        IReadOnlyList<CantileverRegion> cantilevers = null)
    {
        if (slabs.Count == 0) return;
        // With no walls and no beams nothing could carry any edge, so the whole check is skipped
        // rather than flagging every edge. walls may be null, but slabs and beams must not be.
        if ((walls == null || walls.Count == 0) && beams.Count == 0) return;
        foreach (var s in slabs)
        {
            if (s.Outline == null || s.Outline.Count < 3) continue;
            // A recessed panel's edges are not checked here.
            if (s.RecessM > 0) continue;
            for (var i = 0; i < s.Outline.Count; i++)
            {
                // For i == 0 the previous vertex wraps to the last one, so the closing edge from
                // last to first is included.
                var a = s.Outline[i == 0 ? s.Outline.Count - 1 : i - 1];
                var b = s.Outline[i];
                var len = StructuralLayoutValidator.Dist2(a, b);
                // LoadPath uses a 0.5 cutoff instead, so an edge between 0.5 and 1.5 can ground a
                // slab but is never reported here.
                if (len < 1.5) continue;   // chamfers / jog returns
                if (StructuralLayoutValidator.SlabEdgeCarried(s, a, b, beams, walls)) continue;
                // A declared cantilever takes precedence over planted regions: every uncarried
                // long edge of such a slab gets this warning.
                if (StructuralLayoutValidator.SlabDeclaresCantilever(s))
                {
                    v.Add(LayoutViolation.Warning("slab_cantilever_edge", StructuralLayoutValidator.Tag(s),
                        "Slab " + StructuralLayoutValidator.Tag(s) + "'s " + StructuralLayoutValidator.F(len) + " m edge from (" + StructuralLayoutValidator.F(a.X) + ", " + StructuralLayoutValidator.F(a.Y) + ") to (" + StructuralLayoutValidator.F(b.X) + ", " + StructuralLayoutValidator.F(b.Y) + ") has no support and is taken as the declared cantilever — confirm its back-span and what carries it."));
                    continue;
                }
                // A planted region made this edge its free edge: there is nothing to support
                // here by design.
                var free = CantileverRegions.OpenEdgeOf(cantilevers, s, a, b);
                if (free != null)
                    v.Add(LayoutViolation.Warning("slab_cantilever_edge", StructuralLayoutValidator.Tag(s),
                        "Slab " + StructuralLayoutValidator.Tag(s) + "'s " + StructuralLayoutValidator.F(len) + " m edge from (" + StructuralLayoutValidator.F(a.X) + ", " + StructuralLayoutValidator.F(a.Y) + ") to (" + StructuralLayoutValidator.F(b.X) + ", " + StructuralLayoutValidator.F(b.Y) + ") is the free edge of " + CantileverRegions.Describe(free) + " — it needs no beam or wall under it: the slab carries it from its back line, the edge of the floor below."));
                else
                    v.Add(LayoutViolation.Warning("slab_edge_unsupported", StructuralLayoutValidator.Tag(s),
                        "Slab " + StructuralLayoutValidator.Tag(s) + " has a " + StructuralLayoutValidator.F(len) + " m edge from (" + StructuralLayoutValidator.F(a.X) + ", " + StructuralLayoutValidator.F(a.Y) +
                        ") to (" + StructuralLayoutValidator.F(b.X) + ", " + StructuralLayoutValidator.F(b.Y) +
                        ") with no beam or wall under it. Every major slab edge needs a real support, or to be a deliberately designed cantilever — and those two look identical in plan, which is why this is reported rather than rejected. Either run a beam along this edge (onto columns or a bearing wall), pull the slab back to an edge that IS supported, or state in this slab's 'reason' that the edge is a cantilever and what carries it. Do not leave it unanswered."));
            }
        }
    }

    /// <summary>
    /// Slabs cannot be stacked without structure between them.
    ///
    /// A panel is GROUNDED only if one of its edges is carried — by a beam that reaches a column
    /// or load-bearing wall, or by a load-bearing wall. A slab with no such edge has no load path
    /// and is reported. A slab at or within 0.35 m of the lowest column base is taken to bear on
    /// the ground.
    /// </summary>
    public static void LoadPath(
        List<PlacedMember> slabs, List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, double tolM, List<LayoutViolation> v)
    {
        if (slabs.Count == 0) return;
        // Only structural walls count here, unlike EdgesSupported. With no beams and no structural
        // walls, no slab is reported at all.
        if (beams.Count == 0 && (walls == null || !walls.Any(w => w.IsStructural))) return;

        // Built once per call and shared by every slab; AnyEdgeGrounded reads it through
        // grounded.Contains.
        var grounded = StructuralLayoutValidator.GroundedBeams(beams, columns, walls, tolM);
        // The lowest column base stands for the ground level.
        double? lowestColumn = columns.Where(c => c.Start != null && c.End != null)
            .Select(c => Math.Min(c.Start.Z, c.End.Z)).DefaultIfEmpty(double.NaN).Min() is double cb && !double.IsNaN(cb)
            ? cb : null;
        // lowestColumn stays null when no column has both ends. The NaN default avoids Min
        // throwing on an empty sequence, and then no slab gets the ground exemption.
        foreach (var s in slabs)
        {
            if (s.Outline == null || s.Outline.Count < 3) continue;
            // A recessed panel is admitted between shells that own its outline; the shells
            // (not these filler margins) carry the load.
            if (s.RecessM > 0) continue;
            // Inclusive margin. With the lowest base at 0.0, a slab at 0.30 is skipped and one at
            // 0.40 is checked.
            if (lowestColumn is double t && s.ElevationZ <= t + 0.35) continue;   // on the ground
            if (AnyEdgeGrounded(s, beams, walls, grounded)) continue;
            v.Add(LayoutViolation.Error("slab_no_load_path", StructuralLayoutValidator.Tag(s),
                "Slab " + StructuralLayoutValidator.Tag(s) + " has no edge carried by a beam that reaches a column or load-bearing wall, nor by a load-bearing wall — its load has no path to the foundation (slab → beam/wall → column/wall → foundation). Frame its edges with beams onto columns, or bear it on load-bearing walls."));
        }
    }

    /// <summary>
    /// True as soon as one edge of at least 0.5 is carried through a beam in grounded or a wall;
    /// one such edge is enough.
    /// </summary>
    static bool AnyEdgeGrounded(PlacedMember s, List<PlacedMember> beams, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, HashSet<PlacedMember> grounded)
    {
        for (var i = 0; i < s.Outline.Count; i++)
        {
            var a = s.Outline[i == 0 ? s.Outline.Count - 1 : i - 1];
            var b = s.Outline[i];
            if (StructuralLayoutValidator.Dist2(a, b) < 0.5) continue;
            if (StructuralLayoutValidator.SlabEdgeCarried(s, a, b, beams, walls, grounded.Contains)) return true;
        }
        return false;
    }

    /// <summary>
    /// A load-bearing wall standing on a slab needs a load path below it. The
    /// slab is not a transfer element, so its load must go to a beam below
    /// or to a load-bearing wall below — not straight down through the slab.
    /// </summary>
    public static void LoadBearingWallsSupported(IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<PlacedMember> beams, List<PlacedMember> slabs, IReadOnlyList<double> levels, List<LayoutViolation> v)
    {
        // Only walls is null-checked; beams, slabs and levels must be non-null.
        if (walls == null) return;
        foreach (var (w, s) in StructuralLayoutValidator.WallsStandingOnSlabs(walls, slabs, levels))
        {
            if (StructuralLayoutValidator.WallAboveIsCarried(w, w.BaseZM, beams, walls)) continue;
            v.Add(LayoutViolation.Error("load_bearing_wall_unsupported", StructuralLayoutValidator.Tag(s),
                "The load-bearing wall from (" + StructuralLayoutValidator.F(w.A.X) + ", " + StructuralLayoutValidator.F(w.A.Y) + ") to (" + StructuralLayoutValidator.F(w.B.X) + ", " + StructuralLayoutValidator.F(w.B.Y) +
                ") stands on slab " + StructuralLayoutValidator.Tag(s) + " at z = " + StructuralLayoutValidator.F(w.BaseZM) +
                " with no load-bearing wall below it and no beam under it — its load would go through the slab alone, which is not a transfer element. Put a beam under it along its line at this level, spanning onto columns or load-bearing walls, or align it over a wall below."));
        }
    }

    /// <summary>
    /// A slab's depth must suit the span it actually crosses. Past a 35:1 span/depth ratio a
    /// reinforced concrete slab needs a real deflection check. The right fix is frequently to
    /// BREAK the span with a beam — which is not something this module may do for you — so this
    /// warns for structural review rather than growing the thickness until the ratio passes.
    /// </summary>
    public static void SpanAgainstThickness(
        List<PlacedMember> slabs, List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<LayoutViolation> v)
    {
        foreach (var s in slabs)
        {
            if (s.Outline == null || s.Outline.Count < 3 || s.ThicknessM < 1e-4) continue;
            var span = ShortSpan(s, beams, columns, walls);
            if (span < 1e-4) continue;
            var ratio = span / s.ThicknessM;
            // A 6 m span at 0.15 m gives 40 and warns; at 0.20 m it gives 30 and passes.
            if (ratio <= SpanDepthLimit) continue;
            v.Add(LayoutViolation.Warning("slab_span_needs_review", StructuralLayoutValidator.Tag(s),
                "Slab " + StructuralLayoutValidator.Tag(s) + " spans about " + StructuralLayoutValidator.F(span) + " m at " +
                StructuralLayoutValidator.F(s.ThicknessM) + " m thick — a span/depth ratio of " + StructuralLayoutValidator.F(ratio) +
                ", past the " + StructuralLayoutValidator.F(SpanDepthLimit) + " beyond which a reinforced concrete slab needs a real deflection check. FLAG THIS FOR " +
                "STRUCTURAL REVIEW rather than simply thickening the slab until the number passes: the honest fixes are to break the span with a beam, change the slab " +
                "system, or have the thickness confirmed by calculation. The span here is estimated from the slab's shorter overall dimension, so where the supports are " +
                "irregular, treat it as an indication and state the real span you designed to."));
        }
    }

    /// <summary>
    /// The crossing span of a slab, measured from the framing that actually supports it.
    /// Where there are support runs at the slab's level, the longest short span of its
    /// non-strip panels is used; otherwise the overall shorter dimension stands.
    /// </summary>
    static double ShortSpan(PlacedMember s, List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        // minX and minY hold the bounding-box widths, not minima. With x from 2 to 8 and y from 1
        // to 5 they are 6 and 4, so overall is 4.
        var minX = s.Outline.Max(p => p.X) - s.Outline.Min(p => p.X);
        var minY = s.Outline.Max(p => p.Y) - s.Outline.Min(p => p.Y);
        var overall = Math.Min(minX, minY);
        var runs = StructuralLayoutValidator.SupportRunsAt(s.ElevationZ, beams, columns, walls);
        if (runs.Count == 0) return overall;
        var panels = StructuralLayoutValidator.SlabPanels(s, runs).Where(p => !p.IsStrip).ToList();
        // The widest short span among non-strip panels governs. If every panel is a strip, the
        // overall dimension is used.
        return panels.Count > 0 ? panels.Max(p => p.Short) : overall;
    }

    /// <summary>
    /// A slab's thickness should be what the slab system's thickness rule gives for the span it
    /// crosses (or its cantilever), as planned for its level. A slab with neither a span nor a
    /// cantilever is not judged.
    /// </summary>
    public static void ThicknessRule(
        IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<LayoutViolation> v,
        SlabSystemRule rule = null, string systemKey = null, string levelMode = null)
    {
        // The rule and the name in the message default separately, so a rule passed without
        // systemKey is still reported as "solid_slab".
        rule ??= SlabSystemRule.Defaults()["solid_slab"];
        var key = string.IsNullOrWhiteSpace(systemKey) ? "solid_slab" : systemKey;
        foreach (var p in SlabThickness.Plan(members, walls, rule, levelMode, null))
        {
            var s = p.Slab;
            if (p.SpanM <= 1e-4 && p.CantileverM <= 0) continue;
            // Any mismatch beyond 1e-6 m warns, whether the slab is thicker or thinner than the
            // target.
            if (Math.Abs(s.ThicknessM - p.TargetM) < 1e-6) continue;
            // The level note appears only when the level's target exceeds what the rule alone
            // requires. With 180 mm required and a 200 mm target, it reads "on its level it takes
            // 200 mm".
            var onLevel = p.TargetM > p.RequiredM + 1e-6
                ? "; on its level it takes " + StructuralLayoutValidator.F(p.TargetM * 1000) + " mm — " + p.Why
                : "";
            // Without custom equation text, the message spells out the default form from
            // SpanDivisor and MinThicknessMm.
            var equation = string.IsNullOrWhiteSpace(rule.ThicknessEquation)
                ? "MAX(span / " + StructuralLayoutValidator.F(rule.SpanDivisor) + ", " + StructuralLayoutValidator.F(rule.MinThicknessMm) + " mm), rounded up"
                : rule.ThicknessEquation;
            v.Add(LayoutViolation.Warning("slab_thickness_rule", StructuralLayoutValidator.Tag(s),
                "Slab " + StructuralLayoutValidator.Tag(s) + " is " + StructuralLayoutValidator.F(s.ThicknessM * 1000) + " mm thick; it should be " +
                StructuralLayoutValidator.F(p.TargetM * 1000) + " mm. The " + key + " thickness rule gives " + StructuralLayoutValidator.F(p.RequiredM * 1000) + " mm — " +
                SlabThickness.Explain(p.SpanM, p.Basis, rule, p.CantileverM, p.CantileverAt) + onLevel + ". Rule: " + equation + "."));
        }
    }

    /// <summary>
    /// Slabs on one level either share one thickness (when the layout asks for one per level)
    /// or change thickness only over a beam.
    /// </summary>
    public static void ThicknessConsistent(
        List<PlacedMember> slabs, List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, string levelMode, List<LayoutViolation> v)
    {
        var mode = SlabThickness.NormalizeMode(levelMode);
        var withOutline = slabs.Where(s => s.Outline != null && s.Outline.Count >= 3).ToList();
        foreach (var level in SlabThickness.Levels(withOutline, s => s.ElevationZ))
        {
            // A level with one slab cannot vary, so it is skipped.
            if (level.Count < 2) continue;
            // Rounding to 0.1 mm keeps float noise from making 0.2 and 0.20000001 count as two
            // thicknesses. The ascending order makes Last() the thickest, which is the value the
            // message recommends.
            var thicknesses = level.Select(s => Math.Round(s.ThicknessM, 4)).Distinct().OrderBy(t => t).ToList();
            if (thicknesses.Count < 2) continue;
            // Any other normalized mode falls back to checking only the joints between slabs.
            if (mode == "one_per_level")
                v.Add(LayoutViolation.Warning("slab_thickness_varies_on_level", "level@" + StructuralLayoutValidator.F(level[0].ElevationZ),
                    "Level z = " + StructuralLayoutValidator.F(level[0].ElevationZ) + " has slabs of " +
                    string.Join(", ", thicknesses.Select(t => StructuralLayoutValidator.F(t * 1000))) +
                    " mm. The layout is set to ONE slab thickness per level (structural_layout.slab_thickness_per_level = one_per_level): give every slab of the level " +
                    StructuralLayoutValidator.F(thicknesses.Last() * 1000) + " mm."));
            else
                ReportChangesOffBeams(level, beams, columns, walls, v);
        }
    }

    /// <summary>
    /// Warns on each joint between two slabs of different thickness that does not lie on a beam.
    /// </summary>
    static void ReportChangesOffBeams(
        List<PlacedMember> level, List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<LayoutViolation> v)
    {
        foreach (var j in SlabThickness.Joints(level, beams, columns, walls))
        {
            if (j.OnBeam || Math.Abs(j.A.ThicknessM - j.B.ThicknessM) < 1e-6) continue;
            // Equal thicknesses were excluded above, so thin and thick are always different slabs.
            // The warning is tagged on the thinner one and asks for it to be thickened.
            var thin = j.A.ThicknessM < j.B.ThicknessM ? j.A : j.B;
            var thick = ReferenceEquals(thin, j.A) ? j.B : j.A;
            v.Add(LayoutViolation.Warning("slab_thickness_change_off_beam", StructuralLayoutValidator.Tag(thin),
                "Slabs " + StructuralLayoutValidator.Tag(thin) + " (" + StructuralLayoutValidator.F(thin.ThicknessM * 1000) + " mm) and " +
                StructuralLayoutValidator.Tag(thick) + " (" + StructuralLayoutValidator.F(thick.ThicknessM * 1000) + " mm) meet from (" +
                StructuralLayoutValidator.F(j.From.X) + ", " + StructuralLayoutValidator.F(j.From.Y) + ") to (" +
                StructuralLayoutValidator.F(j.To.X) + ", " + StructuralLayoutValidator.F(j.To.Y) +
                ") with no beam under the joint — a slab's thickness may change only on a beam (or load-bearing wall), never mid-panel. Give " +
                StructuralLayoutValidator.Tag(thin) + " " + StructuralLayoutValidator.F(thick.ThicknessM * 1000) + " mm, or put a beam under the joint."));
        }
    }
}
