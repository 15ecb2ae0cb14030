/*
 * Defines the view-model row types that the dashboard binds to, and builds the element and export
 * data that leave the dashboard. MirrorElement copies a model element into the sustainability
 * API's element DTO. It takes the carbon factor, density and cost from the element first and falls
 * back to the synced carbon mapping only when the element carries no positive carbon value.
 * FormatExportSheet lays out the title band and header row shared by the export sheets. The two
 * async export methods each ask for a path, then do their work inside the mapping view's busy
 * overlay, and finally report the result through a dialog and the logger.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using BrasaVan.Core.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A review entry that pairs a heading and reason text with two commands, which are
        /// assigned by whoever creates the item.
        /// </summary>
        public sealed class QuantityReviewItem
        {
            public string Heading { get; set; }
            public string Reason { get; set; }
            public System.Windows.Input.ICommand ConfirmCommand { get; set; }
            public System.Windows.Input.ICommand SelectCommand { get; set; }
        }

        /// <summary>
        /// A chart row whose labels arrive as preformatted strings, while BarWidth and Opacity are
        /// numbers for drawing; Opacity stays fully opaque at 1 unless a caller sets it lower.
        /// </summary>
        public class HmsChartRow
        {
            public string Code { get; set; }
            public string Value { get; set; }
            public string Share { get; set; }
            public string Basis { get; set; }
            public double BarWidth { get; set; }
            public string Fill { get; set; }
            public double Opacity { get; set; } = 1d;
        }

        /// <summary>
        /// A plain three-column reference row that holds display text only.
        /// </summary>
        public class HmsReferenceRow
        {
            public string Label { get; set; }
            public string Value { get; set; }
            public string Applies { get; set; }
        }

        /// <summary>
        /// An issue row whose Accent holds a string value that is passed through unchanged.
        /// </summary>
        public class HmsIssueRow
        {
            public string Label { get; set; }
            public string Value { get; set; }
            public string Detail { get; set; }
            public string Accent { get; set; }
        }

        /// <summary>
        /// A lifecycle stage label with a tooltip; like the chart row, its Opacity defaults to 1.
        /// </summary>
        public class LifecycleStageRow
        {
            public string Text { get; set; }
            public string Tooltip { get; set; }
            public double Opacity { get; set; } = 1d;
        }

        /// <summary>
        /// A gross-floor-area component entry whose Swatch is a ready-made brush rather than a
        /// colour string.
        /// </summary>
        public sealed class GfaComponentItem
        {
            public string Name { get; set; }
            public string AreaText { get; set; }
            public string Tooltip { get; set; }
            public Brush Swatch { get; set; }
        }

        // Mirror one Revit element into the sustainability-API element shape.
        private BrasaVan.Sustainability.Contracts.Api.V1.ElementDto MirrorElement(
            BrasaVan.Sustainability.Contracts.Domain.ElementData ed)
        {
            // Mapping resolution: a carbon value on the element wins; otherwise the synced
            // mapping supplies the factor once it is identified.
            double? mappedEci = null;
            // These locals keep their null or false defaults when neither branch fills them, and
            // the DTO then leaves the matching fields empty.
            string mappedUnit = null;
            bool instanceOverride = false;
            string recordName = null, databaseSource = null, eciChosenBy = null;
            // The density starts from the model's value; only the unmapped branch below may
            // replace a non-positive density with the mapping's density.
            double density = ed.MaterialDensity;
            // Cost follows the same priority as the carbon factor: an instance bespoke
            // cost wins, else fall back to the mapping override (only when the element
            // supplied no carbon). Null = no cost override.
            double? costOverride = (ed.CostEurM3Override is > 0) ? ed.CostEurM3Override : null;

            // Only a strictly positive EmbodiedCarbon counts as set on the element; zero or a
            // negative value goes to the mapping lookup. For example, a value of 250 with no
            // CarbonUnit gives a factor of 250 in "kgCO2e/m3", chosen by "user".
            if (ed.EmbodiedCarbon > 0)
            {
                mappedEci = ed.EmbodiedCarbon;
                mappedUnit = ed.CarbonUnit ?? "kgCO2e/m3";
                instanceOverride = ed.HasInstanceCarbonOverride;
                recordName = ed.CarbonRecordNameOverride;
                databaseSource = ed.CarbonDatabaseSourceOverride;
                // Both branches tag a resolved factor as chosen by "user", so the API cannot tell
                // an element value from a mapping value by this field alone.
                eciChosenBy = "user";
            }
            else
            {
                // Unmapped: resolve from the synced mapping.
                var mapping = _carbonMappingService?.FindMapping(ed.FamilyName, ed.FamilyTypeName);
                // The null-conditional call yields a null mapping when no mapping service exists,
                // so identified is false and every carbon field stays null.
                bool identified = mapping != null && MappingStatus.IsIdentified(MappingStatus.Carbon(mapping));
                mappedEci = identified ? (double?)mapping.EmbodiedCarbonKgCo2eM3 : null;
                mappedUnit = identified ? (mapping.CarbonUnit ?? "kgCO2e/m3") : null;
                // The record summary is built from the mapping's material names together with the
                // element's own material name.
                recordName = identified ? MatchedRecordSummary.FromMapping(mapping.MaterialDataName, mapping.OriginalRevitMaterialName, ed.MaterialName) : null;
                // The database source is kept only when a record name was produced, so a source
                // never appears without a name.
                databaseSource = (identified && recordName != null) ? mapping.DatabaseSource : null;
                eciChosenBy = identified ? "user" : null;
                // Density fallback from an identified mapping.
                if (density <= 0 && identified && mapping.Density > 0) density = mapping.Density;
                // Cost fallback from the mapping override.
                if (!costOverride.HasValue && mapping != null && mapping.CostOverridden && mapping.CostEurM3 > 0)
                    costOverride = mapping.CostEurM3;
            }

            // ElementId prefers UniqueId and falls back to the numeric id as text. The name falls
            // back from ElementName to "Family:Type"; for example, a blank name with family "Wall"
            // and type "Basic" gives "Wall:Basic", and a blank family gives null. Density fields
            // are null unless density is positive, and DensitySource then defaults to "model".
            // Record density, name, source and chosen-by are gated on a resolved factor. Each
            // layer copies its own carbon and cost overrides and never consults the mapping.
            return new BrasaVan.Sustainability.Contracts.Api.V1.ElementDto
            {
                ElementId = !string.IsNullOrEmpty(ed.UniqueId) ? ed.UniqueId : ed.ElementId.ToString(),
                // Label by the element name, else by family and type.
                ElementName = !string.IsNullOrWhiteSpace(ed.ElementName) ? ed.ElementName
                    : (string.IsNullOrWhiteSpace(ed.FamilyName) ? null : $"{ed.FamilyName}:{ed.FamilyTypeName}"),
                Category = ed.Category,
                MaterialClass = ed.MaterialClass,
                MaterialName = ed.MaterialName,
                VolumeM3 = ed.Volume,
                CapacityRatio = ed.CapacityRatio,
                CapacitySizing = ed.CapacitySizing,
                MaterialDensityKgM3 = density > 0 ? (double?)density : null,
                StatedStrengthMpa = ed.StatedStrengthMpa,
                DensitySource = density > 0 ? (ed.DensitySource ?? "model") : null,
                EciRecordDensityKgM3 = (mappedEci.HasValue && ed.EciRecordDensity > 0) ? ed.EciRecordDensity : (double?)null,
                EciKgCo2eM3Override = mappedEci,
                EciCarbonUnit = mappedUnit,
                EciOverrideIsInstanceLevel = instanceOverride,
                EciRecordName = mappedEci.HasValue ? recordName : null,
                EciDatabaseSource = (mappedEci.HasValue && recordName != null) ? databaseSource : null,
                EciChosenBy = mappedEci.HasValue ? eciChosenBy : null,
                // Bespoke cost override (instance > mapping). Null when neither set.
                CostEurM3Override = costOverride,
                LengthM = ed.LengthM,
                AreaM2 = ed.AreaM2,
                ThicknessM = ed.ThicknessM,
                SurfaceType = ed.SurfaceType,
                Orientation = ed.Orientation,
                UValueOverride = ed.UValueOverride,
                EnvelopeAreaM2 = ed.EnvelopeAreaM2,
                // Accessory flag and level only where a wall function is set.
                WallFunction = ed.WallFunction,
                WallOnFootprintBoundary = ed.WallOnFootprintBoundary,
                WallIsAccessory = ed.WallFunction != null ? ed.WallIsAccessory : (bool?)null,
                WallLevel = ed.WallFunction != null ? ed.Level : (string)null,
                // One entry per compound-structure layer; elements without layers leave Layers null.
                Layers = ed.Layers == null || ed.Layers.Count == 0 ? null : ed.Layers.Select(l => new BrasaVan.Sustainability.Contracts.Api.V1.MaterialLayerDto
                {
                    MaterialName = l.MaterialName,
                    MaterialClass = l.MaterialClass,
                    ThicknessM = l.ThicknessM,
                    IsStructural = l.IsStructural,
                    MaterialId = l.MaterialId,
                    LayerIndex = l.LayerIndex,
                    VolumeM3 = l.VolumeM3,
                    DensityKgM3 = l.DensityKgM3,
                    StatedStrengthMpa = l.StatedStrengthMpa,
                    DensitySource = l.DensityKgM3 > 0 ? (l.DensitySource ?? "model") : null,
                    EciKgCo2eM3Override = l.EmbodiedCarbonKgCo2eM3Override,
                    EciCarbonUnit = l.CarbonUnitOverride,
                    EciRecordDensityKgM3 = (l.EmbodiedCarbonKgCo2eM3Override.HasValue && l.EciRecordDensity > 0) ? (double?)l.EciRecordDensity : null,
                    EciRecordName = (l.EmbodiedCarbonKgCo2eM3Override.HasValue && l.RecordNameOverride != null) ? l.RecordNameOverride : null,
                    EciDatabaseSource = (l.EmbodiedCarbonKgCo2eM3Override.HasValue && l.RecordNameOverride != null) ? l.DatabaseSourceOverride : null,
                    EciChosenBy = l.EmbodiedCarbonKgCo2eM3Override.HasValue ? "user" : null,
                    CostEurM3Override = l.CostEurM3Override
                }).ToList()
            };
        }

        // Wait up to five seconds for a pending parameter write to be picked up.
        private void WaitForPendingParameterWrite()
        {
            // Fifty attempts at 100 ms each cap the wait at about five seconds. The loop ends
            // early once IsPending clears, and after the cap it returns without any signal that
            // the write is still pending.
            int maxAttempts = 50;
            int attempts = 0;
            while (_writeParametersEvent.IsPending && attempts < maxAttempts)
            {
                // Thread.Sleep blocks the calling thread, so calling this from the UI thread
                // freezes the window for the whole wait.
                System.Threading.Thread.Sleep(100);
                attempts++;
            }
        }

        // Append one solid colour segment, proportional to value / total, to a gradient brush.
        private static void AddGradientSegment(double value, string hex, Brush brush, ref double offset, double total)
        {
            // A value of zero or below adds no stops and leaves the offset untouched, so empty
            // categories take no width.
            if (value <= 0) return;
            // The hex string is parsed with the WPF ColorConverter, and the brush must be a
            // GradientBrush for the casts below to succeed.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            ((GradientBrush)brush).GradientStops.Add(new GradientStop(color, offset));
            // Two stops of the same colour at the start and end offsets draw a hard-edged band.
            // The ref offset carries the edge on to the next call: with a total of 200, values of
            // 50 and 150 give bands from 0 to 0.25 and from 0.25 to 1.0.
            offset = offset + value / total;
            ((GradientBrush)brush).GradientStops.Add(new GradientStop(color, offset));
        }

        // Title band, export stamp and header row shared by the export sheets.
        private void FormatExportSheet(ExcelWorksheet sheet, string title, string[] heads, int numericFrom,
            System.Drawing.Color navy, System.Drawing.Color slate, System.Drawing.Color headFill, System.Drawing.Color line)
        {
            sheet.View.ShowGridLines = false;
            sheet.Cells.Style.Font.Name = "Calibri";
            sheet.Cells.Style.Font.Size = 10f;
            // Rows 1 and 2 across every header column form the navy title band behind the title
            // and the stamp.
            sheet.Cells[1, 1, 2, heads.Length].Style.Fill.PatternType = ExcelFillStyle.Solid;
            sheet.Cells[1, 1, 2, heads.Length].Style.Fill.BackgroundColor.SetColor(navy);
            sheet.Cells[1, 1].Value = title;
            sheet.Cells[1, 1].Style.Font.Size = 17f;
            sheet.Cells[1, 1].Style.Font.Bold = true;
            sheet.Cells[1, 1].Style.Font.Color.SetColor(System.Drawing.Color.White);
            // Row 2 stamps the project name and the local export time under the title.
            sheet.Cells[2, 1].Value = $"{ExportProjectName()}  ·  exported {DateTime.Now:d MMM yyyy HH:mm:ss}";
            sheet.Cells[2, 1].Style.Font.Color.SetColor(System.Drawing.ColorTranslator.FromHtml("#B9C4D6"));
            sheet.Row(1).Height = 28d;
            // Headers go into row 4, one per column starting at column 1, and row 3 is left
            // untouched as a gap.
            for (int col = 0; col < heads.Length; col++) sheet.Cells[4, col + 1].Value = heads[col];
            var header = sheet.Cells[4, 1, 4, heads.Length];
            header.Style.Font.Bold = true;
            header.Style.Font.Color.SetColor(slate);
            header.Style.Fill.PatternType = ExcelFillStyle.Solid;
            header.Style.Fill.BackgroundColor.SetColor(headFill);
            header.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            header.Style.Border.Bottom.Color.SetColor(line);
            header.Style.WrapText = true;
            sheet.Row(4).Height = 30d;
            // Header cells from numericFrom (1-based) to the last column are right-aligned. For
            // example, numericFrom 3 with six headings aligns columns 3 to 6.
            sheet.Cells[4, numericFrom, 4, heads.Length].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
        }

        // Normalises text written into the Excel exports.
        internal static string ExportTextGuard(string v) => BrasaVan.Sustainability.Contracts.Export.ExportTextGuard.Clean(v ?? string.Empty);

        // Exports every material-database source to a workbook under the mapping view's busy overlay.
        private async Task ExportDataSourcesAsync(bool refreshEc3)
        {
            // A null path means the dialog was cancelled, and the method returns before creating
            // any clients.
            var path = ExcelExportDialogs.AskForExcelPath("Export Carbon Data Sources", "DataSources", ExportProjectName());
            if (path == null) return;
            try
            {
                // The API clients are created before the busy overlay opens, so a failure here
                // goes straight to the catch without showing the overlay.
                var clients = MaterialDatabaseFactory.GetAllApiClients(new CalculationLogger(), null, true, null);
                DataSourceExcelExportService.ExportSummary summary;
                // The database export as one busy state.
                using (MappingViewModel.BeginBusy("Exporting the databases. This can take a few minutes."))
                {
                    // Progress strings are fed to UpdateBusy, and the using block closes the
                    // overlay even if the export throws, so the busy state is gone before the
                    // failure dialog appears.
                    summary = await DataSourceExcelExportService.ExportAllAsync(clients, path, 5000, new Progress<string>(MappingViewModel.UpdateBusy), ExportProjectName(), refreshEc3);
                }
                // Each source becomes one indented line with its record count in thousands format.
                var counts = string.Join("\n", summary.SourceCounts.Select(kv => $"  {kv.Key}: {kv.Value:N0}"));
                var diag = $"\n  Total: {summary.TotalSeconds:0.0} s";
                // Per-source failures are collected in the summary rather than thrown, and they
                // are listed only when at least one exists.
                var errors = summary.Errors.Count > 0
                    ? "\n\nFailed:\n" + string.Join("\n", summary.Errors.Select(kv => $"  {kv.Key}: {kv.Value}"))
                    : string.Empty;
                ExcelExportDialogs.ShowSaved(
                    "Data Sources Exported", path,
                    $"{counts}{diag}{errors}");
                _logger.LogStep($"Data sources exported: {path}");
            }
            catch (Exception ex)
            {
                // An error from client creation or from the export is shown and logged here, and
                // it is not rethrown.
                ExcelExportDialogs.ShowFailed("Export Failed", "Failed to export data sources.", ex);
                _logger.LogError("Data source export failed", ex);
            }
        }

        /// <summary>
        /// Exports the mapping grid to a workbook. It follows the same cancel, busy, report and
        /// failure pattern as the data-source export.
        /// </summary>
        private async Task ExportMappingAsync()
        {
            var path = ExcelExportDialogs.AskForExcelPath("Export Material Mapping", "MaterialMapping", ExportProjectName());
            if (path == null) return;
            try
            {
                // Build and write under the busy state.
                BrasaVan.CarbonMapping.Export.MappingExportModel model;
                using (MappingViewModel.BeginBusy("Exporting the material mapping."))
                {
                    // ToList takes a snapshot of the unified rows, and the currency symbol and
                    // conversion function let the builder show costs in the chosen currency.
                    model = BrasaVan.CarbonMapping.Export.MappingExportBuilder.Build(
                        MappingViewModel.UnifiedRows.ToList(),
                        ExportProjectName(), DateTime.Now,
                        CurrencyProvider.Instance.Symbol,
                        CurrencyProvider.Instance.ConvertFromBase);
                    // A floor area of zero or below becomes null, so the export carries no area
                    // rather than a zero.
                    model.GrossFloorAreaM2 = GrossFloorArea > 0 ? GrossFloorArea : (double?)null;
                    model.GfaCountsExternal = CountRoofDecksInGfa;
                    // The workbook write runs off the UI thread.
                    await System.Threading.Tasks.Task.Run(() => BrasaVan.Core.Services.MappingExcelExportService.Export(model, path));
                }
                // The status line shows only the file name, while the dialog below shows the full
                // path and the counts.
                MappingViewModel.StatusText = $"Exported {model.TotalRows:N0} mappings to {Path.GetFileName(path)}";
                ExcelExportDialogs.ShowSaved(
                    "Material Mapping Exported", path,
                    $"{model.HeaderCountText} in {model.Categories.Count} categories.\n{model.IdentifiedSummaryText}");
                _logger.LogStep($"Material mapping exported: {path}");
            }
            catch (Exception ex)
            {
                // Failures in the build or in the off-thread workbook write come here after the
                // busy state has closed, and they are reported and logged without being rethrown.
                ExcelExportDialogs.ShowFailed("Export Failed", "Failed to export the material mapping.", ex);
                _logger.LogError("Material mapping export failed", ex);
            }
        }
    }
}
