/*
 * Exercises the add-in's Revit-side work on a small example model: an assistant command run
 * through the registry and its external event, the parameter writer that binds shared parameters
 * and fills cost and carbon values, and the floor-area extractor. Each test opens its own copy of
 * the example file from a fresh temporary directory, so edits never touch the file shipped beside
 * the tests. External events queue a handler when raised; the tests run that handler by calling
 * ExternalEvent.RunRaised with the application, so all later assertions see its results.
 */
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.Revit.AIHandlers;
using BrasaVan.Revit.Events;
using BrasaVan.Sustainability.Contracts.Domain;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrasaVan.Tests
{
    /// <summary>The add-in's Revit-side jobs on the stand-in's example model, behind the licence gate (called directly).</summary>
    [Collection(RevitCollection.Name)]
    public class RevitToolsTests
    {
        /// <summary>
        /// Copies the example model to a new temporary directory before opening it, so every caller
        /// gets an independent document and the original file stays unchanged.
        /// </summary>
        internal static UIApplication OpenExample(out Document doc)
        {
            var copy = Path.Combine(Directory.CreateTempSubdirectory("brasavan-006").FullName, "example-frame.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "example-frame.json"), copy);
            var uiApp = new UIApplication(new Application());
            doc = uiApp.OpenAndActivateDocument(copy).Document;
            return uiApp;
        }

        [Fact]
        public async Task Assistant_tool_runs_from_the_registry_through_its_external_event()
        {
            var uiApp = OpenExample(out _);
            var (dispatcher, eventMap) = AiCommandRegistration.Build();
            // The dispatcher registry and the event map must both hold 26 entries, one external
            // event for each registered command.
            Assert.Equal(26, dispatcher.Registry.All.Count());
            Assert.Equal(26, eventMap.Count);

            // The command must be prepared with its arguments before its event is triggered.
            Assert.True(dispatcher.Prepare("get_view_info", new JObject(), null, out var command));
            await eventMap["get_view_info"].Trigger();
            // The completion task is taken before the raised events run, and the test awaits it
            // only after RunRaised has executed the handler.
            var done = eventMap["get_view_info"].Done(CancellationToken.None);
            Assert.Contains("BrasaVan AI: Get View Info", ExternalEvent.RunRaised(uiApp));
            await done.WaitAsync(TimeSpan.FromSeconds(5));

            var result = JObject.Parse(command.GetResultJson());
            Assert.True((bool)result["success"]);
            Assert.Equal("{3D}", (string)result["active_view"]);
            Assert.Equal(3, (int)result["levels_count"]);
            // Index 1 is the second of the three levels, expected at an elevation of 3.5.
            Assert.Equal(3.5, (double)result["levels"][1]["elevation"]);
        }

        [Fact]
        public void Write_parameters_binds_the_shared_parameters_and_writes_cost_and_carbon()
        {
            var uiApp = OpenExample(out var doc);
            // Points the session at an empty shared parameter file, so the handler has to create
            // its definitions there before binding them.
            doc.Application.SharedParametersFilename = Path.Combine(Directory.CreateTempSubdirectory("brasavan-sp").FullName, "shared.txt");
            File.WriteAllText(doc.Application.SharedParametersFilename, string.Empty);
            var wall = new FilteredElementCollector(doc).OfClass(typeof(Wall)).First();
            // WhereElementIsNotElementType keeps only placed beams, not their types.
            var beam = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType().First();

            var handler = new WriteParametersHandler();
            handler.SetData(doc, new List<ElementData>
            {
                new() { ElementId = wall.Id.Value, TotalCost = 1000, TotalCarbon = 250, CarbonCost = 25 },
                new() { ElementId = beam.Id.Value, TotalCost = 40, TotalCarbon = 12 },
            });
            var evt = ExternalEvent.Create(handler);
            evt.Raise();
            // Runs the queued handler now, so Error, WrittenCount and the parameters are set
            // before the assertions.
            ExternalEvent.RunRaised(uiApp);

            Assert.Null(handler.Error);
            Assert.Equal(2, handler.WrittenCount);
            Assert.Equal("250 kgCO2e", wall.LookupParameter("BrasaVan_Carbon").AsString());
            // The expected total is the 1000 TotalCost plus the 25 CarbonCost of the wall.
            Assert.Equal("€1,025", wall.LookupParameter("BrasaVan_TotalCost").AsString());
            Assert.Equal("12 kgCO2e", beam.LookupParameter("BrasaVan_Carbon").AsString());
            // The definitions went into the shared parameter file the session points at.
            Assert.Contains("BrasaVan_Cost", File.ReadAllText(doc.Application.SharedParametersFilename));
        }

        [Fact]
        public void Gfa_of_a_model_whose_only_floor_is_a_roof_deck_and_has_no_rooms_is_zero()
        {
            var model = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example-frame.json")))!;
            var elements = model["elements"]!.AsArray();
            // Removing the first floor leaves exactly one, which Single relies on and throws
            // without.
            elements.Remove(elements.First(e => (string?)e!["kind"] == "floor"));
            // The type and the remaining floor's type reference are renamed together, so the floor
            // still resolves to its renamed type.
            model["floorTypes"]![0]!["name"] = "Roof deck 200mm";
            elements.Single(e => (string?)e!["kind"] == "floor")!["type"] = "Roof deck 200mm";
            var copy = Path.Combine(Directory.CreateTempSubdirectory("brasavan-006").FullName, "roof-deck.json");
            File.WriteAllText(copy, model.ToJsonString());
            var doc = new UIApplication(new Application()).OpenAndActivateDocument(copy).Document;

            // With no rooms and only a roof-deck floor, the extracted gross floor area must be
            // zero.
            Assert.Equal(0, BrasaVan.Revit.Services.RevitGfaExtractor.Extract(doc));
        }
    }
}
