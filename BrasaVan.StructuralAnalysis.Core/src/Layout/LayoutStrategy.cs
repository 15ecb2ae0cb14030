using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// How the structural layout is solved, as one value the layout, the guard and
    /// the manager's option search all share.
    ///
    /// Each flag is one solving decision: extra junction columns, shorter spans,
    /// frame-action beams along walls, primary frame lines first, or opening edges
    /// framed along their whole length. An option's name says what it changes.
    /// </summary>
    public sealed record LayoutStrategy(
        string Name,
        bool JunctionsOnEveryStorey = false,
        double ReliefSpanCutM = 0,
        bool FrameAlongWalls = false,
        bool PrimaryGridFirst = false,
        bool WholeOpeningEdges = false)
    {
        /// <summary>The plain solving: no extra columns, the spans as drawn.</summary>
        public static readonly LayoutStrategy Standard = new("standard");

        /// <summary>Every strategy the guard and the option search weigh, mildest first.</summary>
        public static readonly IReadOnlyList<LayoutStrategy> All = new[]
        {
            Standard,
            new LayoutStrategy("junction columns on every storey", JunctionsOnEveryStorey: true),
            new LayoutStrategy("shorter spans", ReliefSpanCutM: 0.5),
            new LayoutStrategy("frame-action beams along walls", FrameAlongWalls: true),
            new LayoutStrategy("primary frame lines first", PrimaryGridFirst: true),
            new LayoutStrategy("every opening edge framed along its length", WholeOpeningEdges: true),
        };

        /// <summary>
        /// Names must match exactly, including case. An unknown or null name falls back to Standard
        /// instead of failing, so "Shorter spans" gives the plain solving. The first match wins, so
        /// names in All must stay distinct.
        /// </summary>
        public static LayoutStrategy Named(string name) =>
            System.Linq.Enumerable.FirstOrDefault(All, s => s.Name == name) ?? Standard;
    }
}
