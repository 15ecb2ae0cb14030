/*
 * Adapts the EC3 search engine to the material-database client interface, passing a token fixed at
 * construction with every search. Results can optionally be narrowed by
 * `Ec3Client.FilterToKnownEn15804Editions`, and any exception thrown during a search is logged and
 * turned into an empty list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;
using Ec3Search = BrasaVan.Sustainability.Integrations.Ec3EpdSearchEngine;

namespace BrasaVan.Sustainability.Integrations
{
    public class Ec3ServerClient : IMaterialDatabaseClient
    {
        private readonly Ec3Search _engine;
        private readonly string _apiToken;
        private readonly CalculationLogger _logger;
        private readonly bool _restrictToKnownEn15804Only;

        public string DatabaseName => "EC3 Global EPDs";
        public string[] SupportedRegions => new[] { "Global", "US", "EU", "UK", "CA", "AU" };

        internal bool RestrictToKnownEn15804Only => _restrictToKnownEn15804Only;

        public Ec3ServerClient(
            Ec3Search engine,
            string apiToken,
            CalculationLogger logger,
            bool restrictToKnownEn15804Only = false)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            // A null token is stored as empty, so the engine logs its missing-token warning and
            // returns an empty list instead of calling EC3.
            _apiToken = apiToken ?? string.Empty;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _restrictToKnownEn15804Only = restrictToKnownEn15804Only;
        }

        public async Task<List<MaterialData>> SearchMaterialAsync(
            string name = null, string category = null, int maxResults = 30)
        {
            // Built only for log messages, with the same precedence as the engine: a non-null name
            // wins even when it is blank.
            var query = (name ?? category ?? "").Trim();
            try
            {
                // Guards against a null list so the filter and the count below always have a list
                // to work on.
                var results = await _engine.SearchMaterialAsync(_apiToken, name, category, maxResults)
                    ?? new List<MaterialData>();
                if (_restrictToKnownEn15804Only)
                {
                    var before = results.Count;
                    results = Ec3Client.FilterToKnownEn15804Editions(results);
                    // Logs kept versus fetched, e.g. "12/30 kept" when 12 of 30 rows pass the
                    // edition filter.
                    _logger.LogInfo($"[EC3] Restricted to known EN15804 editions: {results.Count}/{before} kept for '{query}'");
                }
                _logger.LogInfo($"[EC3] {results.Count} results for '{query}'");
                return results;
            }
            catch (Exception ex)
            {
                // This also catches failures inside the filter, so callers never see an exception
                // from a search.
                _logger.LogError($"[EC3] Search failed for '{query}': {ex.Message}");
                return new List<MaterialData>();
            }
        }
    }
}
