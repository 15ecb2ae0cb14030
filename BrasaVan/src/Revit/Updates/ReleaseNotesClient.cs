/*
 * Builds a newest-first list of release notes by fetching a stable JSON index over HTTP and, on
 * the beta channel, an optional beta index from the same folder, then merging the two by version.
 * The folder is taken from the update config's manifest URL when one is set, otherwise from the
 * built-in default. Versions are ordered by their numeric part first and their pre-release number
 * second. A JSON copy can be read from and written to the user's application data folder, and
 * failures there are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;

namespace BrasaVan.Revit.Updates
{
    // Fetches release notes from the public blob. Stable indexes the stable
    // channel reads; beta adds the beta index on top. Cached on disk so the
    // window can show something when the network is gone.
    internal static partial class ReleaseNotesClient
    {
        /// <summary>
        /// One shared client serves every request, and a request that runs past ten seconds is
        /// cancelled with an exception.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private const string DefaultIndexFolder =
            "https://releases.example/releases/release-notes/";

        /// <summary>
        /// Recomputed on each access, for example AppData\Roaming\BrasaVan\release-notes-cache.json
        /// under the current user.
        /// </summary>
        private static string CachePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "release-notes-cache.json");

        private static async Task<ReleaseNotesData> LoadFromBlobAsync(bool beta, CancellationToken ct)
        {
            string folder = DefaultIndexFolder;
            var config = UpdateConfig.Load();
            string manifest = config?.ManifestUrl;
            // A manifest at ".../channel/manifest.json" gives the folder
            // ".../channel/release-notes/".
            if (!string.IsNullOrWhiteSpace(manifest))
            {
                // Derive the directory from the manifest URL instead of
                // hardcoding the storage account, so a channel move keeps
                // working without a code change.
                int slash = manifest.LastIndexOf('/');
                // A manifest with no slash, or only a leading one, keeps the default folder.
                if (slash > 0)
                    folder = manifest.Substring(0, slash + 1) + "release-notes/";
            }

            // Failures here are not caught, so a network error, a non-success status or
            // cancellation reaches the caller; only the beta fetch is allowed to fail.
            var stable = await FetchIndexAsync(folder + "index.json", ct).ConfigureAwait(false);

            ReleaseNotesData betaIndex = null;
            if (beta)
            {
                // The filter lets cancellation propagate instead of being logged as a missing beta
                // index.
                try
                {
                    betaIndex = await FetchIndexAsync(folder + "index-beta.json", ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    // No beta index is normal: no beta release has shipped or
                    // the file doesn't exist yet. Beta falls back to stable.
                    DortaRex.Instance?.Info("No beta release notes index: " + ex.Message);
                }
            }

            // Beta entries are written second, so a version listed in both indexes keeps the beta
            // entry.
            var byVersion = new Dictionary<string, ReleaseNoteEntry>();
            foreach (var r in stable?.Releases ?? Array.Empty<ReleaseNoteEntry>()) byVersion[r.Version] = r;
            foreach (var r in betaIndex?.Releases ?? Array.Empty<ReleaseNoteEntry>()) byVersion[r.Version] = r;
            // Null when neither index yields any release, including when a body deserializes to
            // null.
            if (byVersion.Count == 0) return null;

            var merged = new List<ReleaseNoteEntry>(byVersion.Values);
            // The arguments are swapped to sort descending, so merged[0] is the newest and becomes
            // Latest: 0.8.1, then 0.8.1-beta.2, then 0.8.0.
            merged.Sort((a, b) => CompareVersions(b.Version, a.Version));

            return new ReleaseNotesData
            {
                Channel = beta ? "beta" : "stable",
                Latest = merged[0].Version,
                Releases = merged.ToArray(),
            };
        }

        private static async Task<ReleaseNotesData> FetchIndexAsync(string url, CancellationToken ct)
        {
            using (var response = await _http.GetAsync(url, ct).ConfigureAwait(false))
            {
                // A non-2xx status throws before the body is read.
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<ReleaseNotesData>(json);
            }
        }

        // Stable 0.8.1 sorts above 0.8.1-beta.2; beta.2 sorts above beta.1.
        private static int CompareVersions(string a, string b)
        {
            int rankA, rankB;
            var va = ParseVersion(a, out rankA);
            var vb = ParseVersion(b, out rankB);
            // The pre-release rank only breaks ties between equal numeric versions.
            int cmp = va.CompareTo(vb);
            return cmp != 0 ? cmp : rankA.CompareTo(rankB);
        }

        private static Version ParseVersion(string text, out int rc)
        {
            rc = int.MaxValue; // stable sorts above any beta of the same numbers
            string value = text ?? "";
            int dash = value.IndexOf('-');
            // For "0.8.1-beta.2" the digits after the dash form "2", so rc is 2 and the numeric
            // part is "0.8.1". All digits are joined, so "rc1.10" gives 110, and a suffix with no
            // digits or too many gives 0. A dash at position 0 is not treated as a suffix.
            if (dash > 0)
            {
                string digits = "";
                foreach (char c in value.Substring(dash + 1))
                    if (char.IsDigit(c)) digits += c;
                rc = int.TryParse(digits, out var parsed) ? parsed : 0;
                value = value.Substring(0, dash);
            }
            // Version.TryParse needs at least major.minor, so "1" or any unparsable text becomes
            // 0.0 and sorts below every real version.
            return Version.TryParse(value, out var v) ? v : new Version(0, 0);
        }

        private static ReleaseNotesData LoadCache()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                var data = JsonConvert.DeserializeObject<ReleaseNotesData>(File.ReadAllText(CachePath));
                // A saved copy with no releases counts as no cache.
                return (data?.Releases == null || data.Releases.Length == 0) ? null : data;
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Info("Release notes cache unreadable: " + ex.Message);
                return null;
            }
        }

        private static void SaveCache(string json)
        {
            try
            {
                // The JSON is written exactly as given, with no check that it parses.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                File.WriteAllText(CachePath, json);
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Info("Release notes cache save failed: " + ex.Message);
            }
        }
    }
}
