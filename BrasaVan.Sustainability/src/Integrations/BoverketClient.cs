/*
 * Fetches the full climate-data resource list from a remote web service, keeps it in memory, and
 * answers material searches against it. EnsureInitializedAsync must complete before any matching;
 * SearchMaterialAsync calls it itself. Initialization loads the current month's JSON cache file
 * or, failing that, downloads the list, writes it to that file and prunes older files. When the
 * download fails, it falls back to the newest earlier file instead. A search filters resources by
 * name and category text and reads each hit's A1-A3 global-warming value and unit code. Only hits
 * with a recognised unit and a positive value become MaterialData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Integrations
{
    public class BoverketClient : IMaterialDatabaseClient
    {
        /// <summary>
        /// One HttpClient is shared by all instances rather than created per request.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Evaluated on each access, so the address comes from ServiceUrls.Resolve at request time
        /// rather than when the type loads.
        /// </summary>
        private static string BaseUrl => ServiceUrls.Resolve("https://api.boverket.se/klimatdatabas");
        private const string CacheFolderName = "BrasaVan";

        private readonly CalculationLogger _logger;
        private readonly string _cacheDirectory;
        private readonly string _currentCacheFile;
        /// <summary>
        /// Set by whichever load path succeeds; searches read it only after _isInitialized is true.
        /// </summary>
        private BoverketRootObject _cachedDatabase;
        /// <summary>
        /// A single-slot semaphore so concurrent callers run initialization once; SemaphoreSlim is
        /// used because the guarded code awaits.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        private bool _isInitialized = false;

        public string DatabaseName { get { return "Boverket Climate Database (Sweden)"; } }
        public string[] SupportedRegions { get { return new[] { "SE" }; } }

        public BoverketClient(CalculationLogger logger, string cacheDirectory = null)
        {
            // The logger is required because every path below logs without a null check.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _cacheDirectory = cacheDirectory
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    CacheFolderName,
                    "Cache");
            // Creates the folder, or does nothing if it exists, so later writes and file listings
            // do not fail on a missing directory.
            Directory.CreateDirectory(_cacheDirectory);

            var today = DateTime.Now;
            // The name carries the year and month at construction, so this instance reads and
            // writes that month's file for its whole lifetime. A client built in a new month finds
            // no file and downloads.
            _currentCacheFile = Path.Combine(_cacheDirectory, $"BoverketCache_{today:yyyy-MM}.json");
        }

        public async Task EnsureInitializedAsync()
        {
            // This is the fast path without the lock. The second check inside the lock catches a
            // caller that waited while another finished initializing.
            if (_isInitialized) return;

            await _initLock.WaitAsync();
            try
            {
                if (_isInitialized) return;

                // An existing file for the month is used without any download. If it fails to
                // parse, it is handled like a missing one below.
                bool loadedFromDisk = false;
                if (File.Exists(_currentCacheFile))
                {
                    _logger.LogInfo("[Boverket] Loading cache from disk: " + Path.GetFileName(_currentCacheFile));
                    try { await LoadCacheFromDiskAsync(); loadedFromDisk = true; }
                    catch (Exception ex) { _logger.LogWarning("[Boverket] Failed to load cache: " + ex.Message); }
                }
                if (!loadedFromDisk)
                {
                    _logger.LogInfo("[Boverket] No valid cache found - downloading database...");
                    try
                    {
                        await DownloadAndCacheDatabaseAsync();
                    }
                    catch (Exception download_ex)
                    {
                        // Falls back to the newest earlier download; the yyyy-MM part of the name
                        // makes descending name order the same as newest first. The current
                        // month's file is excluded, since it is either missing or just failed to
                        // parse.
                        string previous = Directory.GetFiles(_cacheDirectory, "BoverketCache_*.json")
                            .Where(f => !string.Equals(Path.GetFullPath(f), Path.GetFullPath(_currentCacheFile), StringComparison.OrdinalIgnoreCase))
                            .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                            .FirstOrDefault();
                        // With no earlier file the download error is rethrown unchanged and
                        // _isInitialized stays false, so the next call tries again.
                        if (previous == null)
                            throw;

                        _logger.LogWarning("[Boverket] Download failed (" + download_ex.Message + ") - using the earlier download " + Path.GetFileName(previous));
                        // The earlier file is only read, not copied to the current month's name,
                        // so a later client in the same month tries the download again.
                        _cachedDatabase = JsonConvert.DeserializeObject<BoverketRootObject>(File.ReadAllText(previous));
                        if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
                            throw new Exception("The earlier Boverket download " + Path.GetFileName(previous) + " is empty or invalid");
                    }
                }

                // Reached only after one of the three sources produced a non-empty resource list.
                _isInitialized = true;
                _logger.LogInfo($"[Boverket] Cache ready: {_cachedDatabase?.Resources?.Count ?? 0} materials in memory");
            }
            finally
            {
                _initLock.Release();
            }
        }

        public async Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10)
        {
            // Initialization runs outside the try below, so its failures reach the caller, while
            // failures during matching are only logged.
            if (!_isInitialized) await EnsureInitializedAsync();

            var results = new List<MaterialData>();

            try
            {
                if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
                {
                    _logger.LogWarning("[Boverket] No resources found in dataset");
                    return results;
                }

                var allResources = _cachedDatabase.Resources;
                List<BoverketResource> matches;

                // Matching is a case-insensitive substring test on the resource name and on any
                // category text; a resource without a name or categories never passes the test for
                // that field.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(category))
                {
                    matches = allResources
                        .Where(r => !string.IsNullOrEmpty(r.Name) &&
                                    r.Name.ToLower().Contains(name.ToLower()) &&
                                    r.Categories != null &&
                                    r.Categories.Any(c => !string.IsNullOrEmpty(c.Text) && c.Text.ToLower().Contains(category.ToLower())))
                        .Take(maxResults).ToList();
                }
                else if (!string.IsNullOrEmpty(name))
                {
                    matches = allResources
                        .Where(r => !string.IsNullOrEmpty(r.Name) && r.Name.ToLower().Contains(name.ToLower()))
                        .Take(maxResults).ToList();

                    // A name that matches no resource name is retried against category texts; this
                    // happens only when the name pass found nothing.
                    if (matches.Count == 0)
                    {
                        matches = allResources
                            .Where(r => r.Categories != null &&
                                        r.Categories.Any(c => !string.IsNullOrEmpty(c.Text) && c.Text.ToLower().Contains(name.ToLower())))
                            .Take(maxResults).ToList();
                    }
                }
                else if (!string.IsNullOrEmpty(category))
                {
                    matches = allResources
                        .Where(r => r.Categories != null &&
                                    r.Categories.Any(c => !string.IsNullOrEmpty(c.Text) && c.Text.ToLower().Contains(category.ToLower())))
                        .Take(maxResults).ToList();
                }
                else
                {
                    // Take runs before the unit and value checks below, so fewer than maxResults
                    // items can come back even when more resources match.
                    matches = allResources.Take(maxResults).ToList();
                }

                foreach (var resource in matches)
                {
                    var gwpResult = ExtractGwpA1A3(resource);
                    double gwpPerKg = gwpResult;
                    double density = ExtractDensity(resource);

                    var normalized = Normalize(gwpPerKg, resource);
                    // Null means the unit code was not recognised. Resources without a positive
                    // A1-A3 value come back with eci 0 and are dropped by the next check.
                    if (!normalized.HasValue) continue;

                    double eci        = normalized.Value.eci;
                    string carbonUnit = normalized.Value.carbonUnit;
                    if (eci <= 0) continue;

                    // The whole A1-A3 value is recorded as fossil, with the biogenic and land-use
                    // parts set to 0. Confidence is fixed at 0.75, and SourceDate is the time of
                    // the search.
                    results.Add(new MaterialData
                    {
                        Name             = resource.Name,
                        NormalizedName   = resource.Name?.ToLower().Replace(" ", ""),
                        Category         = MapCategory(resource.Name),
                        EmbodiedCarbon   = eci,
                        CarbonUnit       = carbonUnit,
                        EpdStage         = ExtractEpdStage(resource),
                        // GWP breakdown from A1-A3
                        GwpFossil        = eci,
                        GwpBiogenic      = 0,
                        GwpLuluc         = 0,
                        Density          = density,
                        Cost             = 0,
                        Confidence       = 0.75,
                        Source           = DatabaseName,
                        SourceDate       = DateTime.Now,
                        RecordIdentifier = resource.ResourceId.ToString(),
                        Notes            = $"ResourceId: {resource.ResourceId} | Unit: {resource.InventoryUnit} | Typical A1-A3 (Conservative only where no Typical is published)",
                        // Boverket's classification path
                        ClassificationPath = RecordContextText.Path(resource.Categories?.Select(c => c.Text))
                    });
                }

                if (results.Count > 0)
                    _logger.LogInfo($"[Boverket] Found {results.Count} results for '{name ?? category}'");
            }
            catch (Exception ex)
            {
                // Any failure during matching or mapping returns whatever was gathered so far,
                // possibly an empty list.
                _logger.LogError($"[Boverket] Search failed: {ex.Message}");
            }

            return results;
        }

        // ── Cache ──────────────────────────────────────────────────────────────

        private async Task DownloadAndCacheDatabaseAsync()
        {
            string url = $"{BaseUrl}/api/Klimat/v2/GetAllResources/latest/en/json";
            _logger.LogInfo($"[Boverket] Requesting: {url}");

            // A non-success status throws here, before anything is parsed or written.
            HttpResponseMessage response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            string json = await response.Content.ReadAsStringAsync();
            _cachedDatabase = JsonConvert.DeserializeObject<BoverketRootObject>(json);

            // An empty list is rejected before the file is written, so a failed download never
            // leaves an empty cache file for this month.
            if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
                throw new Exception("Downloaded data is empty or invalid");

            _logger.LogInfo($"[Boverket] Downloaded {_cachedDatabase.Resources.Count} materials");
            // Written only after the check above, and pruning runs only once the new file exists.
            await Task.Run(() => File.WriteAllText(_currentCacheFile, json));
            CleanupOldCacheFiles();
        }

        private async Task LoadCacheFromDiskAsync()
        {
            // Any read, parse or validation error propagates to EnsureInitializedAsync, which then
            // downloads instead.
            string json = await Task.Run(() => File.ReadAllText(_currentCacheFile));
            _cachedDatabase = JsonConvert.DeserializeObject<BoverketRootObject>(json);

            if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
                throw new Exception("Cache file is empty or corrupted");

            _logger.LogInfo($"[Boverket] Loaded {_cachedDatabase.Resources.Count} materials from cache");
        }

        private void CleanupOldCacheFiles()
        {
            try
            {
                // Pruning errors are logged and swallowed, so a successful download is never lost
                // over cleanup.
                CacheRetention.Prune(_cacheDirectory, "BoverketCache_*.json", null, _currentCacheFile);
            }
            catch (Exception ex) { _logger.LogWarning("[Boverket] Failed to cleanup old cache files: " + ex.Message); }
        }

        // ── Extraction ─────────────────────────────────────────────────────────

        internal static double ExtractGwpA1A3(BoverketResource resource)
        {
            // Uses the first data item whose property name contains "Global Warming" and ignores
            // later ones. The Typical A1-A3 module wins when positive; otherwise Conservative is
            // used, and 0 is returned when neither exists. For example, Typical 0 and Conservative
            // 45 give 45.
            var gwpItem = resource.DataItems?.FirstOrDefault(d =>
                d.PropertyName != null && d.PropertyName.Contains("Global Warming"));
            if (gwpItem?.DataValueItems == null) return 0;

            double ModuleValue(string code) =>
                gwpItem.DataValueItems.FirstOrDefault(dvi =>
                    dvi.DataModuleCode != null && dvi.DataModuleCode.Contains(code))?.Value ?? 0;

            double typical    = ModuleValue("A1-A3 Typical");
            return typical > 0 ? typical : ModuleValue("A1-A3 Conservative");
        }

        private string ExtractEpdStage(BoverketResource resource)
        {
            // A2 is tested before A1, so a text naming both is classed as A2.
            string src = resource.StdCalc;
            if (string.IsNullOrEmpty(src)) return "Unknown";
            if (src.Contains("A2")) return "EN15804+A2";
            if (src.Contains("A1")) return "EN15804+A1";
            return "Unknown";
        }

        private double ExtractDensity(BoverketResource resource)
        {
            // Takes the first conversion whose field is "Volume", ignoring case and its Unit; the
            // result is 0 when there is none or its value is null.
            var conversion = resource.Conversions?.FirstOrDefault(c =>
                c.Field?.Equals("Volume", StringComparison.OrdinalIgnoreCase) == true);
            return conversion?.Value ?? 0;
        }

        // ── Normalization ──────────────────────────────────────────────────────

        internal static (double eci, string carbonUnit)? Normalize(double gwpValue, BoverketResource resource)
        {
            // The unit label on this early return is never used, because SearchMaterialAsync drops
            // any eci of 0.
            if (gwpValue <= 0) return (0, "kgCO2e/m3"); // no A1-A3 for this product

            // propertyUnitCode is authoritative — never trust the resource name
            var gwpItem = resource.DataItems?.FirstOrDefault(d =>
                d.PropertyName != null && d.PropertyName.Contains("Global Warming"));
            // Spaces are removed and case lowered before the suffix tests, so "kg CO2e / m3"
            // becomes "kgco2e/m3" and keeps its value under kgCO2e/m3. The value is never
            // converted; only the label is chosen. Any other code, including an empty one, falls
            // through to null.
            string unitCode = (gwpItem?.PropertyUnitCode ?? "").Replace(" ", "").ToLowerInvariant();

            if (unitCode.EndsWith("/m3") || unitCode.EndsWith("/m³")) return (gwpValue, "kgCO2e/m3");
            if (unitCode.EndsWith("/m2") || unitCode.EndsWith("/m²")) return (gwpValue, "kgCO2e/m2");
            if (unitCode.EndsWith("/kg"))                              return (gwpValue, "kgCO2e/kg");
            if (unitCode.EndsWith("/m"))                               return (gwpValue, "kgCO2e/m");

            // No recognised unit code — skip rather than guess
            return null;
        }

        private string MapCategory(string name)
        {
            // Keyword checks run in order and the first hit wins: "steel wool" becomes Steel
            // rather than taking the wool branch, and "wood wool" becomes Wood.
            if (string.IsNullOrEmpty(name)) return "Generic";
            string n = name.ToLower();
            if (n.Contains("concrete")) return "Concrete";
            if (n.Contains("wood") || n.Contains("timber") || n.Contains("lumber")) return "Wood";
            if (n.Contains("steel") || n.Contains("metal") || n.Contains("iron")) return "Steel";
            if (n.Contains("insulation") || n.Contains("wool")) return "Plastic";
            if (n.Contains("glass") || n.Contains("glazing")) return "Glass";
            return "Generic";
        }

        // ── Data classes ───────────────────────────────────────────────────────

        public class BoverketRootObject
        {
            /// <summary>
            /// Filled by Newtonsoft's default matching of JSON keys to property names, which
            /// ignores case; keys with no matching property are dropped.
            /// </summary>
            public string Location { get; set; }
            public string Culture { get; set; }
            public string Publisher { get; set; }
            public string Version { get; set; }
            public List<BoverketResource> Resources { get; set; }
        }

        public class BoverketResource
        {
            /// <summary>
            /// Also becomes the RecordIdentifier of the result built from this resource.
            /// </summary>
            public long ResourceId { get; set; }
            public string Name { get; set; }
            public string InventoryUnit { get; set; }
            public List<BoverketDataItem> DataItems { get; set; }
            public List<BoverketConversion> Conversions { get; set; }
            public List<BoverketCategory> Categories { get; set; }
            public string StdCalc { get; set; }
        }

        public class BoverketDataItem
        {
            public int PropertyId { get; set; }
            public string PropertyName { get; set; }
            public string PropertyUnitCode { get; set; }
            public List<BoverketDataValueItem> DataValueItems { get; set; }
        }

        public class BoverketDataValueItem
        {
            public string DataModuleCode { get; set; }
            public double Value { get; set; }
        }

        public class BoverketConversion
        {
            public string Field { get; set; }
            public string Unit { get; set; }
            /// <summary>
            /// Nullable, so a Volume conversion listed without a value reads as density 0.
            /// </summary>
            public double? Value { get; set; }
        }

        public class BoverketCategory
        {
            public string ClassificationType { get; set; }
            public string Code { get; set; }
            public string Text { get; set; }
        }
    }
}
