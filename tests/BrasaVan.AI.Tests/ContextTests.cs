/*
 * Checks two helpers without the backend. AnalysisContextBuilder.Build turns an analysis into the
 * JSON context sent to the model. ToolResultCompactor shortens tool results for the model, either
 * fully with ForModel or to a short summary with Superseded.
 */
using BrasaVan.AI.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVan.AI.Tests
{
    public class ContextTests
    {
        [Fact]
        public void AnalysisContextBuilder_summarises_totals_rating_top_elements_and_critical_members()
        {
            // A null second argument still yields the project "Demo House", so here the name comes
            // from the analysis. The third argument is echoed back as current_session_log.
            var context = JObject.Parse(AnalysisContextBuilder.Build(Analyses.Small(20), null, "/logs/session.md"));

            Assert.Equal("Demo House", (string)context["project"]);
            Assert.Equal("/logs/session.md", (string)context["current_session_log"]);
            Assert.Equal(20, (int)context["total_elements"]);
            Assert.Equal(1234, (double)context["sustainability"]["total_carbon_kg"]);
            Assert.Equal("B - Very Good", (string)context["sustainability"]["assessment_rating"]);
            // There must be six rating bands.
            Assert.Equal(6, ((JArray)context["sustainability"]["rating_bands"]).Count);
            // 10 by cost (ids 1-10) and 10 by carbon (ids 11-20), cut to the 15 costliest.
            var rows = (JArray)context["elements"];
            Assert.Equal(15, rows.Count);
            // Id 1 comes first among the costliest rows.
            Assert.Equal("1", (string)rows[0]["id"]);
            // critical_elements must hold exactly these three ids, in this order.
            Assert.Equal(new[] { "20", "18", "16" }, context["critical_elements"].Select(e => (string)e["id"]));
            Assert.Equal(10, (int)context["sustainability"]["materials_by_class"]["Concrete"]["elements"]);
        }

        [Fact]
        public void ToolResultCompactor_groups_warnings_cuts_schedules_keeps_errors_and_folds_superseded_results()
        {
            // The input has 40 beam_schedule rows, one error, and five warnings: three
            // room_corner_unsupported and two long_span.
            var result = new JObject
            {
                ["success"] = true,
                ["columns"] = 40,
                ["layout_signature"] = "L1",
                ["beam_schedule"] = new JArray(Enumerable.Range(1, 40).Select(i => new JObject { ["mark"] = "B" + i })),
                ["validation"] = new JObject
                {
                    ["error_count"] = 1,
                    ["errors"] = new JArray(new JObject { ["Code"] = "column_turned_across_its_wall", ["Member"] = "C7" }),
                    ["warnings"] = new JArray(Enumerable.Range(1, 5).Select(i => new JObject
                        { ["Code"] = i <= 3 ? "room_corner_unsupported" : "long_span", ["Member"] = "B" + i, ["Message"] = "m" + i })),
                }
            }.ToString();

            // The schedule keeps its first 25 rows, its count of 40, and omitted = 40 − 25 = 15.
            var compact = JObject.Parse(ToolResultCompactor.ForModel("preview_structural_members", result));
            Assert.Equal(40, (int)compact["beam_schedule"]["count"]);
            Assert.Equal(25, ((JArray)compact["beam_schedule"]["first"]).Count);
            Assert.Equal(15, (int)compact["beam_schedule"]["omitted"]);
            var groups = (JArray)compact["validation"]["warnings_by_code"];
            // Warnings are grouped by code, with long_span first.
            Assert.Equal(new[] { "long_span", "room_corner_unsupported" }, groups.Select(g => (string)g["code"]));
            // The room_corner_unsupported group holds three warnings but keeps only two examples.
            Assert.Equal(2, ((JArray)groups[1]["examples"]).Count);
            // The raw warning list is dropped, while each error is kept with its fields.
            Assert.Null(compact["validation"]["warnings"]);
            Assert.Equal("C7", (string)compact["validation"]["errors"][0]["Member"]);
            // The result of a tool the compactor doesn't handle comes back as the identical
            // string.
            Assert.Equal(result, ToolResultCompactor.ForModel("select_elements", result));

            // The summary keeps the success flag as superseded, scalar fields such as columns, and
            // each error as "Code Member". It drops the schedule.
            var folded = JObject.Parse(ToolResultCompactor.Superseded("preview_structural_members", result));
            Assert.True((bool)folded["superseded"]);
            Assert.Equal(40, (int)folded["columns"]);
            Assert.Equal("column_turned_across_its_wall C7", (string)folded["errors"][0]);
            Assert.Null(folded["beam_schedule"]);
        }
    }
}
