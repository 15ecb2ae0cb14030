using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout {
/// <summary>The engine's inputs, gathered once.</summary>
public sealed partial class StructuralLayoutEngine {

        /// <summary>The foundation level from the model, when it has one.</summary>
        public (double Z, string Name)? FoundationLevel { get; private set; }

        /// <summary>The smallest and the largest column spacing of this run.</summary>
        public (double Min, double Max) Spacing {
            // The order is (smallest, largest), the same order the constructor reads the pair in.
            get => (_minColumnSpacing, _maxColumnSpacing);
        }

        /// <summary>
        /// Validate passes these room outlines to the validator as they come from the model.
        /// </summary>
        public List<List<Models.Vec3>> RoomBoundaries {
            get => Model.RoomBoundaries;
        }

        /// <summary>
        /// Slab actions taken while the members are prepared. ResolveSlabs puts them at the head of
        /// SlabActions, so they are listed in the order they happened.
        /// </summary>
        private List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution.SlabResolver.Action> _slabsFromFloors = new List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution.SlabResolver.Action>();

        /// <summary>
        /// The stair and shaft voids, built in ReadModel from the filtered stair and shaft lists.
        /// The trimmer, the connectivity resolver, the beam rules and the opening framing all take
        /// this list. The wall-bearing connectivity pass passes null in its place.
        /// </summary>
        private List<StructuralLayoutValidator.VerticalVoid> _slabVoids = new List<StructuralLayoutValidator.VerticalVoid>();

        /// <summary>The building's walls, read from the model.</summary>
        public List<StructuralLayoutValidator.WallLine> AllWallLines { get; private set; } = new List<StructuralLayoutValidator.WallLine>();

        /// <summary>Walls the structure stands on. Rules (beams, columns on walls) are applied to these only.</summary>
        public List<StructuralLayoutValidator.WallLine> WallLines { get; private set; } = new List<StructuralLayoutValidator.WallLine>();

        /// <summary>The model's floors and roofs.</summary>
        public List<StructuralLayoutValidator.FloorFootprint> FloorFootprints { get; private set; } = new List<StructuralLayoutValidator.FloorFootprint>();

        /// <summary>Levels of the storey slabs, from the model. Empty when none are in the model.</summary>
        public List<double> SlabLevels { get; private set; } = new List<double>();

        /// <summary>Outlines of the floors that are not roofs, then the void outlines of the stairs and shafts inside the building.</summary>
        public List<List<Models.Vec3>> RealOutlines { get; private set; } = new List<List<Models.Vec3>>();

        /// <summary>Which walls a floor covers; WallLines holds the covered ones.</summary>
        public UncoveredWalls.Split WallCover { get; private set; } = null;

        /// <summary>Wall openings that lie on a covered wall.</summary>
        public List<StructuralLayoutValidator.WallOpening> WallOpenings { get; private set; } = new List<StructuralLayoutValidator.WallOpening>();

        /// <summary>Outlines of the stairs, without the low steps.</summary>
        public List<List<Models.Vec3>> StairFootprints { get; private set; } = new List<List<Models.Vec3>>();

        /// <summary>The stairs, in the order of StairFootprints.</summary>
        public List<StructuralLayoutValidator.StairInfo> StairInfo { get; private set; } = new List<StructuralLayoutValidator.StairInfo>();

        /// <summary>Outlines of the shafts, without the oversized ones.</summary>
        public List<List<Models.Vec3>> ShaftFootprints { get; private set; } = new List<List<Models.Vec3>>();

        /// <summary>The top level of each shaft in ShaftFootprints.</summary>
        public List<double> ShaftTops { get; private set; } = new List<double>();

        /// <summary>Members removed along with the walls no floor covers.</summary>
        public List<UncoveredWalls.Action> UncoveredRemovals { get; private set; } = new List<UncoveredWalls.Action>();

        /// <summary>Columns moved out of stair openings, and beams split where they cross one.</summary>
        public List<StairStructureResolver.Action> StairActions { get; private set; } = new List<StairStructureResolver.Action>();

        /// <summary>
        /// Column moves, additions and removals from every column step, in run order.
        /// DropRepeatedActions keeps one of any two entries whose JSON is identical.
        /// </summary>
        public List<ColumnPlacementResolver.Action> ColumnPlacement { get; private set; } = new List<ColumnPlacementResolver.Action>();

        /// <summary>
        /// Set only by ResolveColumns, so it stays empty in wall-bearing mode.
        /// </summary>
        public List<ColumnWallSnapper.Correction> Corrections { get; private set; } = new List<ColumnWallSnapper.Correction>();

        public ColumnWallSnapper.Diagnostics SnapDiag { get; private set; } = null;

        /// <summary>
        /// Set only by ResolveColumns, so it stays empty in wall-bearing mode.
        /// </summary>
        public List<ExternalStairColumns.Removal> StairRemovals { get; private set; } = new List<ExternalStairColumns.Removal>();

        /// <summary>What the column placement found about the wall openings.</summary>
        public ColumnPlacementResolver.OpeningCheck OpeningCheck { get; private set; } = null;

        public List<BeamAxisAligner.Adjustment> BeamAxis { get; private set; } = new List<BeamAxisAligner.Adjustment>();

        public List<BeamColumnTrimmer.Correction> BeamTrims { get; private set; } = new List<BeamColumnTrimmer.Correction>();

        /// <summary>
        /// Besides the resolver's actions, this also lists the degenerate, stub and duplicate beams
        /// this engine removes.
        /// </summary>
        public List<BeamConnectivityResolver.Action> BeamConnectivity { get; private set; } = new List<BeamConnectivityResolver.Action>();

        public List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution.SlabResolver.Action> SlabActions { get; private set; } = new List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution.SlabResolver.Action>();

        public List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses.RecessedAreas.Outcome> Recesses { get; private set; } = new List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses.RecessedAreas.Outcome>();

        public List<BeamRulesResolver.Action> BeamRules { get; private set; } = new List<BeamRulesResolver.Action>();

        /// <summary>The cantilevered parts of the floors, found when the beam rules run.</summary>
        public List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.CantileverRegion> Cantilevers { get; private set; } = new List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.CantileverRegion>();

        public List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings.OpeningFraming.Action> OpeningFramingActions { get; private set; } = new List<BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings.OpeningFraming.Action>();

        public List<BeamRulesResolver.Sizing> BeamSizing { get; private set; } = new List<BeamRulesResolver.Sizing>();

        /// <summary>
        /// The resolver's actions come first, then the fits to the existing structure. The wall
        /// footings are added last, and only in wall-bearing mode with foundations generated.
        /// </summary>
        public List<FoundationResolver.Action> FoundationActions { get; private set; } = new List<FoundationResolver.Action>();

        /// <summary>The slab_system preset in force this run, by key.</summary>
        public string SlabSystemKey { get; private set; } = "";

        /// <summary>
        /// Copied from Settings only in SizeMembers. Until that step has run, this is null and the
        /// two keys are empty.
        /// </summary>
        public SlabSystemRule SlabSystem { get; private set; } = null;

        /// <summary>How the slab levels are taken. Kept here so Validate checks the deliverable with the same rule the engine applied.</summary>
        public string SlabLevelMode { get; private set; } = "";

        /// <summary>The building being laid out, as a neutral snapshot.</summary>
        public ModelSnapshot Model { get; private set; } = null;

        public StructuralLayoutOptions Settings { get; private set; } = null;

        public string SnapshotId { get; set; } = "";

        public LayoutStrategy Strategy { get; private set; } = LayoutStrategy.Standard;

        /// <summary>What each candidate strategy scored when the run had a choice to make, in the order they were tried. Empty when the strategy was already known.</summary>
        public List<string> StrategyScores { get; private set; } = new List<string>();

        /// <summary>
        /// RunAs sets this and Strategy to the same value. The steps read their switches from this
        /// field.
        /// </summary>
        private LayoutStrategy _strategy = LayoutStrategy.Standard;

        /// <summary>How long each step took, in the order they ran, so a slow run arrives already explained.</summary>
        public List<(string Step, long Ms)> StepTimings { get; } = new List<(string Step, long Ms)>();

        /// <summary>What changed against the previous run, by stable tag.</summary>
        public List<StableTags.Change> Changes { get; private set; } = new List<StableTags.Change>();

        /// <summary>Members the user removed with 'edits', and those kept because they carry a load.</summary>
        public List<ColumnPlacementResolver.Action> HeldOut { get; private set; } = new List<ColumnPlacementResolver.Action>();

        /// <summary>False when Settle ran out of passes before the members stopped changing.</summary>
        public bool Settled { get; private set; } = true;

        /// <summary>
        /// Columns turned with the walls in PrepareMembers. ResolveColumns lists them in
        /// ColumnPlacement after the uncovered-wall removals.
        /// </summary>
        private List<ColumnPlacementResolver.Action> _turned = new List<ColumnPlacementResolver.Action>();

        /// <summary>The members still changing in the last pass of a Settle that did not settle.</summary>
        public List<string> Unsettled { get; private set; } = new List<string>();

        /// <summary>How many Settle passes the run took in all.</summary>
        public int SettlePasses { get; private set; }
    }
}
