using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.AI.Services
{
    // The two-stage flow: Revit row to vendor cost product, then chosen
    // product to carbon EPD. Grouping, result expansion and the
    // carbon-review rules live in the other partials.
    public partial class AIBatchMappingService
    {
        /// <summary>
        /// TWO-STAGE batch matcher. Decouples Revit-name → cost-product matching
        /// from cost-product → carbon-EPD matching. Two Claude calls per batch:
        ///
        ///   1. Revit row → cost-product catalogue (find operational cost product)
        ///   2. Cost product → EPD database (find carbon EPD for that product)
        ///
        /// The split keeps each Claude call smaller and more focused, at the price
        /// of twice the calls.
        /// </summary>
        public async Task<List<CarbonMaterialMapping>> BatchMapTwoStageAsync(
            List<CarbonMaterialMapping> revitMaterials,
            List<CostProductCandidate> costProducts,
            List<MaterialData> carbonEpds,
            string carbonDbName = "CO2data.fi Nordic",
            CancellationToken cancellationToken = default,
            string market = null)
        {
            // Null or empty input returns an empty list before any grouping, logging or Claude
            // call.
            if (revitMaterials == null || revitMaterials.Count == 0)
                return new List<CarbonMaterialMapping>();

            // Collapse duplicate identities first; the grouping note lives on the
            // grouping partial.
            var grouped = GroupByMaterialIdentity(revitMaterials);
            // ToSend holds one representative row per identity. Groups maps each representative to
            // every row that shares its identity, the representative included.
            var toSend = grouped.ToSend;
            var groups = grouped.Groups;
            var results = new List<CarbonMaterialMapping>();
            // Chunks hold CHUNK_SIZE (15) unique rows. For example, 40 unique rows give chunks of
            // 15, 15 and 10, and each chunk costs two Claude calls.
            var chunks = Chunk(toSend, CHUNK_SIZE);

            DortaRex.Instance.Info(
                $"AIBatchMappingService (two-stage): {revitMaterials.Count} materials, " +
                $"{toSend.Count} unique after grouping, in {chunks.Count} chunk(s), " +
                $"{costProducts?.Count ?? 0} cost products, {carbonEpds?.Count ?? 0} EPD entries");

            foreach (var chunk in chunks)
            {
                // Cancellation is checked only between chunks. A chunk that has started still runs
                // both stages, each of which also receives the token.
                cancellationToken.ThrowIfCancellationRequested();

                // Stage 1: Revit → cost products
                var stage1 = await Stage1MapRevitToCostAsync(chunk, costProducts ?? new List<CostProductCandidate>(), cancellationToken);

                // Pair original Revit row + its stage-1 result for stage 2
                var stage2Inputs = chunk.Select(r =>
                {
                    // The key has to be built the same way as the one the stage-1 and stage-2
                    // parsers produce. The dictionary is ignore-case, so a difference in case
                    // still matches, but a different spelling counts as no match.
                    var key = $"{r.FamilyName}|{r.FamilyTypeName}";
                    stage1.TryGetValue(key, out var m);
                    return (Revit: r, Stage1: m); // m may be null = no cost match, still send to stage 2
                }).ToList();

                // The EPD pool is filtered once per chunk, capped around MAX_EPDS_PER_BATCH (25).
                // This same pool feeds the stage-2 prompt, the name index and the review below.
                var chunkEpds = FilterEpdsForMaterials(
                    chunk, carbonEpds ?? new List<MaterialData>(), MAX_EPDS_PER_BATCH, market);
                var stage2 = await Stage2MapCostToCarbonAsync(stage2Inputs, chunkEpds, carbonDbName, cancellationToken);

                // Compose final output
                var epdIndex = BuildEpdIndex(chunkEpds);
                // The index is rebuilt per chunk. When several entries share a SKU (trimmed,
                // ignore-case), the first one is kept, and a null SKU is stored under "".
                var costIndex = (costProducts ?? new List<CostProductCandidate>())
                    .GroupBy(p => (p.Sku ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                foreach (var original in chunk)
                {
                    var key = $"{original.FamilyName}|{original.FamilyTypeName}";
                    stage1.TryGetValue(key, out var s1);
                    stage2.TryGetValue(key, out var s2);
                    // A row missing from both stages produces no output at all, so the final count
                    // can be lower than the input count.
                    if (s1 == null && s2 == null) continue;

                    var m = new CarbonMaterialMapping
                    {
                        FamilyName = original.FamilyName,
                        FamilyTypeName = original.FamilyTypeName,
                        MaterialClass = original.MaterialClass,
                        OriginalRevitMaterialName = original.OriginalRevitMaterialName,
                        MappedAt = DateTime.UtcNow,
                        Source = MappingSource.Database
                    };

                    if (s1 != null)
                    {
                        m.CostSku = s1.Sku;
                        m.CostProductName = s1.Name;
                        m.CostSource = s1.Source;
                        m.CostConfidence = s1.Confidence;
                        m.CostReasoning = s1.Reasoning;
                        // The catalogue price wins when the SKU is found, so a price Claude echoed
                        // is replaced. Claude's number is used only when the SKU is not in the
                        // catalogue.
                        m.CostEurM3 = costIndex.TryGetValue(s1.Sku ?? "", out var cp) ? cp.PriceEurM3 : s1.PriceEurM3;
                    }

                    if (s2 != null)
                    {
                        // epd stays null when Claude's name is not in the chunk pool (trimmed,
                        // ignore-case). The referee still receives that null.
                        epdIndex.TryGetValue(s2.Name ?? "", out var epd);
                        // Refereeing is part of emitting the match: the
                        // carbon value must be the record the referee
                        // ranks best, not whatever record text Claude
                        // happened to echo. The same pick backs the
                        // review flag and the factor's provenance below.
                        string refereeReason = null;
                        // The referee ranks across the full EPD list when one was given, otherwise
                        // across the chunk pool. It can return a record other than Claude's pick,
                        // or null.
                        var chosen = BrasaVan.Sustainability.Matching.MatchScorer.Referee(
                            new BrasaVan.Sustainability.Matching.MatchQuery
                            {
                                MaterialClass = original.MaterialClass,
                                MaterialName = BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                                    original.OriginalRevitMaterialName,
                                    original.FamilyName,
                                    original.FamilyTypeName),
                                Category = original.Category,
                                Market = market
                            },
                            epd,
                            carbonEpds ?? chunkEpds,
                            out refereeReason);
                        // When the referee returns null, the mapping keeps the name Claude echoed.
                        m.MaterialDataName = chosen?.Name ?? s2.Name;
                        // The database this mapping was produced against;
                        // a combined scope names no single database.
                        m.DatabaseSource = IsScope(carbonDbName) ? null : carbonDbName;
                        // ApplyMatchReview below always overwrites this with the review score, or
                        // with 0 when there is no record.
                        m.CarbonConfidence = s2.Confidence;
                        m.CarbonReasoning = refereeReason ?? s2.Reasoning;
                        // The review is judged against the chunk pool, not the full list the
                        // referee ranked over.
                        ApplyMatchReview(m, original, chosen, chunkEpds, market);
                        // Factor and value cite the same record the review
                        // just judged, from the record's own values.
                        if (chosen != null)
                        {
                            m.TakeRecordProvenance(chosen);
                            m.EmbodiedCarbonKgCo2eM3 = chosen.EmbodiedCarbon;
                            m.CarbonUnit = chosen.CarbonUnit ?? "kgCO2e/m3";
                            // Density is overwritten only by a positive record value; otherwise it
                            // is left unset.
                            if (chosen.Density > 0) m.Density = chosen.Density;
                        }
                        else
                        {
                            // No record for the value Claude echoed:
                            // nothing to cite.
                            m.EmbodiedCarbonKgCo2eM3 = s2.EmbodiedCarbonKgCo2eM3;
                            // Claude's value is treated as per m3 because there is no record to
                            // read a unit from.
                            m.CarbonUnit = "kgCO2e/m3";
                            m.Density = s2.Density;
                        }
                    }

                    // Rows with only a cost match are still emitted, with their carbon fields
                    // unset.
                    results.Add(m);
                }

                // The totals count rows with a positive value across all chunks so far, not just
                // this chunk.
                DortaRex.Instance.Info(
                    $"AIBatchMappingService chunk done: {chunk.Count} in → " +
                    $"{stage1.Count} cost matches, {stage2.Count} EPD matches " +
                    $"(running totals: {results.Count(r => r.EmbodiedCarbonKgCo2eM3 > 0)} ECI, " +
                    $"{results.Count(r => r.CostEurM3 > 0)} cost)");
            }

            // Until this point results holds one entry per unique identity. Expansion copies each
            // entry onto every row that shares its identity.
            var expanded = ExpandGroupedResults(results, groups);
            DortaRex.Instance.Info(
                $"AIBatchMappingService (two-stage) done: {expanded.Count}/{revitMaterials.Count} total matched, " +
                $"{expanded.Count(r => r.CostEurM3 > 0)} with cost, " +
                $"{expanded.Count(r => r.EmbodiedCarbonKgCo2eM3 > 0)} with ECI " +
                $"({results.Count} unique Claude answer(s) expanded across grouped rows)");
            return expanded;
        }
    }
}
