/*
 * Answers a tool call by filtering the elements of a prior analysis response by name and category,
 * summing their carbon and cost, and turning their combined ratios into fixed-rule optimisation
 * suggestions serialised as JSON. All the work happens in Prepare, which fills _resultJson;
 * Execute only releases the semaphore that WaitAsync is awaiting. Callers therefore call Prepare,
 * raise the external event, await WaitAsync, and then read GetResultJson. Every outcome, including
 * failures, is reported as JSON with a success flag rather than thrown.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.Optimization;

/// <summary>
/// Suggests concrete optimisation actions for a named element or category
/// based on its sustainability and structural metrics.
/// </summary>
public class SuggestOptimizationHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Must match the "name" inside ToolDefinition so the tool and the command resolve to the same
    /// handler.
    /// </summary>
    public string CommandName   => "suggest_optimization_for_element";
    public string Description   =>
        "Analyses elements matching a name or category and returns concrete optimisation suggestions: " +
        "material substitution, right-sizing opportunities, and estimated carbon/cost savings.";

    /// <summary>
    /// Re-parsed on every access; both input properties are optional, so an empty input selects
    /// every analysed element.
    /// </summary>
    public JObject ToolDefinition => JObject.Parse("""
        {
            "name": "suggest_optimization_for_element",
            "description": "Finds elements matching a name or Revit category and returns specific optimisation suggestions based on their carbon, cost, and structural capacity metrics.",
            "input_schema": {
                "type": "object",
                "properties": {
                    "element_name": {
                        "type": "string",
                        "description": "Partial element name to search for, e.g. \"Concrete Slab\"."
                    },
                    "category": {
                        "type": "string",
                        "description": "Revit category filter, e.g. \"Structural Framing\" or \"Floors\"."
                    }
                }
            }
        }
        """);

    /// <summary>
    /// Starts at zero with a ceiling of one, so WaitAsync blocks until Execute releases; a second
    /// Release before a wait consumes the first throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    /// <summary>
    /// Holds the last result until Prepare overwrites it; "{}" is returned if it is read before any
    /// Prepare.
    /// </summary>
    private string _resultJson = "{}";

    public void Prepare(JObject input, UnifiedAnalysisResponse? context)
    {
        try
        {
            // A missing key becomes an empty string, which the filter below treats as "match
            // anything".
            string name     = input["element_name"]?.ToString() ?? "";
            string category = input["category"]?.ToString()     ?? "";

            if (context?.Elements is null || context.Elements.Count == 0)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = "No analysis data available. Run an BrasaVan analysis first." });
                return;
            }

            // Case-insensitive substring match, so name "slab" matches "Concrete Slab 200"; a null
            // ElementName or Category only matches when that filter is empty.
            var matching = context.Elements
                .Where(e =>
                    (string.IsNullOrEmpty(name) || (e.ElementName ?? "").IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrEmpty(category) || (e.Category ?? "").IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            if (matching.Count == 0)
            {
                // Gives the caller up to 20 distinct, alphabetically sorted category names so a
                // retry can use an exact one.
                var categories = context.Elements
                    .Select(e => e.Category).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c).Take(20).ToList();
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success = false,
                    error = $"No elements found matching name='{name}' category='{category}'.",
                    available_categories = categories,
                });
                return;
            }

            // Aggregate metrics
            double totalCarbon  = matching.Where(e => e.Sustainability != null).Sum(e => e.Sustainability!.CarbonKgCo2eq);
            // Elements without sustainability data add nothing to either total rather than failing
            // the sum.
            double totalCost    = matching.Where(e => e.Sustainability != null).Sum(e => e.Sustainability!.MaterialCostEur);
            // Only elements with a combined ratio above zero count, so unchecked members do not
            // drag the average down; ratios 0.3, 0.5 and 0 give avg 0.4 and max 0.5.
            var    structElements = matching.Where(e => e.Structural?.CombinedRatio > 0).ToList();
            double avgCR        = structElements.Any() ? structElements.Average(e => e.Structural!.CombinedRatio) : 0;
            double maxCR        = structElements.Any() ? structElements.Max(e => e.Structural!.CombinedRatio) : 0;

            var suggestions = new List<object>();

            // Fixed 30% estimate: 1000 kg of total carbon reports a saving of 300.0 kg.
            if (totalCarbon > 0)
            {
                suggestions.Add(new
                {
                    type   = "material_substitution",
                    action = "Replace with a lower-carbon equivalent (e.g. cross-laminated timber, recycled-content steel, or low-carbon concrete mix).",
                    estimated_carbon_saving_kg = Math.Round(totalCarbon * 0.30, 1),
                    confidence                 = 30,
                });
            }

            // With the example above (avg 0.4) this fires; an average of exactly zero means no
            // structural data and is skipped.
            if (avgCR > 0 && avgCR < 0.50)
            {
                suggestions.Add(new
                {
                    type   = "right_sizing",
                    action = $"Elements are underutilised (avg CR {avgCR:F2}). Reducing section sizes could save material and embodied carbon.",
                    observed_avg_combined_ratio = Math.Round(avgCR, 2),
                    estimated_saving            = "Typically 10–25% material reduction for CR < 0.5",
                });
            }

            // A ratio above 1.0 marks overstress; the max is used so a single failing member is
            // enough to add this suggestion.
            if (maxCR > 1.0)
            {
                suggestions.Add(new
                {
                    type   = "structural_remediation",
                    action = $"At least one element is overstressed (max CR {maxCR:F2}). Increase section, add reinforcement, or redistribute loads.",
                    max_combined_ratio = Math.Round(maxCR, 2),
                });
            }

            // Ensures the suggestions list is never empty in a successful result.
            if (suggestions.Count == 0)
            {
                suggestions.Add(new
                {
                    type   = "operational",
                    action = "No structural or high-impact carbon issues detected. Consider reviewing insulation levels or operational energy reduction measures.",
                });
            }

            // top_elements keeps the first five matches in their original order, not ranked by
            // carbon, and combined_ratio is a two-decimal string or null.
            _resultJson = JsonConvert.SerializeObject(new
            {
                success                  = true,
                element_count            = matching.Count,
                total_carbon_kg          = Math.Round(totalCarbon, 1),
                total_cost_eur           = Math.Round(totalCost, 0),
                avg_combined_ratio       = Math.Round(avgCR, 2),
                max_combined_ratio       = Math.Round(maxCR, 2),
                suggestions,
                top_elements = matching.Take(5).Select(e => new
                {
                    element_name    = e.ElementName,
                    category        = e.Category,
                    carbon_kg_co2eq = e.Sustainability != null ? Math.Round(e.Sustainability.CarbonKgCo2eq, 1) : (double?)null,
                    cost_eur        = e.Sustainability != null ? Math.Round(e.Sustainability.MaterialCostEur, 0) : (double?)null,
                    combined_ratio  = e.Structural?.CombinedRatio.ToString("F2"),
                }).ToList(),
            });
        }
        catch (Exception ex) { _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message }); }
    }

    /// <summary>
    /// Meaningful only after Prepare has run for the current call.
    /// </summary>
    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
    public string GetName() => "BrasaVan AI: Suggest Optimization";
    /// <summary>
    /// Runs in the Revit API context but does no model work; its only job is to wake the awaiting
    /// caller.
    /// </summary>
    public void Execute(UIApplication uiapp) => _done.Release();
}
