/*
 * Builds a fixed UnifiedAnalysisResponse for tests: project-level carbon, cost and capacity
 * totals, plus elementCount elements that alternate between concrete walls and steel columns.
 */
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.AI.Tests
{
    /// <summary>A small analysis: walls and columns with their carbon, cost and capacity ratios.</summary>
    internal static class Analyses
    {
        /// <summary>
        /// The section totals and MembersAnalyzed stay the same whatever elementCount is, so they
        /// need not match the elements. With the default of 4, element carbon sums to 1000 while
        /// the summary says 1234.4. An elementCount of 0 or less adds no elements.
        /// </summary>
        public static UnifiedAnalysisResponse Small(int elementCount = 4)
        {
            var response = new UnifiedAnalysisResponse
            {
                Project = new ProjectEchoDto { Name = "Demo House" },
                Sustainability = new SustainabilitySectionDto
                {
                    RSsdEurPerM2 = 1000,
                    GrossFloorAreaM2 = 250.04,
                    Summary = new SummaryDto { TotalCarbonKgCo2eq = 1234.4, TotalMaterialCostEur = 5678.2 },
                },
                Structural = new StructuralSectionDto { MembersAnalyzed = 2, MaxMemberCapacityRatio = 0.91 },
            };
            // Odd ids are concrete walls with no structural data. Even ids are steel columns with
            // CombinedRatio 0.1 × id. For i = 2: volume 2, carbon 200, cost 980 and ratio 0.2.
            for (int i = 1; i <= elementCount; i++)
                response.Elements.Add(new UnifiedElementDto
                {
                    ElementId = i.ToString(),
                    Category = i % 2 == 0 ? "Structural Columns" : "Walls",
                    MaterialClass = i % 2 == 0 ? "Steel" : "Concrete",
                    VolumeM3 = i,
                    Sustainability = new ElementMetricsDto { CarbonKgCo2eq = 100 * i, MaterialCostEur = 1000 - 10 * i },
                    Structural = i % 2 == 0 ? new ElementStructuralDto { CombinedRatio = 0.1 * i, Status = "OK" } : null,
                });
            return response;
        }
    }
}
