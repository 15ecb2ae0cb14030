/*
 * Holds the bindable state for the structural-analysis steps and the results-screen notices,
 * reacts to region changes, and runs the cost-data actions (export, import, optional sharing,
 * reset). Each setter raises PropertyChanged for its own property and for any computed property
 * that reads it, so bindings to the Has* flags and labels refresh together. RefreshStrStates reads
 * the per-document AnalysisSessionCache to mark each step "done" or "idle". Every cost action that
 * changes data goes through _costService and then reloads CostEntries through LoadCostEntries. A
 * successful import may start a background upload that is not awaited. The pre-review extraction
 * sets _skipNextStrExtraction so that the next structural extraction is skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using BrasaVan.Core.Services;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.Views;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for the Sustainability Analysis Dashboard
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The step-state getters use the null-forgiving operator over their fields. Code in this
        /// file only ever assigns "done" or "idle", and RefreshStrStates sets all five.
        /// </summary>
        public string StrExtractState { get => _strExtractState!; set { _strExtractState = value; OnPropertyChanged(nameof(StrExtractState)); } }
        public string StrGenerateState { get => _strGenerateState!; set { _strGenerateState = value; OnPropertyChanged(nameof(StrGenerateState)); } }
        public string StrAnalyseState { get => _strAnalyseState!; set { _strAnalyseState = value; OnPropertyChanged(nameof(StrAnalyseState)); } }
        /// <summary>Results-screen notice for models that were not structurally
        /// analyzed (only non-structural elements); null otherwise.</summary>
        public string? ArchitecturalNoticeText
        {
            get => _architecturalNoticeText;
            // HasArchitecturalNotice has no setter, so this setter raises its change notification
            // too; without it, bindings to the flag would keep the old value.
            set { _architecturalNoticeText = value; OnPropertyChanged(nameof(ArchitecturalNoticeText)); OnPropertyChanged(nameof(HasArchitecturalNotice)); }
        }
        /// <summary>
        /// An empty string counts as no notice, the same as null.
        /// </summary>
        public bool HasArchitecturalNotice => !string.IsNullOrEmpty(_architecturalNoticeText);

        /// <summary>Results-screen notice about the model's stairs; null otherwise.</summary>
        public string? StairsNoticeText
        {
            get => _stairsNoticeText;
            // Raises the change for HasStairsNotice as well, in the same way as the architectural
            // notice.
            set { _stairsNoticeText = value; OnPropertyChanged(nameof(StairsNoticeText)); OnPropertyChanged(nameof(HasStairsNotice)); }
        }
        public bool HasStairsNotice => !string.IsNullOrEmpty(_stairsNoticeText);

        /// <summary>Results-screen notice about the quality of the analysed
        /// model; null otherwise.</summary>
        public string? ModelQualityNoticeText
        {
            get => _modelQualityNoticeText;
            // Raises the change for HasModelQualityNotice as well, so a binding to the flag
            // updates with the text.
            set { _modelQualityNoticeText = value; OnPropertyChanged(nameof(ModelQualityNoticeText)); OnPropertyChanged(nameof(HasModelQualityNotice)); }
        }
        public bool HasModelQualityNotice => !string.IsNullOrEmpty(_modelQualityNoticeText);

        /// <summary>One-line summary of the non-structural categories that were
        /// auto-excluded during extraction (blank when none were excluded).</summary>
        public string? NonStructuralSummary
        {
            get => _nonStructuralSummary;
            // Raises the change for HasNonStructural, which is true only when the summary is
            // neither null nor empty.
            set { _nonStructuralSummary = value; OnPropertyChanged(nameof(NonStructuralSummary)); OnPropertyChanged(nameof(HasNonStructural)); }
        }
        public bool HasNonStructural => !string.IsNullOrEmpty(_nonStructuralSummary);

        /// <summary>Plain-language statement of the load basis the results
        /// were compared against.</summary>
        public string? LoadBasisText
        {
            get => _loadBasisText;
            // Only this property is notified, because no computed property here depends on it.
            set { _loadBasisText = value; OnPropertyChanged(nameof(LoadBasisText)); }
        }

        /// <summary>The name of the comparison basis, used in the chart axis title.</summary>
        public string? RatioBasisName
        {
            get => _ratioBasisName;
            // RatioAxisTitle is built from this value, so it is notified too.
            set { _ratioBasisName = value; OnPropertyChanged(nameof(RatioBasisName)); OnPropertyChanged(nameof(RatioAxisTitle)); }
        }

        /// <summary>
        /// C# concatenation treats null as empty. A basis of "Code" gives "Code (Demand /
        /// Capacity)", and a null basis gives " (Demand / Capacity)".
        /// </summary>
        public string RatioAxisTitle => RatioBasisName + " (Demand / Capacity)";

        /// <summary>Result-stability banner for the designer's Safety Check;
        /// null when the analysis was sound.</summary>
        public string? StabilityBannerText
        {
            get => _stabilityBannerText;
            // HasStabilityBanner reads the field, so it is notified along with the text.
            set { _stabilityBannerText = value; OnPropertyChanged(nameof(StabilityBannerText)); OnPropertyChanged(nameof(HasStabilityBanner)); }
        }

        public bool HasStabilityBanner => !string.IsNullOrEmpty(_stabilityBannerText);

        /// <summary>
        /// Maps an analysis status to banner text by exact, case-sensitive match. Any other status,
        /// such as "ok", gives null, which clears the banner and makes HasStabilityBanner false.
        /// </summary>
        private static string? StabilityText(string status) => status switch
        {
            "not_assessable" => "Safety Check not assessable for this model: most of its load reaches the ground through supports the analysis had to add, because walls or floors are not connected to the frame. Ratios are shown with a tag but are not reliable until the model's connections are fixed.",
            "unstable" => "The analysis found this model is not stable, so its Safety Check ratios are not reliable. Check that every element is supported and connected, then run it again.",
            "suspect" => "Parts of this model are close to unstable in the analysis. Ratios are shown, but check the flagged members before relying on them.",
            _ => null,
        };

        public string StrVisualizeState { get => _strVisualizeState!; set { _strVisualizeState = value; OnPropertyChanged(nameof(StrVisualizeState)); } }
        public string StrAmState { get => _strAmState!; set { _strAmState = value; OnPropertyChanged(nameof(StrAmState)); } }
        public bool StrIsRunning
        {
            get => _strIsRunning;
            set
            {
                // Setting the flag also notifies CanCancel and IsAnyAnalysisRunning, which depend
                // on it.
                _strIsRunning = value;
                OnPropertyChanged(nameof(StrIsRunning));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(IsAnyAnalysisRunning));
                // Asks WPF to re-query every command's CanExecute, so buttons enable or disable as
                // soon as a run starts or stops.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        public bool StrHasError { get => _strHasError; set { _strHasError = value; OnPropertyChanged(nameof(StrHasError)); } }
        public string? StrProgressMessage { get => _strProgressMessage; set { _strProgressMessage = value; OnPropertyChanged(nameof(StrProgressMessage)); } }
        public double StrProgressPercent { get => _strProgressPercent; set { _strProgressPercent = value; OnPropertyChanged(nameof(StrProgressPercent)); } }
        public string? StrResultSummary { get => _strResultSummary; set { _strResultSummary = value; OnPropertyChanged(nameof(StrResultSummary)); } }
        public bool StrUseCache
        {
            get => _strUseCache;
            // Also notifies StrUseCacheLabel, which is derived from the same field.
            set { _strUseCache = value; OnPropertyChanged(nameof(StrUseCache)); OnPropertyChanged(nameof(StrUseCacheLabel)); }
        }
        public string StrUseCacheLabel => _strUseCache ? "Cache On" : "Cache Off";

        /// <summary>
        /// Refreshes the step states from the document's analysis session cache.
        /// </summary>
        private void RefreshStrStates()
        {
            // The cache is keyed by the document's path. When there is no UI document or document,
            // or the path is null, the key "Unsaved" is used.
            var cache = AnalysisSessionCache.ForDocument(_uidoc?.Document?.PathName ?? "Unsaved");
            StrExtractState = cache.PhysicalModel != null ? "done" : "idle";
            StrGenerateState = cache.SkyCivModel != null ? "done" : "idle";
            // Analyse counts as done only when analysis results exist and there is at least one
            // capacity result. A null CapacityResults makes the lifted comparison false.
            StrAnalyseState = cache.AnalysisResults != null && (cache.CapacityResults?.Count > 0) ? "done" : "idle";
            // Visualize depends only on capacity results, so it can be "done" even when
            // AnalysisResults is null.
            StrVisualizeState = cache.CapacityResults?.Count > 0 ? "done" : "idle";
            StrAmState = "idle"; // AM anchor is a manual step, never marked done here.
        }

        /// <summary>
        /// Updates the database source info and datasets when region changes.
        /// </summary>
        private void UpdateDatabaseSourceInfo()
        {
            // Region-dependent lookups use the extracted code, not the display string in
            // SelectedRegion.
            var regionCode = ExtractRegionCode(SelectedRegion);

            // Describes the carbon data sources for the region's material database.
            DatabaseSourceInfo = BrasaVan.Sustainability.Factories.MaterialDatabaseFactory.DescribeSources(regionCode);

            // Refresh the Datasets expander (source chips + per-country
            // manufacturer groups) for the new database.
            var groups = BrasaVan.Sustainability.Services.CarbonSourceGroups.ForRegion(regionCode);
            // All three dataset properties come from one CarbonSourceGroups lookup, so the chips,
            // manufacturer groups and summary match the same region.
            DatasetChips = groups.Databases;
            ManufacturerGroups = groups.ManufacturersByCountry;
            ManufacturerSummary = groups.ManufacturerSummary;

            // Receives the full SelectedRegion rather than the extracted code.
            AutoSwitchMaterialSource(SelectedRegion);
        }

        /// <summary>
        /// Updates the default climate when region changes.
        /// </summary>
        private void UpdateClimateBasedOnRegion()
        {
            var regionCode = ExtractRegionCode(SelectedRegion);

            // Get default city for new region
            var defaultCity = BrasaVan.Sustainability.Services.RegionClimate
                .DefaultCityForRegion(regionCode);

            // When the region has no default city, SelectedClimate keeps its current value.
            if (defaultCity != null)
                SelectedClimate = defaultCity;

            // Called before the electricity-price switch, whether or not a default city was found.
            NotifyRegionChecks();

            // Switch the assumed electricity price when the region changes, unless the
            // user has set their own.
            if (!_electricityPriceEditedByUser)
                ElectricityPrice = BrasaVan.Sustainability.Services.ElectricityPriceDefaults
                    .GetDefaultForRegion(regionCode);
        }

        // ── Cost Data Management ──

        /// <summary>
        /// Loads all costs from the cost service and populates the DataGrid.
        /// </summary>
        private void LoadCostEntries()
        {
            // Replaces the whole collection rather than editing it, so bindings to CostEntries
            // receive a new instance. Each row view model is given the same _costService.
            var entries = _costService.GetAllCosts();
            CostEntries = new ObservableCollection<CostEntryViewModel>(
                entries.Select(e => new CostEntryViewModel(e, _costService)));
            // The status text is re-read on every load, so it follows imports and resets.
            CostStatusInfo = _costService.GetStatusInfo();
        }

        /// <summary>
        /// Project name for export files: the document title without ".rvt",
        /// or the project name when there is no title.
        /// </summary>
        private string ExportProjectName()
        {
            var docTitle = _uidoc?.Document?.Title;
            // A null, empty or whitespace title falls back to ProjectName.
            if (string.IsNullOrWhiteSpace(docTitle)) return ProjectName;
            // The match ignores case, so "Tower.rvt" and "Tower.RVT" both become "Tower".
            // Substring drops exactly the four characters of the extension.
            return docTitle!.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)
                ? docTitle.Substring(0, docTitle.Length - 4)
                : docTitle;
        }

        private void ExportCostTemplate()
        {
            DalmeZa.DortaRex.Instance.Info("User clicked EXPORT COST TEMPLATE");

            try
            {
                // A null path means the user cancelled the save dialog, so nothing is written or
                // logged beyond the click.
                var filePath = ExcelExportDialogs.AskForExcelPath("Export Cost Template", "CostTemplate", ExportProjectName());
                if (filePath == null)
                {
                    return; // User cancelled
                }

                // The template is built from the carbon mapping, instance override and cost
                // services together.
                CostDataExcelInterop.ExportToExcel(_carbonMappingService!, filePath, _instanceOverrideService, _costService);

                // The shown text tells the user which column and sheet to fill in before importing
                // the file back.
                ExcelExportDialogs.ShowSaved(
                    "Cost Template Exported",
                    filePath,
                    "Fill in the 'Cost (€/m³)' column for each Family/Type row, or the 'Category Costs' sheet for Doors/Windows (€ per unit), then import back.");

                _logger.LogStep($"Cost template exported: {filePath}");
            }
            catch (Exception ex)
            {
                // Any failure in choosing the path, writing the file or showing the dialog lands
                // here. It is shown to the user and logged, and it is never rethrown.
                ExcelExportDialogs.ShowFailed("Export Failed", "Failed to export the cost template.", ex);
                _logger.LogError("Cost template export failed", ex);
            }
        }

        /// <summary>
        /// Imports cost data from an Excel file into the cost service.
        /// </summary>
        private void ImportCostData()
        {
            DalmeZa.DortaRex.Instance.Info("User clicked IMPORT COST DATA");

            try
            {
                // Only .xlsx files can be chosen in this dialog.
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    Title = "Import Cost Data"
                };

                // ShowOnTop returns a nullable bool, and only true goes on to import. False or
                // null is treated as cancel.
                if (FileDialogHost.ShowOnTop(dialog, null) == true)
                {
                    // The import writes into the same services the export read from.
                    var result = CostDataExcelInterop.ImportFromExcel(_carbonMappingService!, dialog.FileName, _instanceOverrideService, _costService);

                    if (result.Success)
                    {
                        // Reloads before the dialog is shown, so the grid already shows the
                        // imported values.
                        LoadCostEntries();
                        var message = $"✓ {result.Message}";
                        if (result.Warnings.Count > 0)
                        {
                            // Warnings become a bulleted list. For example, warnings "A" and "B"
                            // append "\n\nWarnings:\n• A\n• B".
                            message += "\n\nWarnings:\n• " + string.Join("\n• ", result.Warnings);
                        }
                        
                        TaskDialog.Show("Import Complete", message);
                        // The share task is discarded with "_ =" and not awaited, so the import
                        // finishes without waiting for the upload. ShareImportedCostsAsync catches
                        // its own exceptions.
                        _logger.LogStep($"Cost data imported: {result.Updated} updated (share with BrasaVan: {(_shareImportedCostData ? "on" : "off")})");

                        // Best-effort, opt-in contribution of the imported values.
                        if (_shareImportedCostData)
                            _ = ShareImportedCostsAsync(result.ImportedRows);
                    }
                    else
                    {
                        // On a failed result the costs are not reloaded, and only the result's
                        // message is shown.
                        TaskDialog.Show("Import Failed", result.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog or the import are shown with their message and
                // logged, not rethrown.
                TaskDialog.Show("Import Failed", $"Failed to import cost data:\n{ex.Message}");
                _logger.LogError("Cost data import failed", ex);
            }
        }

        /// <summary>
        /// Best-effort upload of imported prices; never throws.
        /// </summary>
        private async Task ShareImportedCostsAsync(System.Collections.Generic.List<BrasaVan.Sustainability.Services.ImportedCostRow> rows)
        {
            // Returns without uploading when there are no rows or no engine client.
            if (rows == null || rows.Count == 0 || _sustainabilityEngineClient == null)
                return;

            try
            {
                // Same anonymous installation id as material events.
                var clientId = _materialEventUploader?.GetOrCreateClientId() ?? Guid.NewGuid().ToString("N");
                // When there is no material event uploader, a fresh GUID in "N" format (32 hex
                // digits, no hyphens) is made on every call. Such uploads therefore share no id
                // with each other.
                var accepted = await _sustainabilityEngineClient.PostSharedCostsAsync(
                    clientId,
                    ExtractRegionCode(SelectedRegion),
                    AppVersion,
                    rows);

                // A value is the count that was accepted, logged against the number of rows sent.
                // A null value is only logged as a warning.
                if (accepted.HasValue)
                    _logger.LogStep($"Shared {accepted.Value} of {rows.Count} uploaded price(s) with BrasaVan");
                else
                    DalmeZa.DortaRex.Instance.Warn($"Could not share {rows.Count} uploaded price(s) with BrasaVan");
            }
            catch (Exception ex)
            {
                // Every exception becomes a warning. None reaches the caller, which does not await
                // this task.
                DalmeZa.DortaRex.Instance.Warn($"Sharing uploaded prices failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets all costs to defaults with confirmation dialog.
        /// </summary>
        private void ResetCostsToDefaults()
        {
            DalmeZa.DortaRex.Instance.Info("User clicked RESET COSTS TO DEFAULTS - confirmation pending");

            // A Revit TaskDialog with Yes and No buttons guards the reset.
            var dialog = new TaskDialog("Reset Costs")
            {
                MainInstruction = "Reset all costs to defaults?",
                MainContent = "This will discard any custom cost values you've entered.",
                CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No
            };

            // Any result other than Yes leaves the costs untouched.
            if (dialog.Show() == TaskDialogResult.Yes)
            {
                // The service is reset first, then the grid is reloaded, so it shows the defaults.
                _costService.ResetToDefaults();
                LoadCostEntries();
                TaskDialog.Show("Costs Reset", "All material costs have been reset to defaults.");
                _logger.LogStep("Cost data reset to defaults");
            }
        }

        /// <summary>
        /// Extracts the structural members ahead of the review dialog; null when
        /// extraction is unavailable or fails.
        /// </summary>
        private async Task<StructuralReviewSummary?> TryExtractStructuralReviewForReviewDialogAsync(string projectName)
        {
            // Without the extraction event there is nothing to raise, so the caller gets null, the
            // same as on failure.
            if (_strExtractEvent == null)
            {
                return null;
            }

            try
            {
                // The order is Prepare, Raise, then WaitAsync. The handler's counts and Error are
                // read only after the wait completes.
                _strExtractHandler!.Prepare();
                _strExtractEvent.Raise();
                await _strExtractHandler.WaitAsync();
                if (_strExtractHandler.Error != null)
                {
                    // The handler's error is thrown into the catch below, which logs it and
                    // returns null.
                    throw _strExtractHandler.Error;
                }

                // Set only after a successful run, so that the next structural extraction is
                // skipped after this one has just extracted.
                _skipNextStrExtraction = true;
                // The summary copies the counts and element lists straight from the handler after
                // this run.
                return new StructuralReviewSummary
                {
                    ProjectName = projectName,
                    MemberCount = _strExtractHandler.MemberCount,
                    PlateCount = _strExtractHandler.PlateCount,
                    NonStructuralExcludedCount = _strExtractHandler.NonStructuralExcludedCount,
                    DefaultMaterialElementCount = _strExtractHandler.DefaultMaterialElementCount,
                    NonStructuralExcludedElements = _strExtractHandler.NonStructuralExcludedElements,
                    DefaultMaterialElements = _strExtractHandler.DefaultMaterialElements
                };
            }
            catch (Exception ex)
            {
                // The failure is logged and null is returned, so the caller never sees an
                // exception from this method.
                DalmeZa.DortaRex.Instance.Error("Pre-analysis structural extraction failed", ex);
                return null;
            }
        }

    }
}
