using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Integrations.Environdec;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.Sustainability.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void EmbeddedDataFiles_LoadUnderTheNamesTheirReadersUse()
        {
            using var tmp = new TempDir();
            var costs = new CostDataService(tmp.Path);
            Assert.True(costs.HasSourcedCost("Concrete"));
            Assert.False(costs.HasSourcedCost("Generic"));
            Assert.Equal("Concrete", OekobaudatCategoryNames.NameOf("beton"));
            Assert.Equal("Steel", EnvirondecCategoryMap.Classify("Reinforcing bar B500B"));
            Assert.Equal("C30/37", MatchingDefaults.Default.ConcreteGrade.Grade);
            Assert.Contains("K3", ConsultantRules.Ids(ConsultantRules.ScopePicker));
            Assert.Equal("Wood", FamilyAliasResolver.Default.Resolve("CLT 200").MaterialClass);
            Assert.NotEmpty(CategoryIntensityCheck.Bands);
            Assert.Equal(50, HmsReferenceData.Default.ReferenceStudyPeriodYears);
            Assert.Equal(100, HmsReferenceData.Default.GetServiceLifeYears("Concrete"));

            // A system assembly resolves against the embedded manufacturer EPDs.
            var error = SystemAssemblyLibrary.Resolve("timber-floor-glulam", new Dictionary<string, double> { ["slab"] = 200 }, 1.0, out var assembly);
            Assert.Null(error);
            Assert.Equal(2, assembly.Assembly.Layers.Count);
            Assert.Equal(assembly.Totals.CarbonKgCo2ePerUnit * 100, assembly.TotalCarbonKgCo2e, 6);
        }
    }
}
