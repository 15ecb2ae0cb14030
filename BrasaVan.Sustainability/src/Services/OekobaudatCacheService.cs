/*
 * Keeps an in-memory copy of the Ökobaudat EPD database, shared by every instance in the process
 * that points at the same monthly cache file. EnsureInitializedAsync fills it under one lock per
 * file: first from the current month's JSON file, else by downloading the process list and then
 * each process's detail and reference flow, at most ten requests at a time. If that download
 * fails, it falls back to the newest earlier monthly file and starts a single background loop that
 * retries the download. BuildMaterial turns each detail dataset into an OekobaudatMaterial, or
 * null to exclude it. It takes the declared unit from the reference flow, the description text or
 * the classification, splits A1-A3 GWP into fossil, biogenic and LULUC, and scales the figures to
 * one unit. Search then filters and ranks the in-memory list and needs EnsureInitializedAsync to
 * have completed first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalmeZa;
using BrasaVan.Materials.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Units;

namespace BrasaVan.Sustainability.Services
{
        // =====================================================================
        // 1. OekobaudatCacheService - Local cache with monthly updates
        // =====================================================================
        public class OekobaudatCacheService
        {
                /// <summary>
                /// One client for all instances, so connections are pooled across the process. The
                /// Accept header added in the constructor lands on this shared client, which is why
                /// the constructor checks for it before adding it.
                /// </summary>
                private static readonly HttpClient SharedHttpClient = new HttpClient();

                /// <summary>
                /// Either SharedHttpClient or, when a test handler is passed, a client built per
                /// instance around that handler.
                /// </summary>
                private readonly HttpClient _httpClient;
                private readonly CalculationLogger _logger;
                /// <summary>
                /// Resolved through Integrations.ServiceUrls.Resolve on every access rather than
                /// stored, so the list, detail and flow requests each read it at the moment they
                /// are built.
                /// </summary>
                private static string BaseUrl => Integrations.ServiceUrls.Resolve("https://www.oekobaudat.de/OEKOBAU.DAT/resource");
                private const string CacheFolderName = "BrasaVan";
                /// <summary>
                /// TryLoadOlderCopyAsync searches with the literal pattern
                /// "OekobaudatCache_v7_*.json", so changing this prefix also means changing that
                /// pattern, or older copies will no longer be found.
                /// </summary>
                private const string CacheFilePrefix = "OekobaudatCache_v7_";
                /// <summary>
                /// Size of the semaphore created in DownloadAndCacheDatabaseAsync. A detail request
                /// and its follow-up flow request run under the same permit, so at most this many
                /// materials are in flight at once.
                /// </summary>
                private const int MaxConcurrentDownloads = 10;

                // Cache directory and file
                private readonly string _cacheDirectory;
                /// <summary>
                /// Set once in the constructor as directory plus prefix plus "yyyy-MM.json". An
                /// instance that outlives a month boundary keeps reading and writing the month it
                /// was built in.
                /// </summary>
                private readonly string _currentCacheFile;
                /// <summary>
                /// First day of the construction month. It decides the file name and is written
                /// into the saved file as CacheDate.
                /// </summary>
                private DateTime _cacheDate;

                // Cached data - SHARED by file across every instance in the process so that
                // the download, the disk load, and the background retry happen at most once.
                private readonly SharedCache _shared;

                /// <summary>
                /// Character limit passed to RecordContextText.Clip for the description and
                /// applicability texts stored on each material.
                /// </summary>
                internal const int MaxContextText = 400;
                /// <summary>
                /// Limit in kg CO2e per kg on fossil plus LULUC. BuildMaterial accepts a per-kg
                /// result above it only when the dataset states its amounts per tonne, and then
                /// divides by 1000.
                /// </summary>
                internal const double MaxPlausiblePerKg = 50d;

                /// <summary>
                /// Internal read-only view of the month file path fixed in the constructor.
                /// </summary>
                internal string CacheFilePath => _currentCacheFile;

                // ----- process-shared state, one set per cache file -----
                private sealed class SharedCache
                {
                        /// <summary>
                        /// Capacity one. It serializes initialization by every instance of this
                        /// file with the background retry loop, so two downloads for the same file
                        /// never run through these two paths at once.
                        /// </summary>
                        public readonly SemaphoreSlim Lock = new SemaphoreSlim(1, 1);
                        /// <summary>
                        /// Replaced by assigning a whole new list rather than being edited. The
                        /// volatile field lets readers on other threads see the newest list once it
                        /// is assigned.
                        /// </summary>
                        public volatile List<OekobaudatMaterial> Materials;
                        /// <summary>
                        /// Set after a disk load, a download or an older-copy fallback has put a
                        /// list into Materials. Readers check it without taking the lock.
                        /// </summary>
                        public volatile bool Ready;
                        /// <summary>
                        /// File name of the earlier month in use after a failed download. Set in
                        /// TryLoadOlderCopyAsync and cleared in DownloadAndCacheDatabaseAsync once
                        /// a download has been published.
                        /// </summary>
                        public volatile string OlderCopyFile;
                        /// <summary>
                        /// UTC ticks of the last failed download, or 0 for none. It is a long, so
                        /// it is read and written through Interlocked rather than being marked
                        /// volatile.
                        /// </summary>
                        public long LastFailureTicks;
                        /// <summary>
                        /// 0 or 1. StartBackgroundRetry flips it to 1 with CompareExchange, and the
                        /// loop's outer finally resets it to 0.
                        /// </summary>
                        public int RetryRunning;
                }

                /// <summary>
                /// Keyed by the full path, ignoring case. Instances given the same folder as a
                /// relative path, an absolute path or in different case therefore share one
                /// SharedCache. Entries are only ever added here.
                /// </summary>
                private static readonly ConcurrentDictionary<string, SharedCache> SharedByFile =
                        new ConcurrentDictionary<string, SharedCache>(StringComparer.OrdinalIgnoreCase);

                /// <summary>
                /// Internal and static, so a change applies to every instance in the process. It
                /// bounds how long EnsureInitializedAsync waits for the lock before giving up with
                /// MaterialDatabaseUnavailableException.
                /// </summary>
                internal static TimeSpan InitWaitLimit = TimeSpan.FromSeconds(200);
                /// <summary>
                /// Used twice: as the delay before each background retry, and as the window after a
                /// failure during which EnsureInitializedAsync throws at once instead of trying
                /// again.
                /// </summary>
                internal static TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

                /// <summary>
                /// These three members forward to the shared state. A value set through one
                /// instance is therefore seen by every instance for the same file.
                /// </summary>
                private SemaphoreSlim _initLock => _shared.Lock;
                private List<OekobaudatMaterial> _materials { get => _shared.Materials; set => _shared.Materials = value; }
                private bool _isInitialized { get => _shared.Ready; set => _shared.Ready = value; }

                /// <summary>True once a usable database is in memory (from cache or download).</summary>
                public bool IsReady => _shared.Ready;

                /// <summary>File name of an older cached month used because the latest download failed, else null.</summary>
                public string OlderCopyFile => _shared.OlderCopyFile;

                /// <summary>
                /// Constructor
                /// </summary>
                /// <param name="cacheDirectory">Cache directory (default: %LocalAppData%\BrasaVan\Cache; use a
                /// shared drive for a multi-user team).</param>
                public OekobaudatCacheService(CalculationLogger logger, string cacheDirectory = null) : this(logger, cacheDirectory, null) { }

                // Test seam: lets a test route HTTP through an in-memory handler
                // without changing the public constructor. The default keeps the shared client and its pooling.
                internal OekobaudatCacheService(CalculationLogger logger, string cacheDirectory, HttpMessageHandler handler)
                {
                        // A logger is required, because every step below reports through it.
                        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
                        // With a handler, disposeHandler false leaves the handler undisposed when
                        // this client is disposed, so the caller keeps ownership of it.
                        _httpClient = handler != null ? new HttpClient(handler, false) : SharedHttpClient;

                        // Set up cache directory
                        _cacheDirectory = !string.IsNullOrWhiteSpace(cacheDirectory)
                                ? cacheDirectory
                                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CacheFolderName, "Cache");

                        // Creates the folder if it is missing. If the path cannot be created, the
                        // exception leaves the constructor and no instance is made.
                        Directory.CreateDirectory(_cacheDirectory);

                        // Calculate cache date (first day of current month - for filename only)
                        var now = DateTime.Now;
                        // Local time decides the month, so the file name switches at the local
                        // month boundary. Day and time are dropped: only year and month reach the
                        // file name.
                        _cacheDate = new DateTime(now.Year, now.Month, 1);
                        _currentCacheFile = Path.Combine(_cacheDirectory, $"{CacheFilePrefix}{_cacheDate:yyyy-MM}.json");
                        // GetOrAdd may run the factory more than once under a race, but only one
                        // SharedCache is stored and returned to all callers. That makes the shared
                        // lock the same object for every instance of this file.
                        _shared = SharedByFile.GetOrAdd(Path.GetFullPath(_currentCacheFile), delegate(string _) { return new SharedCache(); });
                        // Every construction reaches this line, and all default instances share
                        // the same client, so without the check the header would be added once per
                        // instance.
                        if (!_httpClient.DefaultRequestHeaders.Contains("Accept"))
                                _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                }
                
                /// <summary>
                /// Initialize cache - Load from disk or download if needed
                /// </summary>
                public async Task EnsureInitializedAsync()
                {
                        // Fast path without the lock once any instance has made the database
                        // ready.
                        if (_isInitialized) return;

                        // All instances for the same cache file share this lock. The wait is bounded, so a request
                        // that finds the database still loading gets a retryable error instead of hanging.
                        if (!await _initLock.WaitAsync(InitWaitLimit))
                                throw new MaterialDatabaseUnavailableException(
                                        "The Ökobaudat database is still loading. Try again in a few minutes.");

                        // Everything from here runs while holding the shared lock. The finally
                        // below releases it on every exit, including the early return and thrown
                        // exceptions.
                        try
                        {
                                // Second check under the lock. Another caller, or the background
                                // retry, may have finished loading while this call was waiting.
                                if (_isInitialized) return;

                                // Marks the start of initialization in the calculation log before
                                // any disk or network work begins.
                                _logger.LogStep("Ökobaudat Cache Initialization");

                                // Try to load from disk first
                                bool loadedFromDisk = false;
                                // Only the current month's file is tried here. Earlier months are
                                // considered only after a download has failed.
                                if (File.Exists(_currentCacheFile))
                                {
                                        // Logs just the file name rather than the full path of the
                                        // month file being loaded.
                                        _logger.LogInfo($"Loading cache from disk: {Path.GetFileName(_currentCacheFile)}");
                                        try
                                        {
                                                // LoadCacheFromDiskAsync logs and rethrows on an
                                                // unreadable, empty or corrupt file. The catch below
                                                // swallows that, so the download path takes over.
                                                await LoadCacheFromDiskAsync(_currentCacheFile);
                                                loadedFromDisk = true;
                                        }
                                        catch (Exception)
                                        {
                                                // An unreadable current file is handled like a missing one below.
                                        }
                                }
                                // Reached when no current file exists or it could not be loaded.
                                if (!loadedFromDisk)
                                {
                                        // Retry no sooner than RetryInterval after the last failure.
                                        long lastFailure = System.Threading.Interlocked.Read(ref _shared.LastFailureTicks);
                                        // Throttle. For example, with the default two-minute
                                        // interval and a failure 30 seconds ago, the call throws
                                        // at once without touching the network. After two minutes,
                                        // the caller runs a download itself. Only failures that
                                        // left no older copy, or a failed background retry, set
                                        // this timestamp.
                                        if (lastFailure != 0 && DateTime.UtcNow.Ticks - lastFailure < RetryInterval.Ticks)
                                                throw new MaterialDatabaseUnavailableException(
                                                        "The Ökobaudat database could not be downloaded and no earlier copy is stored. " +
                                                        "It is retried in the background.");

                                        // Logs, before the long download starts, that no usable
                                        // cache was found and a full download is beginning.
                                        _logger.LogInfo("No valid cache found - downloading full database (this may take 2-3 minutes)...");
                                        try
                                        {
                                                // On success this has already saved the file,
                                                // published the list and cleared OlderCopyFile.
                                                await DownloadAndCacheDatabaseAsync();
                                        }
                                        catch (Exception download)
                                        {
                                                // A station without internet must still work: prefer the
                                                // newest month that downloaded successfully before.
                                                if (!await TryLoadOlderCopyAsync())
                                                {
                                                        // The failure is recorded only when no older copy
                                                        // could stand in. That arms the throttle above for
                                                        // later callers.
                                                        System.Threading.Interlocked.Exchange(ref _shared.LastFailureTicks, DateTime.UtcNow.Ticks);
                                                        // The background loop starts even though this call
                                                        // throws, so a later request may find the database
                                                        // ready without downloading anything itself.
                                                        StartBackgroundRetry();
                                                        throw new MaterialDatabaseUnavailableException(
                                                                "The Ökobaudat database could not be downloaded and no earlier copy is stored. " +
                                                                "It is retried in the background.", download);
                                                }

                                                // An older month is in memory. Initialization still
                                                // completes, and the loop keeps trying to fetch the
                                                // current month.
                                                StartBackgroundRetry();
                                        }
                                }

                                // Reached after a disk load, a successful download or an
                                // older-copy fallback. Each of these has assigned a non-empty
                                // list, so Ready never marks an empty database.
                                _isInitialized = true;
                                // Reports how many materials the shared list holds, whichever of
                                // the three paths filled it.
                                _logger.LogInfo($"✓ Cache ready: {_materials.Count} materials in memory");
                                _logger.LogInfo("");
                        }
                        finally
                        {
                                // Releases the shared lock taken above so that other instances and
                                // the background retry can proceed.
                                _initLock.Release();
                        }
                }


                // Newest earlier monthly copy that still parses; the current month's download failed.
                private async Task<bool> TryLoadOlderCopyAsync()
                {
                        // Candidate older files, newest first. Listing errors end the fallback
                        // rather than escaping.
                        string[] candidates;
                        try
                        {
                                // The current month's file has already failed to load or is
                                // absent, so it is excluded from the candidates.
                                string current = Path.GetFullPath(_currentCacheFile);
                                // File names end in yyyy-MM, so a descending name sort is newest
                                // month first. For example, a file ending in the later month sorts
                                // ahead of one ending in the earlier month.
                                candidates = Directory.GetFiles(_cacheDirectory, "OekobaudatCache_v7_*.json")
                                        .Where(f => !string.Equals(Path.GetFullPath(f), current, StringComparison.OrdinalIgnoreCase))
                                        .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                                        .ToArray();
                        }
                        catch (Exception listFailure)
                        {
                                // A listing failure is only a warning here. The caller then treats
                                // the fallback as unavailable and raises its own error.
                                _logger.LogWarning("Could not list earlier cache files: " + listFailure.Message);
                                return false;
                        }

                        // Tries each candidate in turn, stopping at the first that loads.
                        foreach (string file in candidates)
                        {
                                try
                                {
                                        // LoadCacheFromDiskAsync assigns _materials only after its
                                        // non-empty check passes. A corrupt candidate therefore
                                        // leaves the list as it was before.
                                        await LoadCacheFromDiskAsync(file);
                                        // Only the file name is kept, and it is exposed through
                                        // the OlderCopyFile property so callers can tell an older
                                        // month is being used.
                                        _shared.OlderCopyFile = Path.GetFileName(file);
                                        _logger.LogWarning(string.Format(
                                                "Ökobaudat download failed: using the older copy {0} ({1} materials) until a download succeeds",
                                                Path.GetFileName(file), _materials.Count));
                                        // Reports success to EnsureInitializedAsync, which then
                                        // marks the database ready and starts the background
                                        // retry.
                                        return true;
                                }
                                catch (Exception)
                                {
                                        // Corrupt older copy: try the next one.
                                }
                        }
                        // No earlier file exists, or every one failed to load.
                        return false;
                }

                // One retry loop per cache file, whatever host invokes it.
                private void StartBackgroundRetry()
                {
                        // Only the caller that flips the flag from 0 to 1 starts a loop. Every
                        // other call returns while that loop is alive, whichever instance calls.
                        if (System.Threading.Interlocked.CompareExchange(ref _shared.RetryRunning, 1, 0) != 0) return;

                        // The task is not awaited. Retry failures are caught inside the loop, so
                        // only success, or the outer finally, ends it.
                        Task.Run(async () =>
                        {
                                try
                                {
                                        while (true)
                                        {
                                                // The delay comes first, so no retry follows a
                                                // failure immediately.
                                                await Task.Delay(RetryInterval);
                                                // This wait has no time limit, unlike the one in
                                                // EnsureInitializedAsync. A retry therefore never
                                                // downloads at the same time as an initializing
                                                // caller.
                                                await _initLock.WaitAsync();
                                                try
                                                {
                                                        // A success replaces whatever list is in memory,
                                                        // including an older month's, and clears
                                                        // OlderCopyFile.
                                                        await DownloadAndCacheDatabaseAsync();
                                                        // Clears the throttle so callers are no longer
                                                        // turned away.
                                                        System.Threading.Interlocked.Exchange(ref _shared.LastFailureTicks, 0);
                                                        // Ready is set here too, because the first attempt
                                                        // may have thrown with nothing loaded.
                                                        _isInitialized = true;
                                                        _logger.LogInfo($"✓ Ökobaudat download succeeded on retry: {_materials.Count} materials");
                                                        // Leaves the loop. The outer finally then resets
                                                        // RetryRunning.
                                                        return;
                                                }
                                                catch (Exception retryFailure)
                                                {
                                                        // A retry failure pushes the throttle window
                                                        // forward, so callers keep getting the quick error
                                                        // while no data is loaded.
                                                        System.Threading.Interlocked.Exchange(ref _shared.LastFailureTicks, DateTime.UtcNow.Ticks);
                                                        // Logs only the exception message of each failed
                                                        // retry, then the loop goes round to wait again.
                                                        _logger.LogWarning("Ökobaudat download retry failed: " + retryFailure.Message);
                                                }
                                                finally
                                                {
                                                        // Released after every attempt, so initializing
                                                        // callers can get in between retries.
                                                        _initLock.Release();
                                                }
                                        }
                                }
                                finally
                                {
                                        // Resetting the flag lets a later failure start a new
                                        // loop.
                                        System.Threading.Interlocked.Exchange(ref _shared.RetryRunning, 0);
                                }
                        });
                }

                /// <summary>
                /// Search materials in cache
                /// </summary>
                public List<OekobaudatMaterial> Search(string name = null, string category = null, int maxResults = 10)
                {
                        // Search does not wait for loading. A caller must await
                        // EnsureInitializedAsync first, or this throws.
                        if (!_isInitialized)
                                throw new InvalidOperationException("Cache not initialized. Call EnsureInitializedAsync() first.");
                        
                        // With no name and no category, the first maxResults materials come back
                        // in stored order, unranked.
                        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(category))
                        {
                                // Return first N materials if no filters
                                return _materials.Take(maxResults).ToList();
                        }
                        
                        // Search in memory
                        IEnumerable<OekobaudatMaterial> results = _materials;
                        
                        // Filter by name (search in both English and German)
                        if (!string.IsNullOrEmpty(name))
                        {
                                // The term is lowered once, and the candidate fields are lowered
                                // too, so the match ignores case.
                                string searchTerm = name.ToLower();
                                
                                // A name term matches the English name, the German name or the
                                // category, so a search in either language finds the same
                                // material.
                                results = results.Where(m => 
                                        m.EnglishName.ToLower().Contains(searchTerm.ToLower()) ||
                                        m.GermanName.ToLower().Contains(searchTerm.ToLower()) ||
                                        m.Category.ToLower().Contains(searchTerm.ToLower()));
                        }
                        
                        // Filter by category
                        if (!string.IsNullOrEmpty(category))
                        {
                                // The category is tested both as a substring of Category and,
                                // where it is one of the mapped names, as a classification prefix.
                                string categoryLower = category.ToLower();
                                // For example, "Steel" maps to "2.1", so a material classified
                                // "2.1.03" matches even if its mapped Category is something else.
                                // An unmapped category gives "", which switches the prefix test
                                // off.
                                string categoryPrefix = GetCategoryPrefix(category);
                                
                                // Each filter narrows the sequence already filtered by name, so
                                // name and category must both match when both are given.
                                results = results.Where(m => 
                                        m.Category.ToLower().Contains(categoryLower.ToLower()) ||
                                        (categoryPrefix.Length > 0 &&
                                         m.ClassificationId.StartsWith(categoryPrefix, StringComparison.OrdinalIgnoreCase)));
                        }
                        
                        // Sort by relevance (exact matches first)
                        if (!string.IsNullOrEmpty(name))
                        {
                                // Lowercase again, because CalculateRelevanceScore compares
                                // against lowercased fields.
                                string searchTerm = name.ToLower();
                                // Ranking happens only when a name is given. LINQ's ordering is
                                // stable, so materials with equal scores keep their stored order.
                                results = results.OrderByDescending(m => 
                                        CalculateRelevanceScore(m, searchTerm));
                        }
                        
                        // The query runs here. maxResults caps the list after filtering and
                        // ranking.
                        return results.Take(maxResults).ToList();
                }
                
                /// <summary>
                /// Force refresh cache (download updated database)
                /// </summary>
                public async Task ForceRefreshAsync()
                {
                        // Downloads unconditionally, whether or not data is already loaded or a
                        // cache file exists.
                        _logger.LogInfo("Force refresh requested - downloading fresh database...");
                        // If this throws, the exception reaches the caller and the list in memory
                        // is left as it was, because the download publishes only after saving.
                        await DownloadAndCacheDatabaseAsync();
                        // Marks the shared state ready after a successful refresh, so Search works
                        // even if this instance was never initialized.
                        _isInitialized = true;
                }
                
                /// <summary>
                /// Download full database and cache locally
                /// </summary>
                private async Task DownloadAndCacheDatabaseAsync()
                {
                        // Stays empty until every detail request has finished.
                        var materials = new List<OekobaudatMaterial>();
                        
                        try
                        {
                                // Step 1: Get list of processes
                                string listUrl = $"{BaseUrl}/processes?format=json&pageSize=10000";
                                
                                // The whole process list comes from one request asking for up to
                                // 10000 entries per page.
                                _logger.LogInfo("Fetching material list from Ökobaudat...");
                                // Non-success status codes become exceptions here. The caller's
                                // catch then logs and rethrows.
                                var response = await _httpClient.GetAsync(listUrl);
                                if (!response.IsSuccessStatusCode)
                                        throw new Exception($"API returned {response.StatusCode}");
                                
                                // Reads the whole list response as one string before parsing it.
                                string json = await response.Content.ReadAsStringAsync();
                                // The list must be an object with a non-empty "data" array.
                                // Anything else throws, so nothing is saved.
                                var data = JObject.Parse(json);
                                
                                // A missing "data" key or a non-array value gives null here, which
                                // is treated the same as an empty list.
                                var dataSets = data["data"] as JArray;
                                if (dataSets == null || dataSets.Count == 0)
                                        throw new Exception("No materials found in API response");
                                
                                // Logs the number of list entries, which may be higher than the
                                // number of requests actually queued below.
                                _logger.LogInfo($"Found {dataSets.Count} materials to process");
                                
                                // Step 2: Download details for all materials with concurrency control
                                var semaphore = new SemaphoreSlim(MaxConcurrentDownloads);
                                // One task per process that has a uuid. Each task returns a
                                // material, or null if it is excluded.
                                var tasks = new List<Task<OekobaudatMaterial>>();
                                // Counts only the queued processes, for the progress log every 100
                                // entries.
                                int count = 0;
                                
                                // Walks every list entry, reading the fields that each detail
                                // request needs.
                                foreach (var item in dataSets)
                                {
                                        // A missing field becomes null, "Unknown" or "". An entry
                                        // without a uuid is skipped below.
                                        string uuid = item["uuid"]?.ToString();
                                        // This list-level name is passed on as the German name.
                                        // BuildMaterial prefers an English name from the detail
                                        // dataset when there is one.
                                        string name = item["name"]?.ToString() ?? "Unknown";
                                        // Classification id and label from the list entry. They
                                        // drive unit guessing, density estimates and the Category
                                        // mapping.
                                        string classificId = item["classificId"]?.ToString() ?? "";
                                        // The classification label, or "" when the entry has none.
                                        string classific = item["classific"]?.ToString() ?? "";
                                        
                                        // Extract EPD stage from metadata
                                        string epdStage = ExtractEpdStage(item["compliance"] as JArray);
                                        
                                        // Entries without a uuid are skipped silently, so the
                                        // number queued can be lower than dataSets.Count.
                                        if (!string.IsNullOrEmpty(uuid))
                                        {
                                                // Each task starts at once and then waits on the
                                                // shared semaphore, so no more than
                                                // MaxConcurrentDownloads run their requests
                                                // together.
                                                tasks.Add(DownloadMaterialDetailsAsync(uuid, name, classificId, classific, epdStage, semaphore));
                                                count++;
                                                
                                                // Logs progress on every hundredth queued entry.
                                                if (count % 100 == 0)
                                                {
                                                        // Shows how many entries are queued out of the total
                                                        // listed.
                                                        _logger.LogInfo($"Progress: {count}/{dataSets.Count} materials queued");
                                                }
                                        }
                                }
                                
                                // Logs how many detail requests are actually queued before waiting
                                // for them all.
                                _logger.LogInfo($"Downloading {tasks.Count} material details (this will take 2-3 minutes)...");
                                
                                // Detail failures come back as null rather than exceptions, so one
                                // bad dataset does not fail the whole download.
                                var results = await Task.WhenAll(tasks);
                                
                                // Filter out null results (failed materials)
                                materials = results.Where(m => m != null).ToList();

                                // No usable material must not be cached: a cached empty month would stand
                                // in for a real download for the rest of the month.
                                if (materials.Count == 0)
                                        throw new Exception("No usable material was downloaded");

                                // Logs the count after excluded and failed datasets were removed.
                                _logger.LogInfo($"✓ Successfully downloaded {materials.Count} materials");
                                
                                // Step 3: Save to disk
                                await SaveCacheToDiskAsync(materials);
                                // The file is written before publishing. A save that throws leaves
                                // both the in-memory list and OlderCopyFile unchanged.
                                _materials = materials;
                                // A fresh download replaces any older month that was standing in.
                                _shared.OlderCopyFile = null;
                                
                                // Step 4: Cleanup old cache files
                                CleanupOldCacheFiles();
                        }
                        catch (Exception ex)
                        {
                                // Logs, then rethrows so each caller decides whether to fall back
                                // or retry.
                                _logger.LogError("Database download failed: " + ex.Message);
                                // The original exception propagates unchanged to the caller.
                                throw;
                        }
                }
                
                /// <summary>
                /// Download details for a single material (EPD)
                /// </summary>
                private async Task<OekobaudatMaterial> DownloadMaterialDetailsAsync(
                        string uuid, 
                        string germanName,
                        string classificId,
                        string classific,
                        string epdStage,
                        SemaphoreSlim semaphore)
                {
                        // The permit limits concurrency across all detail tasks of one download.
                        // It is released in the finally below.
                        await semaphore.WaitAsync();
                        try
                        {
                                // The detail of one process, in the same format as the list
                                // request.
                                string url = $"{BaseUrl}/processes/{uuid}?format=json";
                                // No timeout other than the client's own applies here.
                                var response = await _httpClient.GetAsync(url);

                                // A dataset the server refuses is excluded, not retried.
                                if (!response.IsSuccessStatusCode)
                                        return null;

                                // Reads the detail response body as one string before parsing it.
                                string json = await response.Content.ReadAsStringAsync();
                                // A body that does not parse throws, and the catch below turns
                                // that into an exclusion.
                                var detail = JObject.Parse(json);

                                // Only datasets with a reported A1-A3 GWP-total are usable.
                                if (ExtractGwpA1A3(detail) == 0)
                                        return null;

                                // Fetch the reference flow too: its flow properties carry the declared unit
                                // and the density, and neither ships with the process dataset.
                                JObject flow = null;
                                // Id of the flow behind the process's quantitative reference. It
                                // is null when the dataset has no exchanges.
                                string flowId = ReferenceFlowId(detail);
                                // Without a flow id, no flow request is made and flow stays null.
                                if (!string.IsNullOrEmpty(flowId))
                                {
                                        try
                                        {
                                                // The flow request runs under the same permit as its
                                                // detail request.
                                                var flowResponse = await _httpClient.GetAsync($"{BaseUrl}/flows/{flowId}?format=json");
                                                if (flowResponse.IsSuccessStatusCode)
                                                        flow = JObject.Parse(await flowResponse.Content.ReadAsStringAsync());
                                        }
                                        catch { /* flow stays null: the unit is then read from the description or classification */ }
                                }

                                // BuildMaterial performs every remaining check and conversion, and
                                // returns null to exclude the dataset.
                                return BuildMaterial(detail, uuid, germanName, classificId, classific, epdStage, flow);
                        }
                        catch (Exception)
                        {
                                // Any network or parse failure excludes just this material.
                                return null;
                        }
                        finally
                        {
                                // Released on every path, including the early returns, so the
                                // other tasks can proceed.
                                semaphore.Release();
                        }
                }

                /// <summary>
                /// Returns null for every dataset it cannot turn into a usable figure, and its
                /// catch turns unexpected errors into null as well. It is internal, so it can be
                /// called with a parsed detail and flow directly.
                /// </summary>
                internal OekobaudatMaterial BuildMaterial(
                        JObject detail,
                        string uuid,
                        string germanName,
                        string classificId,
                        string classific,
                        string epdStage,
                        JObject flow = null)
                {
                        try
                        {
                                // The zero check is repeated here because this method can be
                                // called directly, not only after the download path checked it.
                                double gwpA1A3 = ExtractGwpA1A3(detail);
                                // A reported zero and a missing value both read as 0, so both
                                // exclude the dataset.
                                if (gwpA1A3 == 0) return null;

                                // The detail's English base name wins. Otherwise the list-level
                                // German name is used and, being equal to it, goes through the
                                // dictionary translation below.
                                string englishName = ExtractEnglishName(detail) ?? germanName;

                                // Dictionary-based translation
                                if (englishName == germanName)
                                        englishName = TranslateToEnglish(germanName);

                                // These five values are set by exactly one of the two branches
                                // below.
                                string unit;
                                double perUnitFactor;
                                double? density;
                                double confidence;
                                string conversionNote;

                                // Non-null only when the flow's reference property carries a
                                // recognized unit.
                                var declaredUnit = ReadDeclaredUnit(detail, flow);

                                // A reference flow that exists but has no recognised unit is excluded rather
                                // than guessed.
                                if (declaredUnit == null && FlowReferenceIsUnusable(flow))
                                        return null;
                                // First branch: the unit comes from the EPD's flow data. The else
                                // branch guesses it from the text or the classification.
                                if (declaredUnit != null)
                                {
                                        // The EPD itself says what the declared unit is.
                                        unit = declaredUnit.Value.Unit;
                                        // For example, a reference amount of 1000 kg gives a
                                        // factor of 0.001, so 250 kgCO2e for the reference becomes
                                        // 0.25 per kg.
                                        perUnitFactor = 1.0 / declaredUnit.Value.ReferenceAmount;
                                        // Density comes first from the flow, then from a figure in
                                        // the English name, then from the classification table. It
                                        // may still end up null.
                                        density = declaredUnit.Value.Density ?? DensityStatedInName(englishName)
                                                ?? EstimateDensityFromCategory(classificId, classific);
                                        // The highest confidence in this method, because the unit
                                        // is stated by the dataset itself.
                                        confidence = 0.95;
                                        // For example, a reference amount of 1 with a volume unit
                                        // gives a note naming 1 and the label
                                        // CarbonUnits.QuantityLabel returns for that unit.
                                        conversionNote = $"Declared unit from the EPD: {declaredUnit.Value.ReferenceAmount:G6} {CarbonUnits.QuantityLabel(unit)}";
                                }
                                else
                                {
                                        // Item1 is the unit and Item4 the density found in the
                                        // description text.
                                        var functionalUnit = ParseFunctionalUnitFromDescription(detail);
                                        // Both no match and "unknown" end up as "unknown" here.
                                        string detectedUnit = functionalUnit.Item1 ?? "unknown";
                                        // A density the description states in kg/m³, if it states
                                        // one.
                                        double? detectedDensity = functionalUnit.Item4;

                                        // Consulted only when the description named no unit.
                                        string classificationGuess = PredictFunctionalUnitFromClassification(classificId, classific);
                                        // A unit found in the description overrides the
                                        // classification guess.
                                        string unitToUse = detectedUnit != "unknown" ? detectedUnit : classificationGuess;

                                        // Maps the detected unit onto a carbon unit and a scale
                                        // factor. Any other value, including "unknown", excludes
                                        // the dataset.
                                        switch (unitToUse)
                                        {
                                                // A per-m³ result is kept as it is.
                                                case "m³":
                                                        // Carbon unit for a volume-based declared unit.
                                                        unit = "kgCO2e/m3";
                                                        // No scaling, because the text already spoke of one
                                                        // unit.
                                                        perUnitFactor = 1.0;
                                                        break;
                                                // A per-m² result is kept as it is.
                                                case "m²":
                                                        // Carbon unit for an area-based declared unit.
                                                        unit = "kgCO2e/m2";
                                                        // No scaling for area either.
                                                        perUnitFactor = 1.0;
                                                        break;
                                                // A per-kg result is kept as it is.
                                                case "kg":
                                                        // Carbon unit for a mass-based declared unit.
                                                        unit = "kgCO2e/kg";
                                                        // No scaling for kilograms.
                                                        perUnitFactor = 1.0;
                                                        break;
                                                // A tonne result is stored per kg. For example, 300
                                                // kgCO2e per tonne becomes 0.3 per kg.
                                                case "tonne":
                                                        // Stored per kilogram, like the kg case.
                                                        unit = "kgCO2e/kg";
                                                        // One thousandth turns a per-tonne figure into a
                                                        // per-kg one.
                                                        perUnitFactor = 1.0 / 1000.0;
                                                        // Ends the tonne case with the factor set to one
                                                        // thousandth.
                                                        break;
                                                // Covers "unknown" and any other text the parsers
                                                // produce.
                                                default:
                                                        // No unit could be determined, so the dataset is
                                                        // excluded.
                                                        return null;
                                        }

                                        // The same density fallbacks as the first branch, starting
                                        // from the description's figure instead of the flow's.
                                        density = detectedDensity ?? DensityStatedInName(englishName)
                                                ?? EstimateDensityFromCategory(classificId, classific);
                                        // A unit read from the text scores 0.85, one assumed from
                                        // the classification 0.75.
                                        confidence = detectedUnit != "unknown" ? 0.85 : 0.75;
                                        // The note records which source gave the unit.
                                        conversionNote = detectedUnit != "unknown"
                                                ? "Declared unit read from the EPD description"
                                                : "Declared unit assumed from the classification";
                                }

                                // Read the GWP components from the same A1-A3 results as the total.
                                var components = ExtractGwpComponents(detail);
                                // Each component is NaN when the dataset reports none.
                                double gwpFromComponents = components.Fossil;
                                // Biogenic A1-A3 value, or NaN when absent.
                                double gwpBiogenic = components.Biogenic;
                                // LULUC A1-A3 value, or NaN when absent.
                                double gwpLuluc = components.Luluc;

                                // The split is kept only when it adds up to the GWP-total (tolerance 2 % +
                                // rounding); otherwise the total is used whole as fossil.
                                var split = ResolveGwpSplit(gwpA1A3, gwpFromComponents, gwpBiogenic, gwpLuluc);
                                // True only when a fossil figure exists and the three parts add up
                                // to the total.
                                bool usedSplit = split.UsedSplit;
                                // The warning appears only when a split was offered but rejected.
                                // With no fossil component, the total goes to fossil without a
                                // warning.
                                if (!usedSplit && !double.IsNaN(gwpFromComponents))
                                    _logger.LogWarning(string.Format(
                                        "[Ökobaudat] GWP split for {0} does not add up to its GWP-total ({1}); using the total as fossil",
                                        uuid, gwpA1A3));

                                // For example, a total of 420 with a per-kg unit and factor 1
                                // exceeds 50, so it is kept only if the dataset states per tonne.
                                // It then becomes 0.42. In the tonne branch, the factor 0.001
                                // already brings 420 down to 0.42, so this check is not triggered.
                                if (unit == "kgCO2e/kg" && (split.Fossil + split.Luluc) * perUnitFactor > MaxPlausiblePerKg)
                                {
                                        // Above MaxPlausiblePerKg a per-kg figure is implausible: it is kept only when
                                        // the dataset says its results are per tonne, and is then divided by 1000.
                                        if (!StatesPerTonne(detail, germanName, englishName)) return null;
                                        // The factor is divided on top of whatever scaling the
                                        // branch above already applied.
                                        perUnitFactor /= 1000.0;
                                        // Appends the reason to whichever note the branch above
                                        // wrote.
                                        conversionNote += "; the EPD's results are per tonne (its stated unit said kg), divided by 1000";
                                        // Confidence drops to at most 0.85 when the per-tonne
                                        // reading was needed.
                                        confidence = Math.Min(confidence, 0.85);
                                }

                                // All three components are scaled by the same factor, so their
                                // relative shares are kept.
                                double gwpFossil = split.Fossil * perUnitFactor;
                                // The biogenic share is scaled and stored, but it is not added
                                // into EmbodiedCarbon.
                                double gwpBiogenicOut = split.Biogenic * perUnitFactor;
                                // The LULUC share, scaled like the fossil one.
                                double gwpLulucOut = split.Luluc * perUnitFactor;

                                // For example, fossil 0, LULUC 0 and biogenic −1.5 give a sum of
                                // 0, which is excluded. A negative sum is excluded in the same
                                // way.
                                if (gwpFossil + gwpLulucOut <= 0)
                                        return null; // A biogenic-only storage credit is not an embodied carbon figure

                                // EmbodiedCarbon is fossil plus LULUC per unit, and biogenic is
                                // stored separately. Density falls back to 0 when no source gave
                                // one.
                                return new OekobaudatMaterial
                                {
                                        UUID = uuid,
                                        GermanName = germanName,
                                        EnglishName = englishName,
                                        ClassificationId = classificId,
                                        Classification = classific,
                                        Category = MapCategory(classific),
                                        EmbodiedCarbon = gwpFossil + gwpLulucOut, // GWP fossil + LULUC
                                        CarbonUnit = unit,
                                        Density = density ?? 0,
                                        FunctionalUnit = CarbonUnits.QuantityLabel(unit),
                                        Confidence = confidence,
                                        ConversionNote = conversionNote,
                                        EpdStage = epdStage, // EN 15804
                                        GwpFossil = gwpFossil,
                                        GwpBiogenic = gwpBiogenicOut,
                                        GwpLuluc = gwpLulucOut,
                                        Description = ExtractProductDescription(detail),
                                        Applicability = ExtractApplicability(detail),
                                        Composition = ExtractComposition(detail),
                                        DatasetKind = ExtractDatasetKind(detail)
                                };
                        }
                        catch
                        {
                                // Any unexpected failure while building excludes the dataset
                                // rather than breaking the download.
                                return null;
                        }
                }

                // The dataset's own description, clipped to MaxContextText. English is preferred, German is
                // the fallback.
                internal static string ExtractProductDescription(JObject detail)
                {
                        // Every step in the path is null-conditional, so a dataset without a
                        // general comment yields null rather than an exception.
                        return ClipText(PickLanguage(detail?["processInformation"]?["dataSetInformation"]?["generalComment"]));
                }

                internal static string ExtractApplicability(JObject detail)
                {
                        // Read from the technology section's applicability text, in the same
                        // language order and with the same clipping.
                        return ClipText(PickLanguage(detail?["processInformation"]?["technology"]?["technologicalApplicability"]));
                }

                // Composition of the product: the listed components with their mass share, e.g.
                // 'Cement 60%, Sand 30-40%'. At most six components are listed.
                internal static string ExtractComposition(JObject detail)
                {
                        // Each entry in anies may carry a list of components. Entries without one
                        // are skipped.
                        JArray anies = detail?["processInformation"]?["dataSetInformation"]?["other"]?["anies"] as JArray;
                        // No "other" section means no composition, so null is returned.
                        if (anies == null) return null;

                        // Collects one "name share" text per component, up to six.
                        var parts = new List<string>();
                        foreach (JToken entry in anies)
                        {
                                // Only entries that have a component list are read.
                                JArray components = entry?["componentsAndMaterialsAndSubstances"] as JArray;
                                if (components == null) continue;
                                foreach (JToken row in components)
                                {
                                        // A null row is read as having no component, and its
                                        // nameless component is then skipped.
                                        JToken component = row == null ? null : row["component"];
                                        // The name is picked by the same English-then-German rule
                                        // as the descriptions.
                                        string name = PickLanguage(component == null ? null : component["name"]);
                                        // Components without a readable name are skipped and do
                                        // not count toward the six.
                                        if (string.IsNullOrWhiteSpace(name)) continue;

                                        // The mass share of this component, if the dataset gives
                                        // one.
                                        JToken weight = component["weightPerc"];
                                        // The share stays null when no weight figure is present,
                                        // and then only the name is listed.
                                        string share = null;
                                        if (weight != null)
                                        {
                                                // A lower and an upper bound together form a range.
                                                // A single "value" is used only when the pair is
                                                // incomplete.
                                                string low = weight["lowerValue"]?.ToString();
                                                string high = weight["upperValue"]?.ToString();
                                                string single = weight["value"]?.ToString();
                                                // For example, lower "30.000000" and upper
                                                // "40.000000" give "30-40%". Equal bounds give a
                                                // single figure such as "60%".
                                                if (!string.IsNullOrEmpty(low) && !string.IsNullOrEmpty(high))
                                                        share = low == high ? TrimNumber(low) + "%" : TrimNumber(low) + "-" + TrimNumber(high) + "%";
                                                else if (!string.IsNullOrEmpty(single))
                                                        share = TrimNumber(single) + "%";
                                        }
                                        // A component without any weight figure is listed by name
                                        // alone.
                                        parts.Add(share == null ? name.Trim() : name.Trim() + " " + share);
                                        // Stops at the sixth component, even in the middle of an
                                        // entry.
                                        if (parts.Count == 6) return string.Join(", ", parts);
                                }
                        }
                        // Returns null rather than an empty string when no component had a name.
                        return parts.Count == 0 ? null : string.Join(", ", parts);
                }

                internal static string ExtractDatasetKind(JObject detail)
                {
                        // The kind is stored as a name/value pair inside the modelling section's
                        // "other" list.
                        JArray anies = detail?["modellingAndValidation"]?["LCIMethodAndAllocation"]?["other"]?["anies"] as JArray;
                        // The first pair named exactly "subType" is taken. The name comparison is
                        // case-sensitive.
                        JToken subType = anies?.FirstOrDefault(a => (a?["name"]?.ToString()) == "subType");
                        // Null when the pair or its value is missing.
                        string value = subType?["value"]?.ToString();
                        // Blank values become null, and others are trimmed.
                        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }

                /// <summary>
                /// Accepts a plain string, or an array of language/value entries. Any other token
                /// shape gives null.
                /// </summary>
                private static string PickLanguage(JToken token)
                {
                        // A missing token gives null.
                        if (token == null) return null;
                        // A plain string is returned as it is, since it carries no language tag.
                        if (token.Type == JTokenType.String) return token.ToString();
                        // Objects and other non-array tokens fall through to null below.
                        JArray list = token as JArray;
                        // An empty array also yields null.
                        if (list == null || list.Count == 0) return null;
                        // English first, then German. Entries with blank values are passed over in
                        // both rounds.
                        foreach (string lang in new[] { "en", "de" })
                        {
                                // Finds the first entry in the current language whose value is not
                                // blank.
                                JToken hit = list.FirstOrDefault(e => (e?["lang"]?.ToString()) == lang && !string.IsNullOrWhiteSpace(e?["value"]?.ToString()));
                                // Returns the value of the first matching entry.
                                if (hit != null) return hit["value"].ToString();
                        }
                        // Without en or de, the first non-blank value in any language is used.
                        return list.Select(e => e?["value"]?.ToString()).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                }

                // Delegates to RecordContextText.Clip.
                private static string ClipText(string text) => RecordContextText.Clip(text, MaxContextText);

                /// <summary>
                /// Formats a percentage for the composition text. Text that does not parse is
                /// returned unchanged.
                /// </summary>
                private static string TrimNumber(string raw)
                {
                        // 99.900000 -> 99.9, 0.050000 -> 0.05, 26.000000 -> 26
                        double value;
                        // The "0.##" format keeps at most two decimals, so "33.333" becomes
                        // "33.33" and "26.000000" becomes "26".
                        return double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value)
                                ? value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : raw;
                }

                // Whether the dataset states its amounts for one tonne, whatever unit its result
                // quotes. Read from the given names and the dataset's own name and general comment.
                internal static bool StatesPerTonne(JObject detail, params string[] names)
                {
                        // The dataset's own text to search sits under dataSetInformation.
                        JToken info = detail?["processInformation"]?["dataSetInformation"];
                        // Starts from the given names, with null and empty names dropped.
                        System.Collections.Generic.List<string> texts = new System.Collections.Generic.List<string>(
                                (names ?? new string[0]).Where(n => !string.IsNullOrEmpty(n)));
                        // Adds the general comment and the name of the dataset.
                        foreach (string field in new[] { "generalComment", "name" })
                        {
                                // Missing fields are simply skipped.
                                JToken node = info?[field];
                                // "..value" descends recursively, so every language variant and
                                // every nested name part is searched.
                                texts.AddRange(node?.SelectTokens("..value")?.Select(v => v.ToString()) ?? Enumerable.Empty<string>());
                        }
                        // For example, "per 1 t" matches, "1 tkm" does not because of the km
                        // look-ahead, and "1.000 kg" matches.
                        return texts.Any(t => PerTonneRx.IsMatch(t));
                }

                // True when the process's reference flow exists but its reference flow property carries no unit
                // this service recognises (mass, volume, area, length).
                internal static bool FlowReferenceIsUnusable(JObject flow)
                {
                        // The reference flow's list of flow properties.
                        System.Collections.Generic.List<Newtonsoft.Json.Linq.JToken> properties =
                                (flow?["flowProperties"]?["flowProperty"] as JArray)?.ToList();
                        // No flow, or no properties, returns false, so BuildMaterial still tries
                        // the description and classification.
                        if (properties == null || properties.Count == 0) return false; // flow missing/unloaded: nothing to judge

                        // A missing reference index means the property with internal id 0.
                        int refIdx = flow["flowInformation"]?["quantitativeReference"]?["referenceToReferenceFlowProperty"]?.Value<int?>() ?? 0;
                        // Finds the property whose internal id equals the reference index.
                        Newtonsoft.Json.Linq.JToken matched = properties.FirstOrDefault(p => p?["dataSetInternalID"]?.Value<int?>() == refIdx);
                        // True only when the referenced property exists and carries no recognized
                        // unit. An index that matches nothing returns false.
                        return matched != null && UnitOfFlowProperty(matched) == null;
                }

                // The reference flow behind the dataset's quantitative reference.
                internal static string ReferenceFlowId(JObject detail)
                {
                        // Null when the detail has no exchanges or the reference exchange names no
                        // flow.
                        return ReferenceExchange(detail)?["referenceToFlowDataSet"]?["refObjectId"]?.ToString();
                }

                private static JToken ReferenceExchange(JObject detail)
                {
                        // The process's exchanges, among which the reference flow is found.
                        JArray exchanges = detail?["exchanges"]?["exchange"] as JArray;
                        // Without exchanges there is no reference exchange.
                        if (exchanges == null || exchanges.Count == 0) return null;

                        // Only the first id in referenceToReferenceFlow counts. A missing one
                        // means id 0.
                        int refId = (detail["processInformation"]?["quantitativeReference"]?["referenceToReferenceFlow"] as JArray)
                                ?.FirstOrDefault()?.Value<int?>() ?? 0;
                        // When no exchange has that id, the first exchange stands in.
                        return exchanges.FirstOrDefault(e => e?["dataSetInternalID"]?.Value<int?>() == refId) ?? exchanges[0];
                }

                // The dataset's own declared unit: the unit of its reference flow property, the amount of the
                // reference exchange scaled by that property's mean value, and a density where the flow states
                // both a mass and a volume property.
                internal static (string Unit, double ReferenceAmount, double? Density)? ReadDeclaredUnit(JObject detail, JObject flow)
                {
                        // The same properties list that FlowReferenceIsUnusable reads.
                        JArray properties = flow?["flowProperties"]?["flowProperty"] as JArray;
                        // No flow, or no properties, means no declared unit.
                        if (properties == null || properties.Count == 0) return null;

                        // A missing reference index means entry 0.
                        int refIdx = (flow["flowInformation"]?["quantitativeReference"]?["referenceToReferenceFlowProperty"]?.Value<int?>()) ?? 0;
                        // Finds the property that the flow names as its reference.
                        Newtonsoft.Json.Linq.JToken referenceProperty = properties.FirstOrDefault(p => p?["dataSetInternalID"]?.Value<int?>() == refIdx);
                        // A reference index that matches no property gives no declared unit.
                        if (referenceProperty == null) return null;

                        // Null for properties other than volume, mass, area and length.
                        string unit = UnitOfFlowProperty(referenceProperty);
                        // An unrecognized reference unit means no declared unit.
                        if (unit == null) return null;

                        // The reference exchange found by the same rule that ReferenceFlowId uses.
                        JToken referenceExchange = ReferenceExchange(detail);
                        // meanAmount is preferred, then resultingAmount, then 1.
                        double amount = referenceExchange?["meanAmount"]?.Value<double?>() ?? referenceExchange?["resultingAmount"]?.Value<double?>() ?? 1.0;
                        // A zero or negative amount is replaced by 1, so the 1/amount in
                        // BuildMaterial never divides by zero.
                        if (amount <= 0) amount = 1.0;
                        // Scale by the reference property's mean value.
                        double factor = referenceProperty["meanValue"]?.Value<double?>() ?? 1.0;
                        // For example, an exchange meanAmount of 1 and a mass property meanValue
                        // of 1000 give a reference amount of 1000, which BuildMaterial turns into
                        // a factor of 0.001.
                        if (factor > 0) amount *= factor;

                        // Mass and volume mean values, recognized by the unit labels that
                        // UnitOfFlowProperty returns.
                        double? perKgDensity = null, perM3Density = null;
                        // Looks at every property, not just the reference one.
                        foreach (Newtonsoft.Json.Linq.JToken property in properties)
                        {
                                // Classifies each property by its wording in the same way as the
                                // reference property.
                                string propertyUnit = UnitOfFlowProperty(property);
                                // A missing or non-positive mean value is skipped.
                                double? value = property["meanValue"]?.Value<double?>();
                                if (value == null || value <= 0) continue;
                                // When several properties of the same kind qualify, the last one
                                // wins.
                                if (propertyUnit == "kgCO2e/kg") perKgDensity = value;
                                else if (propertyUnit == "kgCO2e/m3") perM3Density = value;
                        }
                        // Mass value divided by volume value. For example, 2400 kg and 1 m³ give
                        // 2400. Without both, density is null.
                        double? density = perKgDensity != null && perM3Density != null ? perKgDensity / perM3Density : null;
                        // Together these become the unit, the scale factor and the density in
                        // BuildMaterial.
                        return (unit, amount, density);
                }

                // The unit of a flow property, read from its short descriptions: mass/weight entries carry no
                // distinguishing flow-property UUID, so the wording is the only common handle.
                private static string UnitOfFlowProperty(JToken property)
                {
                        // Only the shortDescription array is read.
                        JArray names = property?["referenceToFlowPropertyDataSet"]?["shortDescription"] as JArray;
                        // A property without that array has no recognizable unit.
                        if (names == null) return null;
                        // The first description that names a known property decides the unit.
                        foreach (JToken name in names)
                        {
                                // The text is trimmed and lowered before the comparison, and the
                                // English and German terms are both accepted.
                                switch (((name?["value"]?.ToString()) ?? "").Trim().ToLowerInvariant())
                                {
                                        // A volume property maps to the per-m³ carbon unit.
                                        case "volume": case "volumen": return "kgCO2e/m3";
                                        // Mass and weight map to the per-kg carbon unit.
                                        case "mass": case "masse": case "weight": case "gewicht": return "kgCO2e/kg";
                                        // An area property maps to the per-m² carbon unit.
                                        case "area": case "fläche": return "kgCO2e/m2";
                                        // A length property maps to the per-metre carbon unit.
                                        case "length": case "länge": return "kgCO2e/m";
                                }
                        }
                        // No description matched a known term.
                        return null;
                }


                
                /// <summary>
                /// Save cache to disk as JSON
                /// </summary>
                private async Task SaveCacheToDiskAsync(List<OekobaudatMaterial> materials)
                {
                        try
                        {
                            // The construction month goes into the file, along with the count of
                            // the list being saved.
                            OekobaudatCacheData cacheData = new OekobaudatCacheData()
                            {
                                CacheDate = _cacheDate,
                                MaterialCount = materials.Count,
                                Materials = materials
                            };
                                // Indented JSON, in the same shape that LoadCacheFromDiskAsync
                                // reads back.
                                string json = JsonConvert.SerializeObject(cacheData, Formatting.Indented);
                                
                                // The write runs on the thread pool and replaces any existing file
                                // for this month.
                                await Task.Run(() => File.WriteAllText(_currentCacheFile, json));
                                
                                // Confirms the saved file name and how many materials it holds.
                                _logger.LogInfo($"✓ Cache saved to disk: {Path.GetFileName(_currentCacheFile)} ({materials.Count} materials)");
                        }
                        catch (Exception ex)
                        {
                                // Logged before rethrowing.
                                _logger.LogError("Failed to save cache: " + ex.Message);
                                // The rethrow makes DownloadAndCacheDatabaseAsync fail before it
                                // publishes the list.
                                throw;
                        }
                }
                
                /// <summary>
                /// Load cache from disk
                /// </summary>
                private async Task LoadCacheFromDiskAsync(string file)
                {
                        try
                        {
                                // The read runs on the thread pool.
                                string json = await Task.Run(() => File.ReadAllText(file));


                        // Reads back the shape written by SaveCacheToDiskAsync.
                        OekobaudatCacheData cacheData = JsonConvert.DeserializeObject<OekobaudatCacheData>(json);
                                
                                // No loadable materials is a failure, not an empty cache to keep: _isInitialized is
                                // only set after this returns, so a truncated or corrupt file must raise.
                                if (cacheData?.Materials == null || cacheData.Materials.Count == 0)
                                        throw new Exception("Cache file is empty or corrupted");

                                // Assigned only after the check, so a failed load leaves the
                                // previous list in place.
                                _materials = cacheData.Materials;

                                // Reports the count and the CacheDate stored in the file.
                                _logger.LogInfo($"✓ Loaded {_materials.Count} materials from cache (created {cacheData.CacheDate:yyyy-MM-dd})");
                        }
                        catch (Exception ex)
                        {
                                // Logged here, then rethrown for the callers to handle.
                                _logger.LogError("Failed to load cache: " + ex.Message);
                                // Both EnsureInitializedAsync and TryLoadOlderCopyAsync catch this
                                // and move on to the next option.
                                throw;
                        }
                }
                
                /// <summary>
                /// Remove old cache files (a new cache file is created each month)
                /// </summary>
                private void CleanupOldCacheFiles()
                {
                        try
                        {
                            // CacheRetention.Prune is given the folder, the file pattern, the
                            // current prefix and this month's file. Each name it returns is logged
                            // as deleted.
                            foreach (string deleted in CacheRetention.Prune(_cacheDirectory, "OekobaudatCache_*.json", CacheFilePrefix, _currentCacheFile))
                                _logger.LogInfo($"Deleted old cache: {deleted}");
                        }
                        catch (Exception ex)
                        {
                                // Cleanup runs after the list is already published, so a failure
                                // here is only a warning.
                                _logger.LogWarning("Failed to cleanup old cache files: " + ex.Message);
                        }
                }

                // =====================================================================
                // HELPER METHODS
                // =====================================================================
                
                /// <summary>
                /// German to English translation for ÖBD material names
                /// </summary>
                private string TranslateToEnglish(string germanText)
                {
                        // Null and empty input are returned unchanged.
                        if (string.IsNullOrEmpty(germanText)) return germanText;
                        
                        // Each replacement works on the result of the previous one.
                        string translated = germanText;
                        
                        // Apply translation dictionary
                        foreach (var translation in _translations)
                        {
                                // Case-insensitive replacement with word boundaries            
                                string pattern = @"\b" + System.Text.RegularExpressions.Regex.Escape(translation.Key) + @"\b";
                                // The \b anchors keep a key from matching inside a longer word.
                                // For example, "Beton" does not touch "Stahlbeton", which is only
                                // replaced by its own entry.
                                translated = System.Text.RegularExpressions.Regex.Replace(
                                                translated, 
                                                pattern, 
                                                translation.Value, 
                                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        }
                        
                        // Words without an entry stay in German.
                        return translated;
                }
                
                /// <summary>
                /// Calculate relevance score for search results
                /// </summary>
                private double CalculateRelevanceScore(OekobaudatMaterial material, string searchTerm)
                {
                        // The score adds up independent bonuses, so a single material can earn
                        // several.
                        double score = 0;
                        
                        // The searchTerm arrives already lowered from Search, so the fields are
                        // lowered to match.
                        string nameEn = material.EnglishName.ToLower();
                        // The category is lowered for the same comparison.
                        string category = material.Category.ToLower();
                        
                        // Exact match bonus
                        if (nameEn == searchTerm) score += 100;
                        
                        // Starts with bonus
                        if (nameEn.StartsWith(searchTerm)) score += 50;
                        
                        // Contains bonus
                        if (nameEn.Contains(searchTerm)) score += 25;
                        
                        // Category match
                        if (category.Contains(searchTerm)) score += 10;
                        
                        // Quality bonus (higher confidence = better)
                        score += material.Confidence * 5;
                        
                        // For example, a term "steel" with EnglishName "Steel", Category "Steel"
                        // and confidence 0.95 scores 100+50+25+10+4.75 = 189.75.
                        return score;
                }
                
                /// <summary>
                /// Get classification ID prefix for category filter
                /// </summary>
                private string GetCategoryPrefix(string category)
                {
                        // Built on each call and matched ignoring case. Only these category names
                        // produce a prefix.
                        var prefixes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                                { "Concrete", "1.1" },
                                { "Masonry", "1.6" },
                                { "Metal", "2" },
                                { "Steel", "2.1" },
                                { "Aluminum", "2.2" },
                                { "Wood", "3" },
                                { "Glass", "4" },
                                { "Insulation", "5" }
                        };
                        
                        // Any other category gives "", which switches the prefix clause in Search
                        // off.
                        return prefixes.TryGetValue(category, out string prefix) ? prefix : "";
                }
                
                /// <summary>
                /// Extract GWP-A1-A3 (EmbodiedCarbon) from LCIAResults.
                /// </summary>
                internal static double ExtractGwpA1A3(JObject json)
                {
                        // The catch at the end turns any malformed structure into 0.
                        try
                        {
                                // Without an LCIA result list, there is nothing to read.
                                var lciaResults = json["LCIAResults"]?["LCIAResult"] as JArray;
                                // Missing results read as 0, the same value the callers treat as
                                // absent.
                                if (lciaResults == null)
                                        return 0;

                                // Results are scanned in order. The first usable match is
                                // returned.
                                foreach (var result in lciaResults)
                                {
                                        // Check for climate change (tolerate null)
                                        var shortDescArray = result["referenceToLCIAMethodDataSet"]?["shortDescription"] as JArray;
                                        // Set when one of this result's labels names the GWP
                                        // total.
                                        bool isClimateChange = false;

                                        if (shortDescArray != null)
                                        {
                                                foreach (JToken t in shortDescArray)
                                                {
                                                        // Null and non-object label entries are skipped.
                                                        if (t is null) continue;
                                                        // Only object entries can carry a "value" label.
                                                        if (!(t is JObject jobj)) continue;
                                                        JToken valToken = jobj.TryGetValue("value", out var vt) ? vt : null;
                                                        // A missing label value is treated as "".
                                                        string val = valToken?.ToString() ?? "";

                                                        // Exact match "Climate Change" or part of GWP Total
                                                        if ((val.Equals("Climate change", StringComparison.OrdinalIgnoreCase) ||
                                                                val.Contains("Global Warming Potential total") ||
                                                                val.Contains("GWP-total")) && GwpComponentOf(val) == null)
                                                        {
                                                                // For example, "Global Warming Potential total
                                                                // (GWP-total)" is accepted. "Global Warming
                                                                // Potential fossil fuels (GWP-fossil)" is rejected
                                                                // because GwpComponentOf names it Fossil.
                                                                isClimateChange = true;
                                                                break;
                                                        }
                                                }
                                        }

                                        // Only the total indicator's module values are read.
                                        if (isClimateChange)
                                        {
                                                // Module values live in the result's "other" list.
                                                var anies = result["other"]?["anies"] as JArray;
                                                // A total indicator without module values is passed
                                                // over.
                                                if (anies != null)
                                                {
                                                        // Scans the module entries of the total indicator.
                                                        foreach (JToken ta in anies)
                                                        {
                                                                // Null entries are skipped.
                                                                if (ta is null) continue;
                                                                // Non-object entries are skipped.
                                                                if (!(ta is JObject ajobj)) continue;

                                                                // The module name, compared exactly below.
                                                                JToken moduleToken = ajobj.TryGetValue("module", out var mt) ? mt : null;
                                                                // Null when the entry has no module.
                                                                string module = moduleToken?.ToString();

                                                                // The comparison is exact and case-sensitive, so
                                                                // only "A1-A3" counts.
                                                                if (module == "A1-A3")
                                                                {
                                                                        // The value paired with the A1-A3 module.
                                                                        JToken valueToken = ajobj.TryGetValue("value", out var vt2) ? vt2 : null;
                                                                        // Null when the entry has no value.
                                                                        string valueStr = valueToken?.ToString();

                                                                        // Parsed with the invariant culture. A value that
                                                                        // does not parse leaves the scan going.
                                                                        if (double.TryParse(valueStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double gwp))
                                                                        {
                                                                                // Returns the first numeric A1-A3 total found across
                                                                                // the results.
                                                                                return gwp;
                                                                        }
                                                                }
                                                        }
                                                }
                                        }
                                }
                        }
                        catch
                        {
                                // Ignore
                        }

                        // A real zero and a missing value both come back as 0, which is why
                        // callers treat 0 as absent.
                        return 0;
                }

                // The three GWP components, read from the same path as ExtractGwpA1A3: a result row whose
                // indicator name implies a component takes that component, A1-A3 only, if the value is numeric. Absent stays NaN.
                internal static (double Fossil, double Biogenic, double Luluc) ExtractGwpComponents(JObject json)
                {
                        // NaN marks a component the dataset does not report.
                        double fossil = double.NaN, biogenic = double.NaN, luluc = double.NaN;
                        // The catch at the end returns whatever was read before a failure.
                        try
                        {
                                // The same LCIA result list that ExtractGwpA1A3 reads.
                                var lciaResults = json["LCIAResults"]?["LCIAResult"] as JArray;
                                // Without results, all three components stay NaN.
                                if (lciaResults == null)
                                        return (fossil, biogenic, luluc);

                                // Each result can supply at most one component.
                                foreach (var result in lciaResults)
                                {
                                        // A result without labels cannot be classified.
                                        var descriptions = result["referenceToLCIAMethodDataSet"]?["shortDescription"] as JArray;
                                        // Results without a label array are skipped.
                                        if (descriptions == null)
                                                continue;

                                        // The component this result stands for, if any.
                                        string component = null;
                                        // Checks each label in turn for a component name.
                                        foreach (var description in descriptions)
                                        {
                                                // The first label that names a component decides the
                                                // result's component.
                                                component = GwpComponentOf(description?["value"]?.ToString() ?? "");
                                                // Stops at the first label that names a component.
                                                if (component != null) break;
                                        }
                                        // Results that are not a component, such as the total, are
                                        // skipped.
                                        if (component == null)
                                                continue;

                                        // Module values live in the result's "other" list.
                                        var anies = result["other"]?["anies"] as JArray;
                                        // A component result without module values contributes
                                        // nothing.
                                        if (anies == null)
                                                continue;

                                        // Scans the module entries of this component result.
                                        foreach (var anie in anies)
                                        {
                                                // Only A1-A3 counts, the same module as the total.
                                                if (anie?["module"]?.ToString() != "A1-A3")
                                                        continue;
                                                // The value paired with the A1-A3 module.
                                                string valueStr = anie?["value"]?.ToString();
                                                // Values that do not parse are skipped, leaving NaN
                                                // or an earlier value in place.
                                                if (!double.TryParse(valueStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double component_value))
                                                        continue;

                                                // A later result for the same component overwrites
                                                // an earlier one.
                                                if (component == "Fossil") fossil = component_value;
                                                else if (component == "Biogenic") biogenic = component_value;
                                                else if (component == "Luluc") luluc = component_value;
                                        }
                                }
                        }
                        catch
                        {
                                // Ignore
                        }

                        // Any component the dataset does not report stays NaN.
                        return (fossil, biogenic, luluc);
                }

                // Names the GWP component a LCIA indicator label refers to, or null for
                // anything that is not a GWP component indicator. Matching is case-insensitive.
                internal static string GwpComponentOf(string label)
                {
                        // Null and empty labels name no component.
                        if (string.IsNullOrEmpty(label)) return null;
                        // Lowered once, so every check ignores case.
                        string folded = label.ToLowerInvariant();
                        // A label must first read as a GWP indicator, in English or German
                        // wording.
                        bool gwpIndicator = folded.Contains("gwp")
                                || folded.Contains("global warming")
                                || folded.Contains("climate change")
                                || folded.Contains("erwärmungspotenzial");
                        // Labels outside GWP name no component.
                        if (!gwpIndicator) return null;

                        // The order matters: a label containing both "fossil" and "biogen" is
                        // classed as Fossil.
                        if (folded.Contains("gwp-fossil") || folded.Contains("fossil")) return "Fossil";
                        // Biogenic is checked only after fossil has been ruled out.
                        if (folded.Contains("gwp-biogenic") || folded.Contains("biogen")) return "Biogenic";
                        // "land use" also counts as LULUC.
                        if (folded.Contains("gwp-luluc") || folded.Contains("luluc") || folded.Contains("land use")) return "Luluc";
                        // GWP labels without a component word, such as the total, give null.
                        return null;
                }

                // Whether the split of the GWP-total may be used: the three components must add up to
                // the total within 2 % of their absolute sum plus rounding noise. Otherwise the whole
                // total is reported as fossil.
                internal static (bool UsedSplit, double Fossil, double Biogenic, double Luluc) ResolveGwpSplit(
                        double total, double fossil, double biogenic, double luluc)
                {
                        // The split is considered only when a fossil figure exists.
                        if (!double.IsNaN(fossil))
                        {
                                // A missing biogenic value counts as 0.
                                double b = double.IsNaN(biogenic) ? 0.0 : biogenic;
                                // A missing LULUC value counts as 0.
                                double l = double.IsNaN(luluc) ? 0.0 : luluc;
                                // For example, fossil 100, biogenic −20 and LULUC 1 have an
                                // absolute sum of 121, which gives a tolerance of about 2.42.
                                double tolerance = 0.02 * (System.Math.Abs(fossil) + System.Math.Abs(b) + System.Math.Abs(l)) + 1e-9;
                                // With a total of 82, |81−82| = 1 is within tolerance and the
                                // split is used. With a total of 90, the gap of 9 is not, and the
                                // whole 90 goes to fossil.
                                if (System.Math.Abs(fossil + b + l - total) <= tolerance)
                                        return (true, fossil, b, l);
                        }

                        // The fallback puts the whole total into fossil, with no biogenic or LULUC
                        // part.
                        return (false, total, 0.0, 0.0);
                }
                
                /// <summary>
                /// Extract EPD stage from metadata
                /// </summary>
                private static string ExtractEpdStage(JArray complianceArray)
                {
                        // Entries without compliance metadata get "Unknown".
                        if (complianceArray == null) return "Unknown";

                        // Scans the compliance entries in order.
                        foreach (var comp in complianceArray)
                        {
                                // Names are checked for the substring "15804".
                                string name = comp["name"]?.ToString();
                                // Entries without that substring are skipped. The first entry that
                                // has it decides the result.
                                if (string.IsNullOrEmpty(name) || !name.Contains("15804")) continue;

                                // The edition is metadata only, never an exclusion or a unit-conversion reason.
                                if (name.Contains("+A2")) return "EN15804+A2";
                                // "+A2" is checked before "+A1", so a name containing both is
                                // reported as A2.
                                if (name.Contains("+A1")) return "EN15804+A1";
                                // The standard is named but no edition is recognized.
                                return "EN15804 (edition unspecified)";
                        }

                        // No compliance entry mentions the standard.
                        return "Unknown";
                }
                
                /// <summary>
                /// Extract English name from detail JSON
                /// </summary>
                private string ExtractEnglishName(JObject json)
                {
                        try
                        {
                                // The base name array, which may hold several languages.
                                var baseName = json["processInformation"]?["dataSetInformation"]?["name"]?["baseName"] as JArray;
                                
                                // Without base names, null is returned and BuildMaterial falls
                                // back to the German name.
                                if (baseName != null && baseName.Count > 0)
                                {
                                        // Try to find English version
                                        foreach (var name in baseName)
                                        {
                                                // Language tag of this base name entry.
                                                string lang = name["lang"]?.ToString();
                                                // Only exactly "en" counts as English.
                                                if (lang == "en")
                                                {
                                                        // The English value, if it is present.
                                                        string value = name["value"]?.ToString();
                                                        // An empty English value is passed over, and the
                                                        // loop goes on to the next entry.
                                                        if (!string.IsNullOrEmpty(value))
                                                                return value;
                                                }
                                        }
                                        
                                        // Fallback to first available name
                                        return baseName[0]["value"]?.ToString();
                                }
                        }
                        catch { }

                        // Null makes BuildMaterial fall back to the German list name.
                        return null;
                }
                
                /// <summary>
                /// Parse functional unit from deep description
                /// </summary>
                private (string unit, double? weightPerArea, double? thickness, double? density) 
                        ParseFunctionalUnitFromDescription(JObject json)
                {
                        // Any parse or regex failure returns "unknown" with no figures.
                        try
                        {
                                // Technology text first, then use advice. It is "" when neither
                                // exists.
                                string description = ExtractDescription(json);
                                // Without text, nothing can be found.
                                if (string.IsNullOrEmpty(description)) return ("unknown", null, null, null);
                                
                                // Pattern 1: "declared unit is X"
                                var declaredUnitMatch = System.Text.RegularExpressions.Regex.Match(
                                description, 
                                @"(?:declared unit|refers to|unit)\s+(?:is|:)?\s*(?:the\s+)?(?:production\s+of\s+)?(\d+(?:\.\d+)?)\s*(m[²³23]|kg|t|ton(?:ne?)?s?)(?!\w)",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                            // Stays "unknown" unless the first pattern matched.
                            string unit = "unknown";
                            // For example, "The declared unit is 1 m³ of concrete" gives "m³".
                            // "refers to 1 t" gives "tonne". The (?!\w) guard stops "1 tile" from
                            // reading as tonnes.
                            if (declaredUnitMatch.Success)
                            {
                                // The unit token is lowered before mapping.
                                string unitStr = declaredUnitMatch.Groups[2].Value.ToLower();
                                if (unitStr.StartsWith("m") && (unitStr.Contains("2") || unitStr.Contains("²")))
                                        unit = "m²";
                                else if (unitStr.StartsWith("m") && (unitStr.Contains("3") || unitStr.Contains("³")))
                                        unit = "m³";
                                else if (unitStr.StartsWith("t"))
                                        unit = "tonne"; // We'll convert tonnes to kg in the calling code
                                else
                                        unit = unitStr;
                            }

                            // Pattern 2: Weight per area (for membranes/insulation)
                            var weightPerAreaMatch = System.Text.RegularExpressions.Regex.Match(
                                description,
                                @"weight (?:per (?:piece )?area )?is (\d+(?:\.\d+)?)\s*kg/m[²2]",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                            // Parsed from "weight ... is N kg/m²" wording with the invariant
                            // culture.
                            double? weightPerArea = weightPerAreaMatch.Success
                                ? (double?)double.Parse(weightPerAreaMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                                : null;

                            // Pattern 3: Thickness (mm, cm, m)
                            var thicknessMatch = System.Text.RegularExpressions.Regex.Match(
                                description,
                                @"thickness[:\s]+(?:of\s+)?(\d+(?:\.\d+)?)\s*(m|mm|cm)",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                            // Converted to metres below.
                            double? thickness = null;
                            // Only a thickness followed by m, mm or cm is read.
                            if (thicknessMatch.Success)
                            {
                                // The number before the unit.
                                double val = double.Parse(thicknessMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                                // The unit word, lowered for the switch below.
                                string thicknessUnit = thicknessMatch.Groups[2].Value.ToLower();

                                // For example, "thickness: 200 mm" gives 0.2, and "thickness of 5
                                // cm" gives 0.05.
                                thickness = thicknessUnit switch
                                {
                                        "mm" => val / 1000.0,
                                        "cm" => val / 100.0,
                                        _    => val // m
                                };
                            }

                            // Pattern 4: Density (kg/m³)
                            var densityMatch = System.Text.RegularExpressions.Regex.Match(
                                description,
                                @"density[:\s]+(?:of\s+)?(\d+(?:\.\d+)?)\s*kg/m[³3]",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                            // For example, "density: 700 kg/m³" gives 700. BuildMaterial prefers
                            // this over name and category densities.
                            double? density = densityMatch.Success
                                ? (double?)double.Parse(densityMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                                : null;

                            // The unit is "unknown" unless the declared-unit pattern matched.
                            return (unit, weightPerArea, thickness, density);
                        }
                        catch
                        {

                        }
                        // Reached only after an exception.
                        return ("unknown", null, null, null);
                }
                
                /// <summary>
                /// Extract description text from detail JSON
                /// </summary>
                private string ExtractDescription(JObject json)
                {
                        // Any failure ends in "" below.
                        try
                        {
                                // Try technology description first
                                var technology = json["processInformation"]?["technology"]?["technologyDescriptionAndIncludedProcesses"] as JArray;
                                // The technology description wins whenever it has at least one
                                // entry.
                                if (technology != null && technology.Count > 0)
                                {
                                        // Try English
                                        foreach (var desc in technology)
                                        {
                                                // Language tag of this description entry.
                                                string lang = desc["lang"]?.ToString();
                                                // The first entry tagged "en" is returned, even if
                                                // its value is empty.
                                                if (lang == "en")
                                                        return desc["value"]?.ToString() ?? "";
                                        }
                                        
                                        // Without English, the first entry in any language is
                                        // used.
                                        return technology[0]["value"]?.ToString() ?? "";
                                }
                                
                                // Fallback: useAdviceForDataSet
                                var generalComment = json["processInformation"]?["dataSetInformation"]?["useAdviceForDataSet"] as JArray;
                                // The use advice is consulted only when there is no technology
                                // description.
                                if (generalComment != null && generalComment.Count > 0)
                                {
                                        // Looks for an English use-advice entry.
                                        foreach (var comment in generalComment)
                                        {
                                                // Language tag of this use-advice entry.
                                                string lang = comment["lang"]?.ToString();
                                                // The English entry is returned, or "" when its
                                                // value is missing.
                                                if (lang == "en")
                                                        return comment["value"]?.ToString() ?? "";
                                        }
                                        
                                        // Without English, the first use-advice entry is used.
                                        return generalComment[0]["value"]?.ToString() ?? "";
                                }
                        }
                        catch { }
                        
                        // Neither section exists, or reading it failed.
                        return "";
                }
                
                /// <summary>
                /// Predict functional unit from classification ID (fallback)
                /// </summary>
                private string PredictFunctionalUnitFromClassification(string classificId, string classific)
                {
                        // Without an id, the keyword checks below are skipped as well.
                        if (string.IsNullOrEmpty(classificId)) return "unknown";
                        
                        // Built on each call. Keys are compared exactly, and are looked up as the
                        // full id, the first three characters and the first character.
                        var unitMap = new System.Collections.Generic.Dictionary<string, string>
                        {
                                // Panels, roofing, coatings (1.3.11)
                                { "1.3.11", "m²" },
                                
                                // Floors and ceilings (1.3.01, 1.3.02)
                                { "1.3.01", "m²" },
                                { "1.3.02", "m²" },
                                { "1.4", "m²" },
                                { "1.5", "m²" },
                                
                                // Bulk concrete - per m3
                                { "1.1.01", "m³" },
                                { "1.1.02", "m³" },
                                { "1.1.03", "m³" },
                                { "1.2", "m³" },
                                
                                // Membranes and films (3.2, 5.1-5.3)
                                { "3.2", "m²" },
                                { "5.1", "m²" },
                                { "5.2", "m²" },
                                { "5.3", "m²" },
                                
                                // Metals (2.1 steel, 2.2 aluminum) - per kg
                                { "2.1", "kg" },
                                { "2.2", "kg" },
                                { "2.3", "kg" },
                                
                                // Plastics
                                { "4.1.04", "kg" },
                                { "4.1", "kg" },
                                
                                // Generic lumber/sawn timber
                                { "3.1", "m³" }
                        };
                        
                        // Try exact match first
                        if (unitMap.TryGetValue(classificId, out string unit))
                                return unit;
                        
                        // Try prefix match (e.g., "1.2.05" -> "1.2")
                        if (classificId.Length >= 3)
                        {
                                // For example, "1.2.05" has no exact entry, so "1.2" gives m³.
                                string prefix = classificId.Substring(0, 3);
                                // The three-character prefix lookup.
                                if (unitMap.TryGetValue(prefix, out unit))
                                        return unit;
                        }
                        
                        // Last attempt on the id before falling back to the classification label.
                        if (classificId.Length >= 1)
                        {
                                // Takes the first character of the id only.
                                string prefix = classificId.Substring(0, 1);
                                // The one-character prefix lookup.
                                if (unitMap.TryGetValue(prefix, out unit))
                                        return unit;
                        }
                        
                        // Try keyword matching in classification name
                        if (!string.IsNullOrEmpty(classific))
                        {
                                // The keywords are tested in order. For example, a label
                                // containing both "holz" and "wand" returns m², because the panel
                                // words come first.
                                string classLower = classific.ToLower();
                                
                                // Building panels, roofing, floors
                                if (classLower.Contains("dach") || classLower.Contains("roof") || 
                                        classLower.Contains("wand") || classLower.Contains("wall") ||
                                        classLower.Contains("dämmung") || classLower.Contains("insulation"))
                                        return "m²";
                                
                                // Bulk concrete, timber
                                if (classLower.Contains("beton") || classLower.Contains("concrete") ||
                                        classLower.Contains("mörtel") || classLower.Contains("mortar") ||
                                        classLower.Contains("holz") || classLower.Contains("wood"))
                                        return "m³";
                                
                                // Metals
                                if (classLower.Contains("stahl") || classLower.Contains("steel") ||
                                        classLower.Contains("metall") || classLower.Contains("metal"))
                                        return "kg";
                        }

                        // BuildMaterial excludes a dataset when this is the only answer.
                        return "unknown";
                }

                // Longest classification prefix wins; null where the category has no fixed bulk density.
                internal static double? EstimateDensityFromCategory(string classificId, string classific)
                {
                    for (string key = classificId; !string.IsNullOrEmpty(key); key = key.IndexOf('.') >= 0 ? key.Substring(0, key.LastIndexOf('.')) : null)
                        if (CategoryDensityKgM3.TryGetValue(key, out double density)) return density;

                    // When no id prefix matched, the label is checked for keywords.
                    if (!string.IsNullOrEmpty(classific))
                    {
                        // Lowered so that the keyword checks ignore case.
                        string cl = classific.ToLower();

                        // Insulation and coatings have no fixed bulk density, so they get none rather than
                        // the concrete, steel or wood figure their label may also contain.
                        if (cl.StartsWith("dämmstoffe") || cl.StartsWith("beschichtungen")) return null;

                        // Concrete is checked first, so a label naming both concrete and steel
                        // gets 2400.
                        if (cl.Contains("beton") || cl.Contains("concrete")) return 2400.0;
                        // Steel labels get 7850 kg/m³.
                        if (cl.Contains("stahl") || cl.Contains("steel")) return 7850.0;
                        // Wood labels get 500 kg/m³.
                        if (cl.Contains("holz") || cl.Contains("wood")) return 500.0;
                    }

                    // No id prefix or keyword matched.
                    return null;
                }

                // A density the dataset states in its own name, e.g. 'density[700kg/m3]'.
                private static readonly System.Text.RegularExpressions.Regex DensityInName = new System.Text.RegularExpressions.Regex(
                        @"density[^0-9]{0,12}(\d{1,4}(?:[.,]\d+)?)\s*kg\s*/\s*m",
                        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                /// <summary>
                /// For example, "density[700kg/m3]" gives 700, and "density 2,5 kg/m" gives 2.5.
                /// </summary>
                internal static double? DensityStatedInName(string name)
                {
                    // A null name is matched as an empty string, which simply does not match.
                    System.Text.RegularExpressions.Match m = DensityInName.Match(name ?? string.Empty);
                    // No density wording in the name.
                    if (!m.Success) return null;
                    // A decimal comma is turned into a dot before the invariant parse.
                    if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) return null;
                    // Only values above 0 and at most 3000 are accepted.
                    return value > 0 && value <= 3000 ? (double?)value : null; // values above 3000 kg/m3 are ignored
                }

                /// <summary>
                /// The first keyword that matches decides. For example, "Stahlbeton" contains
                /// "beton" and becomes Concrete before the steel check is reached. "Mauermörtel"
                /// becomes Masonry before Mortar.
                /// </summary>
                private string MapCategory(string classific)
                {
                        // No label maps to Generic.
                        if (string.IsNullOrEmpty(classific))
                                return "Generic";
                        
                        // Lowered so every keyword check ignores case.
                        string lower = classific.ToLower();
                        
                        // Concrete & Mortar
                        if (lower.Contains("beton") || lower.Contains("concrete")) return "Concrete";

                        // Masonry
                        if (lower.Contains("ziegel") || lower.Contains("brick") || lower.Contains("mauer")) return "Masonry";
                        // Reached only when no concrete or masonry word matched.
                        if (lower.Contains("mörtel") || lower.Contains("mortar")) return "Mortar";
                        // Screed is checked only after concrete, masonry and mortar.
                        if (lower.Contains("estrich") || lower.Contains("screed")) return "Screed";
                        
                        // Steel & Metals  
                        if (lower.Contains("stahl") || lower.Contains("steel")) return "Steel";
                        // Aluminium is checked after steel, so a label with both becomes Steel.
                        if (lower.Contains("aluminium") || lower.Contains("aluminum")) return "Aluminum";
                        // A general metal word counts only when steel and aluminium did not match.
                        if (lower.Contains("metall") || lower.Contains("metal")) return "Metal";
                        
                        // Wood
                        if (lower.Contains("holz") || lower.Contains("wood")) return "Wood";
                        
                        // Insulation
                        if (lower.Contains("dämmung") || lower.Contains("insulation")) return "Insulation";
                        
                        // Glass
                        if (lower.Contains("glas") || lower.Contains("glass")) return "Glass";
                        
                        // Roofing
                        if (lower.Contains("dach") || lower.Contains("roof")) return "Roofing";
                        
                        // Building Components
                        if (lower.Contains("wand") || lower.Contains("wall") || lower.Contains("fassade")) return "Walls";
                        
                        // Any label that no keyword matched.
                        return "Generic";
                }

                // German to English translations for material names.
                private static readonly System.Collections.Generic.Dictionary<string, string> _translations = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                        // Materials
                        { "Beton", "Concrete" },
                        { "Stahlbeton", "Reinforced Concrete" },
                        { "Leichtbeton", "Lightweight Concrete" },
                        { "Mörtel", "Mortar" },
                        { "Estrich", "Screed" },
                        { "Ziegel", "Brick" },
                        { "Mauerwerk", "Masonry" },
                        { "Stahl", "Steel" },
                        { "Baustahl", "Structural Steel" },
                        { "Edelstahl", "Stainless Steel" },
                        { "Stahlblech", "Steel Sheet" },
                        { "Aluminium", "Aluminum" },
                        { "Holz", "Wood" },
                        { "Massivholz", "Solid Wood" },
                        { "Holzfaser", "Wood Fiber" },
                        { "Sperrholz", "Plywood" },
                        { "Glas", "Glass" },
                        { "Fensterglas", "Window Glass" },
                        { "Dämmung", "Insulation" },
                        { "Mineralwolle", "Mineral Wool" },
                        { "Steinwolle", "Rock Wool" },
                        { "Glaswolle", "Glass Wool" },
                        { "Polystyrol", "Polystyrene" },
                        { "Kunststoff", "Plastic" },
                        { "Dachziegel", "Roof Tile" },
                        { "Dachstein", "Concrete Roof Tile" },
                        { "Faserzement", "Fiber Cement" },
                        { "Bitumen", "Bitumen" },
                        { "Asphalt", "Asphalt" },
                        { "Kupfer", "Copper" },
                        { "Zink", "Zinc" },
                        { "Blei", "Lead" },
                        
                        // Common terms
                        { "bewehrt", "reinforced" },
                        { "unbewehrt", "unreinforced" },
                        { "tragend", "load-bearing" },
                        { "nichttragend", "non-load-bearing" },
                        { "gedämmt", "insulated" },
                        { "ungedämmt", "uninsulated" },
                        { "beschichtet", "coated" },
                        { "unbeschichtet", "uncoated" },
                        { "imprägniert", "impregnated" },
                        { "behandelt", "treated" },
                        { "unbehandelt", "untreated" },
                        
                        // Building components
                        { "Wand", "Wall" },
                        { "Decke", "Ceiling" },
                        { "Dach", "Roof" },
                        { "Fassade", "Facade" },
                        { "Fundament", "Foundation" },
                        { "Bodenplatte", "Floor Slab" },
                        { "Stütze", "Column" },
                        { "Träger", "Beam" },
                        { "Balken", "Joist" },
                        { "Platte", "Slab" },
                        { "Stein", "Stone" },
                        { "Fliese", "Tile" },
                        { "Fenster", "Window" },
                        { "Tür", "Door" }
                };


                // A reference amount that is the mass of one tonne, however the dataset words it.
                private static readonly System.Text.RegularExpressions.Regex PerTonneRx = new System.Text.RegularExpressions.Regex(
                        @"\btonnes?\b|\bmetric tons?\b|(?<![\d.,])1\s?t\b(?!\s?km)|\b1[.,\s]?000\s?kg\b",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

                // Bulk densities (kg/m3) by classification prefix.
                private static readonly System.Collections.Generic.Dictionary<string, double> CategoryDensityKgM3 =
                        new System.Collections.Generic.Dictionary<string, double>
                        {
                                { "1.1.01", 2400.0 },
                                { "1.3.11", 2400.0 }, // Precast concrete / shell elements
                                { "1.1.02", 1800.0 },
                                { "1.1.03", 2000.0 },
                                { "1.3.01", 1900.0 },
                                { "1.6", 1600.0 },   // Clay bricks
                                { "4.1", 7850.0 },
                                { "3.1", 500.0 }
                        };
        }
}
