using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// The ranges a record's carbon must fall in for its name to mean what it says, and the check
    /// of a record against them. The bands are data, read from a resource embedded in the assembly.
    /// </summary>
    public static class PlausibilityBands
    {
        /// <summary>
        /// Must equal the manifest name the build gives the embedded file. If they drift apart,
        /// Load throws on first use.
        /// </summary>
        private const string ResourceName =
            "BrasaVan.Sustainability.Resources.plausibility_bands.json";

        /// <summary>
        /// The Lazy below caches a thrown exception, so once loading fails every read of Bands
        /// throws the same error.
        /// </summary>
        private static List<Band> Load()
        {
            var assembly = typeof(PlausibilityBands).Assembly;
            using (var stream = assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        $"Embedded resource {ResourceName} is missing.");
                }

                using (var reader = new StreamReader(stream))
                {
                    // An empty document, or one without "bands", yields an empty list, and then no
                    // record is ever flagged.
                    return Prepare(JsonConvert.DeserializeObject<BandsFile>(reader.ReadToEnd())?.Bands);
                }
            }
        }

        /// <summary>
        /// Rejects a definition that cannot mean what it says, and compiles the patterns of the
        /// rest once.
        /// </summary>
        internal static List<Band> Prepare(IEnumerable<Band> bands)
        {
            // Dropped silently: a band with no sources, no name pattern, or Max not above Min, so
            // Min equal to Max is dropped too.
            return (bands ?? Enumerable.Empty<Band>())
                .Where(b => b != null
                            && b.Sources != null && b.Sources.Count > 0
                            && !string.IsNullOrWhiteSpace(b.NamePattern)
                            && b.Max > b.Min)
                .Select(b =>
                {
                    // Compiled onto the band object itself. An invalid pattern throws here and
                    // fails the whole load.
                    b.Name = new Regex(
                        b.NamePattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    b.Exclude = string.IsNullOrWhiteSpace(b.ExcludePattern)
                        ? null
                        : new Regex(
                            b.ExcludePattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    return b;
                })
                .ToList();
        }

        /// <summary>
        /// Loaded once, on the first read of Bands.
        /// </summary>
        private static readonly Lazy<List<Band>> All =
            new Lazy<List<Band>>(Load);

        public static IReadOnlyList<Band> Bands => All.Value;

        /// <summary>
        /// One product class's accepted carbon range, in the shape the resource file carries.
        /// </summary>
        public sealed class Band
        {
            [JsonProperty("id")] public string Id { get; set; }

            /// <summary>The product this band holds a range over.</summary>
            [JsonProperty("product")] public string Product { get; set; }

            [JsonProperty("unit")] public string Unit { get; set; }

            /// <summary>
            /// Matched case-insensitively, anywhere in the record's name.
            /// </summary>
            [JsonProperty("name_pattern")] public string NamePattern { get; set; }

            /// <summary>
            /// Names the name pattern matches that the band does not apply to.
            /// </summary>
            [JsonProperty("exclude_pattern")] public string ExcludePattern { get; set; }

            [JsonProperty("min")] public double Min { get; set; }
            [JsonProperty("max")] public double Max { get; set; }
            [JsonProperty("sources")] public List<string> Sources { get; set; }

            /// <summary>
            /// Set only by Prepare. Violation uses Name without a null check, so bands passed to it
            /// must have been through Prepare.
            /// </summary>
            internal Regex Name;
            internal Regex Exclude;
        }

        /// <summary>
        /// The shape of the resource file.
        /// </summary>
        private sealed class BandsFile
        {
            [JsonProperty("bands")] public List<Band> Bands { get; set; }
        }

        /// <summary>
        /// For the first band whose unit and name agree with the record, a sentence when the
        /// record's carbon lies outside it; null where it lies inside or no band speaks to the
        /// record. A notice, not a filter.
        /// </summary>
        public static string Violation(MaterialData record)
        {
            return Violation(record, Bands);
        }

        /// <summary>
        /// Bands are tried in the order given.
        /// </summary>
        internal static string Violation(MaterialData record, IEnumerable<Band> bands)
        {
            if (record == null || string.IsNullOrEmpty(record.Name))
            {
                return null;
            }

            foreach (var band in bands)
            {
                // The carbon is compared against the unit the record declares, and nothing else
                // is converted.
                if (!string.Equals(record.CarbonUnit, band.Unit, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!band.Name.IsMatch(record.Name)
                    || (band.Exclude != null && band.Exclude.IsMatch(record.Name)))
                {
                    continue;
                }

                var carbon = record.EmbodiedCarbon;
                // Bounds are inclusive: with a 200 to 500 band, 500 passes and 500.1 is flagged.
                // The first band that applies decides even when it passes, so later bands are
                // never consulted. A NaN carbon fails both comparisons and is flagged.
                if (carbon >= band.Min && carbon <= band.Max)
                {
                    return null;
                }

                // Numbers format with the current culture. Example: "outside the plausible range
                // for brick: 612.5 per m3, range 150 to 450 (b1)".
                return $"outside the plausible range for {band.Product}: "
                     + $"{carbon:0.##} per {UnitTail(band.Unit)}, range {band.Min:0.#} to {band.Max:0.#} "
                     + $"({band.Id})";
            }

            return null;
        }

        private static string UnitTail(string unit)
        {
            // Example: "kgCO2e/m3" gives "m3". A unit without a slash comes back whole, null
            // included.
            var slash = (unit ?? string.Empty).IndexOf('/');
            return slash >= 0 ? unit.Substring(slash + 1) : unit;
        }
    }
}
