/*
 * Turns one analysis result into a Markdown report held in a single reused StringBuilder, and can
 * write that text to a file. GenerateReport clears the buffer, then appends fixed sections in
 * order: header, R_SSD score, summary, lifecycle breakdown, per-m³ intensities, category table,
 * statistics, insights and footer. Three flags taken from the result's totals at the start switch
 * the optional sections and rows on or off: positive operational energy, positive floor area and a
 * stated capacity ratio. SaveReport calls GenerateReport, passes the text through
 * ExportTextGuard.Clean and writes it out. Because the buffer is an instance field, concurrent
 * calls on one reporter would write into the same builder.
 */
using System;
using System.Linq;
using System.Text;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Export;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Renders a full-lifecycle analysis result as a Markdown report.
    /// </summary>
    public class MarkdownReporter
    {
        /// <summary>
        /// Kept for the reporter's lifetime and refilled on every GenerateReport call rather than
        /// allocated per report.
        /// </summary>
        private readonly StringBuilder _sb;
        /// <summary>
        /// Starting capacity in characters; a longer report still makes the builder grow past it.
        /// </summary>
        private const int InitialCapacity = 16384;

        public MarkdownReporter()
        {
            _sb = new StringBuilder(InitialCapacity);
        }

        public string GenerateReport(SSDResult result, string projectName)
        {
            // Without this Clear, a second call would return the previous report followed by the
            // new one, because the builder is shared across calls.
            _sb.Clear();

            // A total of zero or below hides the operational energy section, the operational row
            // in the lifecycle breakdown, the energy cost per m² row and every operational
            // insight.
            bool hasOperational = result.TotalOperationalEnergy > 0;
            // Guards every use of GrossFloorArea, including the EUI division, so a zero area never
            // reaches a divisor here.
            bool hasArea = result.GrossFloorArea > 0;
            // Only presence is tested, so a stated ratio of 0 still shows the structural
            // efficiency section.
            bool hasCapacity = result.AverageCapacityRatio.HasValue;

            // Title + header labelled with the 4 axes: Material / Carbon / Energy /
            // Lifecycle
            _sb.AppendLine("# BrasaVan Full-Lifecycle Analysis Report");
            _sb.AppendLine();
            _sb.AppendLine("**Project:** " + projectName);
            // The header shows the result's own calculation time, while the footer uses the clock
            // at render time, so the two can differ.
            _sb.AppendLine($"**Date:** {result.CalculationDate:yyyy-MM-dd HH:mm}");
            _sb.AppendLine("**Analysis:** Material Cost · Embodied Carbon · Operational Energy · Lifecycle Cost");
            if (hasArea)
                _sb.AppendLine($"**Gross Floor Area:** {result.GrossFloorArea:N0} m²");
            _sb.AppendLine();
            _sb.AppendLine("---");
            _sb.AppendLine();

            // 1. R_SSD score
            _sb.AppendLine("## R_SSD Score");
            _sb.AppendLine();
            _sb.AppendLine("> The **R_SSD** index is the total lifecycle cost per m² of gross floor area (€/m²).");
            _sb.AppendLine("> It follows the JRC Residential Rating scale: A (< €800/m²) → F (≥ €3 000/m²).");
            _sb.AppendLine();
            _sb.AppendLine("| Metric | Value |");
            _sb.AppendLine("|--------|-------|");
            // R_SSD and its rating appear only when both the area and R_SSD are positive;
            // otherwise placeholder text is shown. The total lifecycle cost row after this block
            // is printed in both cases.
            if (hasArea && result.R_SSD > 0)
            {
                _sb.AppendLine($"| **R_SSD** | **€{result.R_SSD:N0} / m²** |");
                _sb.AppendLine($"| **Rating** | **{result.GetRating()}** |");
            }
            else
            {
                _sb.AppendLine("| **R_SSD** | *Not available (floor area required)* |");
                _sb.AppendLine("| **Rating** | *N/A* |");
            }
            _sb.AppendLine($"| **Total Lifecycle Cost** | **€{result.TotalLifecycleCost:N0}** |");
            _sb.AppendLine();

            // 2. Executive Summary — Material + Carbon (no operational energy yet)
            _sb.AppendLine("## Executive Summary");
            _sb.AppendLine();
            _sb.AppendLine("### Embodied Carbon & Material Cost");
            _sb.AppendLine();
            _sb.AppendLine("| Metric | Value |");
            _sb.AppendLine("|--------|-------|");
            _sb.AppendLine($"| **Total Elements** | **{result.TotalElements:N0}** |");
            _sb.AppendLine($"| **Total Volume** | **{result.TotalVolume:F1} m³** |");
            _sb.AppendLine($"| **Total Carbon** | **{result.TotalCarbon:N0} kgCO₂e** |");
            _sb.AppendLine($"| **Carbon Tax Rate** | **€{result.CarbonTax:F2} / tCO₂e** |");
            _sb.AppendLine($"| **Material Cost** | **€{result.MaterialCost:N0}** |");
            _sb.AppendLine($"| **Carbon Cost** | **€{result.TotalCarbonCost:N0}** |");
            _sb.AppendLine($"| **Embodied Total (mat + carbon)** | **€{result.TotalCost:N0}** |");
            _sb.AppendLine();

            // 3. Operational Energy (only shown if available)
            if (hasOperational)
            {
                _sb.AppendLine("### Operational Energy");
                _sb.AppendLine();
                _sb.AppendLine("| Metric | Value |");
                _sb.AppendLine("|--------|-------|");
                _sb.AppendLine($"| **Total Operational Energy** | **{result.TotalOperationalEnergy:N0} kWh/year** |");
                _sb.AppendLine($"| **Heating Energy** | **{result.HeatingEnergy:N0} kWh/year** |");
                _sb.AppendLine($"| **Cooling Energy** | **{result.CoolingEnergy:N0} kWh/year** |");
                _sb.AppendLine($"| **DHW + Appliances** | **{result.DhwEnergy:N0} kWh/year** |");
                _sb.AppendLine($"| **Operational Cost (NPV)** | **€{result.TotalOperationalCost:N0}** |");
                _sb.AppendLine($"| **Heating Cost (NPV)** | **€{result.HeatingCost:N0}** |");
                _sb.AppendLine($"| **Cooling Cost (NPV)** | **€{result.CoolingCost:N0}** |");
                _sb.AppendLine($"| **DHW Cost (NPV)** | **€{result.DhwCost:N0}** |");
                _sb.AppendLine();
                if (hasArea)
                {
                    var eui = result.TotalOperationalEnergy / result.GrossFloorArea;
                    _sb.AppendLine($"> **Energy Use Intensity (EUI):** {eui:F1} kWh/m²·year");
                    _sb.AppendLine();
                }
            }

            // Lifecycle Cost Breakdown
            _sb.AppendLine("## Lifecycle Cost Breakdown");
            _sb.AppendLine();
            _sb.AppendLine("| Component | Cost (€) | Share |");
            _sb.AppendLine("|-----------|----------|-------|");
            // Shares divide by the lifecycle total, or by the embodied TotalCost when that total
            // is zero or below. Example: lifecycle 0, TotalCost 1000, material 600, carbon 400
            // gives 60.0% and 40.0%. If both totals are zero, every share is 0.
            var lifecycleTotalForShare = result.TotalLifecycleCost > 0 ? result.TotalLifecycleCost : result.TotalCost;
            var matShare = lifecycleTotalForShare > 0 ? result.MaterialCost / lifecycleTotalForShare * 100 : 0;
            var carbonShare = lifecycleTotalForShare > 0 ? result.TotalCarbonCost / lifecycleTotalForShare * 100 : 0;
            // Computed even when operational energy is absent; the operational insight further
            // down reuses this value.
            var opShare = lifecycleTotalForShare > 0 ? result.TotalOperationalCost / lifecycleTotalForShare * 100 : 0;
            _sb.AppendLine($"| Material Cost | €{result.MaterialCost:N0} | {matShare:F1}% |");
            _sb.AppendLine($"| Carbon Cost | €{result.TotalCarbonCost:N0} | {carbonShare:F1}% |");
            if (hasOperational)
                _sb.AppendLine($"| Operational Energy Cost (NPV) | €{result.TotalOperationalCost:N0} | {opShare:F1}% |");
            // Prints the divisor chosen above, so under the fallback this row shows the embodied
            // TotalCost. The 100% label is fixed text, not a sum of the shares.
            _sb.AppendLine($"| **Total Lifecycle Cost** | **€{lifecycleTotalForShare:N0}** | **100%** |");
            _sb.AppendLine();

            // Per-m² cost + R_SSD (gated on floor area)
            if (hasArea)
            {
                _sb.AppendLine("### Per m² Floor Area");
                _sb.AppendLine();
                _sb.AppendLine("| Metric | €/m² |");
                _sb.AppendLine("|--------|------|");
                // The per-m² figures come already computed on the result; this block only formats
                // them with no decimals.
                _sb.AppendLine($"| Material Cost/m² | €{result.MaterialCostPerM2:F0}/m² |");
                _sb.AppendLine($"| Carbon Cost/m² | €{result.CarbonCostPerM2:F0}/m² |");
                if (hasOperational)
                    _sb.AppendLine($"| Energy Cost/m² (NPV) | €{result.EnergyCostPerM2:F0}/m² |");
                _sb.AppendLine($"| **R_SSD (Lifecycle/m²)** | **€{result.R_SSD:F0}/m²** |");
                _sb.AppendLine();
            }

            // Per-m³ intensities
            _sb.AppendLine("### Per m³ Intensities");
            _sb.AppendLine();
            // Each intensity divides by TotalVolume only when it is positive and is 0 otherwise.
            // Example: TotalCost 50000 over 200 m³ gives €250.00/m³.
            var costPerVolume = result.TotalVolume > 0 ? result.TotalCost / result.TotalVolume : 0;
            var carbonPerVolume = result.TotalVolume > 0 ? result.TotalCarbon / result.TotalVolume : 0;
            var materialPerVolume = result.TotalVolume > 0 ? result.MaterialCost / result.TotalVolume : 0;
            _sb.AppendLine("| Intensity | Value |");
            _sb.AppendLine("|-----------|-------|");
            _sb.AppendLine($"| Cost per m³ | €{costPerVolume:F2}/m³ |");
            _sb.AppendLine($"| Carbon per m³ | {carbonPerVolume:F2} kgCO₂e/m³ |");
            _sb.AppendLine($"| Material Cost per m³ | €{materialPerVolume:F2}/m³ |");
            _sb.AppendLine();

            // Structural Efficiency section — shown only when capacity data is present.
            if (hasCapacity)
            {
                _sb.AppendLine("## Structural Efficiency");
                _sb.AppendLine();
                _sb.AppendLine("| Metric | Value |");
                _sb.AppendLine("|--------|-------|");
                _sb.AppendLine($"| Average Capacity Ratio | {result.AverageCapacityRatio.Value:P1} |");
                _sb.AppendLine($"| Structural Efficiency Penalty | €{result.StructuralEfficiencyPenalty:N0} ({result.StructuralEfficiencyPenaltyPercent:F1}% of material cost) |");
                _sb.AppendLine();
                _sb.AppendLine("> *Capacity ratio 1.0 = element at full design capacity. Values < 0.5 indicate oversizing.*");
                _sb.AppendLine();
            }

            // Category Breakdown (extended with operational energy + capacity columns)
            _sb.AppendLine("## Category Breakdown");
            _sb.AppendLine();

            // These column flags come from the category rows, not from the result totals used by
            // the section flags, so the two can disagree. Operational columns appear only if at
            // least one category has energy above zero.
            var showOperational = result.CategoryBreakdown.Any(c => c.OperationalEnergy > 0);
            var showCapacity = result.CategoryBreakdown.Any(c => c.AverageCapacityRatio.HasValue);

            // Header and divider are extended in step with the cells each row appends below, so
            // every optional column pair keeps the Markdown table's column count the same.
            var header = "| Category | Elements | Volume (m³) | Carbon (kgCO₂e) | Material Cost (€) | Carbon Cost (€) |";
            var divider = "|----------|----------|-------------|-----------------|-------------------|-----------------|";
            if (showOperational)
            {
                header += " Op. Energy (kWh/yr) | Op. Energy Cost (€) |";
                divider += "---------------------|---------------------|";
            }
            if (showCapacity)
            {
                header += " Avg Cap. Ratio | STR Elements |";
                divider += "----------------|--------------|";
            }
            _sb.AppendLine(header);
            _sb.AppendLine(divider);

            // Rows run from the highest to the lowest embodied TotalCost, the same order as the
            // top-cost list below.
            foreach (var cat in result.CategoryBreakdown.OrderByDescending(c => c.TotalCost))
            {
                var row = $"| {cat.Category} | {cat.ElementCount} | {cat.TotalVolume:F1} | {cat.TotalCarbon:N0} | €{cat.MaterialCost:N0} | €{cat.TotalCarbonCost:N0} |";
                if (showOperational)
                    row += $" {cat.OperationalEnergy:N0} | €{cat.OperationalEnergyCost:N0} |";
                if (showCapacity)
                {
                    // A category without a capacity ratio shows "-" in this column while the
                    // column stays in place.
                    var ratio = cat.AverageCapacityRatio.HasValue ? cat.AverageCapacityRatio.Value.ToString("P1") : "-";
                    row += $" {ratio} | {cat.StructuralElementsAnalyzed} |";
                }
                _sb.AppendLine(row);
            }
            _sb.AppendLine();

            // Detailed Statistics
            _sb.AppendLine("## Detailed Statistics");
            _sb.AppendLine();
            _sb.AppendLine("### Top Cost Categories");
            _sb.AppendLine();
            // Materialised because the Key Insights section reuses it. Take(3) yields fewer
            // entries when there are fewer categories, and none when the list is empty.
            var topCost = result.CategoryBreakdown.OrderByDescending(c => c.TotalCost).Take(3).ToList();
            for (var i = 0; i < topCost.Count; i++)
            {
                var cat = topCost[i];
                // Shares here are measured against the embodied TotalCost, not the lifecycle total
                // used in the breakdown table.
                var pct = result.TotalCost > 0 ? cat.TotalCost / result.TotalCost * 100 : 0;
                _sb.AppendLine($"{i + 1}. **{cat.Category}**: €{cat.TotalCost:N0} ({pct:F1}% of embodied total)");
            }
            _sb.AppendLine();

            _sb.AppendLine("### Top Carbon Categories");
            _sb.AppendLine();
            var topCarbon = result.CategoryBreakdown.OrderByDescending(c => c.TotalCarbon).Take(3).ToList();
            for (var i = 0; i < topCarbon.Count; i++)
            {
                var cat = topCarbon[i];
                var pct = result.TotalCarbon > 0 ? cat.TotalCarbon / result.TotalCarbon * 100 : 0;
                _sb.AppendLine($"{i + 1}. **{cat.Category}**: {cat.TotalCarbon:N0} kgCO₂e ({pct:F1}%)");
            }
            _sb.AppendLine();

            if (showOperational)
            {
                _sb.AppendLine("### Top Operational Energy Categories");
                _sb.AppendLine();
                var topOp = result.CategoryBreakdown.OrderByDescending(c => c.OperationalEnergy).Take(3).ToList();
                for (var i = 0; i < topOp.Count; i++)
                {
                    var cat = topOp[i];
                    // Percentages divide by the result's total energy, while the rows come from
                    // categories. The category shares therefore need not add up to 100.
                    var pct = result.TotalOperationalEnergy > 0 ? cat.OperationalEnergy / result.TotalOperationalEnergy * 100 : 0;
                    _sb.AppendLine($"{i + 1}. **{cat.Category}**: {cat.OperationalEnergy:N0} kWh/year ({pct:F1}%)");
                }
                _sb.AppendLine();
            }

            // Per-element efficiency
            _sb.AppendLine("### Cost Efficiency per Element");
            _sb.AppendLine();
            _sb.AppendLine("| Category | Cost/Element | Carbon/Element | Material Cost/Element |");
            _sb.AppendLine($"|----------|-------------|----------------|-----------------------|");
            // Math.Max(1, count) lets a zero-element category sort by its full cost instead of
            // dividing by zero. The row itself prints 0 for such a category, through the checks
            // below.
            foreach (var cat in result.CategoryBreakdown.OrderByDescending(c => c.TotalCost / Math.Max(1, c.ElementCount)))
            {
                var costPer = cat.ElementCount > 0 ? cat.TotalCost / cat.ElementCount : 0;
                var carbonPer = cat.ElementCount > 0 ? cat.TotalCarbon / cat.ElementCount : 0;
                var materialPer = cat.ElementCount > 0 ? cat.MaterialCost / cat.ElementCount : 0;
                _sb.AppendLine($"| {cat.Category} | €{costPer:F0} | {carbonPer:F0} kgCO₂e | €{materialPer:F0} |");
            }
            _sb.AppendLine();

            // Key Insights
            _sb.AppendLine("## Key Insights");
            _sb.AppendLine();

            // Averages are taken over all elements, not per category, and fall back to 0 when the
            // element count is zero.
            var avgCostPerElement = result.TotalElements > 0 ? result.TotalCost / result.TotalElements : 0;
            var avgCarbonPerElement = result.TotalElements > 0 ? result.TotalCarbon / result.TotalElements : 0;
            var avgMaterialPerElement = result.TotalElements > 0 ? result.MaterialCost / result.TotalElements : 0;

            _sb.AppendLine($"- **Average embodied cost per element:** €{avgCostPerElement:F0}");
            _sb.AppendLine($"- **Average carbon per element:** {avgCarbonPerElement:F0} kgCO₂e");
            _sb.AppendLine($"- **Average material cost per element:** €{avgMaterialPerElement:F0}");
            _sb.AppendLine($"- **Total categories analyzed:** {result.CategoryBreakdown.Count}");

            // The Any check keeps First from throwing when there are no categories.
            if (topCost.Any())
            {
                var topCostCat = topCost.First();
                var topCostShare = result.TotalCost > 0 ? topCostCat.TotalCost / result.TotalCost * 100 : 0;
                _sb.AppendLine($"- **Highest embodied cost category:** {topCostCat.Category} ({topCostShare:F1}% of embodied total)");
            }
            if (topCarbon.Any())
            {
                var topCarbonCat = topCarbon.First();
                var topCarbonShare = result.TotalCarbon > 0 ? topCarbonCat.TotalCarbon / result.TotalCarbon * 100 : 0;
                _sb.AppendLine($"- **Highest carbon category:** {topCarbonCat.Category} ({topCarbonShare:F1}% of total carbon)");
            }
            if (hasOperational)
            {
                _sb.AppendLine($"- **Operational energy share of lifecycle cost:** {opShare:F1}%");
                if (result.TotalOperationalEnergy > 0)
                {
                    // DHW energy is left out, so heating and cooling need not sum to 100. Example:
                    // total 10000, heating 6000, cooling 1500 gives 60.0% heating and 15.0%
                    // cooling.
                    var heatingShare = result.HeatingEnergy / result.TotalOperationalEnergy * 100;
                    var coolingShare = result.CoolingEnergy / result.TotalOperationalEnergy * 100;
                    _sb.AppendLine($"- **Heating / Cooling split:** {heatingShare:F1}% heating · {coolingShare:F1}% cooling");
                }
                // Benchmark guidance is nested under the operational flag, so a project with area
                // but no operational energy gets no rating line here.
                if (hasArea && result.R_SSD > 0)
                {
                    _sb.AppendLine($"- **R_SSD rating:** {result.GetRating()} (€{result.R_SSD:N0}/m²)");
                    string recommendation;
                    // The bands are checked upward with strict less-than tests, so a value on a
                    // boundary falls into the next band. Example: R_SSD 1600 gets the "Average"
                    // text, not "Good". The rating letter comes separately from GetRating.
                    if (result.R_SSD < 800) recommendation = "Excellent lifecycle performance: design is highly optimised.";
                    else if (result.R_SSD < 1200) recommendation = "Very good performance: minor energy or material optimisations possible.";
                    else if (result.R_SSD < 1600) recommendation = "Good: consider improving insulation or switching to lower-carbon materials.";
                    else if (result.R_SSD < 2200) recommendation = "Average: significant room for improvement in both energy and material choices.";
                    else if (result.R_SSD < 3000) recommendation = "Below average: review envelope performance, HVAC efficiency, and material sourcing.";
                    else recommendation = "Poor lifecycle performance: full redesign of envelope and/or structure recommended.";
                    _sb.AppendLine("- **Benchmark guidance:** " + recommendation);
                }
            }
            // The penalty line needs both a stated capacity ratio and a positive percentage, so a
            // zero penalty adds no line.
            if (hasCapacity && result.StructuralEfficiencyPenaltyPercent > 0)
            {
                _sb.AppendLine($"- **Structural over-sizing penalty:** €{result.StructuralEfficiencyPenalty:N0} ({result.StructuralEfficiencyPenaltyPercent:F1}% uplift on material cost)");
            }
            _sb.AppendLine();

            _sb.AppendLine("---");
            _sb.AppendLine();
            // DateTime.Now is local machine time, so the footer reflects when and where the report
            // was rendered.
            _sb.AppendLine($"*Generated by BrasaVan Full-Lifecycle Calculator on {DateTime.Now:yyyy-MM-dd HH:mm}*");
            _sb.AppendLine();

            return _sb.ToString();
        }

        /// <summary>
        /// Generates the report again from the result, which also overwrites the shared buffer.
        /// File.WriteAllText creates the file or replaces an existing one at outputPath.
        /// </summary>
        public void SaveReport(SSDResult result, string projectName, string outputPath)
        {
            // Clean is applied only on this path, so the saved text can differ from what
            // GenerateReport returns. Encoding.UTF8 makes the written file start with a byte-order
            // mark.
            var text = ExportTextGuard.Clean(GenerateReport(result, projectName));
            System.IO.File.WriteAllText(outputPath, text, Encoding.UTF8);
        }
    }
}
