using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>Flags an element category whose engine figure sits well outside the range real
    /// buildings show. Warns only - the figure is left exactly as it stands.
    ///
    /// <para>
    /// Bands carry their own source, so the range is read next to where it came from. They check
    /// per m² of element area only.
    /// </para>
    /// </summary>
    public static class CategoryIntensityCheck
    {
        /// <summary>One typical-range band. The bounds are checked; the source is named in the
        /// note so someone reading it can recognise the figure.</summary>
        public sealed class Band
        {
            [JsonProperty("category")] public string Category { get; set; }
            [JsonProperty("min_kg_per_m2")] public double? MinKgPerM2 { get; set; }
            [JsonProperty("max_kg_per_m2")] public double? MaxKgPerM2 { get; set; }
            [JsonProperty("source")] public string Source { get; set; }
        }

        private sealed class BandFile
        {
            [JsonProperty("bands")] public List<Band> Bands { get; set; } = new List<Band>();
        }

        private const string ResourceName = "BrasaVan.Sustainability.Resources.category_intensity_bands.json";

        /// <summary>
        /// The file is loaded once, on first use of Bands. An exception while reading it is kept by
        /// Lazy and rethrown on every later use.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<Band>> Embedded = new Lazy<IReadOnlyList<Band>>(LoadEmbedded);

        public static IReadOnlyList<Band> Bands => Embedded.Value;

        private static IReadOnlyList<Band> LoadEmbedded()
        {
            using (var stream = typeof(CategoryIntensityCheck).Assembly.GetManifestResourceStream(ResourceName))
            {
                // With no embedded file there are no bands, so Check flags nothing.
                if (stream == null) return new List<Band>();
                using (var reader = new StreamReader(stream))
                    return Usable(JsonConvert.DeserializeObject<BandFile>(reader.ReadToEnd())?.Bands);
            }
        }

        /// <summary>The bands that can actually be checked against.</summary>
        public static IReadOnlyList<Band> Usable(IEnumerable<Band> bands) =>
            (bands ?? Enumerable.Empty<Band>())
            .Where(b => b != null
                        && !string.IsNullOrWhiteSpace(b.Category)
                        && !string.IsNullOrWhiteSpace(b.Source)
                        && (b.MinKgPerM2.HasValue || b.MaxKgPerM2.HasValue))
            .ToList();

        public static List<MappingReviewItem> Append(
            IEnumerable<MappingReviewItem> existing,
            IEnumerable<ElementData> elements) =>
            Append(existing, elements, Bands);

        public static List<MappingReviewItem> Append(
            IEnumerable<MappingReviewItem> existing,
            IEnumerable<ElementData> elements,
            IReadOnlyList<Band> bands)
        {
            // A null list is treated as empty. Existing items keep their order and new ones
            // follow; the caller's sequence is not changed.
            var merged = existing != null ? existing.ToList() : null;
            if (merged == null) merged = new List<MappingReviewItem>();
            merged.AddRange(Check(elements, bands));
            return merged;
        }

        /// <summary>One review line per category that falls outside its band. Empty when the
        /// element list or the bands are missing - a building cannot lose its figure to an
        /// incomplete diagnostic.</summary>
        public static List<MappingReviewItem> Check(
            IEnumerable<ElementData> elements,
            IReadOnlyList<Band> bands)
        {
            var items = new List<MappingReviewItem>();
            if (elements == null || bands == null || bands.Count == 0) return items;

            // Categories are grouped ignoring case, under the spelling seen first. Elements with
            // no category are skipped.
            foreach (var group in elements
                         .Where(e => e != null && !string.IsNullOrEmpty(e.Category))
                         .GroupBy(e => e.Category, StringComparer.OrdinalIgnoreCase))
            {
                // An element with no area cannot be measured against a per-area band.
                var area = group.Where(e => e.AreaM2 > 0).Sum(e => e.AreaM2.Value);
                if (area <= 0) continue;

                // Carbon is taken from the same elements as the area, so both sides of the ratio
                // match. Areas of 100, 50 and none with carbon of 5000, 2000 and 900 give 7000 /
                // 150 = 46.7 kg/m².
                var carbon = group.Where(e => e.AreaM2 > 0).Sum(e => e.TotalCarbon);
                var intensity = carbon / area;

                // Each band for the category is checked on its own, so two bands can give two
                // lines.
                foreach (var band in bands.Where(b => string.Equals(b.Category, group.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    // A missing bound leaves that side open, and a value equal to a bound counts
                    // as inside.
                    var below = band.MinKgPerM2.HasValue && intensity < band.MinKgPerM2.Value;
                    var above = band.MaxKgPerM2.HasValue && intensity > band.MaxKgPerM2.Value;
                    if (!below && !above) continue;

                    // "0.#" keeps one decimal, so 12.34 reads "12.3".
                    var limit = above
                        ? $"above the band's upper limit of {band.MaxKgPerM2.Value:0.#}"
                        : $"below the band's lower limit of {band.MinKgPerM2.Value:0.#}";

                    // EngineCarbonKg is the carbon of the elements with area, while ElementCount
                    // counts the whole group.
                    items.Add(new MappingReviewItem
                    {
                        Category = group.Key,
                        MaterialName = "(whole category)",
                        Scope = "category",
                        ChosenBy = "engine",
                        Replaced = false,
                        EngineCarbonKg = carbon,
                        ElementCount = group.Count(),
                        Note = $"{group.Key} carries {intensity:0.#} kgCO2e per m2 of element area, " +
                               $"{limit} (band source: {band.Source}). "
                               + "The figure is unchanged; check the materials mapped in this category."
                    });
                }
            }

            return items;
        }
    }
}
