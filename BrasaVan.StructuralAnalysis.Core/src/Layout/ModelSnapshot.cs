using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DalmeZa;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;
using static BrasaVan.StructuralAnalysis.Core.Validation.PlanCells;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

/// <summary>
/// The model's walls, floors, openings, stairs, shafts, rooms, levels and framing as read for
/// the structural layout check. Serialised as JSON; <see cref="ForStructure"/> prepares the copy
/// the structural analysis works on.
/// </summary>
public sealed class ModelSnapshot
{
    public const double MaxShaftShareOfFloor = 0.25;
    public const double MinStoreyRiseM = 2.4;
    private const double RoofWallCoverShare = 0.6;
    /// <summary>
    /// Null until MainBuildingGroundSlabs cuts ground floors away.
    /// </summary>
    private List<FloorFootprint>? _slabFloors;
    public const double MinStructuralFloorThicknessM = 0.07;
    public const double MinSlabUnderFinishM = 0.12;
    public const double MinStoreyFloorShare = 0.3;
    private const double LevelReachM = 1.0;
    private const double SlabSnapM = 0.3;
    public const double GroundSlabReachM = 1.0;
    public const double MinAnnexHeightM = 2.0;
    private const double MinAnnexAreaM2 = 4.0;
    private const double AnnexWallReachM = 0.5;
    private const double AssumedRoofThicknessM = 0.15;
    private const double RoomWallReachM = 0.35;
    private const double MinStoreyHeightM = 2.0;
    private const double OwnWallCoverShare = 0.35;
    private const double AnnexBelowStoreyM = 0.5;
    private const double MinHouseShare = 0.3;
    private const double MinGroundSlabAreaM2 = 2.0;
    private const double FullHouseShare = 0.85;
    private const double RaisedWallShare = 0.7;
    private const double MostlyAnnexShare = 0.5;
    public const double MinStairRiseM = 1.2;

    /// <summary>
    /// NaN and infinities are written as strings, so walls with NaN heights survive the round trip.
    /// </summary>
    private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
    {
        FloatFormatHandling = FloatFormatHandling.String,
        NullValueHandling = NullValueHandling.Include,
    };

    /// <summary>
    /// Case-insensitive substrings, so any name containing one of them counts.
    /// </summary>
    private static readonly string[] SiteWords = { "topograph", "toposolid", "terrain", "site" };

    private static readonly string[] FinishWords =
    {
        "landscape", "turf", "grass", "lawn", "planting", "soil", "gravel", "paving", "pavement",
        "finish", "tile", "tiling", "laminate", "carpet", "parquet", "vinyl", "screed", "marble",
        "ceramic", "flooring",
    };

    private static readonly string[] FoundationLevelWords = { "foundation", "footing", "fdn", "أساس", "اساس", "قواعد" };

    public double? FoundationLevelZ { get; set; }

    public string? FoundationLevelName { get; set; }

    public List<WallLine> Walls { get; set; } = new();

    public List<FloorFootprint> Floors { get; set; } = new();

    public List<WallOpening> Openings { get; set; } = new();

    public List<List<Vec3>> StairFootprints { get; set; } = new();

    public List<StairInfo> Stairs { get; set; } = new();

    public List<double> Levels { get; set; } = new();

    public List<List<Vec3>> ShaftFootprints { get; set; } = new();

    public List<double> ShaftTops { get; set; } = new();

    public List<RecessedAreas.Room> Rooms { get; set; } = new();

    /// <summary>The existing columns of the model.</summary>
    public List<ExistingColumn> Columns { get; set; } = new();

    /// <summary>The existing footings / pads of the model.</summary>
    public List<ExistingFoundation> Foundations { get; set; } = new();

    /// <summary>Where the snapshot was read from.</summary>
    public string Source { get; set; } = "revit";

    /// <summary>The existing beams of the model; only serialised when there are any.</summary>
    public List<ExistingBeam> Beams
    {
        get;
        set;
    } = new();

    /// <summary>The reasons the reader left some beams out of <see cref="Beams"/>, with how
    /// many; only serialised when there are any.</summary>
    public List<ExcludedBeams> BeamsExcludedByReader
    {
        get;
        set;
    } = new();

    /// <summary>Roofs over parts of the building that stand below the storey levels; set by
    /// <see cref="ForStructure"/>.</summary>
    [JsonIgnore]
    public List<LocalRoof> LocalRoofs { get; private set; } = new();

    /// <summary>Floors taken for the site or the bare ground rather than a building slab; set by
    /// <see cref="ForStructure"/>.</summary>
    [JsonIgnore]
    public List<FloorFootprint> SiteFloors { get; private set; } = new();

    [JsonIgnore]
    public double? AssumedRoofZ { get; private set; }

    [JsonIgnore]
    public bool PreparedForStructure { get; private set; }

    [JsonIgnore]
    public double? GroundZ { get; private set; }

    /// <summary>The floors the slabs are laid from: without the ground floors under annexes when
    /// those were cut away, otherwise <see cref="Floors"/>.</summary>
    [JsonIgnore]
    public List<FloorFootprint> SlabFloors => _slabFloors ?? Floors;

    [JsonIgnore]
    public List<List<Vec3>> RoomBoundaries => Rooms.Select(r => r.Outline).ToList();

    /// <summary>The foundation level and its name: the one given, otherwise the median top of
    /// the existing foundations; null when there is neither.</summary>
    [JsonIgnore]
    public (double Z, string Name)? FoundationLevel
    {
        get
        {
            // A given level wins over the foundations.
            if (FoundationLevelZ is double z)
            {
                return (z, FoundationLevelName ?? "");
            }

            if (Foundations.Count <= 0)
            {
                return null;
            }

            // Upper middle of the sorted tops for an even count. Example: tops −1.2, −1.0, −0.8
            // and −0.6 give −0.8.
            return (Foundations.Select(f => f.TopZ).OrderBy(t => t).ElementAt(Foundations.Count / 2),
                "the existing foundations");
        }
    }

    [JsonIgnore]
    public bool HasStructure =>
        HasStructuralColumns || Beams.Count > 0 || Foundations.Count > 0 || HasStructuralFloors;

    [JsonIgnore]
    public bool HasStructuralColumns => Columns.Any(c => c.Structural);

    [JsonIgnore]
    public bool HasStructuralFloors => Floors.Any(f => f.Structural == true && !f.IsRoof);

    /// <summary>
    /// The copy shares every other list and keeps PreparedForStructure and the derived roofs and
    /// slabs, so ForStructure returns it as it is.
    /// </summary>
    public ModelSnapshot WithWalls(List<WallLine> walls)
    {
        var copy = (ModelSnapshot)MemberwiseClone();
        copy.Walls = walls;
        return copy;
    }

