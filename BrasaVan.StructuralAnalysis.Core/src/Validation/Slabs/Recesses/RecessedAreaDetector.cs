/*
 * Turns drawn floors and named rooms into recess regions. Floors are handled first. A non-roof
 * floor whose top sits below a nearby level, by a drop within the configured range, becomes a
 * region at that level with its measured drop. Otherwise, a floor whose type name matches a kind
 * keyword becomes a region at its nearest level with that kind's drop. Rooms come second and match
 * only by name. A room is dropped when a region already found lies within 0.3 m of its level and
 * shares at least half its outline, so a room drawn over a recessed floor yields one region.
 */
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;

/// <summary>Finds the recessed areas of a model from how it was drawn (<see cref="RecessedAreas" />).</summary>
internal static class RecessedAreaDetector
{
    /// <summary>
    /// Outlines with a plan area under 0.5 m² are not treated as areas at all.
    /// </summary>
    const double MinAreaM2 = 0.5;
    const double SameAreaShare = 0.5;
    /// <summary>
    /// Lets a level up to 1 mm below a floor's top still count as that floor's level.
    /// </summary>
    const double LevelTolerance = 0.001;
    const double DropTolerance = 1e-6;
    /// <summary>
    /// After normalizing, keywords shorter than 4 characters and without a space must equal a whole
    /// word. So "wc" matches "ensuite wc" but not "rowcroft", while "bath" matches inside "bathroom
    /// 02".
    /// </summary>
    const int ShortKeywordLength = 4;

    public static List<RecessedAreas.Region> Detect(
        IReadOnlyList<RecessedAreas.Room> rooms,
        IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
        IReadOnlyList<double> levels,
        RecessedAreaSettings settings)
    {
        var regions = new List<RecessedAreas.Region>();
        // Null settings behave as the defaults.
        settings ??= new RecessedAreaSettings();
        if (!settings.Enabled)
            return regions;

        // A null or empty kinds table falls back to the default kinds.
        var kinds = settings.Kinds != null && settings.Kinds.Count > 0 ? settings.Kinds : RecessedAreaSettings.DefaultKinds();

        // Floors run first, so a room repeating a floor already found is dropped in FromRoom.
        foreach (var floor in floors ?? new List<StructuralLayoutValidator.FloorFootprint>())
        {
            var found = FromFloor(floor, kinds, levels, settings);
            if (found != null)
                regions.Add(found);
        }

        foreach (var room in rooms ?? new List<RecessedAreas.Room>())
        {
            // The list passed in includes regions from earlier rooms, so two overlapping rooms
            // also collapse to one.
            var found = FromRoom(room, kinds, levels, regions);
            if (found != null)
                regions.Add(found);
        }

        return regions;
    }

    // Which kind a name matches: a keyword, or a name containing one.
    public static string KindOf(string name, IReadOnlyDictionary<string, RecessKind> kinds)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var wanted = Normalize(name);
        var words = wanted.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Returns the first kind, in dictionary order, with a matching keyword, so a name matching
        // several kinds gets only that one.
        foreach (var kind in kinds)
            foreach (var keyword in kind.Value?.Keywords ?? new List<string>())
            {
                var phrase = Normalize(keyword);
                if (phrase.Length == 0)
                    continue;

                var matches = phrase.Length >= ShortKeywordLength || phrase.IndexOf(' ') >= 0
                    ? wanted.Contains(phrase)
                    : words.Contains(phrase);
                if (matches)
                    return kind.Key;
            }

