using BrasaVan.Sustainability.Contracts.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        #region Category Analysis (By Category)

        /// <summary>
        /// Sum of carbon in elements whose data-quality tier is unmatched.
        /// </summary>
        public double UnmatchedCarbonKgCo2 =>
            ByElement
                .Where(e => GetDataQualityTier(e.DataSource) == "Unmatched")
                .Sum(e => e.TotalCarbon);

        /// <summary>
        /// Sum of carbon in elements flagged as foreign-sourced.
        /// </summary>
        public double ForeignCarbonKgCo2 =>
            ByElement
                .Where(e => e.SourceIsForeign)
                .Sum(e => e.TotalCarbon);

        /// <summary>Number of elements with an unmatched material (live from ByElement).</summary>
        public int SummaryUnmatchedCount =>
            ByElement.Count(e => GetDataQualityTier(e.DataSource) == "Unmatched");

        #endregion

        /// <summary>
        /// Filters the category breakdown list by search text (case-insensitive substring match); empty/null text returns all items.
        /// </summary>
        public List<CategoryBreakdownViewModel> FilterCategoryBreakdown(string? searchText)
        {
            var all = GetCategoryBreakdownWithOneDecimal();
            // Whitespace-only text counts as empty and returns the full list unfiltered.
            if (string.IsNullOrWhiteSpace(searchText))
                return all;
            // Trimming lets " wall " match "Walls", since padding would otherwise become part of
            // the substring.
            var filter = searchText.Trim();
            // A null Category makes the lifted comparison null >= 0 false, so such items are
            // dropped whenever a filter is set.
            return all.Where(item => item.Category?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }
    }
}
