using System;
using System.Globalization;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// The carbon price the project is assessed against, and the sentence that says where it is
    /// from. The sentence travels with the number wherever the number is shown.
    /// 2016 euros are restated in 2025 euros with the euro-area consumer price index,
    /// conversion factor 1.2845.
    /// Source: EIB Climate Bank Roadmap 2021-2025, Figure 4.4.
    /// </summary>
    public static class CarbonPriceReference
    {
        /// <summary>The label used wherever a carbon cost appears.</summary>
        public const string Label = "Monetised Embodied Carbon (A1-A3)";

        // The EIB path, in 2016 euros.
        public static readonly int[] PathYears = { 2020, 2030, 2040, 2050 };
        /// <summary>
        /// This array pairs with PathYears index for index. Both must keep the same length, and the
        /// years must ascend, or EibEurPerTco2 reads the wrong segment.
        /// </summary>
        public static readonly double[] PathEur2016 = { 80.0, 250.0, 525.0, 800.0 };
        public const double Eur2016To2025 = 1.2845;
        public const int PriceYear = 2025;

        /// <summary>
        /// This is quoted verbatim inside SourceFor. Nothing ties its figures to PathEur2016, so
        /// the two must be edited together.
        /// </summary>
        public const string PathNote = "EIB Climate Bank Roadmap 2021-2025, Figure 4.4: 80 in 2020, 250 in 2030, 525 in 2040 and 800 in 2050 in 2016 euros, years between interpolated";
        public const string ConversionNote = "restated in 2025 euros with the euro-area consumer price index (factor 1.2845)";
        public const string Basis = "2025 euros. Edit the price to use your own.";

        /// <summary>
        /// The path year to value the path at: the current calendar year.
        /// </summary>
        public static int AnalysisYear { get => System.DateTime.UtcNow.Year; }

        /// <summary>
        /// The EIB path interpolated to a year, restated in 2025 euros. Beyond the
        /// path's reach the function does not extrapolate: it returns the near edge
        /// unchanged.
        /// </summary>
        public static double EibEurPerTco2(int year)
        {
            double e2016;
            int last = PathYears.Length - 1;
            if (year <= PathYears[0]) { e2016 = PathEur2016[0]; }
            else if (year >= PathYears[last]) { e2016 = PathEur2016[last]; }
            else
            {
                // The edge checks above guarantee PathYears[0] < year < PathYears[last], so the
                // scan stops before i + 1 passes the last index.
                int i = 0;
                while (year > PathYears[i + 1]) i++;
                // Example: 2025 lies between 2020 and 2030, so t = 0.5 and e2016 = 80 + 0.5 * 170
                // = 165.
                double t = (double)(year - PathYears[i]) / (PathYears[i + 1] - PathYears[i]);
                e2016 = PathEur2016[i] + t * (PathEur2016[i + 1] - PathEur2016[i]);
            }
            // The conversion is applied after interpolating, and halves round away from zero.
            // Example: 165 * 1.2845 = 211.9425, which returns 211.9, the same one decimal Fmt
            // prints.
            return Math.Round(e2016 * Eur2016To2025, 1, MidpointRounding.AwayFromZero);
        }

        /// <summary>The price the analysis year's methodology assigns, EUR per tonne CO2e.</summary>
        public static double DefaultEurPerTco2 { get => EibEurPerTco2(AnalysisYear); }

        // The comparison years either side of the analysis year, valued on the same path.
        public static int ConservativeYear(int year) => year - 1;
        /// <summary>
        /// This never returns a year before 2030. Example: for 2025, year + 4 is 2029, so 2030 is
        /// used instead.
        /// </summary>
        public static int AggressiveYear(int year) => Math.Max(2030, year + 4);

        public static string SourceFor(int year) =>
            $"European Investment Bank shadow cost of carbon, {year}: " +
            $"{Fmt(EibEurPerTco2(year))} EUR per tonne CO2e ({PathNote}), " +
            ConversionNote + ".";

        /// <summary>
        /// This is recomputed from the current UTC year on every read, so the text changes at a
        /// year boundary with no stored state.
        /// </summary>
        public static string Source { get => SourceFor(AnalysisYear); }
        // The same path either side of the year, same restatement.
        public static string ComparisonFor(int year) =>
            $"Other EIB levels, in 2025 euros: {Fmt(EibEurPerTco2(ConservativeYear(year)))} for {ConservativeYear(year)}, {Fmt(EibEurPerTco2(AggressiveYear(year)))} for {AggressiveYear(year)}.";

        public static string Comparison { get => ComparisonFor(AnalysisYear); }

        /// <summary>Source and basis together, the form to show beside the number.</summary>
        public static string Summary { get => Source + " 2025 euros. Edit the price to use your own."; }

        /// <summary>
        /// The invariant culture keeps a point as the decimal separator whatever the host's locale.
        /// </summary>
        private static string Fmt(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
