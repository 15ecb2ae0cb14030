/*
 * Builds an Excel workbook with EPPlus from an already assembled mapping export model, with three
 * sheets: a Summary of totals and breakdowns, a Material Mapping table, and a Legend. On the
 * Material Mapping sheet each category gets a grey group row followed by its foldable rows. Export
 * computes the column list once and passes the same list to the mapping and legend writers, so the
 * Legend's Columns table describes exactly the columns the table shows. Every sheet writer draws
 * on the shared palette fields and the small style helpers at the end. Values, headers and column
 * keys come from the model and the column definitions; this code decides placement, number
 * formats, fills and conditional rules.
 */
namespace BrasaVan.Core.Services
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using OfficeOpenXml;
    using OfficeOpenXml.ConditionalFormatting;
    using OfficeOpenXml.Style;
    using BrasaVan.CarbonMapping.Export;

    /// <summary>
    /// Writes the carbon-and-cost mapping export as a formatted workbook: navy
    /// title band, a grouped header, typed cells, data bars on the share columns,
    /// and the four mapping statuses carried by swatch and word together. The row
    /// builder owns the content; this class owns how it looks.
    /// </summary>
    public static class MappingExcelExportService
    {
        /// <summary>Sheet names.</summary>
        public const string SummarySheet = "Summary";
        public const string MappingSheet = "Material Mapping";
        public const string LegendSheet = "Legend";

        // Palette.
        private static readonly Color Navy = Hex("#1A2436");
        private static readonly Color Ink = Hex("#1E293B");
        private static readonly Color Slate = Hex("#64748B");
        private static readonly Color Faint = Hex("#94A3B8");
        private static readonly Color Line = Hex("#E2E8F0");
        private static readonly Color HeaderFill = Hex("#F8FAFC");
        private static readonly Color GroupFill = Hex("#F1F5F9");
        private static readonly Color Green = Hex("#2D9A63");
        private static readonly Color Amber = Hex("#B45309");

        /// <summary>
        /// Writes <paramref name="model"/> to an .xlsx file at
        /// <paramref name="outputPath"/>: a Summary, the Material Mapping table and a
        /// Legend sheet.
        /// </summary>
        public static void Export(MappingExportModel model, string outputPath)
        {
            // Path.GetDirectoryName gives an empty string for a bare file name, and then no folder
            // is created and the file goes to the working directory. Otherwise a missing folder is
            // created so that the FileStream below can open the path.
            var directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The package lives only in memory until SaveAs. The using declaration disposes it
            // when Export returns, so if a writer throws first, no file is written.
            using var package = new ExcelPackage();
            package.Workbook.Properties.Title = MappingSheet;
            package.Workbook.Properties.Subject = model.ProjectName;
            package.Workbook.Properties.Author = "BrasaVan";

            // Computed once and passed to both WriteMapping and WriteLegend, so the Legend lists
            // the same headers, order and bands as the mapping sheet.
            var columns = MappingExportColumns.For(model);
            // Sheets are added in tab order Summary, Material Mapping, Legend. ActiveTab 0 below
            // makes the Summary the tab the file opens on.
            WriteSummary(package.Workbook.Worksheets.Add(SummarySheet), model);
            WriteMapping(package.Workbook.Worksheets.Add(MappingSheet), model, columns);
            WriteLegend(package.Workbook.Worksheets.Add(LegendSheet), model, columns);
            package.Workbook.View.ActiveTab = 0;

            // FileMode.Create overwrites any existing file at the path. If the file cannot be
            // opened for writing, the constructor throws and nothing is saved.
            using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            package.SaveAs(stream);
        }

        // ================================================================= SUMMARY

        private static void WriteSummary(ExcelWorksheet ws, MappingExportModel model)
        {
            // A font set on ws.Cells becomes the sheet-wide default. Cell-level styling written
            // later overrides it cell by cell.
            ws.Cells.Style.Font.Name = "Calibri";
            ws.Cells.Style.Font.Size = 10;
            ws.View.ShowGridLines = false;

            Title(ws, 1, "Material mapping", ProjectLine(model), colCount: 9);

            // Attention line: the count of things wrong with this mapping, large.
            ws.Cells[4, 1].Value = model.HeaderCountText;
            ws.Cells[4, 1].Style.Font.Size = 14;
            ws.Cells[4, 1].Style.Font.Bold = true;
            ws.Cells[4, 1].Style.Font.Color.SetColor(Ink);
            // N0 and N1 follow the current culture's separators. Under an English culture, 1234
            // Type rows read "1,234" and a volume of 56.78 reads "56.8 m³".
            ws.Cells[5, 1].Value = $"{model.TypeRows:N0} Type, {model.InstanceRows:N0} Instance, {model.LayerRows:N0} Layer rows  ·  " +
                $"{model.TotalElements:N0} elements  ·  {model.TotalVolumeM3:N1} m³";
            ws.Cells[5, 1].Style.Font.Color.SetColor(Slate);

            // The three arrays are read by the same index, so a new KPI must go into all three at
            // the same position. The loop writes them to rows 7 to 10 with the label in column 1
            // and the value in column 2.
            string[] kpiLabels = ["Mapping rows", "Elements", "Volume (m³)", "Total carbon (kgCO₂e)"];
            double[] kpiValues = [model.TotalRows, model.TotalElements, model.TotalVolumeM3, model.TotalCarbonKgCo2e];
            string[] kpiFormats = ["#,##0", "#,##0", "#,##0.0", "#,##0"];
            for (int i = 0; i < kpiLabels.Length; i++)
            {
                ws.Cells[7 + i, 1].Value = kpiLabels[i];
                ws.Cells[7 + i, 1].Style.Font.Bold = true;
                ws.Cells[7 + i, 2].Value = kpiValues[i];
                ws.Cells[7 + i, 2].Style.Numberformat.Format = kpiFormats[i];
                ws.Cells[7 + i, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            }

            // Carbon normalised to the gross floor area. The values stay blank when
            // no area is available for this model; the note says what the area covers.
            ws.Cells[11, 1].Value = "GFA (m²)";
            ws.Cells[11, 1].Style.Font.Bold = true;
            // With no area, the value cell stays empty but still gets the number format below. A
            // figure typed in by hand later then displays the same way.
            if (model.GrossFloorAreaM2.HasValue)
            {
                ws.Cells[11, 2].Value = model.GrossFloorAreaM2.Value;
            }

            ws.Cells[11, 2].Style.Numberformat.Format = "#,##0.0";
            ws.Cells[11, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            // Picks one of three notes: no area; area including sheltered, external and open
            // parts; or enclosed area only. GfaCountsExternal is read only when an area exists.
            ws.Cells[11, 3].Value = !model.GrossFloorAreaM2.HasValue
                ? "Not available for this model"
                : model.GfaCountsExternal
                    ? "Enclosed floor area plus sheltered, external and open areas (GFA switch on)"
                    : "Enclosed floor area only (GFA switch off)";
            ws.Cells[11, 3].Style.Font.Color.SetColor(Slate);

            ws.Cells[12, 1].Value = "Carbon per GFA (kgCO₂e/m²)";
            ws.Cells[12, 1].Style.Font.Bold = true;
            // The per-area figure is taken from the model as given; nothing is divided here. The
            // cell stays blank whenever the model has no value.
            if (model.CarbonPerGfa.HasValue)
            {
                ws.Cells[12, 2].Value = model.CarbonPerGfa.Value;
            }

            ws.Cells[12, 2].Style.Numberformat.Format = "#,##0.0";
            ws.Cells[12, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            ws.Cells[12, 3].Value = "Total carbon of this mapping divided by the GFA";
            ws.Cells[12, 3].Style.Font.Color.SetColor(Slate);

            // Source breakdown.
            int tableRow = 14;
            // Eleven headings, and their count sets the width of the total row and of the right
            // alignment. The loop below must write its values in the same column order.
            string[] sourceHeaders = ["Source", "Mapping rows", "Share of rows", "Elements", "Volume (m³)",
                "Share of volume", "Carbon (kgCO₂e)", "Share of carbon", $"Cost ({model.CurrencySymbol})", "Share of cost", "Avg. carbon match score"];
            Header(ws, tableRow, 1, sourceHeaders);
            ws.Row(tableRow).Height = 30;
            // Kept so that the SUM formulas, number formats and colour scale below cover exactly
            // the source rows.
            int firstDataRow = tableRow + 1;

            foreach (var source in model.Sources)
            {
                tableRow++;
                // The source's Kind selects the same status palette the mapping sheet and Legend
                // use. The label cell gets the tint and text colour, and the four share cells get
                // data bars in the bar colour.
                var palette = Palette(source.Kind);
                ws.Cells[tableRow, 1].Value = source.Label;
                Fill(ws.Cells[tableRow, 1], palette.Tint);
                ws.Cells[tableRow, 1].Style.Font.Color.SetColor(palette.Text);
                ws.Cells[tableRow, 1].Style.Font.Bold = true;
                ws.Cells[tableRow, 2].Value = source.Rows;
                // Shares arrive as percents and are divided by 100 because the "0%" format
                // multiplies by 100 for display. A RowPercent of 25 is stored as 0.25, shows
                // "25%", and fills a quarter of the 0-to-1 data bar.
                ws.Cells[tableRow, 3].Value = source.RowPercent / 100d;
                ws.Cells[tableRow, 4].Value = source.Elements;
                ws.Cells[tableRow, 5].Value = source.VolumeM3;
                ws.Cells[tableRow, 6].Value = source.VolumePercent / 100d;
                ws.Cells[tableRow, 7].Value = source.CarbonKgCo2e;
                ws.Cells[tableRow, 8].Value = source.CarbonPercent / 100d;
                ws.Cells[tableRow, 9].Value = source.Cost;
                ws.Cells[tableRow, 10].Value = source.CostPercent / 100d;
                // Left blank when the source has no average, so the ISNUMBER test in ColorScale
                // leaves the cell unshaded.
                if (source.AverageConfidence.HasValue) ws.Cells[tableRow, 11].Value = source.AverageConfidence.Value;
                DataBar(ws.Cells[tableRow, 3], palette.Bar);
                DataBar(ws.Cells[tableRow, 6], palette.Bar);
                DataBar(ws.Cells[tableRow, 8], palette.Bar);
                DataBar(ws.Cells[tableRow, 10], palette.Bar);
            }

            int lastDataRow = tableRow;
            tableRow++;
            ws.Cells[tableRow, 1].Value = "All mappings";
            // The total row uses live SUM formulas over the source rows rather than model totals,
            // so changes made to those cells in Excel carry into it. The share columns then add up
            // to the sum of the sources' shares.
            ws.Cells[tableRow, 2].Formula = $"SUM(B{firstDataRow}:B{lastDataRow})";
            ws.Cells[tableRow, 3].Formula = $"SUM(C{firstDataRow}:C{lastDataRow})";
            ws.Cells[tableRow, 4].Formula = $"SUM(D{firstDataRow}:D{lastDataRow})";
            ws.Cells[tableRow, 5].Formula = $"SUM(E{firstDataRow}:E{lastDataRow})";
            ws.Cells[tableRow, 6].Formula = $"SUM(F{firstDataRow}:F{lastDataRow})";
            ws.Cells[tableRow, 7].Formula = $"SUM(G{firstDataRow}:G{lastDataRow})";
            ws.Cells[tableRow, 8].Formula = $"SUM(H{firstDataRow}:H{lastDataRow})";
            ws.Cells[tableRow, 9].Formula = $"SUM(I{firstDataRow}:I{lastDataRow})";
            ws.Cells[tableRow, 10].Formula = $"SUM(J{firstDataRow}:J{lastDataRow})";
            // The average score is taken from the model rather than summed, since a sum of
            // per-source averages would not be an average.
            if (model.AverageConfidence.HasValue) ws.Cells[tableRow, 11].Value = model.AverageConfidence.Value;
            TotalRow(ws, tableRow, 1, sourceHeaders.Length);
            // Two decimals cover the source rows and the total row. The colour scale applied next
            // stops one row short, at the last source row, so the total row's average stays
            // unshaded.
            ws.Cells[firstDataRow, 11, tableRow, 11].Style.Numberformat.Format = "0.00";
            // The same bands the table's badges use: below 0.5 is a weak match,
            // 0.65 to 0.79 a good one, 0.8 and up a strong one.
            ColorScale(ws.Cells[firstDataRow, 11, tableRow - 1, 11]);

            // Formats are set on whole column ranges from the first source row through the total
            // row, after all values are written. The total row's formulas therefore display like
            // the data above them.
            ws.Cells[firstDataRow, 2, tableRow, 2].Style.Numberformat.Format = "#,##0";
            ws.Cells[firstDataRow, 3, tableRow, 3].Style.Numberformat.Format = "0%";
            ws.Cells[firstDataRow, 4, tableRow, 4].Style.Numberformat.Format = "#,##0";
            ws.Cells[firstDataRow, 5, tableRow, 5].Style.Numberformat.Format = "#,##0.0";
            ws.Cells[firstDataRow, 6, tableRow, 6].Style.Numberformat.Format = "0%";
            ws.Cells[firstDataRow, 7, tableRow, 7].Style.Numberformat.Format = "#,##0";
            ws.Cells[firstDataRow, 8, tableRow, 8].Style.Numberformat.Format = "0%";
            ws.Cells[firstDataRow, 9, tableRow, 9].Style.Numberformat.Format = "#,##0";
            ws.Cells[firstDataRow, 10, tableRow, 10].Style.Numberformat.Format = "0%";
            // Every column except the label column is right-aligned, the total row included.
            ws.Cells[firstDataRow, 2, tableRow, sourceHeaders.Length].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            // Notes.
            tableRow += 2;
            // The four note lines start two rows below the source total and take tableRow to
            // tableRow + 3.
            ws.Cells[tableRow, 1].Value = model.IdentifiedSummaryText;
            ws.Cells[tableRow + 1, 1].Value = model.EstimateVolumeText;
            ws.Cells[tableRow + 2, 1].Value = model.PriceCoverageText;
            // The wording follows the count: 1 gives "1 match needs review. ...", 3 gives "3
            // matches need review. ...", and zero gives the fixed sentence.
            ws.Cells[tableRow + 3, 1].Value = model.RowsNeedingReview != 0
                ? $"{model.RowsNeedingReview:N0} {(model.RowsNeedingReview == 1 ? "match needs" : "matches need")} review. See the Needs review column."
                : "No match needs review.";
            ws.Cells[tableRow, 1, tableRow + 3, 1].Style.Font.Color.SetColor(Slate);
            // Set after the slate colour for the whole note block, so only the review line turns
            // amber, and only while reviews are pending.
            if (model.RowsNeedingReview > 0) ws.Cells[tableRow + 3, 1].Style.Font.Color.SetColor(Amber);

            // Category breakdown.
            tableRow += 5;
            // Placed one blank row after the four note lines, which end on the old tableRow + 3.
            ws.Cells[tableRow, 1].Value = "Categories";
            ws.Cells[tableRow, 1].Style.Font.Bold = true;
            ws.Cells[tableRow, 1].Style.Font.Size = 12;
            ws.Cells[tableRow, 1].Style.Font.Color.SetColor(Ink);
            tableRow++;
            string[] catHeaders = ["Category", "Elements", "Volume (m³)", "Carbon identified", "Cost identified",
                "Volume without carbon match (m³)", "Volume without cost match (m³)", "Carbon (kgCO₂e)", "Share of carbon",
                $"Cost ({model.CurrencySymbol})", "Share of cost"];
            Header(ws, tableRow, 1, catHeaders);
            ws.Row(tableRow).Height = 30;
            int firstCatRow = tableRow + 1;
            foreach (var category in model.Categories)
            {
                tableRow++;
                ws.Cells[tableRow, 1].Value = category.Name;
                ws.Cells[tableRow, 2].Value = category.Elements;
                ws.Cells[tableRow, 3].Value = category.VolumeM3;
                // Coverage is written as text such as "10/12" for 10 identified out of 12
                // elements. These two columns cannot be summed, so the total row below leaves them
                // empty.
                ws.Cells[tableRow, 4].Value = $"{category.CarbonIdentifiedElements}/{category.Elements}";
                ws.Cells[tableRow, 5].Value = $"{category.CostIdentifiedElements}/{category.Elements}";
                ws.Cells[tableRow, 6].Value = category.UnassignedCarbonVolumeM3;
                ws.Cells[tableRow, 7].Value = category.UnassignedCostVolumeM3;
                ws.Cells[tableRow, 8].Value = category.CarbonKgCo2e;
                ws.Cells[tableRow, 9].Value = category.CarbonPercent / 100d;
                ws.Cells[tableRow, 10].Value = category.Cost;
                ws.Cells[tableRow, 11].Value = category.CostPercent / 100d;
                ws.Cells[tableRow, 10].Style.Font.Color.SetColor(Green);
                ws.Cells[tableRow, 10].Style.Font.Bold = true;
                DataBar(ws.Cells[tableRow, 11], Green);
                // Amber marks only categories with unmatched volume. A zero keeps the default
                // colour and shows as "-" through the number format set below.
                if (category.UnassignedCarbonVolumeM3 > 0) ws.Cells[tableRow, 6].Style.Font.Color.SetColor(Amber);
                if (category.UnassignedCostVolumeM3 > 0) ws.Cells[tableRow, 7].Style.Font.Color.SetColor(Amber);
                ws.Cells[tableRow, 8].Style.Font.Color.SetColor(Green);
                ws.Cells[tableRow, 8].Style.Font.Bold = true;
                DataBar(ws.Cells[tableRow, 9], Green);
            }

            int lastCatRow = tableRow;
            tableRow++;
            ws.Cells[tableRow, 1].Value = "All categories";
            ws.Cells[tableRow, 2].Formula = $"SUM(B{firstCatRow}:B{lastCatRow})";
            ws.Cells[tableRow, 3].Formula = $"SUM(C{firstCatRow}:C{lastCatRow})";
            // Columns D and E are skipped because they hold text fractions, not numbers.
            ws.Cells[tableRow, 6].Formula = $"SUM(F{firstCatRow}:F{lastCatRow})";
            ws.Cells[tableRow, 7].Formula = $"SUM(G{firstCatRow}:G{lastCatRow})";
            ws.Cells[tableRow, 8].Formula = $"SUM(H{firstCatRow}:H{lastCatRow})";
            ws.Cells[tableRow, 9].Formula = $"SUM(I{firstCatRow}:I{lastCatRow})";
            ws.Cells[tableRow, 10].Formula = $"SUM(J{firstCatRow}:J{lastCatRow})";
            ws.Cells[tableRow, 11].Formula = $"SUM(K{firstCatRow}:K{lastCatRow})";
            TotalRow(ws, tableRow, 1, catHeaders.Length);
            ws.Cells[firstCatRow, 2, tableRow, 2].Style.Numberformat.Format = "#,##0";
            ws.Cells[firstCatRow, 3, tableRow, 3].Style.Numberformat.Format = "#,##0.0";
            // The three-part format shows positives and negatives with one decimal and zero as a
            // dash: 0 reads "-", 1234.56 reads "1,234.6".
            ws.Cells[firstCatRow, 6, tableRow, 7].Style.Numberformat.Format = "#,##0.0;-#,##0.0;\"-\"";
            ws.Cells[firstCatRow, 8, tableRow, 8].Style.Numberformat.Format = "#,##0";
            ws.Cells[firstCatRow, 9, tableRow, 9].Style.Numberformat.Format = "0%";
            ws.Cells[firstCatRow, 10, tableRow, 10].Style.Numberformat.Format = "#,##0";
            ws.Cells[firstCatRow, 11, tableRow, 11].Style.Numberformat.Format = "0%";
            ws.Cells[firstCatRow, 2, tableRow, 11].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            // Method note on how elements, volume and carbon are counted.
            tableRow += 2;
            // A single long note in one cell without wrapping, so its text spills across the empty
            // cells to its right.
            ws.Cells[tableRow, 1].Value = "Elements are counted as the table counts them (an Instance row with a value of its own takes its elements from its Type row); volume and carbon are counted on Type rows only, so nothing is counted twice. Carbon is what the last analysis counted, as on the dashboard; after a mapping change it is a preview from volume and ECI until the next analysis.";
            ws.Cells[tableRow, 1].Style.Font.Color.SetColor(Faint);
            ws.Cells[tableRow, 1].Style.Font.Italic = true;

            // Fixed widths: 24 for the label column and 16 for each of columns 2 to 11, the widest
            // of the two tables on this sheet.
            ws.Column(1).Width = 24;
            for (int column = 2; column <= 11; column++) ws.Column(column).Width = 16;
            Landscape(ws);
        }

        // ================================================================ MAPPING

        private static void WriteMapping(ExcelWorksheet ws, MappingExportModel model, IReadOnlyList<MappingExportColumn> columns)
        {
            ws.Cells.Style.Font.Name = "Calibri";
            ws.Cells.Style.Font.Size = 10;
            ws.View.ShowGridLines = false;
            // With summaries above their details, Excel puts each outline's fold button on the
            // grey category row that precedes the rows it folds.
            ws.OutLineSummaryBelow = false;
            int lastCol = columns.Count;

            // The title band spans exactly as many columns as the mapping table has.
            Title(ws, 1, "Material mapping", ProjectLine(model) + "  ·  every mapping row, filters in the app are not applied", lastCol);

            // Band row above the headers, one band per column group.
            foreach (var group in columns.Select((c, i) => (Column: c, Index: i)).GroupBy(x => x.Column.Group))
            {
                // A group's band runs from its first to its last column by position, so the band
                // row reads correctly only while each group's columns sit next to each other in
                // the list. The label goes in the first cell and the fill covers the whole span.
                int start = group.First().Index + 1;
                int end = group.Last().Index + 1;
                var range = ws.Cells[3, start, 3, end];
                ws.Cells[3, start].Value = BandLabel(group.Key);
                range.Style.Font.Bold = true;
                range.Style.Font.Size = 10;
                range.Style.Font.Color.SetColor(BandColor(group.Key));
                Fill(range, BandTint(group.Key));
                range.Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
                range.Style.Border.Bottom.Color.SetColor(BandColor(group.Key));
                range.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                range.Style.Border.Left.Color.SetColor(Color.White);
                // The first cell of each band gets a medium white left border, heavier than the
                // thin white borders between the other cells. This marks where one group ends and
                // the next begins.
                ws.Cells[3, start, 3, start].Style.Border.Left.Style = ExcelBorderStyle.Medium;
                ws.Cells[3, start, 3, start].Style.Border.Left.Color.SetColor(Color.White);
            }

            for (int i = 0; i < columns.Count; i++)
            {
                var cell = ws.Cells[4, i + 1];
                cell.Value = columns[i].Header;
                // Column widths come from the column definitions and are set once, here.
                ws.Column(i + 1).Width = columns[i].Width;
            }

            // Band the headers too, not only the band row above them: the two
            // read as one header per column instead of a title over bare labels.
            for (int i = 0; i < columns.Count; i++)
            {
                var cell = ws.Cells[4, i + 1];
                Fill(cell, BandColor(columns[i].Group));
                cell.Style.Font.Bold = true;
                cell.Style.Font.Color.SetColor(Color.White);
                cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                // A group starts at the first column, or wherever a column's group differs from
                // the one to its left. Only those headers get the heavier white divider, matching
                // the band row above.
                if (i == 0 || columns[i].Group != columns[i - 1].Group)
                {
                    cell.Style.Border.Left.Style = ExcelBorderStyle.Medium;
                    cell.Style.Border.Left.Color.SetColor(Color.White);
                }
            }

            // Numbers right-aligned under their headers.
            for (int i = 0; i < columns.Count; i++)
            {
                // Text and Status headers keep the default left alignment; every other kind is
                // right-aligned over its numbers.
                if (columns[i].Kind is not (MappingColumnKind.Text or MappingColumnKind.Status))
                {
                    ws.Cells[4, i + 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                }
            }

            ws.Row(4).Height = 32;
            ws.Cells[4, 1, 4, lastCol].Style.WrapText = true;

            // col stays 1. row starts on the header row and is advanced before each write, so the
            // first grey category row lands on row 5.
            int col = 1;
            int row = 4;
            // Each lookup goes through IndexOf, which throws when no column has the key. The
            // column list must therefore carry every key used here and in WriteRow.
            int shareCol = ColumnIndex("share");
            int volumeCol = ColumnIndex("volume");
            int carbonCol = ColumnIndex("carbon");
            int elemCol = ColumnIndex("elements");
            int nameCol = ColumnIndex("material");
            int statusCol = ColumnIndex("status");

            foreach (var category in model.Categories)
            {
                // The grey group row: section break plus a per-category check line.
                row++;
                int groupRow = row;
                ws.Cells[groupRow, col].Value = category.Name;
                // The name is written twice. Column 1 holds the visible section title. The
                // Category column copy is set below to the fill colour, so it is hidden but still
                // lets a Category filter keep the grey row with its mappings.
                ws.Cells[groupRow, ColumnIndex("category")].Value = category.Name;
                ws.Cells[groupRow, elemCol].Value = category.Elements;
                ws.Cells[groupRow, volumeCol].Value = category.VolumeM3;
                ws.Cells[groupRow, carbonCol].Value = category.CarbonKgCo2e;
                // Stored as a fraction for a percent format, so a CarbonPercent of 12.5 becomes
                // 0.125.
                ws.Cells[groupRow, shareCol].Value = category.CarbonPercent / 100d;
                // The coverage line goes into the material column of the grey row as
                // multi-coloured rich text.
                CoverageText(ws.Cells[groupRow, nameCol], category);

                // The band style comes after the values, so its fill and bold cover the whole row.
                // The colours set after it on the title, carbon and Category cells override the
                // band's ink.
                var band = ws.Cells[groupRow, 1, groupRow, lastCol];
                Fill(band, GroupFill);
                band.Style.Font.Bold = true;
                band.Style.Font.Color.SetColor(Ink);
                band.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                band.Style.Border.Top.Color.SetColor(Line);
                band.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                ws.Cells[groupRow, col].Style.Font.Size = 11;
                ws.Cells[groupRow, carbonCol].Style.Font.Color.SetColor(Green);
                ws.Cells[groupRow, ColumnIndex("category")].Style.Font.Color.SetColor(GroupFill);
                ws.Row(groupRow).Height = 22;

                foreach (var item in category.Rows)
                {
                    row++;
                    WriteRow(ws, row, item, columns, statusCol);
                    // Outline level 1 groups a category's rows so the outline buttons can fold
                    // them, while the grey row above stays visible.
                    ws.Row(row).OutlineLevel = 1;
                }
            }

            // Still 4 when there are no categories. The two guards below test this so that no
            // filter or conditional rule is placed on a table without data rows.
            int lastDataRow = row;

            // Total A1-A3 row.
            row++;
            ws.Cells[row, col].Value = "Total A1-A3";
            ws.Cells[row, elemCol].Value = model.TotalElements;
            ws.Cells[row, volumeCol].Value = model.TotalVolumeM3;
            ws.Cells[row, carbonCol].Value = model.TotalCarbonKgCo2e;
            // The total's share is 100% whenever there is carbon, and 0 otherwise.
            ws.Cells[row, shareCol].Value = model.TotalCarbonKgCo2e > 0 ? 1d : 0d;
            TotalRow(ws, row, 1, lastCol);
            // Formats start at row 5, the first data row, and include the total row. They run
            // after all values are in, so each column's kind formats every cell in it, grey rows
            // included.
            ApplyFormats(ws, columns, fromRow: 5, toRow: row);

            if (lastDataRow > 4)
            {
                // The filter range starts at header row 4, so the buttons sit on the headers. It
                // ends at the last data row, so the total row is never filtered away.
                ws.Cells[4, 1, lastDataRow, lastCol].AutoFilter = true;
            }

            if (lastDataRow > 4)
            {
                foreach (var key in new[] { "carbonConfidence", "costConfidence" })
                {
                    // Both score columns get the same four colour bands, from the first data row
                    // to the last, leaving the total row out.
                    ColorScale(ws.Cells[5, ColumnIndex(key), lastDataRow, ColumnIndex(key)]);
                }

                // Data bar on the carbon share.
                DataBar(ws.Cells[5, shareCol, lastDataRow, shareCol], Green);
            }

            ws.TabColor = Navy;
            // Panes freeze above row 5 and left of column 3. The title, band and header rows and
            // the first two columns stay in view while scrolling.
            ws.View.FreezePanes(5, 3);
            ws.View.ZoomScale = 100;
            Landscape(ws);
            // Header row 4 repeats at the top of every printed page.
            ws.PrinterSettings.RepeatRows = ws.Cells["4:4"];

            // A local function, so the lookups above reuse this method's column list. Being a
            // local function, it can be called before its declaration.
            int ColumnIndex(string key) => IndexOf(columns, key);
        }

        private static void WriteRow(ExcelWorksheet ws, int row, MappingExportRow item, IReadOnlyList<MappingExportColumn> columns, int statusCol)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                // Each column definition extracts its own value from the row. An empty string is
                // skipped, so the cell stays empty rather than holding an empty text value.
                object value = columns[i].Value(item);
                if (value is string text && text.Length == 0) continue;
                ws.Cells[row, i + 1].Value = value;
            }

            var range = ws.Cells[row, 1, row, columns.Count];
            range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            // A thin rule under each row in the grey group-row colour; every row also centres its
            // text vertically.
            range.Style.Border.Bottom.Color.SetColor(GroupFill);
            range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            // Column 2 is addressed by position, not by key, so whichever column sits second is
            // set bold in ink.
            ws.Cells[row, 2].Style.Font.Bold = true;
            ws.Cells[row, 2].Style.Font.Color.SetColor(Ink);

            // Level is compared as text, so only the exact strings "Type" and "Layer" get special
            // styling. Type rows are filled before the status swatch below, which then overrides
            // the fill in that one cell.
            if (item.Level == "Type") Fill(range, HeaderFill);

            // Group divider on the left edge of each band.
            for (int i = 1; i < columns.Count; i++)
            {
                // Starts at 1 because column 1 has no left neighbour. A thin divider goes on the
                // first cell of every new group, mirroring the header borders.
                if (columns[i].Group == columns[i - 1].Group) continue;
                var edge = ws.Cells[row, i + 1].Style.Border.Left;
                edge.Style = ExcelBorderStyle.Thin;
                edge.Color.SetColor(Line);
            }

            // Status swatch with its word, never an icon code.
            var palette = Palette(item.Status);
            // The status word comes from the status column's value and the swatch from Palette,
            // the same pairing the Legend's Status rows use.
            var statusCell = ws.Cells[row, statusCol];
            Fill(statusCell, palette.Tint);
            statusCell.Style.Font.Color.SetColor(palette.Text);
            statusCell.Style.Font.Bold = true;

            // A Layer row greys its family and type and indents the layer name.
            if (item.Level == "Layer")
            {
                // Family and type cells are greyed to italic, not bold, leaving the layer's own
                // values to stand out.
                foreach (var key in new[] { "family", "type" })
                {
                    int idx = IndexOf(columns, key);
                    ws.Cells[row, idx].Style.Font.Italic = true;
                    ws.Cells[row, idx].Style.Font.Bold = false;
                    ws.Cells[row, idx].Style.Font.Color.SetColor(Faint);
                }
                int nameIdx = IndexOf(columns, "layer");
                // Left alignment with an indent of 1 offsets the layer name so layers read as
                // nested under their type.
                ws.Cells[row, nameIdx].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
                ws.Cells[row, nameIdx].Style.Indent = 1;
            }

            // ECI in green when set; slate italic when inherited.
            int eciIdx = IndexOf(columns, "eci");
            var eci = ws.Cells[row, eciIdx];
            eci.Style.Font.Bold = true;
            // Green for a positive ECI, faint for zero or below. An inherited value then switches
            // to slate italic whatever its size.
            eci.Style.Font.Color.SetColor(item.Eci > 0 ? Green : Faint);
            if (item.IsEciInherited)
            {
                eci.Style.Font.Italic = true;
                eci.Style.Font.Color.SetColor(Slate);
            }
            // The column immediately right of ECI is greyed by position, so the ECI column must
            // keep its unit column directly beside it.
            ws.Cells[row, eciIdx + 1].Style.Font.Color.SetColor(Faint);

            int costIdx = IndexOf(columns, "cost");
            ws.Cells[row, costIdx].Style.Font.Bold = true;
            // Positive costs in dark slate, zero or negative costs faint.
            ws.Cells[row, costIdx].Style.Font.Color.SetColor(item.Cost > 0 ? Hex("#475569") : Faint);

            // Estimate and Needs review set in amber so the rows worth a second
            // look stand out.
            foreach (var key in new[] { "estimate", "needsReview" })
            {
                int idx = IndexOf(columns, key);
                // Amber is applied whether or not the cell has text; an empty cell simply shows
                // nothing.
                ws.Cells[row, idx].Style.Font.Color.SetColor(Amber);
            }

            // Carbon figures are green on every row, as on the grey rows.
            int carbonIdx = IndexOf(columns, "carbon");
            ws.Cells[row, carbonIdx].Style.Font.Color.SetColor(Green);
        }

        /// <summary>
        /// Returns the 1-based sheet column of the first column whose key matches exactly. With no
        /// match, First throws InvalidOperationException, so a missing key stops the export instead
        /// of writing into a wrong column.
        /// </summary>
        private static int IndexOf(IReadOnlyList<MappingExportColumn> columns, string key) =>
            columns.Select((column, index) => (Column: column, Index: index)).First(x => x.Column.Key == key).Index + 1;

        // ============================================================= COVERAGE

        /// <summary>
        /// The category's coverage carried as rich text: the identified counts in
        /// slate, any volume without a match in amber.
        /// </summary>
        private static void CoverageText(ExcelRange cell, MappingExportCategory category)
        {
            // Runs are appended in order. For 12 elements with 10 carbon and 8 cost identified and
            // 4 m³ without a carbon match, the cell reads "carbon 10/12   cost 8/12   4.0 m³
            // unassigned carbon", with the last part in amber.
            var good = cell.RichText.Add($"carbon {category.CarbonIdentifiedElements}/{category.Elements}   cost {category.CostIdentifiedElements}/{category.Elements}");
            good.Bold = false;
            good.Color = Slate;
            if (category.UnassignedCarbonVolumeM3 > 0)
            {
                var note = cell.RichText.Add($"   {category.UnassignedCarbonVolumeM3:N1} m³ unassigned carbon");
                note.Bold = false;
                note.Color = Amber;
            }
            if (category.UnassignedCostVolumeM3 > 0)
            {
                var note = cell.RichText.Add($"   {category.UnassignedCostVolumeM3:N1} m³ unassigned cost");
                note.Bold = false;
                note.Color = Amber;
            }
        }

        // ================================================================ FORMAT

        private static void ApplyFormats(ExcelWorksheet ws, IReadOnlyList<MappingExportColumn> columns, int fromRow, int toRow)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                // The range for one column runs from fromRow to toRow. The switch sets its number
                // format and alignment from the column's kind.
                var range = ws.Cells[fromRow, i + 1, toRow, i + 1];
                switch (columns[i].Kind)
                {
                    // A zero in a Date column shows as a dash; other values keep the General form.
                    case MappingColumnKind.Date:
                        range.Style.Numberformat.Format = "General;-General;\"-\"";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                        break;
                    case MappingColumnKind.Integer:
                    // Both kinds share a whole-number format with a dash for zero, so 1234.6 shows
                    // "1,235" and 0 shows "-".
                    case MappingColumnKind.CostKg:
                        range.Style.Numberformat.Format = "#,##0;-#,##0;\"-\"";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                        break;
                    case MappingColumnKind.Volume:
                        range.Style.Numberformat.Format = "#,##0.0;-#,##0.0;\"-\"";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                        break;
                    case MappingColumnKind.Carbon:
                        // Carbon and Cost use a plain two-decimal format without the dash section,
                        // so zero shows "0.00". Cost cells are centred rather than right-aligned.
                        range.Style.Numberformat.Format = "0.00";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                        break;
                    case MappingColumnKind.Cost:
                        range.Style.Numberformat.Format = "0.00";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        break;
                    case MappingColumnKind.Percent:
                        // One-decimal percent with zero as a dash: 0.125 shows "12.5%", 0 shows
                        // "-".
                        range.Style.Numberformat.Format = "0.0%;-0.0%;\"-\"";
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                        // Kinds with no case here, Text and Status among them, keep whatever
                        // format and alignment the cells already have.
                        break;
                }
            }
        }

        // ================================================================ LEGEND

        private static void WriteLegend(ExcelWorksheet ws, MappingExportModel model, IReadOnlyList<MappingExportColumn> columns)
        {
            ws.Cells.Style.Font.Name = "Calibri";
            ws.Cells.Style.Font.Size = 10;
            ws.View.ShowGridLines = false;

            // The sheet name doubles as the title. Three columns wide, to match the Column,
            // Meaning and Band table at the end.
            Title(ws, 1, LegendSheet, "How to read the Material Mapping sheet", 3);

            // Sections follow from row 4; each later section starts two rows after the previous
            // one ends.
            int row = 4;
            Section(ws, row, "Status");
            (MappingStatusKind Kind, string Note)[] statuses =
            {
                (MappingStatusKind.Verified, "Matched to a real database record."),
                (MappingStatusKind.Override, "Set by hand, not by a match."),
                (MappingStatusKind.ClassAverage, "Only a class-level average is available, no real record yet."),
                (MappingStatusKind.Unmapped, "Nothing looked up yet, or no saved source for the value (the Carbon source column then reads Unknown)."),
            };
            // Each status row uses the same Palette and StatusLabel as the mapping sheet's status
            // cells, so the swatch here looks like the one in the table.
            foreach ((var kind, string note) in statuses)
            {
                row++;
                var palette = Palette(kind);
                ws.Cells[row, 1].Value = MappingExportBuilder.StatusLabel(kind);
                Fill(ws.Cells[row, 1], palette.Tint);
                ws.Cells[row, 1].Style.Font.Color.SetColor(palette.Text);
                ws.Cells[row, 1].Style.Font.Bold = true;
                ws.Cells[row, 2].Value = note;
            }

            row += 2;
            Section(ws, row, "Match score");
            (string Range, string Tint, string Note)[] bands =
            {
                ("0.80 to 1.00", "#BFE3CC", "Strong match."),
                ("0.65 to 0.79", "#E8EEBD", "Good match. A correct match usually scores 0.5 to 0.8."),
                ("0.50 to 0.64", "#FDE9B8", "Check the Needs review column."),
                ("below 0.50", "#F4B6B0", "Weak match, review before sign-off."),
            };
            // These ranges and tints repeat the limits and hex values in ColorScale. Changing a
            // band means changing both places for the Legend to stay true.
            foreach ((string range, string tint, string note) in bands)
            {
                row++;
                ws.Cells[row, 1].Value = range;
                Fill(ws.Cells[row, 1], Hex(tint));
                ws.Cells[row, 1].Style.Font.Bold = true;
                ws.Cells[row, 2].Value = note;
            }
            row++;
            ws.Cells[row, 1].Value = "A score from 0 to 1 from a fixed formula, not a probability (attributes 40%, name 40%, database quality 20%). The Cost match score is shaded the same way and rates the price match instead. A blank cell means the row has no value to rate.";
            // The merge gives the wrapped note the width of two columns. Its row height is fixed
            // at 28 because Excel does not auto-fit merged cells.
            ws.Cells[row, 1, row, 2].Merge = true;
            ws.Cells[row, 1].Style.WrapText = true;
            ws.Cells[row, 1].Style.Font.Italic = true;
            ws.Cells[row, 1].Style.Font.Color.SetColor(Faint);
            ws.Row(row).Height = 28;

            row += 2;
            Section(ws, row, "Marks");
            (string Mark, string Meaning)[] marks =
            {
                ("Green figure", "The ECI, in the unit beside it."),
                ("Grey italic figure", "An Instance or Layer row with no ECI of its own shows its Type row's value."),
                ("Amber text", "An estimate, or a match that needs review, with the reason in the Needs review column."),
                ("Outdated mapping", "The saved mapping is older than 30 days. Run Lookup again to refresh it."),
                ("-", "No value."),
                ("Grey group row", "A category and its totals: elements, volume, carbon identified, cost identified, unassigned volume, carbon and share. Click the outline buttons at the left edge to fold a category away."),
                ("Cost", $"In {model.CurrencySymbol} per m³, the currency selected in the app when the file was made. No price means no price was found or set for the row."),
            };
            foreach ((string mark, string meaning) in marks)
            {
                row++;
                ws.Cells[row, 1].Value = mark;
                ws.Cells[row, 1].Style.Font.Bold = true;
                ws.Cells[row, 2].Value = meaning;
            }
            // Offsets count back from the last mark row. With seven marks ending on row r, the
            // first sits on r - 6, so +1, +2 and +3 colour the first three marks green, slate
            // italic and amber. Reordering the array changes which mark gets which look.
            ws.Cells[row - marks.Length + 1, 1].Style.Font.Color.SetColor(Green);
            ws.Cells[row - marks.Length + 2, 1].Style.Font.Color.SetColor(Slate);
            ws.Cells[row - marks.Length + 2, 1].Style.Font.Italic = true;
            ws.Cells[row - marks.Length + 3, 1].Style.Font.Color.SetColor(Amber);

            row += 2;
            Section(ws, row, "Totals");
            string[] totals =
            {
                "Status is the carbon step's state, the same one the table's status icon shows. Elements are counted as the table counts them: on Type rows, and an Instance row with a value of its own takes its elements over from its Type row, so none is counted twice. Volume and carbon are counted on Type rows only.",
                "Carbon is volume x ECI, or volume x density x ECI for a per-kg factor. Per-m² and per-metre factors need the real area or length and show a dash here; the analysis uses them.",
                "Each mapping row lands in exactly one status, so the four counts on the Summary sheet add up to the number of rows.",
                "Source names come from the matched record itself, never from the database filter in the app: searching \"Combined (All Databases)\" is only the scope. A mapping saved before its source was kept reads \"Source not recorded. Run Lookup again to fill it.\" \"Class estimate (Concrete)\" names the class whose average is used. Prices name the vendor or list they come from, and Mapped on is the day the value was taken.",
            };
            foreach (string note in totals)
            {
                row++;
                ws.Cells[row, 1].Value = note;
                ws.Cells[row, 1, row, 2].Merge = true;
                ws.Cells[row, 1].Style.WrapText = true;
                // The height is a rough fit by length: notes over 150 characters get two lines
                // (28) and shorter ones one line (16), since merged cells are not auto-sized.
                ws.Row(row).Height = note.Length > 150 ? 28 : 16;
            }

            row += 2;
            Section(ws, row, "Sorting and filtering");
            row++;
            // Describes the grey rows on the mapping sheet. The hidden Category copy in each grey
            // row is what lets a Category filter keep it.
            ws.Cells[row, 1].Value = "Use the filter buttons on the header row; a filter on Category keeps each category's grey row with its mappings. Sorting would move the grey category rows, so to sort, copy the sheet and delete those rows first.";
            ws.Cells[row, 1, row, 2].Merge = true;
            ws.Cells[row, 1].Style.WrapText = true;
            ws.Row(row).Height = 42;

            row += 2;
            Section(ws, row, "Columns");
            row++;
            // Header right-aligns every heading after the first, so the Meaning heading is set
            // back to left over its text.
            Header(ws, row, 1, ["Column", "Meaning"]);
            ws.Cells[row, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
            // The Band heading is added separately and styled with StyleHeader alone, so it keeps
            // the default alignment.
            ws.Cells[row, 3].Value = "Band";
            StyleHeader(ws.Cells[row, 3]);
            // One row per mapping column in sheet order, giving its header, description and band
            // name, with the description wrapped in the wide second column.
            foreach (var column in columns)
            {
                row++;
                ws.Cells[row, 1].Value = column.Header;
                ws.Cells[row, 1].Style.Font.Bold = true;
                ws.Cells[row, 2].Value = column.Description;
                ws.Cells[row, 3].Value = BandLabel(column.Group);
                ws.Cells[row, 3].Style.Font.Color.SetColor(Slate);
                ws.Cells[row, 2].Style.WrapText = true;
                ws.Cells[row, 1, row, 3].Style.VerticalAlignment = ExcelVerticalAlignment.Top;
                ws.Cells[row, 1, row, 3].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                ws.Cells[row, 1, row, 3].Style.Border.Bottom.Color.SetColor(GroupFill);
            }

            ws.Column(1).Width = 24;
            ws.Column(2).Width = 110;
            ws.Column(3).Width = 28;
            Landscape(ws);
        }

        // ================================================================= STYLE

        private static string ProjectLine(MappingExportModel model)
        {
            // A blank project name falls back to "BrasaVan". The month name in the export time
            // follows the current culture.
            string name = string.IsNullOrWhiteSpace(model.ProjectName) ? "BrasaVan" : model.ProjectName;
            // ExportedAt is formatted with the current culture: day, short month name, four-digit
            // year and 24-hour time.
            return $"{name}  ·  exported {model.ExportedAt:d MMM yyyy HH:mm}  ·  costs in {model.CurrencySymbol}";
        }

        private static void Title(ExcelWorksheet ws, int row, string title, string subtitle, int colCount)
        {
            // The navy fill covers two rows across colCount columns. The title goes on the first
            // row and the subtitle on the second, both in column 1.
            Fill(ws.Cells[row, 1, row + 1, colCount], Navy);
            ws.Cells[row, 1].Value = title;
            ws.Cells[row, 1].Style.Font.Size = 17;
            ws.Cells[row, 1].Style.Font.Bold = true;
            ws.Cells[row, 1].Style.Font.Color.SetColor(Color.White);
            ws.Cells[row + 1, 1].Value = subtitle;
            ws.Cells[row + 1, 1].Style.Font.Color.SetColor(Hex("#B9C4D6"));
            ws.Row(row).Height = 28;
            ws.Row(row + 1).Height = 18;
            ws.Cells[row, 1, row + 1, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        }

        private static void Section(ExcelWorksheet ws, int row, string text)
        {
            ws.Cells[row, 1].Value = text;
            ws.Cells[row, 1].Style.Font.Bold = true;
            ws.Cells[row, 1].Style.Font.Size = 12;
            ws.Cells[row, 1].Style.Font.Color.SetColor(Ink);
        }

        private static void Header(ExcelWorksheet ws, int row, int firstCol, string[] heads)
        {
            for (int i = 0; i < heads.Length; i++) ws.Cells[row, firstCol + i].Value = heads[i];
            StyleHeader(ws.Cells[row, firstCol, row, firstCol + heads.Length - 1]);
            // With a single heading nothing is right-aligned; otherwise every heading after the
            // first is, to sit over numbers.
            if (heads.Length > 1) ws.Cells[row, firstCol + 1, row, firstCol + heads.Length - 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            ws.Cells[row, firstCol, row, firstCol + heads.Length - 1].Style.WrapText = true;
        }

        private static void StyleHeader(ExcelRange range)
        {
            Fill(range, HeaderFill);
            range.Style.Font.Bold = true;
            range.Style.Font.Color.SetColor(Slate);
            range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            range.Style.Border.Bottom.Color.SetColor(Line);
        }

        private static void TotalRow(ExcelWorksheet ws, int row, int firstCol, int colCount)
        {
            // Covers colCount columns starting at firstCol, with bold ink text, a slate rule above
            // and the light header fill.
            var range = ws.Cells[row, firstCol, row, firstCol + colCount - 1];
            range.Style.Font.Bold = true;
            range.Style.Font.Color.SetColor(Ink);
            range.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            range.Style.Border.Top.Color.SetColor(Slate);
            Fill(range, HeaderFill);
        }

        private static void Fill(ExcelRange range, Color color)
        {
            // The pattern type is set before the colour because EPPlus applies a background colour
            // only to a patterned fill.
            range.Style.Fill.PatternType = ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(color);
        }

        private static void DataBar(ExcelRange cell, Color color)
        {
            // The fixed minimum of 0 and maximum of 1 make bar length absolute. A share of 0.25
            // fills a quarter of the cell whatever the other values are, instead of being scaled
            // to the largest value in the range.
            var bar = cell.ConditionalFormatting.AddDatabar(color);
            bar.LowValue.Type = eExcelConditionalFormattingValueObjectType.Num;
            bar.LowValue.Value = 0;
            bar.HighValue.Type = eExcelConditionalFormattingValueObjectType.Num;
            bar.HighValue.Value = 1;
        }

        private static void Landscape(ExcelWorksheet ws)
        {
            ws.PrinterSettings.Orientation = eOrientation.Landscape;
            ws.PrinterSettings.PaperSize = ePaperSize.A4;
            // Fits one page wide. FitToHeight 0 leaves the page count in height free, so wide
            // tables shrink sideways while long ones run over several pages.
            ws.PrinterSettings.FitToPage = true;
            ws.PrinterSettings.FitToWidth = 1;
            ws.PrinterSettings.FitToHeight = 0;
        }

        /// <summary>
        /// Any group other than Mapping, Carbon and Cost falls to the last arm, so a new group
        /// shows as QUANTITIES until it gets its own case. BandColor and BandTint below follow the
        /// same pattern.
        /// </summary>
        private static string BandLabel(MappingColumnGroup group) => group switch
        {
            MappingColumnGroup.Mapping => "MAPPING",
            MappingColumnGroup.Carbon => "CARBON",
            MappingColumnGroup.Cost => "COST",
            _ => "QUANTITIES",
        };

        private static Color BandColor(MappingColumnGroup group) => group switch
        {
            MappingColumnGroup.Mapping => Navy,
            MappingColumnGroup.Carbon => Hex("#1F7A4D"),
            MappingColumnGroup.Cost => Hex("#3A6489"),
            _ => Hex("#475569"),
        };

        private static Color BandTint(MappingColumnGroup group) => group switch
        {
            MappingColumnGroup.Mapping => Hex("#E8EBF1"),
            MappingColumnGroup.Carbon => Hex("#E3F2EA"),
            MappingColumnGroup.Cost => Hex("#E3EDF6"),
            _ => Hex("#EEF1F5"),
        };

        /// <summary>
        /// Conditional fill bands on a 0-1 match score column: strong, good,
        /// needs check and weak.
        /// </summary>
        private static void ColorScale(ExcelRange range)
        {
            // The address of the range's top-left cell, written without $ signs so Excel reads it
            // relatively and shifts it to each cell the rule covers.
            string anchor = range.Start.Address;
            // Invariant culture keeps a dot as the decimal separator in the formula text. Under a
            // comma culture, 0.8 would otherwise be written "0,8" in the formula.
            string strong = 0.8.ToString(CultureInfo.InvariantCulture);
            string good = 0.65.ToString(CultureInfo.InvariantCulture);
            string needsCheck = 0.5.ToString(CultureInfo.InvariantCulture);
            // ISNUMBER keeps blank and text cells out of every band; otherwise an empty cell would
            // count as 0 and land in the weak band. The four ranges do not overlap: 0.72 passes
            // only the second rule and 0.5 only the third.
            Band(range, $"AND(ISNUMBER({anchor}),{anchor}>={strong})", "#BFE3CC");
            Band(range, $"AND(ISNUMBER({anchor}),{anchor}>={good},{anchor}<{strong})", "#E8EEBD");
            Band(range, $"AND(ISNUMBER({anchor}),{anchor}>={needsCheck},{anchor}<{good})", "#FDE9B8");
            Band(range, $"AND(ISNUMBER({anchor}),{anchor}<{needsCheck})", "#F4B6B0");
        }

        private static void Band(ExcelRange range, string formula, string tint)
        {
            // Each band is its own expression rule on the same range, filling the cell with the
            // tint when its formula is true.
            var rule = range.ConditionalFormatting.AddExpression();
            rule.Formula = formula;
            rule.Style.Fill.PatternType = ExcelFillStyle.Solid;
            rule.Style.Fill.BackgroundColor.Color = Hex(tint);
        }

        /// <summary>
        /// Returns the cell fill tint, the text colour and the data-bar colour for a status.
        /// Unmapped and any other kind fall to the grey last arm.
        /// </summary>
        private static (Color Tint, Color Text, Color Bar) Palette(MappingStatusKind kind) => kind switch
        {
            MappingStatusKind.Verified => (Hex("#E3F2EA"), Hex("#1E7A4C"), Hex("#2D9A63")),
            MappingStatusKind.Override => (Hex("#E3EDF6"), Hex("#3A6489"), Hex("#4B7CA8")),
            MappingStatusKind.ClassAverage => (Hex("#FDF1DC"), Hex("#B45309"), Hex("#D97706")),
            _ => (Hex("#EEF1F5"), Hex("#64748B"), Hex("#CBD5E1")),
        };

        /// <summary>
        /// Parses "#RRGGBB" strings into System.Drawing colours for EPPlus.
        /// </summary>
        private static Color Hex(string hex) => ColorTranslator.FromHtml(hex);
    }
}
