using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Api;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Session
{
    /// <summary>
    /// The session's working state for ONE Revit document. Lives in Core (rather than the add-in)
    /// so the MCP host — which runs Core/Api headlessly without the add-in assembly loaded — sees
    /// the exact same live model the UI buttons do.
    ///
    /// Why it isn't a static on the add-in: an AppDomain-static cache is shared ACROSS documents, so in
    /// a multi-document session one model's data silently leaked into every other open document —
    /// a startup-preview generation showed up as a member count on an unrelated project. State is
    /// kept per document path (<see cref="ForDocument"/>) and the host addresses each operation to
    /// its document explicitly.
    ///
    /// Design philosophy:
    /// - Single source of truth: all workflow steps read/write this one cache instead of passing
    ///   intermediate results through method parameters.
    /// - Immutable-after-build semantics: once <see cref="PhysicalModel"/> is built for a model
    ///   state it is conceptually read-only; re-extraction replaces it wholesale.
    /// - Explicit invalidation: geometry/load/settings changes must set <see cref="IsModelDirty"/>
    ///   so the user gets a re-analyze prompt instead of silently using results from the old model.
    /// </summary>
    public sealed class AnalysisSessionCache
    {
        /// <summary>
        /// One cache per document for the whole process. Keys compare ordinal-ignore-case, so two
        /// paths that differ only in letter case share one session. Null and empty paths are folded
        /// into a single key first.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AnalysisSessionCache> _perDocument =
            new ConcurrentDictionary<string, AnalysisSessionCache>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The cache for one document, created on first use. Keyed by <c>Document.PathName</c>
        /// (empty for an unsaved model, which collapses to one session — the same behaviour as
        /// before, there being only one unsaved document).
        /// </summary>
        public static AnalysisSessionCache ForDocument(string docPath)
        {
            // Under a race on a new key, GetOrAdd can run the factory more than once. Only one
            // instance is stored, and every caller receives that same one. The constructor does
            // nothing, so a discarded extra instance costs nothing.
            return _perDocument.GetOrAdd(
                NormalizeKey(docPath),
                _ => new AnalysisSessionCache());
        }

        /// <summary>
        /// Drops the document's session when it closes, so a previous model's PhysicalModel can't
        /// be carried into a new document someone opens at the same path.
        /// </summary>
        public static void Remove(string docPath)
        {
            // Removing an absent key does nothing. A caller still holding the removed instance
            // keeps using it, and the next ForDocument for that path gets a fresh, empty cache.
            // Remove(null) or Remove("") drops the one shared unsaved-document session.
            _perDocument.TryRemove(NormalizeKey(docPath), out _);
        }

        /// <summary>
        /// Null and empty both collapse to this one key. A whitespace-only path is kept as its own
        /// key.
        /// </summary>
        private static string NormalizeKey(string docPath) =>
            string.IsNullOrEmpty(docPath) ? "Unsaved" : docPath;

        /// <summary>
        /// Held for the whole of Reset, so two Resets on the same instance can't interleave their
        /// field writes.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Private, so instances come only from ForDocument, one per key.
        /// </summary>
        private AnalysisSessionCache()
        {
        }

        // ─── Public state ────────────────────────────────────────────────

        /// <summary>
        /// Layer-1 neutral model extraction — the output of
        /// <c>StructuralAnalysisApi.Current.ExtractPhysicalModel</c>.
        /// No API material IDs, no API load-case IDs, no API combo IDs yet: those only exist once
        /// the SkyCiv model is built (<see cref="SkyCivModel"/>).
        /// </summary>
        public PhysicalModel PhysicalModel { get; set; }

        /// <summary>
        /// Layer-2 model in SkyCiv's schema — populated by the skyciv-bridge, which this add-in no
        /// longer builds: PhysicalModel + the grid's elevations hand off to that separate MCP
        /// server (the Rhino pattern), and the add-in receives the payload back via import_skyciv.
        /// Null if extraction hasn't run this session.
        /// </summary>
        public SkyCivModel SkyCivModel { get; set; }

        /// <summary>
        /// The structural grid detected for the current model.
        /// </summary>
        public StructuralGrid StructuralGrid { get; set; }

        /// <summary>
        /// Revit ElementIds created purely for dry-run preview (light red highlights). Cleared when:
        /// the user switches to Exact mode, applies a new selection, or Create runs with an empty
        /// pending list. Keep this list separate from <see cref="CreatedMembers"/> so a preview
        /// failure never accidentally converts highlights into real model elements.
        /// </summary>
        public List<long> PreviewElementIds { get; set; } = new List<long>();

        /// <summary>
        /// Revit element ids of the command's own elements placed <b>this session</b> — dry runs
        /// and real runs alike — so a repeat run or a redo retracts them before placing anything
        /// (the persistent tags mean Revit itself can't recognize its own beams next time).
        /// App-side memory rather than a document scan: a scan treats every element that carries a
        /// layout tag as this app's own, which is also every element a previous session placed and
        /// that the sentinel duplicate-check names as owned-elsewhere.
        /// </summary>
        public List<PlacedMember> PreviewMembers { get; set; } = new List<PlacedMember>();

        /// <summary>
        /// Real Revit structural FramingElements that have been generated and stored in the DB.
        /// These persist until the user physically deletes them from the Revit model.
        /// </summary>
        public List<PlacedMember> CreatedMembers { get; set; } = new List<PlacedMember>();

        /// <summary>
        /// The most recent dry-run's member list, kept separately so the Plan → "Revert" action can offer a
        /// Confirm preview of what it'll remove. Cleared on a fresh Dry Run.
        /// </summary>
        public List<PlacedMember> LastDryRunMembers { get; set; } = new List<PlacedMember>();

        /// <summary>
        /// The members of the last placement computed from the inputs recorded in
        /// <see cref="LastInputAppend"/>, <see cref="LastInputSlabSystem"/>,
        /// <see cref="LastInputFoundations"/> and <see cref="LastInputSelection"/>.
        /// </summary>
        public List<PlacedMember> LastInputMembers { get; set; } = new List<PlacedMember>();

        /// <summary>The preview placement that produced <see cref="LastInputMembers"/>.</summary>
        public List<PlacedMember> LastLayoutMembers { get; set; } = new List<PlacedMember>();

        /// <summary>
        /// Members the beam cleaner removed, each carrying its reason. Empty for a free-standing
        /// grid; for an enforced shape it is exactly the beams a free-standing run would have
        /// placed — the gap between what was requested and what will exist. (MCP PreviewPlan)
        /// </summary>
        public List<PlacedMember> SuppressedMembers { get; set; } = new List<PlacedMember>();

        /// <summary>
        /// Every member tag this session has assigned. A repeat preview/Create re-tagging 1..N
        /// collided with ids minted for members the user just deleted: CreateMembers' result
        /// dictionary keys by tag, so the overlap silently overwrote an existing member and one
        /// sketch flipped mid-enumeration. Tags are unique for the session's life.
        /// </summary>
        public HashSet<string> UsedTags { get; set; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ─── Recent dry-run memory ──────────────────────────────────────────────────
        //
        // A preview is a pure function of a few runtime inputs, and switching the Settings echo
        // back restores exactly the inputs that produced a result already on screen — ~2.4 s and
        // no analytical extraction wasted. Memoized at the single call path (IntentLayoutService)
        // so the button and LLM agents both hit it.

        private readonly List<(string Key, DryRun Run)> _recentDryRuns =
            new List<(string Key, DryRun Run)>();
        /// <summary>
        /// Cap on remembered previews. Remembering a new signature beyond this evicts the entry
        /// that was remembered least recently.
        /// </summary>
        private const int MaxRecentDryRuns = 30;

        /// <summary>One preview, memoized under its input signature.</summary>
        public sealed class DryRun
        {
            public List<PlacedMember> Members { get; set; } = new List<PlacedMember>();
            public List<PlacedMember> Suppressed { get; set; } = new List<PlacedMember>();
            public bool Append { get; set; }
            public string SlabSystem { get; set; }
            public bool? Foundations { get; set; }

            /// <summary>
            /// The placement — from the model's extracted elements only (design configurations
            /// are excluded), so Create placing this exact set always agrees with the preview,
            /// however the model behind it changes.
            /// </summary>
            public ElementSelection Selection { get; set; }
        }

        /// <summary>
        /// Count spec the preview ran with — the second half of the layout intent. Create reuses
        /// it instead of falling back to the settings, so a Create that doesn't repeat its
        /// spec-derived arguments places the system the user actually saw rather than the one in
        /// the settings (the corruption path: a Create with just "one-way hollow block" executed
        /// as a one-way SOLID slab four minutes after the preview).
        /// </summary>
        public string LastDryRunSlabSystem { get; set; }
        public bool? LastDryRunFoundations { get; set; }

        /// <summary>
        /// Whether <see cref="LastDryRunMembers"/> is the projected result of merging them into
        /// <see cref="CreatedMembers"/> — the review panel reuses ONE generated output, so it
        /// must know what the output covers to label adds as appended (FR-4).
        /// </summary>
        public bool LastDryRunAppend { get; set; }

        /// <summary>
        /// The element selection the current preview ran with — the single source Create uses to
        /// place the same elements the user just reviewed (was: the UI's Selected beams/slabs/walls
        /// lists, which Dry Run's own plate detection after a Plan reset could leave empty — the
        /// "no input selection-based analysis" FULL_SLAB corruption of 2026-07-29).
        /// </summary>
        public ElementSelection PreviewSelection { get; set; }

        /// <summary>
        /// The element set a command should place. Create reads it; the few places that retract
        /// or review the specific shown output (the revert action) read that output instead
        /// (<see cref="LastDryRunMembers"/>).
        /// </summary>
        public ElementSelection LastDryRunSelection { get; set; }

        /// <summary>
        /// The inputs behind <see cref="LastInputMembers"/> — the three pure state-driven ones.
        /// Intent identity is the CURRENT ask's runtime inputs (member facts are per-proposal),
        /// so a spec or settings change reads as missing and regenerates — never mutated in place.
        /// </summary>
        public bool LastInputAppend { get; set; }
        public string LastInputSlabSystem { get; set; }
        public bool? LastInputFoundations { get; set; }

        /// <summary>
        /// The element selection behind <see cref="LastInputMembers"/>.
        /// </summary>
        public ElementSelection LastInputSelection { get; set; }

        /// <summary>
        /// User-chosen column spacing range, in metres — when set, it OVERRIDES the numeric keys
        /// of the min/max-column-spacing slab rules (0901: the UI prompt and MCP
        /// set_column_spacing). Null = defer to config. Per document — a grid draft is no other
        /// document's business.
        /// </summary>
        public double? MinColumnSpacingM { get; set; }
        public double? MaxColumnSpacingM { get; set; }

        /// <summary>
        /// Remember a preview under its signature. Bounded: the Settings echoes a handful of
        /// distinct inputs at a time, this is just enough to cover them without growing forever.
        /// </summary>
        public void RememberDryRun(string signature, DryRun run)
        {
            // Drops any earlier entry for this signature first. A signature then appears at most
            // once, and remembering it again moves it to the newest end.
            _recentDryRuns.RemoveAll(r => r.Key == signature);
            _recentDryRuns.Add((signature, run));
            // Each call adds one entry, so one eviction always restores the cap. With 30 entries,
            // a new signature makes 31 and index 0, the oldest, goes. Re-remembering a stored
            // signature leaves the count unchanged.
            if (_recentDryRuns.Count > MaxRecentDryRuns)
            {
                _recentDryRuns.RemoveAt(0);
            }
        }

        /// <summary>The remembered preview for <paramref name="signature"/>, or null on a miss.</summary>
        public DryRun DryRunFor(string signature)
        {
            // A miss returns the default tuple, whose Run is null, so no exception is thrown. A
            // hit does not move the entry: reading a preview doesn't protect it from eviction,
            // only RememberDryRun does.
            return _recentDryRuns.FindLast(r => r.Key == signature).Run;
        }

        /// <summary>
        /// Acceptance-result DB loaded by <c>SectionCapacityService.LoadDatabase</c> (from
        /// <c>%ProgramData%\BrasaVan.StructuralAnalysis\Data\*.json</c>).
        /// </summary>
        public CapacityDatabase CapacityDatabase { get; set; }

        /// <summary>
        /// Analysis results — scoped to the last successfully solved load combination.
        /// The <c>ResultView</c> now always shows named load-case results (Built-in / Imported),
        /// so this field is populated exclusively by <c>RunLoadComboAnalysis_Click</c>.
        /// Marked stale (see <see cref="IsModelDirty"/>) whenever the model geometry, supports,
        /// or load definitions change.
        /// </summary>
        public AnalysisResults AnalysisResults { get; set; }

        /// <summary>
        /// Per-member section-check results from the last CheckCapacity run.
        /// Dictionary is keyed by SectionId. Cleared when model loads new results.
        /// </summary>
        public Dictionary<int, MemberCapacityResult> CapacityResults { get; set; }

        /// <summary>Wall/floor plate bending checks, keyed by plate element id (separate table
        /// from the member results: same ids could collide across the two spaces). 0903.</summary>
        public Dictionary<int, PlateCapacityResult> PlateCapacityResults { get; set; }

        /// <summary>
        /// Canonical design-check traces from the last capacity assessment, keyed by ELEMENT id
        /// (member <see cref="StrElement.ElementId"/>, plate <see cref="StrPlate.Id"/> — the two
        /// id spaces are disjoint in the extractors). A member trace's matching carries both ids
        /// (analytical frame + beam mapping); a plate's carries only its own — the tray's original
        /// `Sources.Contains(member.Id)` could never match a plate, so its trace was invisible
        /// (the remaining ⚠️ next to the newly rendered stair). 1003.
        /// </summary>
        public Dictionary<long, CapacityTrace> CapacityTraces { get; set; }

        /// <summary>Stability assessment from the last extraction (null before any extraction).</summary>
        public BrasaVan.StructuralAnalysis.Api.StrStability Stability { get; set; }

        /// <summary>Elements a 1D analysis cannot represent (transfer stairs), for the Errors &amp;
        /// Warnings tray's "not assessed" section.</summary>
        public List<NotAssessedElement> NotAssessedElements { get; set; }

        /// <summary>Whole categories the walker skipped (elevators today; stairs only when they
        /// couldn't be counted) — surfaced so the architectural screen says what the ruling's
        /// "all other skipped" list did.</summary>
        public List<NotAssessedElement> NonStructuralElements { get; set; }

        /// <summary>The model had no structural members at all — classified architectural (an
        /// analytical-extension exception), so disconnected levels are the expected state, not a defect.</summary>
        public bool ArchitecturalModel { get; set; }
        public int? StairCount { get; set; }

        /// <summary>Model-quality notes (lightweight framing, etc.) for the Errors &amp; Warnings tray.</summary>
        public List<string> ModelQualityNotes { get; set; }

        /// <summary>
        /// Maps SkyCiv's 1-based member id back to the Revit ElementId of the beam it was built
        /// from — lets a SkyCiv-side error/warning be traced back to the element to fix in Revit.
        /// Rebuilt each extraction alongside <see cref="NodeIdToRevitAnalyticalNode"/>.
        /// </summary>
        public Dictionary<int, long> MemberIdToRevitId { get; set; }

        /// <summary>
        /// Maps SkyCiv's 1-based node id back to the Revit <b>analytical node</b>
        /// <c>ElementId.Value</c> — not the host structural framing beam's id, even though both
        /// are stored in the same int. That's what makes this click-to-navigate: these ids are
        /// native input to Revit's own editing APIs (<c>AnalyticalToPhysicalAssociationManager.
        /// SetHostMember</c> for re-host, a locate/select gesture for a coincident duplicate),
        /// with no receiving-member id translation needed — unlike every other cross-referencing
        /// map in this app, which maps into the Revit *document*. Null when a validation report
        /// had no per-node mapping for this model (SkyCiv imports and architectural extensions);
        /// the tray falls back to its module-level navigation in that case.
        /// </summary>
        public Dictionary<int, long> NodeIdToRevitAnalyticalNode { get; set; }

        /// <summary>
        /// Null until first set. Reset returns both timestamps and LastError to null.
        /// </summary>
        public DateTime? LastExtraction { get; set; }
        public DateTime? LastAnalysis { get; set; }
        public string LastError { get; set; }

        /// <summary>True when a SkyCiv model exists AND no geometry/load/settings change has
        /// happened since extraction. This — not <see cref="IsModelDirty"/> alone — is what
        /// "ready to analyze" means; callers gating analysis should check this instead.</summary>
        public bool HasValidModel => SkyCivModel != null && !IsModelDirty;

        /// <summary>True as soon as analysis has produced a result at all — kept for callers that
        /// only care about "something is loaded," distinct from <see cref="HasValidModel"/>.</summary>
        public bool HasAnalysisResults => AnalysisResults != null;

        /// <summary>
        /// Unlike HasAnalysisResults, an empty dictionary counts as no results.
        /// </summary>
        public bool HasCapacityResults => CapacityResults != null && CapacityResults.Count > 0;

        /// <summary>
        /// Marks the analytical results as stale without discarding them from view — geometry has
        /// changed since they were computed, so the UI must ask the user to re-analyze before
        /// trusting them. The previous results stay displayed until re-analysis overwrites them.
        /// </summary>
        public bool IsModelDirty { get; set; } = true;

        /// <summary>The model's openings/gaps, surfaced in the review dialog.</summary>
        public List<string> ConnectivityWarnings { get; set; } = new List<string>();

        // ─── Mutation helpers ────────────────────────────────────────────

        /// <summary>
        /// Wipes everything — used by "Clear Results" / startup, where no model work has been done yet,
        /// so there's nothing stale worth keeping displayed.
        /// </summary>
        public void Reset()
        {
            lock (_sync)
            {
                // UsedTags is left untouched, so tags minted before a reset are never issued
                // again. The per-document column-spacing override also survives.
                PhysicalModel    = null;
                SkyCivModel      = null;
                StructuralGrid   = null;
                // Lists are emptied in place rather than replaced, so any reference a caller holds
                // to them is emptied too.
                PreviewElementIds.Clear();
                PreviewMembers.Clear();
                PreviewSelection = null;
                LastDryRunSelection = null;
                LastDryRunSlabSystem = null;
                LastDryRunFoundations = null;
                SuppressedMembers.Clear();
                CreatedMembers.Clear();
                LastDryRunMembers.Clear();
                // Keeps a preview computed before the reset from being served for a matching
                // signature afterwards.
                _recentDryRuns.Clear();
                CapacityDatabase = null;
                AnalysisResults  = null;
                CapacityResults  = null;
                PlateCapacityResults = null;
                CapacityTraces   = null;
                // These maps start null, hence the null-conditional. A map that had been built is
                // emptied, not nulled, so afterwards it reads as empty rather than absent.
                MemberIdToRevitId?.Clear();
                NodeIdToRevitAnalyticalNode?.Clear();
                ConnectivityWarnings.Clear();
                // Back to the initial value, so HasValidModel stays false until a new extraction
                // clears the flag.
                IsModelDirty     = true;
                LastError        = null;
                LastExtraction   = null;
                LastAnalysis     = null;
            }
        }

    }
}
