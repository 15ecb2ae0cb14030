using System.Globalization;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// The one-line coverage summaries shared by the mapping page's header and the export, so
    /// both say the same thing about the same rows.
    /// </summary>
    public static class MappingSummaryText
    {
        public static string ElementTypes(int count) =>
            count.ToString("N0", CultureInfo.InvariantCulture) + (count == 1 ? " element type" : " element types");

        /// <summary>How many element types have their carbon and their cost matched for every element.</summary>
        public static string Matched(ElementTypeCoverage cov)
        {
            if (cov == null || cov.TotalTypes == 0) return string.Empty;
            return "Carbon matched for " + Count(cov.Carbon) + " of " + ElementTypes(cov.TotalTypes)
                + ", cost for " + Count(cov.Cost) + ".";
        }

        /// <summary>The volume that rests on a class average, carbon or cost.</summary>
        public static string ClassAverages(ElementTypeCoverage cov)
        {
            if (cov == null || cov.ClassAverageVolumeM3 <= 0) return "No class averages";
            return "Class averages · " + cov.ClassAverageVolumeM3.ToString("N1", CultureInfo.InvariantCulture)
                + " m³ (" + Percent(cov.ClassAverageVolumeM3, cov.TotalVolumeM3).ToString("0", CultureInfo.InvariantCulture) + "%)";
        }

        /// <summary>Share of the volume that has a price of any kind; only a missing price counts as unpriced.</summary>
        public static double PricedVolumePercent(ElementTypeCoverage cov) =>
            cov == null ? 0 : Percent(cov.TotalVolumeM3 - cov.UnpricedVolumeM3, cov.TotalVolumeM3);

        public static string PriceCoverage(ElementTypeCoverage cov)
        {
            if (cov == null || cov.TotalVolumeM3 <= 0) return string.Empty;
            return "Priced: " + PricedVolumePercent(cov).ToString("0", CultureInfo.InvariantCulture) + "% of the volume";
        }

        private static string Count(StepTypeCoverage step) =>
            step.Partial > 0 ? step.Matched + " (" + step.Partial + " partly)" : step.Matched.ToString(CultureInfo.InvariantCulture);

        private static double Percent(double part, double whole) => whole > 0 ? part / whole * 100d : 0d;
    }

    /// <summary>Source names as the export prints them.</summary>
    public static class MappingSourceNames
    {
        /// <summary>The matched record's own source; a blank, placeholder or search-scope name says it was not kept.</summary>
        public static string CarbonDisplay(string source) =>
            MappingLabels.SourceNotKept(source) ? MappingLabels.SourceNotRecorded : source.Trim();

        /// <summary>The vendor or list the price comes from; blank when the row has no price source.</summary>
        public static string CostDisplay(string source) =>
            string.IsNullOrWhiteSpace(source) ? string.Empty : source.Trim();
    }
}
