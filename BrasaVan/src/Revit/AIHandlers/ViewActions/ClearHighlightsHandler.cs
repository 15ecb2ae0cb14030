/*
 * Clears the active view's visual changes for a tool call, in one transaction: it leaves temporary
 * hide/isolate mode and resets the graphic overrides of every non-type element. The members expect
 * Prepare first, then Execute as the Revit external event callback, while the caller awaits
 * WaitAsync and afterward reads GetResultJson. Execute signals completion on success and on
 * failure, with JSON holding either the count or the error message.
 */
using BrasaVan.AI.Commands;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Api.V2;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Revit.AIHandlers.ViewActions
{
    // ═══════════════════════════════════════════════════════════════════════════
    // CLEAR HIGHLIGHTS  (IRevitAICommand)
    // ═══════════════════════════════════════════════════════════════════════════
    public class ClearHighlightsHandler : IRevitAICommand, IExternalEventHandler
    {
        public string CommandName => "clear_highlights";
        public string Description => "Resets all element overrides in the active Revit view: clears color highlights, grey-out filters, and exits temporary isolation mode.";

        /// <summary>
        /// The $$ raw string keeps single braces as literal JSON, and quotes in Description are
        /// escaped to keep it valid. The tool takes no input.
        /// </summary>
        public JObject ToolDefinition => JObject.Parse($$"""
        {
            "name": "{{CommandName}}",
            "description": "{{Description.Replace("\"", "\\\"")}}",
            "input_schema": { "type": "object", "properties": {} }
        }
        """);

        public void Prepare(JObject input, UnifiedAnalysisResponse? context)
        {
            // Wait(0) takes a release left by an earlier Execute without blocking, so the next
            // WaitAsync waits for this run.
            _resultJson = "{}";
            _done.Wait(0);
        }

        public string GetResultJson() => _resultJson;

        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        public string GetName() => "BrasaVan AI: Clear Highlights";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                var doc  = uiapp.ActiveUIDocument.Document;
                var view = doc.ActiveView;
                int cleared = 0;

                // Both changes share one transaction; an exception before Commit goes to the
                // catch, and disposing the uncommitted transaction rolls it back.
                using (Transaction tx = new Transaction(doc, "AI Clear Highlights"))
                {
                    tx.Start();

                    // 1. Exit isolation/grey-out if active
                    if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
                        view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);

                    // 2. Clear every element override
                    var defaultOverrides = new OverrideGraphicSettings();
                    var elemIds = new FilteredElementCollector(doc, view.Id)
                        .WhereElementIsNotElementType()
                        .ToElements();

                    foreach (Element elem in elemIds)
                    {
                        // A fresh OverrideGraphicSettings removes any per-element override;
                        // cleared counts every element in the view, not only those that had
                        // overrides.
                        view.SetElementOverrides(elem.Id, defaultOverrides);
                        cleared++;
                    }

                    tx.Commit();
                }

                _resultJson = JsonConvert.SerializeObject(new { success = true, message = $"Cleared all overrides and isolation for {cleared} elements.", count = cleared });
            }
            catch (System.Exception ex)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, error = ex.Message });
            }
            finally
            {
                if (_done.CurrentCount == 0) _done.Release();
            }
        }

        /// <summary>
        /// The maximum count is 1. Each Execute releases once unless a release is still left, and
        /// Prepare takes back a release that no wait consumed.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";
    }
}
