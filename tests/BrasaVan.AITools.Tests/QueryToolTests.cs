using Autodesk.Revit.DB;
using BrasaVan.AI.Tests;
using BrasaVan.StructuralAnalysis.Core.Models;
using Xunit;

namespace BrasaVan.AITools.Tests
{
    /// <summary>The assistant's read-only queries on the example model and the engine stand-in's analysis of it.</summary>
    [Collection("backend")]
    public class QueryToolTests
    {
        private readonly BackendFixture _backend;
        public QueryToolTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task Get_view_info_names_the_active_view_and_the_levels()
        {
            var s = new ToolSession();

            var r = await s.Run("get_view_info", new { });

            Assert.True((bool)r["success"]);
            Assert.Equal("{3D}", (string)r["active_view"]);
            Assert.Equal(new[] { 0.0, 3.5, 7.0 }, r["levels"].Select(l => (double)l["elevation"]));
        }

        [Fact]
        public async Task Query_elements_returns_the_matches_with_their_analysis_metrics()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);

            var r = await s.Run("query_elements", new { category = "Structural Framing", name_contains = "IPE" }, analysis);

            Assert.True((bool)r["success"]);
            var steel = Assert.Single(r["elements"]);
            var dto = analysis.Elements.Single(e => e.ElementId == (string)steel["unique_id"]);
            Assert.Equal("Steel", (string)steel["material_class"]);
            Assert.Equal(dto.Sustainability.CarbonKgCo2eq, (double)steel["carbon_kg_co2e"], 6);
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
            Assert.Equal(Math.Round(dto.VolumeM3, 3), (double)r["carbon"]["volume_m3"]);
            Assert.Equal(dto.CarbonFactor, (double)r["carbon"]["carbon_factor"]);
            Assert.Equal(Math.Round(dto.Sustainability.CarbonKgCo2eq, 1), (double)r["carbon"]["total_kgco2e"]);
        }

        [Fact]
        public async Task Inspect_element_answers_an_unknown_element_id_with_its_error()
        {
            var s = new ToolSession();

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
            s.UiDoc.Selection.SetElementIds(picked.Select(e => e.Id).ToList());

            var r = await s.Run("get_selected_elements_with_metrics", new { }, analysis);

            Assert.True((bool)r["success"]);
            Assert.Equal(2, (int)r["selected_count"]);
            Assert.Equal(picked.Select(e => e.UniqueId), r["elements"].Select(e => (string)e["element_id"]));
            var first = analysis.Elements.Single(e => e.ElementId == picked[0].UniqueId);
            Assert.Equal(Math.Round(first.Sustainability.CarbonKgCo2eq, 1), (double)r["elements"][0]["carbon_kgco2eq"]);
            Assert.True((bool)r["elements"][0]["has_dto"]);
        }

        [Fact]
        public async Task Explain_capacity_calculation_returns_the_trace_and_the_member_geometry()
        {
            var s = new ToolSession();
            await s.Run("read_structural_geometry", new { });   // extracts the physical model into the session cache
            var beam = s.Of(BuiltInCategory.OST_StructuralFraming).First();
            // The structural engine's trace for the beam, as a structural run leaves it in the session cache.
            s.Cache.CapacityTraces = new Dictionary<long, CapacityTrace>
            {
                [beam.Id.Value] = new CapacityTrace
                {
                    RevitElementId = beam.Id.Value, ElementType = "beam", CheckType = "Bending", CodeReference = "EN 1992-1-1 §6.1",
                    DemandLabel = "M_Ed", DemandValue = 84.2, DemandUnit = "kNm", CapacityLabel = "M_Rd", CapacityValue = 160.4, CapacityUnit = "kNm", Ratio = 0.525,
                },
            };
            s.UiDoc.Selection.SetElementIds(new List<ElementId> { beam.Id });

            var r = await s.Run("explain_capacity_calculation", new { });

            Assert.True((bool)r["success"]);
            Assert.Equal(beam.UniqueId, (string)r["element_id"]);
            Assert.Equal(0.525, (double)r["ratio"]);
            Assert.Equal("M_Rd", (string)r["capacity"]["label"]);
            Assert.Equal("member", (string)r["geometry"]["kind"]);
            Assert.Equal(6.0, (double)r["geometry"]["length_m"], 6);
        }
    }
}
