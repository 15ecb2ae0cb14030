/*
 * Runs the dashboard's two structural commands: a full analysis run, and the creation of a Revit
 * analytical model. Both share a per-document AnalysisSessionCache and work through the same
 * stages in order. The physical model is extracted through a raised handler event, then
 * transformed into an analytical model on a worker thread. The run then either solves the model
 * and maps capacity ratios back onto dashboard elements, or writes the analytical model into Revit
 * through a second handler event. Each stage is tracked in a state string ("idle", "active",
 * "done", "error") alongside a progress message and percentage, and StrIsRunning is cleared in a
 * finally block once a command has started.
 */
using DalmeZa;
using Autodesk.Revit.UI;
using BrasaVan.Revit.Events;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.StructuralAnalysis.Core.Config;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Integrations;
using Autodesk.Revit.DB;
using RevitElement = Autodesk.Revit.DB.Element;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using WpfColors = System.Windows.Media.Colors;
using WpfMediaBrush = System.Windows.Media.Brush;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for Main Dashboard (STR analysis pipeline)
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Full pipeline for the structural analysis command: extract, generate, solve, then map
        /// ratios and log diagnostics. The early return when _strExtractEvent is null happens
        /// before StrIsRunning is set, so nothing needs resetting on that path.
        /// </summary>
        private async System.Threading.Tasks.Task RunStrAnalysisAsync()
        {
            DortaRex.Instance.Info("User clicked RUN STRUCTURAL ANALYSIS");
            if (_strExtractEvent == null)
            {
                TaskDialog.Show("BrasaVan", "STR handlers not initialized. Reopen the dashboard.");
                return;
            }

            // Flags are reset before the first await, so the view sees a clean running state while
            // extraction is still pending.
            StrIsRunning = true;
            StrHasError = false;
            StrResultSummary = null;
            // Each run gets a fresh CancellationTokenSource and the previous one is disposed
            // first; its token is only handed to RunStructuralAnalysisAsync in the solve step.
            _strCts?.Dispose();
            _strCts = new System.Threading.CancellationTokenSource();
            var strToken = _strCts.Token;

            // Document and active view are captured before any worker thread starts, and the solve
            // step's lambda uses these captured references for ApplyFloorLoads.
            var doc = _uidoc.Document;
            var view = _uidoc.ActiveView;
            try
            {
                // The cache is looked up by document path, with "Unsaved" used when PathName is
                // null. It carries the physical model, the analytical model and the results
                // between runs and between both commands here.
                var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");

                // One-shot flag: when set, extraction and the review dialog are skipped for this
                // run only and the flag is cleared, so the physical model already in the cache is
                // used as is.
                if (_skipNextStrExtraction)
                {
                    _skipNextStrExtraction = false;
                    StrExtractState = "done";
                }
                else
                {
                    // With the cache toggle off, every cached stage is cleared and marked dirty,
                    // which forces extraction below and, because SkyCivModel becomes null,
                    // regeneration in step 2.
                    if (!StrUseCache)
                    {
                        // Always rebuild: clear the cached model and results.
                        cache.PhysicalModel = null;
                        cache.SkyCivModel = null;
                        cache.AnalysisResults = null;
                        cache.IsModelDirty = true;

                        StrExtractState = "idle";
                        StrGenerateState = "idle";
                        StrAnalyseState = "idle";
                    }

                    // Extraction runs when no physical model is cached or it is marked dirty.
                    // Prepare is called before Raise, and the result is awaited through WaitAsync;
                    // an Error captured by the handler is rethrown here so the catch blocks below
                    // handle it.
                    if (cache.PhysicalModel == null || cache.IsModelDirty)
                    {
                        StrExtractState = "active";
                        StrProgressMessage = "Step 1 / 4: Extracting structural model…";
                        StrProgressPercent = 5;
                        _strExtractHandler.Prepare();
                        _strExtractEvent.Raise();
                        await _strExtractHandler.WaitAsync();
                        if (_strExtractHandler.Error != null) throw _strExtractHandler.Error;
                        StrExtractState = "done";

                        // Pre-analysis review: the user confirms the extracted model
                        // before it is solved.
                        var reviewDialog = new Views.AnalysisReviewDialog(null,
                            new WPF.Views.StructuralReviewSummary
                            {
                                ProjectName = doc.Title ?? "Unsaved",
                                MemberCount = _strExtractHandler.MemberCount,
                                PlateCount = _strExtractHandler.PlateCount,
                                NonStructuralExcludedCount = _strExtractHandler.NonStructuralExcludedCount,
                                DefaultMaterialElementCount = _strExtractHandler.DefaultMaterialElementCount,
                                NonStructuralExcludedElements = _strExtractHandler.NonStructuralExcludedElements,
                                DefaultMaterialElements = _strExtractHandler.DefaultMaterialElements,
                            },
                            SelectElementsInModel);
                        // The run continues only if the dialog returns true and reports Confirmed.
                        // Anything else throws OperationCanceledException, which the first catch
                        // treats as a cancelled run rather than an error. The dialog opens only
                        // after a fresh extraction, not when the cached model is reused.
                        if (reviewDialog.ShowDialog() != true || !reviewDialog.Confirmed)
                            throw new OperationCanceledException("User declined the pre-analysis summary.");
                    }
                    else
                    {
                        StrExtractState = "done";
                    }
                }

                // The short delay yields control back before the next stage begins.
                StrProgressPercent = 25;
                await System.Threading.Tasks.Task.Delay(50);

                // Step 2 transforms cache.PhysicalModel into cache.SkyCivModel on a worker thread
                // and clears IsModelDirty; when an analytical model is already cached, the stage
                // is marked done without any work.
                if (cache.SkyCivModel == null)
                {
                    StrGenerateState = "active";
                    StrProgressMessage = "Step 2 / 4: Generating analytical model…";
                    StrProgressPercent = 30;
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        var generator = new AnalyticalGenerator();
                        cache.AnalysisResults = null; // force the solver off its pristine fast path
                        cache.SkyCivModel = generator.TransformPhysicalToSkyCiv(cache.PhysicalModel);
                        cache.IsModelDirty = false;
                    });
                    StrGenerateState = "done";
                }
                else
                {
                    StrGenerateState = "done";
                }

                // The server transform is used only when the loaded config enables it and a
                // physical model exists, and on that path the supports check is skipped. Otherwise
                // an analytical model whose Supports list is null or empty never reaches the
                // solver and ends with the support guidance message.
                StrProgressPercent = 50;

                // Whether the server-side transform is used for this model.
                bool serverTransform = ConfigLoader.Load().SkyCiv.ServerTransform && cache.PhysicalModel != null;

                // A model with NO structural supports can never be solved: the load-path
                // check needs at least one support. Skip the solve and tell the user how
                // to proceed with the AI structural-system workflow.
                if (!serverTransform && (cache.SkyCivModel?.Supports == null || cache.SkyCivModel.Supports.Count == 0))
                {
                    // This branch sets the error flag and message but does not throw, so both
                    // catch blocks are bypassed, StrResultSummary stays null, and any stage still
                    // marked active returns to idle.
                    StrHasError = true;
                    StrProgressMessage = "Error: " + NoSupportGuidance;
                    if (StrExtractState == "active") StrExtractState = "idle";
                    if (StrGenerateState == "active") StrGenerateState = "idle";
                    if (StrAnalyseState == "active") StrAnalyseState = "idle";
                    DortaRex.Instance.Warn("[STR] No structural supports in model - skipping SkyCiv solve (architectural model). Recommend AI Assistant structural-system workflow.");
                }
                else
                {

                // Step 3 runs on a worker thread, applying loads first and then solving; loadBasis
                // and floorLoadsApplied are written inside the lambda and read after the await.
                StrAnalyseState = "active";
                StrProgressMessage = "Step 3 / 4: Running structural analysis…";
                StrProgressPercent = 55;
                string loadBasis = null;
                bool floorLoadsApplied = true;
                await System.Threading.Tasks.Task.Run(async () =>
                {
                    // Floor loads are applied only on the local transform path, and
                    // ApplyFloorLoads returns the load-basis text shown later. On the server path
                    // loadBasis stays null, and floorLoadsApplied is set false after the solve,
                    // which switches the ratio label to the self-weight name.
                    if (!serverTransform)
                        // Floor-area/Revit loads must be in the model before the
                        // transform/solve pipeline runs (loads travel with the model).
                        loadBasis = AnalyticalGenerator.ApplyFloorLoads(
                            cache.SkyCivModel, cache.PhysicalModel.FloorLoadElements, doc, view);
                    // The solve is awaited inside the async lambda, so the outer await on Task.Run
                    // ends only after RunStructuralAnalysisAsync has finished.
                    await RunStructuralAnalysisAsync(cache, serverTransform, strToken);
                    // Floor loads are not applied on the server-transform path.
                    if (serverTransform) floorLoadsApplied = false;
                });

                // The post-solve notices are read from fields in the cache, and each text is null
                // when there is nothing to show; for example, ModelQualityNoticeText is null when
                // the notes list is null or empty.
                ArchitecturalNoticeText = cache.ArchitecturalModel
                    ? "This looks like an architectural model; structural results are indicative only."
                    : null;
                StairsNoticeText = CalcNoteFormat.StairsNotAnalysedText(cache.StairCount);
                LoadBasisText = loadBasis;
                RatioBasisName = floorLoadsApplied ? "Design-load ratio" : "Self-weight ratio";
                var qualityNotes = cache.ModelQualityNotes;
                ModelQualityNoticeText = (qualityNotes?.Count > 0) ? string.Join(Environment.NewLine, qualityNotes) : null;
                // "Not assessed" members as a drill-down list (the inline note shows
                // only the one-line summary, so it never sprawls).
                NonStructuralRows.Clear();
                // Each not-assessed element is listed by its Revit id when that id is positive,
                // otherwise by its source GUID, followed by the reason text. A null list yields no
                // rows, and the summary is then built from a count of zero.
                foreach (var e in cache.NonStructuralElements ?? new List<NotAssessedElement>())
                    NonStructuralRows.Add((e.RevitElementId > 0 ? e.RevitElementId.ToString() : e.SourceGuid)
                        + ": " + CalcNoteFormat.NonStructuralReasonText(e.Reason));
                NonStructuralSummary = CalcNoteFormat.NonStructuralSummary(NonStructuralRows.Count);
                // For a not_assessable status with a non-empty reason, the banner shows that
                // reason verbatim; otherwise StabilityText receives the status, which is null when
                // the cache holds no stability result. A not_assessable model also sets
                // StructuralUnstable.
                StabilityBannerText = cache.Stability?.Status == "not_assessable" && !string.IsNullOrEmpty(cache.Stability?.Reason)
                    ? cache.Stability.Reason
                    : StabilityText(cache.Stability?.Status);
                _structuralNotAssessable = cache.Stability?.Status == "not_assessable";
                StructuralUnstable = cache.Stability?.Status == "unstable" || _structuralNotAssessable;
                StrAnalyseState = "done";
                StrProgressPercent = 100;

                StrAnalyseState = "done";

                // Map Revit element ids → capacity ratio so the heatmap chips
                // and Sustainability cards receive ratios.
                if (_currentElements != null)
                {
                    // byRevitId gathers one capacity ratio per Revit element. Member results are
                    // added first, and only when they are reliable, have a positive Revit id and a
                    // ratio of at least zero. Plate results are added only for ids that no member
                    // filled, so a member ratio always wins over a plate ratio for the same id.
                    var byRevitId = new System.Collections.Generic.Dictionary<long, double>();
                    if (cache.CapacityResults != null)
                    {
                        foreach (var r in cache.CapacityResults.Values)
                            if (r.RevitElementId > 0 && r.CombinedRatio >= 0 && r.IsReliable()) byRevitId[r.RevitElementId] = r.CombinedRatio;
                    }
                    if (cache.PlateCapacityResults != null)
                    {
                        foreach (var p in cache.PlateCapacityResults.Values)
                            if (p.RevitElementId > 0 && p.IsReliable() && !byRevitId.ContainsKey(p.RevitElementId))
                                byRevitId[p.RevitElementId] = p.CombinedRatio;
                    }

                    // Propagate CR from canonical to its duplicate-edge counterparts.
                    // Without this propagation, duplicate edges get no CR and never show
                    // on Sustainability cards or heat maps. Each dup carries the
                    // canonical CR verbatim.
                    var aliases = cache.SkyCivModel?.DuplicateRevitIdToCanonicalRevitId;
                    // Each alias maps a duplicate Revit id to its canonical id. For example, alias
                    // 2001→1001 with byRevitId[1001]=0.62 adds byRevitId[2001]=0.62, while a
                    // duplicate that already holds its own ratio keeps it, and a canonical without
                    // a ratio passes nothing on.
                    if (aliases != null && aliases.Count > 0)
                    {
                        int aliasCount = 0;
                        foreach (var alias in aliases)
                        {
                            long dupRevitId = alias.Key;
                            long canonRevitId = alias.Value;
                            if (!byRevitId.ContainsKey(dupRevitId) && byRevitId.TryGetValue(canonRevitId, out var canonRatio))
                            {
                                byRevitId[dupRevitId] = canonRatio;
                                aliasCount++;
                            }
                        }
                        if (aliasCount > 0)
                            DortaRex.Instance.Info($"STR alias mapping: {aliasCount}/{aliases.Count} duplicate-edge element(s) inherited CR from canonical counterpart");
                    }

                    // Diagnostic: log the NoDemand members and the members whose CR
                    // floored under 0.01, so the log shows WHY a dashboard chip reads
                    // "—" (NoDemand, no CapacityResults entry) or "0.00".
                    if (cache.CapacityTraces != null)
                    {
                        // First pass over the traces collects every NoDemand member id and splits
                        // them by whether any input label starts with N_Ed (counted as near-zero
                        // forces) or none does (counted as missing forces). These two counts
                        // appear only in the summary line logged when no unexpected NoDemand
                        // exists.
                        var noDemandIds = new System.Collections.Generic.List<long>();
                        int forcesNull = 0, forcesNearZero = 0;
                        foreach (var kv in cache.CapacityTraces)
                        {
                            if (!kv.Value.IsNoDemand) continue;
                            noDemandIds.Add(kv.Key);
                            bool hasForcesInput = kv.Value.Inputs.Any(i => i.Label.StartsWith("N_Ed"));
                            if (hasForcesInput) forcesNearZero++; else forcesNull++;
                        }
                        // The low-ratio diagnostics further down sit inside this block as well, so
                        // they run only when at least one NoDemand member exists.
                        if (noDemandIds.Count > 0)
                        {
                            // Pre-compute sets of Revit-IDs by category for O(1) lookup.
                            var isolatedIds = cache.SkyCivModel?.IsolatedMemberRevitIds
                                ?? new System.Collections.Generic.HashSet<long>();
                            var unresolvedIds = cache.SkyCivModel?.UnresolvedSectionRevitIds
                                ?? new System.Collections.Generic.HashSet<long>();

                            // Classify each NoDemand into one of three buckets so the
                            // user can tell at a glance whether anything is wrong.
                            var isolatedNoDemand = new List<long>();
                            var unresolvedNoDemand = new List<long>();
                            var unexpectedNoDemand = new List<long>();  // real solver bug signal
                            // Each NoDemand id lands in exactly one bucket, checked in order:
                            // isolated first, then unresolved section, otherwise unexpected. An id
                            // present in both sets counts as isolated.
                            foreach (var rid in noDemandIds)
                            {
                                if (isolatedIds.Contains(rid)) isolatedNoDemand.Add(rid);
                                else if (unresolvedIds.Contains(rid)) unresolvedNoDemand.Add(rid);
                                else unexpectedNoDemand.Add(rid);
                            }

                            // Section names by Revit id, for the per-section breakdown
                            // of unexpected NoDemand.
                            var revitToSectionName = new System.Collections.Generic.Dictionary<long, string>();
                            // Builds a Revit id to section name lookup from the physical model,
                            // using "?" when a member's SectionId is not in Sections; if two
                            // members share a Revit id, the last one wins.
                            if (cache.PhysicalModel?.LinearMembers != null)
                            {
                                foreach (var m in cache.PhysicalModel.LinearMembers.Values)
                                {
                                    string secName = cache.PhysicalModel.Sections.TryGetValue(m.SectionId, out var sec) ? sec.Name : "?";
                                    revitToSectionName[m.RevitElementId] = secName;
                                }
                            }

                            // Inverts the analytical-member to Revit id map so a Revit id can find
                            // its analytical member; when several analytical members point to one
                            // Revit id, the last one iterated is kept.
                            var revitToSkyCivMemberId = new System.Collections.Generic.Dictionary<long, int>();
                            if (cache.SkyCivModel?.SkyCivMemberToRevitId != null)
                            {
                                foreach (var kv in cache.SkyCivModel.SkyCivMemberToRevitId)
                                    revitToSkyCivMemberId[kv.Value] = kv.Key;
                            }

                            if (isolatedNoDemand.Count > 0)
                                DortaRex.Instance.Info(
                                    $"[STR] {isolatedNoDemand.Count} NoDemand in isolated sub-graph(s) - " +
                                    $"expected, no load path to main structure. " +
                                    $"RevitIds: {string.Join(", ", isolatedNoDemand)}");
                            if (unresolvedNoDemand.Count > 0)
                                DortaRex.Instance.Info(
                                    $"[STR] {unresolvedNoDemand.Count} NoDemand with unresolved section " +
                                    $"(generic placeholder - section data unavailable). " +
                                    $"RevitIds: {string.Join(", ", unresolvedNoDemand)}");

                            if (unexpectedNoDemand.Count > 0)
                            {
                                // Unexpected NoDemand ids are counted per section name
                                // case-insensitively and listed largest group first. For example,
                                // ids with sections "HEA200", "hea200" and "IPE300" give the
                                // breakdown "2×HEA200, 1×IPE300", where the first spelling
                                // inserted is the one shown.
                                var sectionGroups = new System.Collections.Generic.Dictionary<string, int>(
                                    System.StringComparer.OrdinalIgnoreCase);
                                foreach (var rid in unexpectedNoDemand)
                                {
                                    string sn = revitToSectionName.TryGetValue(rid, out var s) ? s : "unknown";
                                    sectionGroups[sn] = sectionGroups.TryGetValue(sn, out int c) ? c + 1 : 1;
                                }
                                string breakdown = string.Join(", ",
                                    sectionGroups.OrderByDescending(g => g.Value)
                                        .Select(g => $"{g.Value}×{g.Key}"));
                                // Unexpected NoDemand is logged at Warn level with its total, the
                                // section breakdown and every id, followed by one detail line per
                                // member.
                                DortaRex.Instance.Warn(
                                    $"[STR] {unexpectedNoDemand.Count} UNEXPECTED NoDemand " +
                                    $"(in main load path, known section, but SkyCiv forces ≈0). " +
                                    $"By section: {breakdown}. " +
                                    $"RevitIds: {string.Join(", ", unexpectedNoDemand)}");

                                // Per-member geometry + force diagnostics for unexpected NoDemand only.
                                // Goes to AshLog.
                                foreach (var rid in unexpectedNoDemand)
                                {
                                    string secName = revitToSectionName.TryGetValue(rid, out var sn) ? sn : "?";
                                    string geoDetail = "geo=?";
                                    // The geometry detail needs the whole chain: Revit id, then
                                    // analytical member id, then the member, then both end nodes,
                                    // with Members and Nodes keyed by invariant-culture strings of
                                    // the integer ids. If any link is missing the text stays
                                    // "geo=?". Length is the straight 3D distance, so A=(0,0,0)
                                    // and B=(3,4,0) gives len=5.00m, and equal node ids are
                                    // reported as zero-length instead.
                                    if (revitToSkyCivMemberId.TryGetValue(rid, out int skyCivMid) &&
                                        cache.SkyCivModel?.Members.TryGetValue(skyCivMid.ToString(System.Globalization.CultureInfo.InvariantCulture), out var scMem) == true &&
                                        cache.SkyCivModel.Nodes.TryGetValue(scMem.NodeA.ToString(System.Globalization.CultureInfo.InvariantCulture), out var nA) &&
                                        cache.SkyCivModel.Nodes.TryGetValue(scMem.NodeB.ToString(System.Globalization.CultureInfo.InvariantCulture), out var nB))
                                    {
                                        double len = Math.Sqrt(Math.Pow(nB.X - nA.X, 2) + Math.Pow(nB.Y - nA.Y, 2) + Math.Pow(nB.Z - nA.Z, 2));
                                        geoDetail = scMem.NodeA != scMem.NodeB
                                            ? $"skyCivMem={skyCivMid} len={len:F2}m A=({nA.X:F2},{nA.Y:F2},{nA.Z:F2}) B=({nB.X:F2},{nB.Y:F2},{nB.Z:F2})"
                                            : $"skyCivMem={skyCivMid} ZERO-LENGTH (NodeA==NodeB=={scMem.NodeA})";
                                    }

                                    // Pull the trace input list so the log shows whether the
                                    // member had forces at all, or whether the force dict
                                    // simply omitted it from its output.
                                    string forceDetail = "forces-null (the solver omitted this member from its force output)";
                                    // The force detail lists the trace inputs whose labels start
                                    // with N_Ed, M_y, M_z, V_ or Combined σ, each written as
                                    // label=value plus its unit when one is set. When no trace
                                    // exists or no label matches, the forces-null text is kept.
                                    if (cache.CapacityTraces.TryGetValue(rid, out var tr))
                                    {
                                        var forceInputs = tr.Inputs
                                            .Where(i =>
                                                i.Label.StartsWith("N_Ed", StringComparison.Ordinal) ||
                                                i.Label.StartsWith("M_y", StringComparison.Ordinal) ||
                                                i.Label.StartsWith("M_z", StringComparison.Ordinal) ||
                                                i.Label.StartsWith("V_", StringComparison.Ordinal) ||
                                                i.Label.StartsWith("Combined σ", StringComparison.Ordinal))
                                            .Select(i => i.Label + "=" + i.Value + (string.IsNullOrEmpty(i.Unit) ? "" : " " + i.Unit));
                                        string joined = string.Join(", ", forceInputs);
                                        forceDetail = string.IsNullOrEmpty(joined)
                                            ? "forces-null (the solver omitted this member from its force output)"
                                            : joined;
                                    }

                                    DortaRex.Instance.Warn(
                                        $"[STR]   NoDemand #{rid}: section={secName} | {geoDetail} | {forceDetail}");
                                }
                            }
                            else
                            {
                                // With no unexpected members, a single Info line reports the
                                // bucket counts and the N_Ed-based split instead of the Warn
                                // output.
                                DortaRex.Instance.Info(
                                    $"[STR] {noDemandIds.Count} NoDemand total: {isolatedNoDemand.Count} isolated, {unresolvedNoDemand.Count} unresolved-section, " +
                                    $"0 unexpected. {forcesNull} forces-null, {forcesNearZero} forces-near-zero.");
                            }

                            // Diagnose 0.00 CR members (Ratio<0.01 but not NoDemand) so the
                            // dashboard chip's "0.00" reads as diagnostic, not bad data.
                            // AshLog so the user sees which members floored at
                            // 0.00 CR and why (zero/tiny demand vs. huge capacity).
                            var lowCrEntries = cache.CapacityTraces
                                .Where(kv => !kv.Value.IsNoDemand && kv.Value.Ratio < 0.01)
                                .ToList();
                            // Low-ratio members are the traces not flagged NoDemand whose Ratio is
                            // below 0.01, so a trace at 0.004 is listed and one at exactly 0.01 is
                            // not. Each is logged with its section, demand, capacity and force
                            // inputs, using the same label prefixes as above minus V_.
                            if (lowCrEntries.Count > 0)
                            {
                                DortaRex.Instance.Warn(
                                    $"[STR] {lowCrEntries.Count} member(s) with CR < 0.01 (shows '0.00' orange). " +
                                    $"RevitIds: {string.Join(", ", lowCrEntries.Select(e => e.Key))}");
                                foreach (var kv in lowCrEntries)
                                {
                                    var tr2 = kv.Value;
                                    string sn = revitToSectionName.TryGetValue(kv.Key, out var s) ? s : "?";
                                    // Per-trace force diagnostics: shows whether this
                                    // member's CR floored because of zero demand
                                    // or a huge capacity vs small demand.
                                    var forceInputs = tr2.Inputs
                                        .Where(i =>
                                            i.Label.StartsWith("N_Ed", StringComparison.Ordinal) ||
                                            i.Label.StartsWith("M_y", StringComparison.Ordinal) ||
                                            i.Label.StartsWith("M_z", StringComparison.Ordinal) ||
                                            i.Label.StartsWith("Combined σ", StringComparison.Ordinal))
                                        .Select(i => i.Label + "=" + i.Value + (string.IsNullOrEmpty(i.Unit) ? "" : " " + i.Unit));
                                    string forces = string.Join(", ", forceInputs);
                                    // Traces with no matching force input get a fixed marker, so
                                    // the log line never ends with an empty field.
                                    if (string.IsNullOrEmpty(forces)) forces = "no-force-inputs";
                                    DortaRex.Instance.Warn(
                                        $"[STR]   0.00 CR #{kv.Key}: section={sn} | " +
                                        $"demand={tr2.DemandValue:F4}{tr2.DemandUnit}, " +
                                        $"capacity={tr2.CapacityValue:F2}{tr2.CapacityUnit} | {forces}");
                                }
                            }
                        }
                    }

                    // Each dashboard element whose ElementId has a ratio receives it; elements
                    // without one keep whatever CapacityRatio they already held.
                    int mapped = 0;
                    foreach (var elem in _currentElements)
                        if (byRevitId.TryGetValue(elem.ElementId, out var ratio))
                        {
                            elem.CapacityRatio = ratio;
                            mapped++;
                        }
                    int memberCount2 = cache.CapacityResults?.Count ?? 0;
                    int plateCount2 = cache.PlateCapacityResults?.Count ?? 0;
                    DortaRex.Instance.Info($"STR mapping: {mapped}/{_currentElements.Count} elements received CapacityRatio (from {memberCount2} members + {plateCount2} plates)");

                    // Only ratios in (0, 50] count towards the average; a not-assessed
                    // model gets the reason text instead.
                    var scored = byRevitId.Values.Where(v => v > 0 && v <= 50).ToList();
                    // AverageCapacityRatio is assigned only while it is still null, so a value
                    // already present is kept. For example, ratios 0.4, 0.8 and 60 give an average
                    // of 0.6.
                    if (AverageCapacityRatio == null && scored.Count > 0)
                        AverageCapacityRatio = scored.Average();
                    // The card reason receives the stability status, or "unknown" when none
                    // exists, together with the number of scored ratios.
                    // AverageCapacityRatioFormatted is notified explicitly because it is not
                    // assigned in this method.
                    _structuralCardReason = CalcNoteFormat.StructuralCardNotAssessedText(
                        cache.Stability?.Status ?? "unknown", scored.Count);
                    OnPropertyChanged(nameof(AverageCapacityRatioFormatted));
                }

                // The summary counts come straight from the cache, independent of
                // _currentElements, so the summary appears even when no dashboard elements are
                // loaded.
                int memberCount = cache.CapacityResults?.Count ?? 0;
                int plateCount = cache.PlateCapacityResults?.Count ?? 0;
                StrResultSummary = $"Analysis complete: {memberCount} frame members · {plateCount} plates/slabs/walls. Use Heat Map tab to visualize capacity ratios.";
                StrProgressMessage = "Analysis complete. Apply visualization in Heat Map tab";
                } // end solver branch (skipped for non-structural no-support models)
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException lands here, including the one thrown for a
                // declined review dialog. Active stages fall back to idle, and StrHasError stays
                // false.
                DortaRex.Instance.Info("[RunStrAnalysisAsync] Analysis cancelled by user");
                StrProgressMessage = "Analysis cancelled";
                if (StrExtractState == "active") StrExtractState = "idle";
                if (StrGenerateState == "active") StrGenerateState = "idle";
                if (StrAnalyseState == "active") StrAnalyseState = "idle";
            }
            catch (Exception ex)
            {
                // A session refusal that reports the session ended also clears the stored sign-in
                // through CalculateSSDCommand.ForgetSignIn before the error is shown.
                if (ex is Sustainability.Contracts.Api.SessionRefusedException refused && refused.SessionEnded)
                    BrasaVan.Revit.Commands.CalculateSSDCommand.ForgetSignIn();
                StrHasError = true;
                // Text between angle brackets is removed with a non-greedy match, so "<b>Code
                // 104</b> failed" becomes "Code 104 failed". The cleaned text is then checked for
                // the missing-support phrases.
                var cleanMsg = System.Text.RegularExpressions.Regex.Replace(ex.Message, @"<.*?>", string.Empty);
                // A solver error caused by missing supports gets the same plain
                // guidance as the pre-solve check.
                if (LooksLikeMissingSupport(cleanMsg))
                    cleanMsg = NoSupportGuidance;
                StrProgressMessage = "Error: " + cleanMsg;
                // Unlike cancellation, stages still active at the failure are marked error, while
                // completed stages keep showing done.
                if (StrExtractState == "active") StrExtractState = "error";
                if (StrGenerateState == "active") StrGenerateState = "error";
                if (StrAnalyseState == "active") StrAnalyseState = "error";
                DortaRex.Instance.Error("RunStrAnalysisAsync failed", ex);
            }
            finally
            {
                    StrIsRunning = false;
            }
        }

        // Detects solver errors caused by a model without structural supports.
        private static bool LooksLikeMissingSupport(string message)
        {
            // Matches either phrase as a case-insensitive substring, and null or empty input
            // returns false, so an empty message is shown unchanged.
            if (string.IsNullOrEmpty(message)) return false;
            return message.IndexOf("add a support", StringComparison.OrdinalIgnoreCase) >= 0
                || message.IndexOf("Code 104", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Three-stage command without the review dialog, cache toggle, server transform or
        /// cancellation token: extract if needed, generate if needed, then write the analytical
        /// model into Revit. It reuses _strExtractHandler and its event, so both commands share one
        /// extraction path and the same cache entry.
        /// </summary>
        private async System.Threading.Tasks.Task CreateAnalyticalModelAsync()
        {
            DortaRex.Instance.Info("User clicked CREATE ANALYTICAL MODEL");
            if (_strCreateAmEvent == null)
            {
                TaskDialog.Show("BrasaVan", "STR handlers not initialized. Reopen the dashboard.");
                return;
            }
            StrIsRunning = true;
            StrHasError = false;
            StrResultSummary = null;
            // StrAmState starts at idle each time, while the other stage states keep their
            // previous values until a stage below sets them.
            StrAmState = "idle";

            var docAm = _uidoc.Document;
            try
            {
                var cache = AnalysisSessionCache.ForDocument(docAm.PathName ?? "Unsaved");

                // Uses the same extraction condition as the analysis run, but a fresh extraction
                // here continues straight on without a confirmation dialog.
                if (cache.PhysicalModel == null || cache.IsModelDirty)
                {
                    StrExtractState = "active";
                    StrProgressMessage = "Step 1 / 3: Extracting structural model…";
                    StrProgressPercent = 5;
                    _strExtractHandler.Prepare();
                    _strExtractEvent.Raise();
                    await _strExtractHandler.WaitAsync();
                    if (_strExtractHandler.Error != null) throw _strExtractHandler.Error;
                    StrExtractState = "done";
                }
                else { StrExtractState = "done"; }
                StrProgressPercent = 33;

                await System.Threading.Tasks.Task.Delay(50);
                if (cache.SkyCivModel == null)
                {
                    StrGenerateState = "active";
                    StrProgressMessage = "Step 2 / 3: Generating analytical model…";
                    StrProgressPercent = 40;
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        var generator = new AnalyticalGenerator();
                        // Unlike the analysis run, this generation leaves cache.AnalysisResults
                        // untouched.
                        cache.SkyCivModel = generator.TransformPhysicalToSkyCiv(cache.PhysicalModel);
                        cache.IsModelDirty = false;
                    });
                    StrGenerateState = "done";
                }
                else { StrGenerateState = "done"; }

                StrProgressPercent = 66;
                await System.Threading.Tasks.Task.Delay(50);

                // Raise the AM creation ExternalEvent.
                StrAmState = "active";
                StrProgressMessage = "Step 3 / 3: Writing Revit Analytical Model…";
                // SetData hands the document to the handler before Raise; WaitAsync resumes once
                // the handler has run, and an Error it recorded is rethrown into the catch below.
                _strCreateAmHandler.SetData(docAm);
                _strCreateAmEvent.Raise();
                await _strCreateAmHandler.WaitAsync();
                if (_strCreateAmHandler.Error != null) throw _strCreateAmHandler.Error;
                StrAmState = "done";

                StrProgressPercent = 100;
                // The member count is read from the cached analytical model, or 0 if none is
                // cached.
                StrResultSummary = $"Revit Analytical Model created - {cache.SkyCivModel?.Members.Count ?? 0} members";
                StrProgressMessage = "Analytical model created";
            }
            catch (Exception ex)
            {
                StrHasError = true;
                // This catch uses the raw exception message, without the tag stripping or support
                // guidance of the analysis run, and any OperationCanceledException also ends up
                // here as an error.
                StrProgressMessage = "Error: " + ex.Message;
                if (StrExtractState == "active") StrExtractState = "error";
                if (StrGenerateState == "active") StrGenerateState = "error";
                if (StrAmState == "active") StrAmState = "error";
                DortaRex.Instance.Error("CreateAnalyticalModelAsync failed", ex);
            }
            finally
            {
                StrIsRunning = false;
            }
        }

        /// <summary>
        /// Raised through OnPropertyChanged; with no argument, CallerMemberName fills in the name
        /// of the calling property.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional invoke skips the call when no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
