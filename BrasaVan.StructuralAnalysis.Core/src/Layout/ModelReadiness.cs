/*
 * Builds a list of readiness findings for a model snapshot before a structural layout is produced.
 * Check reads the raw snapshot for existing structure, non-structural floors, storeys taken from
 * floors and an assumed roof, then switches to the ForStructure view of the model for the level,
 * wall, shaft, stair, opening, room, merged-floor and foundation checks. The between-level counts
 * and the split-level test run on the unchanged snapshot, and some messages are also sent to
 * DortaRex.Instance.Warn. The result is sorted so that warnings come first and other findings
 * follow, each group in the order it was added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// Checks the model the way a checker would before the layout is accepted, and says what it
    /// found. Every finding is surfaced: the reasons a slab or a beam is not what the person
    /// expects, and the situations in the model that may or may not be the intended building.
    /// </summary>
    public static class ModelReadiness
    {
        /// <summary>A floor top this close to a level (2 cm) counts as sitting on it.</summary>
        public const double OnLevelM = 0.02;

        /// <summary>
        /// Each check adds at most one finding, and a check with nothing to report adds none. The
        /// optional recess settings are used only for the wet-room test further down.
        /// </summary>
        public static List<Finding> Check(ModelSnapshot model, Models.RecessedAreaSettings recesses = null)
        {
            var found = new List<Finding>();
            // Local helper that appends to found. Because the final sort is stable, the order of
            // these calls is the order findings keep within their severity.
            void Add(string code, string severity, int count, string message)
                => found.Add(new Finding { Code = code, Severity = severity, Count = count, Message = message });
            // The untouched snapshot is kept because model is later reassigned to its ForStructure
            // view, and the between-levels check must still see every floor and wall.
            var original = model;

            // ── Existing structure the layout will not change ────────────────────
            if (model.HasStructure)
            {
                // Structural is compared with true, so floors whose flag is null are not counted.
                // Tops are rounded to 0.1 m, so tops at 3.04 and 2.96 both round to 3.0 and count
                // as one framed level.
                int structuralColumns = model.Columns.Count(c => c.Structural);
                int framedLevels = model.Floors.Where(f => f.Structural == true && !f.IsRoof)
                    .Select(f => Math.Round(f.TopZ, 1)).Distinct().Count();
                var existing = new[]
                {
                    structuralColumns > 0 ? $"{structuralColumns} structural column(s)" : null,
                    model.Beams.Count > 0 ? $"{model.Beams.Count} beam(s)" : null,
                    model.Foundations.Count > 0 ? $"{model.Foundations.Count} footing(s)" : null,
                    framedLevels > 0 ? $"structural floors on {framedLevels} level(s)" : null,
                }.Where(p => p != null);
                // The count covers columns, beams and footings only. Framed levels appear in the
                // text but are not added to the count, and each clause is included only when its
                // own count is non-zero.
                Add("existing_structure", "warning", structuralColumns + model.Beams.Count + model.Foundations.Count,
                    $"The model already has a structure — {string.Join(", ", existing)}: the layout " +
                    "follows it. " +
                    (structuralColumns > 0
                        ? "auto_columns starts from the structural columns where they stand (turned ones " +
                          "too) and adds its own only on storeys that have none. "
                        : "") +
                    (model.Beams.Count > 0
                        ? "The existing beams are kept and re-aligned onto their supports. "
                        : "") +
                    (model.Foundations.Count > 0
                        ? "The foundations follow the existing footings. "
                        : "") +
                    (framedLevels > 0
                        ? "Only the structural floors become slabs. "
                        : "") +
                    "Columns move or are added only where the column spacing limits need it; everything is drawn with the layout's own generic types.");
            }

            // ── Decorative / non-structural floors ──────────────────────────────
            // Site meshes, landscape layers, floor finishes: a checker ignores them.
            var pretend = model.NonStructuralFloors();
            // Floors with a blank type name are grouped under a "thinner than 0.07 m" label, so
            // the list reads like "Site x2, thinner than 0.07 m x3".
            if (pretend.Count > 0)
                Add("non_structural_floors", "warning", pretend.Count,
                    $"{pretend.Count} floor(s) are not structure — " +
                    $"{string.Join(", ", pretend.GroupBy(f => string.IsNullOrWhiteSpace(f.TypeName) ? "thinner than " + F(0.07) + " m" : f.TypeName).Select(g => $"{g.Key} x{g.Count()}"))}: " +
                    "site, landscape and floor finishes are ignored — no slab, no beams and no building " +
                    "corners from them. Only the structural slabs are designed.");

            // The structural floors and the declared levels, to read the storeys from.
            var structural = new ModelSnapshot
            {
                Floors = model.Floors.Where(f => !ModelSnapshot.IsNonStructural(f)).ToList(),
                Levels = model.Levels,
            };

            // Storeys taken from a floor that has no level of its own.
            structural.StoreyLevels(out var storeyLevels);
            // levelZ is nullable. When it has a value, a declared level exists but carries only
            // small pieces; when it is null, the floor gives the storey on its own.
            foreach (var (levelZ, topZ) in storeyLevels)
            {
                // The area sums every structural floor whose top is within 0.3 m of the storey
                // top. The absolute value makes the outline's winding direction irrelevant.
                double area = structural.Floors.Where(f => Math.Abs(f.TopZ - topZ) <= 0.3)
                    .Sum(f => Math.Abs(StructuralLayoutValidator.SignedArea(f.Outline)));
                Add("storey_level_from_floor", "warning", 1,
                    levelZ is double lv
                        ? $"The level at z = {F(lv)} carries only small floor pieces, while the floor at " +
                          $"z = {F(topZ)} ({F(Math.Round(area))} m²) has no level of its own: the storey is " +
                          $"taken at z = {F(topZ)}, and its columns run to that floor. Set the level to the " +
                          "floor in Revit if that is not intended."
                        : $"The floor at z = {F(topZ)} ({F(Math.Round(area))} m²) has no level of its own: " +
                          "it is taken as a storey level, and its columns run to it.");
            }

            // Walls that rise over the top floor with nothing over them: a roof slab is assumed.
            var assumed = model.ForStructure().AssumedRoofZ;
            // This loop runs once when a roof height was assumed and not at all otherwise.
            foreach (double z in assumed is double az ? new[] { az } : System.Array.Empty<double>())
                Add("assumed_roof", "warning", 1,
                    $"The walls rise at least {F(2.4)} m above the top floor with no floor " +
                    $"or roof over them: a roof slab is assumed at z = {F(z)} over the outline of the floor " +
                    "below, so the walls get their columns and beams. Model the roof in Revit to set it yourself.");

            // Facts
            model = model.ForStructure();
            // Levels are sorted ascending. NextLevelAbove and the choice of the lowest level both
            // rely on this order.
            var levels = model.Levels.OrderBy(z => z).ToList();
            // Floors with no outline or fewer than three points are dropped from every check that
            // follows.
            var floors = model.Floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
            var walls = model.Walls;
            if (floors.Count == 0)
                Add("no_floors", "warning", 0, "The model has no floors or flat roofs: every slab must be sent with its own outline, and no column can be checked for a slab on top.");

            // ── Floor tops that sit off their levels ────────────────────────────
            // A slab is normally modelled with its top ON a level. A top a little above or below
            // its nearest level is reported; one far from every level is not attached to a level.
            var offLevel = new List<(double topZ, double level)>();
            var offLevelTall = new List<double>();
            // Distinct compares exact doubles, so two floors at 3.0 and 3.0000001 are checked
            // separately.
            foreach (var topZ in floors.Select(f => f.TopZ).Distinct())
            {
                // With no levels there is nothing to compare against, so the whole loop is
                // skipped.
                if (levels.Count == 0) break;
                // OrderBy is stable, so when a top is exactly halfway between two levels the lower
                // level is chosen.
                double level = levels.OrderBy(l => Math.Abs(l - topZ)).First();
                double gap = topZ - level;
                // Example: a top at 3.05 with its nearest level at 3.00 gives a gap of 0.05. That
                // is more than 0.02, so it is not on the level, and at most 0.3, so it goes to
                // offLevel. A top at 3.5 goes to offLevelTall instead.
                if (Math.Abs(gap) <= OnLevelM) continue;
                // The small excess over 0.3 keeps a gap of exactly 0.3 inside the tolerance
                // despite floating-point rounding.
                if (Math.Abs(gap) <= 0.300001) offLevel.Add((topZ, level));
                else offLevelTall.Add(topZ);   // a floor not attached to a level at all
            }
            if (offLevel.Count > 0)
            {
                // The most common gap, rounded to the centimetre, is reported. When two gaps are
                // equally common, the one seen first wins, because the sort is stable. The sign of
                // the gap picks between "below" and "above".
                var gap = offLevel.GroupBy(o => Math.Round(o.topZ - o.level, 2)).OrderByDescending(g => g.Count()).First().Key;
                Add("floors_off_their_levels", "info", offLevel.Count,
                    $"{offLevel.Count} floor top(s) sit {F(Math.Abs(gap))} m {(gap < 0 ? "below" : "above")} their " +
                    $"levels (e.g. floor at z = {F(offLevel[0].topZ)}, level {F(offLevel[0].level)}). " +
                    "The slabs are placed at the levels and the columns run level to level.");
            }
            // Only the first four heights are listed in the message, but the count covers all of
            // them.
            if (offLevelTall.Count > 0)
                Add("floor_without_level", "warning", offLevelTall.Count,
                    $"{offLevelTall.Count} floor(s) are more than {F(0.3)} m from every " +
                    $"level (z = {string.Join(", ", offLevelTall.Take(4).Select(F))}): their slabs stay at " +
                    "the floor top, so the columns under them may not line up with the storey heights.");

            // With no levels the lowest is 0, and uncovered then stays empty because there are no
            // levels to test.
            double lowest = levels.Count > 0 ? levels[0] : 0.0;
            // The lowest level and any level within 0.5 m of it are exempt. Every other level
            // needs a floor top within about 0.3 m.
            var uncovered = levels.Where(l => l > lowest + 0.5
                && !floors.Any(f => Math.Abs(f.TopZ - l) <= 0.300001)).ToList();
            if (uncovered.Count > 0)
                Add("level_without_floor", "warning", uncovered.Count,
                    $"Level(s) at z = {string.Join(", ", uncovered.Take(4).Select(F))} have no floor or flat roof: " +
                    "no slab is placed there and the columns stop below it.");

            if (walls.Count > 0)
            {
                // lb counts the walls marked structural.
                int lb = walls.Count(w => w.IsStructural);
                // The ratio is inclusive. With 10 walls, 6 load-bearing walls meet 6 >= 6.0 and
                // produce the finding, while 5 produce nothing.
                if (lb == 0)
                    Add("no_load_bearing_walls", "info", 0, "No wall is marked load-bearing: the building is treated as a concrete frame — beams go along the perimeter and slab steps, and under every wall standing on a slab.");
                else if (lb >= walls.Count * 0.6)
                    Add("mostly_load_bearing_walls", "info", lb, $"{lb} of {walls.Count} walls are marked load-bearing: the walls carry the building and only the columns they cannot replace are kept.");

                // A wall counts as skewed when it moves more than 1 mm in both X and Y and Dist2
                // of its ends is at least 0.6. Axis-aligned walls and very short pieces are left
                // out.
                var skewed = walls.Where(w => Math.Abs(w.B.X - w.A.X) > 0.001 && Math.Abs(w.B.Y - w.A.Y) > 0.001
                    && StructuralLayoutValidator.Dist2(w.A, w.B) >= 0.6).ToList();
                if (skewed.Count > 0)
                    Add("skewed_walls", "info", skewed.Count, $"{skewed.Count} wall(s) run at an angle: each gets its beam laid along it and its columns turned with it (a short chamfer takes one turned column covering both its corners).");

                // Returns the first level more than 1.5 m above z, so levels close above the base
                // are skipped. For a base at 0 with levels 0, 1.2 and 3, it returns 3. It returns
                // null when no level qualifies.
                double? NextLevelAbove(double z)
                {
                    foreach (double l in levels)
                        if (l > z + 1.5) return l;
                    return null;
                }
                // Walls with an unreadable base or top are excluded. A wall must pass its next
                // level by more than 0.5 m: a top at 3.6 over a level at 3 qualifies, but 3.4 does
                // not.
                bool RisesBeyondStorey(StructuralLayoutValidator.WallLine w)
                    => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                       && NextLevelAbove(w.BaseZM) is double next && w.TopZM > next + 0.5;

                // Every wall in this list passed RisesBeyondStorey, so NextLevelAbove(...).Value
                // in the message always has a value.
                var tall = walls.Where(RisesBeyondStorey).ToList();
                if (tall.Count > 0)
                    Add("walls_taller_than_storey", "info", tall.Count,
                        $"{tall.Count} wall(s) run past the level above their base (e.g. z {F(tall[0].BaseZM)}..{F(tall[0].TopZM)} " +
                        $"with a level at {F(NextLevelAbove(tall[0].BaseZM).Value)}): each storey is designed on its own, " +
                        "so the part above that level counts for the storey over it. If the wall should stop at the level, set its " +
                        "top to it in Revit.");

                // These walls cannot be tested for storey height above and are reported separately
                // here.
                int unread = walls.Count(w => double.IsNaN(w.BaseZM) || double.IsNaN(w.TopZM));
                if (unread > 0)
                    Add("walls_without_height", "warning", unread,
                        $"{unread} wall(s) have no readable base/top: they are judged in plan only, on every storey.");

                int light = walls.Count(w => !StructuralLayoutValidator.IsHeavyWall(w));
                if (light > 0)
                    Add("light_partitions", "info", light,
                        $"{light} wall(s) are thinner than {F(0.2)} m and not load-bearing: " +
                        "where one stands on an upper slab it still gets a beam under it.");

                // Walls are classified against the floors of the ForStructure view, so floors
                // dropped from that view give no cover.
                var uncovered2 = UncoveredWalls.Classify(walls, model.Floors).Uncovered.Count;
                if (uncovered2 > 0)
                    Add("walls_not_under_a_floor", "info", uncovered2,
                        $"{uncovered2} wall(s) have no floor over them (fences, parapets, garden walls): they get no columns and no beams.");
            }

            // OversizedShafts returns indices into ShaftFootprints. Only the first one is used for
            // the example bounding box in the message.
            var oversized = model.OversizedShafts();
            if (oversized.Count > 0)
            {
                // The footprint's minimum and maximum X and Y give the example extent shown.
                var fp = model.ShaftFootprints[oversized[0]];
                Add("shaft_too_large", "warning", oversized.Count,
                    $"{oversized.Count} shaft/floor opening(s) cover more than {Math.Round(25.0)}% of the floor plate " +
                    $"(e.g. x {F(fp.Min(p => p.X))}..{F(fp.Max(p => p.X))}, y {F(fp.Min(p => p.Y))}..{F(fp.Max(p => p.Y))}): that is not a real void — usually an opening only readable as its bounding box, or one sketched round several holes far apart. They are ignored, so nothing is kept out of them. Split that opening in Revit into one opening per shaft.");
            }

            // LowSteps returns indices into Stairs. The first index supplies the example base and
            // top heights.
            var steps = model.LowSteps();
            if (steps.Count > 0)
                Add("low_steps", "info", steps.Count, $"{steps.Count} stair(s) rise less than {F(1.2)} m (e.g. z {F(model.Stairs[steps[0]].BaseZ)}..{F(model.Stairs[steps[0]].TopZ)}): " +
                    "they are entrance or floor steps, not staircases — no columns at their corners, no opening in the slab, no stair framing.");

            // An opening is detached when HostWallOf finds no host wall among the walls of the
            // ForStructure view.
            int detached = model.Openings.Count(o => !StructuralLayoutValidator.HostWallOf(o, walls).HasValue);
            if (detached > 0)
                Add("openings_without_wall", "info", detached,
                    $"{detached} door/window/opening(s) are not on a readable wall: they are still kept clear of columns by their own footprint.");

            // The wet-room test runs only when rooms exist, so a model without rooms gets only the
            // no_rooms warning.
            if (model.Rooms.Count == 0)
                Add("no_rooms", "warning", 0, "The model has no rooms: bathrooms and kitchens cannot be found, so no slab drops are made for them.");
            else if (Validation.Slabs.Recesses.RecessedAreas.Detect(model.Rooms, model.Floors, model.Levels, recesses).Count == 0)
                Add("no_wet_rooms_named", "info", 0, "No room is named as a bathroom, W.C. or kitchen: no slab drops are made. Name those rooms in Revit to get them.");

            // Merged?.Count > 0 is false when Merged is null, so only floors that actually
            // absorbed layers are kept.
            var forStructure = model.ForStructure().Floors.Where(f => f.Merged?.Count > 0).ToList();
            if (forStructure.Count > 0)
            {
                // At most six layers are named. " and more" is appended when the total number of
                // merged layers exceeds the names shown. Thickness is converted from metres to
                // millimetres.
                var names = forStructure.SelectMany(f => f.Merged.Select(m =>
                    $"'{m.TypeName}' ({F(m.ThicknessM * 1000)} mm, merged into '{f.TypeName}' at z {F(f.TopZ)})")).Take(6).ToList();
                Add("floors_merged", "info", forStructure.Sum(f => f.Merged.Count),
                    $"{forStructure.Sum(f => f.Merged.Count)} floor layer(s) were modelled as separate floors " +
                    $"on top of a structural slab and were merged into it: {string.Join(", ", names)}" +
                    $"{(forStructure.Sum(f => f.Merged.Count) > names.Count ? " and more" : "")}. " +
                    "The layout does not compute loads: the weight of each merged layer is not counted here, " +
                    "it stays recorded on the slab (name, thickness) for the analysis to weigh.");
            }

            // With no foundation level, the -2 m in the message is only reported here; it is not
            // set on the model.
            if (!model.FoundationLevel.HasValue)
            {
                var msg = $"Foundation level not in the model: assumed {F(-2.0)} m "
                        + $"(rule of thumb, not from a standard); the foundations and the ground-floor columns use it. "
                        + $"Add a level named 'Foundation' to the model to set it.";
                Add("no_foundation_level", "warning", 0, msg);
                // The same text is also sent to the warning log.
                DortaRex.Instance.Warn($"[StructuralLayout] {msg}");
            }

            // The untouched snapshot is used here, so floors and walls removed by ForStructure
            // still count as sitting between levels.
            var between = OffLevelCounts(original);
            if (between.floors + between.walls > 0)
            {
                var msg = $"{between.floors} floors and {between.walls} walls sit between declared levels.";
                DortaRex.Instance.Warn($"[StructuralLayout] {msg}");
                // This finding is added directly instead of through Add, so that the same message
                // can also be logged.
                found.Add(new Finding { Code = "between_levels", Severity = "warning", Count = between.floors + between.walls, Message = msg });
                if (IsSplitLevel(original))
                {
                    var split = $"This model has {between.floors} floors and {between.walls} walls between its declared levels "
                              + $"(a split-level or sloped building). The layout assumes one set of columns per level, "
                              + $"so treat this proposal as a draft only.";
                    DortaRex.Instance.Warn($"[StructuralLayout] {split}");
                    // Inserting at index 0 keeps split_level ahead of every other finding. Both
                    // are warnings, so the stable sort leaves it first.
                    found.Insert(0, new Finding { Code = "split_level", Severity = "warning", Count = between.floors + between.walls, Message = split });
                }
            }

            // The sort is stable: warnings first, then every other severity, each group in the
            // order it was added.
            return found.OrderBy(f => f.Severity == "warning" ? 0 : 1).ToList();
        }

        /// <summary>
        /// How many objects sit between the declared levels — a split-level, sloped or contoured
        /// building, which breaks the clean-storey assumption the layout otherwise relies on.
        /// </summary>
        public static (int floors, int walls) OffLevelCounts(ModelSnapshot model)
        {
            // With no levels, nothing can be judged off-level.
            if (model.Levels.Count == 0) return (0, 0);
            int floors = OffLevelFloors(model).Count;
            // A wall counts when its base is readable and no level lies within its own thickness
            // of that base. For example, a 0.2 m wall with its base at 1.5 and levels at 0 and 3
            // counts.
            int walls = model.Walls.Count(w =>
                !double.IsNaN(w.BaseZM) && !OnALevel(model, w.BaseZM, w.ThicknessM));
            return (floors, walls);
        }

        /// <summary>
        /// The tolerance is the object's own thickness, so a thickness of zero requires an exact
        /// match.
        /// </summary>
        static bool OnALevel(ModelSnapshot model, double z, double thickness)
            => model.Levels.Any(l => Math.Abs(l - z) <= thickness);

        /// <summary>
        /// A floor with no thickness recorded falls back to 0, so only a top exactly on a level
        /// keeps it out of this list.
        /// </summary>
        static List<StructuralLayoutValidator.FloorFootprint> OffLevelFloors(ModelSnapshot model)
            => model.Floors.Where(f => !ModelSnapshot.IsNonStructural(f)
                && f.Outline != null && f.Outline.Count >= 3
                && !OnALevel(model, f.TopZ, f.ThicknessM ?? 0)).ToList();

        /// <summary>
        /// A split-level building: on some storey the floors sitting between the declared levels
        /// cover MORE than the floors on its level.
        /// </summary>
        public static bool IsSplitLevel(ModelSnapshot model)
        {
            // Without levels there are no bands to compare, so the answer is false.
            if (model.Levels.Count == 0) return false;
            var levels = model.Levels.OrderBy(z => z).ToList();
            double Area(StructuralLayoutValidator.FloorFootprint f) => Math.Abs(StructuralLayoutValidator.SignedArea(f.Outline));

            var off = OffLevelFloors(model);
            if (off.Count == 0) return false;
            // Each band runs from one level up to the next. The top band is open upward through
            // double.MaxValue.
            for (int i = 0; i < levels.Count; i++)
            {
                double lo = levels[i];
                double hi = i + 1 < levels.Count ? levels[i + 1] : double.MaxValue;
                // onLevel sums the floors whose top lies within their own thickness of the band's
                // lower level, using the same rule as OffLevelFloors.
                double onLevel = model.Floors
                    .Where(f => !ModelSnapshot.IsNonStructural(f) && f.Outline != null && f.Outline.Count >= 3
                             && Math.Abs(f.TopZ - lo) <= (f.ThicknessM ?? 0)).Sum(Area);
                // Example: levels at 0 and 3, with 50 m² of floors on level 0 and an 80 m² floor
                // at 1.4. In the band from 0 to 3, 80 > 50, so the building is split-level.
                double between = off.Where(f => f.TopZ >= lo && f.TopZ < hi).Sum(Area);
                if (between > onLevel) return true;
            }
            return false;
        }

        /// <summary>
        /// Rounds to three decimals with the invariant culture and trims trailing zeros, so 2.50
        /// becomes "2.5" and -2.0 becomes "-2".
        /// </summary>
        static string F(double v) => Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// One reported item. Check sets Severity to either "warning" or "info", and Count is 0
        /// when the finding is about something that is absent.
        /// </summary>
        public sealed class Finding
        {
            public string Code { get; set; } = "";
            public string Severity { get; set; } = "info";
            public int Count { get; set; }
            public string Message { get; set; } = "";
        }
    }
}
