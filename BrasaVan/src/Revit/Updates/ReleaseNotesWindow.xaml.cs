/*
 * WPF window that lists release versions and renders the selected version's notes into a panel
 * built in code. On Loaded it asks ReleaseNotesClient.LoadAsync for the notes and an offline flag,
 * builds one header per release with the entry in its Tag, and selects the installed version when
 * listed or else the first entry. Setting the selection raises SelectionChanged, which rebuilds
 * NotesPanel from that Tag, so the list drives everything shown. Brushes are looked up by resource
 * key, and a missing key throws; during loading that lands in the catch, which logs it and shows
 * the failure message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using DalmeZa;

namespace BrasaVan.Revit.Updates
{
    public partial class ReleaseNotesWindow : Window
    {
        private readonly string _baseUrl;
        /// <summary>
        /// Not used in this window except to pass through to the client.
        /// </summary>
        private readonly string _apiKey;
        private readonly string _installedVersion;

        private ReleaseNotesData _data;
        private string _currentVersion;

        public ReleaseNotesWindow(string baseUrl, string apiKey, string installedVersion)
        {
            InitializeComponent();
            _baseUrl = baseUrl;
            _apiKey = apiKey;
            _installedVersion = installedVersion;
            // Exceptions inside LoadAsync are caught there, so none escape the async handler.
            Loaded += async (s, e) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                bool beta = UpdateConfig.IsBetaChannel();
                // When offline is true, the data is the copy saved on this computer rather than a
                // fresh fetch.
                var (data, offline) = await ReleaseNotesClient.LoadAsync(_baseUrl, _apiKey, beta);

                if (data == null)
                {
                    StatusText.Text = "Release notes could not be loaded. Check your connection and try again.";
                    // Returns before the list is filled or made visible.
                    return;
                }

                _data = data;
                // Default to the version you're actually running when it's in the
                // list; otherwise the newest one.
                bool installedListed = data.Releases.Any(r => r.Version == _installedVersion);
                _currentVersion = installedListed ? _installedVersion : data.Releases[0].Version;

                if (offline)
                    SubtitleLine.Text = "Showing the last copy saved on this computer.";

                // ToList builds each header once; the items are the headers themselves, and their
                // Tag is what SelectionChanged reads back.
                VersionList.ItemsSource = data.Releases.Select(BuildTabHeader).ToList();
                VersionList.Visibility = Visibility.Visible;
                // ItemsSource must be set first, because setting the index raises
                // SelectionChanged, which renders the notes. The index is always found, since
                // _currentVersion was taken from this same list.
                VersionList.SelectedIndex = Array.FindIndex(data.Releases, r => r.Version == _currentVersion);
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Error("Release notes window failed to load", ex);
                StatusText.Text = "Release notes could not be loaded. Check your connection and try again.";
            }
        }

        private UIElement BuildTabHeader(ReleaseNoteEntry release)
        {
            // Tag links the header back to its entry for the selection handler.
            var header = new StackPanel { Orientation = Orientation.Horizontal, Tag = release };

            header.Children.Add(new TextBlock
            {
                Text = "v" + release.Version,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextMain"),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The dot and tooltip appear only on the header whose version equals the installed
            // one.
            if (release.Version == _installedVersion)
            {
                header.ToolTip = "Installed version";
                header.Children.Add(new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Margin = new Thickness(7, 0, 0, 0),
                    Fill = (Brush)FindResource("BrandPrimary"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            }

            return header;
        }

        private void VersionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection yields null and returns early, leaving the previous notes on
            // screen.
            var release = (VersionList.SelectedItem as FrameworkElement)?.Tag as ReleaseNoteEntry;
            if (release == null) return;

            // Cleared first so switching versions does not stack one release's notes onto
            // another's.
            NotesPanel.Children.Clear();

            // Version heading, with an Installed pill on the version actually running.
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = "Version " + release.Version,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextMain"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (release.Version == _installedVersion)
            {
                titleRow.Children.Add(new Border
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    Padding = new Thickness(8, 1, 8, 1),
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Color.FromRgb(0xE6, 0xEE, 0xFB)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "Installed",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = (Brush)FindResource("BrandPrimary"),
                    },
                });
            }
            NotesPanel.Children.Add(titleRow);

            // With 3 new and 0 fixed items this reads "<formatted date>  ·  3 new"; zero counts
            // are left out and null arrays count as zero.
            var meta = new List<string> { FormatDate(release.Date) };
            var newCount = release.NewItems?.Length ?? 0;
            var fixedCount = release.FixedItems?.Length ?? 0;
            if (newCount > 0) meta.Add(newCount + " new");
            if (fixedCount > 0) meta.Add(fixedCount + " fixed");
            NotesPanel.Children.Add(new TextBlock
            {
                Text = string.Join("  ·  ", meta),
                Margin = new Thickness(0, 3, 0, 0),
                FontSize = 11,
                Foreground = (Brush)FindResource("TextMuted"),
            });

            // NEW is always placed above FIXED, and AddGroup skips a group that has no items.
            AddGroup("NEW", release.NewItems, "+", Color.FromRgb(0x25, 0x63, 0xEB));
            AddGroup("FIXED", release.FixedItems, "✓", Color.FromRgb(0x16, 0xA3, 0x4A));

            // Scrolls to the top because the offset would otherwise carry over from the previously
            // viewed version.
            StatusText.Visibility = Visibility.Collapsed;
            NotesScroll.Visibility = Visibility.Visible;
            NotesScroll.ScrollToTop();
        }

        private void AddGroup(string label, string[] items, string mark, Color markColor)
        {
            // An empty or null group adds nothing, not even its heading.
            if (items == null || items.Length == 0) return;

            NotesPanel.Children.Add(new TextBlock
            {
                Text = label,
                Margin = new Thickness(0, 18, 0, 2),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextMuted"),
            });

            for (int i = 0; i < items.Length; i++)
            {
                var row = new Grid();
                // The mark gets a fixed 22-pixel column; the star column takes the rest so long
                // text wraps beside the mark.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var bullet = new TextBlock
                {
                    Text = mark,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(markColor),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 1, 0, 0),
                };

                var text = new TextBlock
                {
                    Text = items[i],
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextMain"),
                };
                Grid.SetColumn(text, 1);

                row.Children.Add(bullet);
                row.Children.Add(text);

                NotesPanel.Children.Add(new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, i == items.Length - 1 ? 0 : 1),
                    BorderBrush = (Brush)FindResource("BorderLight"),
                    Padding = new Thickness(0, 7, 0, 7),
                    Child = row,
                });
            }
        }

        // "2025-11-16" reads as a computer record; people read "16 November 2025".
        private static string FormatDate(string date)
        {
            // Only exact yyyy-MM-dd input is reformatted, with month names from the invariant
            // culture; anything else is shown unchanged, and null becomes empty.
            return DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                       DateTimeStyles.None, out var parsed)
                   ? parsed.ToString("d MMMM yyyy", CultureInfo.InvariantCulture)
                   : date ?? string.Empty;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
