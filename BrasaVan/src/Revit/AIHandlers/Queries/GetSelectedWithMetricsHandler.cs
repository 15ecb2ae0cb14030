/*
 * Joins the current Revit selection with the per-element metrics of the analysis response passed
 * to Prepare. Prepare stores the limit and context. Execute later runs through a Revit external
 * event, indexes the context elements by id, matches each selected element by UniqueId and
 * serializes rounded sustainability and structural values. _done is released in every case, so
 * WaitAsync returns after Execute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.Queries
{
    /// <summary>
    /// Returns the Revit selection joined with the most-recent BrasaVan
    /// analysis result — the AI can reference "the selected elements' CO2"
    /// without calling many primitives.
    /// </summary>
    public class GetSelectedWithMetricsHandler : IRevitAICommand, IExternalEventHandler
    {
        public string CommandName => "get_selected_elements_with_metrics";
        public string Description =>
            "Returns the currently selected Revit elements along with their BrasaVan sustainability and structural metrics.";
        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""get_selected_elements_with_metrics"",
            ""description"": ""Returns the metrics for elements the user has ALREADY selected in Revit. Only call this tool when the user explicitly says they have something selected, or when they say 'show me the selected elements', 'what are the metrics for what I picked', etc. Do NOT call this speculatively — if nothing is selected it will return an error."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""limit"": {
                        ""type"": ""integer"",
                        ""description"": ""Maximum number of elements to return. Default 20."",
                        ""default"": 20
                    }
                }
            }
        }");

        /// <summary>
        /// Indexes input directly, so input must not be null here. A missing limit falls back to
        /// 20.
        /// </summary>
        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _limit = input["limit"]?.Value<int>() ?? 20;
            _context = context;
            _resultJson = "{}";
        }

        public string GetResultJson() => _resultJson;
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private int _limit = 20;
        private string _resultJson = "{}";
        private UnifiedAnalysisResponse _context = null;

        public string GetName() => "BrasaVan AI: Get Selected with Metrics";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                var uiDoc = uiapp.ActiveUIDocument;
                // If no document is open, ActiveUIDocument is null and this line throws; the catch
                // below turns that into an error result.
                var doc = uiDoc.Document;

                var selection = uiDoc.Selection.GetElementIds();
                // An empty selection is reported as an error with selected_count 0 rather than as
                // an empty list.
                if (selection.Count == 0)
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        error   = "No elements selected. Please select elements in Revit first.",
                        selected_count = 0
                    });
                    return;
                }

                // Metrics are matched by comparing each DTO's ElementId with each element's
                // UniqueId. A null context or element list yields an empty map, so every row comes
                // back with has_dto false and null metrics. Duplicate ElementIds make ToDictionary
                // throw, which fails the whole call.
                var metrics = _context?.Elements
                    ?.ToDictionary(e => e.ElementId, e => e) ?? new Dictionary<string, UnifiedElementDto>();

                var selectedResults = new List<object>();
                int count = 0;

                // Only the first _limit ids are visited. With 50 selected and a limit of 20, 20
                // are examined and total_selected reports 50. A zero or negative limit visits
                // none.
                foreach (var id in System.Linq.Enumerable.Take(selection, _limit))
                {
                    var elem = doc.GetElement(id);
                    // Ids that no longer resolve are skipped without being counted, so
                    // selected_count can be lower than the number visited.
                    if (elem == null) continue;

                    metrics.TryGetValue(elem.UniqueId, out var meta);

                    // Values are rounded for display: volume to 3 decimals, carbon to 1 (1234.567
                    // becomes 1234.6) and costs to 2. Each is null when the element has no DTO or
                    // no sustainability block.
                    selectedResults.Add(new
                    {
                        element_id        = elem.UniqueId,
                        name              = elem.Name,
                        category          = elem.Category?.Name ?? "Unknown",
                        material_class    = meta?.MaterialClass,
                        volume_m3         = meta is null ? (double?)null : System.Math.Round(meta.VolumeM3, 3),
                        carbon_kgco2eq    = meta?.Sustainability?.CarbonKgCo2eq is null ? (double?)null : System.Math.Round(meta.Sustainability.CarbonKgCo2eq, 1),
                        cost_eur          = meta?.Sustainability?.MaterialCostEur is null ? (double?)null : System.Math.Round(meta.Sustainability.MaterialCostEur, 2),
                        carbon_cost_eur   = meta?.Sustainability?.CarbonCostEur is null ? (double?)null : System.Math.Round(meta.Sustainability.CarbonCostEur, 2),
                        capacity_ratio    = meta?.Structural?.CombinedRatio,
                        structural_status = meta?.Structural?.Status,
                        has_dto           = meta != null
                    });
                    count++;
                }

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success         = true,
                    selected_count  = count,
                    total_selected  = selection.Count,
                    elements        = selectedResults
                });
            }
            catch (Exception ex)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally
            {
                _done.Release();
            }
        }
    }
}
