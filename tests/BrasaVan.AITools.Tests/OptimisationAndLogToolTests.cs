/*
 * Runs AI tools through ToolSession on an analysis produced by the stub backend, plus the two
 * tools that read logs. Expected values are recomputed from the returned analysis rather than
 * fixed, so the tests hold whatever elements the backend reports. The log tests write their own
 * input first: a service log file under the Documents folder, and a line in the current session
 * log.
 */
using Autodesk.Revit.DB;
using BrasaVan.AI.Tests;
using DalmeZa;
using Xunit;

namespace BrasaVan.AITools.Tests
{
    /// <summary>The optimisation tools on the engine stand-in's analysis, and the two log readers.</summary>
    [Collection("backend")]
    public class OptimisationAndLogToolTests
    {
        private readonly BackendFixture _backend;
        public OptimisationAndLogToolTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task Available_materials_add_up_the_analysis_per_material_class()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);

            // sort_by "carbon" orders the material classes by total carbon, highest first.
            var r = await s.Run("get_available_materials", new { sort_by = "carbon" }, analysis);

            Assert.True((bool)r["success"]);
            var concrete = r["materials"].Single(m => (string)m["material_class"] == "Concrete");
            var rows = analysis.Elements.Where(e => e.MaterialClass == "Concrete").ToList();
            Assert.Equal(rows.Count, (int)concrete["element_count"]);
            // Totals are rounded to one decimal.
            Assert.Equal(Math.Round(rows.Sum(e => e.Sustainability.CarbonKgCo2eq), 1), (double)concrete["total_carbon_kg_co2e"]);
            Assert.Equal("Concrete", (string)r["materials"][0]["material_class"]);   // the most carbon first
        }

        [Fact]
        public async Task Optimisation_suggestion_prices_a_material_substitution()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);

            // The category filter picks the Structural Framing elements.
            var r = await s.Run("suggest_optimization_for_element", new { category = "Structural Framing" }, analysis);

            Assert.True((bool)r["success"]);
            var framing = analysis.Elements.Where(e => e.Category == "Structural Framing").ToList();
            Assert.Equal(framing.Count, (int)r["element_count"]);
            var total = framing.Sum(e => e.Sustainability.CarbonKgCo2eq);
            var substitution = r["suggestions"].Single(x => (string)x["type"] == "material_substitution");
            // The substitution saving is 30% of the category's carbon, rounded to one decimal. For
            // example, a total of 1234 kg gives 370.2 kg.
            Assert.Equal(Math.Round(total * 0.30, 1), (double)substitution["estimated_carbon_saving_kg"]);
        }

        [Fact]
        public async Task Flag_for_review_writes_the_mark_of_the_elements_over_the_threshold()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);
            // Only elements strictly above 1000 kg count. Their ElementId is later matched against
            // Revit UniqueIds.
            var over = analysis.Elements.Where(e => e.Sustainability.CarbonKgCo2eq > 1000).Select(e => e.ElementId).ToHashSet();

            var r = await s.Run("flag_for_review", new { metric = "carbon", threshold = 1000, reason = "High Carbon" }, analysis);

            Assert.True((bool)r["success"]);
            Assert.Equal(over.Count, (int)r["flagged"]);
            // This guards against the loop below passing with nothing flagged.
            Assert.NotEmpty(over);
            // Each non-type element with a Mark is checked. Flagged elements get "⚠ " plus the
            // reason, and every other element must have an empty Mark.
            foreach (var e in new FilteredElementCollector(s.Doc).WhereElementIsNotElementType().Where(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK) != null))
                Assert.Equal(over.Contains(e.UniqueId) ? "⚠ High Carbon" : "", e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        }

        [Fact]
        public async Task Read_log_file_counts_the_errors_in_the_newest_service_log()
        {
            // The service logs sit under Documents\BrasaVan; the test process's home stands for Documents.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrasaVan", "BrasaVan.Sustainability.Api");
            Directory.CreateDirectory(dir);
            // The log holds one Info, one Error and one Warn entry. errors_only returns just the
            // Error entry, while the counts of both errors and warnings are still reported.
            File.WriteAllText(Path.Combine(dir, "api-test.md"),
                "## 2026-12-13 20:00:00 -- | **Info** |\nStarted\n## 2026-12-13 20:00:01 -- | **Error** |\nMessage: EPD lookup timed out\n## 2026-12-13 20:00:02 -- | **Warn** |\nslow\n");
            var s = new ToolSession();

            var r = await s.Run("read_log_file", new { service = "api", severity = "errors_only" });

            Assert.True((bool)r["success"]);
            var api = Assert.Single(r["services"]);
            Assert.True((bool)api["found"]);
            Assert.Equal(1, (int)api["errorCount"]);
            Assert.Equal(1, (int)api["warningCount"]);
            Assert.Contains("EPD lookup timed out", (string)Assert.Single(api["entries"]));
        }

        [Fact]
        public async Task Read_session_log_returns_the_recent_entries_that_match()
        {
            var s = new ToolSession();
            // Written just before the call, so it falls inside the five-minute window and matches
            // "ScanModel".
            DortaRex.Instance.Info("ScanModel: 31 elements scanned");

            var r = await s.Run("read_session_log", new { contains = "ScanModel", since_minutes = 5 });

            Assert.True((bool)r["success"]);
            Assert.Contains(r["entries"], e => e.ToString().Contains("31 elements scanned"));
        }
    }
}
