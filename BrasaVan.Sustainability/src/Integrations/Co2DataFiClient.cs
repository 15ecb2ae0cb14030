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

namespace BrasaVan.Sustainability.Integrations;

/// <summary>
/// Client for CO2data.fi Nordic EPD database.
/// Downloads and parses the full JSON database, then provides search functionality.
/// </summary>
public class Co2DataFiClient : IMaterialDatabaseClient
{
    private static string BaseUrl => ServiceUrls.Resolve("https://co2data.fi/api");
    private const string CacheFolderName = "BrasaVan";

    // HttpClient reuse (quick win: avoid socket exhaustion)
    private static readonly HttpClient _httpClient = new HttpClient();

    // Logger for diagnostic output
    private readonly CalculationLogger _logger;

    // Cache directory (user profile folder - no admin rights needed)
    private readonly string _cacheDirectory;
    private readonly string _currentCacheFile;

    // In-memory cache
    private Co2DataRootObject _cachedDatabase;
    private DateTime _cacheDate;

    /// <summary>Name of the material database this client searches.</summary>
    public string DatabaseName => "CO2data.fi (Nordic)";

    /// <summary>Regions the database covers.</summary>
    public string[] SupportedRegions => new[] { "FI", "IS", "SE", "NO", "DK", "Nordic Countries" };

    private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
    private bool _isInitialized = false;

    /// <summary>
    /// Initializes a new instance of the Co2DataFiClient class
    /// </summary>
    /// <param name="logger">CalculationLogger for diagnostic output</param>
    /// <param name="cacheDirectory">Optional override for cache folder (for testing)</param>
    public Co2DataFiClient(CalculationLogger logger, string cacheDirectory = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Add required headers for CO2data.fi API (static client reuse)
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        // Resolve the cache folder (defaults to the user profile, no admin rights needed)
        _cacheDirectory = !string.IsNullOrWhiteSpace(cacheDirectory) ? cacheDirectory :
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CacheFolderName, "Cache");
        // CreateDirectory does nothing when the folder already exists, so several clients can
        // share one folder.
        Directory.CreateDirectory(_cacheDirectory);
        
