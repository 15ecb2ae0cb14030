/*
 * Runs one stub backend process shared by every test class in the "backend" collection, and turns
 * off parallel test runs for the assembly so those classes take turns with that process and with
 * the session log. The constructor finds the built stub and reserves a loopback port. It launches
 * the stub with dotnet and polls its health endpoint. It then starts the session logger and writes
 * the appsettings.json that the client code reads. Tests read the log through SessionLog and
 * stored tickets through TicketFolder, and Dispose kills the process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DalmeZa;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVan.AI.Tests
{
    /// <summary>
    /// Starts stubs/Backend on a free loopback port for the tests and stops it afterwards. The
    /// session log goes to a folder of its own, and appsettings.json beside the test assemblies
    /// points the engine settings at the stand-in.
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        /// <summary>
        /// The backend accepts this key. The same value goes into appsettings.json.
        /// </summary>
        public const string ApiKey = "test-key";
        public string BaseUrl { get; }
        /// <summary>
        /// This temp folder is passed to the backend as --TicketFolder. TicketTests read each
        /// stored ticket from a subfolder named after its ticket number.
        /// </summary>
        public string TicketFolder { get; }
        private readonly Process _backend;

        public BackendFixture()
        {
            // Walks up from the test output folder until it reaches the folder that holds
            // stubs/Backend/Backend.csproj. If no ancestor has it, GetDirectoryName eventually
            // yields null and the loop fails with an exception.
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "stubs", "Backend", "Backend.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
            // Takes whichever of the Debug and Release net8.0 builds was written last. First
            // throws if neither exists, so the stub must be built before the tests run.
            var dll = new[] { "Debug", "Release" }
                .Select(c => Path.Combine(root, "stubs", "Backend", "bin", c, "net8.0", "Backend.dll"))
                .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();

            // Port 0 asks the OS for a free port. The listener is stopped at once so the backend
            // can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            TicketFolder = Directory.CreateTempSubdirectory("brasavan-tickets").FullName;

            // UseShellExecute must be false for output redirection and for ArgumentList.
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            // ArgumentList passes each value as its own argument, so folder paths with spaces
            // arrive intact.
            foreach (var arg in new[] { dll, "--urls", BaseUrl, "--TicketFolder=" + TicketFolder }) start.ArgumentList.Add(arg);
            _backend = Process.Start(start)!;
            // The empty handler together with BeginOutputReadLine keeps draining the redirected
            // output, so the child is not left blocked on a full pipe.
            _backend.OutputDataReceived += (_, _) => { };
            _backend.BeginOutputReadLine();
            using var http = new HttpClient();
            // Waits up to 150 × 200 ms, about 30 s, for /health to succeed. Connection failures
            // during startup surface from .Result as AggregateException and are ignored. If the
            // backend never comes up, the loop simply ends and the tests fail later.
            for (int i = 0; i < 150; i++)
            {
                try { if (http.GetAsync(BaseUrl + "/health").Result.IsSuccessStatusCode) break; }
                catch (AggregateException) { }
                Thread.Sleep(200);
            }

            // SessionLog and TicketAttachment read the session file that this call starts.
            DortaRex.Instance.Init("BrasaVanAITests", LogLevel.Info, Directory.CreateTempSubdirectory("brasavan-log").FullName);
            // The anonymous object's property names become the JSON keys, giving
            // SustainabilityEngine.BaseUrl and SustainabilityEngine.ApiKey.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                JsonConvert.SerializeObject(new { SustainabilityEngine = new { BaseUrl, ApiKey } }));
        }

        public static string SessionLog()
        {
            // FileShare.ReadWrite is needed because the logger still holds the file open for
            // writing.
            using var log = new FileStream(DortaRex.Instance.CurrentSessionLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(log).ReadToEnd();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started under the dotnet host.
            _backend.Kill(true);
            _backend.Dispose();
        }
    }

    /// <summary>
    /// xUnit creates BackendFixture once for all classes marked [Collection("backend")] and
    /// disposes it after the last of them.
    /// </summary>
    [CollectionDefinition("backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture> { }

    /// <summary>Reports at once, on the caller's thread.</summary>
    public sealed class SyncProgress<T> : IProgress<T>
    {
        /// <summary>
        /// Invokes the callback directly, so every reported value is already recorded when the
        /// awaited call returns. Progress&lt;T&gt; would post its callbacks instead.
        /// </summary>
        private readonly Action<T> _report;
        public SyncProgress(Action<T> report) => _report = report;
        public void Report(T value) => _report(value);
    }
}
