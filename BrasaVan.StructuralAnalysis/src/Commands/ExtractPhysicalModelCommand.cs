/*
 * Extracts a physical model from the active Revit document and stores it, together with a derived
 * CapacityDatabase, in the per-document AnalysisSessionCache. Execute only looks up the cache and
 * queues RunExtractionAsync on a thread-pool task, so it returns before extraction finishes. The
 * background method fills the cache, marks the analytical model as needing regeneration and
 * records errors in cache.LastError. BuildCapacityDatabase converts the extracted materials,
 * sections and members into the capacity lookup tables.
 */
using System;
using System.Threading.Tasks;
using DalmeZa;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Revit.Extraction;

namespace BrasaVan.StructuralAnalysis.Commands
{
    /// <summary>
    /// External command for Phase 1: Batch Extraction.
    /// Extracts geometry and materials from Revit model into PhysicalModel.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    [Regeneration(RegenerationOption.Manual)]
    public class ExtractPhysicalModelCommand : IExternalCommand
    {
        /// <summary>
        /// Succeeded only means the task was queued; extraction results and errors appear later in
        /// the log and in cache.LastError, not in this command's return value.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                DortaRex.Instance.Info("=== ExtractPhysicalModelCommand started ===");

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

                // Run extraction on background thread
                Task.Run(() => RunExtractionAsync(doc, cache));

