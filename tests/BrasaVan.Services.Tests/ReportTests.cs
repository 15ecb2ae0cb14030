/*
 * Builds report data from a live analysis by the backend fixture and checks three outputs. These
 * are a PDF written by ReportExporter, the HTML of the design-options brief with its snapshot
 * comparison, and structural calculation notes mapped from capacity traces. Analyze sends the same
 * two elements each time, so each test starts from fresh engine results.
 */
using BrasaVan.AI.Tests;
using BrasaVan.Reporting;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.WPF.Services;
using Xunit;

namespace BrasaVan.Services.Tests
{
    /// <summary>
    /// The PDF report of an analysis from the engine stand-in, and the snapshot comparison and
    /// structural calculation notes it carries. The dashboard's export methods open WPF dialogs;
    /// the tests start at the report data.
    /// </summary>
    [Collection("backend")]
    public class ReportTests
    {
        private readonly BackendFixture _backend;
        private readonly string _dir = Directory.CreateTempSubdirectory("brasavan-report").FullName;

        public ReportTests(BackendFixture backend)
        {
            _backend = backend;
            Settings.PointAt(backend);
        }

        /// <summary>
        /// A 10 m³ concrete wall and a 0.5 m³ steel beam in region IS, with a 100 m² floor area and
        /// a custom carbon price of 100. A new client is made on every call.
        /// </summary>
        private Task<UnifiedAnalysisResponse> Analyze() =>
            new SustainabilityEngineClient(_backend.BaseUrl, BackendFixture.ApiKey).AnalyzeAsync(new List<ElementDto>
            {
                new() { ElementId = "w1", Category = "Walls", MaterialClass = "Concrete", MaterialName = "Concrete, Cast-in-Place C30/37", VolumeM3 = 10 },
                new() { ElementId = "b1", Category = "Structural Framing", MaterialClass = "Steel", MaterialName = "Steel S355", VolumeM3 = 0.5 },
            }, new ProjectSettingsDto { Name = "Example", Region = "IS", GrossFloorAreaM2 = 100 }, new CarbonPricingDto { CustomPricePerTco2 = 100 }, null, null);

        [Fact]
        public async Task Report_exporter_prints_the_report_to_pdf_with_the_configured_browser()
        {
            var data = ReportDataBuilder.Build(await Analyze(), "Example", 100);
            // The out subfolder is never created here, so the export has to create it.
            var path = Path.Combine(_dir, "out", "report.pdf");

            await ReportExporter.ExportAsync(data, new ReportExportOptions { OutputPath = path });

            var bytes = File.ReadAllBytes(path);
            // Every PDF file begins with the ASCII bytes "%PDF-".
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(bytes, 0, 5));
            // A size floor that rules out a nearly empty document.
            Assert.True(bytes.Length > 5000);
        }

        [Fact]
        public async Task Comparison_report_lists_the_snapshots_with_baseline_and_best()
        {
            // The summaries the dashboard hands the report (DashboardViewModel.ReportExport.cs builds them inside its WPF export).
            var snapshots = new List<SnapshotSummary>
            {
                new() { Name = "Baseline scheme", Timestamp = new DateTime(2026, 1, 5), IsBaseline = true, TotalCost = 250000, TotalCarbon = 90000, AvgCapacityRatio = 0.7, SustainabilityLetter = "C" },
                new() { Name = "Timber scheme", Timestamp = new DateTime(2026, 1, 6), IsBest = true, TotalCost = 180000, TotalCarbon = 40000, AvgCapacityRatio = 0.7, SustainabilityLetter = "B" },
            };
            // One snapshot is flagged as baseline and the other as best, and the journey table
            // must label them accordingly.
            var data = await ReportDataBuilderAi.BuildWithAiRecommendationsAsync(await Analyze(), "Example", 100, snapshots, apiKey: BackendFixture.ApiKey);
            // The design-options brief preset chooses which sections are rendered.
            var html = ReportExporter.RenderHtml(data, new ReportExportOptions { SectionsIncluded = ReportPresets.Map[ReportPreset.DesignOptionsBrief] });

            // If the section is absent, IndexOf returns -1 and Substring throws, failing the test
            // there.
            var journey = html.Substring(html.IndexOf("<section id=\"optimization-journey\"", StringComparison.Ordinal));
            Assert.True(journey.IndexOf("Baseline scheme (baseline)", StringComparison.Ordinal) < journey.IndexOf("Timber scheme (best)", StringComparison.Ordinal));
            // The best scheme's row: cost 180000 shown as €180.0k, carbon 40000 with a thousands
            // separator, and capacity ratio 0.7 to two decimals.
            Assert.Contains("<td>€180.0k</td><td>40,000</td><td>0.70</td>", journey);
            // The brief preset leaves the embodied-carbon section out.
            Assert.DoesNotContain("id=\"embodied-carbon\"", html);
        }

        [Fact]
        public void Structural_appendix_notes_each_checked_trace_with_its_section_inputs_and_steps()
        {
            // An indicative bending check on element 7, with one catalog section input and one
            // assumed modulus input.
            var trace = new CapacityTrace
            {
                RevitElementId = 7, ElementType = "Beam", CheckType = "Bending", CapacityValue = 10, Ratio = 0.9, Reliability = "indicative", ReliabilityReason = "section assumed",
                Inputs = new List<TraceInput> { new() { Label = "Section", Value = "IPE 200 (catalog)" }, new() { Label = "W", Value = "194", Unit = "cm3", IsAssumed = true } },
                Steps = new List<TraceStep> { new() { Formula = "[EN 1993-1-1 6.2.5] M / Mc", Result = "0.9" } },
            };

            // Element 8 is a no-demand trace with no ratio, so only element 7 should produce a
            // note.
            var notes = StructuralCalcNoteMapper.FromTraces(new Dictionary<long, CapacityTrace> { [7] = trace, [8] = new CapacityTrace { RevitElementId = 8, IsNoDemand = true, CapacityValue = 1 } });

            var note = Assert.Single(notes);   // a check without a ratio gets no note
            // The "(catalog)" suffix is dropped from the section, and the check type "Bending"
            // becomes "Bending resistance".
            Assert.Equal((7L, "IPE 200", "Bending resistance"), (note.ElementId, note.Section, note.Check));
            // The unit is appended after a space, and cm3 is written as cm³.
            Assert.Contains(note.Inputs, i => i.Value == "194 cm³" && i.IsAssumed);
            // The bracketed clause reference is removed from the step's formula.
            Assert.Equal("M / Mc", Assert.Single(note.Steps).Formula);
            // The trace's reliability comes first, then "assumed inputs", because at least one
            // input is flagged as assumed.
            Assert.Equal(new[] { "indicative", "assumed inputs" }, note.Tags);
        }
    }
}
