using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Places the mapped values a sandwich panel uses from a per-layer record name:
    /// each chosen layer's carbon value and the core's density (Richtlinie 02.1.13, Part 4).
    ///
    /// The core's density cannot be looked up afterwards — its record name is no product, and
    /// search used to hand back whichever product shared a word with it, wearing that
    /// product's database as the source.
    ///
    /// Derived, not stored: resolution runs each search at most once here, and fills in
    /// nothing when a record name is held by several databases — two of whose values could
    /// differ — or by none, where writing a placement would invite the very search this
    /// mechanism exists to avoid.
    /// </summary>
    public sealed class RecordDatabaseResolver
    {
        private readonly CalculationLogger _logger;
        private readonly Func<IReadOnlyList<IMaterialDatabaseClient>> _clients;

        /// <summary>Covers the duplicate names a generic search term returns; a record name is
        /// specific enough that a larger page buys nothing, and this path must stay fast.</summary>
        private const int CandidatesPerSearch = 25;

        /// <summary>Label a combined-database search puts in the source slot.</summary>
        private const string SearchScopePrefix = "Combined";

        /// <summary>
        /// The client list is supplied as a function and fetched once per ResolveAsync call, not at
        /// construction.
        /// </summary>
        public RecordDatabaseResolver(CalculationLogger logger, Func<IReadOnlyList<IMaterialDatabaseClient>> clients)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _clients = clients ?? throw new ArgumentNullException(nameof(clients));
        }

        /// <summary>
        /// A database a host stored on a value, as distinct from a search-scope label.
        ///
        /// The search scope arrives in exactly the field being read here — a combined-database
        /// search returns values in that slot, prefixed "Combined". A label is therefore not
        /// evidence of where the record came from.
        /// </summary>
        public static bool IsRecordedSource(string source) =>
            !string.IsNullOrWhiteSpace(source) &&
            !source.TrimStart().StartsWith(SearchScopePrefix, StringComparison.OrdinalIgnoreCase);

        /// <returns>How many values were placed</returns>
        public async Task<int> ResolveAsync(IEnumerable<ElementData> elements)
        {
            // Both values that ride on a record name, and the assignment that names its source.
            var open = new List<(string Record, Action<string> Assign)>();
            // Null sequences and null elements are skipped rather than rejected.
            foreach (var elem in elements ?? Enumerable.Empty<ElementData>())
            {
                if (elem == null) continue;

                // Queued only when there is a carbon value, no recorded database and a record
                // name. A real stored source is never overwritten, but a "Combined" scope label
                // is.
                if (elem.EmbodiedCarbon > 0 && !IsRecordedSource(elem.CarbonDatabaseSourceOverride)
                    && !string.IsNullOrWhiteSpace(elem.MatchedRecordName))
                {
                    var target = elem;
                    // The assignment runs only after every search has finished, so nothing changes
                    // while searching.
                    open.Add((target.MatchedRecordName.Trim(), s => target.CarbonDatabaseSourceOverride = s));
                }

                foreach (var layer in elem.Layers ?? Enumerable.Empty<MaterialLayer>())
                {
                    if (layer == null) continue;
                    if (layer.EmbodiedCarbonKgCo2eM3Override.HasValue && !IsRecordedSource(layer.DatabaseSourceOverride)
                        && !string.IsNullOrWhiteSpace(layer.RecordNameOverride))
                    {
                        var target = layer;
                        open.Add((target.RecordNameOverride.Trim(), s => target.DatabaseSourceOverride = s));
                    }
                }
            }
            if (open.Count == 0) return 0;

            // One search per distinct record name, at most.
            var clients = _clients();
            // Case-insensitive, so record names that differ only in case share one search and one
            // result.
            var homes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in open.Select(o => o.Record).Distinct(StringComparer.OrdinalIgnoreCase))
                homes[record] = await FindSingleHomeAsync(record, clients);

            int resolved = 0;
            foreach (var (record, assign) in open)
            {
                // Always present, because the keys were built from the same open list.
                var home = homes[record];
                // Null means zero or several databases hold the name. The value keeps its current
                // source.
                if (home == null) continue;
                assign(home);
                resolved++;
            }

            _logger.LogInfo($"[RecordDatabaseResolver] {resolved} of {open.Count} mapped value(s) without a recorded " +
                            $"database were placed by their record name");
            return resolved;
        }

        private async Task<string> FindSingleHomeAsync(string record, IReadOnlyList<IMaterialDatabaseClient> clients)
        {
            // A counter would treat a client polled twice as two distinct homes and leave its
            // values unplaced where the dictionary says exactly one database holds the name.
            var homes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var client in clients)
            {
                List<MaterialData> hits;
                try
                {
                    // No category filter, and at most CandidatesPerSearch hits per client.
                    hits = await client.SearchMaterialAsync(record, null, CandidatesPerSearch);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"[RecordDatabaseResolver] {client.DatabaseName} could not be searched for " +
                                       $"'{record}': {ex.Message}");
                    // A client that throws is logged and skipped. The remaining clients still
                    // decide the result.
                    continue;
                }

                foreach (var hit in hits ?? new List<MaterialData>())
                {
                    // Only an exact name match counts, ignoring case and surrounding spaces.
                    // Looser search hits are discarded.
                    if (hit == null || !string.Equals(hit.Name?.Trim(), record, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The hit's own Source is preferred. The client's name is used only when the
                    // hit carries none.
                    homes.Add(string.IsNullOrWhiteSpace(hit.Source) ? client.DatabaseName : hit.Source);
                }
            }

            // Exactly one distinct database is required. Zero or two or more leave the value
            // generic.
            if (homes.Count == 1) return homes.First();

            _logger.LogInfo(homes.Count == 0
                ? $"[RecordDatabaseResolver] '{record}' was found in no database; it stays generic"
                : $"[RecordDatabaseResolver] '{record}' is held by {homes.Count} databases " +
                  $"({string.Join(", ", homes)}); it stays generic");
            return null;
        }
    }
}
