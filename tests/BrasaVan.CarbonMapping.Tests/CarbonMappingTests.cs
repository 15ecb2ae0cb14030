/*
 * Tests the carbon mapping workflow without Revit: the export model and its workbook, category
 * totals and their rounding, the auto-map review and run scope, class price plans, cost stamping
 * from the material browser, the browser's handling of a late search answer, and the layer edit
 * session. Each test gets its own temporary folder for the mapping, layer, library and cost files
 * the services write, and the whole folder is deleted after the test. Two helpers build the rows,
 * one a database match and one a class estimate, so tests differ only in names, carbon intensity,
 * volume and count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrasaVan.CarbonMapping.Export;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Core.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using OfficeOpenXml;
using Xunit;

namespace BrasaVan.CarbonMapping.Tests
{
    public class CarbonMappingTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance; xUnit creates a new instance for each test, so tests never
        /// share a folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "bv013-" + Guid.NewGuid().ToString("N"));
        private readonly CarbonMappingService _service;

        public CarbonMappingTests()
        {
            Directory.CreateDirectory(_dir);
            // The mapping service writes its file inside the test folder.
            _service = new CarbonMappingService(Path.Combine(_dir, "carbon_mappings.json"));
        }

        /// <summary>
        /// Deletes the folder recursively, with every file the services wrote in it.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        // A database match: a positive ECI from a named database.
        private FamilyMappingRow Matched(string family, string type, string category, double eci, double volume, int count, double cost = 0) =>
            new FamilyMappingRow(new CarbonMaterialMapping
            {
                FamilyName = family, FamilyTypeName = type, Category = category, MaterialClass = "Concrete",
                MaterialDataName = "Ready-mix C30/37", DatabaseSource = "Ökobaudat", Source = MappingSource.Database,
                EmbodiedCarbonKgCo2eM3 = eci, CarbonUnit = "kgCO2e/m3", CarbonConfidence = 0.8,
                TotalVolumeM3 = volume, InstanceCount = count,
                CostEurM3 = cost, CostSource = cost > 0 ? "Vendor list" : null,
            }, _service);

        // A class estimate: the class average stands in for a record.
        private FamilyMappingRow Estimated(string family, string type, string category, double eci, double volume, int count) =>
            new FamilyMappingRow(new CarbonMaterialMapping
            {
                FamilyName = family, FamilyTypeName = type, Category = category, MaterialClass = "Concrete",
                DatabaseSource = MappingStatus.ClassEstimateLabel, Source = MappingSource.Default,
                EmbodiedCarbonKgCo2eM3 = eci, CarbonUnit = "kgCO2e/m3", TotalVolumeM3 = volume, InstanceCount = count,
            }, _service);

        [Fact]
        public void Export_builds_the_model_from_rows_and_writes_a_workbook_that_reads_back()
        {
            var rows = new List<IMappingRow>
            {
                Matched("Basic Wall", "Concrete 200", "Walls", 300, 10, 4, cost: 150),
                Estimated("Floor", "Slab 250", "Floors", 200, 5, 2),
            };

            // Carbon is ECI times volume: walls 300 × 10 = 3000 and floors 200 × 5 = 1000 kgCO2e,
            // 4000 in all; cost is 150 × 10 m3 = 1500, since the estimate has no price.
            var model = MappingExportBuilder.Build(rows, "Test project", new DateTime(2026, 1, 5), "€");

            Assert.Equal(4000, model.TotalCarbonKgCo2e, 6);
            Assert.Equal(new[] { "Walls", "Floors" }, model.Categories.Select(c => c.Name));
            Assert.Equal(1500, model.TotalCost, 6);
            var verified = model.Sources.Single(s => s.Kind == MappingStatusKind.Verified);
            Assert.Equal(3000, verified.CarbonKgCo2e, 6);
            // The verified wall row holds 3000 of the 4000 kg, so its share is 75 percent.
            Assert.Equal(75, verified.CarbonPercent, 6);
            Assert.Equal(MappingStatusKind.ClassAverage, model.Categories[1].Rows.Single().Status);

            string path = Path.Combine(_dir, "out", "mapping.xlsx");
            // The out folder is not created beforehand, so the export must create it.
            MappingExcelExportService.Export(model, path);

            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                Assert.Equal(new[] { "Summary", "Material Mapping", "Legend" }, package.Workbook.Worksheets.Select(w => w.Name));
                var sheet = package.Workbook.Worksheets["Material Mapping"];
                var columns = MappingExportColumns.For(model).Select(c => c.Key).ToList();
                // Turns a column key into the sheet's 1-based column number; a missing key would
                // give 0.
                int Col(string key) => columns.IndexOf(key) + 1;
                // The asserted cells fix the sheet layout: the Walls heading on row 5, its wall
                // row on 6, the floor row on 8 and the total on 9.
                Assert.Equal("Walls", sheet.Cells[5, 1].Text);
                Assert.Equal("Basic Wall", sheet.Cells[6, Col("family")].Text);
                Assert.Equal(3000d, Convert.ToDouble(sheet.Cells[6, Col("carbon")].Value));
                Assert.Equal(MappingExportBuilder.StatusEstimate, sheet.Cells[8, Col("status")].Text);
                Assert.Equal("Total A1-A3", sheet.Cells[9, 1].Text);
            }
        }

        [Fact]
        public void Category_totals_order_by_carbon_and_count_what_is_identified()
        {
            var rows = new List<IMappingRow>
            {
                Estimated("Floor", "Slab 250", "Floors", 200, 5, 2),
                Matched("Basic Wall", "Concrete 200", "Walls", 300, 10, 4),
                Matched("Basic Wall", "Concrete 300", "Walls", 300, 2, 1),
            };

            // Floors comes first in the input, but Walls carries 300 × 10 + 300 × 2 = 3600 kg
            // against 1000, so Walls is listed first; its 4 + 1 = 5 elements are all identified.
            var totals = MappingCategoryTotals.Compute(rows, true);

            Assert.Equal(new[] { "Walls", "Floors" }, totals.Select(t => t.Category));
            Assert.Equal(3600, totals[0].TotalCarbonKgCo2e);
            Assert.Equal(5, totals[0].ElementCount);
            Assert.Equal(5, totals[0].CarbonIdentifiedElementCount);
            // The class estimate identifies none of its elements, and its 5 m3 count as volume
            // without an assigned ECI.
            Assert.Equal(0, totals[1].CarbonIdentifiedElementCount);
            Assert.Equal(5, totals[1].UnassignedEciVolumeM3);
        }

        [Fact]
        public void Whole_kilogram_rounding_keeps_the_categories_adding_up_to_the_rounded_total()
        {
            // The values add up to exactly 4.0 but each rounds to 1, giving 3; the missing
            // kilogram goes to the first 1.4 so the parts add up to 4.
            var rounded = MappingCategoryTotals.RoundToTotal(new[] { 1.4, 1.4, 1.2 });

            Assert.Equal(4, rounded.Sum());
            Assert.Equal(new[] { 2d, 1d, 1d }, rounded);
        }

        [Fact]
        public void Auto_map_review_lists_what_is_new_unmatched_or_not_run()
        {
            var mappedNow = Matched("Basic Wall", "Concrete 200", "Walls", 300, 10, 4);
            var notRun = Estimated("Floor", "Slab 250", "Floors", 200, 5, 2);
            var unmatched = Estimated("Roof", "Deck", "Roofs", 100, 8, 1);
            var untouched = Matched("Column", "C40", "Columns", 350, 1, 3);

            // mappedNow is the only row mapped in this run and notRun the only one not attempted;
            // attempted is 3 for four rows.
            var review = AutoMapping.BuildReview(new IMappingRow[] { mappedNow, notRun, unmatched, untouched },
                new HashSet<string> { mappedNow.MappingKey }, new HashSet<string> { notRun.MappingKey }, attempted: 3);

            // Three rows are listed for four types, and both the not-run row and the unmatched
            // estimate count as unmapped.
            Assert.Equal(new[] { AutoMapState.NotRun, AutoMapState.Unmapped, AutoMapState.HighConfidence }, review.Rows.Select(r => r.State));
            Assert.Equal(1, review.MappedNow);
            Assert.Equal(2, review.Unmapped);
            // The service is expected to be reported unavailable here, where one row went
            // unattempted.
            Assert.True(review.ServiceUnavailable);
            Assert.Equal(4, review.TotalTypes);
        }

        [Fact]
        public void Run_scope_takes_every_row_but_the_users_own_or_the_picked_types_with_their_layers()
        {
            var wall = Matched("Basic Wall", "Concrete 200", "Walls", 300, 10, 4);
            var floor = Estimated("Floor", "Slab 250", "Floors", 200, 5, 2);
            var mine = Matched("Column", "C40", "Columns", 350, 1, 3);
            mine.ECI = 320; // a value typed by the user makes the row the user's own
            // A layer override on the wall's type, built on the wall's mapping, so it travels with
            // the wall row in the run scope.
            var layer = new LayerMappingRow(new LayerMaterialOverride { FamilyName = "Basic Wall", FamilyTypeName = "Concrete 200", LayerIndex = 0 },
                new LayerMaterialOverrideService(Path.Combine(_dir, "layers.json")), wall.GetMapping());
            var all = new IMappingRow[] { wall, floor, mine, layer };

            // With no pick, every row except the user's own is mapped, the layer included.
            Assert.Equal(new IMappingRow[] { wall, floor, layer }, MappingRunScope.RowsToMap(all, null));
            // Picking the wall brings its layer along but not the floor.
            Assert.Equal(new IMappingRow[] { wall, layer }, MappingRunScope.RowsToMap(all, new IMappingRow[] { wall }));
            // The user's own row is mapped when it is picked explicitly.
            Assert.Equal(new IMappingRow[] { mine }, MappingRunScope.RowsToMap(all, new IMappingRow[] { mine }));
        }

        [Fact]
        public void Class_price_plan_names_what_is_left_out_in_the_price_form()
        {
            var row = Estimated("Floor", "Slab 250", "Floors", 200, 5, 2);
            double planned = 0;
            // The plan callback is replaced so the test sees the euro price the row passes in and
            // can hand back a plan with two density gaps and one volume gap.
            row.PlanPrice = (origin, eur, unit, all) =>
            {
                planned = eur;
                var plan = new ClassPricePlan { NeedsDensity = 2, NeedsVolume = 1 };
                plan.Apply.Add(new KeyValuePair<FamilyMappingRow, double>(origin, eur));
                return plan;
            };

            // The price is typed with a decimal comma and must be read as 120.5.
            row.PriceText = "120,5";

            Assert.True(row.CanSavePrice);
            // The typed price is in the chosen currency; the plan gets it in euro.
            double rate = BrasaVan.Sustainability.Pricing.CurrencyProvider.Instance.ExchangeRate;
            // The typed value is divided by the exchange rate to get euro; a rate of zero or below
            // leaves the value as typed.
            Assert.Equal(rate > 0 ? 120.5 / rate : 120.5, planned, 9);
            // The preview counts the one applied row and spells out each gap in singular or
            // plural.
            Assert.Equal("Prices 1 row. Left without a price: 2 rows need a density, 1 row needs a volume.", row.PricePreviewText);
            // An empty plan leaves nothing out, so its text is empty.
            Assert.Equal(string.Empty, new ClassPricePlan().LeftOutText);
        }

        [Fact]
        public void A_browser_pick_stamps_its_price_on_the_class_the_row_carries_in_the_dashboards_cost_table()
        {
            // The dashboard hands in the cost service its Library tab lists and each analysis prices with.
            var costs = new CostDataService(_dir);
            // TypeCostPricer.Library is static, so this cost service stays set for any later code
            // in the same process.
            TypeCostPricer.Library = costs;
            var row = new FamilyMappingRow(new CarbonMaterialMapping
            {
                FamilyName = "Glulam Column", FamilyTypeName = "GL30c 140x360", Category = "Structural Columns", MaterialClass = "Wood",
            }, _service);

            // The pick carries 1234 €/m3 and is stamped on the row's class, Wood.
            MaterialMappingViewModel.StampPickedClassCost(row, new CostProductRow { Name = "Glulam GL30c", PriceEurM3 = 1234, Source = "Vendor list" });
            // A Library-tab edit of another class saves the table over the file.
            costs.SetCost("Concrete", 250);

            // Wood must keep 1234 in memory and, after the Concrete edit rewrote the file, in a
            // fresh service reading the same folder, with User as its source.
            Assert.Equal(1234, costs.GetCost("Wood"), 0);
            var wood = new CostDataService(_dir).GetAllCosts().Single(c => c.MaterialClass == "Wood");
            Assert.Equal(1234, wood.UnitCost, 0);
            Assert.Equal("User", wood.Source);
        }

        // A database whose search answers only when the test says so.
        private sealed class PendingClient : BrasaVan.Sustainability.Interfaces.IMaterialDatabaseClient
        {
            /// <summary>
            /// The search task completes only when the test sets this result.
            /// </summary>
            public readonly System.Threading.Tasks.TaskCompletionSource<List<MaterialData>> Answer = new();
            public string DatabaseName => "Pending";
            public string[] SupportedRegions => new string[0];
            public System.Threading.Tasks.Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10) => Answer.Task;
        }

        [Fact]
        public void Browser_drops_a_late_answer_from_the_source_it_left()
        {
            var co2 = new PendingClient();
            // Two pending clients stand in for the two databases; only the first one later gets an
            // answer.
            var browser = new CarbonDatabaseBrowserViewModel("Basic Wall", "Concrete 200", co2, new PendingClient(), _service);
            // Activating on the first database starts a search on co2 that stays pending.
            browser.Activate("Basic Wall", "Concrete 200", "CO2data.fi Nordic");

            // Switching database leaves the first search outstanding, and its answer arrives only
            // afterwards.
            browser.SelectedDatabase = "Ökobaudat DE/AT/CH";
            co2.Answer.SetResult(new List<MaterialData> { new MaterialData { Name = "Nordic concrete" } });

            Assert.Empty(browser.Results);
            // The late answer neither fills the results nor leaves the browser busy.
            Assert.False(browser.IsBusy);
        }

        [Fact]
        public void Layer_edit_session_applies_the_stack_refuses_a_layer_without_thickness_and_resets()
        {
            AssemblyEditResult result = null;
            var start = new[]
            {
                new AssemblyLayer { MaterialName = "Concrete", MaterialClass = "Concrete", ThicknessMm = 200, EmbodiedCarbon = 300, CarbonUnit = "kgCO2e/m3" },
                new AssemblyLayer { MaterialName = "Mineral wool", MaterialClass = "Insulation", ThicknessMm = 100, EmbodiedCarbon = 60, CarbonUnit = "kgCO2e/m3" },
            };
            // The picker delegate returns no layer, and the result callback keeps each outcome so
            // every command's effect can be checked; the last callback does nothing.
            var session = new LayerEditSession("Basic Wall: Concrete 200", start, "Wall A",
                new AssemblyLibraryService(Path.Combine(_dir, "library.json")), (m, c) => System.Threading.Tasks.Task.FromResult<AssemblyLayer>(null),
                r => result = r, () => { });

            session.ApplyCommand.Execute(null);
            Assert.Equal(new[] { "Concrete", "Mineral wool" }, result.Layers.Select(l => l.MaterialName));
            Assert.Equal("Wall A", result.AssemblyName);
            Assert.False(result.ResetToModel);

            result = null;
            // Zeroing the second layer's thickness makes the next apply refuse.
            session.Layers[1].Layer.ThicknessMm = 0;
            session.ApplyCommand.Execute(null);
            Assert.Null(result);
            // The message numbers layers from 1, so index 1 is reported as Layer 2.
            Assert.StartsWith("Layer 2 has no thickness", session.Message);

            session.ResetCommand.Execute(null);
            // Reset reports through the same result callback, with ResetToModel set.
            Assert.True(result.ResetToModel);
        }
    }
}
