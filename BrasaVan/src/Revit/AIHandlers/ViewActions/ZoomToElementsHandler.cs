/*
 * Selects elements for an AI request and zooms the active Revit view to them. Explicit UniqueIds
 * take priority; otherwise elements from the analysis context are ranked by carbon, cost or
 * combined capacity ratio, and the top N are kept. Prepare stores the input, and Execute runs
 * through Revit's external event and resolves each candidate against the document. It then sets
 * the selection and zooms. WaitAsync completes once Execute releases the semaphore in its finally
 * block, after which GetResultJson holds the outcome.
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

public class ZoomToElementsHandler : IRevitAICommand, IExternalEventHandler
{
    private readonly SemaphoreSlim _done = new(0, 1);
    private string _resultJson = "{}";
    private UnifiedAnalysisResponse? _context;
    private string _metric = "carbon";
    private int _topN = 5;
    /// <summary>
    /// When this list is not empty, Execute ignores the metric and the top-N ranking entirely.
    /// </summary>
    private List<string> _elementIds = new();

    public string CommandName => "zoom_to_elements";

    public string Description =>
        "Zooms the active Revit view to the top-N elements ranked by a metric (carbon, cost, capacity_ratio), " +
        "or to a specific list of element UniqueIds. Also selects those elements.";

    public JObject ToolDefinition => JObject.Parse("""
        {
            "name": "zoom_to_elements",
            "description": "Zooms the active Revit view to the highest-impact elements for a chosen metric, or to a specific list of element IDs.",
            "input_schema": {
                "type": "object",
                "properties": {
                    "metric": {
                        "type": "string",
                        "enum": ["carbon", "cost", "capacity_ratio"],
                        "description": "Rank elements by this metric and zoom to the top-N. Use this or element_ids."
                    },
                    "top_n": {
                        "type": "integer",
                        "description": "Number of top elements to zoom to. Default 5."
                    },
                    "element_ids": {
                        "type": "array",
                        "items": { "type": "string" },
                        "description": "Specific element UniqueIds to zoom to. Use this or metric."
                    }
                }
            }
        }
        """);

    public void Prepare(JObject input, UnifiedAnalysisResponse? context)
    {
        _context = context;
        _metric = input["metric"]?.ToString() ?? "carbon";
        // If top_n is missing the default is 5. Zero or a negative value makes Take return
        // nothing, so Execute reports no matching elements.
        _topN = input["top_n"]?.Value<int>() ?? 5;
        _elementIds = input["element_ids"]?.ToObject<List<string>>() ?? new();
        _resultJson = "{}";
    }

    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
    public string GetName() => "BrasaVan AI: Zoom To Elements";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;
            var ids = new List<ElementId>();

            // Each UniqueId is resolved with doc.GetElement, and ids missing from the model are
            // skipped silently.
            if (_elementIds.Count > 0)
            {
                foreach (var uid in _elementIds)
                {
                    var el = doc.GetElement(uid);
                    if (el is not null) ids.Add(el.Id);
                }
            }
            else if (_context?.Elements is not null)
            {
                // Any metric other than "cost" or "capacity_ratio" falls back to carbon ranking.
                // Elements without the needed data block are filtered out before sorting, so each
                // ordering key exists.
                IEnumerable<UnifiedElementDto> ranked = _metric switch
                {
                    "cost"           => _context.Elements.Where(e => e.Sustainability != null).OrderByDescending(e => e.Sustainability.MaterialCostEur),
                    "capacity_ratio" => _context.Elements.Where(e => e.Structural != null).OrderByDescending(e => e.Structural.CombinedRatio),
                    _                => _context.Elements.Where(e => e.Sustainability != null).OrderByDescending(e => e.Sustainability.CarbonKgCo2eq),
                };

                // Take runs before the document lookup, so missing elements are dropped without
                // being replaced. For example, if two of the top five context elements are absent
                // from the model, only three are zoomed.
                foreach (var elem in ranked.Take(_topN))
                {
                    var rElem = doc.GetElement(elem.ElementId);
                    if (rElem is not null) ids.Add(rElem.Id);
                }
            }

            // This branch is also reached when there are no element_ids and the context or its
            // element list is null.
            if (ids.Count == 0)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, message = "No matching elements found in the model." });
                return;
            }

            uidoc.Selection.SetElementIds(ids);
            // Selection is set before the zoom, so the view ends up framed on exactly the elements
            // that are now selected.
            uidoc.ShowElements(ids);

            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                message = $"Zoomed to {ids.Count} elements (top {_topN} by {_metric}).",
                count = ids.Count,
                metric = _metric
            });
        }
        catch (Exception ex)
        {
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally
        {
            _done.Release();
        }
    }
}
