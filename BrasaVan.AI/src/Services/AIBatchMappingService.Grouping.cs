using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.AI.Services
{
    // Both paths group identical material identities so each one is sent to
    // Claude only once. Placeholder names ("Default") never group: grouping on
    // that string would fuse unrelated elements under one key.
    public partial class AIBatchMappingService
    {
        /// <summary>
        /// Collapse duplicate identities before the batch. One identity is the
        /// (MaterialClass, original material name, Category) triple, trimmed and
        /// compared ignore-case. Rows with the same triple share one Claude answer
        /// and one match application. Rows with no usable original name, or the
        /// placeholder "Default", each stand alone, or unrelated rows would be fused.
        /// </summary>
        private static (List<CarbonMaterialMapping> ToSend,
                        Dictionary<CarbonMaterialMapping, List<CarbonMaterialMapping>> Groups)
            GroupByMaterialIdentity(List<CarbonMaterialMapping> items)
        {
            // groups is filled only under representatives; a grouped row never becomes a key.
            var groups = new Dictionary<CarbonMaterialMapping, List<CarbonMaterialMapping>>();
            var keyed = new Dictionary<(string, string, string), CarbonMaterialMapping>();
            var toSend = new List<CarbonMaterialMapping>();
            foreach (var item in items)
            {
                // A blank name or "Default" makes the row ungroupable, so it is sent alone.
                var name = (item.OriginalRevitMaterialName ?? "").Trim();
                var groupable = !string.IsNullOrWhiteSpace(name) &&
                                !name.Equals("Default", StringComparison.OrdinalIgnoreCase);
                if (groupable)
                {
                    // Each part is trimmed and upper-cased invariantly. For example, ("Concrete",
                    // "C30/37", "Walls") and ("concrete ", "c30/37", "WALLS") share one key, and a
                    // null class or category equals an empty one.
                    var key = ((item.MaterialClass ?? "").Trim().ToUpperInvariant(),
                               name.ToUpperInvariant(),
                               (item.Category ?? "").Trim().ToUpperInvariant());
                    // The first row seen is the representative and the only one sent. Later rows
                    // are only attached to its group.
                    if (keyed.TryGetValue(key, out var rep))
                    {
                        groups[rep].Add(item);
                        continue;
                    }
                    keyed[key] = item;
                }
                toSend.Add(item);
                // Every sent row gets a group containing at least itself, so ungroupable rows end
                // up as single-row groups.
                groups[item] = new List<CarbonMaterialMapping> { item };
            }
            return (toSend, groups);
        }

        /// <summary>
        /// Take each unique identity's single result and fan it out to every
        /// Revit row that shared that identity (rebuilding each row's own
        /// bookkeeping fields). A unique answer with no grouped rows passes through
        /// untouched.
        /// </summary>
        private static List<CarbonMaterialMapping> ExpandGroupedResults(
            List<CarbonMaterialMapping> results,
            Dictionary<CarbonMaterialMapping, List<CarbonMaterialMapping>> groups)
        {
            var expanded = new List<CarbonMaterialMapping>();
            foreach (var r in results)
            {
                // The lookup matches on family and type names because results are new objects, not
                // the representatives themselves. A representative whose material class and original
                // material name also match is preferred; otherwise whichever key is found first takes the result.
                var sameType = groups.Keys.Where(k =>
                    string.Equals((k.FamilyName ?? "").Trim(), (r.FamilyName ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((k.FamilyTypeName ?? "").Trim(), (r.FamilyTypeName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
                var rep = sameType.FirstOrDefault(k =>
                    string.Equals((k.MaterialClass ?? "").Trim(), (r.MaterialClass ?? "").Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals((k.OriginalRevitMaterialName ?? "").Trim(), (r.OriginalRevitMaterialName ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? sameType.FirstOrDefault();
                // A result with no matching representative passes through unchanged and is not
                // fanned out.
                if (rep == null || !groups.TryGetValue(rep, out var group))
                {
                    expanded.Add(r);
                    continue;
                }
                foreach (var grouped in group)
                {
                    // The representative's own row receives the original result object. Every
                    // other row receives a copy carrying its own identity and quantities.
                    expanded.Add(ReferenceEquals(grouped, rep) ? r : CloneMatchFor(r, grouped));
                }
            }
            return expanded;
        }

        /// <summary>
        /// A grouped row's result: the matched answer with the row's own identity and
        /// instance bookkeeping.
        /// </summary>
        private static CarbonMaterialMapping CloneMatchFor(CarbonMaterialMapping matched, CarbonMaterialMapping identity) => new CarbonMaterialMapping
        {
            FamilyName = identity.FamilyName,
            FamilyTypeName = identity.FamilyTypeName,
            MaterialClass = identity.MaterialClass,
            OriginalRevitMaterialName = identity.OriginalRevitMaterialName,
            InstanceCount = identity.InstanceCount,
            TotalVolumeM3 = identity.TotalVolumeM3,
            MaterialDataName = matched.MaterialDataName,
            DatabaseSource = matched.DatabaseSource,
            EmbodiedCarbonKgCo2eM3 = matched.EmbodiedCarbonKgCo2eM3,
            CarbonUnit = matched.CarbonUnit,
            EpdStage = matched.EpdStage,
            GwpFossil = matched.GwpFossil,
            GwpBiogenic = matched.GwpBiogenic,
            MatchedRecordId = matched.MatchedRecordId,
            GwpLuluc = matched.GwpLuluc,
            Density = matched.Density,
            Source = matched.Source,
            MappedAt = matched.MappedAt,
            Confidence = matched.Confidence,
            Notes = matched.Notes,
            CarbonScoreBasis = matched.CarbonScoreBasis,
            CarbonNeedsReview = matched.CarbonNeedsReview,
            CarbonReviewReason = matched.CarbonReviewReason,
            CostSku = matched.CostSku,
            CostProductName = matched.CostProductName,
            CostSource = matched.CostSource,
            CostConfidence = matched.CostConfidence,
            CostReasoning = matched.CostReasoning,
            CostEurM3 = matched.CostEurM3
        };
    }
}
