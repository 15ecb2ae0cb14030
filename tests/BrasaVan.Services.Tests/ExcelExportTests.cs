/*
 * Writes the dashboard's Excel exports to a temporary folder and reads them back with EPPlus to
 * check cell contents. The breakdown test checks exact cells of one sheet. The cost template test
 * runs an export, edits the workbook as a user would, and imports it back into the services. The
 * data source test exports every source client and reads the summary sheet. The constructor points
 * Settings at the shared backend before each test.
 */
using BrasaVan.AI.Tests;
using BrasaVan.Core.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Services;
using OfficeOpenXml;
using Xunit;

namespace BrasaVan.Services.Tests
{
    /// <summary>The dashboard's Excel exports (src/Core/Services), read back with EPPlus.</summary>
    [Collection("backend")]
    public class ExcelExportTests
    {
        /// <summary>
        /// A fresh temporary folder for each instance, and xUnit creates one instance per test, so
        /// no test's files meet another's.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("brasavan-excel").FullName;

        public ExcelExportTests(BackendFixture backend) => Settings.PointAt(backend);

        [Fact]
        public void Breakdown_workbook_writes_each_category_with_its_shares_and_a_total_row()
        {
            var rows = new List<BreakdownExportRow>
            {
                new() { Category = "Walls", Elements = 4, CarbonKg = 750, VolumeM3 = 3, MaterialCost = 100, TotalCost = 180, OperationalCost = 20 },
                new() { Category = "Floors", Elements = 2, CarbonKg = 250, VolumeM3 = 0, MaterialCost = 0, TotalCost = 30, OperationalCost = 5 },
            };
            var path = Path.Combine(_dir, "breakdown.xlsx");
            using (var package = new ExcelPackage())
            {
                // The fixed date makes the subtitle text exact.
                BreakdownWorkbookBuilder.AddSheet(package, rows, "Example", new DateTime(2026, 3, 4, 5, 6, 7), "€");
                package.SaveAs(new FileInfo(path));
            }

            using var read = new ExcelPackage(new FileInfo(path));
            var ws = read.Workbook.Worksheets[BreakdownWorkbookBuilder.SheetName];
            double Num(int r, int c) => Convert.ToDouble(ws.Cells[r, c].Value);
            // Row 2 holds the subtitle and row 4 the headers; data starts at row 5, and the total
            // follows the last data row.
            Assert.Equal("Example  ·  exported 4 Mar 2026 05:06:07  ·  costs in €", ws.Cells[2, 1].Text);
            Assert.Equal("Material cost (€)", ws.Cells[4, 7].Text);
            Assert.Equal("Walls", ws.Cells[5, 1].Text);
            // Walls' 750 kg out of 1000 kg in all gives 0.75.
            Assert.Equal(0.75, Num(5, 4), 9);     // carbon share
            // 750 kg over 3 m3 gives 250.
            Assert.Equal(250, Num(5, 6), 9);      // ECI
            // Walls carry all 100 of the material cost, so their share is 1.
            Assert.Equal(1, Num(5, 8), 9);        // cost share
            // 0.75 matches the carbon share of 0.75 over the cost share of 1.
            Assert.Equal(0.75, Num(5, 11), 9);    // carbon / cost ratio
            Assert.Null(ws.Cells[6, 11].Value);   // no material cost, no ratio
            Assert.Equal("Total", ws.Cells[7, 1].Text);
            // The total row sums 4 + 2 elements, 750 + 250 kg, and a total cost of 180 + 30 in
            // column 9.
            Assert.Equal(6, Num(7, 2));
            Assert.Equal(1000, Num(7, 3));
            Assert.Equal(210, Num(7, 9));
        }

