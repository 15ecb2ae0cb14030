using System;
using System.IO;
using System.Reflection;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Revit.Survey;

/// <summary>
/// Survey settings read from appsettings.json / appsettings.{env}.json next to
/// the Revit add-in.
/// </summary>
internal class SurveyConfig
{
    /// <summary>Survey page URL (e.g. a Google Forms link). No default — must be configured.</summary>
    public string? Url { get; set; }

    /// <summary>
    /// Property defaults apply whenever the Survey section omits a key.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public int DaysAfterActivation { get; set; } = 15;

    public int SnoozeDays { get; set; } = 7;

    public int StartupDelaySeconds { get; set; } = 12;

    /// <summary>
    /// Base URL of the sustainability API engine.
    /// Populated from the SustainabilityEngine section of appsettings (not bound from a "Survey" section).
    /// </summary>
    [JsonIgnore]
    public string? ApiBaseUrl { get; set; }

    public static SurveyConfig? Load()
    {
        try
        {
            // All settings files are looked up next to this assembly.
            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

            // Determine environment — explicit file wins, otherwise default to
            // Production to avoid accidental localhost in production.
            string environment = "Production";
            var envFile = Path.Combine(assemblyFolder, "environment.json");
            if (File.Exists(envFile))
            {
                try
                {
                    var envDoc = JObject.Parse(File.ReadAllText(envFile));
                    // A missing or null Environment value, or an unparseable file, leaves the
                    // environment as Production.
                    environment = (string?)envDoc["Environment"] ?? "Production";
                }
                catch { /* ignore parse errors */ }
            }

            var baseFile = Path.Combine(assemblyFolder, "appsettings.json");
            // Without the base file there is no config, and callers treat that as the survey being
            // off.
            if (!File.Exists(baseFile))
                return null;

            var baseDoc = JObject.Parse(File.ReadAllText(baseFile));

            // Merge environment-specific file if present
            var envOverrideFile = Path.Combine(assemblyFolder, $"appsettings.{environment}.json");
            if (File.Exists(envOverrideFile))
            {
                var overrideDoc = JObject.Parse(File.ReadAllText(envOverrideFile));
                // Override values win. Arrays are replaced rather than combined, and nulls in the
                // override do not erase base values.
                baseDoc.Merge(overrideDoc, new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Replace,
                    MergeNullValueHandling = MergeNullValueHandling.Ignore
                });
            }

            var sectionToken = baseDoc["Survey"] as JObject;
            // A missing Survey section yields null, which disables the survey.
            var config = sectionToken?.ToObject<SurveyConfig>();

            if (config != null)
            {
                // SustainabilityEngine lives in the root document — bind it directly
                config.ApiBaseUrl = (string?)baseDoc["SustainabilityEngine"]?["BaseUrl"];
            }

            return config;
        }
        catch (Exception ex)
        {
            // Read or parse failures also return null rather than throwing.
            DortaRex.Instance?.Info("SurveyConfig load failed: " + ex.Message);
            return null;
        }
    }
}
