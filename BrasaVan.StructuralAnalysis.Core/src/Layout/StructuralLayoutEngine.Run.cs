/*
 * Run picks the layout strategy and RunAs drives the steps in a fixed order. With drawn members or
 * wall-bearing mode the standard strategy runs directly. A strategy remembered for the same model
 * id is reused. Otherwise every strategy runs in parallel on cloned members and is scored by
 * Validate. The winner's members are copied back into the caller's list. RunAs takes the
 * foundations out first and hands them to FoundationResolver near the end. NameStably finally
 * rewrites the action texts to the stable tags.
 */
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Layout {
/// <summary>Lays out the structure of a building model: columns, beams, slabs and foundations. Each step hands its work to a resolver of the Validation namespace, and what it changed is kept in the action lists.
///
/// Members the caller drew already are never moved. When none are drawn, every layout strategy is tried on a copy of the members, and the one with the fewest errors that is no worse than the standard strategy is kept.</summary>
public sealed partial class StructuralLayoutEngine {
    /// <summary>
    /// The member list every step changes in place. Run points it at the caller's list once a
    /// strategy is chosen.
    /// </summary>
    private List<PlacedMember> _scope;

    /// <summary>
    /// May be null; every test against it checks for null first.
    /// </summary>
    private readonly HashSet<PlacedMember> _drawnAlready;

    private readonly double _minColumnSpacing;

    private readonly double _maxColumnSpacing;

    /// <summary>How many layout steps a run drives, in order.</summary>
    public const int StepCount = 23;

    private Action<string> _onStep;

    /// <summary>
    /// Caps each Settle call; RemoveUnsupportedColumns has its own cap of 8 passes.
    /// </summary>
    private const int MaxSettlePasses = 8;
    /// <summary>The shortest span RelieveLongSpans brings a long span down to.</summary>
    private const double MinReliefSpanM = 3;
    /// <summary>How far past a slab's edge a column still counts as standing on it.</summary>
    private const double SlabEdgeReachM = 0.5;
    /// <summary>How much further than the minimum column spacing a new column may stand from a removed one and still take its place.</summary>
    private const double FreedReachM = 1.0;

    /// <summary>
    /// Item1 of spacing is the minimum column spacing, Item2 the maximum.
    /// </summary>
    private StructuralLayoutEngine(List<PlacedMember> scope, HashSet<PlacedMember> drawnAlready, (double, double) spacing) {
        _scope = scope;
        _drawnAlready = drawnAlready;
        _minColumnSpacing = spacing.Item1;
        _maxColumnSpacing = spacing.Item2;
    }

    public static StructuralLayoutEngine Run(ModelSnapshot model, List<PlacedMember> scope, HashSet<PlacedMember> drawnAlready, (double, double) spacing, StructuralLayoutOptions settings, bool generateFoundations = false, LayoutMemory memory = null, Action<string> onStep = null) {
        // The model is replaced by its ForStructure form before any use, including the model id.
        model = model.ForStructure();
        // Drawn members and the wall-bearing mode leave no choice of strategy.
        if ((drawnAlready != null && drawnAlready.Count > 0) || settings.Mode == LayoutMode.WallBearing)
            return RunAs(LayoutStrategy.Standard, model, scope, drawnAlready, spacing, settings, generateFoundations, memory, onStep);
        string modelId = model.Id();
        // The strategy chosen for this model before is taken again.
        if (memory?.Strategy != null && memory.StrategyModel == modelId)
            return RunAs(LayoutStrategy.Named(memory.Strategy), model, scope, drawnAlready, spacing, settings, generateFoundations, memory, onStep);
        onStep?.Invoke("LayoutStrategies");
        // AsOrdered keeps the results in the order of LayoutStrategy.All. Each run gets its own
        // clones, so parallel runs share no members. Only the run of LayoutStrategy.Standard
        // reports its steps.
        var tried = LayoutStrategy.All.AsParallel().AsOrdered().Select(s => {
            var copy = scope.Select(m => m.Clone()).ToList();
            var engine = RunAs(s, model, copy, null, spacing, settings, generateFoundations, memory, ReferenceEquals(s, LayoutStrategy.Standard) ? onStep : null);
            return (Strategy: s, Engine: engine, Scope: copy, Score: LayoutScore.Of(engine.Validate(copy), copy));
        }).ToList();
        // The first strategy's score is the baseline the others must not fall below.
        var standard = tried[0].Score;
        // Among the strategies no worse than the baseline, the fewest errors wins, then the lower
        // Quality.
        var best = tried.Where(t => t.Score.NoWorseThan(standard)).OrderBy(t => t.Score.Errors).ThenBy(t => t.Score.Quality).First();
        // The caller's list is emptied and refilled with the winner's clones, so the caller sees
        // the result in the list it passed.
        scope.Clear();
        scope.AddRange(best.Scope);
        // The winning engine ran on its copy; it now points at the caller's list, which holds the
        // same member objects.
        best.Engine._scope = scope;
        best.Engine.StrategyScores = tried.Select(t => string.Format("{0}: {1} error(s), score {2}", t.Strategy.Name, t.Score.Errors, t.Score.Quality)).ToList();
        if (memory != null) {
            memory.Strategy = best.Strategy.Name;
            memory.StrategyModel = modelId;
        }
        return best.Engine;
    }

    private static StructuralLayoutEngine RunAs(LayoutStrategy strategy, ModelSnapshot model, List<PlacedMember> scope, HashSet<PlacedMember> drawnAlready, (double, double) spacing, StructuralLayoutOptions settings, bool generateFoundations, LayoutMemory memory, Action<string> onStep = null) {
        // A reference set of the members passed in; HoldOut and NameStably use it to tell new
        // members from input ones.
        var fromInput = new HashSet<PlacedMember>(scope);
        var foundations = scope.Where(m => m.Type == PlacedMemberType.Foundation).ToList();
        // Foundations are kept out of every step until FoundationActions, which receives them
        // back.
        scope.RemoveAll(m => m.Type == PlacedMemberType.Foundation);
        var p = new StructuralLayoutEngine(scope, drawnAlready, spacing) { Settings = settings, Strategy = strategy, _strategy = strategy, _onStep = onStep };
        // Wall-bearing mode skips every step guarded by this flag below.
        bool walls = settings.Mode == LayoutMode.WallBearing;
        p.Timed("ReadModel", () => p.ReadModel(model));
        p.Timed("PrepareMembers", () => p.PrepareMembers());
        if (!walls) p.Timed("ResolveColumns", () => p.ResolveColumns());
        // Beams whose columns moved onto one point are dropped before the beams are resolved.
        p.Timed("DropDegenerateBeams", () => p.DropDegenerateBeams("its columns moved onto one point, leaving it no length"));
        p.Timed("ResolveBeams", () => p.ResolveBeams());
        p.Timed("ResolveSlabs", () => p.ResolveSlabs());
        if (!walls) p.Timed("SupportCantileverRoots", () => p.SupportCantileverRoots());
        if (!walls) p.Timed("SupportStairCorners", () => p.SupportStairCorners());
        p.Timed("CarryDownUnderSuspendedSlabs", () => p.CarryDownUnderSuspendedSlabs());
        p.Timed("ApplyBeamRules", () => p.ApplyBeamRules());
        if (!walls) p.Timed("RelieveLongSpans", () => p.RelieveLongSpans());
        if (!walls) p.Timed("SupportSecondaryJunctions", () => p.SupportSecondaryJunctions());
        if (!walls) p.Timed("FinaliseColumns", () => p.FinaliseColumns());
        if (!walls) p.Timed("FrameFinalColumns", () => p.FrameFinalColumns());
        if (!walls) p.Timed("CarryOnCantilevers", () => p.CarryOnCantilevers());
        p.Timed("Settle", () => p.Settle());
        if (!walls) p.Timed("FrameOpenings", () => p.FrameOpenings());
        p.Timed("HoldOut", () => p.HoldOut(memory?.Suppressed, fromInput));
        p.Timed("FoundationActions", () => {
            // StandsOnGround is passed as a callback to decide which columns stand on the ground.
            p.FoundationActions = FoundationResolver.Resolve(scope, foundations, generateFoundations, drawnAlready, p.FoundationLevel?.Z, p.StandsOnGround);
            p.FoundationActions.AddRange(ExistingStructure.FitFoundations(scope, model, drawnAlready));
            if (walls && generateFoundations)
                p.FoundationActions.AddRange(WallFootings.Add(scope, p.WallLines, p.FoundationLevel?.Z));
        });
        // Unsupported columns are removed after the foundations are placed.
        p.Timed("RemoveUnsupportedColumns", () => p.RemoveUnsupportedColumns());
        p.Timed("SizeMembers", () => p.SizeMembers());
        p.Timed("DropRepeatedActions", () => p.DropRepeatedActions());
        // Naming runs last, so every action text refers to the final tags.
        p.Timed("NameStably", () => p.NameStably(fromInput, memory));
        return p;
    }

    /// <summary>
    /// The step name is reported before the action runs. A step that throws leaves no timing entry.
    /// </summary>
    private void Timed(string step, Action action) {
        _onStep?.Invoke(step);
        var watch = Stopwatch.StartNew();
        action();
        StepTimings.Add((step, watch.ElapsedMilliseconds));
    }

    /// <summary>Takes out the new members the user removed before, unless they carry a load.</summary>
    private void HoldOut(List<PlacedMember> suppressed, HashSet<PlacedMember> fromInput) {
        if (suppressed == null || suppressed.Count == 0) return;
        var slabs = _scope.Where(m => m.Type == PlacedMemberType.Slab).ToList();
        // Only members the run created can be held out; members from the input are never matched.
        var matched = _scope.Where(m => !fromInput.Contains(m) && suppressed.Any(s => StableTags.SameMember(s, m))).ToList();
        int removed = 0;
        foreach (var m in matched) {
            var held = suppressed.First(x => StableTags.SameMember(x, m));
            // A beam that carries a load stays, and the held-out entry explains why.
            string carries = LoadCarried(m, slabs);
            if (carries != null) {
                HeldOut.Add(new ColumnPlacementResolver.Action { Member = held.Tag ?? "", What = "kept, not held out: it carries " + carries + ", so removing it is no fix — where its span is too long or it is too deep, put a column under it" });
            } else {
                _scope.Remove(m);
                removed++;
                HeldOut.Add(new ColumnPlacementResolver.Action { Member = held.Tag ?? "", What = "not placed: removed with 'edits' (put back with restore: [\"" + held.Tag + "\"])" });
            }
        }
        // The remaining beams are settled again after anything was removed.
        if (removed > 0) Settle();
    }

    /// <summary>What a beam carries, or null when it carries nothing that keeps it.</summary>
    private string LoadCarried(PlacedMember m, List<PlacedMember> slabs) {
        // Non-beams and beams whose axis TryAxis cannot find carry nothing here.
        if (m.Type != PlacedMemberType.Beam || !TryAxis(m, out bool alongX, out double at, out double from, out double to)) return null;
        double z = BeamZ(m);
        // An edge beam is kept first. Next a wall standing on the beam keeps it. A wall below
        // keeps it only when WallNeedsBeamAlong holds.
        if (EdgeOrOpeningBeam(m, slabs) == "edge") return "the slab's edge";
        var wall = WallForBeamLine(alongX, at, from, to, z, WallLines, out bool wallAbove, false);
        if (!wall.HasValue) return null;
        if (wallAbove) return "the wall standing on it";
        return WallNeedsBeamAlong(wall.Value, z, slabs) ? (wall.Value.IsStructural ? "the load-bearing wall under it" : "the edge wall under it") : null;
    }

    /// <summary>Gives the members their stable tags and rewrites every action list to name them by those tags.</summary>
    private void NameStably(HashSet<PlacedMember> fromInput, LayoutMemory memory) {
        var renames = StableTags.Assign(_scope, fromInput, memory);
        Regex pattern = StableTags.Pattern(renames);
        if (pattern != null) {
            // Goes over the engine's public List<> properties, by reflection, whose item type has
            // a Member or What string. Every readable, writable string property of each item is
            // rewritten, not only those two.
            foreach (var list in GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>))) {
                var texts = list.PropertyType.GetGenericArguments()[0].GetProperties().Where(f => f.PropertyType == typeof(string) && f.CanRead && f.CanWrite).ToList();
                if (!texts.Any(f => f.Name == "Member" || f.Name == "What")) continue;
                if (!(list.GetValue(this) is IEnumerable items)) continue;
                foreach (object item in items)
                    foreach (var text in texts) {
                        if (text.GetValue(item) is string value) text.SetValue(item, StableTags.Rewrite(value, renames, pattern));
                    }
            }
        }
        // Changes is filled only when the memory holds a previous run.
        if (memory != null && memory.Previous.Count > 0) Changes = StableTags.Diff(memory.Previous, _scope);
    }

    private void ReadModel(ModelSnapshot model) {
        Model = model;
        AllWallLines = model.Walls.ToList();
        FloorFootprints = model.Floors.ToList();
        // Only non-roof floors give outlines; the stair and shaft voids are appended at the end of
        // this method.
        RealOutlines = FloorFootprints.Where(f => !f.IsRoof).Select(f => f.Outline).ToList();
        WallCover = UncoveredWalls.Classify(AllWallLines, FloorFootprints);
        // Rules apply only to the walls a floor covers.
        WallLines = WallCover.Covered;
        WallOpenings = UncoveredWalls.OpeningsOnCoveredWalls(model.Openings.ToList(), AllWallLines, WallCover);
        var steps = model.LowSteps();
        // The low steps are dropped from both stair lists by index, so StairFootprints and
        // StairInfo stay aligned.
        StairFootprints = model.StairFootprints.Where((_, i) => !steps.Contains(i)).ToList();
        StairInfo = model.Stairs.Where((_, i) => !steps.Contains(i)).ToList();
        SlabLevels = model.Levels.ToList();
        FoundationLevel = model.FoundationLevel;
        var oversized = model.OversizedShafts();
        // The oversized shafts are dropped from both shaft lists by index, in the same way.
        ShaftFootprints = model.ShaftFootprints.Where((_, i) => !oversized.Contains(i)).ToList();
        ShaftTops = model.ShaftTops.Where((_, i) => !oversized.Contains(i)).ToList();
        _slabVoids = VoidsFrom(StairFootprints, StairInfo, ShaftFootprints, ShaftTops);
        // Stairs and shafts inside the building are voids in the floors.
        var floorOutlines = RealOutlines.ToList();
        RealOutlines.AddRange(StairFootprints.Concat(ShaftFootprints)
            .Where(v => v != null && v.Count >= 3 && !IsExternalStair(v, floorOutlines) && StairIsInsideBuilding(v, floorOutlines))
            .Select(v => AsVoidOutline(v.ToList())));
    }

    private void PrepareMembers() {
        foreach (var column in _scope.Where(m => m.Type == PlacedMemberType.Column)) NormalizeRotation(column);
        DropDegenerateBeams("its start and end are the same point — nothing to draw");
        // _slabsFromFloors starts here; ResolveSlabs puts it in front of the slab actions.
        _slabsFromFloors = SlabResolver.MarkOnGrade(_scope, Model.IsGroundSlabLevel, _drawnAlready);
        _slabsFromFloors.AddRange(SlabResolver.TakeOutlinesFromFloors(_scope, Model.SlabFloors, _drawnAlready));
        _slabsFromFloors.AddRange(SlabResolver.SnapToLevels(_scope, SlabLevels.Concat(Model.LocalRoofLevels()).ToList(), _drawnAlready));
        _slabsFromFloors.AddRange(SlabResolver.SizeOnGrade(_scope, Model.SlabFloors, _drawnAlready));
        UncoveredRemovals = UncoveredWalls.RemoveMembers(_scope, WallCover, _drawnAlready);
        // The column turns are kept for ResolveColumns, which puts them in front of
        // ColumnPlacement.
        _turned = ColumnPlacementResolver.TurnWithWalls(_scope, WallLines, RealOutlines, WallOpenings, _drawnAlready);
    }
}
}
