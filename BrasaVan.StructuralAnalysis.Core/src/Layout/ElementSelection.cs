using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

/// <summary>
/// A selection of elements for create_structure: each row picks a level (or
/// every level), a part of the building and the kinds of element.
/// The structure is designed whole; the selection is applied afterwards as a
/// filter on the generated members.
/// </summary>
/// <remarks>
/// The part of a member is decided by where it stands: under an annex roof it
/// is an annex member, otherwise a main one. A footing follows its column's
/// level and part, and is kept or left out with the columns.
/// </remarks>
public sealed class ElementSelection
{
    public sealed record Row(double? LevelZ, Part? Part, bool Columns, bool Beams, bool Slabs);

    /// <summary>Floating point spread of a level read from a model.</summary>
    public const double LevelMatchM = 0.3;

    /// <summary>
    /// A column standing on a roof edge is on that roof: 0.3 m either side of
    /// the roof outline still counts.
    /// </summary>
    private const double AnnexEdgeM = 0.3;

    /// <summary>
    /// The part of the building an element belongs to: the main one runs for
    /// the whole footprint, an annex under a lower roof of its own.
    /// </summary>
    public enum Part { Main, Annex }

    public IReadOnlyList<Row> Rows { get; }

    private ElementSelection(List<Row> rows) => Rows = rows;

    /// <summary>
    /// Reads the element selection from the tool input. Absent means "build
    /// everything: every floor, every kind of element".
    /// </summary>
    public static ElementSelection? Parse(JToken? token, out string? error)
    {
        error = null;
        if (token is null || token.Type == JTokenType.Null) return null;
        if (token is not JArray array)
        {
            error = "'elements' must be an array of rows {level_z, part, columns, beams, slabs}.";
            return null;
        }
        var rows = new List<Row>();
        foreach (var item in array)
        {
            if (item is not JObject o)
            {
                error = "Each 'elements' row must be an object {level_z, part, columns, beams, slabs}.";
                return null;
            }
            var levelZ = (double?)null;
            // A level_z that is missing or null means every level. Integers and floats are
            // accepted; a numeric string is refused.
            if (o["level_z"] is { } z and not { Type: JTokenType.Null })
            {
                if (z.Type is not (JTokenType.Integer or JTokenType.Float))
                {
                    error = $"'{InputName}' level_z must be a number, not {z}.";
                    return null;
                }
                levelZ = (double)z;
            }
            var partText = o["part"] is JValue { Type: JTokenType.String } pt
                ? ((string)pt!).Trim().ToLowerInvariant() : "";
            Part? part = partText switch
            {
                "main" or "main_building" => Part.Main,
                "annex" or "annexes" => Part.Annex,
                "" or "both" or "all" => null,
                _ => (Part?)null,
            };
            // The switch gives null both for "both" and for unknown text; this check tells them
            // apart. A missing or non-string part reads as "" and means both parts.
            if (part is null && partText is not ("" or "both" or "all"))
            {
                error = $"'{InputName}' part must be \"main\" or \"annex\", not \"{partText}\".";
                return null;
            }
            // A flag left out reads as true, so a row only leaves out the kinds it sets to false.
            // A row with all three true leaves out nothing.
            rows.Add(new Row(levelZ, part, Flag(o["columns"]), Flag(o["beams"]), Flag(o["slabs"])));
        }
        // An empty array means no selection, so everything is built. The schema text offers [] for
        // this.
        return rows.Count == 0 ? null : new ElementSelection(rows);
    }

    /// <summary>
    /// Booleans sometimes travel as "true"/"false" strings. An unreadable
    /// value keeps the element: dropping blind would hide part of the
    /// building, and the selection report shows what was left out.
    /// </summary>
    private static bool Flag(JToken? t) => t switch
    {
        { Type: JTokenType.Boolean } => (bool)t!,
        { Type: JTokenType.String } => !bool.TryParse((string)t!, out var b) || b,
        _ => true,
    };

    public const string InputName = "elements";

    /// <summary>
    /// Adds the selection to the create_structure tool definition, so the
    /// language worker knows the field exists and what to put in it.
    /// </summary>
    public static JObject WithProperty(JObject def, bool previewRounds = false)
    {
        // Without an input_schema properties object, the definition is returned unchanged.
        if (def["input_schema"]?["properties"] is JObject props) props[InputName] = Property(previewRounds);
        return def;
    }

