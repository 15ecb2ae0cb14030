/*
 * Turns a previewed structural system into real Revit elements, and only after explicit
 * confirmation. Prepare copies the tool inputs into fields. Execute then checks them in this
 * order: confirmation, active document, cached grid (built from the cached physical model if
 * missing), a non-empty preview id list, and a resolvable system and span. Writing happens in one
 * transaction that also receives the preview ids. The cached id list is cleared only after a
 * successful commit, and the counts are reported through GetResultJson once WaitAsync completes.
 */
using System;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Revit.Authoring;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Core.Systems;
using Task = System.Threading.Tasks.Task;

namespace BrasaVan.Revit.AIHandlers.StructuralSystem;

public class CreateStructuralSystemHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Count 0, maximum 1: WaitAsync waits until Execute's finally block releases it.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    private string _resultJson = "{}";
    private string _system = "";
    private bool _addColumns;
    private double? _targetSpan;
    /// <summary>
    /// Stays false unless the input explicitly sets confirm, and Execute refuses to author anything
    /// while it is false.
    /// </summary>
    private bool _confirm;

    public string CommandName => "create_structural_system";

    public string Description =>
        "Creates the proposed floor system as REAL Revit structural families (columns, beams, floors) and " +
        "removes the preview. IRREVERSIBLE model change — only call after a preview has been shown AND the " +
        "user has explicitly confirmed. Requires confirm=true.";

    public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""create_structural_system"",
            ""description"": ""Authors the chosen floor system as real Revit families (structural columns, beams, floors) using the loaded family types, and deletes the preview. This changes the model and cannot be auto-undone. NEVER call until preview_structural_system has run and the user has clearly said yes. Requires confirm=true."",
            ""input_schema"": {
                ""type"": ""object"",
                ""required"": [""system"", ""confirm""],
                ""properties"": {
                    ""system"": { ""type"": ""string"", ""enum"": [""FlatSlab"",""FlatSlabWithDropPanels"",""OneWayBeamAndSlab"",""TwoWayBeamAndSlab"",""WaffleSlab"",""RibbedSlab"",""CompositeSteelDeck"",""LoadBearingWallOneWaySlab"",""PrecastPlankOnWalls""], ""description"": ""The system to create — must match the previewed system."" },
                    ""add_columns"": { ""type"": ""boolean"", ""description"": ""Wall-bearing models only: also create a new column grid. Default false."" },
                    ""target_span_m"": { ""type"": ""number"", ""description"": ""Override the governing span used for sizing, metres."" },
                    ""confirm"": { ""type"": ""boolean"", ""description"": ""Must be true. Set only after the user has explicitly approved creating the real elements."" }
                }
            }
        }");

    public void Prepare(JObject input, UnifiedAnalysisResponse context)
    {
        // Missing keys fall back to an empty system, no new columns, no span override (null) and
        // unconfirmed. Prepare has no try block, so a value that cannot be converted throws to its
        // caller instead of becoming result JSON.
        _system = input["system"]?.ToString() ?? "";
        _addColumns = input["add_columns"]?.Value<bool>() ?? false;
        _targetSpan = input["target_span_m"]?.Value<double>();
        _confirm = input["confirm"]?.Value<bool>() ?? false;
        _resultJson = "{}";
    }

    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Create Structural System";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            // Confirmation is checked before the document or cache is touched, so a refusal has no
            // side effects.
            if (!_confirm)
            {
                _resultJson = Err("Not confirmed. create_structural_system requires confirm=true after the user explicitly approves.");
                return;
            }

            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) { _resultJson = Err("No active Revit document."); return; }

            var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
            // The grid is built lazily with a 0.3 m cluster tolerance and stored back into the
            // cache. This path analyzes the cached PhysicalModel directly, without the
            // architectural-wall overlay that read_structural_geometry adds.
            if (cache.StructuralGrid == null && cache.PhysicalModel != null)
                cache.StructuralGrid = StructuralGridAnalyzer.Analyze(cache.PhysicalModel, clusterToleranceM: 0.3);
            var grid = cache.StructuralGrid;
            if (grid == null) { _resultJson = Err("No structural geometry cached. Call read_structural_geometry first."); return; }
            // Creation is gated on a preview currently being recorded in the cache, whether the
            // list is null or empty.
            if (cache.PreviewElementIds == null || cache.PreviewElementIds.Count == 0)
            { _resultJson = Err("No preview is showing. Call preview_structural_system and have the user review it before creating."); return; }

            // On failure the resolver's own message is returned unchanged. A null _targetSpan
            // leaves the span choice to TryResolve.
            if (!StructuralSystemResolver.TryResolve(_system, grid, _targetSpan, out var system, out double span, out string resolveErr))
            { _resultJson = Err(resolveErr); return; }

            // Declared outside the using block so its counts and warnings can still be read after
            // the transaction is disposed.
            PhysicalSystemWriter writer;
            using (var txn = new Transaction(doc, $"BrasaVan Create: {system}"))
            {
                txn.Start();
                writer = new PhysicalSystemWriter(doc);
                // The writer receives the preview ids, and its PreviewDeleted value is what the
                // result reports as previewRemoved.
                writer.Write(grid, system, span, _addColumns, cache.PreviewElementIds);
                // A non-committed status returns early, leaving the cached preview ids untouched.
                // An exception thrown inside the block disposes the started transaction, which
                // rolls back its changes.
                if (txn.Commit() != TransactionStatus.Committed)
                { _resultJson = Err("Revit rolled back the creation; no elements were created and the preview is unchanged."); return; }
            }

            // Reached only after a successful commit, so the cache never forgets a preview that
            // still exists.
            cache.PreviewElementIds.Clear();
            int created = writer.Columns + writer.Beams + writer.Floors;
            // Warnings are joined with single spaces after " Note: ". For example, two warnings
            // "A." and "B." give " Note: A. B.", which is appended to the end of the message.
            string warn = writer.Warnings.Count > 0 ? " Note: " + string.Join(" ", writer.Warnings) : "";

            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                system = system.ToString(),
                columns = writer.Columns,
                beams = writer.Beams,
                floors = writer.Floors,
                floorsSkipped = writer.FloorsSkipped,
                previewRemoved = writer.PreviewDeleted,
                warnings = writer.Warnings,
                message = $"Created {writer.Columns} columns, {writer.Beams} beams, {writer.Floors} floors for {system}" +
                          (writer.FloorsSkipped > 0 ? $" ({writer.FloorsSkipped} existing floor(s) kept, not duplicated)" : "") +
                          $". The preview was removed.{warn}"
            }, Formatting.None);
        }
        catch (Exception ex)
        {
            _resultJson = Err(ex.Message);
        }
        finally { _done.Release(); }
    }

    /// <summary>
    /// Shared failure shape: success false plus a message.
    /// </summary>
    private static string Err(string msg) => JsonConvert.SerializeObject(new { success = false, message = msg });
}
