/*
 * Implements IMaterialDatabaseClient over a local Ökobaudat cache and performs no lookups of its
 * own. The first search, or a forced refresh, initializes the cache. Each cached hit is then
 * mapped into a MaterialData, with its GWP split, EPD stage, UUID and classification carried over.
 * Search errors are logged and swallowed, so callers get whatever list was built.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using BrasaVan.Sustainability.Interfaces;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Sustainability.Integrations
{
    /// <summary>
    /// Client for Ökobaudat - German environmental database (open source)
    /// Download: https://www.oekobaudat.de/no_cache/datenbankdownload.html
    /// </summary>
    public class OekobaudatClient : IMaterialDatabaseClient
    {
        private readonly OekobaudatCacheService _cache;
        private readonly CalculationLogger _logger;
        
        public string DatabaseName => "Ökobaudat (Germany)";
        public string[] SupportedRegions => new[] { "DE", "AT", "CH", "Central Europe" };

        /// <summary>
        /// Set only after the cache call succeeds, so a failed initialization is retried on the
        /// next search. The guard is a plain field with no locking.
        /// </summary>
        private bool _isInitialized = false;

        public OekobaudatClient(CalculationLogger logger, string cacheDirectory = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _cache = new OekobaudatCacheService(logger, cacheDirectory);
        }

        /// <summary>
        /// Search for a material by name
        /// </summary>
        public async Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10)
        {
            // Initialize cache if needed
            if (!_isInitialized)
            {
                // This call sits outside the try, so an initialization failure reaches the caller
                // instead of being logged.
                await _cache.EnsureInitializedAsync();
                _isInitialized = true;
            }

            var results = new List<MaterialData>();

            try
            {
                // If no name but category is provided, try searching by category
                if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(category))
                {
                    _logger.LogInfo($"[Ökobaudat] Searching by category: '{category}'");
                    // A category-only search uses the category as the name as well, so the log and
                    // warning lines below show it as the name.
                    name = category; // Use category as the search name
                }

                // Get from cache
                var cachedMaterials = _cache.Search(name, category, maxResults);

                _logger.LogInfo($"[Ökobaudat] Found {cachedMaterials.Count} materials for '{name}' / '{category}'");

                // An exception while mapping, such as a null EnglishName, stops the loop, and the
                // rows mapped so far are still returned.
                foreach (var material in cachedMaterials)
                {
                    // The normalized name is lower-cased with spaces removed. Cost is fixed at 0
                    // and SourceDate is the local time of mapping, not of the dataset.
                    results.Add(new MaterialData
                    {
                        Name = material.EnglishName,
                        NormalizedName = material.EnglishName.ToLower().Replace(" ", ""),
                        Category = material.Category,
                        EmbodiedCarbon = material.EmbodiedCarbon,
                        CarbonUnit = material.CarbonUnit,
                        EpdStage = material.EpdStage,  // Preserve the EPD Information Modules exactly
                        GwpFossil = material.GwpFossil,
                        GwpBiogenic = material.GwpBiogenic,
                        GwpLuluc = material.GwpLuluc,
                        Density = material.Density,
                        Cost = 0,
                        Confidence = material.Confidence,
                        Source = "Ökobaudat (Germany)",
                        SourceDate = DateTime.Now,
                        RecordIdentifier = material.UUID,
                        Description = material.Description,
                        Applicability = material.Applicability,
                        Composition = material.Composition,
                        ClassificationPath = OekobaudatCategoryNames.ToEnglish(material.Classification),
                        DatasetKind = material.DatasetKind,
                        Notes = $"UUID: {material.UUID} | {material.ConversionNote} | Classification: {material.ClassificationId}"
                    });
                }

                if (results.Count > 0)
                {
                    _logger.LogInfo($"[Ökobaudat] ✓ Top result: {results[0].Name} " +
                        $"({results[0].EmbodiedCarbon:F2} {results[0].CarbonUnit}, confidence: {results[0].Confidence:F2})");
                }
                else
                {
                    _logger.LogWarning($"[Ökobaudat] ✗ No results found for '{name}'");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged and no exception object is passed, so the stack trace
                // is lost.
                _logger.LogError($"[Ökobaudat] Search failed: {ex.Message}", null);
            }

            return results;
        }
        
        /// <summary>
        /// Force refresh the cache (re-fetch from API)
        /// </summary>
        public async Task ForceRefreshCacheAsync()
        {
            await _cache.ForceRefreshAsync();
            // The flag is set so the next search doesn't initialize the cache again right after a
            // refresh.
            _isInitialized = true;
        }
    }
}
