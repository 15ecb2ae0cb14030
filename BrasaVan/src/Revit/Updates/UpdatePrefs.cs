/*
 * Stores per-user update choices as indented JSON in BrasaVan/update-prefs.json under roaming
 * ApplicationData. Load returns a fresh empty instance when the file is missing, unreadable or
 * deserializes to null. Save creates the folder, overwrites the whole file and passes any failure
 * to DortaRex.Instance.Info. Callers load, change and save, as the prompt's skip button does.
 */
using DalmeZa;
using Newtonsoft.Json;
using System;
using System.IO;

namespace BrasaVan.Revit.Updates
{
    /// <summary>Per-user update preferences (skip / remind later).</summary>
    internal class UpdatePrefs
    {
        [JsonProperty("skippedVersion")]
        public string SkippedVersion { get; set; }

        [JsonProperty("lastCheckUtc")]
        public DateTime? LastCheckUtc { get; set; }

        /// <summary>
        /// Roaming ApplicationData, unlike the payload store under LocalApplicationData in
        /// UpdatePaths.
        /// </summary>
        private static string PrefsPath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrasaVan", "update-prefs.json");

        public static UpdatePrefs Load()
        {
            try
            {
                if (File.Exists(PrefsPath))
                {
                    var json = File.ReadAllText(PrefsPath);
                    return JsonConvert.DeserializeObject<UpdatePrefs>(json) ?? new UpdatePrefs();
                }
            }
            catch { /* fresh start */ }
            return new UpdatePrefs();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PrefsPath));
                File.WriteAllText(PrefsPath, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Info($"UpdatePrefs save failed: {ex.Message}");
            }
        }
    }
}