    /// <summary>
    /// Newtonsoft's ShouldSerialize convention: an empty list is left out and reads back as the
    /// default empty list.
    /// </summary>
    public bool ShouldSerializeBeams() => Beams.Count > 0;

    public bool ShouldSerializeBeamsExcludedByReader() => BeamsExcludedByReader.Count > 0;

    public string ToJson() => JsonConvert.SerializeObject(this, Formatting.None, Json);

    /// <summary>
    /// JSON that reads as null gives an empty snapshot.
    /// </summary>
    public static ModelSnapshot FromJson(string json) =>
        JsonConvert.DeserializeObject<ModelSnapshot>(json, Json) ?? new ModelSnapshot();

    /// <summary>A short fingerprint of the serialised snapshot: the first 8 bytes of its SHA-256, in hex.</summary>
    public string Id()
    {
        using (var sha = SHA256.Create())
        {
            // Hashes the JSON, so any serialised field changes the result, while the JsonIgnore
            // results of ForStructure do not. Gives 16 hex characters.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(ToJson()));
            return string.Concat(hash.Take(8).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>The indices of the shafts whose bounding box exceeds
    /// <see cref="MaxShaftShareOfFloor"/> of the largest floor.</summary>
    public List<int> OversizedShafts()
    {
        // Compares each shaft's bounding box with the polygon area of the largest floor. Example:
        // a 100 m² floor and a 5 × 6 m shaft box give 30 m² > 25, so the shaft is oversized. With
        // no valid floor, none is.
        double largest = Floors.Where(f => f.Outline != null && f.Outline.Count >= 3)
            .Select(f => Math.Abs(SignedArea(f.Outline)))
            .DefaultIfEmpty(0).Max();
        var oversized = new List<int>();
        if (largest <= 0)
        {
            return oversized;
        }

        for (int i = 0; i < ShaftFootprints.Count; i++)
        {
            var shaft = ShaftFootprints[i];
            if (shaft != null && shaft.Count >= 3 && ShaftBoxArea(shaft) > MaxShaftShareOfFloor * largest)
            {
                oversized.Add(i);
            }
        }

        return oversized;
    }

    /// <summary>
    /// A bounding box, so an L-shaped shaft counts its whole box.
    /// </summary>
    public static double ShaftBoxArea(List<Vec3> s) =>
        (s.Max(p => p.X) - s.Min(p => p.X)) * (s.Max(p => p.Y) - s.Min(p => p.Y));

    /// <summary>The copy the structural analysis works on: non-structural and stacked floors
    /// merged away, site and ground floors fitted, storey levels settled, and assumed and local
    /// roofs added. Returns itself when already prepared.</summary>
    public ModelSnapshot ForStructure()
    {
        if (PreparedForStructure)
        {
            return this;
        }

        // MemberwiseClone is shallow: Walls, Rooms, Levels and the other lists are shared with
        // this snapshot until replaced below.
        var copy = (ModelSnapshot)MemberwiseClone();
        copy.Floors = MergeStackedFloors(Floors.Where(f => !IsNonStructural(f)).ToList());
        // Tests the original floors. Once any non-roof floor is marked structural, floors not
        // marked so are dropped, except roofs standing more than SlabSnapM from every structural
        // floor.
        if (HasStructuralFloors)
        {
            copy.Floors = copy.Floors
                .Where(f => f.Structural == true
                            || f.IsRoof && !copy.Floors.Any(g => g.Structural == true
                                                                 && Math.Abs(g.TopZ - f.TopZ) <= SlabSnapM))
                .ToList();
        }

        copy.SiteFloors = copy.SiteGroundFloors();
        // Except compares by value and yields distinct items, so equal floors also collapse into
        // one here.
        copy.Floors = copy.Floors.Except(copy.SiteFloors).ToList();
        // Read from this snapshot's floors, because site-type floors were filtered out of the copy
        // unless marked structural. When there are none, the top of the largest floor taken for
        // the site is used.
        copy.GroundZ = SiteGroundZ()
                       ?? copy.SiteFloors.OrderByDescending(f => Math.Abs(SignedArea(f.Outline)))
                           .Select(f => (double?)f.TopZ).FirstOrDefault();
        var leftOver = new List<FloorFootprint>();
        // Needs GroundZ, set just above, for GroundRefZ. Storey levels are settled only after
        // this, so they count the fitted ground floors.
        copy.Floors = copy.FittedGroundFloors(leftOver);
        copy.SiteFloors = copy.SiteFloors.Concat(leftOver).ToList();
        copy.Levels = copy.StoreyLevels(out _);
        copy.Levels = copy.WithoutAnnexLevels(copy.Levels);
        // WithAssumedRoof may return a new snapshot, so its result replaces copy.
        copy = copy.WithAssumedRoof();
        // FindLocalRoofs appends assumed annex roofs to Floors, so the copy gets a list of its own
        // before that.
        copy.Floors = copy.Floors.ToList();
        // Passes this snapshot's own Levels, not the copy's, so an assumed annex roof can snap to
        // a model level that StoreyLevels replaced or WithoutAnnexLevels dropped.
        copy.LocalRoofs = copy.FindLocalRoofs(Levels);
        // Needs LocalRoofs from the step before. A null result leaves SlabFloors falling back to
        // Floors.
        copy._slabFloors = copy.MainBuildingGroundSlabs();
        // Set last, so a later call returns this copy unchanged.
        copy.PreparedForStructure = true;
        return copy;
    }

    public List<double> LocalRoofLevels() =>
        LocalRoofs.Select(r => Math.Round(r.TopZ, 3)).Distinct().OrderBy(z => z).ToList();

    private double? SiteGroundZ()
    {
        var site = Floors.Where(f => IsSiteFloorType(f.TypeName)).Select(f => f.TopZ).OrderBy(z => z).ToList();
        return site.Count != 0 ? site[site.Count / 2] : (double?)null;
    }

    /// <summary>Adds the assumed roofs (<see cref="AssumedRoofs"/>) once; returns itself when there
    /// are none or they were already added.</summary>
    public ModelSnapshot WithAssumedRoof()
    {
        // AssumedRoofZ marks roofs already added. When none were found it stays null, and a later
        // call looks again.
        if (AssumedRoofZ.HasValue)
        {
            return this;
        }

        var roofs = AssumedRoofs();
        if (roofs.Count == 0)
        {
            return this;
        }

        var copy = (ModelSnapshot)MemberwiseClone();
        copy.Floors = Floors.Concat(roofs).ToList();
        copy.AssumedRoofZ = roofs[0].TopZ;
        return copy;
    }

    /// <summary>
    /// A floor marked structural always stays.
    /// </summary>
    public static bool IsNonStructural(FloorFootprint f) =>
        f.Structural != true && IsNonStructuralFloorType(f.TypeName, f.ThicknessM, f.IsRoof);

    public static bool IsSiteFloorType(string typeName) =>
        SiteWords.Any(k => (typeName ?? "").IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Whether a floor type is a site surface, a floor too thin to carry anything, or a
    /// finish layer thinner than <see cref="MinSlabUnderFinishM"/>. Roofs are never a finish.</summary>
    public static bool IsNonStructuralFloorType(string typeName, double? thicknessM, bool isRoof)
    {
        string name = typeName ?? "";

        bool Has(string[] words) => words.Any(k => name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);

        // Site words apply even to roofs and to floors of any thickness.
        if (Has(SiteWords))
        {
            return true;
        }

        if (isRoof)
        {
            return false;
        }

        // A known thickness under 0.07 m is non-structural whatever the name.
        if (thicknessM is double t && t > 0 && t < MinStructuralFloorThicknessM)
        {
            return true;
        }

        if (!Has(FinishWords))
        {
            return false;
        }

        // Without a thickness, the largest "NN mm" figure in the name is used. Example: "tile 20mm
        // on screed 50 mm" gives 0.05 m < 0.12, so non-structural. A finish name with no figure
        // counts as 0 thick.
        double thickness = thicknessM is double d && d > 0 ? d : LargestMillimetres(name) / 1000;
        return thickness < MinSlabUnderFinishM;
    }

    private static double LargestMillimetres(string name)
    {
        double largest = 0;
        // Invariant culture, so "12.5" reads the same on any locale; only a point decimal is read
        // whole.
        foreach (Match m in Regex.Matches(name, @"(\d+(?:\.\d+)?)\s*mm", RegexOptions.IgnoreCase))
        {
            if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm))
            {
                largest = Math.Max(largest, mm);
            }
        }

        return largest;
    }

    /// <summary>
    /// Points on or within 0.05 m of the outer edge count as inside.
    /// </summary>
    private static bool Within(List<Vec3> inner, List<Vec3> outer) =>
        inner.All(p => PointInPolygon(p, outer) || DistanceToPolygonEdge(p, outer) <= 0.05);

    /// <summary>Floors of the same kind laid over each other on the same outline become one: the
    /// structural (or outermost, then thickest) layer is kept at the highest top, the others are
    /// recorded as merged layers.</summary>
    internal static List<FloorFootprint> MergeStackedFloors(List<FloorFootprint> floors)
    {
        // With the switch off, the input comes back as is, degenerate outlines included.
        if (!FixSwitches.MergeStackedFloors)
        {
            return floors;
        }

        var valid = floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
        // Union–find over the floors with at least three outline points; Find halves the path as
        // it walks.
        var parent = Enumerable.Range(0, valid.Count).ToArray();

        int Find(int i)
        {
            while (parent[i] != i)
            {
                i = parent[i] = parent[parent[i]];
            }

            return i;
        }

        for (int i = 0; i < valid.Count; i++)
        {
            for (int j = i + 1; j < valid.Count; j++)
            {
                var a = valid[i];
                var b = valid[j];
                if (a.IsRoof != b.IsRoof)
                {
                    continue;
                }

                double ta = a.ThicknessM ?? 0, tb = b.ThicknessM ?? 0;
                // Vertical gap between the two slabs, negative when they overlap. Example: a with
                // top 3.00 and 0.20 thick, and b with top 3.05 and 0.05 thick, give max(2.80,
                // 3.00) − min(3.00, 3.05) = 0. That is within 0.20, so they stack. Floors of
                // unknown thickness count as 0 thick and stack only with equal tops.
                double gap = Math.Max(a.TopZ - ta, b.TopZ - tb) - Math.Min(a.TopZ, b.TopZ);
                if (gap > Math.Max(ta, tb))
                {
                    continue;
                }

                // Each outline must lie in the other within 0.05 m, so only floors on the same
                // outline merge. Grouping is transitive through shared members.
                if (!Within(a.Outline, b.Outline) || !Within(b.Outline, a.Outline))
                {
                    continue;
                }

                parent[Find(j)] = Find(i);
            }
        }

        // Floors with degenerate outlines come first, then one floor per group in order of its
        // lowest index.
        var merged = floors.Where(f => f.Outline == null || f.Outline.Count < 3).ToList();
        foreach (var group in Enumerable.Range(0, valid.Count).GroupBy(i => Find(i)).OrderBy(g => g.Min()))
        {
            var members = group.Select(i => valid[i]).ToList();
            if (members.Count == 1)
            {
                merged.Add(members[0]);
                continue;
            }

            var outermost = members
                .Where(f => members.All(o => ReferenceEquals(o, f) || Within(o.Outline, f.Outline)))
                .ToList();
            // A structural member always wins. Otherwise a floor holding all the others wins,
            // otherwise any member. OrderByDescending is stable, so thickness ties keep the
            // earliest floor.
            var candidates = members.Any(f => f.Structural == true)
                ? members.Where(f => f.Structural == true).ToList()
                : outermost.Count > 0 ? outermost : members;
            var keeper = candidates.OrderByDescending(f => f.ThicknessM ?? 0).First();
            var layers = members.Where(f => !ReferenceEquals(f, keeper))
                .Select(f => new MergedLayer(f.TypeName, f.ThicknessM ?? 0, f.TopZ))
                .ToList();
            DortaRex.Instance.Info(
                $"[StructuralLayout] {members.Count} stacked floors at z {Math.Round(keeper.TopZ, 3)} became one: kept '{keeper.TypeName}', "
                + "merged " + string.Join(", ", layers.Select(m => $"'{m.TypeName}' ({Math.Round(m.ThicknessM * 1000)} mm)"))
                + "; their weight is to be carried as a superimposed load.");
            // The keeper is raised to the highest top in the group and keeps any layers merged
            // before.
            merged.Add(keeper with
            {
                TopZ = members.Max(f => f.TopZ),
                Merged = (keeper.Merged ?? new List<MergedLayer>()).Concat(layers).ToList(),
            });
        }

        return merged;
    }

    public List<FloorFootprint> NonStructuralFloors() => Floors.Where(f => IsNonStructural(f)).ToList();

    /// <summary>The storey levels: <see cref="Levels"/>, where a floor group holding at least
    /// <see cref="MinStoreyFloorShare"/> of the largest floor area but standing on no level adds
    /// its own level, replacing a nearby level that carries little floor. <paramref name="changes"/>
    /// records each such (replaced level, new level).</summary>
    public List<double> StoreyLevels(out List<(double? From, double To)> changes)
    {
        changes = new List<(double? From, double To)>();
        var raw = Levels.OrderBy(z => z).ToList();
        var groups = new List<(double Z, double Area)>();
        foreach (var f in Floors.Where(f => f.Outline is not null && f.Outline.Count >= 3)
                                .OrderBy(f => f.TopZ))
        {
            double area = Math.Abs(SignedArea(f.Outline!));
            // Floors come in rising top order, so each group's Z is its lowest top, and later
            // floors within SlabSnapM of it join it.
            int index = groups.FindIndex(g => Math.Abs(g.Z - f.TopZ) <= SlabSnapM);
            if (index < 0) groups.Add((f.TopZ, area));
            else groups[index] = (groups[index].Z, groups[index].Area + area);
        }

        // With no floors or no levels, the sorted levels come back unchanged.
        if (groups.Count == 0 || raw.Count == 0)
        {
            return raw;
        }

        // The lowest level is held out and always added back. Only groups more than LevelReachM
        // above it can move levels.
        double largest = groups.Max(g => g.Area), lowest = raw[0];
        raw = raw.Skip(1).ToList();
        foreach (var g in groups.Where(g => g.Area >= MinStoreyFloorShare * largest && g.Z > lowest + LevelReachM))
        {
            static double Sum(double z, IEnumerable<(double Z, double Area)> gs) =>
                gs.Where(x => Math.Abs(x.Z - z) <= SlabSnapM).Sum(x => x.Area);
            // A group already on a level changes nothing. Levels added for earlier groups count
            // here too.
            if (raw.Any(l => Math.Abs(l - g.Z) <= SlabSnapM))
            {
                continue;
            }

            // The nearest level within LevelReachM whose own floor area is below the share.
            // Example: levels 0 and 3.0, largest group 100 m², 80 m² at 3.6 and 10 m² at 3.0.
            // Level 3.0 is replaced by 3.6 and (3.0, 3.6) is recorded. With no such level, the
            // group's level is added with From null.
            double? parent = raw.Where(l => Math.Abs(l - g.Z) <= LevelReachM
                                            && Sum(l, groups) < MinStoreyFloorShare * largest)
                .Cast<double?>().OrderBy(l => Math.Abs(l!.Value - g.Z)).FirstOrDefault();
            if (parent is double p)
            {
                raw.Remove(p);
            }

            raw.Add(g.Z);
            changes.Add((parent, g.Z));
        }

        raw.Add(lowest);
        return raw.OrderBy(z => z).ToList();
    }

    /// <summary>The ground reference: the higher of <see cref="GroundZ"/> and the lowest level;
    /// null when there are no levels.</summary>
    public double? GroundRefZ => Levels.Count == 0 ? null : Math.Max(GroundZ ?? double.NegativeInfinity, Levels.Min());

    /// <summary>Whether level <paramref name="z"/> lies no more than <see cref="GroundSlabReachM"/>
    /// above the ground reference (<see cref="GroundRefZ"/>); false when there is none.</summary>
    public bool IsGroundSlabLevel(double z) => GroundRefZ is double ground && z <= ground + GroundSlabReachM;

    /// <summary>The levels slabs are laid at: each floor's storey level, ground floors only when
    /// they hold at least <see cref="MinStoreyFloorShare"/> of the largest floor, plus the
    /// <see cref="LocalRoofLevels"/>.</summary>
    public List<double> SlabLevels()
    {
        double plate = Floors.Select(f => FloorArea(f)).DefaultIfEmpty(0).Max();
        // Upper floors take the first level within SlabSnapM and are left out when there is none.
        // Ground floors keep their own top only when large enough. Values are rounded to the
        // millimetre before duplicates are removed.
        return Floors.Select(f => !IsGroundSlabLevel(f.TopZ)
                ? Levels.Where(l => Math.Abs(l - f.TopZ) <= SlabSnapM).Cast<double?>().FirstOrDefault()
                : FloorArea(f) >= MinStoreyFloorShare * plate ? f.TopZ : (double?)null)
            .Where(z => z.HasValue).Select(z => Math.Round(z!.Value, 3))
            .Concat(LocalRoofLevels()).Distinct().OrderBy(z => z).ToList();
    }

    private List<LocalRoof> FindLocalRoofs(IReadOnlyList<double> rawLevels)
    {
        var found = new List<LocalRoof>();
        if (Levels.Count == 0 || Walls.Count == 0)
        {
            return found;
        }

        var built = Walls.Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)).ToList();
        foreach (var f in Floors.Where(f => f.Outline is not null && f.Outline.Count >= 3
                                            && f.Source != "assumed"))
        {
            // Floors on a storey level or at the ground are ordinary slabs, not local roofs.
            if (Levels.Any(l => Math.Abs(l - f.TopZ) <= SlabSnapM)
                || IsGroundSlabLevel(f.TopZ))
            {
                continue;
            }

            // Walls ending at this floor (up to 5 cm above, 0.5 m below) and standing at least
            // MinAnnexHeightM under it. The list below holds walls that run past it.
            var walls = built.Where(w => w.TopZM <= f.TopZ + 0.05
                                          && w.TopZM >= f.TopZ - AnnexWallReachM
                                          && w.BaseZM <= f.TopZ - MinAnnexHeightM).ToList();
            var above = built.Where(w => w.TopZM > f.TopZ + 0.05 && w.BaseZM <= f.TopZ - MinAnnexHeightM).ToList();
            // Needs at least MinAnnexAreaM2, its own walls along 35% of the outline, and its own
            // plus passing walls along 60%.
            if (walls.Count == 0 || Math.Abs(SignedArea(f.Outline!)) < MinAnnexAreaM2
                || WallCoverShare(f.Outline!, walls) < OwnWallCoverShare
                || WallCoverShare(f.Outline!, walls.Concat(above).ToList()) < RoofWallCoverShare)
            {
                continue;
            }

            // The level the annex stands on: the highest level up to SlabSnapM above the walls'
            // median base, or that median when no level is that low.
            double raisedFrom = LevelAtOrBelow(Median(walls.Select(w => w.BaseZM)));
            // A storey level between base and top means the floor spans more than one storey, so
            // it is not taken as a local roof.
            if (Levels.Any(l => l > raisedFrom + SlabSnapM && l < f.TopZ - SlabSnapM))
            {
                continue;
            }

            found.Add(new LocalRoof(raisedFrom, f.TopZ, Median(walls.Select(w => w.TopZM)),
                f.Outline!, Assumed: false));
        }

        // A walled room with no floor over it below the next level gets an assumed roof on its walls.
        foreach (var room in Rooms.Where(r => r.Outline != null && r.Outline.Count >= 3
                                              && Math.Abs(SignedArea(r.Outline)) >= MinAnnexAreaM2))
        {
            // The lowest level more than AnnexWallReachM above the room's level. Rooms with no
            // level above get no assumed roof.
            double nextLevel = Levels.Where(l => l > room.LevelZ + AnnexWallReachM).DefaultIfEmpty(double.NaN).Min();
            if (double.IsNaN(nextLevel))
            {
                continue;
            }

            var walls = built.Where(w => w.BaseZM <= room.LevelZ + AnnexWallReachM
                                         && w.TopZM >= room.LevelZ + MinAnnexHeightM
                                         && DistanceToPolygonEdge(Mid(w), room.Outline) <= w.ThicknessM * 0.5 + RoomWallReachM)
                .ToList();
            if (walls.Count == 0 || WallCoverShare(room.Outline, walls) < RoofWallCoverShare)
            {
                continue;
            }

            double top = Median(walls.Select(w => w.TopZM));
            // Walls reaching within AnnexBelowStoreyM of the next level are taken for full storey
            // walls.
            if (top > nextLevel - AnnexBelowStoreyM)
            {
                continue;
            }

            // The vertex average, which can fall outside a non-convex room.
            var centre = new Vec3(room.Outline.Average(p => p.X), room.Outline.Average(p => p.Y), 0);
            // A floor over the centre, up to a metre above the wall tops, already roofs the room.
            // Assumed roofs added for earlier rooms count too, since they go into Floors.
            if (Floors.Any(f => f.Outline != null && f.Outline.Count >= 3 && f.TopZ > room.LevelZ + AnnexWallReachM
                                && f.TopZ <= top + 1 && PointInPolygon(centre, f.Outline)))
            {
                continue;
            }

            // Keeps one roof per place: a room whose centre lies under a roof already found,
            // modelled or assumed, is skipped.
            if (found.Any(r => PointInPolygon(centre, r.Outline)))
            {
                continue;
            }

            double roofTop = top + AssumedRoofThicknessM;
            // The nearest raw level within SlabSnapM of wall top plus AssumedRoofThicknessM.
            // Example: walls to 2.85 give 3.00, used as is unless a level lies between 2.70 and
            // 3.30.
            double z = rawLevels.Where(l => Math.Abs(l - roofTop) <= SlabSnapM)
                           .OrderBy(l => Math.Abs(l - roofTop)).Cast<double?>().FirstOrDefault()
                       ?? roofTop;
            var outline = OverWalls(room.Outline, Median(walls.Select(w => w.ThicknessM)), z,
                Floors.Where(f => f.TopZ > room.LevelZ + AnnexWallReachM).ToList());
            // Added to Floors directly, so this method changes the snapshot it runs on.
            Floors.Add(new FloorFootprint(outline, new List<List<Vec3>>(), z, "assumed",
                "assumed annex roof (walls with no floor over them)", true, null, null, null));
            found.Add(new LocalRoof(LevelAtOrBelow(room.LevelZ), z, top, outline, Assumed: true));
        }

        return found;
    }

