/*
 * Compares two optimisation snapshots. Compare subtracts baseline from current for each headline
 * metric and adds percentage changes for cost, carbon and energy. It also pairs up the
 * per-category breakdowns of both sides. Every delta is current minus baseline, so a negative
 * value is a reduction. Categories present on only one side are still reported. The Formatted
 * properties of the result classes put "+" in front of values of zero or more and leave negatives
 * to the number's own minus sign. They round with N0 or F1 under the current culture and append €,
 * kg or kWh.
 */
using BrasaVan.Sustainability.Contracts.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Service for comparing different optimization scenarios
    /// Calculates deltas, percentage changes, and scenario analysis
    /// </summary>
    public class ComparisonService
    {
        /// <summary>
        /// Compare two snapshots and calculate deltas
        /// </summary>
        public ComparisonResult Compare(OptSnapshot baseline, OptSnapshot current)
        {
            // Only the snapshots themselves are checked; their Metrics, Breakdown,
            // CategoryBreakdowns and CostByCategory must also be non-null, or a later step throws.
            if (baseline == null || current == null)
                throw new ArgumentNullException("Both baseline and current snapshots required");

            // Timestamp is local time, taken when the comparison is made.
            ComparisonResult result = new ComparisonResult
            {
                Baseline = baseline,
                Current = current,
                Timestamp = DateTime.Now
            };

            // Calculate overall deltas
            result.Deltas = new DeltaMetrics
            {
                CostDelta = current.Metrics.TotalCost - baseline.Metrics.TotalCost,
                CarbonDelta = current.Metrics.TotalCarbon - baseline.Metrics.TotalCarbon,
                EnergyDelta = current.Metrics.TotalOperationalEnergy - baseline.Metrics.TotalOperationalEnergy,
                MaterialCostDelta = current.Metrics.MaterialCost - baseline.Metrics.MaterialCost,
                CarbonCostDelta = current.Metrics.TotalCarbonCost - baseline.Metrics.TotalCarbonCost,
                EnergyCostDelta = current.Metrics.TotalOperationalCost - baseline.Metrics.TotalOperationalCost,
                HeatingEnergyDelta = current.Metrics.HeatingEnergy - baseline.Metrics.HeatingEnergy,
                CoolingEnergyDelta = current.Metrics.CoolingEnergy - baseline.Metrics.CoolingEnergy,
                VolumeDelta = current.Metrics.TotalVolume - baseline.Metrics.TotalVolume,
                ElementDelta = current.Metrics.TotalElements - baseline.Metrics.TotalElements
            };

            // Calculate percentages
            result.Deltas.CostDeltaPercent = SafePercentage(result.Deltas.CostDelta, baseline.Metrics.TotalCost);
            // Only cost, carbon and energy get percentages; material, carbon-cost, energy-cost,
            // heating, cooling, volume and element deltas stay absolute.
            result.Deltas.CarbonDeltaPercent = SafePercentage(result.Deltas.CarbonDelta, baseline.Metrics.TotalCarbon);
            result.Deltas.EnergyDeltaPercent = SafePercentage(result.Deltas.EnergyDelta, baseline.Metrics.TotalOperationalEnergy);

            // Compare category breakdowns
            result.CategoryComparisons = CompareCategoryBreakdowns(
                baseline.Breakdown.CategoryBreakdowns,
                current.Breakdown.CategoryBreakdowns);

            // Compare cost by category
            result.CostCategoryComparisons = CompareCostByCategory(
                baseline.Breakdown.CostByCategory,
                current.Breakdown.CostByCategory);

            return result;
        }

        /// <summary>
        /// Returns 0 when the baseline's magnitude is under 0.01, so a value that grows from
        /// nothing shows 0% rather than infinity. Examples: delta 250 on 1000 gives 25; delta 500
        /// on 0 gives 0; delta 10 on -100 gives -10, since a negative baseline flips the sign.
        /// </summary>
        private double SafePercentage(double delta, double baseline)
        {
            if (Math.Abs(baseline) < 0.01)
                return 0;

            // Percent, not a fraction: a change of a quarter of the baseline comes back as 25.
            return (delta / baseline) * 100;
        }

        /// <summary>
        /// Matches items by exact, case-sensitive Category string; if a list holds the same
        /// category twice, only its first item is used.
        /// </summary>
        private List<CategoryComparison> CompareCategoryBreakdowns(
            List<CategoryBreakdownItem> baseline,
            List<CategoryBreakdownItem> current)
        {
            List<CategoryComparison> comparisons = new List<CategoryComparison>();

            // Get all unique categories
            var allCategories = baseline.Select(c => c.Category)
                .Union(current.Select(c => c.Category))
                .Distinct()
                .OrderBy(c => c);

            // Output follows default string ordering of the category names, not the order of
            // either input list.
            foreach (string category in allCategories)
            {
                // A category missing on one side gets a fresh item carrying only its name, so the
                // pair is still reported and that side shows the fresh item's default values.
                CategoryBreakdownItem baselineItem = baseline.FirstOrDefault(c => c.Category == category)
                    ?? new CategoryBreakdownItem { Category = category };
                CategoryBreakdownItem currentItem = current.FirstOrDefault(c => c.Category == category)
                    ?? new CategoryBreakdownItem { Category = category };

                // Cost here is the category's MaterialCost, not a total cost, and no per-category
                // percentages are computed.
                comparisons.Add(new CategoryComparison
                {
                    Category = category,
                    BaselineCost = baselineItem.MaterialCost,
                    CurrentCost = currentItem.MaterialCost,
                    CostDelta = currentItem.MaterialCost - baselineItem.MaterialCost,
                    BaselineCarbon = baselineItem.TotalCarbon,
                    CurrentCarbon = currentItem.TotalCarbon,
                    CarbonDelta = currentItem.TotalCarbon - baselineItem.TotalCarbon,
                    BaselineEnergy = baselineItem.OperationalEnergy,
                    CurrentEnergy = currentItem.OperationalEnergy,
                    EnergyDelta = currentItem.OperationalEnergy - baselineItem.OperationalEnergy
                });
            }

            // One entry per category seen on either side, so the list is empty only when both
            // inputs are empty.
            return comparisons;
        }

        /// <summary>
        /// Keys differing only in letter case count as separate categories, because the union uses
        /// the default string equality.
        /// </summary>
        private List<CostCategoryComparison> CompareCostByCategory(
            Dictionary<string, double> baseline,
            Dictionary<string, double> current)
        {
            List<CostCategoryComparison> comparisons = new List<CostCategoryComparison>();

            var allCategories = baseline.Keys.Union(current.Keys).Distinct().OrderBy(c => c);

            foreach (string category in allCategories)
            {
                // TryGetValue leaves the out value at 0 when the key is absent, so a category
                // missing on one side reads as zero cost.
                baseline.TryGetValue(category, out double baseCost);
                current.TryGetValue(category, out double currCost);

                // Example: baseline {Walls: 1000} and current {Walls: 800, Roofs: 300} give Roofs
                // 0 to 300, delta 300, 0% (baseline under 0.01), then Walls 1000 to 800, delta
                // -200, -20%.
                comparisons.Add(new CostCategoryComparison
                {
                    Category = category,
                    BaselineCost = baseCost,
                    CurrentCost = currCost,
                    CostDelta = currCost - baseCost,
                    CostDeltaPercent = SafePercentage(currCost - baseCost, baseCost)
                });
            }

            // Like the breakdown comparison, one entry per key found in either dictionary, ordered
            // by name.
            return comparisons;
        }
    }

    /// <summary>
    /// Complete comparison result showing before/after
    /// </summary>
    public class ComparisonResult
    {
        /// <summary>Baseline (original) snapshot</summary>
        public OptSnapshot Baseline { get; set; }

        /// <summary>Current (optimized) snapshot</summary>
        public OptSnapshot Current { get; set; }

        /// <summary>Overall delta metrics</summary>
        public DeltaMetrics Deltas { get; set; }

        /// <summary>Category-by-category comparisons</summary>
        public List<CategoryComparison> CategoryComparisons { get; set; } = new List<CategoryComparison>();

        /// <summary>Cost by category comparisons</summary>
        public List<CostCategoryComparison> CostCategoryComparisons { get; set; } = new List<CostCategoryComparison>();

        /// <summary>Timestamp of comparison</summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Delta metrics showing changes between scenarios
    /// </summary>
    public class DeltaMetrics
    {
        /// <summary>Total cost change (positive = increased)</summary>
        public double CostDelta { get; set; }

        /// <summary>Total cost percentage change</summary>
        public double CostDeltaPercent { get; set; }

        /// <summary>Total carbon change (positive = increased)</summary>
        public double CarbonDelta { get; set; }

        /// <summary>Total carbon percentage change</summary>
        public double CarbonDeltaPercent { get; set; }

        /// <summary>Total energy change (positive = increased)</summary>
        public double EnergyDelta { get; set; }

        /// <summary>Total energy percentage change</summary>
        public double EnergyDeltaPercent { get; set; }

        /// <summary>Material cost change</summary>
        public double MaterialCostDelta { get; set; }

        /// <summary>Carbon cost change</summary>
        public double CarbonCostDelta { get; set; }

        /// <summary>Energy cost change</summary>
        public double EnergyCostDelta { get; set; }

        /// <summary>Heating energy change</summary>
        public double HeatingEnergyDelta { get; set; }

        /// <summary>Cooling energy change</summary>
        public double CoolingEnergyDelta { get; set; }

        /// <summary>Total volume change</summary>
        public double VolumeDelta { get; set; }

        /// <summary>Total element count change</summary>
        public int ElementDelta { get; set; }

        /// <summary>Formatted cost change</summary>
        public string CostDeltaFormatted => string.Format("{0}{1:N0}€ ({2}{3:F1}%)",
            CostDelta >= 0 ? "+" : "", CostDelta, CostDeltaPercent >= 0 ? "+" : "", CostDeltaPercent);

        /// <summary>Formatted carbon change</summary>
        public string CarbonDeltaFormatted => string.Format("{0}{1:N0} kg ({2}{3:F1}%)",
            CarbonDelta >= 0 ? "+" : "", CarbonDelta, CarbonDeltaPercent >= 0 ? "+" : "", CarbonDeltaPercent);

        /// <summary>Formatted energy change</summary>
        public string EnergyDeltaFormatted => string.Format("{0}{1:N0} kWh ({2}{3:F1}%)",
            EnergyDelta >= 0 ? "+" : "", EnergyDelta, EnergyDeltaPercent >= 0 ? "+" : "", EnergyDeltaPercent);
    }

    /// <summary>
    /// Comparison for a specific element category
    /// </summary>
    public class CategoryComparison
    {
        /// <summary>Category name</summary>
        public string Category { get; set; }

        /// <summary>Baseline cost</summary>
        public double BaselineCost { get; set; }

        /// <summary>Current cost</summary>
        public double CurrentCost { get; set; }

        /// <summary>Cost delta</summary>
        public double CostDelta { get; set; }

        /// <summary>Baseline carbon</summary>
        public double BaselineCarbon { get; set; }

        /// <summary>Current carbon</summary>
        public double CurrentCarbon { get; set; }

        /// <summary>Carbon delta</summary>
        public double CarbonDelta { get; set; }

        /// <summary>Baseline energy</summary>
        public double BaselineEnergy { get; set; }

        /// <summary>Current energy</summary>
        public double CurrentEnergy { get; set; }

        /// <summary>Energy delta</summary>
        public double EnergyDelta { get; set; }

        /// <summary>Formatted cost change</summary>
        public string CostDeltaFormatted => string.Format("{0}{1:N0}€", CostDelta >= 0 ? "+" : "", CostDelta);

        /// <summary>Formatted carbon change</summary>
        public string CarbonDeltaFormatted => string.Format("{0}{1:N0} kg", CarbonDelta >= 0 ? "+" : "", CarbonDelta);

        /// <summary>Formatted energy change</summary>
        public string EnergyDeltaFormatted => string.Format("{0}{1:N0} kWh", EnergyDelta >= 0 ? "+" : "", EnergyDelta);
    }

    /// <summary>
    /// Comparison for cost categories
    /// </summary>
    public class CostCategoryComparison
    {
        /// <summary>Cost category name</summary>
        public string Category { get; set; }

        /// <summary>Baseline cost amount</summary>
        public double BaselineCost { get; set; }

        /// <summary>Current cost amount</summary>
        public double CurrentCost { get; set; }

        /// <summary>Cost delta</summary>
        public double CostDelta { get; set; }

        /// <summary>Cost delta percentage</summary>
        public double CostDeltaPercent { get; set; }

        /// <summary>Formatted cost change</summary>
        public string CostDeltaFormatted => string.Format("{0}{1:N0}€", CostDelta >= 0 ? "+" : "", CostDelta);
    }
}
