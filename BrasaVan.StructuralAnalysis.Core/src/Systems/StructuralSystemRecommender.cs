using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Systems
{
    /// <summary>Unit rates used to rank systems by cost/carbon. RC figures are per m³ of concrete,
    /// steel per m³ of steel. Defaults are indicative; pass project rates when available.
    /// <see cref="ConcreteFromModel"/> and <see cref="SteelFromModel"/> mark rates taken from the model.</summary>
    public class MaterialRates
    {
        /// <summary>
        /// 7.85 t/m³, used to turn steel kg per m² into m³ so the per-m³ rates apply.
        /// </summary>
        public const double SteelDensityKgPerM3 = 7850.0;

        public double ConcreteCostPerM3 { get; set; }           // per m³ concrete
        public double ConcreteCarbonPerM3 { get; set; }         // kg CO₂e per m³ concrete
        public double ConcreteCarbonCostPerM3 { get; set; }     // € per m³ concrete (CO₂ price on carbon mass)
        public double SteelCostPerM3 { get; set; }              // per m³ steel
        public double SteelCarbonPerM3 { get; set; }            // kg CO₂e per m³ steel
        public double SteelCarbonCostPerM3 { get; set; }        // € per m³ steel (CO₂ price on carbon mass)

        /// <summary>True when <see cref="ConcreteCostPerM3"/>/<see cref="ConcreteCarbonPerM3"/> were taken from the model's own concrete class, not common defaults.</summary>
        public bool ConcreteFromModel { get; set; }
        /// <summary>True when the steel rates were taken from the model's own steel class/grade, not common defaults.</summary>
        public bool SteelFromModel { get; set; }

        /// <summary>
        /// Each carbon-cost rate is its carbon mass priced at 100 €/t, e.g. 300 kg → 30 €. The
        /// fields are independent, so when changing a CarbonPerM3 value, change the matching
        /// CarbonCostPerM3 with it.
        /// </summary>
        public static MaterialRates Defaults() => new MaterialRates
        {
            ConcreteCostPerM3 = 150.0,
            ConcreteCarbonPerM3 = 300.0,    // kg CO₂e/m³
            ConcreteCarbonCostPerM3 = 30.0, // 100 €/tCO₂e × 0.30 t/m³
            SteelCostPerM3 = 9400.0,        // ~€1200/t × 7.85 t/m³
            SteelCarbonPerM3 = 14100.0,     // ≈ 1.80 tCO₂e/t × 7.85 t/m³
            SteelCarbonCostPerM3 = 1410.0   // 100 €/tCO₂e × 14.1 t/m³
        };
    }

    public class RecommendationInputs
    {
        /// <summary>Override the geometry-derived span (e.g. design limit). Null = use grid.</summary>
        public double? TargetSpanM { get; set; }
        /// <summary>"concrete" or "steel" to constrain class; null for both.</summary>
        public string PreferredMaterial { get; set; }
        /// <summary>Allow solutions needing new columns (e.g. wall-bearing model converted to columns).</summary>
        public bool AllowAddColumns { get; set; }
        /// <summary>
        /// Only repeated in the rationale text. It does not change feasibility or score.
        /// </summary>
        public double? ImposedLoadKpa { get; set; }
        public string Occupancy { get; set; }
    }

    public class SystemRecommendation
    {
        public StructuralSystemType Type { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string MaterialClass { get; set; } = string.Empty;   // "concrete" / "steel"
        public bool Feasible { get; set; }
        public double GoverningSpanM { get; set; }
        public double EstimatedDepthM { get; set; }
        public double EstimatedConcreteM3PerM2 { get; set; }
        public double EstimatedSteelKgPerM2 { get; set; }
        public double EstimatedCostPerM2 { get; set; }
        public double EstimatedCarbonPerM2 { get; set; }
        /// <summary>
        /// Includes the carbon price and the below-window penalty, so it is not EstimatedCostPerM2.
        /// </summary>
        public double Score { get; set; }                            // lower is better
        public string LayoutMode { get; set; } = "frame";            // "frame" or "wall_bearing"
        public string LayoutSlabSystem { get; set; }                 // slab system id, null = deck
        public string Rationale { get; set; } = string.Empty;
        public List<string> Warnings { get; set; } = new List<string>();
    }

    /// <summary>Ranks generic structural systems against the model's grid and span so the
    /// user can choose a candidate, then re-analyse to confirm vibration and deflection.</summary>
    public static class SystemRecommender
    {
        // The catalog's span windows, depth ratios and concrete figures are rules of thumb,
        // not from a standard.
        public const string BasisNote =
            "Span window, depth ratio, concrete per m², default unit rates and the penalty below the window (weight 2) are rules of thumb, not from a standard; check them before relying on the ranking.";

        /// <summary>
        /// Below-range penalty weight applied to the score. A candidate whose span is BELOW its
        /// type's MinSpanM window is flagged out-of-window and its score is penalised by this
        /// weight times the relative distance. Spans below MinSpanM make the system economically
        /// poor and over-designed.
        /// </summary>
        public const double OffRangeEconomyWeight = 2.0;

        /// <summary>
        /// Null rates, inputs and catalog fall back to defaults. A spec that Evaluate drops is
        /// missing from the result, not listed as infeasible. Feasible candidates come first (true
        /// sorts before false when descending), then the lowest score.
        /// </summary>
        public static List<SystemRecommendation> Rank(StructuralGrid grid, MaterialRates rates,
            RecommendationInputs inputs = null, IReadOnlyList<StructuralSystemSpec> catalog = null)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));
            rates = rates ?? MaterialRates.Defaults();
            inputs = inputs ?? new RecommendationInputs();
            catalog = catalog ?? StructuralSystemCatalog.Default;

            // A TargetSpanM of zero or less is still used, and every candidate then comes out
            // infeasible.
            double span = inputs.TargetSpanM ?? GoverningSpan(grid);
            var results = new List<SystemRecommendation>();

            foreach (var spec in catalog)
            {
                var rec = Evaluate(spec, grid, rates, inputs, span);
                if (rec == null) continue;
                // Columned specs are always "frame" and WallBearing specs always "wall_bearing".
                // Specs with Support Any follow the grid.
                rec.LayoutMode = spec.Support == SupportRequirement.Columned ? "frame"
                    : grid.SupportMode == SupportMode.WallBearing || spec.Support == SupportRequirement.WallBearing
                        ? "wall_bearing"
                        : "frame";
                rec.LayoutSlabSystem = LayoutSlabSystemFor(spec.Type);
                results.Add(rec);
            }

            return results
                .OrderByDescending(r => r.Feasible)
                .ThenBy(r => r.Score)
                .ToList();
        }

        /// <summary>
        /// Null stands for the steel deck. Types with no case here, such as the beam-and-slab and
        /// wall-bearing slab systems, become "solid_slab".
        /// </summary>
        private static string LayoutSlabSystemFor(StructuralSystemType type)
        {
            switch (type)
            {
                case StructuralSystemType.PrecastPlankOnWalls:
                    return "hollowcore_plank";
                case StructuralSystemType.RibbedSlab:
                    return "hollow_block";
                case StructuralSystemType.WaffleSlab:
                    return "waffle_slab";
                case StructuralSystemType.FlatSlab:
                case StructuralSystemType.FlatSlabWithDropPanels:
                    return "flat_slab";
                case StructuralSystemType.CompositeSteelDeck:
                    return null;
                default:
                    return "solid_slab";
            }
        }

        public static double GoverningSpan(StructuralGrid grid)
        {
            if (grid.SupportMode == SupportMode.WallBearing)
            {
                // The smaller of the two directions' spans governs; footprint width where a span is unknown.
                double maxA = grid.MaxSpanA > 0 ? grid.MaxSpanA : grid.FootprintWidthA;
                double maxB = grid.MaxSpanB > 0 ? grid.MaxSpanB : grid.FootprintWidthB;
                // A direction with no positive span or width is ignored. For example, MaxSpanA 0
                // with width 8 and MaxSpanB 5 gives 5. Only when both are unusable does
                // grid.MaxSpan apply.
                double worst = Math.Min(maxA > 0 ? maxA : double.MaxValue, maxB > 0 ? maxB : double.MaxValue);
                return worst == double.MaxValue ? grid.MaxSpan : worst;
            }
            // Returns 0 when span and widths are all zero, and then no candidate is feasible.
            return grid.MaxSpan > 0 ? grid.MaxSpan : Math.Max(grid.FootprintWidthA, grid.FootprintWidthB);
        }

        private static SystemRecommendation Evaluate(StructuralSystemSpec spec, StructuralGrid grid,
            MaterialRates rates, RecommendationInputs inputs, double span)
        {
            // Material filter
            if (!string.IsNullOrEmpty(inputs.PreferredMaterial))
            {
                bool wantSteel = inputs.PreferredMaterial.Equals("steel", StringComparison.OrdinalIgnoreCase);
                // Any other non-empty value, not just "concrete", keeps only the non-steel specs.
                if (wantSteel != spec.IsSteel) return null;
            }

            var rec = new SystemRecommendation
            {
                Type = spec.Type,
                DisplayName = spec.DisplayName,
                MaterialClass = spec.IsSteel ? "steel" : "concrete",
                GoverningSpanM = Math.Round(span, 2)
            };

            // Feasibility ---------------------------------------------------
            bool support = true;
            if (grid.SupportMode == SupportMode.WallBearing)
            {
                if (spec.Support == SupportRequirement.Columned)
                {
                    // Dropped from the ranking altogether, not listed as infeasible.
                    if (!inputs.AllowAddColumns) return null;   // can't meet a column-grid system in a wall-bearing shell
                    rec.Warnings.Add("Requires introducing a new column grid into this wall-bearing model.");
                }
            }
            else
            {
                // Kept in the list but infeasible, so it still ranks after every feasible
                // candidate.
                if (spec.Support == SupportRequirement.WallBearing) support = false;
            }

            // Allows 5% over the window. A 9 m maximum accepts up to 9.45 m. Spans between the
            // maximum and that limit get no warning.
            bool spanOk = span > 0 && span <= spec.MaxSpanM * 1.05;

            // Economic-window check: a candidate whose span is BELOW its MinSpanM is over-designed /
            // uneconomic — flag it; the score penalty below drops it behind properly-sized candidates.
            bool belowMin = span > 0 && span < spec.MinSpanM;
            // Below the window is still feasible. Only the warning and the score penalty apply.
            if (belowMin)
            {
                rec.Warnings.Add($"Span {span:F1} m is below this system's economic range ({spec.MinSpanM:F0}–{spec.MaxSpanM:F0} m); it works but may be conservative.");
            }
            if (!spanOk && span > 0)
            {
                rec.Warnings.Add($"Span {span:F1} m exceeds this system's economic limit (~{spec.MaxSpanM:F0} m).");
            }
            rec.Feasible = support && spanOk;

            // Quantities ----------------------------------------------------
            double t = spec.ConcreteEquivThicknessRatio * span + spec.FixedConcreteToppingM;
            // Steel mass grows with span. At 12 m on the composite deck: 46.4 kg/m² / 7850 ≈
            // 0.0059 m³/m².
            double steelKg = spec.IsSteel ? (spec.SteelKgPerM2Base + spec.SteelKgPerM2PerM * span) : 0.0;
            double steelVolM3 = steelKg / 7850.0;

            rec.EstimatedDepthM = spec.DepthRatio > 0 ? Math.Round(span / spec.DepthRatio, 3) : 0;
            rec.EstimatedConcreteM3PerM2 = Math.Round(t, 4);
            rec.EstimatedSteelKgPerM2 = Math.Round(steelKg, 1);

            // Flat slab at 8 m with default rates: t = 0.2856, so cost is 0.2856 × 150 ≈ 42.8 €/m²
            // and carbon is × 300 ≈ 85.7 kg/m².
            rec.EstimatedCostPerM2 = Math.Round(t * rates.ConcreteCostPerM3 + steelVolM3 * rates.SteelCostPerM3, 1);
            rec.EstimatedCarbonPerM2 = Math.Round(t * rates.ConcreteCarbonPerM3 + steelVolM3 * rates.SteelCarbonPerM3, 1);

            // Ranking is Cost + Carbon, so the *effective* per-m² cost includes
            // the CO₂ price on carbon mass; reported cost above stays the pure material figure.
            double effectiveCost = t * (rates.ConcreteCostPerM3 + rates.ConcreteCarbonCostPerM3)
                + steelVolM3 * (rates.SteelCostPerM3 + rates.SteelCarbonCostPerM3);

            // Below-range penalty: a span below MinSpanM means the system is economically off
            // (over-designed). Inflate the effective-cost score by weight * (relative distance below
            // min) so under-spanned candidates rank after properly-sized feasible ones.
            if (span > 0 && span < spec.MinSpanM)
            {
                double relBelow = (spec.MinSpanM - span) / spec.MinSpanM;       // > 0
                // Flat slab at 4 m against a 5 m minimum: relBelow is 0.2, so the factor is 1.4.
                // With default rates, 0.1428 × 180 ≈ 25.7 becomes a score of 36.0.
                effectiveCost *= 1.0 + OffRangeEconomyWeight * relBelow;
            }

            // Rounded to 0.1, so near-equal scores tie and then keep catalog order.
            rec.Score = Math.Round(effectiveCost, 1);

            rec.Rationale = BuildRationale(spec, grid, rec, inputs);
            return rec;
        }

        private static string BuildRationale(StructuralSystemSpec spec, StructuralGrid grid,
            SystemRecommendation rec, RecommendationInputs inputs)
        {
            var parts = new List<string>();
            parts.Add($"{spec.DisplayName}: economic {spec.MinSpanM:F0}–{spec.MaxSpanM:F0} m, governing span {rec.GoverningSpanM:F1} m.");
            parts.Add($"~{rec.EstimatedConcreteM3PerM2:F3} m³ concrete/m²" +
                      (rec.EstimatedSteelKgPerM2 > 0 ? $" + {rec.EstimatedSteelKgPerM2:F0} kg steel/m²" : "") +
                      $", est. €{rec.EstimatedCostPerM2:F0}/m², {rec.EstimatedCarbonPerM2:F0} kgCO₂e/m².");
            parts.Add(spec.Notes);
            if (inputs.ImposedLoadKpa.HasValue)
                parts.Add($"Imposed load {inputs.ImposedLoadKpa:F1} kN/m².");
            parts.Add(BasisNote);
            // Added to every candidate on an irregular columned grid, whatever its type.
            if (!grid.GridIsRegular && grid.SupportMode == SupportMode.Columned)
                parts.Add("Grid is irregular — flat-plate / two-way systems are less efficient here.");
            return string.Join(" ", parts);
        }
    }
}
