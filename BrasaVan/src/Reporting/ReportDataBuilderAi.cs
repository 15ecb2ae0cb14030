/*
 * Builds report data in the usual way and then, when an API key is supplied, tries to enrich it
 * with model-written text. The first request sends a long prompt built from the already-built
 * report figures and parses the reply as JSON into narrative and recommendations. The second
 * request summarises the carbon mapping diary into the design-journey paragraph. Each AI step sits
 * in its own catch-all, so any failure leaves the deterministic builder output in place. A
 * stopwatch around the whole run records elapsed time in the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Core;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Reporting;

/// <summary>
/// Builds <see cref="ReportData"/> with AI-generated narrative and recommendations.
/// </summary>
public static class ReportDataBuilderAi
{
    /// <summary>
    /// Returns the builder's report, overwritten field by field with AI content where it was
    /// produced; only the recommendations, the narrative and the design-journey text can change,
    /// and runtime is always set before returning.
    /// </summary>
    public static async Task<ReportData> BuildWithAiRecommendationsAsync(
        UnifiedAnalysisResponse unified,
        string projectName,
        double grossFloorAreaM2,
        IReadOnlyList<SnapshotSummary>? snapshots = null,
        string? buildingType = null,
        IReadOnlyList<ModelViewImage>? modelViewImages = null,
        string? apiKey = null,
        IReadOnlyList<BrasaVan.Sustainability.Contracts.Domain.ElementData>? elements = null,
        BrasaVan.Sustainability.Contracts.Domain.GfaExclusionSummary? gfaExclusions = null)
    {
        // Started before the base build so the recorded runtime covers the plain build and both AI
        // calls.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // This deterministic result is the fallback: every later step only replaces parts of it.
        var data = ReportDataBuilder.Build(unified, projectName, grossFloorAreaM2, snapshots, buildingType, modelViewImages, elements, gfaExclusions);

        // With a null or empty key, no model is called and the diary is neither read nor archived,
        // so its entries remain for a later run.
        if (string.IsNullOrEmpty(apiKey))
        {
            sw.Stop();
            // Formatted to one decimal with the current culture, so 2.345 seconds becomes "2.3 s".
            data.Report.RuntimeFormatted = $"{sw.Elapsed.TotalSeconds:N1} s";
            return data;
        }

        try
        {
            // Generate all narrative + recommendations from Zaki (Claude) in one call.
            var aiContent = await GenerateZakiContentAsync(apiKey, unified, data);
            if (aiContent != null)
            {
                // A null list makes the lifted comparison false, so both null and empty keep the
                // builder's recommendations rather than blanking the section.
                if (aiContent.Recommendations?.Count > 0)
                    data.Recommendations = aiContent.Recommendations;
                // As the parser builds it, the narrative is always a fresh object, so a parsed
                // reply replaces the builder's narrative wholesale, including fields the reply
                // left empty.
                if (aiContent.Narrative != null)
                    data.Narrative = aiContent.Narrative;
            }
        }
        catch { /* AI failure must never block report generation */ }

        // AI-written summary of the day's carbon mapping steps, grounded in the
        // diary itself — archived after a successful read so stale steps never
        // contaminate a later report. The narrative and recommendations above
        // are unaffected if this throws.
        try
        {
            // The diary read and the archive both happen before the whitespace check and the model
            // call, so the entries are consumed even when no summary is produced.
            var diary = CarbonMappingDiary.ReadDiary();
            CarbonMappingDiary.Archive();

            if (!string.IsNullOrWhiteSpace(diary))
            {
                // The template is filled by string.Format, so any literal brace added here must be
                // doubled or formatting throws and the summary is silently skipped; braces inside
                // the diary text itself are safe because arguments are not parsed.
                const string diaryPrompt =
                    "The following is a log of carbon material mapping steps made on this project since the last report was generated for it:\n\n" +
                    "{0}\n\n" +
                    "Write 2-3 sentences summarising only what is literally stated in the log above: which materials were changed and to what, and the carbon impact only where the log itself states a number. " +
                    "Do not invent a timeline, a motivation, a narrative arc, or any date or duration not literally present in the log entries' own timestamps. " +
                    "If the log has too few entries to summarise meaningfully (fewer than 3, or all on the same day), say plainly that mapping was reviewed and adjusted, do not dramatise a handful of edits into a multi-step process. " +
                    "Write in flowing prose, no bullet points.";

                var prompt = string.Format(diaryPrompt, diary);
                var systemPrompt = "You are a sustainability advisor. Write a concise, professional narrative summary, grounded only in the facts given, never embellished. Return plain text only.";
                // Uses the same engine base URL source as the main request but a different model,
                // and is disposed when the try block ends.
                using var diaryClient = new ClaudeStreamingClient(apiKey, model: "claude-haiku-5-5", baseUrl: BrasaVan.Revit.Commands.CalculateSSDCommand.LoadEngineBaseUrl());
                // With no token callback the call is simply awaited for the full reply text.
                var summary = await diaryClient.StreamAsync(systemPrompt, new[] { new ClaudeMessage("user", prompt) }, onToken: null);
                // A blank reply keeps whatever design-journey text the builder or the earlier
                // narrative set; otherwise the trimmed summary overwrites it.
                if (!string.IsNullOrWhiteSpace(summary))
                    data.Narrative.DesignJourneyText = summary.Trim();
            }
        }
        catch { /* Diary narrative is a best-effort enhancement, never blocks report generation */ }

        sw.Stop();
        // Set again here, not only on the early return, so the no-key and AI paths both report
        // runtime.
        data.Report.RuntimeFormatted = $"{sw.Elapsed.TotalSeconds:N1} s";
        return data;
    }

    // ── Zaki AI content ───────────────────────────────────────────────────────

    private class ZakiContent
    {
        /// <summary>
        /// Nullable so the caller can test each part separately before overwriting report data.
        /// </summary>
        public NarrativeSection? Narrative { get; set; }
        public List<Recommendation>? Recommendations { get; set; }
    }

    /// <summary>
    /// Reads its figures from the already-built report data, so it must run after the base build;
    /// any parse or network error propagates to the caller's catch.
    /// </summary>
    private static async Task<ZakiContent?> GenerateZakiContentAsync(
        string apiKey, UnifiedAnalysisResponse unified, ReportData data)
    {
        // Build rich context
        var topMaterials = data.Material.ByClassList.Count > 0
            ? string.Join(", ", data.Material.ByClassList.OrderByDescending(m => m.Row.TotalEur).Take(3)
                .Select(m => $"{m.Name} (€{m.Row.TotalEur:N0})"))
            : "N/A";

        // Picks the three categories with the highest carbon and converts kilograms to tonnes, so
        // 12,340 kg appears as "12.3 tCO₂e"; a missing breakdown yields an empty list and an empty
        // line in the prompt.
        var dominantCategories = unified.Sustainability?.CategoryBreakdown != null
            ? unified.Sustainability.CategoryBreakdown
                .OrderByDescending(kv => kv.Value.CarbonKgCo2eq)
                .Take(3)
                .Select(kv => $"{kv.Key}: {kv.Value.CarbonKgCo2eq / 1000.0:N1} tCO₂e")
                .ToList()
            : new List<string>();

        // Needs at least two snapshots to describe a journey; the first is taken as the baseline
        // and the best is the first flagged IsBest, falling back to "N/A" and "unknown" when none
        // is flagged.
        var snapshotSummary = data.Snapshots.Count > 1
            ? $"Optimization journey has {data.Snapshots.Count} iterations. Baseline: {data.Snapshots[0].TotalMonetisedFormatted}, best: {data.Snapshots.FirstOrDefault(s => s.IsBest)?.TotalMonetisedFormatted ?? "N/A"} ({data.Snapshots.FirstOrDefault(s => s.IsBest)?.Name ?? "unknown"})."
            : "No comparison snapshots available.";

        // The count comes from the report data; the 1,000 threshold here is only wording for the
        // model.
        var solverErrorNote = data.Structural.ErrorElementCount > 0
            ? $"{data.Structural.ErrorElementCount} elements returned solver errors (CR ≥ 1,000), excluded from statistics; FEA audit required."
            : "No solver errors detected.";

        // Segments holding literal braces, such as the JSON template and the currency rule, are
        // plain strings; adding a $ prefix to them would turn those braces into interpolation
        // holes and break the build.
        var prompt =
            "You are Zaki, BrasaVan's AI sustainability advisor. Generate a complete content payload for a PDF sustainability report. Return ONLY valid JSON, no markdown, no preamble.\r\n\r\n" +
            "PROJECT DATA:\r\n" +
            $"- Project: {data.Project.Name} · {data.Project.BuildingType} · {data.Project.Location}\r\n" +
            $"- GFA: {data.Project.GrossFloorAreaM2:N0} m² · {data.Project.ElementCount} total elements\r\n" +
            $"- Sustainability rating: {data.Score.Letter}, {data.Score.Label} ({data.Score.PerM2} €/m²)\r\n" +
            $"- Total monetised impact: {data.Totals.MonetisedFormatted}\r\n\r\n" +
            "EXACT VALUES: use these verbatim, do not round or reformat:\r\n" +
            $"- Embodied carbon: {data.Carbon.TotalTonnesFormatted} tCO₂e ({data.Carbon.IntensityFormatted} kgCO₂e/m²)\r\n" +
            $"- Carbon at €100/t: {data.Carbon.At100EurFormatted}\r\n" +
            $"- Total 50-yr operational cost (heating, cooling, hot water and appliances combined): {data.Energy.FiftyYearFormatted}\r\n" +
            $"- Heating 50-yr cost: {data.Energy.HeatingCostFormatted} (label it \"heating cost\" when used alone)\r\n" +
            $"- Cooling 50-yr cost: {data.Energy.CoolingCostFormatted}\r\n" +
            $"- Heating energy fraction: {data.Energy.HeatingFractionFormatted}%\r\n" +
            $"- Structural penalty: {data.Structural.PenaltyFormatted} ({data.Structural.PenaltyPctFormatted}% of base material cost)\r\n" +
            $"- Elements with CR > 1.0 (genuine over-capacity): {data.Structural.OverstressedCount}\r\n" +
            $"- {solverErrorNote}\r\n" +
            $"- Max valid CR: {data.Structural.MaxCrFormatted}\r\n" +
            $"- Operational energy intensity (heating, cooling, hot water and appliances): {data.Energy.IntensityFormatted} kWh/m²/yr\r\n" +
            $"- Annual energy: {data.Energy.AnnualGwhFormatted}\r\n\r\n" +
            "SCORE COMPOSITION (€/m²):\r\n" +
            $"- Base material: {data.Composition.MaterialEurPerM2Formatted} ({data.Composition.MaterialPctFormatted}%)\r\n" +
            $"- Carbon penalty: {data.Composition.CarbonEurPerM2Formatted} ({data.Composition.CarbonPctFormatted}%)\r\n" +
            $"- Operational energy (50-yr): {data.Composition.EnergyEurPerM2Formatted} ({data.Composition.EnergyPctFormatted}%)\r\n" +
            $"- Structural efficiency penalty: {data.Composition.StructuralEurPerM2Formatted} ({data.Composition.StructuralPctFormatted}%)\r\n\r\n" +
            $"CLIMATE: use these descriptions exactly:\r\n" +
            $"- City: {data.Engine.ClimateCity}\r\n" +
            $"- {(string.IsNullOrEmpty(data.Energy.ClimateFacts) ? "No climate details are available for this run: do not describe the climate." : data.Energy.ClimateFacts)}\r\n" +
            $"- Hot water and appliances: {data.Energy.DhwFractionFormatted}% of operational cost\r\n" +
            "- Describe only this city and only these figures. Do not describe any other climate, season length or mean temperature.\r\n\r\n" +
            "STRUCTURAL:\r\n" +
            $"- Avg CR: {data.Structural.AvgCrFormatted} (target {data.Engine.OptimalCapacityRatio:F2})\r\n" +
            $"- Distribution: severely-under {data.Structural.Distribution.SeverelyUnder}, very-under {data.Structural.Distribution.VeryUnder}, under {data.Structural.Distribution.Under}, optimal {data.Structural.Distribution.Optimal}, approaching {data.Structural.Distribution.Approaching}, over {data.Structural.Distribution.Over}, critical {data.Structural.Distribution.Critical}\r\n" +
            $"- Top over-capacity elements: {string.Join(", ", data.Structural.CriticalElements.Take(3).Select(e => $"{e.ElementId} ({e.Category} CR={e.CrFormatted})"))}\r\n\r\n" +
            $"MATERIAL: {topMaterials}\r\n" +
            $"TOP CARBON CATEGORIES: {string.Join(", ", dominantCategories)}\r\n" +
            $"OPTIMIZATION: {snapshotSummary}\r\n\r\n" +
            "FORMATTING RULES: strictly enforced:\r\n" +
            "- Never merge two words without a space (e.g. \"safety penalties\" not \"safetypenalties\")\r\n" +
            "- Currency: always €{value}k or €{value}M format (e.g. \"€339.6k\", \"€83.4M\"), never raw thousands\r\n" +
            "- Every sentence must end with a period. Never truncate mid-sentence.\r\n" +
            "- Do not reference seismic analysis: this project does not include seismic modelling\r\n" +
            "- When referencing solver errors, say \"X elements with calculation errors\" not \"X critical\"\r\n" +
            "- The green_financing_points section describes green-bond / ESG finance eligibility; do NOT conflate with CBAM reporting obligations\r\n\r\n" +
            "Return this exact JSON structure:\r\n" +
            "{\r\n" +
            "  \"exec_headline\": \"One bold sentence starting with 'BrasaVan identified' summarising the total avoidable cost and carbon. Use real numbers from EXACT VALUES above. Max 200 chars.\",\r\n" +
            "  \"exec_subtext\": \"One sentence about what the rating means and the journey documented in the report. Max 180 chars.\",\r\n" +
            "  \"key_findings\": [\"finding1\", \"finding2\", \"finding3\", \"finding4\"],\r\n" +
            "  \"green_financing_points\": [\"point1\", \"point2\", \"point3\", \"point4\"],\r\n" +
            "  \"score_insight\": \"2-3 sentences explaining which cost driver dominates and why, actionable, specific to this project's data.\",\r\n" +
            $"  \"climate_context\": \"2-3 sentences about {data.Engine.ClimateCity}'s climate and what that means for this building's score. Use only the climate figures provided above.\",\r\n" +
            "  \"structural_root_cause\": \"2-3 sentences identifying the likely root cause of the critical elements and a recommended fix. Reference only elements with CR < 1000. Do not mention seismic zones.\",\r\n" +
            "  \"journey_narrative\": \"2-3 sentences summarising what the optimization journey achieved. Mention the best alternative if available. All projections are AI-estimated, not engine-computed.\",\r\n" +
            "  \"recommendations\": [\r\n" +
            "    {\"rank\":1,\"title\":\"...\",\"description\":\"...\",\"impact_value\":\"...\",\"impact_note\":\"...\",\"severity\":\"critical or normal\"},\r\n" +
            "    {\"rank\":2,\"title\":\"...\",\"description\":\"...\",\"impact_value\":\"...\",\"impact_note\":\"...\",\"severity\":\"normal\"}\r\n" +
            "  ]\r\n" +
            "}\r\n\r\n" +
            "Rules:\r\n" +
            "- impact_value: a number with unit, EUR for cost savings, tCO₂e for carbon, % for reductions\r\n" +
            "- impact_note: short label for what it represents\r\n" +
            "- severity: \"critical\" only for genuine CR > 1.0 safety issues (not solver errors) or green-bond blockers; \"normal\" otherwise\r\n" +
            "- Generate 4-5 recommendations ranked by impact-per-effort\r\n" +
            "- All narrative text must be grounded in the numbers provided above, no fabricated figures";

        // Disposed at method exit by the using declaration; the base URL comes from the same
        // loader used for the diary request.
        using var client = new ClaudeStreamingClient(apiKey, model: "claude-sonnet-5-5", baseUrl: BrasaVan.Revit.Commands.CalculateSSDCommand.LoadEngineBaseUrl());
        var messages = new List<ClaudeMessage> { new("user", prompt) };
        var json = await client.StreamAsync(
            "You are Zaki, an expert AI sustainability advisor. Return only valid JSON, no markdown.",
            messages, onToken: null);

        // Models sometimes wrap JSON in a markdown fence despite the instructions, so the reply is
        // unwrapped before parsing.
        json = json.Trim();
        // Drops the whole opening fence line including any language tag: "```json\n{...}\n```"
        // becomes "{...}\n```"; with no newline IndexOf gives -1 and the text is left unchanged.
        if (json.StartsWith("```")) json = json.Substring(json.IndexOf('\n') + 1);
        // Cuts from the last fence onward, leaving "{...}\n" for the final trim.
        if (json.EndsWith("```")) json = json.Substring(0, json.LastIndexOf("```"));
        json = json.Trim();

        // Throws on invalid JSON or a top-level array, which the caller's catch turns into keeping
        // the builder's content.
        var obj = Newtonsoft.Json.Linq.JObject.Parse(json);

        // Missing keys become empty strings or empty lists rather than nulls, so downstream
        // rendering never sees null narrative fields.
        var narrative = new NarrativeSection
        {
            ExecHeadline = obj["exec_headline"]?.Value<string>() ?? "",
            ExecSubtext = obj["exec_subtext"]?.Value<string>() ?? "",
            KeyFindings = obj["key_findings"]?.ToObject<List<string>>() ?? new(),
            GreenFinancingPoints = obj["green_financing_points"]?.ToObject<List<string>>() ?? new(),
            ScoreInsight = obj["score_insight"]?.Value<string>() ?? "",
            ClimateContext = obj["climate_context"]?.Value<string>() ?? "",
            StructuralRootCause = obj["structural_root_cause"]?.Value<string>() ?? "",
            JourneyNarrative = obj["journey_narrative"]?.Value<string>() ?? "",
        };

        // An absent "recommendations" key yields an empty list, which the caller treats as "keep
        // the builder's recommendations"; a missing rank defaults to 0 and a missing severity to
        // "normal".
        var recommendations = obj["recommendations"]?.Select(t => new Recommendation
        {
            Rank = t["rank"]?.Value<int>() ?? 0,
            Title = t["title"]?.Value<string>() ?? "",
            Description = t["description"]?.Value<string>() ?? "",
            ImpactValue = t["impact_value"]?.Value<string>() ?? "",
            ImpactNote = t["impact_note"]?.Value<string>() ?? "",
            Severity = t["severity"]?.Value<string>() ?? "normal",
        }).ToList() ?? new();

        // Both parts are always non-null here; the caller's null checks only matter if this method
        // returned null.
        return new ZakiContent { Narrative = narrative, Recommendations = recommendations };
    }
}
