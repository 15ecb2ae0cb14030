/*
 * Looks up and stores unit costs in EUR per m³ for material classes and per-unit costs for
 * categories, and reports where each figure came from. The price table is built once per region:
 * first from a versioned JSON file on disk, then from the same file embedded in the assembly, then
 * from a small hardcoded table. The user's own entries are then merged on top from
 * cost_settings.json. Every cost query goes through Resolve, which tries an optional external
 * price feed, then the table by exact, normalized and word-based match, and otherwise returns a
 * placeholder flagged as no price. CostTablePolicy can veto table figures for listed classes, and
 * every mutation raises CostsChanged.
 */
using System;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalmeZa;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Keeps two tables keyed case-insensitively: _costs for material classes, which Resolve
    /// searches, and _categoryCosts for categories, which are looked up by exact key only. Both are
    /// filled by InitializeFromVersionedData and then LoadUserOverrides, and both must be reloaded
    /// together.
    /// </summary>
    public class CostDataService
    {
        /// <summary>
        /// Material class to cost entry. Entries whose Source is "User" are the only ones written
        /// back to the settings file.
        /// </summary>
        private readonly Dictionary<string, CostEntry> _costs;
        /// <summary>
        /// Category to per-unit cost entry. It has no feed, normalization or policy step.
        /// </summary>
        private readonly Dictionary<string, CostEntry> _categoryCosts;
        private readonly string _dataPath;  // Path to saved data files
        private readonly string _settingsPath;
        /// <summary>
        /// Part of the versioned file name and of the reference text. It is also saved as
        /// VersionNumber with the user overrides.
        /// </summary>
        private string _currentVersion = "v1.0_2026-02";
        /// <summary>
        /// Region code such as "IS" or "DE". It is mapped to a country name for file names and to
        /// text for references.
        /// </summary>
        private string _currentRegion = "IS";
        /// <summary>
        /// Time of the last user change, shown by GetStatusInfo. It is restored from the settings
        /// file when that file holds costs.
        /// </summary>
        private DateTime _lastModified;
        /// <summary>
        /// Feed prices by class. The field is replaced as a whole and never changed in place, so
        /// readers copy it to a local once.
        /// </summary>
        private System.Collections.Generic.IReadOnlyDictionary<string, double>? _priceFeedData;
        private System.Collections.Generic.IReadOnlyDictionary<string, string>? _priceFeedSources;
        private System.Collections.Generic.IReadOnlyDictionary<string, string>? _priceFeedReferences;
        /// <summary>
        /// The feed is consulted only while this is true, even though the feed data is kept when it
        /// is turned off.
        /// </summary>
        private bool _priceFeedEnabled;

        // True when feed prices are loaded and enabled.
        public bool PriceFeedActive => _priceFeedEnabled && _priceFeedData != null && _priceFeedData.Count > 0;

        /// <summary>
        /// Replaces the whole feed with a case-insensitive copy of the caller's prices. It drops
        /// any sources and references from an earlier call, so FeedReference falls back to the bare
        /// "Price feed for &lt;region&gt;." text.
        /// </summary>
        public void ApplyPriceFeedData(System.Collections.Generic.IDictionary<string, double> eurM3ByClass, bool enable = true)
        {
            _priceFeedData = new System.Collections.Generic.Dictionary<string, double>(eurM3ByClass, System.StringComparer.OrdinalIgnoreCase);
            _priceFeedSources = null;
            _priceFeedReferences = null;
            _priceFeedEnabled = enable;
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        // As ApplyPriceFeedData, but also records which store each class was priced from.
        public void ApplyPriceFeedDataWithSources(
            System.Collections.Generic.IDictionary<string, double> eurM3ByClass,
            System.Collections.Generic.IDictionary<string, string> sourceByClass,
            bool enable = true,
            System.Collections.Generic.IDictionary<string, string>? referenceByClass = null)
        {
            // The copies keep later changes to the caller's dictionaries from reaching the
            // service. Lookups become case-insensitive whatever comparer the caller used.
            _priceFeedData = new System.Collections.Generic.Dictionary<string, double>(eurM3ByClass, System.StringComparer.OrdinalIgnoreCase);
            _priceFeedSources = new System.Collections.Generic.Dictionary<string, string>(sourceByClass, System.StringComparer.OrdinalIgnoreCase);
            _priceFeedReferences = referenceByClass != null
                ? new System.Collections.Generic.Dictionary<string, string>(referenceByClass, System.StringComparer.OrdinalIgnoreCase)
                : null;
            _priceFeedEnabled = enable;
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The source that a given material class is currently priced from: the feed's store
        /// when the class is in the enabled price feed, otherwise the table entry's source,
        /// or null when the class is unknown.
        /// </summary>
        public string? GetCostSource(string? materialClass)
        {
            // Null or empty has no source, unlike Resolve, which returns the placeholder reference
            // for it.
            if (string.IsNullOrEmpty(materialClass)) return null;

            // Local copies keep the checks and the lookup on the same dictionaries even if an
            // Apply call swaps the fields meanwhile.
            var sources = _priceFeedSources;
            var data = _priceFeedData;
            // Only an exact (case-insensitive) feed key counts here. A class that Resolve matches
            // through the normalized feed lookup falls through to the table source.
            if (_priceFeedEnabled && sources != null && data != null && data.ContainsKey(materialClass)
                && sources.TryGetValue(materialClass, out var src))
            {
                return src;
            }

            // Also exact key only. It returns the raw Source string, such as "User" or "Default
            // (IS)", not the longer text from GetCostReference.
            if (_costs.TryGetValue(materialClass, out var entry))
                return entry.Source;

            return null;
        }

        public void SetPriceFeedEnabled(bool enabled)
        {
            // Makes no change and raises no event when the state is already as asked.
            if (_priceFeedEnabled == enabled) return;
            _priceFeedEnabled = enabled;
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Makes the BrasaVan and MaterialData folders under the given cache directory, or under
        /// the user's ApplicationData folder when none is given. It then loads the default region
        /// "IS" and merges the saved user entries.
        /// </summary>
        public CostDataService(string? cacheDirectory = null)
        {
            _costs = new Dictionary<string, CostEntry>(System.StringComparer.OrdinalIgnoreCase);
            _categoryCosts = new Dictionary<string, CostEntry>(System.StringComparer.OrdinalIgnoreCase);
            
            // Setup data directory (use host cache dir or AppData as fallback)
            string appData = !string.IsNullOrWhiteSpace(cacheDirectory)
                ? cacheDirectory!
                : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Directory.CreateDirectory would also succeed on an existing folder. The Exists check
            // only skips the call.
            string brasaVanPath = Path.Combine(appData, "BrasaVan");
            if (!Directory.Exists(brasaVanPath))
            {
                Directory.CreateDirectory(brasaVanPath);
            }
            
            // Path to versioned data files
            _dataPath = Path.Combine(brasaVanPath, "MaterialData");
            if (!Directory.Exists(_dataPath))
            {
                Directory.CreateDirectory(_dataPath);
            }
            
            // A single settings file per cache folder, shared by all regions.
            _settingsPath = Path.Combine(brasaVanPath, "cost_settings.json");
            
            // Load defaults from current version + region
            InitializeFromVersionedData(_currentRegion);
            
            // Load and merge user overrides
            LoadUserOverrides();
        }

        /// <summary>
        /// Reloads both tables for the new region and then reapplies the saved user entries. The
        /// user entries are merged by key whatever region they were saved under. A call with the
        /// region already in use returns without reloading or raising CostsChanged.
        /// </summary>
        public void SwitchRegion(string regionCode)
        {
            if (regionCode == _currentRegion)
                return;
            
            // Must be set before loading: AddDefault and the reference texts read _currentRegion,
            // not the argument.
            _currentRegion = regionCode;
            _costs.Clear();
            _categoryCosts.Clear();
            
            InitializeFromVersionedData(regionCode);
            LoadUserOverrides();
            
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gives for example "DE (&lt;version&gt;)".
        /// </summary>
        public string GetRegionInfo()
        {
            return $"{_currentRegion} ({_currentVersion})";
        }

        /// <summary>
        /// Always a number. When no sourced price exists it is the placeholder from GetDefaultCost,
        /// and Resolve logs the fallback.
        /// </summary>
        public double GetCost(string materialClass) => Resolve(materialClass, true).UnitCost;

        // True when the table holds a sourced figure for this class; false when there is no
        // price and GetCost returns a placeholder.
        public bool HasSourcedCost(string? materialClass) => !Resolve(materialClass, false).IsNoPrice;

        // The money figures only: never a placeholder number. When there is no sourced price
        // this returns 0, so a caller that forgets to ask HasSourcedCost cannot print a fake price.
        public double GetPriceOrZero(string? materialClass)
        {
            // Unlike HasSourcedCost, this resolves with logging on, so fuzzy and fallback matches
            // are written to the log.
            var r = Resolve(materialClass, true);
            return r.IsNoPrice ? 0 : r.UnitCost;
        }

        // True when the built-in table is allowed to state a figure for this class at all.
        // An API price (ApplyPriceFeedData) overrides the table and is not affected by this.
        public static bool TableFigureAllowed(string materialClass) => CostTablePolicy.Allowed(materialClass);

        // The source behind the price that GetCost would return for this class,
        // using the same resolution path.
        public string GetCostReference(string materialClass) => Resolve(materialClass, false).Source;

        /// <summary>
        /// Returns the cost, a human-readable reference and a no-price flag in one pass, so
        /// GetCost, HasSourcedCost, GetPriceOrZero and GetCostReference stay consistent. The order
        /// is feed exact, feed normalized, table exact, table normalized, table fuzzy, then
        /// placeholder. The first hit wins, and log controls only the Info messages.
        /// </summary>
        private (double UnitCost, string Source, bool IsNoPrice) Resolve(string materialClass, bool log)
        {
            if (string.IsNullOrEmpty(materialClass))
                return (GetDefaultCost(), NoSourceReference(), true);

            // If feed prices are being applied, check those first
            var priceData = _priceFeedData;
            // An empty feed dictionary is allowed here and simply matches nothing.
            if (_priceFeedEnabled && priceData != null)
            {
                // Exact match first
                if (priceData.TryGetValue(materialClass, out double feedCost))
                    return (feedCost, FeedReference(materialClass), false);
                // Normalized match (space/dash/underscore insensitive)
                string feedNormalized = NormalizeName(materialClass);
                // Linear scan. For example, a query "Cast-In Place" normalizes to "castinplace"
                // and matches a feed key "cast_in_place".
                foreach (var kv in priceData)
                {
                    if (NormalizeName(kv.Key) == feedNormalized)
                        return (kv.Value, FeedReference(kv.Key), false);
                }
            }

            // No feed price — fall through to the built-in table. When this class is not on the
            // policy's allow list, the table's figure is reported as no price.
            bool tableBlocked = !CostTablePolicy.Allowed(materialClass);

            // Exact match
            if (_costs.TryGetValue(materialClass, out var entry))
                return FromTable(entry, materialClass, tableBlocked);

            // Normalized match (space/dash/underscore insensitive)
            string normalized = NormalizeName(materialClass);
            // Compares against each entry's MaterialClass, not the dictionary key. For loaded
            // entries the two are the same string.
            var kv2 = _costs.Values.FirstOrDefault(c => NormalizeName(c.MaterialClass) == normalized);
            if (kv2 != null)
                return FromTable(kv2, materialClass, tableBlocked);

            // Fuzzy match: look for any cost key containing a word from the query
            var fuzzy = FindFuzzyCostMatch(materialClass);
            // Fuzzy matches still go through FromTable, so the policy is applied to the requested
            // class, not to the class that was matched.
            if (fuzzy != null)
            {
                if (log) DortaRex.Instance.Info($"[CostDataService] Fuzzy cost match: '{materialClass}' → '{fuzzy.MaterialClass}' (€{fuzzy.UnitCost:F2}/m³)");
                return FromTable(fuzzy, materialClass, tableBlocked);
            }

            // No match - return the default placeholder instead of crashing so it becomes a data gap
            if (log) DortaRex.Instance.Info($"[CostDataService] No cost match for '{materialClass}', falling back to default (€{GetDefaultCost():F2}/m³)");
            // Flagged as no price, so GetPriceOrZero gives 0 and HasSourcedCost gives false.
            return (GetDefaultCost(), NoSourceReference(), true);
        }

        // A table figure the policy does not allow is reported as having no price rather than
        // as the table's value. A user-entered price is not a "table figure" and is still used.
        private (double UnitCost, string Source, bool IsNoPrice) FromTable(CostEntry entry, string requestedClass, bool tableBlocked)
        {
            // Example: if the policy blocks "Stone" and the table holds a "Stone" entry from the
            // versioned file, the result is (placeholder, policy reason, true). If the user has
            // set Stone's cost, its Source is "User" and the user's figure is returned.
            if (tableBlocked && !string.Equals(entry.Source, "User", StringComparison.Ordinal))
                return (GetDefaultCost(), CostTablePolicy.Reason(requestedClass), true);
            // Even an allowed table entry is flagged as no price when its Source starts with
            // "Default". That includes every entry added by InitializeDefaults ("Default (IS)" and
            // so on).
            return (entry.UnitCost, EntryReference(entry), IsDefaultEntry(entry));
        }

        // Entries whose source starts with "Default" are placeholders without a sourced price.
        private static bool IsDefaultEntry(CostEntry entry)
            => (entry.Source ?? string.Empty).StartsWith("Default", StringComparison.OrdinalIgnoreCase);

        // The specific listing behind a feed price, when one was recorded.
        private string FeedReference(string feedClass)
        {
            // A listing recorded by ApplyPriceFeedDataWithSources takes precedence over the store
            // name. Blank values count as absent.
            var refs = _priceFeedReferences;
            if (refs != null && refs.TryGetValue(feedClass, out string? listed) && !string.IsNullOrWhiteSpace(listed))
                return listed;

            var sources = _priceFeedSources;
            return sources != null && sources.TryGetValue(feedClass, out string store) && !string.IsNullOrWhiteSpace(store)
                ? $"Price feed for {_currentRegion}: {store} price list."
                : $"Price feed for {_currentRegion}.";
        }

        // Names the kind of check the table entry was through and the date it was last recorded.
        // No product listing, link or reading date is kept with a table figure, so none is named here.
        private string EntryReference(CostEntry entry)
        {
            // The texts for "User" and "Default" sources mirror the checks in FromTable and
            // IsDefaultEntry, so reference text and no-price flag agree.
            string source = entry.Source ?? string.Empty;
            if (source == "User")
                return "Price entered by the user.";
            if (source.StartsWith("Default", StringComparison.OrdinalIgnoreCase))
                return $"Placeholder: no price source for {entry.MaterialClass} in {_currentRegion} yet.";
            return $"Estimate, built-in price table {_currentVersion} ({RegionCodeToCountry(_currentRegion)}), " +
                $"\"{entry.Description}\", stated source {source}, dated {entry.LastModified:yyyy-MM-dd}. " +
                "No product listing, link or reading date is kept for this figure.";
        }

        // Shown wherever there is no sourced price at all, so the reference panel does not go blank.
        private string NoSourceReference()
            => $"Placeholder of {GetDefaultCost():0} EUR/m3: no price source for this material class yet.";

        /// <summary>
        /// Fuzzy match: look for cost entries whose MaterialClass, or failing that Description,
        /// contains words from the query. Returns the first match or null.
        /// </summary>
        private CostEntry? FindFuzzyCostMatch(string materialClass)
        {
            // Resolve already rejects null or empty, so this only also catches whitespace-only
            // input.
            if (string.IsNullOrWhiteSpace(materialClass))
                return null;

            // Extract meaningful tokens from the query (3+ chars)
            var tokens = materialClass.Split(new[] { ' ', '-', '_', '/', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Length >= 3)
                .Select(t => t.ToLowerInvariant())
                .Distinct()
                .ToArray();

            // Example: "IS / Steel-Beam" splits into "IS", "Steel" and "Beam". "IS" is dropped for
            // being shorter than 3 characters, which leaves "steel" and "beam". A query made only
            // of short words such as "MDF x" leaves "mdf" as a token. "ab-cd" leaves none and
            // returns null.
            if (tokens.Length == 0)
                return null;

            // Match tokens against material classes first, then descriptions
            return FindFirstFieldMatch(c => c.MaterialClass, tokens)
                ?? FindFirstFieldMatch(c => c.Description, tokens);
        }

        /// <summary>
        /// Returns the first entry, in the dictionary's enumeration order, whose selected field
        /// contains any token as a substring. So "steel" matches both "Steel" and "Stainless
        /// steel", and whichever is enumerated first wins. Entries with an empty or null field are
        /// skipped.
        /// </summary>
        private CostEntry? FindFirstFieldMatch(Func<CostEntry, string?> selector, string[] tokens)
        {
            foreach (var entry in _costs.Values)
            {
                var field = (selector(entry) ?? string.Empty).ToLowerInvariant();
                if (field.Length == 0)
                    continue;

                if (tokens.Any(t => field.Contains(t)))
                    return entry;
            }

            return null;
        }

        /// <summary>
        /// Null when the category is empty or has no entry. A missing category gets no placeholder,
        /// unlike GetCost.
        /// </summary>
        public double? GetCategoryUnitCost(string category)
        {
            if (string.IsNullOrEmpty(category))
                return null;

            return _categoryCosts.TryGetValue(category, out var entry) ? entry.UnitCost : (double?)null;
        }

        /// <summary>
        /// Updates the existing entry in place or adds a new one. Either way it is marked "User",
        /// so SaveUserOverrides persists it. Empty category names are ignored without an event.
        /// </summary>
        public void SetCategoryUnitCost(string category, double unitCost)
        {
            if (string.IsNullOrEmpty(category))
                return;

            if (_categoryCosts.ContainsKey(category))
            {
                _categoryCosts[category].UnitCost = unitCost;
                _categoryCosts[category].LastModified = DateTime.Now;
                _categoryCosts[category].Source = "User";
            }
            else
            {
                _categoryCosts[category] = new CostEntry
                {
                    MaterialClass = category,
                    UnitCost = unitCost,
                    Source = "User",
                    LastModified = DateTime.Now,
                    Description = "User-defined per-unit cost"
                };
            }

            _lastModified = DateTime.Now;
            SaveUserOverrides();
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sorted by key. The list is new but holds the table's own CostEntry objects.
        /// </summary>
        public List<CostEntry> GetAllCategoryCosts()
        {
            return _categoryCosts.Values.OrderBy(c => c.MaterialClass).ToList();
        }

        /// <summary>
        /// Same flow as SetCategoryUnitCost for the material table. The key must match exactly
        /// (case-insensitive). Setting "Cast in place" when only "Cast-in-place" exists adds a
        /// second entry and does not update the first.
        /// </summary>
        public void SetCost(string materialClass, double unitCost)
        {
            if (string.IsNullOrEmpty(materialClass))
                return;

            if (_costs.ContainsKey(materialClass))
            {
                _costs[materialClass].UnitCost = unitCost;
                _costs[materialClass].LastModified = DateTime.Now;
                _costs[materialClass].Source = "User";
            }
            else
            {
                _costs[materialClass] = new CostEntry
                {
                    MaterialClass = materialClass,
                    UnitCost = unitCost,
                    Source = "User",
                    LastModified = DateTime.Now,
                    Description = "User-defined cost"
                };
            }
            
            _lastModified = DateTime.Now;
            SaveUserOverrides();
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The entries are the table's own objects, so a caller that edits one changes the live
        /// table. RaiseCostsChanged then persists and announces the edit.
        /// </summary>
        public List<CostEntry> GetAllCosts()
        {
            return _costs.Values.OrderBy(c => c.MaterialClass).ToList();
        }

        /// <summary>
        /// Reloads only the shipped data and then saves. No entry is "User" at that point, so the
        /// settings file is rewritten with empty lists and every saved user entry is dropped, for
        /// categories too.
        /// </summary>
        public void ResetToDefaults()
        {
            _costs.Clear();
            _categoryCosts.Clear();
            InitializeFromVersionedData(_currentRegion);
            SaveUserOverrides();
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Counts user entries in the material table only. For example, 40 materials with 3 set by
        /// the user show "40 materials (IS) | 3 user-modified | Last saved: &lt;time&gt;".
        /// </summary>
        public string GetStatusInfo()
        {
            int userModified = _costs.Values.Count(c => c.Source == "User");
            if (userModified > 0)
            {
                return $"{_costs.Count} materials ({_currentRegion}) | {userModified} user-modified | Last saved: {_lastModified:HH:mm}";
            }
            return $"Using {_currentRegion} ({_currentVersion}) | {_costs.Count} materials";
        }

        /// <summary>
        /// For callers that changed CostEntry objects directly: it stamps the time, saves the
        /// "User" entries and notifies listeners.
        /// </summary>
        public void RaiseCostsChanged()
        {
            _lastModified = DateTime.Now;
            SaveUserOverrides();
            CostsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The file name is "costs_&lt;version&gt;_&lt;Country&gt;.json". Region "DE", for example,
        /// looks for "costs_&lt;version&gt;_Germany.json". Because RegionCodeToCountry maps unknown
        /// codes to Iceland, a code such as "FR" loads the Iceland file.
        /// </summary>
        private void InitializeFromVersionedData(string regionCode)
        {
            // Try to load from external file first (for versioned data updates)
            string fileName = $"costs_{_currentVersion}_{RegionCodeToCountry(regionCode)}.json";
            string filePath = Path.Combine(_dataPath, fileName);

            // A file that exists but fails to read or parse is only warned about, and loading
            // falls through to the embedded copy.
            if (File.Exists(filePath))
            {
                try
                {
                    string jsonContent = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    ParseCostDataJson(jsonContent);
                    DortaRex.Instance.Info($"[CostDataService] Loaded costs from: {filePath}");
                    return;
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Warn($"[CostDataService] Failed to load {filePath}: {ex.Message}");
                    // Fallback to embedded data
                }
            }

            // Fallback: the versioned file is shipped as an embedded resource, so an
            // installed plugin still loads the full price table. Copy it to disk so the
            // versioned data keeps a writable home.
            if (TryLoadEmbeddedVersionedData(fileName, filePath))
                return;

            DortaRex.Instance.Warn($"[CostDataService] No versioned cost data found for '{fileName}' (on disk or embedded); using the small hardcoded default table for {regionCode}.");

            // Initialize with hardcoded regional defaults
            InitializeDefaults(regionCode);
        }

        /// <summary>
        /// Looks for the same file name under the embedded MaterialData resource prefix. On success
        /// it writes the JSON to destPath, so later loads read the disk copy first. A failed write
        /// is only warned about and the load still counts as a success.
        /// </summary>
        private bool TryLoadEmbeddedVersionedData(string fileName, string destPath)
        {
            string resourceName = "BrasaVan.Sustainability.Resources.MaterialData." + fileName;
            var asm = typeof(CostDataService).Assembly;
            // A missing resource returns false without a warning. The caller then warns before
            // using the hardcoded table.
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return false;
                try
                {
                    string json;
                    using (var sr = new StreamReader(stream, System.Text.Encoding.UTF8))
                        json = sr.ReadToEnd();
                    ParseCostDataJson(json);
                    DortaRex.Instance.Info($"[CostDataService] Loaded costs from embedded resource: {resourceName}");
                    // This inner try keeps a write failure, such as a read-only folder, from
                    // reaching the outer catch and turning a good load into false.
                    try { File.WriteAllText(destPath, json, System.Text.Encoding.UTF8); }
                    catch (Exception cex) { DortaRex.Instance.Warn($"[CostDataService] Loaded embedded costs but could not cache to {destPath}: {cex.Message}"); }
                    return true;
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Warn($"[CostDataService] Failed to load embedded resource {resourceName}: {ex.Message}");
                    return false;
                }
            }
        }

        // Aluminum entries are keyed by their material name; every other entry by its material class.
        private static bool IsOwnClass(string materialName)
            => string.Equals(materialName, "Aluminum", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Adds or overwrites entries by key and never clears first. Callers clear the tables
        /// beforehand when a fresh load is needed. Every entry takes the file's Source and
        /// LastUpdated. Errors are logged and rethrown, so the callers can fall back to the next
        /// data source.
        /// </summary>
        private void ParseCostDataJson(string json)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<CostDataFile>(json);
                if (data?.Materials != null)
                {
                    foreach (var mat in data.Materials)
                    {
                        // Example: a row with class "Metal" and name "Aluminum" is stored under
                        // "Aluminum" and does not overwrite the "Metal" entry. Any other row uses
                        // its class, and a later row with the same key replaces an earlier one.
                        string key = IsOwnClass(mat.MaterialName!) ? mat.MaterialName! : mat.MaterialClass!;
                        // Description takes the material name. FindFirstFieldMatch searches that
                        // name when no class matches.
                        _costs[key] = new CostEntry
                        {
                            MaterialClass = key,
                            UnitCost = mat.UnitCost,
                            Description = mat.MaterialName,
                            Source = data.Source!,
                            LastModified = DateTime.Parse(data.LastUpdated)
                        };
                    }
                }

                // Categories are keyed by Category as written in the file, with no special cases.
                if (data?.Categories != null)
                {
                    foreach (var cat in data.Categories)
                    {
                        _categoryCosts[cat.Category!] = new CostEntry
                        {
                            MaterialClass = cat.Category!,
                            UnitCost = cat.UnitCost,
                            Description = cat.Name,
                            Source = data.Source!,
                            LastModified = DateTime.Parse(data.LastUpdated)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[CostDataService] Error loading cost JSON", ex);
                throw;
            }
        }

        /// <summary>
        /// Codes are matched exactly and case-sensitively, so "de" maps to Iceland like any other
        /// unknown code.
        /// </summary>
        private string RegionCodeToCountry(string regionCode) => regionCode switch
        {
            "IS" => "Iceland",
            "DE" => "Germany",
            "FI" => "Finland",
            "SE" => "Sweden",
            "NO" => "Norway",
            _    => "Iceland"
        };

        /// <summary>
        /// Writes only entries marked "User", together with the region and version at the time.
        /// Failures are logged and swallowed, so a setter still raises CostsChanged after a failed
        /// save.
        /// </summary>
        private void SaveUserOverrides()
        {
            try
            {
                // Table entries are left out, so the settings file holds only the user's changes,
                // which LoadUserOverrides merges back over freshly loaded data.
                var userCosts = _costs.Values.Where(c => c.Source == "User").ToList();
                var userCategoryCosts = _categoryCosts.Values.Where(c => c.Source == "User").ToList();
                
                var data = new CostSettingsData
                {
                    Version = "1.0",
                    LastModified = DateTime.Now,
                    Region = _currentRegion,
                    VersionNumber = _currentVersion,
                    Costs = userCosts,
                    CategoryCosts = userCategoryCosts
                };
                
                var settings = new JsonSerializerSettings { Formatting = Formatting.Indented };
                string json = JsonConvert.SerializeObject(data, settings);
                File.WriteAllText(_settingsPath, json, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[CostDataService] Failed to save cost overrides", ex);
            }
        }

        /// <summary>
        /// Merges the saved "User" entries over the current tables by key, replacing any table
        /// entry with the same key. A missing file leaves the tables as loaded. A read or parse
        /// error is logged and whatever was merged before it stays.
        /// </summary>
        private void LoadUserOverrides()
        {
            try
            {
                if (!File.Exists(_settingsPath))
                    return;

                string json = File.ReadAllText(_settingsPath, System.Text.Encoding.UTF8);
                var data = JsonConvert.DeserializeObject<CostSettingsData>(json);

                // The stored CostEntry objects are the deserialized ones and keep their saved
                // Source, so they stay "User" and are saved again on the next write.
                if (data?.Costs != null)
                {
                    foreach (var cost in data.Costs)
                    {
                        if (!string.IsNullOrEmpty(cost.MaterialClass))
                        {
                            _costs[cost.MaterialClass!] = cost;
                        }
                    }
                    // Set only when the file has a material list, even an empty one. Category-only
                    // files leave the time unchanged.
                    _lastModified = data.LastModified;
                }

                if (data?.CategoryCosts != null)
                {
                    foreach (var catCost in data.CategoryCosts)
                    {
                        if (!string.IsNullOrEmpty(catCost.MaterialClass))
                        {
                            _categoryCosts[catCost.MaterialClass!] = catCost;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[CostDataService] Failed to load cost overrides", ex);
            }
        }

        /// <summary>
        /// Last resort when no versioned file exists on disk or in the assembly. Only IS and DE
        /// have their own figures, and every other code gets Iceland's. For "FI", for example, the
        /// descriptions read "Default for Finland" and the sources "Default (FI)", but the numbers
        /// are the IS ones.
        /// </summary>
        private void InitializeDefaults(string regionCode)
        {
            // Regional defaults: Iceland (default), Germany, etc.
            Dictionary<string, Dictionary<string, double>> regionalDefaults = new()
            {
                { "IS", new Dictionary<string, double> {
                    { "Concrete", 145.0 },
                    { "Metal", 13500.0 },
                    { "Steel", 10000.0 },
                    { "Wood", 850.0 },
                    { "Masonry", 280.0 },
                    { "Glass", 1000.0 },
                    { "Insulation", 150.0 },
                    { "Ceramic", 1800.0 },
                    { "Stone", 2400.0 }
                }},
                { "DE", new Dictionary<string, double> {
                    { "Concrete", 130.0 },
                    { "Metal", 12000.0 },
                    { "Steel", 8500.0 },
                    { "Wood", 750.0 },
                    { "Masonry", 250.0 },
                    { "Glass", 900.0 },
                    { "Insulation", 120.0 },
                    { "Ceramic", 1600.0 },
                    { "Stone", 2100.0 }
                }}
            };

            var defaults = regionalDefaults.ContainsKey(regionCode) 
                ? regionalDefaults[regionCode] 
                : regionalDefaults["IS"]; // Default to Iceland

            // All these entries have sources beginning with "Default", so Resolve flags them as no
            // price. GetCost still returns their numbers, while GetPriceOrZero returns 0.
            foreach (var kv in defaults)
            {
                AddDefault(kv.Key, kv.Value, $"Default for {RegionCodeToCountry(regionCode)}");
            }
        }

        /// <summary>
        /// Overwrites any entry with the same key. The source uses _currentRegion, so SwitchRegion
        /// must update it before loading.
        /// </summary>
        private void AddDefault(string materialClass, double unitCost, string description)
        {
            _costs[materialClass] = new CostEntry
            {
                MaterialClass = materialClass,
                UnitCost = unitCost,
                Description = description,
                Source = $"Default ({_currentRegion})",
                LastModified = DateTime.Now
            };
        }

        /// <summary>
        /// The placeholder used across Resolve and the reference texts: the cost of a table entry
        /// keyed "Generic" when one exists, otherwise 200. A user-set "Generic" cost therefore
        /// changes the placeholder too.
        /// </summary>
        private double GetDefaultCost()
        {
            return _costs.TryGetValue("Generic", out var entry) ? entry.UnitCost : 200.0; // Fallback
        }

        /// <summary>
        /// Lower-cases and strips spaces, dashes and underscores, so "Cast-In Place" and
        /// "cast_in_place" both become "castinplace". Other punctuation, such as "/", is kept.
        /// </summary>
        private string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return name.ToLowerInvariant().Trim().Replace(" ", "").Replace("-", "").Replace("_", "");
        }

        /// <summary>
        /// Raised after every setter, region switch, reset, feed change and RaiseCostsChanged. It
        /// is not raised by the constructor's initial load.
        /// </summary>
        public event EventHandler? CostsChanged;
    }

    // Decides whether the built-in price table may state a figure for a class, based on the
    // embedded policy file (cost_table_policy_v1.json). Classes marked with useTableFigure
    // false are blocked, with the file's stated reason.
    internal static class CostTablePolicy
    {
        /// <summary>
        /// The policy file is read on first use and then kept for the life of the process. The map
        /// holds only blocked classes, keyed by the normalized name, with the file's reason, which
        /// may be null.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string?>> Blocked = new(Load);

        /// <summary>
        /// Same normalization as CostDataService.NormalizeName, plus null handling, so policy names
        /// match however the class is spelled.
        /// </summary>
        private static string Key(string? name)
            => (name ?? string.Empty).ToLowerInvariant().Trim().Replace(" ", "").Replace("-", "").Replace("_", "");

        /// <summary>
        /// Null or empty normalizes to "", which is blocked only if the file lists such a name.
        /// </summary>
        public static bool Allowed(string? materialClass) => !Blocked.Value.ContainsKey(Key(materialClass));

        /// <summary>
        /// Builds the reference text for a blocked class. The listed reason is appended in
        /// parentheses when present, otherwise the sentence ends with a period. A null or blank
        /// class is named "this class".
        /// </summary>
        public static string Reason(string? materialClass)
        {
            string key = string.IsNullOrWhiteSpace(materialClass) ? "this class" : materialClass!;
            // The return value is ignored. An unlisted class leaves listed null and gets the plain
            // sentence.
            Blocked.Value.TryGetValue(Key(materialClass), out var listed);
            return $"No price for {key}: the built-in price table's figure has no source that can be checked"
                + (string.IsNullOrWhiteSpace(listed) ? "." : $" ({listed})");
        }

        /// <summary>
        /// A missing resource, a missing "classes" object or a read error all give an empty map or
        /// a partly filled one. With an empty map every class is allowed.
        /// </summary>
        private static Dictionary<string, string?> Load()
        {
            var blocked = new Dictionary<string, string?>(StringComparer.Ordinal);
            try
            {
                var asm = typeof(CostDataService).Assembly;
                using (var stream = asm.GetManifestResourceStream("BrasaVan.Sustainability.Resources.MaterialData.cost_table_policy_v1.json"))
                {
                    if (stream == null) return blocked;
                    string json;
                    using (var sr = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                        json = sr.ReadToEnd();
                    var root = Newtonsoft.Json.Linq.JObject.Parse(json);
                    // Only a "classes" object of class-name properties is read. Any other shape is
                    // treated as having no policy.
                    if (root["classes"] is not Newtonsoft.Json.Linq.JObject classes) return blocked;
                    foreach (var entry in classes.Properties())
                    {
                        // A class is blocked only when useTableFigure is present and false. An
                        // absent flag means allowed.
                        bool allowed = entry.Value["useTableFigure"] == null
                            || Newtonsoft.Json.Linq.Extensions.Value<bool>(entry.Value["useTableFigure"]!);
                        if (!allowed)
                            blocked[Key(entry.Name)] = entry.Value["reason"]?.Value<string>();
                    }
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"[CostDataService] Could not read cost_table_policy_v1.json: {ex.Message}");
            }
            return blocked;
        }
    }

    /// <summary>
    /// One cost row, shared by both tables and the settings file. UnitCost is EUR per m³ for
    /// material classes. For categories it is per unit.
    /// </summary>
    public class CostEntry
    {
        public string? MaterialClass { get; set; }
        public double UnitCost { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// An entry deserialized without a Source keeps "Default", which IsDefaultEntry treats as a
        /// placeholder with no price.
        /// </summary>
        public string Source { get; set; } = "Default";
        public DateTime LastModified { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// Shape of cost_settings.json as written by SaveUserOverrides. Version is always "1.0", and
    /// VersionNumber holds the table version current when saving.
    /// </summary>
    public class CostSettingsData
    {
        public string? Version { get; set; }
        public DateTime LastModified { get; set; }
        public string? Region { get; set; }
        public string? VersionNumber { get; set; }
        public List<CostEntry>? Costs { get; set; }
        public List<CostEntry>? CategoryCosts { get; set; }
    }

    // Classes for loading versioned cost data from JSON files
    public class CostDataFile
    {
        /// <summary>
        /// LastUpdated is passed to DateTime.Parse, so it must be a parseable date, and it stamps
        /// every entry from the file.
        /// </summary>
        public string? Version { get; set; }
        public string? LastUpdated { get; set; }
        public string? Source { get; set; }
        public List<CostMaterialEntry>? Materials { get; set; }
        public List<CostCategoryEntry>? Categories { get; set; }
    }

    /// <summary>
    /// MaterialName becomes the entry's Description and, for "Aluminum", also its key.
    /// </summary>
    public class CostMaterialEntry
    {
        public string? MaterialClass { get; set; }
        public string? MaterialName { get; set; }
        public double UnitCost { get; set; }
    }

    /// <summary>
    /// Category is the key in the category table, and Name becomes the Description.
    /// </summary>
    public class CostCategoryEntry
    {
        public string? Category { get; set; }
        public string? Name { get; set; }
        public double UnitCost { get; set; }
    }

    /// <summary>
    /// Outcome of a cost import, with counts of updated and added entries, warning texts and the
    /// rows read. The lists start empty, not null.
    /// </summary>
    public class ImportResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int Updated { get; set; }
        public int Added { get; set; }
        public List<string> Warnings { get; set; } = new();
        public List<ImportedCostRow> ImportedRows { get; set; } = new();
    }

    /// <summary>
    /// One imported cost row. Scope tells whether it targets a material class or a category, and
    /// which of MaterialClass or Category applies.
    /// </summary>
    public class ImportedCostRow
    {
        public string? Scope { get; set; } // material or category
        public string? Family { get; set; }
        public string? TypeName { get; set; }
        public string? RevitMaterial { get; set; }
        public string? MappedMaterial { get; set; }
        public string? MaterialClass { get; set; }
        public string? Category { get; set; }
        public double UnitCost { get; set; }
        public string? Unit { get; set; }
    }
}
