/*
 * Scores a material ranker against gold entries. Each entry is looked up in the captured candidate
 * pools, the ranker orders that pool, and the top pick and first acceptable pick are recorded with
 * a carbon error against the nearest acceptable record. Evaluate turns these per-entry results
 * into rates and a carbon-weighted error. ToMarkdown prints that summary as a table, followed by
 * one row for each entry whose top pick was not acceptable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Evaluation
{
    public static class MatchingEvaluator
    {
        /// <summary>
        /// The ranker may return pairs in any order; Evaluate sorts them by descending score, and
        /// the stable sort leaves tied scores in the ranker's order.
        /// </summary>
        public delegate List<(MaterialData Material, double Score)> Ranker(GoldEntry entry, List<MaterialData> pool);

        public static EvaluationSummary Evaluate(string rankerName, IEnumerable<GoldEntry> gold, PoolFile pools, Ranker ranker)
        {
            // A null pool file counts as no pools; when several pools share a gold id only the
            // first is kept.
            var poolByGold = (pools?.Pools ?? new List<CapturedPool>()).GroupBy(p => p.GoldId).ToDictionary(g => g.Key, g => g.First());
            var results = new List<EntryResult>();
            foreach (var entry in gold)
            {
                // An entry with no captured pool gets an empty pool. It stays in the results but
                // not in the rates.
                poolByGold.TryGetValue(entry.Id, out var cap);
                var pool = cap?.Candidates ?? new List<MaterialData>();
                // The ranker is never called on an empty pool.
                var ranked = pool.Count == 0
                    ? new List<(MaterialData Material, double Score)>()
                    : ranker(entry, pool).OrderByDescending(r => r.Score).ToList();
                // PoolHasAcceptable looks at the whole pool, so it measures retrieval apart from
                // ranking.
                var er = new EntryResult
                {
                    Id = entry.Id, Market = entry.Market, MaterialClass = entry.MaterialClass,
                    MaterialName = entry.MaterialName, PoolSize = pool.Count,
                    PoolHasAcceptable = pool.Any(entry.IsAcceptable), Reviewed = entry.Reviewed
                };
                if (ranked.Count > 0)
                {
                    var chosen = ranked[0].Material;
                    er.ChosenName = chosen.Name;
                    er.ChosenAcceptable = entry.IsAcceptable(chosen);
                    // Rank is one-based: an acceptable record at index 2 gives rank 3, and none
                    // gives null.
                    var firstAcceptable = ranked.FindIndex(x => entry.IsAcceptable(x.Material));
                    er.FirstAcceptableRank = firstAcceptable < 0 ? (int?)null : firstAcceptable + 1;
                    er.RelativeMargin = MaterialEnrichmentService.RelativeMargin(ranked.Select(x => x.Score).ToList());
                    // Only acceptable records in the pick's carbon unit with positive carbon are
                    // compared; a missing unit counts as kgCO2e/m3, compared without case.
                    var comparable = pool.Where(entry.IsAcceptable).Where(a => SameUnit(a, chosen) && a.EmbodiedCarbon > 0).ToList();
                    if (comparable.Count > 0 && chosen.EmbodiedCarbon > 0)
                    {
                        // A pick at 300 with acceptable records at 250 and 320 gives nearest 320;
                        // with QuantityM3 of 2 the error is 40 kg against a reference of 640 kg.
                        // An acceptable pick is its own nearest, so its error is 0.
                        var nearest = comparable.OrderBy(a => Math.Abs(a.EmbodiedCarbon - chosen.EmbodiedCarbon)).First();
                        er.CarbonErrorKg = Math.Abs(chosen.EmbodiedCarbon - nearest.EmbodiedCarbon) * entry.QuantityM3;
                        er.ReferenceCarbonKg = nearest.EmbodiedCarbon * entry.QuantityM3;
                    }
                }
                results.Add(er);
            }

            var withPool = results.Where(x => x.PoolSize > 0).ToList();
            // An entry counts toward the carbon error only with both values set and a positive
            // reference, so the total is above zero whenever any entry qualifies.
            var comparables = results.Where(x => x.CarbonErrorKg.HasValue && x.ReferenceCarbonKg.HasValue && x.ReferenceCarbonKg.Value > 0).ToList();
            double total = comparables.Sum(x => x.ReferenceCarbonKg.Value);
            // Rates divide by the entries with a pool. Carbon-weighted error
            // is total error over total reference: errors 100 and 50 over references 500 and 1000
            // give 10%. It is 0 when no entry is comparable.
            return new EvaluationSummary
            {
                Ranker = rankerName, Entries = results.Count, WithPool = withPool.Count,
                RetrievalRecall = Rate(withPool, x => x.PoolHasAcceptable),
                Top1 = Rate(withPool, x => x.ChosenAcceptable),
                Top3 = Rate(withPool, x => x.FirstAcceptableRank.HasValue && x.FirstAcceptableRank.Value <= 3),
                CarbonWeightedError = total > 0 ? comparables.Sum(x => x.CarbonErrorKg.Value) / total : 0,
                ComparableForCarbon = comparables.Count,
                ReviewedEntries = results.Count(x => x.Reviewed),
                Results = results
            };
        }

        static bool SameUnit(MaterialData a, MaterialData b)
        {
            return string.Equals(a.CarbonUnit ?? "kgCO2e/m3",
                                 b.CarbonUnit ?? "kgCO2e/m3", StringComparison.OrdinalIgnoreCase);
        }

        static double Rate(List<EntryResult> results, Func<EntryResult, bool> hit)
        {
            // Three hits among four entries give 0.75; an empty list gives 0 rather than dividing
            // by zero.
            return results.Count == 0 ? 0 : (double)results.Count(hit) / results.Count;
        }

        public static GoldFile LoadGold(string json) => JsonConvert.DeserializeObject<GoldFile>(json);
        public static PoolFile LoadPools(string json) => JsonConvert.DeserializeObject<PoolFile>(json);

        public static string ToMarkdown(EvaluationSummary s)
        {
            var culture = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("### Ranker `" + s.Ranker + "`");
            sb.AppendLine();
            sb.AppendLine("| Metric | Value |");
            sb.AppendLine("|---|---|");
            sb.AppendLine($"| Entries (with a captured pool) | {s.Entries} ({s.WithPool}) |");
            sb.AppendLine($"| Reviewed labels | {s.ReviewedEntries} of {s.Entries} |");
            sb.AppendLine("| Retrieval recall (an acceptable record was retrieved) | " + s.RetrievalRecall.ToString("P0", culture) + " |");
            sb.AppendLine("| Top-1 acceptable | " + s.Top1.ToString("P0", culture) + " |");
            sb.AppendLine("| Acceptable within top 3 | " + s.Top3.ToString("P0", culture) + " |");
            sb.AppendLine($"| Carbon-weighted error ({s.ComparableForCarbon} comparable) | {s.CarbonWeightedError.ToString("P1", culture)} |");
            sb.AppendLine();

            // Entries without a pool have ChosenAcceptable false, so they are listed too.
            var misses = s.Results.Where(r => !r.ChosenAcceptable).ToList();
            if (misses.Count > 0)
            {
                sb.AppendLine("| Gold id | Market | Material | Chosen instead | First acceptable rank | Acceptable retrieved |");
                sb.AppendLine("|---|---|---|---|---|---|");
                foreach (var m in misses)
                {
                    // A missing pick reads "(nothing retrieved)" for an empty pool and "(no match:
                    // class estimate)" when the ranker returned nothing from a filled one.
                    sb.AppendLine("| " + m.Id + " | " + m.Market + " | " + Esc(m.MaterialName) + " | "
                        + Esc(m.ChosenName ?? (m.PoolSize == 0 ? "(nothing retrieved)" : "(no match: class estimate)")) + " | "
                        + (m.FirstAcceptableRank?.ToString(culture) ?? "none") + " | " + (m.PoolHasAcceptable ? "yes" : "no") + " |");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replacing the pipe keeps a name from splitting its table cell; null gives an empty cell.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("|", "/").Trim(); }
    }
}
