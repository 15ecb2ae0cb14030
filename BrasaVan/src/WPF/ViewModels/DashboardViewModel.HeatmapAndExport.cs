/*
 * Works out the dashboard's cost breakdown, applies and clears model heatmaps, and writes reports,
 * logs, Excel breakdowns and material database files. UpdatePieChart turns the included cost
 * figures into pie slices, percentages and bar widths. The heatmap methods never touch the model
 * directly: they load data into a handler, raise its Revit external event and then wait for it,
 * either through the handler's WaitAsync or by polling the event's IsPending flag. Only after that
 * wait do they read the handler's Error, Legend and counts. _currentElements, _currentResult,
 * CalculationLog and _isHeatmapApplied are shared with the other parts of this partial class and
 * are read here as their current state.
 */
using DalmeZa;
using Autodesk.Revit.ApplicationServices;
using BrasaVan.Revit.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using BrasaVan.Core.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Export;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace BrasaVan.WPF.ViewModels;

/// <summary>
/// ViewModel for the WPF Dashboard
/// ENHANCED WITH HEATMAP VISUALIZATION SUPPORT
/// </summary>
public partial class DashboardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Update pie chart to show cost breakdown by materials
    /// </summary>
    private void UpdatePieChart(SSDResult result)
    {
        // Clear previous data
        CostBreakdownPieChart.Clear();
        
        // Calculate costs for each category
        // Check checkboxes for each category
        // A cost counts only when it is included in the score and enabled
        double materialCost = (_includeMaterialInScore && IncludeMaterialCost) ? MaterialCost : 0;
        double carbonCost = (_includeCarbonInScore && IncludeCarbonCost) ? CarbonCost : 0;
        double operationalEnergyCost = (_includeEnergyInScore && IncludeOperationalEnergy) ? OperationalCost : 0;
        double structuralPenalty = (_includeStructuralInScore && StructuralEfficiencyEnabled) ? StructuralEfficiencyPenalty : 0;
        
        // Total of the included costs
        double total = materialCost + carbonCost + operationalEnergyCost + structuralPenalty;

        // A total of zero or less means every cost is excluded or zero. This branch avoids
        // dividing by zero and shows a neutral full-width bar. It reports 100% material even
        // though the material cost is zero, and it leaves the pie chart empty because it was
        // cleared above.
        if (total <= 0)
        {
            MaterialPercentage = 100;
            CarbonPercentage = 0;
            EnergyPercentage = 0;
            StructuralCostPercentage = 0;
            // The value 250 must match totalBarWidth in the else branch, so the empty bar fills
            // the same track width as a populated one.
            BarMaterialPercentage = 250;
            BarCarbonPercentage = 0;
            BarEnergyPercentage = 0;
            BarStructuralPercentage = 0;
            CostBreakdownBarBrush = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E2E8F0"));
        }
        else
        {
            // Pie chart percentages
            MaterialPercentage = (materialCost / total) * 100;
            // As an example, material 600, carbon 300, energy 100 and penalty 0 give a total of
            // 1000. The percentages are 60, 30, 10 and 0, and the bar widths on the 250-pixel
            // track are 150, 75, 25 and 0.
            CarbonPercentage = (carbonCost / total) * 100;
            EnergyPercentage = (operationalEnergyCost / total) * 100;
            StructuralCostPercentage = (structuralPenalty / total) * 100;

            // Bar widths (scale to the actual pixel width of the track)
            double totalBarWidth = 250;
            BarMaterialPercentage = (materialCost / total) * totalBarWidth;
            BarCarbonPercentage = (carbonCost / total) * totalBarWidth;
            BarEnergyPercentage = (operationalEnergyCost / total) * totalBarWidth;
            BarStructuralPercentage = (structuralPenalty / total) * totalBarWidth;

            // The gradient brush is built from the same four costs and total, so its stops line up
            // with the bar widths computed above.
            CostBreakdownBarBrush = BuildCostBreakdownBarBrush(materialCost, carbonCost, operationalEnergyCost, structuralPenalty, total);
            
            // Add to pie chart (only significant values)
            if (materialCost > 0)
                CostBreakdownPieChart.Add(new PieChartItem 
                { 
                    Label = "Material", Value = materialCost, Percentage = MaterialPercentage, ColorHex = "#3B82F6",
                    FormattedValue = FormatCurrency(materialCost, "N0")
                });
            
            // Slices are added only for positive costs, in the fixed order Material, Carbon,
            // Energy, Str. Penalty. An excluded or zero category therefore has no slice at all,
            // rather than a zero-width one.
            if (carbonCost > 0)
                CostBreakdownPieChart.Add(new PieChartItem 
                { 
                    Label = "Carbon", Value = carbonCost, Percentage = CarbonPercentage, ColorHex = "#D97706",
                    FormattedValue = FormatCurrency(carbonCost, "N0")
                });
            
            if (operationalEnergyCost > 0)
                CostBreakdownPieChart.Add(new PieChartItem 
                { 
                    Label = "Energy", Value = operationalEnergyCost, Percentage = EnergyPercentage, ColorHex = "#059669",
                    FormattedValue = FormatCurrency(operationalEnergyCost, "N0")
                });

            if (structuralPenalty > 0)
                CostBreakdownPieChart.Add(new PieChartItem
                {
                    Label = "Str. Penalty", Value = structuralPenalty, Percentage = StructuralCostPercentage, ColorHex = "#7C3AED",
                    FormattedValue = FormatCurrency(structuralPenalty, "N0")
                });
        }
    }

    /// <summary>
    /// Maps each of the three grades to a display string. The CR thresholds shown here are text
    /// only and do no grading. Any other enum value yields "Unknown".
    /// </summary>
    private string GetGradeDescription(CapacityUtilizationGrade grade)
    {
        return grade switch
        {
            CapacityUtilizationGrade.Underutilised => "Underutilised (CR < 0.65) - Spare capacity, the element can be made lighter",
            CapacityUtilizationGrade.Optimal => "Optimal (CR 0.65 to 0.80) - Ideal efficiency and safety balance",
            CapacityUtilizationGrade.Overstressed => "Overstressed (CR > 0.80) - Past the optimal range, verify before relying on it",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// The colour is chosen by the grade's position in ZoneGrades. A grade missing from that array
    /// makes IndexOf return -1, and Math.Max clamps that to band 0, so such a grade takes the first
    /// band's colour.
    /// </summary>
    private static string GetGradeColor(CapacityUtilizationGrade grade)
        => BrasaVan.StructuralAnalysis.Core.Models.CapacityColorScale.HexOfBand(
               Math.Max(Array.IndexOf(ZoneGrades, grade), 0));

    /// <summary>
    /// Apply heatmap visualization to model elements
    /// </summary>
    private async void ApplySelectedHeatmap()
    {
        // The combo box index is cast straight to the enum, so the order of the heatmap list in
        // the UI must match the HeatmapType declaration order.
        HeatmapType selectedType = (HeatmapType)SelectedHeatmapIndex;
        string typeName = selectedType switch
        {
            HeatmapType.TotalCost => "total cost",
            HeatmapType.Carbon => "carbon",
            HeatmapType.MaterialCost => "material cost",
            HeatmapType.CarbonCost => "carbon cost",
            HeatmapType.EnergyCost => "energy cost",
            HeatmapType.EnergyConsumption => "energy consumption",
            HeatmapType.CapacityUtilization => "structural efficiency (capacity ratio)",
            _ => "heatmap"
        };

        // The click is logged before the guard below, so it is recorded even when nothing gets
        // applied.
        DortaRex.Instance.Info($"User clicked APPLY HEATMAP - {typeName} (index {SelectedHeatmapIndex})");

        // The method returns silently, with no dialog, when there is no scan or heatmaps are
        // disabled.
        if (_currentElements == null || !IsHeatmapEnabled)
            return;

        try
        {
            ProgressMessage = $"Applying {typeName} heatmap...";

            // The capacity heatmap takes a separate path. It colours from cached structural
            // results through its own handler and does not use _currentElements or the selection
            // sync below.
            if (selectedType == HeatmapType.CapacityUtilization)
            {
                // The cache is looked up by the document's path name, with "Unsaved" used when
                // PathName is null. Structural results are therefore found only for the document
                // they were computed on.
                var cache = BrasaVan.StructuralAnalysis.Core.Session.AnalysisSessionCache.ForDocument(_uidoc.Document.PathName ?? "Unsaved");
                if (cache.CapacityResults == null || cache.CapacityResults.Count == 0)
                {
                    TaskDialog.Show("Error", "No structural capacity results available. Run structural analysis first.");
                    return;
                }
                if (_strVisualizeHandler == null || _strVisualizeEvent == null)
                {
                    TaskDialog.Show("Error", "Structural visualization handlers are not initialized.");
                    return;
                }
                // The filter and the document/view must be set before Raise, because the handler
                // reads them only when Revit later runs the event.
                _strVisualizeHandler.GradeFilter = ActiveGradeFilter;
                _strVisualizeHandler.SetData(_uidoc.Document, _uidoc.ActiveView);
                _strVisualizeEvent.Raise();
                // This path waits through the handler's own WaitAsync. The cost path below polls
                // the event instead.
                await _strVisualizeHandler.WaitAsync();
                if (_strVisualizeHandler.Error != null)
                {
                    TaskDialog.Show("Error", $"Failed to apply capacity heatmap: {_strVisualizeHandler.Error.Message}");
                    _logger.LogError("STR visualize failed", _strVisualizeHandler.Error);
                    return;
                }
                // The capacity colours are the fixed capacity-ratio bands, not the last cost heatmap's legend.
                UpdateHeatmapLegend(HeatmapService.GetCapacityUtilizationLegend());
                // The reported count is structural members plus plates coloured by the handler.
                int coloured = _strVisualizeHandler.MemberCount + _strVisualizeHandler.PlateCount;
                ProgressMessage = $"{typeName} heatmap applied to {coloured} elements";
                _logger.LogStep($"Applied {typeName} heatmap to {_strVisualizeHandler.MemberCount} members, {_strVisualizeHandler.PlateCount} plates");
                // The early return skips the cost heatmap path and its legend update.
                _isHeatmapApplied = true;
                return;
            }

            var elementsToColor = _currentElements;
            // With sync on, only scanned elements that are also selected in Revit are coloured.
            // Selected elements that were never scanned are ignored. An empty Revit selection
            // falls back to colouring every scanned element.
            if (SyncWithRevitSelection)
            {
                var selectedIds = new HashSet<long>(
                    _uidoc.Selection.GetElementIds().Select(id => ElementIdCompat.IdValue(id)));

                if (selectedIds.Count > 0)
                {
                    elementsToColor = _currentElements
                        .Where(e => selectedIds.Contains(e.ElementId))
                        .ToList();

                    ProgressMessage = $"Applying {typeName} heatmap to {elementsToColor.Count} selected elements...";
                }
            }

            // The handler gets the heatmap type and the carbon-cost switch. It reads these when
            // the external event runs, not at this call.
            _heatmapHandler.SetDataForApply(_uidoc.Document, _uidoc.ActiveView, elementsToColor,
                                            selectedType,
                                            IncludeCarbonCost);
            // Raise only queues the work, and Revit runs it later on its API thread. The await
            // below is what lets the Error, Legend and ColoredCount reads see the handler's
            // results.
            _heatmapEvent.Raise();

            // Wait for completion
            await WaitForHeatmapCompletion();

            if (_heatmapHandler.Error != null)
            {
                TaskDialog.Show("Error", $"Failed to apply heatmap: {_heatmapHandler.Error.Message}");
                return;
            }

            // Called with no argument, so the legend comes from the handler's Legend filled by
            // this apply.
            UpdateHeatmapLegend();

            ProgressMessage = $"{typeName} heatmap applied to {_heatmapHandler.ColoredCount} elements";
            _logger.LogStep($"Applied {typeName} heatmap to {_heatmapHandler.ColoredCount} elements");

            // Records that a heatmap is on the model, which other parts of the view model read.
            _isHeatmapApplied = true;
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", $"Failed to apply heatmap: {ex.Message}");
            _logger.LogError("Heatmap application failed", ex);
        }
    }
    
    /// <summary>
    /// Apply heatmap directly to selected elements in Revit
    /// No calculation needed - immediate feedback
    /// </summary>
    private void ApplySyncSelection()
    {
        // Unlike ApplySelectedHeatmap, this method does not await the event. The message and log
        // report how many elements were sent, not how many were coloured. It also leaves the
        // legend and _isHeatmapApplied untouched.
        DortaRex.Instance.Info("User clicked SYNC WITH REVIT SELECTION");

        if (_currentElements == null || !IsHeatmapEnabled)
            return;

        try
        {
            var selectedIds = _uidoc.Selection.GetElementIds();
            // Here an empty selection stops with a dialog instead of falling back to all scanned
            // elements.
            if (selectedIds.Count == 0)
            {
                TaskDialog.Show("Sync with Selection",
                    "No elements selected in Revit. Select elements first, then click Sync.");
                return;
            }

            // Revit ids are turned into long values with ElementIdCompat.IdValue, so they can be
            // matched against the scanned elements' ElementId.
            var selectedIdSet = new HashSet<long>(
                selectedIds.Select(id => ElementIdCompat.IdValue(id)));

            var syncedElements = _currentElements
                .Where(e => selectedIdSet.Contains(e.ElementId))
                .ToList();

            // The selection may contain only elements the scan did not cover, for example ones
            // added after the last scan.
            if (syncedElements.Count == 0)
            {
                TaskDialog.Show("Sync with Selection",
                    "None of the selected Revit elements matched scanned elements.");
                return;
            }

            // The heatmap type comes from the same combo index as ApplySelectedHeatmap.
            _heatmapHandler.SetDataForApply(_uidoc.Document, _uidoc.ActiveView, syncedElements,
                                            (HeatmapType)SelectedHeatmapIndex,
                                            IncludeCarbonCost);
            _heatmapEvent.Raise();

            ProgressMessage = $"Heatmap synced to {syncedElements.Count} selected elements";
            _logger.LogStep($"Sync with Revit Selection: {syncedElements.Count}/{_currentElements.Count} elements");
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", $"Sync failed: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Clear heatmap visualization
    /// </summary>
    private async void ClearHeatmap()
    {
        DortaRex.Instance.Info("User clicked CLEAR HEATMAP");

        if (_currentElements == null)
            return;

        try
        {
            // Clearing always covers every scanned element, whatever the current selection or sync
            // setting.
            _heatmapHandler.SetDataForClear(_uidoc.Document, _uidoc.ActiveView, _currentElements);
            _heatmapEvent.Raise();

            await WaitForHeatmapCompletion();

            // The legend is cleared only after the wait, so it empties once the model overrides
            // have been handled.
            HeatmapLegend.Clear();

            ProgressMessage = "Heatmap cleared";
            _logger.LogStep("Cleared heatmap visualization");

            // The flag is reset and the timer stopped, so the auto-reapply path does not paint the
            // heatmap back after a manual clear.
            _isHeatmapApplied = false;

            // Stop auto-reapply timer since heatmap is manually cleared
            _heatmapAutoReapplyTimer?.Stop();
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", $"Failed to clear heatmap: {ex.Message}");
        }
    }

    /// <summary>
    /// Wait for heatmap event to complete
    /// </summary>
    private async Task WaitForHeatmapCompletion()
    {
        // Polls on a thread-pool thread so the UI thread is not blocked. It checks IsPending every
        // 100 ms, at most 50 times, which is about 5 seconds. When that time runs out it returns
        // the same way as on completion, and callers cannot tell the two apart.
        await Task.Run(() =>
        {
            int maxWait = 50; // 5 seconds max
            int waited = 0;

            while (_heatmapEvent.IsPending && waited < maxWait)
            {
                System.Threading.Thread.Sleep(100);
                waited++;
            }
        });
    }

    /// <summary>
    /// Update heatmap legend from the given items, or else from the heatmap handler's data
    /// </summary>
    private void UpdateHeatmapLegend(List<HeatmapLegendItem>? legend = null)
    {
        // An explicit list wins. With null, the handler's Legend is used. If both are null, the
        // collection stays empty.
        HeatmapLegend.Clear();

        legend ??= _heatmapHandler.Legend;
        if (legend != null)
        {
            foreach (var item in legend)
            {
                HeatmapLegend.Add(item);
            }
        }
    }

    /// <summary>
    /// Cancel ongoing operation
    /// </summary>
    public void Cancel()
    {
        DortaRex.Instance.Info("User clicked CANCEL - aborting running calculation");
        // Both the main calculation source and the structural analysis source are cancelled. A
        // null source, meaning nothing of that kind has started, is skipped by the
        // null-conditional call.
        _cancellationTokenSource?.Cancel();
        _strCts?.Cancel();
    }
    
    /// <summary>
    /// Export report and log to file (async)
    /// </summary>
    private async Task ExportAsync()
    {
        DortaRex.Instance.Info("User clicked EXPORT report");

        // Without a legacy result there is nothing to fall back on, so the export returns
        // silently.
        if (_currentResult == null)
            return;

        try
        {
            ProgressMessage = "Exporting report...";

            // Export main report
            var saveDialog = new SaveFileDialog
            {
                Filter = "Markdown files (*.md)|*.md",
                FileName = $"BrasaVan_Report_{DateTime.Now:yyyyMMdd_HHmmss}.md",
                Title = "Save Report"
            };

            // Files are written only when the dialog returns true. Cancelling leaves
            // ProgressMessage at "Exporting report...".
            if (saveDialog.ShowOnTop() == true)
            {
                string reportPath = saveDialog.FileName;

                // Build SSDResult for the markdown report — prefer unified
                // analysis data over the legacy result.
                SSDResult ssdForReport = ExtractSSDResultFromUnified(_currentUnified) ?? _currentResult;

                // The report is written on a thread-pool thread, and the await returns to this
                // context before the log and dialog steps.
                await Task.Run(() => _reporter.SaveReport(ssdForReport, ProjectName, reportPath));

                // Export calculation log separately
                string logPath = Path.Combine(
                    Path.GetDirectoryName(reportPath),
                    Path.GetFileNameWithoutExtension(reportPath) + "_Log.txt");

                // As an example, "C:\out\R.md" gives the log path "C:\out\R_Log.txt". The log file
                // is written only when CalculationLog has text, but the success dialog lists the
                // log name either way.
                if (!string.IsNullOrEmpty(CalculationLog))
                {
                    _logger.SaveToFile(logPath);
                    _logger.LogStep($"Log exported: {logPath}");
                }

                ProgressMessage = $"Report and log exported successfully";
                TaskDialog.Show("Success",
                    $"Files exported:\n\n" +
                    $"Report: {Path.GetFileName(reportPath)}\n" +
                    $"Log: {Path.GetFileName(logPath)}\n\n" +
                    $"Location: {Path.GetDirectoryName(reportPath)}");
            }
        }
        catch (Exception ex)
        {
            ProgressMessage = $"Export error: {ex.Message}";
            TaskDialog.Show("Error", $"Export failed: {ex.Message}");
            _logger.LogError("Export failed", ex);
        }

        await Task.FromResult(0); // Keep async signature
    }
    
    /// <summary>
    /// Export the per-CATEGORY data breakdown to Excel — the same rows the
    /// on-screen data breakdown shows (Category, Elements, Carbon, Volume,
    /// Material / Total / Operational cost). Plus two drill-down sheets:
    /// one row per family-type and one row per individual element.
    /// Picks the save location interactively.
    /// </summary>
    private void ExportBreakdownCsv()
    {
        DortaRex.Instance.Info("User clicked EXPORT (Data Breakdown)");
        try
        {
            // A null path means the user cancelled the dialog. No workbook is built and no message
            // is changed.
            string path = ExcelExportDialogs.AskForExcelPath(
                "Export Data Breakdown", "DataBreakdown", ExportProjectName());
            if (path == null) return;

            string symbol = CurrencyProvider.Instance.Symbol;

            using (var package = new OfficeOpenXml.ExcelPackage())
            {
                var workRows = new List<BreakdownExportRow>();
                // Rows come from the filtered view, so the export matches what is on screen. Only
                // the three cost figures are converted from the base currency into the current
                // one. Carbon and volume are written as they are.
                foreach (var r in FilteredCategoryBreakdown)
                    workRows.Add(new BreakdownExportRow
                    {
                        Category = r.Category,
                        Elements = r.ElementCount,
                        CarbonKg = r.TotalCarbon,
                        VolumeM3 = r.Volume,
                        MaterialCost = CurrencyProvider.Instance.ConvertFromBase(r.MaterialCost),
                        TotalCost = CurrencyProvider.Instance.ConvertFromBase(r.TotalCost),
                        OperationalCost = CurrencyProvider.Instance.ConvertFromBase(r.OperationalCost)
                    });
                // The category sheet is added first, followed by the Types and Elements sheets.
                BreakdownWorkbookBuilder.AddSheet(package, workRows, ExportProjectName(), DateTime.Now, symbol);

                // ── Extra sheets: the type / element drill-down ──
                AddBreakdownTypeSheets(package);

                // FileMode.Create overwrites any existing file at the chosen path. The package is
                // saved only after all three sheets are built.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    package.SaveAs(stream);
                }
            }

            // The count logged and shown is the number of category rows, not the number of type or
            // element rows.
            DortaRex.Instance.Info($"[ExportBreakdown] Saved {FilteredCategoryBreakdown.Count} rows → {path}");
            ProgressMessage = "Exported: " + Path.GetFileName(path);
            ExcelExportDialogs.ShowSaved("Data Breakdown Exported", path,
                $"{FilteredCategoryBreakdown.Count} categories.");
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Error("[ExportBreakdown] Failed", ex);
            ProgressMessage = "Export failed: " + ex.Message;
            ExcelExportDialogs.ShowFailed("Export Failed",
                "Failed to export the data breakdown.", ex);
        }
    }

    /// <summary>
    /// Adds the two drill-down sheets to an open breakdown workbook:
    /// "Types" (one row per family-type, grouped by category) and
    /// "Elements" (one row per scanned element). Same column set the ribbon
    /// breakdown has; both are AutoFiltered and number-formatted.
    /// </summary>
    private void AddBreakdownTypeSheets(OfficeOpenXml.ExcelPackage package)
    {
        // The same two colours, header fill and line colour are passed to both sheets, so they
        // share one look.
        const string navyHex = "#1A2436", slateHex = "#64748B", headFill = "#F8FAFC", line = "#E2E8F0";
        var navy = ColorTranslator.FromHtml(navyHex);
        var slate = ColorTranslator.FromHtml(slateHex);

        // ── Types sheet ─────────────────────────────────────────────
        var types = package.Workbook.Worksheets.Add("Types");
        string[] tHeaders = { "Category", "Family", "Type", "Material", "Matched record",
                              "Source", "Count", "Volume (m³)", "Carbon (kgCO₂e)" };
        // tDataCols is handed to FormatExportSheet along with the nine headers.
        const int tDataCols = 7;
        FormatExportSheet(types, "Types", tHeaders, tDataCols, navy, slate, ColorTranslator.FromHtml(headFill), ColorTranslator.FromHtml(line));

        // Data starts on row 5. Row 4 holds the headers, as the AutoFilter range starting at row 4
        // and the freeze at row 5 both assume.
        int tr = 5;
        foreach (var cat in FilteredCategoryBreakdown)
        {
            foreach (var row in cat.TypeRows)
            {
                // Text cells go through the export text guard, as the other Excel exports write
                // them (no CSV quoting), while counts and quantities are written as raw
                // numbers so Excel keeps them numeric for filtering and formats.
                types.Cells[tr, 1].Value = ExportTextGuard(cat.Category);
                types.Cells[tr, 2].Value = ExportTextGuard(row.Family);
                types.Cells[tr, 3].Value = ExportTextGuard(row.TypeName);
                types.Cells[tr, 4].Value = ExportTextGuard(row.Material);
                types.Cells[tr, 5].Value = ExportTextGuard(row.MatchedRecord);
                types.Cells[tr, 6].Value = ExportTextGuard(row.Source);
                types.Cells[tr, 7].Value = row.Count;
                types.Cells[tr, 8].Value = row.VolumeM3;
                types.Cells[tr, 9].Value = row.CarbonKg;
                tr++;
            }
        }
        // With no type rows, tr stays 5 and tr - 1 is 4. Math.Max lifts that to 5, so the format
        // ranges stay valid. The AutoFilter range then covers just the header row 4.
        types.Cells[5, 7, Math.Max(tr - 1, 5), 7].Style.Numberformat.Format = "#,##0";
        types.Cells[5, 8, Math.Max(tr - 1, 5), 8].Style.Numberformat.Format = "#,##0.00";
        // Carbon is shown with no decimals, while volume keeps two decimals.
        types.Cells[5, 9, Math.Max(tr - 1, 5), 9].Style.Numberformat.Format = "#,##0";
        types.Cells[4, 1, Math.Max(tr - 1, 4), tHeaders.Length].AutoFilter = true;
        types.View.FreezePanes(5, 1);
        // The nine widths line up with the nine headers, by position.
        int[] tWidths = { 20, 30, 26, 26, 38, 18, 9, 13, 16 };
        for (int c = 0; c < tWidths.Length; c++) types.Column(c + 1).Width = tWidths[c];

        // ── Elements sheet ─────────────────────────────────────────
        var elements = package.Workbook.Worksheets.Add("Elements");
        string[] eHeaders = { "Category", "Element", "Family", "Type", "Material",
                              "Matched record", "Source", "Volume (m³)", "Carbon (kgCO₂e)" };
        const int eDataCols = 8;
        FormatExportSheet(elements, "Elements", eHeaders, eDataCols, navy, slate, ColorTranslator.FromHtml(headFill), ColorTranslator.FromHtml(line));

        int er = 5;
        foreach (var cat in FilteredCategoryBreakdown)
        {
            foreach (var el in cat.Elements)
            {
                // Element rows run in category order, then in each category's Elements order, one
                // row per scanned element.
                elements.Cells[er, 1].Value = ExportTextGuard(cat.Category);
                elements.Cells[er, 2].Value = ExportTextGuard(el.Element);
                // Here the family, type, material and matched-record texts pass through
                // CategoryTypeRow.StripId before the guard. The Types sheet writes its row values
                // without that step.
                elements.Cells[er, 3].Value = ExportTextGuard(CategoryTypeRow.StripId(el.FamilyName));
                elements.Cells[er, 4].Value = ExportTextGuard(CategoryTypeRow.StripId(el.TypeName));
                elements.Cells[er, 5].Value = ExportTextGuard(CategoryTypeRow.StripId(el.Material));
                elements.Cells[er, 6].Value = ExportTextGuard(CategoryTypeRow.StripId(el.MatchedRecord));
                elements.Cells[er, 7].Value = ExportTextGuard(el.Source);
                elements.Cells[er, 8].Value = el.VolumeM3;
                elements.Cells[er, 9].Value = el.CarbonKg;
                er++;
            }
        }
        // The same empty-sheet clamping and the same number formats as the Types sheet are used,
        // shifted one column right for the extra Element column.
        elements.Cells[5, 8, Math.Max(er - 1, 5), 8].Style.Numberformat.Format = "#,##0.00";
        elements.Cells[5, 9, Math.Max(er - 1, 5), 9].Style.Numberformat.Format = "#,##0";
        elements.Cells[4, 1, Math.Max(er - 1, 4), eHeaders.Length].AutoFilter = true;
        elements.View.FreezePanes(5, 1);
        int[] eWidths = { 20, 36, 28, 26, 26, 38, 18, 13, 16 };
        for (int c = 0; c < eWidths.Length; c++) elements.Column(c + 1).Width = eWidths[c];
    }

    /// <summary>CSV-escape a value (quote when it contains comma/quote/newline).</summary>
    private static string CsvEscape(string value)
    {
        // Null and empty both come back as an empty string, which is never quoted.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        // The guard runs before the quoting check, so anything it adds is quoted along with the
        // text. For example, a,"b" becomes "a,""b""": the whole value is wrapped in quotes and
        // each inner quote is doubled.
        value = ExportTextGuard(value); // Excel-formula guard
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>
    /// Writes an Excel template built from the current material database to a path chosen in a save
    /// dialog that opens in My Documents.
    /// </summary>
    private void DownloadTemplate()
    {
        DortaRex.Instance.Info("User clicked DOWNLOAD MATERIAL DB TEMPLATE");
        
        try
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                FileName = $"MaterialDatabase_Template_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                Title = "Save Material Database Template",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (saveDialog.ShowOnTop() == true)
            {
                string outputPath = saveDialog.FileName;

                ProgressMessage = "Creating template...";

                // The export runs on the calling thread, so the dashboard is unresponsive while
                // the file is written.
                MaterialDatabaseExcelInterop.ExportTemplate(_materialDatabase, outputPath);

                TaskDialog.Show("Template Created",
                    $"✓ Template saved successfully!\n\n" +
                    $"📁 Location: {outputPath}\n\n" +
                    $"Next steps:\n" +
                    $"1. Open the file in Excel\n" +
                    $"2. Fill in your materials\n" +
                    $"3. Click 'Upload Database' to load it");

                _logger.LogStep($"Template created: {outputPath}");
                ProgressMessage = "Ready to scan";
            }
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Export Failed",
                $"Failed to create template file.\n\nError: {ex.Message}");
            _logger.LogError("Template export failed", ex);
            ProgressMessage = "Template export failed";
        }
    }
    
    /// <summary>
    /// Loads a chosen .xlsx file into the existing _materialDatabase object in place. The next
    /// calculation uses it, as the dialog says.
    /// </summary>
    private void UploadDatabase()
    {
        DortaRex.Instance.Info("User clicked UPLOAD MATERIAL DATABASE");
        
        try
        {
            var openDialog = new OpenFileDialog
            {
                Filter = "Excel files (*.xlsx)|*.xlsx",
                Title = "Select Material Database File"
            };

            if (openDialog.ShowOnTop() == true)
            {
                string inputPath = openDialog.FileName;

                ProgressMessage = "Loading material database...";

                MaterialDatabaseExcelInterop.ImportDatabase(_materialDatabase, inputPath);
                // The status line is refreshed right after import so it reflects the newly loaded
                // data.
                UpdateDatabaseStatus();

                TaskDialog.Show("Database Loaded",
                    $"Material database loaded successfully!\n\n" +
                    $"{_materialDatabase.GetDatabaseInfo()}\n\n" +
                    $"The new materials will be used in the next calculation.");

                _logger.LogStep($"Database imported: {inputPath}");
                ProgressMessage = "Database loaded. Ready to scan";
            }
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error",
                $"Failed to load database: {ex.Message}");
            _logger.LogError("Database import failed", ex);
            // On failure the status is still refreshed from whatever the database now reports. The
            // message claims the default database, but the status line shows the actual state.
            UpdateDatabaseStatus();
            ProgressMessage = "Using default database";
        }
    }

    private void UpdateDatabaseStatus()
    {
        // Shows the database info when a custom database is loaded. Otherwise it shows a fixed
        // notice that defaults are in use.
        DatabaseStatus = _materialDatabase.IsDatabaseLoaded()
            ? $"✓ {_materialDatabase.GetDatabaseInfo()}"
            : $"⚠ Using default materials (Upload database for custom materials)";
    }

    /// <summary>
    /// View calculation log in a popup window
    /// </summary>
    private void ViewCalculationLog()
    {
        DortaRex.Instance.Info("User clicked VIEW CALCULATION LOG");
        
        if (string.IsNullOrEmpty(CalculationLog))
        {
            TaskDialog.Show("Calculation Log", "No calculation log available. Run a calculation first.");
            return;
        }

        // Show log in a message box
        string displayLog = CalculationLog.Length > 32000
            ? CalculationLog.Substring(0, 32000) + "\n\n... (Log truncated, export to view full log)"
            : CalculationLog;

        // Text over 32,000 characters is cut to the first 32,000 with a note added, and the full
        // log remains available through export.
        var dialog = new TaskDialog("Calculation Log")
        {
            MainInstruction = "Detailed Calculation Steps",
            MainContent = displayLog
        };

        dialog.Show();
    }

    /// <summary>
    /// Export calculation log to text file (user chooses location)
    /// </summary>
    private void ExportLog()
    {
        DortaRex.Instance.Info("User clicked EXPORT CALCULATION LOG");
        
        if (string.IsNullOrEmpty(CalculationLog))
        {
            TaskDialog.Show("Export Log", "No calculation log available.");
            return;
        }

        try
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = "Text files (*.txt)|*.txt|Log files (*.log)|*.log",
                FileName = $"Calculation_Log_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };

            if (saveDialog.ShowOnTop() == true)
            {
                // The check above is on CalculationLog, but the file is written from the logger's
                // own contents.
                _logger.SaveToFile(saveDialog.FileName);
                TaskDialog.Show("Success", $"Log exported to:\n{saveDialog.FileName}");
            }
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", $"Export failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Initialize regions and other settings on app load
    /// </summary>
    private void InitializeRegions()
    {
        // Initialize with comprehensive country list with surfix codes
        AvailableRegions = new ObservableCollection<string>
        {
            "IS - Iceland",
            "FI - Finland",
            "SE - Sweden",
            "NO - Norway",
            "DK - Denmark",
            "DE - Germany",
            "AT - Austria",
            "CH - Switzerland",
            "NL - Netherlands",
            "BE - Belgium",
            "GB - United Kingdom",
            "FR - France",
            "ES - Spain",
            "IT - Italy",
            "US - United States",
            "CA - Canada"
        };

        // Initialize database source info
        UpdateDatabaseSourceInfo();
        
        // Load default climate data
        UpdateClimateBasedOnRegion();
    }
    
    /// <summary>
    /// Extract the region code (e.g., "IS" or "DK") from the SelectedRegion
    /// display value (e.g., "IS - Iceland").
    /// Returns a default of "IS" if the region string is empty or has no code.
    /// </summary>
    internal string ExtractRegionCode(string regionDisplay)
    {
        // Null or empty input gives the default code "IS".
        if (string.IsNullOrEmpty(regionDisplay))
            return "IS";

        // Region format is "XX - CountryName", so the code is everything
        // before the first '-'.
        int dash = regionDisplay.IndexOf('-');
        // The code is taken up to the first '-'. For example, "DK - Denmark" has its dash at index
        // 3 and gives "DK". Requiring dash > 0 means input that starts with '-' or has no dash
        // falls back to "IS".
        if (dash > 0)
        {
            // Trim removes the space before the dash, so "GB - United Kingdom" gives "GB", not "GB
            // ".
            return regionDisplay.Substring(0, dash).Trim();
        }

        return "IS"; // Default to Iceland
    }
}