    private static JObject Property(bool previewRounds) => new()
    {
        ["type"] = "array",
        ["description"] =
            "Only when the user asks for part of the structure ('only ground floor columns', " +
            "'no slabs on the annexes'). Rows {level_z, part, columns, beams, slabs}; part 'main' or " +
            "'annex' (a room with a lower roof of its own), omit for both; omit level_z for every floor. " +
            "Anything not named is generated. A column is at the level it stands on, a beam or slab at its " +
            "own level (an annex roof is a level); a footing follows its column. The whole structure is " +
            "still laid out and checked; 'element_selection' in the answer lists what was left out." +
            (previewRounds ? " Kept for 'edits' rounds, later batches and commit_dry_run unless sent again; send [] for everything." : ""),
        ["items"] = new JObject
        {
            ["type"] = "object",
            ["properties"] = new JObject
            {
                ["level_z"] = new JObject { ["type"] = "number" },
                ["part"] = new JObject { ["type"] = "string", ["enum"] = new JArray("main", "annex") },
                ["columns"] = new JObject { ["type"] = "boolean" },
                ["beams"] = new JObject { ["type"] = "boolean" },
                ["slabs"] = new JObject { ["type"] = "boolean" },
            },
        },
    };

    /// <summary>
    /// Keeps only the members matching the selection. With no selection the
    /// members are left alone. The structure is laid out and checked whole;
    /// this only decides what is built and reported.
    /// </summary>
    public static List<PlacedMember> Keep(IReadOnlyList<PlacedMember> members, ModelSnapshot model,
        ElementSelection? selection) =>
        selection is null ? members.ToList() : selection.Apply(members, model).Members;

    /// <summary>True if the member belongs to the selection.</summary>
    public bool Allows(PlacedMemberType type, double levelZ, Part part) => !Rows.Any(r =>
        (r.LevelZ is null || Math.Abs(r.LevelZ.Value - levelZ) <= LevelMatchM)
        && (r.Part is null || r.Part == part)
        && !Wanted(r, type));

    /// <summary>
    /// Footings go with the columns flag; any type other than column, footing or beam goes with the
    /// slabs flag.
    /// </summary>
    private static bool Wanted(Row r, PlacedMemberType type) => type switch
    {
        PlacedMemberType.Column or PlacedMemberType.Foundation => r.Columns,
        PlacedMemberType.Beam => r.Beams,
        _ => r.Slabs,
    };

    /// <summary>Where the selection put each member: what kept it, and what left it out.</summary>
    public sealed class Split
    {
        /// <summary>
        /// A new list is built on each read.
        /// </summary>
        public List<PlacedMember> Members => Kept.Select(p => p.Member).ToList();
        public List<Placement> Kept { get; } = [];
        public List<Placement> LeftOut { get; } = [];
    }

    /// <summary>
    /// Splits the members by the selection, keeping for each one the level it
    /// was filtered under: a column by its own bottom, a beam by its own
    /// level, a slab by its elevation, a footing by its column's.
    /// </summary>
    public Split Apply(IReadOnlyList<PlacedMember> members, ModelSnapshot model)
    {
        var placed = Placements(members, model);
        var split = new Split();
        foreach (var m in members)
        {
            // Every member has an entry, because Placements places every member of this same list.
            var p = placed[m];
            (Allows(m.Type, p.LevelZ, p.Part) ? split.Kept : split.LeftOut).Add(p);
        }
        return split;
    }

    /// <summary>
    /// True for a member standing on an annex roof rather than on a main
    /// floor slab. A column that lands on the terrain still stands under the
    /// roof at its own location, so it is the roofs, not the level under each
    /// member, that decide.
    /// </summary>
    public static Func<PlacedMember, bool> AnnexOf(IReadOnlyList<PlacedMember> members, ModelSnapshot model)
    {
        var placed = Placements(members, model);
        // A member not in the list given here reads as main.
        return m => placed.TryGetValue(m, out var p) && p.Part == Part.Annex;
    }

