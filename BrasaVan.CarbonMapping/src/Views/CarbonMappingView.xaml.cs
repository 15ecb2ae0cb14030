/*
 * Code-behind for the mapping grid, wired to the MaterialMappingViewModel found in the
 * DataContext. It holds the grid's horizontal scroll at zero until the user scrolls sideways, and
 * turns Delete into a two-press mapping reset. It copies group Expander states to and from the
 * view model, and opens or collapses the side panel column when IsBrowserOpen changes. On every
 * DataContext change it detaches its handlers from the old view model and attaches them to the new
 * one, so _vm and the set of loaded Expanders are the state all handlers share.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BrasaVan.CarbonMapping.ViewModels;

namespace BrasaVan.CarbonMapping.Views
{
    public partial class CarbonMappingView : UserControl
    {
        /// <summary>
        /// Used when the panel opens while its column has no positive width.
        /// </summary>
        private const double DefaultPanelWidth = 660;
        /// <summary>
        /// Tracks Delete presses so that a second press on the same row can be told apart from a
        /// first one.
        /// </summary>
        private readonly RepeatKeyGate _deleteGate = new RepeatKeyGate();
        /// <summary>
        /// Expanders that are loaded right now, added on Loaded and removed on Unloaded, so
        /// expansion changes in the view model reach only live group headers.
        /// </summary>
        private readonly HashSet<Expander> _groupExpanders = new HashSet<Expander>();
        /// <summary>
        /// Set by shift+wheel or by a horizontal scrollbar scroll, and cleared whenever the content
        /// width changes.
        /// </summary>
        private bool _userScrolledHorizontally;
        private MaterialMappingViewModel _vm;
        /// <summary>
        /// True while SyncGroupExpander writes IsExpanded, so GroupExpander_Changed ignores the
        /// Expanded or Collapsed event that write raises.
        /// </summary>
        private bool _syncingGroups;

        public CarbonMappingView()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            IsVisibleChanged += (_, e) =>
            {
                // Each time the view becomes visible, the view model is asked to make sure a scan
                // has been done.
                if (e.NewValue is true)
                    (DataContext as MaterialMappingViewModel)?.EnsureScanned();
            };

            // Keep the grid at horizontal offset 0 unless the user scrolled sideways on purpose
            // (shift+wheel or the horizontal scrollbar); a change in content width re-arms the pin.
            MappingGrid.AddHandler(ScrollViewer.ScrollChangedEvent,
                new ScrollChangedEventHandler(OnGridScrollChanged));
            // Scroll events from any scrollbar bubble up to this handler, and
            // NoteUserHorizontalScroll keeps only the horizontal ones.
            MappingGrid.AddHandler(ScrollBar.ScrollEvent, new RoutedEventHandler(NoteUserHorizontalScroll));
            MappingGrid.PreviewKeyDown += OnGridPreviewKeyDown;
            MappingGrid.PreviewMouseWheel += (_, e) =>
            {
                if (Keyboard.Modifiers == ModifierKeys.Shift) _userScrolledHorizontally = true;
            };
        }

        private void OnGridScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only the first ScrollViewer in the grid's visual tree counts, because ScrollChanged
            // also bubbles up from scroll viewers nested deeper inside.
            if (e.OriginalSource != FindGridScrollViewer()) return;

            if (e.ExtentWidthChange != 0) _userScrolledHorizontally = false;
            // The reset is queued at Loaded priority instead of running inline, so it runs after
            // the current layout pass; an offset of 120 with no user scroll goes back to 0.
            if (!_userScrolledHorizontally && e.HorizontalOffset > 0)
                Dispatcher.BeginInvoke(new Action(() => FindGridScrollViewer()?.ScrollToHorizontalOffset(0)),
                    DispatcherPriority.Loaded);
        }

        private void NoteUserHorizontalScroll(object sender, RoutedEventArgs e)
        {
            if (e is ScrollEventArgs && e.OriginalSource is ScrollBar bar &&
                bar.Orientation == Orientation.Horizontal)
                _userScrolledHorizontally = true;
        }

        private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys other than Delete, and keys some other handler has already dealt with, pass
            // through untouched.
            if (e.Key != Key.Delete || e.Handled) return;
            if (e.OriginalSource is TextBoxBase) return; // deleting inside the cell editor isn't a mapping reset
            var vm = DataContext as MaterialMappingViewModel;
            var row = vm?.SelectedRow;
            if (row == null) return;
            // Once a row is selected, Delete is marked handled even when there is nothing to
            // reset, so it goes no further.
            e.Handled = true;
            // Only database mappings and user overrides can be reset; any other row stops here
            // with no status message.
            if (!row.IsDatabaseMapping && !row.IsUserOverride) return;

            // A repeated Delete on the same row clears the mapping; a single press only asks for confirmation.
            if (_deleteGate.Press(row, System.DateTime.UtcNow)) row.ResetMappingCommand?.Execute(null);
            else vm.StatusText = "Press Delete again to clear this mapping";
        }

        private ScrollViewer FindGridScrollViewer() => FindChild<ScrollViewer>(MappingGrid);

        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first search that checks each child before that child's descendants; the first
            // match in tree order wins, and the result is null when nothing matches.
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var deeper = FindChild<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// The name comes from the CollectionViewGroup bound to the Expander, and a name that isn't
        /// a string gives null.
        /// </summary>
        private static string GroupName(Expander ex)
            => (ex.DataContext as CollectionViewGroup)?.Name as string;

        private void GroupExpander_Loaded(object sender, RoutedEventArgs e)
        {
            var ex = (Expander)sender;
            // The Expander is registered before it syncs, so later GroupExpansionChanged events
            // reach it too.
            _groupExpanders.Add(ex);
            SyncGroupExpander(ex);
        }

        private void GroupExpander_Unloaded(object sender, RoutedEventArgs e)
            => _groupExpanders.Remove((Expander)sender);

        private void GroupExpander_Changed(object sender, RoutedEventArgs e)
        {
            // Expansion bubbles up from inner Expanders — only this group's own header toggle
            // counts, and never the echo of a programmatic sync.
            if (_syncingGroups || e.OriginalSource != sender) return;
            var ex = (Expander)sender;
            // Stores the user's toggle in the view model, keyed by group name.
            _vm?.SetGroupExpanded(GroupName(ex), ex.IsExpanded);
        }

        private void SyncGroupExpander(Expander ex)
        {
            // Until a view model is attached, Expanders keep whatever state the XAML gives them.
            if (_vm == null) return;
            _syncingGroups = true;
            // The finally block clears the flag even if the assignment throws, so later user
            // toggles are not ignored for good.
            try { ex.IsExpanded = _vm.IsGroupExpanded(GroupName(ex)); }
            finally { _syncingGroups = false; }
        }

        private void OnGroupExpansionChanged()
        {
            // Applies the view model's state again to every group Expander that is loaded.
            foreach (var ex in _groupExpanders) SyncGroupExpander(ex);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old view model first stops it from calling back into this view.
            if (_vm != null)
            {
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.GroupExpansionChanged -= OnGroupExpansionChanged;
            }
            _vm = e.NewValue as MaterialMappingViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += OnVmPropertyChanged;
                _vm.GroupExpansionChanged += OnGroupExpansionChanged;
                // The panel is laid out straight away for the new view model, without waiting for
                // the next IsBrowserOpen change.
                ApplyPanelState(_vm.IsBrowserOpen);
            }
        }

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property changes are ignored here, since code-behind drives only the panel
            // layout.
            if (e.PropertyName == nameof(MaterialMappingViewModel.IsBrowserOpen))
                ApplyPanelState(_vm.IsBrowserOpen);
        }

        // Panel open/close move the column split bar out of the way entirely (width 0, splitter
        // collapsed, MinWidth 0) rather than just hiding the panel: collapsing only the panel leaves a
        // dead 420px MinWidth column that steals the whole pane from the grid.
        private void ApplyPanelState(bool open)
        {
            if (open)
            {
                // Keep the column's current width if it has one, otherwise use the default.
                double width = PanelColumn.Width.Value > 0 ? PanelColumn.Width.Value : DefaultPanelWidth;
                PanelColumn.Width = new GridLength(width, GridUnitType.Pixel);
                // While the panel is open, the splitter cannot drag it below 420px.
                PanelColumn.MinWidth = 420;
                SplitterColumn.Width = new GridLength(5);
                PanelSplitter.Visibility = Visibility.Visible;
            }
            else
            {
                // MinWidth has to be cleared as well, or the column would stay 420px wide despite
                // the zero width.
                PanelColumn.MinWidth = 0;
                PanelColumn.Width = new GridLength(0);
                SplitterColumn.Width = new GridLength(0);
                PanelSplitter.Visibility = Visibility.Collapsed;
            }
        }

        private void ExportMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ExportMenuToggle.IsChecked = false;
        }

        private void AddFilterChoice_Click(object sender, RoutedEventArgs e)
        {
            AddFilterToggle.IsChecked = false;
        }

        private void AddFilterToggle_Checked(object sender, RoutedEventArgs e)
        {
            (DataContext as MaterialMappingViewModel)?.RefreshFilterMenus();
        }
    }
}
