/*
 * Turns a unified analysis response into an indented JSON string of rounded summary figures. Build
 * keeps only elements that have sustainability data. It takes the ten costliest and the ten
 * highest-carbon of them, merges the two sets, and keeps at most 15 rows ordered by cost, tagging
 * each row with the list it came from. It also gathers the three highest structural ratios,
 * per-class and per-status groupings, and the category breakdown. Energy and cost-carbon inputs
 * come from two other context builders. RatingBands expands the rating thresholds into named
 * bands, and EstimateTokens gives a rough size for the output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.AI.Core
{
    /// <summary>
    /// Builds a compact JSON summary of analysis results.
    /// Only pre-computed, rounded values are included.
    /// </summary>
    public static class AnalysisContextBuilder
    {
        /// <summary>
        /// The two top-10 sets can merge to at most 20 ids, so this cap drops the least costly of
        /// them.
        /// </summary>
        private const int MaxTopElements = 15;

        public static string Build(UnifiedAnalysisResponse result, string projectName = null,
                                   string currentSessionLogPath = null, IReadOnlyList<double> ratingThresholds = null)
        {
            // With no result, the output is "{}", or an object holding only the session log path
            // when one is given.
            if (result == null)
                return string.IsNullOrEmpty(currentSessionLogPath) ? "{}" : JsonConvert.SerializeObject(new { current_session_log = currentSessionLogPath }, Formatting.Indented);

            SustainabilitySectionDto sus = result.Sustainability;
            StructuralSectionDto str = result.Structural;
            // Elements without sustainability data are dropped here, so every later query can read
            // e.Sustainability directly. total_elements below still counts the unfiltered list.
            List<UnifiedElementDto> elements = (result.Elements != null ? result.Elements.Where((UnifiedElementDto e) => e.Sustainability != null).ToList() : new List<UnifiedElementDto>());
            // Total cost is material plus carbon plus energy, with missing energy counted as 0.
            // For example, 1000 + 200 + null gives 1200. Repeated ElementIds collapse in the set,
            // so it can hold fewer than ten ids.
            HashSet<string> topCostIds = new HashSet<string>((from e in elements
                                                              orderby e.Sustainability.MaterialCostEur + e.Sustainability.CarbonCostEur + (e.Sustainability.EnergyCostEur ?? 0.0)
                                                              descending
                                                              select e.ElementId).Take(10));
            // Ranked by carbon mass alone, not by its cost, so this list can differ from the cost
            // list.
            HashSet<string> topCarbonIds = new HashSet<string>((from e in elements
                                                                orderby e.Sustainability.CarbonKgCo2eq descending
                                                                select e.ElementId).Take(10));
            // An element that is in both lists appears only once in the merged set.
            HashSet<string> mergedIds = new HashSet<string>(topCostIds.Union<string>((IEnumerable<string>)topCarbonIds));
            List<ElementRowDto> elementRows = (from e in elements
                                               where mergedIds.Contains(e.ElementId)
                                               orderby e.Sustainability.MaterialCostEur + e.Sustainability.CarbonCostEur + (e.Sustainability.EnergyCostEur ?? 0.0)
                                               descending
                                               select e).Take(MaxTopElements)
                                              .Select((UnifiedElementDto e) =>
                                              {
                                                  // A row can be tagged "cost", "carbon" or both,
                                                  // depending on which top-10 set holds its id.
                                                  List<string> topFor = new List<string>();
                                                  if (topCostIds.Contains(e.ElementId)) topFor.Add("cost");
                                                  if (topCarbonIds.Contains(e.ElementId)) topFor.Add("carbon");
                                                  return ElementRow(e, topFor);
                                              }).ToList();
            // Only elements with structural results take part. The three highest combined ratios
            // are rounded to three decimals, and the list is emitted as null when it is empty.
            var criticalElements = (from e in elements
                                    where e.Structural != null
                                    orderby e.Structural.CombinedRatio descending
                                    select e into g
                                    select new { id = g.ElementId, category = g.Category, material = g.MaterialClass, ratio = Math.Round(g.Structural.CombinedRatio, 3), status = g.Structural.Status }).Take(3).ToList();
            // Thresholds fall back to the defaults when they are null or their count differs from
            // the defaults. This keeps the count RatingBands relies on when it indexes
            // RatingNames.
            ratingThresholds = (((ratingThresholds == null || ratingThresholds.Count != SSDResult.DefaultRatingThresholds.Length) ? SSDResult.DefaultRatingThresholds : ratingThresholds));
            // Elements with no material class are grouped as "Unknown". Groups are ordered by
            // summed carbon before the dictionary is built. Carbon and costs are rounded to whole
            // numbers and volume to one decimal.
            Dictionary<string, object> materials_by_class = (from e in elements
                                                             group e by e.MaterialClass ?? "Unknown" into g
                                                             orderby g.Sum((UnifiedElementDto e) => e.Sustainability.CarbonKgCo2eq) descending
                                                             select g).ToDictionary(g => g.Key, g => (object) new
                                                             {
                                                                 elements = g.Count(),
                                                                 carbon_kg = Math.Round(g.Sum(e => e.Sustainability.CarbonKgCo2eq), 0),
                                                                 cost_eur = Math.Round(g.Sum(e => e.Sustainability.MaterialCostEur), 0),
                                                                 carbon_cost_eur = Math.Round(g.Sum(e => e.Sustainability.CarbonCostEur), 0),
                                                                 volume_m3 = Math.Round(g.Sum(e => e.VolumeM3), 1),
                                                             });
            // Null when the sustainability section or its breakdown is missing. Categories are
            // ordered by carbon before conversion, and energy cost is not carried over.
            Dictionary<string, object> category_breakdown = ((sus?.CategoryBreakdown != null) ? sus.CategoryBreakdown.OrderByDescending((KeyValuePair<string, CategoryBreakdownDto> kv) => kv.Value.CarbonKgCo2eq).ToDictionary((KeyValuePair<string, CategoryBreakdownDto> kv) => kv.Key, (KeyValuePair<string, CategoryBreakdownDto> kv) => (object)(new
            {
                carbon_kg = Math.Round(kv.Value.CarbonKgCo2eq, 0),
                cost_eur = Math.Round(kv.Value.MaterialCostEur, 0),
                carbon_cost_eur = Math.Round(kv.Value.CarbonCostEur, 0),
            })) : null);
            // Counts elements per structural status. Elements without a structural result or a
            // status are left out.
            Dictionary<string, object> materials_by_status = (from e in elements
                                                              where e.Structural?.Status != null
                                                              group e by e.Structural.Status).ToDictionary(g => g.Key, g => (object) g.Count());

            // Null when the sustainability section is absent. A missing Summary gives 0.0 totals
            // rather than nulls, so a zero here can mean either no data or a real zero.
            var anonymous = (sus == null) ? null : new
            {
                assessment_rating = SSDResult.RatingFor(sus.RSsdEurPerM2, ratingThresholds),
                rSsd_eur_per_m2 = Math.Round(sus.RSsdEurPerM2, 2),
                rating_bands = RatingBands(ratingThresholds),
                floor_area_m2 = Math.Round(sus.GrossFloorAreaM2, 1),
                total_energy_kwh = (sus.Summary != null ? Math.Round(sus.Summary.TotalEnergyConsumptionKwh, 0) : 0.0),
                heating_kwh = (sus.Summary != null ? Math.Round(sus.Summary.HeatingEnergyKwhYr, 0) : 0.0),
                cooling_kwh = (sus.Summary != null ? Math.Round(sus.Summary.CoolingEnergyKwhYr, 0) : 0.0),
                dhw_kwh = (sus.Summary != null ? Math.Round(sus.Summary.DhwEnergyKwhYr, 0) : 0.0),
                total_carbon_kg = (sus.Summary != null ? Math.Round(sus.Summary.TotalCarbonKgCo2eq, 0) : 0.0),
                total_material_cost_eur = (sus.Summary != null ? Math.Round(sus.Summary.TotalMaterialCostEur, 0) : 0.0),
                total_carbon_cost_eur = (sus.Summary != null ? Math.Round(sus.Summary.TotalCarbonCostEur, 0) : 0.0),
                total_energy_cost_eur = (sus.Summary != null ? Math.Round(sus.Summary.TotalEnergyCostEur, 0) : 0.0),
                structural_penalty_eur = Math.Round(sus.StructuralEfficiencyPenaltyEur, 0),
                category_breakdown,
                category_count = sus.CategoryBreakdown?.Count ?? 0,
                materials_by_class,
                material_class_count = elements.Select((UnifiedElementDto e) => e.MaterialClass ?? "Unknown").Distinct().Count(),
                materials_by_status,
            };
            // Built only when a structural section exists. Capacity ratios are rounded to three
            // decimals.
            var anonymous2 = (str == null) ? null : new
            {
                members_analyzed = str.MembersAnalyzed,
                avg_capacity_ratio = Math.Round(str.AverageMemberCapacityRatio, 3),
                max_capacity_ratio = Math.Round(str.MaxMemberCapacityRatio, 3),
                overstressed = str.OverstressedCount,
                highly_stressed = str.HighlyStressedCount,
                efficient = str.EfficientCount,
            };
            // Both delegated builders receive the whole response, not the filtered element list.
            object energy = EnergyInputsContext.Build(result);
            object costCarbon = CostCarbonInputsContext.Build(result);
            // The project name is the caller's name first, then the response's project name, then
            // "Unknown Project".
            return JsonConvert.SerializeObject(new
            {
                project = projectName ?? result.Project?.Name ?? "Unknown Project",
                current_session_log = currentSessionLogPath,
                total_elements = ((result.Elements != null) ? result.Elements.Count : 0),
                sustainability = ((sus != null) ? anonymous : null),
                structural = ((str == null) ? null : anonymous2),
                energy_inputs = energy,
                cost_carbon_inputs = costCarbon,
                elements = elementRows,
                critical_elements = ((criticalElements.Count <= 0) ? null : criticalElements),
            }, Formatting.Indented);
        }

        /// <summary>
        /// N limits give N+1 bands. For example, limits [10, 20] give [0,10), [10,20) and [20,
        /// open), named by RatingNames[0], [1] and [2].
        /// </summary>
        private static List<object> RatingBands(IReadOnlyList<double> limits)
        {
            List<object> list = new List<object>();
            // The first band always starts at 0.
            double lower = 0.0;
            for (int i = 0; i < limits.Count; i++)
            {
                list.Add(new
                {
                    name = SSDResult.RatingNames[i],
                    from_eur_per_m2 = lower,
                    below_eur_per_m2 = (double?)limits[i],
                });
                // Each band starts at the previous band's upper limit, so the bands are
                // contiguous.
                lower = limits[i];
            }
            // The last band has a null upper bound, which marks it as open-ended.
            list.Add(new
            {
                name = SSDResult.RatingNames[limits.Count],
                from_eur_per_m2 = lower,
                below_eur_per_m2 = (double?)null,
            });
            return list;
        }

        /// <summary>
        /// Requires e.Sustainability to be non-null, which the filter in Build ensures. Volume is
        /// rounded to two decimals, and carbon and cost to whole numbers. capacity_ratio stays null
        /// for elements with no structural result.
        /// </summary>
        private static ElementRowDto ElementRow(UnifiedElementDto e, List<string> topFor)
        {
            return new ElementRowDto
            {
                id = e.ElementId,
                category = e.Category,
                material = e.MaterialClass,
                volume_m3 = Math.Round(e.VolumeM3, 2),
                carbon_kg = Math.Round(e.Sustainability.CarbonKgCo2eq, 0),
                material_cost = Math.Round(e.Sustainability.MaterialCostEur, 0),
                capacity_ratio = ((e.Structural == null) ? null : new double?(Math.Round(e.Structural.CombinedRatio, 3))),
                top_for = topFor,
            };
        }

        /// <summary>
        /// Approximates one token per four characters using integer division: 4002 characters give
        /// 1000. Null or empty input gives 0.
        /// </summary>
        public static int EstimateTokens(string json) => ((!string.IsNullOrEmpty(json)) ? (json.Length / 4) : 0);

        /// <summary>
        /// The lowercase snake-case property names are serialized as the JSON keys of each element
        /// row. Energy cost has no column here.
        /// </summary>
        private class ElementRowDto
        {
            public string id { get; set; } = "";
            public string category { get; set; }
            public string material { get; set; }
            public double volume_m3 { get; set; }
            public double carbon_kg { get; set; }
            public double material_cost { get; set; }
            public double? capacity_ratio { get; set; }
            public List<string> top_for { get; set; } = new List<string>();
        }
    }
}
