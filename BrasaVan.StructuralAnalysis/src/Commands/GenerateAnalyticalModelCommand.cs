/*
 * Turns the cached physical model into a SkyCiv analytical model, checks it for connectivity
 * problems and caches both results. It runs synchronously inside Execute, so the dialog reflects
 * the finished model. Storing a new SkyCivModel also makes any analysis run still in progress
 * discard its results, because RunSkyCivAnalysisCommand compares the model reference before it
 * writes.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalmeZa;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Integrations;

namespace BrasaVan.StructuralAnalysis.Commands
{
    /// <summary>
    /// External command for Phase 3: Transform physical model to SkyCiv analytical model.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class GenerateAnalyticalModelCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                DortaRex.Instance.Info("=== GenerateAnalyticalModelCommand started ===");

                // The null-conditional lets a missing UI document fall into the same "No active
                // document" path as a missing document.
                Document doc = commandData.Application.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    message = "No active document.";
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                // Get cached physical model
                AnalysisSessionCache cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
                // At least one linear member is required, so a physical model that holds only
                // plates is rejected here.
                if (cache.PhysicalModel == null || cache.PhysicalModel.LinearMembers.Count == 0)
                {
                    message = "No physical model extracted. Run Extract first.";
                    DortaRex.Instance.Warn(message);
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                var generator = new AnalyticalGenerator();
                var analyticalModel = generator.TransformPhysicalToSkyCiv(cache.PhysicalModel);

                // ── Dirty-geometry detection ─────────────────────────────────────
                var detector   = new Core.Geometry.DirtyGeometryDetector();
                // The detector returns the warnings as strings; their count decides which dialog
                // is shown below.
                var warnings   = detector.DetectIssues(analyticalModel);

                // Persist the freshly generated model in cache
                cache.SkyCivModel            = analyticalModel;
                // The warnings are copied into a new list, so the cache holds its own list rather
                // than the detector's collection.
                cache.ConnectivityWarnings   = new System.Collections.Generic.List<string>(warnings);
                // Clearing the dirty flag marks the analytical model as matching the latest
                // extraction; ExtractPhysicalModelCommand sets it again.
                cache.IsModelDirty           = false; // Mark generate step as up-to-date
                cache.LastAnalysis           = DateTime.UtcNow;

                DortaRex.Instance.Info(
                    $"Generate complete: {analyticalModel.Nodes.Count} nodes, " +
                    $"{analyticalModel.Members.Count} members, " +
                    $"{analyticalModel.Plates?.Count ?? 0} plates, " +
                    $"{warnings.Count} connectivity issues");

                // ── User feedback ────────────────────────────────────────────────
                if (warnings.Count == 0)
                {
                    var okMsg =
                        $"Analytical model generated successfully.\n\n" +
                        $"  Nodes:    {analyticalModel.Nodes.Count}\n" +
                        $"  Members:  {analyticalModel.Members.Count}\n" +
                        $"  Plates:   {analyticalModel.Plates?.Count ?? 0}\n\n" +
                        $"Connectivity check PASSED — all members are connected.";
                    TaskDialog.Show("BrasaVan – Generate", okMsg);
                }
                else
                {
                    // Show up to first 10 warnings in the dialog; full list is in the log.
                    var displayWarnings = string.Join("\n", System.Linq.Enumerable.Take(warnings, 10));
                    // Only the first ten warnings go into the dialog. For example, 14 warnings
                    // show ten lines plus "…and 4 more (see log)". The log line above carries only
                    // the count.
                    if (warnings.Count > 10) displayWarnings += $"\n…and {warnings.Count - 10} more (see log).";

                    var warnMsg =
                        $"Analytical model generated with {warnings.Count} connectivity warning(s).\n\n" +
                        $"  Nodes:    {analyticalModel.Nodes.Count}\n" +
                        $"  Members:  {analyticalModel.Members.Count}\n" +
                        $"  Plates:   {analyticalModel.Plates?.Count ?? 0}\n\n" +
                        $"WARNING — disconnected sub-structures detected.\n" +
                        $"The analysis may be unstable. Fix Revit member joins and re-extract.\n\n" +
                        displayWarnings;

                    // A configured TaskDialog is used here instead of TaskDialog.Show so the
                    // dialog gets its own main instruction and a Close button.
                    var dlg = new TaskDialog("BrasaVan – Generate: Connectivity Warnings");
                    dlg.MainInstruction = $"Model generated with {warnings.Count} connectivity issue(s)";
                    dlg.MainContent     = warnMsg;
                    dlg.CommonButtons   = TaskDialogCommonButtons.Close;
                    dlg.Show();
                }

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("GenerateAnalyticalModelCommand failed", ex);
                message = ex.Message;
                TaskDialog.Show("BrasaVan", "Error: " + ex.Message);
                return Result.Failed;
            }
        }

        public string GetName() => "BrasaVan Generate Analytical Model";
    }
}
