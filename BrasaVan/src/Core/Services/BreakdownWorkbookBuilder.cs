/*
 * Builds the "Data Breakdown" worksheet in an EPPlus package. AddSheet writes a dark title block,
 * a header row taken from Headers, one row per category and a closing total row. Each row's
 * derived columns come from Derive, measured against the Total of all rows. Column positions are
 * fixed by the order of Headers, and the number-format ranges in AddSheet rely on that same order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using BrasaVan.Sustainability.Contracts.Export;

namespace BrasaVan.Core.Services
{
    /// <summary>One category row for the workbook. <see cref="Category"/> already carries the label
    /// exactly as the dashboard displays it. <see cref="MaterialCost"/> is construction cost;
    /// <see cref="OperationalCost"/> and <see cref="TotalCost"/> are written as given.</summary>
    public sealed class BreakdownExportRow
    {
        public string Category { get; set; }
        public int Elements { get; set; }
        public double CarbonKg { get; set; }
        public double VolumeM3 { get; set; }
        /// <summary>
        /// Used as the denominator of the cost share. A row with zero here gets no carbon / cost
        /// ratio.
        /// </summary>
        public double MaterialCost { get; set; }
        public double TotalCost { get; set; }
        public double OperationalCost { get; set; }
    }

    /// <summary>Writes the "Data Breakdown" sheet: one row per category plus a total row,
    /// with carbon and cost shares, ECI and the carbon / cost ratio. Pass
    /// <c>SustainabilityExportMuseConfig.CurrencySymbol</c> as the currency symbol, and set
    /// <see cref="BreakdownExportRow.OperationalCost"/> and <see cref="BreakdownExportRow.TotalCost"/>
    /// if the caller tracks them.</summary>
    public static class BreakdownWorkbookBuilder
    {
        public const string SheetName = "Data Breakdown";
        /// <summary>
        /// Data starts on the row after this one, and FreezePanes splits the sheet at that same
        /// row.
        /// </summary>
        public const int HeaderRow = 4;   // row 1 title, 2 subtitle, 3 gap

        // 0 shows "-" rather than "0". A column of dashes reads as "not computed" and a column
        // of zeros reads as "computed, got zero".
        public const string Whole   = "#,##0;-#,##0;\"-\"";
        public const string Volume  = "#,##0.00;-#,##0.00;\"-\"";
        /// <summary>
        /// Derive returns fractions, not percentages, so a share of 0.25 shows as 25.0%.
        /// </summary>
        public const string Percent = "0.0%";
        /// <summary>
        /// A ratio of 1.5 shows as 1.50x.
        /// </summary>
        public const string Ratio   = "0.00\"x\"";

        // ---- maths, isolated so it is unit-testable without a workbook -----------------------

        public static Derived Derive(BreakdownExportRow row, BreakdownExportRow total)
        {
            // If the total is zero the share becomes 0 instead of dividing by zero. For example, a
            // row with 300 kg of a 1200 kg total gives 0.25.
            var carbonShare = total.CarbonKg  > 0 ? row.CarbonKg  / total.CarbonKg  : 0;
            var costShare   = total.MaterialCost > 0 ? row.MaterialCost / total.MaterialCost : 0;
            // HasRatio is true only when the row's material cost is positive and the total is
            // positive. With carbon share 0.25 and cost share 0.125, the ratio is 2.0, meaning the
            // category's carbon share is twice its cost share.
            var hasCost     = costShare > 0;
            return new Derived
            {
                CarbonShare = carbonShare,
                CostShare   = costShare,
                Eci         = row.VolumeM3 > 0 ? row.CarbonKg / row.VolumeM3 : 0,
                HasRatio    = hasCost,
                Ratio       = hasCost ? carbonShare / costShare : 0
            };
        }

        /// <summary>
        /// Sums every numeric field. An empty list gives all zeros, and then Derive returns zero
        /// shares.
        /// </summary>
        public static BreakdownExportRow Total(IReadOnlyList<BreakdownExportRow> rows) => new BreakdownExportRow
        {
            Category        = "Total",
            Elements        = rows.Sum(r => r.Elements),
            CarbonKg        = rows.Sum(r => r.CarbonKg),
            VolumeM3        = rows.Sum(r => r.VolumeM3),
            MaterialCost    = rows.Sum(r => r.MaterialCost),
            TotalCost       = rows.Sum(r => r.TotalCost),
            OperationalCost = rows.Sum(r => r.OperationalCost)
        };

        /// <summary>Column headers. Swap <paramref name="symbol"/> for
        /// <c>SustainabilityExportMuseConfig.CurrencySymbol</c>.</summary>
        public static string[] Headers(string symbol) => new[]
        {
            "Category", "Elements (count)", "Carbon (kgCO₂e)", "Carbon share (%)", "Volume (m³)",
            "ECI (kgCO₂e/m³)", $"Material cost ({symbol})", "Cost share (%)",
            $"Total cost ({symbol})", $"Operational cost ({symbol})", "Carbon / cost ratio (x)"
        };

        /// <summary>
        /// The invariant culture keeps the month abbreviation and digits the same whatever culture
        /// the machine uses.
        /// </summary>
        public static string Subtitle(string project, DateTime exportedAt, string symbol)
            => $"{project}  ·  exported {exportedAt.ToString("d MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture)}  ·  costs in {symbol}";

        // ---- rendering -----------------------------------------------------------------------

        public static ExcelWorksheet AddSheet(ExcelPackage package, IReadOnlyList<BreakdownExportRow> rows,
            string project, DateTime exportedAt, string symbol)
        {
            var ws = package.Workbook.Worksheets.Add(SheetName);
            ws.View.ShowGridLines = false;
            ws.Cells.Style.Font.Name = "Calibri";
            ws.Cells.Style.Font.Size = 10;

            var headers = Headers(symbol);
            // The column count sets how wide the title fill, header styling and total-row styling
            // reach.
            var cols = headers.Length;

            var ink = System.Drawing.ColorTranslator.FromHtml("#1A2436");
            var ink2 = System.Drawing.ColorTranslator.FromHtml("#64748B");
            var rule = System.Drawing.ColorTranslator.FromHtml("#E2E8F0");

            // title block
            ws.Cells[1, 1, 2, cols].Style.Fill.PatternType = ExcelFillStyle.Solid;
            // The fill spans rows 1–2 across every column, but text goes only in column A.
            ws.Cells[1, 1, 2, cols].Style.Fill.BackgroundColor.SetColor(ink);
            ws.Cells[1, 1].Value = "Data breakdown by category";
            ws.Cells[1, 1].Style.Font.Size = 17;
            ws.Cells[1, 1].Style.Font.Bold = true;
            ws.Cells[1, 1].Style.Font.Color.SetColor(Color.White);
            ws.Cells[2, 1].Value = Subtitle(project, exportedAt, symbol);
            ws.Cells[2, 1].Style.Font.Color.SetColor(System.Drawing.ColorTranslator.FromHtml("#B9C4D6"));
            ws.Row(1).Height = 28;
            ws.Row(2).Height = 18;

            // header row
            for (int c = 0; c < cols; c++) ws.Cells[HeaderRow, c + 1].Value = headers[c];
            var head = ws.Cells[HeaderRow, 1, HeaderRow, cols];
            head.Style.Font.Bold = true;
            head.Style.Font.Color.SetColor(ink2);
            head.Style.Fill.PatternType = ExcelFillStyle.Solid;
            head.Style.Fill.BackgroundColor.SetColor(System.Drawing.ColorTranslator.FromHtml("#F8FAFC"));
            head.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            head.Style.Border.Bottom.Color.SetColor(rule);
            head.Style.WrapText = true;
            head.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            ws.Row(HeaderRow).Height = 32;
            ws.Cells[HeaderRow, 2, HeaderRow, cols].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            // Computed before any WriteRow call because the local WriteRow captures it. Every
            // row's shares are taken against this total.
            var total = Total(rows);
            int r0 = HeaderRow + 1;
            int r = r0;
            foreach (var item in rows) WriteRow(r++, item);
            // When the list is empty, lastData equals HeaderRow and the total row follows the
            // header directly.
            int lastData = r - 1;

            // total row — written from the summed values
            int totalRow = lastData + 1;
            // Written through the same WriteRow, so when the totals are positive its shares come
            // out as 100% and its ratio as 1.00x.
            WriteRow(totalRow, total);
            var tot = ws.Cells[totalRow, 1, totalRow, cols];
            tot.Style.Font.Bold = true;
            tot.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            tot.Style.Border.Top.Color.SetColor(ink);

            int lastRow = totalRow;
            int first = r0;
            // These column numbers must match the order in Headers. ECI shares column 6's Whole
            // format, so it is shown rounded to a whole number.
            ws.Cells[first, 2, lastRow, 3].Style.Numberformat.Format = Whole;    // elements, carbon
            ws.Cells[first, 4, lastRow, 4].Style.Numberformat.Format = Percent;  // carbon share
            ws.Cells[first, 5, lastRow, 5].Style.Numberformat.Format = Volume;   // volume
            ws.Cells[first, 6, lastRow, 7].Style.Numberformat.Format = Whole;    // ECI, material cost
            ws.Cells[first, 8, lastRow, 8].Style.Numberformat.Format = Percent;  // cost share
            ws.Cells[first, 9, lastRow, 10].Style.Numberformat.Format = Whole;   // totals
            ws.Cells[first, 11, lastRow, 11].Style.Numberformat.Format = Ratio;

            // The filter range stops at lastData, so sorting or filtering leaves the total row
            // out. It is skipped when there are no data rows.
            if (lastData >= first) ws.Cells[HeaderRow, 1, lastData, cols].AutoFilter = true;
            // Keeps the title, the header and column A in view while scrolling.
            ws.View.FreezePanes(r0, 2);
            ws.Column(1).Width = 30;
            for (int c = 2; c <= cols; c++) ws.Column(c).Width = 17;
            return ws;

            void WriteRow(int row, BreakdownExportRow item)
            {
                var d = Derive(item, total);
                // The category text goes through ExportTextGuard.Clean before it reaches the cell.
                ws.Cells[row, 1].Value = BrasaVan.Sustainability.Contracts.Export.ExportTextGuard.Clean(item.Category); ws.Cells[row, 2].Value = item.Elements;
                ws.Cells[row, 3].Value = item.CarbonKg;            ws.Cells[row, 4].Value = d.CarbonShare;
                ws.Cells[row, 5].Value = item.VolumeM3;            ws.Cells[row, 6].Value = d.Eci;
                ws.Cells[row, 7].Value = item.MaterialCost;        ws.Cells[row, 8].Value = d.CostShare;
                ws.Cells[row, 9].Value = item.TotalCost;           ws.Cells[row, 10].Value = item.OperationalCost;
                // A category without material cost gets no ratio
                if (d.HasRatio) ws.Cells[row, 11].Value = d.Ratio;
            }
        }

        /// <summary>
        /// A mutable holder returned by Derive. Ratio carries meaning only when HasRatio is true.
        /// </summary>
        public sealed class Derived
        {
            public double CarbonShare, CostShare, Eci, Ratio;
            public bool   HasRatio;
        }
    }
}
