/*
 * Unit tests for the sustainability services, each building its inputs in memory or in its own
 * TempDir. They cover name matching and its evaluation rates, enriching elements from a material
 * database, persisting carbon mappings and assembly libraries, how unreadable files are handled,
 * attribute parsing, report text, climate references, the EPD clients and their composite, and
 * comparing snapshots. The tests share no state, and each temporary directory is disposed at the
 * end of its test through a using declaration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Evaluation;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;
using Xunit;

namespace BrasaVan.Sustainability.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Builds a material record with fixed density, source and confidence, so that each test
        /// varies only the name, factor, unit and category. The defaults give a concrete record
        /// measured per cubic metre.
        /// </summary>
        private static MaterialData Record(string name, double carbon, string unit = "kgCO2e/m3", string category = "Concrete")
            => new MaterialData { Name = name, Category = category, EmbodiedCarbon = carbon, CarbonUnit = unit, Density = 2400, Source = "BM Valla", Confidence = 0.9 };

        [Fact]
        public void MatchScorer_PicksTheRecordOfTheNamedGrade()
        {
            // The query names grade C30/37, so the record carrying that grade must outrank both
            // the lower-grade concrete and the steel record of another class.
            var query = new MatchQuery { MaterialClass = "Concrete", MaterialName = "Concrete C30/37", Category = "Floors", Market = "IS" };
            var pool = new List<MaterialData>
            {
                Record("Concrete C25/30", 250),
                Record("Concrete C30/37 (BM Valla)", 280),
                Record("Hot-rolled steel section S355", 1.1, "kgCO2e/kg", "Steel"),
            };

            // ScoreAll scores every record in the pool against the query, and Best takes the
            // highest-scoring entry from that list.
            var best = MatchScorer.Best(MatchScorer.ScoreAll(query, pool));

            Assert.Equal("Concrete C30/37 (BM Valla)", best.Candidate.Name);
        }

        [Fact]
        public void MatchingEvaluator_RatesAreSharesOfThePooledEntries()
        {
            // There are five gold entries that all accept C30, but only g1 to g4 get a captured
            // pool, so g5 must drop out of every denominator.
            var gold = Enumerable.Range(1, 5).Select(i => new GoldEntry { Id = "g" + i, AcceptAny = new List<string> { "C30" } }).ToList();
            // Pools 1 to 3 hold a C30/37 record and pool 4 holds a C25/30 record, so 3 of the 4
            // pooled entries contain an accepted name.
            var pools = new PoolFile { Pools = Enumerable.Range(1, 4).Select(i => new CapturedPool
            {
                GoldId = "g" + i, Candidates = new List<MaterialData> { Record(i < 4 ? "Concrete C30/37" : "Concrete C25/30", 280) },
            }).ToList() };

            // The ranking function gives each candidate a score of 1.0 in pool order. With one
            // candidate per pool, recall, top-1 and top-3 therefore all come out as 3 / 4 = 0.75.
            var summary = MatchingEvaluator.Evaluate("first", gold, pools, (entry, pool) => pool.Select(m => (m, 1.0)).ToList());

            Assert.Equal(4, summary.WithPool);
            Assert.Equal(0.75, summary.RetrievalRecall, 9);
            Assert.Equal(0.75, summary.Top1, 9);
            Assert.Equal(0.75, summary.Top3, 9);
        }

        [Fact]
        public async Task MaterialEnrichment_FillsElementsFromTheDatabase()
        {
            // The cost service reads from the same empty temporary directory, so the expected
            // material cost is taken from that service rather than from a fixed number.
            using var tmp = new TempDir();
            var db = new MaterialDatabase();
            db.UpsertMaterial(Record("Concrete C30/37 (BM Valla)", 280));
            var costs = new CostDataService(tmp.Path);
            var service = new MaterialEnrichmentService(new CalculationLogger(), costs, tmp.Path);
            var elements = new List<ElementData>
            {
                new ElementData { ElementId = 1, Category = "Floors", MaterialClass = "Concrete", MaterialName = "Concrete C30/37", Volume = 10 },
                new ElementData { ElementId = 2, Category = "Floors", MaterialClass = "Concrete", MaterialName = "Concrete C30/37", Volume = 5 },
                new ElementData { ElementId = 3, Category = "Floors", MaterialClass = "Concrete", MaterialName = "Concrete C30/37", Volume = 2,
                    EmbodiedCarbon = 150, CarbonUnit = "kgCO2e/m3", HasInstanceCarbonOverride = true },
            };

            // The three elements share one material name. The counts below expect one database
            // match (a single trace) and one cache hit among them.
            var result = await service.EnrichElementsAsync(elements, "IS", db, 100);

            Assert.Equal(3, result.ElementsEnriched);
            Assert.Equal(1, result.CacheHits);
            Assert.All(elements.Take(2), e => Assert.Equal("Concrete C30/37 (BM Valla)", e.MatchedRecordName));
            // Element 3 has an override factor of 150 per m3, so 150 × 2 m3 = 300, where the
            // record's factor would give 280 × 2 = 560.
            Assert.Equal(300, elements[2].TotalCarbon, 6); // the instance override's factor, not the record's
            // The record's factor applies here: 280 kgCO2e/m3 × 10 m3 = 2800.
            Assert.Equal(2800, elements[0].TotalCarbon, 6);
            Assert.Equal(costs.GetPriceOrZero("Concrete"), elements[0].MaterialCost, 6);
            // The carbon cost of 280 equals 2800 kg × 100 / 1000, using the 100 passed to
            // EnrichElementsAsync.
            Assert.Equal(280, elements[0].CarbonCost, 6);
            Assert.Single(service.MatchTraces);
        }

        [Fact]
        public void CarbonMappingService_SavedUserMappingIsFoundAndAppliedAfterReload()
        {
            using var tmp = new TempDir();
            var file = Path.Combine(tmp.Path, "carbon_mappings.json");
            // One instance writes the mapping and a second instance reads the same file, so the
            // test checks the round trip through disk and not an in-memory copy.
            var first = new CarbonMappingService(file);
            first.UpsertMapping(new CarbonMaterialMapping
            {
                FamilyName = "Floor", FamilyTypeName = "Slab 250", MaterialClass = "Concrete", OriginalRevitMaterialName = "Concrete",
                MaterialDataName = "Ready-mix concrete C30/37", DatabaseSource = "BM Valla", EmbodiedCarbonKgCo2eM3 = 280,
                Source = MappingSource.UserOverride,
            }, "manual");
            first.Save();

            var second = new CarbonMappingService(file);
            second.Load();
            // The element is matched by family and type name, and its material name equals the
            // mapping's original Revit material name.
            var element = new ElementData { FamilyName = "Floor", FamilyTypeName = "Slab 250", MaterialName = "Concrete", Volume = 3 };
            second.ApplyMappingsToElements(new[] { element });

            Assert.Equal("Ready-mix concrete C30/37", second.FindMapping("Floor", "Slab 250").MaterialDataName);
            Assert.Equal(280, element.EmbodiedCarbon);
            Assert.Equal("Ready-mix concrete C30/37", element.CarbonRecordNameOverride);
            Assert.Equal("BM Valla", element.CarbonDatabaseSourceOverride);
        }

        [Fact]
        public void CarbonMappingService_KeepsAnUnreadableMappingsFileThroughTheNextSave()
        {
            using var tmp = new TempDir();
            var file = Path.Combine(tmp.Path, "carbon_mappings.json");
            // This is deliberately cut-off JSON that cannot be parsed.
            const string truncated = "{\"Mappings\": {\"Floor|Slab 250\": {\"FamilyName\": \"Floor\"";
            File.WriteAllText(file, truncated);
            var service = new CarbonMappingService(file);

            // Load fails on the bad file. The following Save must keep the old text in a ".bak"
            // file beside it, so the user's unreadable mappings are not lost.
            service.Load();
            service.Save();

            Assert.Equal(truncated, File.ReadAllText(file + ".bak"));
        }

        [Fact]
        public void AssemblyLibraryService_SaveLeavesAnUnreadableLibraryAsItIs()
        {
            using var tmp = new TempDir();
            var file = Path.Combine(tmp.Path, "assembly_library.json");
            const string truncated = "[{\"Name\": \"Wall A\", \"Layers\": [";
            File.WriteAllText(file, truncated);

            // Saving into a library that cannot be read returns an error instead of overwriting
            // the file, and the file must stay byte-for-byte unchanged.
            var error = new AssemblyLibraryService(file).Save("Wall B", new[] { new AssemblyLayer { MaterialName = "Concrete", ThicknessMm = 200 } });

            Assert.NotNull(error);
            Assert.Equal(truncated, File.ReadAllText(file));
        }

        [Fact]
        public void MaterialDatabase_BlankNameFallsBackToTheClass()
        {
            // The name " - " carries no usable text, so the lookup has to fall back to the "Steel"
            // class; no third argument is given.
            var found = new MaterialDatabase().FindMaterial("Steel", " - ", null);

            Assert.Equal("Steel", found.Category);
        }

        [Fact]
        public void MaterialAttributeParser_TakesNoSuffixFromTheNextWord()
        {
            // B500 is read as written and takes no letters from the following word, while GL24
            // followed by a word yields no timber class at all.
            Assert.Equal("B500", MaterialAttributeParser.Parse("Reinforcing steel B500 bars").SteelGrade);
            Assert.Null(MaterialAttributeParser.Parse("Glulam GL24 columns").TimberClass);
        }

        [Fact]
        public void MarkdownReporter_ReportCarriesTheTotals()
        {
            var result = new SSDResult
            {
                TotalCarbon = 12345, MaterialCost = 50000, TotalCarbonCost = 1234.5, TotalCost = 51234.5, TotalLifecycleCost = 51234.5,
                GrossFloorArea = 100, R_SSD = 512.345, CategoryBreakdown = new List<CategoryBreakdown>
                {
                    new CategoryBreakdown { Category = "Floors", ElementCount = 2, TotalCarbon = 12345, MaterialCost = 50000, TotalCarbonCost = 1234.5, TotalCost = 51234.5 },
                },
            };

            // The report must carry the project line, the category name and the total formatted
            // with N0.
            var report = new MarkdownReporter().GenerateReport(result, "Test Project");

            Assert.Contains("**Project:** Test Project", report);
            Assert.Contains("Floors", report);
            // N0 uses the current culture, so this check holds whatever group separator the test
            // host uses.
            Assert.Contains(12345.ToString("N0"), report);
        }

        [Fact]
        public void ClimateService_BuiltInReferenceIsTheCitysOfflineRecord()
        {
            using var tmp = new TempDir();
            var service = new ClimateService(new CalculationLogger(), tmp.Path);
            // The first built-in city is looked up in upper case. Getting back its own spelling
            // shows the lookup ignores case and returns the stored name.
            var city = ClimateService.BuiltInCityNames[0];

            var reference = service.GetBuiltInReference(city.ToUpperInvariant());

            Assert.Equal(city, reference.City);
            Assert.True(reference.IsOfflineEstimate);
            Assert.Equal(ClimateService.OfflineSourceLabel, reference.Source);
            // A city that is not built in gives null rather than an estimate.
            Assert.Null(service.GetBuiltInReference("Atlantis"));
        }

        [Fact]
        public async Task EmbeddedClients_ReadTheirData()
        {
            var bmValla = await new BmVallaEpdClient().SearchMaterialAsync("C30/37");
            var glulam = await new ManufacturerEpdClient().SearchMaterialAsync("Glulam");

            // Exactly one BM Valla record matches C30/37, and its embodied carbon must equal its
            // fossil plus land-use GWP parts to 9 decimals.
            var concrete = Assert.Single(bmValla);
            Assert.Equal("BM Valla", concrete.Source);
            Assert.Equal(concrete.GwpFossil + concrete.GwpLuluc, concrete.EmbodiedCarbon, 9);
            Assert.NotEmpty(glulam);
            Assert.All(glulam, g => Assert.True(ManufacturerEpdClient.IsManufacturerSource(g.Source)));
        }

        /// <summary>
        /// This client throws on every search, so the composite test can check that one failing
        /// source does not break the merged search.
        /// </summary>
        private sealed class BrokenClient : IMaterialDatabaseClient
        {
            public string DatabaseName => "Broken";
            public string[] SupportedRegions => new[] { "XX" };
            public Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10)
                => throw new InvalidOperationException("offline");
        }

        [Fact]
        public async Task CompositeClient_MergesSourcesAndSurvivesAFailingOne()
        {
            // The failing client sits between the two working ones, so the clients after it must
            // still be queried.
            var composite = new CompositeMaterialDatabaseClient(new IMaterialDatabaseClient[]
            {
                new BmVallaEpdClient(), new BrokenClient(), new ManufacturerEpdClient(),
            });

            // "steel" is expected to return only manufacturer records, and "Steypa" only BM Valla
            // records.
            var hits = await composite.SearchMaterialAsync("steel");
            var concrete = await composite.SearchMaterialAsync("Steypa");

            Assert.NotEmpty(hits);
            Assert.All(hits, h => Assert.True(ManufacturerEpdClient.IsManufacturerSource(h.Source)));
            Assert.All(concrete, h => Assert.Equal("BM Valla", h.Source));
            // The composite's regions are the union of every client's regions, including those of
            // the failing client, whose region list does not throw.
            Assert.Contains("IS", composite.SupportedRegions);
            Assert.Contains("XX", composite.SupportedRegions);
        }

        [Fact]
        public void OptSnapshots_SaveLoadAndCompare()
        {
            using var tmp = new TempDir();
            var files = new OptFileService();
            // Builds a result with one Floors category whose values equal the totals, so both
            // snapshots share exactly one category to compare.
            SSDResult Result(double carbon, double cost) => new SSDResult
            {
                TotalCarbon = carbon, TotalLifecycleCost = cost, MaterialCost = cost, TotalElements = 2,
                CategoryBreakdown = new List<CategoryBreakdown> { new CategoryBreakdown { Category = "Floors", TotalCarbon = carbon, MaterialCost = cost } },
            };
            var basePath = Path.Combine(tmp.Path, "base.opt");
            var currentPath = Path.Combine(tmp.Path, "current.opt");
            files.SaveSnapshot(basePath, Result(1000, 2000), "P", "model.rvt");
            files.SaveSnapshot(currentPath, Result(800, 2500), "P", "model.rvt");

            Assert.True(files.ValidateOptFile(basePath));
            // ValidateOptFile gives false for a path that does not exist rather than throwing.
            Assert.False(files.ValidateOptFile(Path.Combine(tmp.Path, "missing.opt")));
            var comparison = new ComparisonService().Compare(files.LoadSnapshot(basePath), files.LoadSnapshot(currentPath));

            // The deltas are current minus base: 800 − 1000 = −200 carbon and 2500 − 2000 = 500
            // cost. The percentage is −200 / 1000 = −20.
            Assert.Equal(-200, comparison.Deltas.CarbonDelta, 6);
            Assert.Equal(500, comparison.Deltas.CostDelta, 6);
            Assert.Equal(-20, comparison.Deltas.CarbonDeltaPercent, 6);
            Assert.Equal("Floors", Assert.Single(comparison.CategoryComparisons).Category);
        }
    }
}
