/*
 * Resolves material mappings that have no mapping yet. It fetches the region's cost product feed
 * and sends every row to the server in one batch match request. Each row then goes to
 * PredictAndAssignMaterialTaskAsync along with the match results and the feed. Either remote call
 * can fail without stopping the run: a failed feed becomes an empty product list, and a failed
 * match leaves the match dictionary with whatever was collected. Rows still reach the prediction
 * step either way.
 */
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        private async Task<IEnumerable<CarbonMaterialMapping>> ProcessUnmappedMaterialsAsync(
            IEnumerable<CarbonMaterialMapping> unmapped)
        {
            var regionCode = ExtractRegionCode(SelectedRegion);

            // A null response from GetProductsAsync is turned into an empty array by the ?? below,
            // so the Count in the log line and the later consumers never see null.
            IReadOnlyList<BrasaVan.WPF.Services.SustainabilityEngineClient.PriceFeedProduct>? costProducts = null;
            try
            {
                costProducts = (IReadOnlyList<BrasaVan.WPF.Services.SustainabilityEngineClient.PriceFeedProduct>?)
                               (await _sustainabilityEngineClient
                                    .GetProductsAsync(
                                        regionCode,
                                        null,
                                        default))?
                    .ToList()
                    ?? Array.Empty<BrasaVan.WPF.Services.SustainabilityEngineClient.PriceFeedProduct>();
                DortaRex.Instance.Info(
                    $"[Lookup] Cost feed: {costProducts.Count} products for region '{regionCode}'");
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn(
                    $"[Lookup] Cost feed unavailable - proceeding ECI-only: {ex.Message}");
                // Falls back to an empty list so the prediction step still gets a non-null product
                // list and works without cost data.
                costProducts = Array.Empty<BrasaVan.WPF.Services.SustainabilityEngineClient.PriceFeedProduct>();
            }

            // Materialized once so each row keeps a fixed position; the query keys built below
            // depend on those positions.
            var unmappedCostable = unmapped.ToList();
            var serverMatch =
                new Dictionary<
                    BrasaVan.Sustainability.Contracts.Domain.CarbonMaterialMapping,
                    BrasaVan.WPF.Services.SustainabilityEngineClient.MaterialMatchResult>();
            if (unmappedCostable.Count > 0)
            {
                try
                {
                    // Each query's Key is its row index as an invariant-culture string, for
                    // example "2" for the third row, so results can be mapped back to their rows.
                    var queries = unmappedCostable
                        .Select((m, i) => new BrasaVan.WPF.Services.SustainabilityEngineClient
                                              .MaterialMatchQuery
                        {
                            Key = i.ToString(
                                System.Globalization.CultureInfo.InvariantCulture),
                            MaterialClass =
                                BrasaVan.Sustainability.Services.MaterialClassLocalizer
                                    .Normalize(m.MaterialClass),
                            MaterialName =
                                BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                                    m.OriginalRevitMaterialName,
                                    m.FamilyName,
                                    m.FamilyTypeName),
                            Category = m.Category,
                            TypeName = m.FamilyTypeName
                        })
                        .ToList();
                    var results = await _sustainabilityEngineClient
                        .MatchMaterialsAsync(
                            regionCode,
                            queries,
                            default,
                            ModelLanguageCode);
                    foreach (var result in results)
                    {
                        // Skips results whose key does not parse or is out of range; with three
                        // rows, key "5" is ignored. A repeated key overwrites the earlier result.
                        if (int.TryParse(result.Key, out var qIndex)
                            && qIndex >= 0
                            && qIndex < unmappedCostable.Count)
                        {
                            serverMatch[unmappedCostable[qIndex]] = result;
                        }
                    }
                    // Only results with a non-null Match count as matched, so the two numbers can
                    // differ even when every query returned a result.
                    DortaRex.Instance.Info(
                        $"[Lookup] Server match: " +
                        $"{serverMatch.Values.Count(r => r.Match != null)}/{unmappedCostable.Count} matched");
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Warn(
                        $"[Lookup] Server match failed, rows stay as they are: {ex.Message}");
                }
            }

            // The same three-slot semaphore is passed to every per-row task.
            var semaphore = new SemaphoreSlim(3);
            var sortingTasks = unmappedCostable.Select(m =>
                PredictAndAssignMaterialTaskAsync(m, semaphore, serverMatch, costProducts));
            // WhenAll returns results in input order; an exception from any row task propagates
            // out of this method.
            var processedResults = await Task.WhenAll(sortingTasks);
            // Rows whose task returned null are dropped from the result.
            return processedResults.Where(r => r != null);
        }
    }
}
