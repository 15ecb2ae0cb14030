/*
 * Runs LoaderApp.OnStartup against a version store in a fresh temporary data folder. It then reads
 * the store's bad markers and the starting.txt record to see which downloaded version was chosen.
 * Each test seeds version folders with Download and uses App.StartupResult to make the add-in's
 * startup fail or succeed. The tests share environment variables and static App state, so test
 * parallelization is off for the assembly and the constructor and Dispose reset that state.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using BrasaVan.Loader;
using BrasaVan.Revit;
using BrasaVan.Revit.Updates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrasaVan.Loader.Tests;

/// <summary>
/// LoaderApp as Revit starts it, with the installed BrasaVan.dll (a test double, version 1.0.0) beside the loader and
/// a version store of downloaded versions under a temporary XDG data folder (LocalApplicationData on Linux).
/// </summary>
public sealed class LoaderAppTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own empty store.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("brasavan-loader").FullName;
    private readonly VersionStore _store;
    private readonly UIControlledApplication _revit = new(new ControlledApplication(new Application()));

    public LoaderAppTests()
    {
        // Set before the store is built, so UpdatePaths.StoreRoot, here and in Starting, resolves
        // under the temporary folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        _store = new VersionStore(UpdatePaths.StoreRoot());
        // Static, so a test that left it at Failed would otherwise affect the next one.
        App.StartupResult = Result.Succeeded;
    }

    public void Dispose()
    {
        // Cleared before the folder is deleted, so no later test resolves a store under a removed
        // path.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(_data, recursive: true);
    }

    /// <summary>A downloaded version folder holding a copy of the installed add-in, or an unloadable file.</summary>
    private void Download(string version, bool verified = true, bool bad = false, bool loadable = true)
    {
        var dir = Directory.CreateDirectory(_store.PathFor(version)).FullName;
        var installed = Path.Combine(AppContext.BaseDirectory, "BrasaVan.dll");
        // A copy of the installed add-in loads; the plain-text file is a download that fails to
        // load.
        if (loadable) File.Copy(installed, Path.Combine(dir, "BrasaVan.dll"));
        else File.WriteAllText(Path.Combine(dir, "BrasaVan.dll"), "not an assembly");
        if (verified) File.WriteAllText(Path.Combine(dir, VersionStore.VerifiedMarker), "");
        if (bad) File.WriteAllText(Path.Combine(dir, VersionStore.BadMarker), "");
    }

    /// <summary>
    /// Returns the pending start record, or null when none is left. The asserts read it as the
    /// version, a newline, then the count of earlier unfinished starts of that version.
    /// </summary>
    private string? Starting()
    {
        var path = Path.Combine(UpdatePaths.StoreRoot(), "starting.txt");
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    [Fact]
    public void Startup_TriesTheNewestVerifiedVersionNewerThanTheInstalledOne()
    {
        // 0.9.0 is older than the installed 1.0.0, 1.3.0 has no verified marker and 1.4.0 has the
        // bad marker. That leaves 1.2.0 as the newest candidate ahead of 1.1.0.
        Download("0.9.0");
        Download("1.1.0");
        Download("1.2.0");
        Download("1.3.0", verified: false);
        Download("1.4.0", bad: true);
        App.StartupResult = Result.Failed;

        new LoaderApp().OnStartup(_revit);

        // The start did not finish, so its record stays and names the version tried.
        Assert.Equal("1.2.0\n0", Starting());
    }

    [Fact]
    public void Startup_FallsBackToTheInstalledCopyWhenADownloadFailsToLoad()
    {
        Download("1.1.0");
        Download("1.2.0", loadable: false);
        int before = App.Starts;

        // The unloadable 1.2.0 is marked bad and the start still succeeds, counted once in
        // App.Starts. 1.1.0 stays unmarked and no record is left.
        var result = new LoaderApp().OnStartup(_revit);

        Assert.Equal(Result.Succeeded, result);
        Assert.Equal(before + 1, App.Starts);
        Assert.True(_store.IsBad("1.2.0"));
        Assert.False(_store.IsBad("1.1.0"));
        Assert.Null(Starting());
    }

    [Fact]
    public void Startup_ResolvesNoDependencyFromADownloadThatFailedToLoad()
    {
        Download("1.2.0", loadable: false);
        // The failed download's folder also holds a dependency file, which assembly resolution
        // must not use.
        File.WriteAllText(Path.Combine(_store.PathFor("1.2.0"), "BrasaVan.Dependency.dll"), "not an assembly");

        new LoaderApp().OnStartup(_revit);

        // Only the installed folder is asked, and it has no such file.
        Assert.Throws<FileNotFoundException>(() => System.Reflection.Assembly.Load("BrasaVan.Dependency"));
    }

    [Fact]
    public void Startup_RetiresAVersionAfterTwoUnfinishedStarts()
    {
        Download("1.1.0");
        Download("1.2.0");
        App.StartupResult = Result.Failed;

        // The first start writes "1.2.0\n0" and the second finds it unfinished and raises the
        // count to 1. The third sees a second unfinished start, marks 1.2.0 bad and starts 1.1.0
        // at 0.
        new LoaderApp().OnStartup(_revit);
        new LoaderApp().OnStartup(_revit);
        Assert.False(_store.IsBad("1.2.0"));
        Assert.Equal("1.2.0\n1", Starting());

        new LoaderApp().OnStartup(_revit);
        Assert.True(_store.IsBad("1.2.0"));
        Assert.Equal("1.1.0\n0", Starting());
    }

    [Fact]
    public void Startup_MarksNothingHealthyOrBadWhenNoDownloadIsNewer()
    {
        // 1.0.0 equals the installed version and 0.9.0 is older, so no download qualifies.
        Download("1.0.0");
        Download("0.9.0");

        Assert.Equal(Result.Succeeded, new LoaderApp().OnStartup(_revit));
        Assert.Null(Starting());
        Assert.False(_store.IsBad("1.0.0"));
    }
}
