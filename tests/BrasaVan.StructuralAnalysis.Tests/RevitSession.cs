using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.StructuralAnalysis.Core.Session;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

    /// <summary>
    /// Starts stubs/Backend on a free loopback port and points the add-in's appsettings.json (beside the assemblies)
    /// at it; stops it afterwards.
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        private readonly Process _backend;

        public BackendFixture()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "Backend", "Backend.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
            var dll = new[] { "Debug", "Release" }
                .Select(c => Path.Combine(root, "stubs", "Backend", "bin", c, "net8.0", "Backend.dll"))
                .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var baseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (var arg in new[] { dll, "--urls", baseUrl }) start.ArgumentList.Add(arg);
            _backend = Process.Start(start)!;
            _backend.OutputDataReceived += (_, _) => { };
            _backend.BeginOutputReadLine();
            using var http = new HttpClient();
            for (int i = 0; i < 150; i++)
            {
                try { if (http.GetAsync(baseUrl + "/health").Result.IsSuccessStatusCode) break; }
                catch (AggregateException) { }
                Thread.Sleep(200);
            }
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                JsonConvert.SerializeObject(new { SustainabilityEngine = new { BaseUrl = baseUrl, ApiKey = "test-key" } }));
        }

        public void Dispose()
        {
            _backend.Kill(true);
            _backend.Dispose();
        }
    }
}
