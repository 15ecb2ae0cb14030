/*
 * Runs the batch mapping service against the shared test backend and checks what it returns for
 * sample model materials and database records. Each test builds model-side CarbonMaterialMapping
 * rows and MaterialData records, makes one batch call and asserts on the returned list. The first
 * test uses the single-stage call, which takes carbon records only. The second uses the two-stage
 * call, which also takes cost products, and relies on results coming back in input order.
 */
using BrasaVan.AI.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using Xunit;

namespace BrasaVan.AI.Tests
{
    [Collection("backend")]
    public class BatchMappingTests
    {
        /// <summary>
        /// xUnit hands in the collection's shared BackendFixture; these tests keep nothing from it
        /// and read only its static ApiKey.
        /// </summary>
        public BatchMappingTests(BackendFixture backend) { }

        [Fact]
        public async Task Batch_mapping_maps_materials_to_database_records_and_drops_low_confidence_picks()
        {
            // The service is disposable, and using var disposes it when the test method ends.
            using var service = new AIBatchMappingService(BackendFixture.ApiKey);
            var revit = new List<CarbonMaterialMapping>
            {
                new() { FamilyName = "Basic Wall", FamilyTypeName = "Concrete 200", MaterialClass = "Concrete", Category = "Walls", OriginalRevitMaterialName = "Concrete C30/37" },
                new() { FamilyName = "Basic Wall", FamilyTypeName = "Foam 100", MaterialClass = "Insulation", Category = "Walls", OriginalRevitMaterialName = "Polyurethane foam board" },
            };
            var epds = new List<MaterialData>
            {
                new() { Name = "Concrete C30/37", Category = "Concrete", EmbodiedCarbon = 250, CarbonUnit = "kgCO2e/m3", Density = 2400, Source = "CO2data.fi" },
                new() { Name = "Mineral wool insulation slab", Category = "Insulation", EmbodiedCarbon = 40, CarbonUnit = "kgCO2e/m3", Density = 30, Source = "CO2data.fi" },
            };

            // The call returns only the picks it keeps, so two input rows can yield a single
            // mapping.
            var mappings = await service.BatchMapMaterialsAsync(revit, epds);

            // The foam shares one word with the mineral wool record: too weak a pick to keep.
            var mapping = Assert.Single(mappings);
            Assert.Equal("Concrete 200", mapping.FamilyTypeName);
            Assert.Equal("Concrete C30/37", mapping.MaterialDataName);
            // These values come from the chosen record, not from the model row: 250 kgCO2e/m3 and
            // density 2400 belong to the concrete record.
            Assert.Equal(250, mapping.EmbodiedCarbonKgCo2eM3);
            Assert.Equal(2400, mapping.Density);
            Assert.Equal(MappingSource.Database, mapping.Source);
            // Zero failed calls shows that the foam row was dropped for weak confidence, not lost
            // to a failed backend call.
            Assert.Equal(0, service.FailedCalls);
        }

        [Fact]
        public async Task Two_stage_mapping_gives_each_material_of_a_layered_type_to_its_own_group()
        {
            using var service = new AIBatchMappingService(BackendFixture.ApiKey);
            var revit = new List<CarbonMaterialMapping>
            {
                new() { FamilyName = "Basic Wall", FamilyTypeName = "Insulated Concrete 300", MaterialClass = "Concrete", Category = "Walls", OriginalRevitMaterialName = "Concrete C30/37" },
                new() { FamilyName = "Basic Wall", FamilyTypeName = "Insulated Concrete 300", MaterialClass = "Insulation", Category = "Walls", OriginalRevitMaterialName = "Mineral wool" },
                new() { FamilyName = "Basic Wall", FamilyTypeName = "Mineral Wool 150", MaterialClass = "Insulation", Category = "Walls", OriginalRevitMaterialName = "Mineral wool" },
            };
            var costs = new List<CostProductCandidate>
            {
                new() { Sku = "C30", Name = "Concrete C30/37 ready-mix", MaterialClass = "Concrete", PriceEurM3 = 150, Source = "Catalogue" },
                new() { Sku = "MW", Name = "Mineral wool slab", MaterialClass = "Insulation", PriceEurM3 = 60, Source = "Catalogue" },
            };
            var epds = new List<MaterialData>
            {
                new() { Name = "Concrete C30/37", Category = "Concrete", EmbodiedCarbon = 250, CarbonUnit = "kgCO2e/m3", Density = 2400, Source = "CO2data.fi" },
                new() { Name = "Mineral wool insulation slab", Category = "Insulation", EmbodiedCarbon = 40, CarbonUnit = "kgCO2e/m3", Density = 30, Source = "CO2data.fi" },
            };

            // The two-stage call takes the cost candidates as well as the carbon records; three
            // input rows, two of them sharing the type Insulated Concrete 300, must come back as
            // three mappings.
            var mappings = await service.BatchMapTwoStageAsync(revit, costs, epds);

            // The wall type's insulation answer reaches the other insulated type, not the concrete's group.
            Assert.Equal(new[] { "Concrete", "Insulation", "Insulation" }, mappings.Select(m => m.MaterialClass));
            // Index 2 is the third input row, so the result list is expected to keep the input
            // order.
            Assert.Equal("Mineral Wool 150", mappings[2].FamilyTypeName);
            Assert.Equal("Mineral wool insulation slab", mappings[2].MaterialDataName);
        }
    }
}
