/*
 * Runs each material database client's search against data served by the shared backend fixture
 * and checks the rows it maps: name, carbon per declared unit, unit, density, EPD stage and record
 * id. Clients find their endpoints through Services.PointAt, and the file-backed ones take a cache
 * folder from Services.TempDir. Later tests join clients in a composite client and pick them by
 * region through the factory.
 */
using BrasaVan.AI.Tests;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Integrations.Environdec;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.Sustainability.Integration.Tests
{
    /// <summary>Each material database client's search against the stand-in's data files.</summary>
    [Collection("backend")]
    public class MaterialDatabaseClientTests
    {
        private readonly BackendFixture _backend;
        private readonly CalculationLogger _logger = new CalculationLogger();

        /// <summary>
        /// xUnit builds a new instance for every test, so the services are pointed at the backend
        /// again before each one.
        /// </summary>
        public MaterialDatabaseClientTests(BackendFixture backend)
        {
            _backend = backend;
            Services.PointAt(backend);
        }

        [Fact]
        public async Task Ec3Client_prefetches_in_one_batch_and_serves_the_search_from_it()
        {
            var client = Ec3Client.CreateFromAppSettings(_logger);

            // Three names, two of them differing only in case, go out as a single request, and the
            // later search is answered from what was prefetched.
            var requests = await client.PrefetchAsync(new[] { "glulam", "rebar", "Glulam" });
            var rows = await client.SearchMaterialAsync("rebar");

            // The prefetch returns the number of requests it made.
            Assert.Equal(1, requests);
            var rebar = Assert.Single(rows);
            Assert.Equal("Reinforcing steel rebar", rebar.Name);
            Assert.Equal("kgCO2e/kg", rebar.CarbonUnit);
            Assert.Equal(0.78, rebar.EmbodiedCarbon, 6);
        }

        [Fact]
        public async Task Ec3ServerClient_converts_the_declared_unit_of_each_epd()
        {
            // This client is built directly from a search engine and a token, not from app
            // settings.
            var client = new Ec3ServerClient(new Ec3EpdSearchEngine(_logger), "ec3-token", _logger);

            var rows = await client.SearchMaterialAsync("steel");

            var sections = rows.Single(r => r.Name == "Hot-rolled structural steel sections");
            Assert.Equal(1.13, sections.EmbodiedCarbon, 6);   // 1130 kgCO2e per 1000 kg
            Assert.Equal("kgCO2e/kg", sections.CarbonUnit);
            Assert.Equal("EN15804+A1", sections.EpdStage);
            // The mapped row also carries the EPD's density.
            Assert.Equal(7850, sections.Density);
            // The rebar EPD comes out at 0.78 per kg, the same value Ec3Client returns above.
            Assert.Contains(rows, r => r.Name == "Reinforcing steel rebar" && Math.Abs(r.EmbodiedCarbon - 0.78) < 1e-9);
        }

        [Fact]
        public async Task EnvirondecProxyClient_returns_the_mapped_epds_of_the_engine()
        {
            var client = EnvirondecProxyClient.CreateFromAppSettings(_logger);

            var rows = await client.SearchMaterialAsync("timber");

            var clt = Assert.Single(rows);
            Assert.Equal("Cross-laminated timber panels", clt.Name);
            Assert.Equal(111.5, clt.EmbodiedCarbon, 6);        // fossil 110 + luluc 1.5
            Assert.Equal(-720, clt.GwpBiogenic, 6);
            // Besides the summed GWP, the biogenic value and the standard are kept on the row.
            Assert.Equal("EN15804+A2", clt.EpdStage);
        }

        [Fact]
        public async Task EnvirondecCatalogSync_reads_every_registered_epd_from_its_ilcd_bundle()
        {
            // The base URL is the fixture's address plus a path, so every API request goes to the
            // fixture's server.
            var api = new EnvirondecApiClient(new HttpClient(), "subscription-key", baseUrl: _backend.BaseUrl + "/apim.prod.environdec.com");
            var catalog = new EnvirondecCatalog();

            var report = await new EnvirondecCatalogSync(api).RunAsync(catalog, CancellationToken.None);

            // Error is shown as the failure message when the run did not complete.
            Assert.True(report.Completed, report.Error);
            Assert.Equal(6, report.ListedEpds);
            // Outcomes counts EPDs by how each one ended; only three of the counts are checked
            // here.
            Assert.Equal(3, report.Outcomes[EnvirondecOutcome.Mapped]);
            Assert.Equal(1, report.Outcomes[EnvirondecOutcome.NoDigitalData]);   // no bundle published
            Assert.Equal(1, report.Outcomes[EnvirondecOutcome.Skipped]);         // expired in 2023
            // The run stores the latest update time it saw as the catalog's watermark.
            Assert.Equal(new DateTime(2025, 9, 3, 12, 0, 0), catalog.Watermark);
            var steel = catalog.AllMaterials(null).Single(m => m.Name == "Hot-rolled steel sections");
            // The catalog converts per-1000 kg figures to per kg, as the server client does.
            Assert.Equal(1.121, steel.EmbodiedCarbon, 6);                       // (1120 + 1) kgCO2e per 1000 kg
            Assert.Equal("kgCO2e/kg", steel.CarbonUnit);
        }

        [Fact]
        public async Task EnvirondecCatalogSync_asks_only_for_what_changed_since_the_watermark()
        {
            var api = new EnvirondecApiClient(new HttpClient(), "subscription-key", baseUrl: _backend.BaseUrl + "/apim.prod.environdec.com");
            var catalog = new EnvirondecCatalog();
            var sync = new EnvirondecCatalogSync(api);
            // The first run fills the catalog and sets the watermark that the second run lists
            // from.
            await sync.RunAsync(catalog, CancellationToken.None);

            var again = await sync.RunAsync(catalog, CancellationToken.None);

            // The second run asks only for changes since the watermark, not for the full list.
            Assert.False(again.FullList);
            Assert.Equal(1, again.ListedEpds);      // the one updated at the watermark itself
            Assert.Equal(1, again.Unchanged);
            // The EPD listed again is seen as unchanged, so nothing is fetched and the three
            // mapped materials remain.
            Assert.Equal(0, again.Fetched);
            Assert.Equal(3, again.MaterialsInCatalog);
        }

        [Fact]
        public async Task OekobaudatClient_downloads_the_datasets_and_reads_their_declared_unit()
        {
            // The client downloads into and reads back from the folder it is given.
            var client = new OekobaudatClient(_logger, Services.TempDir());

            var rows = await client.SearchMaterialAsync("concrete");

            var concrete = Assert.Single(rows);
            Assert.Equal("Ready-mixed concrete C30/37", concrete.Name);
            Assert.Equal(220.5, concrete.EmbodiedCarbon, 6);    // fossil 220.1 + luluc 0.4
            Assert.Equal("kgCO2e/m3", concrete.CarbonUnit);
            Assert.Equal(2365, concrete.Density, 6);              // mass over volume of the flow
            Assert.Equal("EN15804+A2", concrete.EpdStage);
            // A second search on the same client finds the steel dataset, whose carbon is given
            // per reference amount.
            var steel = Assert.Single(await client.SearchMaterialAsync("reinforcing"));
            Assert.Equal(0.677, steel.EmbodiedCarbon, 6);         // per 1000 kg reference amount
        }

        [Fact]
        public async Task OekobaudatClient_downloads_again_over_a_truncated_cache_of_this_month()
        {
            var dir = Services.TempDir();
            // A cache file named for the current month holds truncated JSON; the client must not
            // use it and downloads the data again instead.
            File.WriteAllText(Path.Combine(dir, $"OekobaudatCache_v7_{DateTime.Now:yyyy-MM}.json"), "{\"Materials\": [{\"EnglishName\": \"Ready");

            var rows = await new OekobaudatClient(_logger, dir).SearchMaterialAsync("concrete");

            Assert.Equal("Ready-mixed concrete C30/37", Assert.Single(rows).Name);
        }

        [Fact]
        public async Task Co2DataFiClient_downloads_the_database_and_searches_it()
        {
            // The database is downloaded into a fresh folder, so nothing cached earlier is read.
            var rows = await new Co2DataFiClient(_logger, Services.TempDir()).SearchMaterialAsync("concrete");

            var concrete = Assert.Single(rows);
            Assert.Equal(243, concrete.EmbodiedCarbon);            // the typical A1-A3 value
            Assert.Equal("kgCO2e/m3", concrete.CarbonUnit);
            Assert.Equal(2400, concrete.Density);
            // The record id is kept as text.
            Assert.Equal("7001", concrete.RecordIdentifier);
        }

        [Fact]
        public async Task BoverketClient_takes_the_conservative_value_where_no_typical_is_published()
        {
            // This source has no typical value for the steel, so the row carries its conservative
            // figure.
            var rows = await new BoverketClient(_logger, Services.TempDir()).SearchMaterialAsync("steel");

            var steel = Assert.Single(rows);
            Assert.Equal("Steel, reinforcement", steel.Name);
            Assert.Equal(0.83, steel.EmbodiedCarbon, 6);
            Assert.Equal("kgCO2e/kg", steel.CarbonUnit);
            Assert.Equal("EN15804+A1", steel.EpdStage);
        }

        [Fact]
        public async Task CompositeMaterialDatabaseClient_searches_every_database()
        {
            var dir = Services.TempDir();
            // The three clients share one cache folder.
            var composite = new CompositeMaterialDatabaseClient(new IMaterialDatabaseClient[]
            {
                new Co2DataFiClient(_logger, dir), new BoverketClient(_logger, dir), new OekobaudatClient(_logger, dir),
            });

            var rows = await composite.SearchMaterialAsync("concrete");

            // Ordinal sorting fixes the order of the sources, so the comparison does not depend on
            // which client answered first.
            Assert.Equal(new[] { "Boverket Climate Database (Sweden)", "CO2data.fi (Nordic)", "Ökobaudat (Germany)" },
                rows.Select(r => r.Source).Distinct().OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public async Task MaterialDatabaseFactory_picks_the_database_of_the_region()
        {
            // All three region lookups share one folder.
            var dir = Services.TempDir();

            var germany = await MaterialDatabaseFactory.GetClientForRegion("DE", _logger, dir).SearchMaterialAsync("concrete");
            var finland = await MaterialDatabaseFactory.GetClientForRegion("FI", _logger, dir).SearchMaterialAsync("concrete");
            var us = await MaterialDatabaseFactory.GetClientForRegion("US", _logger, dir).SearchMaterialAsync("concrete");

            Assert.Contains(germany, r => r.Source == "Ökobaudat (Germany)");
            Assert.Contains(finland, r => r.Source == "CO2data.fi (Nordic)");
            // The Finnish client does not also return the German database.
            Assert.DoesNotContain(finland, r => r.Source == "Ökobaudat (Germany)");
            // For the US the factory returns a client whose rows come from the EC3 global EPDs.
            Assert.Contains(us, r => r.Source == "EC3 Global EPDs" && r.Name == "Ready-mix concrete C30/37");
        }
    }
}
