using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.StructuralAnalysis.Core.Session;
using Xunit;

namespace BrasaVan.StructuralAnalysis.Tests
{
    /// <summary>
    /// What stubs/RevitHost does for a command: the example model opened as the active document in the RevitAPI
    /// stand-in, commands run through IExternalCommand. Each session opens its own copy of the model, so its
    /// session cache (keyed by the document's path) is its own.
    /// </summary>
    public sealed class RevitSession
    {
        public RevitSession()
        {
            var copy = Path.Combine(Directory.CreateTempSubdirectory("brasavan-model").FullName, "example-frame.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "example-frame.json"), copy);
            UiApp = new UIApplication(new Application());
            Doc = UiApp.OpenAndActivateDocument(copy).Document;
        }

        public UIApplication UiApp { get; }
        public Document Doc { get; }
        public AnalysisSessionCache Cache => AnalysisSessionCache.ForDocument(Doc.PathName);

        public Result Run<T>() where T : IExternalCommand, new() => Run<T>(out _);

        public Result Run<T>(out string message) where T : IExternalCommand, new()
        {
            message = "";
            return new T().Execute(new ExternalCommandData(UiApp), ref message, new ElementSet());
        }

        /// <summary>Waits for a command's background work to show in the cache.</summary>
        public static void Until(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (!done())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The command's background work did not finish.");
                Thread.Sleep(50);
            }
        }

        /// <summary>Extract, wait for the model, then generate.</summary>
        public RevitSession Extracted()
        {
            Assert.Equal(Result.Succeeded, Run<Commands.ExtractPhysicalModelCommand>());
            Until(() => Cache.LastExtraction != null && Cache.CapacityDatabase != null);
            return this;
        }

        public RevitSession Generated()
        {
            Extracted();
            Assert.Equal(Result.Succeeded, Run<Commands.GenerateAnalyticalModelCommand>());
            return this;
        }
    }
}