        // Determine if cache needs refresh (once per month)
        var now = DateTime.Now;
        // The month is fixed when the client is constructed. A client built on any day of a month
        // reads and writes Co2DataCache_yyyy-MM.json for that month for its whole life, even after
        // the month ends.
        _cacheDate = new DateTime(now.Year, now.Month, 1);
        _currentCacheFile = Path.Combine(_cacheDirectory, $"Co2DataCache_{_cacheDate:yyyy-MM}.json");
    }

    /// <summary>
    /// Ensures the CO2data.fi cache is loaded (ideally before threaded calculations)
    /// </summary>
    public async Task EnsureInitializedAsync()
    {
        // Unlocked fast path. The flag is set only after a successful load, so a failed
        // initialization leaves it false and the next call retries.
        if (_isInitialized) return;

        await _initLock.WaitAsync();
        try
        {
            if (_isInitialized) return; // Double-check after lock

            _logger.LogStep("CO2data.fi Cache Initialization");
            
            // Check if we have cached data for this month
            bool loadedFromDisk = false;
            if (File.Exists(_currentCacheFile))
            {
                _logger.LogInfo($"Loading cache from disk: {Path.GetFileName(_currentCacheFile)}");
                // An empty or unreadable file for the current month is handled like a missing one
                // below.
                try { await LoadCacheFromDiskAsync(); loadedFromDisk = true; }
                catch (Exception) { }
            }
            if (!loadedFromDisk)
            {
                _logger.LogInfo("No valid cache found - downloading database...");
                await DownloadAndCacheDatabaseAsync();
            }

            _isInitialized = true;
            _logger.LogInfo($"✓ Cache ready: {_cachedDatabase?.Resources?.Count ?? 0} materials in memory");
            _logger.LogInfo("");
        }
        finally
        {
            // Released in finally so an exception from loading or downloading does not leave later
            // callers waiting on the semaphore.
            _initLock.Release();
        }
    }

    /// <summary>
    /// Searches CO2data.fi database for matching record
    /// </summary>
    /// <param name="name">Search by material name (optional)</param>
    /// <param name="category">Search by MasterFormat category (optional)</param>
    /// <param name="maxResults">Maximum results to return</param>
    /// <returns>List of matching MaterialData records</returns>
    public async Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 5)
    {
        // Lazy-init: download + parse the database on demand.
        if (!_isInitialized)
            await EnsureInitializedAsync();

        var results = new List<MaterialData>();

        // Initialization failures above propagate to the caller. Only errors from here on are
        // logged, and any records already added are still returned.
        try
        {
            // Direct search from in-memory database only
            if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
            {
                _logger.LogWarning($"[CO2data.fi] No resources found in dataset");
                return results;
            }

            List<Co2DataResource> matches = new List<Co2DataResource>();

            var resources = _cachedDatabase.Resources;

            // Search by name, ranked by relevance (case-insensitive partial match)
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(category))
            {
                // Both name and category specified - need to match both
                matches = RankByNameRelevance(resources
                    .Where(r => !string.IsNullOrEmpty(r.Name) && 
                                       r.Name.ToLower().Contains(name.ToLower()) &&
                                       r.Categories != null &&
                                       r.Categories.Any(c => 
                                           (!string.IsNullOrEmpty(c.Title) && c.Title.ToLower().Contains(category.ToLower())) ||
                                           (!string.IsNullOrEmpty(c.CategorySystem) && c.CategorySystem.ToLower().Contains(category.ToLower())))), name)
                    .Take(maxResults)
                    .ToList();
            }
            else if (!string.IsNullOrEmpty(name))
            {
                // Ranking runs before Take, so maxResults keeps the most relevant hits rather than
                // the first found. A maxResults of zero or less returns nothing.
                matches = RankByNameRelevance(resources
                    .Where(r => !string.IsNullOrEmpty(r.Name) && 
                                 r.Name.ToLower().Contains(name.ToLower())), name)
                    .Take(maxResults)
                    .ToList();
                
                // If no results found with name only, try searching in categories
                if (matches.Count == 0)
                {
                    // This fallback matches the name text against category titles and systems.
                    // These hits keep database order and are not ranked.
                    matches = resources
                        .Where(r => r.Categories != null && 
                                             r.Categories.Any(c => 
                                                 (!string.IsNullOrEmpty(c.Title) && c.Title.ToLower().Contains(name.ToLower())) ||
                                                 (!string.IsNullOrEmpty(c.CategorySystem) && c.CategorySystem.ToLower().Contains(name.ToLower()))))
                        .Take(maxResults)
                        .ToList();
                }
            }
            else if (!string.IsNullOrEmpty(category))
            {
                // Category-only search is unranked and returns the first maxResults hits in
                // database order.
                matches = resources
                    .Where(r => r.Categories != null && 
                                 r.Categories.Any(c => 
                                     (!string.IsNullOrEmpty(c.Title) && c.Title.ToLower().Contains(category.ToLower())) ||
                                     (!string.IsNullOrEmpty(c.CategorySystem) && c.CategorySystem.ToLower().Contains(category.ToLower()))))
                    .Take(maxResults)
                    .ToList();
            }
            else
            {
                // With neither name nor category, the first maxResults records in database order
                // are returned.
                matches = resources.Take(maxResults).ToList();
            }

            foreach (var resource in matches)
            {
                // Extract A1-A3 GWP value (already at material density: kgCO2e/m³, kgCO2e/kg, etc.)
                double gwpRaw = ExtractGwpA1A3(resource);
                double density = ExtractDensity(resource);
                var normalized = Normalize(gwpRaw, resource);
                // A missing GWP module still yields 0.0, so such records are kept with zero carbon
                // as long as their unit is recognised.
                if (normalized is null) continue; // format unparseable → skip, no fake value
                (double eci, string carbonUnit) = normalized.Value;

                // Biogenic carbon (A1-A3 biogenic module)
                var biogenicNorm = Normalize(ExtractGwpModule(resource, "A1-A3 biogenic"), resource);
                // A missing biogenic module yields 0.0 from ExtractGwpModule rather than a null
                // here.
                double biogenic = biogenicNorm is null ? 0.0 : biogenicNorm.Value.value;

                // NormalizedName lowercases and strips spaces, so "Wood fiberboard" becomes
                // "woodfiberboard".
                var materialData = new MaterialData
                {
                    Name = resource.Name,
                    NormalizedName = resource.Name.ToLower().Replace(" ", ""),
                    Category = MapCategory(resource.Name),
                    EmbodiedCarbon = eci,
                    CarbonUnit = carbonUnit,
                    EpdStage = ExtractEpdStage(resource),
                    GwpFossil = eci,
                    GwpBiogenic = biogenic,
                    GwpLuluc = 0.0,
                    Density = density,
                    Cost = 0.0,
                    Confidence = matches.Count == 0 ? 0.85 : 0.95,
                    Source = "CO2data.fi (Nordic)",
                    SourceDate = DateTime.Now,
                    RecordIdentifier = resource.ResourceId.ToString(),
                    Notes = $"ResourceId: {resource.ResourceId} | Unit: {resource.InventoryUnit}",
                    // Provenance text for the record
                    Description = RecordContextText.Clip(
                        !string.IsNullOrWhiteSpace(resource.GeneralComment) ? resource.GeneralComment : resource.StdDescription, 400),
                    ClassificationPath = RecordContextText.Path(resource.Categories?.Select(c => c.Title))
                };

                results.Add(materialData);
            }

            if (results.Count > 0)
            {
                _logger.LogInfo($"[CO2data.fi] ✓ Found {results.Count} results for '{name ?? category}'");
            }
            else
            {
                _logger.LogWarning($"[CO2data.fi] ✗ No results found for '{name ?? category}'");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"[CO2data.fi] Search failed: {ex.Message}", null);
        }

        return results;
    }

    /// <summary>
    /// Downloads CO2data.fi database from API and caches locally
    /// </summary>
    private async Task DownloadAndCacheDatabaseAsync()
    {
        try
        {
            string json = await TryFetchFromApiAsync();

            // API unreachable → fall back to any database already on disk: a transient
            // outage is recoverable from the last successful download, not a blocked request.
            if (string.IsNullOrEmpty(json))
            {
                // File names embed yyyy-MM, so descending ordinal order picks the most recent
                // earlier month. Nothing is written under the current month's name, so a new
                // client instance tries the API again.
                string previous = Directory.GetFiles(_cacheDirectory, "Co2DataCache_*.json")
                    .Where(f => f != _currentCacheFile).OrderByDescending(f => f, StringComparer.Ordinal).FirstOrDefault()
                    ?? throw new Exception("CO2data.fi could not be reached and no earlier download is on disk");
                _logger.LogWarning($"[CO2data.fi] API fetch failed - using the earlier download {Path.GetFileName(previous)}");
                _cachedDatabase = JsonConvert.DeserializeObject<Co2DataRootObject>(File.ReadAllText(previous));
                if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
                    throw new Exception($"The earlier CO2data.fi download {Path.GetFileName(previous)} is empty or invalid");
                return;
            }

            _cachedDatabase = JsonConvert.DeserializeObject<Co2DataRootObject>(json);
            // Validated before saving, so an empty payload never becomes this month's cache file.
            if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
                throw new Exception("Downloaded data is empty or invalid");

            _logger.LogInfo($"✓ Downloaded {_cachedDatabase.Resources.Count} materials");

            // Save to cache
            await SaveCacheToDiskAsync(json);
            // Runs only after the save succeeds, so earlier copies remain available as fallbacks
            // when writing fails. A failed save still throws and leaves initialization incomplete,
            // even though _cachedDatabase is already filled.
            CleanupOldCacheFiles();
        }
        catch (Exception ex)
        {
            _logger.LogError($"[CO2data.fi] Database download failed: {ex.Message}", null);
            throw;
        }
    }

    /// <summary>
    /// Attempts to fetch CO2data.fi database from official API
    /// </summary>
    private async Task<string> TryFetchFromApiAsync()
    {
        // Fixed data source in the code - no user-configurable URL
        try
        {
            var url = $"{BaseUrl}/co2data_construction.json";

            _logger.LogInfo($"[CO2data.fi] Requesting: {url}");

            var response = await _httpClient.GetAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();
                // A body starting with "<" is treated as an HTML page rather than JSON. It counts
                // as a failed fetch, which routes the caller to the on-disk fallback.
                if (!string.IsNullOrWhiteSpace(content) && !content.TrimStart().StartsWith("<"))
                {
                    _logger.LogInfo($"[CO2data.fi] ✓ API fetch successful");
                    return content;
                }
            }
            _logger.LogWarning($"[CO2data.fi] API returned {response.StatusCode}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"[CO2data.fi] API error: {ex.Message}");
        }

        // Every failure path ends here with null, so this method does not throw to its caller.
        return null;
    }

    /// <summary>
    /// Saves database to local cache
    /// </summary>
    private async Task SaveCacheToDiskAsync(string json)
    {
        try
        {
            await Task.Run(() => File.WriteAllText(_currentCacheFile, json));
            _logger.LogInfo($"✓ Cache saved: {Path.GetFileName(_currentCacheFile)}");
        }
        catch (Exception ex)
        {
            _logger.LogError($"[CO2data.fi] Failed to save cache: {ex.Message}", null);
            throw;
        }
    }

    /// <summary>
    /// Loads database from local cache
    /// </summary>
    private async Task LoadCacheFromDiskAsync()
    {
        try
        {
            var json = await Task.Run(() => File.ReadAllText(_currentCacheFile));
            _cachedDatabase = JsonConvert.DeserializeObject<Co2DataRootObject>(json);

            if (_cachedDatabase?.Resources == null || _cachedDatabase.Resources.Count == 0)
                throw new Exception("Cache file is empty or corrupted");

            _logger.LogInfo($"✓ Loaded {_cachedDatabase.Resources.Count} materials from cache");
        }
        catch (Exception ex)
        {
            _logger.LogError($"[CO2data.fi] Failed to load cache: {ex.Message}", null);
            throw;
        }
    }

    /// <summary>
    /// Cleans up old cache files
    /// </summary>
    private void CleanupOldCacheFiles()
    {
        try
        {
            // Cleanup errors only produce a warning, because the database is already in memory and
            // saved.
            foreach (string deleted in CacheRetention.Prune(_cacheDirectory, "Co2DataCache_*.json", null, _currentCacheFile))
                _logger.LogInfo($"Deleted old cache: {deleted}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Failed to cleanup old cache files: {ex.Message}");
        }
    }

    /// <summary>
    /// Orders name-search hits most-specific-first: a name starting with the query beats the
    /// same text later in a longer name, so "Wood fiberboard" outranks "Sarking of Wood fiberboard substructure".
    /// Shorter names come first inside each band; database order still breaks ties.
    /// </summary>
    private static IEnumerable<Co2DataResource> RankByNameRelevance(IEnumerable<Co2DataResource> resources, string query)
    {
        // A null or empty query makes StartsWith true for every name, so ordering falls to name
        // length alone.
        string q = query?.ToLower() ?? "";
        // OrderBy is a stable sort, which is what lets database order break ties.
        return resources
            .OrderBy(r => (r.Name ?? "").ToLower().StartsWith(q) ? 0 : 1)
            .ThenBy(r => (r.Name ?? "").Length);
    }

    /// <summary>
    /// Extracts A1-A3 GWP value from CO2data.fi resource record.
    /// Prefers the "(Typical)" module; falls back to "(Conservative)" when Typical is absent.
    /// </summary>
    internal static double ExtractGwpA1A3(Co2DataResource resource)
    {
        // "(Typical)" is the declared typical value; only substitute the
        // conservative scenario if the EPD omits the typical module.
        double typ = ExtractGwpModule(resource, "A1-A3 Typical");
        // Any Typical value not above zero, including an absent module read as 0.0, falls back to
        // the Conservative module.
        return typ > 0 ? typ : ExtractGwpModule(resource, "A1-A3 Conservative");
    }

    private static double ExtractGwpModule(Co2DataResource resource, string moduleCode)
    {
        var dataItem = resource.DataItems;
        // Only the single DataItems entry is read. A record whose property name lacks "Global
        // Warming" gives 0.0 for every module.
        if (dataItem == null || dataItem.PropertyName == null ||
            !dataItem.PropertyName.Contains("Global Warming"))
            return 0.0;

        if (dataItem.DataValueItems == null || dataItem.DataValueItems.Count == 0)
            return 0.0;

        // Find the requested module by DataModuleCode
        var gwpValue = dataItem.DataValueItems
            .FirstOrDefault(dvi =>
                dvi.DataModuleCode != null &&
                dvi.DataModuleCode.Contains(moduleCode));

        // Module codes match by case-sensitive substring, and the first item whose code contains
        // moduleCode wins.
        return gwpValue?.Value ?? 0.0;
    }

    /// <summary>
    /// Determines the EN 15804 version of the EPD from its general comment.
    /// </summary>
    private string ExtractEpdStage(Co2DataResource resource)
    {
        // Check GeneralComment for explicit EN 15804 version (most reliable source)
        var comment = resource.GeneralComment;
        if (!string.IsNullOrEmpty(comment) && comment.Contains("15804"))
        {
            // +A2 is tested first, so a comment mentioning both versions resolves to A2.
            if (comment.Contains("+A2") || comment.Contains("(2019)"))
                return "EN15804+A2";
            if (comment.Contains("+A1") || comment.Contains("(2013)"))
                return "EN15804+A1";
        }

        // CO2data.fi defaults to A2 when no explicit version is given
        return "EN15804+A2";
    }

    /// <summary>
    /// Extracts density (kg/m3) from the CO2data.fi Conversions array.
    /// </summary>
    private double ExtractDensity(Co2DataResource resource)
    {
        if (resource.Conversions == null || resource.Conversions.Count == 0)
            return 0.0;

        // The first conversion whose field is "Volume" (any case) supplies the value. A result of
        // 0.0 means none was found.
        var volumeConversion = resource.Conversions
            .FirstOrDefault(c => c.Field?.Equals("Volume", StringComparison.OrdinalIgnoreCase) == true);

        if (volumeConversion != null && volumeConversion.Value.HasValue)
            return volumeConversion.Value.Value;

        return 0.0;
    }

    /// <summary>
    /// Paired normalization: maps the raw gwp value AND its unit together,
    /// based on the PropertyUnitCode of the resource.
    /// Returns null for unknown unit formats (caller should skip the entry).
    /// </summary>
    internal static (double value, string unit)? Normalize(double gwpValue, Co2DataResource resource)
    {
        // Spaces are stripped and case lowered first, so "kg CO2e / m3" becomes "kgco2e/m3" and
        // matches the /m3 suffix.
        string unit = (resource.DataItems?.PropertyUnitCode ?? "")
            .Replace(" ", "")
            .ToLowerInvariant();

        // Every branch passes the value through unchanged except litres. For litres, 0.5 kgCO2e/l
        // becomes 500 kgCO2e/m3.
        if (unit.EndsWith("/m3") || unit.EndsWith("/m³"))
            return (gwpValue, "kgCO2e/m3");
        if (unit.EndsWith("/m2") || unit.EndsWith("/m²"))
            return (gwpValue, "kgCO2e/m2");
        if (unit.EndsWith("/kg"))
            return (gwpValue, "kgCO2e/kg");
        // A litre is a volume: 1 l = 0.001 m3, so /l converts to kgCO2e/m3 (×1000).
        if (unit.EndsWith("/l"))
            return (gwpValue * 1000.0, "kgCO2e/m3");
        if (unit.EndsWith("/m")) // linear yield (per metre)
            return (gwpValue, "kgCO2e/m");

        // Also reached when DataItems or its unit code is null, since the unit then becomes an
        // empty string.
        return null; // unknown format → caller skips, no fake value
    }

    /// <summary>
    /// Maps EPD product name to a material category string.
    /// </summary>
    private string MapCategory(string name)
    {
        if (string.IsNullOrEmpty(name))
            return "Generic";

        var lower = name.ToLower();
        // Checks run in order and the first matching group wins, so a name containing both
        // "concrete" and "steel" maps to Concrete.
        if (lower.Contains("concrete") || lower.Contains("beton"))
            return "Concrete";
        if (lower.Contains("wood") || lower.Contains("timber") || lower.Contains("lumber") || lower.Contains("clt"))
            return "Wood";
        if (lower.Contains("steel") || lower.Contains("metal") || lower.Contains("iron"))
            return "Steel";
        if (lower.Contains("insulation") || lower.Contains("wool"))
            return "Plastic";
        if (lower.Contains("glass") || lower.Contains("glazing"))
            return "Glass";

        return "Generic";
    }

    /// <summary>Represents the root JSON object with metadata and resources array</summary>
    public class Co2DataRootObject
    {
        public string Location { get; set; }
        public string Version { get; set; }
        public string Culture { get; set; }
        public string Publisher { get; set; }
        public List<Co2DataResource> Resources { get; set; }
    }

    /// <summary>Represents a single resource record in CO2data.fi database</summary>
    public class Co2DataResource
    {
        [JsonProperty("resourceId")]
        public long ResourceId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("inventoryUnit")]
        public string InventoryUnit { get; set; }

        [JsonProperty("dataItems")]
        public DataItem DataItems { get; set; }

        [JsonProperty("conversions")]
        public List<Conversion> Conversions { get; set; }

        [JsonProperty("categories")]
        public List<ResourceCategory> Categories { get; set; }

        [JsonProperty("stdDescription")]
        public string StdDescription { get; set; }

        [JsonProperty("updatedTime")]
        public string UpdatedTime { get; set; }

        [JsonProperty("generalComment")]
        public string GeneralComment { get; set; }
    }

    /// <summary>Environmental data wrapper with property name and array of values</summary>
    public class DataItem
    {
        [JsonProperty("propertyId")]
        public int PropertyId { get; set; }

        [JsonProperty("propertyName")]
        public string PropertyName { get; set; }

        [JsonProperty("propertyCode")]
        public string PropertyCode { get; set; }

        [JsonProperty("propertyUnitCode")]
        public string PropertyUnitCode { get; set; }

        [JsonProperty("dataValueItems")]
        public List<DataValueItem> DataValueItems { get; set; }
    }

    /// <summary>Individual data value with module code and measured value</summary>
    public class DataValueItem
    {
        [JsonProperty("dataModuleCode")]
        public string DataModuleCode { get; set; }

        [JsonProperty("value")]
        public double Value { get; set; }

        [JsonProperty("scenarioId")]
        public int? ScenarioId { get; set; }

        [JsonProperty("scenarioValue")]
        public string ScenarioValue { get; set; }
    }

    /// <summary>Unit conversion factor</summary>
    public class Conversion
    {
        [JsonProperty("field")]
        public string Field { get; set; }

        [JsonProperty("unit")]
        public string Unit { get; set; }

        [JsonProperty("value")]
        public double? Value { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }
    }

    /// <summary>Resource category with MasterFormat division and classification</summary>
    public class ResourceCategory
    {
        [JsonProperty("classificationType")]
        public string ClassificationType { get; set; }

        [JsonProperty("categorySystem")]
        public string CategorySystem { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }
    }

}
