/*
 * Searches EPD International materials through the API proxy and returns MaterialData rows.
 * SearchMaterialAsync builds a query string and serves it from a static cache shared by all
 * instances when the entry is under CacheFor old. Otherwise it sends an authorised GET and caches
 * the parsed rows. Every failure path logs a warning, returns an empty list and caches nothing,
 * and callers receive copies so cached rows stay untouched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// Live search through the API proxy; results are <see cref="MaterialData"/> and are cached per
    /// query for a short time.
    /// </summary>
    public sealed class EnvirondecProxyClient : IMaterialDatabaseClient
    {
        private const string ProxyPath = "/api/v2/materials/environdec/search";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Keyed by the full query string, so the same name with a different category or maxResults
        /// is a separate entry; an expired entry stays until the same query succeeds again and
        /// overwrites it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime t, List<MaterialData> rows)> Cache =
            new ConcurrentDictionary<string, (DateTime, List<MaterialData>)>();
        private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(15);

        private readonly CalculationLogger _logger;
        private readonly string _baseUrl;
        private readonly string _apiKey;

        public EnvirondecProxyClient(CalculationLogger logger, string apiKey, string baseUrl)
        {
            _logger = logger;
            _apiKey = apiKey ?? string.Empty;
            // Trimming the trailing slash keeps the join with ProxyPath, which starts with a
            // slash, to a single slash.
            _baseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? "https://materials-api.example"
                : baseUrl.TrimEnd('/');
        }

        public static EnvirondecProxyClient CreateFromAppSettings(CalculationLogger logger)
        {
            var (baseUrl, apiKey) = Ec3Client.LoadConfig();
            return new EnvirondecProxyClient(logger, apiKey, baseUrl);
        }

        public string DatabaseName => "EPD International (Environdec)";
        public string[] SupportedRegions => new[] { "*" };

        public async Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 30)
        {
            // Without an API key no request is sent at all.
            if (string.IsNullOrWhiteSpace(_apiKey)) return new List<MaterialData>();
            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(category)) return new List<MaterialData>();

            // For example, name "ready mix" with no category and the default limit gives
            // name=ready%20mix&category=&maxResults=30.
            var query = $"name={Uri.EscapeDataString(name ?? "")}&category={Uri.EscapeDataString(category ?? "")}&maxResults={maxResults}";
            // A cached hit is copied row by row, so callers that edit results cannot change what
            // later searches return.
            if (Cache.TryGetValue(query, out var hit) && DateTime.UtcNow - hit.t < CacheFor)
                return hit.rows.Select(EnvirondecCatalogClient.Copy).ToList();

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + ProxyPath + "?" + query);
                request.Headers.Add("X-API-Key", _apiKey);
                await ApiSession.AuthorizeAsync(request).ConfigureAwait(false);
                request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // An empty but non-null name still wins over category here, since ?? only
                        // skips null.
                        _logger?.LogWarning($"[Environdec] Proxy HTTP {(int)response.StatusCode} for '{name ?? category}'");
                        return new List<MaterialData>();
                    }

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var rows = JsonConvert.DeserializeObject<List<MaterialData>>(json, Ec3Client._responseJson) ?? new List<MaterialData>();
                    // The uncopied rows are cached, stamped now, so they serve this query until
                    // CacheFor passes.
                    Cache[query] = (DateTime.UtcNow, rows);
                    return rows.Select(EnvirondecCatalogClient.Copy).ToList();
                }
            }
            catch (Exception ex)
            {
                // Timeouts from the shared 30-second HttpClient, network errors and unreadable
                // JSON all end here.
                _logger?.LogWarning($"[Environdec] Search failed for '{name ?? category}': {ex.Message}");
                return new List<MaterialData>();
            }
        }
    }
}
