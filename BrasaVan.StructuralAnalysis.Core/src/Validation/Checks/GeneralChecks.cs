/*
 * Runs the general layout rules as separate named checks. Each check adds errors or warnings to
 * the caller's list v instead of throwing, so one pass can report many problems. Degenerate sends
 * beams and columns to a line-shape check and slabs to an outline check. Duplicates compares
 * members of the same type pairwise, and InsideSlabOutline tests column bases and beam ends
 * against slab outlines and wall corridors. EveryLevelFramed compares member elevations with the
 * given level list, while TopLevelHasPurpose and ColumnsSupported rely on TopLevelColumns and
 * UnsupportedColumns for the structural judgement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>
    /// The general-layout rules of <see cref="StructuralLayoutValidator"/>, one named check per
    /// rule.
    /// </summary>
    internal static class GeneralChecks
    {
        /// <summary>missing_endpoint, zero_length, zero_section, column_section_below_minimum,
        /// bad_outline.</summary>
        public static void Degenerate(IReadOnlyList<PlacedMember> members, List<LayoutViolation> v)
        {
            foreach (var m in members)
            {
                // Members of any other type are not checked here.
                if (m.Type == PlacedMemberType.Beam || m.Type == PlacedMemberType.Column)
                    DegenerateLine(m, v);
                else if (m.Type == PlacedMemberType.Slab)
                    DegenerateSlab(m, v);
            }
        }

        private static void DegenerateLine(PlacedMember m, List<LayoutViolation> v)
        {
            string tag = StructuralLayoutValidator.Tag(m);
            // A missing endpoint ends the check with this single error, because no length can be
            // measured. The section is then not checked either.
            if (m.Start == null || m.End == null)
            { v.Add(LayoutViolation.Error("missing_endpoint", tag,
                $"{m.Type} has no start and/or end point.")); return; }

            double len = StructuralLayoutValidator.Dist3(m.Start, m.End);
            // A zero-length member still goes on to the section check, so it can carry two errors.
            if (len < 1e-4)
                v.Add(LayoutViolation.Error("zero_length", tag,
                    $"{m.Type} start and end are the same point ({StructuralLayoutValidator.F(m.Start)}); "
                    + $"length {StructuralLayoutValidator.F(len)} m. It cannot be drawn."));

            // Beams only need a positive section and have no minimum size.
            if (m.Type == PlacedMemberType.Beam)
            {
                if (m.WidthM < 1e-4 || m.DepthM < 1e-4)
                    v.Add(LayoutViolation.Error("zero_section", tag,
                        $"Beam section is {StructuralLayoutValidator.F(m.WidthM)} × "
                        + $"{StructuralLayoutValidator.F(m.DepthM)} m; both must be greater than zero."));
            }
            else
            {
                if (m.WidthM < 1e-4 || m.DepthM < 1e-4)
                {
                    v.Add(LayoutViolation.Error("zero_section", tag,
                        $"Column section is {StructuralLayoutValidator.F(m.WidthM)} × "
                        + $"{StructuralLayoutValidator.F(m.DepthM)} m; both must be greater than zero."));
                    // Returning here keeps a zero section from also being reported as below the
                    // minimum.
                    return;
                }
                // Sorting the sides makes the rule independent of orientation. 0.25 × 0.6 and 0.6
                // × 0.25 both pass, 0.3 × 0.5 fails on the long side (0.5 < 0.6), and 0.2 × 0.8
                // fails on the short side. The 1e-6 slack lets values such as 0.2499999 through.
                double lo = Math.Min(m.WidthM, m.DepthM), hi = Math.Max(m.WidthM, m.DepthM);
                if (lo < 0.25 - 1e-6
                    || hi < 0.6 - 1e-6)
                {
                    v.Add(LayoutViolation.Error("column_section_below_minimum", tag,
                        $"Column {tag} is {StructuralLayoutValidator.F(m.WidthM)} × "
                        + $"{StructuralLayoutValidator.F(m.DepthM)} m, smaller than the standard "
                        + $"{StructuralLayoutValidator.F(0.25)} × "
                        + $"{StructuralLayoutValidator.F(0.6)} m "
                        + "section. Columns are NEVER cut down: restore the full section "
                        + "(width_m/depth_m = 0.25/0.6 or 0.6/0.25, whichever orientation matches the "
                        + "wall) and solve the placement problem by MOVING the column instead. A larger "
                        + "section is fine; a smaller one is not."));
                }
            }
        }

        private static void DegenerateSlab(PlacedMember m, List<LayoutViolation> v)
        {
            string tag = StructuralLayoutValidator.Tag(m);
            // The area is computed only when there are at least three points. The ?? 0 reports a
            // null outline as 0 points.
            if (m.Outline == null || m.Outline.Count < 3)
                v.Add(LayoutViolation.Error("bad_outline", tag,
                    $"Slab outline has {(m.Outline?.Count ?? 0)} point(s); at least 3 are required."));
            else if (Math.Abs(StructuralLayoutValidator.SignedArea(m.Outline)) < 1e-4)
                v.Add(LayoutViolation.Error("bad_outline", tag,
                    "Slab outline encloses no area (points are collinear or coincident)."));
            // Thickness is checked whatever the outline result, so a slab can get both bad_outline
            // and zero_section.
            if (m.ThicknessM < 1e-4)
                v.Add(LayoutViolation.Error("zero_section", tag,
                    $"Slab thickness is {StructuralLayoutValidator.F(m.ThicknessM)} m; it must be greater than zero."));
        }

        /// <summary>duplicate_member.</summary>
        public static void Duplicates(IReadOnlyList<PlacedMember> members,
            List<LayoutViolation> v, double tolM)
        {
            // Compares each pair once, so three coincident members yield three warnings, each
            // tagged on the later member of its pair.
            for (int i = 0; i < members.Count; i++)
            {
                var a = members[i];
                if (a.Start == null || a.End == null) continue;
                for (int j = i + 1; j < members.Count; j++)
                {
                    var b = members[j];
                    // Only members of the same type are compared, so a beam and a column on the
                    // same points are not duplicates.
                    if (b.Type != a.Type || b.Start == null || b.End == null) continue;
                    // Endpoints match in either direction. A beam (0,0)-(5,0) and another
                    // (5,0)-(0,0) count as the same when each paired distance is under tolM.
                    bool same = (StructuralLayoutValidator.Dist3(a.Start, b.Start) < tolM
                        && StructuralLayoutValidator.Dist3(a.End, b.End) < tolM)
                        || (StructuralLayoutValidator.Dist3(a.Start, b.End) < tolM
                        && StructuralLayoutValidator.Dist3(a.End, b.Start) < tolM);
                    if (same)
                        v.Add(LayoutViolation.Warning("duplicate_member", StructuralLayoutValidator.Tag(b),
                            $"{b.Type} {StructuralLayoutValidator.Tag(b)} duplicates "
                            + $"{StructuralLayoutValidator.Tag(a)} (same endpoints within "
                            + $"{StructuralLayoutValidator.F(tolM)} m). Remove one."));
                }
            }
        }

        /// <summary>outside_footprint — every structural point inside a slab outline or a
        /// wall's centreline corridor.</summary>
        public static void InsideSlabOutline(List<PlacedMember> beams, List<PlacedMember> columns,
            List<List<Vec3>> outlines, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<LayoutViolation> v, double tolM)
        {
            // With no slab outlines, no point is checked at all, and wall corridors are not
            // consulted either.
            if (outlines.Count == 0) return;
            // Only a column's Start is tested, and it is labelled as its base.
            foreach (var c in columns) CheckPoint(c, c.Start, "base", outlines, walls, v, tolM);
            foreach (var b in beams)
            {
                CheckPoint(b, b.Start, "start", outlines, walls, v, tolM);
                CheckPoint(b, b.End, "end", outlines, walls, v, tolM);
            }
        }

        private static void CheckPoint(PlacedMember m, Vec3 p, string what,
            List<List<Vec3>> outlines, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<LayoutViolation> v, double tolM)
        {
            if (p == null) return;
            // A point passes when it is inside any outline or within tolM of an outline edge. This
            // accepts points lying on or just past the slab edge.
            if (outlines.Any(o => StructuralLayoutValidator.PointInPolygon(p, o)
                || StructuralLayoutValidator.DistanceToPolygonEdge(p, o) <= tolM)) return;
            // Otherwise a point passes when it is within half the wall thickness plus tolM of a
            // wall centreline. With a 0.2 wall and tolM 0.05, a point 0.14 away passes and one
            // 0.16 away fails.
            if (walls != null && walls.Any(w => StructuralLayoutValidator.DistanceToSegment(p, w.A, w.B)
                <= w.ThicknessM * 0.5 + tolM)) return;

            // outlines is non-empty here because of the early return in InsideSlabOutline, so Min
            // always has a value to return.
            double nearest = outlines.Min(o => StructuralLayoutValidator.DistanceToPolygonEdge(p, o));
            v.Add(LayoutViolation.Error("outside_footprint", StructuralLayoutValidator.Tag(m),
                $"{m.Type} {what} at ({StructuralLayoutValidator.F(p.X)}, {StructuralLayoutValidator.F(p.Y)}) lies "
                + $"outside every slab outline — {StructuralLayoutValidator.F(nearest)} m beyond the "
                + "nearest edge, and is not standing in a wall either. It would be drawn outside the "
                + "building. Use the floor 'outline' polygon from inspect_structural_geometry, not a "
                + "bounding rectangle."));
        }

        /// <summary>level_not_framed.</summary>
        public static void EveryLevelFramed(List<PlacedMember> columns, List<PlacedMember> beams,
            List<PlacedMember> slabs, IReadOnlyList<double> levelElevationsM, List<LayoutViolation> v)
        {
            // With fewer than two levels there is no level above the lowest to check.
            if (levelElevationsM == null || levelElevationsM.Count < 2) return;
            var levels = levelElevationsM.OrderBy(z => z).ToList();
            // The loop starts at index 1, so the lowest level after sorting is never required to
            // be framed.
            for (int i = 1; i < levels.Count; i++)
            {
                double z = levels[i];
                // Each test allows 1.0 either side of the level, and only column End points and
                // beam Start points are compared.
                bool colTop = columns.Any(c => c.End != null && Math.Abs(c.End.Z - z) <= 1.0);
                bool beam = beams.Any(b => b.Start != null && Math.Abs(b.Start.Z - z) <= 1.0);
                bool slab = slabs.Any(s => Math.Abs(s.ElevationZ - z) <= 1.0);
                // A level with a column top and a beam passes even without a slab. The slab test
                // only changes the wording of the message.
                if (colTop && beam) continue;
                var missing = new List<string>();
                if (!colTop) missing.Add("no columns rise to it");
                if (!beam) missing.Add("no beams frame it");
                if (!slab) missing.Add("no slab covers it (needed unless the model already has a real floor there)");
                // One warning is added per unframed level, tagged with its elevation rather than a
                // member.
                v.Add(LayoutViolation.Warning("level_not_framed", "level_z=" + StructuralLayoutValidator.F(z),
                    $"The level at z = {StructuralLayoutValidator.F(z)} m has {string.Join(", and ", missing)}. "
                    + "EVERY level of the building gets its own structural layout — columns rising to it, "
                    + "beams framing it, and a slab — not just the floor you designed first. Generate "
                    + "LEVEL BY LEVEL from the lowest upward, completing columns, then beams, then slabs for "
                    + "each level before starting the next; do not stop here and do not wait to be asked to "
                    + "continue. Take this level's walls and rooms from inspect_structural_geometry exactly "
                    + "as you did for the first, and repeat the column line established below rather than "
                    + "re-planning the grid per storey. Reported as a WARNING, not an error, only because a "
                    + "layout is legitimately sent in several batches: it clears itself once the remaining "
                    + "levels arrive — so keep generating."));
            }
        }

        /// <summary>column_supports_nothing, beam_carries_nothing — top level only.</summary>
        public static void TopLevelHasPurpose(IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, List<LayoutViolation> v)
        {
            // TopLevelColumns decides which elevations count. An empty ColumnLevels result skips
            // the beams as well as the columns.
            var candidates = TopLevelColumns.CandidateLevels(members, floors);
            var levels = TopLevelColumns.ColumnLevels(members, floors, candidates);
            if (levels.Count == 0) return;

            foreach (var m in members)
            {
                if (m.Type == PlacedMemberType.Column && m.Start != null)
                {
                    // A column without End uses its Start height as its top. Otherwise the higher
                    // endpoint is taken, so columns drawn downward are handled the same way.
                    double top = m.End == null ? m.Start.Z : Math.Max(m.Start.Z, m.End.Z);
                    // onCeiling is passed to Unneeded and also chooses the message. The warning
                    // needs the top within 0.3 of a level from ColumnLevels.
                    bool onCeiling = candidates.Any(z => Math.Abs(top - z) <= 0.3 + 1e-6);
                    bool topLevel = levels.Any(z => Math.Abs(top - z) <= 0.3 + 1e-6);
                    if (!topLevel || !TopLevelColumns.Unneeded(m, members, floors, onCeiling)) continue;
                    v.Add(LayoutViolation.Warning("column_supports_nothing", StructuralLayoutValidator.Tag(m),
                        onCeiling
                            ? $"Column {StructuralLayoutValidator.Tag(m)} ends at the top (z = {StructuralLayoutValidator.F(top)}) with no structural slab or floor over it and nothing "
                              + "resting on it (no column above, no beam carrying a slab). At the top level a column stays only where a slab is over it — remove it."
                            : $"Column {StructuralLayoutValidator.Tag(m)} ends at z = {StructuralLayoutValidator.F(top)} with no slab or floor over it and nothing "
                              + "resting on it (no column above, no beam on it). A column continues only where it supports something above — terminate it on the level below, or remove it."));
                }
                else if (m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                {
                    double bz = StructuralLayoutValidator.BeamZ(m);
                    // Beams are tested against the candidate levels rather than ColumnLevels,
                    // using the height BeamZ gives.
                    if (!candidates.Any(z => Math.Abs(bz - z) <= 0.3 + 1e-6)) continue;
                    if (TopLevelColumns.CarriesSomething(m, members, floors)) continue;
                    v.Add(LayoutViolation.Warning("beam_carries_nothing", StructuralLayoutValidator.Tag(m),
                        $"Beam {StructuralLayoutValidator.Tag(m)} at the top (z = {StructuralLayoutValidator.F(bz)}) has no slab over or beside it and no column on it "
                        + "— it carries nothing. At the top level a beam stays only where it carries a slab — remove it."));
                }
            }
        }

        /// <summary>column_unsupported — every column ends under a slab, every base column
        /// stands on a foundation.</summary>
        public static void ColumnsSupported(List<PlacedMember> columns,
            IReadOnlyList<PlacedMember> membersWithFoundations,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            List<LayoutViolation> v)
        {
            // Columns missing either endpoint are left out of both the lowest-base search and the
            // checks.
            var cols = columns.Where(c => c.Start != null && c.End != null).ToList();
            if (cols.Count == 0) return;
            // With columns based at -1.5 and 3.0, huntZ is -1.5. A column based at -1.3 is within
            // 0.3 and must have a foundation, while one based at 3.0 does not need one.
            double huntZ = cols.Min(c => Math.Min(c.Start.Z, c.End.Z)); // the lowest column base
            foreach (var c in cols)
            {
                double top = Math.Max(c.Start.Z, c.End.Z);
                double huntTop = Math.Min(c.Start.Z, c.End.Z);
                // Because of the else-if, a column with no slab at its top gets only that warning,
                // even if it also lacks a foundation.
                if (!UnsupportedColumns.HasSlabAtTop(c, membersWithFoundations, floors, stairInfo))
                    v.Add(LayoutViolation.Warning("column_unsupported", StructuralLayoutValidator.Tag(c),
                        $"Column {StructuralLayoutValidator.Tag(c)} has no slab at its top (z = "
                        + $"{StructuralLayoutValidator.F(top)}). Every column ends under a slab — remove "
                        + "it, or put a slab over it."));
                else if (Math.Abs(huntTop - huntZ) <= 0.3 + 1e-6
                    && UnsupportedColumns.BaseSupport(c, membersWithFoundations) == null)
                    v.Add(LayoutViolation.Warning("column_unsupported", StructuralLayoutValidator.Tag(c),
                        $"Column {StructuralLayoutValidator.Tag(c)} at the lowest level (z = "
                        + $"{StructuralLayoutValidator.F(huntTop)}) has no isolated foundation under it. "
                        + "Every column stands on a foundation or on the column below — preview its batch "
                        + "with foundations=true, or remove it."));
            }
        }
    }
}
