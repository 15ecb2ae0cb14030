/*
 * Keeps one settings object read from a JSON file in the user's application-data folder, and gives
 * callers deep copies of it. Load reads the file at most once until Reload clears the cached
 * snapshot, and Save writes the file and then replaces the snapshot. A missing file is first
 * written with defaults and then read back, and an unreadable one falls back to defaults; both
 * paths log through DortaRex. Every read or write of the snapshot happens under one lock.
 */
using System;
using System.IO;
using DalmeZa;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Config
{
    public static class ConfigLoader
    {
        private static readonly string _configDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan");

        private static readonly string _configPath = Path.Combine(_configDir, "config.json");

        // Tek seferlik memory snapshot. Pipeline boyunca loop-invariant config
        // dosya I/O'suna maruz kalmasın diye lazy-load ve kopya döndür.
        private static AppSettings? _snapshot;
        private static readonly object _gate = new object();

        /// <summary>
        /// Returns a fresh copy on every call, so a caller that edits its result cannot change what
        /// later callers receive. The first call after startup or after Reload does the disk read
        /// while holding the lock.
        /// </summary>
        public static AppSettings Load()
        {
            lock (_gate)
            {
                if (_snapshot == null)
                    _snapshot = LoadFromDisk();
                return Clone(_snapshot);
            }
        }

        public static void Save(AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            try
            {
                Directory.CreateDirectory(_configDir);
                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(_configPath, json);
                DortaRex.Instance.Info($"Config saved to {_configPath}");
                // The snapshot is replaced only once the file write has succeeded. If any step
                // throws, the snapshot keeps its previous value and the exception is rethrown to
                // the caller.
                lock (_gate) { _snapshot = Clone(settings); }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("Failed to save config", ex);
                throw;
            }
        }

        public static void Reload()
        {
            // Only drops the cache; the file is read again on the next Load.
            lock (_gate) { _snapshot = null; }
        }

        private static AppSettings LoadFromDisk()
        {
            try
            {
                if (!File.Exists(_configPath))
                {
                    DortaRex.Instance.Info($"Config file not found at {_configPath}. Creating defaults.");
                    CreateDefaultConfig();
                }

                var json = File.ReadAllText(_configPath);
                // A file holding the JSON literal null deserializes to null, and defaults are used
                // in its place.
                var settings = JsonConvert.DeserializeObject<AppSettings>(json) ?? GetDefaults();
                ApplyFloors(settings);
                DortaRex.Instance.Info($"Config loaded from {_configPath}");
                return settings;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("Failed to load config, using defaults", ex);
                // Load caches whatever this returns, so the defaults stay in use until Reload is
                // called.
                return GetDefaults();
            }
        }

        /// <summary>
        /// Deep copy made by serializing and deserializing, so nested objects such as SkyCiv are
        /// not shared with the source.
        /// </summary>
        private static AppSettings Clone(AppSettings src)
        {
            var json = JsonConvert.SerializeObject(src);
            return JsonConvert.DeserializeObject<AppSettings>(json) ?? GetDefaults();
        }

        /// <summary>
        /// Example: a stored timeout of 120 is raised to 300 with a warning; a missing SkyCiv
        /// section is left unchanged.
        /// </summary>
        private static void ApplyFloors(AppSettings s)
        {
            // Timeout floor — 300 s minimum.
            if (s.SkyCiv != null && s.SkyCiv.TimeoutSeconds < 300)
            {
                DortaRex.Instance.Warn(
                    $"Config timeout_seconds={s.SkyCiv.TimeoutSeconds} is below minimum {300}s — raising to {300}s");
                s.SkyCiv.TimeoutSeconds = 300;
            }
        }

        private static void CreateDefaultConfig()
        {
            Directory.CreateDirectory(_configDir);
            var defaults = GetDefaults();
            var json = JsonConvert.SerializeObject(defaults, Formatting.Indented);
            File.WriteAllText(_configPath, json);
            DortaRex.Instance.Info($"Default config created at {_configPath}");
        }

        /// <summary>
        /// Builds a new object on each call, so callers can change it without affecting other
        /// callers.
        /// </summary>
        private static AppSettings GetDefaults()
        {
            return new AppSettings
            {
                SkyCiv = new SkyCivConfig()
                {
                    TimeoutSeconds = 660,
                    RetryPolicy = new RetryPolicy { MaxAttempts = 3, BackoffMultiplier = 2.0, InitialDelayMs = 1000 },
                },
                LoadFactors = new LoadFactors { DeadLoad = 1.35, LiveLoad = 1.5, WindLoad = 1.5 },
                MaterialCoefficients = new MaterialCoefficients { GammaM0 = 1.0, GammaM1 = 1.0 },
                RegionalSettings = new RegionalSettings { Region = "Germany", UnitSystem = "metric", DesignCode = "Eurocode" },
                ConcreteAssumptions = new ConcreteAssumptions
                {
                    MinReinforcementRatio = 0.02,
                    CoverMm = 50.0,
                },
                Calculation = new CalculationSettings
                {
                    NodeConsolidationToleranceMm = 1.0,
                    SolverTimeoutSeconds = 600,
                    PrecisionDecimalPlaces = 3,
                    EvaluationPointsPerMember = 9,
                },
                Checks = new CheckSettings
                {
                    SlendernessWarningThreshold = 100.0,
                    BucklingBetaFactor = 1.0,
                    ConcreteConservativeFactor = 0.8,
                    CheckShearY = true,
                    CheckShearZ = true,
                    CheckTorsion = false,
                },
            };
        }
    }
}
