/*
 * Runs the backend stub as a child dotnet process for tests to call over HTTP. The constructor
 * points the config home at a temp folder and reads the stub's DLL path from the "BackendDll"
 * assembly metadata. It then starts the stub on a free loopback port and polls /health every 200
 * ms until it answers. Dispose kills the process tree and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

/// <summary>
/// Starts stubs/Backend on a free loopback port for the tests and stops it afterwards. Also points
/// the user's application data (the licence cache) at a temporary folder.
/// </summary>
public sealed class BackendFixture : IDisposable
{
    private readonly Process _process;
    private readonly string _appData;

    public BackendFixture()
    {
        _appData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "soltator-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        // This is set before the process starts, so the child inherits the same config home.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);

        var dll = typeof(BackendFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "BackendDll").Value;
        Url = "http://127.0.0.1:" + FreePort();
        _process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", Url },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Empty handlers plus the Begin calls keep draining the redirected pipes, so the child
        // does not block when a pipe fills.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                // The catch filter retries only while the deadline is unreached and the process is
                // alive; otherwise the exception escapes and the fixture fails.
                if (http.GetAsync(Url + "/health").Result.IsSuccessStatusCode) break;
            }
            catch when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    public string Url { get; }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, which is then released for the
        // backend to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Killing the entire tree also stops any processes the stub started.
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
        Directory.Delete(_appData, recursive: true);
    }
}
