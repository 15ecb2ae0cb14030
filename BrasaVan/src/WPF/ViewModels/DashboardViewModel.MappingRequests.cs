using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.AI.Services;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Upstream-first scan (SustainabilityPlugin#25, epic #23): the data a calculation needs comes
        /// from the scan's resolution pass — Assembly Code primary with config fallback — instead of a
        /// blocking live-catalog load. Mapping/reconcile overlays are the same as always. When no
        /// upstream source is configured, every element is simply Unmapped and the user maps by hand
        /// with AI + EC3 as the tools — there is no catalog to "load" and nothing to wait for.
        /// </summary>
        private async Task<IEnumerable<BrasaVan.Sustainability.Contracts.Domain.ElementData>> EnsureElementsAsync()
        {
            // The scan runs with CancellationToken.None, so a started scan cannot be cancelled
            // from here and always runs to completion or throws.
            var elements = await _scanner.ScanAsync(CancellationToken.None);
            // The mapping scope is activated before any overlay is applied, so the mapping,
            // instance and layer passes below all work against the scope of these elements.
            ActivateMappingScope(elements);

            // Overlay order is fixed: saved mappings, then per-instance overrides, then layer
            // overrides. The layer pass is skipped entirely when that service is null.
            _carbonMappingService!.ApplyMappingsToElements(elements);
            _instanceOverrideService!.ApplyOverridesToElements(elements);
            _layerOverrideService?.ApplyOverridesToElements(elements);

            // The cache is assigned only after every overlay has run, so readers of
            // _currentElements never see a half-applied set.
            _currentElements = elements; // cache for downstream use
            return elements;
        }

        /// <summary>
        /// Compare-path entry point. Capture only reads the cache, so ensure it's populated
        /// before taking a snapshot (no-op while a calculation is already running).
        /// </summary>
        private async Task HydrateForCompareAsync()
        {
            // While a calculation is already running, this returns at once without waiting for it,
            // so a snapshot taken right after may read the cache as it stands.
            if (IsCalculating) return;
            await CalculateAsync();
        }

        // ==================== BATCH AI AUTO-MAP ====================

        /// <summary>
        /// Asks the sustainability-engine for the match and its alternatives for each mapping row,
        /// keyed by the row's mapping key.
        /// </summary>
        private async Task<IReadOnlyDictionary<string, BrasaVan.Sustainability.Matching.MappingAlternativesEntry>> ResolveAlternativesAsync(
            IEnumerable<BrasaVan.Sustainability.Contracts.Domain.CarbonMaterialMapping> mappings)
        {
            // Each row is resolved against the engine with the SAME multi-term query
            // its auto-map maps with (#17). The engine's scores are then real — the editor reads
            // them, and model-language rows (#59) carry the picks' real provider names.
            var list = mappings.ToList();
            // Each query carries the row's MappingKey as Key. Answers are joined back to rows by
            // that key, not by position.
            var queries = list.Select(m => new SustainabilityEngineClient.MaterialMatchQuery
            {
                Key = m.MappingKey,
                MaterialClass = BrasaVan.Sustainability.Services.MaterialClassLocalizer.Normalize(m.MaterialClass),
                MaterialName = BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                    m.OriginalRevitMaterialName, m.FamilyName, m.FamilyTypeName),
                Category = m.Category,
                TypeName = m.FamilyTypeName,
            }).ToList();
            var answers = new Dictionary<string, BrasaVan.Sustainability.Matching.MappingAlternativesEntry>();
            foreach (var r in await _sustainabilityEngineClient.MatchMaterialsAsync(
                ExtractRegionCode(SelectedRegion), queries, CancellationToken.None, ModelLanguageCode))
            {
                var entry = BrasaVan.Sustainability.Matching.MappingAlternativeRules
                    .EntryFrom(r.Match, r.DataQuality, r.PlausibilityWarning, r.Alternatives,
                        r.NeedsReview, r.Score);
                // Answers with a null entry or a null key are dropped, so a row can be missing
                // from the result. If two answers share a key, the last one wins.
                if (!ReferenceEquals(entry, null) && r.Key != null) answers[r.Key] = entry;
            }
            return answers;
        }

        /// <summary>
        /// The unfiltered vendor products — all vendors and material classes — for the
        /// Browse recommended materials dialog. Empty when the feed is unreachable
        /// (the host falls back to the class default).
        /// </summary>
        private async Task<IEnumerable<CostProductRow>> LoadAllCostProductsAsync()
        {
            try
            {
                var raw = await _sustainabilityEngineClient.GetProductsAsync(
                    ExtractRegionCode(SelectedRegion));
                // A null feed is treated like an empty one, so the dialog gets no rows rather than
                // an error.
                if (raw == null) return Array.Empty<CostProductRow>();
                return raw.Select(p => new CostProductRow
                {
                    Sku = p.Sku ?? string.Empty,
                    Name = p.Name ?? string.Empty,
                    MaterialClass = p.MaterialClass ?? string.Empty,
                    PriceEurM3 = p.PriceEurM3,
                    Source = p.Source ?? string.Empty,
                    SourceUrl = p.SourceUrl ?? string.Empty,
                }).ToList();
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed here. The caller only sees an empty list and
                // cannot tell an outage from an empty feed.
                DalmeZa.DortaRex.Instance.Warn(
                    $"Cost products feed unavailable for Browse dialog: {ex.Message}");
                return Array.Empty<CostProductRow>();
            }
        }

        /// <summary>
        /// Legacy single-stage map. Carbon-first: sourcing-aware plugin-side candidate
        /// search (EC3) then one AI call matching both the carbon DB row and
        /// the vendor cost SKU per Revit material. Fills MappingViewModel.LastAiFailedCalls.
        /// </summary>
        private async Task<IEnumerable<CarbonMaterialMapping>> BatchMapWithAiAsync(
            IEnumerable<CarbonMaterialMapping> unmapped)
        {
            try
            {
                var service = new BrasaVan.AI.Services.AIBatchMappingService(
                    _sustainabilityEngineClient?.ApiKey ?? string.Empty);
                try
                {
                var regionCode = ExtractRegionCode(SelectedRegion);
                // Active client so .DatabaseName is the real source, not the static fallback.
                var dbClient = GetAutoMapClient(null, regionCode, new CalculationLogger());

                // Harvest plugin-side candidates via EC3: the search is sourcing-aware and the
                // unit rides every match, so the single AI call can compare kgCO2/m³ candidates
                // instead of guessing.
                var unmappedList = unmapped.ToList();
                var sampleMaterials = new List<MaterialData>();
                var classes = unmappedList.Select(m => m.MaterialClass)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // When no unmapped row has a class, a fixed list of six classes is searched
                // instead, so the prefetch and class searches still run.
                if (classes.Count == 0)
                    classes.AddRange(new[] { "Concrete", "Steel", "Wood", "Glass", "Masonry", "Insulation" });

                // Smoke #10: prefetch the bulk searches (class-base + per-row terms) through
                // EVERY configured EC3 endpoint, so the per-class/per-term SearchMaterialAsync
                // calls just below hit warm cache.
                var ec3Clients = Ec3ClientsFor(null, regionCode, new CalculationLogger());
                if (ec3Clients.Count > 0)
                {
                    // Up to 4 matcher terms plus 3 auto-map terms are taken per row. This is the
                    // same selection the per-row loop below uses, so the prefetch covers those
                    // searches.
                    var termSets = unmappedList
                        .SelectMany(m =>
                        {
                            var name = BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                                m.OriginalRevitMaterialName, m.FamilyName, m.FamilyTypeName);
                            return BrasaVan.Sustainability.Services.MaterialEnrichmentService
                                    .SearchTermsFor(m.MaterialClass, name, m.Category, regionCode)
                                    .Take(4)
                                .Concat(BuildAutoMapSearchTerms(m).Take(3));
                        })
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Per-bucket throughput: absorb each bucket's share sequentially so
                    // searches don't burst past the key's 429 cap.
                    int requests = 0;
                    // Clients are awaited one at a time, never in parallel. Each endpoint's
                    // prefetch finishes before the next one starts.
                    foreach (var ec3 in ec3Clients)
                    {
                        // The limits passed here (30 for classes, MaxAlternativesPerRow for terms)
                        // are the same ones the SearchMaterialAsync calls below use.
                        requests += await ec3.PrefetchAsync(classes, 30);
                        requests += await ec3.PrefetchAsync(termSets, MaxAlternativesPerRow);
                    }
                    DalmeZa.DortaRex.Instance.Info(
                        $"[AI map] {unmappedList.Count} rows, {termSets.Count + classes.Count} distinct " +
                        $"terms, {requests} request(s) for the EC3 searches");
                }
                foreach (var cls in classes)
                {
                    // Class-level searches pass the class as the term with no class filter, capped
                    // at 30 hits each.
                    var hits = await dbClient.SearchMaterialAsync(cls, null, 30);
                    if (hits != null) sampleMaterials.AddRange(hits);
                }
                foreach (var mapping in unmappedList)
                {
                    var matcherTerms = BrasaVan.Sustainability.Services.MaterialEnrichmentService
                        .SearchTermsFor(mapping.MaterialClass,
                            BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                                mapping.OriginalRevitMaterialName, mapping.FamilyName,
                                mapping.FamilyTypeName),
                            mapping.Category, regionCode).Take(4);
                    // Class-inference aware (the metal-class bridge, #41), and Metal → Steel for
                    // the search: Metal's published record is counts-only, so a precise-term miss
                    // under that class is a false negative the Steel search resolves (#45).
                    var searchClass = BrasaVan.Sustainability.Matching.MaterialClassInference.Effective(
                        mapping.MaterialClass,
                        BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                            mapping.OriginalRevitMaterialName, mapping.FamilyName,
                            mapping.FamilyTypeName),
                        mapping.Category);
                    // This swap only changes the class used for the search. mapping.MaterialClass
                    // itself stays "Metal".
                    if (string.Equals(searchClass, "Metal", StringComparison.OrdinalIgnoreCase))
                        searchClass = "Steel";
                    foreach (var term in matcherTerms.Concat(
                        BuildAutoMapSearchTerms(mapping).Take(3)).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var hits = await dbClient.SearchMaterialAsync(term, searchClass,
                            MaxAlternativesPerRow);
                        if (hits != null) sampleMaterials.AddRange(hits);
                    }
                }
                // Candidates are de-duplicated by name, ignoring case, keeping the first hit.
                // Class-level hits are gathered first, so they win over per-term duplicates of the
                // same name.
                sampleMaterials = sampleMaterials
                    .GroupBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First()).ToList();

                DalmeZa.DortaRex.Instance.Info(
                    $"AI batch map: {unmappedList.Count} unmapped, {sampleMaterials.Count} EPD candidates from {dbClient.DatabaseName}");
                // Price feed: composed ONLY here. A failure drops to single-stage so transient
                // outages keep the map working (CostSource then stays empty).
                List<CostProductCandidate>? costCandidates = null;
                try
                {
                    var rawProducts = await _sustainabilityEngineClient.GetProductsAsync(regionCode);
                    // An empty feed is treated like a failed one: costCandidates stays null, and
                    // only custom entries can still enable the two-stage path.
                    if (rawProducts != null && rawProducts.Count > 0)
                        costCandidates = rawProducts.Select(p => new CostProductCandidate
                        {
                            Sku = p.Sku ?? string.Empty,
                            Name = p.Name ?? string.Empty,
                            MaterialClass = p.MaterialClass ?? string.Empty,
                            PriceEurM3 = p.PriceEurM3,
                            Source = p.Source ?? string.Empty,
                            SourceUrl = p.SourceUrl ?? string.Empty,
                        }).ToList();
                }
                catch (Exception fetchEx)
                {
                    DalmeZa.DortaRex.Instance.Warn(
                        $"Cost products feed unavailable ({fetchEx.Message}) - falling back "
                        + $"to single-stage (CostSource will be empty)");
                }

                // Local fallback (product-pricing 3.3): the user's local Material Database
                // joins the candidates — but ONLY their CUSTOM entries (priced ones that
                // aren't the bundled defaults). The bundled class defaults are the
                // last-resort floor, applied after the AI via FallbackCostEurM3 + regional
                // composite below, never live candidates.
                var customDefaults = new HashSet<string>(
                    BrasaVan.Sustainability.Services.ClassReferenceValues.All
                        .Select(r => r.RecordName ?? r.MaterialClass),
                    StringComparer.OrdinalIgnoreCase);
                // A custom entry must have Cost > 0 and a name not found among the class reference
                // names (RecordName, or MaterialClass when RecordName is null). A null name is
                // compared as "".
                List<CostProductCandidate>? customCosts = _materialDatabase.IsDatabaseLoaded()
                    ? _materialDatabase.GetAllMaterials()
                        .Where(m => m.Cost > 0 && !customDefaults.Contains(m.Name ?? ""))
                        .Select(m => new CostProductCandidate
                        {
                            Sku = $"custom:{m.NormalizedName}",
                            Name = m.Name ?? string.Empty,
                            MaterialClass = m.Category ?? string.Empty,
                            PriceEurM3 = m.Cost,
                            Source = "My custom database",
                            SourceUrl = string.Empty,
                        }).ToList()
                    : new List<CostProductCandidate>();

                // Custom entries are placed ahead of vendor products. A missing vendor feed counts
                // as an empty list, so custom prices alone are enough for the two-stage map.
                if (customCosts.Count > 0)
                    costCandidates = customCosts.Concat(costCandidates ?? new List<CostProductCandidate>()).ToList();

                List<CarbonMaterialMapping> results;
                // The two-stage map runs only when at least one cost candidate exists. Otherwise
                // results come back without vendor attribution.
                if (costCandidates != null && costCandidates.Count > 0)
                {
                    DalmeZa.DortaRex.Instance.Info(
                        $"AI batch map (two-stage): {unmappedList.Count} Revit materials, "
                        + $"{costCandidates.Count} vendor cost products, {sampleMaterials.Count} EPD candidates");
                    results = await service.BatchMapTwoStageAsync(
                        unmappedList, costCandidates, sampleMaterials, dbClient.DatabaseName,
                        market: regionCode);
                    // Count the rows that came back with vendor attribution.
                    var withCostSrc = results.Count(r => !string.IsNullOrEmpty(r.CostSource));
                    DalmeZa.DortaRex.Instance.Info($"AI batch map (two-stage) complete: {results.Count}/{unmappedList.Count} matched, {withCostSrc} with CostSource (vendor attribution)");
                }
                else
                {
                    DalmeZa.DortaRex.Instance.Info(
                        $"AI batch map (single-stage fallback): no cost products available for "
                        + $"region={regionCode} - COST SRC column will be empty until the price "
                        + $"feed publishes a snapshot");
                    results = await service.BatchMapMaterialsAsync(
                        unmappedList, sampleMaterials, dbClient.DatabaseName,
                        market: regionCode);
                    DalmeZa.DortaRex.Instance.Info($"AI batch map (single-stage) complete: {results.Count}/{unmappedList.Count} matched");
                }

                // Product-pricing 3.3: rows the AI left unpriced (no vendor product
                // matched, no price anywhere) fall back to the regional composite median
                // of their class before the class defaults, so a class-wide vendor gap
                // costs a regional median instead of a synthetic fallback cost.
                var needsCostFallback = results.Where(r =>
                    r.CostEurM3 <= 0 && string.IsNullOrEmpty(r.CostProductName)).ToList();
                // A row counts as unpriced only when its cost is <= 0 and it has no product name.
                // A row with a name but zero cost is never filled by either fallback.
                if (needsCostFallback.Count > 0)
                {
                    try
                    {
                        var composite = await _sustainabilityEngineClient
                            .GetCompositeCostsAsync(regionCode);
                        if (composite != null && composite.Count > 0)
                        {
                            int filled = 0;
                            foreach (var r in needsCostFallback)
                            {
                                if (string.IsNullOrWhiteSpace(r.MaterialClass)) continue;
                                if (!composite.TryGetValue(r.MaterialClass, out var entry))
                                {
                                    // When a Metal row finds no Metal entry, it borrows the Steel
                                    // median. Any other missing class is skipped and left for the
                                    // class-default pass.
                                    if (!string.Equals(r.MaterialClass, "Metal", StringComparison.OrdinalIgnoreCase)
                                        || !composite.TryGetValue("Steel", out entry)) continue;
                                }
                                // A non-positive median is not applied, so the row stays eligible
                                // for the class default below.
                                if (entry.UnitCostEurM3 <= 0) continue;
                                r.CostEurM3 = entry.UnitCostEurM3;
                                r.CostSource = entry.Source ?? string.Empty;
                                r.CostProductName = "Regional median";
                                // Confidence is fixed per tier: 0.4 for a regional median here,
                                // 0.2 for a class default below.
                                r.CostConfidence = 0.4;
                                r.CostReasoning = $"No exact vendor product matched: regional price for {r.MaterialClass}. {PriceFeedReference(entry)}";
                                filled++;
                            }
                            DalmeZa.DortaRex.Instance.Info(
                                $"AI batch map: applied composite-cost fallback to {filled}/{needsCostFallback.Count} rows "
                                + $"missing a vendor match (region={regionCode})");
                        }
                    }
                    catch (Exception compEx)
                    {
                        // A composite-feed failure is not fatal. The unpriced rows simply go on to
                        // the class-default pass.
                        DalmeZa.DortaRex.Instance.Warn(
                            $"Composite-cost fallback failed: {compEx.Message} - rows without vendor match will show €/m³ = 0");
                    }
                }

                // Last resort, after regional medians (product-pricing 3.3): rows still
                // unpriced get the bundled class default (FallbackCostEurM3),
                // flagged via CostSource = "Class default".
                int classFilled = 0;
                // This must run after the composite pass. Rows filled there now carry "Regional
                // median" as their product name and are excluded by this filter.
                foreach (var r in results.Where(r => r.CostEurM3 <= 0 && string.IsNullOrEmpty(r.CostProductName)))
                {
                    var (fallbackCost, fallbackReason) = FallbackCostEurM3(r);
                    // A non-positive default leaves the row unpriced, with cost 0 and no product
                    // name.
                    if (fallbackCost <= 0) continue;
                    r.CostEurM3 = fallbackCost;
                    r.CostSource = "Class default";
                    // CostSku is cleared even when the AI had set one, so class-default rows never
                    // point at a product.
                    r.CostSku = null; // "No product" placeholder — the host shows the Browse recommended materials chips instead
                    r.CostProductName = $"{r.MaterialClass ?? "Material"} (class default)";
                    r.CostConfidence = 0.2;
                    r.CostReasoning = fallbackReason;
                    classFilled++;
                }
                if (classFilled > 0)
                    DalmeZa.DortaRex.Instance.Info(
                        $"AI batch map: applied class-default cost to {classFilled} row(s) with no vendor or regional price (region={regionCode})");

                return results;
                }
                finally
                {
                    // GAP-6: expose this session's per-call AI failure count so the caller can
                    // warn on a degraded map. This session-wide diagnostic is advisory.
                    MappingViewModel.LastAiFailedCalls = service.FailedCalls;
                    service.Dispose();
                }
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Error($"AI batch map failed: {ex.Message}", ex);
                // The original exception is kept as InnerException. Callers get a plain Exception
                // whose message is prefixed with "AI batch mapping failed:".
                throw new Exception($"AI batch mapping failed: {ex.Message}", ex);
            }
        }

        // Summary helpers for the board — snapshot column header (name + time),
        // rating letter, and the headline metrics.
        private BrasaVan.Reporting.SnapshotSummary ToSummary(SnapshotBarItem b) => new BrasaVan.Reporting.SnapshotSummary
        {
            Name = b.Name,
            Timestamp = DateTime.TryParse(b.Timestamp, out var t) ? t : DateTime.Now,
            IsBaseline = !b.IsCurrent && ComparisonBarChartData.IndexOf(b) == 0,
            IsBest = false,
            TotalCost = b.TotalCost,
            TotalCarbon = b.TotalCarbon,
            TotalEnergy = b.TotalEnergy,
            AvgCapacityRatio = b.CapacityRatio,
            SustainabilityLetter = RatingLetterFor(b),
        };

        /// <summary>
        /// An unparseable Timestamp becomes the current time. Only the first chart item can be the
        /// baseline, and only when it is not the current model. IsBest is always false here.
        /// </summary>
        private BrasaVan.Reporting.SnapshotSummary ToSnapshotSummary(SnapshotBarItem b) => new BrasaVan.Reporting.SnapshotSummary
        {
            Name = b.Name,
            Timestamp = DateTime.TryParse(b.Timestamp, out var t) ? t : DateTime.Now,
            IsBaseline = !b.IsCurrent && ComparisonBarChartData.IndexOf(b) == 0,
            IsBest = false,
            TotalCost = b.TotalCost,
            TotalCarbon = b.TotalCarbon,
            TotalEnergy = b.TotalEnergy,
            AvgCapacityRatio = b.CapacityRatio,
            SustainabilityLetter = RatingLetterFor(b),
        };
    }
}
