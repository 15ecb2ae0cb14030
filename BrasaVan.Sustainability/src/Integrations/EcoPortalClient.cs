/*
 * Reads one ILCD EPD process XML document into a `MaterialData` row: UUID, base name, EN15804
 * edition and the raw GWP-total A1-A3 amount. Searching ECO Portal itself does not fetch anything:
 * without a key it returns an empty list, and with a key it throws. The parser needs no network,
 * so documents obtained elsewhere can be converted. Its rows carry zero embodied carbon and zero
 * confidence, because the declared unit needed for scaling is not in the process XML.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Integrations
{
    public class EcoPortalClient : IMaterialDatabaseClient
    {
        private readonly CalculationLogger _logger;
        private readonly string _apiKey;

        private static readonly HttpClient _httpClient = new HttpClient();

        public string DatabaseName => "ECO Portal (Europe, multi-operator)";
        public string[] SupportedRegions => new[] { "EU", "NO", "DK", "DE", "FR" };

        public EcoPortalClient(CalculationLogger logger, string apiKey = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _apiKey = apiKey;
        }

        /// <summary>
        /// The method is not async, so with a key the exception is thrown straight from the call
        /// rather than returned as a faulted task.
        /// </summary>
        public Task<List<MaterialData>> SearchMaterialAsync(string name = null, string category = null, int maxResults = 10)
        {
            if (string.IsNullOrEmpty(_apiKey))
            {
                _logger.LogWarning("[ECO Portal] No API key configured - Commercial Tool tier (EUR 5,000/yr, EUR 2,000/yr with membership) has not been purchased. This client's XML parser (ParseIlcdEpdXml) is proven against real samples; only the search/fetch HTTP call below is unimplemented pending that decision.");
                return Task.FromResult(new List<MaterialData>());
            }

            throw new NotImplementedException(
                "ECO Portal search endpoint not yet confirmed - requires a purchased API key. See EcoPortalClient class doc comment.");
        }

        // ILCD EPD XML namespaces (ILCD Process, ILCD Common and the EPD extension). The EPD edition is read
        // from the plain-text Common:shortDescription of the compliance declarations, not from a lookup table.
        public static MaterialData ParseIlcdEpdXml(XDocument doc, string sourceLabel)
        {
            // Element lookups match these namespace URIs exactly; a document that uses other URIs
            // yields no name and so a null result.
            XNamespace ilcd = "http://lca.jrc.it/ILCD/Process";
            XNamespace common = "http://lca.jrc.it/ILCD/Common";
            XNamespace epd = "http://www.iai.kit.edu/EPD/2013";

            var root = doc.Root;
            if (root == null) return null;

            // The null-conditional chain leaves the UUID null when any level is missing, and it
            // then shows as empty in Notes.
            var uuid = root.Element(ilcd + "processInformation")?.Element(ilcd + "dataSetInformation")?.Element(common + "UUID")?.Value;
            var name = root.Element(ilcd + "processInformation")?.Element(ilcd + "dataSetInformation")?.Element(ilcd + "name")?.Element(ilcd + "baseName")?.Value?.Trim();
            // A document without a base name gives no row, whatever else it holds.
            if (string.IsNullOrEmpty(name)) return null;

            // EN15804+A1 and +A2 results are not directly comparable. The edition text lives in
            // modellingAndValidation's complianceDeclarations.
            var epdStage = ExtractEpdStage(root, ilcd, common);

            // GWP is matched by the LCIA method's reference-description text; module amounts carry no unit.
            double gwpTotalA1A3 = ExtractLciaModuleAmount(root, ilcd, common, epd, "GWP-total", "A1-A3");

            // Confidence and EmbodiedCarbon stay 0, so a row's value is only the raw number in
            // Notes, e.g. 8.61 is written as "8.610" and a missing indicator as "0.000".
            return new MaterialData
            {
                Name = name,
                NormalizedName = name.ToLower().Replace(" ", ""),
                Category = "Unknown",
                // Not scaled to kg: the declared unit is not in this document, so scaling would be an
                // assumption. The raw A1-A3 value is kept in Notes only.
                EmbodiedCarbon = 0,
                CarbonUnit = "Unknown - declared unit not in process XML, needs linked flow dataset",
                EpdStage = epdStage,
                Confidence = 0,
                Source = sourceLabel,
                SourceDate = DateTime.Now,
                RecordIdentifier = uuid,
                Notes = $"UUID: {uuid} | GWP-total A1-A3 (raw, per undetermined declared unit): {gwpTotalA1A3:F3} kg CO2e"
            };
        }

        private static string ExtractEpdStage(XElement root, XNamespace ilcd, XNamespace common)
        {
            // If either container element is missing, the sequence is empty and the result is
            // "Unknown"; `Descendants` finds `shortDescription` at any depth below the
            // declarations.
            var declarationText = root.Element(ilcd + "modellingAndValidation")?.Element(ilcd + "complianceDeclarations")
                ?.Descendants(common + "shortDescription").Select(e => e.Value) ?? Enumerable.Empty<string>();

            // The first declaration that names an edition wins, and within one text A2 is checked
            // before A1. Text without the spaced or unspaced "+A1"/"+A2" form gives "Unknown".
            foreach (var text in declarationText)
            {
                if (text.Contains("EN 15804+A2") || text.Contains("EN15804+A2")) return "EN15804+A2";
                if (text.Contains("EN 15804+A1") || text.Contains("EN15804+A1")) return "EN15804+A1";
            }
            return "Unknown";
        }

        private static double ExtractLciaModuleAmount(XElement root, XNamespace ilcd, XNamespace common, XNamespace epd, string indicatorNameContains, string module)
        {
            // Falls back to searching the whole document only when `LCIAResults` is absent; a
            // present but empty container gives no results and 0.
            var lciaResults = root.Element(ilcd + "LCIAResults")?.Elements(ilcd + "LCIAResult")
                              ?? root.Descendants(ilcd + "LCIAResult");

            foreach (var result in lciaResults)
            {
                // Prefers the English description, then one with no `xml:lang`, then whatever
                // comes first.
                var methodName = result.Element(ilcd + "referenceToLCIAMethodDataSet")?.Elements(common + "shortDescription")
                    .FirstOrDefault(e => (string)e.Attribute(XNamespace.Xml + "lang") == "en")?.Value
                    ?? result.Element(ilcd + "referenceToLCIAMethodDataSet")?.Elements(common + "shortDescription")
                        .FirstOrDefault(e => e.Attribute(XNamespace.Xml + "lang") == null)?.Value
                    ?? result.Element(ilcd + "referenceToLCIAMethodDataSet")?.Elements(common + "shortDescription").FirstOrDefault()?.Value;

                // The test is a case-sensitive substring match, so "GWP-total" also matches longer
                // method names containing it.
                if (methodName == null || !methodName.Contains(indicatorNameContains)) continue;

                var moduleAmount = result.Descendants(epd + "amount").FirstOrDefault(e => (string)e.Attribute(epd + "module") == module);
                // Parsed with the invariant culture, e.g. "123.4" gives 123.4. A matching
                // indicator without a parseable amount for the module does not stop the loop, and
                // later results are still checked.
                if (moduleAmount != null && double.TryParse(moduleAmount.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                    return value;
            }
            // A missing indicator and a true zero both come back as 0.
            return 0;
        }
    }
}
