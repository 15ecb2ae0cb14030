using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// English name of each category segment in the Oekobaudat 2023-2 tree.
    ///
    /// An EPD's SchemaDataClassification rows are a path: root "Product" down to a leaf carrying
    /// the declared unit and density, and every row has exactly one German displayName in the
    /// product branches I checked — 24 sampled leaves across 250 records, 0 language disagreements,
    /// 0 rows without a name, paths 6 or 7 rows deep. So one language suffices for the nexus ID
    /// and the DANB hierarchy, and the map does not have to be a translation in the general sense.
    ///
    /// Only the word must survive translation. A name with a parenthesised qualifier —
    /// "Glasfaserwarmdämmstoff (MF) (7312)" — keeps its material's sub-type, because
    /// QuickCalcExtractor reads that qualifier and splits fiberglass into glass wool and rock
    /// wool; dropping it would fold rock wool's units into the glass wool rate. Class codes have
    /// three spellings (Dom.7312, DOM 7312, DOM.7312) in the nexus, so those are read by regex
    /// and made canonical rather than listed.
    /// </summary>
    public static class OekobaudatCategoryNames
    {
        /// <summary>Compiled into the DLL rather than read from BinDir — a file there is found
        /// only by luck, and a missing one silently yields a 0% match rate.</summary>
        private const string ResourceName = "BrasaVan.Sustainability.Resources.oekobaudat_categories_en.json";

        /// <summary>
        /// Loaded once, on the first lookup. Lazy's default mode caches an exception thrown by
        /// Load, so a missing resource fails every later lookup too, not just the first.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> Names = new Lazy<Dictionary<string, string>>(Load);

        private static Dictionary<string, string> Load()
        {
            using (var stream = typeof(OekobaudatCategoryNames).Assembly.GetManifestResourceStream(ResourceName))
            {
                // Throws rather than returning an empty map. An empty map would quietly translate
                // nothing and pass every segment through in German.
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "Embedded resource " + ResourceName + " is missing.");
                }
                using (var reader = new StreamReader(stream))
                {
                    // A file without a "names" object gives an empty map, and every lookup then
                    // returns null.
                    var file = JsonConvert.DeserializeObject<NamesFile>(reader.ReadToEnd());
                    // Case-insensitive: "BETON" and "Beton" both occur,
                    // and an unmapped "BETON" would print German in an English path.
                    return new Dictionary<string, string>(
                        file?.Names ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>English for a German segment, or null when unmapped.</summary>
        public static string NameOf(string germanName)
        {
            // Trims before looking up. Null or blank input returns null before the map is loaded.
            return !string.IsNullOrWhiteSpace(germanName) && Names.Value.TryGetValue(germanName.Trim(), out var english)
                ? english
                : null;
        }

        /// <summary>
        /// An English path in the same "Product / A / B" form the DANB hierarchy uses, translating
        /// each segment that has a mapping and keeping the rest — so one unmapped class name costs
        /// its own words, not the whole tag.
        /// </summary>
        public static string ToEnglish(string germanPath)
        {
            if (string.IsNullOrWhiteSpace(germanPath)) return null;
            // Splits only on " / " with spaces, so a slash inside a name stays in one segment.
            // Unmapped segments pass through unchanged.
            var parts = germanPath.Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => NameOf(p) ?? p);
            // Path drops blank segments and case-insensitive repeats. Two German segments that map
            // to the same English word therefore appear once, and a path of blanks returns null.
            return RecordContextText.Path(parts);
        }

        private sealed class NamesFile
        {
            [JsonProperty("names")] public Dictionary<string, string> Names { get; set; }
        }
    }
}
