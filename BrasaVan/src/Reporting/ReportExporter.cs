/*
 * Turns a ReportData object into one HTML page and prints that page to a PDF file with a headless
 * Chromium started through PuppeteerSharp. ExportAsync checks its inputs, finds the browser
 * executable through BrowserPath, builds the markup with RenderHtml, loads it into a new page and
 * writes the PDF, then optionally opens the file. Which sections appear depends only on the
 * option's section ids. Their order on the page is fixed by the order of the Section calls in
 * RenderHtml. The client logo is inlined as a base64 data URI, so the page is loaded from a string
 * and not from a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace BrasaVan.Reporting;

/// <summary>What to put in the PDF and where to write it.</summary>
public sealed class ReportExportOptions
{
    public ReportPreset Preset { get; set; } = ReportPreset.Everything;
    /// <summary>
    /// RenderHtml reads only this list to decide which sections to write. A null list renders just
    /// the banner inside an empty body.
    /// </summary>
    public string[] SectionsIncluded { get; set; } = ReportPresets.All;
    public string OutputPath { get; set; } = string.Empty;
    /// <summary>
    /// Used only when the path is non-empty and the file exists; its lowercased extension becomes
    /// the image subtype of the data URI.
    /// </summary>
    public string? ClientLogoPath { get; set; }
    /// <summary>
    /// Passed straight to PdfOptions.Format when the page is printed.
    /// </summary>
    public PaperFormat Paper { get; set; } = PaperFormat.A4;
    public bool OpenWhenDone { get; set; }
    /// <summary>
    /// Shown on the cover after the report id, and only when non-empty.
    /// </summary>
    public string? ProjectNumber { get; set; }
    /// <summary>
    /// Printed HTML-encoded in the dark bar at the top of the body, whatever sections are chosen;
    /// an empty value leaves an empty bar.
    /// </summary>
    public string ClassificationBanner { get; set; } = "Confidential";
}

/// <summary>
/// Renders <see cref="ReportData"/> to HTML and prints it to PDF with a headless Chromium driven by
/// PuppeteerSharp. The browser is the one named by <c>Reporting:BrowserPath</c> in appsettings.json beside
/// the add-in (environment file merged over it); none is downloaded.
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Writes the PDF to options.OutputPath. The call order is fixed: resolve and check the
    /// browser, render the HTML, launch Chromium, load the markup, create the target folder, then
    /// print.
    /// </summary>
    public static async Task ExportAsync(ReportData data, ReportExportOptions options)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        // A null options object also ends here, because options?.OutputPath is then null; it
        // raises ArgumentException, not ArgumentNullException.
        if (string.IsNullOrWhiteSpace(options?.OutputPath)) throw new ArgumentException("An output path is required.", nameof(options));

        // The existence check below runs before any launch, so a wrong setting fails fast with a
        // message that quotes the configured value. A null value is quoted as ''.
        var browserPath = BrowserPath();
        if (string.IsNullOrEmpty(browserPath) || !File.Exists(browserPath))
            throw new InvalidOperationException($"No browser for PDF export: set Reporting:BrowserPath in appsettings.json (now '{browserPath}').");

        // The HTML is built before Chromium starts, so a failure while rendering, such as an
        // unreadable logo file, throws without leaving a browser process behind.
        var html = RenderHtml(data, options);
        // await using disposes the browser when the method leaves, including on an exception. The
        // page is declared later, so it is disposed first.
        await using var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            Headless = true,
            ExecutablePath = browserPath,
            Args = new[] { "--no-sandbox", "--disable-gpu" },
        });
        await using var page = await browser.NewPageAsync();
        await page.SetContentAsync(html);
        // GetFullPath resolves a relative output path against the current directory. The folder is
        // created first so PdfAsync does not fail on a missing directory; for a root path
        // GetDirectoryName gives null and nothing is created.
        var dir = Path.GetDirectoryName(Path.GetFullPath(options.OutputPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // PrintBackground must stay true or the banner's dark background would not be printed.
        await page.PdfAsync(options.OutputPath, new PdfOptions
        {
            Format = options.Paper,
            PrintBackground = true,
            MarginOptions = new MarginOptions { Top = "18mm", Bottom = "18mm", Left = "14mm", Right = "14mm" },
        });

        if (options.OpenWhenDone)
        {
            // UseShellExecute opens the PDF with the system's default handler. Any exception is
            // swallowed, so a missing viewer never fails an export that has already written its
            // file.
            try { Process.Start(new ProcessStartInfo(options.OutputPath) { UseShellExecute = true }); }
            catch { /* no viewer: the file is written */ }
        }
    }

    /// <summary>The browser setting, read the way the add-in reads its other settings.</summary>
    internal static string? BrowserPath()
    {
        // Settings files are looked for beside the executing assembly, not in the working
        // directory.
        var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        var basePath = Path.Combine(dir, "appsettings.json");
        // With no appsettings.json there is no browser; ExportAsync then throws with the path
        // quoted as ''.
        if (!File.Exists(basePath)) return null;
        // Malformed JSON makes JObject.Parse throw, and that exception propagates out of
        // ExportAsync.
        var json = JObject.Parse(File.ReadAllText(basePath));
        var environment = "Production";
        var envFile = Path.Combine(dir, "environment.json");
        // The environment name comes from the Environment key of environment.json. A missing file,
        // a missing key or a null value all leave Production.
        if (File.Exists(envFile)) environment = (string?)JObject.Parse(File.ReadAllText(envFile))["Environment"] ?? "Production";
        // For example, Environment "Staging" selects appsettings.Staging.json; if that file is
        // absent, the base settings are used alone.
        var envPath = Path.Combine(dir, $"appsettings.{environment}.json");
        if (File.Exists(envPath))
            json.Merge(JObject.Parse(File.ReadAllText(envPath)), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Ignore });
        // A missing Reporting section or BrowserPath key yields null and not an exception.
        return (string?)json["Reporting"]?["BrowserPath"];
    }

    internal static string RenderHtml(ReportData d, ReportExportOptions o)
    {
        // A set makes duplicate ids harmless and the order of SectionsIncluded irrelevant. Ids
        // that match no section are ignored.
        var on = new HashSet<string>(o.SectionsIncluded ?? Array.Empty<string>());
        // Every piece of report text goes through E, which turns null into an empty string and
        // escapes markup characters.
        string E(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
        var b = new StringBuilder();
        b.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>").Append(E(d.Project.Name)).Append("</title><style>")
         .Append("body{font-family:sans-serif;font-size:11pt;color:#222}h1{font-size:22pt}h2{font-size:15pt;border-bottom:1px solid #ccc;page-break-after:avoid}")
         .Append("table{border-collapse:collapse;width:100%;margin:6px 0}td,th{border:1px solid #ddd;padding:4px;text-align:left}.banner{background:#333;color:#fff;padding:4px;text-align:center}")
         .Append(".critical{color:#b00}section{page-break-inside:avoid}img{max-width:100%}</style></head><body>");
        b.Append("<div class=\"banner\">").Append(E(o.ClassificationBanner)).Append("</div>");

        // Shared wrapper for every titled section: it writes nothing, and does not run body,
        // unless the id is switched on. The id is written as given and the title is encoded.
        void Section(string id, string title, Action body)
        {
            if (!on.Contains(id)) return;
            b.Append("<section id=\"").Append(id).Append("\"><h2>").Append(E(title)).Append("</h2>");
            body();
            b.Append("</section>");
        }
        // One table per call, one header/value row per tuple. Both cells are encoded, so values
        // must already be formatted strings.
        void Rows(params (string, string)[] rows)
        {
            b.Append("<table>");
            foreach (var (k, v) in rows) b.Append("<tr><th>").Append(E(k)).Append("</th><td>").Append(E(v)).Append("</td></tr>");
            b.Append("</table>");
        }
        void List(IEnumerable<string> items)
        {
            b.Append("<ul>");
            foreach (var i in items) b.Append("<li>").Append(E(i)).Append("</li>");
            b.Append("</ul>");
        }

        // The cover is built outside Section because it has no h2 heading.
        if (on.Contains("cover"))
        {
            b.Append("<section id=\"cover\">");
            // A logo at C:\x\Logo.PNG becomes src="data:image/png;base64,…", with the whole file
            // read into memory.
            if (!string.IsNullOrEmpty(o.ClientLogoPath) && File.Exists(o.ClientLogoPath))
                b.Append("<img style=\"max-height:80px\" src=\"data:image/").Append(Path.GetExtension(o.ClientLogoPath).TrimStart('.').ToLowerInvariant())
                 .Append(";base64,").Append(Convert.ToBase64String(File.ReadAllBytes(o.ClientLogoPath))).Append("\"/>");
            b.Append("<h1>").Append(E(d.Project.Name)).Append("</h1><p>Sustainability report ").Append(E(d.Report.ReportId));
            if (!string.IsNullOrEmpty(o.ProjectNumber)) b.Append(" · Project ").Append(E(o.ProjectNumber));
            // The generation date always uses the fixed yyyy-MM-dd pattern, whatever the current
            // culture.
            b.Append("</p><p>Prepared by ").Append(E(d.Report.PreparedBy)).Append(", ").Append(d.Report.GeneratedAt.ToString("yyyy-MM-dd")).Append("</p></section>");
        }
        // The contents list prints section ids, not titles, in the order of ReportPresets.All,
        // leaving out cover and toc. For example, with cover, toc, recommendations and
        // exec-summary on, it lists exec-summary and then recommendations.
        Section("toc", "Contents", () => List(ReportPresets.All.Where(on.Contains).Where(s => s != "cover" && s != "toc")));
        Section("exec-summary", "Executive summary", () =>
        {
            b.Append("<p><strong>").Append(E(d.Narrative.ExecHeadline)).Append("</strong></p><p>").Append(E(d.Narrative.ExecSubtext)).Append("</p>");
            List(d.Narrative.KeyFindings);
            // Key findings always produce a list, even an empty one; the green-financing list
            // appears only when it has entries.
            if (d.Narrative.GreenFinancingPoints.Count > 0) List(d.Narrative.GreenFinancingPoints);
        });
        // N0 rounds the floor area to whole metres and uses the current culture's group separator;
        // for example, 12345.6 becomes "12,346 m²" under an English culture.
        Section("project-info", "Project information", () => Rows(("Project", d.Project.Name), ("Building type", d.Project.BuildingType),
            ("Location", d.Project.Location), ("Gross floor area", $"{d.Project.GrossFloorAreaM2:N0} m²"), ("Elements", d.Project.ElementCount.ToString()),
            ("GFA basis", d.Project.GfaExclusionNote)));
        Section("sustainability-score", "Sustainability score", () =>
        {
            // These values are interpolated with default formatting; the composition figures
            // arrive pre-formatted as strings.
            Rows(("Rating", $"{d.Score.Letter} {d.Score.Label}"), ("Score", $"{d.Score.PerM2} €/m²"), ("Monetised impact", d.Totals.MonetisedFormatted),
                ("Material", $"{d.Composition.MaterialEurPerM2Formatted} €/m² ({d.Composition.MaterialPctFormatted}%)"),
                ("Carbon", $"{d.Composition.CarbonEurPerM2Formatted} €/m² ({d.Composition.CarbonPctFormatted}%)"),
                ("Energy", $"{d.Composition.EnergyEurPerM2Formatted} €/m² ({d.Composition.EnergyPctFormatted}%)"),
                ("Structural penalty", $"{d.Composition.StructuralEurPerM2Formatted} €/m² ({d.Composition.StructuralPctFormatted}%)"));
            b.Append("<p>").Append(E(d.Narrative.ScoreInsight)).Append("</p>");
        });
        Section("embodied-carbon", "Embodied carbon", () => Rows(("Total", $"{d.Carbon.TotalTonnesFormatted} tCO₂e"),
            ("Intensity", $"{d.Carbon.IntensityFormatted} kgCO₂e/m²"), ("At €100/t", d.Carbon.At100EurFormatted)));
        Section("operational-energy", "Operational energy", () =>
        {
            Rows(("Lifetime cost", d.Energy.FiftyYearFormatted), ("Heating", d.Energy.HeatingCostFormatted), ("Cooling", d.Energy.CoolingCostFormatted),
                ("Heating share", d.Energy.HeatingFractionFormatted + "%"), ("Hot water share", d.Energy.DhwFractionFormatted + "%"),
                ("Intensity", d.Energy.IntensityFormatted + " kWh/m²/yr"), ("Annual energy", d.Energy.AnnualGwhFormatted), ("Climate", d.Engine.ClimateCity));
            b.Append("<p>").Append(E(d.Narrative.ClimateContext)).Append("</p>");
        });
        Section("material-cost", "Material and cost", () =>
        {
            b.Append("<table><tr><th>Material class</th><th>Volume m³</th><th>Cost</th><th>tCO₂e</th></tr>");
            // Carbon is converted from kilograms to tonnes; for example, CarbonKg 2450 prints as
            // "2.5" with N1.
            foreach (var m in d.Material.ByClassList)
                b.Append("<tr><td>").Append(E(m.Name)).Append("</td><td>").Append(m.Row.VolumeM3.ToString("N1")).Append("</td><td>")
                 .Append(E(ReportDataBuilder.Eur(m.Row.TotalEur))).Append("</td><td>").Append((m.Row.CarbonKg / 1000).ToString("N1")).Append("</td></tr>");
            b.Append("</table>");
        });
        Section("structural-efficiency", "Structural efficiency", () =>
        {
            var x = d.Structural.Distribution;
            Rows(("Average CR", d.Structural.AvgCrFormatted), ("Max CR", d.Structural.MaxCrFormatted), ("Penalty", $"{d.Structural.PenaltyFormatted} ({d.Structural.PenaltyPctFormatted}%)"),
                ("Distribution", $"severely under {x.SeverelyUnder}, very under {x.VeryUnder}, under {x.Under}, optimal {x.Optimal}, approaching {x.Approaching}, over {x.Over}, critical {x.Critical}"),
                ("Calculation errors", d.Structural.ErrorElementCount.ToString()));
        });
        Section("heat-maps", "Heat maps", () =>
        {
            // The message appears only when no views exist; otherwise each view becomes a figure
            // with its caption.
            if (d.ModelViews.Count == 0) b.Append("<p>No model views were captured.</p>");
            foreach (var v in d.ModelViews) b.Append("<figure><img src=\"").Append(E(v.DataUri)).Append("\"/><figcaption>").Append(E(v.Label)).Append("</figcaption></figure>");
        });
        Section("critical-elements", "Critical and overstressed elements", () =>
        {
            b.Append("<table><tr><th>Element</th><th>Category</th><th>Name</th><th>CR</th></tr>");
            foreach (var c in d.Structural.CriticalElements)
                b.Append("<tr class=\"critical\"><td>").Append(E(c.ElementId)).Append("</td><td>").Append(E(c.Category)).Append("</td><td>").Append(E(c.Name))
                 .Append("</td><td>").Append(E(c.CrFormatted)).Append("</td></tr>");
            b.Append("</table><p>").Append(E(d.Narrative.StructuralRootCause)).Append("</p>");
        });
        Section("structural-appendix", "Structural calculation notes", () =>
        {
            // A null notes object gives no rows. Each note gets its own table, and Ratio is
            // printed with three decimals, so 0.8456 becomes "0.846".
            foreach (var n in d.StructuralNotes?.Notes ?? new())
                Rows(("Element", $"{n.ElementId} {n.Name}"), ("Check", $"{n.Check} ({n.CodeReference})"), ("Section", n.Section ?? string.Empty),
                    ("Demand", n.Demand ?? string.Empty), ("Capacity", n.Capacity ?? string.Empty), ("Ratio", n.Ratio.ToString("F3")));
        });
        Section("optimization-journey", "Optimization journey", () =>
        {
            b.Append("<table><tr><th>Option</th><th>Date</th><th>Cost</th><th>Carbon</th><th>CR</th><th>Rating</th></tr>");
            // If a snapshot is both baseline and best, only "(baseline)" is shown.
            foreach (var s in d.Snapshots)
                b.Append("<tr><td>").Append(E(s.Name + (s.IsBaseline ? " (baseline)" : s.IsBest ? " (best)" : string.Empty))).Append("</td><td>")
                 .Append(s.Timestamp.ToString("yyyy-MM-dd HH:mm")).Append("</td><td>").Append(E(s.TotalMonetisedFormatted)).Append("</td><td>")
                 .Append(s.TotalCarbon.ToString("N0")).Append("</td><td>").Append(s.AvgCapacityRatio.ToString("F2")).Append("</td><td>").Append(E(s.SustainabilityLetter)).Append("</td></tr>");
            b.Append("</table><p>").Append(E(d.Narrative.JourneyNarrative)).Append("</p><p>").Append(E(d.Narrative.DesignJourneyText)).Append("</p>");
        });
        Section("recommendations", "Recommendations", () =>
        {
            // Recommendations are sorted by Rank; OrderBy is stable, so equal ranks keep their
            // input order. Only a Severity exactly equal to "critical" gets the red class.
            foreach (var r in d.Recommendations.OrderBy(r => r.Rank))
                b.Append("<p").Append(r.Severity == "critical" ? " class=\"critical\"" : string.Empty).Append("><strong>").Append(r.Rank).Append(". ")
                 .Append(E(r.Title)).Append("</strong> ").Append(E(r.Description)).Append(" <em>").Append(E(r.ImpactValue)).Append(' ').Append(E(r.ImpactNote)).Append("</em></p>");
        });
        Section("compliance", "Compliance mapping", () => b.Append("<p>Figures follow EN 15978 life-cycle stages as reported by the engine.</p>"));
        // The lifetime, carbon price and target ratio come from the engine settings carried in the
        // data.
        Section("methodology", "Methodology and assumptions", () => b.Append("<p>Lifetime ").Append(d.Engine.LifetimeYears)
            .Append(" years; carbon priced at ").Append(d.Engine.CarbonPriceEurPerT.ToString("N0")).Append(" €/t; target capacity ratio ").Append(d.Engine.OptimalCapacityRatio.ToString("F2")).Append(".</p>"));
        Section("data-sources", "Data sources", () => b.Append("<p>Report ").Append(E(d.Report.ReportId)).Append(", computed in ").Append(E(d.Report.RuntimeFormatted)).Append(".</p>"));
        b.Append("</body></html>");
        return b.ToString();
    }
}