    private static Dictionary<PlacedMember, Placement> Placements(IReadOnlyList<PlacedMember> members,
        ModelSnapshot model)
    {
        var structure = model.ForStructure();
        var columns = members.Where(m => m.Type == PlacedMemberType.Column).ToList();
        var placed = new Dictionary<PlacedMember, Placement>();
        // Every member except footings is placed first, because a footing copies its column's
        // placement below; placing footings in the same pass could miss a column placed later.
        foreach (var m in members.Where(m => m.Type != PlacedMemberType.Foundation)) placed[m] = Place(m, structure);
        // With no levels in the model the fallback ground is 0.
        var ground = structure.Levels.Count > 0 ? structure.Levels.Min() : 0.0;
        foreach (var f in members.Where(m => m.Type == PlacedMemberType.Foundation))
        {
            var col = FoundationResolver.ColumnOf(f, columns);
            // A footing whose column cannot be found, or was not placed, falls back to the lowest
            // level and the main part, so it is still filtered by the rows for that level.
            placed[f] = col is not null && placed.TryGetValue(col, out var p)
                ? p with { Member = f }
                : new Placement(f, ground, Part.Main);
        }
        return placed;
    }

    /// <summary>The level one member belongs to, and the building it is part of.</summary>
    private static Placement Place(PlacedMember m, ModelSnapshot structure)
    {
        // A column is tested at its start point, using its lower end as bottom and its upper end
        // as top, so a column drawn top-down gets the same level. A beam is tested at its
        // midpoint, at its own height. Anything else uses a point inside its outline and its
        // elevation. Points have Z 0 because the roof tests are in plan.
        var (at, bottom, top) = m.Type switch
        {
            PlacedMemberType.Column when m.Start is not null => (m.Start, Math.Min(m.Start.Z, m.End?.Z ?? m.Start.Z),
                Math.Max(m.Start.Z, m.End?.Z ?? m.Start.Z)),
            PlacedMemberType.Beam when m.Start is not null && m.End is not null
                => (new Vec3((m.Start.X + m.End.X) * 0.5, (m.Start.Y + m.End.Y) * 0.5, 0),
                    StructuralLayoutValidator.BeamZ(m), StructuralLayoutValidator.BeamZ(m)),
            _ => (InteriorPoint(m.Outline), m.ElevationZ, m.ElevationZ),
        };
        // A member whose top reaches up under an annex roof belongs to that annex.
        var roof = at is null ? null : structure.LocalRoofs.FirstOrDefault(r =>
            top > r.BaseZ + LevelMatchM && top <= r.TopZ + LevelMatchM
            && (StructuralLayoutValidator.PointInPolygon(at, r.Outline) ||
                StructuralLayoutValidator.DistanceToPolygonEdge(at, r.Outline) <= AnnexEdgeM));
        // The matched roof's top joins the level list so a beam or slab at annex roof height gets
        // the roof as its level, not the main floor under it. With levels 0 and 3 and an annex
        // roof topping at 4.5, a beam at 4.5 is at 4.5, not 3.
        var roofs = roof is null ? structure.Levels : structure.Levels.Append(roof.TopZ).ToList();
        // The level is the highest one at most 0.3 m above the member's bottom, or the lowest
        // level when none is that low. With levels 0, 3 and 6, a bottom at 2.8 gives 3 and a
        // bottom at 2.6 gives 0. With no levels the bottom itself is used, rounded to 2 decimals.
        return new Placement(m, LevelOf(bottom, roofs), roof is null ? Part.Main : Part.Annex);
    }

    /// <summary>The level an element at this height belongs to: the highest one not above it.</summary>
    private static double LevelOf(double z, IReadOnlyList<double> levels) => levels.Count == 0
        ? Math.Round(z, 2)
        : levels.Where(l => l <= z + LevelMatchM).DefaultIfEmpty(levels.Min()).Max();

