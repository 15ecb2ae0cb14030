/*
 * Extraction and grid analysis run only when needed, and both results are stored in the
 * per-document cache that the preview and create handlers read from. The physical model is
 * re-extracted when none is cached or when force_refresh is set. The grid is rebuilt whenever it
 * is missing or the model was just re-extracted, so the two cannot drift apart after a refresh.
 * The analyzer receives a separately built input that combines the model's members and floors with
 * walls collected from the document. The JSON result is a rounded summary of the grid plus flags
 * saying whether anything was recomputed.
 */
using System;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Core.Systems;
using BrasaVan.StructuralAnalysis.Revit.Extraction;
using Task = System.Threading.Tasks.Task;

namespace BrasaVan.Revit.AIHandlers.StructuralSystem;

/// <summary>
/// Reads the active model's structural geometry (extraction + grid analysis) and returns the
/// grid/bay/span/support-mode picture that the system recommender consumes. Cached per document
/// so repeated reads (recommend → preview → create) cost nothing.
/// </summary>
public class ReadStructuralGeometryHandler : IRevitAICommand, IExternalEventHandler
{
    private readonly SemaphoreSlim _done = new(0, 1);
    private string _resultJson = "{}";
    /// <summary>
    /// Defaults to false when the input omits force_refresh.
    /// </summary>
    private bool _forceRefresh;

    public string CommandName => "read_structural_geometry";

    public string Description =>
        "Reads the model geometry and returns the structural grid: support mode (columned vs wall-bearing), " +
        "column/wall/floor counts, recovered grid lines and bay spans, the governing clear span, storey " +
        "heights and footprint. Caches the result so later calls are instant. Call this FIRST before " +
        "recommending or previewing a structural system.";

    public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""read_structural_geometry"",
            ""description"": ""Reads and caches the building's structural geometry so a floor system can be recommended. Returns support_mode (Columned | WallBearing | Mixed | Unknown), counts of columns/walls/floors, the recovered grid lines and bay spans, the governing clear span (metres), span regularity, storey heights and plan footprint. Architectural models with no columns are reported as WallBearing with spans inferred from the load-bearing walls. Idempotent — a second call is served from cache."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""force_refresh"": {
                        ""type"": ""boolean"",
                        ""description"": ""Re-extract the geometry from scratch even if a cached read exists. Default false.""
                    }
                }
            }
        }");

    public void Prepare(JObject input, UnifiedAnalysisResponse context)
    {
        _forceRefresh = input["force_refresh"]?.Value<bool>() ?? false;
        _resultJson = "{}";
    }

    public string GetResultJson() => _resultJson;
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Read Structural Geometry";

    public void Execute(UIApplication uiapp)
    {
        try
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, message = "No active Revit document." });
                return;
            }

            var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
            // Ends up true only when both the model and the grid were already cached and no
            // refresh was requested.
            bool fromCache = false;

            // Re-extract when forced or when no cached extraction exists.
            bool freshRead = false;
            // For example, force_refresh with a cached model still re-extracts, which sets
            // freshRead and makes the grid be recomputed below.
            if (cache.PhysicalModel == null || _forceRefresh)
            {
                var extractor = new RevitExtractor();
                cache.PhysicalModel = extractor.Extract(doc);
                // The time is recorded in UTC, alongside the model it describes.
                cache.LastExtraction = DateTime.UtcNow;
                freshRead = true;
            }
            else
            {
                // freshRead is always false in this branch, so this reduces to whether a grid is
                // already cached.
                fromCache = cache.StructuralGrid != null && !freshRead;
            }

            // Re-run the grid analysis when no grid is cached or the model was just re-read. The
            // analyzer gets a working copy with architectural walls overlaid as plate elements for
            // footprint detection; the cached PhysicalModel itself is left unchanged.
            if (cache.StructuralGrid == null || freshRead)
            {
                var gridInput = BuildGridInput(doc, cache.PhysicalModel!);
                // The result is stored in the cache, replacing any earlier grid, so later handlers
                // reuse this overlay-based analysis.
                cache.StructuralGrid = StructuralGridAnalyzer.Analyze(gridInput, clusterToleranceM: 0.3);
            }

            var grid = cache.StructuralGrid!;
            // The governing span comes from the recommender and is reported separately from
            // MaxSpan, so the two values can differ.
            double governing = SystemRecommender.GoverningSpan(grid);

            // Spans and storey height are rounded to 2 decimals, regularity to 3 and area to 1.
            // For example, a span of 7.456 is reported as 7.46. Grid lines and bays are reported
            // as counts only.
            _resultJson = JsonConvert.SerializeObject(new
            {
                success = true,
                served_from_cache = fromCache,
                model_refreshed = freshRead,
                support_mode = grid.SupportMode.ToString(),
                has_columns = grid.HasColumns,
                column_count = grid.ColumnCount,
                wall_count = grid.WallCount,
                floor_count = grid.FloorCount,
                storey_count = grid.NumStoreys,
                typical_storey_height_m = Math.Round(grid.TypicalStoreyHeight, 2),
                governing_span_m = Math.Round(governing, 2),
                max_span_m = Math.Round(grid.MaxSpan, 2),
                max_span_axis_x_m = Math.Round(grid.MaxSpanA, 2),
                max_span_axis_y_m = Math.Round(grid.MaxSpanB, 2),
                mean_span_axis_x_m = Math.Round(grid.MeanSpanA, 2),
                mean_span_axis_y_m = Math.Round(grid.MeanSpanB, 2),
                grid_lines_axis_x = grid.GridLinesA.Count,
                grid_lines_axis_y = grid.GridLinesB.Count,
                bay_count = grid.Bays.Count,
                span_regularity = Math.Round(grid.SpanRegularity, 3),
                grid_is_regular = grid.GridIsRegular,
                footprint_area_m2 = Math.Round(grid.FootprintAreaM2, 1),
                notes = grid.Notes
            }, Formatting.None);
        }
        catch (Exception ex)
        {
            // Every failure, including extraction and analysis errors, is returned as JSON, and
            // the finally block still releases the waiter.
            _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
        }
        finally { _done.Release(); }
    }

    /// <summary>
    /// Builds the input the grid analyzer receives: the source model's linear members and floor
    /// plates, plus the architectural walls as plate elements for footprint detection. Wall
    /// centrelines are not added as line members.
    /// </summary>
    private static PhysicalModel BuildGridInput(Document doc, PhysicalModel source)
    {
        // New dictionaries are filled here, so adding walls below does not change the cached
        // model's collections. A null source yields an input that contains only the walls.
        var input = new PhysicalModel();
        if (source?.LinearMembers != null)
            foreach (var kv in source.LinearMembers) input.LinearMembers[kv.Key] = kv.Value;
        if (source?.PlateElements != null)
            foreach (var kv in source.PlateElements)
                if (string.Equals(kv.Value.Category, "Floor", StringComparison.OrdinalIgnoreCase))
                    input.PlateElements[kv.Key] = kv.Value;

        // Overlay architectural walls as PlateElements for footprint bbox only.
        var walls = ArchWallCollector.Collect(doc);
        // Walls are written after the floors using indexer assignment, so a wall whose Id matches
        // an existing key replaces that entry instead of throwing.
        foreach (var w in walls) input.PlateElements[w.Id] = w;
        return input;
    }
}
