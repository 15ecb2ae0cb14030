/*
 * Turns a layout generator result and its model snapshot into a proposal object for serialization.
 * From builds it in one pass. It groups the placed members into storeys by rounded level, copies
 * the violations as checks, and adds readiness findings, dropped and merged items, and
 * plain-language labels for the assumptions. It then derives a short summary from the finished
 * proposal. Labels and findings must be in place before the summary is built, because its notes
 * are drawn from them. A 16-character hash over the members and violations identifies the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using Newtonsoft.Json;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

public sealed class LayoutProposal
{
    public string SnapshotId { get; set; } = "";
    public string SlabSystem { get; set; } = "";
    /// <summary>
    /// From sets this to either "wall_bearing" or "frame"; the default only stands for a proposal
    /// built by hand.
    /// </summary>
    public string Mode { get; set; } = "frame";
    /// <summary>
    /// Given an explicit serialized name; stays null unless From received a selection that produced
    /// a split.
    /// </summary>
    [JsonProperty("element_selection")]
    public ElementSelection.SelectionReport? ElementSelection { get; set; }
    public List<Storey> Storeys { get; set; } = new();
    public List<Check> Checks { get; set; } = new();
    public List<ModelReadiness.Finding> Findings { get; set; } = new();
    public List<Label> Labels { get; set; } = new();
    public List<DroppedColumn> DroppedExistingColumns { get; set; } = new();
    public List<MergedLayerInfo> MergedLayers { get; set; } = new();
    public List<DroppedColumn> DroppedExistingBeams { get; set; } = new();
    public ExistingBeamsInfo ExistingBeams { get; set; } = new();
    public double MinColumnSpacingM { get; set; }
    public double MaxColumnSpacingM { get; set; }
    /// <summary>
    /// One of "none", "warning" or "headline", chosen in From from the model's split-level
    /// readiness checks.
    /// </summary>
    public string SplitLevelTier { get; set; } = "none";
    /// <summary>
    /// 16 lowercase hex characters from HashOf, taken over all generated members even when a
    /// selection narrows the storeys.
    /// </summary>
    public string Hash { get; set; } = "";
    /// <summary>
    /// Only the exact severity "error" counts here; every other severity falls into WarningCount,
    /// so 5 checks with 2 errors give 3 warnings.
    /// </summary>
    public int ErrorCount => Checks.Count(c => c.Severity == "error");
    public int WarningCount => Checks.Count - ErrorCount;
    public ToolSummary Summary { get; set; } = new ToolSummary();

    /// <summary>
    /// Shared suffix for the labels whose values are fixed rules of thumb.
    /// </summary>
    private const string NotFromStandard = "rule of thumb, not from a standard";

    /// <summary>
    /// Builds the proposal from the generator result. The storeys come from the selection's split
    /// members when a selection is given, and from all members otherwise. Checks, dropped items and
    /// Hash always use the full result.Members and result.Violations. Each storey member carries
    /// its draw-from level from startsOn and its part name from partOf.
    /// </summary>
    public static LayoutProposal From(
        ModelSnapshot model, LayoutGenerator.Result result, (double Min, double Max) spacing,
        ElementSelection? selection = null)
    {
        var engine = result.Engine;
        var startsOn = FoundationResolver.ColumnStartsOnFoundations(result.Members);
        var partOf = BrasaVan.StructuralAnalysis.Core.Layout.ElementSelection.PartOf(result.Members, model);
        // Null when no selection is given, so placed falls back to every generated member.
        var split = selection?.Apply(result.Members, model);
        var placed = split?.Members ?? result.Members;

        // Storeys group members by their level rounded to 2 decimals, so members at 2.996 and
        // 3.004 both land in storey 3.00. The storeys are sorted upward.
        var proposal = new LayoutProposal
        {
            SnapshotId = model.Id(),
            SlabSystem = engine.SlabSystemKey,
            Mode = result.Mode == LayoutMode.WallBearing ? "wall_bearing" : "frame",
            MinColumnSpacingM = spacing.Min,
            MaxColumnSpacingM = spacing.Max,
            Checks = result.Violations.Select(v => new Check
            {
                Severity = v.Severity, Code = v.Code, Member = v.Member, Message = v.Message
            }).ToList(),
            Findings = ModelReadiness.Check(model, null),
            DroppedExistingColumns = result.DroppedExistingColumns
                .Select(d => new DroppedColumn { Tag = d.Member, Reason = d.What }).ToList(),
            DroppedExistingBeams = result.DroppedExistingBeams
                .Select(d => new DroppedColumn { Tag = d.Member, Reason = d.What }).ToList(),
            ExistingBeams = new ExistingBeamsInfo
            {
                Read = result.ExistingBeamReport.Read,
                Kept = result.ExistingBeamReport.Kept,
                Excluded = result.ExistingBeamReport.Excluded,
            },
            Hash = HashOf(result.Members, result.Violations),
            Storeys = placed.GroupBy(m => Math.Round(LevelOf(m), 2)).OrderBy(g => g.Key)
                .Select(g => new Storey
                {
                    LevelZ = g.Key,
                    Members = g.Select(m => Map(m, startsOn, partOf(m))).ToList(),
                })
                .ToList(),
            ElementSelection = split == null || selection == null
                ? null : selection.Report(split),
        };
        // Tell the tool what the merge did, by layer.
        proposal.MergedLayers = model.ForStructure().Floors.Where(f => f.Merged?.Count > 0)
            .SelectMany(f => f.Merged!.Select(l => new MergedLayerInfo
            {
                TypeName = l.TypeName ?? "", ThicknessM = l.ThicknessM,
                MergedInto = f.TypeName ?? "", LevelZ = f.TopZ,
            })).ToList();
        // A split-level model is reported as "headline" even when off-level counts are also
        // nonzero. "warning" needs at least one of the off-level floor and wall counts to be nonzero.
        proposal.SplitLevelTier = ModelReadiness.IsSplitLevel(model) ? "headline"
            : (ModelReadiness.OffLevelCounts(model) is var oq && (oq.floors != 0 || oq.walls != 0) ? "warning" : "none");
        // Assigned here, not in the initializer, so the wall-bearing labels can be appended to the
        // same list.
        proposal.Labels = BuildLabels(model, engine);
        if (result.Mode == LayoutMode.WallBearing)
            proposal.Labels.AddRange(WallBearingLabels(result));
        // Must stay last: the summary reads Checks, Storeys, Findings and the final Labels.
        proposal.Summary = BuildSummary(proposal);
        return proposal;
    }

    /// <summary>
    /// Clean is true only when no check has severity "error". Counts give one row per storey and
    /// member type. Errors lists at most 20 entries, each cut to the message's first sentence, so
    /// 25 errors give 20 lines and ErrorsOmitted 5. The foundation_level label is left out of the
    /// notes whenever a finding with code no_foundation_level is present.
    /// </summary>
    private static ToolSummary BuildSummary(LayoutProposal p)
    {
        var errors = p.Checks.Where(c => c.Severity == "error").ToList();
        return new ToolSummary
        {
            Clean = errors.Count == 0,
            Mode = p.Mode,
            SlabSystem = p.SlabSystem,
            MinColumnSpacingM = p.MinColumnSpacingM,
            MaxColumnSpacingM = p.MaxColumnSpacingM,
            Counts = p.Storeys.SelectMany(s => s.Members.GroupBy(m => m.Type)
                .OrderBy(g => g.Key)
                .Select(g => new CountRow { LevelZ = s.LevelZ, Type = g.Key, Count = g.Count() })).ToList(),
            ErrorCount = errors.Count,
            WarningCount = p.Checks.Count - errors.Count,
            Errors = errors.Take(20).Select(e => $"{e.Code} {e.Member}: {FirstSentence(e.Message)}").ToList(),
            ErrorsOmitted = Math.Max(0, errors.Count - 20),
            // Warning findings and the labels both go into the notes, so the summary does not pass over them.
            Notes = p.Findings.Where(f => f.Severity == "warning").Select(f => f.Message)
                .Concat(p.Labels.Where(l => l.Key != "foundation_level"
                                            || !p.Findings.Any(f => f.Code == "no_foundation_level"))
                    .Select(l => l.Text)).ToList(),
        };
    }

    /// <summary>
    /// Cuts at the first period followed by a space and keeps the period, so "Too deep. Use 0.6 m."
    /// becomes "Too deep.". A text with no such break, or one starting with it, is returned whole.
    /// </summary>
    private static string FirstSentence(string text)
    {
        var idx = text.IndexOf(". ", StringComparison.Ordinal);
        return idx > 0 ? text.Substring(0, idx + 1) : text;
    }

    /// <summary>Plain-language lines for what the engine had to assume.</summary>
    private static IEnumerable<Label> WallBearingLabels(LayoutGenerator.Result result)
    {
        // The layout_mode and bearing_length labels are always yielded. The others depend on what
        // the result contains.
        yield return new Label
        {
            Key = "layout_mode", Value = "wall-bearing",
            Text = "Wall-bearing layout: the load-bearing walls carry the floors, so there is no column grid. "
                + "Beams are placed only over openings in bearing walls and under bearing walls that have no wall below them; "
                + "a column is added only where a beam end has no wall to rest on. "
                + "A strip footing runs under each load-bearing wall that stands on the ground."
        };
        yield return new Label
        {
            Key = "bearing_length", Value = "wall thickness each side",
            Text = "A beam over an opening bears on the wall by that wall's own thickness each side of the opening: taken from the wall, not from a standard. Check the bearing length."
        };
        if (result.Members.Any(WallBearingFraming.IsTransfer))
            yield return new Label
            {
                Key = "transfer_beams", Value = "size not from the wall's load",
                Text = "Transfer beams: Carries the wall above. Its size comes from a span rule that does not include the wall's load. Check it in the Safety Check."
            };
        // Wall strip footings are recognised as foundation members whose ColumnTag is "(wall)".
        if (result.Members.Any(m => m.Type == PlacedMemberType.Foundation && m.ColumnTag == "(wall)"))
            yield return new Label
            {
                Key = "wall_footing", Value = $"wall thickness + {Math.Round(0.5, 3)} m each side, at least {Math.Round(1.2, 3)} m, {Math.Round(0.5, 3)} m thick",
                Text = "Strip footing continuous under each load-bearing wall that stands on the ground, with no bearing pressure or reinforcement check: width, projection and thickness are rules of thumb, not from a standard. Footings of walls that meet overlap at the junction and are not merged."
            };
        // Keyed on the slab system key string, so this label appears only when that key matches
        // exactly.
        if (result.Engine.SlabSystemKey == "hollowcore_plank")
            yield return new Label
            {
                Key = "plank_bearing", Value = "not set",
                Text = "Hollowcore plank: its depth is span / 35, a rule of thumb from the system catalog and not a manufacturer's table, and the bearing length on the walls is not set. Take the depth, the bearing length and the available lengths from the manufacturer."
            };
        // Value and Text both sort the left-out keys ordinally. A key such as corner_columns
        // counted 3 times shows as "corner_columns x3" in Value and "corner columns (3)" in Text.
        if (result.FrameChecksLeftOut.Count > 0)
            yield return new Label
            {
                Key = "frame_checks_left_out", Value = string.Join(", ", result.FrameChecksLeftOut.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => $"{k.Key} x{k.Value}")),
                Text = "Frame checks that do not apply to a wall-bearing building were left out of the list (corner columns, a beam under every wall, closed slab panels): "
                    + string.Join(", ", result.FrameChecksLeftOut.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => $"{k.Key.Replace('_', ' ')} ({k.Value})")) + "."
            };
    }

    /// <summary>
    /// Always yields six fixed labels (sizing, slab thickness equation, column section, spacing,
    /// beam depth, footing). A seventh is added when the model has no foundation level. Numbers
    /// pass through atw, so 0.25 x 0.6 prints as "0.25 x 0.6".
    /// </summary>
    private static List<Label> BuildLabels(ModelSnapshot model, StructuralLayoutEngine engine)
    {
        var labels = new List<Label>
        {
            new()
            {
                Key = "sizing_basis",
                Value = "spans only, not loads",
                Text = "Member sizes are rules of thumb from spans only, not from loads. " +
                       "Accept, then run the Safety Check to verify them. Beams that carry wide floor " +
                       "strips are the most likely to need a larger section."
            },
            new()
            {
                Key = "slab_thickness", Value = engine.SlabSystemKey,
                Text = engine.SlabSystem.ThicknessEquation
            },
            new() { Key = "column_section", Value = $"{atw(0.25)} x {atw(0.6)} m", Text = $"Default column section: {NotFromStandard}." },
            new() { Key = "column_spacing", Value = $"{atw(engine.Spacing.Min)} to {atw(engine.Spacing.Max)} m", Text = $"Column spacing range: {NotFromStandard}." },
            new() { Key = "beam_depth", Value = "span/10 to span/14", Text = $"Beam depth rule: {NotFromStandard}." },
            new()
            {
                Key = "footing",
                Value = $"column + {atw(0.5)} m each side, at least {atw(1.2)} m, {atw(0.5)} m thick",
                Text = $"Foundation pad size, with no bearing pressure check: {NotFromStandard}."
            }
        };
        // The assumed level of -2 m is the same value BuildSummary checks against the
        // no_foundation_level finding before including this label.
        if (model.FoundationLevel is null)
            labels.Add(new Label
            {
                Key = "foundation_level", Value = atw(-2),
                Text = $"Foundation level not in the model: assumed {atw(-2)} m ({NotFromStandard}). " +
                       "Add a level named 'Foundation' to the model to set it."
            });
        return labels;
    }

    /// <summary>
    /// Copies a placed member into its output shape. The type is the enum name in lower case, for
    /// example Foundation becomes "foundation". A null tag or reason becomes "", and a null outline
    /// or holes list becomes empty. DrawFromZ is set only for members found in startsOn.
    /// </summary>
    private static ProposedMember Map(
        PlacedMember m, IReadOnlyDictionary<PlacedMember, double> startsOn, string part) => new()
    {
        Type = m.Type.ToString().ToLowerInvariant(),
        Tag = m.Tag ?? "",
        Start = m.Start,
        End = m.End,
        WidthM = m.WidthM,
        DepthM = m.DepthM,
        ThicknessM = m.ThicknessM,
        ElevationZ = m.ElevationZ,
        RotationDeg = m.RotationDeg,
        RecessM = m.RecessM,
        OnGrade = m.OnGrade,
        DrawFromZ = startsOn.TryGetValue(m, out var z) ? z : (double?)null,
        Outline = m.Outline ?? new(),
        Holes = m.Holes ?? new(),
        Material = m.Material,
        Reason = m.Reason ?? "",
        Part = part,
    };

    /// <summary>
    /// Slabs are levelled by ElevationZ. Other members use the lower of their end heights, with a
    /// missing end counted as 0. A column from Z 0 to 3 sits at 0, and a member with only an End at
    /// Z 3 also sits at 0.
    /// </summary>
    private static double LevelOf(PlacedMember m) => m.Type == PlacedMemberType.Slab
        ? m.ElevationZ
        : Math.Min(m.Start?.Z ?? 0, m.End?.Z ?? 0);

    /// <summary>
    /// Condensed view of the proposal, built only by BuildSummary.
    /// </summary>
    public sealed class ToolSummary
    {
        public bool Clean { get; set; }
        public string Mode { get; set; } = "frame";
        public string SlabSystem { get; set; } = "";
        public double MinColumnSpacingM { get; set; }
        public double MaxColumnSpacingM { get; set; }
        public List<CountRow> Counts { get; set; } = new();
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public List<string> Errors { get; set; } = new();
        public int ErrorsOmitted { get; set; }
        public List<string> Notes { get; set; } = new();
    }

    /// <summary>
    /// One row per storey and member type, with the count of that type on that storey.
    /// </summary>
    public sealed class CountRow { public double LevelZ { get; set; } public string Type { get; set; } = ""; public int Count { get; set; } }

    public sealed class Storey
    {
        public double LevelZ { get; set; }
        public List<ProposedMember> Members { get; set; } = new();
    }

    public sealed class ProposedMember
    {
        public string Type { get; set; } = "";
        public string Tag { get; set; } = "";
        public Vec3? Start { get; set; }
        public Vec3? End { get; set; }
        public double WidthM { get; set; }
        public double DepthM { get; set; }
        public double ThicknessM { get; set; }
        public double ElevationZ { get; set; }
        public double RotationDeg { get; set; }
        public double RecessM { get; set; }
        public bool OnGrade { get; set; }
        /// <summary>
        /// Null for members that FoundationResolver did not report as starting on a foundation.
        /// </summary>
        public double? DrawFromZ { get; set; }
        public List<Vec3> Outline { get; set; } = new();
        public List<List<Vec3>> Holes { get; set; } = new();
        public string Material { get; set; } = "concrete";
        public string Reason { get; set; } = "";
        /// <summary>Which part of the building the member is in.</summary>
        public string Part { get; set; } = "main";
    }

    public sealed class Check
    {
        /// <summary>
        /// Compared against "error" exactly; any other value is counted as a warning.
        /// </summary>
        public string Severity { get; set; } = "";
        public string Code { get; set; } = "";
        public string Member { get; set; } = "";
        public string Message { get; set; } = "";
    }

    public sealed class Label
    {
        /// <summary>
        /// Stable identifier such as "sizing_basis" or "foundation_level"; BuildSummary filters on
        /// these keys.
        /// </summary>
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
        public string Text { get; set; } = "";
    }

    /// <summary>What became of the model's own beams: how many were read, how many were kept, and
    /// which ones were left out.</summary>
    public sealed class ExistingBeamsInfo
    {
        public int Read { get; set; }
        public int Kept { get; set; }
        public List<string> Excluded { get; set; } = new();
    }

    /// <summary>
    /// Used for both dropped columns and dropped beams, holding the member tag and the generator's
    /// reason.
    /// </summary>
    public sealed class DroppedColumn { public string Tag { get; set; } = ""; public string Reason { get; set; } = ""; }

    /// <summary>One layer merged into a floor's thickness.</summary>
    public sealed class MergedLayerInfo
    {
        /// <summary>
        /// Name of the merged layer's type, or "" when the layer has none.
        /// </summary>
        public string TypeName { get; set; } = "";
        public double ThicknessM { get; set; }
        /// <summary>
        /// Type name of the floor that absorbed the layer, with LevelZ taken from that floor's top.
        /// </summary>
        public string MergedInto { get; set; } = "";
        public double LevelZ { get; set; }
    }

    /// <summary>
    /// Rounds to 3 decimals and prints with invariant culture and no trailing zeros: 0.25 gives
    /// "0.25", -2 gives "-2", 1.23456 gives "1.235".
    /// </summary>
    internal static string atw(double v) => Math.Round(v, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Formats a point as three 4-decimal coordinates in the current culture, or "-" when the point
    /// is null.
    /// </summary>
    internal static string atx(Vec3? p) => p is null ? "-" : $"{p.X:F4},{p.Y:F4},{p.Z:F4}";

    /// <summary>
    /// Writes one line per member, then one per violation, and hashes the UTF-8 text with SHA-256,
    /// keeping the first 8 bytes as 16 hex characters. List order matters, so reordering the same
    /// members changes the hash. Outlines contribute only their point count, and rotation only 2
    /// decimals.
    /// </summary>
    public static string HashOf(List<PlacedMember> members, List<LayoutViolation> violations)
    {
        var sb = new StringBuilder();
        foreach (var m in members)
            sb.AppendLine($"{m.Type}|{m.Tag}|{atx(m.Start)}|{atx(m.End)}|{m.WidthM:F4}|{m.DepthM:F4}|{m.ThicknessM:F4}|{m.ElevationZ:F4}|{m.RotationDeg:F2}|{m.Outline?.Count ?? 0}");
        foreach (var v in violations)
            sb.AppendLine($"{v.Severity}|{v.Code}|{v.Member}|{v.Message}");
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())).Take(8).Select(b => b.ToString("x2")));
    }
}
