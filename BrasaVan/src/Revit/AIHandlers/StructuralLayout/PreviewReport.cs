/*
 * Turns a finished structural-layout preview into the reply an AI client reads: one nested
 * anonymous object whose property names are the keys of the returned JSON. Build is the entry
 * point. It takes the PreviewOutcome, which holds this call's batch, the full scope across
 * batches, the errors and warnings and the dry-run and append flags. It also takes the
 * StructuralLayoutEngine, which holds what each layout pass recorded. Each report section comes
 * from a private helper here or from report and schedule classes elsewhere. The helpers shown only
 * read their inputs, so the order of the properties affects only the order of keys in the reply,
 * not any result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    /// <summary>
    /// Builds the JSON an AI client reads back from "preview_structural_members" —
    /// pure formatting of what the preview already computed.
    /// </summary>
    internal static class PreviewReport
    {
        /// <summary>
        /// Caps the per-tag entries Changes lists; the added/removed/changed counts and
        /// changes_beyond_these still cover the whole list, so nothing goes uncounted when the list
        /// is cut.
        /// </summary>
        private const int MaxChangesListed = 40;

        /// <summary>
        /// The isolated foundation pads under the columns, the foundation level they sit
        /// on, and what the foundation pass changed.
        /// </summary>
        private static object Foundations(
            List<PlacedMember> scope,
            StructuralLayoutEngine layout)
        {
            // Fixed instruction text sent with every preview, whether or not any pad is in scope.
            // It tells the client the pads exist only in the preview until
            // create_structural_members runs after confirmation.
            string pads = "One rectangular isolated foundation (amber in the preview) "
                + "centred under each column of the first column batch at the lowest level, "
                + "its top on the foundation level, and the column extended down to it — no "
                + "gap between column and foundation. Check each pad sits under its column "
                + "before confirming; they are created only by create_structural_members "
                + "after the user confirms.";

            (double Elevation, string Name)? named = layout.FoundationLevel;
            // Both branches build anonymous objects with the same property names, types and order,
            // so C# gives them one anonymous type and the conditional compiles. When the model has
            // no foundation level, the reply reports -2.0 as the elevation instead of leaving it
            // out. The note explains that this value is assumed.
            var foundationLevel = named.HasValue
                ? new
                {
                    name = named.Value.Name,
                    elevation = Math.Round(named.Value.Elevation, 3),
                    note = "the model's foundation level"
                }
                : new
                {
                    name = "(none in the model)",
                    elevation = -2.0,
                    note = "Foundation level not in the model: assumed -2.0 m (rule of "
                        + "thumb, not from a standard). Add a level named Foundation to set it."
                };

            // Only Foundation members with a non-null Start become pads, so a foundation without a
            // position is left out of the list rather than failing on Start.X. End is treated as
            // the column's top: column_extended_down_m is End.Z minus the pad's top level, clamped
            // at 0. For example, End.Z 0.5 and ElevationZ -1.5 give 2.0. End.Z -2.0 over a pad top
            // of -1.5 gives 0, not -0.5. Lengths are rounded to 3 decimals, rotation to 1.
            return new
            {
                pad_note = pads,
                foundation_level = foundationLevel,
                foundation_actions = layout.FoundationActions.ConvertAll(
                    a => new { member = a.Member, what = a.What }),
                pads = scope
                    .Where(m => m.Type == PlacedMemberType.Foundation && m.Start != null)
                    .Select(f => new
                    {
                        tag = f.Tag,
                        column = f.ColumnTag,
                        x = Math.Round(f.Start.X, 3),
                        y = Math.Round(f.Start.Y, 3),
                        top_level_z = Math.Round(f.ElevationZ, 3),
                        width_m = Math.Round(f.WidthM, 3),
                        depth_m = Math.Round(f.DepthM, 3),
                        thickness_m = Math.Round(f.ThicknessM, 3),
                        rotation_deg = Math.Round(f.RotationDeg, 1),
                        column_top_z = f.End == null ? (double?)null : Math.Round(f.End.Z, 3),
                        column_extended_down_m = f.End == null
                            ? 0.0
                            : Math.Round(Math.Max(0, f.End.Z - f.ElevationZ), 3)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Assembles the whole reply. It reads counts from this call's batch and totals from the
        /// scope. It returns success = true unconditionally; validation failure is reported through
        /// 'validation', 'ready_to_create' and the summary text, not through this flag.
        /// </summary>
        internal static object Build(PreviewOutcome o, StructuralLayoutEngine layout)
        {
            // Scope is every member across all batches in the preview. Schedules, validation
            // listings, foundations and engine_total_members are computed over it, not over this
            // call's batch alone.
            List<PlacedMember> scope = o.Scope;
            // Violations feed the level validation and the column, slab and beam schedules. Errors
            // feed the summary's pass/fail sentence and ready_to_create.
            List<LayoutViolation> violations = o.Violations;
            List<LayoutViolation> errors = o.Errors;
            // The engine's wall lines are used by the beam schedule. The same list is passed
            // straight from layout to the slab-panel, eccentricity, recess and opening reports.
            List<StructuralLayoutValidator.WallLine> wallLines = layout.WallLines;
            // These four counts come from o.Batch, the members of this call only. With append,
            // they can be smaller than scope.Count, which is why the summary adds the cross-batch
            // total separately. A member whose type is none of the four is counted in none of
            // them.
            int beamCount = o.Batch.FindAll(m => m.Type == PlacedMemberType.Beam).Count,
                columnCount = o.Batch.FindAll(m => m.Type == PlacedMemberType.Column).Count,
                slabCount = o.Batch.FindAll(m => m.Type == PlacedMemberType.Slab).Count,
                foundationCount = o.Batch
                    .FindAll(m => m.Type == PlacedMemberType.Foundation).Count;

            // dry_run_notice, changes, auto_columns, level_holdouts_this_call and snapshot_id are
            // null when there is nothing to say. An empty SnapshotId is mapped to null as well, so
            // the client never sees an empty string there. The summary is built in four parts: the
            // lead sentence, the cross-batch total, the next step and the validation verdict. For
            // example, a non-dry-run append with 3 beams, 2 columns, 1 slab, 0 foundations and 12
            // members in scope gives "Preview extended: 3 beams, 2 columns, 1 slab(s), 0 isolated
            // foundation(s) in this batch (12 total across all batches). Open a 3D view to
            // review." plus either the passed sentence or "VALIDATION FAILED with N error(s)".
            return new
            {
                success = true,
                dry_run = o.DryRun,
                dry_run_notice = o.DryRun
                    ? "DRY RUN — nothing was drawn and the preview on screen is unchanged. "
                        + "Everything below was computed on the layout you sent: the corrected "
                        + "coordinates in 'column_alignment' and 'beam_column_trim', and every "
                        + "violation in 'level_validation'. Fix what is listed, dry-run again if "
                        + "needed, then call with commit_dry_run=true and NO members to draw "
                        + "exactly this layout (do not send the list again)."
                    : null,
                edits = o.Edits,
                auto_columns = AutoColumns(o),
                // What changed against the previous preview_structural_members call, by tag.
                changes = Changes(layout),
                level_holdouts_this_call = layout.HeldOut.Count == 0 ? null
                    : layout.HeldOut.ConvertAll(
                        a => new { scope = a.Member, what = a.What }),
                snapshot_id = string.IsNullOrEmpty(layout.SnapshotId)
                    ? null
                    : layout.SnapshotId,
                preview_elements_created = o.DrawnIds.Count,
                total_temporary_preview_elements = o.TotalPreviewElements,
                engine_total_members = scope.Count,
                walls_not_covered_by_a_floor = WallsNotCoveredByFloor(layout),
                beams_in_this_preview = beamCount,
                columns_in_this_preview = columnCount,
                slabs_in_this_preview = slabCount,
                isolated_foundations_in_this_preview = foundationCount,
                // Each foundation pad, the column it sits under and how far that column
                // was extended down to it.
                foundations = Foundations(scope, layout),
                // Columns snapped onto their walls. Empty when every column was already
                // aligned.
                column_alignment = ColumnAlignment(layout),
                // Columns moved, merged or added by the column placement and spacing pass.
                column_placement = ColumnPlacement(layout),
                slab_system = SlabSystems.Report(o.RequestedSlabSystem, layout.SlabSystemKey, layout.SlabSystem),
                slab_levels = SlabThickness.LevelReport(scope, layout.SlabLevelMode),
                slab_recesses = RecessedAreas.Report(scope, layout.Recesses, layout.WallLines),
                openings = OpeningFraming.Report(scope, layout.WallLines, layout.OpeningFramingActions),
                slab_resolution = SlabResolution(layout),
                // Parts of a slab reaching past the floor below.
                cantilevers = Cantilevers(layout),
                // Which strategy won the comparison: its name, and every strategy's score
                // so the user sees the alternatives.
                strategy = Strategy(layout),
                beam_connectivity = BeamConnectivity(layout),
                // The beam framing rules (1 to 11) applied automatically.
                beam_rules = BeamRules(layout),
                // Every beam's final section — height from its governing span, width
                // fitting its host wall — and how each span came out.
                beam_sizing = BeamSizing(layout),
                // Each slab panel's spans, their ratio and the type the engine works to.
                slab_panels = BeamRulesResolver.Panels(scope, layout.WallLines).ConvertAll(
                    p => new
                    {
                        slab = p.Slab,
                        lx_m = p.LxM,
                        ly_m = p.LyM,
                        longer_over_shorter = p.Ratio,
                        type = p.Type,
                        long_span_m = p.SpanM,
                        enclosed = p.Enclosed,
                        unsupported_sides = p.UnsupportedSides
                    }),
                // Beams sat away from the column they bear on.
                beam_eccentricity = BeamRulesResolver.Eccentricities(scope, layout.WallLines)
                    .ConvertAll(e => new
                    {
                        beam = e.Beam,
                        column = e.Column,
                        offset_m = e.OffsetM,
                        why = e.Why
                    }),
                // Stair connections framed around the openings they sit against: columns
                // moved to the opening's edge, trimmer beams cut back to it.
                stair_resolution = StairResolution(layout),
                // Columns that stood at an external stair's outside corner and were
                // removed.
                external_stair_columns_removed = ExternalStairColumnsRemoved(layout),
                // Every beam now runs exactly along X or Y: beams slanted by the client's
                // endpoints were straightened onto the line through one of their ends that
                // keeps both ends on a column, or removed where no such line exists — the
                // client frames the connection with grid-aligned members instead.
                beam_orientation = BeamOrientation(layout),
                // Beam ends moved to their column faces, beams levelled so both ends share
                // one z, and beams laid on their wall's line — all before anything is
                // drawn.
                beam_column_trim = BeamColumnTrim(layout),
                level_validation = LayoutSchedules.LevelValidation(scope, layout.SlabLevels, violations, errors),
                ready_to_create = LayoutSchedules.ReadyToCreate(scope, layout.SlabLevels, errors),
                level_coverage = LayoutSchedules.LevelCoverage(scope, layout.SlabLevels),
                column_schedule = LayoutSchedules.ColumnSchedule(scope, violations),
                slab_schedule = LayoutSchedules.SlabSchedule(scope, violations),
                beam_schedule = LayoutSchedules.BeamSchedule(scope, wallLines, violations),
                validation = Validation(o),
                summary = (o.DryRun
                        ? $"DRY RUN — nothing drawn. Checked {beamCount} beams, {columnCount} columns, {slabCount} slab(s), {foundationCount} isolated foundation(s)"
                        : $"Preview {(o.Append ? "extended" : "created")}: {beamCount} beams, {columnCount} columns, {slabCount} slab(s), {foundationCount} isolated foundation(s) in this batch")
                    + (o.Append ? $" ({scope.Count} total across all batches)" : "")
                    + (o.DryRun ? ". Fix anything below, then call with commit_dry_run=true (no members) to draw it." : ". Open a 3D view to review.")
                    + (errors.Count > 0
                        ? $" VALIDATION FAILED with {errors.Count} error(s) — fix the coordinates and preview again BEFORE creating."
                        : " Validation passed: every beam end lands on a support and every member sits inside the outline.")
            };
        }

        /// <summary>
        /// Reports the tag-level difference the engine recorded against the previous preview call,
        /// or null when it recorded none.
        /// </summary>
        private static object Changes(StructuralLayoutEngine layout)
        {
            // Kinds are matched as exact strings. An entry with any other Kind is still listed and
            // counted in changes_beyond_these, but falls in none of the added/removed/changed
            // counts.
            List<StableTags.Change> changes = layout.Changes;
            if (changes.Count == 0) return null;
            // Take keeps the engine's order of changes. For example, 55 changes give 40 listed
            // entries and changes_beyond_these = 15; 30 changes give all 30 and 0 because of the
            // Math.Max clamp.
            return new
            {
                summary = $"What changed against the previous "
                    + $"preview_structural_members call, by tag — tags stay the same for the same "
                    + $"member from call to call. Mention only what matters, in one or two plain "
                    + $"lines of your final reply.",
                added = changes.Count(c => c.Kind == "added"),
                removed = changes.Count(c => c.Kind == "removed"),
                changed = changes.Count(c => c.Kind == "changed"),
                changes = changes.Take(MaxChangesListed)
                    .Select(c => new { tag = c.Tag, kind = c.Kind, what = c.What }).ToList(),
                changes_beyond_these = Math.Max(0, changes.Count - MaxChangesListed)
            };
        }

        /// <summary>
        /// The columns the engine proposed because the client's design had none there,
        /// as far as they are still in the preview.
        /// </summary>
        private static object AutoColumns(PreviewOutcome o)
        {
            // A null AutoColumns list means no column was proposed on this call, and the whole
            // section is null. An empty but non-null list still produces a section with proposed =
            // 0.
            if (o.AutoColumns == null) return null;
            // Only columns that are still in the preview are listed.
            List<PlacedMember> present = o.AutoColumns.Where(c => o.Scope.Contains(c)).ToList();
            // proposed counts every engine-proposed column, while in_the_preview and the columns
            // list count only those still in scope. The gap between the two shows how many were
            // dropped later. Scope membership is tested with List.Contains, so it follows
            // PlacedMember's equality. bottom_z and top_z take the min and max of both ends, so a
            // column stored top-down still reports its bottom first.
            return new
            {
                proposed = o.AutoColumns.Count,
                in_the_preview = present.Count,
                note = "The first-level columns (and the corners of upper floors no column "
                    + "below reaches) proposed by the engine: building and stair corners, "
                    + "then wall junctions keeping the spacing. They are YOUR input now — "
                    + "review them against 'level_validation' and change them with 'edits' "
                    + "(remove / move / resize by tag) or add columns rows; never send them again.",
                columns = present.Select(c => new
                {
                    tag = c.Tag,
                    x = Math.Round(c.Start.X, 3),
                    y = Math.Round(c.Start.Y, 3),
                    bottom_z = Math.Round(Math.Min(c.Start.Z, c.End.Z), 3),
                    top_z = Math.Round(Math.Max(c.Start.Z, c.End.Z), 3)
                }).ToList()
            };
        }

        /// <summary>
        /// Walls no Revit Floor covers, which get no columns and no beams, and the
        /// members removed from them.
        /// </summary>
        private static object WallsNotCoveredByFloor(StructuralLayoutEngine layout)
        {
            // WallCover splits the walls by floor cover. Only the uncovered side is reported here,
            // with each wall's share on a floor and the reason it was judged uncovered.
            var split = layout.WallCover;
            var actions = layout.UncoveredRemovals;
            // Always returns a section, even with no uncovered walls: count is 0 and both lists
            // are empty, so the rule text reaches the client every time. Endpoints and share go
            // through Round, giving 3 decimals.
            return new
            {
                rule = "A wall no Revit Floor covers gets NO columns and NO beams: the walls "
                    + "are judged by the floor over them (the level they rise to; the floor "
                    + "they stand on where there is none there) — at least 50 % of the wall's "
                    + "length must lie on it.",
                count = split.Uncovered.Count,
                walls = split.Uncovered.ConvertAll(u => new
                {
                    start = new { x = Round(u.Wall.A.X), y = Round(u.Wall.A.Y) },
                    end = new { x = Round(u.Wall.B.X), y = Round(u.Wall.B.Y) },
                    share_on_floor = Round(u.Share),
                    why = u.Why
                }),
                // What the cleanup then did with the members already framed into those
                // walls.
                removed_members = actions.ConvertAll(a => new { member = a.Member, what = a.What })
            };
        }

        /// <summary>
        /// Where the columns actually stood after the column pass: the columns snapped
        /// onto their walls, with the counts of the pass and a summary of what it did.
        /// </summary>
        private static object ColumnAlignment(StructuralLayoutEngine layout)
        {
            // Corrections are the per-column moves of the wall-snapping pass. SnapDiag holds that
            // pass's counters, which appear unchanged under pass_diagnostics and drive which
            // summary is chosen.
            List<ColumnWallSnapper.Correction> corrections = layout.Corrections;
            ColumnWallSnapper.Diagnostics d = layout.SnapDiag;
            // The summary checks its cases in a fixed order, and the order matters. A model with
            // no walls also has zero perimeter plus interior walls, so the no-walls test has to
            // come first to give the more precise message. Only when walls were classified does
            // the count of corrections decide between "nothing was moved" and the long
            // explanation. The turned-column and fallback-envelope sentences are appended only
            // when their counters are set. For example, a 0.40 m column in a 0.20 m wall is moved
            // by 0.40/2 - 0.20/2 = 0.10 m, following the formula the text states. The corrected
            // coordinates and sizes are passed through without rounding.
            return new
            {
                count = corrections.Count,
                pass_diagnostics = new
                {
                    walls_checked = d.WallsSeen,
                    outlines_checked = d.OutlinesSeen,
                    walls_with_an_outline = d.PerimeterWalls,
                    walls_inside_the_building = d.InteriorWalls,
                    columns_with_no_wall_inside_them = d.ColumnsWithNoWall,
                    outward_flips_applied = d.OutwardFlipsApplied,
                    columns_left_in_place_edge_exactly_on_a_grid_line = d.GridAlignedColumns,
                    columns_given_two_shifts = d.ColumnsShiftedOnTwoWalls,
                    columns_given_one_shift = d.ColumnsShiftedOnOneWall,
                    columns_turned_so_more_of_each_one_is_buried_in_its_walls =
                        d.ColumnsTurnedForBetterHiding,
                    columns_that_would_have_opened_an_aperture_slid_clear =
                        d.ColumnsSlidClearOfOpenings,
                    used_fallback_envelope = d.UsedFallbackEnvelope
                },
                summary = d.WallsSeen == 0
                    ? "NO WALLS were found in the model at all, so no column could be checked "
                        + "against one — every coordinate above is exactly what was sent in, "
                        + "unshifted. If these columns are meant to stand in walls, confirm the "
                        + "walls actually exist in the model before relying on this preview."
                    : d.PerimeterWalls + d.InteriorWalls == 0
                        ? "Walls exist, but there was no floor/slab outline to classify them "
                            + "against AND the fallback envelope built from the walls' own "
                            + "endpoints could not be formed either (fewer than 3 distinct wall "
                            + "endpoints) — no column could be shifted, and every coordinate "
                            + "above is exactly what was sent in. Add a 'slab' member, or create "
                            + "a real floor, then preview again."
                        : corrections.Count == 0
                            ? "Every column was already aligned with its wall; nothing was moved."
                            : $"{corrections.Count} column(s) were automatically snapped onto their walls "
                                + $"before drawing — "
                                + $"each was SHIFTED ACROSS its wall by (its own dimension across that wall / 2) - "
                                + $"(that wall's thickness / 2), so one column face finishes flush with one wall "
                                + $"face and the whole of the excess projects from that one side (on an exterior "
                                + $"wall, inward). The same formula was used for every column against every wall, "
                                + $"exterior and interior. See 'columns_given_two_shifts' and "
                                + $"'columns_given_one_shift' above for the split: a column at the intersection "
                                + $"of two perpendicular walls got exactly TWO shifts — one horizontal, one "
                                + $"vertical, each from its own wall's thickness — and a column in a single wall "
                                + $"got exactly ONE, its other coordinate left as designed. "
                                + $"Designed sections are NEVER resized — a column at a corner/T-junction where "
                                + $"the wall is short may extend past that wall's nominal end rather than being "
                                + $"trimmed to fit it. "
                                + (d.ColumnsTurnedForBetterHiding > 0
                                    ? $"{d.ColumnsTurnedForBetterHiding} column(s) were also TURNED 90 degrees: each "
                                      + "column's section was tried both ways round, the share of it actually buried "
                                      + "inside its wall(s) measured for each, and the better one kept — the section "
                                      + "itself is unchanged, only which of its sides runs along the wall. Each one's "
                                      + "before/after percentage is in its 'Reason' below; use the width_m/depth_m "
                                      + "in 'to', not the ones you sent. "
                                    : "")
                                + (d.UsedFallbackEnvelope
                                    ? "NOTE: there was no real floor/slab outline, so perimeter-vs-interior "
                                      + "classification used a fallback envelope built from the walls' own "
                                      + "endpoints instead (see 'used_fallback_envelope') — an approximation "
                                      + "that can misjudge a wall on a genuinely concave (L-shaped, notched) "
                                      + "building; re-check once a real floor exists. "
                                    : "")
                                + $"USE THE CORRECTED COORDINATES BELOW when you describe the layout and when "
                                + $"you call create_structural_members.",
                corrected_columns = corrections.ConvertAll(c => new
                {
                    member = c.Member,
                    from = new { x = c.FromX, y = c.FromY,
                        width_m = c.FromWidthM, depth_m = c.FromDepthM },
                    to = new { x = c.ToX, y = c.ToY,
                        width_m = c.ToWidthM, depth_m = c.ToDepthM },
                    shift_m = c.DistanceM,
                    reason = c.Reason
                })
            };
        }

        /// <summary>
        /// Columns MOVED (off building rooms, pulled back inside the building,
        /// duplicates at the same intersection merged) before the preview was drawn,
        /// each distinct action listed once, with the final column-vs-opening check.
        /// </summary>
        private static object ColumnPlacement(StructuralLayoutEngine layout)
        {
            // The resolver can record the same action for a member more than once. Grouping on the
            // (Member, What) pair keeps the first entry of each group, and GroupBy yields groups
            // in order of first appearance, so the list keeps the pass's order. 'created' counts
            // the distinct actions. For example, three identical "moved off room" entries for one
            // column give one correction and created = 1, while two different actions on that
            // column stay two entries.
            List<ColumnPlacementResolver.Action> actions = layout
                .ColumnPlacement
                .GroupBy(a => (a.Member, a.What))
                .Select(g => g.First())
                .ToList();
            // OpeningCheck is the final column-versus-opening check, reported as counts plus
            // whatever the resolver left in Remaining, regardless of how many corrections were
            // made.
            ColumnPlacementResolver.OpeningCheck op = layout.OpeningCheck;
            return new
            {
                created = actions.Count,
                note = "Resolved automatically — report the important ones as engineering "
                    + "decisions: columns moved out of rooms onto the nearest wall of "
                    + "their storey, pulled back inside the building, duplicates at one "
                    + "intersection merged (the better-embedded kept), aligned over the "
                    + "column below where that is valid, and moved along their wall clear "
                    + "of every door, window and opening of their storey and of the space "
                    + "every door swings through (turned in place first where that clears "
                    + "it; removed where no clear position exists within reach); turned 90° "
                    + "wherever, after a move, the other way hides more of the column in its "
                    + "walls; moved along the wall so a face meets the wall's end instead of "
                    + "hanging past it; columns closer than the minimum spacing merged into "
                    + "one (the one continuing a column above/below, then the one at a wall "
                    + "junction, kept); and an intermediate column ADDED where two "
                    + "consecutive columns along a beam line exceed the maximum spacing "
                    + "(or the long span kept, with the reason, where no position along it "
                    + "is clear). 'opening_check' is the final column-vs-opening "
                    + "intersection check, windows taken from the Revit Windows category.",
                corrections = actions.ConvertAll(a => new
                {
                    member = a.Member,
                    what = a.What
                }),
                opening_check = new
                {
                    windows_checked = op.WindowsChecked,
                    openings_checked = op.OpeningsChecked,
                    columns_checked = op.ColumnsChecked,
                    conflicts_remaining = op.ConflictsRemaining,
                    remaining = op.Remaining
                }
            };
        }

        /// <summary>
        /// Which strategy the engine laid the structure out with (several are tried and
        /// the one with the best score is kept) and every strategy's score.
        /// </summary>
        private static object Strategy(StructuralLayoutEngine layout)
        {
            // With no strategy scores recorded, the section is null rather than reporting a
            // selection with nothing to compare it against.
            if (layout.StrategyScores.Count == 0) return null;
            // selected is read from layout.Strategy. scores is passed through as the engine holds
            // it, so its shape in the reply is whatever StrategyScores serializes to.
            return new
            {
                note = "The engine laid the structure out with each strategy below and kept the one with "
                    + "no more errors of any kind than the standard layout and the best score — beams "
                    + "resting on secondary beams, uneconomical spans, transfer columns, walls without "
                    + "beams and the like weigh against it, with a small cost per metre of beam and "
                    + "per column. The choice is kept for this model through the rest of the session.",
                selected = layout.Strategy.Name,
                scores = layout.StrategyScores
            };
        }

        /// <summary>
        /// Describes each slab region that reaches past the floor below. The section is null when
        /// the engine found none.
        /// </summary>
        private static object Cantilevers(StructuralLayoutEngine layout)
        {
            if (layout.Cantilevers.Count == 0) return null;
            // The 1.5 m depth threshold is rounded into the note's text only; this method applies
            // no threshold. Each region's extent is the minimum and maximum X and Y of its
            // outline, rounded to 2 decimals and written as "min..max", for example "3.2..5.75".
            // FreeEdges entries are tuples whose third item marks an edge with a wall on it; those
            // are the ones counted in free_edges_with_walls.
            return new
            {
                note = "Parts of a slab that reach past the floor below (balconies, bays, "
                    + "projections). They take no column at their corners and no beam on a free edge "
                    + "with no wall on it: the slab is carried from its back line, the edge of the "
                    + "floor below. Walls standing on a free edge, or a depth over "
                    + $"{Math.Round(1.5, 2)} m, "
                    + "take cantilever beams out from the columns on that back line.",
                regions = layout.Cantilevers.ConvertAll(r => new
                {
                    slab = r.Slab.Tag,
                    level = Math.Round(r.Slab.ElevationZ, 3),
                    depth_m = Math.Round(r.DepthM, 2),
                    extent_x = $"{Math.Round(r.Outline.Min(p => p.X), 2)}.." +
                        $"{Math.Round(r.Outline.Max(p => p.X), 2)}",
                    extent_y = $"{Math.Round(r.Outline.Min(p => p.Y), 2)}.." +
                        $"{Math.Round(r.Outline.Max(p => p.Y), 2)}",
                    free_edges = r.FreeEdges.Count,
                    free_edges_with_walls = r.FreeEdges.Count(e => e.Item3),
                    carries_walls_or_cantilever_beams =
                        r.CarriesWalls || r.NeedsCantileverBeams
                })
            };
        }

        /// <summary>
        /// Unlike ColumnPlacement, slab actions are listed as recorded, with no removal of
        /// duplicates, so 'created' can count one action twice.
        /// </summary>
        private static object SlabResolution(StructuralLayoutEngine layout)
        {
            List<SlabResolver.Action> actions = layout.SlabActions;
            // An empty action list switches the note to a statement that every slab check held.
            // Otherwise, the note lists the kinds of repair the slab pass can make.
            return new
            {
                created = actions.Count,
                note = actions.Count == 0
                    ? "Every slab is on its level, has a valid closed boundary, stops at its openings and has its edges carried."
                    : "Resolved automatically — report the important ones as engineering "
                        + "decisions: slabs put on their level, boundaries repaired (or a slab left "
                        + "out when its outline could not form a valid closed region), stair/shaft "
                        + "openings of this storey cut through the slab, unsupported edges moved onto "
                        + "a nearby beam or load-bearing wall or given an edge beam between the "
                        + "columns at their ends, and transfer beams added under load-bearing walls "
                        + "standing on slabs. Openings are cut as real voids in the preview solid.",
                corrections = actions.ConvertAll(a => new { member = a.Member, what = a.What })
            };
        }

        /// <summary>
        /// Passes the beam-connectivity pass's actions through unchanged. 'created' is their count,
        /// and the note flips to "all supported" when there are none.
        /// </summary>
        private static object BeamConnectivity(StructuralLayoutEngine layout)
        {
            List<BeamConnectivityResolver.Action> actions = layout.BeamConnectivity;
            // The non-empty note tells the client that "continue that column up" asks for a column
            // on the beam's storey, not for the beam to be moved. The corrections carry only
            // member and text, so any such request appears as an entry's What text.
            return new
            {
                created = actions.Count,
                note = actions.Count == 0
                    ? "Every beam end is supported, every beam reaches a column or load-bearing wall, and no beams overlap, gap or cross unsupported."
                    : "Resolved automatically — report the important ones as engineering "
                        + "decisions. Only columns rising to the beam's level, load-bearing walls and "
                        + "beams count as supports (never a partition). Duplicates were removed, "
                        + "overlaps trimmed, unsupported gaps merged, beam pieces meeting at a column "
                        + "(or over a wall or beam) made ONE continuous beam over that support "
                        + "(rule 10), crossing beams resolved into primary + secondary (the "
                        + "secondary frames into the primary), unsupported ends moved along their "
                        + "axis onto the nearest support, and floating beams with no reachable "
                        + "support removed. 'continue that column up' means a beam sits over a "
                        + "column of another storey: add the column on this storey rather than "
                        + "re-sending the beam elsewhere.",
                corrections = actions.ConvertAll(a => new { member = a.Member, what = a.What })
            };
        }

        /// <summary>
        /// Reports the beam framing rules. The note is the same fixed text whether or not any rule
        /// fired. Each correction carries the number of the rule that produced it, so entries can
        /// be matched to the numbered list in the note.
        /// </summary>
        private static object BeamRules(StructuralLayoutEngine layout)
        {
            List<BeamRulesResolver.Action> actions = layout.BeamRules;
            return new
            {
                created = actions.Count,
                note = "BEAM PLACEMENT RULES, applied automatically — report the important ones as "
                    + "engineering decisions: (1) every beam bears on columns (or load-bearing walls) at both "
                    + "ends, a secondary beam on a primary; (2) frame action — beams in two perpendicular "
                    + "directions at every column; (3) every slab panel enclosed by beams; (4) beams along every "
                    + "building edge and around every opening; (5) a beam under every wall standing on a slab, "
                    + "light partitions included — or, where none can be placed, a thicker or drop slab "
                    + "(flagged, not decided); (6, 7) panels split by a secondary (distribution) beam where they "
                    + "span too far; (9) beam centrelines on column centrelines, the outer face flush on the "
                    + "perimeter ('beam_eccentricity' lists what remains); (10) beams continuous over their "
                    + "supports; (11) columns repeated on every floor, transfer beams flagged.",
                corrections = actions.ConvertAll(a => new { rule = a.Rule, member = a.Member, what = a.What })
            };
        }

        private static object BeamSizing(StructuralLayoutEngine layout)
        {
            List<BeamRulesResolver.Sizing> sizing = layout.BeamSizing;
            // The numbers are written into the note through format specifiers: {10.0:0} gives "10"
            // and {0.4:0.##} gives "0.4". The note therefore reads L/10, L/12, L/5 with a 0.4 m
            // minimum. Under that stated rule, a 6 m continuous span gives 6/12 = 0.5 m, which is
            // above 0.4 and already on a 0.05 m step, so 0.5 m. Per-beam values are passed through
            // as the sizing list holds them. An empty Note becomes null.
            return new
            {
                note = $"Depth from the effective span L: simply supported L/{10.0:0}, continuous "
                    + $"L/{12.0:0}, cantilever L/{5.0:0} — "
                    + $"the largest of these and {0.4:0.##} m, rounded up to 0.05 m and applied uniformly "
                    + $"along the whole beam. Width the thickness of the wall it sits in ({0.12:0.##}–{0.3:0.##} m, {0.25:0.##} m in open floor). "
                    + "Final sizing MUST come from the structural design to the governing code — say so in the summary.",
                beams = sizing.ConvertAll(s => new
                {
                    member = s.Member,
                    kind = s.Kind,
                    spans_m = s.SpansM,
                    continuous = s.Continuous,
                    governing_span_m = s.GoverningSpanM,
                    governed_by = s.Rule,
                    from_depth_m = s.FromDepthM,
                    to_depth_m = s.ToDepthM,
                    width_m = s.WidthM,
                    note = string.IsNullOrEmpty(s.Note) ? null : s.Note
                })
            };
        }

        /// <summary>
        /// Reports columns and beams adjusted around stair openings. Actions are listed as
        /// recorded; with none, the note says no stair conflict needed resolving.
        /// </summary>
        private static object StairResolution(StructuralLayoutEngine layout)
        {
            List<StairStructureResolver.Action> actions = layout.StairActions;
            return new
            {
                created = actions.Count,
                note = actions.Count == 0
                    ? "No stair conflict needed resolving."
                    : "Resolved automatically — report each as an engineering decision. A column "
                        + "inside a stair opening was moved to the opening's edge; a beam running "
                        + "across an opening at its slab level was cut back to the edge (trimmer "
                        + "framing). Frame any edge now reported unframed.",
                corrections = actions.ConvertAll(a => new { member = a.Member, what = a.What })
            };
        }

        /// <summary>
        /// Always returns a section, with removed = 0 and a fixed note when no external-stair
        /// corner column was taken out. Positions are given as recorded, without rounding.
        /// </summary>
        private static object ExternalStairColumnsRemoved(StructuralLayoutEngine layout)
        {
            List<ExternalStairColumns.Removal> removals = layout.StairRemovals;
            return new
            {
                removed = removals.Count,
                note = removals.Count == 0
                    ? "No column stood at an external stair's outside corner."
                    : "These columns stood at a corner OUTSIDE the building envelope of an " +
                    "external stair (two or more corners outside) and were REMOVED " +
                    "automatically. Do not send them again.",
                columns = removals.ConvertAll(r => new
                {
                    member = r.Member,
                    x = r.X,
                    y = r.Y,
                    why = r.Reason
                })
            };
        }

        /// <summary>
        /// Reports the straightening of slanted beams onto X or Y. The note flips when the
        /// adjustment list is empty.
        /// </summary>
        private static object BeamOrientation(StructuralLayoutEngine layout)
        {
            List<BeamAxisAligner.Adjustment> adjustments = layout.BeamAxis;
            // 'to' is null exactly when ToStartX is null, which is the case the note describes as
            // a beam removed for lack of an axis-aligned line. Otherwise the start X is read with
            // Value and the other three target coordinates with GetValueOrDefault, so any of them
            // that is unset appears as 0.
            return new
            {
                adjusted = adjustments.Count,
                note = adjustments.Count == 0
                    ? "Every beam already runs strictly along X or Y."
                    : "Every beam must run strictly along the X or Y axis. "
                        + "'aligned to X/Y axis': the beam was slanted and was straightened onto the line "
                        + "through one of its ends that keeps BOTH ends on a column or wall — use the "
                        + "corrected coordinates. 'removed: no horizontal/vertical alignment': no such "
                        + "line existed, so the beam was left out rather than drawn diagonal — list it in "
                        + "the Notes / Warnings and frame that connection with X/Y beams instead.",
                beams = adjustments.ConvertAll(a => new
                {
                    member = a.Member,
                    action = a.Action,
                    from = new { start = new { x = a.FromStartX, y = a.FromStartY },
                        end = new { x = a.FromEndX, y = a.FromEndY } },
                    to = a.ToStartX == null ? null : new
                    {
                        start = new { x = a.ToStartX.Value, y = a.ToStartY.GetValueOrDefault() },
                        end = new { x = a.ToEndX.GetValueOrDefault(), y = a.ToEndY.GetValueOrDefault() }
                    },
                    why = a.Reason
                })
            };
        }

        /// <summary>
        /// Reports beam ends moved to column faces, beams levelled and beams laid on their wall's
        /// line. The note names each Kind value the client will see on an entry. From and to
        /// include z because levelling changes only z.
        /// </summary>
        private static object BeamColumnTrim(StructuralLayoutEngine layout)
        {
            List<BeamColumnTrimmer.Correction> corrections = layout.BeamTrims;
            // The count appears in both 'adjusted' and the note's lead sentence. With no
            // corrections, the note says every beam end was already correct. trimmed_m and the
            // coordinates are passed through unrounded.
            return new
            {
                adjusted = corrections.Count,
                note = corrections.Count == 0
                    ? "No beam needed correcting (ends already at their column faces, beams already "
                        + "straight and on their wall lines)."
                    : $"{corrections.Count} beam correction(s) applied before drawing — see 'kind' on each. "
                        + "'trimmed to column face': the end ran into the column and was pulled back to "
                        + "its FACE, so the beam stops at the column instead of running through it. "
                        + "'extended to column face': the end stopped SHORT of the column (typically "
                        + "because the column was shifted flush or turned after you placed the beam) "
                        + "and was extended to meet the face — no gap is ever left between a beam and "
                        + "the column it frames into. "
                        + "'levelled': the two ends were at different z and the beam would have drawn "
                        + "sloping, so both were set to the same z (the higher, since a beam's z is its "
                        + "TOP). "
                        + "'laid on its wall's line': the beam runs along a wall, so both ends were put "
                        + "at the SAME offset from that wall rather than threaded between its columns' "
                        + "centres — two columns on one wall sit at different offsets whenever they are "
                        + "turned differently, and a beam drawn between their centres zig-zags. "
                        + "USE THE CORRECTED COORDINATES BELOW.",
                corrections = corrections.ConvertAll(t => new
                {
                    member = t.Member,
                    kind = t.Kind,
                    end = t.End,
                    column = t.Column,
                    from = new { x = t.FromX, y = t.FromY, z = t.FromZ },
                    to = new { x = t.ToX, y = t.ToY, z = t.ToZ },
                    trimmed_m = t.TrimmedM
                })
            };
        }

        /// <summary>
        /// passed is true only with zero errors; warnings never affect it.
        /// </summary>
        private static object Validation(PreviewOutcome o)
        {
            List<LayoutViolation> errors = o.Errors, warnings = o.Warnings;
            // Spacing limits count as applied only when both are above zero. For example, min 3.0
            // and max 0 gives false and the "not set" note. A negative value also counts as not
            // applied. The 0.05 m allowance is a constant reported to the client; this method
            // checks nothing against it.
            double minS = o.MinColumnSpacing, maxS = o.MaxColumnSpacing;
            return new
            {
                passed = errors.Count == 0,
                error_count = errors.Count,
                warning_count = warnings.Count,
                // The 0.05 m tolerance is an allowance for rounding; a spacing limit that
                // is not set is 0 here and not enforced.
                allowance_m = 0.05,
                min_column_spacing_m = minS,
                max_column_spacing_m = maxS,
                spacing_limits_applied = minS > 0 && maxS > 0,
                spacing_limits_note = minS > 0 && maxS > 0
                    ? "Both column-spacing limits were applied."
                    : "One or both column-spacing limits are NOT set, and an unset limit is NOT "
                        + "enforced — no built-in number is substituted for it. Say so in your "
                        + "summary so the user can give the limit in the chat if they want it applied.",
                errors = errors.ConvertAll(v => new { code = v.Code, member = v.Member, message = v.Message }),
                warnings = warnings.ConvertAll(v => new { code = v.Code, member = v.Member, message = v.Message })
            };
        }

        /// <summary>
        /// Three-decimal rounding used for the uncovered-wall coordinates and share; the other
        /// sections call Math.Round directly with their own decimals.
        /// </summary>
        private static double Round(double v) => Math.Round(v, 3);
    }
}
