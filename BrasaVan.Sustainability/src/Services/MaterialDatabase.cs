using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;

namespace BrasaVan.Sustainability.Services
{
    // Generic in-memory material database.
    public class MaterialDatabase
    {
        /// <summary>
        /// Keyed by NormalizedName, with at most one material per key. A later insert under the
        /// same key replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, MaterialData> _cache;
        private readonly Dictionary<string, (double carbon, double cost)> _categoryAverages;
        /// <summary>
        /// Set only by MarkLoaded. While null, IsDatabaseLoaded reports defaults and
        /// GetDatabasePath returns "None".
        /// </summary>
        private string _currentDatabasePath;
        private DateTime _lastLoaded;

        public MaterialDatabase()
        {
            _cache = new Dictionary<string, MaterialData>();
            _categoryAverages = new Dictionary<string, (double carbon, double cost)>();
            InitializeDefaults();
        }

        /// <summary>
        /// Marks the database as loaded from the specified path and timestamps the load. Invoked by the provider after a successful ingest.
        /// </summary>
        public void MarkLoaded(string path)
        {
            _currentDatabasePath = path;
            // Local time, shown as-is by GetDatabaseInfo.
            _lastLoaded = DateTime.Now;
        }

        /// <summary>
        /// Clears all cached materials and category averages.
        /// </summary>
        public void ClearAll()
        {
            // This also drops the class defaults, so FindMaterial returns null until materials are
            // upserted again. ResetToDefaults reseeds instead.
            _cache.Clear();
            _categoryAverages.Clear();
        }

        /// <summary>
        /// Resets the database to its built-in defaults.
        /// </summary>
        public void ResetToDefaults()
        {
            _cache.Clear();
            _categoryAverages.Clear();
            InitializeDefaults();
        }

        /// <summary>
        /// Inserts or updates a material in the cache.
        /// </summary>
        /// <param name="material">The material to upsert; a null reference is ignored.</param>
        public void UpsertMaterial(MaterialData material)
        {
            if (material == null) return;

            // The key is written onto the caller's object itself.
            if (string.IsNullOrEmpty(material.NormalizedName))
                material.NormalizedName = NormalizeName(material.Name);

            // A material whose name normalises to a class name, e.g. "Concrete", replaces that
            // class's default entry.
            _cache[material.NormalizedName] = material;
        }

        /// <summary>
        /// Sets the average embodied carbon and cost for a category.
        /// </summary>
        public void SetCategoryAverage(string category, double carbon, double cost)
        {
            // Keys compare case-sensitively, so "Concrete" and "concrete" are separate categories.
            if (string.IsNullOrEmpty(category)) return;

            _categoryAverages[category] = (carbon, cost);
        }

        /// <summary>
        /// Returns true when a database other than built-in defaults has been loaded.
        /// </summary>
        public bool IsDatabaseLoaded()
        {
            return !string.IsNullOrEmpty(_currentDatabasePath);
        }

        /// <summary>
        /// Returns a human-readable summary of the currently loaded database state.
        /// </summary>
        public string GetDatabaseInfo()
        {
            if (!IsDatabaseLoaded())
                return $"Using defaults | Materials: {_cache.Count}";

            return $"Loaded: {_lastLoaded:yyyy-MM-dd HH:mm} | Materials: {_cache.Count} | Categories: {_categoryAverages.Count}";
        }

        /// <summary>
        /// Returns the path of the loaded database, or "None" when only defaults are present.
        /// </summary>
        public string GetDatabasePath()
        {
            return _currentDatabasePath ?? "None";
        }

        /// <summary>
        /// Finds a material by name, material class, then category, in that order (exact match, then substring, then category-restricted substring).
        /// </summary>
        /// <param name="materialClass">The authored material class (may be null or empty).</param>
        /// <param name="name">The authored material name (may be null or empty).</param>
        /// <param name="category">The material category used as a final fallback (may be null or empty).</param>
        /// <returns>The best-matching material, or null when none is found.</returns>
        public MaterialData FindMaterial(string materialClass, string name, string category)
        {
            string normalizedName = NormalizeName(name);
            if (!string.IsNullOrEmpty(normalizedName))
            {

                // Example: "Ready-Mix Concrete" normalises to "readymixconcrete". There is no
                // exact key, but the partial step finds the "concrete" default because the query
                // contains it.
                if (_cache.TryGetValue(normalizedName, out var exactMatch))
                    return exactMatch;

                // Matches in either direction and takes whichever entry the dictionary enumerates
                // first, with no ranking by closeness. Every cached entry has a non-null
                // NormalizedName, so Contains never throws here.
                var partialMatch = _cache.Values.FirstOrDefault(m =>
                    m.NormalizedName.Contains(normalizedName) ||
                    normalizedName.Contains(m.NormalizedName));

                if (partialMatch != null)
                    return partialMatch;
            }

            // Reached only when the name is empty or matched nothing. The class gets NormalizeName
            // alone, so "Steel" hits the "steel" default.
            if (!string.IsNullOrEmpty(materialClass))
            {
                string normalizedClass = NormalizeName(materialClass);

                if (_cache.TryGetValue(normalizedClass, out var classMatch))
                    return classMatch;

                var classMatchPartial = _cache.Values.FirstOrDefault(m =>
                    m.NormalizedName.Contains(normalizedClass) ||
                    normalizedClass.Contains(m.NormalizedName));

                if (classMatchPartial != null)
                    return classMatchPartial;
            }

            if (!string.IsNullOrEmpty(category))
            {
                // The filter compares the raw category exactly, while the substring test uses the
                // normalised form. Default entries carry their class as Category, so "Concrete"
                // finds the concrete default but "concrete" finds nothing.
                string normalizedCategory = NormalizeName(category);
                var result = _cache.Values
                    .Where(m => m.Category == category)
                    .FirstOrDefault(m =>
                        m.NormalizedName.Contains(normalizedCategory) ||
                        normalizedCategory.Contains(m.NormalizedName));

                // Last step: a null here is the overall result.
                return result;
            }

            return null;
        }

