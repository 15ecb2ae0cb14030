using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain.Hms;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// The building-level result: carbon, cost, operational energy and the R_SSD rating, plus
    /// per-category and per-section detail.
    /// </summary>
    public class SSDResult
    {
        public DateTime CalculationDate { get; set; }
        public int TotalElements { get; set; }
        /// <summary>
        /// Carbon tax used in the cost calculation, per kgCO2e (0 = not included).
        /// </summary>
        public double CarbonTax { get; set; }
        public double TotalVolume { get; set; }
        public double TotalCarbon { get; set; }                 // kgCO2e
        public double MaterialCost { get; set; }                // EUR
        public double TotalCarbonCost { get; set; }             // EUR
        /// <summary>Reinforcement steel attached to concrete elements, kg. Zero when both allowances are off.</summary>
        public double ReinforcementKg { get; set; }
        /// <summary>Embodied carbon of that steel, kgCO2e, using the selected Material Library row's own figure.</summary>
        public double ReinforcementCarbonKg { get; set; }
        /// <summary>The steel factor the reinforcement figures came from, named by record, so a tester can check it against the Material Library without reading the code.</summary>
        public string? ReinforcementRebarSource { get; set; }
        /// <summary>Steel cost of that reinforcement, EUR, added to TotalCost under its own line rather than filed under any element's material cost.</summary>
        public double ReinforcementCost { get; set; }
        /// <summary>How the steel cost was arrived at and which rate was used, displayed alongside the concrete unit-carbon and unit-material assumptions.</summary>
        public string? ReinforcementCostSource { get; set; }
        /// <summary>The steel carbon factor the reinforcement figures came from, kgCO2e per kg of steel.</summary>
        public double ReinforcementFactorKgCo2ePerKg { get; set; }
        public double TotalCost { get; set; }                   // EUR, TotalCarbonCost + MaterialCost
        public double TotalOperationalEnergy { get; set; }      // MWh, HeatingEnergy + CoolingEnergy
        public double TotalOperationalCost { get; set; }        // EUR, HeatingCost + CoolingCost
        public double TotalLifecycleCost { get; set; }          // EUR, TotalCost + TotalOperationalCost
        public double HeatingEnergy { get; set; }               // MWh
        public double CoolingEnergy { get; set; }               // MWh
        public double HeatingCost { get; set; }                 // EUR
        public double CoolingCost { get; set; }                 // EUR

        /// <summary>
        /// How many Revit elements the heat-loss model used its U-value assumptions for.
        /// </summary>
        public int AssumedUValueElementCount { get; set; }
        public double VentilationEnergy { get; set; }           // MWh
        public double DhwEnergy { get; set; }                   // MWh
        public double DhwCost { get; set; }                     // EUR
        public double InternalGainsOffset { get; set; }         // MWh, subtracted inside HeatingEnergy
        public bool ClimateSubstituted { get; set; }            // true when the request city was NOT used
        public string? ClimateRequestedCity { get; set; }       // echoed request city ONLY when substituted, else null
        /// <summary>
        /// How the operational-energy block was decided, shown next to it.
        /// </summary>
        public EnergyDisclosure? EnergyDisclosure { get; set; }
        public double GrossFloorArea { get; set; }
        /// <summary>
        /// Feeds GetRating. Zero or negative reads "N/A".
        /// </summary>
        public double R_SSD { get; set; }

        /// <summary>Material cost per m2 GFA = EUR only, excluding carbon cost which lives under
        /// <see cref="CarbonCostPerM2"/>.</summary>
        public double MaterialCostPerM2 { get; set; }

        /// <summary>Carbon cost per m2 GFA = carbon tax x embodied carbon, excluding material cost.</summary>
        public double CarbonCostPerM2 { get; set; }

        public double EnergyCostPerM2 { get; set; }             // EUR, heating + cooling energy/yr per m2

        public double? AverageCapacityRatio { get; set; }
        /// <summary>Right-sizing section result: waste and shortfall in Euros and kgCO2e, or null when
        /// the section wrote nothing at all.</summary>
        public RightSizingResult? RightSizing { get; set; }
        /// <summary>Compliance check result, or null when none could be made.</summary>
        public HmsComplianceResult? HmsCompliance { get; set; }
        /// <summary>
        /// Proxy-stage intensities, informational only and never a pass or fail. Null when none could be formed.
        /// </summary>
        public HmsProxyStagesResult? HmsProxyStages { get; set; }

        /// <summary>
        /// Uses the built-in limits. Callers with their own limits use RatingFor directly.
        /// </summary>
        public string GetRating() => RatingFor(R_SSD, DefaultRatingThresholds);

        /// <summary>
        /// Sustainability rating from limits in ascending order: below the first limit is RatingNames[0],
        /// and at or past the last limit is the final name. "N/A" when there is no positive value.
        /// </summary>
        public static string RatingFor(double rssd, IReadOnlyList<double> limits)
        {
            if (rssd <= 0) return "N/A";
            // Limits must be ascending and number at most RatingNames.Length - 1. The comparison
            // is strict, so a value equal to a limit takes the next name. With the defaults, 1000
            // is "B - Very Good", 1200 is "C - Good" and 3000 or more is "F - Poor".
            for (int i = 0; i < limits.Count; i++)
                if (rssd < limits[i]) return RatingNames[i];
            return RatingNames[limits.Count];
        }

        public double HeatingDivisor { get; set; } = 2.5;   // SSD default
        public List<CategoryBreakdown> CategoryBreakdown { get; set; } = new();

        // Structural efficiency penalty, reported separately from total carbon.
        public double StructuralEfficiencyPenalty { get; set; } = 0;
        public double StructuralEfficiencyPenaltyPercent { get; set; } = 0;

        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public List<MappingReviewItem> MappingReview { get; set; } = new();

        /// <summary>
        /// Five limits for six names. Index i names values below limits[i], and the last name
        /// covers everything at or above 3000.
        /// </summary>
        public static readonly double[] DefaultRatingThresholds = { 800, 1200, 1600, 2200, 3000 };

        /// <summary>
        /// The order must follow the thresholds, best first.
        /// </summary>
        public static readonly string[] RatingNames =
        {
            "A - Excellent", "B - Very Good", "C - Good", "D - Average", "E - Below Average", "F - Poor"
        };
    }

    /// <summary>
    /// Per-category subtotals of the building result, with the same units as the matching SSDResult
    /// totals.
    /// </summary>
    public class CategoryBreakdown
    {
        public string Category { get; set; }
        public int ElementCount { get; set; }
        public double TotalVolume { get; set; }
        public double TotalCarbon { get; set; }
        public double MaterialCost { get; set; }
        public double TotalCarbonCost { get; set; }
        public double TotalCost { get; set; }
        public double AverageConfidence { get; set; }
        public double OperationalEnergyCost { get; set; }   // EUR, heating + cooling energy cost
        public double OperationalEnergy { get; set; }       // MWh, heating + cooling energy
        public Dictionary<string, double> MaterialCarbonBreakdown { get; set; } = new();

        // Structural efficiency penalty applied to this category; shown as "Structural Efficiency" in the breakdown.
        public double StructuralEfficiencyPenalty { get; set; } = 0;
        /// <summary>
        /// Counts the elements whose capacity ratio could be assessed. 0 goes with a null
        /// AverageCapacityRatio.
        /// </summary>
        public int StructuralElementsAnalyzed { get; set; } = 0;

        // Average capacity ratio of the category's elements that could be assessed.
        // Null when none could be assessed, which is different from a genuine zero.
        public double? AverageCapacityRatio { get; set; }
    }
}
