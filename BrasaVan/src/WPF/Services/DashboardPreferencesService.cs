using System;
using System.IO;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;

namespace BrasaVan.WPF.Services
{
    /// <summary>
    /// Persisted dashboard selections, read back so the user finds their last
    /// choices already in place when this panel next opens.
    ///
    /// The file lives under the user's profile (AppData\Roaming\BrasaVan) not next
    /// to the Revit plugin itself, so a plugin update or a reinstall doesn't reset
    /// the selections back to defaults.
    /// </summary>
    public class DashboardPreferences
    {
        public string SelectedModelLanguage { get; set; }
        public string SelectedClimate { get; set; }
        public string SelectedBuildingType { get; set; }
        public string SelectedEnergyUse { get; set; }
        public string SelectedVentilation { get; set; }
        /// <summary>
        /// All four score areas are on for a new user.
        /// </summary>
        public bool IncludeMaterialInScore { get; set; } = true;
        public bool IncludeCarbonInScore { get; set; } = true;
        public bool IncludeEnergyInScore { get; set; } = true;
        public bool IncludeStructuralInScore { get; set; } = true;
        public bool LiveModeEnabled { get; set; } = false;
        /// <summary>
        /// Mapping corrections are shared by default, but imported cost data is not.
        /// </summary>
        public bool ShareMappingCorrections { get; set; } = true;
        public bool ShareImportedCostData { get; set; } = false;
        public bool BreakdownSummaryExpanded { get; set; } = true;

        // Display-only currency label.
        public string SelectedCurrencyCode { get; set; } = "EUR";

        // Defaulted here so a settings file from before this setting existed
        // still deserializes to a usable configuration.
        public StructuralEfficiencyConfig StructuralEfficiency { get; set; }
            = new StructuralEfficiencyConfig();

        /// <summary>
        /// Initialised here so an older settings file without this section still yields a usable
        /// config.
        /// </summary>
        public HmsComplianceConfig HmsCompliance { get; set; }
            = new HmsComplianceConfig();

        // The jurisdiction a score is being taken in.
        public string SelectedRegion { get; set; } = "IS - Iceland";

        // Whether roof decks count toward gross floor area.
        public bool CountRoofDecksInGfa { get; set; } = false;

        // Whether the proxy-estimated stages are included.
        public bool IncludeHmsProxyStages { get; set; } = false;

        /// <summary>
        /// Never null for a fresh object. An explicit null in the file would still deserialize to
        /// null.
        /// </summary>
        public ReportPreferences Report { get; set; } = new ReportPreferences();
    }

    /// <summary>Preferences for the project report.</summary>
    public class ReportPreferences
    {
        /// <summary>Report preset selected by default.</summary>
        public int    PresetIndex { get; set; } = 3;
        /// <summary>
        /// Defaults to 0, the first entry in each list.
        /// </summary>
        public int    PaperIndex { get; set; }
        public int    ClassificationIndex { get; set; }
        public string ProjectNumber { get; set; } = "";
        public string LogoPath { get; set; }
        public bool   OpenWhenDone { get; set; } = true;
    }

    /// <summary>
    /// Lightweight wrapper around a single JSON file with the dashboard's persisted
    /// preferences. Never throws on a missing or unreadable file — falls back to a
    /// default DashboardPreferences instead, since a corrupt settings file shouldn't
    /// keep someone from opening the panel.
    /// </summary>
    public class DashboardPreferencesService
    {
        private readonly string _filePath;

        public DashboardPreferencesService()
        {
            var folder = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "BrasaVan");
            // Created on construction so Save can write without checking for the folder.
            Directory.CreateDirectory(folder);
            _filePath = System.IO.Path.Combine(folder, "dashboard_settings.json");
        }

        public DashboardPreferences Load()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var json = File.ReadAllText(_filePath);
                    // Properties missing from the file keep their initializer values. A file
                    // holding just "null" yields defaults.
                    return JsonConvert.DeserializeObject<DashboardPreferences>(json) ?? new DashboardPreferences();
                }
            }
            catch { /* fields fall back to their defaults below */ }

            return new DashboardPreferences();
        }

        public void Save(DashboardPreferences prefs)
        {
            try
            {
                // The whole file is rewritten each time. Write failures are swallowed, so the user
                // keeps working and the change is simply not stored.
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(prefs, Formatting.Indented));
            }
            catch { }
        }
    }
}
