using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.AI.Commands;
using BrasaVan.AI.Tests;
using BrasaVan.Revit.AIHandlers;
using BrasaVan.Revit.Services;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.WPF.Services;
using Newtonsoft.Json.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace BrasaVan.AITools.Tests
{
    /// <summary>
    /// The chat's way of running a Revit tool, behind the licence gate: the example model opened as the active document
    /// (its own copy, so its session cache is its own), the dispatcher and event map as DashboardWindow.WireAiCommands
    /// gets them, then Prepare → Trigger → Revit runs the raised event → Done → the result JSON.
    /// </summary>
    public sealed class ToolSession
    {
        private readonly CommandDispatcher _dispatcher;
        private readonly Dictionary<string, (Func<Task> Trigger, Func<CancellationToken, Task> Done)> _events;

        public ToolSession(Action<JsonNode>? editModel = null)
        {
            var copy = Path.Combine(Directory.CreateTempSubdirectory("brasavan-tools").FullName, "example-frame.json");
            var model = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example-frame.json")))!;
            editModel?.Invoke(model);
            File.WriteAllText(copy, model.ToJsonString());
            UiApp = new UIApplication(new Application());
            UiDoc = UiApp.OpenAndActivateDocument(copy);
            (_dispatcher, _events) = AiCommandRegistration.Build();
        }

        public UIApplication UiApp { get; }
        public UIDocument UiDoc { get; }
        public Document Doc => UiDoc.Document;
        public View View => Doc.ActiveView;
        public AnalysisSessionCache Cache => AnalysisSessionCache.ForDocument(Doc.PathName);

        public async Task<JObject> Run(string tool, object input, UnifiedAnalysisResponse? analysis = null)
        {
            Assert.True(_dispatcher.Prepare(tool, JObject.FromObject(input), analysis, out var command));
            await _events[tool].Trigger();
            var done = _events[tool].Done(CancellationToken.None);
            Assert.Single(ExternalEvent.RunRaised(UiApp));
            await done.WaitAsync(TimeSpan.FromSeconds(60));
            return JObject.Parse(command.GetResultJson());
        }

        /// <summary>The engine stand-in's analysis of the scanned model, as the dashboard hands it to the assistant.</summary>
        public async Task<UnifiedAnalysisResponse> Analyse(BackendFixture backend)
        {
            var scanned = await new ElementScanner(Doc).ScanAsync();
            var elements = scanned.Where(e => e.Volume > 0).Select(e => new ElementDto
            {
                ElementId = e.UniqueId ?? e.ElementId.ToString(), ElementName = e.ElementName, Category = e.Category,
                MaterialClass = e.MaterialClass, MaterialName = e.MaterialName, VolumeM3 = e.Volume,
            }).ToList();
            return await new SustainabilityEngineClient(backend.BaseUrl, BackendFixture.ApiKey).AnalyzeAsync(elements,
                new ProjectSettingsDto { Name = "Example", Region = "IS", GrossFloorAreaM2 = 120 }, new CarbonPricingDto { CustomPricePerTco2 = 100 }, null, null);
        }

        public List<Element> Of(BuiltInCategory category) =>
            new FilteredElementCollector(Doc).OfCategory(category).WhereElementIsNotElementType().ToList();

        public int Count(Type type) => new FilteredElementCollector(Doc).OfClass(type).GetElementCount();
    }
}

namespace BrasaVan.AITools.Tests
{
    internal static class TestHome
    {
        /// <summary>Documents (the home folder on Linux) points at a folder of the tests' own, so no tool reads or writes the user's.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init() => Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("brasavan-home").FullName);
    }
}
