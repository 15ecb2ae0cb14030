/*
 * Exports a comparison report from the dashboard in one of two ways: the first method builds
 * report data and hands it to a modal export dialog, and the second asks for a PDF path and
 * renders the file directly. Both need a finished analysis in _currentUnified and prepare data the
 * same way. Comparison bars become snapshot summaries, the cheapest one is flagged best, and
 * model-view images are captured under a 90-second limit. ReportDataBuilderAi then builds the
 * payload. The inline path also reports progress through IsExportingReport and ReportProgressText,
 * can attach structural notes, and maps the panel's paper, classification and section choices into
 * ReportExportOptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using BrasaVan.Reporting;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.WPF.Views;
using PuppeteerSharp.Media;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// DashboardViewModel main ViewModel for the BrasaVan™ dashboard.
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        // ═══════════════════════════════════════════════════════════════════
        // PDF Report Exporter
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>
        /// Builds a fresh <see cref="ReportData"/> payload on demand and opens
        /// the report export dialog with it, so users always get the latest
        /// analysis.
        /// </summary>
        private async void ShowReportExportDialogAndExportAsync()
        {
            DalmeZa.DortaRex.Instance.Info("User clicked EXPORT COMPARISON REPORT");
            // Without a unified analysis result there is nothing to report, so the user is told
            // and the method returns before any work starts.
            if (_currentUnified == null)
            {
                Autodesk.Revit.UI.TaskDialog.Show("No Analysis",
                    "Run an analysis first before exporting a report.");
                return;
            }

            try
            {
                // Bars are sorted by their raw Timestamp strings before parsing; a timestamp that
                // fails to parse becomes the current time. IsBaseline checks the bar's index in
                // the unsorted source list, so only a non-current bar at position 0 of
                // ComparisonBarChartData qualifies. A null source list gives null snapshots, which
                // are passed on as they are.
                var snapshots = ComparisonBarChartData
                    ?.OrderBy(b => b.Timestamp)
                    .Select(b => new BrasaVan.Reporting.SnapshotSummary
                    {
                        Name = b.Name,
                        Timestamp = DateTime.TryParse(b.Timestamp, out var ts) ? ts : DateTime.Now,
                        IsBaseline = !b.IsCurrent && ComparisonBarChartData.IndexOf(b) == 0,
                        IsBest = false,
                        TotalCost = b.TotalCost,
                        TotalCarbon = b.TotalCarbon,
                        TotalEnergy = b.TotalEnergy,
                        AvgCapacityRatio = b.CapacityRatio,
                        SustainabilityLetter = RatingLetterFor(b),
                    })
                    .ToList();

                // A null list makes the lifted comparison false, so no lookup runs. OrderBy is
                // stable, so a cost tie goes to the earlier snapshot: costs 120, 95, 95 flag the
                // first 95.
                if (snapshots?.Count > 0)
                {
                    var best = snapshots.OrderBy(s => s.TotalCost).First();
                    best.IsBest = true;
                }

                // Capture model-view images up front, with a 90s ceiling.
                IReadOnlyList<BrasaVan.Reporting.ModelViewImage> modelViews = Array.Empty<BrasaVan.Reporting.ModelViewImage>();
                // The capture delegate is optional; when it is absent, modelViews stays an empty
                // array.
                if (_captureViewImagesAsync != null)
                {
                    try
                    {
                        // The token source cancels itself after 90 seconds. The resulting
                        // OperationCanceledException, or any other capture error, is caught so
                        // that the report still builds with the empty image list.
                        using var captureCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(90));
                        modelViews = await _captureViewImagesAsync(captureCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        DalmeZa.DortaRex.Instance.Warn("[Report] model-view capture timed out after 90s - report will use placeholder graphics");
                    }
                    catch (Exception capEx)
                    {
                        DalmeZa.DortaRex.Instance.Error("[Report] model-view capture failed - report will use placeholder graphics", capEx);
                    }
                }

                // The logged count is 0 whenever capture was skipped, timed out or failed.
                DalmeZa.DortaRex.Instance.Info($"[Report] embedding {modelViews.Count} model-view screenshot(s)");

                // The API key is null when no sustainability engine client is set.
                var data = await ReportDataBuilderAi.BuildWithAiRecommendationsAsync(
                    _currentUnified,
                    ProjectName,
                    GrossFloorArea,
                    snapshots,
                    null,
                    modelViews,
                    _sustainabilityEngineClient?.ApiKey,
                    _currentElements,
                    GfaExclusions);

                // Modal dialog owned by the first visible window.
                var window = Application.Current?.Windows
                                  .OfType<Window>()
                                  .FirstOrDefault(w => w.IsVisible);

                // The dialog only gets an owner when some application window is visible; otherwise
                // it opens unowned.
                var dialog = new ReportExportDialog
                {
                    Data = data
                };
                if (window != null) dialog.Owner = window;
                dialog.SetProjectName(ProjectName);
                // ShowDialog returns only after the dialog closes, so the step below is logged at
                // that point.
                dialog.ShowDialog();
                _logger.LogStep("Report export dialog opened.");
            }
            catch (Exception ex)
            {
                // The method is async void and nothing awaits it, so any exception from building
                // data or opening the dialog has to be caught and shown here.
                Autodesk.Revit.UI.TaskDialog.Show("Export Error",
                    $"Could not open report dialog:\n{ex.Message}");
            }
        }

        /// <summary>
        /// Inline PDF export: asks for a target path, builds the report data,
        /// applies the selected preset, paper, classification and sections,
        /// and renders the PDF.
        /// </summary>
        private async Task ExportPdfReportAsync()
        {
            DalmeZa.DortaRex.Instance.Info("User clicked EXPORT REPORT (inline PDF)");
            if (_currentUnified == null)
            {
                Autodesk.Revit.UI.TaskDialog.Show("No Analysis",
                    "Run an analysis first before exporting a report.");
                return;
            }

            // The suggested name joins ProjectName with a yyyyMMdd_HHmmss timestamp, so repeated
            // exports get distinct default names.
            var saveDialog = new SaveFileDialog
            {
                Filter = "PDF report (*.pdf)|*.pdf",
                FileName = $"BrasaVan_Report_{ProjectName}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
                Title = "Save PDF Report",
            };
            // ShowOnTop returns a nullable bool; null or false means the user cancelled, and the
            // method leaves before IsExportingReport is touched.
            if (!BrasaVan.WPF.Services.FileDialogHost.ShowOnTop(saveDialog, null).GetValueOrDefault())
                return;

            // The outer finally resets IsExportingReport whether the export succeeds, fails, or
            // the inner catch itself throws.
            try
            {
                try
                {
                    // These flags are set before the first await so the progress text can update
                    // between the awaited steps.
                    IsExportingReport = true;
                    ReportProgressText = "Building report data…";

                    var snapshots = ComparisonBarChartData
                        ?.OrderBy(b => b.Timestamp)
                        .Select(b => new BrasaVan.Reporting.SnapshotSummary
                        {
                            Name = b.Name,
                            Timestamp = DateTime.TryParse(b.Timestamp, out var ts) ? ts : DateTime.Now,
                            IsBaseline = !b.IsCurrent && ComparisonBarChartData.IndexOf(b) == 0,
                            IsBest = false,
                            TotalCost = b.TotalCost,
                            TotalCarbon = b.TotalCarbon,
                            TotalEnergy = b.TotalEnergy,
                            AvgCapacityRatio = b.CapacityRatio,
                            SustainabilityLetter = RatingLetterFor(b),
                        })
                        .ToList();

                    // The same rule as the dialog path applies: the lowest TotalCost wins, and
                    // ties go to the earliest timestamp.
                    if (snapshots?.Count > 0)
                        snapshots.OrderBy(s => s.TotalCost).First().IsBest = true;

                    // Capture follows the same 90-second, fall-back-to-empty pattern used by the
                    // dialog path.
                    ReportProgressText = "Capturing model views…";
                    IReadOnlyList<BrasaVan.Reporting.ModelViewImage> modelViews = Array.Empty<BrasaVan.Reporting.ModelViewImage>();
                    if (_captureViewImagesAsync != null)
                    {
                        try
                        {
                            using var captureCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(90));
                            modelViews = await _captureViewImagesAsync(captureCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            DalmeZa.DortaRex.Instance.Warn("[Report] model-view capture timed out after 90s - report will use placeholder graphics");
                        }
                        catch (Exception capEx)
                        {
                            DalmeZa.DortaRex.Instance.Error("[Report] model-view capture failed - report will use placeholder graphics", capEx);
                        }
                    }

                    DalmeZa.DortaRex.Instance.Info($"[Report] embedding {modelViews.Count} model-view screenshot(s)");

                    ReportProgressText = "Generating AI recommendations…";
                    var data = await ReportDataBuilderAi.BuildWithAiRecommendationsAsync(
                        _currentUnified,
                        ProjectName,
                        GrossFloorArea,
                        snapshots,
                        null,
                        modelViews,
                        _sustainabilityEngineClient?.ApiKey,
                        _currentElements,
                        GfaExclusions);

                    // PreparedBy is only overridden by a non-blank display name; otherwise the
                    // builder's value stays.
                    if (!string.IsNullOrWhiteSpace(UserDisplayName))
                        data.Report.PreparedBy = UserDisplayName;

                    // Structural notes are only attached when the "structural-appendix" section is
                    // both present and ticked.
                    if (ReportSections.Any(s => s.Included && s.Id == "structural-appendix"))
                    {
                        try
                        {
                            // An unsaved document has an empty PathName, so every unsaved document
                            // is looked up under the shared key "Unsaved".
                            var documentPath = _uidoc?.Document?.PathName;
                            if (string.IsNullOrEmpty(documentPath))
                                documentPath = "Unsaved";
                            // The cache lookup may yield null, and then null traces are passed on
                            // to the mapper.
                            var traces = AnalysisSessionCache.ForDocument(documentPath)?.CapacityTraces;
                            data.StructuralNotes = StructuralNotesSection.From(StructuralCalcNoteMapper.FromTraces(traces));
                        }
                        catch (Exception notesEx)
                        {
                            // A failure here only drops the notes; the rest of the report still
                            // exports.
                            DalmeZa.DortaRex.Instance.Warn("[Report] structural calculation notes unavailable: " + notesEx.Message);
                        }
                    }

                    // The panel's own four presets, read as ApplyReportPreset reads them.
                    var preset = ReportPanelPreset();
                    // Index 1 maps to Letter and 2 to A3; 0 and any other value fall through to
                    // A4.
                    var paper = _reportPaperIndex switch
                    {
                        1 => PaperFormat.Letter,
                        2 => PaperFormat.A3,
                        _ => PaperFormat.A4,
                    };
                    // An index at or past the end of _classificationLabels falls back to the
                    // "Confidential" banner.
                    var classification = _reportClassificationIndex < _classificationLabels.Length
                        ? _classificationLabels[_reportClassificationIndex]
                        : "Confidential";

                    // Section ids keep their ReportSections order. A blank logo path or the "No
                    // logo selected" placeholder text becomes null, and a blank project number
                    // becomes null, otherwise it is trimmed.
                    var options = new ReportExportOptions
                    {
                        Preset = preset,
                        SectionsIncluded = ReportSections.Where(s => s.Included).Select(s => s.Id).ToArray(),
                        OutputPath = saveDialog.FileName,
                        ClientLogoPath = !string.IsNullOrWhiteSpace(ReportLogoPath) && ReportLogoPath != "No logo selected"
                            ? ReportLogoPath
                            : null,
                        Paper = paper,
                        OpenWhenDone = ReportOpenWhenDone,
                        ProjectNumber = string.IsNullOrWhiteSpace(ReportProjectNumber) ? null : ReportProjectNumber.Trim(),
                        ClassificationBanner = classification,
                    };

                    ReportProgressText = "Rendering PDF…";
                    // The renderer writes to options.OutputPath, the path picked in the save
                    // dialog.
                    await ReportExporter.ExportAsync(data, options);

                    ReportProgressText = "Export complete.";
                    // The file size is read after rendering and logged in KB with N0 formatting,
                    // so 2,560,000 bytes logs as 2,500 KB.
                    var fileInfo = new FileInfo(saveDialog.FileName);
                    DalmeZa.DortaRex.Instance.Info(
                        $"[Report] saved to {saveDialog.FileName} ({fileInfo.Length / 1024d:N0} KB, id={data.Report.ReportId})");
                }
                catch (Exception ex)
                {
                    // Clearing the progress text means no stale step is left showing once the
                    // error dialog appears.
                    ReportProgressText = "";
                    DalmeZa.DortaRex.Instance.Error("[Report] export failed", ex);
                    Autodesk.Revit.UI.TaskDialog.Show("Export Error", ex.Message);
                }
            }
            finally
            {
                // The busy flag always drops back here, whatever happened above.
                IsExportingReport = false;
            }
        }
    }
}
