/*
 * Serves carbon data for building products from a JSON list embedded in the assembly, with no
 * network or disk access at search time. The list is deserialized once, on the first search,
 * through a static lazy field shared by every instance. Each search filters that list by
 * case-insensitive name and category substrings and ranks the hits. It then maps each hit to
 * MaterialData with a carbon unit, a fossil/biogenic/land-use split and a notes string for the
 * other lifecycle stages. The logger is optional and only receives one summary line per search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Integrations
{
    /// <summary>
    /// BM Valla (Icelandic EPD database) cradle-to-gate building product data mapper.
    /// Reads embedded EPD-harvested data for Icelandic building products.
    /// </summary>
    public class BmVallaEpdClient : IMaterialDatabaseClient
    {
        /// <summary>
        /// If this name does not match a resource compiled into the assembly, the first search
        /// throws InvalidOperationException from LoadEmbedded.
        /// </summary>
        private const string ResourceName = "BrasaVan.Sustainability.Resources.bmvalla_epd_values.json";

        private readonly CalculationLogger _logger;

        public string DatabaseName => "BM Valla (Iceland EPDs)";
        public string[] SupportedRegions => new[] { "IS" };

        public BmVallaEpdClient(CalculationLogger logger = null)
        {
            // May be null; the only log call uses ?. so the client works without a logger.
            _logger = logger;
        }

        public Task<List<MaterialData>> SearchMaterialAsync(
            string name = null, string category = null, int maxResults = 10)
        {
            // Reading Value forces the one-time load on first use, so a load failure surfaces as
            // an exception from this search.
            var products = _products.Value;
            IEnumerable<BmVallaProduct> matches;

            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(category))
            {
                // With both filters, a product must contain the name text in its name and the
                // category text in its category, ignoring case.
                matches = products.Where(p =>
                    p.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                    && p.Category.IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else if (!string.IsNullOrWhiteSpace(name))
            {
                // For the ranking below, with name "steel", "Steel beam" (prefix, rank 0) comes
                // before "Reinforcing steel" (rank 1) whatever their lengths, and ties fall to the
                // shorter name.
                matches = products.Where(p =>
                    p.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                // A name that matches no product name is retried against categories; this fallback
                // runs only when the name pass yields nothing.
                if (!matches.Any())
                    matches = products.Where(p =>
                        p.Category.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else if (!string.IsNullOrWhiteSpace(category))
            {
                // With only a category, name is null, so the prefix test in the ranking compares
                // against an empty string, every product ranks 0, and name length alone sets the
                // order.
                matches = products.Where(p =>
                    p.Category.IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else
            {
                // With neither filter every product is a candidate, and only the ranking and
                // maxResults limit the output.
                matches = products;
            }

            // Rank: exact name prefix first, then shorter names, then rest
            var ranked = matches
                .OrderBy(p => p.Name.StartsWith(name ?? "", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(p => p.Name.Length)
                .Take(maxResults)
                .Select(ToMaterialData)
                .ToList();

            // The message names the query by its name, or by its category when name is null.
            _logger?.LogInfo(ranked.Count > 0
                ? $"[BM Valla] Found {ranked.Count} result(s) for '{name ?? category}'"
                : $"[BM Valla] No results for '{name ?? category}'");

            // All work is synchronous; the list is wrapped in a completed task to fit the async
            // interface.
            return Task.FromResult(ranked);
        }

        // ── Mapping ────────────────────────────────────────────────────────────

        private static MaterialData ToMaterialData(BmVallaProduct p)
        {
            // Map unit: m3, m2, kg, tonne
            string carbonUnit = p.DeclaredUnit switch
            {
                "m3"     => "kgCO2e/m3",
                "m2"     => "kgCO2e/m2",
                "kg"     => "kgCO2e/kg",
                "tonne"  => "kgCO2e/kg",
                _        => "kgCO2e/m3"
            };

            // Convert tonne → kg if needed
            double fossil   = p.GwpFossilA1A3;
            double biogenic = p.GwpBiogenicA1A3;
            double luluc    = p.GwpLulucA1A3;
            // Per-tonne values are divided by 1000 to match the kgCO2e/kg label chosen above, so
            // 250 per tonne becomes 0.25. Other units pass through unchanged, and an unrecognised
            // unit is labelled per m3 without conversion.
            if (p.DeclaredUnit == "tonne") { fossil /= 1000; biogenic /= 1000; luluc /= 1000; }

            // The headline figure is fossil plus land-use change; the biogenic part is kept only
            // in GwpBiogenic. For example, fossil 300 and luluc 2 give 302 whatever the biogenic
            // value.
            double a1a3 = fossil + luluc;

            // Notes: include other lifecycle stages where available
            var notesParts = new List<string> { $"EPD {p.EpdNumber}" };
            // A4, C1-C4 and D appear only as text in Notes, formatted to four decimals, and never
            // enter EmbodiedCarbon.
            if (p.GwpA4.HasValue) notesParts.Add($"A4={p.GwpA4:F4}");
            if (p.GwpC1C4.HasValue) notesParts.Add($"C1-C4={p.GwpC1C4:F4}");
            if (p.GwpD.HasValue) notesParts.Add($"D={p.GwpD:F4} (informational, not summed)");
            if (!string.IsNullOrEmpty(p.SystemBoundaryNote)) notesParts.Add(p.SystemBoundaryNote);
            if (!string.IsNullOrEmpty(p.ConversionGap)) notesParts.Add($"GAP: {p.ConversionGap}");

            // NormalizedName only lowercases and strips spaces. Confidence is fixed at 0.98.
            // SourceDate falls back to the current time when no issue date is given; otherwise the
            // string is parsed under the current culture's rules.
            return new MaterialData
            {
                Name = p.Name,
                NormalizedName = p.Name.ToLowerInvariant().Replace(" ", ""),
                Category = p.Category,
                EmbodiedCarbon = a1a3,
                CarbonUnit = carbonUnit,
                EpdStage = "EN15804+A2",
                GwpFossil = fossil,
                GwpBiogenic = biogenic,
                GwpLuluc = luluc,
                Density = p.Density ?? 0,
                Cost = 0,
                Confidence = 0.98,
                Source = "BM Valla",
                SourceDate = string.IsNullOrEmpty(p.IssueDate) ? DateTime.Now : DateTime.Parse(p.IssueDate),
                RecordIdentifier = p.EpdNumber,
                Notes = string.Join(" | ", notesParts)
            };
        }

        // ── Data loading ───────────────────────────────────────────────────────

        private static List<BmVallaProduct> LoadEmbedded()
        {
            // GetExecutingAssembly is the assembly holding this class, so the JSON must be
            // embedded in this same project.
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(ResourceName))
            {
                // A null stream means the name matched no manifest resource.
                if (stream == null)
                    throw new InvalidOperationException(
                        $"Embedded resource '{ResourceName}' not found.");

                using (var reader = new StreamReader(stream))
                {
                    string json = reader.ReadToEnd();
                    var root = JsonConvert.DeserializeObject<BmVallaRoot>(json);
                    // A JSON null document or a missing products array yields an empty list, so
                    // searches then return nothing instead of failing.
                    return root?.Products ?? new List<BmVallaProduct>();
                }
            }
        }

        /// <summary>
        /// The list is read at most once per process, on first access, and shared by all instances.
        /// With the default Lazy mode, an exception thrown by LoadEmbedded is cached and rethrown
        /// on every later access.
        /// </summary>
        private static readonly Lazy<List<BmVallaProduct>> _products =
            new Lazy<List<BmVallaProduct>>(LoadEmbedded);

        // ── DTOs ───────────────────────────────────────────────────────────────

        private class BmVallaRoot
        {
            [JsonProperty("products")]
            public List<BmVallaProduct> Products { get; set; }
        }

        /// <summary>
        /// Mirrors one entry of the embedded JSON; the nullable fields are those ToMaterialData
        /// treats as optional.
        /// </summary>
        private class BmVallaProduct
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("category")]
            public string Category { get; set; }

            [JsonProperty("declaredUnit")]
            public string DeclaredUnit { get; set; }

            [JsonProperty("embodiedCarbonA1A3")]
            public double EmbodiedCarbonA1A3 { get; set; }

            [JsonProperty("epdNumber")]
            public string EpdNumber { get; set; }

            [JsonProperty("density")]
            public double? Density { get; set; }

            [JsonProperty("gwpA4")]
            public double? GwpA4 { get; set; }

            [JsonProperty("gwpC1C4")]
            public double? GwpC1C4 { get; set; }

            [JsonProperty("gwpD")]
            public double? GwpD { get; set; }

            /// <summary>
            /// These non-nullable GWP fields read as 0 when the key is absent from the JSON.
            /// </summary>
            [JsonProperty("gwpFossilA1A3")]
            public double GwpFossilA1A3 { get; set; }

            [JsonProperty("gwpBiogenicA1A3")]
            public double GwpBiogenicA1A3 { get; set; }

            [JsonProperty("gwpLulucA1A3")]
            public double GwpLulucA1A3 { get; set; }

            [JsonProperty("issueDate")]
            public string IssueDate { get; set; }

            [JsonProperty("systemBoundaryNote")]
            public string SystemBoundaryNote { get; set; }

            [JsonProperty("conversionGap")]
            public string ConversionGap { get; set; }
        }
    }
}
