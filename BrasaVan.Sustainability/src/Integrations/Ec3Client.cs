using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace BrasaVan.Sustainability.Integrations
{
    /// <summary>
    /// EC3 client that routes searches through the BrasaVan Sustainability API proxy rather
    /// than calling Building Transparency's EC3 server API directly.
    ///
    /// The hosted API validates the caller's X-API-Key and supplies the EC3 API key itself, so
    /// no EC3 credential ships with this assembly. Results come back in the EC3 API v1 response
    /// shape (the v2 EC3 proxy endpoint is unstable upstream), so the existing deserialization
    /// mappings are reused unchanged.
    /// </summary>
    public class Ec3Client : IMaterialDatabaseClient
    {
        /// <summary>Default BrasaVan Sustainability API base URL used by the EC3 proxy.</summary>
        public const string DefaultProxyBaseUrl = "https://sustainability-api.example";

        private const string ProxyPath = "/api/v2/materials/ec3/search";
        private const string BatchPath = "/api/v2/materials/ec3/search-batch";

        /// <summary>Maximum distinct terms per batch request (the proxy's own cap).</summary>
        internal const int MaxTermsPerBatch = 25;

        private readonly CalculationLogger _logger;
        private readonly string _baseUrl;
        private readonly string _brasaVanApiKey;
        private readonly bool _restrictToKnownEn15804Only;

        // Process-wide EC3 result cache, keyed by normalised query and result limit.
        // Entries expire after 15 minutes.
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Static, so every instance shares it. Keys include neither the base URL nor the API key,
        /// so clients pointed at different proxies read each other's entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime At, List<MaterialData> Items)> _cache
            = new ConcurrentDictionary<string, (DateTime, List<MaterialData>)>();

        /// <summary>
        /// Lookups differ only in case or surrounding spaces share an entry, while different limits
        /// do not. For example, " Steel " with 30 gives "steel|30".
        /// </summary>
        private static string CacheKey(string term, int maxResults)
            => term.Trim().ToLowerInvariant() + "|" + maxResults;

        private static bool TryGetCached(string term, int maxResults, out List<MaterialData> items)
        {
            if (_cache.TryGetValue(CacheKey(term, maxResults), out var entry)
                && DateTime.UtcNow - entry.At < CacheLifetime)
            {
                items = entry.Items;
                return true;
            }
            items = null;
            return false;
        }

        private static readonly HttpClient _httpClient = new HttpClient();

        // Property names are mapped snake_case to match the backend's default JSON serialization.
        internal static readonly JsonSerializerSettings _responseJson = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy()
            }
        };

        /// <summary>Database name reported to callers</summary>
        public string DatabaseName => "EC3 Global EPDs";

        /// <summary>Comprehensive global database</summary>
        public string[] SupportedRegions => new[] { "Global", "US", "EU", "UK", "CA", "AU" };

        internal bool RestrictToKnownEn15804Only => _restrictToKnownEn15804Only;

        /// <summary>
        /// Create an EC3 client that routes searches through the BrasaVan Sustainability API proxy.
        ///
        /// <paramref name="brasaVanApiKey"/> authenticates the caller; the hosted API supplies
        /// the EC3 API key itself, so no EC3 credential is needed here. Throws
        /// System.ArgumentNullException when <paramref name="logger"/> is null.
        /// </summary>
        public Ec3Client(CalculationLogger logger, string brasaVanApiKey, string baseUrl = DefaultProxyBaseUrl, bool restrictToKnownEn15804Only = false)
        {
            if (logger == null)
                throw new ArgumentNullException(nameof(logger));

            _logger = logger;
            // A null key is stored as empty, so the searches see it as unconfigured and return
            // nothing without calling the proxy.
            _brasaVanApiKey = brasaVanApiKey ?? string.Empty;
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultProxyBaseUrl : baseUrl.TrimEnd('/');
            _restrictToKnownEn15804Only = restrictToKnownEn15804Only;
        }

        /// <summary>
        /// Create an EC3 client configured from the appsettings JSON files read by LoadConfig.
        ///
        /// The SustainabilityEngine BaseUrl is used as the proxy base URL (the built-in default
        /// when missing) and its ApiKey authenticates the proxy requests.
        ///
        /// Returns a ready-to-use EC3 material database client routing through the BrasaVan proxy.
        /// </summary>
        public static Ec3Client CreateFromAppSettings(CalculationLogger logger, bool restrictToKnownEn15804Only = false)
        {
            (var envValue, var brasaVanKey) = LoadConfig();

            if (string.IsNullOrEmpty(envValue))
                envValue = DefaultProxyBaseUrl;

            return new Ec3Client(
                logger,
                brasaVanKey ?? string.Empty,
                envValue,
                restrictToKnownEn15804Only);
        }

        /// <summary>
        /// Search EC3 for materials matching a query string.
        ///
        /// Returns Task of List of MaterialData, an empty list when the query is blank or the request fails.
        /// </summary>
        public async Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 30)
        {
            // Without a key, even cached results are not returned.
            if (string.IsNullOrWhiteSpace(_brasaVanApiKey))
            {
                _logger.LogWarning("[EC3] No BrasaVan API key configured, skipping search.");
                return new List<MaterialData>();
            }

            // A non-null name always wins, even when it is blank. An empty name gives an empty
            // query and returns nothing rather than falling back to category.
            var query = (name ?? category ?? "").Trim();
            if (string.IsNullOrEmpty(query))
                return new List<MaterialData>();

            // An entry older than CacheLifetime counts as a miss and is replaced by the next
            // successful fetch for the same key. A hit returns a new list, so callers that change
            // it never alter the cached entry.
            if (TryGetCached(query, maxResults, out var cached))
                return _restrictToKnownEn15804Only ? FilterToKnownEn15804Editions(cached) : new List<MaterialData>(cached);

            try
            {
                var url = $"{_baseUrl}{ProxyPath}?name={Uri.EscapeDataString(query)}&maxResults={maxResults}";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-API-Key", _brasaVanApiKey);
                await ApiSession.AuthorizeAsync(request).ConfigureAwait(false);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning($"[EC3] Proxy HTTP {(int)response.StatusCode} for query '{query}'");
                    return new List<MaterialData>();
                }

                var json = await response.Content.ReadAsStringAsync();
                // A body of "null" deserializes to null and becomes an empty list, which is then
                // cached like any other result.
                var results = JsonConvert.DeserializeObject<List<MaterialData>>(json, _responseJson)
                              ?? new List<MaterialData>();

                // Cache the unfiltered response: the EN15804 restriction is a property
                // of the caller, not of EC3's data.
                _cache[CacheKey(query, maxResults)] = (DateTime.UtcNow, new List<MaterialData>(results));

                if (_restrictToKnownEn15804Only)
                {
                    var before = results.Count;
                    results = FilterToKnownEn15804Editions(results);
                    _logger.LogInfo($"[EC3] Restricted to known EN15804 editions: {results.Count}/{before} kept for '{query}'");
                }

                _logger.LogInfo($"[EC3] {results.Count} results for '{query}'");
                return results;
            }
            catch (Exception ex)
            {
                // Failures here include malformed JSON. Nothing is cached on any failure, so the
                // next call retries the proxy.
                _logger.LogError("[EC3] Search failed for '" + query + "': " + ex.Message);
                return new List<MaterialData>();
            }
        }

        /// <summary>
        /// Split the given EC3 search queries into batch requests for the proxy's
        /// search-batch endpoint, case-insensitive distinct and MaxTermsPerBatch per request.
        ///
        /// Examples: BatchTerms([Steel], [steel], [Wood]) => [[Steel, Wood]]; 26 distinct terms => 2 batches.
        /// </summary>
        internal static List<List<string>> BatchTerms(IEnumerable<string> terms)
        {
            // Terms are trimmed before the case-insensitive Distinct, and the first spelling seen
            // is kept. A null sequence yields no batches. Examples: 26 terms give batches of 25
            // and 1, and 60 terms give 25, 25 and 10.
            var distinct = (terms ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var batches = new List<List<string>>();
            for (var i = 0; i < distinct.Count; i += MaxTermsPerBatch)
                batches.Add(distinct.Skip(i).Take(MaxTermsPerBatch).ToList());
            return batches;
        }

        /// <summary>
        /// Parse a search-batch response into per-term results and skipped terms.
        ///
        /// Returns the decoded results and skipped-term list.
        /// </summary>
        internal static (Dictionary<string, List<MaterialData>> Results, List<string> Skipped) ParseBatch(string json)
        {
            // Invalid JSON throws here. PrefetchAsync catches the exception and stops.
            var root = Newtonsoft.Json.Linq.JObject.Parse(json);
            // Keys are matched case-insensitively. If two keys differ only in case, the later one
            // overwrites the earlier.
            var results = new Dictionary<string, List<MaterialData>>(StringComparer.OrdinalIgnoreCase);
            if (root["results"] is Newtonsoft.Json.Linq.JObject resultsObj)
            {
                foreach (var prop in resultsObj.Properties())
                    results[prop.Name.Trim()] = prop.Value
                        .ToObject<List<MaterialData>>(JsonSerializer.Create(_responseJson))
                        ?? new List<MaterialData>();
            }
            // A missing or non-array "skipped" gives an empty list, and blank entries are dropped.
            var skipped = (root["skipped"] as Newtonsoft.Json.Linq.JArray)?
                .Select(t => t.Value<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList() ?? new List<string>();
            return (results, skipped);
        }

        /// <summary>
        /// Prefetch EC3 results for many queries in as few proxy calls as possible.
        ///
        /// Batches all cache-missing <paramref name="terms"/> into POST search-batch
        /// requests (25 terms each, one after another) under the same 15-minute cache
        /// SearchMaterialAsync uses. Returns the number of requests made — a no-op
        /// returning 0 when there is no BrasaVan API key; on a failed request it
        /// logs and stops, leaving the remaining terms for the fallback search.
        /// </summary>
        public async Task<int> PrefetchAsync(IEnumerable<string> terms, int maxResults = 30)
        {
            if (string.IsNullOrWhiteSpace(_brasaVanApiKey))
                return 0;

            // TryGetCached normalises each term itself, so " STEEL " is treated as cached when
            // "steel" was fetched with the same limit.
            var wanted = (terms ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t) && !TryGetCached(t, maxResults, out _))
                .ToList();

            var requests = 0;
            var queue = new Queue<List<string>>(BatchTerms(wanted));
            // Skipped terms are requeued; the round limit keeps that from looping forever.
            for (var rounds = 0; queue.Count > 0 && rounds < 40; rounds++)
            {
                var batch = queue.Dequeue();
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + BatchPath)
                    {
                        Content = new StringContent(
                            JsonConvert.SerializeObject(new { Terms = batch, MaxResults = maxResults }),
                            Encoding.UTF8, "application/json")
                    };
                    request.Headers.Add("X-API-Key", _brasaVanApiKey);
                    await ApiSession.AuthorizeAsync(request).ConfigureAwait(false);

                    var response = await _httpClient.SendAsync(request);
                    requests++;
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogWarning($"[EC3] Batch search HTTP {(int)response.StatusCode} for {batch.Count} terms, falling back to single searches");
                        // Batches still queued are dropped. Their terms stay uncached, and
                        // SearchMaterialAsync fetches them one at a time.
                        return requests;
                    }

                    var (results, skipped) = ParseBatch(await response.Content.ReadAsStringAsync());
                    foreach (var kv in results)
                        _cache[CacheKey(kv.Key, maxResults)] = (DateTime.UtcNow, kv.Value);
                    // A skipped term that also appears in results is not retried. Remaining
                    // skipped terms are rebatched in groups of at most 25.
                    foreach (var rest in BatchTerms(skipped.Where(s => !results.ContainsKey(s))))
                        queue.Enqueue(rest);
                }
                catch (Exception ex)
                {
                    _logger.LogError("[EC3] Batch search failed: " + ex.Message);
                    return requests;
                }
            }

            // wanted.Count is taken before de-duplication and includes terms the proxy kept
            // skipping.
            _logger.LogInfo($"[EC3] Prefetched {wanted.Count} terms in {requests} request(s)");
            return requests;
        }

        /// <summary>
        /// Keep only EC3 rows whose EPD stage is known (not "Unknown").
        /// </summary>
        internal static List<MaterialData> FilterToKnownEn15804Editions(List<MaterialData> results)
            => results.Where(r => r.EpdStage != "Unknown").ToList();

        /// <summary>
        /// Read BaseUrl and ApiKey from the SustainabilityEngine section of
        /// appsettings.{env}.json, then appsettings.json, next to the running assembly.
        /// The environment comes from environment.json and defaults to Production.
        /// Returns nulls when no file holds a BaseUrl.
        ///
        /// Example:
        ///   environment.json:            { "Environment": "Testing" }
        ///   appsettings.Testing.json:    { "SustainabilityEngine": { "BaseUrl": "…", "ApiKey": "…" } }
        /// </summary>
        public static (string BaseUrl, string ApiKey) LoadConfig()
        {
            // Any read or parse error, including one in environment.json, ends the search and
            // returns nulls even if a later file would be valid.
            try
            {
                var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
                var env = "Production";
                var envFile = Path.Combine(exePath, "environment.json");
                if (File.Exists(envFile))
                {
                    var envJson = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(envFile));
                    // A missing or null Environment value falls back to Production.
                    env = envJson["Environment"]?.Value<string>() ?? "Production";
                }

                // The environment-specific file takes precedence. The key always comes from the
                // same file as the BaseUrl.
                var configFiles = new[]
                {
                    Path.Combine(exePath, $"appsettings.{env}.json"),
                    Path.Combine(exePath, "appsettings.json")
                };

                foreach (var configFile in configFiles)
                {
                    if (!File.Exists(configFile))
                        continue;

                    var cfg = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(configFile));
                    var se = cfg["SustainabilityEngine"];
                    var baseUrl = se?["BaseUrl"]?.Value<string>();
                    var apiKey = se?["ApiKey"]?.Value<string>();
                    // A file with a key but no BaseUrl is passed over, and its key is not used.
                    if (!string.IsNullOrEmpty(baseUrl))
                        return (baseUrl, apiKey);
                }
            }
            catch
            {
                // fall through to empty config
            }
            return (null, null);
        }
    }
}
