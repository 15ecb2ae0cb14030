/*
 * Moves a material database to and from an EPPlus workbook. ExportTemplate writes an
 * "Instructions" sheet and a "Materials" sheet with the Headers row and one row per existing
 * material. ImportDatabase reads that sheet back by column position from row 2 and upserts each
 * material. It then sets per-category averages from the imported rows and marks the database
 * loaded. The column order in Headers is what ties the two methods together.
 */
using OfficeOpenXml;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using System;
using System.IO;
using System.Linq;

namespace BrasaVan.Core.Services
{
    /// <summary>
    /// Excel template and import for a material database: one row per material on the "Materials" sheet
    /// (name, category, embodied carbon with its unit, density, cost, source, EPD stage).
    /// </summary>
    public static class MaterialDatabaseExcelInterop
    {
        /// <summary>
        /// Position matters: export writes header i to column i+1, and import reads fixed columns
        /// 1–8 in this same order, so reordering breaks the round trip.
        /// </summary>
        private static readonly string[] Headers =
            { "Name", "Category", "Embodied Carbon", "Carbon Unit", "Density (kg/m³)", "Cost (€/m³)", "Source", "EPD Stage" };

        /// <summary>Writes the template, pre-filled with the database's current materials.</summary>
        public static void ExportTemplate(MaterialDatabase database, string outputPath)
        {
            using var package = new ExcelPackage();
            var info = package.Workbook.Worksheets.Add("Instructions");
            info.Cells["A1"].Value = "BrasaVan - Material Database Template";
            info.Cells["A1"].Style.Font.Bold = true;
            info.Cells["A3"].Value = "Fill in one material per row on the 'Materials' sheet. Name and Category are required.";
            info.Cells["A4"].Value = "Carbon Unit is kgCO2e/m3, kgCO2e/m2, kgCO2e/kg or kgCO2e/m; Density in kg/m³; Cost in €/m³.";
            info.Cells["A5"].Value = "Do not rename or reorder the columns. Then use 'Upload Database' to load the file.";
            info.Column(1).Width = 100;

            var sheet = package.Workbook.Worksheets.Add("Materials");
            // EPPlus cells are 1-based, so header i goes in column i+1.
            for (int i = 0; i < Headers.Length; i++)
            {
                sheet.Cells[1, i + 1].Value = Headers[i];
                sheet.Cells[1, i + 1].Style.Font.Bold = true;
            }
            int row = 2;
            // A null database still yields a template, with headers only.
            foreach (var m in database?.GetAllMaterials() ?? Enumerable.Empty<MaterialData>())
            {
                sheet.Cells[row, 1].Value = m.Name;
                sheet.Cells[row, 2].Value = m.Category;
                sheet.Cells[row, 3].Value = m.EmbodiedCarbon;
                sheet.Cells[row, 4].Value = m.CarbonUnit;
                sheet.Cells[row, 5].Value = m.Density;
                sheet.Cells[row, 6].Value = m.Cost;
                sheet.Cells[row, 7].Value = m.Source;
                sheet.Cells[row, 8].Value = m.EpdStage;
                row++;
            }
            // With no materials, row stays 2 and the range covers only the header row. Math.Max
            // keeps the end row at least 1.
            sheet.Cells[1, 1, Math.Max(1, row - 1), Headers.Length].AutoFitColumns();

            ExportWorkbookGuard.Sweep(package);
            // FileMode.Create replaces any existing file at outputPath.
            using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            package.SaveAs(fs);
        }

        /// <summary>
        /// Loads the "Materials" sheet into the database (rows without a name or category are skipped),
        /// refreshes each category's averages from the rows and marks the database loaded from the file.
        /// Returns the number of materials loaded.
        /// </summary>
        public static int ImportDatabase(MaterialDatabase database, string filePath)
        {
            if (database == null) throw new ArgumentNullException(nameof(database));
            if (!File.Exists(filePath)) throw new FileNotFoundException("The material database file was not found.", filePath);

            using var package = new ExcelPackage(new FileInfo(filePath));
            var sheet = package.Workbook.Worksheets["Materials"]
                        ?? throw new InvalidDataException("The workbook has no 'Materials' sheet.");
            // An empty sheet has a null Dimension, giving zero rows, so nothing is loaded.
            int rows = sheet.Dimension?.Rows ?? 0;
            var loaded = new System.Collections.Generic.List<MaterialData>();
            // Row 1 holds the headers, so reading starts at row 2.
            for (int r = 2; r <= rows; r++)
            {
                var name = sheet.Cells[r, 1].GetValue<string>()?.Trim();
                var category = sheet.Cells[r, 2].GetValue<string>()?.Trim();
                // Name and category are trimmed first; if either is blank, the row is skipped
                // without error.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(category)) continue;
                // The carbon unit is not trimmed, and an empty or missing value falls back to
                // kgCO2e/m3. Source falls back to the file's name, and EPD stage to "Unknown".
                var m = new MaterialData
                {
                    Name = name,
                    Category = category,
                    EmbodiedCarbon = sheet.Cells[r, 3].GetValue<double>(),
                    CarbonUnit = sheet.Cells[r, 4].GetValue<string>() is { Length: > 0 } unit ? unit : "kgCO2e/m3",
                    Density = sheet.Cells[r, 5].GetValue<double>(),
                    Cost = sheet.Cells[r, 6].GetValue<double>(),
                    Source = sheet.Cells[r, 7].GetValue<string>() ?? Path.GetFileName(filePath),
                    EpdStage = sheet.Cells[r, 8].GetValue<string>() ?? "Unknown",
                    SourceDate = DateTime.Now,
                };
                // Rows are upserted one at a time, so if a later row throws, the earlier rows are
                // already in the database.
                database.UpsertMaterial(m);
                loaded.Add(m);
            }
            // Averages come only from this file's rows, grouped by exact trimmed category text.
            // For example, two "Concrete" rows at 200 and 300 kgCO2e give an embodied-carbon
            // average of 250.
            foreach (var g in loaded.GroupBy(m => m.Category))
                database.SetCategoryAverage(g.Key, g.Average(m => m.EmbodiedCarbon), g.Average(m => m.Cost));
            database.MarkLoaded(filePath);
            // Counts every accepted row, so repeated names each count once.
            return loaded.Count;
        }
    }
}
