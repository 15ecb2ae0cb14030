/*
 * Runs the assistant's view tools on fresh copies of the example model and checks their effect on
 * Revit state, not only their JSON. The checks cover the selection, the temporary isolate mode,
 * per-element graphics overrides and the zoom window. Tools that rank by carbon get the backend
 * analysis, and the others work from the model alone. The clear test runs two tools in one session
 * before clearing, since their changes persist in that session's active view.
 */
using Autodesk.Revit.DB;
using BrasaVan.AI.Tests;
using Xunit;

namespace BrasaVan.AITools.Tests
{
    /// <summary>The assistant's view actions on the example model: what each changes in the view or the selection.</summary>
    [Collection("backend")]
    public class ViewActionToolTests
    {
        private readonly BackendFixture _backend;
        public ViewActionToolTests(BackendFixture backend) => _backend = backend;

        [Fact]
        public async Task Select_elements_selects_exactly_the_ids_it_finds()
        {
            var s = new ToolSession();
            var beams = s.Of(BuiltInCategory.OST_StructuralFraming).Take(2).ToList();

            // The unknown id counts in requested but not in count; the ids that resolve are
            // selected in the order given.
            var r = await s.Run("select_elements", new { element_ids = beams.Select(b => b.UniqueId).Append("no-such-id") });

            Assert.True((bool)r["success"]);
            Assert.Equal(2, (int)r["count"]);
            Assert.Equal(3, (int)r["requested"]);
            Assert.Equal(beams.Select(b => b.Id), s.UiDoc.Selection.GetElementIds());
        }

        [Fact]
        public async Task Isolate_elements_isolates_the_filter_matches_in_the_active_view()
        {
            var s = new ToolSession();

            var r = await s.Run("isolate_elements", new { category = "Structural Columns" });

            Assert.True((bool)r["success"]);
            // The example model has six structural columns.
            Assert.Equal(6, (int)r["count"]);
            Assert.True(s.View.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
            // Both sides are sorted by id value, so the check ignores the order in which the view
            // reports isolated ids.
            Assert.Equal(s.Of(BuiltInCategory.OST_StructuralColumns).Select(c => c.Id).OrderBy(i => i.Value), s.View.TemporarilyIsolated.OrderBy(i => i.Value));
        }

        [Fact]
        public async Task Zoom_to_elements_selects_and_shows_the_top_carbon_elements()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);
            // Ranks the analysis by carbon and maps each ElementId back to its Revit id, giving
            // the two elements the tool should select, in order.
            var top = analysis.Elements.OrderByDescending(e => e.Sustainability.CarbonKgCo2eq).Take(2).Select(e => s.Doc.GetElement(e.ElementId).Id).ToList();

            var r = await s.Run("zoom_to_elements", new { metric = "carbon", top_n = 2 }, analysis);

            Assert.True((bool)r["success"]);
            Assert.Equal(2, (int)r["count"]);
            Assert.Equal(top, s.UiDoc.Selection.GetElementIds());
            // The view's window shows their joint extent.
            var boxes = top.Select(id => s.Doc.GetElement(id).get_BoundingBox(null)).ToList();
            var corners = s.UiDoc.GetOpenUIViews().Single().GetZoomCorners();
            // Only two coordinates are compared, to 9 places: the lower corner's X against the
            // smallest box X, and the upper corner's Z against the largest box Z.
            Assert.Equal(boxes.Min(b => b.Min.X), corners[0].X, 9);
            Assert.Equal(boxes.Max(b => b.Max.Z), corners[1].Z, 9);
        }

        [Fact]
        public async Task Highlight_elements_paints_a_carbon_heat_map_from_the_analysis()
        {
            var s = new ToolSession();
            var analysis = await s.Analyse(_backend);

            var r = await s.Run("highlight_elements", new { metric = "carbon" }, analysis);

            Assert.True((bool)r["success"]);
            // Analysis ids that find no element are dropped and duplicates are merged; the
            // result's count is what the tool must report as highlighted.
            var painted = analysis.Elements.Select(e => s.Doc.GetElement(e.ElementId)).Where(e => e != null).Distinct().ToList();
            Assert.Equal(painted.Count, (int)r["elementsHighlighted"]);
            // The scale's lower end is the lowest carbon value, rounded to 2 places.
            Assert.Equal(Math.Round(analysis.Elements.Min(e => e.Sustainability.CarbonKgCo2eq), 2), (double)r["scaleMin"]);
            // The lowest-carbon element is pure green on the scale; every painted one has a solid colour.
            var lowest = s.Doc.GetElement(analysis.Elements.MinBy(e => e.Sustainability.CarbonKgCo2eq).ElementId);
            Assert.Equal("#00B400", s.View.GetElementOverrides(lowest.Id).SurfaceForegroundPatternColor.ToString());
            Assert.All(painted, e => Assert.True(s.View.GetElementOverrides(e.Id).SurfaceForegroundPatternColor.IsValid));
        }

        [Fact]
        public async Task Filter_elements_greys_out_what_does_not_match()
        {
            var s = new ToolSession();

            var r = await s.Run("filter_elements", new { category = "Walls" });

            Assert.True((bool)r["success"]);
            Assert.Equal(2, (int)r["matching"]);
            foreach (var wall in s.Of(BuiltInCategory.OST_Walls))
                Assert.False(s.View.GetElementOverrides(wall.Id).SurfaceForegroundPatternColor.IsValid);
            var beam = s.Of(BuiltInCategory.OST_StructuralFraming).First();
            // Non-matching elements are faded to transparency 70, and the number of such overrides
            // must equal nonMatching.
            Assert.Equal(70, s.View.GetElementOverrides(beam.Id).Transparency);
            Assert.Equal((int)r["nonMatching"], s.View.OverriddenElementIds.Count(id => s.View.GetElementOverrides(id).Transparency == 70));
        }

        [Fact]
        public async Task Clear_highlights_ends_isolation_and_removes_every_override()
        {
            var s = new ToolSession();
            await s.Run("isolate_elements", new { category = "Walls" });
            // The filter goes on top of the isolation, so clear must undo both kinds of change.
            await s.Run("filter_elements", new { category = "Floors" });

            var r = await s.Run("clear_highlights", new { });

            Assert.True((bool)r["success"]);
            Assert.False(s.View.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
            // Elements may remain in the overridden list as long as none of them keeps a surface
            // colour.
            Assert.All(s.View.OverriddenElementIds, id => Assert.False(s.View.GetElementOverrides(id).SurfaceForegroundPatternColor.IsValid));
        }

        [Fact]
        public async Task Select_by_level_selects_the_elements_on_that_level()
        {
            var s = new ToolSession();
            var level1 = new FilteredElementCollector(s.Doc).OfClass(typeof(Level)).Single(l => l.Name == "Level 1");

            // The name is given in lower case while the level is "Level 1", so the tool's name
            // match must ignore case.
            var r = await s.Run("select_by_level", new { level_name = "level 1" });

            Assert.True((bool)r["success"]);
            // Level 1's seven beams and its floor.
            Assert.Equal(8, (int)r["count"]);
            // Every selected element must sit on Level 1, and the count above makes sure nothing
            // on it is missed.
            Assert.All(s.UiDoc.Selection.GetElementIds(), id => Assert.Equal(level1.Id, s.Doc.GetElement(id).LevelId));
        }
    }
}
