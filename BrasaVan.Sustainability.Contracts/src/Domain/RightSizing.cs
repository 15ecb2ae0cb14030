using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.Sustainability.Contracts.Api.V1;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// How a capacity ratio was sized: the mode used and what was excluded.
    /// </summary>
    public class CapacitySizing
    {
        public string? Mode { get; set; }
        public string? Excluded { get; set; }
    }

    /// <summary>
    /// One element's right-sizing result: what it has, what its class needs, and what the mismatch
    /// costs. The needed value and the mode travel with the numbers so the workshop can say what the
    /// comparison actually was, not just that it failed.
    /// </summary>
    public class RightSizingElementResult
    {
        public string? Status { get; set; }
        public string? Label { get; set; }
        public double CapacityRatio { get; set; }
        public double MActual { get; set; }
        public double MRequired { get; set; }
        public string? Mode { get; set; }
        /// <summary>Which policy the comparison used, shown next to the figures so it is not a sealed answer.</summary>
        public string? Basis { get; set; }
        public double PenaltyEur { get; set; }
        public double PenaltyKgCo2e { get; set; }
    }

    /// <summary>
    /// Right-sizing result: the waste and shortfall a designer is shown, the figures either side and
    /// the count that contributed. Every total is deliberately attributed so the reader can see what
    /// was left out rather than a bare number with no basis. The workshop must show WasteEur and
    /// ShortfallEur as separate lines, never one combined headline: moving a surplus where a shortage
    /// stands is not a saving.
    /// </summary>
    public class RightSizingResult
    {
        public bool Enabled { get; set; }
        public bool IncludesCarbon { get; set; }

        public double RangeMin { get; set; }
        public double RangeMax { get; set; }
        public string? RangeNote { get; set; }

        public double WasteEur { get; set; }
        public double WasteKgCo2e { get; set; }
        public double ShortfallEur { get; set; }
        public double ShortfallKgCo2e { get; set; }
        public double TotalPenaltyEur { get; set; }

        public int WasteCount { get; set; }
        public int ShortfallCount { get; set; }
        public int WithinRangeCount { get; set; }
        public int ExcludedTemporarySupportCount { get; set; }
        public int ExcludedUnreliableCount { get; set; }

        /// <summary>Covered structural cost and total structural cost, so summing Enabled results across a
        /// project yields the true project-level coverage ratio.</summary>
        public double CoveredCostEur { get; set; }
        public double StructuralCostEur { get; set; }

        /// <summary>Null when no element could be assessed at all, which is different from a genuine 0% share.</summary>
        public double? CoverageShare { get; set; }
    }

    public static class RightSizingWording
    {
        /// <summary>
        /// No decimals, culture-invariant thousands separator: 1234.5 reads "EUR 1,235".
        /// </summary>
        private static string Eur(double value) => "EUR " + value.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>Tonnes, one decimal, so 1,200 kg reads as 1.2 tCO2e; the carbon lines should not
        /// print thousands-of-kg figures.</summary>
        private static string Tonnes(double kg) => (kg / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " tCO2e";

        private static string F2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// The wording the workshop and the log show for a right-sizing result, in the product's own
        /// plain words: "a shortfall" rather than structural jargon, because this section is the one
        /// people who are not structural engineers read.
        /// </summary>
        public static IReadOnlyList<string> Lines(RightSizingResult t)
        {
            // Waste and shortfall stay on separate lines and are never summed into one headline
            // figure.
            var lines = new List<string>
            {
                string.Format("Waste {0}, {1} ({2} elements) on top of the bought material",
                    Eur(t.WasteEur), Tonnes(t.WasteKgCo2e), t.WasteCount),
                string.Format("Shortfall {0}, {1} ({2} elements): material still needed",
                    Eur(t.ShortfallEur), Tonnes(t.ShortfallKgCo2e), t.ShortfallCount),
                t.IncludesCarbon
                    ? "Priced at material cost plus carbon cost"
                    : "Priced at material cost only; the carbon is shown for information",
                "Your optimum range " + F2(t.RangeMin) + " to " + F2(t.RangeMax) + " (" + t.RangeNote + ")",
            };
            // A coverage figure is printed only when there is a share and some covered cost. A
            // null share or zero covered cost prints the "Covers nothing" line instead. Example:
            // 0.456 reads "46%".
            if (t.CoverageShare is { } share && t.CoveredCostEur > 0)
            {
                // Both exclusion kinds are counted together in one figure.
                var excluded = t.ExcludedTemporarySupportCount + t.ExcludedUnreliableCount;
                lines.Add("Covers " + (share * 100.0).ToString("0", CultureInfo.InvariantCulture) + "% of structural cost"
                          + (excluded > 0 ? $"; {excluded} left out (temporary support or flagged ratio)" : ""));
            }
            else lines.Add("Covers nothing: no element with a reliable ratio and a price");
            return lines;
        }

        /// <summary>
        /// One element's whole result on one line for the saved log and the per-element
        /// review table: "Columns: have / needed 0.413 / 0.500 m3, Unity Check, shortfall EUR 60,
        /// 128 kgCO2e", with no penalty part when nothing is owed. The headline totals cannot
        /// answer which element owes the money.
        /// </summary>
        public static string Row(RightSizingElementResult r)
        {
            // Null and not-assessed elements give an empty string, so they produce no row.
            if (r is null || r.Status == "not_assessed") return string.Empty;
            // Both masses print to three decimals, so 0.4126 reads "0.413".
            var mass = r.MActual.ToString("0.000", CultureInfo.InvariantCulture) + " / " + r.MRequired.ToString("0.000", CultureInfo.InvariantCulture) + " m3";
            // Only underscores change: "a_b" reads "a b". Casing is left as given.
            var mode = (r.Mode ?? string.Empty).Replace('_', ' ');
            // The penalty part appears only when something is owed. Any status other than
            // "shortfall" is worded as waste.
            var tail = r.PenaltyEur > 0 || r.PenaltyKgCo2e > 0
                ? ", " + (r.Status == "shortfall" ? "shortfall" : "waste") + " " + Eur(r.PenaltyEur) + ", " + r.PenaltyKgCo2e.ToString("N0", CultureInfo.InvariantCulture) + " kgCO2e"
                : string.Empty;
            return r.Label + ": have / needed " + mass + ", " + mode + tail;
        }
    }
}
