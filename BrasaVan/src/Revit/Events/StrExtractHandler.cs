using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Revit.Extraction;
using BrasaVan.Revit.Services;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// Extracts STR data on the Revit API thread via ExternalEvent.
    /// Caches PhysicalModel and CapacityDatabase in AnalysisSessionCache.
    /// </summary>
    public class StrExtractHandler : IExternalEventHandler
    {
        /// <summary>
        /// Prepare() must be called before each Raise(); it replaces this source with a fresh one.
        /// Completing a source twice with SetResult would throw.
        /// </summary>
        private TaskCompletionSource<bool> _tcs = new TaskCompletionSource<bool>();

        public Exception Error { get; private set; }
        public int MemberCount { get; private set; }
        public int PlateCount { get; private set; }
        public int NonStructuralExcludedCount { get; private set; }
        public int DefaultMaterialElementCount { get; private set; }
        public List<FlaggedElementRef> NonStructuralExcludedElements { get; private set; } = new List<FlaggedElementRef>();
        public List<FlaggedElementRef> DefaultMaterialElements { get; private set; } = new List<FlaggedElementRef>();

        /// <summary>
        /// The material mapping to DESIGN against. Attached to every element so the
        /// unit-system conversion reads the MAPPED material rather than Revit's
        /// "&lt;By Category&gt;" default.
        ///
        /// Null keeps the extractor's own fallback: live reads where present, the
        /// category default otherwise.
        /// </summary>
        public Func<string, string, MappedMaterial> MappingFor { get; set; }

        /// <summary>
        /// Completes only when the background capacity build finishes (true) or fails (false), not
        /// when extraction alone is done.
        /// </summary>
        public Task WaitAsync() => _tcs?.Task ?? Task.CompletedTask;

        public void Prepare()
        {
            Error = null;
            MemberCount = 0;
            PlateCount = 0;
            NonStructuralExcludedCount = 0;
            DefaultMaterialElementCount = 0;
            NonStructuralExcludedElements = new List<FlaggedElementRef>();
            DefaultMaterialElements = new List<FlaggedElementRef>();
            // RunContinuationsAsynchronously keeps awaiters from resuming inline on the Revit API
            // thread or the Task.Run worker that completes the source.
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void Execute(UIApplication app)
        {
            Document doc = null;
            // Any failure reading the active document is treated the same as having no document.
            try { doc = app.ActiveUIDocument?.Document; } catch { }

            if (doc == null)
            {
                Error = new InvalidOperationException("No active Revit document.");
                _tcs.SetResult(false);
                return;
            }

            // A null path falls back to the "Unsaved" key, so every document without a path shares
            // one cache entry.
            var docPath = doc.PathName ?? "Unsaved";

            try
            {
                DalmeZa.DortaRex.Instance.Info("StrExtractHandler: extracting on Revit API thread");

                var cache = AnalysisSessionCache.ForDocument(docPath);

                var extractor = new RevitExtractor();
                var model = extractor.Extract(doc);

                // Mappings are attached before the model is cached, so cache readers never see a
                // model without them.
                if (MappingFor != null)
                    AttachMappings(doc, model, MappingFor);

                // Cache the model immediately so the UI can update quickly
                cache.PhysicalModel = model;
                // A new model marks the cache dirty so downstream processing treats it as changed.
                cache.IsModelDirty = true;
                cache.LastExtraction = DateTime.UtcNow;

                MemberCount = model.LinearMembers.Count;
                PlateCount = model.PlateElements.Count;
                NonStructuralExcludedCount = model.Metadata.NonStructuralExcludedCount;
                DefaultMaterialElementCount = model.Metadata.DefaultMaterialElementCount;
                NonStructuralExcludedElements = model.Metadata.NonStructuralExcludedElements
                    ?? new List<FlaggedElementRef>();
                DefaultMaterialElements = model.Metadata.DefaultMaterialElements
                    ?? new List<FlaggedElementRef>();

                // Build CapacityDatabase on a separate thread.
                // This doesn't need Revit API thread access.
                var currentTcs = _tcs;
                // The source is captured in currentTcs first, so a Prepare() that runs during the
                // background build cannot get its newer source completed by this older build. If
                // the database build fails, the extracted model stays cached and the wait reports
                // false instead of faulting.
                Task.Run(() =>
                {
                    try
                    {
                        cache.CapacityDatabase = BuildCapacityDatabase(model);
                        currentTcs.TrySetResult(true);
                    }
                    catch (Exception ctEx)
                    {
                        DalmeZa.DortaRex.Instance.Warn($"CapacityDatabase build failed: {ctEx.Message}");
                        currentTcs.TrySetResult(false); // continue processing without capacity
                    }
                });

                // Don't wait - let user continue running processing in parallel
            }
            catch (Exception ex)
            {
                Error = ex;
                // Reached only if something throws before Task.Run, so no background build is
                // pending to complete this source.
                _tcs.TrySetException(ex);
            }
        }

        public string GetName() => "BrasaVan STR Extract Handler";

        // ──────────────────────────────────────────────
        // Helpers
        // ──────────────────────────────────────────────

        /// <summary>
        /// Resolves and attaches a MappingFor result to every element model.
        /// Runs on the Revit API thread (FamilyInstance.Symbol requires it).
        /// Each distinct type is resolved ONCE — per-member resolution would load
        /// a Revit element per member for information constant within a type.
        /// </summary>
        private static void AttachMappings(
            Document doc, PhysicalModel model,
            Func<string, string, MappedMaterial> mappingFor)
        {
            // Keyed by the pair from GetFamilyInfo; a null mapping is cached too, so mappingFor is
            // never re-asked for the same key.
            var byType = new Dictionary<(string Cat, string Fam), MappedMaterial>();

            MappedMaterial Build(long id)
            {
                // Ids of zero or below name no Revit element and get no mapping.
                if (id <= 0) return null;
                var el = doc.GetElement(new ElementId(id));
                if (el == null) return null;
                var key = ElementScanner.GetFamilyInfo(doc, el);
                if (!byType.TryGetValue(key, out var mapping))
                    byType[key] = mapping = mappingFor(key.Item1, key.Item2);
                return mapping;
            }

            int attached = 0;
            foreach (var m in model.LinearMembers.Values)
            {
                m.Mapping = Build(m.RevitElementId);
                if (m.Mapping != null) attached++;
            }
            foreach (var p in model.PlateElements.Values)
            {
                p.Mapping = Build(p.RevitElementId);
                if (p.Mapping != null) attached++;
            }

            DalmeZa.DortaRex.Instance.Info(
                $"StrExtractHandler: material mapping attached to {attached} element(s)");
        }

        /// <summary>
        /// Built from the extracted model: materials carry their name, class, grade and
        /// density, but sections are still placeholders (fixed area and moduli).
        /// Sections aren't extracted yet, so any sizing or buckling check on this
        /// database is not based on real geometry.
        /// </summary>
        public static CapacityDatabase BuildCapacityDatabase(PhysicalModel model)
        {
            var db = new CapacityDatabase
            {
                Members = new Dictionary<int, MemberInfo>(),
                Sections = new Dictionary<int, SectionCapacity>(),
                Materials = new Dictionary<int, MaterialStrength>()
            };

            // Materials
            foreach (var kvp in model.Materials)
            {
                var m = kvp.Value;
                // Material keys are kept as they are, so MaterialId references from members still
                // resolve.
                db.Materials[kvp.Key] = new MaterialStrength
                {
                    Id = kvp.Key,
                    Name = m.Name,
                    Class = m.Class,
                    Grade = m.Grade,
                    Density = m.Density,
                    // Fy/Fu/E/Gamma are deliberately NOT carried: carrying them would let
                    // a reader believe the database holds values it does not.
                };
            }

            // Sections — placeholders: the model's Section entries carry no dimensions,
            // so these are not real capacities. Capacity-dependent consumers (sizing,
            // buckling) must not treat this as real data.
            foreach (var kvp in model.Sections)
            {
                var s = kvp.Value;
                // Every section gets the same values, whatever its name.
                db.Sections[kvp.Key] = new SectionCapacity
                {
                    Id = kvp.Key, Name = s.Name,
                    Area = 1000, Iy = 10000, Iz = 10000, J = 5000,
                    Wply = 100, Wplz = 100, Wely = 100, Welz = 100,
                    AvY = 500, AvZ = 500
                };
            }

            // Members
            int id = 1;
            // Member ids are sequential from 1 across members, then plates, not the model's own
            // keys. For example, 3 members and 2 plates give 1-3 and 4-5.
            foreach (var c in model.LinearMembers)
            {
                var m = c.Value;
                db.Members[id] = new MemberInfo
                {
                    MemberId = id,
                    SectionId = m.SectionId,
                    MaterialId = m.MaterialId,
                    Length = m.Length,
                    MemberType = m.MemberType,
                    RevitElementId = m.RevitElementId
                };
                id++;
            }
            foreach (var c in model.PlateElements)
            {
                var p = c.Value;
                // Plates carry no section or length, so they are stored as SectionId 0, Length 0
                // and MemberType "plate".
                db.Members[id] = new MemberInfo
                {
                    MemberId = id,
                    SectionId = 0,
                    MaterialId = p.MaterialId,
                    Length = 0,
                    MemberType = "plate",
                    RevitElementId = p.RevitElementId
                };
                id++;
            }

            return db;
        }
    }
}
