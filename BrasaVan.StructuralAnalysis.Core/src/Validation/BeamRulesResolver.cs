using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.BeamRules;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation;

/// <summary>
/// Applies the beam rules that say what else must be framed, once everything is connected:
/// <list type="bullet">
/// <item>the primary grid and frame action;</item>
/// <item>cantilevers, openings, stair openings and slab edges;</item>
/// <item>beams for bearing walls and landing walls;</item>
/// <item>panel framing.</item>
/// </list>
/// </summary>
public static class BeamRulesResolver
{
    /// <summary>
    /// Used only when the model gives no positive maximum span.
    /// </summary>
    private const double DefaultFrameReachM = 7d;

    public sealed class Action
    {
        public string Rule { get; set; } = "";
        public string Member { get; set; } = "";
        public string What { get; set; } = "";
    }

    /// <summary>Runs the beam rules against the whole model.</summary>
    /// <param name="frameAlongWalls">
    /// Also frame an outline edge that lies along a wall.
    /// </param>
    /// <param name="primaryGridFirst">
    /// Frame the primary grid ahead of every other rule.
    /// </param>
    /// <param name="wholeOpeningEdges">
    /// Frame each opening's whole edge.
    /// </param>
    public static List<Action> Resolve(
        List<PlacedMember> members,
        IReadOnlyList<WallLine> walls,
        IReadOnlyList<List<Vec3>> realFloorOutlines,
        IReadOnlyList<VerticalVoid> voids,
        IReadOnlyList<double> levels,
        double maxSpanM,
        ICollection<PlacedMember> keep = null,
        IReadOnlyList<CantileverRegion> cantilevers = null,
        bool frameAlongWalls = false,
        bool primaryGridFirst = false,
        bool wholeOpeningEdges = false)
    {
        var log = new List<Action>();
        // A null member list returns an empty log before any context is built.
        if (members == null) return log;

        // The rule outline set is the real floor outlines combined with the slab members present
        // now.
        var ctx = Context(members, walls, realFloorOutlines, voids, keep, cantilevers);
        ctx.FrameAlongWalls = frameAlongWalls;
        ctx.WholeOpeningEdges = wholeOpeningEdges;
        // The primary grid pass is optional. Frame action still runs after it either way.
        if (primaryGridFirst)
            PrimaryGrid.Apply(ctx, FrameReach(maxSpanM), log);
        FrameAction.Apply(ctx, FrameReach(maxSpanM), log);
        // The rules run in this fixed order on one shared context.
        CantileverFraming.Apply(ctx, log);
        EdgeFraming.Openings(ctx, log);
        EdgeFraming.StairOpenings(ctx, log);
        EdgeFraming.SlabEdges(ctx, log);
        // Only the wall-beam rule uses the level heights.
        WallBeams.Apply(ctx, levels, log);
        LandingWalls.Apply(ctx, log);
        PanelFraming.Apply(ctx, log, FrameReach(maxSpanM));
        return log;
    }

    /// <summary>
    /// The frame-action rule only, with the same rule context as <see cref="Resolve"/>.
    /// </summary>
    public static List<Action> FrameColumns(
        List<PlacedMember> members,
        IReadOnlyList<WallLine> walls,
        IReadOnlyList<List<Vec3>> realFloorOutlines,
        IReadOnlyList<VerticalVoid> voids,
        double maxSpanM,
        ICollection<PlacedMember> keep = null,
        bool frameAlongWalls = false)
    {
        var log = new List<Action>();
        if (members == null) return log;
        // This context is built without cantilever regions, so only frame action runs here, as in
        // Resolve.
        var ctx = Context(members, walls, realFloorOutlines, voids, keep);
        ctx.FrameAlongWalls = frameAlongWalls;
        FrameAction.Apply(ctx, FrameReach(maxSpanM), log);
        return log;
    }

    private static RuleContext Context(
        List<PlacedMember> members, IReadOnlyList<WallLine> walls,
        IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<VerticalVoid> voids,
        ICollection<PlacedMember> keep,
        IReadOnlyList<CantileverRegion> cantilevers = null)
        => new RuleContext(members, walls,
            CombineOutlines(members.Where(m => m.Type == PlacedMemberType.Slab), realFloorOutlines),
            voids, keep, cantilevers);

    /// <summary>The framing reach: the model's maximum span, else a default.</summary>
    private static double FrameReach(double maxSpanM) => maxSpanM > 0 ? maxSpanM : DefaultFrameReachM;

    /// <summary>One member's sizing result.</summary>
    public sealed class Sizing
    {
        public string Member { get; set; } = "";
        public string Kind { get; set; } = "";
        /// <summary>
        /// One entry per span the member covers.
        /// </summary>
        public List<double> SpansM { get; set; } = new();

        public bool Continuous { get; set; }
        public double GoverningSpanM { get; set; }
        public double RequiredM { get; set; }
        public double FromDepthM { get; set; }
        public string Rule { get; set; } = "";
        public string Note { get; set; } = "";

        /// <summary>
        /// FromDepthM is the depth before sizing and ToDepthM the depth after.
        /// </summary>
        public double ToDepthM { get; set; }
        public double WidthM { get; set; }
    }

    /// <summary>
    /// Applies the sizing rule's widths to the <paramref name="keep"/> beams.
    /// </summary>
    public static void ApplyWidths(
        List<PlacedMember> members, ICollection<PlacedMember> keep,
        IReadOnlyList<WallLine> walls)
        => BeamSizing.ApplyWidths(members, keep, walls);

    /// <summary>
    /// Sizes the beams.
    /// </summary>
    public static List<Sizing> Size(
        List<PlacedMember> members,
        ICollection<PlacedMember> keep = null,
        IReadOnlyList<WallLine> walls = null,
        IReadOnlyList<WallOpening> openings = null)
        => BeamSizing.Size(members, keep, walls, openings);

    /// <summary>A beam set off its column's line.</summary>
    public sealed class Eccentricity
    {
        public string Beam { get; set; } = "";
        public string Column { get; set; } = "";

        /// <summary>The offset in metres.</summary>
        public double OffsetM { get; set; }

        public string Why { get; set; } = "";
    }

    /// <summary>A slab panel read against its ratio.</summary>
    public sealed class Panel
    {
        public string Slab { get; set; } = "";

        /// <summary>The panel's plan dimensions in metres.</summary>
        public double LxM { get; set; }
        public double LyM { get; set; }
        public double Ratio { get; set; }

        public bool Enclosed { get; set; }

        public string Type { get; set; } = "";

        /// <summary>Sides of the panel without support.</summary>
        public List<string> UnsupportedSides { get; set; } = new();

        public double SpanM { get; set; }
    }

    /// <summary>The framing's eccentricities, with <paramref name="walls"/> for the wall-related cases.</summary>
    public static List<Eccentricity> Eccentricities(
        List<PlacedMember> members, IReadOnlyList<WallLine> walls = null)
        => BeamReport.Eccentricities(members, walls);

    /// <summary>Every slab read against its ratio.</summary>
    public static List<Panel> Panels(
        List<PlacedMember> members, IReadOnlyList<WallLine> walls)
        => BeamReport.Panels(members, walls);
}
