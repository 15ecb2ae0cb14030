/*
 * Builds one Excel workbook from a set of material database clients and saves it to outputPath.
 * ExportAllAsync reads every source at once: EC3 may come from a JSON file kept under
 * ApplicationData, and other sources go through FetchAllOrSeededAsync, which falls back to keyword
 * searches when an empty query returns nothing. Once all reads end, each source gets a sheet of
 * its materials, or an error sheet if it failed. A Summary sheet is then added, moved to the
 * front, and the package is swept and saved. ExportSummary collects seconds, counts, cache times
 * and errors per source name, and the concurrent reads write to it under locks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;

namespace BrasaVan.Core.Services
{
    public static class DataSourceExcelExportService
    {
        /// <summary>
        /// Returned to the caller and filled as the export runs, keyed by each client's
        /// DatabaseName. SourceCachedAt only gets an entry when EC3 was read from the kept file.
        /// Errors holds the raw exception message, while the error sheet shows the guarded reason.
        /// </summary>
        public class ExportSummary
        {
            public Dictionary<string, double> SourceSeconds { get; } = new Dictionary<string, double>();
            public Dictionary<string, DateTime> SourceCachedAt { get; } = new Dictionary<string, DateTime>();
            public Dictionary<string, int> SourceCounts { get; } = new Dictionary<string, int>();
            public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
            public double TotalSeconds { get; set; }
            public string OutputPath { get; set; }
        }

        /// <summary>
        /// Sources that answer an empty query with nothing are retried with material words covering the
        /// construction materials, and the hits are kept; the status then says the sheet was seeded by keyword, so nobody reads the
        /// result as the database's entire catalogue.
        /// </summary>
        private static readonly string[] SeedClassKeywords =
        {
            "concrete", "cement", "beton", "reinforced", "cast",
            "steel", "stahl", "metal", "rebar", "reinforcement", "iron",
            "timber", "wood", "holz", "glulam", "clt", "lvl", "lumber", "plywood",
            "alumin",
            "brick", "block", "masonry", "clay", "ceramic",
            "glass", "glazing",
            "insulation", "mineral wool", "rockwool", "glasswool", "xps", "eps", "foam",
            "gypsum", "plaster", "drywall"
        };

        /// <summary>
        /// Limits each keyword search. With the default maxPerSource of 5000, Math.Min gives 250,
        /// so the 37 keywords can return up to 9250 hits before the merge by name and the final
        /// trim to 5000.
        /// </summary>
        private const int PerKeywordCap = 250;

        /// <summary>
        /// Environdec's terms do not allow copying the whole database, so it is held out of the export and the Summary sheet names why.
        /// </summary>
        private static bool IsEnvirondec(IMaterialDatabaseClient c)
            => string.Equals(c?.DatabaseName, "EPD International (Environdec)", StringComparison.Ordinal);

        /// <summary>
        /// A null clients list is treated as empty, which yields a workbook with only the Summary
        /// sheet. The method waits for every source to finish reading before it writes any sheet,
        /// so sheet order follows client order, not finish order.
        /// </summary>
        public static async Task<ExportSummary> ExportAllAsync(
            IEnumerable<IMaterialDatabaseClient> clients,
            string outputPath,
            int maxPerSource = 5000,
            IProgress<string> progress = null,
            string projectName = null,
            bool refreshEc3 = false)
        {
            // Taken once, so every sheet title and every Summary row shows the same export time.
            var exportedAt = DateTime.Now;
            var clientList = (clients ?? Enumerable.Empty<IMaterialDatabaseClient>()).Where(c => !IsEnvirondec(c)).ToList();
            // Checked against the unfiltered list, so the Summary can say Environdec was held out
            // and not just missing.
            bool environdecLeftOut = (clients ?? Enumerable.Empty<IMaterialDatabaseClient>()).Any(IsEnvirondec);
            var summary = new ExportSummary();

            // An empty directory part means outputPath is a bare file name, so nothing is created
            // and the file lands in the current directory.
            string dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (var package = new ExcelPackage())
            {
                // Rows are appended in client order, followed by the EC3 and Environdec
                // placeholder rows when they apply.
                var summaryRows = new List<(string Source, int Count, string Status, double Seconds)>();

                // Every source is read at the same time instead of queueing one behind another.
                // Each source's read time is counted by itself and shown on the Summary sheet.
                var total = Stopwatch.StartNew();
                // Incremented with Interlocked because the fetch tasks can finish on different
                // threads.
                int finished = 0;
                // A kept EC3 answer is used unless refreshEc3 asks again.
                var fetches = clientList.Select(async client =>
                {
                    // One clock per source, so a slow source does not inflate the time shown for
                    // the others.
                    var clock = Stopwatch.StartNew();
                    try
                    {
                        // EC3 is recognised by a case-insensitive "EC3" anywhere in the name. The
                        // same test decides whether the EC3 placeholder row is added later.
                        bool isEc3 = (client.DatabaseName ?? string.Empty).IndexOf("EC3", StringComparison.OrdinalIgnoreCase) >= 0;
                        // A cache hit also marks the result as seeded. This is harmless because
                        // the status check looks at SourceCachedAt first, so a cached EC3 row
                        // reads "kept from …" rather than "seeded by class keyword".
                        if (isEc3 && !refreshEc3 && TryReadEc3Cache(out var cached, out var cachedAt))
                        {
                            // Locked because several fetch tasks may write the dictionary at the
                            // same time.
                            lock (summary.SourceCachedAt) { summary.SourceCachedAt[client.DatabaseName] = cachedAt; }
                            // The cast to a nullable tuple gives every return in the lambda the
                            // same type, and the catch returns null in that slot.
                            return (client, fetched: ((List<MaterialData> Materials, bool Seeded)?)(cached, true), ex: (Exception)null);
                        }

                        var fetched = await FetchAllOrSeededAsync(client, maxPerSource);
                        // Only a non-empty answer is written, so an empty EC3 reply never replaces
                        // a kept file that still holds data.
                        if (isEc3 && fetched.Materials.Count > 0) WriteEc3Cache(fetched.Materials);
                        return (client, fetched, ex: (Exception)null);
                    }
                    catch (Exception ex)
                    {
                        // The exception is caught and returned instead of thrown, so one failing
                        // source cannot fault Task.WhenAll and lose the results of the others.
                        return (client, fetched: ((List<MaterialData> Materials, bool Seeded)?)null, ex);
                    }
                    finally
                    {
                        // Runs on a cache hit, a live read and a failure alike, so every client
                        // that started gets a time entry and a progress report.
                        int done = Interlocked.Increment(ref finished);
                        lock (summary.SourceSeconds) { summary.SourceSeconds[client.DatabaseName] = Math.Round(clock.Elapsed.TotalSeconds, 1); }
                        // Seconds per source are shown on the Summary sheet too; a stall names its source in the log.
                        DalmeZa.DortaRex.Instance.Info($"[DataSourceExport] {client.DatabaseName} read in {clock.Elapsed.TotalSeconds:F1} s ({done} of {clientList.Count})");
                        progress?.Report($"Exporting data sources: {done} of {clientList.Count} read ({client.DatabaseName}, {clock.Elapsed.TotalSeconds:F0} s)…");
                    }
                }).ToList();
                // Task.WhenAll returns results in the order of the fetches list, which is
                // clientList order.
                foreach (var (client, fetched, ex) in await Task.WhenAll(fetches))
                {
                    var sheetName = SanitizeSheetName(client.DatabaseName);

                    if (ex is null)
                    {
                        // Safe when ex is null, because every path in the lambda that leaves ex
                        // null also sets fetched.
                        var (materials, seeded) = fetched.Value;
                        CreateSourceSheet(package, sheetName, client.DatabaseName, materials, exportedAt, projectName);
                        // No lock is needed here, since all fetch tasks have completed before this
                        // loop starts.
                        var status = summary.SourceCachedAt.TryGetValue(client.DatabaseName, out var cachedWhen)
                            ? $"OK (kept from {cachedWhen:d MMM yyyy}; Export with refresh to ask again)"
                            : seeded ? "OK (seeded by class keyword)" : "OK";
                        summaryRows.Add((client.DatabaseName, materials.Count, status, SecondsOf(summary, client.DatabaseName)));
                        summary.SourceCounts[client.DatabaseName] = materials.Count;
                    }
                    else
                    {
                        DalmeZa.DortaRex.Instance.Error($"[DataSourceExport] {client.DatabaseName} failed", ex);
                        // The sheet and the Summary show the guarded text, while summary.Errors
                        // keeps the raw ex.Message for the caller.
                        var reason = Sustainability.Contracts.Export.ExportTextGuard.ForError(ex);
                        CreateErrorSheet(package, sheetName, client.DatabaseName, reason);
                        summaryRows.Add((client.DatabaseName, 0, "Failed: " + reason, SecondsOf(summary, client.DatabaseName)));
                        summary.Errors[client.DatabaseName] = ex.Message;
                    }
                }

                progress?.Report("Writing the workbook.");

                // Without an access token EC3 is not among the clients, so the export names it here.
                if (!clientList.Any(c => (c.DatabaseName ?? string.Empty).IndexOf("EC3", StringComparison.OrdinalIgnoreCase) >= 0))
                    summaryRows.Add(("EC3 (Building Transparency)", 0,
                        "Not exported: it needs an access token. Mappings can still name it, as the server searches it.", 0));

                // The flag was set before filtering, so this row appears only when an Environdec
                // client was actually passed in.
                if (environdecLeftOut)
                    summaryRows.Add(("EPD International (Environdec)", 0,
                        "Not exported: its terms do not allow copying the whole database. Mappings can still name it per material.", 0));

                // Covers reading and sheet writing, but not the sweep or the file save that
                // follow.
                summary.TotalSeconds = Math.Round(total.Elapsed.TotalSeconds, 1);
                DalmeZa.DortaRex.Instance.Info($"[DataSourceExport] all sources read and written in {summary.TotalSeconds:F1} s");

                // Summary is created after all the source sheets, because it needs their rows and
                // times, so it is moved to the front afterwards.
                CreateSummarySheet(package, summaryRows, exportedAt, projectName, summary.TotalSeconds);
                package.Workbook.Worksheets.MoveToStart("Summary");

                // One repair pass over the whole package. The writers only mean to emit numbers and flags, but a value that loses its
                // type must not be able to make the workbook unsaveable.
                ExportWorkbookGuard.Sweep(package);

                // FileMode.Create overwrites an existing file. If saving throws, the exception
                // reaches the caller and OutputPath is never set.
                using (var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    package.SaveAs(stream);
            }

            summary.OutputPath = outputPath;
            return summary;
        }

        /// <summary>
        /// Asks the source for everything up to maxResults.
        /// <para>Some sources answer an empty query with nothing at all. Those are searched again once per class keyword,
        /// each capped at PerKeywordCap, and the hits are merged by name.</para>
        /// </summary>
        private static async Task<(List<MaterialData> Materials, bool Seeded)> FetchAllOrSeededAsync(
            IMaterialDatabaseClient client, int maxResults)
        {
            // Exceptions from this first call are not caught here. They reach ExportAllAsync and
            // turn the source into an error sheet.
            var direct = await client.SearchMaterialAsync(null, null, maxResults);
            if (direct != null && direct.Count > 0)
                return (direct, false);

            // Names are matched ignoring case, and a later keyword's hit replaces an earlier one
            // with the same name. For example, "Concrete C30" found by both "concrete" and
            // "cement" is kept once.
            var merged = new Dictionary<string, MaterialData>(StringComparer.OrdinalIgnoreCase);
            int perKeywordCap = Math.Min(maxResults, PerKeywordCap);

            foreach (var keyword in SeedClassKeywords)
            {
                List<MaterialData> hits;
                try { hits = await client.SearchMaterialAsync(keyword, null, perKeywordCap); }
                catch { continue; /* one keyword going bad should not void the whole source */ }
                if (hits == null) continue;

                foreach (var m in hits)
                {
                    // Unlike the direct path, the seeded path drops materials without a name,
                    // since the name is the merge key.
                    if (m == null || string.IsNullOrWhiteSpace(m.Name)) continue;
                    merged[m.Name] = m;
                }
            }

            // Seeded is reported as true even when every keyword search came back empty, so the
            // sheet then shows 0 records with the seeded status.
            var result = merged.Values.Take(maxResults).ToList();
            return (result, true);
        }

        /// <summary>
        /// The font is set on the whole sheet first, so the title cells' own size and colour
        /// override it. The band spans at least 6 columns, so the 5-column Summary still gets a
        /// 6-column band.
        /// </summary>
        private static void TitleBand(ExcelWorksheet ws, string title, string subtitle, int colCount)
        {
            ws.Cells.Style.Font.Name = "Calibri";
            ws.Cells.Style.Font.Size = 10;

            var band = ws.Cells[1, 1, 2, Math.Max(colCount, 6)];
            band.Style.Fill.PatternType = ExcelFillStyle.Solid;
            band.Style.Fill.BackgroundColor.SetColor(Navy);
            ws.Cells[1, 1].Value = title;
            ws.Cells[1, 1].Style.Font.Size = 17;
            ws.Cells[1, 1].Style.Font.Bold = true;
            ws.Cells[1, 1].Style.Font.Color.SetColor(Color.White);
            ws.Cells[2, 1].Value = subtitle;
            ws.Cells[2, 1].Style.Font.Color.SetColor(ColorTranslator.FromHtml("#B9C4D6"));
            ws.Row(1).Height = 28;
            ws.Row(2).Height = 18;
        }

        /// <summary>
        /// heads[0] goes in column 1, so column numbers are index plus one.
        /// </summary>
        private static void HeaderRow(ExcelWorksheet ws, int row, IList<string> heads)
        {
            for (int c = 0; c < heads.Count; c++) ws.Cells[row, c + 1].Value = heads[c];

            var range = ws.Cells[row, 1, row, heads.Count];
            range.Style.Font.Bold = true;
            range.Style.Font.Color.SetColor(Slate);
            range.Style.Fill.PatternType = ExcelFillStyle.Solid;
            range.Style.Fill.BackgroundColor.SetColor(HeaderFill);
            range.Style.WrapText = true;
            range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            range.Style.Border.Bottom.Color.SetColor(Line);
            ws.Row(row).Height = 30;
        }

        /// <summary>
        /// Falls back to "BrasaVan" when no project name is given, so the subtitle never starts
        /// empty.
        /// </summary>
        private static string ProjectLine(string projectName, DateTime exportedAt)
            => $"{(string.IsNullOrWhiteSpace(projectName) ? "BrasaVan" : projectName)}  ·  exported {exportedAt:d MMM yyyy HH:mm:ss}";

        /// <summary>
        /// Shared palette for the title band, headers, headline text and header border.
        /// </summary>
        private static readonly System.Drawing.Color Navy = ColorTranslator.FromHtml("#1A2436");
        private static readonly System.Drawing.Color Slate = ColorTranslator.FromHtml("#64748B");
        private static readonly System.Drawing.Color Ink = ColorTranslator.FromHtml("#1E293B");
        private static readonly System.Drawing.Color HeaderFill = ColorTranslator.FromHtml("#F8FAFC");
        private static readonly System.Drawing.Color Line = ColorTranslator.FromHtml("#E2E8F0");

        /// <summary>
        /// Layout is fixed: title in rows 1–2, headline in row 4, headers in row 6 and data from
        /// row 7.
        /// </summary>
        private static void CreateSummarySheet(ExcelPackage package,
            List<(string Source, int Count, string Status, double Seconds)> rows,
            DateTime exportedAt, string projectName, double totalSeconds)
        {
            var ws = package.Workbook.Worksheets.Add("Summary");
            ws.View.ShowGridLines = false;

            TitleBand(ws, "Carbon data sources", ProjectLine(projectName, exportedAt), 5);

            // Counts only rows with records. With three clients where one failed, plus the EC3
            // placeholder, the headline reads "2 of 4 sources exported".
            var ok = rows.Count(r => r.Count > 0);
            var all = rows.Sum(r => r.Count);

            ws.Cells[4, 1].Value =
                $"{ok:N0} of {rows.Count:N0} sources exported  ·  {all:N0} records  ·  {totalSeconds:N1} s in total";
            ws.Cells[4, 1].Style.Font.Bold = true;
            ws.Cells[4, 1].Style.Font.Size = 14;
            ws.Cells[4, 1].Style.Font.Color.SetColor(Ink);

            HeaderRow(ws, 6, new[] { "Data source", "Records", "Time (s)", "Status", "Exported at" });
            ws.Cells[6, 2, 6, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            int r = 7;
            foreach (var row in rows)
            {
                ws.Cells[r, 1].Value = row.Source;
                ws.Cells[r, 1].Style.Font.Bold = true;
                ws.Cells[r, 2].Value = row.Count;
                ws.Cells[r, 2].Style.Numberformat.Format = "#,##0";
                // Leaves the time blank for placeholder rows, which are not "OK" and have 0
                // seconds. A failed source that took time still shows its seconds.
                if (row.Status.StartsWith("OK", StringComparison.Ordinal) || row.Seconds > 0)
                    ws.Cells[r, 3].Value = row.Seconds;
                ws.Cells[r, 3].Style.Numberformat.Format = "0.0";
                ws.Cells[r, 4].Value = row.Status;
                bool good = row.Status.StartsWith("OK", StringComparison.Ordinal);
                ws.Cells[r, 4].Style.Font.Color.SetColor(ColorTranslator.FromHtml(good ? "#2D9A63" : "#B45309"));
                ws.Cells[r, 5].Value = exportedAt.ToString("yyyy-MM-dd HH:mm:ss");
                r++;
            }

            ws.Column(1).Width = 36;
            ws.Column(2).Width = 12;
            ws.Column(3).Width = 11;
            ws.Column(4).Width = 70;
            ws.Column(5).Width = 20;
            // Keeps rows 1–6 (title, headline and headers) in view while scrolling.
            ws.View.FreezePanes(7, 1);
        }

        /// <summary>
        /// Columns 1–5 are fixed material fields. Any further columns come from the keys parsed out
        /// of each material's Notes.
        /// </summary>
        private static void CreateSourceSheet(ExcelPackage package, string sheetName,
            string sourceLabel, List<MaterialData> materials, DateTime exportedAt, string projectName)
        {
            var ws = package.Workbook.Worksheets.Add(sheetName);
            ws.View.ShowGridLines = false;

            // Each material's Notes holds the source's own columns ("EPD Number: ...; EPD File URL: ...");
            // pull those out into their own columns instead of one opaque Notes blob.
            var extras = materials
                .Select(m => BrasaVan.Sustainability.Services.SourceNotesParser.Parse(m.Notes))
                .ToList();

            // Builds the union of all keys in first-seen order. A key that appears on only one
            // material still gets a column, left blank for the others.
            var extraHeads = new List<string>();
            foreach (var dict in extras)
                foreach (var kv in dict)
                    if (!extraHeads.Contains(kv.Key)) extraHeads.Add(kv.Key);
            // keep Notes last as a safety net for anything that did not match a known key
            if (extraHeads.Remove("Notes")) extraHeads.Add("Notes");

            // Column 3 (embodied carbon) and column 5 (density) are right-aligned and
            // number-formatted below, so their positions must stay fixed.
            var fixedHeads = new List<string> { "Name", "Category", "Embodied carbon", "Carbon unit", "Density (kg/m³)" };
            var heads = new List<string>(fixedHeads);
            heads.AddRange(extraHeads);

            TitleBand(ws, sourceLabel, $"{ProjectLine(projectName, exportedAt)}  ·  {materials.Count:N0} records", heads.Count);
            HeaderRow(ws, 4, heads);
            ws.Cells[4, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            ws.Cells[4, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;

            int row = 5;
            for (int i = 0; i < materials.Count; i++, row++)
            {
                var m = materials[i];
                ws.Cells[row, 1].Value = m.Name;
                ws.Cells[row, 2].Value = m.Category;
                ws.Cells[row, 3].Value = m.EmbodiedCarbon;
                ws.Cells[row, 4].Value = m.CarbonUnit;
                ws.Cells[row, 5].Value = m.Density;

                foreach (var kv in extras[i])
                {
                    // Extra columns start at 6, so the second extra heading lands in column 7.
                    int col = 6 + extraHeads.IndexOf(kv.Key);
                    ws.Cells[row, col].Value = kv.Value;
                    if (kv.Value is double)
                        ws.Cells[row, col].Style.Numberformat.Format = "#,##0.0000";
                }
            }

            // With no materials, row stays 5 and last becomes 4, so the filter covers just the
            // header row.
            var last = Math.Max(row - 1, 4);
            ws.Cells[5, 3, last, 3].Style.Numberformat.Format = "#,##0.000";
            ws.Cells[5, 5, last, 5].Style.Numberformat.Format = "#,##0.0";
            ws.Cells[4, 1, last, heads.Count].AutoFilter = true;
            // Freezes the header rows and the Name column.
            ws.View.FreezePanes(5, 2);
            // Auto-fits each column to between 10 and 60 characters for Name, and 10 to 45 for all
            // others.
            for (int c = 1; c <= heads.Count; c++) ws.Column(c).AutoFit(10, c == 1 ? 60 : 45);
        }

        /// <summary>
        /// Used in place of a source sheet when the read failed, under the same sanitized sheet
        /// name.
        /// </summary>
        private static void CreateErrorSheet(ExcelPackage package, string sheetName, string sourceLabel, string errorMessage)
        {
            var ws = package.Workbook.Worksheets.Add(sheetName);
            ws.Cells["A1"].Value = $"{sourceLabel}: export failed";
            ApplyHeaderStyle(ws.Cells["A1"], Color.FromArgb(220, 38, 38));
            ws.Cells["A2"].Value = errorMessage;
            ws.Column(1).Width = 90;
        }

        /// <summary>
        /// Defaults to a blue fill when no colour is given. The error sheet passes red.
        /// </summary>
        private static void ApplyHeaderStyle(ExcelRange cell, System.Drawing.Color? bgColor = null)
        {
            var color = bgColor ?? Color.FromArgb(33, 150, 243);
            cell.Style.Font.Bold = true;
            cell.Style.Font.Color.SetColor(Color.White);
            cell.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor(color);
            cell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            cell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
        }

        /// <summary>
        /// Removes the characters Excel forbids in sheet names and cuts the name to Excel's
        /// 31-character limit. For example, "A/B" becomes "AB", and a blank name becomes "Source".
        /// </summary>
        private static string SanitizeSheetName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Source";
            string cleaned = new string(name.Where(c => "\\/?*[]:".IndexOf(c) < 0).ToArray());
            return cleaned.Length > 31 ? cleaned.Substring(0, 31) : cleaned;
        }

        // EC3 answers are kept on disk for Ec3CacheLife so EC3 is not asked again on every export; refreshEc3 asks again.
        private static readonly TimeSpan Ec3CacheLife = TimeSpan.FromDays(14);

        /// <summary>
        /// Lives in the user's ApplicationData folder, so the cache is per user and survives
        /// between exports.
        /// </summary>
        private static string Ec3CachePath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BrasaVan", "ec3_export_cache.json");

        /// <summary>
        /// Freshness comes from the file's last-write time. A file written 15 days ago is older
        /// than Ec3CacheLife, so this returns false and EC3 is read live. An unreadable file, bad
        /// JSON or an empty list also return false.
        /// </summary>
        private static bool TryReadEc3Cache(out List<MaterialData> materials, out DateTime savedAt)
        {
            materials = null;
            savedAt = default;
            try
            {
                if (!File.Exists(Ec3CachePath)) return false;
                var when = File.GetLastWriteTime(Ec3CachePath);
                if (DateTime.Now - when > Ec3CacheLife) return false;

                materials = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MaterialData>>(File.ReadAllText(Ec3CachePath));
                savedAt = when;
                return materials != null && materials.Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// A failed write is only logged, so the export carries on and the next export simply reads
        /// EC3 live again.
        /// </summary>
        private static void WriteEc3Cache(List<MaterialData> materials)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Ec3CachePath));
                File.WriteAllText(Ec3CachePath, Newtonsoft.Json.JsonConvert.SerializeObject(materials));
            }
            catch (Exception ex) { DalmeZa.DortaRex.Instance.Warn("[DataSourceExport] Could not keep the EC3 answer: " + ex.Message); }
        }

        /// <summary>
        /// Returns 0 when a source has no time entry, which the Summary then leaves blank unless
        /// its status is OK.
        /// </summary>
        private static double SecondsOf(ExportSummary summary, string source)
            => summary.SourceSeconds.TryGetValue(source, out var s) ? s : 0;
    }
}
