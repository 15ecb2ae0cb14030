/*
 * Supplies climate records for a city by trying three sources in turn: a per-year JSON cache on
 * disk, the NASA client, and a table embedded in the assembly. The embedded table is parsed once
 * per process and shared through static members. Each service instance works on its own deep
 * copies, so marking a row for one project leaves the shared list untouched. Every record handed
 * back passes through MarkSubstitutionIfNeeded, which stamps whether it belongs to the requested
 * city. The constructor runs InitializeCache before any lookup can happen, because GetClimateAsync
 * reads _cache and SaveCache writes to _cacheFilePath.
 */
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrasaVan.Sustainability.Services
{
    public class ClimateService
    {
        private readonly NasaClimateClient _nasaClient;
        private readonly CalculationLogger _logger;
        /// <summary>
        /// Keyed by the trimmed, lower-cased name from GenerateCacheKey; LoadCache replaces it
        /// wholesale and SaveCache writes it back in full.
        /// </summary>
        private Dictionary<string, ClimateData> _cache;
        /// <summary>
        /// Fixed once by InitializeCache and includes the year, so a service kept alive into a new
        /// year keeps using the previous year's file.
        /// </summary>
        private string _cacheFilePath;

        /// <summary>
        /// This instance's deep copies of the embedded rows; MarkSubstitutionIfNeeded writes onto
        /// them, so each call overwrites the flags left by the previous one.
        /// </summary>
        private readonly List<ClimateData> _fallbackClimates;

        // Folder the climate cache is kept in; null means the user's application data folder.
        private readonly string _cacheDirectory;

        // ----------------------------------------- built-in table -----------------------------------------

        // Loaded once from the JSON table embedded in this assembly. Every row must carry
        // its own sources.
        private static readonly Lazy<List<ClimateData>> BuiltInTable = new Lazy<List<ClimateData>>(LoadBuiltInTable);

        private const string BuiltInResource = "BrasaVan.Sustainability.Resources.builtin_climate.json";

        /// <summary>
        /// Source text written on an offline climate row, saying plainly where the numbers came from.
        /// </summary>
        public const string OfflineSourceLabel =
            "Built-in table of published climate data, stored when the table was built " +
            "(the online lookup was not reachable)";

        /// <summary>Every city the built-in table knows, for the UI's selector.</summary>
        public static IReadOnlyList<string> BuiltInCityNames { get; } =
            BuiltInTable.Value.Select(c => c.City).OrderBy(name => name, StringComparer.Ordinal).ToList();

        /// <summary>Every country the built-in table knows, for the UI's selector.</summary>
        public static IReadOnlyList<string> BuiltInCountries { get; } =
            BuiltInTable.Value.Select(c => c.Country).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// The static property initializers read BuiltInTable.Value, so this runs when the class's
        /// static data is first set up; an exception thrown here surfaces as a
        /// TypeInitializationException on first use of the class.
        /// </summary>
        private static List<ClimateData> LoadBuiltInTable()
        {
            using (var stream = typeof(ClimateService).Assembly.GetManifestResourceStream(BuiltInResource))
            {
                if (stream == null)
                    throw new InvalidOperationException(
                        $"The built-in climate table '{BuiltInResource}' is missing from the build.");

                using (var reader = new StreamReader(stream))
                {
                    var cities = JsonConvert.DeserializeObject<List<ClimateData>>(reader.ReadToEnd());
                    if (cities == null || cities.Count == 0)
                        throw new InvalidOperationException("The built-in climate table is empty.");

                    foreach (var city in cities)
                    {
                        // One row without sources fails the whole load, not just that row.
                        if (city.Provenance == null || city.Provenance.Count == 0)
                            throw new InvalidOperationException(
                                $"The built-in climate row for '{city.City}' has no sources.");

                        // Set on the shared instances, so every clone made later already carries
                        // the offline flag and label.
                        city.IsOfflineEstimate = true;
                        city.Source = OfflineSourceLabel;
                    }
                    return cities;
                }
            }
        }

        /// <summary>Deep copy: the shared table must not be mutated by per-project flags.</summary>
        private static ClimateData Clone(ClimateData c) =>
            JsonConvert.DeserializeObject<ClimateData>(JsonConvert.SerializeObject(c));

        /// <summary>
        /// The country the built-in table holds a city under, or null.
        /// </summary>
        public static string BuiltInCountryOfCity(string city) =>
            BuiltInTable.Value.FirstOrDefault(c => c.City.Equals((city ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.Country;

        /// <summary>
        /// The built-in table's first city for a country, or null.
        /// </summary>
        public static string BuiltInDefaultCityOfCountry(string country) =>
            BuiltInTable.Value.FirstOrDefault(c => c.Country.Equals((country ?? "").Trim(), StringComparison.OrdinalIgnoreCase))?.City;

        public ClimateService(CalculationLogger logger = null, string cacheDirectory = null)
        {
            _nasaClient = new NasaClimateClient();
            _logger = logger ?? new CalculationLogger();
            _cacheDirectory = cacheDirectory;

            // IsSubstituted and RequestedCity get written onto fallback rows, which would
            // otherwise be shared by every service built on the same static table.
            _fallbackClimates = BuiltInTable.Value.Select(Clone).ToList();
            // Reads the cache file synchronously, so constructing the service does file I/O and
            // may create a folder.
            InitializeCache();
        }


        /// <summary>
        /// Never returns null: a miss ends with a matching embedded row or the Reykjavik row.
        /// Example: "Porto" not cached, NASA throwing, and no Porto row gives the Reykjavik record
        /// with IsSubstituted true and RequestedCity "Porto".
        /// </summary>
        public async Task<ClimateData> GetClimateAsync(string cityName)
        {
            // Generate cache key
            string key = GenerateCacheKey(cityName);

            // 1. Check cache
            if (_cache.TryGetValue(key, out var cachedData))
            {
                _logger.LogInfo($"✓ Climate Cache Hit: {cachedData.City}");
                // Entries without a Source get the NASA label and an 18.3 °C base written into the
                // cached object; this reaches disk only when a later NASA success calls SaveCache.
                if (string.IsNullOrEmpty(cachedData.Source))
                {
                    cachedData.Source = "NASA POWER long-term climatology (heating degree days, base 18.3 °C)";
                    cachedData.HddBaseC = 18.3;
                }
                // Substitution flags are recomputed on every return, so whatever a cached entry
                // carried from disk or earlier calls is overwritten.
                return MarkSubstitutionIfNeeded(cachedData, cityName);
            }

            // 2. Call NASA API
            _logger.LogInfo($"Cache miss for '{cityName}'. Fetching from NASA...");

            try
            {
                var apiData = await _nasaClient.GetClimateDataAsync(cityName);

                // A null result without an exception also falls through to the embedded data, and
                // nothing is cached for it.
                if (apiData != null)
                {
                    _cache[key] = apiData;
                    // Saved before MarkSubstitutionIfNeeded runs, so the file holds this record
                    // without this call's flags; the in-memory object gains them right after.
                    SaveCache();

                    _logger.LogInfo($"✓ NASA API Success: {apiData.City}");
                    // If NASA answers under another name, say "Lisboa" for a request of "Lisbon",
                    // the record is flagged as substituted with RequestedCity "Lisbon".
                    return MarkSubstitutionIfNeeded(apiData, cityName);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"NASA API failed for {cityName}: {ex.Message}");
            }

            // 3. Fallback to built-in data
            _logger.LogWarning($"Using fallback data for {cityName}");
            // Unlike the cache key, this match uses the untrimmed name, so "Porto " with a
            // trailing space finds no row even if "Porto" exists.
            var fallback = _fallbackClimates.FirstOrDefault(
                c => c.City.Equals(cityName, StringComparison.OrdinalIgnoreCase));

            if (fallback != null)
                return MarkSubstitutionIfNeeded(fallback, cityName);

            _logger.LogWarning(
                $"No climate match for '{cityName}': NASA failed and it is not in the offline fallback list. " +
                "Substituting Reykjavik climate data; energy results will not reflect this project's actual location.");
            // Exact, case-sensitive match; First throws InvalidOperationException if the table has
            // no row named "Reykjavik", and that exception escapes the method.
            var substitute = _fallbackClimates.First(c => c.City == "Reykjavik");
            return MarkSubstitutionIfNeeded(substitute, cityName);
        }

        /// <summary>
        /// The offline record for the project's own city, or null if there is none.
        /// </summary>
        public ClimateData GetBuiltInReference(string cityName) =>
            _fallbackClimates.FirstOrDefault(c => c.City.Equals(cityName, StringComparison.OrdinalIgnoreCase));

        private static ClimateData MarkSubstitutionIfNeeded(ClimateData data, string requestedCity)
        {
            if (data == null) return null;
            // A record whose City is empty or whitespace counts as substituted whatever was
            // requested.
            bool isRequested = !string.IsNullOrWhiteSpace(data.City) &&
                               data.City.Equals(requestedCity, StringComparison.OrdinalIgnoreCase);
            data.IsSubstituted = !isRequested;
            // Cleared on a match, so a reused fallback row does not keep a name from an earlier
            // substitution.
            data.RequestedCity = isRequested ? null : requestedCity;
            return data;
        }

        private void InitializeCache()
        {
            // An empty or whitespace cacheDirectory is treated like null.
            string path = !string.IsNullOrWhiteSpace(_cacheDirectory) ? _cacheDirectory
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string cacheDir = Path.Combine(path, "BrasaVan");
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }

            // One cache file per calendar year.
            string fileName = $"ClimateCache_v2_{DateTime.Now.Year}.json";
            // A new calendar year builds a new file name and so starts with an empty cache; files
            // from earlier years are never read again.
            _cacheFilePath = Path.Combine(cacheDir, fileName);

            LoadCache();
        }

        private void LoadCache()
        {
            _cache = new Dictionary<string, ClimateData>();

            if (File.Exists(_cacheFilePath))
            {
                try
                {
                    string json = File.ReadAllText(_cacheFilePath);
                    // A file holding the JSON literal null deserializes to null, hence the empty
                    // fallback; keys are matched case-sensitively, so only lower-cased keys can
                    // hit.
                    _cache = JsonConvert.DeserializeObject<Dictionary<string, ClimateData>>(json) ?? new Dictionary<string, ClimateData>();
                    _logger.LogInfo($"Loaded climate cache: {_cache.Count} cities.");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Failed to load climate cache: {ex.Message}");
                    // The unreadable file is left in place and is overwritten by the next
                    // successful SaveCache.
                    _cache = new Dictionary<string, ClimateData>();
                }
            }
            else
            {
                _logger.LogInfo("No climate cache found. Creating new.");
            }
        }

        private void SaveCache()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_cache, Formatting.Indented);
                File.WriteAllText(_cacheFilePath, json);
            }
            catch (Exception ex)
            {
                // A failed write leaves the in-memory cache intact, so this instance still hits
                // it; only later runs lose the entry.
                _logger.LogError("Failed to save climate cache", ex);
            }
        }

        private string GenerateCacheKey(string cityName)
        {
            // Example: "  Porto " and "PORTO" both become "porto"; null becomes an empty key.
            return (cityName ?? "").Trim().ToLowerInvariant();
        }
    }
}
