/*
 * Two Revit external event handlers that carry prepared work onto the Revit API thread. Each is
 * used in the same order: SetData stores the inputs, clears Error and creates a fresh completion
 * source. Revit later calls Execute, which completes that source. Callers await WaitAsync and then
 * check Error. Both read per-document analysis data from AnalysisSessionCache. One writes the
 * cached SkyCiv model into the Revit project. The other colours members and plates by capacity
 * band, in two transactions: it first clears or greys stale overrides, then applies the heatmap.
 */
using System;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DalmeZa;
using System.Linq;
using System.Text.Json;
using BrasaVan;
using BrasaVan.StructuralAnalysis.Revit.Analytics;
using BrasaVan.StructuralAnalysis.Revit.Visualization;
using BrasaVan.StructuralAnalysis.Core.Session;

/// <summary>
/// External event handlers for SkyCiv workflow steps.
/// </summary>

/// <summary>
/// External event handler for StrCreateAnalyticalModelToSkyCiv step.
/// Writes a SkyCiv model back into the Revit project.
/// </summary>
public class StrCreateAmHandler : IExternalEventHandler
{
    /// <summary>
    /// Captured by SetData and read later by Execute, which Revit runs on its own thread.
    /// </summary>
    private Document _doc;
    /// <summary>
    /// Replaced on every SetData. Execute completes it with true, with false for missing input, or
    /// with the thrown exception.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource<bool> _tcs;

    public System.Exception Error { get; private set; }

    /// <summary>
    /// With no SetData yet there is no source, so callers get an already-completed task instead of
    /// waiting forever.
    /// </summary>
    public System.Threading.Tasks.Task WaitAsync()
        => _tcs?.Task ?? System.Threading.Tasks.Task.CompletedTask;

    public void SetData(Document doc)
    {
        _doc = doc;
        Error = null;
        _tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
    }
    public void Execute(UIApplication app)
    {
        try
        {
            // Missing input completes the task with false rather than faulting it, so awaiters do
            // not throw and must inspect Error.
            if (_doc == null)
            {
                Error = new InvalidOperationException("No document set.");
                _tcs?.TrySetResult(false);
                return;
            }

            // The cache key is the document path, or "Unsaved" when PathName is null, so the model
            // must have been stored under the same key.
            var analysisData = AnalysisSessionCache.ForDocument(_doc.PathName ?? "Unsaved");
            if (analysisData.SkyCivModel == null)
            {
                Error = new InvalidOperationException("No structural model available.");
                _tcs?.TrySetResult(false);
                return;
            }

            DortaRex.Instance.Info("StrCreateAmHandler: writing analytical model");
            // The factory picks a writer for this document, and the writer receives both the
            // SkyCiv model and the cached physical model.
            var writer = AnalyticalWriterFactory.CreateWriter(_doc);
            writer.WriteAnalyticalModel(analysisData.SkyCivModel, analysisData.PhysicalModel);
            _tcs?.TrySetResult(true);
        }
        catch (Exception ex)
        {
            DortaRex.Instance.Error($"StrCreateAmHandler: WriteAnalyticalModel failed: {ex}");
            Error = ex;
            // Faulting the task makes an await on WaitAsync rethrow, while Error keeps the same
            // exception for callers that only poll.
            _tcs?.TrySetException(ex);
        }
    }

    public string GetName() => "BrasaVan STR Create AM Handler";
}

/// <summary>
/// External event handler for STR Step 8: Visualize Results in Revit.
/// Colour-codes Revit frame/plate elements based on capacity ratios from
/// the cached SkyCiv design results. Runs on the Revit API thread.
/// </summary>
public class StrVisualizeHandler : IExternalEventHandler
{
    private Document _doc;
    private View _view;
    private System.Threading.Tasks.TaskCompletionSource<bool> _tcs;

    /// <summary>
    /// Optional band filter. When set, only colorize elements in the specified band.
    /// Accepted values: "Underutilised","Optimal","Overstressed".
    /// When null/empty, colorize all band groups.
    /// </summary>
    public string GradeFilter { get; set; }

