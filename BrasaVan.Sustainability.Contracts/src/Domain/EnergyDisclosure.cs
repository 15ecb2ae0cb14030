using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// How an annual energy figure was reached, carried out of the energy view so it can be
    /// printed beneath the result instead of being reconstructed from the inputs. A named
    /// reference climate, the unit-load stack, the seasonal COP values and the carbon
    /// accounting reference's figures are deliberate assumptions, not measurements, and a
    /// reader needs to see them next to the number they produce.
    /// </summary>
    public class EnergyDisclosure
    {
        /// <summary>
        /// These mirror ClimateData's fields of the same names, so a disclosure can be printed
        /// without the ClimateData it came from.
        /// </summary>
        public string ClimateCity { get; set; }
        public string ClimateLabel { get; set; }
        public string ClimateSource { get; set; }
        public bool ClimateIsOfflineEstimate { get; set; }
        public bool ClimateIsSubstituted { get; set; }
        public string ClimateRequestedCity { get; set; }

        /// <summary>Set when the reference climate disagrees with the project's region, so
        /// a city on the model's other side is not quietly used for this one.</summary>
        public string RegionMismatchWarning { get; set; }

        /// <summary>
        /// AnnualHdd is only meaningful with HddBaseC beside it, as in ClimateData.
        /// </summary>
        public double AnnualHdd { get; set; }
        public double HddBaseC { get; set; }
        public double WinterDesignTempC { get; set; }
        public double SummerDesignTempC { get; set; }
        public int CoolingHours { get; set; }

        /// <summary>
        /// Seasonal COPs as plain ratios; no range is checked here.
        /// </summary>
        public double HeatingCop { get; set; }
        public double CoolingCop { get; set; }

        public string OccupancyType { get; set; }

        /// <summary>Mechanically or naturally ventilated.</summary>
        public string VentilationStrategy { get; set; }

        /// <summary>
        /// Zero or less drops the floor-area clause from Summary.
        /// </summary>
        public double FloorAreaM2 { get; set; }

        public double DiscountRate { get; set; }
        public double EscalationRate { get; set; }
        public int StudyPeriodYears { get; set; }

        public int EnvelopeElementCount { get; set; }

        /// <summary>Count and area share of envelope surfaces whose U-value came from a
        /// default rather than the model itself, carried verbatim from the energy view's
        /// existing advisory.</summary>
        public int AssumedUValueElementCount { get; set; }
        /// <summary>
        /// Named as a percent, so 25 means a quarter of the envelope area, not 0.25.
        /// </summary>
        public double AssumedUValueAreaSharePercent { get; set; }

        /// <summary>Count and the highest of U-values not classed as assumed, for the note
        /// that disposes of "the assembly data may be wrong" when it is not. Reported, not
        /// judged: no threshold here names a value good or bad.</summary>
        public int ModelUValueElementCount { get; set; }
        public int ModelUValueAboveDefaultCount { get; set; }
        public double HighestModelUValue { get; set; }
        public string HighestModelUValueSurfaceType { get; set; }
        public long HighestModelUValueElementId { get; set; }
        public double HighestModelUValueSharePercent { get; set; }

        /// <summary>
        /// What the wall U-values were estimated from, in one clause, so the reader is not
        /// left to guess which path produced them.
        /// </summary>
        public string ModelUValueNote { get; set; } = "";

        public string HeatingFormula { get; set; }
        public string CoolingFormula { get; set; }


        /// <summary>
        /// Starts empty rather than null, so callers can add to it without a check.
        /// </summary>
        public List<EnergyAssumption> Assumptions { get; set; } = new List<EnergyAssumption>();

        /// <summary>
        /// The end uses the estimate splits its electricity into, in kWh per year for the
        /// model's gross floor area, each with its share of the whole and the carrier the cost
        /// was priced on. Empty where there is no split to show.
        /// </summary>
        public List<EnergyEndUse> EndUses { get; set; } = new List<EnergyEndUse>();

        /// <summary>Where the wattage estimate came from, for example a recorded office lighting
        /// wattage. Empty where the measured-draw estimate is the source.</summary>
        public string EndUsesNote { get; set; } = "";
    }

    /// <summary>
    /// One line of the end-use breakdown: its name, its annual demand, and its carrier.
    /// Carried apart so the text can be assembled once, for the disclosure and the panel
    /// alike, rather than twice.
    /// </summary>
    public class EnergyEndUse
    {
        public string Name { get; set; }
        public double KwhPerYear { get; set; }
        /// <summary>
        /// Stored, not derived from KwhPerYear, so Summary prints whatever share was set, even if
        /// it has drifted from the kWh figures.
        /// </summary>
        public double SharePercent { get; set; }

        /// <summary>Which rate the cost was priced on, so a reader sees why a line carries no
        /// cost where one was not priced.</summary>
        public string Carrier { get; set; }

        /// <summary>The rate the annual cost derives from, in EUR per kWh.</summary>
        public double PriceEurPerKwh { get; set; }

        /// <summary>A note the engine attached, for a deliberate non-cost.</summary>
        public string Note { get; set; } = "";
    }

    public class EnergyAssumption
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// One source of the end-use breakdown, assembled once so the disclosure and the panel
    /// cannot disagree about it.
    /// </summary>
    public static class EnergyEndUseText
    {
        /// <summary>How far the parts may differ from the annual demand, as a proportion of
        /// it, before the difference is stated rather than passed off as rounding.</summary>
        public const double ReconciliationTolerance = 0.005;

        /// <summary>
        /// Whether the printed parts add to the annual demand. They are each derived from
        /// the annual demand and rounded on their own, so a drift of a kilowatt hour or two is
        /// expected and is not a material difference; where it grows past a stated tolerance it
        /// is said so, rather than left for a reader with a calculator to find.
        /// </summary>
        public static string ReconciliationNote(EnergyDisclosure d, double annualKwhPerYear)
        {
            // Empty when there is nothing to compare or the demand is zero or negative, which also
            // keeps the division below defined.
            if (d?.EndUses == null || d.EndUses.Count == 0 || annualKwhPerYear <= 0) return "";
            double sum = 0;
            foreach (var u in d.EndUses) sum += u.KwhPerYear;
            double gap = System.Math.Abs(sum - annualKwhPerYear);
            // Example: parts summing to 10,060 against 10,000 are a 0.6% gap, above 0.5%, so it is
            // stated; 10,040 (0.4%) stays silent.
            if (gap / annualKwhPerYear <= ReconciliationTolerance) return "";
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // "N0" in the invariant culture groups thousands with commas whatever the host locale.
            return "The end uses add to " + System.Math.Round(sum, 0).ToString("N0", ci) +
                " kWh per year, but the annual demand is " + System.Math.Round(annualKwhPerYear, 0).ToString("N0", ci) +
                " kWh per year (a difference of " + System.Math.Round(gap, 0).ToString("N0", ci) + " kWh per year).";
        }

        /// <summary>
        /// Whether the printed parts add to the printed total. They are each rounded on their
        /// own, so a reader adding the rounded figures back to the total can be a kilowatt hour
        /// or two out, and that is the rounding and is said so where it happens rather than
        /// passed off as a discrepancy.
        /// </summary>
        public static string RoundingNote(EnergyDisclosure d)
        {
            if (d?.EndUses == null || d.EndUses.Count == 0) return "";
            long sum = 0;
            // Each part is rounded before adding, as the list prints it. Math.Round here defaults
            // to round-half-to-even, so 2.5 becomes 2.
            foreach (var u in d.EndUses) sum += (long)System.Math.Round(u.KwhPerYear, 0);
            // Rounded, like each part, so this sentence is silent exactly when the parts do
            // add to the rounded total rather than to a figure that has already been cut down.
            long annual = (long)System.Math.Round(d.EndUses.Sum(u => u.KwhPerYear), 0);
            // Example: three parts of 10.4 print as 10 each and add to 30, but their unrounded sum
            // 31.2 rounds to 31, so the note appears.
            if (sum == annual) return "";
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Rounding: the printed parts add to {0:N0} kWh against a total of {1:N0} kWh.", sum, annual);
        }

        public static string Summary(EnergyDisclosure d)
        {
            // Empty when there are no end uses, so a caller can test for an empty string.
            if (d?.EndUses == null || d.EndUses.Count == 0) return "";
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            var lines = System.Linq.Enumerable.Select<EnergyEndUse, string>(d.EndUses,
                (EnergyEndUse u) => u.Name + ": " + System.Math.Round(u.KwhPerYear, 0).ToString("N0", ci) + " kWh/yr (" +
                    u.SharePercent.ToString("0.0", ci) + " %), " + u.Carrier + " at " +
                    u.PriceEurPerKwh.ToString("0.000", ci) + " EUR/kWh");
            string area = d.FloorAreaM2 > 0 ? " for the model's " + d.FloorAreaM2.ToString("N0", ci) + " m² of gross floor area" : "";
            // Both notes are what the disclosure carries beneath the list, so they belong in the
            // panel's copy of it too.
            var notes = string.Join(" ", System.Linq.Enumerable.Where<string>(new[] { d.EndUsesNote, RoundingNote(d) }, (string x) => !string.IsNullOrEmpty(x)));
            // The total is the sum of the parts, not the annual demand, so a gap against the
            // demand shows only through ReconciliationNote.
            return "Annual energy by end use (per year" + area + "):\n" +
                string.Join("\n", lines) +
                "\nTotal: " + System.Math.Round(d.EndUses.Sum(u => u.KwhPerYear), 0).ToString("N0", ci) + " kWh/yr." +
                ((notes.Length > 0) ? " " + notes : "");
        }
    }
}
