using System;
using System.Collections.Generic;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Offers built from element-review rows that were not replaced: for each type
    /// mapping the engine chose, still holding the record the review saw, the
    /// database record the review scored is offered as the pick.
    /// </summary>
    public static class MappingOffers
    {
        public static Dictionary<string, MappingAlternativesEntry> FromReview(
            IEnumerable<BrasaVan.Sustainability.Contracts.Domain.MappingReviewItem> items,
            IEnumerable<BrasaVan.Sustainability.Contracts.Domain.ElementData> elements,
            CarbonMappingService types)
        {
            var result = new Dictionary<string, MappingAlternativesEntry>(StringComparer.OrdinalIgnoreCase);
            // Any null input gives an empty map instead of an error.
            if (items == null || elements == null || types == null) return result;
            var byId = new Dictionary<string, BrasaVan.Sustainability.Contracts.Domain.ElementData>(StringComparer.Ordinal);
            foreach (var el in elements)
                if (!string.IsNullOrEmpty(el?.UniqueId) && !byId.ContainsKey(el.UniqueId)) byId[el.UniqueId] = el;
            foreach (var item in items)
            {
                // An already-resolved replacement needs no offer; only element-level
                // rows with a scored database candidate do.
                if (item == null || item.Replaced || item.Scope != "element"
                    || item.EngineFactor <= 0d
                    || string.IsNullOrWhiteSpace(item.EngineRecordName)) continue;
                foreach (var target in item.Targets ?? new List<BrasaVan.Sustainability.Contracts.Domain.MappingReviewItem.Target>())
                {
                    // A target with no ElementId is looked up under the empty key. The index never
                    // holds that key, so the target is skipped.
                    if (target == null || !byId.TryGetValue(target.ElementId ?? "", out var el)) continue;
                    var mapping = types.FindMapping(el.FamilyName, el.FamilyTypeName);
                    // Only a mapping the engine chose, and that still holds the record
                    // the review saw, gets an offer.
                    if (mapping == null
                        || BrasaVan.Sustainability.Contracts.Domain.CarbonMaterialMapping.ChosenBy(mapping.CarbonScoreBasis, mapping.Source) != "engine")
                        continue;
                    // The saved record must still be the one the review saw. Names are compared
                    // trimmed and case-insensitively, and a blank name on either side never
                    // matches.
                    var mine = !string.IsNullOrWhiteSpace(mapping.MaterialDataName)
                        && !string.IsNullOrWhiteSpace(item.SavedRecordName)
                        && string.Equals(mapping.MaterialDataName.Trim(), item.SavedRecordName.Trim(), StringComparison.OrdinalIgnoreCase);
                    if (!mine) continue;
                    // Targets that share one type mapping write to the same key, so the last
                    // qualifying review row for that mapping is the offer kept.
                    result[mapping.MappingKey] = new MappingAlternativesEntry
                    {
                        Pick = new MappingAlternative
                        {
                            Name = item.EngineRecordName,
                            Source = item.EngineRecordSource,
                            RecordId = item.EngineRecordId,
                            Factor = item.EngineFactor,
                            Unit = item.EngineUnit,
                            Density = item.EngineDensity,
                            Score = item.EngineScore,
                        },
                        Alternatives = new List<MappingAlternative>(),
                        Uncertain = false,
                        Offer = true,
                    };
                }
            }
            return result;
        }
    }
}
