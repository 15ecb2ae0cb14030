/*
 * Code-behind for a dashboard UserControl that attaches to whichever DashboardViewModel becomes
 * its DataContext and detaches from the one it replaces. Property changes on that model drive work
 * that only the view can do: width animations of the nav, content and AI chat grid columns,
 * recoloring of the chrome brush resources, and a scroll once the category panel expands. Every
 * column animation follows one pattern: animate with FillBehavior.Stop, then on completion clear
 * the animation and write the final width as a local value, so later code can set the width
 * directly. The other handlers forward mouse input from the breakdown grid and the snapshot bars
 * into the model, and open file dialogs, a bug report window and external pages.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.Versioning;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using BrasaVan.AI.UI.Animations;
using BrasaVan.WPF;
using BrasaVan.WPF.ViewModels;
using BrasaVan.Sustainability.Services;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Revit.Survey;

namespace BrasaVan.WPF.Views
{
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// The model currently attached, or null when DataContext is something else; its handlers
        /// are removed before it is replaced.
        /// </summary>
        private DashboardViewModel? _vm;
        /// <summary>
        /// Nav column from the TabControl template, looked up lazily by whichever method needs it
        /// first; if the lookup fails it stays null and is retried on the next call.
        /// </summary>
        private ColumnDefinition? _navColumn;
        /// <summary>
        /// At most one bug report window is open at a time; this field is cleared when that window
        /// closes.
        /// </summary>
        private BrasaVan.AI.UI.Views.BugReportWindow? _bugWindow;

        public DashboardView()
        {
            InitializeComponent();

            // Wiring happens per DataContext change rather than once here, because the model
            // arrives after construction and may be swapped later.
            DataContextChanged += OnDataContextChanged;
        }

        // ── WHY: the closed callback hands this view what XAML can't do: settle the grid
        // after the detail closes (UpdateLayout + ScrollIntoView + focus).
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old model is detached first, so a replaced model can no longer animate or
            // recolor this view and stops watching for updates.
            if (_vm != null)
            {
                _vm.StopWatchingUpdate();
                _vm.PropertyChanged -= Vm_PropertyChanged;
                _vm.BreakdownDetail.Closed -= OnBreakdownDetailClosed;
                _vm.NavigateToConfigRequested -= NavigateToConfig;
            }
            _vm = e.NewValue as DashboardViewModel;
            if (_vm != null)
            {
                _vm.PropertyChanged += Vm_PropertyChanged;
                _vm.BreakdownDetail.Closed += OnBreakdownDetailClosed;
                _vm.NavigateToConfigRequested += NavigateToConfig;
                // Each attach builds fresh dialog callbacks around a new custom database for the
                // incoming model.
                WireCarbonMappingDialog(_vm);
                // The identity is applied at once because Vm_PropertyChanged reacts only to later
                // changes of the flag.
                ApplyComplianceIdentity(_vm.HmsComplianceEnabled);
                _vm.WatchForReadyUpdate();
            }
        }

        // The Configuration tab is index 2 of the tab order.
        private void NavigateToConfig() { if (_vm != null) _vm.ActiveTabIndex = 2; }

        private void OnBreakdownDetailClosed(CategoryBreakdownViewModel item)
        {
            // Loaded priority defers the work until the closed detail has been processed. Then the
            // grid is laid out again, scrolled to the closed item and given keyboard focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BreakdownGrid.UpdateLayout();
                BreakdownGrid.ScrollIntoView(item);
                BreakdownGrid.Focus();
            }), DispatcherPriority.Loaded);
        }

        // WHY: a click on the already-expanded row closes its details panel outright;
        // clicks inside the details presenter itself pass through untouched.
        private void BreakdownRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var row = sender as DataGridRow;
            if (row == null || _vm == null) return;
            // Mouse events from rows of any nested grid also arrive here; only rows that belong to
            // BreakdownGrid itself are handled.
            if (ItemsControl.ItemsControlFromItemContainer(row) != BreakdownGrid) return;

            // Walks up the visual tree from the clicked element to the row; reaching a details
            // presenter first means the click landed inside the open detail.
            for (var node = e.OriginalSource as DependencyObject; node != null && node != row; node = VisualTreeHelper.GetParent(node))
                if (node is DataGridDetailsPresenter) return;

            var item = row.Item as CategoryBreakdownViewModel;
            // Clicks on other rows fall through to normal DataGrid handling; marking this one
            // handled keeps the grid from acting on the click that closed the panel.
            if (item != null && _vm.BreakdownDetail.Selected == item)
            {
                _vm.BreakdownDetail.Close();
                e.Handled = true;
            }
        }

        // At either end of the detail grid's own scroll range the wheel is re-raised on its
        // parent, so the outer scroll takes over without the pointer leaving.
        private void BreakdownDetailGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var host = sender as DependencyObject;
            var scroll = host == null ? null : FindDescendant<ScrollViewer>(host);
            if (scroll != null)
            {
                // A positive Delta scrolls up. Overflow is true while the inner viewer still has
                // room in that direction, and it then keeps the event. Example: Delta -120,
                // VerticalOffset 200, ScrollableHeight 200 gives false, so the wheel goes to the
                // parent.
                bool overflow = e.Delta > 0
                    ? scroll.VerticalOffset > 0
                    : scroll.VerticalOffset < scroll.ScrollableHeight;
                if (overflow) return;
            }
            // With no ScrollViewer inside the grid, the wheel is always forwarded.
            e.Handled = true;
            if (((FrameworkElement)sender).Parent is UIElement parentElement)
            {
                // A new args object is raised because the original is now marked handled;
                // MouseWheelEvent bubbles from the parent upward, so an outer ScrollViewer can
                // consume it.
                var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = UIElement.MouseWheelEvent,
                    Source = sender
                };
                parentElement.RaiseEvent(forwarded);
            }
        }

        /// <summary>
        /// Depth-first search that tests each child before that child's descendants and returns the
        /// first match. The root itself is never tested, and the result is null if nothing matches.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T hit) return hit;
                if (FindDescendant<T>(child) is T deeper) return deeper;
            }
            return null;
        }

        // ── WHY: the chrome resources live on this UserControl. A compliance toggle
        // repaints by overriding the same keys on this view, and pushes the values onto
        // the hosting window so chrome resolved there follows as well.
        private void ApplyComplianceIdentity(bool hms)
        {
            Resources["ChromeBackground"] = new SolidColorBrush(hms
                ? Color.FromRgb(0x1b, 0x31, 0x49) : Color.FromRgb(0x0a, 0x0f, 0x1c));
            Resources["ChromeNavSelected"] = new SolidColorBrush(hms
                ? Color.FromRgb(0x4a, 0x36, 0x20) : Color.FromRgb(0x1a, 0x24, 0x36));
            Resources["ChromeNavHover"] = new SolidColorBrush(hms
                ? Color.FromRgb(0x2a, 0x1e, 0x12) : Color.FromRgb(0x11, 0x16, 0x25));
            Resources["ChromeRail"] = new SolidColorBrush(hms
                ? Color.FromRgb(0xa7, 0x7f, 0x59) : Colors.Transparent);
            Resources["ChromeBadgeFill"] = new SolidColorBrush(hms
                ? Color.FromRgb(0x24, 0x1b, 0x12) : Color.FromRgb(0x1a, 0x29, 0x40));
            Resources["ChromeBadgeEdge"] = new SolidColorBrush(hms
                ? Color.FromRgb(0x4a, 0x38, 0x26) : Color.FromRgb(0x24, 0x3d, 0x5c));
            Resources["ChromeAccent"] = new SolidColorBrush(hms
                ? Color.FromRgb(0xa7, 0x7f, 0x59) : Color.FromRgb(0x4b, 0x7c, 0xa8));

            // GetWindow returns null before the view is hosted, and then only this view's
            // resources change. ChromeRail is not in the copied list, so it is set only on this
            // view.
            var window = Window.GetWindow(this);
            if (window != null)
            {
                foreach (var key in new[] { "ChromeBackground", "ChromeNavSelected", "ChromeNavHover",
                                            "ChromeBadgeFill", "ChromeBadgeEdge", "ChromeAccent" })
                {
                    window.Resources[key] = Resources[key];
                }
            }
        }

        private void WireCarbonMappingDialog(DashboardViewModel vm)
        {
            // The API clients are built once per attach, for the region selected at that moment.
            var logger = new CalculationLogger();
            string regionCode = vm.ExtractRegionCode(vm.SelectedRegion);
            var apiClients = MaterialDatabaseFactory.GetAllApiClients(logger, null, true, regionCode);
            // Both callbacks below capture this instance, so the template export and the import
            // work on the same database the browser was initialized with.
            var customDb = new MaterialDatabase();
            vm.MappingViewModel.InitBrowser(apiClients, customDb);

            vm.MappingViewModel.RequestDownloadCustomDbTemplate = () =>
            {
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Save Custom Material Template",
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = "BrasaVan_CustomMaterials_Template.xlsx"
                };
                // A cancelled dialog returns without writing anything.
                if (BrasaVan.WPF.Services.FileDialogHost.ShowOnTop(dlg) != true) return;
                try
                {
                    BrasaVan.Core.Services.MaterialDatabaseExcelInterop.ExportTemplate(customDb, dlg.FileName);
                    System.Windows.MessageBox.Show("Template saved. Fill in the Materials sheet and use 'Upload Custom DB' to import it.",
                        "Template Ready", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Could not save template:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };

            vm.MappingViewModel.RequestUploadCustomDb = () =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Load Custom Material Database",
                    Filter = "Excel Files (*.xlsx)|*.xlsx"
                };
                if (BrasaVan.WPF.Services.FileDialogHost.ShowOnTop(dlg) != true) return;
                try
                {
                    // The browser is told to refresh only after a successful import; on failure
                    // the error is shown and the browser is left as it was.
                    BrasaVan.Core.Services.MaterialDatabaseExcelInterop.ImportDatabase(customDb, dlg.FileName);
                    vm.MappingViewModel.Browser?.OnCustomDbLoaded();
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Could not import file:\n" + ex.Message, "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these five properties reach the view. The material-by-category case scrolls
            // only when the flag turns true, not when it turns false.
            if (e.PropertyName == nameof(DashboardViewModel.HmsComplianceEnabled))
                ApplyComplianceIdentity(_vm!.HmsComplianceEnabled);
            else if (e.PropertyName == nameof(DashboardViewModel.AiPanelOpen))
                AnimateAiPanel(_vm!.AiPanelOpen);
            else if (e.PropertyName == nameof(DashboardViewModel.IsNavCollapsed))
                AnimateNavPanel(_vm!.IsNavCollapsed);
            else if (e.PropertyName == nameof(DashboardViewModel.IsDashboardHidden))
                AnimateDashboard(_vm!.IsDashboardHidden);
            else if (e.PropertyName == nameof(DashboardViewModel.ShowMaterialByCategory) &&
                     _vm is { ShowMaterialByCategory: true })
                ScrollDistributionBottomIntoView();
        }

        private void ScrollDistributionBottomIntoView()
        {
            // WHY: the Distribution card (with the category panel it just expanded) is
            // usually taller than the viewport, so the opened panel lands below the fold.
            // BringIntoView on a one-pixel strip at the card's bottom edge anchors the
            // card's bottom to the viewport bottom.
            if (DistributionCard == null) return;
            // Background priority: after layout has settled, so the card measures at its
            // final expanded height.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Example: a card 300 wide and 900 tall brings the strip from y 899 to 900 into
                // view. A zero size means the card has no layout yet, so nothing is scrolled.
                DistributionCard.UpdateLayout();
                double cardWidth = DistributionCard.ActualWidth;
                double cardHeight = DistributionCard.ActualHeight;
                if (cardHeight <= 0 || cardWidth <= 0) return;
                DistributionCard.BringIntoView(new Rect(0, cardHeight - 1, cardWidth, 1));
            }), DispatcherPriority.Background);
        }

        private void AnimateAiPanel(bool open)
        {
            if (!open)
                AiColumn.MinWidth = 0; // WHY: release clamp so width can animate below 300

            // WHY: with the dashboard hidden, the chat column takes all remaining space as
            // a star column instead of animating to a fixed width.
            if (open && _vm?.IsDashboardHidden == true)
            {
                // Any running width animation is cleared first; otherwise it would hide the local
                // star width set next.
                AiColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
                AiColumn.MaxWidth = double.PositiveInfinity;
                AiColumn.Width = new GridLength(1, GridUnitType.Star);
                AiColumn.MinWidth = 300;
                return;
            }

            // Opening targets 380 px and closing targets 0. The 300 px MinWidth returns only when
            // an opening animation completes, so the clamp cannot hold the column at 300 while it
            // grows from 0.
            double target = open ? 380 : 0;
            var anim = new GridLengthAnimation
            {
                From = AiColumn.Width,
                To = new GridLength(target),
                Duration = new Duration(TimeSpan.FromMilliseconds(220)),
                FillBehavior = FillBehavior.Stop
            };
            // With FillBehavior.Stop the animated value is dropped at the end; this handler
            // replaces it with the target as a local value, so the width does not fall back to
            // where it started.
            anim.Completed += (_, _) =>
            {
                AiColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
                AiColumn.Width = new GridLength(target);
                if (open) AiColumn.MinWidth = 300;
            };
            AiColumn.BeginAnimation(ColumnDefinition.WidthProperty, anim);
        }

        private void AnimateNavPanel(bool collapsed)
        {
            // The TabControl's nav column lives in its template
            if (_navColumn == null)
            {
                var tab = FindName("MainTabControl") as TabControl;
                // Template.FindName needs the templated TabControl as its scope and finds nothing
                // until the template has been applied.
                _navColumn = tab?.Template?.FindName("NavColumn", tab) as ColumnDefinition;
            }
            // Collapsed is 48 px and expanded is 260 px. The template column and the outer column
            // animate to the same target over the same duration, so the two stay aligned.
            double target = collapsed ? 48 : 260;
            var dur = new Duration(TimeSpan.FromMilliseconds(200));
            if (_navColumn != null)
            {
                var anim = new GridLengthAnimation
                {
                    From = _navColumn.Width,
                    To = new GridLength(target),
                    Duration = dur,
                    FillBehavior = FillBehavior.Stop
                };
                anim.Completed += (_, _) =>
                {
                    _navColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
                    _navColumn.Width = new GridLength(target);
                };
                _navColumn.BeginAnimation(ColumnDefinition.WidthProperty, anim);
            }
            // Each column is animated only if it exists, so a missing template column still lets
            // the outer one move.
            var outerCol = FindName("OuterNavColumn") as ColumnDefinition;
            if (outerCol != null)
            {
                var outerAnim = new GridLengthAnimation
                {
                    From = outerCol.Width,
                    To = new GridLength(target),
                    Duration = dur,
                    FillBehavior = FillBehavior.Stop
                };
                outerAnim.Completed += (_, _) =>
                {
                    outerCol.BeginAnimation(ColumnDefinition.WidthProperty, null);
                    outerCol.Width = new GridLength(target);
                };
                outerCol.BeginAnimation(ColumnDefinition.WidthProperty, outerAnim);
            }
        }

        private void DashboardTabItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_vm == null) return;
            var tabItem = sender as TabItem;
            if (tabItem == null || !tabItem.IsSelected) return;

            if (_navColumn == null)
            {
                var tab = FindName("MainTabControl") as TabControl;
                _navColumn = tab?.Template?.FindName("NavColumn", tab) as ColumnDefinition;
            }
            // When the template column is unavailable, the nominal width for the current collapse
            // state stands in for the measured one.
            double navWidth = _navColumn?.ActualWidth ?? (_vm.IsNavCollapsed ? 48 : 260);

            var pos = e.GetPosition(FindName("MainTabControl") as IInputElement);
            // Only clicks inside the nav strip of the already-selected tab toggle the dashboard.
            // Example: nav collapsed to 48, a click at X 30 toggles, and a click at X 60 returns
            // and leaves the tab to handle it.
            if (pos.X > navWidth) return;

            _vm.IsDashboardHidden = !_vm.IsDashboardHidden;
            e.Handled = true;
        }

        private void AnimateDashboard(bool hide)
        {
            if (_navColumn == null)
            {
                var tab = FindName("MainTabControl") as TabControl;
                _navColumn = tab?.Template?.FindName("NavColumn", tab) as ColumnDefinition;
            }
            var contentCol = FindName("ContentColumn") as ColumnDefinition;
            if (contentCol == null) return;
            var dur = new Duration(TimeSpan.FromMilliseconds(220));

            if (hide)
            {
                // MinWidth is dropped before the animation; otherwise the clamp would keep the
                // column from reaching 0.
                contentCol.MinWidth = 0;
                var anim = new GridLengthAnimation { From = contentCol.Width, To = new GridLength(0), Duration = dur, FillBehavior = FillBehavior.Stop };
                anim.Completed += (_, _) =>
                {
                    contentCol.BeginAnimation(ColumnDefinition.WidthProperty, null);
                    contentCol.Width = new GridLength(0);
                    // Once the content column is gone, an open chat panel takes the freed space as
                    // a star column with a 300 px floor.
                    if (_vm?.AiPanelOpen == true)
                    {
                        AiColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
                        AiColumn.MaxWidth = double.PositiveInfinity;
                        AiColumn.Width = new GridLength(1, GridUnitType.Star);
                        AiColumn.MinWidth = 300;
                    }
                };
                contentCol.BeginAnimation(ColumnDefinition.WidthProperty, anim);
            }
            else
            {
                // WHY (AI layout): put the chat column straight back to its fixed 380px
                // width before the dashboard animates back in, so it stops filling the
                // space as a star column.
                if (_vm?.AiPanelOpen == true && AiColumn.Width.IsStar)
                {
                    AiColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
                    AiColumn.MaxWidth = 900;
                    AiColumn.Width = new GridLength(380);
                    AiColumn.MinWidth = 300;
                }
                // Showing animates from 0 to a fixed 300 px, then switches to a star width so the
                // content fills what is left, and restores its 280 px MinWidth.
                var anim = new GridLengthAnimation { From = contentCol.Width, To = new GridLength(300), Duration = dur, FillBehavior = FillBehavior.Stop };
                anim.Completed += (_, _) =>
                {
                    contentCol.BeginAnimation(ColumnDefinition.WidthProperty, null);
                    contentCol.Width = new GridLength(1, GridUnitType.Star);
                    contentCol.MinWidth = 280; // drop our 0 clamp
                };
                contentCol.BeginAnimation(ColumnDefinition.WidthProperty, anim);
            }
        }

        private void Help_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute hands the URI to the system's default handler; on .NET Core,
            // Process.Start does not use the shell unless this is set.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void UpdateToastDismiss_Click(object sender, RoutedEventArgs e)
        {
            // Reads DataContext directly rather than _vm; the two match whenever a
            // DashboardViewModel is attached.
            if (DataContext is DashboardViewModel vm)
                vm.ShowUpdateToast = false;
        }

        private void ReleaseNotes_Click(object sender, RoutedEventArgs e)
        {
            // The hosting window is passed so the model can place the release notes over it; it is
            // null if the view is not hosted.
            if (DataContext is DashboardViewModel vm)
                vm.ShowReleaseNotes(Window.GetWindow(this));
        }

        private void ReportBug_Click(object sender, RoutedEventArgs e)
        {
            // A second click brings the existing window forward instead of opening another.
            if (_bugWindow != null)
            {
                _bugWindow.Activate();
            }
            else if (DataContext is DashboardViewModel vm)
            {
                // Owner ties the window to the hosting window; the bug report shares the chat view
                // model of this dashboard.
                _bugWindow = new BrasaVan.AI.UI.Views.BugReportWindow(vm.AiChatViewModel)
                {
                    Owner = Window.GetWindow(this)
                };
                // Clearing the field when the window closes lets the next click create a new
                // window.
                _bugWindow.Closed += (s, a) => _bugWindow = null;
                _bugWindow.Show();
            }
        }

        private void Feedback_Click(object sender, RoutedEventArgs e)
        {
            // WHY: the survey page is the feedback entry point; when it cannot be opened,
            // the user is pointed at the support address instead.
            if (!SurveyLauncher.OpenFeedback())
                System.Windows.MessageBox.Show(
                    "The feedback page is not available right now. You can write to support@product.example instead.",
                    "BrasaVan", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Help_Click(object sender, RoutedEventArgs e)
        {
            // Opens a fixed help address with the default shell handler, in the same way as
            // Help_RequestNavigate.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://product.example") { UseShellExecute = true });
        }

        private void Bar_MouseEnter(object sender, MouseEventArgs e)
        {
            // Bars are Grids whose DataContext is a SnapshotBarItem; hovering sets both the item's
            // own flag and the model's hovered snapshot.
            if (sender is Grid grid && grid.DataContext is SnapshotBarItem item)
            {
                item.IsHovered = true;
                if (DataContext is DashboardViewModel vm) vm.HoveredSnapshot = item;
            }
        }

        private void Bar_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Grid grid && grid.DataContext is SnapshotBarItem item)
            {
                // Leaving a bar clears the model's hovered snapshot to null, whichever bar it
                // held.
                item.IsHovered = false;
                if (DataContext is DashboardViewModel vm)
                    vm.HoveredSnapshot = null;
            }
        }

        private void Bar_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is Grid grid && grid.DataContext is SnapshotBarItem item)
            {
                if (DataContext is DashboardViewModel vm)
                {
                    // A click makes this bar the model's selected snapshot; hover state is left
                    // unchanged.
                    vm.SelectedSnapshot = item;
                }
            }
        }

        private void RoundedPanelBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Zero-sized borders are skipped because they have nothing to clip.
            if (sender is Border border && border.ActualWidth > 0 && border.ActualHeight > 0)
            {
                // The clip uses absolute coordinates, so it is rebuilt on every size change. Only
                // the TopLeft radius is read and applied to all four corners; for example, a
                // radius of 8 rounds each corner by 8.
                border.Clip = new RectangleGeometry(
                    new Rect(0, 0, border.ActualWidth, border.ActualHeight),
                    border.CornerRadius.TopLeft, border.CornerRadius.TopLeft);
            }
        }
    }
}
