/*
 * Refreshes every dashboard figure after a calculation by merging two sources: the unified result
 * held in _currentUnified, whose sustainability section is read first, and the SSDResult argument
 * as fallback, with zero as the last resort. UpdateDashboardAsync sets the headline metrics, then
 * composes TotalCost from the enabled toggles and rebuilds the CategoryBreakdown rows. It then
 * attaches elements from _currentElements to those rows, derives carbon shares and data-quality
 * tiers, and finally calls RebuildCarbonHotspots and RefreshFilteredBreakdown. The per-category
 * steps run in this order because shares, tiers and the top hotspot all read the freshly rebuilt
 * rows.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using WPF = System.Windows;
using Microsoft.Win32;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.WPF.Services;
using CategoryRowDto = BrasaVan.Sustainability.Contracts.Api.V1.CategoryBreakdownDto;
using CategoryBreakdownModel = BrasaVan.Sustainability.Contracts.Domain.CategoryBreakdown;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for the main Dashboard view.
    /// Shows sustainability analysis for structural elements.
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        private async Task UpdateDashboardAsync(SSDResult result)
        {
            // Get the current unified result
            var unified = _currentUnified;
            // Both locals become null when any link in the chain is null, so every later lookup
            // falls through to the SSDResult value.
            var sus = unified?.Sustainability;
            var summary = sus?.Summary;

            // Records which of the three sources were present, which explains later zeros when a
            // source was null.
            DalmeZa.DortaRex.Instance.Info(
                $"[UpdateDashboardAsync] result={(result != null ? "non-null" : "NULL")}, sus={(sus != null ? "non-null" : "NULL")}, summary={(summary != null ? "non-null" : "NULL")}");

            _logger.LogStep("Updating dashboard UI values");
            _logger.LogInfo($"Data sources: unified.Sustainability={(sus != null ? "OK" : "NULL")}, SSDResult={(result != null ? "OK" : "NULL")}, summary={(summary != null ? "OK" : "NULL")}");

            // Update UI properties from sustainability section (V1) with SSDResult fallback
            RssdScore = sus?.RSsdEurPerM2 ?? result?.R_SSD ?? 0;
            // The rating must be computed after RssdScore is resolved, since it reads the final
            // value. For example, a null sustainability section and an R_SSD of 42 give a score of
            // 42.
            RssdRating = ComputeRating(RssdScore);
            GrossFloorArea = sus?.GrossFloorAreaM2 ?? result?.GrossFloorArea ?? 0;

            // Volume has no sustainability-section source and comes only from the SSDResult.
            TotalVolume = result?.TotalVolume ?? 0;
            TotalCarbon = summary?.TotalCarbonKgCo2eq ?? result?.TotalCarbon ?? 0;
            MaterialCost = summary?.TotalMaterialCostEur ?? result?.MaterialCost ?? 0;
            CarbonCost = summary?.TotalCarbonCostEur ?? result?.TotalCarbonCost ?? 0;
            // The order here is reversed: the SSDResult count wins, and the unified element list
            // is only the fallback.
            ElementCount = result?.TotalElements ?? unified?.Elements?.Count ?? 0;

            // Normalized metrics
            MaterialCostPerM2 = result?.MaterialCostPerM2 ?? 0;
            // These per-m² values come only from the SSDResult and read as 0 when it is null.
            CarbonCostPerM2 = result?.CarbonCostPerM2 ?? 0;
            EnergyCostPerM2 = result?.EnergyCostPerM2 ?? 0;
            StructuralEfficiencyPenalty = sus?.StructuralEfficiencyPenaltyEur ?? result?.StructuralEfficiencyPenalty ?? 0;
            StructuralEfficiencyPenaltyPercent = sus?.StructuralEfficiencyPenaltyPercent ?? result?.StructuralEfficiencyPenaltyPercent ?? 0;

            // Right-sizing (sustainability section first, SSDResult fallback)
            ApplyRightSizing(sus?.RightSizing ?? result?.RightSizing, unified?.Elements);

            var structuralAvgRatio = unified?.Structural?.AverageMemberCapacityRatio;
            // Accepts the structural ratio only in the range (0, 50]. A null ratio makes both
            // comparisons false and yields null, so 0.85 is kept while 0, 75 and null all become
            // null. This filtered value is the last fallback, after the sustainability and
            // SSDResult ratios.
            var resultAvgRatioFromStructural = structuralAvgRatio > 0 && structuralAvgRatio <= 50
                ? structuralAvgRatio
                : null;
            AverageCapacityRatio = sus?.AverageCapacityRatio ?? result?.AverageCapacityRatio ?? resultAvgRatioFromStructural;

            // Climate disclosure — surface substitution banner + provenance.
            // Operational-asset surfacing is gated by the per-tab opt-in
            // bound to the "Include Operational Energy" control. When unchecked we still
            // discard any cached disclosure from a prior calc so unchecking clears the banner.
            UpdateClimateDisclosure(
                IncludeOperationalEnergy
                    ? (unified?.Project?.EnergyDisclosure ?? result?.EnergyDisclosure)
                    : null,
                unified?.Project?.ClimateSubstituted ?? result?.ClimateSubstituted ?? false,
                unified?.Project?.ClimateRequestedCity ?? result?.ClimateRequestedCity);

            // Operational values — gated by the per-tab Include Operational
            // Energy checkbox.
            if (IncludeOperationalEnergy)
            {
                // Each operational value prefers the summary figure and then the SSDResult figure.
                OperationalEnergy = summary?.TotalEnergyConsumptionKwh ?? result?.TotalOperationalEnergy ?? 0;
                OperationalCost = summary?.TotalEnergyCostEur ?? result?.TotalOperationalCost ?? 0;
                LifecycleCost = summary?.TotalCostEur ?? result?.TotalLifecycleCost ?? 0;
                HeatingEnergy = summary?.HeatingEnergyKwhYr ?? result?.HeatingEnergy ?? 0;
                CoolingEnergy = summary?.CoolingEnergyKwhYr ?? result?.CoolingEnergy ?? 0;
                HeatingCost = summary?.HeatingCostEur ?? result?.HeatingCost ?? 0;
                CoolingCost = summary?.CoolingCostEur ?? result?.CoolingCost ?? 0;
            }
            else
            {
                OperationalEnergy = 0;
                OperationalCost = 0;
                LifecycleCost = 0;
                HeatingEnergy = 0;
                CoolingEnergy = 0;
                HeatingCost = 0;
                CoolingCost = 0;
                // The heating/cooling split is reset to an even 50/50 only when operational energy
                // is excluded. The branch above leaves the percentages untouched.
                HeatingPercentage = 50;
                CoolingPercentage = 50;
            }

            // Composition: material + carbon + operational-energy + structural-efficiency-penalty,
            // each only when its toggle is enabled.
            TotalCost = 0;
            // TotalCost is rebuilt from zero on each update. For example, material 1000, carbon
            // 200 and operational 300, with only material and operational enabled, give 1300.
            if (IncludeMaterialCost) TotalCost += MaterialCost;
            if (IncludeCarbonCost) TotalCost += CarbonCost;
            if (IncludeOperationalEnergy) TotalCost += OperationalCost;
            // Structural penalty only joins the cost stack when opted in.
            if (StructuralEfficiencyEnabled) TotalCost += StructuralEfficiencyPenalty;

            // Stop calc-card pulse animations now that final values are assigned
            IsMaterialCalculating = false;
            // All three flags are cleared whether or not their cost toggles are on.
            IsCarbonCalculating = false;
            IsEnergyCalculating = false;
            // Structural pulse only stops via its own recalc pipeline — defer.
            if (!StructuralEfficiencyEnabled) IsStructuralCalculating = false;

            // Logs the final values, including TotalCost after the toggles were applied.
            DalmeZa.DortaRex.Instance.Info(
                $"[UpdateDashboardAsync] Values set - RssdScore={RssdScore:N2}, MaterialCost={MaterialCost:N0}, TotalCarbon={TotalCarbon:N0}, ElementCount={ElementCount}, TotalCost={TotalCost:N0}");
            _logger.LogInfo($"Key metrics - R_SSD={RssdScore:N2} €/m², MaterialCost=€{MaterialCost:N0}, Carbon={TotalCarbon:N0} kg, Elements={ElementCount}");

            // Notify UI for formatted carbon/cost cards
            OnPropertyChanged(nameof(ShowEnergyMetrics));
            // These properties are not assigned in this method, so raising change events makes
            // bindings re-read them after the values above have changed.
            OnPropertyChanged(nameof(ShowCarbonCostCard));
            OnPropertyChanged(nameof(TotalCostSubtitle));

            // Update category breakdown
            CategoryBreakdown.Clear();

            // Pre-compute carbon+cost per category from ContractDTO (V1) with SSDResult fallback
            var contractCategoryRows =
                unified?.Sustainability?.CategoryBreakdown
                ?? result?.CategoryBreakdown?.ToDictionary(
                    c => c.Category,
                    c => new CategoryRowDto
                    {
                        MaterialCostEur = c.MaterialCost,
                        CarbonKgCo2eq = c.TotalCarbon,
                        CarbonCostEur = c.TotalCarbonCost,
                        EnergyCostEur = c.OperationalEnergyCost,
                        OperationalEnergyKwhYr = c.OperationalEnergy
                    })
                ?? new System.Collections.Generic.Dictionary<string, CategoryRowDto>();

            // Rows are created only for categories listed in the SSDResult breakdown that also
            // have a matching entry in the dictionary above. When the SSDResult is null, no rows
            // are added. The fallback dictionary is built with ToDictionary, which throws if two
            // entries share a Category.
            foreach (var cat in result?.CategoryBreakdown ?? Enumerable.Empty<CategoryBreakdownModel>())
            {
                if (contractCategoryRows.TryGetValue(cat.Category, out var contractRow))
                {
                    // Count, volume and confidence come from the SSDResult category, while money
                    // and carbon come from the dictionary row. Row TotalCost always includes
                    // energy cost, independent of the dashboard toggles.
                    CategoryBreakdown.Add(new CategoryBreakdownViewModel
                    {
                        Category = cat.Category,
                        ElementCount = cat.ElementCount,
                        Volume = cat.TotalVolume,
                        TotalCarbon = contractRow.CarbonKgCo2eq,
                        MaterialCost = contractRow.MaterialCostEur,
                        CarbonCost = contractRow.CarbonCostEur,
                        TotalCost = contractRow.MaterialCostEur + contractRow.CarbonCostEur + contractRow.EnergyCostEur,
                        Confidence = cat.AverageConfidence,
                        OperationalCost = contractRow.EnergyCostEur,
                        OperationalEnergy = contractRow.OperationalEnergyKwhYr
                    });
                }
            }

            // Populate individual elements per category (sorted by carbon descending)
            if (_currentElements != null)
            {
                // Null categories are grouped as "Unknown", and grouping is case-insensitive, so
                // "Beams" and "beams" join one list.
                var elementsByCategory = _currentElements
                    .GroupBy(e => e.Category ?? "Unknown", StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g.ToList(),
                        StringComparer.OrdinalIgnoreCase);

                foreach (var catVm in CategoryBreakdown)
                {
                    // Elements are ordered by carbon, highest first, before being turned into
                    // display rows.
                    if (elementsByCategory.TryGetValue(catVm.Category ?? "Unknown", out var catElements))
                        catVm.Elements = catElements
                            .OrderByDescending(e => e.TotalCarbon)
                            .Select(CategoryElementRow.From)
                            .ToList();
                }
            }

            // ── Carbon Hotspots ──
            var totalCarbonSum = CategoryBreakdown.Sum(c => c.TotalCarbon);
            // Both totals come from the rebuilt rows, so they are 0 when no rows were added.
            var totalMatCostSum = CategoryBreakdown.Sum(c => c.MaterialCost);

            // Per-category quality dictionary (dominant tier by carbon share)
            var categoryQualityDict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_currentElements != null)
            {
                foreach (var grp in _currentElements.GroupBy(e => e.Category ?? "Unknown"))
                {
                    // Each sum counts carbon, not elements, so a single heavy element can decide
                    // its category's tier.
                    var gc = grp.Sum(e => e.TotalCarbon);
                    var gv = grp.Where(e => GetDataQualityTier(e.DataSource) == "Verified").Sum(e => e.TotalCarbon);
                    var gp = grp.Where(e => GetDataQualityTier(e.DataSource) == "Product EPD").Sum(e => e.TotalCarbon);
                    var gg = grp.Where(e => GetDataQualityTier(e.DataSource) == "Generic Data").Sum(e => e.TotalCarbon);
                    var gu = grp.Where(e => GetDataQualityTier(e.DataSource) == "Unmatched").Sum(e => e.TotalCarbon);
                    // The tier checks run in a fixed order and the first share of at least half
                    // wins. Product EPD carbon also counts toward the Generic Data check. For
                    // example, carbon 100 with verified 30, product EPD 25 and generic 30 gives
                    // 0.3, then 0.25, then 0.55, so the tier is Generic Data. A category with zero
                    // carbon stays Estimated.
                    var tier = "Estimated";
                    if (gc > 0)
                    {
                        if (gv / gc >= 0.5) tier = "Verified";
                        else if (gp / gc >= 0.5) tier = "Product EPD";
                        else if ((gp + gg) / gc >= 0.5) tier = "Generic Data";
                        else if (gu / gc >= 0.5) tier = "Unmatched";
                    }
                    categoryQualityDict[grp.Key] = tier;
                }
            }

            // Assign share percentages and data quality per category row
            foreach (var cat in CategoryBreakdown)
            {
                // Zero totals give 0 instead of dividing by zero. For example, a category with 50
                // of 200 total carbon gets 25%.
                cat.CarbonSharePct = totalCarbonSum > 0 ? (cat.TotalCarbon / totalCarbonSum) * 100.0 : 0;
                cat.MaterialCostSharePct = totalMatCostSum > 0 ? (cat.MaterialCost / totalMatCostSum) * 100.0 : 0;
                // Categories with no elements in _currentElements default to Estimated.
                cat.DataQualityTier = categoryQualityDict.TryGetValue(cat.Category, out var q) ? q : "Estimated";
            }

            // Rebuild item-first hotspot read model from the same category rows.
            RebuildCarbonHotspots();

            // Data quality coverage across all elements (carbon share %)
            if (_currentElements != null && totalCarbonSum > 0)
            {
                var verifiedCarbon = _currentElements.Where(e => GetDataQualityTier(e.DataSource) == "Verified").Sum(e => e.TotalCarbon);
                var productEpdCarbon = _currentElements.Where(e => GetDataQualityTier(e.DataSource) == "Product EPD").Sum(e => e.TotalCarbon);
                var genericCarbon = _currentElements.Where(e => GetDataQualityTier(e.DataSource) == "Generic Data").Sum(e => e.TotalCarbon);
                var estimatedCarbon = _currentElements.Where(e => GetDataQualityTier(e.DataSource) == "Estimated").Sum(e => e.TotalCarbon);
                var unmatchedCarbon = _currentElements.Where(e => GetDataQualityTier(e.DataSource) == "Unmatched").Sum(e => e.TotalCarbon);
                // Each percentage divides element carbon by the category-row total from above, not
                // by a sum over elements.
                CoverageVerifiedPct = verifiedCarbon / totalCarbonSum * 100.0;
                CoverageProductEpdPct = productEpdCarbon / totalCarbonSum * 100.0;
                CoverageGenericPct = genericCarbon / totalCarbonSum * 100.0;
                CoverageEstimatedPct = estimatedCarbon / totalCarbonSum * 100.0;
                CoverageUnmatchedPct = unmatchedCarbon / totalCarbonSum * 100.0;
                // Foreign share is counted separately from the tiers, so it overlaps them rather
                // than adding to them.
                CoverageForeignPct = _currentElements.Where(e => e.SourceIsForeign).Sum(e => e.TotalCarbon) / totalCarbonSum * 100.0;
                UnmatchedElementCount = _currentElements.Count(e => GetDataQualityTier(e.DataSource) == "Unmatched");
            }

            // Top hotspot banner
            var topCat = CategoryBreakdown.OrderByDescending(c => c.CarbonSharePct).FirstOrDefault();
            TopHotspotCategory = topCat?.Category ?? "-";
            TopHotspotText = topCat == null ? "-" : $"{topCat.CarbonSharePct:N0}% of total";
            // The share is clamped to 0–100 before it is stored.
            TopHotspotSharePct = topCat != null ? Math.Max(0, Math.Min(100, topCat.CarbonSharePct)) : 0;

            // Runs last, after the rows carry their elements, shares and tiers.
            RefreshFilteredBreakdown();

            // Awaiting an already completed task means the whole method runs synchronously on the
            // calling thread.
            await Task.FromResult(0);
        }
    }
}
