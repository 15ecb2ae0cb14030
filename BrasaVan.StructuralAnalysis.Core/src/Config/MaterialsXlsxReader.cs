/*
 * Reads steel, concrete and timber material grades from materials.xlsx, in a BrasaVan\data folder
 * under the user's ApplicationData folder, into one flat list of MaterialRow objects.
 * LoadAllMaterials walks the SteelGrades, ConcreteGrades and TimberGrades sheets in that order, so
 * the list holds all steel rows, then all concrete rows, then all timber rows. Each sheet maps
 * fixed column positions to the properties its class uses. The two private helpers turn cell
 * values into numbers. A missing file or a read failure is logged rather than thrown, so callers
 * always get a list back, possibly empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OfficeOpenXml;
using BrasaVan.StructuralAnalysis.Core.Models;
using DalmeZa;

namespace BrasaVan.StructuralAnalysis.Core.Config
{
    public static class MaterialsXlsxReader
    {
        /// <summary>
        /// Resolved once, when the class is first used, from the current user's ApplicationData
        /// folder; the path is not re-read between calls.
        /// </summary>
        private static readonly string _dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "data");
        private static readonly string _materialsPath = Path.Combine(_dataDir, "materials.xlsx");

        /// <summary>
        /// Builds a new list on every call with nothing cached, so each call reopens and rereads
        /// the whole workbook.
        /// </summary>
        public static List<MaterialRow> LoadAllMaterials()
        {
            var materials = new List<MaterialRow>();
            try
            {
                // A missing file logs a warning and returns the empty list instead of throwing.
                if (!File.Exists(_materialsPath))
                {
                    DortaRex.Instance.Warn($"Materials file not found at {_materialsPath}. Skipping load.");
                    return materials;
                }

                // The package is disposed at the end of this block, which closes the file once all
                // three sheets have been read.
                using (var package = new ExcelPackage(new FileInfo(_materialsPath)))
                {
                    // Load Steel Grades
                    var steelSheet = package.Workbook.Worksheets["SteelGrades"];
                    // Sheets are looked up by exact name, and an absent sheet is skipped without
                    // adding rows.
                    if (steelSheet != null)
                    {
                        // Row 1 is never read, so data starts at row 2.
                        int row = 2;
                        // Dimension is null for a sheet with no cells, and comparing an int with a
                        // null int? gives false, so the loop then does not run.
                        while (row <= steelSheet.Dimension?.End.Row)
                        {
                            var grade = steelSheet.Cells[row, 1].Value?.ToString();
                            // The first row with a blank column 1 ends this sheet, so rows after a
                            // gap are ignored even if Dimension reaches further.
                            if (string.IsNullOrEmpty(grade)) break;
                            
                            // Density and modulus fall back to 0 when unparseable, while the other
                            // numbers stay null. Region becomes "Europe" when column 9 has no
                            // value.
                            materials.Add(new MaterialRow
                            {
                                Grade = grade,
                                Class = "steel",
                                Density = GetDouble(steelSheet, row, 2),
                                ElasticityModulus = GetDouble(steelSheet, row, 3),
                                PoissonsRatio = GetNullableDouble(steelSheet, row, 4),
                                Fy = GetNullableDouble(steelSheet, row, 5),
                                Fu = GetNullableDouble(steelSheet, row, 6),
                                GammaM0 = GetNullableDouble(steelSheet, row, 7),
                                GammaM1 = GetNullableDouble(steelSheet, row, 8),
                                Region = steelSheet.Cells[row, 9].Value?.ToString() ?? "Europe"
                            });
                            row++;
                        }
                    }

                    // Load Concrete Grades
                    var concreteSheet = package.Workbook.Worksheets["ConcreteGrades"];
                    if (concreteSheet != null)
                    {
                        int row = 2;
                        while (row <= concreteSheet.Dimension?.End.Row)
                        {
                            var grade = concreteSheet.Cells[row, 1].Value?.ToString();
                            if (string.IsNullOrEmpty(grade)) break;
                            
                            // Concrete rows read columns 2 to 6, 8 and 9.
                            materials.Add(new MaterialRow
                            {
                                Grade = grade,
                                Class = "concrete",
                                Density = GetDouble(concreteSheet, row, 2),
                                ElasticityModulus = GetDouble(concreteSheet, row, 3),
                                Fck = GetNullableDouble(concreteSheet, row, 4),
                                Fcd = GetNullableDouble(concreteSheet, row, 5),
                                GammaC = GetNullableDouble(concreteSheet, row, 6),
                                MinReinforcementRatio = GetNullableDouble(concreteSheet, row, 8),
                                Region = concreteSheet.Cells[row, 9].Value?.ToString() ?? "Europe"
                            });
                            row++;
                        }
                    }

                    // Load Timber Grades
                    var timberSheet = package.Workbook.Worksheets["TimberGrades"];
                    if (timberSheet != null)
                    {
                        int row = 2;
                        while (row <= timberSheet.Dimension?.End.Row)
                        {
                            var grade = timberSheet.Cells[row, 1].Value?.ToString();
                            if (string.IsNullOrEmpty(grade)) break;
                            
                            // Timber rows take Fmk and GammaM from columns 4 and 5, and the three
                            // Kmod values from columns 6 to 8.
                            materials.Add(new MaterialRow
                            {
                                Grade = grade,
                                Class = "wood",
                                Density = GetDouble(timberSheet, row, 2),
                                ElasticityModulus = GetDouble(timberSheet, row, 3),
                                Fmk = GetNullableDouble(timberSheet, row, 4),
                                GammaM = GetNullableDouble(timberSheet, row, 5),
                                KmodLT = GetNullableDouble(timberSheet, row, 6),
                                KmodMT = GetNullableDouble(timberSheet, row, 7),
                                KmodST = GetNullableDouble(timberSheet, row, 8),
                                Region = timberSheet.Cells[row, 9].Value?.ToString() ?? "Europe"
                            });
                            row++;
                        }
                    }
                    // The count covers all three sheets together.
                    DortaRex.Instance.Info($"Loaded {materials.Count} materials from {_materialsPath}");
                }
            }
            catch (Exception ex)
            {
                // Rows added before the exception stay in the returned list, so a failure while
                // reading timber still returns every steel and concrete row.
                DortaRex.Instance.Error($"Failed to load materials from {_materialsPath}", ex);
            }
            return materials;
        }

        /// <summary>
        /// Converts the cell value to text and parses it with double.TryParse. An empty cell or
        /// text such as "n/a" gives 0, so required fields are never null but can be silently zero.
        /// </summary>
        private static double GetDouble(ExcelWorksheet sheet, int row, int col)
        {
            return double.TryParse(sheet.Cells[row, col].Value?.ToString(), out double val) ? val : 0;
        }

        /// <summary>
        /// Same parse as GetDouble but returns null on failure, so optional properties can tell an
        /// absent value from a real 0.
        /// </summary>
        private static double? GetNullableDouble(ExcelWorksheet sheet, int row, int col)
        {
            return double.TryParse(sheet.Cells[row, col].Value?.ToString(), out double val) ? val : (double?)null;
        }
    }
}
