/*
 * Builds the rule text and supporting data that go into the structural-layout prompt for the AI
 * model. Constraints joins three string fragments into one rules value: an optional request for
 * the user's column spacing, a spacing rule worded for whichever limits are positive, and a fixed
 * block of design rules. It returns that text alongside the raw limits in an anonymous object.
 * SystemEvidence counts how many of the supplied walls are flagged structural and pairs that share
 * with the existing column count. SystemReading then turns those figures into a single verdict on
 * the structural system. Every member is static and keeps no state, so the methods can be called
 * in any order and each result depends only on its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout;

/// <summary>
/// The design rules shown to the AI model in the structural-layout
/// prompt — including the configured column-spacing limits, read from
/// the project settings.
///
/// Extracted to its own file so that <see cref="StructuralLayoutHandler"/>
/// keeps the request *plumbing* (loading models, reading settings,
/// validating action names, building the message) and this class holds
/// the *content* the model reasons against. Every method here is
/// static: each one takes the already-loaded values it needs, so
/// nothing here is coupled to the handler's instance state.
/// </summary>
internal static class StructuralDesignBrief
{
    /// <summary>
    /// The design rules, with the configured column-spacing limits.
    ///
    /// <paramref name="spacingSetByUser"/> decides whether the model is
    /// asked to <b>request</b> the spacing in this chat. False when the
    /// user has not set it yet; when true, re-asking would just cost a turn.
    /// </summary>
    internal static object Constraints(double minColSpacing, double maxColSpacing, bool spacingSetByUser)
    {
        // The spacing request is dropped once the user has set the spacing. Otherwise it is
        // produced even when neither limit is positive, and then it just carries no suggested
        // values. Example: spacingSetByUser false with limits 3 and 6 gives a request suggesting
        // "3 m and 6 m", while spacingSetByUser true gives an empty string whatever the limits
        // are.
        string spacingAsk = spacingSetByUser ? "" : AskForSpacing(minColSpacing, maxColSpacing);
        // The rules fragments are joined in a fixed order: request, then spacing rule, then the
        // fixed design rules. Each fragment ends with a trailing space so the pieces read as
        // separate sentences. spacingConfigured is true only when both limits are positive, so a
        // project with just a minimum reports false even though SpacingRule still states that
        // minimum. The design-rules block takes no arguments, so it is identical on every call.
        // Its embedded numbers are interpolated with "0.###" (and "0.#" once), so they print in
        // the current culture. The anonymous result is exposed as object, so its property names
        // can only be read back through reflection, dynamic binding or serialization.
        return new
        {
            minColumnSpacingM = minColSpacing,
            maxColumnSpacingM = maxColSpacing,
            spacingConfigured = minColSpacing > 0 && maxColSpacing > 0,
            spacingSetByUser,
            rules = spacingAsk + SpacingRule(minColSpacing, maxColSpacing) + DesignRules()
        };
    }

    /// <summary>
    /// Produces the instruction telling the model to ask for both spacing limits before its first
    /// preview. The model must then send the answers under the two parameter names written into the
    /// text.
    /// </summary>
    private static string AskForSpacing(double minColSpacing, double maxColSpacing)
    {
        // A suggestion is offered only when both limits are positive. With just one set, the
        // request still asks for both values but suggests nothing, rather than suggesting the one
        // it has. The "0.###" format drops trailing zeros and rounds to three decimals, so 3.0
        // prints as "3" and 2.4567 as "2.457". Because this is string interpolation, the current
        // culture decides the decimal separator.
        string suggestion = minColSpacing > 0 && maxColSpacing > 0
            ? $" (suggest {minColSpacing:0.###} m and {maxColSpacing:0.###} m)" : "";
        // The text ends with a space so that the spacing rule can follow it directly when
        // Constraints concatenates the fragments.
        return "The user has NOT given the column spacing in this chat yet. Before the " +
               "first preview, ask them in your reply for the minimum and maximum column " +
               "spacing" + suggestion + ", then send their answer as " +
               "min_column_spacing_m / max_column_spacing_m. ";
    }

    /// <summary>
    /// The spacing rule is phrased around whichever limits the user has
    /// actually set: "apply your own judgement" is itself a rule, so an
    /// unset limit is stated as unset rather than replaced by a default.
    /// </summary>
    private static string SpacingRule(double minColSpacing, double maxColSpacing)
    {
        // Shared tail for the two branches that state a minimum, so both tell the model the
        // distance is measured between faces rather than between centres.
        const string Apart = "(clear face distance, not centre-to-centre). ";
        // Each limit is tested for being greater than zero, so zero, a negative value or NaN all
        // count as unset, and exactly one of the four returns is reached. With both set, e.g. 2.5
        // and 6, the model is told columns must be between 2.5 m and 6 m apart. It is also told
        // that preview/create insert an intermediate column where a clear wall position exists and
        // merge columns that are too close.
        if (minColSpacing > 0 && maxColSpacing > 0)
            return $"Columns on the same level must be between {minColSpacing:0.###} m and " +
                   $"{maxColSpacing:0.###} m apart, measured finish-to-finish {Apart}" +
                   "Two CONSECUTIVE columns along one straight beam line (however many " +
                   "beams that line is made of) farther apart than the maximum need an " +
                   "intermediate column in the wall between them; preview/create add it " +
                   "automatically where a clear wall position exists, and merge columns " +
                   "closer than the minimum. ";
        // Reached only when the minimum is positive and the maximum is not, e.g. 3 and 0. The
        // minimum is stated as "at least 3 m". No default span is substituted for the missing
        // maximum; instead the model is told to size spans by judgement and to say in its summary
        // that no maximum is set.
        if (minColSpacing > 0) return $"Columns on the same level must be at least {minColSpacing:0.###} m apart, " +
                                     $"measured finish-to-finish {Apart}" +
                                     "NO MAXIMUM column-to-column span is configured for this project, so that " +
                                     "limit is NOT enforced until the user gives one in the chat: size spans by " +
                                     "engineering judgement and say in your summary that no maximum is set. ";
        // Reached only when the maximum is positive and the minimum is not, e.g. 0 and 6. The 6 m
        // figure appears and the model is told no minimum is enforced. The close-spacing side is
        // left to judgement and must be reported in the summary.
        if (maxColSpacing > 0) return $"No maximum column-to-column span is exceeded beyond " +
                                     $"{maxColSpacing:0.###} m, measured finish-to-finish. " +
                                     "NO MINIMUM column spacing is set for this project, so that limit is NOT " +
                                     "enforced until the user gives one in the chat: keep columns sensibly apart " +
                                     "by engineering judgement and say in your summary that no minimum is set. ";
        // Fallback when neither limit is positive (zero, negative or NaN). No number appears at
        // all, and the model is asked to state plainly that the limits are unset so the user can
        // supply them in the chat.
        return "NEITHER a minimum nor a maximum column spacing is set, so NEITHER limit is " +
               "enforced on this layout. Space columns by engineering judgement, and state " +
               "plainly in your summary that the spacing limits are unset, so the user can " +
               "give them in the chat if they want them applied. ";
    }

    /// <summary>
    /// The fixed design rules. Kept as one long string exactly as the
    /// model expects to read them.
    /// </summary>
    private static string DesignRules() =>
        "Columns are RECTANGULAR and axis-aligned: give width_m (X extent) and depth_m (Y extent), never size_m — except in a wall at an angle, where the column is turned with the wall (rotation_deg = the wall's angle, width_m along it). " +
        "Default section is 0.25 x 0.6 m. " +
        "YOU DO NOT NEED TO WORK OUT WHICH WAY TO TURN IT: preview_structural_members and " +
        "create_structural_members try the section BOTH ways round for every column, measure " +
        "how much of it each orientation actually buries inside the wall(s) it stands in, and " +
        "keep whichever hides more — so send the section either way round and read the chosen " +
        "orientation back from 'column_alignment'. (For a column in ONE wall that always works " +
        "out as the long side running along the wall and the short side spanning it; for a " +
        "CORNER column, whose long side cannot follow both walls, it is decided on the total " +
        "buried across the two together.) Grow the section only for load/span. " +
        $"BEAMS: send width_m = {0.25:0.###} m; the engine sets each beam's width to " +
        $"the thickness of the wall it sits in ({0.12:0.###}–{0.3:0.###} m) " +
        "so it hides in the wall — only depth_m grows with span. A width outside that range " +
        "is REJECTED as 'beam_width_out_of_range'. " +
        "BEAM ENDS: place them at the column's CENTRE, same as a column-supported end is judged " +
        "against — preview_structural_members and create_structural_members then trim that end " +
        "back to the column's own FACE automatically, so the beam stops there rather than " +
        "running through to the centre; read the corrected coordinates back from " +
        "'beam_column_trim' rather than computing the face position yourself. " +
        "A BEAM'S Z IS ITS TOP, NOT ITS CENTRELINE: match it to the TOP of the column it lands " +
        "on at that level (the column's own end/top z) so the two finish flush and a slab " +
        "spanning between them is flat — never offset it to centre the depth. " +
        "EVERY BEAM MUST BE PERFECTLY HORIZONTAL: start z and end z EXACTLY equal. ENFORCED — a " +
        "mismatch, even a centimetre, is REJECTED as 'beam_not_horizontal' and draws a genuinely " +
        "sloped beam, not a merely imprecise one. If its two ends land on different supports at " +
        "the same storey, read that ONE shared level z for both rather than each support's own " +
        "value, in case they differ. " +
        "PLACE YOUR OWN GUESS AT THE WALL'S CENTRELINE — for a corner column, at the point " +
        "where the two wall centrelines cross. Do not try to work out a flush-face position " +
        "yourself: preview_structural_members and create_structural_members automatically " +
        "shift every column off the centreline you gave, by (its own dimension across that " +
        "wall / 2) - (that wall's thickness / 2), so one column face ends up flush with one " +
        "wall face and the whole of the excess projects from that ONE side — on an exterior " +
        "wall, inward, so nothing bulges past the building line. The same rule applies to " +
        "every column and every wall, exterior and interior, wider or narrower than the " +
        "wall. A column at the intersection of two perpendicular walls gets TWO such " +
        "shifts applied automatically — one across each wall, from that wall's own thickness " +
        "— moving it off your centreline guess in both directions; a column in a single wall " +
        "gets ONE, its other coordinate left exactly as you placed it. Never rotate or resize " +
        "a column to make an alignment work. Read the corrected coordinates back from " +
        "'column_alignment' in the preview result and use those, not your original guess, " +
        "when you describe the layout. " +
        "NEVER CUT A COLUMN DOWN: 0.25 x 0.6 m is the MINIMUM " +
        "section, not a target — grow it for load or span if needed, but anything smaller is " +
        "REJECTED as 'column_section_below_minimum'. If a column will not fit somewhere, move it; " +
        "the section never gives way. " +
        "NEVER PUT A COLUMN IN AN OPENING — a door, a window, OR a plain opening cut straight into the wall with no door/window family in it: keep every column's footprint clear of every entry in the 'openings' list above (each gives a centre and width_m along its host wall) — an overlap is REJECTED as 'column_in_opening'. This holds WHETHER OR NOT the opening can be matched to a wall in the list above: one in a curtain wall, in an uncollected wall type, or cut in as a bare opening is checked against its own plan footprint instead and is exactly as blocking, so never treat an opening as exempt for having no visible host wall." +
        "And note a column standing inside a wall's own thickness is CORRECT even when that puts it outside the floor's outline polygon (floors are commonly drawn to the inner wall face), so never pull a column off its wall just to get it inside the slab edge. " +
        "STAIRS ARE STRUCTURAL OPENINGS: each entry in the 'stairs' list gives its 4 plan corners, base_z/top_z and landings; the stair cuts the slab at top_z, so the beams " +
        "AT top_z frame it and the columns of the storey base_z..top_z support it. The opening is what the flights need for headroom plus the landings " +
        "below top_z — a landing AT top_z stays slab — and where the Revit floor already leaves the stair open, that opening is kept exactly as modelled ('stair_headroom_low' flags it if too tight). " +
        "Keep the opening clear — no column inside it (one sent there is moved to the opening's edge automatically) and no beam across it at top_z (one is cut back to the edge automatically) unless its reason says it serves the stair or landing. " +
        "Frame EVERY edge of the opening with a wall or an X/Y beam at top_z, each end on a column or load-bearing wall ('stair_opening_edge_unframed' gives the beam to add). " +
        "Give every landing a load path — walls or X/Y beams at the landing's top_z along two opposite edges ('stair_landing_unsupported' gives the beam to add). " +
        "DO NOT BLINDLY PUT A COLUMN AT EVERY STAIR CORNER: a corner is supported by an existing column within " +
        $"{1d:0.###} m, OR a load-bearing wall running " +
        $"through it, OR an existing column in a wall within " +
        $"{2d:0.#} m (a warning — note the deviation); " +
        "only when none exists add a column, at the nearest valid wall position the message gives. " +
        "NEVER a column outside the building envelope at a stair corner — an external stair (two or more corners outside) gets none at its outside corners, and one sent there is removed automatically, exactly as for any stair with a single corner outside. Only the stair's own storey is judged, and an upper stair is never a ground-floor error. " +
        "A column that does serve a corner must stand IN A WALL ('stair_corner_column_not_in_wall'). One reaching past the wall's face on the ROOM side is REJECTED as " +
        "'stair_corner_column_pokes_into_room' — any excess beyond the wall's own thickness must project INTO the stair opening, never out into the surrounding room (the stairwell is circulation space that can absorb a column's bulk; the room around it cannot) — the OPPOSITE direction from a normal perimeter wall, where the excess goes into the building, not out. " +
        "EVERY EXTERNAL BUILDING CORNER TAKES A COLUMN: each place the floor outline above genuinely turns (an L-shaped plate has six such corners, not four; collinear points down a straight edge are not corners) needs a column within " +
        $"{1.2:0.###} m, or it is REJECTED as " +
        "'building_corner_unsupported'. " +
        "EVERY BEAM CROSSING TAKES A COLUMN: where two beams cross — both running PAST the point, neither ending there " +
        "— a column must sit under the crossing or it is REJECTED as 'beam_crossing_unsupported'; a beam that ENDS on another (the ordinary secondary-into-primary T) is carried by it and needs no column, so framing one beam into the other is always an acceptable fix. " +
        "TWO further rules are reported as WARNINGS, not errors, because each can genuinely conflict with a rule above " +
        "— they do not block creation, but answer them rather than ignoring them: 'room_corner_unsupported' (a room corner with no column near it — a small room's corners cannot all take columns AND keep the minimum spacing), and 'column_not_aligned_with_beam' (a column whose long side runs across the beam it carries instead of along it — at a corner the long side cannot follow both its wall and its beam). " +
        "EVERY COLUMN STANDS IN A WALL — A COLUMN LOOSE IN A ROOM IS FORBIDDEN: any column embedded in no wall at all is REJECTED as 'column_not_in_wall', whether or not it carries a beam and whether or not a Room element happens to be placed over it. Move it into a wall bounding the room or to the nearest wall junction; a column buried in a wall costs the room no floor area at all. If a beam CROSSING put it out in the open, re-route the BEAMS over the wall lines instead — a crossing belongs over a wall junction, never over open floor. " +
        "TWO COLUMNS MAY NEVER OVERLAP: intersecting column footprints are one lump of concrete drawn twice and are REJECTED as 'columns_overlap' with the overlap measured. That check is physics, not a preference — always on, and never disabled by configuration. It arises most often from placing one column for each of the two walls meeting at a corner and flushing both onto that same corner: A CORNER TAKES ONE COLUMN, standing in both walls. Delete one of the pair and move any beam that ended on it onto the survivor. " +
        "WHERE BEAMS GO: place a beam ONLY where it performs a necessary structural function — it carries a significant wall load, it breaks a slab span that is otherwise too long, it supports another beam, it frames a large stair or slab opening, or it transfers load to a column or bearing wall. DO NOT ASSUME A WALL NEEDS A BEAM UNDER IT: check the 'structural' flag on that wall above, and ask whether the slab and the supports already present can carry it without one. Every beam needs a COMPLETE load path — slab/wall -> beam -> column or structural wall -> foundation: a beam whose supporting beams never reach a column or bearing wall is REJECTED as 'beam_no_load_path' (beams framing into each other in a ring pass the end-support rule and still carry their load in a circle). A beam crossing the INTERIOR of a stair opening is REJECTED as 'beam_crosses_stair_opening' — framing the opening along its edge is right, cutting across it is not. SEND A 'reason' WITH EVERY BEAM naming what it carries and where that load goes; a missing one is reported as 'beam_purpose_not_stated'. preview_structural_members returns a 'beam_schedule' giving each beam's location, the support each END actually landed on, its clear span, your stated reason and any conflict — read it before describing the layout, and delete any beam whose purpose it does not bear out. Prefer beams on the existing grid and along walls, prefer continuous beam lines, and MINIMISE the number of beams while giving every significant load a clear path. " +
        "WHERE COLUMNS GO: DECIDE THE STRUCTURAL SYSTEM FIRST — frame, load-bearing wall, or mixed — from 'structural_system_evidence' above, and place no column until that and the load path are settled. In a predominantly LOAD-BEARING WALL building do NOT introduce a column frame ('column_frame_on_wall_bearing_building'): keep only columns carrying what the walls cannot. Place columns at real load-transfer points — beam intersections, grid intersections, building corners, major wall intersections — never merely to make a grid look regular. Every column needs a vertical path down: an upper column with no column beneath it and no transfer beam at its base level is REJECTED as 'column_not_stacked_on_floor_below' (a slab alone does NOT transfer that load). Columns stay out of every void: 'column_in_opening' for a door/window/wall opening, 'column_in_stair_opening' for the interior of a stairwell, 'column_in_shaft_opening' for a lift shaft or riser (and 'beam_crosses_shaft_opening' for a beam across one), 'column_in_slab_opening' and 'beam_in_slab_opening' for any other opening in a floor — though a column EMBEDDED IN THE WALL at a stair corner, its excess projecting into the opening, is exactly right. The configured min/max spacing are OUTER BOUNDS, not a target and not a universal grid to lay out to: space columns by system, slab type, spans, loads and section. " +
        "SEND A 'reason' WITH EVERY COLUMN answering what load it carries, where that load comes from and what carries it below; a missing one is 'column_purpose_not_stated'. preview_structural_members returns a 'column_schedule' giving each column's position, base/top elevation, section, what it supports, what carries IT below, whether it aligns with the floor beneath, your reason and any conflict — read it before describing the layout. If a clear purpose and load path cannot be established for a column, do NOT create it; flag it for structural review. " +
        "WHERE SLABS GO: take each slab's BOUNDARY from the real support system — the load-bearing walls, beams and columns that actually carry it — NOT from room boundaries, and never to fill an empty architectural area. NOT EVERY ROOM NEEDS ITS OWN SLAB. List every opening the slab must leave empty in its 'holes' (stairs, lift shafts, risers, large MEP openings, voids, courtyards): the slab TERMINATES at the opening boundary, and one drawn over a stair with no hole is REJECTED as 'slab_covers_opening'. Overlapping slabs at one level are REJECTED as 'slabs_overlap'. Every major edge needs a support or a deliberate cantilever ('slab_edge_unsupported' — say WHICH it is); a span/depth past " +
        $"{35d:0.###} is reported as " +
        "'slab_span_needs_review' and must be FLAGGED for structural review, not silently thickened; adjacent areas of equal elevation, thickness, system, supports and material should be ONE slab ('slabs_should_be_combined'). Decide one-way vs two-way and the span direction from the supporting walls/beams and the shortest structural span, never from room orientation. Send a 'reason' with every slab covering all of that; a missing one is reported as 'slab_purpose_not_stated'. Where no valid support system can be identified, do NOT create a slab — flag it for structural review. " +
        "TURN EVERY COLUMN TO HIDE IN ITS WALL: for a column standing in ONE wall, the SHORT side spans the wall's thickness and the LONG side runs along it — the reverse leaves far more column protruding into the room for exactly the same section, and is REJECTED as 'column_turned_across_its_wall' with both protrusions measured. The fix is to swap width_m and depth_m, never to resize or move it. A column in TWO perpendicular walls (a corner) is exempt: its long side cannot run along both. " +
        "EVERY COLUMN NEEDS A LOAD PATH DOWN: a column on an upper storey must sit directly over a column on the storey below (within " +
        $"{0.3:0.###} m in plan) or over a beam that " +
        "carries it, otherwise it is REJECTED as 'column_not_stacked_on_floor_below'. A column line established on one floor REPEATS on every floor above it — do not re-plan the grid per storey. " +
        "THE FOUR COLUMNS AROUND A STAIR FORM A RECTANGLE: they must sit on TWO X lines and TWO Y lines, columns facing each other across the stair sharing a coordinate to within " +
        $"{0.35:0.###} m, or it is REJECTED as " +
        "'stair_columns_not_on_shared_axes' — otherwise a beam cannot run straight down each side of the opening. " +
        "Two further WARNINGS concern the frame's lines rather than any one member: 'column_off_shared_grid_line' (a column sitting a little off an axis several others share — put it exactly on the line or clearly onto its own), and 'column_orientation_unbalanced' (nearly all rectangular columns turned the same way, leaving the frame stiff in one direction and slender in the other — aim for roughly half bracing each direction, adjusting the interior columns that have a genuine choice rather than turning any column out of its wall). " +
        "GENERATION WORKFLOW: when asked to generate the layout, START IMMEDIATELY — no confirmation question first — and work LEVEL BY LEVEL FROM THE LOWEST UPWARD, completing COLUMNS then BEAMS then SLABS then a validating preview for each level before starting the next. Never generate all the building's columns first, then all beams, then all slabs. Never stop after one element type or one level, and never pause for confirmation between levels; if the preview reports a problem, apply the best reasonable correction and carry on. The preview returns a 'level_coverage' block listing every level's column/beam/slab counts and a 'complete' flag — the job is done only when 'all_levels_complete' is true. " +
        "THESE RULES ARE THE DESIGN INPUT, NOT A MARKING SCHEME: work through them BEFORE writing coordinates, so the layout is right when it is first placed rather than patched over several rounds the user has to watch. Then call preview_structural_members with dry_run=true to check it — that runs the snapping, the trimming and every validation rule and returns the corrections and violations WITHOUT drawing anything — and only draw (dry_run=false) once the level is clean. Two things are fixed for you automatically and need no thought at placement time: a column's flush position and orientation against its wall, and a column that lands in a door or window (slid clear along the wall). " +
        "AUTO-CORRECT, DO NOT STOP: for every violation, work the loop yourself — detect, diagnose, correct the member, re-preview — using the measured distance and corrected coordinate the message gives you. Never ask the user to make the structural decision: resolve every conflict — overlapping columns, stair corners, doors/windows, wall geometry — by engineering judgement, and report the decision. A 'level_validation' block groups violations by level with a 'passed' flag per level: do not start the next level while the current one still has errors. Cross-level findings (column stacking, load-path continuity) appear under 'building_wide'. After the final level, confirm 'ready_to_create' is true — zero blocking errors AND every level framed — before reporting the building complete. (Designing and previewing need no confirmation; create_structural_members is irreversible and still requires the user's explicit approval at the end.) " +
        "EVERY LEVEL GETS ITS OWN LAYOUT: design columns, beams AND a slab at EVERY level in the 'levels' list above except the lowest (the base the first storey's columns start from; its ground floor is still a slab, built as a slab on grade with no beams). A level with no columns rising to it or no beams framing it is reported as 'level_not_framed'. Repeat the column positions established below rather than re-planning the grid per storey. SEND A SLAB FOR EVERY LEVEL, including where the model already has an architectural floor there: the structural slab is created as its own GENERIC MODEL element, so the two coexist and an existing floor is NOT a reason to omit one. Send a multi-level layout in batches (append=true) if it is too large for one call, but send them ALL — the ground floor alone is not a finished frame. " +
        "WHEN A RULE IS BROKEN, MOVE THE COLUMN: every violation names the measured distance that failed and usually an exact corrected coordinate. Re-place the offending columns (slide along the wall, go to the nearest junction, cross to the other side of an opening, drop onto the exterior column line) and preview again. Do not report violations back as a geometric conflict for the user to resolve, do not shrink a section, and do not leave members out to dodge a rule. These are user settings and are enforced when the layout is previewed and created.";

    /// <summary>
    /// Lets the model read the structural system from the geometry rather
    /// than assuming a column frame. The point: a wall-bearing building
    /// already has its vertical structure, and "a column at every exterior
    /// corner" on top of it produces a frame fighting the walls.
    /// </summary>
    internal static object SystemEvidence(
        List<object> walls,
        List<object> columns)
    {
        // Counts the walls whose structural member is true. Each wall is read through dynamic
        // binding, so every element must expose a member named structural that converts to bool. A
        // missing member, or a null or non-bool value, throws at runtime rather than being
        // skipped.
        int structural = 0;
        // The walls are visited once in list order. Duplicated entries are counted each time they
        // appear, both here and in walls.Count, so the share stays consistent with the list as
        // given.
        foreach (var w in walls)
            if ((bool)((dynamic)w).structural) structural++;

        // The empty-list guard keeps the share at 0 instead of NaN from 0/0. SystemReading then
        // reports that no walls were read, since it checks the wall count before the share.
        // Example: 10 walls with 6 flagged gives 6 / 10 = 0.6.
        double share = walls.Count > 0 ? (double)structural / walls.Count : 0;

        // The raw counts travel with the wording so the model can see the figures behind the
        // reading. The share is passed through StructuralGeometryReader.R before output, but
        // SystemReading receives the unprocessed ratio, so the 0.6 threshold is tested on the
        // exact value. The fixed instruction repeats the violation name used in the design rules
        // for a column frame on a wall-bearing building.
        return new
        {
            wallCount = walls.Count,
            structuralWallCount = structural,
            structuralWallShare = StructuralGeometryReader.R(share),
            existingColumnCount = columns.Count,
            reading = SystemReading(walls.Count, structural, share, columns.Count),
            instruction =
                "DECIDE THE SYSTEM FIRST (reinforced-concrete frame / load-bearing wall / mixed) " +
                "and say which you concluded and why, BEFORE placing any column. Adding a " +
                "column frame to a predominantly load-bearing-wall building is reported as " +
                "'column_frame_on_wall_bearing_building'."
        };
    }

    /// <summary>
    /// "No structural walls" is not proof of a frame building: the
    /// structural flag is a single architect-set parameter that is very
    /// often simply never filled in, so when none are marked the
    /// geometry — wall thickness, continuity, and whether columns exist —
    /// is the evidence that carries.
    /// </summary>
    private static string SystemReading(
        int wallCount,
        int structuralWalls,
        double share,
        int columnCount)
    {
        // Branches are checked in order and the first match wins. The no-walls and
        // no-structural-walls cases therefore take priority over every share or column test below.
        if (wallCount == 0)
            return "No walls were read at all, so the structural system cannot be judged from this model.";
        // An all-false structural flag is treated as missing data rather than as evidence of a
        // frame. This case returns before the share tests: the share would be 0 here anyway, but
        // the ordinary low-share messages below would wrongly read as if the flags were reliable.
        if (structuralWalls == 0)
            return "NOT ONE wall is marked structural in this model. That is missing data rather " +
                   "than proof of a frame building — the architect may simply never have set the " +
                   "parameter. Say so, and judge the system from the geometry and the existing " +
                   "columns instead of assuming a frame.";
        // A share of at least 0.6 with no existing columns reads as a load-bearing wall building.
        // For example, 6 of 10 walls sits exactly on the threshold and lands here. The model is
        // told not to add a column frame.
        if (share >= 0.6 && columnCount == 0)
            return "Predominantly a LOAD-BEARING WALL structure, with no existing columns. The walls " +
                   "are the vertical structure: do NOT introduce a column frame automatically. Add " +
                   "only the columns that carry what the walls genuinely cannot.";
        // Same share threshold, but at least one existing column is present. For example, 7 of 10
        // walls structural with 2 columns is read as a mixed system, with the walls kept as the
        // primary vertical structure.
        if (share >= 0.6)
            return "Predominantly LOAD-BEARING WALLS, with some existing columns — most likely a " +
                   "MIXED system. Keep the walls as the primary vertical structure and extend the " +
                   "existing column line only where a load needs it.";
        // Here at least one wall is structural but fewer than 60% are. With columns present, e.g.
        // 2 of 10 walls and 4 columns, the reading is a frame building, and the model is told to
        // extend the existing grid.
        if (columnCount > 0)
            return "Mostly non-structural partitions with real columns present — this reads as a " +
                   "FRAME building. Extend the existing column grid rather than inventing a new one.";
        // Remaining case: some walls are structural but under 60%, and there are no columns, e.g.
        // 3 of 10 walls and 0 columns. No system is suggested; the model must state its own
        // conclusion and the evidence for it.
        return "Mostly non-structural partitions and no existing columns. State which system you " +
               "concluded and on what evidence before laying anything out.";
    }
}