    private static Vec3? InteriorPoint(List<Vec3> outline)
    {
        // A null or degenerate outline gives no point, so the roof lookup is skipped and the
        // member counts as main.
        if (outline is null || outline.Count < 3) return null;
        // The vertex average can fall outside a concave outline, such as an L shape. Then the
        // centres of a 12 by 12 grid over the bounding box are tried in turn, and the first vertex
        // is the last resort.
        var c = new Vec3(outline.Average(p => p.X), outline.Average(p => p.Y), 0);
        if (StructuralLayoutValidator.PointInPolygon(c, outline)) return c;
        var minX = outline.Min(p => p.X);
        var maxX = outline.Max(p => p.X);
        var minY = outline.Min(p => p.Y);
        var maxY = outline.Max(p => p.Y);
        for (var i = 0; i < 12; i++)
            for (var j = 0; j < 12; j++)
            {
                var p = new Vec3(minX + (maxX - minX) * (i + 0.5) / 12, minY + (maxY - minY) * (j + 0.5) / 12, 0);
                if (StructuralLayoutValidator.PointInPolygon(p, outline)) return p;
            }
        return outline[0];
    }

    /// <summary>A placed member together with the level and building it was filtered under.</summary>
    public sealed record Placement(PlacedMember Member, double LevelZ, Part Part);

    public sealed class SelectionReport
    {
        [JsonProperty("rows")] public List<RowReport> Rows { get; set; } = [];
        [JsonProperty("generated")] public List<CountReport> Generated { get; set; } = [];
        [JsonProperty("left_out")] public List<CountReport> LeftOut { get; set; } = [];
        [JsonProperty("note")] public string Note { get; set; } = "";
    }

    public sealed class RowReport
    {
        [JsonProperty("level_z")] public double? LevelZ { get; set; }
        [JsonProperty("columns")] public bool Columns { get; set; }
        [JsonProperty("beams")] public bool Beams { get; set; }
        [JsonProperty("slabs")] public bool Slabs { get; set; }
        [JsonProperty("part")] public string Part { get; set; } = "both";
    }

    public sealed class CountReport
    {
        [JsonProperty("level_z")] public double LevelZ { get; set; }
        [JsonProperty("columns")] public int Columns { get; set; }
        [JsonProperty("beams")] public int Beams { get; set; }
        [JsonProperty("slabs")] public int Slabs { get; set; }
        [JsonProperty("foundations")] public int Foundations { get; set; }
        [JsonProperty("part")] public string Part { get; set; } = "main";
    }

    public SelectionReport Report(Split split) => new()
    {
        Rows = Rows.Select(r => new RowReport
        {
            LevelZ = r.LevelZ,
            Part = r.Part is { } p ? Name(p) : "both",
            Columns = r.Columns,
            Beams = r.Beams,
            Slabs = r.Slabs,
        }).ToList(),
        Generated = Counts(split.Kept),
        LeftOut = Counts(split.LeftOut),
        Note = "The whole structure was laid out and checked together; only the selected elements are shown and built.",
    };

    /// <summary>
    /// Levels are rounded to 2 decimals before grouping, so near-equal heights share one count row.
    /// Rows are ordered by level, then main before annex, following the enum order.
    /// </summary>
    private static List<CountReport> Counts(IEnumerable<Placement> placements) => placements
        .GroupBy(p => (Level: Math.Round(p.LevelZ, 2), p.Part))
        .OrderBy(g => g.Key.Level)
        .ThenBy(g => g.Key.Part)
        .Select(g => new CountReport
        {
            LevelZ = g.Key.Level,
            Part = Name(g.Key.Part),
            Columns = g.Count(p => p.Member.Type == PlacedMemberType.Column),
            Beams = g.Count(p => p.Member.Type == PlacedMemberType.Beam),
            Slabs = g.Count(p => p.Member.Type == PlacedMemberType.Slab),
            Foundations = g.Count(p => p.Member.Type == PlacedMemberType.Foundation),
        })
        .ToList();

    /// <summary>The building each member was kept under, for filtering at turn level.</summary>
    public static Func<PlacedMember, string> PartOf(IReadOnlyList<PlacedMember> members, ModelSnapshot model)
    {
        var annex = AnnexOf(members, model);
        // Same placement rules as the filter, so the part named here matches the part the member
        // was kept or left out under.
        return m => annex(m) ? Name(Part.Annex) : Name(Part.Main);
    }

    private static string Name(Part part) => part == Part.Annex ? "annex" : "main";
}
