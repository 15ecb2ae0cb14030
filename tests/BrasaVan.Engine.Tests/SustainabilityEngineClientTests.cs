/*
 * Calls each SustainabilityEngineClient endpoint against the backend from BackendFixture and
 * checks the shape of what comes back. Elements and Project supply fixed inputs for the calls that
 * need them. The last test builds its inputs instead, by opening a temporary copy of the example
 * model and scanning it the way ToolSession.Analyse does. One client made with the fixture's API
 * key serves every test; the events test also builds a second client without a key to reach the
 * refusal path.
 */
using System.IO.Compression;
using BrasaVan.AI.Tests;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using Xunit;

namespace BrasaVan.Engine.Tests
{
    /// <summary>The engine client's calls against the engine stand-in of stubs/Backend.</summary>
    [Collection("backend")]
    public class SustainabilityEngineClientTests
    {
        /// <summary>
        /// Built with the fixture's base URL and API key; each test class instance gets its own
        /// client.
        /// </summary>
        private readonly SustainabilityEngineClient _client;

        public SustainabilityEngineClientTests(BackendFixture backend)
        {
            _client = new SustainabilityEngineClient(backend.BaseUrl, BackendFixture.ApiKey);
        }

        /// <summary>
        /// A concrete wall, a steel beam, and a floor whose ECI override of 300, record name and
        /// source are set by the user.
        /// </summary>
        private static List<ElementDto> Elements() => new()
        {
            new ElementDto { ElementId = "w1", Category = "Walls", MaterialClass = "Concrete", MaterialName = "Concrete, Cast-in-Place C30/37", VolumeM3 = 10 },
            new ElementDto { ElementId = "b1", Category = "Structural Framing", MaterialClass = "Steel", MaterialName = "Steel S355", VolumeM3 = 0.5 },
            new ElementDto { ElementId = "f1", Category = "Floors", MaterialClass = "Concrete", MaterialName = "Floor slab concrete", VolumeM3 = 20,
                             EciKgCo2eM3Override = 300, EciRecordName = "Site concrete", EciDatabaseSource = "User" },
        };

        private static ProjectSettingsDto Project() => new() { Name = "Example", Region = "IS", GrossFloorAreaM2 = 100 };

        [Fact]
        public async Task Regional_costs_are_read_per_class_and_a_region_without_a_table_gives_null()
        {
            // The returned map is keyed by material class name.
            var costs = await _client.GetRegionalCostsAsync("IS", "byko");

            Assert.True(costs["steel"] > 0);                                   // looked up whatever the case
            Assert.All(costs.Values, price => Assert.True(price > 0));
            Assert.Null(await _client.GetRegionalCostsAsync("XX", "byko"));   // no table: the caller keeps its seed
        }

        [Fact]
        public async Task Price_feed_products_are_filtered_by_class()
        {
            // Products for region "SE", filtered to class "Concrete"; the backend holds exactly
            // one such product.
            var products = await _client.GetProductsAsync("SE", "Concrete");

            var concrete = Assert.Single(products);
            Assert.Equal("Ready-mix concrete C30/37, placed", concrete.Name);
            Assert.Equal(290, concrete.PriceEurM3);
            Assert.Equal("SE-001", concrete.Sku);
        }

        [Fact]
        public async Task Composite_costs_carry_their_source_date()
        {
            // Composite costs for region "DE", keyed by class.
            var composite = await _client.GetCompositeCostsAsync("DE");

            Assert.NotEmpty(composite);
            Assert.All(composite.Values, c =>
            {
                // Each composite row needs a positive unit cost and at least one sample.
                Assert.True(c.UnitCostEurM3 > 0 && c.SampleSize > 0);
                Assert.NotEqual(default, c.SourceScrapedAtUtc);   // the date of the row's own source
            });
        }

        [Fact]
        public async Task Material_events_are_delivered_and_a_refused_key_asks_for_a_retry()
        {
            var change = new CarbonMappingChange
            {
                MappingKey = "Walls|Concrete", MaterialClass = "Concrete", MaterialName = "Concrete C30/37", Kind = "carbon", Origin = "user",
                FromRecordName = "Generic concrete", ToRecordName = "Ready-mix concrete C30/37", ToSource = "EC3 Global EPDs", ToEmbodiedCarbon = 265,
            };

            // A single event of kind "record_changed" that carries the mapping change above.
            var events = new List<(string, CarbonMappingChange)> { ("record_changed", change) };

            Assert.True(await _client.PostMaterialEventsAsync("client-1", events));
            // The second client has no API key, so the backend refuses the post and the method
            // returns false rather than throwing.
            Assert.False(await new SustainabilityEngineClient(_client.BaseUrl).PostMaterialEventsAsync("client-1", events));   // 401
        }

