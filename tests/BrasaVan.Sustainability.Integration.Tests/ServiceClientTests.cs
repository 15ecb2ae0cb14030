/*
 * Runs the climate, currency, translation, material-enrichment and AI shortlist clients against
 * the shared backend fixture. The constructor rewrites appsettings.json so that every public
 * service host routes to the fixture. Each client gets a temporary cache folder of its own, so no
 * cached answer from another test is reused. The currency provider and the term lexicon are
 * reached statically, so what one test sets there is visible to later tests.
 */
using BrasaVan.AI.Tests;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.Sustainability.Integration.Tests
{
    /// <summary>Climate, currency, translation and the AI picker against the stand-in.</summary>
    [Collection("backend")]
    public class ServiceClientTests
    {
        private readonly BackendFixture _backend;
        /// <summary>
        /// One logger per test instance, passed to every client that takes one.
        /// </summary>
        private readonly CalculationLogger _logger = new CalculationLogger();

        public ServiceClientTests(BackendFixture backend)
        {
            _backend = backend;
            Services.PointAt(backend);
        }

        [Fact]
        public async Task ClimateService_geocodes_the_city_and_derives_its_climate_from_nasa_power()
        {
            var climate = await new ClimateService(_logger, Services.TempDir()).GetClimateAsync("Oslo");

            Assert.Equal(NasaClimateClient.NasaSourceLabel, climate.Source);
            // The latitude comes from geocoding "Oslo", and the heating degree-days from NASA
            // POWER's monthly means.
            Assert.Equal(59.9133, climate.Latitude, 4);
            // Oslo's monthly means below 18.3 °C, day-weighted: 31·22.6 + 28·22.3 + … = 4581 K-days.
            Assert.Equal(4581, climate.AnnualHDD);
            // 4581 K-days puts Oslo in the Cold zone.
            Assert.Equal("Cold", climate.ClimateZone);
            Assert.Contains(climate.Provenance, p => p.Quantity == "Heating degree-days");
        }

        [Fact]
        public async Task CurrencyProvider_converts_at_the_fetched_rate()
        {
            // A single shared instance, so the currency set here stays set for the rest of the
            // run.
            var provider = CurrencyProvider.Instance;

            await provider.SetCurrencyAsync("ISK");

            Assert.Equal("ISK", provider.Current.Code);
            Assert.Equal(150.2, provider.ExchangeRate, 6);
            // 2 in the base currency × 150.2 = 300.4.
            Assert.Equal(300.4, provider.ConvertFromBase(2), 6);
            // SEK has no built-in rate, so 11.4 has to come from the fetched rates.
            Assert.Equal(11.4, provider.GetRate("SEK"), 6);    // a currency without a built-in rate
        }

        [Fact]
        public async Task TermTranslator_learns_words_from_azure_translator()
        {
            // The third argument sends the translator's calls to the fixture, under the Microsoft
            // Translator host path.
            var azure = new AzureTranslator("translator-key", "westeurope", _backend.BaseUrl + "/api.cognitive.microsofttranslator.com");
            var translator = new TermTranslator(azure, Services.TempDir());

            // Learns word translations into the static lexicon; the lookup afterwards uses the
            // lower-case word.
            await translator.PrepareAsync(new[] { "Járnbending B500" }, TermTranslator.LanguageOf("IS"), _logger, CancellationToken.None);

            Assert.Equal(new[] { "rebar", "reinforcing steel" }, MaterialTermLexicon.Alternatives("járnbending"));
        }

        [Fact]
        public async Task MaterialEnrichment_with_the_translator_still_searches_the_class()
        {
            var dir = Services.TempDir();
            var service = new MaterialEnrichmentService(_logger, new CostDataService(dir), dir)
            {
                Translator = new TermTranslator(new AzureTranslator("translator-key", "westeurope", _backend.BaseUrl + "/api.cognitive.microsofttranslator.com"), dir),
                ModelLanguage = TermTranslator.LanguageOf("IS"),
            };
            var rebar = new ElementData { ElementId = 1, Category = "Structural Rebar", MaterialClass = "Steel", MaterialName = "Járnbending B500", Volume = 0.46 };

            await service.EnrichElementsAsync(new List<ElementData> { rebar }, "IS", new MaterialDatabase(), 100);

            // The name, its English reading and its English words find no record; the class does.
            Assert.Equal("rank-v2", rebar.MatchBasis);
            // rank-v2 with a steel record shows that the class search still ran after the
            // translator was set.
            Assert.Contains("steel", rebar.MatchedRecordName, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public async Task TermTranslator_learns_words_and_names_from_the_ai_translator()
        {
            var ai = new AiTranslator(AnthropicMessages.ViaProxy(_backend.BaseUrl, BackendFixture.ApiKey, "claude-haiku-4-5", thinking: false));
            var translator = new TermTranslator(ai, Services.TempDir());

            // The AI translator also returns a translation of the whole name, kept beside the word
            // alternatives.
            await translator.PrepareAsync(new[] { "Dämmung Platte" }, TermTranslator.LanguageOf("DE"), _logger, CancellationToken.None);

            Assert.Equal(new[] { "insulation" }, MaterialTermLexicon.Alternatives("dämmung"));
            Assert.Equal("insulation board", MaterialTermLexicon.NameTranslation("Dämmung Platte"));
        }

        [Fact]
        public async Task AiShortlistPicker_rates_the_records_of_each_material()
        {
            var picker = new AiShortlistPicker(AnthropicMessages.ViaProxy(_backend.BaseUrl, BackendFixture.ApiKey, "claude-haiku-4-5"), Services.TempDir());
            MaterialData Record(string name, string unit) => new MaterialData { Name = name, CarbonUnit = unit, Source = "EC3 Global EPDs", EmbodiedCarbon = 1 };
            var items = new[]
            {
                new AiPickItem
                {
                    Query = new MatchQuery { MaterialName = "Glulam beam GL30c", MaterialClass = "Wood", Category = "Structural Framing", Market = "IS" },
                    Shortlist = new[] { Record("Ready-mix concrete C30/37", "kgCO2e/m3"), Record("Glued laminated timber glulam", "kgCO2e/m3"), Record("Hot-rolled steel sections", "kgCO2e/kg") },
                },
                new AiPickItem { Query = new MatchQuery { MaterialName = "Paint" }, Shortlist = new MaterialData[0] },
            };

            // The item with an empty shortlist is not judged, so only the glulam item comes back.
            var judged = await picker.JudgeAsync(items, _logger, CancellationToken.None);

            var glulam = Assert.Single(judged).Value;
            // Fits are keyed by zero-based position, so key 1 is the glulam record; the reason
            // text counts from 1, hence "Record 2".
            Assert.Equal(1, glulam.Fits.OrderByDescending(f => f.Value).First().Key);
            // The concrete record at position 0 gets no fit entry.
            Assert.DoesNotContain(0, glulam.Fits.Keys);
            Assert.StartsWith("Record 2 shares", glulam.Reason);
        }
    }
}
