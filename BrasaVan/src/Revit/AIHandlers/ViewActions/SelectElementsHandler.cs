/*
 * Selects Revit elements for an AI command, either by an exact list of UniqueIds or by filter
 * criteria passed to AIElementFilter.Apply. Prepare stores the input and analysis context in
 * fields. Revit later runs Execute on its API thread through an external event, and Execute writes
 * a JSON result and releases a semaphore. Callers must call Prepare, then await WaitAsync, then
 * read GetResultJson. A second Prepare before Execute runs overwrites the fields, so the first
 * input is lost.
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

/// <summary>
/// Same two modes as isolate_elements, but it changes only the UI selection, so no transaction is
/// opened.
/// </summary>
public class SelectElementsHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Execute releases this once per run, so each WaitAsync completes for one run. A second
    /// release with no wait in between would exceed the maximum of one, and SemaphoreSlim throws in
    /// that case.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    private JObject _input = new();
    private UnifiedAnalysisResponse? _context;
    private string _resultJson = "{}";
    /// <summary>
    /// Null selects filter mode. An empty array also falls through to filter mode, because Execute
    /// checks Count &gt; 0.
    /// </summary>
    private List<string>? _elementIds;

    public string CommandName => "select_elements";

    public string Description =>
        "Select matching elements in Revit (standard blue selection). " +
        "TWO MODES: (1) element_ids — supply a list of UniqueId strings to select EXACTLY those elements; " +
        "(2) filter mode — use category/material/metric thresholds to match elements. " +
        "Always use element_ids mode when you already have specific UniqueIds (e.g. top-N by metric). " +
        "Use when the user says 'select', 'pick', or 'choose' elements.";

    public JObject ToolDefinition => JObject.Parse("""
        {
            "name": "select_elements",
            "description": "Select elements in Revit (blue selection highlight).\n\nTWO MODES:\n1. element_ids mode: supply a list of UniqueId strings — EXACTLY those elements get selected. Use this for 'select the top 3 overstressed', 'pick these specific elements', etc.\n2. filter mode: use category/material/metric criteria to match elements.\n\nAlways prefer element_ids mode when you have specific UniqueIds.",
            "input_schema": {
                "type": "object",
                "properties": {
                    "element_ids": {
                        "type": "array",
                        "items": { "type": "string" },
                        "description": "List of Revit UniqueId strings to select directly. When provided, all filter parameters are ignored."
                    },
                    "category": { "type": "string", "description": "Revit category name filter (used in filter mode only)" },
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

    /// <summary>
    /// Clearing _resultJson keeps an earlier run's output from being read as this run's. An
    /// element_ids value that is not a JSON array is dropped, and filter mode is used.
    /// </summary>
    public void Prepare(JObject input, UnifiedAnalysisResponse? context)
    {
        _input = input;
        _context = context;
        _resultJson = "{}";
        var idsToken = input["element_ids"];
        _elementIds = idsToken is not null && idsToken.Type == JTokenType.Array
            ? idsToken.ToObject<List<string>>()
            : null;
    }

    public string GetResultJson() => _resultJson;

    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Select Elements";

    /// <summary>
    /// Every path assigns _resultJson before the finally block releases the semaphore, including
    /// the early returns and the catch.
    /// </summary>
    public void Execute(UIApplication uiapp)
    {
        try
        {
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;
            // The view is used only in filter mode, where it is passed to AIElementFilter.Apply.
            var view = doc.ActiveView;

            // ── element_ids mode: select exactly the supplied UniqueIds ─────────
            if (_elementIds is not null && _elementIds.Count > 0)
            {
                // Matching ignores case and collapses duplicates, while "requested" counts the raw
                // list. Comparing count with requested shows how many IDs were missing or
                // repeated.
                var targetSet = new HashSet<string>(_elementIds, StringComparer.OrdinalIgnoreCase);
                // Searches the whole document, so matched elements may lie outside the active
                // view.
                var elementIds = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => targetSet.Contains(e.UniqueId))
                    .Select(e => e.Id)
                    .ToList();

                // Unlike isolate, zero matches still reports success. The selection is cleared and
                // count is 0.
                uidoc.Selection.SetElementIds(elementIds);

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success = true,
                    message = $"Selected {elementIds.Count} of {_elementIds.Count} requested elements (blue Revit selection).",
                    count = elementIds.Count,
                    requested = _elementIds.Count
                });
                return;
            }

            // ── filter mode ─────────────────────────────────────────────────────
            var result = AIElementFilter.Apply(doc, view, _input, _context);

            // In filter mode, zero matches is reported as a failure, while the element_ids path
            // reports success even with no matches.
            if (result.Matching.Count == 0)
            {
                // Clears the old selection so it is not mistaken for the result of this filter.
                uidoc.Selection.SetElementIds(new List<ElementId>());
                // The message carries only the filter description, with no per-category
                // diagnostic.
                _resultJson = JsonConvert.SerializeObject(new { success = false, message = "No elements matched filter: " + result.Description, count = 0 });
                return;
            }

            // SetElementIds replaces the whole current selection rather than adding to it.
            uidoc.Selection.SetElementIds(result.Matching);
            // The filter description appears both inside the message and in a separate filter
            // field, so callers can read it without parsing text.
            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                message = $"Selected {result.Matching.Count} elements ({result.Description}).",
                count = result.Matching.Count,
                filter = result.Description
            });
        }
        catch (Exception ex)
        {
            // Exceptions become a failure result instead of escaping the external event. This
            // result has no count field.
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally
        {
            // The release sits in finally, so a caller awaiting WaitAsync is not left waiting
            // after an early return or an exception.
            _done.Release();
        }
    }
}
