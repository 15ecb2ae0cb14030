using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;

namespace BrasaVan.Sustainability.Integrations;

/// <summary>
/// Searches several Environmental Product Declaration (EPD) sources at once and hands
/// back the combined result set.
/// A single failing source never takes the query down with it.
/// </summary>
public class CompositeMaterialDatabaseClient : IMaterialDatabaseClient
{
    private readonly IReadOnlyList<IMaterialDatabaseClient> _sources;

    public CompositeMaterialDatabaseClient(IEnumerable<IMaterialDatabaseClient> sources)
    {
        // A null sequence and null entries are both dropped, so an empty or all-null input reaches
        // the check below and throws.
        _sources = (sources ?? Enumerable.Empty<IMaterialDatabaseClient>())
            .Where(source => source != null)
            .ToList();
        if (_sources.Count == 0)
            throw new ArgumentException("CompositeMaterialDatabaseClient requires at least one inner client.", nameof(sources));
    }

    /// <summary>The wrapped clients, in the order they were supplied.</summary>
    public IReadOnlyList<IMaterialDatabaseClient> Sources => _sources;

    public string DatabaseName => "Combined (" + string.Join(" + ", _sources.Select(s => s.DatabaseName)) + ")";

    /// <summary>
    /// Case-insensitive Distinct keeps the first spelling seen, so "FI" and "fi" collapse to one
    /// entry.
    /// </summary>
    public string[] SupportedRegions =>
        _sources.SelectMany(s => s.SupportedRegions ?? Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    public async Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10)
    {
        // Every source runs in parallel; a failure degrades to "no matches from that
        // source" so one slow or dead service cannot stall the whole query.
        var tasks = _sources.Select(async source =>
        {
            // maxResults goes to each source, so three sources can return up to 3 × maxResults
            // records, with no deduplication across sources.
            try { return await source.SearchMaterialAsync(name, category, maxResults); }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"[Combined] {source.DatabaseName} search failed for '{name}': {ex.Message}");
                return new List<MaterialData>();
            }
        });
        // WhenAll keeps source order, so merged results stay grouped by source in supply order.
        var perSource = await Task.WhenAll(tasks);
        return perSource
            .SelectMany(results => results ?? new List<MaterialData>())
            .ToList();
    }
}