        [Fact]
        public void Cost_template_round_trip_applies_filled_costs_and_skips_the_rest()
        {
            var costs = new CostDataService(_dir);
            var mappings = new CarbonMappingService(Path.Combine(_dir, "mappings.json"), costs);
            var overrides = new InstanceMaterialOverrideService(Path.Combine(_dir, "overrides.json"));
            // One type mapping with a cost of 150, one with none, and an instance override with
            // material Brick, so the export has a costed type row, a blank one and an instance
            // row.
            mappings.UpsertMapping(new CarbonMaterialMapping { FamilyName = "Basic Wall", FamilyTypeName = "Concrete 200", MaterialClass = "Concrete", CostEurM3 = 150 });
            mappings.UpsertMapping(new CarbonMaterialMapping { FamilyName = "Floor", FamilyTypeName = "Slab 250", MaterialClass = "Concrete" });
            overrides.UpsertOverride(new InstanceMaterialOverride { FamilyName = "Basic Wall", FamilyTypeName = "Concrete 200", InstanceMaterialName = "Brick" });
            var path = Path.Combine(_dir, "costs.xlsx");

            mappings.ExportToExcel(path, overrides, costs);
            using (var package = new ExcelPackage(new FileInfo(path)))
            {
                var material = package.Workbook.Worksheets["Material Costs"];
                // Row 2, column 6 holds the Basic Wall cost, since "Basic Wall" sorts before
                // "Floor".
                Assert.Equal(150d, Convert.ToDouble(material.Cells[2, 6].Value));   // rows sorted by family
                Assert.Equal("Floor", material.Cells[3, 1].Text);
                Assert.Null(material.Cells[3, 6].Value);                            // no cost yet: left blank
                material.Cells[3, 6].Value = 210d;
                // A negative cost on the wall row, which the import must reject with a warning
                // while leaving the old 150 in place.
                material.Cells[2, 6].Value = -5d;
                package.Workbook.Worksheets["Instance Costs"].Cells[2, 6].Value = 480d;
                var category = package.Workbook.Worksheets["Category Costs"];
                Assert.Equal("Doors", category.Cells[2, 1].Text);
                // Category Costs row 2 is Doors, and column 3 takes its unit cost.
                category.Cells[2, 3].Value = 900d;
                package.Save();
            }
            var result = mappings.ImportFromExcel(path, overrides, costs);

            Assert.True(result.Success, result.Message);
            // Type rows come back before instance rows.
            Assert.Equal(new[] { "type", "instance" }, result.ImportedRows.Select(r => r.Scope).Take(2));
            Assert.Contains(result.Warnings, w => w.StartsWith("Row 2: Negative cost"));
            Assert.Equal(150, mappings.FindMapping("Basic Wall", "Concrete 200").CostEurM3);
            Assert.Equal(210, mappings.FindMapping("Floor", "Slab 250").CostEurM3);
            // A cost set through the import marks the mapping as overridden.
            Assert.True(mappings.FindMapping("Floor", "Slab 250").CostOverridden);
            Assert.Equal(480, overrides.FindOverride("Basic Wall", "Concrete 200", "Brick").CostEurM3);
            Assert.Equal(900, costs.GetCategoryUnitCost("Doors"));
        }

        [Fact]
        public async Task Data_source_export_writes_a_sheet_per_source_read_from_the_services()
        {
            var clients = MaterialDatabaseFactory.GetAllApiClients(new CalculationLogger(), null, true, null);
            var path = Path.Combine(_dir, "sources.xlsx");

            // The summary reports a record count for each exported source, along with any errors.
            var summary = await DataSourceExcelExportService.ExportAllAsync(clients, path, 5000, null, "Example");

            Assert.Empty(summary.Errors);
            using var read = new ExcelPackage(new FileInfo(path));
            var sheets = read.Workbook.Worksheets.Select(w => w.Name).ToList();
            Assert.Equal("Summary", sheets[0]);
            var summarySheet = read.Workbook.Worksheets["Summary"];
            foreach (var (source, count) in summary.SourceCounts)
            {
                // Source rows on Summary start at row 7, and the search spans one row per client
                // plus one.
                var row = Enumerable.Range(7, clients.Count + 1).First(r => summarySheet.Cells[r, 1].Text == source);
                Assert.Equal(count, Convert.ToInt32(summarySheet.Cells[row, 2].Value));
                // Column 2 holds the record count, and column 4 holds a status that starts with
                // "OK".
                Assert.StartsWith("OK", summarySheet.Cells[row, 4].Text);
            }
            // At least one source is listed but not exported, with a status that begins "Not
            // exported: its terms".
            Assert.Contains(Enumerable.Range(7, clients.Count + 1), r => summarySheet.Cells[r, 4].Text.StartsWith("Not exported: its terms"));
            // The sheet is found by a case-insensitive match on part of its name.
            var oekobaudat = read.Workbook.Worksheets.Single(w => w.Name.Contains("KOBAUDAT", StringComparison.OrdinalIgnoreCase));
            Assert.True(summary.SourceCounts.Single(kv => kv.Key.Contains("KOBAUDAT", StringComparison.OrdinalIgnoreCase)).Value > 0);
            // On a source sheet, row 4 holds the headers and row 5 the first record.
            Assert.Equal("Name", oekobaudat.Cells[4, 1].Text);
            Assert.False(string.IsNullOrEmpty(oekobaudat.Cells[5, 1].Text));
        }
    }
}
