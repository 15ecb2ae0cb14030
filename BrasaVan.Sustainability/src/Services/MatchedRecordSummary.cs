using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// The database record name shown for a resolved element or layer.
    /// </summary>
    public static class MatchedRecordSummary
    {
        /// <summary>
        /// The mapping's record name, or null when it names no record: blank, or just one of the
        /// model's own material names carried over.
        /// </summary>
        public static string FromMapping(string recordName, params string[] ownNames)
        {
            if (string.IsNullOrWhiteSpace(recordName)) return null;
            var name = recordName.Trim();
            return (ownNames ?? Array.Empty<string>()).Any(n => string.Equals(n?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                ? null : name;
        }

        /// <summary>
        /// One record for a layered element: the only record, or "first +N" where the layers
        /// match several, the first being the one carrying the most carbon. Null when none.
        /// </summary>
        public static string FromLayers(IEnumerable<(string Name, double Carbon)> layers)
        {
            var names = (layers ?? Enumerable.Empty<(string Name, double Carbon)>())
                .Where(l => !string.IsNullOrWhiteSpace(l.Name))
                .GroupBy(l => l.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Sum(l => l.Carbon))
                .Select(g => g.Key)
                .ToList();
            if (names.Count == 0) return null;
            return names.Count == 1 ? names[0] : names[0] + " +" + (names.Count - 1);
        }
    }
}