    public System.Exception Error { get; private set; }
    /// <summary>
    /// Reset by SetData. After a run it holds how many member results were coloured, or, with a
    /// band filter, how many matched the band.
    /// </summary>
    public int MemberCount { get; private set; }
    public int PlateCount { get; private set; }

    public System.Threading.Tasks.Task WaitAsync()
        => _tcs?.Task ?? System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Must be called before the external event is raised, because Execute reads only the fields
    /// set here.
    /// </summary>
    public void SetData(Document doc, View view)
    {
        _doc = doc;
        _view = view;
        Error = null;
        MemberCount = 0;
        PlateCount = 0;
        _tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
    }

    public void Execute(UIApplication app)
    {
        try
        {
            if (_doc == null || _view == null)
            {
                Error = new InvalidOperationException("No document/view set.");
                _tcs?.TrySetResult(false);
                return;
            }
            var analysisData = AnalysisSessionCache.ForDocument(_doc.PathName ?? "Unsaved");

            // The run fails only when both member and plate results are missing or empty; either
            // one alone is enough to continue.
            if ((analysisData.CapacityResults == null || analysisData.CapacityResults.Count == 0) &&
                (analysisData.PlateCapacityResults == null || analysisData.PlateCapacityResults.Count == 0))
            {
                Error = new InvalidOperationException("No capacity results to visualize.");
                _tcs?.TrySetResult(false);
                return;
            }

            var visualizer = new RevitVisualizer();
            // Drops results whose Revit element is a structural foundation or that fail
            // IsReliable, and keeps the original keys.
            var memberResults = OrEmpty(analysisData.CapacityResults)
                .Where(kv => !IsFoundation(_doc, kv.Value.RevitElementId) && kv.Value.IsReliable())
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            var plateResults = OrEmpty(analysisData.PlateCapacityResults)
                .Where(kv => !IsFoundation(_doc, kv.Value.RevitElementId) && kv.Value.IsReliable())
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            bool hasMembers = memberResults.Count > 0;
            bool hasPlates  = plateResults.Count > 0;

            // This cleanup commits even when nothing is left to colour, so elements excluded this
            // time lose colours from an earlier run.
            using (var t = new Transaction(_doc, "Clear STR overrides on excluded elements"))
            {
                t.Start();

                // Ids of every result that survived the reliability and foundation filtering. The
                // band filter is applied later, so out-of-band elements are not greyed here.
                var keepIds = new System.Collections.Generic.HashSet<long>(
                    memberResults.Values.Select(r => r.RevitElementId)
                    .Concat(plateResults.Values.Select(r => r.RevitElementId)));

                foreach (var kv in OrEmpty(analysisData.CapacityResults))
                {
                    // Ids of 0 or below mean there is no Revit element. Any other result that was
                    // dropped is reset if it is a foundation, and greyed otherwise.
                    if (!keepIds.Contains(kv.Value.RevitElementId) && kv.Value.RevitElementId > 0)
                        ClearOrGreyExcludedElement(visualizer, kv.Value.RevitElementId);
                }
                foreach (var kv in OrEmpty(analysisData.PlateCapacityResults))
                {
                    if (!keepIds.Contains(kv.Value.RevitElementId) && kv.Value.RevitElementId > 0)
                        ClearOrGreyExcludedElement(visualizer, kv.Value.RevitElementId);
                }

                // Clear any overrides on foundation elements (isolated footings, wall footings)
                // that may have been applied by a previous heatmap run.
                var footingCollector = new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType();
                foreach (var foundationEl in footingCollector)
                {
                    _view.SetElementOverrides(foundationEl.Id, new OverrideGraphicSettings());
                }

                t.Commit();
            }

            // When filtering leaves nothing, the run still succeeds after the cleanup, with both
            // counts at 0.
            if (!hasMembers && !hasPlates)
            {
                _tcs?.TrySetResult(true);
                return;
            }

            // Apply band filter if specified
            var reliableMembers = memberResults;
            var reliablePlates = plateResults;
            if (!string.IsNullOrEmpty(GradeFilter))
            {
                // Members are banded by CombinedRatio and plates by VonMisesRatio. An unrecognised
                // filter string matches no band, so the key set is empty and the count ends at 0.
                if (hasMembers)
                    memberResults = memberResults.Where(kv => MatchesZoneFilter(BrasaVan.StructuralAnalysis.Core.Models.CapacityColorScale.BandIndex(kv.Value.CombinedRatio))).ToDictionary(kv => kv.Key, kv => kv.Value);
                if (hasPlates)
                    plateResults = plateResults.Where(kv => MatchesZoneFilter(BrasaVan.StructuralAnalysis.Core.Models.CapacityColorScale.BandIndex(kv.Value.VonMisesRatio))).ToDictionary(kv => kv.Key, kv => kv.Value);
            }

            using (var t = new Transaction(_doc, "Apply STR Capacity Heatmap"))
            {
                t.Start();
                // hasMembers reflects the count before the band filter, so the heatmap is still
                // called when no member matched the band.
                if (hasMembers)
                {
                        // With a filter, the kept result set goes in along with the keys to
                        // colour, and the count is the number of keys that matched the band.
                        if (!string.IsNullOrEmpty(GradeFilter))
                            visualizer.ApplyHeatmap(_doc, _view, reliableMembers, memberResults.Keys.ToHashSet());
                        else
                            visualizer.ApplyHeatmap(_doc, _view, memberResults);

                    MemberCount = memberResults.Count;
                }
                if (hasPlates)
                {
                    // Plates follow the same rule as members: the full reliable set plus the
                    // matching keys when filtered, and the plain set otherwise.
                    if (!string.IsNullOrEmpty(GradeFilter))
                        visualizer.ApplyPlateHeatmap(_doc, _view, reliablePlates, plateResults.Keys.ToHashSet());
                    else
                        visualizer.ApplyPlateHeatmap(_doc, _view, plateResults);
                    PlateCount = plateResults.Count;
                }
                t.Commit();
            }

            var logger = DortaRex.Instance;
            logger.Info($"StrVisualizeHandler: {MemberCount} members, {PlateCount} plates coloured (filter={GradeFilter ?? "none"})");
            _tcs?.TrySetResult(true);
        }
        catch (Exception ex)
        {
            // Error is set before the task faults, so it is already readable when an awaiting
            // caller resumes.
            Error = ex;
            DortaRex.Instance.Error("StrVisualizeHandler failed", ex);
            _tcs?.TrySetException(ex);
        }
    }

