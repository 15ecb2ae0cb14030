/*
 * Keeps per-user survey state as one JSON object in a file under the roaming application-data
 * folder. Load reads it fresh and Save writes it whole, so each change is a load, modify and save
 * round trip, and values set on one instance reach others only through the file. A missing,
 * unreadable or empty file gives a default instance, and a failed write is only logged, so neither
 * throws to callers.
 */
using System;
using System.IO;
using DalmeZa;
using Newtonsoft.Json;

namespace BrasaVan.Revit.Survey;

/// <summary>
/// Per-user survey state persisted to %AppData%\BrasaVan\survey-prefs.json.
/// </summary>
internal class SurveyPrefs
{
    [JsonProperty("activationDateUtc")]
    public DateTime? ActivationDateUtc { get; set; }

    [JsonProperty("completed")]
    public bool Completed { get; set; }

    [JsonProperty("lastServerCheckUtc")]
    public DateTime? LastServerCheckUtc { get; set; }

    [JsonProperty("snoozedUntilUtc")]
    public DateTime? SnoozedUntilUtc { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    private static string PrefsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "survey-prefs.json");

    public static SurveyPrefs Load()
    {
        try
        {
            if (File.Exists(PrefsPath))
            {
                var json = File.ReadAllText(PrefsPath);
                // A file holding the JSON literal null deserialises to null, so a fresh instance
                // is returned instead.
                return JsonConvert.DeserializeObject<SurveyPrefs>(json) ?? new SurveyPrefs();
            }
        }
        catch { /* non-fatal — always start fresh */ }

        return new SurveyPrefs();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath)!);
            File.WriteAllText(PrefsPath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
        catch (Exception ex)
        {
            DortaRex.Instance?.Info("SurveyPrefs save failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the email, name, and activation date to prefs for survey eligibility calculation.
    /// First-run wins on activation date.
    /// </summary>
    public static void RecordActivation(string email, string? name, DateTime? activationDateUtc)
    {
        try
        {
            var prefs = Load();
            prefs.Email = email;

            if (!string.IsNullOrWhiteSpace(name))
                prefs.Name = name;

            // A stored date is never replaced, and a null argument never clears it.
            if (prefs.ActivationDateUtc == null && activationDateUtc != null)
                prefs.ActivationDateUtc = activationDateUtc;

            prefs.Save();
        }
        catch (Exception ex)
        {
            DortaRex.Instance?.Info("SurveyPrefs RecordActivation failed: " + ex.Message);
        }
    }
}
