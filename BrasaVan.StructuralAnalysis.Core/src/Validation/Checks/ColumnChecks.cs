using BrasaVan.StructuralAnalysis.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    /// <summary>Column checks of the structural layout validator.</summary>
    internal static class ColumnChecks
    {
	public static void HaveHeight(List<PlacedMember> columns, List<LayoutViolation> v)
    {
        foreach (var c in columns)
        {
            if (c.Start == null || c.End == null) continue;
            // Ends closer than 0.1 mm in Z count as no height. Columns missing either end are
            // skipped rather than reported.
            if (Math.Abs(c.End.Z - c.Start.Z) < 1e-4)
                v.Add(LayoutViolation.Error("column_no_height", Tag(c),
                    $"Column base and top are both at z = {F(c.Start.Z)} m, so it has no height. " +
                    "Take base/top from the wall base_z/top_z or the levels list."));
        }
    }
	public static void InsideBuilding(List<PlacedMember> columns, List<List<Vec3>> outlines, IReadOnlyList<WallLine> walls, List<LayoutViolation> v)
    {
        if (outlines.Count == 0) return; // no outline on the job at all -> nothing to judge against

        foreach (var c in columns.Where(c => c.Start != null))
        {
            double outside = FootprintOutsideM(c, c.Start.X, c.Start.Y, c.WidthM, c.DepthM, outlines, walls);
            // Up to 1 cm outside the building is tolerated.
            if (outside <= 0.01) continue;

            if (IsKeptForReview(c))
                v.Add(LayoutViolation.Warning("column_kept_outside_building", Tag(c),
                    $"REVIEW: column {Tag(c)} ({F(c.WidthM)} x {F(c.DepthM)} m at ({F(c.Start.X)}, {F(c.Start.Y)})) " +
                    $"extends {F(outside)} m outside the building. It was kept on purpose: no valid position brings it " +
                    "inside, and it is needed (perimeter, building corner, a column above it or the span). Check it " +
                    "against the architecture and decide how its edge meets the facade."));
            else
                v.Add(LayoutViolation.Error("column_outside_building", Tag(c),
                    $"Column {Tag(c)} ({F(c.WidthM)} x {F(c.DepthM)} m at ({F(c.Start.X)}, {F(c.Start.Y)})) " +
                    $"extends {F(outside)} m outside the building — its full footprint must lie inside the building / " +
                    "slab boundary (or inside a wall of its storey), not only its centre. Move it the least distance " +
                    "that brings the whole section inside, or remove it if no valid position exists."));
        }
    }
	public static void MinSpacing(List<PlacedMember> columns, List<LayoutViolation> v, double minSpacingM, IReadOnlyList<Vec3>? corners = null)
    {
        // A zero or negative minimum switches the check off.
        if (minSpacingM <= 0) return;
        for (int i = 0; i < columns.Count; i++)
        {
            var a = columns[i];
            if (a.Start == null) continue;
            for (int j = i + 1; j < columns.Count; j++)
            {
                var b = columns[j];
                if (b.Start == null) continue;
                // Columns whose bases differ by more than 1 mm stand on different levels and are
                // never compared. Each pair is visited once (j > i) and reported against the later
                // column.
                if (Math.Abs(a.Start.Z - b.Start.Z) > 1e-3) continue; // different levels
                // Both stand at the same level, so the check is over plan: the distance is measured
                // between the column faces.
	                double gap = Dist2(a.Start, b.Start)
                    - (ColumnHalfExtent(a, b.Start.X - a.Start.X, b.Start.Y - a.Start.Y)
                    + ColumnHalfExtent(b, b.Start.X - a.Start.X, b.Start.Y - a.Start.Y));
				// Two columns that each hold their own building corner are kept and only warned about.
				if (gap < minSpacingM - 1e-6)
				{
					// Only pairs with gap >= 0 can get the corner warning, so overlapping pairs
					// stay errors even at corners. HoldsCorner reads c.Start without a check,
					// which holds here because both columns have passed the null test.
					if (gap >= 0 && HoldsCorner(a, columns, corners) && HoldsCorner(b, columns, corners))
						v.Add(LayoutViolation.Warning("corner_columns_close", Tag(b),
							$"Columns {Tag(a)} and {Tag(b)} are {F(gap)} m apart finish-to-finish, closer than the minimum spacing of {F(minSpacingM)} m, but each is " +
							"the only column at its own building corner — both are kept."));
					else
						v.Add(LayoutViolation.Error("columns_too_close", Tag(b),
							$"Columns {Tag(a)} and {Tag(b)} are {F(gap)} m apart finish-to-finish, closer than the configured minimum spacing of {F(minSpacingM)} m. " +
							"Remove one of them or move them apart."));
				}
            }
        }
    }

	/// <summary>True when <paramref name="c"/> is the only column of its level at some building corner.</summary>
	static bool HoldsCorner(PlacedMember c, List<PlacedMember> columns, IReadOnlyList<Vec3>? corners) =>
		corners != null && corners.Any(k => IsAtCorner(c, k)
			&& !columns.Any(o => !ReferenceEquals(o, c) && o.Start != null
				&& Math.Abs(o.Start.Z - c.Start!.Z) <= 1e-3 && IsAtCorner(o, k)));
	public static void MaxSpan(List<PlacedMember> beams, List<PlacedMember> columns, List<LayoutViolation> v,
         double tolM, double maxSpacingM, IReadOnlyList<PlacedMember> members, IReadOnlyList<WallLine> walls,
         List<List<Vec3>> outlines, IReadOnlyList<WallOpening> openings, IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StairInfo> stairInfo,
         double minSpacingM)
    {
        if (maxSpacingM <= 0) return; // rule switched off

        foreach (var span in ColumnSpansAlongBeamLines(beams, columns, tolM))
        {
            // The 1e-6 allowance lets a span of exactly the maximum pass.
            if (span.ClearM <= maxSpacingM + 1e-6) continue;

            // A column must stand in a wall. With walls present, the resolver looks for a position that
            // relieves the span; where there is none, the long span is only a warning.
            bool relievable = walls == null || walls.Count == 0 || ColumnSpanResolver.FindReliefPosition(span, members.ToList(), walls,
                outlines, openings, stairs, stairInfo, maxSpacingM, minSpacingM) != null;

            var names = string.Join(", ", span.Beams.Select(Tag).Distinct());

            // Member comes from Beams[0], so every span must carry at least one beam. A span along
            // X lies on a line of constant Y, which is why the line is named by the other axis.
            v.Add(new LayoutViolation
            {
                Severity = relievable ? "error" : "warning",
                Code = "column_span_too_long",
                Member = Tag(span.Beams[0]),
                Message = $"Columns {Tag(span.A)} and {Tag(span.B)} are {F(span.ClearM)} m apart finish-to-finish along the beam " +
                          $"line {(span.AlongX ? "Y" : "X")} = {F(span.Line)} (beam(s) {names}), beyond the configured maximum column spacing of {F(maxSpacingM)} m. " +
                          (relievable
                              ? "Add an intermediate column in the wall between them and split the beam there."
                              : "No intermediate column can stand anywhere along it — every position is a door, window or opening, outside a wall, or too close to another column — so the long span is kept: size its beam for the full span and state this in the Notes / Warnings."),
            });
        }
    }

	/// <summary>
	/// A column should be oriented the same way as the beam it carries — its long side along the span.
	///
	/// Reported as a warning: turning the column over can pull against the wall rule, because the long
	/// side then no longer runs along the wall the column stands in. The engineer has to weigh the two.
	/// </summary>
	public static void OrientedWithTheirBeams(List<PlacedMember> columns, List<PlacedMember> beams, List<LayoutViolation> v)
    {
        foreach (var c in columns)
        {
            var carried = MainBeamAcross(c, beams);
            if (carried == null) continue;

            bool longNorthSouth = c.WidthM > c.DepthM;

            v.Add(LayoutViolation.Warning("column_not_aligned_with_beam", Tag(c),
                $"Column {Tag(c)} is {F(c.WidthM)} x {F(c.DepthM)} m, so its LONG side runs {(longNorthSouth ? "east-west" : "north-south")}, " +
                $"across the beam {Tag(carried)} it carries rather than along it. A column's strong axis should follow the beam whose span it takes. " +
                "Reported as a WARNING because it can pull against the wall rule (the long side also wants to run along the wall the column stands in) — weigh the two and say which you chose."));
        }
    }

	internal static PlacedMember? MainBeamAcross(PlacedMember c, List<PlacedMember> beams)
    {
        if (c.Start == null || Math.Abs(c.WidthM - c.DepthM) < 1e-6) return null; // square column: no orientation to align

        // The span this column carries is the LONGEST beam it is an end of. A stub that meets it at right
        // angles does not take the span, so it must not decide the orientation — that is why direction is
        // measured against the longest beam rather than against the first one found.
        var main = LongestBeamEndingOn(c, beams);
        if (main == null) return null; // carries no beam: not a load column, nothing to align it with

        double dx = main.End.X - main.Start.X, dy = main.End.Y - main.Start.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // This guards the division below against a beam with no run in plan.
        if (len < 1e-9) return null;

        // How much of the beam's run lies along the column's long side, as a fraction of the beam's length:
        // 1 when the beam runs along the long side, 0 when it runs across it. Below about cos 45° the beam
        // crosses the column the wrong way.
        bool enteringFromTheSide = c.WidthM > c.DepthM;
        // WidthM runs along X, so a wider-than-deep column measures the beam's X run and any other
        // column its Y run. Example: a beam with dx = 3, dy = 4 and len = 5 on a wider-than-deep
        // column gives a share of 0.6, below 0.7071, so the beam counts as crossing the column.
        double share = (enteringFromTheSide ? Math.Abs(dx) : Math.Abs(dy)) / len;

        return share >= 0.7071 ? null : main;
    }

	/// <summary>
	/// The beam that carries the span of a column: the longest beam it is an end of.
	/// </summary>
	static PlacedMember? LongestBeamEndingOn(PlacedMember c, List<PlacedMember> beams)
    {
        PlacedMember? main = null;
        double longest = 0;
        foreach (var item in beams)
        {
            if (item.Start == null || item.End == null) continue;

            // A beam meets the column only when one of its own ends lies within the column's half
            // extent in the beam's direction plus 5 cm. A beam that only passes the column mid-run
            // is not counted.
            double reach = ColumnHalfExtent(c, item.End.X - item.Start.X, item.End.Y - item.Start.Y) + 0.05;
            if (Dist2(item.Start, c.Start) > reach && Dist2(item.End, c.Start) > reach)
            {
                continue; // the beam does not meet this column at all
            }

            double span = Dist2(item.Start, item.End);
            // The comparison is strict, so of equal-length beams the first in the list wins.
            // Because longest starts at 0, a zero-length beam is never chosen.
            if (span > longest)
            {
                longest = span;
                main = item;
            }
        }

        return main;
    }
	public static void DoNotOverlap(List<PlacedMember> columns, List<LayoutViolation> v)
    {
        for (int i = 0; i < columns.Count; i++)
        {
            var a = columns[i];
            if (a.Start == null) continue;
            for (int j = i + 1; j < columns.Count; j++)
            {
                var b = columns[j];
                if (b.Start == null) continue;
	                if (Math.Abs(a.Start.Z - b.Start.Z) > 1e-3) continue;
				if (!ColumnsOverlap(a, a.Start.X, a.Start.Y, b, 1e-9)) continue;

	                // These extents treat both sections as rectangles centred on Start, with width
	                // along X and depth along Y. Example: two 0.4 m wide columns with centres at X
	                // = 0.0 and X = 0.3 overlap by 0.1 m in X.
	                double overlapX = (a.WidthM + b.WidthM) * 0.5 - Math.Abs(a.Start.X - b.Start.X);
	                double overlapY = (a.DepthM + b.DepthM) * 0.5 - Math.Abs(a.Start.Y - b.Start.Y);
					// Centres within 1 mm of each other count as one column drawn twice.
					bool same = Dist2(a.Start, b.Start) < 1e-3;
	                v.Add(LayoutViolation.Error("columns_overlap", Tag(b),
	                    same
						? $"Columns {Tag(a)} and {Tag(b)} stand at the SAME point ({F(a.Start.X)}, {F(a.Start.Y)}) — one column drawn twice. Delete one of them."
						: $"Columns {Tag(a)} ({F(a.WidthM)} x {F(a.DepthM)} m at {F(a.Start.X)}, {F(a.Start.Y)}) " +
	                    $"and {Tag(b)} ({F(b.WidthM)} x {F(b.DepthM)} m at {F(b.Start.X)}, {F(b.Start.Y)}) OVERLAP each other " +
	                    $"by {F(overlapX)} x {F(overlapY)} m ({F(overlapX * overlapY)} m2) — two columns cannot occupy the same space. " +
	                    "This is usually one column placed for each of the two walls meeting at a corner, both then flushed onto that same corner: a corner takes " +
	                    "ONE column, standing in both walls. DELETE one of them (move any beam that ended on the " +
	                    "deleted one onto the survivor), or, if they were meant to be separate supports, move them " +
	                    "far enough apart to clear each other and the configured minimum spacing."));
            }
        }
    }
	public static void PurposeStated(List<PlacedMember> columns, List<LayoutViolation> v)
    {
        foreach (var c in columns)
        {
            // A reason that is blank or only whitespace counts as missing.
            if (!string.IsNullOrWhiteSpace(c.Reason)) continue;
            v.Add(LayoutViolation.Warning("column_purpose_not_stated", Tag(c),
                $"Column {Tag(c)} was sent with no 'reason'. Before a column is drawn, answer: " +
                "WHAT LOAD does it carry, WHERE does that load come from, and WHERE is it transferred? " +
                "A column is warranted where beams intersect, at a building corner, at a major wall " +
                "intersection, on a structural grid line the frame already uses, or to break a beam/slab " +
                "span that is otherwise too long — and each of those is a sentence you can write. NEVER " +
                "place a column merely to complete a visually regular grid: structural necessity outranks " +
                "geometric regularity. If no clear purpose and load path can be established, do not " +
                "create the column — flag it for structural review instead."));
        }
    }
	/// <summary>
	/// A column is at a corner when its Start lies within 1.2 m of the corner point, boundary
	/// included. Start must not be null.
	/// </summary>
	internal static bool IsAtCorner(PlacedMember m, Vec3 k) => Dist2(m.Start, k) <= 1.2;
    }
}
