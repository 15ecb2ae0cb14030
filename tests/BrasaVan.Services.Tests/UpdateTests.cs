/*
 * Runs the add-in's update and survey steps against the shared backend fixture and calls the
 * private static methods behind them through reflection. xUnit builds a new instance for each
 * test, so the constructor rewrites appsettings.json from the fixture before any test body reads
 * config. One test later overwrites that file with an unreachable manifest address, and the next
 * constructor restores the fixture's address. The manifest is fetched from whatever address the
 * config holds at the moment of the call.
 */
using System.Reflection;
using BrasaVan.AI.Tests;
using BrasaVan.Revit.Survey;
using BrasaVan.Revit.Updates;
using Newtonsoft.Json;
using Xunit;

namespace BrasaVan.Services.Tests
{
    /// <summary>
    /// The update channel and the survey gate against stubs/Backend. UpdateChecker.RunAsync and
    /// SurveyChecker.RunAsync take WPF's Dispatcher, which cannot load here: the tests run the steps
    /// behind them (silent install, release notes, the survey server check).
    /// </summary>
    [Collection("backend")]
    public class UpdateTests
    {
        private readonly BackendFixture _backend;
        private static readonly HttpClient Http = new();

        public UpdateTests(BackendFixture backend)
        {
            _backend = backend;
            Settings.PointAt(backend);
        }

        private static async Task<UpdateManifest> Manifest() =>
            JsonConvert.DeserializeObject<UpdateManifest>(await Http.GetStringAsync(UpdateConfig.Load().ManifestUrl))!;

        /// <summary>
        /// Finds a non-public static method by name and invokes it with the given arguments. A name
        /// that matches nothing makes GetMethod return null, and the call then fails with a
        /// NullReferenceException.
        /// </summary>
        private static T Private<T>(Type type, string name, params object[] args) =>
            (T)type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

        [Fact]
        public async Task Update_check_stages_the_published_payload_where_the_loader_looks()
        {
            // Loads the loader's assembly into the test process before the silent install is
            // tried.
            Assert.NotNull(typeof(BrasaVan.Loader.LoaderApp).Assembly);   // started by the loader: the silent route
            var manifest = await Manifest();
            string? announced = null;
            // Records ReadyVersion at the moment Ready fires, not after the install has returned.
            Action ready = () => announced = UpdateChecker.ReadyVersion;
            UpdateChecker.Ready += ready;
            try { Assert.True(await Private<Task<bool>>(typeof(UpdateChecker), "TryInstallSilentlyAsync", manifest)); }
            finally { UpdateChecker.Ready -= ready; }

            Assert.Equal("1.4.0", announced);
            var store = new VersionStore(UpdatePaths.StoreRoot());
            var folder = store.PathFor("1.4.0");
            // With 1.3.2 running, the newer staged 1.4.0 folder is the one chosen to load.
            Assert.Equal(folder, store.ChooseFolderToLoad(new Version(1, 3, 2)));
            Assert.True(File.Exists(Path.Combine(folder, "README.txt")));
            Assert.Equal(manifest.Payloads["net8"].Sha256, File.ReadAllText(Path.Combine(folder, VersionStore.VerifiedMarker)));
            // Without the loader the prompt shows the release's bullets from the plain notes.
            Assert.Equal(new[] { "HMS submission workbook from the dashboard.", "Material matching reads EPD classifications.", "Layer thickness read in millimetres on imported walls." },
                Private<string[]>(typeof(UpdateChecker), "ParseMarkdownBullets", await Http.GetStringAsync(manifest.ReleaseNotesPlainUrl)));
        }

        [Fact]
        public async Task A_payload_failing_its_hash_leaves_nothing_and_a_verified_one_is_not_fetched_again()
        {
            // Uses a fresh temporary store, so a 1.4.0 that another test staged cannot turn the
            // first install into AlreadyPresent.
            var store = new VersionStore(Directory.CreateTempSubdirectory("brasavan-store").FullName);
            var payload = (await Manifest()).Payloads["net8"];
            int downloads = 0;
            PayloadInstaller.PayloadOpener open = (url, ct) => { downloads++; return Http.GetStreamAsync(url, ct); };

            // Sixty-four zeros do not match the payload's hash, so the install reports
            // HashMismatch.
            Assert.Equal(PayloadInstallResult.HashMismatch, await PayloadInstaller.InstallAsync(store, "1.4.0", payload.Url, new string('0', 64), open, default));
            Assert.False(Directory.Exists(store.PathFor("1.4.0")));
            Assert.Empty(Directory.GetFileSystemEntries(store.TempDir));
            // The upper-cased hash still installs, so the hash comparison ignores case.
            Assert.Equal(PayloadInstallResult.Installed, await PayloadInstaller.InstallAsync(store, "1.4.0", payload.Url, payload.Sha256.ToUpperInvariant(), open, default));
            Assert.Equal(PayloadInstallResult.AlreadyPresent, await PayloadInstaller.InstallAsync(store, "1.4.0", payload.Url, payload.Sha256, open, default));
            // The mismatch and the install each downloaded once; AlreadyPresent opened nothing.
            Assert.Equal(2, downloads);
        }

        [Fact]
        public async Task Beta_release_notes_merge_both_indexes_newest_first_and_stay_readable_offline()
        {
            var (notes, offline) = await ReleaseNotesClient.LoadAsync(_backend.BaseUrl, BackendFixture.ApiKey, beta: true);

            Assert.False(offline);
            Assert.Equal("beta", notes.Channel);
            Assert.Equal("1.4.1-1", notes.Latest);
            Assert.Equal(new[] { "1.4.1-1", "1.4.0", "1.3.2" }, notes.Releases.Select(r => r.Version));
            Assert.Equal("Shared cost pool contributions.", Assert.Single(notes.Releases[0].NewItems));

            // Replaces the whole settings file with one whose manifest sits on a loopback port
            // that nothing answers here, so the next load cannot reach the server.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"),
                JsonConvert.SerializeObject(new { Updates = new { ManifestUrl = "http://127.0.0.1:9/updates/latest.json" } }));
            var (saved, savedOffline) = await ReleaseNotesClient.LoadAsync(_backend.BaseUrl, BackendFixture.ApiKey, beta: true);

            Assert.True(savedOffline);
            // Offline, the load returns the same version list that the online load produced.
            Assert.Equal(notes.Releases.Select(r => r.Version), saved.Releases.Select(r => r.Version));
        }

        [Fact]
        public async Task Survey_server_check_reads_the_engine_address_and_sees_a_sent_form()
        {
            var config = SurveyConfig.Load()!;
            // A new address on each run, so no earlier form submission counts as completed.
            var email = Guid.NewGuid().ToString("N") + "@example.com";
            // Declared as a local function, so each call runs a fresh server check.
            Task<bool> Completed() => Private<Task<bool>>(typeof(SurveyChecker), "CheckServerCompletedAsync", config, email);

            Assert.Equal(15, config.DaysAfterActivation);
            Assert.Equal(_backend.BaseUrl, config.ApiBaseUrl);
            Assert.False(await Completed());
            (await Http.PostAsync(config.Url, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email }))).EnsureSuccessStatusCode();
            Assert.True(await Completed());
        }
    }
}
