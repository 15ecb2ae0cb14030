/*
 * Turns a structural member layout (beams, columns, slabs by coordinate) into real Revit elements
 * once the user has confirmed it. Prepare copies the request into fields, and Execute later reads
 * them on Revit's external-event call, so Prepare must run first for each request. Execute checks
 * confirmation, parsing and the active document, then takes the layout to build from the
 * per-document session cache. Create validates the whole layout, including earlier batches, and
 * returns blocking violations without drawing anything. Otherwise it writes the members in one
 * transaction, clears the preview and records what was built; a waiter on WaitAsync receives the
 * JSON result.
 */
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
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Session;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness;
using BrasaVan.StructuralAnalysis.Revit.Authoring;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.StructuralLayout;

/// <summary>
/// Serves as both the AI command and the Revit external-event handler, so a single instance carries
/// the request from Prepare into Execute.
/// </summary>
public class CreateStructuralMembersHandler : IRevitAICommand, IExternalEventHandler
{
    /// <summary>
    /// Starts at zero with a maximum of one, so each WaitAsync blocks until Execute releases it
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    /// <summary>
    /// Reset to "{}" by Prepare. Every Execute path overwrites it before the release.
    /// </summary>
    private string _resultJson = "{}";
    /// <summary>
    /// Filled by MemberInput.ParseInput and reported only when _members came back null.
    /// </summary>
    private string? _parseError = "";
    /// <summary>
    /// Null means the request's members failed to parse. With use_preview this starts as an empty
    /// list, which TakeApprovedLayout replaces with the preview.
    /// </summary>
    private List<PlacedMember>? _members;
    private bool _confirm;
    private bool _append;
    private string? _slabSystem;
    private bool _usePreview;
    /// <summary>
    /// Spacing taken from the request. Either bound may be null, and ColumnSpacingConfig.Resolve
    /// fills it in later.
    /// </summary>
    private (double? Min, double? Max) _spacing;
    /// <summary>
    /// Set only from the preview's selection when use_preview is used, and cleared on every
    /// Prepare.
    /// </summary>
    private ElementSelection? _selection;

    public string CommandName => "create_structural_members";
    public string Description => "Creates an explicit list of structural members (beams/columns/slabs by coordinate) as REAL Revit families and removes the preview. IRREVERSIBLE — only after a preview was shown AND the user explicitly confirmed. Requires confirm=true.";

