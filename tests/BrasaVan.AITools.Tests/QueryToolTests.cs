/*
 * Drives the assistant's query tools end to end through ToolSession. Each test opens a fresh copy
 * of the example model and, where the tool needs it, runs the backend analysis first and passes it
 * to the tool. It then reads the tool's JSON answer and compares it with the model or with the
 * analysis DTOs. The last test first runs the three structural commands in order, polling the
 * session cache until each one's background work lands, because explain_capacity_calculation reads
 * its capacity results from that cache rather than from an analysis argument.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.AI.Tests;
using BrasaVan.StructuralAnalysis.Commands;
using Xunit;

namespace BrasaVan.AITools.Tests
{
    /// <summary>The assistant's read-only queries on the example model and the engine stand-in's analysis of it.</summary>
    [Collection("backend")]
    public class QueryToolTests
    {
        /// <summary>
        /// Shared through the "backend" collection, so every test here talks to the same running
        /// backend; only its base URL is used, through Analyse.
        /// </summary>
        private readonly BackendFixture _backend;
        public QueryToolTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task Get_view_info_names_the_active_view_and_the_levels()
        {
            var s = new ToolSession();

            // Takes no arguments and no analysis; the answer describes the document as opened.
            var r = await s.Run("get_view_info", new { });

            Assert.True((bool)r["success"]);
            Assert.Equal("{3D}", (string)r["active_view"]);
            // The levels must come back in this order, so a reordered list fails even when the
            // elevations are right.
            Assert.Equal(new[] { 0.0, 3.5, 7.0 }, r["levels"].Select(l => (double)l["elevation"]));
        }

        [Fact]
        public async Task Query_elements_returns_the_matches_with_their_analysis_metrics()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);

            // Both filters apply together: the category narrows the set to framing, and
            // name_contains keeps only names with "IPE", which leaves exactly one steel beam.
            var r = await s.Run("query_elements", new { category = "Structural Framing", name_contains = "IPE" }, analysis);

            Assert.True((bool)r["success"]);
            var steel = Assert.Single(r["elements"]);
            // The tool's unique_id is the same key the analysis uses as ElementId, so this finds
            // its DTO; Single also fails if the id is missing or repeated.
            var dto = analysis.Elements.Single(e => e.ElementId == (string)steel["unique_id"]);
            Assert.Equal("Steel", (string)steel["material_class"]);
            Assert.Equal(dto.Sustainability.CarbonKgCo2eq, (double)steel["carbon_kg_co2e"], 6);
            // A query must leave the view untouched, with no element given a graphics override.
            Assert.Empty(s.View.OverriddenElementIds);
        }

        [Fact]
        public async Task Inspect_element_reads_the_element_and_its_carbon_inputs()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);
            var beam = s.Of(BuiltInCategory.OST_StructuralFraming).First();
            var dto = analysis.Elements.Single(e => e.ElementId == beam.UniqueId);

            var r = await s.Run("inspect_element", new { element_id = beam.UniqueId }, analysis);

            Assert.True((bool)r["success"]);
            Assert.Equal("Structural Framing", (string)r["revit"]["category"]);
            Assert.Equal("300 x 500mm", (string)r["revit"]["type"]);
            Assert.Equal("Level 1", (string)r["revit"]["level"]);
            // The tool rounds volume to 3 places and total carbon to 1, while carbon_factor is
            // passed through unrounded.
            Assert.Equal(Math.Round(dto.VolumeM3, 3), (double)r["carbon"]["volume_m3"]);
            Assert.Equal(dto.CarbonFactor, (double)r["carbon"]["carbon_factor"]);
            Assert.Equal(Math.Round(dto.Sustainability.CarbonKgCo2eq, 1), (double)r["carbon"]["total_kgco2e"]);
        }

        [Fact]
        public async Task Inspect_element_answers_an_unknown_element_id_with_its_error()
        {
            var s = new ToolSession();

            // No analysis is passed, because the unknown id fails the lookup before any analysis
            // would be read.
            var r = await s.Run("inspect_element", new { element_id = "no-such-element" });

            Assert.False((bool)r["success"]);
            Assert.Equal("Element 'no-such-element' was not found in the model.", (string)r["error"]);
        }

        [Fact]
        public async Task Selected_elements_come_back_with_their_metrics()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);
            var picked = s.Of(BuiltInCategory.OST_StructuralColumns).Take(2).ToList();
            // The selection is set directly on the UI document, which the tool reads instead of
            // taking ids as input.
            s.UiDoc.Selection.SetElementIds(picked.Select(e => e.Id).ToList());

            var r = await s.Run("get_selected_elements_with_metrics", new { }, analysis);

            Assert.True((bool)r["success"]);
            Assert.Equal(2, (int)r["selected_count"]);
            // Elements come back in selection order, keyed by UniqueId.
            Assert.Equal(picked.Select(e => e.UniqueId), r["elements"].Select(e => (string)e["element_id"]));
            var first = analysis.Elements.Single(e => e.ElementId == picked[0].UniqueId);
            Assert.Equal(Math.Round(first.Sustainability.CarbonKgCo2eq, 1), (double)r["elements"][0]["carbon_kgco2eq"]);
            // has_dto tells that the element was found in the analysis passed in.
            Assert.True((bool)r["elements"][0]["has_dto"]);
        }

        [Fact]
        public async Task Explain_capacity_calculation_returns_the_structural_runs_trace_and_the_member_geometry()
        {
            var s = new ToolSession();
            // The structural run as the ribbon starts it: extract, generate, then the analysis by the stand-in service,
            // each command waited for until its background work shows in the session cache.
            var steps = new (IExternalCommand Command, Func<bool> Done)[]
            {
                (new ExtractPhysicalModelCommand(), () => s.Cache.LastExtraction != null && s.Cache.CapacityDatabase != null),
                (new GenerateAnalyticalModelCommand(), () => true),
                (new RunSkyCivAnalysisCommand(), () => s.Cache.LastError != null || s.Cache.CapacityResults?.Count > 0),
            };
            // Execute only starts the work, so the loop polls done every 50 ms and fails once 90
            // seconds pass; a hung command ends the test instead of blocking it.
            foreach (var (command, done) in steps)
            {
                string message = "";
                Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(s.UiApp), ref message, new ElementSet()));
                for (var deadline = DateTime.UtcNow.AddSeconds(90); !done(); await Task.Delay(50))
                    Assert.True(DateTime.UtcNow < deadline, command.GetType().Name + " did not finish.");
            }
            // The analysis step's done predicate also accepts an error, so this check is what
            // turns a failed analysis into a test failure.
            Assert.Null(s.Cache.LastError);
            var beam = s.Of(BuiltInCategory.OST_StructuralFraming).First();
            // The beam's capacity result is found by its Revit element id value, and Single
            // requires exactly one result for it.
            var rated = s.Cache.CapacityResults.Values.Single(m => m.RevitElementId == beam.Id.Value);
            s.UiDoc.Selection.SetElementIds(new List<ElementId> { beam.Id });

            // No element id is passed, so the tool explains the element selected just above.
            var r = await s.Run("explain_capacity_calculation", new { });

            Assert.True((bool)r["success"], r.ToString());
            Assert.Equal(beam.UniqueId, (string)r["element_id"]);
            Assert.Equal(rated.CombinedRatio, (double)r["ratio"]);
            Assert.Equal(rated.GoverningMode, ((string)r["check_type"]).ToLowerInvariant());
            Assert.Equal(("M_Ed", "M_Rd", "kNm"), ((string)r["demand"]["label"], (string)r["capacity"]["label"], (string)r["capacity"]["unit"]));
            // For example, if the ratio is 0.8, demand over capacity must also give 0.8 to 4
            // places, so the trace's two values agree with the rated ratio.
            Assert.Equal(rated.CombinedRatio, (double)r["demand"]["value"] / (double)r["capacity"]["value"], 4);
            // The length input reads "6", which matches the 6.0 m geometry length checked below.
            Assert.Equal("6", (string)r["inputs"].Single(i => (string)i["label"] == "L")["value"]);
            Assert.Equal(rated.CombinedRatio.ToString("G4", System.Globalization.CultureInfo.InvariantCulture), (string)r["steps"].Last()["result"]);
            Assert.Equal("member", (string)r["geometry"]["kind"]);
            Assert.Equal(6.0, (double)r["geometry"]["length_m"], 6);
            Assert.Equal(0.5, (double)r["geometry"]["section"]["height_m"], 6); // the 300 x 500 mm beam
        }
    }
}