    /// <summary>Drops an inner level that stands less than a storey below the next one when its
    /// floors are missing, or are mostly outside and much smaller than the floors above.</summary>
    private List<double> WithoutAnnexLevels(List<double> levels)
    {
        var sorted = levels.OrderBy(z => z).ToList();
        var floors = Floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
        var kept = new List<double>();
        for (int i = 0; i < sorted.Count; i++)
        {
            double z = sorted[i];
            // The lowest and highest levels are always kept, as is any level a full
            // MinStoreyHeightM below the next.
            if (i == 0 || i == sorted.Count - 1 || sorted[i + 1] - z >= MinStoreyHeightM)
            {
                kept.Add(z);
                continue;
            }

            double next = sorted[i + 1];
            var at = floors.Where(f => Math.Abs(f.TopZ - z) <= SlabSnapM).ToList();
            var above = floors.Where(f => Math.Abs(f.TopZ - next) <= SlabSnapM).ToList();
            // Dropped when nothing stands at it, or when two things hold. Its floors cover less
            // than half the area of those at the next level. Each of them has fewer than half its
            // sample points under those floors. Example: levels 0, 2.6 and 3.2, with 12 m² at 2.6
            // lying outside 90 m² at 3.2: level 2.6 goes.
            bool annex = at.Count == 0
                         || above.Count > 0
                         && at.Sum(f => OutlineArea(f)) < MostlyAnnexShare * above.Sum(f => OutlineArea(f))
                         && at.All(f => Share(Samples(f), above) < 0.5);
            if (!annex)
            {
                kept.Add(z);
            }
        }

        return kept;
    }

