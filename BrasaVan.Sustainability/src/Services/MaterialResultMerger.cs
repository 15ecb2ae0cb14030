using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Pure deduplicator that merges client-side material search results with persisted
    /// custom entries. Dedup key is <c>(Name, Source)</c>, normalised to trimmed lower-invariant strings.
    /// When both sides have the same key, the entry with the higher <c>Confidence</c> wins; on a tie the
    /// candidate wins only if it brings a positive EmbodiedCarbon value the existing entry lacks;
    /// otherwise the existing entry is kept.
    /// All inputs are treated as null-tolerant; null entries are silently skipped.
    /// </summary>
    public static class MaterialResultMerger
    {
        public static List<MaterialData> Merge(
            IEnumerable<MaterialData> clientResults,
            IEnumerable<MaterialData> customEntries)
        {
            // Null input reads as empty and null items are dropped. Client results are never
            // deduplicated among themselves.
            var output = (clientResults ?? Enumerable.Empty<MaterialData>())
                .Where(m => m is not null)
                .ToList();

            if (customEntries is null)
                return output;

            var seenKeys = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < output.Count; i++)
            {
                var key = DedupeKey(output[i]);
                // Only the first client entry per key is indexed, so a custom entry can replace
                // only that one.
                if (key is not null && !seenKeys.ContainsKey(key))
                    seenKeys[key] = i;
            }

            foreach (var candidate in customEntries)
            {
                if (candidate is null) continue;
                var key = DedupeKey(candidate);
                // Without a name there is no key, so nameless entries are always appended and
                // never merged.
                if (key is null)
                {
                    output.Add(candidate);
                    continue;
                }

                if (seenKeys.TryGetValue(key, out var existingIndex))
                {
                    // Replacement keeps the entry's position in the list.
                    if (PreferCandidate(output[existingIndex], candidate))
                        output[existingIndex] = candidate;
                }
                else
                {
                    // The index is taken before Add. Registering it lets later custom entries with
                    // the same key compete with this one.
                    seenKeys[key] = output.Count;
                    output.Add(candidate);
                }
            }

            return output;
        }

        private static string DedupeKey(MaterialData m)
        {
            var name = (m.Name ?? string.Empty).Trim().ToLowerInvariant();
            if (name.Length == 0) return null;
            var source = (m.Source ?? string.Empty).Trim().ToLowerInvariant();
            // Example: " Concrete C30 " from "EPD" gives "concrete c30|epd". A null or blank
            // source gives "concrete c30|", so those two match.
            return name + "|" + source;
        }

        private static bool PreferCandidate(MaterialData existing, MaterialData candidate)
        {
            if (candidate.Confidence > existing.Confidence) return true;
            if (candidate.Confidence < existing.Confidence) return false;
            // Confidence tie → prefer the candidate that brings the EC value
            return existing.EmbodiedCarbon <= 0 && candidate.EmbodiedCarbon > 0;
        }
    }
}
