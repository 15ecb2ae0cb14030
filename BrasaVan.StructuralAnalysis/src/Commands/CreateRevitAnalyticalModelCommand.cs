/*
 * Writes the cached analytical model into the active Revit document through a writer picked by
 * AnalyticalWriterFactory for that document. It looks up the per-document AnalysisSessionCache,
 * requires a generated SkyCiv model, and passes both that model and the extracted physical model
 * to the writer. Every outcome is logged and shown in a dialog, and cache.LastError records the
 * result of the write.
 */
using System;
using DalmeZa;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Revit.Analytics;

namespace BrasaVan.StructuralAnalysis.Commands
{
    /// <summary>
    /// External command for Phase 4: Create Revit Analytical Model.
    /// Executes on main Revit thread to write analytical model.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class CreateRevitAnalyticalModelCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                DortaRex.Instance.Info("=== CreateRevitAnalyticalModelCommand started ===");

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc.Document;

                if (doc == null)
                {
                    message = "No active document.";
                    DortaRex.Instance.Warn(message);
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                // Get session cache
                AnalysisSessionCache cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");

                // The cache key is the document's path name, or "Unsaved" when the path is null. A
                // model with zero members counts the same as none, so Generate must have produced
                // at least one member.
                if (cache.SkyCivModel == null || cache.SkyCivModel.Members.Count == 0)
                {
                    message = "No analytical model generated. Run Generate first.";
                    DortaRex.Instance.Warn(message);
                    TaskDialog.Show("BrasaVan", message);
                    return Result.Failed;
                }

                // Create analytical writer (must run on main thread)
                try
                {
                    // Manual transaction mode opens no transaction for this command, so any change
                    // to the document has to happen inside a transaction started by the called
                    // code.
                    DortaRex.Instance.Info("Running analytical model write on main Revit thread");

                    // PART 10: Use factory to create correct implementation
                    RevitAnalyticalWriter writer = AnalyticalWriterFactory.CreateWriter(doc);
                    
                    // Pass both skyCivModel (geometry) and physicalModel (member mapping)
                    writer.WriteAnalyticalModel(cache.SkyCivModel, cache.PhysicalModel);

                    DortaRex.Instance.Info("Analytical model write completed successfully");
                    TaskDialog.Show("BrasaVan", "Analytical model created successfully!");

                    // Clearing LastError means a failure from an earlier write no longer shows for
                    // this document.
                    cache.LastError = null;
                    return Result.Succeeded;
                }
                catch (Exception writeEx)
                {
                    // A write failure is caught here rather than by the outer catch, so its
                    // message is kept in cache.LastError.
                    DortaRex.Instance.Error("Analytical model write failed", writeEx);
                    cache.LastError = writeEx.Message;
                    TaskDialog.Show("BrasaVan", "Write failed: " + writeEx.Message);
                    return Result.Failed;
                }
            }
            catch (Exception ex)
            {
                // This catches failures outside the write, such as the cache lookup, and reports
                // them through the ref message as well as a dialog.
                DortaRex.Instance.Error("CreateRevitAnalyticalModelCommand failed", ex);
                message = ex.Message;
                TaskDialog.Show("BrasaVan", "Error: " + ex.Message);
                return Result.Failed;
            }
        }

        public string GetName() => "BrasaVan Create Revit Analytical Model";
    }
}
