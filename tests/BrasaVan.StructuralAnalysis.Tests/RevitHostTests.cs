/*
 * Starts the built host as a separate dotnet process from a temporary copy of its output folder,
 * runs the five manifest commands on the example model, and checks its console output. The output
 * shows that the loader went on after the add-in's startup failed, that every command succeeded,
 * and that analytical elements were added and elements overridden.
 */
using System.Diagnostics;
using BrasaVan.AI.Tests;
using Xunit;

namespace BrasaVan.StructuralAnalysis.Tests
{
    /// <summary>stubs/RevitHost, the README's start command, with BrasaVan.addin and the example model.</summary>
    public class RevitHostTests : IClassFixture<BackendFixture>
    {
        [Fact]
        public void Host_StartsTheLoaderAndRunsTheFiveManifestCommands()
        {
            // A copy of the host's folder, with the fixture's appsettings.json pointing at the stand-in backend.
            var root = AppContext.BaseDirectory;
            // Walks up from the test output folder until it reaches the folder holding the host
            // project.
            while (!File.Exists(Path.Combine(root, "stubs", "RevitHost", "RevitHost.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
            // Takes whichever of the Debug and Release builds was written last; First throws when
            // neither has been built.
            var built = new[] { "Debug", "Release" }.Select(c => Path.Combine(root, "stubs", "RevitHost", "bin", c, "net8.0"))
                .Where(d => File.Exists(Path.Combine(d, "RevitHost.dll"))).OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, "RevitHost.dll"))).First();
            var host = Directory.CreateTempSubdirectory("brasavan-host").FullName;
            foreach (var file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(host, Path.GetFileName(file)));
            // overwrite replaces the host's own settings file with the one in the test output.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(host, "appsettings.json"), overwrite: true);

            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = host };
            // The host's DLL comes first, followed by the settle option, the model file and the
            // five command names in the order they run.
            foreach (var arg in new[] { Path.Combine(host, "RevitHost.dll"), "--settle", "1", "example-frame.json",
                         "Extract physical model", "Generate analytical model", "Create Revit analytical model", "Run analysis", "Visualize results" })
                start.ArgumentList.Add(arg);
            using var run = Process.Start(start)!;
            // Reading all of the output before WaitForExit keeps the child from blocking on a full
            // pipe.
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            // The copy is deleted before any assert runs, so a failing assert does not leave it
            // behind.
            Directory.Delete(host, recursive: true);

            // The captured output serves as the failure message, so a crash shows what the host
            // printed.
            Assert.True(run.ExitCode == 0, output);
            // The loader starts the add-in installed beside it, whose OnStartup needs WPF; the host goes on.
            Assert.Contains("OnStartup threw FileNotFoundException: Could not load file or assembly 'PresentationCore", output);
            // Splitting on the marker gives one more piece than there are matches, so five
            // successful commands give six pieces.
            Assert.Equal(5, output.Split("Result: Succeeded").Length - 1);
            // These counts match the 29 members and 3 plates of the generated analytical model.
            Assert.Contains("added    29 Analytical Members, 3 Analytical Panels", output);
            Assert.Contains("element(s) overridden", output);
        }
    }
}
