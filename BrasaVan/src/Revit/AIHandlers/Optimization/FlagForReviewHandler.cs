/*
 * Marks Revit elements for engineering review by writing a warning-prefixed label into their
 * built-in Mark parameter. Prepare copies the tool arguments and the analysis context into fields.
 * Execute runs later as Revit's external-event callback, where the document may be changed. It
 * resolves the target UniqueIds, writes every label in one transaction and stores a JSON summary.
 * WaitAsync blocks until Execute releases the semaphore, and GetResultJson then returns that
 * summary.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Revit.AIHandlers.Optimization
{
    public class FlagForReviewHandler : IRevitAICommand, IExternalEventHandler
    {
        /// <summary>
        /// Starts at zero with a maximum of one, so WaitAsync stays blocked until Execute releases
        /// it in its finally block.
        /// </summary>
        private readonly SemaphoreSlim _done = new(0, 1);
        private string _resultJson = "{}";
        private List<string> _elementIds = new();
        private string _reason = "Review";
        private string _metric = "";
        private double _threshold = 1.0;
        private UnifiedAnalysisResponse? _context;

        public string CommandName => "flag_for_review";
        public string Description =>
            "Writes a review flag to the Revit Mark parameter of specified elements. " +
            "Can target explicit element IDs or auto-select by a metric threshold " +
            "(e.g. all overstressed elements with CR > 1.0).";

        /// <summary>
        /// Parsed into a new JObject on every access, so a caller changing the returned object does
        /// not affect later reads.
        /// </summary>
        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""flag_for_review"",
            ""description"": ""Marks elements in Revit for engineering review by writing to the built-in Mark parameter. Supports explicit element IDs or automatic selection by metric threshold."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""element_ids"": {
                        ""type"": ""array"",
                        ""items"": { ""type"": ""string"" },
                        ""description"": ""UniqueIds of elements to flag. Use this or metric + threshold.""
                    },
                    ""metric"": {
                        ""type"": ""string"",
                        ""enum"": [""carbon"", ""cost"", ""capacity_ratio""],
                        ""description"": ""Auto-select elements where this metric exceeds the threshold.""
                    },
                    ""threshold"": {
                        ""type"": ""number"",
                        ""description"": ""Metric value above which elements are flagged. E.g. 1.0 for overstressed (CR > 1.0).""
                    },
                    ""reason"": {
                        ""type"": ""string"",
                        ""enum"": [""Overstressed"", ""High Stress"", ""High Carbon"", ""High Cost"", ""Underutilised"", ""Review""],
                        ""description"": ""Label written to the Mark parameter. MUST be exactly one of the enum values — never include numeric CR values or custom text. Use \""Overstressed\"" for CR \u2265 1.0, \""High Stress\"" for CR 0.80\u20131.0, \""High Carbon\"" or \""High Cost\"" for sustainability flags, \""Underutilised\"" for CR < 0.30. Default: \""Review\"".""
                    }
                }
            }
        }");

        /// <summary>
        /// Replaces all state from any earlier call. Missing arguments fall back to no IDs, reason
        /// "Review", no metric and threshold 1.0. The result is reset so a stale one is never
        /// returned.
        /// </summary>
        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _context    = context;
            _elementIds = input["element_ids"]?.ToObject<List<string>>() ?? new();
            _reason     = input["reason"]?.ToString() ?? "Review";
            _metric     = input["metric"]?.ToString()  ?? "";
            _threshold  = input["threshold"]?.Value<double>() ?? 1.0;
            _resultJson = "{}";
        }

        public string GetResultJson() => _resultJson;
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);
        public string GetName() => "BrasaVan AI: Flag For Review";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                var uiDoc = uiapp.ActiveUIDocument;
                var doc   = uiDoc.Document;

                // If metric-based selection, resolve IDs from context
                var ids = new HashSet<string>(_elementIds);
                // The HashSet built just above drops repeated IDs, so an element listed twice is
                // written and counted once. Explicit IDs take precedence: metric selection runs
                // only when none were given, a metric is named and the context has elements.
                if (ids.Count == 0 && !string.IsNullOrEmpty(_metric) && _context?.Elements != null)
                {
                    // Any metric other than "cost" or "capacity_ratio" selects by carbon. The
                    // comparison is strict, and a missing structural or sustainability block
                    // compares as false. With threshold 1.0, a ratio of 1.05 is flagged, while 1.0
                    // or no data is not.
                    var matching = _metric switch
                    {
                        "cost"           => _context.Elements.Where(e => e.Sustainability?.MaterialCostEur > _threshold),
                        "capacity_ratio" => _context.Elements.Where(e => e.Structural?.CombinedRatio > _threshold),
                        _                => _context.Elements.Where(e => e.Sustainability?.CarbonKgCo2eq > _threshold)
                    };
                    foreach (var e in matching) ids.Add(e.ElementId);
                }

                // Neither source produced an ID, so the method returns an error early; the finally
                // block still wakes the waiter.
                if (ids.Count == 0)
                {
                    _resultJson = JsonConvert.SerializeObject(new { success = false, error = "No elements to flag. Provide element_ids or a metric + threshold." });
                    return;
                }

                // The reason is used as given, so "Overstressed" yields the Mark "⚠ Overstressed".
                string markValue = $"⚠ {_reason}";
                int flagged = 0;
                int skipped = 0;

                // Revit accepts document changes only inside a started transaction. If an
                // exception escapes before Commit, disposing the uncommitted transaction rolls the
                // marks back.
                using var tx = new Transaction(doc, $"AI Flag for Review: {_reason}");
                tx.Start();
                foreach (string uid in ids)
                {
                    // Looks the element up by UniqueId; an ID that no longer resolves is counted
                    // as skipped instead of failing the run.
                    var el = doc.GetElement(uid);
                    if (el == null) { skipped++; continue; }
                    var markParam = el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    // When the loop completes, flagged plus skipped equals the number of distinct
                    // IDs.
                    if (markParam == null || markParam.IsReadOnly) { skipped++; continue; }
                    markParam.Set(markValue);
                    flagged++;
                }
                tx.Commit();

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success  = true,
                    message  = $"Flagged {flagged} elements with Mark = \"{markValue}\".",
                    flagged,
                    skipped,
                    mark     = markValue
                });
            }
            catch (Exception ex)
            {
                // Any failure, including one raised inside the transaction, becomes a
                // success=false result carrying only the exception message.
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally
            {
                _done.Release();
            }
        }
    }
}
