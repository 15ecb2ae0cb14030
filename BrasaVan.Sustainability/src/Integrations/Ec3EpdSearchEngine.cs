using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Integrations
{
    /// <summary>
    /// Searches EC3 for EPD rows by name. Fetches are serialised by a per-instance lock and paced
    /// between pages. Responses are cached per lowercased query for CacheTtl (15 minutes), and each
    /// row is converted into a normalised MaterialData.
    /// </summary>
    public class Ec3EpdSearchEngine
    {
        private static string BaseUrl => ServiceUrls.Resolve("https://buildingtransparency.org/api");
        private readonly CalculationLogger _logger;
        private readonly Func<string, string, int, Task<List<MaterialData>>> _fetch;
        private int _searches;
        private int _fetches;
        private int _cacheHits;
        // Set by FetchFromApiAsync when a page request fails; read and reset only while _lock is held.
        private bool _lastFetchFailed;

        public int Searches => Volatile.Read(ref _searches);
        public int Fetches => Volatile.Read(ref _fetches);
        public int CacheHits => Volatile.Read(ref _cacheHits);

        public const int MaxTermsPerBatch = 25;

        private const int PageSize = 50;
        private const int MaxPagesPerQuery = 10;

        private static readonly HttpClient _httpClient = new HttpClient();
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan PageDelay = TimeSpan.FromMilliseconds(1000);

        // Per-instance search serialisation and response cache. An engine is cheap to construct and not shared
        // across assessments, so per-instance state is both sufficient and keeps tests isolated.
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Each entry stores the maxResults it was fetched with, so a later, larger request can
        /// tell whether the cached list might be cut short.
        /// </summary>
        private readonly Dictionary<string, (DateTime fetchedUtc, List<MaterialData> results, int maxResults)> _responseCache
            = new Dictionary<string, (DateTime, List<MaterialData>, int)>(StringComparer.OrdinalIgnoreCase);

        public Ec3EpdSearchEngine(CalculationLogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fetch = FetchFromApiAsync;
        }

        /// <summary>
/// Test seam: lets tests supply a canned fetcher instead of hitting the network, and isolates the cache per instance.
/// </summary>
internal Ec3EpdSearchEngine(CalculationLogger logger, Func<string, string, int, Task<List<MaterialData>>> fetch)
{
    _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
}

        private bool TryServeFromCache(string cacheKey, int maxResults, out List<MaterialData> served)
        {
            lock (_responseCache)
            {
                // Serves only a fresh entry that is either large enough or known to be complete.
                // Example: a fetch for 30 that returned 12 rows also serves a request for 50. A
                // fetch for 30 that returned 30 rows does not, because more rows may exist.
                if (_responseCache.TryGetValue(cacheKey, out var cached)
                    && DateTime.UtcNow - cached.fetchedUtc < CacheTtl
                    && (cached.maxResults >= maxResults || cached.results.Count < cached.maxResults))
                {
                    // When the cached list is no longer than requested, callers receive the cached
                    // list itself rather than a copy.
                    served = cached.results.Count <= maxResults ? cached.results : cached.results.Take(maxResults).ToList();
                    return true;
                }
            }
            served = null;
            return false;
        }

        /// <summary>
        /// Candidate EPD rows for one query term.
        /// </summary>
        /// <param name="apiToken">EC3 API bearer token.</param>
        /// <param name="name">Visible query text, e.g. "Cement" or "CEM I 42.5N concrete".</param>
        /// <param name="category">Used as the query text when <paramref name="name"/> is not given.</param>
        public async Task<List<MaterialData>> SearchMaterialAsync(string apiToken, string name = null, string category = null, int maxResults = 30)
        {
            if (string.IsNullOrWhiteSpace(apiToken))
            {
                _logger.LogWarning("[EC3] No API token configured, skipping search.");
                return new List<MaterialData>();
            }

            // Only a null name falls back to category. A whitespace-only name therefore ignores
            // category and returns an empty list.
            string query = (name ?? category ?? "").Trim();
            if (string.IsNullOrEmpty(query)) return new List<MaterialData>();

            string cacheKey = query.ToLowerInvariant();
            // Counts every search that passes the token and empty-query checks, including cache
            // hits.
            Interlocked.Increment(ref _searches);

            // Optimistic read: most re-queries during a batch are duplicates, so only a miss pays for the lock.
            if (TryServeFromCache(cacheKey, maxResults, out var cached))
            {
                Interlocked.Increment(ref _cacheHits);
                _logger.LogInfo($"[EC3] Cache hit for '{query}' ({Counts()})");
                return cached;
            }

            // A single HttpClient and pacing delay were not concurrency-safe. When a caller batches
            // indicator searches in parallel, searches are serialised, paced and cached per query.
            await _lock.WaitAsync();
            try
            {
                // Re-check after acquiring the lock: when parallel callers request the same query, only one reaches EC3.
                if (TryServeFromCache(cacheKey, maxResults, out cached))
                {
                    Interlocked.Increment(ref _cacheHits);
                    return cached;
                }

                Interlocked.Increment(ref _fetches);
                // What the fetcher returns is cached for the full TTL, except an empty or partial
                // list from a failed request, which is returned but not cached.
                _lastFetchFailed = false;
                var results = await _fetch(apiToken, query, maxResults);

                if (!_lastFetchFailed)
                {
                    lock (_responseCache)
                    {
                        _responseCache[cacheKey] = (DateTime.UtcNow, results, maxResults);
                    }
                }

                _logger.LogInfo($"[EC3] Fetched '{query}' from EC3 ({Counts()})");
                return results;
            }
            finally
            {
                // Released in finally so that a throwing fetcher cannot leave later searches
                // blocked forever.
                _lock.Release();
            }
        }

        private string Counts() => $"{Searches} searches, {Fetches} from EC3, {CacheHits} from cache";

        /// <summary>
        /// Batch knob for impact-factor retrieval: search a whole building's imported descriptions in one
        /// pass instead of term-by-term. Deduplicates terms case-insensitively (each distinct term maps to
        /// one network query), and caps how many are searched - EC3's keyword search is slow and rate-limits
        /// hard, so a huge import would otherwise hang or trip HTTP 429/timeout. Terms beyond
        /// <see cref="MaxTermsPerBatch"/> are skipped and reported back rather than silently dropped.
        /// </summary>
        public async Task<BatchResult> SearchManyAsync(string apiToken, IEnumerable<string> terms, int maxResults = 30)
        {
            // A null sequence, null entries and blank entries all drop out. Duplicates differing
            // only in case keep the first spelling seen.
            var distinct = (terms ?? Enumerable.Empty<string>())
                .Select(t => (t ?? string.Empty).Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var results = new Dictionary<string, List<MaterialData>>(StringComparer.OrdinalIgnoreCase);

            // Terms are searched one at a time in input order, so the first MaxTermsPerBatch
            // distinct terms are the ones searched.
            foreach (var term in distinct.Take(MaxTermsPerBatch))
                results[term] = await SearchMaterialAsync(apiToken, name: term, category: null, maxResults: maxResults);

            var skipped = distinct.Skip(MaxTermsPerBatch).ToList();
            if (skipped.Count > 0)
                _logger.LogWarning($"[EC3] Batch of {distinct.Count} distinct terms: {skipped.Count} beyond the limit of {MaxTermsPerBatch} were not searched");
            return new BatchResult(results, skipped);
        }

        public sealed class BatchResult
        {
            public BatchResult(Dictionary<string, List<MaterialData>> byTerm, List<string> skipped)
            {
                ByTerm = byTerm;
                Skipped = skipped;
            }

            public Dictionary<string, List<MaterialData>> ByTerm { get; }
            public List<string> Skipped { get; }
        }

        /// <summary>
        /// Reads at most MaxPagesPerQuery pages of PageSize rows, which is 500 EPDs. Stops at the
        /// first HTTP failure, exception, empty page or short page. Whole pages are added, so the
        /// count can exceed maxResults. Example: maxResults 30 with a full page of 50 convertible
        /// rows yields 50, and the cache later trims that to each request.
        /// </summary>
        private async Task<List<MaterialData>> FetchFromApiAsync(string apiToken, string query, int maxResults)
        {
            var results = new List<MaterialData>();
            // Request only the fields MaterialData consumes.
            string fields = "id,name,gwp,declared_unit,density,category,pcr";
            int page = 1;

            while (page <= MaxPagesPerQuery && results.Count < maxResults)
            {
                List<Ec3Epd> epds;
                try
                {
                    var requestUrl = $"{BaseUrl}/epds" +
                                     $"?name__like={Uri.EscapeDataString(query)}" +
                                     $"&page_number={page}&page_size={PageSize}&fields={fields}";
                    _logger.LogInfo($"[EC3] GET {requestUrl}");

                    var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var response = await _httpClient.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        _logger.LogWarning($"[EC3] HTTP {(int)response.StatusCode} for query '{query}' (page {page})");
                        // A failed page ends the loop, but rows from earlier pages are still
                        // returned.
                        _lastFetchFailed = true;
                        break;
                    }

                    var json = await response.Content.ReadAsStringAsync();
                    epds = JsonConvert.DeserializeObject<List<Ec3Epd>>(json);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"[EC3] Search failed for '{query}' (page {page}): {ex.Message}");
                    _lastFetchFailed = true;
                    break;
                }

                if (epds == null || epds.Count == 0)
                {
                    break;
                }

                // Each EPD maps to at most one result row.
                foreach (var mat in epds)
                {
                    var converted = ConvertMaterial(mat);
                    if (converted != null) results.Add(converted);
                }

                // A page shorter than PageSize is taken as the last page, which saves one request.
                if (epds.Count < PageSize)
                {
                    break;
                }
                // Waits only when another page will actually be requested.
                if (page < MaxPagesPerQuery && results.Count < maxResults)
                    await Task.Delay(PageDelay);
                page++;
            }

            _logger.LogInfo($"[EC3] {results.Count} results for '{query}'");
            return results;
        }

        /// <summary>Converts one EC3 EPD record to the assessment's normalised impact row; returns null when the EPD has
        /// no usable GWP value or declared unit. Exposed for testing, with no network call.</summary>
        internal MaterialData ConvertMaterial(Ec3Epd mat)
        {
            if (mat == null) return null;

            // EC3's gwp field arrives as a JSON string (e.g. "8610.0 kgCO2e"), not a number, and
            // declared_unit carries the quantity prefix the same way (e.g. "10000.0 m3").
            var gwpValue = ParseLeadingNumber(mat.Gwp);
            // A missing or unparseable gwp becomes 0, and that value or any negative one rejects
            // the row.
            var gwpPerUnit = gwpValue.GetValueOrDefault();
            if (gwpPerUnit <= 0) return null; // unusable row: no GWP value

            var (unitQuantity, unit) = ParseDeclaredUnit(mat.DeclaredUnit);
            // Example: gwp "8610.0 kgCO2e" with declared_unit "10000.0 m3" gives 0.861 per m3. A
            // missing or zero quantity divides by 1.
            var gwpPerBaseUnit = gwpPerUnit / (unitQuantity > 0 ? unitQuantity : 1);

            var densityValue = ParseLeadingNumber(mat.Density);
            var density = densityValue.HasValue && densityValue.Value > 0 ? densityValue.Value : DefaultDensity(mat.Name);

            // Rows whose declared unit has no recognised volume, area, mass or length basis are skipped.
            var normalized = Normalize(gwpPerBaseUnit, unit);
            if (normalized == null)
            {
                _logger.LogInfo($"[EC3] Skipping '{mat.Name}': declared unit '{mat.DeclaredUnit}' isn't a volume, area, mass or length");
                return null;
            }

            // Despite the name, impactPerKg is per whatever basis carbonUnit states: m3, kg, m2 or
            // m.
            var (impactPerKg, carbonUnit) = normalized.Value;
            if (impactPerKg <= 0) return null;

            // category arrives as a nested object (e.g. {"name": "Metal"}), not a flat string.
            var category = !string.IsNullOrWhiteSpace(mat.Category?.Name)
                ? MapCategory(mat.Category.Name)
                : MapCategory(mat.Name);

            // An EC3 category outside MapCategory's keywords, such as "Metal", maps to Generic, so
            // the product name is tried instead.
            if (category == "Generic") category = MapCategory(mat.Name);

            // The whole GWP figure goes into both EmbodiedCarbon (4 dp) and GwpFossil (2 dp). The
            // biogenic and land-use parts are set to zero rather than split out.
            var m = new MaterialData
            {
                Name = mat.Name ?? "Unnamed",
                NormalizedName = (mat.Name ?? "").ToLowerInvariant().Replace(" ", ""),
                Category = category,
                EmbodiedCarbon = Math.Round(impactPerKg, 4),
                CarbonUnit = carbonUnit,
                EpdStage = ExtractEpdStage(mat),
                GwpFossil = Math.Round(impactPerKg, 2),
                GwpBiogenic = 0,
                GwpLuluc = 0,
                Density = density,
                Cost = 0,
                Confidence = 0.88,
                Source = "EC3 Global EPDs",
                SourceDate = DateTime.UtcNow,
                Notes = BuildNotes(mat),
                ClassificationPath = RecordContextText.Path(mat.Category?.Name)
            };

            return m;
        }

        /// <summary>
        /// EC3's PCR (Product Category Rule) field is free text. A PCR that names EN15804 is checked for an
        /// explicit "+A2"/":A2" marker first, then "+A1"/":A1"; anything without either marker is reported
        /// as "EN15804 (edition unspecified)" rather than guessed.
        /// </summary>
        private static string ExtractEpdStage(Ec3Epd mat)
        {
            var pcr = mat?.Pcr?.Name;
            // Any PCR mentioning "15804" counts. A2 is tested before A1, so a PCR naming both is
            // reported as A2.
            if (string.IsNullOrEmpty(pcr) || !pcr.Contains("15804")) return "Unknown";
            if (pcr.Contains("+A2") || pcr.Contains(":A2")) return "EN15804+A2";
            if (pcr.Contains("+A1") || pcr.Contains(":A1")) return "EN15804+A1";
            return "EN15804 (edition unspecified)";
        }

        private static double? ParseLeadingNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Matches only digits and dots, with no exponent. A comma ends the match, so "2,5 kg"
            // reads as 2. A string like "1.2.3" fails TryParse and yields null.
            var match = Regex.Match(value.Trim(), @"^-?[\d.]+");
            return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric) ? numeric : (double?)null;
        }

        private static (double quantity, string unit) ParseDeclaredUnit(string declaredUnit)
        {
            // A blank unit gives an empty unit string, which Normalize rejects, so the row is
            // skipped.
            if (string.IsNullOrWhiteSpace(declaredUnit)) return (1, "");
            var quantity = ParseLeadingNumber(declaredUnit) ?? 1;
            // Example: "10000.0 m3" gives (10000, "m3"), and a bare "m3" gives (1, "m3").
            var unit = Regex.Replace(declaredUnit.Trim(), @"^-?[\d.]+\s*", "").ToLowerInvariant().Trim();
            return (quantity, unit);
        }

        /// <summary>
        /// Takes a GWP-per-declared-unit value and returns it with the carbon unit of its basis:
        /// per m3, per kg (tonne values are divided by 1000), per m2 or per metre. Returns null
        /// for any other declared unit.
        /// </summary>
        internal static (double impactPerKg, string carbonUnit)? Normalize(double gwpPerUnit, string unit)
        {
            unit = (unit ?? "").Trim().ToLowerInvariant();

            // Volume is matched as a substring and tested first. Mass units and plain "m2" must
            // match exactly.
            if (unit.Contains("m3") || unit.Contains("m^3") || unit.Contains("m³"))
                return (gwpPerUnit, "kgCO2e/m3");
            if (unit == "kg")
                return (gwpPerUnit, "kgCO2e/kg");
            // Example: 500 kgCO2e per tonne gives 0.5 kgCO2e/kg.
            if (unit == "t" || unit == "tonne" || unit == "tonnes" || unit == "ton")
                return (gwpPerUnit / 1000.0, "kgCO2e/kg");
            if (unit == "m2" || unit.Contains("m^2") || unit.Contains("m²"))
                return (gwpPerUnit, "kgCO2e/m2");
            if (unit == "m" || unit == "lm" || unit == "linear m" || unit == "linear meter" || unit == "linear metre")
                return (gwpPerUnit, "kgCO2e/m");

            return null;
        }

        private double DefaultDensity(string name)
        {
            // The first matching keyword wins, so a name containing both "metal" and "alumin" gets
            // the steel value.
            if (string.IsNullOrEmpty(name)) return 2000;
            var lower = name.ToLowerInvariant();
            if (lower.Contains("concrete")) return 2400;
            if (lower.Contains("steel") || lower.Contains("metal")) return 7850;
            if (lower.Contains("timber") || lower.Contains("wood") || lower.Contains("clt")) return 500;
            if (lower.Contains("glass")) return 2500;
            if (lower.Contains("brick") || lower.Contains("masonry")) return 1900;
            if (lower.Contains("alumin")) return 2700;
            return 2000;
        }

        private string MapCategory(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Generic";
            var lower = name.ToLowerInvariant();
            // Order decides overlaps. "glass wool insulation" maps to Insulation because "insul"
            // is tested before "glass".
            if (lower.Contains("concrete") || lower.Contains("cement")) return "Concrete";
            if (lower.Contains("steel") || lower.Contains("rebar")) return "Steel";
            if (lower.Contains("timber") || lower.Contains("wood") || lower.Contains("clt")) return "Wood";
            if (lower.Contains("insul")) return "Insulation";
            if (lower.Contains("glass")) return "Glass";
            if (lower.Contains("brick") || lower.Contains("masonry") || lower.Contains("clay")) return "Masonry";
            if (lower.Contains("alumin")) return "Aluminium";
            return "Generic";
        }

        private string BuildNotes(Ec3Epd mat)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(mat.DeclaredUnit)) parts.Add($"Unit: {mat.DeclaredUnit}");
            if (!string.IsNullOrEmpty(mat.Category?.Name)) parts.Add($"EC3 category: {mat.Category.Name}");
            if (!string.IsNullOrEmpty(mat.Id)) parts.Add($"ID: {mat.Id}");
            // Parts are joined with " | ". The result is an empty string when the EPD has no unit,
            // category or id.
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Mirrors the fields list requested in FetchFromApiAsync. gwp, density and declared_unit
        /// are strings carrying a number plus a unit.
        /// </summary>
        internal class Ec3Epd
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("name")] public string Name { get; set; }
            [JsonProperty("category")] public Ec3Category Category { get; set; }
            [JsonProperty("declared_unit")] public string DeclaredUnit { get; set; }
            [JsonProperty("density")] public string Density { get; set; }
            [JsonProperty("gwp")] public string Gwp { get; set; }
            [JsonProperty("pcr")] public Ec3Pcr Pcr { get; set; }
        }

        internal class Ec3Category
        {
            [JsonProperty("name")] public string Name { get; set; }
        }

        internal class Ec3Pcr
        {
            [JsonProperty("name")] public string Name { get; set; }
        }

    }
}
