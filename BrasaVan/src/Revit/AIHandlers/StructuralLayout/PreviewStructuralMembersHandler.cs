using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.AI.Commands;
using BrasaVan.Revit.AIHandlers.ModelReaders;
using BrasaVan.Revit.AIHandlers.StructuralSystem;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Revit.Preview;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout
{
    /// <summary>
    /// Tool that previews an explicit structural layout sent by the assistant
    /// (columns/beams by start/end coordinates, slabs by outline). The layout is
    /// run through the layout pipeline and validated, and the violations are
    /// reported back so the assistant can correct the layout.
    /// </summary>
    public class PreviewStructuralMembersHandler : IRevitAICommand, IExternalEventHandler
    {
        public string CommandName => "preview_structural_members";

        public string Description =>
            "Previews an explicit list of structural members you designed from the " +
            "model geometry (beams and columns by start/end coordinates, slabs by " +
            "outline) as solids. Replaces any existing preview unless append=true. " +
            "Use inspect_structural_geometry first to get the coordinates.";

        public JObject ToolDefinition => PreviewToolDefinition.Build();

        private List<PlacedMember> _members;
        private bool _append;
        private bool _dryRun;
        private string _slabSystem;
        private bool _commitDryRun;
        private string _commitSignature;
        private bool _drawIfClean;
        private (double? Width, double? Length) _spacing;
        private bool? _foundations;
        private JObject _edits;
        private bool _appendGiven;
        private bool _autoColumns;
        private ElementSelection _selection;
        private bool _selectionGiven;
        private readonly List<string> _editReport = new List<string>();
        private List<PlacedMember> _proposed = new List<PlacedMember>();

        /// <summary>
        /// Max count 1: each Execute releases once, so a second Execute before WaitAsync consumes
        /// the first release throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        private string _resultJson = "{}";
        private string _parseError = "";

        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            _resultJson = "{}";
            _append = input["append"]?.Value<bool>() ?? false;
            _dryRun = input["dry_run"]?.Value<bool>() ?? false;
            _slabSystem = input["slab_system"]?.Value<string>();
            _commitDryRun = input["commit_dry_run"]?.Value<bool>() ?? false;
            _commitSignature = _commitDryRun ? input["layout_signature"]?.ToString() : null;
            _drawIfClean = input["draw_if_clean"]?.Value<bool>() ?? false;
            _spacing = ColumnSpacingConfig.Requested(input);
            // Null when absent or not a boolean, so that later steps fall back to the remembered
            // value or to !append.
            _foundations = input["foundations"]?.Type == JTokenType.Boolean
                ? (bool?)input["foundations"].Value<bool>() : null;
            // Tells an explicit append=false apart from an absent one, so edits inherit the last
            // append only when none was sent.
            _appendGiven = input["append"]?.Type == JTokenType.Boolean;
            // An 'edits' call changes the last layout instead of sending a new one.
            _edits = !_commitDryRun && MemberInput.HasEdits(input) ? input : null;
            _editReport.Clear();
            // Automatic columns only apply to a fresh layout, never to edits or a commit.
            _autoColumns = !_commitDryRun && _edits == null && (input["auto_columns"]?.Value<bool>() ?? false);
            _proposed = new List<PlacedMember>();
            // Edits and commits start empty and take their members later from the cache. A null
            // from ParseInput marks a parse error, which Execute reports.
            _members = _commitDryRun || _edits != null ? new List<PlacedMember>() : MemberInput.ParseInput(input, out _parseError);
            // Automatic columns can seed from nothing, so a failed or empty member parse still
            // goes ahead.
            if (_members == null && _autoColumns) _members = new List<PlacedMember>();
            if (!_commitDryRun && MemberInput.EditsError(input) is { } editsError)
            {
                _members = null;
                _parseError = editsError;
            }
            _selectionGiven = input["elements"] != null;
            // Parsed after the member errors, so a selection error replaces any earlier error.
            _selection = ElementSelection.Parse(input["elements"], out var selectionError);
            if (selectionError != null)
            {
                _members = null;
                _parseError = selectionError;
            }
        }

        public string GetResultJson() => _resultJson;

        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        public string GetName() => "BrasaVan AI: Preview Structural Members";

        public void Execute(UIApplication uiapp)
        {
            try
            {
                if (_members == null)
                {
                    _resultJson = Err(_parseError);
                    return;
                }

                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    _resultJson = Err("No active Revit document.");
                    return;
                }

                var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");
                var model = ModelSnapshotReader.Read(doc);

                // Automatic columns: seed the layout from the model and the column spacing.
                if (_autoColumns)
                    _proposed = LayoutGenerator.Seed(_members, model, ColumnSpacingConfig.Resolve(cache, _spacing).Item1);

                // The model's own beams are added to an automatic layout.
                if (_autoColumns) ExistingBeams.AddTo(_members, model.ForStructure());

                // Edits run first so that a dry run stores the edited members. The short-circuit
                // means a failed edit stores no dry run.
                if (!TakeEdits(cache, out var error) || !TakeDryRun(cache, out error))
                {
                    _resultJson = Err(error);
                    return;
                }

                var report = Preview(doc, cache, model);
                _resultJson = JsonConvert.SerializeObject(report, Formatting.None);
            }
            catch (Exception ex)
            {
                _resultJson = Err(ex.Message);
            }
            finally
            {
                // Released in finally so the waiting caller wakes on every path, including early
                // error returns and exceptions.
                _done.Release();
            }
        }

        /// <summary>
        /// Applies an 'edits' call to the last input layout, refuses a call that would
        /// silently replace the last layout, and remembers the input for later edits.
        /// </summary>
        private bool TakeEdits(AnalysisSessionCache cache, out string error)
        {
            error = "";
            if (_edits != null)
            {
                if (cache.LastInputMembers.Count == 0)
                {
                    error = "No earlier input to edit: send the layout in full first ('columns' rows and 'slab_levels'), then send only 'edits'.";
                    return false;
                }

                var edited = MemberInput.ApplyEdits(
                    cache.LastInputMembers, _edits, _editReport, out error, cache.LastLayoutMembers, cache.SuppressedMembers);
                if (edited == null) return false;
                _members = edited;
                // Settings absent from an edits call are taken from the last input.
                if (!_appendGiven) _append = cache.LastInputAppend;
                if (_slabSystem == null) _slabSystem = cache.LastInputSlabSystem;
                if (_foundations == null) _foundations = cache.LastInputFoundations;
                if (!_selectionGiven) _selection = cache.LastInputSelection;
            }
            else if (!_commitDryRun && _append && !_selectionGiven)
            {
                _selection = cache.LastInputSelection;
            }

            // A new layout without append replaces the last one; refuse it when that
            // would throw away most of a layout with beams.
            if (_edits == null && !_commitDryRun && !_append && !_autoColumns && WouldWipeLastLayout(cache))
            {
                error = $"This call has no 'edits', so it would REPLACE the whole last layout ({cache.LastInputMembers.Count} members, with its slabs) "
                      + $"by just these {_members.Count} members and no slabs. To change the last layout, send the changes in "
                      + "'edits' — rows in 'columns' / 'beams' sent with 'edits' are ADDED to it. To start over on purpose, "
                      + "send the full layout again with 'slab_levels'.";
                return false;
            }

            // The input is remembered so that a later 'edits' call works from it.
            if (!_commitDryRun)
            {
                cache.LastInputMembers = _members.Select(m => m.Clone()).ToList();
                cache.LastInputAppend = _append;
                cache.LastInputSlabSystem = _slabSystem;
                cache.LastInputFoundations = _foundations;
                cache.LastInputSelection = _selection;
            }

            return true;
        }

        /// <summary>
        /// True when the last input held beams, this call holds none, and this call
        /// has fewer than half as many members as the last input.
        /// </summary>
        private bool WouldWipeLastLayout(AnalysisSessionCache cache)
        {
            var hadBeams = cache.LastInputMembers.Any(m => m.Type == PlacedMemberType.Beam);
            var keepsLayout = _members.Any(m => m.Type == PlacedMemberType.Beam);
            // Example: last input of 10 members with beams and this call of 4 columns gives 8 <
            // 10, so it is refused. With 5 members, 10 < 10 is false and it is allowed.
            return hadBeams && !keepsLayout && _members.Count * 2 < cache.LastInputMembers.Count;
        }

        /// <summary>
        /// Commits a remembered dry run (by its layout signature, or the last one), or
        /// remembers this call's members when it is a dry run.
        /// </summary>
        private bool TakeDryRun(AnalysisSessionCache cache, out string error)
        {
            error = "";
            // A signature with no remembered dry run falls through to the last dry run.
            if (_commitDryRun && _commitSignature != null && cache.DryRunFor(_commitSignature) is { } stored)
            {
                _members = stored.Members.Select(m => m.Clone()).ToList();
                _append = stored.Append;
                _slabSystem ??= stored.SlabSystem;
                _foundations ??= stored.Foundations;
                if (!_selectionGiven) _selection = stored.Selection;
                // Cleared so that the commit draws.
                _dryRun = false;
                // The members the dry run suppressed, so the preview keeps reporting them.
                cache.SuppressedMembers = stored.Suppressed.Select(m => m.Clone()).ToList();
                cache.LastInputMembers = stored.Members.Select(m => m.Clone()).ToList();
                cache.LastInputAppend = stored.Append;
                cache.LastInputSlabSystem = stored.SlabSystem;
                cache.LastInputFoundations = stored.Foundations;
                cache.LastInputSelection = _selection;
            }
            else if (_commitDryRun)
            {
                // Only the last dry run of this session can be committed.
                if (cache.LastDryRunMembers.Count == 0)
                {
                    error = "No dry run to commit: call preview_structural_members with dry_run=true and the members first.";
                    return false;
                }

                _members = cache.LastDryRunMembers.Select(m => m.Clone()).ToList();
                _append = cache.LastDryRunAppend;
                _slabSystem ??= cache.LastDryRunSlabSystem;
                _foundations ??= cache.LastDryRunFoundations;
                if (!_selectionGiven) _selection = cache.LastDryRunSelection;
                _dryRun = false;
            }
            else if (_dryRun)
            {
                // RememberDryRun in Preview copies these fields under the signature, so they must
                // be set before Preview runs.
                cache.LastDryRunMembers = _members.Select(m => m.Clone()).ToList();
                cache.LastDryRunAppend = _append;
                cache.LastDryRunSlabSystem = _slabSystem;
                cache.LastDryRunFoundations = _foundations;
                cache.LastDryRunSelection = _selection;
            }

            return true;
        }

        private object Preview(Document doc, AnalysisSessionCache cache, ModelSnapshot model)
        {
            // The full layout pass runs in StructuralLayoutPipeline.
            var (width, length) = ColumnSpacingConfig.Resolve(cache, _spacing);
            // Without append, or with an empty preview, this is the same list object as _members.
            var all = _append && cache.PreviewMembers.Count > 0
                ? cache.PreviewMembers.Concat(_members).ToList()
                : _members;
            // The members already drawn by an earlier preview when appending.
            var drawnAlready = _append
                ? new HashSet<PlacedMember>(cache.PreviewMembers)
                : null;
            // Copied before the pipeline run so that the stored dry run keeps the suppressed list
            // as it was when this call began.
            var suppressed = cache.SuppressedMembers.Select(m => m.Clone()).ToList();
            // Foundations default to on for a fresh layout and off for an append.
            var engine = StructuralLayoutPipeline.Run(model, all, drawnAlready, (width, length), _slabSystem, _foundations ?? !_append,
                new LayoutMemory { Previous = cache.LastLayoutMembers, Suppressed = cache.SuppressedMembers, UsedTags = cache.UsedTags });
            cache.LastLayoutMembers = all.Select(m => m.Clone()).ToList();
            cache.UsedTags.UnionWith(all.Where(m => !string.IsNullOrWhiteSpace(m.Tag)).Select(m => m.Tag));
            // Only the members not drawn yet are this call's own.
            if (!ReferenceEquals(all, _members)) _members = all.Where(m => drawnAlready == null || !drawnAlready.Contains(m)).ToList();
            var drawnIds = new List<long>();
            // A dry run validates what would be drawn without drawing it.
            var retainedForReport = _dryRun
                ? _append ? cache.PreviewMembers.Concat(_members).ToList() : _members
                : cache.PreviewMembers;
            // A drawn call validates the whole retained preview that Draw returns.
            if (!_dryRun) retainedForReport = Draw(doc, cache, model, out drawnIds);
            var violations = engine.Validate(retainedForReport);
            // Only severity "error" counts as an error; every other severity is reported as a
            // warning.
            var errors = violations.FindAll(v => v.Severity == "error");
            // A dry run with draw_if_clean is drawn when it has no errors.
            if (_dryRun && _drawIfClean && errors.Count == 0)
            {
                retainedForReport = Draw(doc, cache, model, out drawnIds);
                _dryRun = false;
            }
            var warnings = violations.FindAll(v => v.Severity != "error");
            var outcome = new PreviewOutcome(_dryRun, _append, drawnIds, cache.PreviewElementIds.Count, _members,
                retainedForReport, violations, errors, warnings, width, length, _slabSystem,
                _edits != null ? _editReport.ToList() : null,
                _autoColumns ? _proposed : null);
            var report = JObject.FromObject(PreviewReport.Build(outcome, engine));
            // The layout's identity, so committing the dry run draws THIS layout and no other one.
            var signature = (_dryRun ? "dry" : "drawn") + "-" + StableTags.Fingerprint(retainedForReport);
            report["layout_signature"] = signature;
            if (_selection != null) report["element_selection"] = JToken.FromObject(_selection.Report(_selection.Apply(retainedForReport, model)));
            if (_dryRun) cache.RememberDryRun(signature, new AnalysisSessionCache.DryRun
            {
                Members = cache.LastDryRunMembers.Select(m => m.Clone()).ToList(),
                Append = cache.LastDryRunAppend,
                SlabSystem = cache.LastDryRunSlabSystem,
                Foundations = cache.LastDryRunFoundations,
                Selection = cache.LastDryRunSelection,
                // The suppressed members, so a commit keeps reporting them.
                Suppressed = suppressed,
            });
            return report;
        }

        /// <summary>
        /// Draws the retained preview: the previous preview first (already tagged,
        /// never renumbered) plus this call's members.
        /// </summary>
        private List<PlacedMember> Draw(Document doc, AnalysisSessionCache cache, ModelSnapshot model, out List<long> ids)
        {
            using (var tx = new Transaction(doc, "BrasaVan Preview: Members"))
            {
                tx.Start();
                // Old preview elements are deleted inside the same transaction as the redraw. If
                // Build throws, disposing the uncommitted transaction rolls both back, and the
                // cache below stays unchanged.
                DeleteIds(doc, cache.PreviewElementIds);
                var retained = _append
                    ? cache.PreviewMembers.Concat(_members).ToList()
                    : _members;
                ids = new ExplicitPreviewBuilder(doc).Build(ElementSelection.Keep(retained, model, _selection), ElementSelection.AnnexOf(retained, model));
                tx.Commit();
            }

            cache.PreviewElementIds = ids;
            // A fresh preview gets its own list, so later appends never grow the caller's
            // _members.
            if (_append) cache.PreviewMembers.AddRange(_members);
            else cache.PreviewMembers = new List<PlacedMember>(_members);
            cache.PreviewSelection = _selection;
            // After drawing, a commit_dry_run without a known signature finds no dry run.
            cache.LastDryRunMembers = new List<PlacedMember>();
            // Returns the cache's own list, not a copy.
            return cache.PreviewMembers;
        }

        private static void DeleteIds(Document doc, List<long> ids)
        {
            if (ids == null) return;
            foreach (var raw in ids)
            {
                try
                {
                    var id = StructuralSystemResolver.ToElementId(raw);
                    // Ids that no longer resolve are skipped. A failure on one id does not stop
                    // the rest from being deleted.
                    if (doc.GetElement(id) != null) doc.Delete(id);
                }
                catch { /* element already removed */ }
            }
        }

        private static string Err(string msg) =>
            JsonConvert.SerializeObject(new { success = false, error = msg });
    }
}
