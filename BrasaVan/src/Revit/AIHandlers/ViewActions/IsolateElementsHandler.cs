/*
 * Executes one AI request to isolate elements in the active Revit view. Prepare stores the request
 * input and analysis context. Execute then runs through Revit's external event and picks one of
 * two modes: a list of UniqueIds, or the criteria handed to AIElementFilter.Apply. Either mode
 * clears each target's graphic overrides and temporarily isolates the targets inside one
 * transaction. A caller awaits WaitAsync, which finishes only when Execute releases the semaphore,
 * and then reads the JSON result from GetResultJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.ViewActions;

public class IsolateElementsHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Starts at zero with a maximum of one, so WaitAsync blocks until Execute reaches its finally
    /// block; every early return inside the try still passes through that release.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    private JObject _input = new();
    private UnifiedAnalysisResponse? _context;
    private string _resultJson = "{}";
    /// <summary>
    /// Null selects filter mode. It is set only when element_ids arrives as a JSON array.
    /// </summary>
    private List<string>? _elementIds;

    public string CommandName => "isolate_elements";

    public string Description =>
        "Isolate specific elements in the active Revit view — hides everything else completely. " +
        "TWO MODES: (1) element_ids — supply a list of UniqueId strings to isolate EXACTLY those elements; " +
        "(2) filter mode — use category/material/metric criteria. " +
        "Use when the user says 'isolate', 'view only', or 'show only' specific elements.";

    public JObject ToolDefinition => JObject.Parse("""
        {
            "name": "isolate_elements",
            "description": "Isolate elements in the active Revit view — hides all others completely.\n\nTWO MODES:\n1. element_ids mode: supply a list of UniqueId strings — EXACTLY those elements are isolated, everything else hidden. Use for 'isolate the top 5 overstressed', 'show only these elements', etc.\n2. filter mode: category/material/metric criteria.\n\nAlways prefer element_ids mode when you have specific UniqueIds.",
            "input_schema": {
                "type": "object",
                "properties": {
                    "element_ids": {
                        "type": "array",
                        "items": { "type": "string" },
                        "description": "List of Revit UniqueId strings to isolate. When provided, all filter parameters are ignored."
                    },
                    "category": { "type": "string", "description": "Revit category name filter" },
                    "material": { "type": "string", "description": "BrasaVan material class filter" },
                    "structural_status": { "type": "string", "description": "Structural status filter" },
                    "name_contains": { "type": "string", "description": "Name substring filter" },
                    "metric": { "type": "string", "description": "Metric to threshold on" },
                    "operator": { "type": "string", "description": "Comparison operator" },
                    "value": { "type": "number", "description": "Threshold value" }
                }
            }
        }
        """);

    public void Prepare(JObject input, UnifiedAnalysisResponse? context)
    {
        _input = input;
        _context = context;
        _resultJson = "{}";
        var idsToken = input["element_ids"];
        // A non-array element_ids, such as a plain string, is treated as absent. An empty array
        // gives a zero count, so Execute also falls through to filter mode in that case.
        _elementIds = idsToken is not null && idsToken.Type == JTokenType.Array
            ? idsToken.ToObject<List<string>>()
            : null;
    }

    public string GetResultJson() => _resultJson;

    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Isolate Elements";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            var doc = uiapp.ActiveUIDocument.Document;
            var view = doc.ActiveView;

            // ── element_ids mode: isolate exactly the supplied UniqueIds ────────
            if (_elementIds is not null && _elementIds.Count > 0)
            {
                // The match ignores case, and the set drops duplicate ids, so a repeated UniqueId
                // resolves to one element.
                var targetSet = new HashSet<string>(_elementIds, StringComparer.OrdinalIgnoreCase);
                // The lookup covers the whole document rather than only the active view, and it
                // skips element types, so only instances can be isolated.
                var elementIds = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => targetSet.Contains(e.UniqueId))
                    .Select(e => e.Id)
                    .ToList();

                if (elementIds.Count == 0)
                {
                    // The branch returns before any transaction starts, so the view stays
                    // unchanged when nothing resolves.
                    _resultJson = JsonConvert.SerializeObject(new { success = false, message = "None of the requested element IDs were found in the model.", count = 0 });
                    return;
                }

                // Changing view overrides and temporary isolation needs an open transaction. If an
                // exception fires before Commit, the transaction is disposed at the end of scope
                // without being committed.
                using var tx = new Transaction(doc, "AI Isolate: specific elements");
                tx.Start();
                // A default OverrideGraphicSettings carries no overrides, so applying it resets
                // colours or highlights an earlier command left on the targets.
                var clearSettings = new OverrideGraphicSettings();
                foreach (var id in elementIds)
                    view.SetElementOverrides(id, clearSettings);
                view.IsolateElementsTemporary(elementIds);
                tx.Commit();

                // The requested count is the raw list length, including duplicates and ids not
                // found. For example, five ids with two missing produce "Isolated 3 of 5".
                _resultJson = JsonConvert.SerializeObject(new { success = true, message = $"Isolated {elementIds.Count} of {_elementIds.Count} requested elements. Use clear_highlights to exit.", count = elementIds.Count, requested = _elementIds.Count });
                return;
            }

            // ── filter mode ─────────────────────────────────────────────────────
            var result = AIElementFilter.Apply(doc, view, _input, _context);

            // The zero-match path builds its message for the AI caller, so the caller can judge
            // why nothing matched and retry.
            if (result.Matching.Count == 0)
            {
                var desc = result.Description;

                // Build an actionable diagnostic — check how many elements of each
                // requested category actually exist in this view so the model can
                // reason about WHY the filter produced 0 results.
                var sb = new System.Text.StringBuilder();
                sb.Append($"No elements matched filter: {desc}.");

                var requestedCat = _input["category"]?.ToString();
                var requestedStatus = _input["structural_status"]?.ToString();

                // The category count ignores the other criteria. A nonzero count therefore means
                // the category exists in the view and some other filter removed every element.
                if (!string.IsNullOrEmpty(requestedCat))
                {
                    // Count elements of that category in the active view
                    int totalInView = CountCategoryInView(doc, view, requestedCat);
                    if (totalInView == 0)
                        sb.Append($" No elements of category '{requestedCat}' are present in the active view.");
                    else
                        sb.Append($" {totalInView} '{requestedCat}' element(s) exist in the view but none matched the remaining criteria.");
                }

                // This tip is added whenever structural_status was supplied, whatever the category
                // result was.
                if (!string.IsNullOrEmpty(requestedStatus))
                    sb.Append(" Tip: 'structural_status' filters require BrasaVan capacity-ratio data — " +
                              "elements not included in the structural model (e.g. reference columns, non-structural geometry) will not match this filter.");

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = sb.ToString(),
                    count = 0
                });
                return;
            }

            // This mirrors the element_ids path, but it uses the ids the filter returned, which
            // come from the active view and context instead of a UniqueId lookup.
            using var tx2 = new Transaction(doc, "AI Isolate Elements");
            tx2.Start();

            var clearSettings2 = new OverrideGraphicSettings();
            foreach (var id in result.Matching)
                view.SetElementOverrides(id, clearSettings2);

            view.IsolateElementsTemporary(result.Matching);
            tx2.Commit();

            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                message = $"Isolated {result.Matching.Count} elements ({result.Description}). Use clear_highlights to exit isolation.",
                count = result.Matching.Count,
                filter = result.Description
            });
        }
        catch (Exception ex)
        {
            // The exception message becomes the result, so the caller gets a JSON failure instead
            // of the exception itself.
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally
        {
            // The release is done here so that success, an early return and an exception all wake
            // the waiting caller.
            _done.Release();
        }
    }

    /// <summary>
    /// Counts elements in the view whose category name contains the given text (used for diagnostics).
    /// </summary>
    private static int CountCategoryInView(Document doc, View view, string categoryName)
    {
        try
        {
            // The match is a case-insensitive substring test, so "column" counts both "Columns"
            // and "Structural Columns". Elements without a category are never counted, and any
            // exception makes the count zero so the diagnostic path cannot fail.
            return new FilteredElementCollector(doc, view.Id)
                .WhereElementIsNotElementType()
                .Count(e => e.Category?.Name?.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch
        {
            return 0;
        }
    }
}
