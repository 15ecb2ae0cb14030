using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Input;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// One column's value filter. When opened, its list of distinct values
    /// (with counts) is derived from the candidate rows supplied by the host;
    /// applying it keeps only the rows whose value is checked (Excel-style).
    /// </summary>
    public sealed class ColumnFilter : INotifyPropertyChanged
    {
        public const string BlankLabel = "(Blanks)";

        private readonly Func<IMappingRow, string> _value;          // raw cell value, may be empty
        private readonly Func<ColumnFilter, IEnumerable<IMappingRow>> _candidateRows;
        private readonly Action _applied;                           // refilter all the rows
        private readonly Action<string, ListSortDirection> _sort;   // seed the current sort

        // null = no value filter (all values shown).
        private HashSet<string> _allowed;
        private bool _isOpen;
        /// <summary>
        /// Set while SelectAll writes many items, so each item's change does not re-raise
        /// SelectAll.
        /// </summary>
        private bool _suppressSelectAll;

        public string Key { get; }           // the column key
        public string SortMember { get; }    // what the sort arrows order by

        public ObservableCollection<ColumnFilterItem> Items { get; } = new ObservableCollection<ColumnFilterItem>();

        /// <summary>True ⇒ the value filter is active.</summary>
        public bool IsActive => _allowed != null;
        public ICollectionView ItemsView { get; }
        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand SortAscendingCommand { get; }
        public ICommand SortDescendingCommand { get; }

        internal ColumnFilter(
            string key,
            string sortMember,
            Func<IMappingRow, string> value,
            Func<ColumnFilter, IEnumerable<IMappingRow>> candidateRows,
            Action applied,
            Action<string, ListSortDirection> sort)
        {
            Key = key;
            SortMember = sortMember;
            _value = value;
            _candidateRows = candidateRows;
            _applied = applied;
            _sort = sort;

            // The view filters the value list by the popup's search text without touching Items.
            ItemsView = CollectionViewSource.GetDefaultView(Items);
            ItemsView.Filter = o => MatchesSearch((ColumnFilterItem)o);

            ApplyCommand = new RelayCommand(_ => Apply());
            CancelCommand = new RelayCommand(_ => IsOpen = false);
            // Clearing drops the value filter entirely and refilters the rows without reading any
            // checkbox.
            ClearCommand = new RelayCommand(_ => { _allowed = null; IsOpen = false; Notify(); _applied.Invoke(); });
            SortAscendingCommand = new RelayCommand(_ => { _sort(SortMember, ListSortDirection.Ascending); IsOpen = false; });
            SortDescendingCommand = new RelayCommand(_ => { _sort(SortMember, ListSortDirection.Descending); IsOpen = false; });
        }

        /// <summary>
        /// Used both when grouping values and when testing rows. Null, empty and whitespace-only
        /// cells therefore all fall under the same blank value.
        /// </summary>
        internal static string Normalize(string v) => (v ?? string.Empty).Trim();

        /// <summary>Applied-filter test for the viewer's row predicate.</summary>
        public bool Passes(IMappingRow row) => _allowed == null || _allowed.Contains(Normalize(_value(row)));

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                if (_isOpen == value) return;
                _isOpen = value;
                // The list is rebuilt on every open, so values and counts follow the current
                // candidate rows.
                if (value) Populate();
                OnPropertyChanged(nameof(IsOpen));
            }
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            // SelectAll is re-raised because it depends on which items are visible.
            set { _searchText = value ?? string.Empty; OnPropertyChanged(nameof(SearchText)); ItemsView.Refresh(); OnPropertyChanged(nameof(SelectAll)); }
        }

        /// <summary>
        /// Select-all over the <em>visible</em> (searched) items; indeterminate
        /// when some are checked. Reading it reflects the current state;
        /// writing checks or un-checks exactly what is shown.
        /// </summary>
        public bool? SelectAll
        {
            get
            {
                var vis = VisibleItems().ToList();
                // No visible items reads as unchecked rather than indeterminate.
                if (vis.Count == 0) return false;
                var n = vis.Count(i => i.IsChecked);
                return n == vis.Count ? true : (n == 0 ? false : (bool?)null);
            }
            set
            {
                // Writing null, as a three-state checkbox does on its cycle, checks everything
                // shown unless all of it is already checked.
                var check = value == true || (value == null && SelectAll != true);
                _suppressSelectAll = true;
                foreach (var i in VisibleItems()) i.IsChecked = check;
                _suppressSelectAll = false;
                OnPropertyChanged(nameof(SelectAll));
            }
        }

        private IEnumerable<ColumnFilterItem> VisibleItems() => Items.Where(MatchesSearch);

        private bool MatchesSearch(ColumnFilterItem i) =>
            string.IsNullOrWhiteSpace(_searchText)
            || i.Display.IndexOf(_searchText.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        // ------------------------------------------------------ lifecycle --

        /// <summary>
        /// Re-derives the distinct values (+ counts) from the candidate rows.
        /// </summary>
        private void Populate()
        {
            // Each open starts with no search; the Refresh below makes the view follow.
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));

            // Grouping ignores case, so "Steel" and "steel" become one item, shown with the first
            // spelling met. Sorting example: "2", "10", "abc" and "" come out as 2, 10, abc, then
            // the blank. Non-numeric values share double.MaxValue and fall through to the
            // alphabetical key.
            var groups = _candidateRows(this)
                .GroupBy(r => Normalize(_value(r)), StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                // Empties last, then numeric-ish values numerically,
                // the rest alphabetically.
                .OrderBy(g => g.Key.Length == 0 ? 1 : 0)
                .ThenBy(g => NumericKey(g.Key))
                .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            Items.Clear();
            foreach (var g in groups)
            {
                var item = new ColumnFilterItem
                {
                    Value = g.Key,
                    Count = g.Count,
                    IsChecked = _allowed == null || _allowed.Contains(g.Key),
                };
                // Keeps the select-all box in step with single clicks, except during a bulk write.
                item.Changed = () => { if (!_suppressSelectAll) OnPropertyChanged(nameof(SelectAll)); };
                Items.Add(item);
            }
            ItemsView.Refresh();
            OnPropertyChanged(nameof(SelectAll));
        }

        /// <summary>
        /// Parsing uses the current culture, so whether "1,5" counts as a number depends on the
        /// user's settings.
        /// </summary>
        private static double NumericKey(string v) =>
            double.TryParse(v, NumberStyles.Float, CultureInfo.CurrentCulture, out var d) ? d : double.MaxValue;

        /// <summary>
        /// OK: lock in the checked values and refilter the whole dataset.
        /// With a search active only the visible (searched) values take part;
        /// without one, all values checked clears the column filter.
        /// </summary>
        private void Apply()
        {
            // With a search active, only the visible values take part. Hidden values, even
            // previously allowed ones, end up excluded.
            var domain = string.IsNullOrWhiteSpace(_searchText) ? Items : (IEnumerable<ColumnFilterItem>)VisibleItems();
            var chosen = domain.Where(i => i.IsChecked).Select(i => i.Value);
            // Case-insensitive, matching the grouping in Populate.
            var checkedSet = new HashSet<string>(chosen, StringComparer.OrdinalIgnoreCase);
            // With no search, all values checked clears the filter, so rows whose values were
            // absent from the candidate rows are not hidden either.
            bool allChecked = string.IsNullOrWhiteSpace(_searchText) && Items.All(i => i.IsChecked);
            _allowed = allChecked ? null : checkedSet;
            // Closing does not repopulate, so the list is not rebuilt before the rows are
            // refiltered.
            IsOpen = false;
            Notify();
            _applied();
        }

        private void Notify() => OnPropertyChanged(nameof(IsActive));

        // INotifyPropertyChanged.

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
