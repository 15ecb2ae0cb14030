using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;

/// <summary>
/// Sets a sunken area — a bathroom, a shower, a courtyard — into its level's slab, leaving the floor around
/// it and a step in between.
/// </summary>
/// <remarks>
/// Finds the areas itself: a Revit room named as one (an <c>IfcSpace</c>), or a Revit floor typed as one, or a
/// floor whose model drops below its level.
/// </remarks>
public static class RecessedAreas
{
    public const double MaxRecessM = 0.3;

    /// <summary>
    /// LevelZ is snapped to the nearest level within 0.3 m when regions are detected.
    /// </summary>
    public sealed record Room(string Name, List<Vec3> Outline, double LevelZ);

    public sealed class Region
    {
        // The level the area sits in.
        public double LevelZ { get; set; }
        /// <summary>
        /// A key of the kinds dictionary, or "recessed floor" for a dropped floor whose type name
        /// matches no kind.
        /// </summary>
        public string Kind { get; set; } = "";
        // Where the area was found - "room 'Bathroom 02'", "Revit Floor type 'Bathroom'", or "Revit Floor
        // 'Transfer 3' modelled 150 mm below its level".
        public string Source { get; set; } = "";
        public List<Vec3> Outline { get; set; } = new();
        // The drop to re-create in the panel: the kind's RecessKind.DropM, or the modelled drop of a floor set
        // below its level.
        public double DropM { get; set; }

        /// <summary>
        /// Absolute value, so the outline's winding direction does not change the area.
        /// </summary>
        public double AreaM2 => Math.Abs(StructuralLayoutValidator.SignedArea(Outline));
    }

    public sealed class Outcome
    {
        public Region Region { get; set; }
        public PlacedMember Main { get; set; }
        /// <summary>
        /// The reason shown for the outcome, which the report lists for skipped areas.
        /// </summary>
        public string What { get; set; } = "";
        /// <summary>
        /// Counts as recessed only when both the panel and the slab it sits in are set.
        /// </summary>
        public bool Done => Panel != null && Main != null;
        public PlacedMember Panel { get; set; }
    }

    public static List<Region> Detect(
        IReadOnlyList<Room> rooms,
        IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
        IReadOnlyList<double> levels,
        RecessedAreaSettings settings) => RecessedAreaDetector.Detect(rooms, floors, levels, settings);

    public static string KindOf(string name, IReadOnlyDictionary<string, RecessKind> kinds) => RecessedAreaDetector.KindOf(name, kinds);

    /// <summary>
    /// The keep collection is optional and may be null.
    /// </summary>
    public static List<Outcome> Resolve(List<PlacedMember> members, IReadOnlyList<Region> regions, ICollection<PlacedMember> keep = null) => RecessedPanelResolver.Resolve(members, regions, keep);

    public static bool IsRecessHole(PlacedMember slab, List<Vec3> hole, IEnumerable<PlacedMember> slabs) => RecessedSteps.IsRecessHole(slab, hole, slabs);

    public static List<(Vec3 A, Vec3 B)> UnframedSteps(PlacedMember panel, IEnumerable<PlacedMember> beams,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls) => RecessedSteps.Unframed(panel, beams, walls);

    public static object Report(IReadOnlyList<PlacedMember> members, IReadOnlyList<Outcome> outcomes,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls) => RecessedAreaReport.Build(members, outcomes, walls);
}
