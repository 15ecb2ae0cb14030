using Newtonsoft.Json;

namespace BrasaVan.Revit.Updates
{
    /// <summary>
    /// Shape of the update manifest JSON — keep property names stable.
    /// </summary>
    internal class UpdateManifest
    {
        /// <summary>
        /// Compared normalized against the assembly version, but as the raw string for the user's
        /// skip choice.
        /// </summary>
        [JsonProperty("latestVersion")]
        public string LatestVersion { get; set; }

        [JsonProperty("releaseDate")]
        public string ReleaseDate { get; set; }

        [JsonProperty("downloadUrl")]
        public string DownloadUrl { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }

        [JsonProperty("minSupportedVersion")]
        public string MinSupportedVersion { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        /// <summary>Rendered release-notes page shown by the "View all release notes" link.</summary>
        [JsonProperty("releaseNotesUrl")]
        public string ReleaseNotesUrl { get; set; }

        /// <summary>Plain-markdown sibling of the rendered page, fetched for inline bullets. Falls back to the rendered URL.</summary>
        [JsonProperty("releaseNotesPlainUrl")]
        public string ReleaseNotesPlainUrl { get; set; }

        /// <summary>Per-runtime payloads, e.g. { "net8": { "url", "sha256" } }.</summary>
        [JsonProperty("payloads")]
        public System.Collections.Generic.Dictionary<string, PayloadInfo> Payloads { get; set; }

        /// <summary>True when the manifest publishes a hash-pinned payload for the runtime.</summary>
        public bool TryGetPayload(string runtimeKey, out PayloadInfo payload)
        {
            // payload is always null when this returns false.
            payload = null;
            if (Payloads is null || !Payloads.TryGetValue(runtimeKey, out var found)) return false;
            // A payload without both a URL and a hash counts as absent, which sends the update to
            // the installer prompt.
            if (found is null || string.IsNullOrWhiteSpace(found.Url) || string.IsNullOrWhiteSpace(found.Sha256)) return false;
            payload = found;
            return true;
        }
    }

    /// <summary>
    /// One entry of Payloads, looked up by runtime key such as "net8".
    /// </summary>
    internal class PayloadInfo
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }
}
