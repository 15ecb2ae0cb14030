using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.WPF.Services;

/// <summary>
/// Client for the sustainability service. Price lookups are cache-first (memory, then disk, then
/// server) and fall back to stale data when the server fails. Posts and the workbook request go
/// straight to the server.
/// </summary>
public class SustainabilityEngineClient
{
    public sealed class PriceFeedProduct
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        public string MaterialClass { get; set; }
        /// <summary>
        /// Reads as 0 when the feed gives no price.
        /// </summary>
        public double PriceEurM3 { get; set; }
        public string Source { get; set; }
        public string SourceUrl { get; set; }
    }

    // Price caches shared by every client instance; entries stay usable for _compositeCacheTtl
    // both in memory and on disk.
    private static readonly ConcurrentDictionary<string, CachedProducts> _productsCache
        = new ConcurrentDictionary<string, CachedProducts>(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, CachedComposite> _compositeCache
        = new ConcurrentDictionary<string, CachedComposite>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Named for the composite feed, but it also sets the product cache TTL.
    /// </summary>
    private static readonly TimeSpan _compositeCacheTtl = TimeSpan.FromDays(7);
    private readonly string _baseUrl;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Posts to the service may end a 429 with a Retry-After, which means the service is
    /// busy rather than failing — <see cref="BusyNotice"/> carries the countdown to the shell.
    /// </summary>
    public event Action<string>? BusyNotice;

    /// <summary>How long to wait for a busy service: its own Retry-After, else a growing count, never indefinite.</summary>
    public static int BusyWaitSeconds(RetryConditionHeaderValue? retryAfter, int attempt)
        => retryAfter?.Delta is { TotalSeconds: > 0 } delta
            ? (int)Math.Ceiling(delta.TotalSeconds)
            : Math.Min(10 * attempt, 30);

    /// <summary>Posts, and where the service sheds load (429) waits as the service asked before trying again.</summary>
    private async Task<HttpResponseMessage> PostRetryingWhenBusyAsync(
        Func<Task<HttpResponseMessage>> send,
        CancellationToken ct,
        int maxAttempts = 5)
    {
        for (var attempt = 1; ; attempt++)
        {
            // send is invoked again for every attempt, so it must build a new request body each
            // time, as the lambda in MatchMaterialsAsync does.
            var response = await send();
            // With the default 5 attempts there are at most 4 waits. The fifth 429 goes back to
            // the caller as it is, and any other status ends the loop at once.
            if (response.StatusCode != HttpStatusCode.TooManyRequests || attempt >= maxAttempts)
                return response;

            // Example: a Retry-After of 2.3 s waits 3 s. With no usable delta (absent, zero, or
            // sent as a date), attempt 1 waits 10 s, attempt 2 waits 20 s, and attempt 3 and later
            // wait 30 s. A delta sent by the service is not capped.
            var seconds = BusyWaitSeconds(response.Headers.RetryAfter, attempt);
            // Disposed before the wait, so the response isn't held through the countdown.
            response.Dispose();
            for (var left = seconds; left > 0; left--)
            {
                BusyNotice?.Invoke($"The service is busy, trying again in {left} s…");
                // A cancel during the countdown throws TaskCanceledException out of this method,
                // unwrapped. Notices come one per second, the last one reading "1 s".
                await Task.Delay(1000, ct); // cancellation stops the wait
            }
        }
    }

    // The engine's request DTOs are snake_case, so serialize with snake_case naming.
    private static readonly JsonSerializerSettings SnakeCase = new()
    {
        ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy()
        },
        NullValueHandling = NullValueHandling.Ignore
    };

    public string ApiKey { get; }

    public string BaseUrl => _baseUrl;

    public SustainabilityEngineClient(string baseUrl, string apiKey = null)
    {
        // Trailing slashes are trimmed so the "/api/..." paths appended later don't produce a
        // double slash. Null throws, but an empty string is accepted.
        _baseUrl = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
        ApiKey = apiKey;

        // Each instance owns its HttpClient, while the price caches are static and shared by all
        // instances.
        _httpClient = new HttpClient(new ApiSessionHandler())
        {
            // /analyze can legitimately take a long time. The watchdog is what bounds an
            // actual hang; this ceiling only needs to stay comfortably above it.
            Timeout = TimeSpan.FromMinutes(10)
        };

        // A null or empty key sends no X-API-Key header.
        if (!string.IsNullOrEmpty(apiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        }
    }

    /// <summary>Don't let one /analyze call block for longer than this.</summary>
    private static readonly TimeSpan AnalyzeDeadline = TimeSpan.FromMinutes(5);

    /// <summary>How often the watchdog re-checks the clock. Small so the await gives up soon
    /// after the deadline.</summary>
    private static readonly TimeSpan DeadlinePollInterval = TimeSpan.FromSeconds(5);

    // Each post is raced against the clock: the watchdog cancels the link directly so the await
    // gives up on the deadline. One retry covers a dropped connection or a timed-out attempt;
    // a caller cancel is final.
    private async Task<HttpResponseMessage> PostWithDeadlineAsync(string url, string json, CancellationToken userToken)
    {
        // The linked source and the watchdog are created inside the loop, so each attempt gets its
        // own AnalyzeDeadline. With AnalyzeAttempts = 2, one call can run for about two deadlines
        // before it gives up.
        for (var attempt = 1; ; attempt++)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(userToken);
            using var watchdog = new WallClockDeadline(AnalyzeDeadline, cts, DeadlinePollInterval);

            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                return await _httpClient.PostAsync(url, content, cts.Token);
            }
            catch (OperationCanceledException) when (userToken.IsCancellationRequested)
            {
                throw; // the caller pressed cancel - never retried, never wrapped
            }
            catch (Exception e) when (attempt < AnalyzeAttempts
                                      && (watchdog.TimedOut || e is HttpRequestException || e is OperationCanceledException))
            {
                DortaRex.Instance.Warn($"Sustainability Engine call {attempt} did not complete ({e.GetType().Name}: {e.Message}); trying once more");
            }
            catch (OperationCanceledException ex)
            {
                DortaRex.Instance.Error("Sustainability Engine did not answer within the deadline", ex);
                throw new InvalidOperationException(
                    $"The engine did not answer in {AnalyzeDeadline.TotalMinutes:0} minutes. Check your network and try again.", ex);
            }
        }
    }

    private const int AnalyzeAttempts = 2;

    /// <summary>Logs the per-material breakdown of <c>layer.CarbonKgCo2eq</c> the engine returned in
    /// this response - one line per distinct <c>material_class</c>/<c>matched_record_name</c>,
    /// plus a detailed per-element dump for roof families.</summary>
    private static void LogLayerCarbonDiagnostics(UnifiedAnalysisResponse result)
    {
        if (result?.Elements == null) return;

        // Both dictionaries ignore case, so "Concrete" and "concrete" merge under whichever
        // spelling was seen first.
        var byClass = new Dictionary<string, (double Kg, int Count)>(StringComparer.OrdinalIgnoreCase);
        var byClassAndRecord = new Dictionary<string, Dictionary<string, (double Kg, int Count)>>(StringComparer.OrdinalIgnoreCase);

        foreach (var elem in result.Elements)
        {
            if (elem.Layers == null) continue;
            foreach (var layer in elem.Layers)
            {
                if (layer == null) continue;
                // A null class groups as "Unknown" and a null record as "(none)", so every
                // non-null layer is counted.
                var mc = layer.MaterialClass ?? "Unknown";
                var (kg, count) = byClass.TryGetValue(mc, out var existing) ? existing : (0d, 0);
                byClass[mc] = (kg + layer.CarbonKgCo2eq, count + 1);

                if (!byClassAndRecord.TryGetValue(mc, out var inner))
                {
                    inner = new Dictionary<string, (double Kg, int Count)>(StringComparer.OrdinalIgnoreCase);
                    byClassAndRecord[mc] = inner;
                }
                var recordName = layer.MatchedRecordName ?? "(none)";
                var (innerKg, innerCount) = inner.TryGetValue(recordName, out var innerExisting) ? innerExisting : (0d, 0);
                inner[recordName] = (innerKg + layer.CarbonKgCo2eq, innerCount + 1);
            }
        }

        // Ordered by total kg, largest first, so the heaviest classes lead the log.
        foreach (var kv in byClass.OrderByDescending(kv => kv.Value.Kg))
        {
            DortaRex.Instance.Info($"[SustainabilityEngineClient] Layer carbon by material class: '{kv.Key}' - {kv.Value.Count} layer(s), {kv.Value.Kg:N1} kgCO2e total");
        }
        foreach (var cls in byClass.OrderByDescending(kv => kv.Value.Kg).Select(kv => kv.Key))
        {
            // Every key in byClass was added to byClassAndRecord in the same pass, so this lookup
            // always finds it.
            var inner = byClassAndRecord[cls];
            foreach (var rec in inner.OrderByDescending(kv => kv.Value.Kg))
            {
                DortaRex.Instance.Info($"[SustainabilityEngineClient]   '{cls}' matched '{rec.Key}' - {rec.Value.Count} layer(s), {rec.Value.Kg:N1} kgCO2e");
            }
        }

        // Roof-focused: each layer of each roof, with the record the server matched it to.
        foreach (var elem in result.Elements.Where(e =>
            string.Equals(e.Category, "Roofs", StringComparison.OrdinalIgnoreCase) &&
            e.Layers != null && e.Layers.Count > 0))
        {
            DortaRex.Instance.Info($"[SustainabilityEngineClient] Roof {elem.ElementId} '{elem.ElementName}' ({elem.FamilyTypeName}), {elem.Layers.Count} layer(s):");
            foreach (var layer in elem.Layers)
            {
                DortaRex.Instance.Info($"[SustainabilityEngineClient]   '{layer.MaterialName}' ({layer.MaterialClass}), {layer.ThicknessM * 1000d:N0} mm, {layer.VolumeM3:N3} m^3, {layer.CarbonKgCo2eq:N1} kgCO2e @ {layer.CarbonFactor:N3} {layer.CarbonUnit}, source={layer.DataSource}, matched='{layer.MatchedRecordName}'");
            }
        }
    }

    /// <summary>Logs the engine's own method/assumption trace (UnifiedAnalysisResponse.CalculationLog).</summary>
    private static void LogServerCalculationLog(UnifiedAnalysisResponse result)
    {
        if (result?.CalculationLog == null || result.CalculationLog.Count == 0) return;
        DortaRex.Instance.Info($"[SustainabilityEngineClient] Server calculation log ({result.CalculationLog.Count} line(s)):");
        foreach (var line in result.CalculationLog)
            DortaRex.Instance.Info("[SustainabilityEngineClient]   " + line);
    }

    /// <summary>Macro prices for the embodied-carbon cost simulation; null when no snapshot exists
    /// for the region yet, so the caller can keep its seed-file fallback.</summary>
    public async Task<Dictionary<string, double>> GetRegionalCostsAsync(string region = "IS", string source = "byko", CancellationToken ct = default)
    {
        try
        {
            var url = $"{_baseUrl}/api/v1/costs/regional?region={Uri.EscapeDataString(region)}&source={Uri.EscapeDataString(source)}";
            DortaRex.Instance.Info($"Fetching regional costs: GET {url}");
            var response = await _httpClient.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                DortaRex.Instance.Warn($"No price snapshot available for {region}/{source}");
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException($"Cost feed error ({response.StatusCode}): {errorContent}");
            }

            var json = await response.Content.ReadAsStringAsync();
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            // An empty materials array is treated like the 404 and returns null, so the caller
            // keeps its seed file. Nothing from this feed is cached.
            if (obj["materials"] is not Newtonsoft.Json.Linq.JArray materials || materials.Count == 0)
            {
                return null;
            }

            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in materials)
            {
                var cls = item["material_class"]?.Value<string>();
                // median comes first, then unit_cost_eur_m3. Rows missing the class, or missing
                // both prices, are skipped.
                var median = item["median"]?.Value<double?>() ?? item["unit_cost_eur_m3"]?.Value<double?>();
                if (!string.IsNullOrEmpty(cls) && median.HasValue)
                {
                    result[cls] = median.Value;
                }
            }

            DortaRex.Instance.Info($"Loaded {result.Count} material prices for {region}/{source}");
            return result;
        }
        catch (HttpRequestException ex)
        {
            DortaRex.Instance.Error("Network error fetching regional costs", ex);
            throw new InvalidOperationException($"Could not reach cost feed at {_baseUrl}.", ex);
        }
        catch (TaskCanceledException ex)
        {
            DortaRex.Instance.Error("Cost feed request timed out", ex);
            throw new InvalidOperationException("Cost feed request timed out.", ex);
        }
    }

    /// <summary>Clears the per-product cost cache (in-memory + disk snapshot) so the next
    /// <see cref="GetProductsAsync"/> call re-fetches fresh data.</summary>
    public static void ClearProductsCache()
    {
        _productsCache.Clear();
        PriceFeedDiskCache.Clear("products_");
    }

    /// <summary>
    /// Per-product cost series from <c>/costs/products</c> - one entry per vendor+product+unit -
    /// optionally filtered to a single material class. Returns null when the service
    /// has nothing for the region (404), so the caller can fall back to the static seed catalog;
    /// throws <see cref="InvalidOperationException"/> on any other cloud failure.
    ///
    /// Cached (memory + disk, the same <see cref="_compositeCacheTtl"/> 7-day window as the
    /// summary feed): a fresh cache serves at once; a miss/expiry fetches the full catalog, and a
    /// failed fetch falls back to any stale cache. Whatever came back is filtered down to the
    /// requested class client-side.
    /// </summary>
    public async Task<List<PriceFeedProduct>> GetProductsAsync(string region = "IS", string materialClass = null, CancellationToken ct = default)
    {
        // Example: " is " and "is" both become "IS", and null or blank becomes "IS". The disk key
        // is built from this form.
        var key = string.IsNullOrWhiteSpace(region) ? "IS" : region.Trim().ToUpperInvariant();
        var all = await GetAllProductsAsync(key, ct);
        if (all == null) return null;
        // With no class filter, the cached list itself is returned, so callers must not modify it.
        // With a filter, a new list is returned.
        return string.IsNullOrWhiteSpace(materialClass)
            ? all
            : all.Where(p => string.Equals(p.MaterialClass, materialClass, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private async Task<List<PriceFeedProduct>> GetAllProductsAsync(string region, CancellationToken ct)
    {
        // Two callers that miss at the same time both fetch, and the later write wins.
        _productsCache.TryGetValue(region, out var cached);
        var now = DateTime.UtcNow;
        if (cached != null && now < cached.ExpiresUtc)
        {
            DortaRex.Instance.Info($"Cost products memory-cache hit (age={(now - cached.LoadedUtc).TotalHours:F1}h, {cached.Data.Count} entries) for {region}");
            return cached.Data;
        }

        var diskKey = "products_" + region;
        var haveDisk = PriceFeedDiskCache.TryLoad<List<PriceFeedProduct>>(diskKey, out var diskData, out var diskCachedAtUtc);
        if (haveDisk)
        {
            var diskAge = now - diskCachedAtUtc;
            // A disk snapshot is fresh only while it is younger than the TTL, measured from when
            // it was saved.
            if (diskAge < _compositeCacheTtl)
            {
                DortaRex.Instance.Info($"Cost products disk-cache hit (age={diskAge.TotalHours:F1}h, {diskData.Count} entries) for {region}");
                // The memory entry expires relative to the disk timestamp, so loading from disk
                // never extends the seven days.
                _productsCache[region] = new CachedProducts(diskData, diskCachedAtUtc, diskCachedAtUtc + _compositeCacheTtl);
                return diskData;
            }
        }

        try
        {
            var (fresh, seeded) = await FetchProductsFromServerAsync(region, ct);
            // A 404 (null) is neither cached nor saved, so every call fetches again until the
            // service has data.
            if (fresh != null)
            {
                // A seed is served for an hour and then fetched again; it is never carried in the
                // cache or the disk snapshot for the full TTL.
                var ttl = seeded ? TimeSpan.FromHours(1) : _compositeCacheTtl;
                _productsCache[region] = new CachedProducts(fresh, now, now + ttl);
                if (!seeded) PriceFeedDiskCache.Save(diskKey, fresh);
            }
            return fresh;
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException reaches here. That covers network failures, timeouts,
            // cancels through ct and non-success statuses, all of which
            // FetchProductsFromServerAsync wraps. A malformed body throws a JSON exception instead
            // and gets no stale fallback. Stale memory is tried before stale disk.
            if (cached != null)
            {
                DortaRex.Instance.Warn($"Cost products fetch failed ({ex.Message}); serving stale memory cache " +
                    $"(age={(now - cached.LoadedUtc).TotalHours:F1}h) for {region}");
                return cached.Data;
            }
            if (haveDisk)
            {
                DortaRex.Instance.Warn($"Cost products fetch failed ({ex.Message}); serving stale disk cache " +
                    $"(age={(now - diskCachedAtUtc).TotalDays:F1}d) for {region}");
                return diskData;
            }
            throw;
        }
    }

    private async Task<(List<PriceFeedProduct> Products, bool Seeded)> FetchProductsFromServerAsync(string region, CancellationToken ct)
    {
        try
        {
            // No material_class filter server-side: the cache stores the full set, so splitting
            // filtered requests per class would just add extra round-trips for the same data.
            var url = _baseUrl + "/api/v2/costs/products?region=" + Uri.EscapeDataString(region);
            DortaRex.Instance.Info($"Fetching cost products: GET {url}");
            var response = await _httpClient.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                DortaRex.Instance.Warn($"No per-product price data available for region={region}");
                return (null, false);
            }

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException($"Cost products feed error ({response.StatusCode}): {errorContent}");
            }

            var json = await response.Content.ReadAsStringAsync();
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            // The array is accepted under "products" or "Products". A missing array or any other
            // token type gives an empty list.
            var products = obj["products"] as Newtonsoft.Json.Linq.JArray ?? obj["Products"] as Newtonsoft.Json.Linq.JArray;
            if (products == null || products.Count == 0)
            {
                DortaRex.Instance.Warn($"Cost products feed returned 0 products for region={region}");
                // An empty product array yields an empty list marked non-seeded, unlike the null
                // returned for a 404.
                return (new List<PriceFeedProduct>(), false);
            }

            var result = new List<PriceFeedProduct>(products.Count);
            foreach (var item in products)
            {
                // Missing strings become empty, never null, and a missing price becomes 0. Each
                // field accepts snake_case, camelCase and PascalCase, and the first non-null wins.
                // The price is read as decimal and then converted to double.
                result.Add(new PriceFeedProduct
                {
                    Sku = item["sku"]?.Value<string>() ?? item["Sku"]?.Value<string>() ?? string.Empty,
                    Name = item["name"]?.Value<string>() ?? item["Name"]?.Value<string>() ?? string.Empty,
                    MaterialClass = item["material_class"]?.Value<string>() ?? item["materialClass"]?.Value<string>() ?? item["MaterialClass"]?.Value<string>() ?? string.Empty,
                    PriceEurM3 = (double)(item["price_eur_m3"]?.Value<decimal?>() ?? item["priceEurM3"]?.Value<decimal?>() ?? item["PriceEurM3"]?.Value<decimal?>() ?? 0),
                    Source = item["source"]?.Value<string>() ?? item["Source"]?.Value<string>() ?? string.Empty,
                    SourceUrl = item["source_url"]?.Value<string>() ?? item["sourceUrl"]?.Value<string>() ?? item["SourceUrl"]?.Value<string>() ?? string.Empty
                });
            }

            var liveSources = obj["source_freshness"] as Newtonsoft.Json.Linq.JObject
                ?? obj["sourceFreshness"] as Newtonsoft.Json.Linq.JObject
                ?? obj["SourceFreshness"] as Newtonsoft.Json.Linq.JObject;
            // The service tells us whether the catalog is the static seed (the scraper has not run).
            var seeded = obj["seeded"]?.Value<bool?>() ?? false;
            if (seeded)
                DortaRex.Instance.Warn($"Cost products for region={region}: serving static seed prices (scraper has not run yet, {result.Count} entries)");
            else
                DortaRex.Instance.Info($"Loaded {result.Count} cost products for region={region} from {liveSources?.Properties().Count() ?? 0} live vendor source(s)");
            return (result, seeded);
        }
        catch (HttpRequestException ex)
        {
            DortaRex.Instance.Error("Network error fetching cost products", ex);
            throw new InvalidOperationException($"Could not reach cost products feed at {_baseUrl}.", ex);
        }
        catch (TaskCanceledException ex)
        {
            DortaRex.Instance.Error("Cost products feed request timed out", ex);
            throw new InvalidOperationException("Cost products feed request timed out.", ex);
        }
    }

    /// <summary>Clears the per-material composite cost cache (in-memory + disk snapshot) so the
    /// next <see cref="GetCompositeCostsAsync"/> call re-fetches fresh data.</summary>
    public static void ClearCompositeCostCache()
    {
        _compositeCache.Clear();
        PriceFeedDiskCache.Clear("composite_");
    }

    /// <summary>
    /// Per-material EUR/m³ from the composite feed (<c>/api/v1/costs/regional/composite</c>),
    /// keyed by *MaterialClass* name. Returns null when the composite has no data for
    /// this region yet (404), so the caller can fall back to the static seed catalog; throws
    /// <see cref="InvalidOperationException"/> on any other cloud failure.
    ///
    /// Cache-first for the same reason as <see cref="GetProductsAsync"/>: a fresh cache serves at
    /// once; a miss/expiry fetches, and a failed fetch falls back to any stale cache.
    /// </summary>
    public async Task<Dictionary<string, CostFeedEntry>> GetCompositeCostsAsync(string region = "IS", CancellationToken ct = default)
    {
        var key = string.IsNullOrWhiteSpace(region) ? "IS" : region.Trim().ToUpperInvariant();

        _compositeCache.TryGetValue(key, out var cached);
        var now = DateTime.UtcNow;
        if (cached != null && now < cached.ExpiresUtc)
        {
            DortaRex.Instance.Info($"Composite costs memory-cache hit (age={(now - cached.LoadedUtc).TotalHours:F1}h, {cached.Data.Count} entries) for {key}");
            return cached.Data;
        }

        var diskKey = "composite_" + key;
        var haveDisk = PriceFeedDiskCache.TryLoad<Dictionary<string, CostFeedEntry>>(diskKey, out var diskData, out var diskCachedAtUtc);
        if (haveDisk)
        {
            var diskAge = now - diskCachedAtUtc;
            if (diskAge < _compositeCacheTtl)
            {
                DortaRex.Instance.Info($"Composite costs disk-cache hit (age={diskAge.TotalHours:F1}h, {diskData.Count} entries) for {key}");
                _compositeCache[key] = new CachedComposite(diskData, diskCachedAtUtc, diskCachedAtUtc + _compositeCacheTtl);
                return diskData;
            }
        }

        try
        {
            var fresh = await FetchCompositeCostsFromServerAsync(key, ct);
            // An empty result (every row lacked a class or a price) is returned but not cached, so
            // the next call fetches again.
            if (fresh != null && fresh.Count > 0)
            {
                _compositeCache[key] = new CachedComposite(fresh, now, now + _compositeCacheTtl);
                PriceFeedDiskCache.Save(diskKey, fresh);
            }
            return fresh;
        }
        catch (InvalidOperationException ex)
        {
            // No server reachable: a stale snapshot from this device beats falling back to the
            // static seed. Same semantics as the product feed above.
            if (cached != null)
            {
                DortaRex.Instance.Warn($"Composite cost fetch failed ({ex.Message}); serving stale memory cache " +
                    $"(age={(now - cached.LoadedUtc).TotalHours:F1}h) for {key}");
                return cached.Data;
            }
            if (haveDisk)
            {
                DortaRex.Instance.Warn($"Composite cost fetch failed ({ex.Message}); serving stale disk cache " +
                    $"(age={(now - diskCachedAtUtc).TotalDays:F1}d) for {key}");
                return diskData;
            }
            throw;
        }
    }

    private async Task<Dictionary<string, CostFeedEntry>> FetchCompositeCostsFromServerAsync(string region, CancellationToken ct)
    {
        try
        {
            var url = $"{_baseUrl}/api/v1/costs/regional/composite?region={Uri.EscapeDataString(region)}";
            DortaRex.Instance.Info($"Fetching composite costs: GET {url}");
            var response = await _httpClient.GetAsync(url, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                DortaRex.Instance.Warn($"No composite snapshot available for {region}");
                return null;
            }

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new InvalidOperationException($"Composite cost feed error ({response.StatusCode}): {SanitizeErrorBody(errorContent, response.StatusCode)}");
            }

            // The service may answer in snake_case or camelCase. Read both spellings - first
            // non-null wins.
            var json = await response.Content.ReadAsStringAsync();
            var obj = Newtonsoft.Json.Linq.JObject.Parse(json);
            if (obj["materials"] is not Newtonsoft.Json.Linq.JArray materials || materials.Count == 0)
            {
                return null;
            }

            // Per-source freshness, from the response's own `source_freshness` map. It is the same
            // for every material, so it is read once here; each material's `source` picks its entry.
            var freshness = obj["sourceFreshness"] as Newtonsoft.Json.Linq.JObject
                ?? obj["source_freshness"] as Newtonsoft.Json.Linq.JObject;
            var freshnessBySource = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            if (freshness != null)
            {
                foreach (var entry in freshness.Properties())
                {
                    // Timestamps that don't parse are skipped. A material whose source has no
                    // entry gets default(DateTimeOffset).
                    if (DateTimeOffset.TryParse(entry.Value?.ToString(), out var ts))
                        freshnessBySource[entry.Name] = ts;
                }
            }

            var result = new Dictionary<string, CostFeedEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in materials)
            {
                var cls = item["materialClass"]?.Value<string>() ?? item["material_class"]?.Value<string>();
                // Here camelCase unitCostEurM3 wins over unit_cost_eur_m3, and median is used only
                // as a last resort. GetRegionalCostsAsync uses the reverse order and prefers
                // median.
                var median = item["unitCostEurM3"]?.Value<double?>() ?? item["unit_cost_eur_m3"]?.Value<double?>() ?? item["median"]?.Value<double?>();
                var src = item["source"]?.Value<string>() ?? "";
                var sampleSize = item["sampleSize"]?.Value<int?>() ?? item["sample_size"]?.Value<int?>() ?? 0;
                if (!string.IsNullOrEmpty(cls) && median.HasValue)
                {
                    // A repeated material class overwrites the earlier row, and lookups ignore
                    // case.
                    result[cls] = new CostFeedEntry
                    {
                        UnitCostEurM3 = median.Value,
                        Source = src,
                        SourceScrapedAtUtc = freshnessBySource.TryGetValue(src, out var ts) ? ts : default,
                        SampleSize = sampleSize
                    };
                }
            }

            DortaRex.Instance.Info($"Loaded {result.Count} composite material prices for {region}");
            return result;
        }
        catch (HttpRequestException ex)
        {
            DortaRex.Instance.Error("Network error fetching composite costs", ex);
            throw new InvalidOperationException($"Could not reach cost feed at {_baseUrl}.", ex);
        }
        catch (TaskCanceledException ex)
        {
            DortaRex.Instance.Error("Composite cost feed request timed out", ex);
            throw new InvalidOperationException("Composite cost feed request timed out.", ex);
        }
    }

    /// <summary>
    /// Sends a batch of material-mapping edits to the service (<c>POST /api/v2/material-events</c>).
    /// Returns true when the batch needs no retry: it was accepted, or rejected with a client
    /// error other than 401/429.
    /// </summary>
    public async Task<bool> PostMaterialEventsAsync(
        string clientId,
        System.Collections.Generic.List<(string Type, BrasaVan.Sustainability.Contracts.Domain.CarbonMappingChange Change)> events)
    {
        // No request is made for an empty batch, and it counts as delivered.
        if (events == null || events.Count == 0)
            return true;

        var body = new
        {
            client_id = clientId,
            events = events.Select(e => new
            {
                type = "type",
                mapping_key = e.Change.MappingKey,
                material_class = e.Change.MaterialClass,
                material_name = e.Change.MaterialName,
                category = e.Change.Category,
                kind = e.Change.Kind,
                origin = e.Change.Origin,
                event_type = e.Type,
                from_record_name = e.Change.FromRecordName,
                from_embodied_carbon = e.Change.FromEmbodiedCarbon,
                to_record_name = e.Change.ToRecordName,
                to_source = e.Change.ToSource,
                to_embodied_carbon = e.Change.ToEmbodiedCarbon,
                unit = e.Change.CarbonUnit,
                from_cost_sku = e.Change.FromCostSku,
                to_cost_sku = e.Change.ToCostSku,
                confidence = e.Change.Confidence,
                occurred_at = e.Change.OccurredAt
            }).ToList()
        };

        var json = JsonConvert.SerializeObject(body, SnakeCase);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(_baseUrl + "/api/v2/material-events", content);
        if (response.IsSuccessStatusCode)
            return true;

        var error = await response.Content.ReadAsStringAsync();
        DortaRex.Instance.Warn($"material-events returned {response.StatusCode}: {error}");
        // Example: 422 returns true, because the same batch would be rejected again. 401, 429 and
        // any 5xx return false, so the caller sends the batch again. Network exceptions are not
        // caught here.
        return (int)response.StatusCode is >= 400 and < 500
            && response.StatusCode != HttpStatusCode.Unauthorized
            && response.StatusCode != HttpStatusCode.TooManyRequests;
    }

    /// <summary>
    /// Contributes this model's material prices to the shared cost pool
    /// (<c>POST /api/v2/shared-costs</c>). Returns the number of rows the service accepted, or null
    /// when the call failed - the caller logs and moves on; sharing must never block the cost view.
    /// </summary>
    public async Task<int?> PostSharedCostsAsync(
        string clientId, string market, string appVersion,
        System.Collections.Generic.List<ImportedCostRow> rows)
    {
        // Nothing to send returns 0 without a request. 0 also comes back when the reply lacks
        // "accepted" or can't be parsed, so 0 doesn't prove a call was made.
        if (rows == null || rows.Count == 0)
            return 0;

        var body = new
        {
            client_id = clientId,
            market,
            app_version = appVersion,
            rows = rows.Select(r => new
            {
                scope = r.Scope,
                family = r.Family,
                type_name = r.TypeName,
                revit_material = r.RevitMaterial,
                mapped_material = r.MappedMaterial,
                material_class = r.MaterialClass,
                category = r.Category,
                unit_cost = r.UnitCost,
                unit = r.Unit
            }).ToList()
        };

        var json = JsonConvert.SerializeObject(body, SnakeCase);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(_baseUrl + "/api/v2/shared-costs", content);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            DortaRex.Instance.Warn($"shared-costs returned {response.StatusCode}: {text}");
            return null;
        }

        try
        {
            return JObject.Parse(text).Value<int?>("accepted") ?? 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The HMS submission workbook (<c>POST /api/v2/hms/workbook</c>) for the model as scanned.
    /// Raw .xlsx bytes for the engineer to keep for the assessment.
    /// </summary>
    public async Task<byte[]> GetHmsWorkbookAsync(
        List<ElementDto> elements,
        ProjectSettingsDto project,
        CarbonPricingDto carbonPricing,
        HmsComplianceConfig hmsCompliance)
    {
        // Null elements become an empty list so the request carries an empty "elements" array.
        // NullValueHandling.Ignore would otherwise drop the property.
        var request = new UnifiedAnalysisRequest
        {
            Project = project,
            CarbonPricing = carbonPricing,
            Elements = elements ?? new List<ElementDto>(),
            HmsCompliance = hmsCompliance,
        };

        var json = JsonConvert.SerializeObject(request, SnakeCase);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var url = _baseUrl + "/api/v2/hms/workbook";
        DortaRex.Instance.Info($"Requesting HMS submission workbook: POST {url}");
        var response = await _httpClient.PostAsync(url, content);
        if (!response.IsSuccessStatusCode)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            // The raw body goes to the log; only the sanitized text reaches the user.
            DortaRex.Instance.Error($"HMS workbook request returned {response.StatusCode}: {errorContent}", null);
            // Never surface an HTML error page (e.g. a Bad Gateway page) to the user verbatim.
            throw new InvalidOperationException(
                $"Could not build the HMS workbook ({response.StatusCode}): {SanitizeErrorBody(errorContent, response.StatusCode)}");
        }

        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Matches material query rows against the engine's embodied-carbon database via
    /// <c>POST /api/v2/materials/match</c>. Rows go up in batches of 50; results preserve input
    /// <c>Key</c>s.
    /// </summary>
    /// <param name="modelLanguage">Language of the model's Revit element/type/family names, passed
    /// verbatim. Optional: null leaves it out of the request.</param>
    public async Task<List<MaterialMatchResult>> MatchMaterialsAsync(string region, IEnumerable<MaterialMatchQuery> materials, CancellationToken ct = default, string modelLanguage = null)
    {
        var all = (materials ?? Enumerable.Empty<MaterialMatchQuery>()).ToList();
        var results = new List<MaterialMatchResult>();

        // Example: 120 rows become batches of 50, 50 and 20, posted one after another in input
        // order. Results are appended as each batch returns. A failed batch throws, and the
        // results already gathered are dropped with it. No rows means no post and an empty list.
        foreach (var batch in all.Select((m, i) => (m, i)).GroupBy(x => x.i / 50, x => x.m))
        {
            // `modelLanguage` rides along, omitted when unknown.
            var body = new { region, model_language = modelLanguage, materials = batch.ToList() };
            var payload = JsonConvert.SerializeObject(body, SnakeCase);
            // A 429 is the service shedding load, not a failure: the client waits as long as the
            // service asks (with a visible countdown through BusyNotice) rather than failing.
            var response = await PostRetryingWhenBusyAsync(
                () => _httpClient.PostAsync(_baseUrl + "/api/v2/materials/match",
                    new StringContent(payload, Encoding.UTF8, "application/json"), ct),
                ct);
            // A failed match must not look like "no materials to rate": surface the real status so
            // the caller can tell its user the match was unavailable.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                // Never surface an HTML error page (e.g. a Bad Gateway page) to the user verbatim.
                throw new InvalidOperationException(
                    $"Material match failed ({response.StatusCode}): {SanitizeErrorBody(errorContent, response.StatusCode)}");
            }

            var json = await response.Content.ReadAsStringAsync();
            // A body of JSON null deserializes to null and counts as an empty batch.
            var batchResults = JsonConvert.DeserializeObject<List<MaterialMatchResult>>(json, SnakeCase) ?? new List<MaterialMatchResult>();
            results.AddRange(batchResults);
        }

        return results;
    }

    // Never render an HTML error page from the server (a CDN/gateway 502 Bad Gateway) verbatim as a
    // user-facing message - show a friendly line instead.
    private static string SanitizeErrorBody(string body, HttpStatusCode status)
    {
        // Example: an empty body gives the status name, such as "BadGateway". A body starting with
        // '<' after leading whitespace gives the fixed line. A 1,000-character text body is cut to
        // 300 characters plus "…".
        if (string.IsNullOrWhiteSpace(body))
            return status.ToString();
        var trimmedBody = body.TrimStart();
        if (trimmedBody.StartsWith("<", StringComparison.Ordinal))
            return $"The server returned an error ({(int)status} {status}). Check the Azure portal if the problem persists.";
        return body.Length > 300 ? body.Substring(0, 300) + "…" : body;
    }

    /// <summary>One model material to match - mirrors the service's `MaterialMatchQuery`.</summary>
    public sealed class MaterialMatchQuery
    {
        public string Key { get; set; }
        public string MaterialClass { get; set; }
        public string MaterialName { get; set; }
        public string Category { get; set; }
        public string TypeName { get; set; }
    }

    /// <summary>One result of the match - mirrors the service's `MaterialMatchResult`.</summary>
    public sealed class MaterialMatchResult
    {
        public string Key { get; set; }
        public BrasaVan.Sustainability.Contracts.Domain.MaterialData Match { get; set; }
        public double Score { get; set; }
        public int CandidatesRetrieved { get; set; }
        public bool NeedsReview { get; set; }
        public string ReviewReason { get; set; }
        public List<BrasaVan.Sustainability.Matching.MappingAlternative> Alternatives { get; set; } = new List<BrasaVan.Sustainability.Matching.MappingAlternative>();
        public string ScoreBasis { get; set; }
        public string DataQuality { get; set; }
        public string PlausibilityWarning { get; set; }
    }

    /// <summary>One composite cost row per material class from
    /// <c>GET /api/v1/costs/regional/composite</c>, plus light context the consumer can lean on
    /// for confidence reporting.</summary>
    public sealed class CostFeedEntry
    {
        /// <summary>Composite EUR/m³ for this (region, material_class).</summary>
        public double UnitCostEurM3 { get; set; }
        /// <summary>Source key - <c>"byko"</c>, <c>"husa-stal"</c>, <c>"rockwool"</c>, etc.</summary>
        public string Source { get; set; }
        /// <summary>Timestamp of the most recent scrape snapshot for this source. Lets the
        /// cost view show how old the data is.</summary>
        public DateTimeOffset SourceScrapedAtUtc { get; set; }
        /// <summary>Underlying per-product count this composite was averaged over.</summary>
        public int SampleSize { get; set; }
    }

    /// <summary>
    /// Immutable snapshot whose ExpiresUtc is LoadedUtc plus the TTL, or plus one hour for a seeded
    /// catalog. Data is handed to callers as it is.
    /// </summary>
    private sealed class CachedProducts
    {
        public List<PriceFeedProduct> Data { get; }
        public DateTime LoadedUtc { get; }
        public DateTime ExpiresUtc { get; }
        public CachedProducts(List<PriceFeedProduct> data, DateTime loaded, DateTime expires)
        { Data = data; LoadedUtc = loaded; ExpiresUtc = expires; }
    }

    /// <summary>
    /// Same shape for the composite feed, which always gets the full 7-day TTL.
    /// </summary>
    private sealed class CachedComposite
    {
        public Dictionary<string, CostFeedEntry> Data { get; }
        public DateTime LoadedUtc { get; }
        public DateTime ExpiresUtc { get; }
        public CachedComposite(Dictionary<string, CostFeedEntry> data, DateTime loaded, DateTime expires)
        { Data = data; LoadedUtc = loaded; ExpiresUtc = expires; }
    }

    /// <summary>
    /// The full analysis (<c>POST /api/v2/analyze</c>): the scanned elements with the project, carbon
    /// pricing, structural results and settings go up; the engine's unified response comes back. The post
    /// is raced against the deadline and waits out a busy (429) service; a failure throws with the
    /// sanitized server text.
    /// </summary>
    public async Task<UnifiedAnalysisResponse> AnalyzeAsync(
        List<ElementDto> elements,
        ProjectSettingsDto project,
        CarbonPricingDto carbonPricing,
        StructuralResultDto structuralResults,
        BrasaVan.Sustainability.Contracts.Domain.StructuralEfficiencyConfig structuralEfficiency,
        double? structuralAdequacyLiveLoadKnPerM2 = null,
        HmsComplianceConfig hmsCompliance = null,
        CancellationToken cancellationToken = default)
    {
        var request = new UnifiedAnalysisRequest
        {
            Elements = elements ?? new List<ElementDto>(),
            Project = project,
            CarbonPricing = carbonPricing,
            StructuralResults = structuralResults,
            StructuralEfficiency = structuralEfficiency,
            HmsCompliance = hmsCompliance,
            LiveLoadKnPerM2 = structuralAdequacyLiveLoadKnPerM2,
        };
        var json = JsonConvert.SerializeObject(request, SnakeCase);
        var url = _baseUrl + "/api/v2/analyze";
        DortaRex.Instance.Info($"Calling Sustainability Engine: POST {url} ({request.Elements.Count} elements)");

        using var response = await PostRetryingWhenBusyAsync(() => PostWithDeadlineAsync(url, json, cancellationToken), cancellationToken);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            DortaRex.Instance.Error($"Sustainability Engine returned {response.StatusCode}: {body}", null);
            throw new InvalidOperationException(
                $"The analysis failed ({response.StatusCode}): {SanitizeErrorBody(body, response.StatusCode)}");
        }
        // The dump step every run takes: the request and the answer as sent, for tracing and ParityJob.
        CarbonRunDump.Write(project?.Name, json, body);

        var result = JsonConvert.DeserializeObject<UnifiedAnalysisResponse>(body, SnakeCase)
                     ?? throw new InvalidOperationException("The engine returned an empty analysis.");
        LogLayerCarbonDiagnostics(result);
        LogServerCalculationLog(result);
        return result;
    }
}
