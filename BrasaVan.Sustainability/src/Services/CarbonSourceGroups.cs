using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Integrations;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>The carbon data sources a run looks through, in the words the user reads.
    ///
    /// <para>
    /// The region's own databases are listed together with the ones searched everywhere, and
    /// the manufacturer EPDs are grouped by the country they name, the region's own country
    /// first, so whatever was searched is both shown and checkable.
    /// </para>
    /// </summary>
    public sealed class CarbonSourceGroups
    {
        public IReadOnlyList<string> Databases { get; private set; } = new List<string>();

        public IReadOnlyList<ManufacturerCountryGroup> ManufacturersByCountry { get; private set; } = new List<ManufacturerCountryGroup>();

        public int ManufacturerCount { get; private set; }

        public int CountryCount { get { return ManufacturersByCountry.Count; } }

        /// <summary>Where the manufacturer figures come from, in the words the user reads: how many
        /// sets were searched and from how many countries.</summary>
        public string ManufacturerSummary
        {
            get
            {
                // This reads, for example, "… 12 sets from 3 countries". ManufacturerCount counts
                // entries, and CountryCount counts groups.
                return "Manufacturer EPDs, also searched: " + ManufacturerCount + " sets from " + CountryCount
                    + (CountryCount == 1 ? " country" : " countries");
            }
        }

        public CarbonSourceGroups() { }

        /// <summary>The generic databases searched in every region, beside the region's own.</summary>
        public static readonly IReadOnlyList<string> AlsoSearched = new[]
        {
            "Ökobaudat (Germany)",
            "Boverket (Sweden)",
            "EC3 (Building Transparency)",
            "My custom database",
        };

        /// <summary>
        /// The last "(…)" at the end of a source is its country. "Acme Beton (Finland)" gives the
        /// name "Acme Beton" and the country "Finland". A source without one is filed under
        /// "Other".
        /// </summary>
        private static readonly Regex CountrySuffix = new Regex(@"^(.*?)\s*\(([^)]+)\)\s*$", RegexOptions.Compiled);

        public static CarbonSourceGroups ForRegion(string regionCode)
        {
            // A null or unknown region gives an empty country. No group equals it, so no group is
            // moved to the front.
            var country = RegionClimate.CountryOfRegion(regionCode ?? "") ?? "";
            var manufacturerSources = ManufacturerEpdClient.EmbeddedSourceInfos().Select(i => i.SourceName).ToList();
            return Build(MaterialDatabaseFactory.RegionDatabaseLabels(regionCode), AlsoSearched, manufacturerSources, country);
        }

        // The base name before any "(…)" qualifier - "Steel (S235JR)" is Steel.
        private static string BaseName(string source) => Regex.Split((source ?? "").Trim(), @"[\s(]")[0].ToLowerInvariant();

        /// <summary>Builds the summary from the sources themselves, so the account cannot
        /// drift from what was actually searched. Pure, for a test to build a case.</summary>
        public static CarbonSourceGroups Build(
            IEnumerable<string> regionDatabases,
            IEnumerable<string> alsoSearched,
            IEnumerable<string> manufacturerSources,
            string regionCountry)
        {
            // The region's own databases keep their order, and the generic ones are appended after
            // them.
            var databases = regionDatabases.ToList();
            // BaseName keeps only the first word, so "My custom database" is compared as "my".
            foreach (var extra in alsoSearched)
                // Matched by the name before any "(…)" qualifier, not the whole string.
                if (!databases.Any(d => BaseName(d) == BaseName(extra))) databases.Add(extra);

            // Country keys ignore case, so "Finland" and "FINLAND" share one group under the
            // spelling seen first.
            var counts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var manufacturerCount = 0;
            foreach (var raw in manufacturerSources)
            {
                var m = CountrySuffix.Match(raw ?? "");
                var country = m.Success ? m.Groups[2].Value : "Other";
                var name = m.Success ? m.Groups[1].Value : raw;
                if (!counts.TryGetValue(country, out var names)) counts[country] = names = new List<string>();
                names.Add(name);
                // Every entry counts, duplicates included, and names are not merged.
                manufacturerCount++;
            }

            // The region's own country comes first, then larger groups, then groups by country
            // name.
            var groups = counts
                .Select(kv => new ManufacturerCountryGroup(kv.Key, kv.Value.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList()))
                .OrderBy(g => string.Equals(g.Country, regionCountry, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenByDescending(g => g.Names.Count)
                .ThenBy(g => g.Country, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return new CarbonSourceGroups { Databases = databases, ManufacturersByCountry = groups, ManufacturerCount = manufacturerCount };
        }
    }
}
