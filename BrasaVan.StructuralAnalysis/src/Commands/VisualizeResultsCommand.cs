/*
 * Colours the elements of the active view by capacity using the member and plate results that the
 * analysis run left in the per-document cache. It needs an active view and at least one non-empty
 * result set. Both heatmaps are applied inside one Revit transaction, so either both sets of
 * colour changes are committed or none are kept.
 */
using System;
using DalmeZa;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Revit.Visualization;

namespace BrasaVan.StructuralAnalysis.Commands
{
    /// <summary>
    /// Applies the capacity heatmap (Part 6 §8) to the active view.
    ///
    /// Colours frame members and plates / slabs / walls inside a single transaction,
    /// which is rolled back if applying the heatmap fails.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class VisualizeResultsCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                DortaRex.Instance.Info("=== VisualizeResultsCommand started ===");

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document   doc   = uidoc.Document;
                View       view  = uidoc.ActiveView;

                // The cache is looked up before the view check, but it is only read after that
                // check passes.
                var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");

                if (view == null)
                {
                    message = "No active view. Open a 3D view first.";
                    DortaRex.Instance.Warn(message);
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                // Either result set is enough to continue. After a failed analysis run both are
                // empty dictionaries, so the command stops at the check below.
                bool hasMemberResults = cache.CapacityResults      != null && cache.CapacityResults.Count      > 0;
                bool hasPlateResults  = cache.PlateCapacityResults != null && cache.PlateCapacityResults.Count > 0;

                if (!hasMemberResults && !hasPlateResults)
                {
                    message = "No capacity results available. Run analysis first.";
                    DortaRex.Instance.Warn(message);
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                // The using block disposes the transaction whether it was committed, rolled back
                // or left unstarted.
                using (var transaction = new Transaction(doc, "Apply Capacity Heatmap"))
                {
                    try
                    {
                        transaction.Start();

                        var visualizer = new RevitVisualizer();
                        int memberCount = 0;
                        int plateCount  = 0;

                        if (hasMemberResults)
                        {
                            visualizer.ApplyHeatmap(doc, view, cache.CapacityResults, null);
                            // The reported counts are the sizes of the result dictionaries, not a
                            // count of the elements the visualizer actually coloured.
                            memberCount = cache.CapacityResults.Count;
                        }

                        if (hasPlateResults)
                        {
                            visualizer.ApplyPlateHeatmap(doc, view, cache.PlateCapacityResults, null);
                            plateCount = cache.PlateCapacityResults.Count;
                        }

                        // Commit comes before the summary dialog, so the dialog only appears once
                        // the colour changes are saved.
                        transaction.Commit();

                        DortaRex.Instance.Info(
                            $"Heatmap applied: {memberCount} members, {plateCount} plates/slabs/walls");

                        TaskDialog.Show("BrasaVan",
                            $"Heatmap applied in view '{view.Name}':\n" +
                            $"  • {memberCount} frame members\n" +
                            $"  • {plateCount} plates / slabs / walls");
                    }
                    catch (Exception)
                    {
                        // HasStarted guards the case where Start itself threw. The rethrow passes
                        // the exception to the outer catch, which logs it and reports it through
                        // message and a dialog.
                        if (transaction.HasStarted())
                            transaction.RollBack();
                        throw;
                    }
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Besides rethrown heatmap failures, this also catches errors from reading the
                // document, the view and the cache.
                DortaRex.Instance.Error("VisualizeResultsCommand failed", ex);
                message = ex.Message;
                TaskDialog.Show("BrasaVan", "Error: " + ex.Message);
                return Result.Failed;
            }
        }

        public string GetName() => "BrasaVan Visualize Results";
    }
}
