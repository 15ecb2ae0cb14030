/*
 * Turns the working list of placed members and their validation findings into report objects made
 * of anonymous types. There are five kinds: findings grouped by level, coverage for each level,
 * and schedules for columns, slabs and beams. LevelValidation, LevelCoverage and ReadyToCreate
 * share the same tests for what a level has. Columns are matched by their top, beams by their
 * start and slabs by their elevation, each within 1.0 m, and an on-grade slab within 0.3 m.
 * Findings are tied to members by their Member string. An untagged member falls back to a default
 * handle, for example "column" or "beam". Plan-only distance helpers at the end serve the column
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    /// <summary>
    /// Minimal, computed views of the working layout.
    ///
    /// Each view is derived from the placements themselves: where members
    /// actually landed, what carries what, the reason stated for each member
    /// and the findings against it, reported alongside the records.
    /// </summary>
    internal static class LayoutSchedules
    {
        // =====================================================================
        // Validation
        // =====================================================================

        /// <summary>
        /// Validation grouped by the storey each finding belongs to — the unit
        /// of work.  Findings that belong to no single level are reported as
        /// building-wide.
        /// </summary>
        internal static object LevelValidation(
            List<PlacedMember> scope,
            List<double> buildingLevels,
            List<LayoutViolation> violations,
            List<LayoutViolation> errors)
        {
            // Each violation is paired once with its level, and that pairing feeds both the
            // per-level lists and building_wide. A null level means the finding has no member tag
            // or no matching member. Each lookup scans the whole scope, so the cost grows with
            // violations times members.
            var attributed = violations.Select(v => new { V = v, Level = LevelOfViolation(scope, buildingLevels, v.Member) }).ToList();

            // all_clear reads only the separate errors list. The per-level blocker counts come
            // from each violation's own Severity field.
            return new
            {
                status             = "Violations grouped by the level they belong to. WORK THE LOOP PER LEVEL: detect → diagnose → correct → re-preview, and do NOT start the next level while the current one still has errors. 'passed' means that level has zero errors (warnings do not block, but answer them). 'building_wide' holds findings that belong to no single level — frame-wide balance, outline corners, stair groups, and cross-level continuity such as column stacking, which is by nature a finding about the relationship BETWEEN two levels.",
                all_clear          = errors.Count == 0,
                levels             = buildingLevels.Select(z =>
                {
                    // An exact-looking 1e-6 match works because LevelOfViolation returns an
                    // element of buildingLevels itself whenever that list is non-empty.
                    var here      = attributed.Where(a => a.Level.HasValue && Math.Abs(a.Level.Value - z) < 1e-6).ToList();
                    // The severity test is an ordinal, case-sensitive match on "error". Any other
                    // value, including "Error" or "warning", lands in warnings and does not block
                    // the level.
                    var blockers  = here.Where(a => a.V.Severity == "error").ToList();
                    var follow_up = here.Where(a => a.V.Severity != "error").ToList();
                    // Counts are taken before Distinct, so a level with two identical "code
                    // (member)" findings reports blockers = 2 but lists one entry.
                    return new
                    {
                        level_m  = Round(z),
                        blockers = blockers.Count,
                        warnings = follow_up.Count,
                        passed   = blockers.Count == 0,
                        blocking = blockers.Select(a => a.V.Code + " (" + a.V.Member + ")").Distinct().ToList(),
                        warning  = follow_up.Select(a => a.V.Code + " (" + a.V.Member + ")").Distinct().ToList(),
                    };
                }).ToList(),
                building_wide      = attributed.Where(a => a.Level == null).Select(a => $"[{a.V.Severity}] {a.V.Code} ({a.V.Member})").Distinct().ToList(),
            };
        }

        /// <summary>
        /// Both conditions must hold: no errors, and every level after the first is framed or on
        /// grade. With one level or none, only the errors list decides.
        /// </summary>
        internal static bool ReadyToCreate(
            List<PlacedMember> scope, List<double> buildingLevels, List<LayoutViolation> errors)
            => errors.Count == 0 && AllLevelsComplete(scope, buildingLevels);

        // =====================================================================
        // Coverage
        // =====================================================================

        /// <summary>
        /// One row per building level: does it have the columns reaching it,
        /// the beams that frame it and its own slab?  The base level and
        /// ground floors on grade are exempt from framing.
        /// </summary>
        internal static object LevelCoverage(List<PlacedMember> scope, List<double> buildingLevels)
        {
            // Uses the same predicates as each row's 'complete', so all_clear is true exactly when
            // every row after index 0 reads complete.
            bool ready = AllLevelsComplete(scope, buildingLevels);
            // Index 0 is treated as the base without checking elevations, so buildingLevels must
            // arrive lowest first. Example for level 3.0: a column whose top is at 3.8 is counted,
            // one topping out at 4.1 is not. next_step stays null on an on-grade level, because
            // the slab that makes it on grade (within 0.3 m) also passes the 1.0 m slab test.
            return new
            {
                status = "One row per building level, lowest first. Generate LEVEL BY LEVEL: columns, then beams, then slabs, then the next level — never all columns for the whole building first. 'complete' is true only when that level has columns reaching it, beams framing it AND its own structural slab. SEND A SLAB FOR EVERY LEVEL even where the model already has an architectural floor there — the structural slab is created as a separate Generic Model element, so the two coexist and an existing floor is not a reason to skip one. The lowest level is the BASE, where the first storey's columns START: it needs no beams, so it is exempt from 'complete' — but its ground floor is still a slab: keep it in slab_levels (the engine builds it as a SLAB ON GRADE on the fill, at its own level, with no beams under it, and adds any model floor level left out of slab_levels by itself). THE JOB IS NOT FINISHED until every non-exempt level here reads complete — check this before reporting the layout as done, and keep generating if any level is short.",
                all_clear = ready,
                levels = buildingLevels.Select((z, i) => new
                {
                    level_m        = Round(z),
                    role           = i == 0 ? "base (exempt from framing — columns start here; its ground floor is a slab on grade)"
                                   : (OnGradeLevel(scope, z) ? "ground floor on grade (exempt from framing — a slab on grade, no beams)"
                                                             : "suspended floor"),
                    columns        = scope.Count(m => m.Type == PlacedMemberType.Column && m.End != null && Math.Abs(m.End.Z - z) <= 1.0),
                    beams          = scope.Count(m => m.Type == PlacedMemberType.Beam && m.Start != null && Math.Abs(m.Start.Z - z) <= 1.0),
                    slabs          = scope.Count(m => m.Type == PlacedMemberType.Slab && Math.Abs(m.ElevationZ - z) <= 1.0),
                    complete       = i == 0 || OnGradeLevel(scope, z)
                                   ? true
                                   : (LevelHasColumns(scope, z) && LevelHasBeams(scope, z) && LevelHasSlab(scope, z)),
                    next_step      = (i > 0 && !LevelHasSlab(scope, z))
                                   ? "This level has no structural slab. Send one — an architectural floor already in the model does NOT count: the structural slab is created as its own Generic Model element and the two coexist."
                                   : null,
                }).ToList(),
            };
        }

        /// <summary>
        /// Skip(1) exempts the base. Every other level is accepted either as on grade or by having
        /// all three kinds of member, never by only some of them.
        /// </summary>
        private static bool AllLevelsComplete(List<PlacedMember> scope, List<double> buildingLevels)
            => buildingLevels.Count <= 1
               || buildingLevels.Skip(1).All(z => OnGradeLevel(scope, z)
                                                  || (LevelHasColumns(scope, z) && LevelHasBeams(scope, z) && LevelHasSlab(scope, z)));

        /// <summary>
        /// The storey a violation belongs to, or <c>null</c> when it belongs to
        /// none.  A column is read by its top, a beam by its start, a slab by
        /// its elevation, and the nearest building level is taken.
        /// </summary>
        private static double? LevelOfViolation(List<PlacedMember> scope, List<double> buildingLevels, string memberTag)
        {
            // A blank member tag cannot name a member, so the finding is reported as
            // building-wide.
            if (string.IsNullOrWhiteSpace(memberTag)) return null;
            // Matching ignores case. An untagged member answers to its lowercase type name, such
            // as "column" or "slab", which mirrors the default handles used by the schedules. The
            // first match wins, so with duplicate tags the earliest member in scope decides the
            // level.
            var m = scope.FirstOrDefault(x => string.Equals(
                string.IsNullOrWhiteSpace(x.Tag) ? x.Type.ToString().ToLowerInvariant() : x.Tag,
                memberTag, StringComparison.OrdinalIgnoreCase));
            // A tag that names no member in scope, such as a group or outline finding, also goes
            // to building-wide.
            if (m == null) return null;

            // A column falls back to its start and then to 0 when its top is missing. A beam falls
            // back to 0. Every other type uses ElevationZ.
            double z = m.Type switch
            {
                PlacedMemberType.Column => m.End?.Z ?? m.Start?.Z ?? 0,
                PlacedMemberType.Beam   => m.Start?.Z ?? 0,
                _                       => m.ElevationZ,
            };
            // With no building levels, the raw elevation is returned. It then matches no row and
            // is not building-wide either.
            if (buildingLevels.Count == 0) return z;
            // The nearest level is taken with no distance limit, so a member far from every level
            // is still assigned to one. Example: for levels 0, 3 and 6 and z = 4.4, the distances
            // are 4.4, 1.4 and 1.6, so the finding goes to 3. OrderBy is stable, so an exact tie
            // goes to the earlier level in the list.
            return buildingLevels.OrderBy(l => Math.Abs(l - z)).First();
        }

        /// <summary>
        /// Only End.Z is checked. A column whose End is its lower point reaches the level at its
        /// base, not its top.
        /// </summary>
        private static bool LevelHasColumns(IEnumerable<PlacedMember> members, double z)
            => members.Any(m => m.Type == PlacedMemberType.Column && m.End != null && Math.Abs(m.End.Z - z) <= 1.0);

        /// <summary>
        /// Only the start elevation is checked. A sloping beam counts at the level its Start sits
        /// on.
        /// </summary>
        private static bool LevelHasBeams(IEnumerable<PlacedMember> members, double z)
            => members.Any(m => m.Type == PlacedMemberType.Beam && m.Start != null && Math.Abs(m.Start.Z - z) <= 1.0);

        /// <summary>
        /// A ground floor that the engine built ON the fill — a slab on grade.
        /// It is deliberately exempt from the beam-framing requirement.
        /// </summary>
        private static bool OnGradeLevel(IEnumerable<PlacedMember> members, double z)
            => members.Any(m => m.Type == PlacedMemberType.Slab && m.OnGrade
                                            && Math.Abs(m.ElevationZ - z) <= 0.3 + 1e-6);

        /// <summary>
        /// Any slab within 1.0 m counts, whether on grade or suspended, and its outline is not
        /// inspected.
        /// </summary>
        private static bool LevelHasSlab(IEnumerable<PlacedMember> members, double z)
            => members.Any(m => m.Type == PlacedMemberType.Slab && Math.Abs(m.ElevationZ - z) <= 1.0);

        // =====================================================================
        // Columns
        // =====================================================================

        /// <summary>
        /// Columns listed with what each carries, what carries <em>it</em>, and
        /// why — so a design is reviewed as a design rather than as a pile of
        /// coordinates.  This is where a column that is only there to close a
        /// grid shows up.
        /// </summary>
        internal static object ColumnSchedule(List<PlacedMember> scope, List<LayoutViolation> violations)
        {
            // Columns missing either end are left out of the schedule without a row or a notice.
            var rows = scope.Where(m => m.Type == PlacedMemberType.Column && m.Start != null && m.End != null)
                .Select(c =>
                {
                    // All untagged columns share the handle "column". Findings recorded against
                    // "column" therefore appear on every untagged row.
                    string handle = string.IsNullOrWhiteSpace(c.Tag) ? "column" : c.Tag;
                    // Min and Max make base and top independent of which end was stored as Start.
                    double baseZ = Math.Min(c.Start.Z, c.End.Z), topZ = Math.Max(c.Start.Z, c.End.Z);

                    // A beam counts as carried when either end lies within half the column's
                    // larger section dimension plus 0.05 of the column's start. For a 0.4 x 0.6
                    // column that radius is 0.35 m. The distance is measured in plan, and the beam
                    // must start within 1.0 m of the column's top.
                    var carried = scope.Where(b => b.Type == PlacedMemberType.Beam && b.Start != null && b.End != null
                                                   && Math.Abs(b.Start.Z - topZ) <= 1.0
                                                   && (Near(b.Start, c.Start, c) || Near(b.End, c.Start, c)))
                                       .Select(b => string.IsNullOrWhiteSpace(b.Tag) ? "beam" : b.Tag)
                                       .Distinct().ToList();

                    // Only the first qualifying column is used. It must top out within 1.0 m of
                    // this column's base and stand within 0.3 m of it in plan, measured between
                    // their Start points.
                    var below = scope.FirstOrDefault(o => o.Type == PlacedMemberType.Column && !ReferenceEquals(o, c)
                                                          && o.Start != null && o.End != null && Math.Abs(o.End.Z - baseZ) <= 1.0
                                                          && Dist2(o.Start, c.Start) <= 0.3);
                    // The checks run in order: a column below, then a base at or under 0.01 m read
                    // as the foundation, then a beam passing within 0.3 m in plan. That beam must
                    // start no higher than 0.1 m above the base, and there is no lower bound.
                    // Example: a column at (2, 0.2) with base 3.0 and no column beneath, plus a
                    // beam at 3.05 from (0,0) to (6,0). The segment distance is 0.2, so the row
                    // reads "a transfer beam at its base level".
                    string carriedBelow = below != null ? $"column {(string.IsNullOrWhiteSpace(below.Tag) ? "column" : below.Tag)} below"
                                        : baseZ <= 0.01 ? "foundation (lowest level)"
                                        : scope.Any(b => b.Type == PlacedMemberType.Beam && b.Start != null && b.End != null
                                                         && b.Start.Z <= baseZ + 0.1
                                                         && DistToSeg(c.Start, b.Start, b.End) <= 0.3) ? "a transfer beam at its base level"
                                        : "NOTHING — no column below and no transfer beam";

                    // A column carried by a transfer beam still reports aligned = false. Findings
                    // are matched by exact, case-sensitive Member equality, unlike the
                    // case-insensitive lookup in LevelOfViolation.
                    return new
                    {
                        tag        = handle,
                        at_m       = new { X = Round(c.Start.X), Y = Round(c.Start.Y) },
                        base_m     = Round(baseZ),   // its FLOOR — where it lands on whatever it stands on
                        top_m      = Round(topZ),    // the level it supports
                        section    = $"{c.WidthM:0.###} x {c.DepthM:0.###} m" + (Math.Abs(c.RotationDeg) > 1e-6 ? $", turned {c.RotationDeg:0.#}° with its wall" : ""),
                        supports   = carried.Count > 0 ? string.Join(", ", carried) : "nothing measured onto it",
                        carried_by = carriedBelow,
                        aligned    = below != null || baseZ <= 0.01,
                        reason     = string.IsNullOrWhiteSpace(c.Reason) ? "NOT STATED" : c.Reason,
                        findings   = violations.Where(v => v.Member == handle).Select(v => "[" + v.Severity + "] " + v.Code).ToList(),
                    };
                }).ToList();

            return new
            {
                status = "One row per column: where it stands, its base/top elevation and section, what it carries (the beams and slabs measured onto it), what carries IT below (a column on the storey beneath, a transfer beam, or nothing), whether it aligns vertically with the floor below, your stated reason, and any violation against it. READ IT BEFORE DESCRIBING THE LAYOUT. A row whose reason is 'NOT STATED', or whose 'supports' and 'carried_by' do not bear out the reason given, is a column to justify properly or delete — structural necessity outranks geometric regularity, and a column placed only to complete a tidy grid has no place here.",
                columns = rows,
            };
        }

        // =====================================================================
        // Slabs
        // =====================================================================

        internal static object SlabSchedule(List<PlacedMember> scope, List<LayoutViolation> violations)
        {
            // A slab needs at least three outline points to form an area. Slabs with fewer points,
            // or with no outline, get no row.
            var rows = scope.Where(m => m.Type == PlacedMemberType.Slab && m.Outline != null && m.Outline.Count >= 3)
                .Select(s =>
                {
                    // Extents are the outline's axis-aligned bounding box, so a rotated or
                    // L-shaped slab reports the box and not its true shape.
                    double minX = s.Outline.Min(p => p.X), maxX = s.Outline.Max(p => p.X);
                    double minY = s.Outline.Min(p => p.Y), maxY = s.Outline.Max(p => p.Y);
                    // Example: an outline whose box is 8 m by 5 m with a thickness of 0.2 gives
                    // short_span_m = 5 and span_depth = 25. A thickness of 1e-6 or less reports
                    // span_depth as 0 instead of dividing.
                    double shortSpan = Math.Min(maxX - minX, maxY - minY);
                    // Untagged slabs all share the handle "slab", so their findings and
                    // unsupported-edge counts merge across those rows.
                    string handle = string.IsNullOrWhiteSpace(s.Tag) ? "slab" : s.Tag;
                    // unsupported_edges is a count of "slab_edge_unsupported" findings against
                    // this slab, not a list of the edges themselves.
                    return new
                    {
                        tag           = handle,
                        level_m       = Round(s.ElevationZ),
                        thickness_m   = Round(s.ThicknessM),
                        extents_m     = new { X = new { min = Round(minX), max = Round(maxX) }, Y = new { min = Round(minY), max = Round(maxY) } },
                        // The shorter side of the outline's bounding box.
                        short_span_m  = Round(shortSpan),
                        span_depth    = s.ThicknessM > 1e-6 ? Round(shortSpan / s.ThicknessM) : 0,
                        openings      = s.Holes?.Count ?? 0,
                        outline_pts   = s.Outline.Count,
                        reason        = string.IsNullOrWhiteSpace(s.Reason) ? "NOT STATED" : s.Reason,
                        unsupported_edges = violations.Where(v => v.Code == "slab_edge_unsupported" && v.Member == handle).Count(),
                        findings      = violations.Where(v => v.Member == handle).Select(v => "[" + v.Severity + "] " + v.Code).ToList(),
                    };
                }).ToList();

            return new
            {
                status = "One row per slab: its boundary extent, level, thickness, the supports found under each EDGE (measured), its estimated short span and span/depth ratio, its openings, your stated reason, and any violation against it. READ IT BEFORE DESCRIBING THE LAYOUT. 'unsupported_edges' lists edges with no beam or wall under them — each is either a defect or a deliberate cantilever, and you must say which. State the span direction and whether the slab is one-way or two-way in its reason; both follow from the supporting walls/beams and the shortest structural span, NOT from room orientation. Where no valid support system can be identified, flag it for structural review instead of drawing a slab.",
                slabs = rows,
            };
        }

        // =====================================================================
        // Beams
        // =====================================================================

        internal static object BeamSchedule(List<PlacedMember> scope, List<StructuralLayoutValidator.WallLine> wallLines, List<LayoutViolation> violations)
        {
            // span_m is the plan length only, so a sloping beam's rise is ignored. Each end's
            // support text comes from the validator with a 0.05 tolerance. As with the other
            // schedules, untagged beams share the handle "beam" when findings are matched.
            var rows = scope.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                .Select(b => new
                {
                    tag      = string.IsNullOrWhiteSpace(b.Tag) ? "beam" : b.Tag,
                    start_m  = new { X = Round(b.Start.X), Y = Round(b.Start.Y), Z = Round(b.Start.Z) },
                    end_m    = new { X = Round(b.End.X), Y = Round(b.End.Y), Z = Round(b.End.Z) },
                    span_m   = Round(Math.Sqrt((b.End.X - b.Start.X) * (b.End.X - b.Start.X)
                                              + (b.End.Y - b.Start.Y) * (b.End.Y - b.Start.Y))),
                    section  = $"{b.WidthM:0.###} x {b.DepthM:0.###} m",
                    // What each end LANDED ON, worked out by the engine's own
                    // support checks rather than inferred from how the end was
                    // requested.
                    end_1    = StructuralLayoutValidator.DescribeBeamEndSupport(b, b.Start, scope, wallLines, 0.05),
                    end_2    = StructuralLayoutValidator.DescribeBeamEndSupport(b, b.End, scope, wallLines, 0.05),
                    reason   = string.IsNullOrWhiteSpace(b.Reason) ? "NOT STATED" : b.Reason,
                    findings = violations.Where(v => v.Member == (string.IsNullOrWhiteSpace(b.Tag) ? "beam" : b.Tag))
                                         .Select(v => "[" + v.Severity + "] " + v.Code).ToList(),
                }).ToList();

            return new
            {
                status = "One row per beam: where it runs, what each END actually landed on (measured, not assumed), its clear span, the purpose you stated for it, and any violation against it. READ IT BEFORE DESCRIBING THE LAYOUT. A row whose reason is 'NOT STATED', or whose stated reason does not match what its supports and span show, is a beam to justify or delete — a beam is only warranted when it carries a wall, breaks an over-long slab span, supports another beam, frames a stair/slab opening, or transfers load to a column or bearing wall. Do not assume a wall needs a beam: check that the wall bears something and that the slab cannot already span safely between its existing supports.",
                beams = rows,
            };
        }

        // ---------------------------------------------------------------------

        private static double Dist2(Vec3 a, Vec3 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Gives the shortest plan distance from p to the segment a–b, ignoring Z throughout.
        /// </summary>
        private static double DistToSeg(Vec3 p, Vec3 a, Vec3 b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // A segment of near-zero length cannot be projected onto, so the distance to its first
            // point is used instead.
            if (len2 < 1e-12) return Dist2(p, a);
            // The projection parameter is clamped to 0..1 so the closest point stays on the
            // segment. Example: for a=(0,0), b=(4,0) and p=(5,1), t = 20/16 = 1.25, which clamps
            // to 1. The closest point is then (4,0), at a distance of √2 ≈ 1.414.
            double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            double cx = a.X + t * dx;
            double cy = a.Y + t * dy;
            return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
        }

        /// <summary>A beam end within half a column's width (plus slack) of its centre.</summary>
        private static bool Near(Vec3 beamEnd, Vec3 columnCentre, PlacedMember column)
            => Dist2(beamEnd, columnCentre) <= Math.Max(column.WidthM, column.DepthM) * 0.5 + 0.05;

        /// <summary>
        /// Every reported number goes through this and is rounded to three decimals. Math.Round's
        /// default rounds exact midpoints to the even digit.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 3);
    }
}
