/*
 * Handles the row filtering, counts, totals, grouping and change tracking for the material-mapping
 * grid. Each filter setter stores its value, refreshes the shared `_rowsView` collection view, and
 * then raises the count and select-all properties that depend on the visible rows. `ApplyFilter`
 * is the per-row check: it combines the column filters with `PassesBaseFilters`.
 * `RowsPassingOtherFilters` runs the same checks but leaves out one column filter.
 * `RepopulateFilterOptions` rebuilds the option lists from `UnifiedRows`, resets any selection
 * that no longer exists, and then calls `RefreshFilterMenus`, which reads those lists. Header
 * totals and type coverage are computed lazily and cached in fields. The composition counts are
 * held in fields filled by `NotifyCompositionChanged`.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using BrasaVan.CarbonMapping.Converters;
using BrasaVan.CarbonMapping.Export;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;
using DalmeZa;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Cuts the prefix off by its length without checking it, so the caller must pass a string
        /// that starts with "Custom: ". The rest is split into database names: for example "Custom:
        /// A|B" gives A and B.
        /// </summary>
        private async Task<List<MaterialData>> LoadEpdsForCheckedSubsetAsync(string dbName)
        {
            // RemoveEmptyEntries drops empty segments, so "Custom: A||B|" still yields only A and
            // B.
            var names = dbName.Substring("Custom: ".Length)
                              .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            // Names are matched to client databases case-insensitively. A name with no matching
            // client is ignored here, but it can still turn on the custom-values merge below.
            var subset = _apiClients
                .Where(c => names.Contains(c.DatabaseName, StringComparer.OrdinalIgnoreCase))
                .ToList();

            var epds = new List<MaterialData>();
            foreach (var client in subset)
            {
                try
                {
                    // An Ec3Client is searched once per fixed term, capped at 30 hits each, so it
                    // returns at most 7 × 30 = 210 hits. Every other client gets a single
                    // unfiltered search with a limit of 9999.
                    if (client is Ec3Client)
                    {
                        foreach (var term in new[]
                        {
                            "concrete", "steel", "timber", "glass",
                            "masonry", "insulation", "aluminium"
                        })
                        {
                            var hits = await client.SearchMaterialAsync(term, null, 30);
                            // A null result counts as no hits rather than an error.
                            if (hits != null) epds.AddRange(hits);
                        }
                    }
                    else
                    {
                        var hits = await client.SearchMaterialAsync(null, null, 9999);
                        if (hits != null) epds.AddRange(hits);
                    }
                }
                catch (Exception ex)
                {
                    // A failing client is logged and skipped so the remaining clients still
                    // contribute. If an Ec3Client fails partway through its terms, the hits
                    // already added from earlier terms stay in the list.
                    DortaRex.Instance.Warn(
                        $"[MaterialMapping] EPD load failed for '{client.DatabaseName}' " +
                        $"(checklist subset): {ex.Message}");
                }
            }

            // Custom values are included only when the custom database exists and its name was in
            // the list. The merged result replaces the accumulated list.
            if (_customDb != null &&
                names.Contains(CustomValuesName, StringComparer.OrdinalIgnoreCase))
                epds = MaterialResultMerger.Merge(epds, _customDb.GetAllMaterials());

            return epds;
        }
        /// <summary>
        /// This is an iterator, so `ClassDefaultCost` is called when the sequence is enumerated,
        /// and again on every enumeration. Classes whose default price is zero or negative produce
        /// no row.
        /// </summary>
        private IEnumerable<CostProductRow> BuildClassDefaultCostRows()
        {
            var classes = new[]
            {
                "Concrete", "Steel", "Wood", "Masonry",
                "Glass", "Aluminum", "Insulation", "Gypsum"
            };
            foreach (var d in classes.Select(c => (cls: c, price: _service.ClassDefaultCost(c)))
                                      .Where(x => x.price > 0))
            {
                yield return new CostProductRow
                {
                    Sku = string.Empty,
                    Name = d.cls + " (class default)",
                    MaterialClass = d.cls,
                    PriceEurM3 = d.price,
                    Source = "Class default",
                    SourceUrl = string.Empty
                };
            }
        }
        /// <summary>
        /// Returns a completed task when nothing is checked. Otherwise it passes a snapshot of
        /// `CheckedRows`, so changes to the checked set during the async lookup do not affect which
        /// rows are processed.
        /// </summary>
        private Task BatchLookupCheckedAsync() =>
            CheckedRows.Count == 0
                ? Task.CompletedTask
                : LookupRowsAsync(CheckedRows.ToList());

        /// <summary>
        /// Rows whose ResetMappingCommand is null are skipped. The checked-count properties are
        /// raised afterwards so their bindings re-read the state after the resets.
        /// </summary>
        private void ResetCheckedRows()
        {
            foreach (var row in CheckedRows)
                row.ResetMappingCommand?.Execute(null);
            OnPropertyChanged(nameof(CheckedCountText));
            OnPropertyChanged(nameof(HasCheckedRows));
        }
        public ObservableCollection<IMappingRow> UnifiedRows { get; }

        /// <summary>
        /// Exposes the same view that every filter setter refreshes, so the grid's visible rows
        /// follow those setters.
        /// </summary>
        public ICollectionView FilteredRows => _rowsView;

        public ObservableCollection<string> AvailableDatabases { get; }

        /// <summary>
        /// There is no equality check here, so assigning the same text still refreshes the view.
        /// </summary>
        public string FilterText
        {
            get => _filterText;
            set
            {
                _filterText = value;
                OnPropertyChanged(nameof(FilterText));
                // The view must be refreshed before FilterCountText is raised, because that count
                // is taken by enumerating the view.
                _rowsView.Refresh();
                OnPropertyChanged(nameof(FilterCountText));
                OnPropertyChanged(nameof(SelectAllChecked));
            }
        }

        /// <summary>Right-aligned footer count: blank until a filter is active, then "x of y".</summary>
        public string FilterCountText
        {
            get
            {
                var total = UnifiedRows.Count;
                // With no rows, or with no text or column filter active, the result is blank.
                // Example: 120 rows with a filter leaving 35 gives "35 of 120"; if the filter
                // leaves all 120, the result is blank again.
                if (total == 0 || (string.IsNullOrEmpty(_filterText) && !HasActiveColumnFilters)) return string.Empty;
                // Enumerates the filtered view each time it is read, so the cost grows with the
                // row count.
                var shown = _rowsView.Cast<object>().Count();
                return shown == total ? string.Empty : string.Format("{0} of {1}", shown, total);
            }
        }

        public bool ShowOnlyNoEci
        {
            get => _showOnlyNoEci;
            set
            {
                // Setting the current value again returns early, so no view refresh happens.
                if (_showOnlyNoEci == value) return;
                _showOnlyNoEci = value;
                OnPropertyChanged(nameof(ShowOnlyNoEci));
                _rowsView.Refresh();
                OnPropertyChanged(nameof(FilterCountText));
                OnPropertyChanged(nameof(SelectAllChecked));
            }
        }

        public bool ShowOnlyNoCost
        {
            get => _showOnlyNoCost;
            set
            {
                if (_showOnlyNoCost == value) return;
                _showOnlyNoCost = value;
                OnPropertyChanged(nameof(ShowOnlyNoCost));
                _rowsView.Refresh();
                OnPropertyChanged(nameof(FilterCountText));
                OnPropertyChanged(nameof(SelectAllChecked));
            }
        }

        /// <summary>Legacy alias of ShowOnlyNoEci.</summary>
        public bool ShowOnlyUnmapped
        {
            // Reads and writes the same backing field as ShowOnlyNoEci. Writes go through that
            // property's setter.
            get => _showOnlyNoEci;
            set => ShowOnlyNoEci = value;
        }

        /// <summary>Live count for the chip label.</summary>
        public int NoEciRowCount
        {
            // Recounted by scanning all rows on every read. Null rows are skipped.
            get => UnifiedRows.Count(r => r != null && r.IsCarbonEstimate);
        }

        public int NoCostRowCount
        {
            get => UnifiedRows.Count(r => r != null && r.IsCostEstimate);
        }

        public int UnmappedRowCount
        {
            // A row that is both a carbon and a cost estimate counts once here, but once in each
            // of the two counts above.
            get => UnifiedRows.Count(r => r != null && (r.IsCarbonEstimate || r.IsCostEstimate));
        }

        public string NoEciChipText
        {
            // For example, 4 estimated rows give "Estimated ECI · 4"; zero drops the count.
            get => NoEciRowCount == 0 ? "Estimated ECI" : string.Format("Estimated ECI · {0}", NoEciRowCount);
        }

        public string NoCostChipText
        {
            get => NoCostRowCount == 0 ? "Estimated Cost" : string.Format("Estimated Cost · {0}", NoCostRowCount);
        }

        public string UnmappedChipText
        {
            get => UnmappedRowCount == 0
                ? "Estimated"
                : string.Format("Estimated · {0}", UnmappedRowCount);
        }

        // Category aggregates, computed once and cached: several bindings hit them.
        private List<CategoryTotalItem> HeaderTotals() =>
            _headerTotals ?? (_headerTotals = MappingCategoryTotals.Compute(UnifiedRows, true));

        public double TotalVolumeM3
        {
            // Sums volume over the cached header totals rather than rescanning the rows.
            get => HeaderTotals().Sum(t => t.VolumeM3);
        }

        public int EstimateInstanceCount
        {
            // Only FamilyMappingRow entries are counted, and each is weighted by its
            // InstanceCount, so other row types add nothing.
            get => UnifiedRows.OfType<FamilyMappingRow>()
                              .Where(r => r.IsCarbonEstimate || r.IsCostEstimate)
                              .Sum(r => r.InstanceCount);
        }

        /// <summary>The larger of the unassigned carbon and unassigned cost volumes.</summary>
        public double EstimateVolumeM3
        {
            get
            {
                // Takes the larger of the two volumes rather than their sum, so volume lacking
                // both carbon and cost is not counted twice. For example, 40 m³ without ECI and 25
                // m³ without cost gives 40.
                var totals = HeaderTotals();
                return Math.Max(
                    totals.Sum(t => t.UnassignedEciVolumeM3),
                    totals.Sum(t => t.UnassignedCostVolumeM3));
            }
        }

        public double EstimateVolumePercent
        {
            // Returns 0 when the total volume is zero, avoiding a division by zero. For example,
            // 40 of 160 m³ gives 25.0.
            get => TotalVolumeM3 > 0 ? EstimateVolumeM3 / TotalVolumeM3 * 100.0 : 0.0;
        }

        public string EstimateVolumeChipText => MappingSummaryText.ClassAverages(TypeCoverage);

        public string PriceCoverageText => MappingSummaryText.PriceCoverage(TypeCoverage);
        public double PricedVolumePercent => MappingSummaryText.PricedVolumePercent(TypeCoverage);

        /// <summary>
        /// Computed on first read and cached in _typeCoverage. The summary text properties all read
        /// this one cached value.
        /// </summary>
        public ElementTypeCoverage TypeCoverage =>
            _typeCoverage
            ?? (_typeCoverage = MappingCategoryTotals.TypeCoverage(UnifiedRows));

        // Mapping-composition split: rows resolved from a product database vs. an override vs. an
        // estimate vs. no match.
        public int CompositionDatabaseCount
        {
            // Returns a field set by NotifyCompositionChanged, not a live count, so it stays
            // unchanged until that method runs again.
            get => _compDatabase;
        }
        public int CompositionOverrideCount
        {
            get => _compOverride;
        }
        public int CompositionEstimateCount
        {
            get => _compEstimate;
        }
        public int CompositionNoMatchCount
        {
            get => _compNoMatch;
        }

        // Star-sized widths for the proportional composition bar.
        public GridLength CompositionDatabaseWidth
        {
            // Star widths make the bar segments proportional: 30 database rows and 10 overrides
            // give a database segment three times as wide.
            get => new GridLength(_compDatabase, GridUnitType.Star);
        }
        public GridLength CompositionOverrideWidth
        {
            get => new GridLength(_compOverride, GridUnitType.Star);
        }
        public GridLength CompositionEstimateWidth
        {
            get => new GridLength(_compEstimate, GridUnitType.Star);
        }
        public GridLength CompositionNoMatchWidth
        {
            get => new GridLength(_compNoMatch, GridUnitType.Star);
        }

        private void NotifyCompositionChanged()
        {
            // Each non-null row lands in exactly one bucket. Any status other than Override,
            // ClassAverage or Verified counts as no match, and null rows are counted nowhere.
            int db = 0, ov = 0, est = 0, none = 0;
            foreach (var row in UnifiedRows)
            {
                if (row == null) continue;
                switch (MappingStatusGroup.Of(row))
                {
                    case MappingStatusKind.Override: ov++; break;
                    case MappingStatusKind.ClassAverage: est++; break;
                    case MappingStatusKind.Verified: db++; break;
                    default: none++; break;
                }
            }
            // The fields are assigned before any notification, so every binding reads the new set
            // of values. HeaderCountText is raised in the same pass.
            _compDatabase = db; _compOverride = ov; _compEstimate = est; _compNoMatch = none;
            OnPropertyChanged(nameof(CompositionDatabaseCount));
            OnPropertyChanged(nameof(CompositionOverrideCount));
            OnPropertyChanged(nameof(CompositionEstimateCount));
            OnPropertyChanged(nameof(CompositionNoMatchCount));
            OnPropertyChanged(nameof(CompositionDatabaseWidth));
            OnPropertyChanged(nameof(CompositionOverrideWidth));
            OnPropertyChanged(nameof(CompositionEstimateWidth));
            OnPropertyChanged(nameof(CompositionNoMatchWidth));
            OnPropertyChanged(nameof(HeaderCountText));
        }

        public string HeaderCountText
        {
            get
            {
                // Unlike FilterCountText, this always returns text. For example, 1,250 rows with
                // 300 shown gives "300 of 1,250 mappings", using current-culture separators.
                var total = UnifiedRows.Count;
                var shown = _rowsView.Cast<object>().Count();
                return shown == total
                    ? string.Format("{0:N0} mappings", total)
                    : string.Format("{0:N0} of {1:N0} mappings", shown, total);
            }
        }

        public bool ShowOnlyInstances
        {
            get => _showOnlyInstances;
            set
            {
                // Setting the current value returns early. When the flag is on, only
                // InstanceMappingRow rows pass PassesBaseFilters.
                if (_showOnlyInstances == value) return;
                _showOnlyInstances = value;
                OnPropertyChanged(nameof(ShowOnlyInstances));
                _rowsView.Refresh();
                OnPropertyChanged(nameof(FilterCountText));
                OnPropertyChanged(nameof(SelectAllChecked));
            }
        }

        /// <summary>"(All)" or an exact category name.</summary>
        public string CategoryFilter
        {
            get => _categoryFilter;
            set
            {
                // The setter compares with an ordinal ==, but rows are matched against the
                // category case-insensitively in PassesBaseFilters.
                if (_categoryFilter == value) return;
                _categoryFilter = value;
                OnPropertyChanged(nameof(CategoryFilter));
                _rowsView.Refresh();
                OnPropertyChanged(nameof(FilterCountText));
                OnPropertyChanged(nameof(SelectAllChecked));
            }
        }

        /// <summary>"(All)" or an exact data-source/database name.</summary>
        public string DataSourceFilter
        {
            get => _dataSourceFilter;
            set
            {
                // Same pattern as CategoryFilter. Rows are matched on SourceBadgeText, ignoring
                // case.
                if (_dataSourceFilter == value) return;
                _dataSourceFilter = value;
                OnPropertyChanged(nameof(DataSourceFilter));
                _rowsView.Refresh();
                OnPropertyChanged(nameof(FilterCountText));
                OnPropertyChanged(nameof(SelectAllChecked));
            }
        }

        public System.Windows.Input.ICommand ToggleInstancesOnlyCommand { get; private set; }

        /// <summary>Rebuilds the active-filter chips with their one-click remove actions and the
        /// filter option lists.</summary>
        public void RefreshFilterMenus()
        {
            // The chips are rebuilt from scratch each call. Each remove action goes through a
            // property setter, so clicking it refreshes the view and raises the counts. The
            // setters shown do not call this method, so the chips change only when it runs.
            ActiveFilterTokens.Clear();
            if (CategoryFilter != AllFilterOption)
                ActiveFilterTokens.Add(new FilterToken("Category", CategoryFilter, () => CategoryFilter = AllFilterOption));
            if (DataSourceFilter != AllFilterOption)
                ActiveFilterTokens.Add(new FilterToken("Source", DataSourceFilter, () => DataSourceFilter = AllFilterOption));
            if (ShowOnlyNoEci)
                ActiveFilterTokens.Add(new FilterToken("Needs", "Estimated carbon", () => ShowOnlyNoEci = false));
            if (ShowOnlyNoCost)
                ActiveFilterTokens.Add(new FilterToken("Needs", "Estimated cost", () => ShowOnlyNoCost = false));
            if (ShowOnlyInstances)
                ActiveFilterTokens.Add(new FilterToken("Show", "Instances only", () => ShowOnlyInstances = false));

            // Counts mirror the current rows.
            CategoryChoices.Clear();
            foreach (var cat in AvailableCategories)
            {
                // Each choice's action captures its own value, so clicking it selects that entry.
                var value = cat;
                var isAll = value == AllFilterOption;
                // The "All" entry counts every row, nulls included. The other entries count
                // non-null rows by case-insensitive match. No count depends on the currently
                // active filters.
                var count = isAll
                    ? UnifiedRows.Count
                    : UnifiedRows.Count(r => r != null && string.Equals(r.Category, value, StringComparison.OrdinalIgnoreCase));
                // The selected flag uses an exact, case-sensitive comparison with CategoryFilter.
                CategoryChoices.Add(new FilterChoice(
                    isAll ? "All categories" : value, count, value == CategoryFilter,
                    () => CategoryFilter = value));
            }

            SourceChoices.Clear();
            foreach (var src in AvailableDataSources)
            {
                var value = src;
                var isAll = value == AllFilterOption;
                var count = isAll
                    ? UnifiedRows.Count
                    : UnifiedRows.Count(r => r != null && string.Equals(r.SourceBadgeText, value, StringComparison.OrdinalIgnoreCase));
                SourceChoices.Add(new FilterChoice(
                    isAll ? "All sources" : value, count, value == DataSourceFilter,
                    () => DataSourceFilter = value));
            }

            NeedsChoices.Clear();
            // The Needs choices toggle their flag instead of setting it, so clicking a choice
            // twice turns the filter off.
            NeedsChoices.Add(new FilterChoice("Estimated carbon", NoEciRowCount, ShowOnlyNoEci,
                () => ShowOnlyNoEci = !ShowOnlyNoEci));
            NeedsChoices.Add(new FilterChoice("Estimated cost", NoCostRowCount, ShowOnlyNoCost,
                () => ShowOnlyNoCost = !ShowOnlyNoCost));
        }
        private void RepopulateFilterOptions()
        {
            // Distinct is case-insensitive and keeps the first spelling it meets. The list is
            // sorted with the default string comparer.
            var categories = UnifiedRows
                .Select(r => r != null ? r.Category : null)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c)
                .ToArray();
            AvailableCategories.Clear();
            AvailableCategories.Add(AllFilterOption);
            foreach (var cat in categories) AvailableCategories.Add(cat);
            // If the selected category no longer exists, the filter is reset through the setter,
            // which refreshes the view. Contains is case-sensitive here, so a selection that
            // differs only in case from the kept spelling is also reset.
            if (!AvailableCategories.Contains(_categoryFilter)) CategoryFilter = AllFilterOption;

            var sources = UnifiedRows
                .Select(r => r != null ? r.SourceBadgeText : null)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToArray();
            AvailableDataSources.Clear();
            AvailableDataSources.Add(AllFilterOption);
            foreach (var src in sources) AvailableDataSources.Add(src);
            // The same reset applies to the data source once the source list has been rebuilt.
            if (!AvailableDataSources.Contains(_dataSourceFilter)) DataSourceFilter = AllFilterOption;

            // Keep the menu in sync as data loads/refreshes.
            RefreshFilterMenus();
        }
        public Dictionary<string, ColumnFilter> ColumnFilters { get; }

        /// <summary>
        /// Each column filter gets a key, a member path and a text extractor. ECI is formatted as
        /// G5, so 123.456789 becomes "123.46". Cost is formatted as N0, so 1234.6 becomes "1,235"
        /// in English cultures.
        /// </summary>
        private Dictionary<string, ColumnFilter> BuildColumnFilters()
        {
            var filters = new Dictionary<string, ColumnFilter>(StringComparer.Ordinal);
            AddColumnFilter("Type", "ParameterType", r => r.ParameterType, filters);
            AddColumnFilter("Family", "FamilyName", r => r.FamilyName, filters);
            AddColumnFilter("FamilyType", "FamilyTypeName", r => r.FamilyTypeName, filters);
            AddColumnFilter("Source", "SourceBadgeText", r => r.SourceBadgeText, filters);
            AddColumnFilter("Material", "MaterialName", r => r.MaterialName, filters);
            AddColumnFilter("Eci", "ECI", r => r.ECI.ToString("G5", CultureInfo.CurrentCulture), filters);
            AddColumnFilter("Unit", "CarbonUnitLabel", r => r.CarbonUnitLabel, filters);
            AddColumnFilter("Cost", "CostEurM3", r => r.CostEurM3.ToString("N0", CultureInfo.CurrentCulture), filters);
            AddColumnFilter("Category", "Category", r => r.Category, filters);

            return filters;
        }
        /// <summary>
        /// Returns the rows that pass the base filters and every column filter except the given
        /// one. With a null argument, ReferenceEquals never matches, so every column filter
        /// applies.
        /// </summary>
        private IEnumerable<IMappingRow> RowsPassingOtherFilters(ColumnFilter except) =>
            UnifiedRows.Where(r => r != null
                && PassesBaseFilters(r)
                && ColumnFilters.Values.All(f =>
                    ReferenceEquals(f, except) || f.Passes(r)));

        /// <summary>
        /// HasActiveColumnFilters is raised alongside FilterCountText, which reads it to decide
        /// whether to stay blank.
        /// </summary>
        private void OnColumnFilterApplied()
        {
            _rowsView.Refresh();
            OnPropertyChanged(nameof(FilterCountText));
            OnPropertyChanged(nameof(SelectAllChecked));
            OnPropertyChanged(nameof(HasActiveColumnFilters));
        }

        public bool HasActiveColumnFilters
        {
            // Returns false while the dictionary is unset instead of throwing.
            get => ColumnFilters != null && ColumnFilters.Values.Any(f => f.IsActive);
        }

        private void SortRows(string member, ListSortDirection direction)
        {
            // Clearing first keeps at most one sort key, so a new sort replaces the previous one
            // rather than stacking under it.
            _rowsView.SortDescriptions.Clear();
            _rowsView.SortDescriptions.Add(new SortDescription(member, direction));
        }

        private bool ApplyFilter(IMappingRow row)
        {
            if (row == null)
                return false;
            // A row must pass every column filter before the base filters are checked. Null rows
            // never pass.
            if (ColumnFilters != null && !ColumnFilters.Values.All(f => f.Passes(row)))
                return false;
            return PassesBaseFilters(row);
        }

        private bool PassesBaseFilters(IMappingRow row)
        {
            if (row == null)
                return false;
            // The estimate toggles combine with AND: with both on, only rows that estimate both
            // carbon and cost remain.
            if (_showOnlyNoEci && !row.IsCarbonEstimate) return false;
            if (_showOnlyNoCost && !row.IsCostEstimate) return false;
            if (_showOnlyInstances && !(row is InstanceMappingRow)) return false;
            // An empty filter or AllFilterOption means no category restriction.
            if (!string.IsNullOrEmpty(_categoryFilter)
                && _categoryFilter != AllFilterOption
                && !string.Equals(row.Category, _categoryFilter, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(_dataSourceFilter)
                && _dataSourceFilter != AllFilterOption
                && !string.Equals(row.SourceBadgeText, _dataSourceFilter, StringComparison.OrdinalIgnoreCase))
                return false;
            // Blank or whitespace-only text lets every row that reached this point pass.
            if (string.IsNullOrWhiteSpace(_filterText))
                return true;

            // The text is trimmed, lowercased and matched as a substring of five fields, and any
            // one match passes. For example, "  Oak " matches "Red oak veneer". Null fields never
            // match.
            var searchTerm = _filterText.Trim().ToLowerInvariant();
            return (row.FamilyName?.ToLowerInvariant().Contains(searchTerm) ?? false)
                   || (row.FamilyTypeName?.ToLowerInvariant().Contains(searchTerm) ?? false)
                   || (row.MaterialName?.ToLowerInvariant().Contains(searchTerm) ?? false)
                   || (row.InstanceMaterialName?.ToLowerInvariant().Contains(searchTerm) ?? false)
                   || (row.ParameterType?.ToLowerInvariant().Contains(searchTerm) ?? false);
        }

        /// <summary>
        /// Rebuilds the totals collection from all rows, separately from the cached header totals.
        /// </summary>
        private void RecomputeCategoryTotals()
        {
            CategoryTotals.Clear();
            foreach (var t in MappingCategoryTotals.Compute(UnifiedRows, true))
                CategoryTotals.Add(t);
            OnPropertyChanged(nameof(CategoryTotals));
            OnPropertyChanged(nameof(HasCategoryTotals));
            OnPropertyChanged(nameof(CategoryTotalsVisible));
            // The view is refreshed only when grouping is on, because the group comparer sorts by
            // these totals.
            if (_showCategoryTotals) _rowsView.Refresh();
            OnPropertyChanged(nameof(TotalElementCount));
            OnPropertyChanged(nameof(CarbonIdentifiedElementCount));
            OnPropertyChanged(nameof(CostIdentifiedElementCount));
            OnPropertyChanged(nameof(IdentifiedSummaryText));
            OnPropertyChanged(nameof(HasIdentifiedSummary));
        }
        public int TotalElementCount
        {
            // Summed from the CategoryTotals collection, so the result changes only after
            // RecomputeCategoryTotals runs.
            get => CategoryTotals.Sum(t => t.ElementCount);
        }

        public int CarbonIdentifiedElementCount
        {
            get => CategoryTotals.Sum(t => t.CarbonIdentifiedElementCount);
        }

        public int CostIdentifiedElementCount
        {
            get => CategoryTotals.Sum(t => t.CostIdentifiedElementCount);
        }

        public string IdentifiedSummaryText => MappingSummaryText.Matched(TypeCoverage);
        /// <summary>
        /// Becomes true once the category totals hold at least one element.
        /// </summary>
        public bool HasIdentifiedSummary
        {
            get => TotalElementCount > 0;
        }

        public bool HasCategoryTotals
        {
            get => CategoryTotals.Count > 0;
        }

        private void ApplyCategoryGrouping()
        {
            // DeferRefresh batches the clear and the add into a single refresh when disposed.
            using (_rowsView.DeferRefresh())
            {
                _rowsView.GroupDescriptions.Clear();
                if (_showCategoryTotals)
                {
                    // Groups by Category, named through the converter. The comparer reads
                    // CategoryTotals through a delegate when sorting, so it always uses the
                    // current collection.
                    _rowsView.GroupDescriptions.Add(new PropertyGroupDescription(
                        "Category", new CategoryGroupNameConverter())
                    {
                        CustomSort = new CategoryGroupComparer(() => CategoryTotals)
                    });
                }
            }
        }

        public bool ShowCategoryTotals
        {
            get => _showCategoryTotals;
            set
            {
                // Setting the current value returns early. Changing it rebuilds the grouping and
                // raises the visibility and toggle-text properties.
                if (_showCategoryTotals == value) return;
                _showCategoryTotals = value;
                OnPropertyChanged(nameof(ShowCategoryTotals));
                OnPropertyChanged(nameof(CategoryTotalsVisible));
                OnPropertyChanged(nameof(CategoryTotalsToggleText));
                ApplyCategoryGrouping();
            }
        }

        /// <summary>
        /// Raised only by the collapse-all and expand-all methods, not by SetGroupExpanded.
        /// </summary>
        public event Action GroupExpansionChanged;

        /// <summary>
        /// A null name is never expanded.
        /// </summary>
        public bool IsGroupExpanded(string name) =>
            name != null && _expandedGroups.Contains(name);

        public void SetGroupExpanded(string name, bool expanded)
        {
            if (name == null) return;
            // Add and Remove return true only when the set actually changed, so notifications fire
            // only for real changes.
            if (expanded ? _expandedGroups.Add(name) : _expandedGroups.Remove(name))
                NotifyGroupToggleChanged();
        }

        public void CollapseAllGroups()
        {
            // Returns early when nothing is expanded, so no notifications or event are raised.
            if (_expandedGroups.Count == 0) return;
            _expandedGroups.Clear();
            NotifyGroupToggleChanged();
            GroupExpansionChanged?.Invoke();
        }

        public void ExpandAllGroups()
        {
            // Adds every current category. Notifications and the event fire even if all groups
            // were already expanded.
            foreach (var t in CategoryTotals) _expandedGroups.Add(t.Category);
            NotifyGroupToggleChanged();
            GroupExpansionChanged?.Invoke();
        }
        /// <summary>
        /// False when there are no categories, so the toggle then reads "Expand all groups".
        /// </summary>
        public bool AllGroupsExpanded =>
            CategoryTotals.Count > 0 &&
            CategoryTotals.All(t => _expandedGroups.Contains(t.Category));

        public string GroupToggleText =>
            AllGroupsExpanded ? "Collapse all groups" : "Expand all groups";

        /// <summary>
        /// The command is created on first read and reused afterwards. It collapses when every
        /// group is open and expands otherwise.
        /// </summary>
        public ICommand ToggleAllGroupsCommand => _toggleAllGroupsCommand ?? (_toggleAllGroupsCommand = new RelayCommand(_ =>
        {
            if (AllGroupsExpanded)
                CollapseAllGroups();
            else
                ExpandAllGroups();
        }));

        private void NotifyGroupToggleChanged()
        {
            // Both properties derive from the expanded set, so they are always raised together.
            OnPropertyChanged(nameof(AllGroupsExpanded));
            OnPropertyChanged(nameof(GroupToggleText));
        }

        public bool CategoryTotalsVisible
        {
            // Hidden whenever there are no totals, even if the toggle is on.
            get => HasCategoryTotals && ShowCategoryTotals;
        }

        /// <summary>Toggle affordance text.</summary>
        public string CategoryTotalsToggleText
        {
            // The text flips with ShowCategoryTotals, whose setter raises this property's change
            // notification.
            get => ShowCategoryTotals ? "Hide totals ▴" : "Show totals ▾";
        }

        public System.Windows.Input.ICommand ToggleCategoryTotalsCommand { get; }

        /// <summary>
        /// Mapping changes since the last calculation: the window's subtitle line and the
        /// primary action button both bind the same source, so they can never disagree about what's pending.
        /// </summary>
        public int MappingsChangedSinceCalculation
        {
            get => _mappingsChangedSinceCalculation;
            private set
            {
                // Setting the current value returns early. A change also raises the banner flag
                // and the banner text.
                if (_mappingsChangedSinceCalculation == value) return;
                _mappingsChangedSinceCalculation = value;
                OnPropertyChanged(nameof(MappingsChangedSinceCalculation));
                OnPropertyChanged(nameof(HasUnrecalculatedChanges));
                OnPropertyChanged(nameof(RecalculateBannerText));
            }
        }

        /// <summary>True once anything has changed after the last Recalculate. Needs a Recalculate
        /// callback to exist: with no callback the banner would point at a button that can't act.</summary>
        public bool HasUnrecalculatedChanges
        {
            // Stays false without a RequestRecalculate callback, even when changes are pending.
            get => MappingsChangedSinceCalculation > 0 && RequestRecalculate != null;
        }

        public string RecalculateBannerText
        {
            // The banner text comes from the pending-change count alone.
            get => MappingLabels.ResultsOutdatedText(MappingsChangedSinceCalculation);
        }

        /// <summary>
        /// Resetting to zero raises notifications only if the count was nonzero.
        /// </summary>
        public void MarkCalculated() => MappingsChangedSinceCalculation = 0;

        public bool ScanStepDone
        {
            get => _scanStepDone;
            private set
            {
                // Each step flag raises its change notification only when its value actually
                // changes.
                if (_scanStepDone == value) return;
                _scanStepDone = value;
                OnPropertyChanged(nameof(ScanStepDone));
            }
        }

        public bool AiMapStepDone
        {
            get => _aiMapStepDone;
            private set
            {
                // Same change-only notification as the scan step flag.
                if (_aiMapStepDone == value) return;
                _aiMapStepDone = value;
                OnPropertyChanged(nameof(AiMapStepDone));
            }
        }

        public bool ApplyStepDone
        {
            get => _applyStepDone;
            private set
            {
                // MarkMappingsChanged clears this flag on every change.
                if (_applyStepDone == value) return;
                _applyStepDone = value;
                OnPropertyChanged(nameof(ApplyStepDone));
            }
        }
        /// <summary>
        /// A count below 1 is raised to 1, so MarkMappingsChanged(0) still records one change. The
        /// apply flag is cleared before the count rises, and only then are RaiseOutdated and
        /// QueueHeaderRefresh called.
        /// </summary>
        private void MarkMappingsChanged(int count = 1)
        {
            // A new change invalidates any "Apply" confirmation.
            ApplyStepDone = false;
            MappingsChangedSinceCalculation += Math.Max(count, 1);
            RaiseOutdated();
            QueueHeaderRefresh();
        }
    }
}
