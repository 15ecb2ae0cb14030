using System.ComponentModel;

namespace BrasaVan.CarbonMapping.ViewModels
{
    // Per-category totals, bound from XAML.
    public class CategoryTotalItem
    {
        public string Category { get; set; }
        /// <summary>All elements in the category.</summary>
        public int ElementCount { get; set; }
        // Carbon and cost are counted separately.
        public int CarbonIdentifiedElementCount { get; set; }
        public int CarbonUnknownElementCount { get; set; }

        public int CostIdentifiedElementCount { get; set; }
        public int CostUnknownElementCount { get; set; }

        public string CarbonBreakdownText =>
            BreakdownText(CarbonIdentifiedElementCount, CarbonUnknownElementCount);

        public string CostBreakdownText =>
            BreakdownText(CostIdentifiedElementCount, CostUnknownElementCount);

        /// <summary>
        /// The middle figure is derived: 20 elements, 12 identified and 3 unknown give "12
        /// identified ..., 5 class estimate or no match, 3 unknown ...". It is not clamped at zero.
        /// </summary>
        private string BreakdownText(int identified, int unknown)
        {
            // Named plainly: a database match and a hand-set number are BOTH identified,
            // they just have different sources, and the review flag says which.
            string s = $"{identified} identified (database match or set by hand), " +
                       $"{ElementCount - identified - unknown} class estimate or no match";
            if (unknown > 0)
                s += $", {unknown} unknown (no saved source)";
            return s;
        }

        public double VolumeM3 { get; set; }
        public double TotalCarbonKgCo2e { get; set; }

        public double UnassignedEciVolumeM3 { get; set; }
        public bool HasUnassignedEciVolume => UnassignedEciVolumeM3 > 0;

        public double UnassignedCostVolumeM3 { get; set; }
        public bool HasUnassignedCostVolume => UnassignedCostVolumeM3 > 0;

        /// <summary>
        /// The result runs from 0 to 100; a category with no elements gives 0 rather than NaN.
        /// </summary>
        public double CarbonIdentifiedPercent => ElementCount > 0 ? (double)CarbonIdentifiedElementCount / ElementCount * 100.0 : 0;
        public double CostIdentifiedPercent => ElementCount > 0 ? (double)CostIdentifiedElementCount / ElementCount * 100.0 : 0;

    }
}
