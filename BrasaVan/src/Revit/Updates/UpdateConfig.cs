using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;

namespace BrasaVan.Revit.Updates
{
    /// <summary>
    /// Loads the Updates section of appsettings.json. Throws are not allowed
    /// inside startup paths — every error only disables the feature.
    /// </summary>
    internal class UpdateConfig
    {
        /// <summary>
        /// These defaults apply when the key is absent from the merged Updates block.
        /// </summary>
        public bool CheckOnStartup { get; set; } = true;
        public int StartupDelaySeconds { get; set; } = 8;
        public string ManifestUrl { get; set; }

        /// <summary>
        /// Re-reads the settings files on every call. True when the manifest URL contains
        /// "latest-beta", ignoring case.
        /// </summary>
        public static bool IsBetaChannel()
        {
            var url = Load()?.ManifestUrl;
            return url is not null
                && url.IndexOf("latest-beta", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Load the Updates block, merging the selected environment over the base settings.</summary>
        public static UpdateConfig Load()
        {
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var environment = "Production";

                // environment.json sits beside appsettings.json — deployed machines
                // are pinned to whatever environment.json says.
                var envFile = Path.Combine(dir, "environment.json");
                if (File.Exists(envFile))
                {
                    try
                    {
                        var env = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(envFile));
                        // A missing or null Environment, or one that fails the string cast, leaves
                        // Production.
                        environment = (string)env["Environment"] ?? "Production";
                    }
                    catch { /* calm fallback to Production if environment.json is corrupt */ }
                }

                var basePath = Path.Combine(dir, "appsettings.json");
                // Without the base file the feature is off, even if an environment file exists.
                if (!File.Exists(basePath))
                    return null;

                var baseJson = JObject.Parse(File.ReadAllText(basePath));

                var envPath = Path.Combine(dir, $"appsettings.{environment}.json");
                if (File.Exists(envPath))
                {
                    var envJson = JObject.Parse(File.ReadAllText(envPath));
                    // Environment values override the base. Nulls are ignored, so an environment
                    // file cannot clear a base value. Arrays are replaced whole rather than
                    // merged.
                    baseJson.Merge(envJson, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Ignore
                    });
                }

                var updates = baseJson["Updates"] as JObject;
                return updates?.ToObject<UpdateConfig>();
            }
            catch (Exception ex)
            {
                // Any parse or IO error disables updates instead of throwing into startup.
                DortaRex.Instance?.Info($"UpdateConfig load failed: {ex.Message}");
                return null;
            }
        }
    }
}
