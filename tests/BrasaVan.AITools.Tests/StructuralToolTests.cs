/*
 * Runs the structural tools by name through ToolSession on the example frame and checks both the
 * JSON each tool returns and what it leaves in the document and the session cache. The tools share
 * that cache. read_structural_geometry stores the column grid the preview and create tools build
 * on, the preview tools record the ids of the elements they draw, and the create and clear tools
 * delete exactly those ids. Writing tools refuse unless confirm is true and leave the document
 * unchanged when they do. Several tests count the document's elements before and after a call to
 * prove what a tool added or left alone.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using BrasaVan.AI.Tests;
using Xunit;

namespace BrasaVan.AITools.Tests
{
    /// <summary>
    /// The structural-system tools (part 004's grid analysis and recommender, 012's preview builder and writer) and the
    /// structural-layout tools (004's layout engine, 012's explicit writers) on the example two-storey frame.
    /// </summary>
    [Collection("backend")]
    public class StructuralToolTests
    {
        private readonly BackendFixture _backend;
        /// <summary>
        /// Only the recommender test uses the fixture, to get its analysis from the backend.
        /// </summary>
        public StructuralToolTests(BackendFixture backend) => _backend = backend;

        /// <summary>
        /// Counts every element that is not a type, so previews, new members and deletions all
        /// change the count.
        /// </summary>
        private static int Elements(ToolSession s) => new FilteredElementCollector(s.Doc).WhereElementIsNotElementType().GetElementCount();

        [Fact]
        public async Task Read_structural_geometry_finds_the_column_grid_and_caches_it()
        {
            var s = new ToolSession();

            // The first call reads the model; the second call below must report that it was served
            // from the cache.
            var r = await s.Run("read_structural_geometry", new { });

            Assert.True((bool)r["success"], r.ToString());
            Assert.Equal("Columned", (string)r["support_mode"]);
            Assert.Equal(2, (int)r["storey_count"]);
            Assert.Equal(3.5, (double)r["typical_storey_height_m"]);
            Assert.Equal(6.0, (double)r["max_span_m"]);
            Assert.NotNull(s.Cache.StructuralGrid);
            Assert.True((bool)(await s.Run("read_structural_geometry", new { }))["served_from_cache"]);
        }

        [Fact]
        public async Task Recommend_structural_system_ranks_systems_at_the_models_own_rates()
        {
            var s = new ToolSession();
            // The analysis from the backend is passed to the recommender as its third argument,
            // and reading the geometry first puts the grid in the cache.
            var analysis = await s.Analyse(_backend);
            await s.Run("read_structural_geometry", new { });

            var r = await s.Run("recommend_structural_system", new { imposed_load_kpa = 3.0, occupancy = "office" }, analysis);

            Assert.True((bool)r["success"], r.ToString());
            Assert.True((bool)r["rateBasis"]["concreteFromModel"]);
            // Only feasible systems are kept, and the first of them must be the top pick, so
            // ranked is expected in rank order.
            var ranked = r["ranked"].Where(x => (bool)x["feasible"]).ToList();
            Assert.NotEmpty(ranked);
            Assert.Equal((string)ranked[0]["system"], (string)r["topPick"]);
        }

        [Fact]
        public async Task Preview_structural_system_draws_the_placeholder_solids()
        {
            var s = new ToolSession();
            await s.Run("read_structural_geometry", new { });

            var r = await s.Run("preview_structural_system", new { system = "OneWayBeamAndSlab" });

            Assert.True((bool)r["success"], r.ToString());
            Assert.True((int)r["element_count"] > 0);
            // The cache must record exactly the drawn elements, and each of them must exist in the
            // document.
            Assert.Equal((int)r["element_count"], s.Cache.PreviewElementIds.Count);
            Assert.All(s.Cache.PreviewElementIds, id => Assert.NotNull(s.Doc.GetElement(new ElementId(id))));
        }

        [Fact]
        public async Task Create_structural_system_replaces_the_preview_by_real_members()
        {
            var s = new ToolSession();
            await s.Run("read_structural_geometry", new { });
            await s.Run("preview_structural_system", new { system = "OneWayBeamAndSlab" });
            var preview = s.Cache.PreviewElementIds.ToList();

            // The previewed system is created with confirm set.
            var r = await s.Run("create_structural_system", new { system = "OneWayBeamAndSlab", confirm = true });

            Assert.True((bool)r["success"], r.ToString());
            Assert.True((int)r["beams"] > 0);
            Assert.All(preview, id => Assert.Null(s.Doc.GetElement(new ElementId(id))));
            Assert.Empty(s.Cache.PreviewElementIds);
            // The example frame already holds 15 framing members, so the framing count after the
            // write is 15 plus the new beams.
            Assert.Equal(15 + (int)r["beams"], s.Of(BuiltInCategory.OST_StructuralFraming).Count);
        }

        [Fact]
        public async Task Create_structural_system_refuses_without_confirm_and_changes_nothing()
        {
            var s = new ToolSession();
            await s.Run("read_structural_geometry", new { });
            await s.Run("preview_structural_system", new { system = "FlatSlab" });
            int before = Elements(s);

            // No confirm argument is given, which must count as unconfirmed.
            var r = await s.Run("create_structural_system", new { system = "FlatSlab" });

            Assert.False((bool)r["success"]);
            Assert.StartsWith("Not confirmed.", (string)r["message"]);
            Assert.Equal(before, Elements(s));
            // The refused call keeps the preview, so it can still be confirmed or cleared.
            Assert.NotEmpty(s.Cache.PreviewElementIds);
        }

        [Fact]
        public async Task Clear_structural_preview_deletes_the_preview()
        {
            var s = new ToolSession();
            await s.Run("read_structural_geometry", new { });
            await s.Run("preview_structural_system", new { system = "FlatSlab" });
            var preview = s.Cache.PreviewElementIds.ToList();

            var r = await s.Run("clear_structural_preview", new { });

            Assert.True((bool)r["success"]);
            // removed reports how many preview elements were deleted, which must match the cached
            // list.
            Assert.Equal(preview.Count, (int)r["removed"]);
            Assert.All(preview, id => Assert.Null(s.Doc.GetElement(new ElementId(id))));
            Assert.Empty(s.Cache.PreviewElementIds);
        }

        [Fact]
        public async Task Inspect_structural_geometry_returns_the_model_in_metres()
        {
            var s = new ToolSession();

            // This tool needs no prior read of the geometry.
            var r = await s.Run("inspect_structural_geometry", new { });

            Assert.True((bool)r["success"], r.ToString());
            Assert.Equal(6, (int)r["summary"]["columns"]);
            // Revit stores lengths in feet internally, but the tool reports metres and square
            // metres: 60 m2 for each of the two floors.
            Assert.Equal(new[] { 60.0, 60.0 }, r["floors"].Select(f => (double)f["area_m2"]));
            Assert.Equal(3, (int)r["summary"]["levels"]);
            // Levels at 0, 3.5 and 7.0 m give two storeys of 3.5 m, which matches the storey
            // height from the geometry read.
            Assert.Equal(new[] { 0.0, 3.5, 7.0 }, r["levels"].Select(l => (double)l["elevation_m"]));
            // The concrete wall is structural, the brick partition is not; the columns rise to Level 2.
            Assert.Equal(new[] { true, false }, r["walls"].Select(w => (bool)w["structural"]));
            Assert.Equal(1, (int)r["system_evidence"]["structuralWallCount"]);
            // Every column tops out at 7.0 m, the elevation of Level 2.
            Assert.All(r["columns"], c => Assert.Equal(7.0, (double)c["top_z_m"]));
        }

        [Fact]
        public async Task Generate_structural_layout_previews_the_engines_layout()
        {
            var s = new ToolSession();
            int before = Elements(s);

            var r = await s.Run("generate_structural_layout", new { });

            Assert.True((bool)r["success"], r.ToString());
            Assert.NotEmpty(s.Cache.PreviewMembers);
            Assert.NotEmpty(s.Cache.PreviewElementIds);
            // The element count rises by exactly the number of cached preview ids, so generating
            // draws the preview and writes nothing else.
            Assert.Equal(before + s.Cache.PreviewElementIds.Count, Elements(s));
        }

        [Fact]
        public async Task Generate_structural_layout_keeps_the_users_spacing_under_a_decimal_comma_culture()
        {
            var s = new ToolSession();
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so a culture-dependent text round trip
            // of 7.5 would not give back 7.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var r = await s.Run("generate_structural_layout", new { max_column_spacing_m = 7.5 });

                Assert.True((bool)r["success"], r.ToString());
                // The spacing must reach the cache exactly as given.
                Assert.Equal(7.5, s.Cache.MaxColumnSpacingM);
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public async Task Preview_structural_members_places_columns_and_slabs_and_draws_them()
        {
            var s = new ToolSession();

            // auto_columns has the tool place columns itself, and the slab levels in metres match
            // the elevations of Level 1 and Level 2.
            var r = await s.Run("preview_structural_members", new { auto_columns = true, slab_levels = new[] { 3.5, 7.0 } });

            Assert.True((bool)r["success"], r.ToString());
            Assert.NotEmpty(r["auto_columns"]);
            Assert.NotEmpty(s.Cache.PreviewElementIds);
            Assert.All(s.Cache.PreviewElementIds, id => Assert.NotNull(s.Doc.GetElement(new ElementId(id))));
        }

        [Fact]
        public async Task Create_structural_members_writes_the_previewed_layout_as_real_members()
        {
            // The example frame with walls along its perimeter column lines on both storeys, so the engine keeps the
            // columns where they stand and the layout is clean.
            var s = new ToolSession(model =>
            {
                // Adds walls on three edges of the 12 by 5 m footprint, leaving the x = 12 edge
                // open, for each of the two storeys; the doubled braces in the interpolated string
                // are literal JSON braces.
                foreach (var (bottom, top) in new[] { ("Level 0", "Level 1"), ("Level 1", "Level 2") })
                    foreach (var (from, to) in new[] { ("[0,0]", "[12,0]"), ("[12,5]", "[0,5]"), ("[0,5]", "[0,0]") })
                        model["elements"]!.AsArray().Add(JsonNode.Parse($"{{\"kind\":\"wall\",\"type\":\"Concrete 200mm\",\"from\":{from},\"to\":{to},\"base\":\"{bottom}\",\"top\":\"{top}\"}}"));
            });
            // A layout with no errors is the precondition for the confirmed write below to go
            // through.
            Assert.Equal(0, (int)(await s.Run("generate_structural_layout", new { }))["Summary"]["ErrorCount"]);
            var preview = s.Cache.PreviewElementIds.ToList();
            // Column and framing counts are taken before the write so that the reported created
            // counts can be checked against the document.
            int columns = s.Of(BuiltInCategory.OST_StructuralColumns).Count, beams = s.Of(BuiltInCategory.OST_StructuralFraming).Count;

            var r = await s.Run("create_structural_members", new { use_preview = true, confirm = true });

            Assert.True((bool)r["success"], r.ToString());
            Assert.True((bool)r["previewRemoved"]);
            Assert.All(preview, id => Assert.Null(s.Doc.GetElement(new ElementId(id))));
            Assert.Equal(columns + (int)r["columnsCreated"], s.Of(BuiltInCategory.OST_StructuralColumns).Count);
            Assert.Equal(beams + (int)r["beamsCreated"], s.Of(BuiltInCategory.OST_StructuralFraming).Count);
            // Two floors are expected for the two-storey frame.
            Assert.Equal(2, (int)r["floorsCreated"]);
            // A successful write also empties the cached member layout, leaving nothing for a
            // second use_preview call.
            Assert.Empty(s.Cache.PreviewMembers);
        }

        [Fact]
        public async Task Create_structural_members_checks_the_previewed_layout_against_the_design_rules_before_writing()
        {
            var s = new ToolSession();
            await s.Run("generate_structural_layout", new { });
            var preview = s.Cache.PreviewElementIds.ToList();
            int before = Elements(s);

            var r = await s.Run("create_structural_members", new { use_preview = true, confirm = true });

            // The example frame's columns stand free of any wall, so the engine moves them onto the partition and the
            // existing beams lose their columns: the rules refuse the layout, and nothing is written.
            Assert.False((bool)r["success"]);
            Assert.True((bool)r["blocked"]);
            // beam_no_load_path is the code the rules give a beam that is left with no columns
            // under it.
            Assert.Contains(r["violations"], v => (string)v["code"] == "beam_no_load_path");
            Assert.Equal(before, Elements(s));
            // A blocked write also leaves the cached preview ids as they were, in the same order.
            Assert.Equal(preview, s.Cache.PreviewElementIds);
        }

        [Fact]
        public async Task Create_structural_members_refuses_without_confirm()
        {
            var s = new ToolSession();
            await s.Run("generate_structural_layout", new { });
            int before = Elements(s);

            // use_preview without confirm is refused before anything is written.
            var r = await s.Run("create_structural_members", new { use_preview = true });

            Assert.False((bool)r["success"]);
            Assert.StartsWith("Not confirmed.", (string)r["message"]);
            Assert.Equal(before, Elements(s));
        }
    }
}
