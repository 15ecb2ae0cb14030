using System;
using System.Collections.Generic;
using System.Linq;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.AI.Services
{
    public partial class AIBatchMappingService
    {
        #region Shared helpers

        /// <summary>
        /// Picks EPDs relevant to a chunk of Revit materials so the prompt
        /// doesn't need to include the whole database, which would make Claude
        /// both slow and unfocused. Takes the shared scorer's shortlist first,
        /// then keyword buckets by category and material class, then tops up
        /// with the remaining entries.
        /// </summary>
        private static List<MaterialData> FilterEpdsForMaterials(
            IEnumerable<CarbonMaterialMapping> materials,
            List<MaterialData> allEpds,
            int maxTotal,
            string market = null)
        {
            // An empty result means stage 2 makes no call, and the single-stage path never gets
            // this far.
            if (allEpds == null || allEpds.Count == 0) return new List<MaterialData>();
            // Dedup is by Name, ignore-case, both here and in BuildEpdIndex.
            var materialsList = (materials ?? Enumerable.Empty<CarbonMaterialMapping>()).ToList();
            // Blank values are skipped, and the rest are deduplicated ignore-case.
            var classes = materialsList.Select(m => m.MaterialClass).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The Category check, not only the class one, is what
            // catches a door that scans as Glass because its glass
            // is its only named part.
            var categories = materialsList.Select(m => m.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The exclusion covers the whole chunk. A single Doors row drops glazing-only entries
            // for every row batched with it, windows included.
            var excludeGlazing = categories.Any(c => _glazingExcludedCategories.Contains(c, StringComparer.OrdinalIgnoreCase));
            // Nothing to aim the pool at: pass it through, bounded.
            if (classes.Count == 0 && categories.Count == 0) return allEpds.Take(maxTotal).ToList();

            // For example, with maxTotal 25 and 2 classes plus 1 category, perBucket is 25 / 3 =
            // 8. With six buckets, 25 / 6 = 4 is raised to the floor of 5.
            var perBucket = Math.Max(5, maxTotal / Math.Max(classes.Count + categories.Count, 1));
            var included = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<MaterialData>();

            // The shared scorer's shortlist first, up to two thirds of the pool.
            int shortlistCap = maxTotal * 2 / 3;
            foreach (var e in BrasaVan.Sustainability.Matching.MatchScorer.Shortlist(
                materialsList.Select(m => new BrasaVan.Sustainability.Matching.MatchQuery
                {
                    MaterialClass = m.MaterialClass,
                    MaterialName = BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                        m.OriginalRevitMaterialName, m.FamilyName, m.FamilyTypeName),
                    Category = m.Category,
                    Market = market
                }), allEpds, shortlistCap))
            {
                // Glazing is filtered after the shortlist cap, so excluded entries leave unused
                // slots rather than being replaced.
                if (excludeGlazing && IsGlazingOnlyEpd(e)) continue;
                // Entries are deduplicated by name, so a second record sharing a name is never
                // added. All entries with a null name collapse into one "" slot.
                if (included.Add(e.Name ?? "")) result.Add(e);
            }

            // Keyword buckets stay as a safety net for whatever the shortlist
            // leaves out.
            void AddByKeywords(string[] keywords)
            {
                // Rank by keyword hits rather than taking the first
                // entries in register order; shorter names break ties,
                // preferring entries whose category is the keyword itself.
                var ranked = allEpds
                    .Select(e => (epd: e, hits: keywords.Count(kw =>
                        (e.Category ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        (e.Name ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)))
                    .Where(x => x.hits > 0)
                    .OrderByDescending(x => x.hits)
                    .ThenBy(x => (x.epd.Name ?? "").Length)
                    .Take(perBucket)
                    .Select(x => x.epd);
                // Take(perBucket) is applied before the glazing and name filters, so a bucket can
                // add fewer entries than perBucket.
                foreach (var e in ranked)
                {
                    if (excludeGlazing && IsGlazingOnlyEpd(e)) continue;
                    if (included.Add(e.Name ?? "")) result.Add(e);
                }
            }

            // Category buckets run before class buckets, so door and window keywords claim their
            // entries first.
            foreach (var cat in categories)
                if (_categoryEpdKeywords.TryGetValue(cat, out var catKeywords)) AddByKeywords(catKeywords);

            foreach (var cls in classes)
                if (_classEpdKeywords.TryGetValue(cls, out var keywords)) AddByKeywords(keywords);

            // Top up with whatever isn't included yet until maxTotal reached.
            foreach (var e in allEpds)
            {
                // Only this top-up checks maxTotal. The shortlist and the buckets together can
                // already exceed it.
                if (result.Count >= maxTotal) break;
                if (excludeGlazing && IsGlazingOnlyEpd(e)) continue;
                if (included.Add(e.Name ?? "")) result.Add(e);
            }

            return result;
        }

        /// <summary>
        /// English translations (nameHint) of whatever language-specific words
        /// are present in this element's own names. Returns null when nothing
        /// was recognized, so callers simply omit nameHint rather than
        /// repeating the source text.
        /// </summary>
        private static string BuildElementNameHint(string familyName, string familyTypeName, string materialName)
        {
            // Blank parts are skipped. If all three parts are blank, no hint is produced.
            var combined = string.Join(" ", new[] { familyName, familyTypeName, materialName }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (string.IsNullOrWhiteSpace(combined)) return null;
            var annotated = BrasaVan.Sustainability.Contracts.Localization.BuildingElementTermLocalizer.Annotate(combined);
            // An ordinal comparison is used. Unchanged text means the localizer recognised
            // nothing.
            return string.Equals(annotated, combined, StringComparison.Ordinal) ? null : annotated;
        }

        /// <summary>
        /// The keys are trimmed names, compared ignore-case. For duplicate names, the first record
        /// is kept.
        /// </summary>
        private static Dictionary<string, MaterialData> BuildEpdIndex(List<MaterialData> epds) =>
            (epds ?? new List<MaterialData>())
                .GroupBy(e => (e.Name ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        private static CarbonMaterialMapping FindOriginal(List<CarbonMaterialMapping> originals, string family, string typeName)
        {
            // Claude's echoed names are trimmed before they are compared with the trimmed
            // originals.
            if (originals == null || originals.Count == 0) return null;
            family = (family ?? "").Trim();
            typeName = (typeName ?? "").Trim();
            // strict (family|type) first; permissive fallback if Claude echoed loosely
            var exact = originals.FirstOrDefault(o =>
                string.Equals((o.FamilyName ?? "").Trim(), family, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((o.FamilyTypeName ?? "").Trim(), typeName, StringComparison.OrdinalIgnoreCase));
            // The fallback matches on type name alone. If several families share that type name,
            // the first original in the list wins.
            return exact ?? originals.FirstOrDefault(o =>
                string.Equals((o.FamilyTypeName ?? "").Trim(), typeName, StringComparison.OrdinalIgnoreCase));
        }

        // A "Combined ..." scope is not a single database.
        private static bool IsScope(string name) =>
            !string.IsNullOrWhiteSpace(name) && name.TrimStart().StartsWith("Combined", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Scores the chosen record against the Revit row and flags the mapping
        /// for review when the pick is weak or has no database record at all.
        /// </summary>
        private static void ApplyMatchReview(
            CarbonMaterialMapping mapping,
            CarbonMaterialMapping revit,
            MaterialData chosen,
            List<MaterialData> pool,
            string market)
        {
            // The basis label is set on every path, including the path with no record.
            mapping.CarbonScoreBasis = "rank-v2";
            if (chosen == null)
            {
                // With no record, confidence is forced to 0 and the mapping is flagged, whatever
                // Claude reported.
                mapping.CarbonConfidence = 0;
                mapping.CarbonNeedsReview = true;
                mapping.CarbonReviewReason = "The AI's value has no matching database record";
                return;
            }

            var review = BrasaVan.Sustainability.Matching.MatchReview.Evaluate(
                new BrasaVan.Sustainability.Matching.MatchQuery
                {
                    MaterialClass = revit.MaterialClass,
                    MaterialName = BrasaVan.Sustainability.Matching.MatchScorer.QueryName(
                        revit.OriginalRevitMaterialName, revit.FamilyName, revit.FamilyTypeName),
                    Category = revit.Category,
                    Market = market
                },
                chosen,
                pool);
            // This replaces any confidence the caller set earlier.
            mapping.CarbonConfidence = review.Score;
            mapping.CarbonNeedsReview = review.NeedsReview;
            mapping.CarbonReviewReason = review.Reason;
        }

        /// <summary>
        /// size must be positive; at 0 the loop never advances. An empty source gives no chunks.
        /// Each chunk is a new list holding the same row objects, and the last chunk can be
        /// shorter.
        /// </summary>
        private static List<List<T>> Chunk<T>(List<T> source, int size)
        {
            var chunks = new List<List<T>>();
            for (int i = 0; i < source.Count; i += size)
                chunks.Add(source.GetRange(i, Math.Min(size, source.Count - i)));
            return chunks;
        }
        #endregion
    }
}
