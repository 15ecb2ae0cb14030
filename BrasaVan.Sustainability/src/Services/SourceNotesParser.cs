using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Notes a source adapter folds into a result, split back into named values. A
    /// consumer has to aggregate a number across records, and a string of "A: 0.4 |
    /// B: 0.7" carries neither the number nor the meaning of which instrument it
    /// came from.
    ///
    /// The coupling is deliberate: the notes ARE the adapter's contract.
    /// </summary>
    public static class SourceNotesParser
    {
        /// <summary>Fragments with no named form belong to the source as a whole.</summary>
        public const string NotesHeader = "Notes";

        /// <summary>
        /// The key is up to 70 characters with no ':', '=' or '|', matched lazily. So "A: b=c"
        /// splits at the first ':' into key "A" and value "b=c".
        /// </summary>
        private static readonly Regex Named =
            new Regex(@"^(?<k>[^:=|]{1,70}?)\s*[:=]\s*(?<v>.+)$", RegexOptions.Compiled);

        /// <summary>
        /// Dot decimals only. "0,4" leaves rest ",4", so it stays a string.
        /// </summary>
        private static readonly Regex LeadingNumber =
            new Regex(@"^(?<n>-?\d+(?:\.\d+)?)\s*(?<rest>.*)$", RegexOptions.Compiled);

        // Identifiers put digits inside words, so a token check would shred every UUID.
        private static readonly Regex TextKey =
            new Regex(@"id\b|uuid|number|classification|epd|unit|date|valid", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Ordered and duplicate-preserving on purpose: several MINERGIE UVP values
        /// legitimately share the label "Total limit". Nested notes like "Wi=13 | Wt=21"
        /// produce separate entries; values with units ("0.15 kg CO₂e/kWh") keep their
        /// number, and code designations keep their full text.
        /// </summary>
        public static List<KeyValuePair<string, object>> Parse(string notes)
        {
            var result = new List<KeyValuePair<string, object>>();
            if (string.IsNullOrWhiteSpace(notes)) return result;

            var unnamed = new List<string>();
            // Splits only on " | " with spaces, so "a|b" remains one fragment.
            foreach (var fragment in notes.Split(new[] { " | " }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = fragment.Trim();
                if (f.Length == 0) continue;

                // The EPD number is a bare token ("EPD 007926 2023 de"), not a label ("One: EPD 1")
                if (f.StartsWith("EPD ", StringComparison.Ordinal) && !f.Contains(":") && !f.Contains("="))
                {
                    result.Add(new KeyValuePair<string, object>("EPD number", f.Substring(4).Trim()));
                    continue;
                }

                // The validity phrase has no colon and reads better as its own field (OBD)
                if (f.StartsWith("valid to ", StringComparison.OrdinalIgnoreCase))
                {
                    // 9 is the length of "valid to ", so only the date text remains.
                    result.Add(new KeyValuePair<string, object>("Valid to", f.Substring(9).Trim()));
                    continue;
                }

                var m = Named.Match(f);
                if (!m.Success) { unnamed.Add(f); continue; }

                var key = m.Groups["k"].Value.Trim();
                var value = m.Groups["v"].Value.Trim();

                var lead = LeadingNumber.Match(value);
                double number;
                if (lead.Success && !TextKey.IsMatch(key)
                    && double.TryParse(lead.Groups["n"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    var rest = lead.Groups["rest"].Value.Trim();
                    // "GWP: 0.4" stores the number 0.4.
                    if (rest.Length == 0) { result.Add(new KeyValuePair<string, object>(key, number)); continue; }
                    // A parenthesised unit moves into the key: "Wi: 13 (kWh)" becomes key "Wi
                    // (kWh)" with 13. Any other trailing text keeps the whole value as a string.
                    if (rest.StartsWith("(", StringComparison.Ordinal))
                    { result.Add(new KeyValuePair<string, object>(key + " " + rest, number)); continue; }
                }

                result.Add(new KeyValuePair<string, object>(key, value));
            }

            // Unnamed fragments are joined into one entry, added last after all named ones.
            if (unnamed.Count > 0)
                result.Add(new KeyValuePair<string, object>(NotesHeader, string.Join(" | ", unnamed)));

            return result;
        }
    }
}
