using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Integrations;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// Tells whether a record's source is a database of another market than the model's.
    /// Sources are recognised by their database names, never by record identifiers.
    /// </summary>
    public static class ForeignSource
    {
        private static readonly string[] Databases =
        {
            "BM Valla", "CO2data", "Ökobaudat", "Okobaudat", "EC3",
            "Boverket", "ECO Portal", "EPD International"
        };

        public static bool IsForeign(string market, string source)
        {
            // A blank market or source is never foreign.
            if (string.IsNullOrWhiteSpace(market) || string.IsNullOrWhiteSpace(source)) return false;
            // Sources starting with "Layered" are never foreign.
            if (source.StartsWith("Layered", StringComparison.OrdinalIgnoreCase)) return false;
            // A known database that is not one of this market's own.
            var database = Databases.Concat(ManufacturerEpdClient.AllEmbeddedSourceNames).FirstOrDefault(d =>
                source.IndexOf(d, StringComparison.OrdinalIgnoreCase) >= 0);
            // A source that names no known database is not flagged. Matching is by
            // case-insensitive substring.
            if (database == null) return false;
            // Foreign only when none of the market's own database names appears in the source.
            return !OwnDatabases(market).Any(own => source.IndexOf(own, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static bool AnyForeign(string market, IEnumerable<string> sources) =>
            sources != null && sources.Any(s => IsForeign(market, s));

        /// <summary>The databases the market's own pack reads, named as the source strings carry them.</summary>
        public static IReadOnlyList<string> OwnDatabases(string market)
        {
            // Sweden also reads Boverket's own declarations.
            var names = MaterialDatabaseFactory.SourcesForRegion(market).ToList();
            // The market code is trimmed and compared case-insensitively.
            if (string.Equals(market?.Trim(), "SE", StringComparison.OrdinalIgnoreCase))
                names.Add("Boverket");
            return names;
        }

        /// <summary>
        /// Classes whose product is made where it is built: concrete, aggregates, mortar and
        /// screed, masonry of concrete, blocks, cement or mortar, and any material named as
        /// screed, mortar, aggregate or gravel.
        /// </summary>
        public static bool IsLocallyProduced(string materialClass, string materialName)
        {
            // Null class or name reads as empty, so only the other one can make the material
            // local.
            string cls = (materialClass ?? "").ToLowerInvariant(), name = (materialName ?? "").ToLowerInvariant();
            if (cls.Contains("concrete") || cls.Contains("aggregate") || cls.Contains("mortar")
                || cls.Contains("screed")) return true;
            // A masonry class decides on the name alone. Masonry named "brick" is not local, even
            // if its name also says "gravel".
            if (cls.Contains("masonry")) return name.Contains("concrete") || name.Contains("block") || name.Contains("cement") || name.Contains("mortar");
            return name.Contains("screed") || name.Contains("mortar") || name.Contains("aggregate") || name.Contains("gravel");
        }
    }
}
