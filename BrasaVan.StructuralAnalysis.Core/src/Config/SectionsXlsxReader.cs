/*
 * Reads steel, concrete and timber cross-section rows from sections.xlsx, in a BrasaVan\data
 * folder under the user's ApplicationData folder, into one flat list of SectionRow objects.
 * LoadAllSections reads the SteelSections, ConcreteSections and TimberSections sheets in that
 * order, so the list holds all steel rows, then all concrete rows, then all timber rows. Each
 * sheet uses its own fixed column layout. The two private helpers turn cells into numbers, either
 * 0 or null when a value cannot be parsed. A missing file or a read failure is logged rather than
 * thrown, so the caller always receives a list, possibly empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OfficeOpenXml;
using BrasaVan.StructuralAnalysis.Core.Models;
using DalmeZa;

namespace BrasaVan.StructuralAnalysis.Core.Config
{
    public static class SectionsXlsxReader
    {
        /// <summary>
        /// Fixed when the class is first used, so moving the file later in the process is not
        /// picked up.
        /// </summary>
        private static readonly string _sectionsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "data", "sections.xlsx");

        /// <summary>
        /// Builds a new list on every call with no caching, so each call reopens and rereads the
        /// workbook.
        /// </summary>
        public static List<SectionRow> LoadAllSections()
        {
            var sections = new List<SectionRow>();
            try
            {
                // A missing file is logged as a warning and yields an empty list, not an
                // exception.
                if (!File.Exists(_sectionsPath))
                {
                    DortaRex.Instance.Warn($"Sections file not found at {_sectionsPath}. Skipping load.");
                    return sections;
                }

                // Disposing the package at the end of this block closes the file after all three
                // sheets are read.
                using (var package = new ExcelPackage(new FileInfo(_sectionsPath)))
                {
                    // Load Steel Sections
                    var steelSheet = package.Workbook.Worksheets["SteelSections"];
                    // An absent sheet is skipped, and the remaining sheets are still read.
                    if (steelSheet != null)
                    {
                        // Row 1 is never read, so data starts at row 2.
                        int row = 2;
                        // For a sheet with no cells Dimension is null, the lifted comparison is
                        // false, and no rows are read.
                        while (row <= steelSheet.Dimension?.End.Row)
                        {
                            var name = steelSheet.Cells[row, 1].Value?.ToString();
                            // A blank name in column 1 stops this sheet, so rows below the first
                            // gap are ignored.
                            if (string.IsNullOrEmpty(name)) break;

                            // Steel sections take their type label from column 9 and region from
                            // column 10, defaulting to "steel" and "Europe" when empty. Area, Iy
                            // and Iz become 0 when unparseable, while the plastic moduli and shear
                            // areas stay null.
                            sections.Add(new SectionRow
                            {
                                SectionName = name,
                                Class = "steel",
                                TypeLabel = steelSheet.Cells[row, 9].Value?.ToString() ?? "steel",
                                Area = GetDouble(steelSheet, row, 2),
                                Iy = GetDouble(steelSheet, row, 3),
                                Iz = GetDouble(steelSheet, row, 4),
                                Wply = GetNullableDouble(steelSheet, row, 5),
                                Wplz = GetNullableDouble(steelSheet, row, 6),
                                AvY = GetNullableDouble(steelSheet, row, 7),
                                AvZ = GetNullableDouble(steelSheet, row, 8),
                                Region = steelSheet.Cells[row, 10].Value?.ToString() ?? "Europe"
                            });
                            row++;
                        }
                    }

                    // Load Concrete Sections
                    var concreteSheet = package.Workbook.Worksheets["ConcreteSections"];
                    if (concreteSheet != null)
                    {
                        int row = 2;
                        while (row <= concreteSheet.Dimension?.End.Row)
                        {
                            var name = concreteSheet.Cells[row, 1].Value?.ToString();
                            if (string.IsNullOrEmpty(name)) break;

                            // Concrete sections take their type label from column 2, with column 3
                            // not read, and numeric data from column 4 onward. LinkedMaterialGrade
                            // has no default and stays null when column 10 is empty.
                            sections.Add(new SectionRow
                            {
                                SectionName = name,
                                Class = "concrete",
                                TypeLabel = concreteSheet.Cells[row, 2].Value?.ToString() ?? "concrete",
                                Area = GetDouble(concreteSheet, row, 4),
                                Iy = GetDouble(concreteSheet, row, 5),
                                Iz = GetDouble(concreteSheet, row, 5),
                                Wely = GetNullableDouble(concreteSheet, row, 6),
                                EffectiveDepthMm = GetNullableDouble(concreteSheet, row, 7),
                                WebWidthMm = GetNullableDouble(concreteSheet, row, 8),
                                HeightMm = GetNullableDouble(concreteSheet, row, 9),
                                LinkedMaterialGrade = concreteSheet.Cells[row, 10].Value?.ToString(),
                                Region = concreteSheet.Cells[row, 11].Value?.ToString() ?? "Europe"
                            });
                            row++;
                        }
                    }

                    // Load Timber Sections
                    var timberSheet = package.Workbook.Worksheets["TimberSections"];
                    if (timberSheet != null)
                    {
                        int row = 2;
                        while (row <= timberSheet.Dimension?.End.Row)
                        {
                            var name = timberSheet.Cells[row, 1].Value?.ToString();
                            if (string.IsNullOrEmpty(name)) break;

                            // Timber sections read no numbers from columns 3 or 9. Region comes
                            // from column 10 and defaults to "Europe".
                            sections.Add(new SectionRow
                            {
                                SectionName = name,
                                Class = "timber",
                                TypeLabel = timberSheet.Cells[row, 2].Value?.ToString() ?? "timber",
                                Area = GetDouble(timberSheet, row, 4),
                                Iy = GetDouble(timberSheet, row, 5),
                                Iz = GetDouble(timberSheet, row, 6),
                                Wely = GetNullableDouble(timberSheet, row, 7),
                                LinkedMaterialGrade = timberSheet.Cells[row, 8].Value?.ToString(),
                                Region = timberSheet.Cells[row, 10].Value?.ToString() ?? "Europe"
                            });
                            row++;
                        }
                    }
                    // The count covers all three sheets together.
                    DortaRex.Instance.Info($"Loaded {sections.Count} sections from {_sectionsPath}");
                }
            }
            catch (Exception ex)
            {
                // Rows read before the exception are kept, so a failure in the timber sheet still
                // returns every steel and concrete section.
                DortaRex.Instance.Error($"Failed to load sections from {_sectionsPath}", ex);
            }
            return sections;
        }

        /// <summary>
        /// Parses the cell's text with double.TryParse and returns 0 for an empty cell or text such
        /// as "n/a", so required values are never null but can be silently zero.
        /// </summary>
        private static double GetDouble(ExcelWorksheet sheet, int row, int col)
        {
            return double.TryParse(sheet.Cells[row, col].Value?.ToString(), out double val) ? val : 0;
        }

        /// <summary>
        /// Same parse as GetDouble, but failure yields null, so an absent optional value stays
        /// distinct from a real 0.
        /// </summary>
        private static double? GetNullableDouble(ExcelWorksheet sheet, int row, int col)
        {
            return double.TryParse(sheet.Cells[row, col].Value?.ToString(), out double val) ? val : (double?)null;
        }
    }
}
