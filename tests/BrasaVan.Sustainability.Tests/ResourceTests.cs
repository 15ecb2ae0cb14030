using System.Collections.Generic;
using System.IO;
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
            // A reader whose file is not embedded under the name it asks for throws or quietly reads nothing.
            using var tmp = new TempDir();
            new CostDataService(tmp.Path);
            Assert.True(File.Exists(Path.Combine(tmp.Path, "BrasaVan", "MaterialData", "costs_v1.0_2026-02_Iceland.json")));   // the embedded table, copied out
            Assert.NotNull(OekobaudatCategoryNames.NameOf("beton"));
            Assert.NotEqual(EnvirondecCategoryMap.Unknown, EnvirondecCategoryMap.Classify("Reinforcing bar B500B"));
            Assert.NotNull(MatchingDefaults.Default.ConcreteGrade.Grade);
            Assert.NotEmpty(ConsultantRules.Ids(ConsultantRules.ScopePicker));
            Assert.NotEmpty(FamilyAliasResolver.Default.Aliases);
            Assert.NotEmpty(CategoryIntensityCheck.Bands);
            Assert.NotEmpty(HmsReferenceData.Default.BuildingCategories);
            Assert.Null(SystemAssemblyLibrary.Resolve("timber-floor-glulam", new Dictionary<string, double> { ["slab"] = 200 }, 1.0, out _));   // against the embedded EPDs
        }
    }
}
