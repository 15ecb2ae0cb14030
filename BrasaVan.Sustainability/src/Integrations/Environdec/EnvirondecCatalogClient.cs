using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// Search over the locally synced Environdec catalogue — no network per keystroke. Ranking: prefix
    /// matches first, then the number of query words found in the name, then name length breaks ties so
    /// "Concrete C 35/45" lifts above "Concrete, precast, mixed aggregates, SfB 6, prestressed, C35/45…C40/50".
    /// </summary>
    public sealed class EnvirondecCatalogClient : IMaterialDatabaseClient
    {
        public const string Label = "EPD International (Environdec)";

        private readonly Func<IReadOnlyList<MaterialData>> _materials;
        private readonly CalculationLogger _logger;

        public EnvirondecCatalogClient(Func<IReadOnlyList<MaterialData>> materials, CalculationLogger logger)
        {
            _materials = materials ?? throw new ArgumentNullException(nameof(materials));
            _logger = logger;
        }

        public string DatabaseName => Label;
        public string[] SupportedRegions => new[] { "*" };

        public Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 30)
        {
            // A provider that returns null is treated as an empty catalogue.
            return Task.FromResult(Search(_materials() ?? Array.Empty<MaterialData>(), name, category, maxResults));
        }

        public static List<MaterialData> Search(IReadOnlyList<MaterialData> all, string name, string category, int maxResults)
        {
            var q = (name ?? "").Trim();
            var words = Words(q);

            // Every word must appear in the name or the category path ("ready mix" -> ready mixed concrete);
            // if nothing matches all, fall back to the whole query as one substring of the category.
            IEnumerable<MaterialData> hits = all;
            // With no usable words, from an empty query or only one-letter ones, every material
            // stays a candidate.
            if (words.Count > 0)
            {
                var all3 = all.Where(m => words.All(w => Has(m.Name, w) || Has(m.Category, w))).ToList();
                // The fallback matches the whole trimmed query, not its words, and only against
                // the category.
                hits = all3.Count > 0 ? all3 : all.Where(m => Has(m.Category, q)).ToList();
            }
            // The category filter applies after the name filter and also accepts a match in the
            // name.
            if (!string.IsNullOrWhiteSpace(category)) hits = hits.Where(m => Has(m.Category, category) || Has(m.Name, category));

            // Only name hits count toward the word rank, although category hits let a material
            // through. A negative maxResults gives an empty list. Results are copies, so callers
            // cannot alter the catalogue's own objects.
            var list = hits.OrderBy(m => (q.Length > 0 && (m.Name ?? "").StartsWith(q, StringComparison.OrdinalIgnoreCase)) ? 0 : 1)
                .ThenByDescending(m => words.Count(w => Has(m.Name, w)))
                .ThenBy(m => (m.Name ?? "").Length)
                .ThenBy(m => m.RecordIdentifier, StringComparer.Ordinal)   // equal ranks keep a stable order
                .Take(Math.Max(0, maxResults)).Select(Copy).ToList();

            return list;
        }

        /// <summary>
        /// Words under two letters are dropped, so "C 35/45" searches for "35" and "45".
        /// </summary>
        private static List<string> Words(string q) => q.Split(new[] { ' ', ',', ';', '-', '_', '/', '(', ')' },
            StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 2).ToList();
        /// <summary>
        /// Null or empty text never matches.
        /// </summary>
        private static bool Has(string text, string term) => !string.IsNullOrEmpty(text) && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// This copies each field by hand, so a property added to MaterialData must be added here
        /// or results lose it.
        /// </summary>
        internal static MaterialData Copy(MaterialData m) => new MaterialData
        {
            MaterialId = m.MaterialId, RecordIdentifier = m.RecordIdentifier, Name = m.Name,
            NormalizedName = m.NormalizedName, Category = m.Category, EmbodiedCarbon = m.EmbodiedCarbon,
            Cost = m.Cost, Density = m.Density, CarbonUnit = m.CarbonUnit, EpdStage = m.EpdStage,
            GwpFossil = m.GwpFossil, GwpBiogenic = m.GwpBiogenic, GwpLuluc = m.GwpLuluc,
            Confidence = m.Confidence, SourceQuality = m.SourceQuality, Source = m.Source,
            SourceDate = m.SourceDate, Notes = m.Notes, IsIcelandMultiplied = m.IsIcelandMultiplied,
            // An average dataset whose owner is a company is reclassified as a specific dataset.
            DatasetKind = string.Equals(m.DatasetKind, "average dataset", StringComparison.OrdinalIgnoreCase) && EnvirondecMapper.IsCompanyName(EnvirondecMapper.OwnerFromNotes(m.Notes)) ? "specific dataset" : m.DatasetKind, Description = m.Description, Applicability = m.Applicability,
            Composition = m.Composition, ClassificationPath = m.ClassificationPath
        };
    }
}
