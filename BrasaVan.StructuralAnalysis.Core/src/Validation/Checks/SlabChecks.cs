using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;
using Vec3 = BrasaVan.StructuralAnalysis.Core.Models.Vec3;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>The structural-slab checks: a slab belongs to a level, follows
    /// its beams and walls, and stops at every stair, shaft and void.</summary>
    internal static class SlabChecks
    {
        /// <summary>Its outline and its openings describe ONE polygon-with-holes. A slab is
        /// built by a sketch whose profiles cannot cross, so an opening drawn across the edge,
        /// two openings laid end to end along it, or an outline with a hole cut off its own
        /// boundary is not a slab region and never gets created. A proposed slab must never
        /// end with none.</summary>
        public static void BoundariesValid(List<PlacedMember> slabs, List<LayoutViolation> v)
        {
            foreach (var s in slabs)
            {
                var problem = StructuralLayoutValidator.SlabBoundaryProblem(s);
                if (problem == null) continue;
                // One error per slab, worded from the first problem SlabBoundaryProblem returns.
                v.Add(LayoutViolation.Error("slab_boundary_invalid", StructuralLayoutValidator.Tag(s),
                    $"Slab {StructuralLayoutValidator.Tag(s)} cannot be built: {problem}. Send a single closed outline " +
                    "that does not cross itself, with each opening as its own closed loop overlapping the slab."));
            }
        }

        /// <summary>
        /// A Revit <c>Floor</c> already carries the true architectural footprint of its level —
        /// its real elevation, outline and openings, with the slab's data captured onto it at
        /// export. So when the project has one for the level a slab sits on, the slab's outline
        /// and openings are taken from it, not drawn from a plan view, and flooring it differently is an error. The
        /// elevation, thickness and bearing edges stay with the design: only the footprint belongs to the floor.
        /// </summary>
        public static void MatchFloors(List<PlacedMember> slabs, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, List<LayoutViolation> v)
        {
            // With no floors, neither direction is checked, including floors left without a slab.
            if (floors == null || floors.Count == 0) return;
            foreach (var s in slabs)
            {
                // An outline of fewer than three points is no polygon and has no area to match.
                if (s.Outline == null || s.Outline.Count < 3) continue;
                // A member recessed under its level is at another level: its level is the one
                // it recesses FROM, not the one its top sits at.
                if (s.RecessM > 0) continue;
                var atLevel = StructuralLayoutValidator.FloorsOnLevel(floors, s.ElevationZ);
                if (atLevel.Count == 0) continue; // no Floor of this level — nothing to match

                // A level's tops are a STEP, not one plane: a terrace beside a house sits lower
                // than the house, and both tops sit at the same level. So the Floor to match is
                // the one whose footprint THIS slab lies in — matched on area, never on height
                // alone, or a terrace gets drawn to the roof it is attached to.
                var (footprint, shared) = atLevel.Select(f => (f, shared: StructuralLayoutValidator.SharedArea(s.Outline, f))).OrderByDescending(k => k.shared).First();
                // Under 0.1 of shared area, the slab lies on no floor of its level. It is reported
                // once, and the boundary comparison is skipped.
                if (shared < 0.1)
                {
                    v.Add(LayoutViolation.Warning("slab_outside_floor", StructuralLayoutValidator.Tag(s),
                        $"Slab {StructuralLayoutValidator.Tag(s)} at z = {StructuralLayoutValidator.F(s.ElevationZ)} lies on " +
                        $"no Revit Floor of its level — an extra slab region outside the architectural footprint. Follow a floor " +
                        $"of this level, or confirm the region is intended."));
                    continue;
                }
                if (StructuralLayoutValidator.SlabMatchesFloor(s, footprint)) continue;
                v.Add(LayoutViolation.Warning("slab_boundary_differs_from_floor", StructuralLayoutValidator.Tag(s),
                    $"Slab {StructuralLayoutValidator.Tag(s)}'s boundary does not follow the Revit Floor on its level " +
                    $"(area {StructuralLayoutValidator.F(Math.Abs(StructuralLayoutValidator.SignedArea(s.Outline)))} m² vs the floor's " +
                    $"{StructuralLayoutValidator.F(Math.Abs(StructuralLayoutValidator.SignedArea(footprint.Outline)))} m²). The floor's actual boundary is the authoritative footprint: " +
                    $"take the slab outline and openings from it."));
            }
            // The other direction: a Floor with no slab over it. A slab is what TIES a level
            // together — beams and walls carry the sheet over them — so a finished area cut
            // out of the union is an unbraced ring left hanging off its own edge.
            ReportFloorsWithoutSlab(slabs, floors, v);
        }

        private static void ReportFloorsWithoutSlab(List<PlacedMember> slabs,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, List<LayoutViolation> v)
        {
            // Recessed slabs are kept here and grouped at their declared top, unlike in
            // MatchFloors. Tops are rounded to 0.1, so 2.96 and 3.04 both fall in the 3.0 group.
            // The first slab's elevation stands for the whole group.
            var byLevel = slabs.Where(s => s.Outline != null && s.Outline.Count >= 3)
                .GroupBy(s => Math.Round(s.ElevationZ, 1));
            foreach (var level in byLevel)
            {
                var atLevel = StructuralLayoutValidator.FloorsOnLevel(floors, level.First().ElevationZ);

                foreach (var f in atLevel)
                {
                    var floorArea = Math.Abs(StructuralLayoutValidator.SignedArea(f.Outline));
                    // Floors under 0.5 of area are not reported.
                    if (floorArea < 0.5) continue;
                    // Only a floor's actual, named area can be unbraced. The slack around it in
                    // the roll is not a floor — slabs rightly fill it.
                    var covered = level.Sum(s => StructuralLayoutValidator.SharedArea(s.Outline, f));
                    // Shares are summed over every slab of the level. A floor counts as covered
                    // once they reach half its area: a 40 m² floor needs 20.
                    if (covered >= 0.5 * floorArea) continue;
                    v.Add(LayoutViolation.Warning("floor_without_slab", $"floor@{StructuralLayoutValidator.F(f.TopZ)}",
                        $"A Revit {(f.IsRoof ? "Roof" : "Floor")} on level z = {StructuralLayoutValidator.F(f.TopZ)} ({StructuralLayoutValidator.F(floorArea)} m², " +
                        $"x {StructuralLayoutValidator.F(f.Outline.Min(p => p.X))}..{StructuralLayoutValidator.F(f.Outline.Max(p => p.X))}, y {StructuralLayoutValidator.F(f.Outline.Min(p => p.Y))}..{StructuralLayoutValidator.F(f.Outline.Max(p => p.Y))}) " +
                        $"has no structural slab over it. Add a slab following its boundary and openings."));
                }
            }
        }

        /// <summary>
        /// A slab is a floor of one of the levels the model reported. We do not know which one,
        /// an elevation between levels is in no building, and a top two metres above a level
        /// is no floor an author could have meant — it is a misnamed level.
        /// </summary>
        public static void AtLevels(List<PlacedMember> slabs, IReadOnlyList<double> levels, List<LayoutViolation> v)
        {
            if (levels == null || levels.Count == 0) return;
            foreach (var s in slabs)
            {
                // A top within 2 cm of its nearest level passes. With levels 0 and 3.0, a slab at
                // 3.015 passes and one at 3.03 is warned.
                const double TolerableM = 0.02;
                // The levels list is known to be non-empty here, so First cannot fail.
                var nearest = levels.OrderBy(l => Math.Abs(l - s.ElevationZ)).First();
                if (Math.Abs(nearest - s.ElevationZ) <= TolerableM) continue;
                v.Add(LayoutViolation.Warning("slab_not_at_level", StructuralLayoutValidator.Tag(s),
                    $"Slab {StructuralLayoutValidator.Tag(s)} is at z = {StructuralLayoutValidator.F(s.ElevationZ)} m, {StructuralLayoutValidator.F(Math.Abs(nearest - s.ElevationZ))} m from " +
                    $"the nearest level ({StructuralLayoutValidator.F(nearest)} m) — too far to be sure which level it belongs to. Put its top at its level's elevation, " +
                    $"matching the tops of the beams that carry it."));
            }
        }

        /// <summary>
        /// Each void is tested against every slab it passes through. A slab can collect one error
        /// per void.
        /// </summary>
        public static void StopAtOpenings(List<PlacedMember> slabs,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids, List<LayoutViolation> v)
        {
            if (slabs.Count == 0 || voids.Count == 0) return;
            foreach (var o in voids)
            {
                foreach (var s in slabs)
                {
                    // Only slabs at an elevation this void passes through are compared with it.
                    if (!StructuralLayoutValidator.VoidCutsSlabAt(o, s.ElevationZ)) continue;
                    // A stair or a lift HAS a flight rising through it to the slab's top, and
                    // the slab is cut EXACTLY to that flight's rise — not to the void's whole
                    // box. The part of the void no flight reaches overlaps nothing the model
                    // builds, and is exactly where a beam is meant to run: if that part alone
                    // is wider than a beam, a bay of the void is carried and the slab over it
                    // is its framing (how any framing plan is drawn), but a beam across that
                    // bay would be cut off where a slab over it stops — and a beam is not an
                    // opening in a floor. Only the part a flight rises through has to be open.
                    string shown;
                    if (o.Stair != null)
                    {
                        var state = StructuralLayoutValidator.StairOpeningAt(o.Corners, o.Stair, new[] { s });
                        // For a stair or lift, only the region a flight rises through must be
                        // open. When that region is already cut, the slab passes even if it covers
                        // the rest of the void.
                        if (!state.MustCut) continue;
                        shown = StructuralLayoutValidator.DescribeRegion(state.Need);
                    }
                    else
                    {
                        // Any other void must be clear over its whole plan box.
                        if (!StructuralLayoutValidator.SlabCoversVoid(s, o.Corners)) continue;
                        shown = PlanBox.Of(o.Corners).Describe();
                    }
                    v.Add(LayoutViolation.Error("slab_covers_opening", StructuralLayoutValidator.Tag(s),
                        $"Slab {StructuralLayoutValidator.Tag(s)} at z = {StructuralLayoutValidator.F(s.ElevationZ)} covers part of {o.Kind} " +
                        $"({shown}) with no hole cut for it. The slab " +
                        $"STOPS at every stair, shaft and void: add the opening to its 'holes' as a closed loop so the floor is created with the void open."));
                }
            }
        }

        /// <summary>
        /// Reports each pair of slabs, close in elevation, that share real plan area outside their
        /// holes.
        /// </summary>
        public static void DoNotOverlap(List<PlacedMember> slabs, List<LayoutViolation> v)
        {
            for (var i = 0; i < slabs.Count; i++)
            {
                var a = slabs[i];
                if (a.Outline == null || a.Outline.Count < 3) continue;
                // Each unordered pair is tested once, and the violation is tagged on the later
                // slab.
                for (var j = i + 1; j < slabs.Count; j++)
                {
                    var b = slabs[j];
                    if (b.Outline == null || b.Outline.Count < 3) continue;
                    // Only slabs whose declared tops are within 1.0 m of each other are compared.
                    // The message shows the first slab's elevation.
                    if (Math.Abs(a.ElevationZ - b.ElevationZ) > 1.0) continue;
                    if (!Overlap(a, b)) continue;
                    v.Add(LayoutViolation.Error("slabs_overlap", StructuralLayoutValidator.Tag(b),
                        $"Slabs {StructuralLayoutValidator.Tag(a)} and {StructuralLayoutValidator.Tag(b)}, both at z = {StructuralLayoutValidator.F(a.ElevationZ)} m, OVERLAP " +
                        $"each other in plan — two plates claiming the same floor. Either make them meet edge-to-edge with no shared area, or combine them into ONE slab if " +
                        $"they have the same elevation, thickness, structural system and support conditions."));
                }
            }
        }

        private static bool Overlap(PlacedMember a, PlacedMember b)
        {
            double ax0 = a.Outline.Min(p => p.X), ax1 = a.Outline.Max(p => p.X), ay0 = a.Outline.Min(p => p.Y), ay1 = a.Outline.Max(p => p.Y);
            double bx0 = b.Outline.Min(p => p.X), bx1 = b.Outline.Max(p => p.X), by0 = b.Outline.Min(p => p.Y), by1 = b.Outline.Max(p => p.Y);
            // This is the intersection of the two bounding boxes. The sampling below stays inside
            // it.
            var x0 = Math.Max(ax0, bx0); var x1 = Math.Min(ax1, bx1); var y0 = Math.Max(ay0, by0); var y1 = Math.Min(ay1, by1);
            // Quick rejection on bounding boxes: if the boxes share 2 cm or less in x or in y, the
            // outlines cannot share real area and the grid is skipped.
            if (x1 - x0 <= 0.02 || y1 - y0 <= 0.02) return false;
            // A genuine area overlap, not a corner touch or a hairline clip along a shared edge.
            const int Grid = 7;
            for (var i = 1; i <= Grid; i++)
                for (var j = 1; j <= Grid; j++)
                {
                    // Samples a 7 × 7 grid strictly inside the shared box at eighths of its size,
                    // never on its border: a 4 m wide box gives x offsets 0.5, 1.0, … 3.5 m. A
                    // point only counts when it lies in both outlines.
                    var p = new Vec3(x0 + (x1 - x0) * i / (Grid + 1.0), y0 + (y1 - y0) * j / (Grid + 1.0), a.ElevationZ);
                    if (!StructuralLayoutValidator.PointInPolygon(p, a.Outline) || !StructuralLayoutValidator.PointInPolygon(p, b.Outline)) continue;
                    // A point inside a hole of either slab is not shared floor, so a panel that
                    // fills another slab's opening does not count as overlapping it.
                    if (StructuralLayoutValidator.InAnyHole(a, p) || StructuralLayoutValidator.InAnyHole(b, p)) continue;
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Warns about adjacent panels with one physical plane, thickness (within 1 cm) and
        /// material, compared case-insensitively, which could be one slab.
        /// </summary>
        public static void NotFragmented(List<PlacedMember> slabs, List<LayoutViolation> v)
        {
            for (var i = 0; i < slabs.Count; i++)
            {
                var a = slabs[i];
                if (a.Outline == null || a.Outline.Count < 3) continue;
                for (var j = i + 1; j < slabs.Count; j++)
                {
                    var b = slabs[j];
                    if (b.Outline == null || b.Outline.Count < 3) continue;
                    // The physical plane is the top minus the recess, so a top at 3.00 recessed
                    // 0.05 sits at 2.95. Planes more than 2 cm apart are never merged.
                    if (Math.Abs(a.ElevationZ - a.RecessM - (b.ElevationZ - b.RecessM)) > 0.02) continue;
                    // A TOP recessed under its level lies below its neighbours, so comparing
                    // the declared tops would miss two panels sharing one physical plane.
                    if (Math.Abs(a.ThicknessM - b.ThicknessM) > 0.01 ||
                        !string.Equals(a.Material, b.Material, StringComparison.OrdinalIgnoreCase)) continue;
                    // Share an edge: each has a corner within tolerance of the other's boundary.
                    var adjacent = a.Outline.Any(p => StructuralLayoutValidator.DistanceToPolygonEdge(p, b.Outline) <= 0.30)
                                && b.Outline.Any(p => StructuralLayoutValidator.DistanceToPolygonEdge(p, a.Outline) <= 0.30);
                    // Both directions must hold, each within 0.30 m. A gap of up to 0.30 m between
                    // two panels still counts as meeting.
                    if (!adjacent) continue;
                    // One warning per adjacent pair, tagged on the later slab.
                    v.Add(LayoutViolation.Warning("slabs_should_be_combined", StructuralLayoutValidator.Tag(b),
                        $"Slabs {StructuralLayoutValidator.Tag(a)} and {StructuralLayoutValidator.Tag(b)} meet along an edge and share the same elevation " +
                        $"({StructuralLayoutValidator.F(a.ElevationZ)} m), thickness ({StructuralLayoutValidator.F(a.ThicknessM)} m) and material. Combine them into ONE slab unless their structural behaviour, support conditions or " +
                        $"building zone genuinely differ — a floor split into a slab per room loses continuity across every joint and invents construction joints nobody designed. " +
                        $"If the split IS deliberate, say which of those differs in this slab's 'reason'."));
                }
            }
        }

        /// <summary>A recessed panel is cast OUT of the level's slab, so that slab must stop at
        /// the recess. Without its opening it is dead geometry floating in the wrong plane;
        /// without a BEAM at every step it is a cast-in-place pan with no formwork plan.</summary>
        public static void RecessedPanels(List<PlacedMember> slabs, List<PlacedMember> beams,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<LayoutViolation> v)
        {
            foreach (var s in slabs.Where(s => s.RecessM > 0 && s.Outline != null && s.Outline.Count >= 3))
            {
                // Past 0.30 m a warning is added, but the opening and step checks still run. 0.35
                // is shown as 350 mm.
                if (s.RecessM > 0.30)
                    v.Add(LayoutViolation.Warning("recess_too_deep", StructuralLayoutValidator.Tag(s),
                        $"Recessed panel {StructuralLayoutValidator.Tag(s)} is set {StructuralLayoutValidator.F(s.RecessM * 1000d)} mm below its level — deeper than a recess " +
                        $"({StructuralLayoutValidator.F(300d)} mm at most). Model it as a slab of its own level instead."));
                var c = new Vec3(s.Outline.Average(q => q.X), s.Outline.Average(q => q.Y), s.ElevationZ);
                // The panel's vertex average must fall inside a hole of an unrecessed slab whose
                // top is within 1.0 m. The panel itself is excluded by reference.
                var inside = slabs.Any(h => h != s && h.RecessM <= 0 && Math.Abs(h.ElevationZ - s.ElevationZ) <= 1.0
                    && h.Holes != null && h.Holes.Any(o => o != null && o.Count >= 3 && StructuralLayoutValidator.PointInPolygon(c, o)));
                if (!inside)
                    v.Add(LayoutViolation.Warning("recess_without_opening", StructuralLayoutValidator.Tag(s),
                        $"Recessed panel {StructuralLayoutValidator.Tag(s)} is not set into an opening of a slab on its level — the slab around a recessed " +
                        $"bathroom / kitchen must stop at the recess, with the panel filling the opening below its level."));
                // One warning for each step that has no beam under it.
                foreach (var step in Slabs.Recesses.RecessedAreas.UnframedSteps(s, beams, walls))
                    v.Add(LayoutViolation.Warning("recess_step_without_beam", StructuralLayoutValidator.Tag(s),
                        $"Recessed panel {StructuralLayoutValidator.Tag(s)} ({StructuralLayoutValidator.F(s.RecessM * 1000d)} mm down) has a step from " +
                        $"({StructuralLayoutValidator.F(step.Item1.X)}, {StructuralLayoutValidator.F(step.Item1.Y)}) to ({StructuralLayoutValidator.F(step.Item2.X)}, {StructuralLayoutValidator.F(step.Item2.Y)}) with no beam under it. A recessed panel needs " +
                        $"a BEAM AT EVERY STEP — the slab changes level there and the panel is cast against the beam's face. Run a beam along " +
                        $"the step, each end on a column or a primary beam."));
            }
        }

        /// <summary>
        /// An opening in a slab stays clear — for a stair, a lift or a shaft, and for an
        /// opening the architect asked for, one nothing stands in either — and every ARRIS it
        /// has is the drawn centre line of a beam. Position and size are deterministic, derived
        /// from the opening's own facts, so an edge the model builds no beam along is reported,
        /// not guessed at: an opening whose every edge carried a beam would never be reported.
        /// </summary>
        public static void OpeningEdgesOnBeams(IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<LayoutViolation> v)
        {
            // Only edges with the "off_beam" status are reported. Every other status passes here.
            foreach (var c in OpeningFraming.Verify(members, walls).Where(x => x.Status == "off_beam"))
                v.Add(LayoutViolation.Warning("opening_edge_off_beam", StructuralLayoutValidator.Tag(c.Slab),
                    $"Slab {StructuralLayoutValidator.Tag(c.Slab)}: {OpeningFraming.Describe(c)}. An opening's edge must sit ON the beam that frames it — the beam's " +
                    $"face on the edge, no gap and no overhang. The opening is sized by its stair / lift / shaft, so move the BEAM onto the edge (within its wall, if " +
                    $"it carries one), or add a trimmer beam along the edge, each end on a column or a primary beam."));
        }

        /// <summary>
        /// A column is reported for the opening under it. A beam is reported once, even if it
        /// crosses several openings.
        /// </summary>
        public static void MembersClearOfOpenings(IReadOnlyList<PlacedMember> members,
            List<PlacedMember> columns, List<PlacedMember> beams,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<List<Vec3>> shafts, List<LayoutViolation> v)
        {
            // Without a suspended slab that has holes, neither columns nor beams are checked.
            // On-grade slabs never trigger the check.
            if (!members.Any(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && m.Holes != null && m.Holes.Count > 0)) return;
            // Missing stair or shaft lists are treated as empty.
            var openings = (stairs ?? new List<List<Vec3>>()).Concat(shafts ?? new List<List<Vec3>>()).ToList();
            foreach (var c in columns)
            {
                var hit = StructuralLayoutValidator.FloorOpeningUnderColumn(c, members, openings);
                if (hit == null) continue;
                v.Add(LayoutViolation.Error("column_in_slab_opening", StructuralLayoutValidator.Tag(c),
                    $"Column {StructuralLayoutValidator.Tag(c)} stands at ({StructuralLayoutValidator.F(c.Start.X)}, {StructuralLayoutValidator.F(c.Start.Y)}) INSIDE the opening of " +
                    $"slab {StructuralLayoutValidator.Tag(hit.Slab)} at z = {StructuralLayoutValidator.F(hit.Slab.ElevationZ)} ({Describe(hit.Hole)}). An opening " +
                    $"in a floor stays clear: no column stands in it. Move the column out to the opening's edge, into a wall beside it, " +
                    $"or delete it and frame the opening with beams around it."));
            }
            var byZ = new Dictionary<double, List<StructuralLayoutValidator.FloorOpening>>();
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                var z = Math.Round(StructuralLayoutValidator.BeamZ(b), 2);
                // Openings are looked up once per beam height, rounded to 0.01, so beams at 3.004
                // and 2.996 share the key 3.0 and one FloorOpeningsAt call.
                if (!byZ.TryGetValue(z, out var floor)) byZ[z] = floor = StructuralLayoutValidator.FloorOpeningsAt(members, z, openings);
                if (floor.Count == 0) continue;
                // Only where it lies across the SLAB above: a member occupies the opening it
                // rests IN as steel, but a beam is a centre line — it runs through a floor
                // opening exactly where it frames it. A beam set inside the opening, rather
                // than along its edge, is the defect, and it is reported.
                var inside = StructuralLayoutValidator.LengthInFloorOpenings(b.Start, b.End, floor, members, b.WidthM * 0.5 + 0.03);
                // Up to 0.1 m inside all openings together is tolerated. The reported length is
                // that total.
                if (inside <= 0.1) continue;
                // Only names one opening for the message. The first that the beam enters at all is
                // taken.
                var at = floor.First(x => StructuralLayoutValidator.LengthInFloorOpenings(b.Start, b.End, new[] { x }, members, b.WidthM * 0.5 + 0.03) > 0);
                v.Add(LayoutViolation.Error("beam_in_slab_opening", StructuralLayoutValidator.Tag(b),
                    $"Beam {StructuralLayoutValidator.Tag(b)} runs {StructuralLayoutValidator.F(inside)} m INSIDE the opening of slab " +
                    $"{StructuralLayoutValidator.Tag(at.Slab)} at z = {StructuralLayoutValidator.F(at.Slab.ElevationZ)} ({Describe(at.Hole)}). An opening in a floor " +
                    $"stays clear: a beam frames it along its edge, the beam's face on the edge, and never stands in it. Stop the beam at " +
                    $"the beam framing the opening, or move it onto the edge."));
            }
        }

        private static string Describe(List<Vec3> hole) =>
            $"x {StructuralLayoutValidator.F(hole.Min(p => p.X))}..{StructuralLayoutValidator.F(hole.Max(p => p.X))}, y {StructuralLayoutValidator.F(hole.Min(p => p.Y))}..{StructuralLayoutValidator.F(hole.Max(p => p.Y))}";

        /// <summary>Structural slabs are also design decisions. Require a declared purpose so
        /// a plausible but unjustified slab geometry cannot pass as an engineering judgement.</summary>
        public static void PurposeStated(List<PlacedMember> slabs, List<LayoutViolation> v)
        {
            foreach (var s in slabs)
            {
                // A reason of only whitespace counts as no reason.
                if (!string.IsNullOrWhiteSpace(s.Reason)) continue;
                v.Add(LayoutViolation.Warning("slab_purpose_not_stated", StructuralLayoutValidator.Tag(s),
                    $"Slab {StructuralLayoutValidator.Tag(s)} was sent with no 'reason'. State what supports it and how it behaves: which walls/beams carry its edges, " +
                    $"whether it spans one way or two, which direction it spans and why, and what its openings are. A slab is not created to fill an empty architectural area, and NOT " +
                    $"every room needs its own slab — the boundary comes from the real structural support system, not from room boundaries. If no valid support system can be identified " +
                    $"for an area, flag it for structural review instead of drawing a slab there."));
            }
        }
    }
}
