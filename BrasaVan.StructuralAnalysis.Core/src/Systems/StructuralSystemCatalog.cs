/*
 * Supplies the fixed list of nine slab and beam systems that SystemRecommender.Rank scores when no
 * other catalog is passed. Each entry gives a span window, a span-to-depth ratio and a concrete
 * volume per m² that scales with span. Only the composite deck entry is steel, and it adds a fixed
 * topping and a steel mass per m². The Support value decides fit: Columned entries are skipped in
 * a wall-bearing grid unless columns may be added, WallBearing entries are marked infeasible in a
 * columned grid, and Any entries pass both.
 */
using System.Collections.Generic;

namespace BrasaVan.StructuralAnalysis.Core.Systems
{
    /// <summary>Built-in catalog of structural slab/beam systems covering RC and steel
    /// options in common use. Economy figures are indicative design-stage rules of thumb.</summary>
    public static class StructuralSystemCatalog
    {
        /// <summary>
        /// One shared instance, built once when the type loads. Entry order does not set the
        /// ranking, which puts feasible entries first and then sorts by score; that sort is stable,
        /// so entries with equal scores keep this order. A span counts as feasible up to 5% past
        /// MaxSpanM, so a 9 m limit allows 9.45 m. Below MinSpanM an entry stays feasible, but its
        /// score is multiplied by 1 + 2 × the relative shortfall: the waffle at 6 m gets (9 − 6) /
        /// 9 = 0.333, a factor of 1.667.
        /// </summary>
        public static IReadOnlyList<StructuralSystemSpec> Default { get; } = new List<StructuralSystemSpec>
        {
            new StructuralSystemSpec
            {
                // Worked through at an 8 m span with default rates: concrete 0.0357 × 8 = 0.2856
                // m³/m², depth 8 / 28 = 0.286 m, cost 0.2856 × 150 = €42.8/m², score 0.2856 × (150
                // + 30) = 51.4. The steel deck at 10 m gives 0.12 m³/m² of topping plus 8 + 3.2 ×
                // 10 = 40 kg/m² of steel, for a cost of 65.9 and a score of 76.7.
                Type = StructuralSystemType.FlatSlab,
                DisplayName = "RC flat slab",
                Support = SupportRequirement.Columned,
                MinSpanM = 5.0, MaxSpanM = 9.0,
                DepthRatio = 28.0,
                ConcreteEquivThicknessRatio = 0.0357,
                Notes = "Soffit flat, fast formwork, easy services. Punching shear governs at columns; uneconomic past ~9 m."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.FlatSlabWithDropPanels,
                DisplayName = "RC flat slab with drop panels",
                Support = SupportRequirement.Columned,
                MinSpanM = 6.0, MaxSpanM = 11.0,
                DepthRatio = 33.0,
                ConcreteEquivThicknessRatio = 0.0312,
                Notes = "Drops solve punching shear and cut slab depth; extends the flat-slab range to ~11 m."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.OneWayBeamAndSlab,
                DisplayName = "RC one-way beam-and-slab",
                Support = SupportRequirement.Any,
                MinSpanM = 4.0, MaxSpanM = 9.0,
                DepthRatio = 20.0,
                ConcreteEquivThicknessRatio = 0.031,
                Notes = "Slab spans short between downstand beams. Robust, works on walls or columns; beams reduce headroom."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.TwoWayBeamAndSlab,
                DisplayName = "RC two-way beam-and-slab",
                Support = SupportRequirement.Columned,
                MinSpanM = 6.0, MaxSpanM = 12.0,
                DepthRatio = 22.0,
                ConcreteEquivThicknessRatio = 0.03,
                Notes = "Beams on all grid lines; efficient for roughly square, regular bays up to ~12 m."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.WaffleSlab,
                DisplayName = "RC waffle (coffered) slab",
                Support = SupportRequirement.Columned,
                MinSpanM = 9.0, MaxSpanM = 14.0,
                DepthRatio = 18.0,
                ConcreteEquivThicknessRatio = 0.024,            // ribs remove tension-zone concrete
                Notes = "Two-way ribs remove tension-zone concrete; long, column-free, regular spans. Higher formwork cost."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.RibbedSlab,
                DisplayName = "RC ribbed (one-way joist) slab",
                Support = SupportRequirement.Any,
                MinSpanM = 6.0, MaxSpanM = 11.0,
                DepthRatio = 18.0,
                ConcreteEquivThicknessRatio = 0.026,
                Notes = "One-way ribs, lighter than solid for medium spans; needs supporting beams or walls."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.CompositeSteelDeck,
                DisplayName = "Composite steel deck on steel beams",
                Support = SupportRequirement.Columned,
                MinSpanM = 6.0, MaxSpanM = 15.0,
                DepthRatio = 24.0,
                ConcreteEquivThicknessRatio = 0.0,              // steel-dominant
                FixedConcreteToppingM = 0.12,                   // ~120 mm composite slab
                IsSteel = true,
                SteelKgPerM2Base = 8.0,                         // deck + connectors per m²
                SteelKgPerM2PerM = 3.2,                         // kg/m² per metre of span
                Notes = "Long clear spans, light, fast erection. Best where steel is preferred and spans are large."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.LoadBearingWallOneWaySlab,
                DisplayName = "One-way RC slab on load-bearing walls",
                Support = SupportRequirement.WallBearing,
                MinSpanM = 3.0, MaxSpanM = 6.5,
                DepthRatio = 30.0,
                ConcreteEquivThicknessRatio = 0.0333,
                Notes = "Solid slab spanning one-way between bearing walls. Ideal for cellular/residential arch layouts, short spans."
            },
            new StructuralSystemSpec
            {
                Type = StructuralSystemType.PrecastPlankOnWalls,
                DisplayName = "Precast hollowcore plank on walls",
                Support = SupportRequirement.WallBearing,
                MinSpanM = 4.0, MaxSpanM = 12.0,
                DepthRatio = 35.0,              // hollow core
                ConcreteEquivThicknessRatio = 0.026,
                Notes = "Voided precast units on bearing walls; long spans, fast, minimal formwork. Limited services penetration."
            }
        };
    }
}