        return null;
    }

    static string Normalize(string s)
    {
        // Dots are removed outright, so "W.C." becomes "wc". Other non-alphanumeric characters
        // become spaces, which the next line collapses: "Bath-room  02" becomes "bath room 02".
        var cleaned = new string(s.ToLowerInvariant().Where(c => c != '.')
            .Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray());
        return string.Join(" ", cleaned.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }

    static RecessedAreas.Region FromFloor(StructuralLayoutValidator.FloorFootprint floor,
        IReadOnlyDictionary<string, RecessKind> kinds, IReadOnlyList<double> levels, RecessedAreaSettings settings)
    {
        if (floor.IsRoof || !HasArea(floor.Outline))
            return null;

        var kind = KindOf(floor.TypeName, kinds);
        // Either empty or " 'TypeName'", appended to Source.
        var named = string.IsNullOrWhiteSpace(floor.TypeName) ? "" : " '" + floor.TypeName + "'";

        // Example: a level at 3.0 and a floor top at 2.85 give a drop of 0.15. That takes this
        // branch when FloorDropMinM ≤ 0.15 ≤ FloorDropMaxM. The outline is then flattened at 3.0
        // and DropM is 0.15.
        var droppedAt = LevelDroppedFrom(floor, levels, settings);
        if (droppedAt.HasValue && droppedAt.Value - floor.TopZ >= settings.FloorDropMinM - DropTolerance)
            // The floor sits below its own level by a drop - act on that, whatever the floor is called.
            return new RecessedAreas.Region
            {
                Kind = kind ?? "recessed floor",
                Source = "Revit Floor" + named + " modelled " + RecessedCommon.Mm(droppedAt.Value - floor.TopZ) + " mm below its level",
                Outline = RecessedCommon.Flat(floor.Outline, droppedAt.Value),
                LevelZ = droppedAt.Value,
                DropM = Math.Round(droppedAt.Value - floor.TopZ, 3),
            };

        // A floor that is not dropped needs a matching kind present in the table, and its drop
        // then comes from that kind, not from the model.
        if (kind == null || !kinds.TryGetValue(kind, out var region))
            return null;

        var levelZ = LevelOf(levels, floor.TopZ);
        return new RecessedAreas.Region
        {
            Kind = kind,
            Source = "Revit Floor type" + named,
            Outline = RecessedCommon.Flat(floor.Outline, levelZ),
            LevelZ = levelZ,
            DropM = region.DropM,
        };
    }

    static RecessedAreas.Region FromRoom(RecessedAreas.Room room, IReadOnlyDictionary<string, RecessKind> kinds,
        IReadOnlyList<double> levels, List<RecessedAreas.Region> found)
    {
        if (!HasArea(room.Outline))
            return null;

        var kind = KindOf(room.Name, kinds);
        if (kind == null || !kinds.TryGetValue(kind, out var region))
            return null;

        var levelZ = LevelOf(levels, room.LevelZ);
        var outline = RecessedCommon.Flat(room.Outline, levelZ);
        // The 0.3 m band matches the snapping distance in LevelOf.
        var repeat = found.Any(g => Math.Abs(g.LevelZ - levelZ) <= 0.3 &&
                                    RecessedCommon.Shared(outline, g.Outline) >= SameAreaShare);
        if (repeat)
            return null;

        return new RecessedAreas.Region
        {
            Kind = kind,
            Source = "room '" + room.Name + "'",
            Outline = outline,
            LevelZ = levelZ,
            DropM = region.DropM,
        };
    }

    static bool HasArea(List<Vec3> outline)
    {
        // The absolute value makes the outline's winding direction irrelevant.
        return outline != null && outline.Count >= 3 && Math.Abs(StructuralLayoutValidator.SignedArea(outline)) >= MinAreaM2;
    }

    static double? LevelDroppedFrom(StructuralLayoutValidator.FloorFootprint floor, IReadOnlyList<double> levels,
        RecessedAreaSettings settings)
    {
        // Picks the nearest level at or above the floor top, with 1 mm of slack, and no more than
        // FloorDropMaxM above it. It returns null when no such level exists or levels is null.
        return levels == null
            ? null
            : levels.Where(l => l >= floor.TopZ - LevelTolerance && l - floor.TopZ <= settings.FloorDropMaxM + DropTolerance)
                .OrderBy(l => l - floor.TopZ).Select(l => (double?)l).FirstOrDefault();
    }

    static double LevelOf(IReadOnlyList<double> levels, double z)
    {
        if (levels == null || levels.Count == 0)
            return z;

        // On a tie, OrderBy keeps list order, so the earlier level wins. A z more than 0.3 m from
        // every level is kept unsnapped.
        var nearest = levels.OrderBy(l => Math.Abs(l - z)).First();
        return Math.Abs(nearest - z) <= 0.3 ? nearest : z;
    }
}
