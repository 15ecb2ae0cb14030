/*
 * Generates a whole structural layout for the active Revit document in one call and replaces the
 * on-screen preview with it. Prepare stores the request, and Execute runs later through Revit's
 * external event. Execute reads a model snapshot, resolves the column spacing against the
 * per-document session cache, runs LayoutGenerator, redraws the preview and stores a JSON result.
 * Callers await WaitAsync and then read GetResultJson, because the semaphore is released once per
 * Execute, whether it succeeded or failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Revit.AIHandlers.ModelReaders;
using BrasaVan.Revit.AIHandlers.StructuralSystem;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Revit.Preview;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    public class GenerateStructuralLayoutHandler : IRevitAICommand, IExternalEventHandler
    {
        public string CommandName => "generate_structural_layout";
        public string Description => "Lays out columns, beams, slabs and footings for the current model in one step and previews them. Send no coordinates.";
        public JObject ToolDefinition => LayoutToolDefinition.Build();

        private string _slabSystem;
        private string _modeText;
        private (double? min, double? max) _spacing;
        private ElementSelection _selection;
        private string _selectionError;

        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            // A zero timeout makes this return at once, whether or not a leftover count was there
            // to take.
            _done.Wait(0);
            _resultJson = "{}";
            _slabSystem = input["slab_system"]?.Value<string>();
            _modeText = input["layout_mode"]?.Value<string>();
            _spacing = ColumnSpacingConfig.Requested(input);
            // A parse failure is kept rather than thrown, so Execute can report it as a normal
            // failure result.
            _selection = ElementSelection.Parse(input["elements"], out _selectionError);
        }

        public string GetResultJson() => _resultJson;
        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        public string GetName() => "BrasaVan AI: Generate Structural Layout";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                // The selection error is checked before the document is touched, so bad element
                // input changes nothing in the model, and the finally still releases waiters.
                if (_selectionError != null) { _resultJson = Err(_selectionError); return; }
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) { _resultJson = Err("No active Revit document."); return; }

                // A null path falls back to the "Unsaved" key, so every document without a path
                // shares one cache entry.
                var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
                var model = ModelSnapshotReader.Read(doc);

                var requestedSpacing = ColumnSpacingConfig.Resolve(cache, _spacing);

                // The generator receives the spacing after it has been resolved against the cache,
                // not the raw values from Prepare.
                var r = LayoutGenerator.Generate(model, requestedSpacing, _slabSystem, true, null, LayoutToolDefinition.ParseMode(_modeText));

                var proposal = LayoutProposal.From(model, r, requestedSpacing, null);
                // The full member list is drawn here, and the selection only decides which members
                // the preview keeps.
                Draw(doc, cache, r.Members, model, _selection);

                var output = JObject.FromObject(new { success = true, proposal.Summary, proposal.Hash,
                                                      snapshot_ref = ModelSnapshotReader.Save(model) });
                // The element_selection report is added only when the request named elements.
                if (_selection != null) output["element_selection"] = JToken.FromObject(_selection.Report(_selection.Apply(r.Members, model)));
                _resultJson = JsonConvert.SerializeObject(output);
            }
            catch (Exception ex) { _resultJson = Err(ex.Message); }
            finally { _done.Release(); }
        }

        /// <summary>
        /// Deletes the preview elements recorded by the previous run, builds the new preview and
        /// commits, all in one transaction. The new ids, members and selection are written to the
        /// cache only after the commit, so a throw before that leaves the cache pointing at the old
        /// preview.
        /// </summary>
        private static void Draw(Document doc, AnalysisSessionCache cache, List<PlacedMember> members, ModelSnapshot model, ElementSelection selection)
        {
            using var tx = new Transaction(doc, "BrasaVan Preview: Members");
            tx.Start();
            // On the first run no ids are recorded yet, and the null list is treated as empty.
            foreach (var oldId in cache.PreviewElementIds ?? new List<long>())
            {
                // Each stale id is deleted only if it still resolves to an element, and a failure
                // is swallowed per id so one bad id cannot abort the redraw.
                try { var eid = StructuralSystemResolver.ToElementId(oldId); if (doc.GetElement(eid) != null) doc.Delete(eid); }
                catch { }
            }
            // Build returns the ids of the elements it created, and the next run deletes those
            // ids.
            var newIds = new ExplicitPreviewBuilder(doc).Build(ElementSelection.Keep(members, model, selection), ElementSelection.AnnexOf(members, model));
            tx.Commit();
            cache.PreviewElementIds = newIds;
            cache.PreviewMembers = new List<PlacedMember>(members);
            cache.PreviewSelection = selection;
            cache.LastDryRunMembers = new List<PlacedMember>();
        }

        /// <summary>
        /// Every failure path returns this same shape, with success false and an error message.
        /// </summary>
        private static string Err(string msg) => JsonConvert.SerializeObject(new { success = false, error = msg });

        /// <summary>
        /// The semaphore allows a count of one, and Execute releases it once per run. Prepare takes
        /// back a release that no wait consumed, so the next run's Release cannot overflow it.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";
    }
}
