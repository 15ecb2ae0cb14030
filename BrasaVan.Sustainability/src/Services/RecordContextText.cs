using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Shared shaping of the matcher's record-context text for display (F06).
    ///
    /// Cutting a description in the middle of a word makes it read as corrupted data.
    /// </summary>
    internal static class RecordContextText
    {
        /// <summary>Long enough to tell EPDs apart, short enough to read in an expander. Measured
        /// over the 500 DANB records: 65 are longer than this, mock-up descriptions 1400 chars.</summary>
        internal const int MaxChars = 400;

        /// <summary>Collapse whitespace, then cut at a word boundary not too far from the limit.</summary>
        internal static string Clip(string text, int max = MaxChars)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Runs of whitespace, including line breaks, become one space before measuring. The
            // limit therefore counts visible text.
            var clean = Regex.Replace(text, @"\s+", " ").Trim();
            if (clean.Length <= max) return clean;

            // Prefer the last space in the second half of the window, so a cut never loses more
            // than a word or two; when there is none, hard-cut at the limit.
            var breakAt = clean.LastIndexOf(' ', max);
            // With max 400, a last space at 380 cuts there. A last space at 150 is not past 200,
            // so the cut is hard at 400. The "..." adds three characters beyond max.
            var cut = breakAt > max / 2 ? breakAt : max;
            return clean.Substring(0, cut).TrimEnd(',', ';', ' ') + "...";
        }

        /// <summary>Join classification levels into the hierarchy used in log prefixes,
        /// e.g. "DANB / Betonbau / C.1.1.Betonsichtelement". Null when there are no parts.</summary>
        internal static string Path(params string[] parts) => Path((IEnumerable<string>)parts);

        internal static string Path(IEnumerable<string> parts)
        {
            // Blanks are dropped and case-insensitive repeats removed, keeping the first spelling
            // and the original order.
            var joined = (parts ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            return joined.Count == 0 ? null : string.Join(" / ", joined);
        }
    }
}
