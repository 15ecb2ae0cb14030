using BrasaVan.AI.Tests;
using BrasaVan.Reporting;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using Xunit;

namespace BrasaVan.Services.Tests
{
    /// <summary>
    /// The PDF report of an analysis from the engine stand-in, and the snapshot comparison it
    /// carries. The dashboard's export methods open WPF dialogs; the tests start at the report data.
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
            var path = Path.Combine(_dir, "out", "report.pdf");

            await ReportExporter.ExportAsync(data, new ReportExportOptions { OutputPath = path });

            var bytes = File.ReadAllBytes(path);
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(bytes, 0, 5));
            Assert.True(bytes.Length > 5000);
        }

        [Fact]
        public async Task Comparison_report_lists_saved_snapshots_with_baseline_and_best()
        {
            var files = new OptFileService();
            SSDResult Result(double cost, double carbon) => new() { TotalLifecycleCost = cost, MaterialCost = cost, TotalCarbon = carbon, R_SSD = cost / 100, TotalElements = 2, AverageCapacityRatio = 0.7 };
            var paths = new[] { ("Baseline scheme", Result(250000, 90000)), ("Timber scheme", Result(180000, 40000)) }.Select((s, i) =>
            {
                var path = Path.Combine(_dir, i + ".opt");
                files.SaveSnapshot(path, s.Item2, s.Item1, "model.rvt");
                return path;
            }).ToList();

            // As the dashboard turns its loaded snapshots into the report's journey (DashboardViewModel.23.cs).
            var snapshots = paths.Select(files.LoadSnapshot).Select((s, i) => new SnapshotSummary
            {
                Name = s.Metadata.ProjectName, Timestamp = s.Metadata.Timestamp, IsBaseline = i == 0,
                TotalCost = s.Metrics.TotalCost, TotalCarbon = s.Metrics.TotalCarbon, AvgCapacityRatio = s.Metrics.AverageCapacityRatio ?? 0,
                SustainabilityLetter = s.Metrics.R_SSD_Rating.Split(" - ")[0],
            }).ToList();
            snapshots.OrderBy(s => s.TotalCost).First().IsBest = true;
            var data = await ReportDataBuilderAi.BuildWithAiRecommendationsAsync(await Analyze(), "Example", 100, snapshots, apiKey: BackendFixture.ApiKey);
            var html = ReportExporter.RenderHtml(data, new ReportExportOptions { SectionsIncluded = ReportPresets.Map[ReportPreset.DesignOptionsBrief] });

            var journey = html.Substring(html.IndexOf("<section id=\"optimization-journey\"", StringComparison.Ordinal));
            Assert.True(journey.IndexOf("Baseline scheme (baseline)", StringComparison.Ordinal) < journey.IndexOf("Timber scheme (best)", StringComparison.Ordinal));
            Assert.Contains("<td>€180.0k</td><td>40,000</td><td>0.70</td>", journey);
            Assert.DoesNotContain("id=\"embodied-carbon\"", html);
        }
    }
}
