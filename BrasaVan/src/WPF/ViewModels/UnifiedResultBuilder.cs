/*
 * Assembles a UnifiedAnalysisResponse, the same shape the engine returns, from a locally computed
 * SSDResult, the scanned elements and the structural session cache. Member and plate capacity
 * results are first indexed by the UniqueId that uniqueIdOf gives for their Revit element id. Each
 * element DTO then picks up its structural figures through that index. Totals, category breakdowns
 * and the structural summary are copied or aggregated from the result and the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// The unified response (the shape the engine answers with) built from a local emission result, the
    /// scanned elements and the structural session: elements are keyed by Revit UniqueId, and each carries
    /// the utilisation of the member or plate result with its Revit id.
    /// </summary>
    public static class UnifiedResultBuilder
    {
        /// <summary>
        /// Only ssd is required. A null element list, cache, id resolver or log yields empty
        /// sections rather than an exception.
        /// </summary>
        public static UnifiedAnalysisResponse Build(
            SSDResult ssd,
            IReadOnlyList<ElementData> elements,
            AnalysisSessionCache cache,
            Func<long, string> uniqueIdOf,
            string projectName,
            string region,
            int buildingLifetimeYears,
            double carbonTaxEurPerTco2,
            double electricityPriceEurPerKwh,
            IEnumerable<string> calculationLog)
        {
            if (ssd == null) throw new ArgumentNullException(nameof(ssd));
            // A null list becomes empty, so Elements ends up empty instead of throwing.
            elements ??= new List<ElementData>();

            // Structural results by UniqueId; the first result for an element wins.
            var structural = new Dictionary<string, ElementStructuralDto>(StringComparer.OrdinalIgnoreCase);
            // Results are dropped when uniqueIdOf is null or returns null or empty. Keys compare
            // case-insensitively, so two ids that differ only in case count as one element.
            void Put(long revitId, ElementStructuralDto dto)
            {
                var uid = uniqueIdOf?.Invoke(revitId);
                if (!string.IsNullOrEmpty(uid) && !structural.ContainsKey(uid)) structural[uid] = dto;
            }
            // The cache dictionaries are copied to lists once here; both the index and the
            // structural summary below use these copies.
            var members = cache?.CapacityResults?.Values.ToList() ?? new List<MemberCapacityResult>();
            var plates = cache?.PlateCapacityResults?.Values.ToList() ?? new List<PlateCapacityResult>();
            // Members are indexed before plates, so when a member and a plate resolve to the same
            // UniqueId, the member's result is kept.
            foreach (var m in members)
                Put(m.RevitElementId, new ElementStructuralDto
                {
                    CombinedRatio = m.CombinedRatio, AxialRatio = m.AxialRatio, BendingYRatio = m.BendingYRatio, BendingZRatio = m.BendingZRatio,
                    ShearYRatio = m.ShearYRatio, ShearZRatio = m.ShearZRatio, GoverningCheck = m.GoverningCheck,
                    GoverningLoadCombo = m.GoverningLoadCombo, Status = m.Status.ToString(), StatusColor = m.StatusColor,
                });
            // Plate entries carry the von Mises ratio but no axial, bending or shear ratios and no
            // load combination.
            foreach (var p in plates)
                Put(p.RevitElementId, new ElementStructuralDto
                {
                    CombinedRatio = p.CombinedRatio, VonMisesRatio = p.VonMisesRatio, GoverningCheck = p.GoverningCheck,
                    Status = p.Status.ToString(), StatusColor = p.StatusColor,
                });

            // A default CalculationDate is replaced by the current UTC time. Rating is computed
            // only when gross floor area is positive. Category rows with null category are
            // dropped, the rest are summed per category, and their material carbon dictionaries
            // are merged by key: {Concrete:100} and {Concrete:50, Steel:20} give {Concrete:150,
            // Steel:20}. Structural is null when there are no members and no plates; averages,
            // maximum and status counts use members only, and Underutilised members are counted as
            // efficient.
            return new UnifiedAnalysisResponse
            {
                CalculationDate = ssd.CalculationDate == default ? DateTime.UtcNow : ssd.CalculationDate,
                Project = new ProjectEchoDto
                {
                    Name = projectName, Region = region, BuildingLifetimeYears = buildingLifetimeYears,
                    CarbonPriceEurPerTco2 = carbonTaxEurPerTco2, ElectricityPrice = electricityPriceEurPerKwh,
                    ClimateSubstituted = ssd.ClimateSubstituted, ClimateRequestedCity = ssd.ClimateRequestedCity,
                    EnergyDisclosure = ssd.EnergyDisclosure,
                },
                Sustainability = new SustainabilitySectionDto
                {
                    Summary = new SummaryDto
                    {
                        TotalCostEur = ssd.TotalLifecycleCost, TotalCarbonKgCo2eq = ssd.TotalCarbon, TotalMaterialCostEur = ssd.MaterialCost,
                        TotalCarbonCostEur = ssd.TotalCarbonCost, TotalEnergyCostEur = ssd.TotalOperationalCost,
                        TotalEnergyConsumptionKwh = ssd.TotalOperationalEnergy, HeatingEnergyKwhYr = ssd.HeatingEnergy,
                        CoolingEnergyKwhYr = ssd.CoolingEnergy, HeatingCostEur = ssd.HeatingCost, CoolingCostEur = ssd.CoolingCost,
                        DhwEnergyKwhYr = ssd.DhwEnergy, DhwCostEur = ssd.DhwCost, VentilationEnergyKwhYr = ssd.VentilationEnergy,
                        AssumedUValueElementCount = ssd.AssumedUValueElementCount, ReinforcementKg = ssd.ReinforcementKg,
                        ReinforcementCarbonKgCo2eq = ssd.ReinforcementCarbonKg, ReinforcementRebarSource = ssd.ReinforcementRebarSource,
                        ReinforcementCostEur = ssd.ReinforcementCost, ReinforcementCostSource = ssd.ReinforcementCostSource,
                    },
                    RSsdEurPerM2 = ssd.R_SSD,
                    Rating = ssd.GrossFloorArea > 0 ? ssd.GetRating() : null,
                    GrossFloorAreaM2 = ssd.GrossFloorArea,
                    CategoryBreakdown = ssd.CategoryBreakdown.Where(c => c.Category != null).GroupBy(c => c.Category).ToDictionary(g => g.Key, g => new CategoryBreakdownDto
                    {
                        MaterialCostEur = g.Sum(c => c.MaterialCost), CarbonKgCo2eq = g.Sum(c => c.TotalCarbon),
                        CarbonCostEur = g.Sum(c => c.TotalCarbonCost), OperationalEnergyCostEur = g.Sum(c => c.OperationalEnergyCost),
                        OperationalEnergyKwhYr = g.Sum(c => c.OperationalEnergy),
                        MaterialCarbonBreakdown = g.SelectMany(c => c.MaterialCarbonBreakdown).GroupBy(kv => kv.Key).ToDictionary(k => k.Key, k => k.Sum(kv => kv.Value)),
                    }),
                    AverageCapacityRatio = ssd.AverageCapacityRatio,
                    StructuralEfficiencyPenaltyEur = ssd.StructuralEfficiencyPenalty,
                    StructuralEfficiencyPenaltyPercent = ssd.StructuralEfficiencyPenaltyPercent,
                    RightSizing = ssd.RightSizing, HmsProxyStages = ssd.HmsProxyStages, MappingReview = ssd.MappingReview,
                    HmsCompliance = ssd.HmsCompliance,
                },
                Structural = members.Count + plates.Count == 0 ? null : new StructuralSectionDto
                {
                    MembersAnalyzed = members.Count,
                    PlatesAnalyzed = plates.Count,
                    AverageMemberCapacityRatio = members.Count > 0 ? members.Average(m => m.CombinedRatio) : 0,
                    MaxMemberCapacityRatio = members.Count > 0 ? members.Max(m => m.CombinedRatio) : 0,
                    EfficientCount = members.Count(m => m.Status == CapacityStatus.Underutilised),
                    OptimalCount = members.Count(m => m.Status == CapacityStatus.Optimal),
                    OverstressedCount = members.Count(m => m.Status == CapacityStatus.Overstressed),
                    AnalysisDate = DateTime.UtcNow,
                },
                Elements = elements.Select(e => new UnifiedElementDto
                {
                    ElementId = e.UniqueId, ElementName = e.ElementName, Category = e.Category, MaterialClass = e.MaterialClass,
                    MaterialName = e.MaterialName, CarbonFactor = e.EmbodiedCarbon, CarbonUnit = e.CarbonUnit,
                    MatchedRecordName = e.MatchedRecordName, MatchedRecordId = e.MatchedRecordId, SourceIsForeign = e.SourceIsForeign,
                    EpdStage = e.EpdStage, FamilyName = e.FamilyName, FamilyTypeName = e.FamilyTypeName, VolumeM3 = e.Volume,
                    Confidence = e.Confidence, MatchBasis = e.MatchBasis, DensityWarning = e.DensityWarning,
                    DataSource = e.DataSource, CostBasis = e.CostBasis, CostSource = e.CostSource,
                    Sustainability = new ElementMetricsDto { MaterialCostEur = e.MaterialCost, CarbonKgCo2eq = e.TotalCarbon, CarbonCostEur = e.CarbonCost },
                    Structural = e.UniqueId != null && structural.TryGetValue(e.UniqueId, out var s) ? s : null,
                }).ToList(),
                CalculationLog = calculationLog?.ToList() ?? new List<string>(),
            };
        }
    }
}