    /// <summary>
    /// An exact, case-sensitive match of GradeFilter against the three names. Band indexes 0, 1 and
    /// 2 correspond to them in order.
    /// </summary>
    private bool MatchesZoneFilter(int band)
    {
        switch (GradeFilter)
        {
            case "Underutilised": return band == 0;
            case "Optimal": return band == 1;
            case "Overstressed": return band == 2;
            default: return false;
        }
    }

    /// <summary>
    /// Returns false for ids of 0 or below, missing elements and elements without a category.
    /// Otherwise it compares the category id, cast to BuiltInCategory, with structural foundations.
    /// </summary>
    private static bool IsFoundation(Document doc, long revitId)
    {
        if (revitId <= 0) return false;
        var el = doc.GetElement(revitId.ToElementId());
        if (el?.Category == null) return false;
        var bic = (BuiltInCategory)el.Category.Id.Value;
        return bic == BuiltInCategory.OST_StructuralFoundation;
    }

    /// <summary>
    /// Lets a null result dictionary be iterated as if it were empty.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<T> OrEmpty<T>(System.Collections.Generic.IEnumerable<T> source)
        => source ?? Enumerable.Empty<T>();

    /// <summary>
    /// Changes view overrides, so it is called only inside the open cleanup transaction. An element
    /// that no longer exists is skipped.
    /// </summary>
    private void ClearOrGreyExcludedElement(RevitVisualizer visualizer, long revitElementId)
    {
        var element = _doc.GetElement(revitElementId.ToElementId());
        if (element == null) return;

        if (IsFoundation(_doc, revitElementId))
            _view.SetElementOverrides(element.Id, new OverrideGraphicSettings());
        else
            visualizer.ApplyColorOverride(_doc, _view, element.Id,
                BrasaVan.Revit.Services.HeatmapService.CapacityUnanalyzedColor);
    }

    public string GetName() => "BrasaVan STR Visualize Handler";
}
