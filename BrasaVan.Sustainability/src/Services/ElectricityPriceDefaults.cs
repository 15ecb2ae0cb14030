using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Reference electricity prices used when a project does not state its own tariff.
    ///
    /// Deliberately a table, not a fact: the prices live in embedded
    /// <c>Resources/electricity_prices.json</c>, each one citing its source, its period and the date it was
    /// read. An unsupported magic number would be a silent lie in a report that carries a stated level of
    /// confidence, so anything we cannot cite is left out and the caller falls back to the placeholder
    /// explicitly.
    ///
    /// Only regions we can actually reference are included. A full European table would be larger, but here
    /// would be numbers nobody checked, and a wrong default is worse than no default.
    /// </summary>
    public static class ElectricityPriceDefaults
    {
        /// <summary>Used when a region has no table entry at all.</summary>
        public const double FallbackEurPerKwh = 0.15;

        /// <summary>Embedded price table, relative to this assembly.</summary>
        private const string Resource = "BrasaVan.Sustainability.Resources.electricity_prices.json";

        /// <summary>
        /// Built once, on the first query. Lazy&lt;T&gt; caches a thrown exception, so a missing or
        /// empty table makes every later query rethrow the same error.
        /// </summary>
        private static readonly System.Lazy<List<PriceEntry>> Table = new System.Lazy<List<PriceEntry>>(Load);

        // ------------------------------------------------------------------ loading --

        private sealed class PriceEntry
        {
            /// <summary>
            /// The property names must match the JSON keys. Every entry needs a Region and a
            /// Country, because the lookups call Equals on them directly.
            /// </summary>
            public string Region { get; set; }
            public string Country { get; set; }
            public double EurPerKwh { get; set; }
            public string Period { get; set; }
            public string Source { get; set; }
            public string Url { get; set; }
            public string RetrievedOn { get; set; }
        }

        /// <summary>
        /// A missing or malformed table is fatal rather than silent: a report would otherwise quietly fall
        /// back to the placeholder price and aggregate a confident-looking number out of a gap.
        /// </summary>
        private static List<PriceEntry> Load()
        {
            using (var stream = typeof(ElectricityPriceDefaults).Assembly.GetManifestResourceStream(Resource))
            {
                if (stream == null)
                    throw new System.InvalidOperationException(
                        "The electricity price table '" + Resource + "' is missing from the build.");

                using (var reader = new StreamReader(stream))
                {
                    // A null result and an empty array both count as an empty table.
                    var parsed = JsonConvert.DeserializeObject<List<PriceEntry>>(reader.ReadToEnd());
                    if (parsed == null || parsed.Count == 0)
                        throw new System.InvalidOperationException("The electricity price table is empty.");
                    return parsed;
                }
            }
        }

        /// <summary>Folds ENTSO-E's EL (Greece) into ISO 3166-1 alpha-2 GR, which is how the table lists it.</summary>
        private static string Normalise(string regionCode)
        {
            // Null and padded input are normalised before any comparison. For example, " el "
            // becomes "GR".
            var code = (regionCode ?? "").Trim().ToUpperInvariant();
            return code == "EL" ? "GR" : code;
        }

        private static PriceEntry FindByRegion(string regionCode)
        {
            // The first matching row wins, so a duplicated region keeps its first entry.
            return Table.Value.FirstOrDefault(e =>
                e.Region.Equals(Normalise(regionCode), System.StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------ queries --

        /// <summary>
        /// Country name for a region, or <c>null</c> when the region is not in the table.
        /// </summary>
        public static string GetCountryForRegion(string regionCode)
        {
            var entry = FindByRegion(regionCode);
            return entry?.Country;
        }

        /// <summary>Reference price by country name, falling back to <see cref="FallbackEurPerKwh"/>.</summary>
        public static double GetDefaultForCountry(string country)
        {
            // The country name is trimmed and compared without regard to case. As with regions,
            // the first matching row wins.
            var entry = Table.Value.FirstOrDefault(e =>
                e.Country.Equals((country ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase));
            return entry?.EurPerKwh ?? FallbackEurPerKwh;
        }

        /// <summary>Reference price by grid region, falling back to <see cref="FallbackEurPerKwh"/>.</summary>
        public static double GetDefaultForRegion(string regionCode)
        {
            var entry = FindByRegion(regionCode);
            return entry?.EurPerKwh ?? FallbackEurPerKwh;
        }

        /// <summary>
        /// Short one-liner for a status bar — the source name and the period — or <c>null</c> when the country
        /// is not in the table. Deliberately not the full citation; <see cref="GetSourceForRegion"/> carries that.
        /// </summary>
        public static string GetShortSourceForCountry(string country)
        {
            var entry = Table.Value.FirstOrDefault(e =>
                e.Country.Equals((country ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;

            // Only the text before the first comma is kept, and a source with no comma is used
            // whole. For example, Source "A, B" with Period "P" gives "A, P".
            var firstSegment = entry.Source.Split(',')[0];
            return firstSegment + ", " + entry.Period;
        }

        /// <summary>
        /// The citation a document prints next to its confidence level, or <c>null</c> when the region has no
        /// entry. A reference price that was picked up somewhere and never said out loud is just a number.
        /// </summary>
        public static string GetSourceForRegion(string regionCode)
        {
            var entry = FindByRegion(regionCode);
            // The fields are joined as stored. A null field appears as empty text between the
            // commas rather than throwing.
            return entry == null
                ? null
                : entry.Source + ", " + entry.Period + ", " + entry.Url + ", retrieved " + entry.RetrievedOn;
        }
    }
}
