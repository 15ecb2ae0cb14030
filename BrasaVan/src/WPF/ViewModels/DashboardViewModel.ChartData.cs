/*
 * Rebuilds every dashboard chart collection from one analysis result. It takes per-category
 * figures from the unified sustainability breakdown when that exists, or otherwise converts the
 * result's own category list. Cost, carbon and energy rows are walked in the order of the result's
 * categories. Carbon is then regrouped by material, cost is regrouped by material class from the
 * loaded elements, and elements are counted into capacity grades. Bar lengths are scaled against
 * the largest row of each chart, while percentage labels are shares of a total. After that it
 * raises change notifications for the bound properties and rebuilds the pie chart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        private void UpdateChartData(SSDResult result)
        {
            // Logs whether a result arrived and how many unified categories are available, before
            // anything is cleared.
            DortaRex.Instance.Info($"[UpdateChartData] result={(result != null ? "non-null" : "NULL")}, unified.Sustainability.CategoryBreakdown={(_currentUnified?.Sustainability?.CategoryBreakdown != null ? _currentUnified.Sustainability.CategoryBreakdown.Count.ToString() : "null")}");
            _logger.LogStep("Building chart data");
            // Every collection is emptied first. If the method returns early below, the charts are
            // therefore left blank rather than showing the previous run.
            CostChartData.Clear();
            CarbonChartData.Clear();
            CarbonByMaterialChartData.Clear();
            MaterialByMaterialChartData.Clear();
            CarbonCategoryLegendItems.Clear();
            MaterialCategoryLegendItems.Clear();
            EnergyChartData.Clear();
            CapacityUtilizationChartData.Clear();
            MaterialLegendItems.Clear();

            // The unified breakdown wins when present; otherwise each result category is mapped to
            // the same DTO shape, keyed by category name. A null MaterialCarbonBreakdown becomes
            // an empty dictionary so later segment building never sees null. ToDictionary throws
            // if two result categories share a name.
            Dictionary<string, CategoryBreakdownDto>? categorySource =
                _currentUnified?.Sustainability?.CategoryBreakdown
                ?? result?.CategoryBreakdown?.ToDictionary(
                    c => c.Category,
                    c => new CategoryBreakdownDto
                    {
                        MaterialCostEur = c.MaterialCost,
                        CarbonKgCo2eq = c.TotalCarbon,
                        CarbonCostEur = c.TotalCarbonCost,
                        EnergyCostEur = c.OperationalEnergyCost,
                        OperationalEnergyKwhYr = c.OperationalEnergy,
                        MaterialCarbonBreakdown = c.MaterialCarbonBreakdown ?? new()
                    });

            // With neither source available there is nothing to chart. The early return also skips
            // all change notifications and UpdatePieChart.
            if (categorySource == null)
                return;

            // The series builder receives the chosen category dictionary before any of the rows
            // below are built.
            BuildMetricSeries(categorySource);

            // Cost rows follow result.CategoryBreakdown, so a null result gives no cost rows even
            // when unified data exists. A category missing from the source dictionary gets cost 0
            // instead of being dropped.
            var categoryCosts = (result?.CategoryBreakdown ?? Enumerable.Empty<CategoryBreakdown>())
                                    .Select(c => new
                                    {
                                        Item = c,
                                        Cost = categorySource.TryGetValue(c.Category, out var dto) ? dto.MaterialCostEur : 0d
                                    })
                                    .ToList();
            // costTotal is the denominator of each cost row's share label. carbonTotal and
            // totalEnergyKwhYr sum every source category, including ones the result does not list.
            double costTotal = categoryCosts.Sum(c => (double)c.Cost);
            double carbonTotal = categorySource.Values.Sum(c => c.CarbonKgCo2eq);
            double totalEnergyKwhYr = categorySource.Values.Sum(c => c.OperationalEnergyKwhYr);
            // This uses the same filter as the material-class groups built later (non-empty class,
            // positive cost), so those rows' shares add up to 100%. With no elements loaded it
            // falls back to 1.
            double sourceCost = _currentElements?
                .Where(e => !string.IsNullOrEmpty(e.MaterialClass) && e.TotalCost > 0)
                .Sum(e => e.TotalCost) ?? 1;

            // Bar length is relative to the largest row, not the total. For costs 200 and 50,
            // Percentage is 100 and 25, while FormattedPercentage is 80.0% and 20.0%. An empty
            // list yields 1.
            MaxCostValue = categoryCosts.Any()
                ? categoryCosts.Max(c => (double)c.Cost)
                : 1;
            // The carbon and energy maxima cover all source categories. Energy bars shown only for
            // wall and floor categories are therefore still scaled against any larger category.
            MaxCarbonValue = categorySource.Values.Any() ? categorySource.Values.Max(c => c.CarbonKgCo2eq) : 1;
            MaxEnergyValue = categorySource.Values.Any() ? categorySource.Values.Max(c => c.OperationalEnergyKwhYr) : 1;

            foreach (var item in categoryCosts)
            {
                var category = item.Item;
                var materials = new List<MaterialSegmentItem>();
                // Material segments are built only when elements are loaded and the row cost is
                // positive; otherwise the row keeps an empty segment list.
                if (_currentElements != null && (double)item.Cost > 0)
                {
                    var cat = _currentElements.Where(e => e.Category == category.Category).ToList();
                    if (cat.Any())
                    {
                        // Elements of the category are grouped by normalised material name and
                        // their costs summed, largest first. The row's Value still comes from the
                        // category source, not from this sum.
                        materials = cat
                            .GroupBy(e => NormalizeMaterialName(e.MaterialClass))
                            .Select(g => new MaterialSegmentItem
                            {
                                Material = g.Key,
                                Value = g.Sum(e => e.TotalCost)
                            })
                            .OrderByDescending(s => s.Value)
                            .ToList();
                    }
                }

                // BuildSegmentedBrush receives the row total, so the segments are sized against
                // item.Cost.
                CostChartData.Add(new CategoryChartItem
                {
                    Category = category.Category,
                    Value = item.Cost,
                    FormattedValue = FormatCurrency(item.Cost, "N0"),
                    FormattedPercentage = costTotal > 0 ? $"{(double)item.Cost / costTotal:P1}" : "0%",
                    Percentage = MaxCostValue > 0 ? (double)item.Cost / MaxCostValue * 100 : 0,
                    MaterialSegments = materials,
                    ColorBrush = BuildSegmentedBrush(materials, item.Cost)
                });
            }

            // The legend total includes zero-cost rows, but only rows with positive cost get a
            // legend entry.
            double costLegendTotal = CostChartData.Sum(c => c.Value);
            foreach (var item in CostChartData.Where(c => c.Value > 0))
            {
                MaterialCategoryLegendItems.Add(new MaterialSegmentItem
                {
                    Material = item.Category,
                    ColorHex = GetCategoryColor(item.Category, false),
                    Value = item.Value,
                    RowTotalValue = costLegendTotal
                });
            }

            // Maps material → (category → carbon). It is filled while the carbon rows are built
            // and later pivoted into the carbon-by-material chart.
            var carbonLegendPerMaterial = new Dictionary<string, Dictionary<string, double>>();
            // Tracks which materials already have a legend entry, ignoring case, so each material
            // appears once in MaterialLegendItems.
            var carbonMaterialsSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var category in result?.CategoryBreakdown ?? Enumerable.Empty<CategoryBreakdown>())
            {
                // Categories with no entry in the source dictionary produce no carbon row and add
                // nothing to the material pivot.
                if (!categorySource.TryGetValue(category.Category, out var hybridDto))
                    continue;
                var materials = BuildMaterialSegments(hybridDto.MaterialCarbonBreakdown, hybridDto.CarbonKgCo2eq);
                foreach (var m in materials)
                {
                    // Each segment is recoloured by material and labelled with its share of the
                    // category's carbon. For example, 300 out of 1200 kgCO₂e gives "(25%)".
                    m.ColorHex = GetMaterialColor(m.Material, true);
                    m.RowTotalValue = hybridDto.CarbonKgCo2eq;
                    m.PercentageLabel = hybridDto.CarbonKgCo2eq > 0 ? $"({m.Value / hybridDto.CarbonKgCo2eq:P0})" : "(0%)";
                }
                CarbonChartData.Add(new CategoryChartItem
                {
                    Category = category.Category,
                    Value = hybridDto.CarbonKgCo2eq,
                    FormattedValue = $"{hybridDto.CarbonKgCo2eq:N0} kgCO₂e",
                    FormattedPercentage = carbonTotal > 0 ? $"{hybridDto.CarbonKgCo2eq / carbonTotal:P1}" : "0%",
                    Percentage = MaxCarbonValue > 0 ? hybridDto.CarbonKgCo2eq / MaxCarbonValue * 100 : 0,
                    MaterialSegments = materials,
                    ColorBrush = BuildSegmentedBrush(materials, hybridDto.CarbonKgCo2eq)
                });

                foreach (var m in materials)
                {
                    if (!carbonLegendPerMaterial.ContainsKey(m.Material))
                        carbonLegendPerMaterial[m.Material] = new Dictionary<string, double>();
                    // Plain assignment, so a material listed twice within one category keeps only
                    // its last value.
                    carbonLegendPerMaterial[m.Material][category.Category] = m.Value;
                    // The legend keeps the colour of the first category in which the material
                    // appears.
                    if (carbonMaterialsSeen.Add(m.Material))
                        MaterialLegendItems.Add(new MaterialSegmentItem { Material = m.Material, ColorHex = m.ColorHex, RowTotalValue = 1 });
                }

                // Energy rows need the operational-energy toggle, a positive yearly figure, and a
                // category name containing "wall" or "floor" in any case.
                if (IncludeOperationalEnergy && hybridDto.OperationalEnergyKwhYr > 0)
                {
                    var isEnergyWallFloor = category.Category.ToLower().Contains("wall") ||
                                           category.Category.ToLower().Contains("floor");
                    if (isEnergyWallFloor)
                    {
                        EnergyChartData.Add(new CategoryChartItem
                        {
                            Category = category.Category,
                            Value = hybridDto.OperationalEnergyKwhYr,
                            FormattedValue = $"{hybridDto.OperationalEnergyKwhYr:N0} kWh/yr",
                            Percentage = MaxEnergyValue > 0 ? hybridDto.OperationalEnergyKwhYr / MaxEnergyValue * 100 : 0
                        });
                    }
                }
            }

            // ── Carbon By Material chart data ────────────────────────────
            MaxCarbonByMaterialValue = carbonLegendPerMaterial.Any()
                ? carbonLegendPerMaterial.Values.Max(d => d.Values.Sum())
                : 1;

            // Materials are listed by total carbon across categories, largest first. Inside each
            // row, the segments are the categories that contributed, sorted descending and
            // labelled with their share of that material's total.
            foreach (var mat in carbonLegendPerMaterial.OrderByDescending(x => x.Value.Values.Sum()))
            {
                var matTotal = mat.Value.Values.Sum();
                var segs = mat.Value
                    .OrderByDescending(c => c.Value)
                    .Select(c => new MaterialSegmentItem
                    {
                        Material = c.Key,
                        Value = c.Value,
                        RowTotalValue = matTotal,
                        ColorHex = GetCategoryColor(c.Key, true),
                        PercentageLabel = matTotal > 0 ? $"({c.Value / matTotal:P0})" : "(0%)"
                    })
                    .ToList();

                // The share label divides by carbonTotal, the sum over all source categories. Bar
                // length uses the largest material total.
                CarbonByMaterialChartData.Add(new CategoryChartItem
                {
                    Category = mat.Key,
                    Value = matTotal,
                    FormattedValue = $"{matTotal:N0} kgCO₂e",
                    FormattedPercentage = carbonTotal > 0 ? $"{matTotal / carbonTotal:P1}" : "0%",
                    Percentage = MaxCarbonByMaterialValue > 0 ? matTotal / MaxCarbonByMaterialValue * 100 : 0,
                    MaterialSegments = segs,
                    ColorHex = GetMaterialColor(mat.Key, true),
                    ColorBrush = BuildSegmentedBrush(segs, matTotal)
                });
            }

            // This maximum is announced here, right after its chart is built, rather than with the
            // final batch of notifications.
            OnPropertyChanged(nameof(MaxCarbonByMaterialValue));

            // ── Carbon Category legend ──────────────────────────────────
            double carbonCategoryLegendTotal = CarbonChartData.Sum(c => c.Value);
            // Category names are deduplicated ignoring case. The legend total still sums every
            // carbon row, including any skipped duplicates.
            var seenCarbonCats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in CarbonChartData)
            {
                if (!seenCarbonCats.Add(item.Category)) continue;
                CarbonCategoryLegendItems.Add(new MaterialSegmentItem
                {
                    Material    = item.Category,
                    ColorHex    = GetCategoryColor(item.Category, true),
                    Value       = item.Value,
                    RowTotalValue = carbonCategoryLegendTotal
                });
            }

            // ── Material By Material chart data (cost per material class) ──
            if (_currentElements != null && _currentElements.Count > 0)
            {
                // Grouping uses the raw MaterialClass string, not the normalised name used for
                // cost segments above. Groups are ordered by summed cost, largest first.
                var matGroups = _currentElements
                    .Where(e => !string.IsNullOrEmpty(e.MaterialClass) && e.TotalCost > 0)
                    .GroupBy(e => e.MaterialClass)
                    .OrderByDescending(g => g.Sum(e => e.TotalCost))
                    .ToList();

                // The largest group total scales the bars; with no qualifying elements it stays 1.
                MaxMaterialByMaterialValue = matGroups.Any()
                    ? matGroups.Max(g => g.Sum(e => e.TotalCost))
                    : 1;

                foreach (var group in matGroups)
                {
                    // Each material row is split by element category. Elements without a category
                    // are pooled under "Other", and each segment's label is its share of the row
                    // total.
                    double total = group.Sum(e => e.TotalCost);
                    var breakdown = group
                        .GroupBy(e => string.IsNullOrEmpty(e.Category) ? "Other" : e.Category)
                        .Select(cg => new MaterialSegmentItem
                        {
                            Material = cg.Key,
                            Value = cg.Sum(e => e.TotalCost),
                            RowTotalValue = total,
                            ColorHex = GetCategoryColor(cg.Key, false),
                            PercentageLabel = total > 0 ? $"({cg.Sum(e => e.TotalCost) / total:P0})" : "(0%)"
                        })
                        .OrderByDescending(s => s.Value)
                        .ToList();

                    // The share label uses sourceCost. Because it uses the same filter as these
                    // groups, the row labels together come to 100%.
                    MaterialByMaterialChartData.Add(new CategoryChartItem
                    {
                        Category = group.Key,
                        Value = total,
                        FormattedValue = FormatCurrency(total, "N0"),
                        FormattedPercentage = sourceCost > 0 ? $"{total / sourceCost:P1}" : "0%",
                        Percentage = MaxMaterialByMaterialValue > 0 ? total / MaxMaterialByMaterialValue * 100 : 0,
                        MaterialSegments = breakdown,
                        ColorHex = GetMaterialColor(group.Key, false),
                        ColorBrush = BuildSegmentedBrush(breakdown, total)
                    });
                }

                // Raised only when elements exist; otherwise the previous maximum stays in place.
                OnPropertyChanged(nameof(MaxMaterialByMaterialValue));
            }

            // ── Capacity utilization chart data ──
            if (_currentElements != null && _currentElements.Any(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value > 0))
            {
                var utilItems = new List<CapacityUtilizationItem>();
                // These settings, copied from the view model, are passed to RebuildSafetyCheckRows
                // at the end of this block.
                var cfg = new StructuralEfficiencyConfig
                {
                    Enabled = StructuralEfficiencyEnabled,
                    OptimalCapacityRatioMin = OptimalCapacityRatioMin,
                    OptimalCapacityRatio = OptimalCapacityRatio
                };

                // All three grades start at zero so each gets a distribution row even when no
                // element falls into it.
                var gradeCounts = new Dictionary<CapacityUtilizationGrade, int>
                {
                    { CapacityUtilizationGrade.Underutilised, 0 },
                    { CapacityUtilizationGrade.Optimal, 0 },
                    { CapacityUtilizationGrade.Overstressed, 0 }
                };

                // Only positive capacity ratios are counted. BandIndex turns a ratio into a
                // position in ZoneGrades, and the grade at that position is incremented.
                foreach (var e in _currentElements.Where(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value > 0))
                {
                    var grade = ZoneGrades[CapacityColorScale.BandIndex(e.CapacityRatio!.Value)];
                    gradeCounts[grade]++;
                }

                // Rows follow the order of ZoneGrades. Percentage is each grade's share of all
                // counted elements; for counts 3, 5 and 2 that is 30, 50 and 20. The sum is at
                // least 1 here because the block requires one positive ratio.
                foreach (var g in ZoneGrades)
                {
                    var count = gradeCounts[g];
                    CapacityUtilizationChartData.Add(new CapacityUtilizationItem
                    {
                        Grade      = g.ToString(),
                        Count      = count,
                        Percentage = gradeCounts.Values.Sum(x => x) > 0
                                       ? count * 100.0 / gradeCounts.Values.Sum(x => x)
                                       : 0,
                        Description = GetGradeDescription(g),
                        ColorHex   = GetGradeColor(g)
                    });
                }

                // Ratios from 0 to 50 inclusive feed the maximum; larger values are left out.
                // MaxCapacityRatio becomes null when none qualify.
                var normalCrs = _currentElements
                    .Where(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value >= 0 && e.CapacityRatio.Value <= 50)
                    .Select(e => e.CapacityRatio!.Value)
                    .ToList();
                MaxCapacityRatio = normalCrs.Any() ? normalCrs.Max() : null;

                // Safety-check rows are rebuilt only when at least one element has a positive
                // ratio.
                RebuildSafetyCheckRows(cfg);
            }

            // Unlike the other collections, this one is cleared here rather than at the top. It is
            // filled again whenever elements are loaded.
            StructuralCategoryChartData.Clear();
            if (_currentElements != null)
            {
                // Only ratios above 0 and up to 50 are averaged, so values above 50 do not inflate
                // a category's mean.
                var normalElements = _currentElements
                    .Where(e => e.CapacityRatio.HasValue && e.CapacityRatio.Value > 0 && e.CapacityRatio.Value <= 50)
                    .ToList();

                // Categories are ranked by average capacity ratio, highest first; empty category
                // names fall under "Other".
                var categoryCrs = normalElements
                    .GroupBy(e => string.IsNullOrEmpty(e.Category) ? "Other" : e.Category)
                    .Select(g => new { Category = g.Key, AvgCr = g.Average(e => e.CapacityRatio!.Value), Count = g.Count() })
                    .OrderByDescending(x => x.AvgCr)
                    .ToList();

                // The 0.01 floor keeps the division below away from zero. Averages of 1.2 and 0.6
                // give bars of 100 and 50.
                MaxStructuralCrValue = categoryCrs.Any()
                    ? Math.Max(categoryCrs.Max(x => x.AvgCr), 0.01)
                    : 1.0;

                var cfg = new StructuralEfficiencyConfig
                {
                    Enabled = StructuralEfficiencyEnabled,
                    OptimalCapacityRatioMin = OptimalCapacityRatioMin,
                    OptimalCapacityRatio = OptimalCapacityRatio
                };

                foreach (var cat in categoryCrs)
                {
                    // Every structural bar gets the same fixed colour. The label shows the average
                    // to two decimals and the element count.
                    StructuralCategoryChartData.Add(new CategoryChartItem
                    {
                        Category = cat.Category,
                        Value = cat.AvgCr,
                        FormattedValue = $"avg. CR {cat.AvgCr:F2} ({cat.Count} elements)",
                        Percentage = cat.AvgCr / MaxStructuralCrValue * 100,
                        ColorHex = "#7C3AED"
                    });
                }
            }

            // Records the final row counts so a run can be checked against what the charts
            // display.
            DortaRex.Instance.Info($"[UpdateChartData] Charts built - CostRows={CostChartData.Count}, CarbonRows={CarbonChartData.Count}, EnergyRows={EnergyChartData.Count}, CapacityRows={CapacityUtilizationChartData.Count}");
            _logger.LogInfo($"Chart data - Cost={CostChartData.Count} rows, Carbon={CarbonChartData.Count} rows, Energy={EnergyChartData.Count} rows");
            // The collections are announced as whole properties after all rows are in place. The
            // dependent capacity and safety properties follow, presumably computed from the grade
            // data and rows built above.
            OnPropertyChanged(nameof(CostChartData));
            OnPropertyChanged(nameof(CarbonChartData));
            OnPropertyChanged(nameof(EnergyChartData));
            OnPropertyChanged(nameof(StructuralCategoryChartData));
            OnPropertyChanged(nameof(MaxStructuralCrValue));
            OnPropertyChanged(nameof(CapacityUtilizationChartData));
            OnPropertyChanged(nameof(MaxCostValue));
            OnPropertyChanged(nameof(MaxCarbonValue));
            OnPropertyChanged(nameof(MaxEnergyValue));
            OnPropertyChanged(nameof(HasCapacityData));
            OnPropertyChanged(nameof(ShowCapacityUtilizationLegend));
            OnPropertyChanged(nameof(ShowStructuralEfficiencyDistribution));
            OnPropertyChanged(nameof(ShowDistributionCard));
            OnPropertyChanged(nameof(EfficiencyAnalyticsSummary));
            OnPropertyChanged(nameof(OverstressedCount));
            OnPropertyChanged(nameof(HasOverstressedElements));
            OnPropertyChanged(nameof(HasCriticalElements));
            OnPropertyChanged(nameof(HasSafetyCheckRows));
            OnPropertyChanged(nameof(SafetyCheckRows));
            OnPropertyChanged(nameof(SafetyCheckRowsView));
            OnPropertyChanged(nameof(UnderutilizedZoneCount));
            OnPropertyChanged(nameof(OptimalZoneElementCount));
            OnPropertyChanged(nameof(OverstressedZoneElementCount));
            OnPropertyChanged(nameof(TotalCapacityCount));
            OnPropertyChanged(nameof(UnderutilizedZonePct));
            OnPropertyChanged(nameof(OptimalZonePct));
            OnPropertyChanged(nameof(OverstressedZonePct));
            OnPropertyChanged(nameof(UnderutilizedBarWidth));
            OnPropertyChanged(nameof(UnderutilizedEmptyWidth));
            OnPropertyChanged(nameof(OptimalBarWidth));
            OnPropertyChanged(nameof(OptimalEmptyWidth));
            OnPropertyChanged(nameof(OverstressedBarWidth));
            OnPropertyChanged(nameof(OverstressedEmptyWidth));
            OnPropertyChanged(nameof(UnderutilizedCountText));
            OnPropertyChanged(nameof(OptimalCountText));
            OnPropertyChanged(nameof(OverstressedCountText));
            OnPropertyChanged(nameof(TotalAnalyzedText));
            OnPropertyChanged(nameof(TotalAnalyzedToolTip));

            // The pie chart is rebuilt last, after every other chart and notification; the early
            // return skips it.
            UpdatePieChart(result);
        }
    }
}
