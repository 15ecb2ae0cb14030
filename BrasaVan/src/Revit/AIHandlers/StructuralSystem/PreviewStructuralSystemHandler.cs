/*
 * Draws a chosen floor system as placeholder geometry and records the new element ids in the
 * per-document session cache, which is where the clear and create handlers look for them. Execute
 * needs an active document and a cached or lazily built grid, and the system name must resolve
 * against that grid. It then deletes the old preview and builds the new one inside a single
 * transaction before replacing the cached id list. Unlike creation, no confirmation or existing
 * preview is required.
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
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Revit.Preview;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Core.Systems;
using Task = System.Threading.Tasks.Task;

namespace BrasaVan.Revit.AIHandlers.StructuralSystem;

public class PreviewStructuralSystemHandler : IRevitAICommand, IExternalEventHandler
{
    private readonly SemaphoreSlim _done = new(0, 1);
    private string _resultJson = "{}";
    private string _system = "";
    private bool _addColumns;
    /// <summary>
    /// Null means no span override, and the span is then chosen by TryResolve.
    /// </summary>
    private double? _targetSpan;

    public string CommandName => "preview_structural_system";

    public string Description =>
        "Shows the chosen gravity floor system as solid placeholder geometry in the Revit 3D view so the " +
        "user can see it before anything real is created. Replaces any previous preview. Call after " +
        "recommend_structural_system and before create_structural_system.";

    public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""preview_structural_system"",
            ""description"": ""Builds a semi-transparent solid preview (slabs, beams, columns as the system requires) of the chosen floor system, so the user can review it in 3D. Replaces any existing preview. Does NOT create real structure. Open a 3D view to see it."",
            ""input_schema"": {
                ""type"": ""object"",
                ""required"": [""system""],
                ""properties"": {
                    ""system"": { ""type"": ""string"", ""enum"": [""FlatSlab"",""FlatSlabWithDropPanels"",""OneWayBeamAndSlab"",""TwoWayBeamAndSlab"",""WaffleSlab"",""RibbedSlab"",""CompositeSteelDeck"",""LoadBearingWallOneWaySlab"",""PrecastPlankOnWalls""], ""description"": ""The system to preview (use the 'system' value from recommend_structural_system)."" },
                    ""add_columns"": { ""type"": ""boolean"", ""description"": ""Wall-bearing models only: also draw a new column grid. Default false."" },
                    ""target_span_m"": { ""type"": ""number"", ""description"": ""Override the governing span used for sizing, metres."" }
                }
            }
        }");

    public void Prepare(JObject input, UnifiedAnalysisResponse context)
    {
        _system = input["system"]?.ToString() ?? "";
        _addColumns = input["add_columns"]?.Value<bool>() ?? false;
        _targetSpan = input["target_span_m"]?.Value<double>();
        _resultJson = "{}";
    }

    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Preview Structural System";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) { _resultJson = Err("No active Revit document."); return; }

            var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
            // Built lazily with the same 0.3 m tolerance as the create path, from the cached
            // PhysicalModel directly and without the wall overlay that the read handler applies.
            if (cache.StructuralGrid == null && cache.PhysicalModel != null)
                cache.StructuralGrid = StructuralGridAnalyzer.Analyze(cache.PhysicalModel, clusterToleranceM: 0.3);
            var grid = cache.StructuralGrid;
            if (grid == null) { _resultJson = Err("No structural geometry cached. Call read_structural_geometry first."); return; }

            if (!StructuralSystemResolver.TryResolve(_system, grid, _targetSpan, out var system, out double span, out string resolveErr))
            { _resultJson = Err(resolveErr); return; }

            // Declared outside the using block so the built ids can be stored and counted after
            // the transaction ends.
            List<long> ids;
            using (var txn = new Transaction(doc, $"BrasaVan Preview: {system}"))
            {
                txn.Start();
                // Remove any prior preview before drawing the new one.
                DeleteIds(doc, cache.PreviewElementIds);
                // Deletion and build share one transaction. If Build throws, disposing the
                // uncommitted transaction also restores the old preview, and the cache keeps the
                // old ids because the assignment below is never reached.
                var builder = new SolidPreviewBuilder(doc);
                ids = builder.Build(grid, system, span, _addColumns);
                txn.Commit();
            }
            // The whole list is replaced, because every element it previously named was deleted
            // above.
            cache.PreviewElementIds = ids;

            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                system = system.ToString(),
                element_count = ids.Count,
                columns_added = _addColumns,
                message = ids.Count > 0
                    ? $"Solid preview created for {system}. Open a 3D view to review it, then confirm to create the real elements."
                    : "Preview produced no geometry — the grid may be empty. Re-run read_structural_geometry."
            }, Formatting.None);
        }
        catch (Exception ex)
        {
            _resultJson = Err(ex.Message);
        }
        finally { _done.Release(); }
    }

    /// <summary>
    /// Tolerates a null list. It must run inside an open transaction, because Revit only allows
    /// Document.Delete within one.
    /// </summary>
    private static void DeleteIds(Document doc, List<long>? ids)
    {
        if (ids == null) return;
        foreach (long raw in ids)
        {
            try
            {
                var eid = StructuralSystemResolver.ToElementId(raw);
                // Ids that no longer resolve are skipped, and per-element exceptions are swallowed
                // so that the remaining deletions still run.
                if (doc.GetElement(eid) is not null) doc.Delete(eid);
            }
            catch { /* element already gone — ignore */ }
        }
    }

    /// <summary>
    /// Shared failure shape: success false plus a message.
    /// </summary>
    private static string Err(string msg) => JsonConvert.SerializeObject(new { success = false, message = msg });
}
