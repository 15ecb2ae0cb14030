/*
 * Sorts free text into material categories using ordered rules from the embedded
 * environdec_categories.json resource. Load turns each rule's term list into one whole-word regex,
 * and Classify reuses those regexes after building them once on first use. LoadWords reads the
 * same resource again through Json and collects the words exposed by ProductWords. Both lookups
 * take the first resource whose name ends in that file name, so if no such resource exists, First
 * throws when the lazy value is first read.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// Sorts Environdec category names and titles into material categories by the ordered rules carried
    /// in the embedded environdec_categories.json resource.
    /// </summary>
    public static class EnvirondecCategoryMap
    {
        public const string Unknown = "Unknown";

        private static readonly Lazy<List<(string Category, Regex Pattern)>> Rules = new Lazy<List<(string, Regex)>>(Load);

        private static List<(string Category, Regex Pattern)> Load()
        {
            var asm = typeof(EnvirondecCategoryMap).GetTypeInfo().Assembly;
            var resource = asm.GetManifestResourceNames().First(n => n.EndsWith("environdec_categories.json", StringComparison.OrdinalIgnoreCase));
            using (var s = asm.GetManifestResourceStream(resource))
            using (var r = new StreamReader(s))
            {
                var doc = JObject.Parse(r.ReadToEnd());
                return doc["rules"].Select(jt =>
                {
                    // Terms are lower-cased and escaped so any punctuation in them matches
                    // literally. Classify lower-cases its input too, which is why the regex needs
                    // no IgnoreCase option.
                    var terms = jt["any"].Select(w => Regex.Escape(((string)w).ToLowerInvariant())).ToList();
                    // The lookarounds reject a hit flanked by a letter or digit: the term "steel"
                    // matches "steel beam" and "steel-frame" but not "steels".
                    var pattern = new Regex(@"(?<![\p{L}\p{N}])(" + string.Join("|", terms) + @")(?![\p{L}\p{N}])",
                        RegexOptions.Compiled | RegexOptions.CultureInvariant);
                    return (Category: (string)jt["category"], Pattern: pattern);
                }).ToList();
            }
        }

        /// <summary>The first rule that matches any of the supplied texts, else <see cref="Unknown"/>.</summary>
        public static string Classify(params string[] texts)
        {
            // Each text is tried against all rules before the next text, so an earlier text's
            // match wins even if a later text would hit a higher-ranked rule. Blank texts are
            // passed over, and a null array yields Unknown.
            foreach (var text in texts ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(text)) continue;
                var hay = text.ToLowerInvariant();
                foreach (var (category, pattern) in Rules.Value)
                    if (pattern.IsMatch(hay)) return category;
            }
            return Unknown;
        }

        private static readonly Lazy<HashSet<string>> Words = new Lazy<HashSet<string>>(LoadWords);

        /// <summary>
        /// Every word the rules' terms and category names are made of, lower-cased.
        /// </summary>
        /// <remarks>
        /// Drawn from the rules themselves, so the two cannot fall out of step.
        /// </remarks>
        public static IReadOnlyCollection<string> ProductWords => Words.Value;

        private static HashSet<string> LoadWords()
        {
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rule in Json()["rules"])
            {
                foreach (var any in rule["any"])
                    foreach (var w in Regex.Split((string)any, @"[^\p{L}\p{N}]+"))
                        if (w.Length > 0) words.Add(w.ToLowerInvariant());
                foreach (var w in Regex.Split((string)rule["category"], @"[^\p{L}\p{N}]+"))
                    if (w.Length > 0) words.Add(w.ToLowerInvariant());
            }
            return words;
        }

        private static JObject Json()
        {
            var asm = typeof(EnvirondecCategoryMap).GetTypeInfo().Assembly;
            var resource = asm.GetManifestResourceNames().First(n => n.EndsWith("environdec_categories.json", StringComparison.OrdinalIgnoreCase));
            using (var s = asm.GetManifestResourceStream(resource))
            using (var r = new StreamReader(s))
                return JObject.Parse(r.ReadToEnd());
        }
    }
}
