using System;
using System.Collections.Generic;
using System.Globalization;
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
    /// Building-material dataset source backed by manufacturer-published product EPDs embedded as JSON resources.
    /// One <see cref="IMaterialDatabaseClient"/> over the whole embedded collection (or over a single source); the
    /// per-source origin and coverage are exposed separately (<see cref="EmbeddedSourceInfos"/>,
    /// <see cref="EmbeddedSourceNamesForRegion"/>) so callers can present the sources individually and scope them
    /// to a country.
    /// </summary>
    public class ManufacturerEpdClient : IMaterialDatabaseClient
    {
        /// <summary>
        /// Wire format of one manufacturer JSON file. sourceName and originRegion are required by
        /// Parse, and the other fields may be absent.
        /// </summary>
        private class EpdSourceFile
        {
            [JsonProperty("sourceName")] public string SourceName { get; set; }

            /// <summary>Countries this source's product list applies to; <c>"*"</c> means global.</summary>
            [JsonProperty("regions")] public List<string> Regions { get; set; }

            /// <summary>Where the manufacturer is based.</summary>
            [JsonProperty("originCountry")] public string OriginCountry { get; set; }

            /// <summary>Region code of the manufacturer's origin; required in every source file.</summary>
            [JsonProperty("originRegion")] public string OriginRegion { get; set; }

            /// <summary>Overrides <see cref="DefaultConfidence"/> for every record from this source.</summary>
            [JsonProperty("confidence")] public double? Confidence { get; set; }

            [JsonProperty("products")] public List<EpdProduct> Products { get; set; }
        }

        /// <summary>
        /// One declared product. The A1-A3 figures are per DeclaredUnit as stored and are rescaled
        /// only for "tonne".
        /// </summary>
        private class EpdProduct
        {
            [JsonProperty("name")]          public string Name { get; set; }
            [JsonProperty("category")]      public string Category { get; set; }
            [JsonProperty("declaredUnit")]  public string DeclaredUnit { get; set; }
            [JsonProperty("gwpFossilA1A3")] public double GwpFossilA1A3 { get; set; }
            [JsonProperty("gwpBiogenicA1A3")] public double GwpBiogenicA1A3 { get; set; }
            [JsonProperty("gwpLulucA1A3")]  public double GwpLulucA1A3 { get; set; }
            [JsonProperty("epdNumber")]     public string EpdNumber { get; set; }
            [JsonProperty("issueDate")]     public string IssueDate { get; set; }
            [JsonProperty("validTo")]       public string ValidTo { get; set; }
            [JsonProperty("density")]       public double? Density { get; set; }
            [JsonProperty("systemBoundaryNote")] public string SystemBoundaryNote { get; set; }

            // Further EN 15804 life-cycle stages. Carried into the record's notes when present; not summed.
            [JsonProperty("gwpA4")]     public double? GwpA4 { get; set; }
            [JsonProperty("gwpC1C4")]   public double? GwpC1C4 { get; set; }
            [JsonProperty("gwpD")]      public double? GwpD { get; set; }

            /// <summary>
            /// Set on any product whose stored value could not be reconciled with the source EPD; the text is
            /// carried into the record's notes.
            /// </summary>
            [JsonProperty("conversionGap")] public string ConversionGap { get; set; }
        }

        private const string ResourcePrefix = "BrasaVan.Sustainability.Resources.epd.";
        /// <summary>
        /// Used for every record whose source file gives no confidence.
        /// </summary>
        private const double DefaultConfidence = 0.98;
        private readonly List<EpdSourceFile> _sources;
        private readonly CalculationLogger _logger;

        /// <summary>
        /// LoadEmbedded runs once, on first use of any static member or the default constructor. If
        /// it throws, the Lazy keeps that exception and every later access rethrows it.
        /// </summary>
        private static readonly Lazy<List<EpdSourceFile>> _embedded = new Lazy<List<EpdSourceFile>>(LoadEmbedded);

        /// <summary>The label shown for this client when it stands for the whole embedded collection.</summary>
        public const string GroupName = "Manufacturer EPDs";

        /// <summary>Client over every embedded manufacturer source.</summary>
        public ManufacturerEpdClient(CalculationLogger logger = null)
            : this(_embedded.Value, logger)
        {
        }

        /// <summary>Client over caller-supplied wire-format JSON documents.</summary>
        public ManufacturerEpdClient(IEnumerable<string> jsonDocuments, CalculationLogger logger = null)
            : this(jsonDocuments.Select(Parse).Where(s => s != null).ToList(), logger)
        {
        }

        private ManufacturerEpdClient(List<EpdSourceFile> sources, CalculationLogger logger)
        {
            // The default constructor passes the cached embedded list itself, so those instances
            // all read the same list.
            _sources = sources;
            _logger = logger;
        }

        /// <summary>One client per embedded manufacturer source -- each labels its results with its own <c>sourceName</c> instead of <see cref="GroupName"/>.</summary>
        public static List<ManufacturerEpdClient> PerSource(CalculationLogger logger = null)
            => _embedded.Value.Select(s => new ManufacturerEpdClient(new List<EpdSourceFile> { s }, logger)).ToList();

        /// <summary>A client over the single embedded source whose <c>sourceName</c> matches, or null when none does.</summary>
        public static ManufacturerEpdClient ForSource(string sourceName, CalculationLogger logger = null)
        {
            // Names compare ignoring case. If two sources share a name, the first in resource
            // order wins.
            var match = _embedded.Value.FirstOrDefault(s => string.Equals(s.SourceName, sourceName, StringComparison.OrdinalIgnoreCase));
            return match == null ? null : new ManufacturerEpdClient(new List<EpdSourceFile> { match }, logger);
        }

        /// <summary>Origin + coverage for every embedded manufacturer source, read straight off the embedded set (no live instance needed).</summary>
        public static IReadOnlyList<ManufacturerSourceInfo> EmbeddedSourceInfos()
            => _embedded.Value.Select(s => new ManufacturerSourceInfo(
                s.SourceName, s.OriginCountry, s.OriginRegion, s.Products?.Count ?? 0,
                (s.Regions != null && s.Regions.Count > 0) ? s.Regions.ToArray() : new[] { "*" })).OrderBy(i => i.SourceName, StringComparer.CurrentCultureIgnoreCase).ToList();

        /// <summary>Manufacturer sources applicable to a selected country (by its code), including global sources.</summary>
        public static IReadOnlyList<string> EmbeddedSourceNamesForRegion(string regionCode)
            => _embedded.Value.Where(s => Serves(s, regionCode)).Select(s => s.SourceName).ToList();

        /// <summary>Every embedded manufacturer source name, region-agnostic.</summary>
        public static IReadOnlyList<string> AllEmbeddedSourceNames => _embedded.Value.Select(s => s.SourceName).ToList();

        /// <summary>Sources originating in a region -- distinct from <see cref="EmbeddedSourceNamesForRegion"/>, which lists the sources applicable there.</summary>
        public static IReadOnlyList<string> OwnSourceNamesForRegion(string regionCode) =>
            _embedded.Value.Where(s => string.Equals(s.OriginRegion, regionCode, StringComparison.OrdinalIgnoreCase)).Select(s => s.SourceName).ToList();

        /// <summary>
        /// A source with a null regions list serves no region here. The "*" entry is matched
        /// exactly, and country codes are matched ignoring case.
        /// </summary>
        private static bool Serves(EpdSourceFile s, string regionCode) =>
            s.Regions != null && (s.Regions.Contains("*") || s.Regions.Contains(regionCode, StringComparer.OrdinalIgnoreCase));

        /// <summary>True when <paramref name="source"/> is one of the embedded manufacturer sources.</summary>
        public static bool IsManufacturerSource(string source)
            => !string.IsNullOrEmpty(source) && _embedded.Value.Any(s => string.Equals(s.SourceName, source, StringComparison.OrdinalIgnoreCase));

        /// <summary>Region-scoped variant of <see cref="IsManufacturerSource(string)"/>: true only when <paramref name="source"/> is an embedded source applicable to <paramref name="regionCode"/>. An empty <paramref name="regionCode"/> yields false.</summary>
        public static bool IsManufacturerSource(string regionCode, string source)
            => !string.IsNullOrEmpty(source) && !string.IsNullOrEmpty(regionCode)
            && EmbeddedSourceNamesForRegion(regionCode).Contains(source, StringComparer.OrdinalIgnoreCase);

        /// <summary>Shared search across every embedded source (or just one, for a per-source instance).</summary>
        public Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10)
        {
            // Each product is paired with its source so the record can take that source's name and
            // confidence.
            List<(EpdSourceFile Src, EpdProduct P)> all = _sources.SelectMany(s => s.Products.Select(p => (Src: s, P: p))).ToList();
            IEnumerable<(EpdSourceFile Src, EpdProduct P)> matches;
            // With both terms given, a product must match both, and there is no category fallback.
            if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(category))
            {
                matches = all.Where(x => Has(x.P.Name, name) && Has(x.P.Category, category));
            }
            else if (!string.IsNullOrWhiteSpace(name))
            {
                matches = all.Where(x => Has(x.P.Name, name));
                // When a name matches no product name, the same term is tried against categories,
                // so a search like "insulation" still returns something. This fallback applies
                // only when no category was passed.
                if (!matches.Any()) matches = all.Where(x => Has(x.P.Category, name));
            }
            else if (!string.IsNullOrWhiteSpace(category))
            {
                matches = all.Where(x => Has(x.P.Category, category));
            }
            else
            {
                matches = all;
            }

            // With no name, every product "starts with" the empty string and ranking falls to
            // shortest name first. After the category fallback, ranking still uses the name term.
            // Ties keep source order, then product order within each file.
            var results = matches
                .OrderBy(x => x.P.Name.StartsWith(name ?? "", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(x => x.P.Name.Length)
                .Take(maxResults)
                .Select(x => ToMaterialData(x.Src, x.P))
                .ToList();

            // A single-source client with no results logs nothing. Only multi-source clients
            // report an empty search.
            if (results.Count > 0 || _sources.Count > 1)
                _logger?.LogInfo(results.Count > 0
                    ? $"[{DatabaseName}] Found {results.Count} result(s) for '{name ?? category}'"
                    : $"[{DatabaseName}] No results for '{name ?? category}'");

            return Task.FromResult(results);
        }

        /// <summary>Total embedded product records across every source in this client.</summary>
        public int RecordCount => _sources.Sum(s => s.Products?.Count ?? 0);

        /// <summary>A single-source instance is labelled with that source's name; a multi-source client with <see cref="GroupName"/>.</summary>
        public string DatabaseName => _sources.Count == 1 ? _sources[0].SourceName : GroupName;
        /// <summary>
        /// Duplicates differing only in case collapse, and the first spelling seen is kept.
        /// </summary>
        public string[] SupportedRegions => _sources.SelectMany(s => s.Regions ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        /// <summary>Each source's own name in this client.</summary>
        public IReadOnlyList<string> SourceNames => _sources.Select(s => s.SourceName).ToList();

        /// <summary>
        /// A null or empty field never matches. Callers pass only non-blank terms.
        /// </summary>
        private static bool Has(string text, string term) => !string.IsNullOrEmpty(text) && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        private static MaterialData ToMaterialData(EpdSourceFile src, EpdProduct p)
        {
            string carbonUnit;
            // Matching is exact and case-sensitive. Any other unit, including null or "M3", gets
            // the per-m3 label with its values left unscaled.
            switch (p.DeclaredUnit)
            {
                case "m3": carbonUnit = "kgCO2e/m3"; break;
                case "m2": carbonUnit = "kgCO2e/m2"; break;
                case "m": carbonUnit = "kgCO2e/m"; break;
                case "kg":
                case "tonne": carbonUnit = "kgCO2e/kg"; break; // normalized to kg below
                default: carbonUnit = "kgCO2e/m3"; break;
            }
            var fossil = p.GwpFossilA1A3;
            var biogenic = p.GwpBiogenicA1A3;
            var luluc = p.GwpLulucA1A3;
            // Tonne-declared figures are scaled to per kg so they match the "kgCO2e/kg" label,
            // e.g. 250 kgCO2e/tonne becomes 0.25 kgCO2e/kg. Kilogram values pass through
            // unchanged.
            if (p.DeclaredUnit == "tonne")
            {
                fossil /= 1000.0;
                biogenic /= 1000.0;
                luluc /= 1000.0;
            }

            // The EPD number always leads the notes, even when it is null. Later stages and gaps
            // are appended in a fixed order, separated by " | ".
            var notes = new List<string> { "EPD " + p.EpdNumber };
            if (!string.IsNullOrEmpty(p.ValidTo)) notes.Add("valid to " + p.ValidTo);
            if (p.GwpA4.HasValue) notes.Add(string.Format("A4={0:F4}", p.GwpA4.Value));
            if (p.GwpC1C4.HasValue) notes.Add(string.Format("C1-C4={0:F4}", p.GwpC1C4.Value));
            if (p.GwpD.HasValue) notes.Add(string.Format("D={0:F4} (informational, not summed)", p.GwpD.Value));
            if (!string.IsNullOrEmpty(p.SystemBoundaryNote)) notes.Add(p.SystemBoundaryNote);
            if (!string.IsNullOrEmpty(p.ConversionGap)) notes.Add("GAP: " + p.ConversionGap);

            // A missing density becomes 0, and an absent or unparseable issue date becomes the
            // current local time. SourceDate therefore varies between calls for such products.
            return new MaterialData
            {
                Name = p.Name,
                NormalizedName = p.Name.ToLowerInvariant().Replace(" ", ""),
                Category = p.Category,
                EmbodiedCarbon = fossil + luluc, // the biogenic flow is not part of the embodied-carbon total
                CarbonUnit = carbonUnit,
                EpdStage = "EN15804+A2",
                GwpFossil = fossil,
                GwpBiogenic = biogenic,
                GwpLuluc = luluc,
                Density = p.Density ?? 0,
                Cost = 0,
                Confidence = src.Confidence ?? DefaultConfidence,
                Source = src.SourceName,
                SourceDate = DateTime.TryParse(p.IssueDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Now,
                RecordIdentifier = p.EpdNumber,
                Notes = string.Join(" | ", notes)
            };
        }

        private static List<EpdSourceFile> LoadEmbedded()
        {
            // Only resources embedded in this assembly are seen. Their manifest names must begin
            // with ResourcePrefix, which a file under Resources/epd/ gets from the root namespace.
            var assembly = Assembly.GetExecutingAssembly();
            // Merge EVERY embedded .json under Resources/epd/ at load time rather than
            // hard-coding each manufacturer's file name -- a future manufacturer's EPD
            // file is a drop-in resource, no lookup-table edit.
            var docs = new List<string>();
            foreach (var resourceName in assembly.GetManifestResourceNames()
                         .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(n => n, StringComparer.Ordinal))
            {
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream))
                    docs.Add(reader.ReadToEnd());
            }
            var loaded = docs.Select(Parse).Where(s => s != null).ToList();
            return loaded;
        }

        private static EpdSourceFile Parse(string json)
        {
            var f = JsonConvert.DeserializeObject<EpdSourceFile>(json);
            // Parse throws instead of returning null. One embedded file without sourceName or
            // originRegion fails the whole embedded load, not just that source.
            if (f == null || string.IsNullOrWhiteSpace(f.SourceName))
                throw new InvalidOperationException("A manufacturer EPD file has no sourceName.");
            if (string.IsNullOrWhiteSpace(f.OriginRegion))
                throw new InvalidOperationException("Manufacturer EPD file '" + f.SourceName + "' has no originRegion.");
            // Products is never null after parsing, so SearchMaterialAsync can enumerate it
            // without a check.
            f.Products = f.Products ?? new List<EpdProduct>();
            return f;
        }
    }

    /// <summary>
    /// Origin + coverage for one embedded manufacturer source, read straight off the embedded JSON (no live <see cref="ManufacturerEpdClient"/> instance needed).
    /// </summary>
    public sealed class ManufacturerSourceInfo
    {
        public ManufacturerSourceInfo(string sourceName, string originCountry, string originRegion, int recordCount, string[] regions)
        {
            SourceName = sourceName;
            OriginCountry = originCountry;
            OriginRegion = originRegion;
            RecordCount = recordCount;
            Regions = regions;
        }

        public string SourceName { get; }
        public string OriginCountry { get; }
        public string OriginRegion { get; }
        public int RecordCount { get; }
        public string[] Regions { get; }
    }
}
