/*
 * Moves cost data between the application's services and EPPlus workbooks in both directions.
 * There are two export/import pairs: one built on CarbonMappingService, where an optional
 * InstanceMaterialOverrideService and CostDataService add instance and category sheets, and one
 * built on CostDataService alone. Exports build an instructions sheet plus one editable sheet per
 * service, pass the package to ExportWorkbookGuard.Sweep, and then write it to disk. Imports find
 * those sheets by name, read rows from row 2 down, send costs back through each service's
 * find/upsert or set methods, and collect counts, warnings and imported rows in an ImportResult.
 * Both directions share the sheet names and column positions, so an exported file can be edited
 * and read back.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using BrasaVan.Sustainability.Services;
using System;
using System.IO;
using System.Linq;
using System.Drawing;

namespace BrasaVan.Core.Services
{
    /// <summary>
    /// Excel import/export functionality for cost data
    /// </summary>
    public static class CostDataExcelInterop
    {
        // Material-cost sheet column indices (1-based): A..F
        private const int ColFamily = 1, ColType = 2, ColRevitMaterial = 3, ColMappedMaterial = 4,
            ColMaterialClass = 5, ColCost = 6;

        // Instance-cost sheet column indices (1-based): A..F
        private const int IColFamily = 1, IColType = 2, IColInstanceMat = 3, IColMappedMaterial = 4,
            IColMaterialClass = 5, IColCost = 6;

        // Category-cost sheet column indices (1-based): A..C
        private const int CColCategory = 1, CColName = 2, CColCost = 3;

        /// <summary>
        /// Exports all material cost mappings from CarbonMappingService to Excel.
        /// </summary>
        /// <param name="mappingService">Carbon mapping service instance</param>
        /// <param name="outputPath">Output file path</param>
        public static void ExportToExcel(this CarbonMappingService mappingService,
            string outputPath,
            InstanceMaterialOverrideService instanceService = null,
            CostDataService costService = null)
        {
            // The package is built entirely in memory and the output file is opened only after
            // every sheet exists. An exception while building the sheets therefore leaves any file
            // already at outputPath untouched.
            using var package = new ExcelPackage();

            // Sheets appear in the order they are added, so Instructions is the first tab. This
            // matters on import, where the first worksheet is the fallback when "Material Costs"
            // is missing.
            var instructionSheet = package.Workbook.Worksheets.Add("Instructions");
            CreateMappingInstructionsSheet(instructionSheet);

            // ImportFromExcel looks up this exact name first. If the sheet were renamed, import
            // would fall back to the first sheet, which is Instructions. There, column B is blank
            // on every row, so each row would be skipped and the import would report success with
            // 0 entries updated.
            var materialSheet = package.Workbook.Worksheets.Add("Material Costs");
            CreateMappingCostsSheet(materialSheet, mappingService);

            // The instance sheet is written only when its service is supplied. Import reads it
            // only under the same condition and only if a sheet with this name exists, so a
            // missing sheet is passed over without a warning.
            if (instanceService != null)
            {
                var instanceSheet = package.Workbook.Worksheets.Add("Instance Costs");
                CreateInstanceCostsSheet(instanceSheet, instanceService);
            }

            if (costService != null)
            {
                var categorySheet = package.Workbook.Worksheets.Add("Category Costs");
                CreateCategoryCostsSheet(categorySheet, costService);
            }

            // Sweep is called after all sheets are built and before the file stream is opened, so
            // it receives the finished workbook.
            ExportWorkbookGuard.Sweep(package);
            // FileMode.Create replaces any existing file at this path. Because using declarations
            // are disposed in reverse order, the stream is closed before the package.
            using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            package.SaveAs(fs);
        }

        /// <summary>
        /// Imports material cost mappings from Excel back into CarbonMappingService.
        /// </summary>
        /// <param name="mappingService">Carbon mapping service instance</param>
        /// <param name="filePath">Excel file path</param>
        public static ImportResult ImportFromExcel(this CarbonMappingService mappingService,
            string filePath,
            InstanceMaterialOverrideService instanceService = null,
            CostDataService costService = null)
        {
            // A single ImportResult covers all three sheets. Updated is a running total of
            // accepted rows across the material, instance and category sheets, and Warnings
            // gathers every skipped-row message.
            var result = new ImportResult();

            // A missing file returns a failed result before EPPlus is touched, so no exception is
            // raised for this case.
            if (!File.Exists(filePath))
            {
                result.Success = false;
                result.Message = "File not found";
                return result;
            }

            // Every exception inside this block becomes Success = false with the exception text.
            // Changes already applied through the services stay applied, and mappingService.Save
            // runs before the instance and category sheets are read. A failure on a later sheet
            // therefore leaves the saved material updates in place while the result reports
            // failure.
            try
            {
                using var package = new ExcelPackage(new FileInfo(filePath));

                // The fallback to the first worksheet lets a workbook with a renamed or single
                // cost sheet still be read. The columns are still expected at positions A to F.
                var costSheet = package.Workbook.Worksheets["Material Costs"]
                                ?? package.Workbook.Worksheets.FirstOrDefault();
                if (costSheet == null)
                {
                    result.Success = false;
                    result.Message = "No valid worksheet found";
                    return result;
                }

                // Dimension is null for an empty sheet, which yields 0 and skips the loop. Rows is
                // the count of used rows. It equals the last row number only when the used range
                // starts at row 1, as it does in exported files because of the header row.
                int rows = costSheet.Dimension?.Rows ?? 0;

                // Row 1 holds the headers, so reading starts at row 2.
                for (int row = 2; row <= rows; row++)
                {
                    var family = costSheet.Cells[row, ColFamily].GetValue<string>();
                    var familyType = costSheet.Cells[row, ColType].GetValue<string>();

                    // Family and Type together form the lookup key. A row missing either one is
                    // skipped silently, with no warning.
                    if (string.IsNullOrWhiteSpace(family) || string.IsNullOrWhiteSpace(familyType))
                        continue;

                    // A blank cost cell reads as 0 here, so the zero check below treats blank and
                    // 0 the same way.
                    var cost = costSheet.Cells[row, ColCost].GetValue<double>();
                    // For example, -5 in F7 adds the warning "Row 7: Negative cost for 'X / Y',
                    // skipped" and leaves the mapping unchanged.
                    if (cost < 0)
                    {
                        result.Warnings.Add($"Row {row}: Negative cost for '{family} / {familyType}', skipped");
                        continue;
                    }
                    // A blank or zero cost keeps the existing value.
                    if (cost == 0) continue;

                    // Only family and type are used to match a mapping. The Revit material, mapped
                    // material and class columns play no part in matching and are just copied into
                    // ImportedRows.
                    var mapping = mappingService.FindMapping(family, familyType);
                    // Unknown keys are reported and skipped. Import never creates a new mapping,
                    // so rows added by hand to the sheet have an effect only if a mapping with
                    // that family and type already exists.
                    if (mapping == null)
                    {
                        result.Warnings.Add($"Row {row}: No mapping found for '{family} / {familyType}', skipped");
                        continue;
                    }

                    // The cost and the overridden flag are set on the found mapping object before
                    // it is handed to UpsertMapping, so the upsert receives both changes together.
                    mapping.CostEurM3 = cost;
                    mapping.CostOverridden = true;
                    mappingService.UpsertMapping(mapping, "manual");
                    // Each accepted row is counted. If two rows share the same family and type,
                    // both are counted and the later row's cost is the one left on the mapping.
                    result.Updated++;
                    // The text columns C to E are taken from the spreadsheet as the user left
                    // them, not from the mapping, so edits to those cells show up only in this
                    // record.
                    result.ImportedRows.Add(new ImportedCostRow
                    {
                        Scope = "type",
                        Family = family,
                        TypeName = familyType,
                        RevitMaterial = costSheet.Cells[row, ColRevitMaterial].GetValue<string>(),
                        MappedMaterial = costSheet.Cells[row, ColMappedMaterial].GetValue<string>(),
                        MaterialClass = costSheet.Cells[row, ColMaterialClass].GetValue<string>(),
                        UnitCost = cost,
                        Unit = "EUR/m3"
                    });
                }

                // Save is called once after the whole material loop, even if no row was accepted.
                mappingService.Save();

                if (instanceService != null)
                {
                    // The instance sheet is looked up only by this exact name. Unlike the material
                    // sheet, it has no fallback.
                    var instanceSheet = package.Workbook.Worksheets["Instance Costs"];
                    if (instanceSheet != null)
                    {
                        int instRows = instanceSheet.Dimension?.Rows ?? 0;

                        for (int row = 2; row <= instRows; row++)
                        {
                            // The literal column numbers 1, 2, 3 here, and 4, 5 and 6 below, match
                            // the IColFamily, IColType, IColInstanceMat, IColMappedMaterial,
                            // IColMaterialClass and IColCost positions.
                            var family = instanceSheet.Cells[row, 1].GetValue<string>();
                            var familyType = instanceSheet.Cells[row, 2].GetValue<string>();
                            var instanceMat = instanceSheet.Cells[row, 3].GetValue<string>();

                            // Instance rows need a three-part key. A row with the instance
                            // material blank is skipped silently even when family and type are
                            // filled in.
                            if (string.IsNullOrWhiteSpace(family) || string.IsNullOrWhiteSpace(familyType) || string.IsNullOrWhiteSpace(instanceMat))
                                continue;

                            // Blank reads as 0 and negative values are rejected, using the same
                            // rules as the material sheet.
                            var cost = instanceSheet.Cells[row, 6].GetValue<double>();
                            if (cost < 0)
                            {
                                result.Warnings.Add($"Instance row {row}: Negative cost for '{family} / {familyType} / {instanceMat}', skipped");
                                continue;
                            }
                            // A blank or zero cost keeps the existing value.
                            if (cost == 0) continue;

                            // The lookup uses family, type and instance material. If nothing
                            // matches, the row produces a warning and no override is created.
                            var instanceOverride = instanceService.FindOverride(family, familyType, instanceMat);
                            if (instanceOverride == null)
                            {
                                result.Warnings.Add($"Instance row {row}: No override found for '{family} / {familyType} / {instanceMat}', skipped");
                                continue;
                            }

                            // The cost and the overridden flag are set on the found override
                            // before UpsertOverride, so the stored override receives both changes.
                            instanceOverride.CostEurM3 = cost;
                            instanceOverride.CostOverridden = true;
                            instanceService.UpsertOverride(instanceOverride);
                            result.Updated++;
                            // MaterialClass comes from column 5. The export leaves that column
                            // empty, so it is blank here unless the user typed something in.
                            result.ImportedRows.Add(new ImportedCostRow
                            {
                                Scope = "instance",
                                Family = family,
                                TypeName = familyType,
                                RevitMaterial = instanceMat,
                                MappedMaterial = instanceSheet.Cells[row, 4].GetValue<string>(),
                                MaterialClass = instanceSheet.Cells[row, 5].GetValue<string>(),
                                UnitCost = cost,
                                Unit = "EUR/m3"
                            });
                        }

                        // Instance overrides are saved only when the instance sheet was found,
                        // after all of its rows have been processed.
                        instanceService.Save();
                    }
                }

                if (costService != null)
                {
                    // The category sheet is also looked up only by exact name.
                    var catSheet = package.Workbook.Worksheets["Category Costs"];
                    if (catSheet != null)
                    {
                        int catRows = catSheet.Dimension?.Rows ?? 0;

                        for (int row = 2; row <= catRows; row++)
                        {
                            // The category name in column A is the only key. The description in
                            // column B is not read on import.
                            var catName = catSheet.Cells[row, CColCategory].GetValue<string>();

                            if (string.IsNullOrWhiteSpace(catName)) continue;

                            var cost = catSheet.Cells[row, CColCost].GetValue<double>();
                            if (cost < 0)
                            {
                                result.Warnings.Add($"Category row {row}: Negative cost for '{catName}', skipped");
                                continue;
                            }
                            // A zero cost keeps the existing value.
                            if (cost == 0) continue;

                            // Each category cost is passed straight to SetCategoryUnitCost. This
                            // method makes no separate save call for the category costs.
                            costService.SetCategoryUnitCost(catName, cost);
                            result.Updated++;
                            result.ImportedRows.Add(new ImportedCostRow
                            {
                                Scope = "category",
                                Category = catName,
                                UnitCost = cost,
                                Unit = "EUR/unit"
                            });
                        }
                    }
                }

                // Success is true whenever no exception occurred. Skipped rows appear only as
                // entries in Warnings.
                result.Success = true;
                result.Message = $"Imported successfully: {result.Updated} entries updated";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Import failed: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Exports general cost data from CostDataService to Excel.
        /// </summary>
        /// <param name="service">Cost data service instance</param>
        /// <param name="outputPath">Output file path</param>
        public static void ExportToExcel(this CostDataService service, string outputPath)
        {
            // This export has the same build-then-write order as the mapping export: the sheets
            // are built, Sweep is called, and then the file is created or overwritten.
            using var package = new ExcelPackage();

            var instructionSheet = package.Workbook.Worksheets.Add("Instructions");
            CreateInstructionsSheet(instructionSheet, service);

            // This sheet has the same name as the mapping export's cost sheet but a different
            // column layout: class in A and cost in B.
            var costSheet = package.Workbook.Worksheets.Add("Material Costs");
            CreateCostsSheet(costSheet, service);

            ExportWorkbookGuard.Sweep(package);
            using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            package.SaveAs(fs);
        }

        /// <summary>
        /// Imports general cost data from Excel into CostDataService.
        /// </summary>
        /// <param name="service">Cost data service instance</param>
        /// <param name="filePath">Excel file path</param>
        public static ImportResult ImportFromExcel(this CostDataService service, string filePath)
        {
            var result = new ImportResult();

            if (!File.Exists(filePath))
            {
                result.Success = false;
                result.Message = "File not found";
                return result;
            }

            try
            {
                // The package is opened from the path and disposed at the end of the try block.
                using var package = new ExcelPackage(new FileInfo(filePath));

                // The name lookup falls back to the first sheet. In this export's layout that is
                // Instructions, whose column A holds text and whose column B is blank.
                var worksheet = package.Workbook.Worksheets["Material Costs"]
                                ?? package.Workbook.Worksheets.FirstOrDefault();
                if (worksheet == null)
                {
                    result.Success = false;
                    result.Message = "No valid worksheet found";
                    return result;
                }

                // A null Dimension for an empty sheet gives 0 rows. As above, the row count
                // matches the last row number when the used range starts at row 1.
                int rows = worksheet.Dimension?.Rows ?? 0;

                // Column A is the material class and column B the unit cost, matching
                // CreateCostsSheet. Columns C and D are ignored.
                for (int row = 2; row <= rows; row++)
                {
                    var materialClass = worksheet.Cells[row, 1].GetValue<string>();
                    if (string.IsNullOrWhiteSpace(materialClass)) continue;
                    // A blank cost cell reads as 0.
                    var cost = worksheet.Cells[row, 2].GetValue<double>();
                    if (cost < 0)
                    {
                        result.Warnings.Add($"Row {row}: Negative cost for '{materialClass}', skipped");
                        continue;
                    }

                    // Unlike the mapping import, zero is not skipped here. A blank or 0 cost in B5
                    // calls SetCost(class, 0), so a blank cell sets the cost to zero rather than
                    // keeping the existing value.
                    service.SetCost(materialClass, cost);
                    // Every non-negative row is counted, including rows whose cost did not change,
                    // which is why the message below says "processed".
                    result.Updated++;
                }

                result.Success = true;
                result.Message = $"Imported successfully: {result.Updated} entries processed";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Import failed: {ex.Message}";
            }

            return result;
        }

        private static void CreateMappingInstructionsSheet(ExcelWorksheet sheet)
        {
            // The title cell is merged across A to F, the width of the material sheet, and styled
            // by ApplyTitleStyle.
            sheet.Cells["A1:F1"].Merge = true;
            sheet.Cells["A1"].Value = "BrasaVan - Material Cost Template";
            ApplyTitleStyle(sheet.Cells["A1"]);
            sheet.Row(1).Height = 30;

            // Text starts at row 3, leaving row 2 blank below the title.
            int currentRow = 3;
            var instructions = new[]
            {
                "HOW TO USE THIS TEMPLATE:",
                "",
                "1. Go to the 'Material Costs' sheet (Family/Type rows)",
                "2. Fill in the Cost (€/m³) column (column F) for each row",
                "3. Optionally go to 'Instance Costs' sheet and fill in instance-level costs",
                "4. Go to 'Category Costs' for Doors/Windows: these are priced per unit",
                "   (per door, per window), not per m³, since they are products, not bulk",
                "   material. Fill in a real supplied-and-fitted quote, not a m³ rate.",
                "5. Leave a cost blank or 0 to keep existing values unchanged",
                "6. Save this file",
                "7. In BrasaVan Configuration -> Material Pricing, click 'Upload Data'",
                "",
                "NOTES:",
                "• Do NOT rename or reorder columns (Family and Type are used as the lookup key)",
                "• Instance costs use Family + Type + Instance Material as the key",
                "• Material/Instance costs are in €/m³ (Euro per cubic meter)",
                "• Category costs are in € per unit (Euro per door, per window, etc.)",
                "• Rows with a negative cost will be skipped with a warning",
                "• Only rows where all key columns are filled in will be processed"
            };

            // Each entry goes into column A, one per row. Empty strings produce blank spacer rows,
            // and only lines starting with "HOW" or "NOTES" are bolded as headings.
            foreach (var instruction in instructions)
            {
                sheet.Cells[$"A{currentRow}"].Value = instruction;
                if (instruction.StartsWith("HOW") || instruction.StartsWith("NOTES"))
                {
                    sheet.Cells[$"A{currentRow}"].Style.Font.Bold = true;
                    sheet.Cells[$"A{currentRow}"].Style.Font.Color.SetColor(Color.FromArgb(37, 99, 235));
                }
                currentRow++;
            }

            sheet.Column(1).Width = 80;
        }

        /// <summary>
        /// Writes one row per mapping, with the key and reference columns in A to E and the
        /// editable cost in F. The header order must match the Col constants used by
        /// ImportFromExcel.
        /// </summary>
        private static void CreateMappingCostsSheet(ExcelWorksheet sheet, CarbonMappingService mappingService)
        {
            string[] headers = { "Family", "Type", "Revit Material", "Mapped Material (Carbon DB)",
                                 "Material Class", "Cost (€/m³)" };

            // Columns are 1-based. Column 6, the cost column, gets a different header fill from
            // the key columns.
            for (int i = 1; i <= headers.Length; i++)
            {
                var headerCell = sheet.Cells[1, i];
                headerCell.Value = headers[i - 1];
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Font.Color.SetColor(Color.White);
                headerCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                headerCell.Style.Fill.BackgroundColor.SetColor(i == 6 ? Color.FromArgb(5, 150, 105) : Color.FromArgb(37, 99, 235));
                headerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                headerCell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
            }
            sheet.Row(1).Height = 25;

            int rowNum = 2;
            // Rows are sorted by family and then type for readability. Import matches by key, so
            // the row order does not affect reading the file back.
            foreach (var mapping in mappingService.GetAllMappings().OrderBy(m => m.FamilyName).ThenBy(m => m.FamilyTypeName))
            {
                sheet.Cells[rowNum, 1].Value = mapping.FamilyName;
                sheet.Cells[rowNum, 2].Value = mapping.FamilyTypeName;
                sheet.Cells[rowNum, 3].Value = mapping.OriginalRevitMaterialName;
                sheet.Cells[rowNum, 4].Value = mapping.MaterialDataName;
                sheet.Cells[rowNum, 5].Value = mapping.MaterialClass;
                // Only positive costs are written. A zero cost leaves F blank, and on import a
                // blank reads as 0 and is skipped, so the round trip keeps the existing value.
                if (mapping.CostEurM3 > 0)
                {
                    sheet.Cells[rowNum, 6].Value = mapping.CostEurM3;
                    sheet.Cells[rowNum, 6].Style.Numberformat.Format = "#,##0.00";
                }
                // The cost cell is filled even when left blank, so every editable cell is
                // highlighted.
                sheet.Cells[rowNum, 6].Style.Fill.PatternType = ExcelFillStyle.Solid;
                sheet.Cells[rowNum, 6].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(240, 253, 244));

                // Key columns are shown greyed out
                var keyColor = Color.FromArgb(248, 250, 252);
                // Columns 1 to 5 get the muted key styling. They are only styled, not locked, so
                // edits there would change the lookup key on import.
                for (int col = 1; col <= 5; col++)
                {
                    sheet.Cells[rowNum, col].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[rowNum, col].Style.Fill.BackgroundColor.SetColor(keyColor);
                    sheet.Cells[rowNum, col].Style.Font.Color.SetColor(Color.FromArgb(100, 116, 139));
                }
                // A thin border is drawn around every cell in the row, including the cost cell.
                for (int col = 1; col <= headers.Length; col++)
                    sheet.Cells[rowNum, col].Style.Border.BorderAround(ExcelBorderStyle.Thin, Color.LightGray);

                rowNum++;
            }

            sheet.Column(1).Width = 30;
            sheet.Column(2).Width = 35;
            sheet.Column(3).Width = 30;
            sheet.Column(4).Width = 35;
            sheet.Column(5).Width = 18;
            sheet.Column(6).Width = 16;
            // FreezePanes(2, 1) keeps header row 1 visible while scrolling and freezes no columns.
            sheet.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// This is the instance counterpart of CreateMappingCostsSheet. Rows are keyed by family,
        /// type and instance material, and the cost is in column 6.
        /// </summary>
        private static void CreateInstanceCostsSheet(ExcelWorksheet sheet, InstanceMaterialOverrideService instanceService)
        {
            string[] headers = { "Family", "Type", "Instance Material", "Mapped Material (Carbon DB)",
                                 "Material Class", "Cost (€/m³)" };

            for (int i = 1; i <= headers.Length; i++)
            {
                var headerCell = sheet.Cells[1, i];
                headerCell.Value = headers[i - 1];
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Font.Color.SetColor(Color.White);
                headerCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                headerCell.Style.Fill.BackgroundColor.SetColor(i == 6 ? Color.FromArgb(5, 150, 105) : Color.FromArgb(120, 53, 15));
                headerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                headerCell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
            }
            sheet.Row(1).Height = 25;

            int rowNum = 2;
            // Overrides are ordered by all three key parts. As with the material sheet, import
            // does not depend on this order.
            foreach (var o in instanceService.GetAllOverrides().OrderBy(x => x.FamilyName).ThenBy(x => x.FamilyTypeName).ThenBy(x => x.InstanceMaterialName))
            {
                sheet.Cells[rowNum, 1].Value = o.FamilyName;
                sheet.Cells[rowNum, 2].Value = o.FamilyTypeName;
                sheet.Cells[rowNum, 3].Value = o.InstanceMaterialName;
                sheet.Cells[rowNum, 4].Value = o.MaterialDataName;
                // No material class is written for overrides, so column E is always exported
                // empty.
                sheet.Cells[rowNum, 5].Value = string.Empty;
                // A zero cost is left blank, which the instance import treats as keeping the
                // existing value.
                if (o.CostEurM3 > 0)
                {
                    sheet.Cells[rowNum, 6].Value = o.CostEurM3;
                    sheet.Cells[rowNum, 6].Style.Numberformat.Format = "#,##0.00";
                }
                sheet.Cells[rowNum, 6].Style.Fill.PatternType = ExcelFillStyle.Solid;
                sheet.Cells[rowNum, 6].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(255, 251, 235));

                // Key columns are shown greyed out
                var keyColor = Color.FromArgb(248, 250, 252);
                for (int col = 1; col <= 5; col++)
                {
                    sheet.Cells[rowNum, col].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[rowNum, col].Style.Fill.BackgroundColor.SetColor(keyColor);
                    sheet.Cells[rowNum, col].Style.Font.Color.SetColor(Color.FromArgb(100, 116, 139));
                }
                for (int col = 1; col <= headers.Length; col++)
                    sheet.Cells[rowNum, col].Style.Border.BorderAround(ExcelBorderStyle.Thin, Color.LightGray);

                rowNum++;
            }

            sheet.Column(1).Width = 30;
            sheet.Column(2).Width = 35;
            sheet.Column(3).Width = 35;
            sheet.Column(4).Width = 35;
            sheet.Column(5).Width = 18;
            sheet.Column(6).Width = 16;
            sheet.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Builds the per-unit category sheet from the service's category costs, always including
        /// Doors and Windows rows.
        /// </summary>
        private static void CreateCategoryCostsSheet(ExcelWorksheet sheet, CostDataService costService)
        {
            string[] headers = { "Category", "Description", "Cost (Eur per unit)" };

            for (int i = 1; i <= headers.Length; i++)
            {
                var headerCell = sheet.Cells[1, i];
                headerCell.Value = headers[i - 1];
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Font.Color.SetColor(Color.White);
                headerCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                headerCell.Style.Fill.BackgroundColor.SetColor(i == 3 ? Color.FromArgb(5, 150, 105) : Color.FromArgb(37, 99, 235));
                headerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                headerCell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
            }
            sheet.Row(1).Height = 25;

            // The dictionary is case-insensitive on MaterialClass. ToDictionary throws
            // ArgumentException when two entries share a key, including keys that differ only in
            // case. No try block in ExportToExcel catches that exception.
            var allCosts = costService.GetAllCategoryCosts().ToDictionary(c => c.MaterialClass, c => c, StringComparer.OrdinalIgnoreCase);
            var knownCategories = new[]
            {
                ("Doors", "Exterior/interior door, supplied and fitted"),
                ("Windows", "Glazed window, supplied and fitted"),
            };
            // Doors and Windows are added with a zero cost when absent, so the template always
            // offers them. An existing "doors" entry matches "Doors" under the ignore-case
            // comparer, so no duplicate row is added.
            foreach (var (k, l) in knownCategories)
            {
                if (!allCosts.ContainsKey(k))
                    allCosts[k] = new CostEntry { MaterialClass = k, Description = l, UnitCost = 0 };
            }

            int rowNum = 2;
            foreach (var c in allCosts.Values.OrderBy(c => c.MaterialClass))
            {
                sheet.Cells[rowNum, 1].Value = c.MaterialClass;
                sheet.Cells[rowNum, 2].Value = c.Description;
                // Zero costs, including those of the added defaults, are left blank. Import skips
                // a blank category cost.
                if (c.UnitCost > 0)
                {
                    sheet.Cells[rowNum, 3].Value = c.UnitCost;
                    sheet.Cells[rowNum, 3].Style.Numberformat.Format = "#,##0.00";
                }
                sheet.Cells[rowNum, 3].Style.Fill.PatternType = ExcelFillStyle.Solid;
                sheet.Cells[rowNum, 3].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(240, 253, 244));
                for (int col = 1; col <= headers.Length; col++)
                    sheet.Cells[rowNum, col].Style.Border.BorderAround(ExcelBorderStyle.Thin, Color.LightGray);
                rowNum++;
            }

            sheet.Column(1).Width = 20;
            sheet.Column(2).Width = 45;
            sheet.Column(3).Width = 20;
            sheet.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// The instructions for the CostDataService-only export. The last line shows GetRegionInfo
        /// as it is when the export is made.
        /// </summary>
        private static void CreateInstructionsSheet(ExcelWorksheet sheet, CostDataService service)
        {
            // The title is merged across A to D, matching the four columns of the costs sheet.
            sheet.Cells["A1:D1"].Merge = true;
            sheet.Cells["A1"].Value = "BrasaVan - Material Cost Template";
            ApplyTitleStyle(sheet.Cells["A1"]);
            sheet.Row(1).Height = 30;

            int currentRow = 3;
            var instructions = new[]
            {
                "HOW TO USE THIS TEMPLATE:",
                "",
                "1. Go to the 'Material Costs' sheet",
                "2. Edit the Unit Cost (€/m³) column for each material",
                "3. Save this file",
                "4. In BrasaVan Configuration, click 'Import Costs' and select this file",
                "",
                "NOTES:",
                "• Material Class names must match exactly (case-insensitive)",
                "• All costs are in €/m³ (Euro per cubic meter)",
                "• Leave rows unchanged to keep current values",
                "• Set cost to 0 to exclude a material from calculations",
                "",
                $"Current Region: {service.GetRegionInfo()}"
            };

            // Headings are detected by prefix in the same way as in
            // CreateMappingInstructionsSheet.
            foreach (var instruction in instructions)
            {
                sheet.Cells[$"A{currentRow}"].Value = instruction;
                if (instruction.StartsWith("HOW") || instruction.StartsWith("NOTES"))
                {
                    sheet.Cells[$"A{currentRow}"].Style.Font.Bold = true;
                    sheet.Cells[$"A{currentRow}"].Style.Font.Color.SetColor(Color.FromArgb(37, 99, 235));
                }
                currentRow++;
            }

            sheet.Column(1).Width = 70;
        }

        /// <summary>
        /// Writes one row per material class. Only columns A and B are read back by the
        /// CostDataService import.
        /// </summary>
        private static void CreateCostsSheet(ExcelWorksheet sheet, CostDataService service)
        {
            string[] headers = { "Material Class", "Unit Cost (€/m³)", "Description", "Last Modified" };

            for (int i = 1; i <= headers.Length; i++)
            {
                var headerCell = sheet.Cells[1, i];
                headerCell.Value = headers[i - 1];
                headerCell.Style.Font.Bold = true;
                headerCell.Style.Font.Color.SetColor(Color.White);
                headerCell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                headerCell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(37, 99, 235));
                headerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                headerCell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
            }
            sheet.Row(1).Height = 25;

            int rowNum = 2;
            foreach (var cost in service.GetAllCosts().OrderBy(c => c.MaterialClass))
            {
                sheet.Cells[rowNum, 1].Value = cost.MaterialClass;
                // Unlike the mapping sheet, the unit cost is always written, including 0, so
                // re-importing an unchanged file sends every current value back through SetCost.
                sheet.Cells[rowNum, 2].Value = cost.UnitCost;
                sheet.Cells[rowNum, 3].Value = cost.Description;
                // LastModified is stored as yyyy-MM-dd text rather than as an Excel date. Import
                // does not read this column.
                sheet.Cells[rowNum, 4].Value = cost.LastModified.ToString("yyyy-MM-dd");

                sheet.Cells[rowNum, 2].Style.Font.Color.SetColor(Color.Blue);
                sheet.Cells[rowNum, 2].Style.Numberformat.Format = "#,##0.00";
                for (int col = 1; col <= headers.Length; col++)
                    sheet.Cells[rowNum, col].Style.Border.BorderAround(ExcelBorderStyle.Thin, Color.LightGray);
                rowNum++;
            }

            sheet.Column(1).Width = 20;
            sheet.Column(2).Width = 18;
            sheet.Column(3).Width = 40;
            sheet.Column(4).Width = 15;
            sheet.View.FreezePanes(2, 1);
        }

        /// <summary>
        /// Sets size, bold, white font and a solid fill on the given range. The callers pass only
        /// A1, the anchor of the merged title.
        /// </summary>
        private static void ApplyTitleStyle(ExcelRange cell)
        {
            cell.Style.Font.Size = 16;
            cell.Style.Font.Bold = true;
            cell.Style.Font.Color.SetColor(Color.White);
            cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
            cell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(37, 99, 235));
        }
    }
}
