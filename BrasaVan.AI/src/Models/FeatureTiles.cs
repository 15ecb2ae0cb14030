/*
 * Holds the fixed set of prompt tiles. Each FeatureTileDefinition pairs a stable id, a title and
 * accent colour for display, the prompt text to send, and a tooltip. FeatureTiles.All lists five
 * tiles in declaration order, and HelpPrompt is a separate prompt kept outside that list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrasaVan.AI.Models
{
    /// <summary>
    /// Plain settable data with every string defaulting to empty, so a tile built without some
    /// value carries "" rather than null.
    /// </summary>
    public class FeatureTileDefinition
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string AccentColor { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string Tooltip { get; set; } = "";
    }

    public static class FeatureTiles
    {
        /// <summary>
        /// Not one of the entries in All, so code that enumerates the tiles does not see it; the
        /// prompt asks for the command list and for the meaning of each CR band.
        /// </summary>
        public const string HelpPrompt =
            "What can you do? List all available commands and tools with a short example for each. " +
            "Also explain the capacity ratio colour scale and what each CR band means.";

        /// <summary>
        /// Created once in the static initializer and exposed as IReadOnlyList, so the order
        /// written here is the order callers enumerate. The structural safety prompt names four
        /// tool calls in a fixed sequence: it clears highlights first, then isolates, highlights
        /// and flags the elements with CR ≥ 1.0, and it passes the same element ids to each step.
        /// Changing that order or those ids changes what the assistant is told to do.
        /// </summary>
        public static IReadOnlyList<FeatureTileDefinition> All { get; } = new[]
        {
            new FeatureTileDefinition
            {
                // Ids are lower-case snake_case and distinct across the five tiles; AccentColor
                // holds a six-digit hex colour with a leading '#'.
                Id = "quick_wins",
                Title = "Quick Wins",
                AccentColor = "#10B981",
                Prompt = "Based on the analysis results, what are the top 3 quick wins I can implement to reduce carbon and cost with minimal design changes?",
                Tooltip = "Get the 3 highest-impact, low-effort improvements",
            },
            new FeatureTileDefinition
            {
                Id = "carbon_cost",
                Title = "Carbon-Cost Tradeoff",
                AccentColor = "#2563EB",
                Prompt = "Analyse the tradeoff between embodied carbon and material cost in this project. Which categories are driving both metrics and where is substitution most beneficial?",
                Tooltip = "Understand the carbon vs. cost balance by category",
            },
            new FeatureTileDefinition
            {
                Id = "structural_safety",
                Title = "Structural Safety",
                AccentColor = "#F59E0B",
                Prompt = "Run the structural safety workflow on ALL elements with CR ≥ 1.0 in the analysis context. Execute these steps in order in a single response: " +
                         "(1) call clear_highlights to reset the view, " +
                         "(2) call isolate_elements with element_ids set to the UniqueIds of every element with CR ≥ 1.0, " +
                         "(3) call highlight_elements with the same element_ids, color=\"#EF4444\", preserve_existing=true, " +
                         "(4) call flag_for_review with the same element_ids and reason=\"Overstressed\". " +
                         "Then write a structured report: total overstressed count, a table of the 5 worst by CR (Name, Category, CR, Material), and 2–3 specific remediation strategies.",
                Tooltip = "Isolate, highlight, and flag all overstressed elements (CR ≥ 1.0)",
            },
            new FeatureTileDefinition
            {
                Id = "generate_report",
                Title = "Generate Report",
                AccentColor = "#6366F1",
                Prompt = "Generate a concise executive summary of this analysis suitable for a client presentation. Include the R_SSD rating, key metrics, and 3 actionable recommendations.",
                Tooltip = "Draft an executive summary for client delivery",
            },
            new FeatureTileDefinition
            {
                Id = "what_if",
                Title = "What-If Scenario",
                AccentColor = "#EC4899",
                Prompt = "If I were to replace the top carbon-emitting material category with a lower-carbon alternative, what would be the estimated impact on the R_SSD score and total lifecycle cost?",
                Tooltip = "Explore the impact of material substitutions",
            },
        };
    }
}