                // The task is not awaited, so the dialog below can appear before, during or after
                // extraction.
                DortaRex.Instance.Info("Extraction task queued on background thread");
                TaskDialog.Show("BrasaVan", "Extraction started. Check logs for progress.");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("ExtractPhysicalModelCommand failed", ex);
                message = ex.Message;
                TaskDialog.Show("BrasaVan", "Error: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// The method contains no await, so all of its work runs on the thread-pool thread started
        /// by Task.Run. Nothing outside it observes exceptions, so every failure has to end up in
        /// the log and in cache.LastError.
        /// </summary>
        private async Task RunExtractionAsync(Document doc, AnalysisSessionCache cache)
        {
            try
            {
                DortaRex.Instance.Info("Running extraction on background thread for " + doc.Title);
                var extractor = new RevitExtractor();
                var physicalModel = extractor.Extract(doc);

                // Store in cache
                cache.PhysicalModel = physicalModel;
                cache.LastExtraction = DateTime.UtcNow;
                // Setting the dirty flag tells later steps that the cached SkyCiv model was built
                // from an older extraction; GenerateAnalyticalModelCommand clears it again.
                cache.IsModelDirty = true; // Need to re-generate analytical model

                // Build CapacityDatabase from PhysicalModel
                try
                {
                    // A failure here is only logged as a warning. The new physical model stays
                    // stored, and cache.CapacityDatabase keeps whatever value it had before.
                    cache.CapacityDatabase = BuildCapacityDatabase(physicalModel);
                    DortaRex.Instance.Info(
                        $"CapacityDatabase initialized with {cache.CapacityDatabase.Members.Count} members, " +
                        $"{cache.CapacityDatabase.Materials.Count} materials, " +
                        $"{cache.CapacityDatabase.Sections.Count} sections");
                }
                catch (Exception dbEx)
                {
                    DortaRex.Instance.Warn($"Failed to build CapacityDatabase, capacity calculations may fail later\n{dbEx}");
                }

                DortaRex.Instance.Info(
                    $"Extraction complete: {physicalModel.LinearMembers.Count} members, " +
                    $"{physicalModel.PlateElements.Count} plates, " +
                    $"{physicalModel.Warnings.Count} warnings, " +
                    $"{physicalModel.Errors.Count} errors");

                if (physicalModel.Warnings.Count > 0)
                {
                    DortaRex.Instance.Warn("Extraction warnings:\n" + string.Join("\n", physicalModel.Warnings));
                }

                // Extraction errors do not throw. They are counted into LastError, so a model with
                // errors is still cached but flagged, while a clean run clears any earlier
                // message.
                if (physicalModel.Errors.Count > 0)
                {
                    DortaRex.Instance.Error("Extraction errors:\n" + string.Join("\n", physicalModel.Errors), null);
                    cache.LastError = $"Extraction failed with {physicalModel.Errors.Count} errors";
                }
                else
                {
                    cache.LastError = null;
                }
            }
            catch (Exception ex)
            {
                // Reached when Extract itself or one of the cache writes throws; the physical
                // model may then be unchanged or already replaced, depending on where it failed.
                DortaRex.Instance.Error("Extraction task failed", ex);
                cache.LastError = ex.Message;
            }
        }

        /// <summary>
        /// Build CapacityDatabase from PhysicalModel for capacity calculations.
        /// </summary>
        private Core.Models.CapacityDatabase BuildCapacityDatabase(Core.Models.PhysicalModel physicalModel)
        {
            // Builds three fresh dictionaries, so nothing from an earlier database carries over.
            // Materials and sections keep the physical model's keys, while members get new
            // sequential ids.
            var database = new Core.Models.CapacityDatabase
            {
                Members = new System.Collections.Generic.Dictionary<int, Core.Models.MemberInfo>(),
                Sections = new System.Collections.Generic.Dictionary<int, Core.Models.SectionCapacity>(),
                Materials = new System.Collections.Generic.Dictionary<int, Core.Models.MaterialStrength>()
            };

            // Add materials (convert Material to MaterialStrength)
            foreach (var kvp in physicalModel.Materials)
            {
                var material = kvp.Value;
                // Only the name, class, grade and density are copied onto the MaterialStrength,
                // under the same key, so a member's MaterialId still resolves here.
                database.Materials[kvp.Key] = new Core.Models.MaterialStrength
                {
                    Id = kvp.Key,
                    Name = material.Name,
                    Class = material.Class,
                    Grade = material.Grade,
                    Density = material.Density
                };
            }

            // Add sections (convert Section to SectionCapacity with placeholder properties)
            foreach (var kvp in physicalModel.Sections)
            {
                var section = kvp.Value;
                // Sections keep the physical model's key, so a member's SectionId resolves
                // directly in database.Sections.
                database.Sections[kvp.Key] = new Core.Models.SectionCapacity
                {
                    Id = kvp.Key,
                    Name = section.Name,
                    Area = 1000.0, // Placeholder
                    Iy = 10000.0,
                    Iz = 10000.0,
                    J = 5000.0,
                    Wply = 100.0,
                    Wplz = 100.0,
                    Wely = 100.0,
                    Welz = 100.0,
                    AvY = 500.0,
                    AvZ = 500.0
                };
            }

            // Add members (convert LinearMember/PlateElement to MemberInfo)
            int memberId = 1;
            // Linear members are numbered first and plates continue the sequence in enumeration
            // order. For example, 3 linear members and 2 plates give ids 1–3 and 4–5. The physical
            // model's own keys are dropped, and RevitElementId is the only link back to the
            // element.
            foreach (var kvp in physicalModel.LinearMembers)
            {
                var linearMember = kvp.Value;
                database.Members[memberId] = new Core.Models.MemberInfo
                {
                    MemberId = memberId,
                    SectionId = linearMember.SectionId,
                    MaterialId = linearMember.MaterialId,
                    Length = linearMember.Length,
                    MemberType = linearMember.MemberType,
                    RevitElementId = linearMember.RevitElementId
                };
                memberId++;
            }

            foreach (var kvp in physicalModel.PlateElements)
            {
                var plate = kvp.Value;
                // Each plate becomes a MemberInfo with SectionId 0, Length 0.0 and MemberType
                // "plate", so code that reads members can tell plates from frame members.
                database.Members[memberId] = new Core.Models.MemberInfo
                {
                    MemberId = memberId,
                    SectionId = 0, // Plates don't have sections
                    MaterialId = plate.MaterialId,
                    Length = 0.0, // Plates don't have length in this context
                    MemberType = "plate",
                    RevitElementId = plate.RevitElementId
                };
                memberId++;
            }

            return database;
        }

        public string GetName() => "BrasaVan Extract Structural Model";
    }
}
