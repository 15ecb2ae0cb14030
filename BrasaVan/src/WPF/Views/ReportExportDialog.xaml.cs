/*
 * Lets the user pick which report sections to include, either through a preset or by ticking them
 * one by one, along with paper size, logo, project number and classification. It then exports the
 * loaded ReportData to a PDF chosen in a save dialog. The preset combo rewrites the SectionToggle
 * list, and OnExport_Click reads that list and the other controls into a ReportExportOptions for
 * ReportExporter.ExportAsync. Data must be set before export; without it the export stops with a
 * warning.
 */
using Microsoft.Win32;
using BrasaVan.Reporting;
using BrasaVan.WPF.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BrasaVan.WPF.Views
{
    public partial class ReportExportDialog : Window
    {
        public ReportData? Data { get; set; }
        public ObservableCollection<SectionToggle> Sections { get; } = new();

        /// <summary>
        /// Starts with every section in ReportPresets.All included. ApplyPreset then runs once, so
        /// the list matches whatever preset the combo first shows.
        /// </summary>
        public ReportExportDialog()
        {
            InitializeComponent();
            WindowFit.Apply(this);

            // The ids keep the order of ReportPresets.All, and that order is the order of the rows
            // in the list.
            foreach (var id in ReportPresets.All)
                Sections.Add(new SectionToggle { Id = id, Display = Humanise(id), Included = true });
            SectionsList.ItemsSource = Sections;
            PresetCombo.SelectionChanged += (_, _) => ApplyPreset();
            ApplyPreset();
        }

        public void SetProjectName(string name) => ProjectNameLabel.Text = name;

        /// <summary>
        /// Combo indices 0 to 3 map to named presets, and any other index, including 4 and -1,
        /// means Custom. A named preset includes exactly the sections listed in ReportPresets.Map
        /// and clears all others.
        /// </summary>
        private void ApplyPreset()
        {
            var preset = PresetCombo.SelectedIndex switch
            {
                0 => ReportPreset.ClientFull,
                1 => ReportPreset.DesignOptionsBrief,
                2 => ReportPreset.InternalRnD,
                3 => ReportPreset.ImpactOnly,
                _ => ReportPreset.Custom
            };
            // Custom leaves the user's ticks as they are, so switching to Custom never wipes a
            // hand-made selection.
            if (preset == ReportPreset.Custom) return;
            var keep = new System.Collections.Generic.HashSet<string>(ReportPresets.Map[preset]);
            foreach (var s in Sections) s.Included = keep.Contains(s.Id);
            // Forces the list to redraw so the checkboxes show the new Included values straight
            // away.
            SectionsList.Items.Refresh();
        }

        private void OnPickLogo_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Title = "Select client logo for cover page"
            };
            // Only a confirmed pick replaces the text; cancelling keeps the previous path or the
            // placeholder.
            if (FileDialogHost.ShowOnTop(dialog, this) == true)
                LogoPathBox.Text = dialog.FileName;
        }

        private async void OnExport_Click(object sender, RoutedEventArgs e)
        {
            if (Data == null)
            {
                MessageBox.Show(this, "No analysis data available. Run an analysis first.",
                    "Nothing to export", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // For example, project "Tower" exported at 14:05:09 on a given day gives
            // BrasaVan_Report_Tower_<yyyyMMdd>_140509.pdf. Without a project name, "Project" is
            // used.
            var dialog = new SaveFileDialog
            {
                Filter = "PDF report (*.pdf)|*.pdf",
                FileName = $"BrasaVan_Report_{Data.Project?.Name ?? "Project"}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                Title = "Save PDF Report"
            };
            if (FileDialogHost.ShowOnTop(dialog, this) != true) return;

            // Indices other than 4 are cast straight to ReportPreset, so the combo order must
            // match the enum's numeric values. These are the same values ApplyPreset maps by hand.
            var preset = PresetCombo.SelectedIndex == 4
                ? ReportPreset.Custom
                : (ReportPreset)PresetCombo.SelectedIndex;
            // Index 1 gives Letter and 2 gives A3; anything else falls back to A4.
            var paper = PaperCombo.SelectedIndex switch
            {
                1 => PuppeteerSharp.Media.PaperFormat.Letter,
                2 => PuppeteerSharp.Media.PaperFormat.A3,
                _ => PuppeteerSharp.Media.PaperFormat.A4
            };
            // Uses the text of the selected ComboBoxItem, or "Confidential" when nothing usable is
            // selected.
            var classification = (ClassificationCombo.SelectedItem as ComboBoxItem)?.Content?.ToString()
                                    ?? "Confidential";
            // The placeholder "No logo selected" counts as no logo. The project number is trimmed,
            // and a blank one becomes null.
            var opts = new ReportExportOptions
            {
                Preset = preset,
                SectionsIncluded = Sections.Where(s => s.Included).Select(s => s.Id).ToArray(),
                OutputPath = dialog.FileName,
                ClientLogoPath = !string.IsNullOrWhiteSpace(LogoPathBox.Text) && LogoPathBox.Text != "No logo selected"
                                    ? LogoPathBox.Text : null,
                Paper = paper,
                OpenWhenDone = OpenWhenDoneBox.IsChecked == true,
                ProjectNumber = string.IsNullOrWhiteSpace(ProjectNumberBox.Text) ? null : ProjectNumberBox.Text.Trim(),
                ClassificationBanner = classification
            };

            try
            {
                // Disables the whole window while exporting, so preset, section and button input
                // cannot change the export or start a second one.
                IsEnabled = false;
                ProgressPanel.Visibility = Visibility.Visible;
                ProgressLabel.Text = "Initialising browser engine…";
                ExportBtn.Content = "Exporting…";
                Mouse.OverrideCursor = Cursors.Wait;

                ProgressLabel.Text = "Rendering template…";
                await ReportExporter.ExportAsync(Data, opts);
                // Setting DialogResult closes the window as a success. This happens only when the
                // export completes without throwing.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open with its settings, so the user can retry.
                MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Always restores the enabled state, the hidden progress panel, the button text
                // and the default cursor, whether the export succeeded or failed.
                IsEnabled = true;
                ProgressPanel.Visibility = Visibility.Collapsed;
                ExportBtn.Content = "Export PDF";
                Mouse.OverrideCursor = null;
            }
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Ids without a friendly label are shown as the raw id.
        /// </summary>
        private static string Humanise(string id) => id switch
        {
            "cover"                      => "Cover page",
            "toc"                        => "Table of contents",
            "exec-summary"               => "Executive summary",
            "project-info"               => "Project information",
            "sustainability-score"       => "Sustainability score breakdown",
            "embodied-carbon"            => "Embodied carbon",
            "operational-energy"         => "Operational energy",
            "material-cost"              => "Material & cost",
            "structural-efficiency"      => "Structural efficiency",
            "heat-maps"                  => "Heat-map visualisations",
            "critical-elements"          => "Critical & overstressed elements",
            "optimization-journey"       => "Optimization journey (alternatives)",
            "recommendations"            => "Recommendations",
            "compliance"                 => "Compliance mapping",
            "methodology"                => "Methodology & assumptions",
            "data-sources"               => "Data sources & references",
            _                            => id,
        };
    }

    public class SectionToggle : INotifyPropertyChanged
    {
        public string Id { get; set; }
        public string Display { get; set; }
        private bool _included = true;
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, so bound
        /// checkboxes always refresh.
        /// </summary>
        public bool Included { get => _included; set { _included = value; OnPropertyChanged(nameof(Included)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
