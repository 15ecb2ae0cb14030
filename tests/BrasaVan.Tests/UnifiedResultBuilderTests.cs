/*
 * Checks that UnifiedResultBuilder.Build joins structural capacity results, a sustainability
 * result and element data into one record. The test fills a session cache with two member results,
 * builds an SSD result and two elements, then asserts four things. Elements are keyed by unique
 * id, and capacity data is attached only where the Revit element id matches. The structural
 * summary counts every member result. The category breakdown is copied from the SSD result.
 */
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.WPF.ViewModels;
using Xunit;

namespace BrasaVan.Tests
{
    public class UnifiedResultBuilderTests
    {
        [Fact]
        public void Build_keys_elements_by_unique_id_and_carries_each_member_utilisation()
        {
            // A random document path gives this test its own cache.
            var cache = AnalysisSessionCache.ForDocument(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rvt"));
            // Member 1 maps to element 101 and is overstressed at 1.2. Member 2 maps to element
            // 102, which has no entry in the element list.
            cache.CapacityResults = new Dictionary<int, MemberCapacityResult>
            {
                [1] = new() { RevitElementId = 101, CombinedRatio = 1.2, Status = CapacityStatus.Overstressed, GoverningCheck = "bending" },
                [2] = new() { RevitElementId = 102, CombinedRatio = 0.6, Status = CapacityStatus.Optimal },
            };
            var ssd = new SSDResult { TotalCarbon = 5000, MaterialCost = 20000, TotalLifecycleCost = 30000, GrossFloorArea = 100, R_SSD = 300 };
            ssd.CategoryBreakdown.Add(new CategoryBreakdown { Category = "Structural Framing", TotalCarbon = 5000, MaterialCost = 20000 });
            var elements = new List<ElementData>
            {
                new() { ElementId = 101, UniqueId = "uid-101", Category = "Structural Framing", TotalCarbon = 3000 },
                new() { ElementId = 103, UniqueId = "uid-103", Category = "Walls", TotalCarbon = 2000 },
            };

            // The lookup turns element ids 101 and 102 into unique ids and returns null for
            // anything else.
            var r = UnifiedResultBuilder.Build(ssd, elements, cache, id => id == 101 ? "uid-101" : id == 102 ? "uid-102" : null,
                "P", "IS", 50, 100, 0.15, new[] { "line" });

            // Only the two supplied elements appear; member 102 adds no element entry.
            Assert.Equal(2, r.Elements.Count);
            Assert.Equal(1.2, r.Elements.Single(e => e.ElementId == "uid-101").Structural!.CombinedRatio);
            Assert.Null(r.Elements.Single(e => e.ElementId == "uid-103").Structural);
            // The summary still counts member 102 even though it has no element.
            Assert.Equal(2, r.Structural!.MembersAnalyzed);
            Assert.Equal(1, r.Structural.OverstressedCount);
            Assert.Equal(1.2, r.Structural.MaxMemberCapacityRatio);
            // The breakdown is keyed by category name.
            Assert.Equal(5000, r.Sustainability!.CategoryBreakdown["Structural Framing"].CarbonKgCo2eq);
            Assert.Equal(ssd.GetRating(), r.Sustainability.Rating);
        }
    }
}
