/*
 * Plain data record for one catalog system; the recommender reads these fields to check support
 * and span and to estimate quantities.
 */
namespace BrasaVan.StructuralAnalysis.Core.Systems
{
    /// <summary>One structural slab/beam system with its span window and material figures.</summary>
    public class StructuralSystemSpec
    {
        public StructuralSystemType Type { get; set; }
        public bool IsSteel { get; set; }
        public double MinSpanM { get; set; }
        public double MaxSpanM { get; set; }
        public double DepthRatio { get; set; }
        public double ConcreteEquivThicknessRatio { get; set; }
        public double FixedConcreteToppingM { get; set; }
        public double SteelKgPerM2Base { get; set; }
        public double SteelKgPerM2PerM { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Columned, so an entry that omits Support is dropped from wall-bearing grids
        /// unless adding columns is allowed.
        /// </summary>
        public SupportRequirement Support { get; set; } = SupportRequirement.Columned;
        public string Notes { get; set; } = string.Empty;
    }
}
