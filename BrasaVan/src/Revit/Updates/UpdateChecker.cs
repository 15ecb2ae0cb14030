/*
 * Checks a remote JSON manifest in the background for a newer BrasaVan build, then either stages
 * it through the payload installer or shows a prompt window. StartBackgroundCheck runs RunAsync on
 * the thread pool. RunAsync loads the config, waits the startup delay, fetches and parses the
 * manifest, compares it with the executing assembly's version and hands off to
 * TryInstallSilentlyAsync. Only when that returns false does it honour the user's skipped version,
 * fetch release-note bullets and queue the prompt onto the UI dispatcher. A staged version is
 * stored in ReadyVersion and announced through the Ready event, and every fetch shares the one
 * HttpClient and its 10 s timeout.
 */
using DalmeZa;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BrasaVan.Revit.Updates
{
    /// <summary>
    /// Background update check. Waits a configurable delay after startup before
    /// contacting the manifest. Failures are logged, never shown to the user.
    /// </summary>
    internal static class UpdateChecker
    {
        // Shared client with a 10 s timeout.
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>Raised once an update has been staged, so the ribbon can offer
        /// a restart instead of leaving the user to guess.</summary>
        internal static event Action Ready;

        /// <summary>Version staged by this session, null when none.</summary>
        internal static string ReadyVersion { get; private set; }

        /// <summary>Whether the restart notice has been shown this session.</summary>
        internal static bool ToastShown { get; set; }

        /// <summary>
        /// Returns at once; any exception escaping RunAsync, such as malformed manifest JSON, is
        /// caught inside the task and passed to DortaRex.Instance.Error, so nothing reaches the
        /// caller.
        /// </summary>
        public static void StartBackgroundCheck(Dispatcher uiDispatcher)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await RunAsync(uiDispatcher).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DortaRex.Instance?.Error("Update check failed", ex);
                }
            });
        }

        /// <param name="uiDispatcher">Revit's main-thread dispatcher, null when unavailable; the prompt window is created through it.</param>
        private static async Task RunAsync(Dispatcher uiDispatcher)
        {
            var config = UpdateConfig.Load();
            // A missing config, a disabled check or a blank URL returns before the delay, so no
            // network call is made.
            if (config is null || !config.CheckOnStartup || string.IsNullOrWhiteSpace(config.ManifestUrl))
                return;

            // StartupDelaySeconds defaults to 8 in UpdateConfig; a negative value makes Task.Delay
            // throw, which ends in StartBackgroundCheck's catch.
            await Task.Delay(TimeSpan.FromSeconds(config.StartupDelaySeconds)).ConfigureAwait(false);

            string json;
            try
            {
                // Network errors and the 10 s client timeout count as routine here and are
                // reported at Info level, not Error.
                json = await _http.GetStringAsync(config.ManifestUrl).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Info($"Update manifest fetch skipped: {ex.Message}");
                return;
            }

            UpdateManifest manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.LatestVersion))
            {
                DortaRex.Instance?.Info("Update manifest empty or invalid.");
                return;
            }

            // The 0.0.0 fallback makes any parseable manifest version count as newer.
            var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            // "2.4.1-beta.3" is normalized to "2.4.1" before parsing; a single component such as
            // "2" fails Version.TryParse and is reported as unparseable.
            if (!Version.TryParse(NormalizeVersion(manifest.LatestVersion), out var latest))
            {
                DortaRex.Instance?.Info($"Update manifest version unparseable: {manifest.LatestVersion}");
                return;
            }

            if (latest <= current)
            {
                DortaRex.Instance?.Info($"BrasaVan is up to date ({current} >= {latest}).");
                return;
            }

            DortaRex.Instance?.Info($"Update available: {current} → {manifest.LatestVersion}");

            // True means the silent path took the update, whether it succeeded or not, so the
            // prompt is skipped; only false continues to the prompt.
            if (await TryInstallSilentlyAsync(manifest).ConfigureAwait(false))
                return;

            var prefs = UpdatePrefs.Load();
            // The raw manifest string is compared, not the normalized one, so skipping
            // "2.5.0-beta" does not skip "2.5.0".
            if (prefs.SkippedVersion == manifest.LatestVersion)
            {
                DortaRex.Instance?.Info($"Update {manifest.LatestVersion} previously skipped by user.");
                return;
            }

            string[] releaseNoteLines = Array.Empty<string>();

            // The plain-markdown URL is preferred; the fallback is the rendered page, whose text
            // then goes through the same bullet parser.
            var notesPlainUrl = !string.IsNullOrWhiteSpace(manifest.ReleaseNotesPlainUrl)
                ? manifest.ReleaseNotesPlainUrl
                : manifest.ReleaseNotesUrl;
            if (!string.IsNullOrWhiteSpace(notesPlainUrl))
            {
                try
                {
                    // The 6 s token and the 10 s client timeout both apply, so the shorter one
                    // wins; on failure the prompt still shows, with its fallback text.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    var md = await _http.GetStringAsync(notesPlainUrl, cts.Token).ConfigureAwait(false);
                    releaseNoteLines = ParseMarkdownBullets(md);
                }
                catch (Exception ex)
                {
                    DortaRex.Instance?.Info($"Release notes fetch skipped: {ex.Message}");
                }
            }

            // The window must be created on the UI thread; with a null dispatcher no prompt
            // appears and nothing is logged, and exceptions thrown in the queued action are caught
            // there.
            uiDispatcher?.BeginInvoke(new Action(() =>
            {
                try
                {
                    var prompt = new UpdatePromptWindow(
                        currentVersion: current.ToString(),
                        manifest: manifest,
                        releaseNoteLines: releaseNoteLines);
                    prompt.Show();
                }
                catch (Exception ex)
                {
                    DortaRex.Instance?.Error("Failed to show update prompt", ex);
                }
            }));
        }

        /// <summary>
        /// Returns false only when there is no usable payload or the loader is absent; every other
        /// outcome, including failure, returns true.
        /// </summary>
        private static async Task<bool> TryInstallSilentlyAsync(UpdateManifest manifest)
        {
            bool hasPayload = manifest.TryGetPayload(UpdatePaths.RuntimeKey, out var payload);
            if (!hasPayload) return false;
            // With hasPayload already true, Choose reduces to whether the loader assembly is
            // loaded.
            if (UpdateRoute.Choose(UpdateRoute.IsLoaderPresent(), hasPayload) == UpdateRouteKind.InstallerPrompt)
            {
                // The static flag limits this warning to once per session.
                if (!_notLoaderStartedLogged)
                {
                    _notLoaderStartedLogged = true;
                    DortaRex.Instance?.Warn("BrasaVan was not started by its update loader; this update needs the installer once.");
                }
                return false; // not started by the loader: the prompt path is the right one
            }
            try
            {
                var store = new VersionStore(UpdatePaths.StoreRoot());
                // A build marked bad returns true, so neither a download nor the prompt is
                // offered.
                if (store.IsBad(manifest.LatestVersion))
                {
                    DortaRex.Instance?.Warn($"BrasaVan {manifest.LatestVersion} failed to start before and is not offered again.");
                    return true; // skip installer too: same broken build
                }
                // The payload is streamed through OpenPayloadAsync and checked against its
                // published Sha256 inside PayloadInstaller.
                var result = await PayloadInstaller.InstallAsync(
                    store, manifest.LatestVersion, payload.Url, payload.Sha256,
                    OpenPayloadAsync, CancellationToken.None).ConfigureAwait(false);
                if (result == PayloadInstallResult.Installed)
                {
                    DortaRex.Instance?.Info($"BrasaVan {manifest.LatestVersion} downloaded and verified; it starts with the next Revit start.");
                    // Pruning follows a fresh install only, not AlreadyPresent.
                    store.Prune(); // old builds are pruned on verified success only
                    MarkReady(manifest.LatestVersion);
                }
                else if (result == PayloadInstallResult.AlreadyPresent)
                {
                    DortaRex.Instance?.Info($"BrasaVan {manifest.LatestVersion} is already downloaded; it starts with the next Revit start.");
                    MarkReady(manifest.LatestVersion);
                }
                else if (result == PayloadInstallResult.HashMismatch)
                {
                    // Any other result is neither logged nor marked ready, but still returns true.
                    DortaRex.Instance?.Error($"The BrasaVan {manifest.LatestVersion} download did not match its published SHA-256 and was discarded.");
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Error("Silent update failed", ex);
            }
            return true;
        }

        /// <summary>Record the staged version and tell the ribbon about it.</summary>
        private static void MarkReady(string version)
        {
            // ReadyVersion is set before the event so handlers can read it; handlers run on this
            // thread-pool thread, not the UI thread.
            ReadyVersion = version;
            try { Ready?.Invoke(); }
            catch (Exception ex) { DortaRex.Instance?.Warn($"Update-ready notice failed: {ex.Message}"); }
        }

        private static async Task<Stream> OpenPayloadAsync(string url, CancellationToken ct)
        {
            // ResponseHeadersRead lets the body stream instead of being buffered, and a non-2xx
            // status throws HttpRequestException.
            var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        private static bool _notLoaderStartedLogged;

        /// <summary>Extract up to ten bullet lines from the release notes, skipping HTML comments.</summary>
        private static string[] ParseMarkdownBullets(string markdown)
        {
            // Null or blank notes give an empty array, which keeps the prompt's fallback text.
            if (string.IsNullOrWhiteSpace(markdown)) return Array.Empty<string>();

            var list = new List<string>();
            bool inTarget = false;
            foreach (var line in markdown.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                // A line starting with "<!--" opens skipping; that line and every line up to and
                // including one containing "-->" are dropped, and a one-line comment opens and
                // closes on the same line.
                if (trimmed.StartsWith("<!--")) { inTarget = true; }
                if (inTarget)
                {
                    if (trimmed.Contains("-->")) inTarget = false;
                    continue;
                }
                // Only "- " and "* " bullets count; because lines are trimmed first, nested
                // bullets are included.
                if (!trimmed.StartsWith("- ") && !trimmed.StartsWith("* ")) continue;

                // "- **Fix** crash" becomes "**Fix** crash"; inline markdown is kept as is.
                var bullet = trimmed.Substring(2).Trim();
                if (string.IsNullOrWhiteSpace(bullet)) continue;

                list.Add(bullet);
                // Stops at ten bullets.
                if (list.Count >= 10) break;
            }
            return list.ToArray();
        }

        /// <summary>
        /// Cuts at the first hyphen, so "3.0.0-rc1" becomes "3.0.0"; a hyphen at index 0 leaves the
        /// string unchanged.
        /// </summary>
        static string NormalizeVersion(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            var hyphen = s.IndexOf('-');
            return hyphen > 0 ? s.Substring(0, hyphen) : s;
        }
    }
}