        /// <summary>
        /// Fetches the live stock for every material class from the engine's EC3 search and merges the
        /// records with a carbon figure into the cache. False, with the cache unchanged, when the source
        /// is unreachable or returns nothing.
        /// </summary>
        public async Task<bool> TryRefreshLiveAsync()
        {
            try
            {
                var client = Ec3Client.CreateFromAppSettings(new CalculationLogger());
                var fresh = new List<MaterialData>();
                foreach (var cls in ClassReferenceValues.All.Select(c => c.MaterialClass).Distinct(StringComparer.OrdinalIgnoreCase))
                    fresh.AddRange((await client.SearchMaterialAsync(cls, null, 10) ?? new List<MaterialData>()).Where(m => m != null && m.EmbodiedCarbon > 0));
                if (fresh.Count == 0) return false;
                foreach (var m in fresh) UpsertMaterial(m);
                return true;
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Warn("[MaterialDatabase] Live stock not refreshed (offline): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the (average embodied carbon, average cost) for a category, or (0, 0) when the category is unknown.
        /// </summary>
        /// <param name="category">The material category to look up (may be null or empty).</param>
        /// <returns>The category's average carbon and cost; zeros when unavailable.</returns>
        public (double avgCarbon, double avgCost) GetCategoryAverage(string category)
        {
            // Unknown, null and empty categories all give (0, 0), which callers cannot tell from a
            // real zero average.
            if (!string.IsNullOrEmpty(category) && _categoryAverages.TryGetValue(category, out var avg))
                return avg;

            return (0, 0);
        }

        /// <summary>
        /// Returns all cached materials, ordered by category then name.
        /// </summary>
        public List<MaterialData> GetAllMaterials()
        {
            return _cache.Values.OrderBy(m => m.Category).ThenBy(m => m.Name).ToList();
        }

        /// <summary>
        /// Returns the distinct, alphabetically sorted list of known categories.
        /// </summary>
        public List<string> GetAllCategories()
        {
            return _categoryAverages.Keys.OrderBy(c => c).ToList();
        }

        /// <summary>
        /// Normalises a material name for cache keys; it lower-cases and strips spaces, hyphens and underscores so substring matching has a stable baseline.
        /// </summary>
        public static string NormalizeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            // Example: " Cross-Laminated_Timber " becomes "crosslaminatedtimber". Tabs and other
            // whitespace inside the name are kept.
            return name.ToLowerInvariant()
                      .Trim()
                      .Replace(" ", "")
                      .Replace("-", "")
                      .Replace("_", "");
        }

        /// <summary>
        /// Seeds only the material cache. Category averages stay empty, so GetAllCategories returns
        /// nothing until SetCategoryAverage is called.
        /// </summary>
        private void InitializeDefaults()
        {
            // Each fallback is derived from ClassReferenceValues: the generic answer
            // for a class is that class's own reference row.
            foreach (var cls in ClassReferenceValues.All)
            {
                // MaterialId counts entries already cached, giving 1, 2, 3 in row order. If two
                // rows normalise to the same key, the later replaces the earlier and the next id
                // repeats a number.
                var generic = new MaterialData
                {
                    MaterialId = _cache.Count + 1,
                    Name = cls.RecordName ?? cls.MaterialClass,
                    NormalizedName = NormalizeName(cls.MaterialClass),
                    RecordIdentifier = cls.RecordId,
                    EmbodiedCarbon = cls.Carbon,
                    CarbonUnit = cls.CarbonUnit,
                    EpdStage = cls.RecordName != null ? "EN15804+A2" : "Unknown",
                    Density = cls.Density,
                    Confidence = 0.30, // class-level only
                    Category = cls.MaterialClass,
                    Source = "Class estimate",
                    SourceDate = DateTime.Parse("2026-11-14", System.Globalization.CultureInfo.InvariantCulture),
                    Notes = cls.Citation
                };

                _cache[generic.NormalizedName] = generic;
            }
        }
    }
}
