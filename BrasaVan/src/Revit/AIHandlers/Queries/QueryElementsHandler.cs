/*
 * Answers element queries against the active view. Prepare stores the raw tool input and the
 * analysis context. Execute, run through Revit's external event, passes them with the document and
 * view to AIElementFilter.Apply. It turns the matching IDs into a capped list of records that join
 * Revit data with figures looked up in the context by UniqueId. When nothing matches, it returns a
 * diagnostic instead of an empty list, and the semaphore it always releases is what WaitAsync
 * waits on.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Revit.AIHandlers.ViewActions;
using BrasaVan.Sustainability.Contracts.Api.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Revit.AIHandlers.Queries
{
    /// <summary>
    /// Read-only query tool that finds elements matching filter criteria and returns
    /// their UniqueIds + metric data — without touching the active view.
    /// The AI uses this when it needs to isolate/highlight specific elements
    /// that aren't already in the context snippet.
    /// </summary>
    public class QueryElementsHandler : IRevitAICommand, IExternalEventHandler
    {
        /// <summary>
        /// Starts at zero with a maximum of one; Execute releases it once in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _done = new(0, 1);
        /// <summary>
        /// Kept whole because AIElementFilter reads the criteria; this class itself reads only
        /// category, structural_status and max_results.
        /// </summary>
        private JObject _input   = new();
        private string  _resultJson = "{}";
        private UnifiedAnalysisResponse? _context;

        // ── IRevitAICommand ────────────────────────────────────────────────

        public string CommandName => "query_elements";

        public string Description =>
            "Read-only query: find elements in the active view matching filter criteria and return their UniqueIds + metric data " +
            "(carbon, cost, capacity ratio). No visual changes. " +
            "Use this when you need to find element IDs that are not in the analysis context snippet " +
            "before calling highlight/isolate/select/filter with specific element_ids.";

        /// <summary>
        /// Builds a new schema object on every access.
        /// </summary>
        public JObject ToolDefinition
        {
            get
            {
                // DeepClone means adding max_results never alters the shared FilterInputSchema. A
                // clone that is not a JObject falls back to an empty object.
                var inputProps = AIElementFilter.FilterInputSchema.DeepClone() as JObject ?? new JObject();
                var props      = (JObject)(inputProps["properties"]! as JObject ?? new JObject());
                props["max_results"] = JObject.FromObject(new
                {
                    type        = "integer",
                    description = "Maximum number of elements to return (default 50, max 100).",
                    minimum     = 1,
                    maximum     = 100,
                });
                // Reassignment is needed when props was newly created because the schema had no
                // properties object.
                inputProps["properties"] = props;

                return new JObject
                {
                    ["name"]         = CommandName,
                    ["description"]  = "Find elements matching criteria and return their UniqueIds + metrics. " +
                                       "Read-only — no view changes. " +
                                       "Use before calling highlight/isolate/select with specific element_ids " +
                                       "when those IDs are not already in your context.",
                    ["input_schema"] = inputProps,
                };
            }
        }

        /// <summary>
        /// Keeps the input object by reference and clears any earlier result.
        /// </summary>
        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _input      = input;
            _context    = context;
            _resultJson = "{}";
        }

        public string GetResultJson() => _resultJson;

        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        // ── IExternalEventHandler ──────────────────────────────────────────

        public string GetName() => "BrasaVan AI: Query Elements";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                var doc  = uiapp.ActiveUIDocument.Document;
                var view = doc.ActiveView;

                // Matching holds the IDs resolved below through doc.GetElement; Description is
                // echoed in both the success and the no-match result.
                var result = AIElementFilter.Apply(doc, view, _input, _context);

                // ── No matches: return a diagnostic message instead of a silent empty list ──
                if (result.Matching.Count == 0)
                {
                    // The diagnostic covers only category and structural_status; for other
                    // criteria the message is just the filter description.
                    var diag = new System.Text.StringBuilder();
                    var catFilterVal = _input["category"]?.ToString();
                    var statusFilterVal = _input["structural_status"]?.ToString();
                    if (!string.IsNullOrEmpty(catFilterVal))
                    {
                        // Zero means the category itself is absent from the view; a positive count
                        // points to the other criteria.
                        int catCount = CountCategoryInView(doc, view, catFilterVal);
                        if (catCount == 0)
                            diag.Append($" No elements of category '{catFilterVal}' are present in the active view.");
                        else
                            diag.Append($" {catCount} '{catFilterVal}' element(s) exist in the view but none matched the remaining criteria.");
                    }
                    if (!string.IsNullOrEmpty(statusFilterVal))
                        diag.Append(" Tip: 'structural_status' filters require capacity-ratio data — elements not in the structural model will not match.");

                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success       = false,
                        description   = $"No elements matched filter: {result.Description}.{diag}",
                        element_count = 0,
                    });
                    return;
                }

                // Cap at max_results to keep the payload small
                int maxResults = _input["max_results"]?.Value<int>() ?? 50;
                // Only the upper end is clamped: 250 becomes 100 and a missing value becomes 50.
                // With 0, no records are returned.
                maxResults = Math.Min(maxResults, 100);

                // Enrich with sustainability metrics from context
                var elemIndex = new Dictionary<string, UnifiedElementDto>(StringComparer.OrdinalIgnoreCase);
                // Keyed case-insensitively by the context's ElementId, which is matched below
                // against each Revit UniqueId. A later duplicate replaces an earlier one.
                if (_context?.Elements != null)
                    foreach (var e in _context.Elements)
                        if (!string.IsNullOrEmpty(e.ElementId)) elemIndex[e.ElementId] = e;

                var elements = new List<object>(Math.Min(result.Matching.Count, maxResults));

                foreach (var id in result.Matching)
                {
                    // Checked before any lookup, so at most maxResults records are built.
                    if (elements.Count >= maxResults) break;

                    var el = doc.GetElement(id);
                    // IDs that no longer resolve are skipped uncounted, so returned_count can fall
                    // below the smaller of total_matching and the cap.
                    if (el == null) continue;

                    // Resolve level name from BuiltInParameter
                    string levelName = "";
                    // FAMILY_LEVEL_PARAM is tried first. If neither parameter exists or its ID is
                    // not a Level, the level stays empty.
                    var lvlParam = el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                                ?? el.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
                    if (lvlParam != null)
                        levelName = (doc.GetElement(lvlParam.AsElementId()) as Level)?.Name ?? "";

                    double? cr     = null;
                    string? status = null;
                    double? carbon = null;
                    double? cost   = null;
                    double? energy = null;
                    string? matClass = null;

                    // Elements without a context entry keep every metric null, serialised as JSON
                    // null rather than zero.
                    if (elemIndex.TryGetValue(el.UniqueId, out var dto))
                    {
                        cr       = dto.Structural?.CombinedRatio;
                        status   = dto.Structural?.Status;
                        carbon   = dto.Sustainability?.CarbonKgCo2eq;
                        cost     = dto.Sustainability?.MaterialCostEur;
                        energy   = dto.Sustainability?.AnnualEnergyKwh;
                        matClass = dto.MaterialClass;
                    }

                    elements.Add(new
                    {
                        unique_id      = el.UniqueId,
                        name           = el.Name ?? "",
                        category       = el.Category?.Name ?? "",
                        material_class = matClass,
                        level          = levelName,
                        capacity_ratio = cr,
                        status,
                        carbon_kg_co2e = carbon,
                        cost_eur       = cost,
                        energy_kwh_yr  = energy,
                    });
                }

                // capped compares all matches with the cap. For example, 130 matches at the
                // default of 50 give returned_count 50 and capped true.
                _resultJson = JsonConvert.SerializeObject(new
                {
                    success        = true,
                    returned_count = elements.Count,
                    total_matching = result.Matching.Count,
                    capped         = result.Matching.Count > maxResults,
                    description    = result.Description,
                    elements,
                });
            }
            catch (Exception ex)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally
            {
                // Runs on the early no-match return as well, so the waiting caller is always
                // woken.
                _done.Release();
            }
        }

        private static int CountCategoryInView(Document doc, View view, string categoryName)
        {
            try
            {
                // Scoping the collector to the view's ID limits it to elements visible in that
                // view, excluding element types. Any exception yields 0, which is reported as the
                // category being absent.
                return new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .Count(e => e.Category?.Name?.IndexOf(categoryName, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch { return 0; }
        }
    }
}