    /// <summary>
    /// Only confirm is required. The wrappers add the spacing and slab_system properties that
    /// Prepare reads.
    /// </summary>
    public JObject ToolDefinition => ColumnSpacingConfig.WithSpacingProperties(
        SlabSystems.WithSlabSystemProperty(JObject.Parse(@"{
            ""name"": ""create_structural_members"",
            ""description"": ""Converts your explicit member layout into real Revit structural families (beams, columns, floors) and removes the preview. Uses the same coordinate convention as preview_structural_members (metres, Z up). A floor is only created where the model does not already have one. NEVER call before previewing and getting explicit user confirmation. Call it with use_preview=true and confirm=true to build the whole previewed layout in ONE call with no 'members' — the recommended way. Only when sending members yourself: for a large layout sent to preview in several batches, create it the same way: first batch append=false (consumes the preview), every later batch append=true (a continuation of the same approved layout — does not require a fresh preview). ENFORCED: the layout is validated against the user's configured design rules (including min/max column spacing) BEFORE anything is drawn, and if any rule is broken NOTHING is created and the offending members are returned — fix those coordinates and preview again rather than retrying unchanged. Requires confirm=true."",
            ""input_schema"": {
                ""type"": ""object"",
                ""required"": [""confirm""],
                ""properties"": {
                    ""members"": { ""type"": ""array"", ""description"": ""Same member list you previewed (beam/column/slab by coordinate). For a batched layout, only this batch's members."", ""items"": { ""type"": ""object"" } },
                    ""use_preview"": { ""type"": ""boolean"", ""description"": ""RECOMMENDED: true builds EXACTLY the layout of the preview on screen — the whole accumulated preview, every batch, as the user approved it — in ONE call, with NO 'members' sent. Never re-send the member list to create what is already previewed."" },
                    ""confirm"": { ""type"": ""boolean"", ""description"": ""Must be true; set only after the user explicitly approves creating real elements."" },
                    ""append"": { ""type"": ""boolean"", ""description"": ""false (default): first/only batch — requires an active preview and consumes it. true: a continuation batch of the same approved layout — does not require a preview and does not delete anything already created."" }
                }
            }
        }")));

    /// <summary>
    /// Missing booleans default to false, so omitting confirm makes Execute refuse.
    /// </summary>
    public void Prepare(JObject input, UnifiedAnalysisResponse? context)
    {
        _resultJson = "{}";
        _confirm = (bool?)input["confirm"] ?? false;
        _append = (bool?)input["append"] ?? false;
        _slabSystem = (string?)input["slab_system"];
        _usePreview = (bool?)input["use_preview"] ?? false;
        _spacing = ColumnSpacingConfig.Requested(input);
        _selection = null;
        // With use_preview, any members in the request are ignored. The empty list keeps _members
        // non-null so the parse check in Execute passes.
        _members = _usePreview ? new List<PlacedMember>() : MemberInput.ParseInput(input, out _parseError);
    }

    public string GetResultJson() => _resultJson;
    /// <summary>
    /// Cancelling ends only the wait, not an Execute that is already running.
    /// </summary>
    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Create Structural Members";

    /// <summary>
    /// Runs in Revit's API context. The finally block releases the semaphore on every path,
    /// including exceptions, so a waiter always wakes.
    /// </summary>
    public void Execute(UIApplication uiapp)
    {
        try
        {
            // Checked first, so an unconfirmed request never reads or changes the document.
            if (!_confirm)
            {
                _resultJson = Err("Not confirmed. create_structural_members requires confirm=true after the user explicitly approves.");
                return;
            }
            if (_members == null)
            {
                _resultJson = Err(_parseError);
                return;
            }

            // Null when no project is open in the UI.
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
            { _resultJson = Err("No active Revit document."); return; }

            // Per-document member state, keyed by the document's path, so the
            // members created so far can validate the rest of a batched layout.
            var cache = AnalysisSessionCache.ForDocument(doc.PathName ?? "Unsaved");

            // Approving a layout promotes the preview to the created members:
            // the user already reviewed exactly what is on screen, so the model
            // never re-supplies it.
            if (!TakeApprovedLayout(cache, out var missing))
            {
                _resultJson = Err(missing);
                return;
            }

            // The serialized object is either the blocked report or the created report from
            // Create.
            _resultJson = JsonConvert.SerializeObject(Create(doc, cache));
        }
        catch (Exception ex)
        {
            // This includes the rollback exception thrown by Write, which surfaces as a failed
            // result carrying its message.
            _resultJson = Err(ex.Message);
        }
        finally
        {
            _done.Release();
        }
    }

    /// <summary>
    /// Takes the members that will actually be created: the preview on screen
    /// when <c>use_preview</c> is set, the request's own members otherwise.
    /// Sets <paramref name="error"/> and returns false when nothing is in place
    /// to build from.
    /// </summary>
    private bool TakeApprovedLayout(AnalysisSessionCache cache, out string error)
    {
        // With use_preview, both preview members and preview element ids must exist, and append is
        // forced to false. Without it, a first batch (append=false) needs preview ids, while a
        // continuation batch (append=true) passes with no preview at all.
        error = "";
        if (_usePreview)
        {
            if (cache.PreviewMembers.Count == 0 || cache.PreviewElementIds == null || cache.PreviewElementIds.Count == 0)
            {
                error = "No preview is showing to build. Call preview_structural_members and have the user review it before creating.";
                return false;
            }

            // The preview IS the approved layout: build exactly it, and never
            // append — appending here would add a second copy of this layout
            // on top of the one still on screen.
            _members = cache.PreviewMembers.Select(m => m.Clone()).ToList();
            // Carried over so Create narrows the members with the same selection the preview
            // showed.
            _selection = cache.PreviewSelection;
            _append = false;
        }

        // Reached with use_preview too, where the ids were already confirmed to exist, so this
        // check only blocks first batches sent with explicit members.
        if (!_append && (cache.PreviewElementIds == null || cache.PreviewElementIds.Count == 0))
        {
            error = "No preview is showing. Call preview_structural_members and have the user review it before creating.";
            return false;
        }

        return true;
    }

    private object Create(Document doc, AnalysisSessionCache cache)
    {
        // Validate against what exists AND what is planned: a layout can be
        // built in batches, and every column has to clear the columns created
        // by the earlier batches too, not just the ones still in this call.
        var candidate = new List<PlacedMember>();
        // Earlier batches come first in the candidate list, so rules such as column spacing are
        // checked across the whole layout.
        if (_append) candidate.AddRange(cache.CreatedMembers);
        candidate.AddRange(_members!);

        // Membership depends on PlacedMember's own equality. The pipeline receives this set to
        // tell already-built members from new ones.
        var inModel = _append
            ? new HashSet<PlacedMember>(cache.CreatedMembers)
            : null; // nothing is created yet, so there is no prior set in this call

        // Explicit settings win; otherwise the spacing configured for this document.
        var resolved = ColumnSpacingConfig.Resolve(cache, _spacing);

        // Validate the WHOLE layout against the model and build NOTHING if any
        // rule is broken, handing back the offending members instead.
        var reader = BrasaVan.Revit.AIHandlers.ModelReaders.ModelSnapshotReader.Read(doc);
        // Runs on the combined candidate list and returns the engine whose reports feed both the
        // blocking check and the created report.
        var layout = StructuralLayoutPipeline.Run(reader, candidate, inModel, resolved, _slabSystem);

        // Keeps only the members not yet in the model. For example, 4 created members plus 3 in
        // this batch give a candidate of 7, and 3 go to the writer. When not appending, this is
        // the whole candidate.
        _members = candidate.Where(m => inModel == null || !inModel.Contains(m)).ToList();

        var blocking = BlockingViolations(candidate, layout);
        // Returns before any transaction and before any cache change, so the preview and the
        // created members stay exactly as they were.
        if (blocking.Count > 0) return Blocked(blocking, resolved.Item1, resolved.Item2);

        // Apply the same element selection the preview used, after the
        // whole-layout validation, so the rules are checked with every column
        // the user approved.
        var split = _selection?.Apply(_members!, reader);
        // The selection can only narrow what gets written. Validation above has already seen every
        // column.
        if (split != null) _members = split.Members;

        // Throws if the commit fails. The cache clearing below is then skipped, so the preview is
        // still recorded.
        var writer = Write(doc, cache);

        // Only a first batch consumes the preview. Continuation batches leave the cache's preview
        // state alone.
        if (!_append)
        {
            cache.PreviewElementIds.Clear();
            cache.PreviewMembers.Clear();
            cache.PreviewSelection = null;
        }
        // Stores the full candidate, not the post-selection _members, so the next appended batch
        // validates against everything approved so far.
        cache.CreatedMembers = candidate;

        // The selection report appears only when a selection was actually applied.
        return Created(writer, layout, candidate, split == null ? null : _selection!.Report(split));
    }

    /// <summary>Errors only — notes never block, and the layout is drawn.</summary>
    private static List<LayoutViolation> BlockingViolations(List<PlacedMember> candidate, StructuralLayoutEngine layout)
        => layout.Validate(candidate).FindAll(v => v.Severity == "error");

    /// <summary>
    /// The preview ids go to the writer for removal only on a first batch; when appending, an empty
    /// list means nothing is deleted. Creation and removal share one transaction.
    /// </summary>
    private ExplicitMemberWriter Write(Document doc, AnalysisSessionCache cache)
    {
        var ghost = _append ? new List<long>() : cache.PreviewElementIds!;
        // Disposing a started Revit transaction that was not committed rolls it back, so an
        // exception inside Write leaves the document unchanged.
        using var t = new Transaction(doc, "BrasaVan Create: Members");
        t.Start();
        var writer = new ExplicitMemberWriter(doc);
        writer.Write(_members!, ghost);
        if (t.Commit() != TransactionStatus.Committed)
            throw new InvalidOperationException("Revit rolled back the creation; no elements were created and the preview is unchanged.");
        return writer;
    }

    /// <summary>
    /// Reports the resolved spacing bounds in metres alongside each violation's code, member and
    /// message. The message tells the model to move columns and preview again rather than hand the
    /// conflict back to the user.
    /// </summary>
    private static object Blocked(List<LayoutViolation> blocking, double minColSpacing, double maxColSpacing) => new
    {
        success = false,
        blocked = true,
        minColumnSpacingM = minColSpacing,
        maxColumnSpacingM = maxColSpacing,
        violationCount = blocking.Count,
        violations = blocking.ConvertAll(v => new { code = v.Code, member = v.Member, message = v.Message }),
        message = $"NOTHING was created: the layout breaks {blocking.Count} design rule(s) and cannot be drawn. "
            + "FIX IT BY MOVING COLUMNS. Every violation above names the rule and the measured distance that failed, and most of them name a specific corrected coordinate — re-place the offending columns to satisfy the rules, preview again, then create. "
            + "Relocating a column is almost always possible: slide it along its wall, take it to the nearest wall junction, or move it to the other side of an opening. "
            + "Do NOT report the violations back as a geometric conflict for the user to resolve, do NOT shrink a section, and do NOT create a reduced layout that leaves members out to dodge a rule. "
            + "Do NOT ask the user to make the structural decision: where the rules cannot all be met, resolve it yourself by engineering judgement, preview again, and report the decision."
    };

    /// <summary>
    /// Writer counts cover only this batch, while the slab, recess, opening and eccentricity
    /// reports are computed over the full candidate layout.
    /// </summary>
    private object Created(ExplicitMemberWriter writer, StructuralLayoutEngine layout, List<PlacedMember> candidate, object? selection)
    {
        var corrections = layout.Corrections;
        var beamTrims = layout.BeamTrims;
        var stairRemovals = layout.StairRemovals;
        var stairActions = layout.StairActions;
        var beamConnectivity = layout.BeamConnectivity;
        var uncoveredRemovals = layout.UncoveredRemovals;
        var wallLines = layout.WallLines;
        var wallCover = layout.WallCover;
        var column = layout.ColumnPlacement;
        var beamRules = layout.BeamRules;
        var beamSizing = layout.BeamSizing;
        var openingCheck = layout.OpeningCheck;
        var beamAxis = layout.BeamAxis;
        var openingFraming = layout.OpeningFramingActions;
        var recesses = layout.Recesses;
        var slabActions = layout.SlabActions;
        var slabSystemKey = layout.SlabSystemKey;
        var levelMode = layout.SlabLevelMode;
        var slabSystem = layout.SlabSystem;

        // Writer warnings are joined into the message after "Note:" and are also returned as a
        // separate list.
        var warn = writer.Warnings.Count > 0 ? " Note: " + string.Join(" ", writer.Warnings) : "";

        // Uncovered-wall endpoints are rounded to three decimals. The message mentions preview
        // removal only for a first batch.
        return new
        {
            success = true,
            columnsAutoSnapped = corrections.Count,
            uncoveredWalls = new
            {
                refused = wallCover.Uncovered.Count,
                resolved = wallCover.Uncovered.ConvertAll(u => new
                {
                    from = new { x = System.Math.Round(u.Wall.A.X, 3), y = System.Math.Round(u.Wall.A.Y, 3) },
                    to = new { x = System.Math.Round(u.Wall.B.X, 3), y = System.Math.Round(u.Wall.B.Y, 3) },
                    why = u.Why
                }),
                actions = uncoveredRemovals.ConvertAll(a => new { member = a.Member, what = a.What })
            },
            beamsTrimmed = beamTrims.Count,
            stairColumnsRemoved = stairRemovals.ConvertAll(r => new { member = r.Member, x = r.X, y = r.Y, reason = r.Reason }),
            stairBeamsRemoved = stairActions.ConvertAll(a => new { member = a.Member, what = a.What }),
            beamConnectivityActions = beamConnectivity.ConvertAll(a => new { member = a.Member, what = a.What }),
            slabSystem = SlabSystems.Report(_slabSystem, slabSystemKey, slabSystem),
            slabLevels = SlabThickness.LevelReport(candidate, levelMode),
            recessedSlabAreas = RecessedAreas.Report(candidate, recesses, wallLines),
            slabOpeningsFramed = OpeningFraming.Report(candidate, wallLines, openingFraming),
            slabActions = slabActions.ConvertAll(a => new { member = a.Member, what = a.What }),
            columnActions = column.ConvertAll(a => new { member = a.Member, what = a.What }),
            beamRuleActions = beamRules.ConvertAll(a => new { rule = a.Rule, member = a.Member, what = a.What }),
            beamsResized = beamSizing.ConvertAll(s => new { member = s.Member, kind = s.Kind, spansM = s.SpansM, toDepthM = s.ToDepthM, widthM = s.WidthM }),
            beamEccentricities = BeamRulesResolver.Eccentricities(candidate, wallLines).ConvertAll(e => new { beam = e.Beam, column = e.Column, offsetM = e.OffsetM, why = e.Why }),
            openingConflictsRemaining = openingCheck.ConflictsRemaining,
            beamAxisAdjustments = beamAxis.ConvertAll(a => new { member = a.Member, action = a.Action, reason = a.Reason }),
            columnsCreated = writer.Columns,
            columnsAlreadyInModel = writer.ColumnsAlreadyInModel,
            beamsCreated = writer.Beams,
            floorsCreated = writer.Floors,
            slabsFailed = writer.SlabsFailed,
            foundationsCreated = writer.Foundations,
            foundationsFailed = writer.FoundationsFailed,
            elementSelection = selection,
            slabsNote = "Structural slabs are created as GENERIC MODEL solids, not Revit Floors — a structural slab and the architectural floor at the same level are different elements and both are kept. They are named 'BrasaVan Structural Slab' and do not appear in floor schedules or floor takeoffs.",
            previewRemoved = writer.PreviewDeleted,
            warnings = writer.Warnings,
            message = $"Created {writer.Columns} columns, {writer.Beams} beams, {writer.Floors} slabs, {writer.Foundations} isolated foundations in this batch" +
                      (writer.FoundationsFailed > 0 ? $" ({writer.FoundationsFailed} foundation(s) failed to build — see warnings)" : "") +
                      (writer.SlabsFailed > 0 ? $" ({writer.SlabsFailed} slab(s) failed to build — see warnings)" : "") +
                      (_append ? "." : ". The preview was removed.") + warn
        };
    }

    /// <summary>
    /// Every failure uses this shape: success=false plus the message, which serializes as null when
    /// no message is given.
    /// </summary>
    private static string Err(string? msg) => JsonConvert.SerializeObject(new { success = false, message = msg });
}