        [Fact]
        public async Task Shared_costs_are_all_accepted_when_each_row_has_its_class_and_price()
        {
            var rows = new List<ImportedCostRow>
            {
                new() { Scope = "material", RevitMaterial = "Concrete C30/37", MaterialClass = "Concrete", UnitCost = 305, Unit = "m3" },
                new() { Scope = "material", RevitMaterial = "Steel S355", MaterialClass = "Steel", UnitCost = 11500, Unit = "m3" },
            };

            // The method returns how many rows the backend accepted; both rows here are complete,
            // so the answer is 2.
            Assert.Equal(rows.Count, await _client.PostSharedCostsAsync("client-1", "IS", "1.4.0", rows));
        }

        [Fact]
        public async Task Hms_workbook_is_an_xlsx_of_the_compliance_result()
        {
            // With compliance enabled, the backend answers with the bytes of an xlsx workbook.
            var bytes = await _client.GetHmsWorkbookAsync(Elements(), Project(), new CarbonPricingDto { CustomPricePerTco2 = 100 },
                new HmsComplianceConfig { Enabled = true });

            // An xlsx file is a zip archive, so its parts are read directly; sheet1.xml, the first
            // sheet, must carry the total heading and the project name.
            using var zip = new ZipArchive(new MemoryStream(bytes));
            Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
            var summary = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
            Assert.Contains("Total (kgCO2e)", summary);
            Assert.Contains("Example", summary);
        }

        [Fact]
        public async Task Material_match_keeps_the_keys_and_names_the_best_record()
        {
            var results = await _client.MatchMaterialsAsync("IS", new[]
            {
                new SustainabilityEngineClient.MaterialMatchQuery { Key = "a", MaterialClass = "Concrete", MaterialName = "Concrete, Cast-in-Place C30/37", Category = "Walls" },
                new SustainabilityEngineClient.MaterialMatchQuery { Key = "b", MaterialClass = "Steel", MaterialName = "Steel S355", Category = "Structural Framing" },
            });

            // Results keep the query keys in the order sent, so index 0 is the concrete query and
            // index 1 the steel one.
            Assert.Equal(new[] { "a", "b" }, results.Select(r => r.Key));
            Assert.Equal("Ready-mix concrete C30/37", results[0].Match.Name);
            Assert.Equal("Hot-rolled structural steel sections", results[1].Match.Name);
            // The steel match must carry a positive score.
            Assert.True(results[1].Score > 0);
        }

        [Fact]
        public async Task Analysis_of_the_scanned_example_model_answers_for_what_was_sent()
        {
            // Opens a copy in a fresh temporary folder rather than the file beside the test
            // assembly.
            var model = Path.Combine(Directory.CreateTempSubdirectory("brasavan-model").FullName, "example-frame.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "example-frame.json"), model);
            var doc = new Autodesk.Revit.UI.UIApplication(new Autodesk.Revit.ApplicationServices.Application()).OpenAndActivateDocument(model).Document;
            var scanned = await new BrasaVan.Revit.Services.ElementScanner(doc).ScanAsync();
            // Elements with no volume are not sent, and an element without a UniqueId falls back
            // to its numeric ElementId as text.
            var elements = scanned.Where(e => e.Volume > 0).Select(e => new ElementDto
            {
                ElementId = e.UniqueId ?? e.ElementId.ToString(), ElementName = e.ElementName, Category = e.Category,
                MaterialClass = e.MaterialClass, MaterialName = e.MaterialName, VolumeM3 = e.Volume,
            }).ToList();

            var result = await _client.AnalyzeAsync(elements, Project(), new CarbonPricingDto { CustomPricePerTco2 = 100 }, null, null);

            Assert.NotEmpty(elements);
            // The response lists exactly the elements sent, in the same order, with id, category
            // and volume unchanged.
            Assert.Equal(elements.Select(e => (e.ElementId, e.Category, e.VolumeM3)), result.Elements.Select(e => (e.ElementId, e.Category, e.VolumeM3)));
            // The project echoes the name and region, and its carbon price equals the custom price
            // of 100 given in CarbonPricingDto.
            Assert.Equal(("Example", "IS", 100.0), (result.Project.Name, result.Project.Region, result.Project.CarbonPriceEurPerTco2));
            Assert.True(result.Sustainability.Summary.TotalCarbonKgCo2eq > 0);
        }
    }
}