    /// <summary>Ground floors that lie mostly outside the house above them (or are tiny): these
    /// are taken for the site, not a building slab.</summary>
    private List<FloorFootprint> SiteGroundFloors()
    {
        var floors = Floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
        var known = Walls.Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)).ToList();
        var site = new List<FloorFootprint>();
        foreach (var f in floors)
        {
            if (OnGround(f, floors, known) is not { } around)
            {
                continue;
            }

            if (Math.Abs(SignedArea(f.Outline)) < MinGroundSlabAreaM2)
            {
                site.Add(f);
                continue;
            }

            var samples = Samples(f);
            if (samples.Count(p => House(p, around.Upper, around.Between)) < MinHouseShare * samples.Count)
            {
                site.Add(f);
            }
        }

        return site;
    }

    /// <summary>Fits each ground floor to the house above it: raised to the level the house's
    /// walls stand on and, where floor and house are rectilinear and the floor reaches well
    /// beyond the house, cut to the part under the house. Cut-away floors go to
    /// <paramref name="leftOver"/>.</summary>
    private List<FloorFootprint> FittedGroundFloors(List<FloorFootprint> leftOver)
    {
        var floors = Floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
        var known = Walls.Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)).ToList();
        var fitted = new List<FloorFootprint>();
        // Iterates all floors so that degenerate outlines pass through. Only floors within
        // GroundSlabReachM of GroundRefZ, above or below, are fitted.
        foreach (var f in Floors)
        {
            (List<FloorFootprint> Upper, List<FloorFootprint> Between) around = default;
            bool keep = true;
            if (f.Outline != null && f.Outline.Count >= 3
                && GroundRefZ is double ground && Math.Abs(f.TopZ - ground) <= GroundSlabReachM
                && OnGround(f, floors, known) is { } onGround)
            {
                around = onGround;
                keep = false;
            }

            if (keep)
            {
                fitted.Add(f);
                continue;
            }

            var samples = Samples(f);
            double houseShare = samples.Count == 0
                ? 1
                : (double)samples.Count(p => House(p, around.Upper, around.Between)) / samples.Count;
            double z = WallBaseLevel(f, around.Upper, known) ?? f.TopZ;
            // A floor mostly under the house, or any non-rectilinear outline here, is kept whole
            // and only raised.
            if (houseShare >= FullHouseShare || !PlanCells.IsRectilinear(f.Outline)
                || !around.Upper.All(g => PlanCells.IsRectilinear(g.Outline)))
            {
                fitted.Add(Math.Abs(z - f.TopZ) < 1e-6
                    ? f
                    : f with { TopZ = z, Outline = f.Outline.Select(p => new Vec3(p.X, p.Y, z)).ToList() });
                continue;
            }

            var points = f.Outline.Concat(f.Holes.SelectMany(h => h))
                .Concat(around.Upper.SelectMany(g => g.Outline))
                .Concat(around.Between.SelectMany(g => g.Outline));
            // Grid cells over every outline coordinate, kept where the point lies in the floor and
            // under the house, then traced back into loops at the new height.
            var loops = PlanCells.Of(points.Select(p => p.X), points.Select(p => p.Y),
                    (x, y) => Inside(new Vec3(x, y, 0), f) && House(new Vec3(x, y, 0), around.Upper, around.Between))
                .Loops(z);
            // Positive loops are outer boundaries and negative ones are holes. Pieces under
            // MinGroundSlabAreaM2 are dropped. Each hole goes to the outer that holds its first
            // point.
            var outers = loops.Where(l => SignedArea(l) > 0 && SignedArea(l) >= MinGroundSlabAreaM2).ToList();
            var holes = loops.Where(l => SignedArea(l) < 0).ToList();
            foreach (var outer in outers)
            {
                fitted.Add(new FloorFootprint(outer, holes.Where(h => PointInPolygon(h[0], outer)).ToList(), z,
                    f.Source, f.TypeName, false, 0.15, null, null));
            }

            // The whole floor goes to leftOver even when no piece is big enough, and then it
            // leaves Floors altogether.
            leftOver.Add(f);
        }

        return fitted;
    }

    /// <summary>For a floor lying on the ground under a house: the floors a storey above it and
    /// the floors between; null when it is a roof, has floors under most of it, is the top of
    /// walled rooms, or has nothing above it.</summary>
    private (List<FloorFootprint> Upper, List<FloorFootprint> Between)? OnGround(
        FloorFootprint f, List<FloorFootprint> floors, List<WallLine> known)
    {
        if (f.IsRoof)
        {
            return null;
        }

        var samples = Samples(f);
        if (samples.Count == 0)
        {
            return null;
        }

        var upper = floors.Where(g => g.TopZ > f.TopZ + MinStoreyHeightM).ToList();
        // Half or more of its points over floors more than a metre below means it is an upper
        // floor.
        if (upper.Count == 0 || Share(samples, floors.Where(g => g.TopZ < f.TopZ - 1).ToList()) >= 0.5)
        {
            return null;
        }

        var walls = known.Where(w => w.TopZM <= f.TopZ + 0.05 && w.TopZM >= f.TopZ - AnnexWallReachM
                                     && w.BaseZM <= f.TopZ - MinAnnexHeightM).ToList();
        // Walls ending at its top along 30% of its outline make it the roof of walled rooms, not a
        // ground slab.
        if (walls.Count > 0 && WallCoverShare(f.Outline, walls) >= 0.3)
        {
            return null;
        }

        // Floors from 5 cm to MinStoreyHeightM above it. House excludes points under them.
        var between = floors.Where(g => !ReferenceEquals(g, f) && g.TopZ > f.TopZ + 0.05
                                        && g.TopZ <= f.TopZ + MinStoreyHeightM).ToList();
        return (upper, between);
    }

    private static bool House(Vec3 p, List<FloorFootprint> upper, List<FloorFootprint> between) =>
        upper.Any(g => Inside(p, g)) && !between.Any(g => Inside(p, g));

    /// <summary>The level the house's walls stand on when most of them start clearly above the
    /// floor: the level nearest their median base, or that median; null otherwise.</summary>
    private double? WallBaseLevel(FloorFootprint f, List<FloorFootprint> upper, List<WallLine> known)
    {
        bool UnderUpper(WallLine w)
        {
            var m = Mid(w);
            return upper.Any(g => Inside(m, g) || DistanceToPolygonEdge(m, g.Outline) <= w.ThicknessM * 0.5 + RoomWallReachM);
        }

        // Walls a storey tall, based from SlabSnapM below the floor to MinStoreyHeightM above it,
        // with their midpoint under or beside an upper floor.
        var rising = known.Where(w => w.TopZM - w.BaseZM >= MinStoreyHeightM && w.BaseZM >= f.TopZ - SlabSnapM
                                      && w.BaseZM < f.TopZ + MinStoreyHeightM && UnderUpper(w)).ToList();
        var raised = rising.Where(w => w.BaseZM > f.TopZ + SlabSnapM).ToList();
        // Raised walls must make up RaisedWallShare of the rising length. Example: floor at 0.00,
        // 40 m of walls on 0.45 and 5 m on 0.00 give 40/45 ≈ 0.89. The median base 0.45 then snaps
        // to a level at 0.50 if there is one.
        if (raised.Count == 0 || raised.Sum(w => WallLength(w)) < RaisedWallShare * rising.Sum(w => WallLength(w)))
        {
            return null;
        }

        var bases = raised.Select(w => w.BaseZM).OrderBy(z => z).ToList();
        double median = bases[bases.Count / 2];
        return Levels.Where(l => Math.Abs(l - median) <= SlabSnapM)
                   .OrderBy(l => Math.Abs(l - median)).Cast<double?>().FirstOrDefault()
               ?? median;
    }

    private static bool Inside(Vec3 p, FloorFootprint f)
    {
        if (f.Outline == null || f.Outline.Count < 3 || !PointInPolygon(p, f.Outline))
        {
            return false;
        }

        bool inHole = f.Holes != null && f.Holes.Any(h => h != null && h.Count >= 3 && PointInPolygon(p, h));
        return !inHole;
    }

    private static double Share(List<Vec3> points, List<FloorFootprint> floors) =>
        points.Count == 0 ? 0 : (double)points.Count(p => floors.Any(g => Inside(p, g))) / points.Count;

    /// <summary>Grid points inside the floor, about 400 over its bounding box and no closer than 0.25 m.</summary>
    private static List<Vec3> Samples(FloorFootprint f)
    {
        var samples = new List<Vec3>();
        double minX = f.Outline.Min(p => p.X), maxX = f.Outline.Max(p => p.X);
        double minY = f.Outline.Min(p => p.Y), maxY = f.Outline.Max(p => p.Y);
        // About 400 points over the bounding box, never closer than 0.25 m. Example: a 20 × 10 m
        // box gives a step of √(200/400) ≈ 0.71 m, about 28 × 14 points; a 3 × 2 m box uses 0.25
        // m, 12 × 8. Points are cell centres, and those outside the outline or in a hole are
        // dropped, so a floor can have none.
        double step = Math.Max(0.25, Math.Sqrt((maxX - minX) * (maxY - minY) / 400));
        for (double x = minX + step * 0.5; x < maxX; x += step)
        {
            for (double y = minY + step * 0.5; y < maxY; y += step)
            {
                var p = new Vec3(x, y, 0);
                if (Inside(p, f))
                {
                    samples.Add(p);
                }
            }
        }

        return samples;
    }

    private static Vec3 Mid(WallLine w) => new Vec3((w.A.X + w.B.X) * 0.5, (w.A.Y + w.B.Y) * 0.5, 0);

    /// <summary>The room's outline at <paramref name="z"/>; a rectangular room is widened over its
    /// walls on each side that no other floor covers.</summary>
    private static List<Vec3> OverWalls(List<Vec3> room, double thicknessM, double z, IReadOnlyList<FloorFootprint> floors)
    {
        bool Open(double ax, double ay, double bx, double by) =>
            !floors.Any(f => f.Outline != null && f.Outline.Count >= 3
                             && new[] { 0.25, 0.5, 0.75 }.Any(k =>
                                 PointInPolygon(new Vec3(ax + (bx - ax) * k, ay + (by - ay) * k, 0), f.Outline)));

        double minX = room.Min(p => p.X), maxX = room.Max(p => p.X);
        double minY = room.Min(p => p.Y), maxY = room.Max(p => p.Y);
        double box = (maxX - minX) * (maxY - minY);
        // Rectangular when the polygon's area is within 1% of its bounding box.
        bool rectangular = Math.Abs(Math.Abs(SignedArea(room)) - box) <= 0.01 * box;
        if (!rectangular)
        {
            return room.Select(p => new Vec3(p.X, p.Y, z)).ToList();
        }

        double t = Math.Max(thicknessM, 0);
        // Each side is tested along a line half a thickness outside it. When no other floor covers
        // that line at its quarter points, the side moves a full thickness out.
        double west = Open(minX - t * 0.5, minY, minX - t * 0.5, maxY) ? t : 0;
        double east = Open(maxX + t * 0.5, minY, maxX + t * 0.5, maxY) ? t : 0;
        double south = Open(minX, minY - t * 0.5, maxX, minY - t * 0.5) ? t : 0;
        double north = Open(minX, maxY + t * 0.5, maxX, maxY + t * 0.5) ? t : 0;
        return new List<Vec3>
        {
            new Vec3(minX - west, minY - south, z),
            new Vec3(maxX + east, minY - south, z),
            new Vec3(maxX + east, maxY + north, z),
            new Vec3(minX - west, maxY + north, z),
        };
    }

    /// <summary>The ground floors without the parts under annexes standing on the ground, or null
    /// when no ground floor reaches under one.</summary>
    private List<FloorFootprint>? MainBuildingGroundSlabs()
    {
        // Annexes are local roofs whose base is at ground level.
        var annexes = LocalRoofs.Where(r => r.Outline != null && r.Outline.Count >= 3 && IsGroundSlabLevel(r.BaseZ)).ToList();
        if (annexes.Count == 0)
        {
            return null;
        }

        var known = Walls.Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)).ToList();
        var annexWalls = annexes.SelectMany(r => OwnWalls(r, known)).Distinct().ToList();
        bool allRectilinear = annexes.All(r => PlanCells.IsRectilinear(r.Outline));

        bool UnderAnnex(Vec3 p) =>
            annexes.Any(r => PointInPolygon(p, r.Outline)) || annexWalls.Any(w => InWall(p, w));

        var slabs = new List<FloorFootprint>();
        int reaching = 0;
        foreach (var f in Floors)
        {
            // Only ground-level, non-roof, modelled floors are cut; the rest pass through.
            if (f.Outline == null || f.Outline.Count < 3 || f.IsRoof || f.Source == "assumed"
                || !IsGroundSlabLevel(f.TopZ))
            {
                slabs.Add(f);
                continue;
            }

            var samples = Samples(f);
            int under = samples.Count(p => UnderAnnex(p));
            if (under == 0)
            {
                slabs.Add(f);
                continue;
            }

            reaching++;
            // A floor wholly under annexes is dropped.
            if (under == samples.Count)
            {
                continue;
            }

            // Without rectilinear outlines, the floor is kept whole if less than half lies under
            // annexes, and dropped otherwise.
            if (!allRectilinear || !PlanCells.IsRectilinear(f.Outline))
            {
                if (under < 0.5 * samples.Count)
                {
                    slabs.Add(f);
                }

                continue;
            }

            // Wall corners add both wall faces to the grid, so cells stop at the outside of the
            // annex walls.
            var points = f.Outline.Concat(f.Holes.SelectMany(h => h))
                .Concat(annexes.SelectMany(r => r.Outline))
                .Concat(annexWalls.SelectMany(w => WallCorners(w)))
                .ToList();
            var loops = PlanCells.Of(points.Select(p => p.X), points.Select(p => p.Y),
                    (x, y) => Inside(new Vec3(x, y, 0), f) && !UnderAnnex(new Vec3(x, y, 0)))
                .Loops(f.TopZ);
            var holes = loops.Where(l => SignedArea(l) < 0).ToList();
            // The area test also leaves out holes, whose signed area is negative. Cut pieces keep
            // every other field of the floor.
            foreach (var outer in loops.Where(l => SignedArea(l) >= MinGroundSlabAreaM2))
            {
                slabs.Add(f with { Outline = outer, Holes = holes.Where(h => PointInPolygon(h[0], outer)).ToList() });
            }
        }

        // No ground floor reaches under an annex, so SlabFloors stays Floors.
        if (reaching == 0)
        {
            return null;
        }

        DortaRex.Instance.Info(
            $"[StructuralLayout] the slab on grade stops at the main building: {reaching} ground floor(s) "
            + $"reach under {annexes.Count} annex(es), and no slab on grade is laid there.");
        return slabs;
    }

    /// <summary>
    /// Only axis-parallel walls, the ones WallCorners and the grid can represent.
    /// </summary>
    private static IEnumerable<WallLine> OwnWalls(LocalRoof r, List<WallLine> known) =>
        known.Where(w => w.TopZM <= r.TopZ + 0.05 && w.TopZM >= r.TopZ - AnnexWallReachM
                         && w.BaseZM <= r.TopZ - MinAnnexHeightM
                         && (Math.Abs(w.A.X - w.B.X) < 1e-6 || Math.Abs(w.A.Y - w.B.Y) < 1e-6)
                         && DistanceToPolygonEdge(Mid(w), r.Outline) <= w.ThicknessM * 0.5 + RoomWallReachM);

    private static bool InWall(Vec3 p, WallLine w)
    {
        double dx = w.B.X - w.A.X;
        double dy = w.B.Y - w.A.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        if (length < 1e-9)
        {
            return false;
        }

        // Distance along the wall from A, and across its centreline. The point must lie in the
        // wall's plan rectangle, with no reach past its ends. A zero-length wall holds no point.
        double along = ((p.X - w.A.X) * dx + (p.Y - w.A.Y) * dy) / length;
        double across = (-(p.X - w.A.X) * dy + (p.Y - w.A.Y) * dx) / length;
        return along >= -1e-6 && along <= length + 1e-6 && Math.Abs(across) <= w.ThicknessM * 0.5 + 1e-6;
    }

    private static IEnumerable<Vec3> WallCorners(WallLine w)
    {
        double half = w.ThicknessM * 0.5;
        bool alongX = Math.Abs(w.A.Y - w.B.Y) < 1e-6;
        // Two opposite corners give both X and both Y of the wall's faces. A wall not level in Y
        // is treated as running along Y.
        yield return new Vec3(w.A.X + (alongX ? 0 : -half), w.A.Y + (alongX ? -half : 0), 0);
        yield return new Vec3(w.B.X + (alongX ? 0 : half), w.B.Y + (alongX ? half : 0), 0);
    }

    /// <summary>Roofs assumed over the highest floors when walls rise a storey above them and no
    /// roof covers them: at the first free level up to the walls' median top, or that top.</summary>
    public List<FloorFootprint> AssumedRoofs()
    {
        var roofs = new List<FloorFootprint>();
        var floors = Floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
        if (floors.Count == 0 || Walls.Count == 0)
        {
            return roofs;
        }

        double top = floors.Max(f => f.TopZ);
        var highest = floors.Where(f => Math.Abs(f.TopZ - top) <= SlabSnapM).ToList();
        // A roof among the highest floors means the top is already covered.
        if (highest.Any(f => f.IsRoof))
        {
            return roofs;
        }

        // Walls standing on the top floor and rising at least MinStoreyRiseM above it.
        var rising = Walls.Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                                      && w.BaseZM <= top + SlabSnapM && w.TopZM >= top + MinStoreyRiseM).ToList();
        if (rising.Count == 0)
        {
            return roofs;
        }

        double wallTop = Median(rising.Select(w => w.TopZM));
        // The first level at least a storey above the top, and up to SlabSnapM above the walls'
        // median top, with no floor at it. Example: top floor at 3.0, walls to 5.9, level 6.0
        // free: the roof goes at 6.0. With no such level it goes at 5.9.
        var free = Levels.Where(l => l >= top + MinStoreyRiseM - 0.01 && l <= wallTop + SlabSnapM
                                     && !floors.Any(f => Math.Abs(f.TopZ - l) <= SlabSnapM))
            .OrderBy(l => l).ToList();
        double z = free.Count > 0 ? free[0] : wallTop;
        // Every roof is laid at the same z, so WithAssumedRoof reads it from the first.
        return highest
            .Where(f => !f.IsRoof && WallCoverShare(f.Outline, rising) >= RoofWallCoverShare)
            .Select(f => new FloorFootprint(f.Outline.Select(p => new Vec3(p.X, p.Y, z)).ToList(),
                new List<List<Vec3>>(), z, "assumed", "assumed roof (no floor or roof over the walls)",
                true, null, null, null))
            .ToList();
    }

    /// <summary>The share of the outline's length that runs along one of the walls.</summary>
    private static double WallCoverShare(List<Vec3> outline, List<WallLine> walls)
    {
        double total = 0, covered = 0;
        for (int i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Count];
            double length = Dist2(a, b);
            // Each edge is cut into pieces no longer than 0.25 m. A piece counts when its midpoint
            // lies within half a wall thickness plus RoomWallReachM of a wall line. Example: a 10
            // m edge gives 40 pieces. The modulo closes the outline; an empty outline gives 0.
            int steps = Math.Max(1, (int)Math.Ceiling(length / 0.25));
            for (int s = 0; s < steps; s++)
            {
                double t = (s + 0.5) / steps;
                var p = new Vec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, 0);
                total += length / steps;
                if (walls.Any(w => DistanceToSegment(p, w.A, w.B) <= w.ThicknessM * 0.5 + RoomWallReachM))
                {
                    covered += length / steps;
                }
            }
        }

        return total > 0 ? covered / total : 0;
    }

    /// <summary>The indices of the stairs rising less than <see cref="MinStairRiseM"/>.</summary>
    public List<int> LowSteps() =>
        Enumerable.Range(0, Math.Min(StairFootprints.Count, Stairs.Count))
            .Where(i => Stairs[i] is not null && Stairs[i].TopZ - Stairs[i].BaseZ < MinStairRiseM)
            .ToList();

    /// <summary>
    /// Case-insensitive substring match, so any name containing one of the words counts.
    /// </summary>
    public static bool IsFoundationLevelName(string name) =>
        !string.IsNullOrEmpty(name)
        && FoundationLevelWords.Any(k => name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);

    internal static double FloorArea(FloorFootprint f) =>
        f.Outline != null && f.Outline.Count >= 3 ? Math.Abs(SignedArea(f.Outline)) : 0;

    internal static double Median(IEnumerable<double> values)
    {
        // Upper middle for an even count. An empty sequence throws, so callers check for walls
        // first.
        var sorted = values.OrderBy(x => x).ToList();
        return sorted[sorted.Count / 2];
    }

    private double LevelAtOrBelow(double medianBase) =>
        Levels.Where(l => l <= medianBase + SlabSnapM).DefaultIfEmpty(medianBase).Max();

    internal static double OutlineArea(FloorFootprint f) => Math.Abs(SignedArea(f.Outline));

    internal static double WallLength(WallLine w) => Dist2(w.A, w.B);

    /// <summary>One beam present in the model, from (<paramref name="X1"/>, <paramref name="Y1"/>)
    /// to (<paramref name="X2"/>, <paramref name="Y2"/>) with its top at <paramref name="TopZ"/>.</summary>
    public sealed record ExistingBeam(
        double X1, double Y1, double X2, double Y2, double TopZ,
        double WidthM, double DepthM, string Role);

    /// <summary>A reason the reader left beams out of <see cref="ModelSnapshot.Beams"/>, and how many.</summary>
    public sealed record ExcludedBeams(string Reason, int Count);

    /// <summary>One column present in the model,
    /// <paramref name="BaseZ"/>..<paramref name="TopZ"/> its vertical extent.</summary>
    public sealed record ExistingColumn(
        double X, double Y, double BaseZ, double TopZ,
        double WidthM, double DepthM, double RotationDeg, bool Structural);

    /// <summary>One footing present in the model, its top at <paramref name="TopZ"/>.</summary>
    public sealed record ExistingFoundation(
        double X, double Y, double TopZ,
        double WidthM, double LengthM, double ThicknessM, double RotationDeg);

    /// <summary>A roof over part of the building standing from <paramref name="BaseZ"/> with its
    /// top at <paramref name="TopZ"/>; <paramref name="Assumed"/> when no floor was modelled there.</summary>
    public sealed record LocalRoof(double BaseZ, double TopZ, double WallTopZ, List<Vec3> Outline, bool Assumed);
}
