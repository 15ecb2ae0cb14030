/*
 * Greys out the active view's elements that fail an AI-supplied filter, resets the matching ones
 * to their normal look, and reports the outcome as JSON. The caller passes input and analysis data
 * through Prepare, raises the Revit external event so that Revit calls Execute on its API thread,
 * then awaits WaitAsync and reads GetResultJson. Prepare, Execute and the result string share
 * instance fields, so one request must finish before the next Prepare. AIElementFilter.Apply does
 * the matching; this class applies the overrides and writes the messages.
 */
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;

namespace BrasaVan.Revit.AIHandlers.ViewActions;

public class FilterByMetricHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Starts at zero with a maximum of one, so WaitAsync blocks until Execute's finally block
    /// releases it; that release happens only when the count is zero, so the count never goes above
    /// one.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    private JObject _input = new();
    private UnifiedAnalysisResponse? _context;
    private string _resultJson = "{}";

    public string CommandName => "filter_elements";
    public string Description =>
        "Grey out elements that do not match the filter, keeping matching elements visible at normal appearance. "
        + "Use for 'show only walls', 'highlight concrete elements', 'show failing elements'. "
        + "Supports category, material, structural_status, name_contains, and metric thresholds — any combination.";

    public JObject ToolDefinition => new()
    {
        ["name"] = CommandName,
        ["description"] = Description,
        ["input_schema"] = AIElementFilter.FilterInputSchema
    };

    public void Prepare(JObject input, UnifiedAnalysisResponse context)
    {
        _input = input;
        _context = context;
        // Resetting here means a caller that reads before Execute finishes gets an empty object
        // rather than the previous run's answer.
        _resultJson = "{}";
        // Clear a release left by a run whose wait ended early, so this run waits for its own Execute.
        _done.Wait(0);
    }

    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
    public string GetName() => "BrasaVan AI: Filter Elements";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            var doc  = uiapp.ActiveUIDocument.Document;
            var view = doc.ActiveView;

            // Apply splits the view's elements into Matching and NonMatching id lists and gives a
            // readable Description of the criteria; both lists drive the overrides and the counts
            // below.
            var result = AIElementFilter.Apply(doc, view, _input, _context);

            if (result.Matching.Count == 0)
            {
                // Distinguish between "nothing in view" and "correct category in view
                // but filter criteria excluded everything".
                var baseMsg = result.NonMatching.Count == 0
                    ? "No elements found in the active view."
                    : $"No elements matched filter: {result.Description}.";

                var hint = new System.Text.StringBuilder();
                var category = _input["category"]?.ToString();
                var structuralStatus = _input["structural_status"]?.ToString();

                // The category hint only runs when the view had some non-matching elements;
                // CountCategoryInView uses a loose substring match, so 'Framing' also counts
                // 'Structural Framing' elements.
                if (!string.IsNullOrEmpty(category) && result.NonMatching.Count > 0)
                {
                    int catCount = CountCategoryInView(doc, view, category);
                    if (catCount == 0)
                        hint.Append($" No elements of category '{category}' are present in the active view.");
                    else
                        hint.Append($" {catCount} '{category}' element(s) exist but none matched the remaining criteria.");
                }

                if (!string.IsNullOrEmpty(structuralStatus))
                    hint.Append(" Tip: 'structural_status' filters require BrasaVan capacity-ratio data — elements not included in the structural model will not match.");

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success       = false,
                    message       = baseMsg + hint.ToString(),
                    matching      = 0,
                    nonMatching   = result.NonMatching.Count
                });
                // Returning here leaves every override in the view untouched when nothing matched.
                return;
            }

            // Grey transparent overrides for non-matching
            var greyOverride = new OverrideGraphicSettings();
            // Lines and surface pattern colour become RGB 180 at 70 percent surface transparency,
            // so non-matching elements fade but stay visible.
            greyOverride.SetProjectionLineColor(new Autodesk.Revit.DB.Color(180, 180, 180));
            greyOverride.SetSurfaceForegroundPatternColor(new Autodesk.Revit.DB.Color(180, 180, 180));
            greyOverride.SetSurfaceTransparency(70);

            // Normal override for matching (reset to category default)
            var normalOverride = new OverrideGraphicSettings();

            // View overrides can only be changed inside an open Revit transaction, and committing
            // once after both loops makes the whole filter a single undo step.
            using var tx = new Transaction(doc, "AI Filter Elements");
            tx.Start();
            foreach (var id in result.NonMatching)
                view.SetElementOverrides(id, greyOverride);
            // Matching elements get an empty OverrideGraphicSettings, which clears any override
            // that an earlier filter or highlight left on them.
            foreach (var id in result.Matching)
                view.SetElementOverrides(id, normalOverride);
            tx.Commit();

            _resultJson = JsonConvert.SerializeObject(new
            {
                success      = true,
                message      = $"Showing {result.Matching.Count} matching elements ({result.Description}); {result.NonMatching.Count} greyed out.",
                matching     = result.Matching.Count,
                nonMatching  = result.NonMatching.Count,
                description  = result.Description
            });
        }
        catch (Exception ex)
        {
            // Any exception, whether from Apply or from the transaction, becomes a failure result
            // instead of escaping into Revit.
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally { if (_done.CurrentCount == 0) _done.Release(); }
    }

    /// <summary>
    /// Counts non-type elements in the view whose category name contains categoryName, ignoring
    /// case, and skips elements with no category; any exception from the collector yields 0, which
    /// the caller reports as the category not being present.
    /// </summary>
    private static int CountCategoryInView(Document doc, View view, string categoryName)
    {
        try
        {
            return new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Where(e => e.Category != null &&
                            e.Category.Name?.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) >= 0)
                .Count();
        }
        catch { return 0; }
    }
}
