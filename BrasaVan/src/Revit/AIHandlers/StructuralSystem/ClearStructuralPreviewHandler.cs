/*
 * Deletes the preview elements whose ids are held in the per-document session cache and then
 * empties that id list. Prepare resets the result. Execute is the Revit external-event callback.
 * It writes a JSON result and always releases the semaphore, which is what lets WaitAsync
 * complete, so GetResultJson is meaningful only after that wait returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.StructuralAnalysis.Core.Session;
using Task = System.Threading.Tasks.Task;

namespace BrasaVan.Revit.AIHandlers.StructuralSystem;

public class ClearStructuralPreviewHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Starts at count 0 with a maximum of 1, so WaitAsync blocks until Execute's finally block
    /// releases it. A second Release while the count is already 1 throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    private string _resultJson = "{}";

    public string CommandName => "clear_structural_preview";

    public string Description =>
        "Removes the solid preview of a proposed structural system from the model. Use when the user " +
        "wants to discard or change the previewed system.";

    public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""clear_structural_preview"",
            ""description"": ""Deletes the solid-preview placeholder geometry created by preview_structural_system. Does not affect any real structure."",
            ""input_schema"": { ""type"": ""object"", ""properties"": { } }
        }");

    public void Prepare(JObject input, UnifiedAnalysisResponse context) => _resultJson = "{}";
    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Clear Structural Preview";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) { _resultJson = JsonConvert.SerializeObject(new { success = false, message = "No active Revit document." }); return; }

            // The cache is keyed by document path, and "Unsaved" is used when PathName is null.
            var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
            int removed = 0;
            // A snapshot of the ids is taken so the loop is unaffected when the cache list is
            // cleared afterwards.
            var ids = new List<long>(cache.PreviewElementIds);
            // With no stored ids, no transaction is started at all.
            if (ids.Count > 0)
            {
                using var txn = new Transaction(doc, "BrasaVan: Clear Structural Preview");
                txn.Start();
                foreach (long raw in ids)
                {
                    try
                    {
                        var eid = StructuralSystemResolver.ToElementId(raw);
                        // Only ids that still resolve to an element are deleted and counted.
                        // Per-element exceptions are swallowed so that one failure does not abort
                        // the remaining deletions.
                        if (doc.GetElement(eid) is not null) { doc.Delete(eid); removed++; }
                    }
                    catch { /* element already gone — ignore */ }
                }
                txn.Commit();
            }
            // The list is cleared even when nothing was removed, so stale ids do not survive into
            // a later clear or create.
            cache.PreviewElementIds.Clear();

            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                removed,
                message = removed > 0 ? $"Cleared {removed} preview element(s)." : "No active preview to clear."
            }, Formatting.None);
        }
        catch (Exception ex)
        {
            // If an exception escapes while the transaction is open, disposing the started but
            // uncommitted transaction rolls back any deletions already made.
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally { _done.Release(); }
    }
}
