/*
 * Exercises dashboard jobs against a shared backend fixture: saving a snapshot file, dumping an
 * analysis run with the materials of each element, building the comparison summary, writing the
 * breakdown workbook, reading a decimal-comma price, and auto-mapping materials through the
 * engine. The constructor runs before each test and rewrites the settings file to point at the
 * fixture's port. View-model tests build a DashboardViewModel without running its constructor.
 * They set only the private fields they need by reflection and call private methods by name. A
 * renamed field or method therefore fails only at run time, because the reflection lookup returns
 * null.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using BrasaVan.AI.Tests;
using BrasaVan.Revit.Services;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.ViewModels;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace BrasaVan.Services.Tests
{
    /// <summary>
    /// Dashboard jobs behind the licence gate: the snapshot file, the run dump, the breakdown workbook and
    /// Auto-map. The view model's constructor needs WPF, so its methods are reached on an instance made
    /// without it, holding only the services those methods use.
    /// </summary>
    [Collection("backend")]
    public class DashboardJobTests
    {
        /// <summary>
        /// Shared by the whole collection; its BaseUrl and ApiKey reach both the settings file and
        /// the engine clients that the tests build.
        /// </summary>
        private readonly BackendFixture _backend;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own fresh
        /// temporary folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("brasavan-dashboard").FullName;

        public DashboardJobTests(BackendFixture backend)
        {
            _backend = backend;
            // Rewrites appsettings.json beside the test assemblies every time a test starts, so
            // each test reads the fixture's current address.
            Settings.PointAt(backend);
        }

        private static DashboardViewModel ViewModel(params (string Field, object Value)[] fields)
        {
            // GetUninitializedObject skips every constructor and field initializer, so every field
            // starts null or zero; a method that touches anything not passed in here will throw.
            var vm = (DashboardViewModel)RuntimeHelpers.GetUninitializedObject(typeof(DashboardViewModel));
            // Names must match private instance fields exactly; an unknown name makes GetField
            // return null, and SetValue then throws a NullReferenceException.
            foreach (var (field, value) in fields)
                typeof(DashboardViewModel).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(vm, value);
            return vm;
        }

        /// <summary>
        /// Returns the method's result boxed as object, a Task for async methods; an exception
        /// thrown inside arrives wrapped in TargetInvocationException, and an overloaded name makes
        /// GetMethod throw AmbiguousMatchException.
        /// </summary>
        private static object? Call(DashboardViewModel vm, string method, params object[] args) =>
            typeof(DashboardViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, args);

        [Fact]
        public void Saved_snapshot_is_the_one_add_snapshot_offers()
        {
            var files = new OptFileService();
            var path = Path.Combine(_dir, "scheme.opt");

            // The assert reads SelectedOptFilePath, so the test passes only if saving also leaves
            // that path pointing at a file that validates.
            files.SaveSnapshot(path, new SSDResult { TotalLifecycleCost = 1000, TotalCarbon = 400, TotalElements = 2 }, "Scheme", "model.rvt");

            // AddSnapshotCommand's CanExecute reads this pair.
            Assert.True(files.ValidateOptFile(files.SelectedOptFilePath));
        }

        [Fact]
        public async Task Analysis_run_is_dumped_with_the_material_each_mixed_element_was_priced_as()
        {
            // Gives the documents folder a fresh temporary location before the run is analysed and
            // dumped.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateTempSubdirectory("brasavan-documents").FullName);
            var model = Path.Combine(_dir, "two-layer-wall.json");
            // One structural wall, 5 m long between levels at 0 and 3, built from 0.2 m of
            // concrete and 0.1 m of mineral wool; the second material has no class and no density.
            File.WriteAllText(model, """
                {"levels": [{"name": "Level 0", "elevation": 0}, {"name": "Level 1", "elevation": 3}],
                 "materials": [{"name": "Concrete C30/37", "class": "Concrete", "density": 2500}, {"name": "Mineral wool"}],
                 "wallTypes": [{"name": "Insulated concrete 300", "layers": [
                    {"function": "Structure", "width": 0.2, "material": "Concrete C30/37"},
                    {"function": "Insulation", "width": 0.1, "material": "Mineral wool"}]}],
                 "elements": [{"kind": "wall", "type": "Insulated concrete 300", "from": [0, 0], "to": [5, 0], "base": "Level 0", "top": "Level 1", "structural": true}]}
                """);
            var doc = new Application().OpenDocumentFile(model);
            // Single throws unless the scan of the model finds exactly one element, the wall.
            var wall = (await new ElementScanner(doc).ScanAsync()).Single();
            // Backdated by one second, so the LastWriteTimeUtc filter below admits the files this
            // run writes and excludes older dumps in the same folder.
            var started = DateTime.UtcNow.AddSeconds(-1);

            // Sends a single element classed as Concrete, under the wall's own material name; the
            // dump this request leaves behind is what the asserts below read.
            await new SustainabilityEngineClient(_backend.BaseUrl, BackendFixture.ApiKey).AnalyzeAsync(new List<ElementDto>
            {
                new() { ElementId = wall.UniqueId, Category = wall.Category, MaterialClass = "Concrete", MaterialName = wall.MaterialName, VolumeM3 = wall.Volume },
            }, new ProjectSettingsDto { Name = "Dump test", Region = "IS" }, null, null, null);

            // As ParityJob finds this job's run.
            var response = new DirectoryInfo(CarbonRunDump.Folder).GetFiles("*_revit.response.json").Single(f => f.LastWriteTimeUtc >= started);
            // The record the engine priced the first element as; the materials file must repeat it
            // as pricedAs.
            var priced = (string?)JObject.Parse(File.ReadAllText(response.FullName))["elements"]![0]!["matched_record_name"];
            Assert.False(string.IsNullOrEmpty(priced));
            // The request and materials files share the response file's stem and differ only in
            // their suffix.
            Assert.True(File.Exists(response.FullName.Replace(".response.json", ".request.json")));
            var materials = JObject.Parse(File.ReadAllText(response.FullName.Replace(".response.json", ".materials.json")));
            var element = materials["elements"]!.Single();
            Assert.Equal(wall.UniqueId, (string?)element["elementId"]);
            Assert.Equal(priced, (string?)element["pricedAs"]);
            // Both wall layers are listed, even though only one material was sent for pricing.
            Assert.Equal(2, element["materials"]!.Count());
        }

        [Fact]
        public void Comparison_summary_sets_the_loaded_baseline_snapshot_against_the_current_design()
        {
            // Only the current result is set; the baseline has to come from the snapshot data of
            // the first bar.
            var vm = ViewModel(("_currentResult", new SSDResult { TotalCarbon = 400 }));
            typeof(DashboardViewModel).GetProperty(nameof(DashboardViewModel.ComparisonCostChartData))!.SetValue(vm, new System.Collections.ObjectModel.ObservableCollection<CategoryComparisonItem>());
            // The bar order matters: the snapshot at 900 comes first and becomes the baseline, and
            // the current design at 400 comes last.
            typeof(DashboardViewModel).GetProperty(nameof(DashboardViewModel.ComparisonBarChartData))!.SetValue(vm, new System.Collections.ObjectModel.ObservableCollection<SnapshotBarItem>
            {
                new() { Name = "Scheme A", SnapshotData = new OptSnapshot { Metrics = new MetricsModel { TotalCarbon = 900 }, Breakdown = new BreakdownModel() } },
                new() { Name = "Current Design", IsCurrent = true, TotalCarbon = 400 },
            });

            // As adding snapshots does, with the first bar the baseline.
            Call(vm, "RegenerateComparisonBars");

            // Both the current bar and _currentResult hold 400, so this assert cannot tell which
            // of the two the summary read.
            Assert.Equal(900, vm.ComparisonResult.Baseline.Metrics.TotalCarbon);
            Assert.Equal(400, vm.ComparisonResult.Current.Metrics.TotalCarbon);
        }

        [Fact]
        public void Breakdown_workbook_type_and_element_sheets_hold_the_text_without_csv_quotes()
        {
            var vm = ViewModel();
            // One Walls category with one element; the Source text contains double quotes, which
            // must come through in the cell as typed.
            typeof(DashboardViewModel).GetProperty(nameof(DashboardViewModel.FilteredCategoryBreakdown))!.SetValue(vm,
                new System.Collections.ObjectModel.ObservableCollection<CategoryBreakdownViewModel>
                {
                    new() { Category = "Walls", Elements = { new CategoryElementRow
                    {
                        ElementId = 7, Element = "Basic Wall 7", FamilyName = "Basic Wall", TypeName = "Concrete 200",
                        Material = "Concrete C30/37", MatchedRecord = "Ready-mix concrete, C30/37", Source = "Example \"EPD\" library", VolumeM3 = 2, CarbonKg = 500,
                    } } },
                });
            using var package = new ExcelPackage();

            // The test creates the package and disposes it, so the method only adds sheets to it.
            Call(vm, "AddBreakdownTypeSheets", package);

            // Row 5 holds the first element in both sheets; the matched record is in column 5 on
            // Types and column 6 on Elements, and its comma must not split it into two cells.
            Assert.Equal("Ready-mix concrete, C30/37", package.Workbook.Worksheets["Types"].Cells[5, 5].Text);
            Assert.Equal("Example \"EPD\" library", package.Workbook.Worksheets["Types"].Cells[5, 6].Text);
            Assert.Equal("Ready-mix concrete, C30/37", package.Workbook.Worksheets["Elements"].Cells[5, 6].Text);
        }

        [Fact]
        public void Electricity_price_typed_with_a_decimal_comma_is_taken_as_typed()
        {
            var vm = ViewModel();

            vm.ElectricityPriceText = "0,25";

            // "0,25" must give 0.25 rather than 25 or a parse failure; the comparison is rounded
            // to 9 decimal places.
            Assert.Equal(0.25, vm.ElectricityPrice, 9);
        }

        [Fact]
        public async Task Auto_map_takes_its_records_from_the_engine_match()
        {
            // Only the engine client is set, so the auto-map path must need nothing else from the
            // view model.
            var vm = ViewModel(("_sustainabilityEngineClient", new SustainabilityEngineClient(_backend.BaseUrl, BackendFixture.ApiKey)));
            // One unmapped Concrete row with 10 m³, sent as if the mapping page had requested an
            // auto-map.
            var row = new CarbonMaterialMapping
            {
                FamilyName = "Basic Wall", FamilyTypeName = "Concrete 200", OriginalRevitMaterialName = "Concrete, Cast-in-Place C30/37",
                MaterialClass = "Concrete", Category = "Walls", TotalVolumeM3 = 10,
            };

            // The mapping page's RequestAutoMap.
            var mapped = Assert.Single(await (Task<IEnumerable<CarbonMaterialMapping>>)Call(vm, "ProcessUnmappedMaterialsAsync", new List<CarbonMaterialMapping> { row })!);

            // A Database source, a positive carbon factor and a source other than "Class estimate"
            // together show that the record came from an engine match.
            Assert.Equal(MappingSource.Database, mapped.Source);
            Assert.NotEqual("Class estimate", mapped.DatabaseSource);
            Assert.True(mapped.EmbodiedCarbonKgCo2eM3 > 0);
        }
    }
}
