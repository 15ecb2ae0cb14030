using System;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Cached record for a material returned by L2.
    /// </summary>
    public class CachedMaterialData
    {
        public string MaterialClass { get; set; }
        public string MaterialName { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Defaults to 0 when unset, unlike the NaN defaults of the Gwp subtotals, so a zero here
        /// cannot be told apart from a missing value.
        /// </summary>
        public double EmbodiedCarbon { get; set; }

        /// <summary>Canonical unit for EmbodiedCarbon. Defaults to "kgCO2e/m3".</summary>
        public string CarbonUnit { get; set; } = "kgCO2e/m3";

        public double Density { get; set; }
        public double Confidence { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Not nullable, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public DateTime SourceDate { get; set; }
        public string Notes { get; set; }

        /// <summary>Lifecycle stage qualifier. Defaults to "Unknown".</summary>
        public string EpdStage { get; set; } = "Unknown";

        /// <summary>Fossil subtotal (kgCO2e/declared-unit). NaN if not reported by source.</summary>
        public double GwpFossil { get; set; } = double.NaN;

        /// <summary>Biogenic subtotal (kgCO2e/declared-unit). NaN if not reported by source.</summary>
        public double GwpBiogenic { get; set; } = double.NaN;

        /// <summary>Land use & land-use change subtotal (kgCO2e/declared-unit). NaN if not reported.</summary>
        public double GwpLuluc { get; set; } = double.NaN;

        /// <summary>
        /// Diagnostic only — the record name returned by L2 for this class.
        /// </summary>
        public string MatchedRecordName { get; set; }

        /// <summary>
        /// Diagnostic only — the identifier of the matched L2 record.
        /// </summary>
        public string MatchedRecordId { get; set; }

        /// <summary>
        /// Diagnostic only — the matching method that produced this result.
        /// </summary>
        public string MatchBasis { get; set; }

        /// <summary>
        /// Diagnostic only — the AI match-confidence sentence.
        /// </summary>
        public string AiReason { get; set; }
    }

    /// <summary>
    /// Counters for one enrichment run.
    /// </summary>
    public class EnrichmentResult
    {
        public int CacheHits { get; set; }
        public int CacheMisses { get; set; }
        public int ApiFetched { get; set; }
        public int ExcelFallback { get; set; }
        public int ElementsEnriched { get; set; }

        public override string ToString()
        {
            // CacheMisses is not part of this text. Example: 12 elements from 8 hits, 3 API and 1
            // Excel gives "Enriched 12 elements (Cache: 8, API: 3, Excel: 1)".
            return $"Enriched {ElementsEnriched} elements " +
                   $"(Cache: {CacheHits}, API: {ApiFetched}, Excel: {ExcelFallback})";
        }
    }
}
