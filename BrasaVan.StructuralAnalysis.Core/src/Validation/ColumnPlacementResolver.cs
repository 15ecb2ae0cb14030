/*
 * Gives the column placement passes one static entry point and forwards every call unchanged to a
 * static method in the ColumnPlacement namespace. Each method returns that method's result, with
 * no checks or changes of its own. The same members list, wall lines, floor outlines, openings,
 * stair data and optional keep collection are passed to each pass. Most passes hand back a list of
 * Action records describing what they changed, and Resolve also reports opening counts through an
 * OpeningCheck. The public constants are tuning values shared by those passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Seats every vertical structural column: flush to a wall frame, clear
    /// of every window and door opening, and standing vertically on a real
    /// floor up to its top. Each entry point hands its work to one of the
    /// placement passes in the ColumnPlacement namespace.
    /// </summary>
    public static class ColumnPlacementResolver
    {
        /// <summary>
        /// How far a column may translate in x or y in the scored candidate
        /// search.
        /// </summary>
        public const double MaxRoomMoveM = 5.0;

        /// <summary>
        /// Search radius along a window's long axis when clearing a column
        /// off the opening.
        /// </summary>
        public const double MaxOpeningSearchM = 3.0;

        /// <summary>
        /// How far a column may be moved onto the nearest wall line when it
        /// sits off the wall.
        /// </summary>
        public const double MaxAlignM = 0.60;

        /// <summary>
        /// Share of its own footprint length a winning candidate's
        /// verticality gain must reach, or the move is refused.
        /// </summary>
        public const double MinTurnGainShare = 0.05;

        /// <summary>
        /// Share of the footprint the tuck fallback's gain must reach.
        /// </summary>
        public const double MinTuckGainShare = 0.02;

        /// <summary>
        /// Gain share used by the final pass.
        /// </summary>
        public const double FinalTurnGainShare = 0.02;

        /// <summary>
        /// This and the following limits are public const fields, so C# compiles their values into
        /// every assembly that reads them; after changing one, rebuild any dependent assembly or it
        /// keeps the old number.
        /// </summary>
        public const double CopyReachM = 1.0;

        public const double MaxInsideShiftM = 3.0;

        public const double MaxCornerProudM = 0.15;

        public const double MaxRepeatSlideM = 1.2;

        public const double WallAngleToleranceDeg = 3.0;

        public const double EndSnapM = 0.6;
        /// <summary>
        /// Forwards to LooseColumns.MoveIntoWalls. This pass takes stairs and stair info but no
        /// floor outlines or openings, unlike most entries here. When keep is omitted it stays null
        /// and is passed on as null.
        /// </summary>
        public static List<Action> MoveLooseColumnsIntoWalls(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep = null)
            => ColumnPlacement.LooseColumns.MoveIntoWalls(members, walls, stairs, stairInfo, keep);

        /// <summary>
        /// Forwards to AngledColumns.TurnWithWalls. Here keep has no default and must be supplied,
        /// and no stair data is passed.
        /// </summary>
        public static List<Action> TurnWithWalls(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening>
                openings,
            ICollection<PlacedMember> keep)
            => ColumnPlacement.AngledColumns.TurnWithWalls(members, walls, realFloorOutlines, openings, keep);

        /// <summary>
        /// Re-seat every vertical structural column. <paramref name="realFloorOutlines"/> is
        /// the union of every floor's slab outlines.
        /// </summary>
        public static List<Action> Resolve(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            ICollection<PlacedMember> keep,
            out OpeningCheck check)
            => Resolve(members, walls, realFloorOutlines, openings, keep, 0, out check);

        /// <summary>
        /// Re-seat every vertical structural column;
        /// <paramref name="minSpacingM"/> keeps the re-seated columns that far
        /// off the existing ones.
        /// </summary>
        public static List<Action> Resolve(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            ICollection<PlacedMember> keep,
            double minSpacingM,
            out OpeningCheck check)
            => ColumnPlacement.AfterSnapPass.Run(members, walls, realFloorOutlines, openings, keep, minSpacingM, out check);

        /// <summary>
        /// Final stage: keep every shaft's footprint inside the real floor
        /// outlines.
        /// </summary>
        public static List<Action> KeepInsideBuilding(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            ICollection<PlacedMember> keep,
            double minSpacingM)
            => ColumnPlacement.EnvelopeFit.KeepInside(members, walls, realFloorOutlines, openings, keep, minSpacingM);

        /// <summary>
        /// Repeats seated columns on the storeys above at the same X/Y.
        /// `keep` as in Resolve.</summary>
        public static List<Action> RepeatColumnsAcrossStoreys(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double minSpacingM,
            ICollection<PlacedMember> keep = null,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors = null,
            IReadOnlyList<double> localTops = null)
            => ColumnPlacement.StoreyRepetition.Run(members, walls, realFloorOutlines, openings, stairs, stairInfo, minSpacingM, keep, floors, localTops);

        /// <summary>
        /// Repeats only the given columns on the storeys above.</summary>
        public static List<Action> RepeatNewColumnsAcrossStoreys(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double minSpacingM,
            ICollection<PlacedMember> keep,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<double> localTops,
            IEnumerable<PlacedMember> added)
            => ColumnPlacement.StoreyRepetition.RunFor(members, walls, realFloorOutlines, openings, stairs,
                   stairInfo, minSpacingM, keep, floors, localTops, added);
        /// <summary>
        /// The resolver's final alignment stage.
        /// </summary>
        public static List<Action> AlignAndOrientFinal(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors = null,
            IReadOnlyList<double> localTops = null)
            => ColumnPlacement.FinalAlignment.Run(members, walls, realFloorOutlines, openings, stairs, stairInfo, keep, minSpacingM, floors, localTops);

        /// <summary>
        /// Forwards to FinalFlush.Run. Its parameter order has keep before minSpacingM, as in
        /// Resolve and the stack passes. RepeatColumnsAcrossStoreys puts minSpacingM before keep,
        /// so check the order when moving arguments between these calls.
        /// </summary>
        public static List<Action> FlushFinal(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM)
            => ColumnPlacement.FinalFlush.Run(members, walls, realFloorOutlines, openings, stairs, stairInfo, keep, minSpacingM);

        /// <summary>
        /// Forwards to StackAlignment.Run. It has the same eight parameters in the same order as
        /// FlushFinal and FollowColumnBelow.
        /// </summary>
        public static List<Action> AlignStacks(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM)
            => ColumnPlacement.StackAlignment.Run(members, walls, realFloorOutlines, openings, stairs, stairInfo, keep, minSpacingM);

        /// <summary>
        /// Forwards to StackAlignment.FollowColumnBelow. This is the same class as AlignStacks with
        /// an identical parameter list, so both calls can be fed from one set of arguments.
        /// </summary>
        public static List<Action> FollowColumnBelow(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM)
            => ColumnPlacement.StackAlignment.FollowColumnBelow(members, walls, realFloorOutlines, openings, stairs, stairInfo, keep, minSpacingM);

        /// <summary>
        /// Forwards to AfterSnapPass.RemoveDuplicates, the class that also runs Resolve. It needs
        /// only the members, the wall lines and keep, with no outlines, openings or stairs.
        /// </summary>
        public static List<Action> RemoveDuplicates(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            ICollection<PlacedMember> keep)
            => ColumnPlacement.AfterSnapPass.RemoveDuplicates(members, walls, keep);

        /// <summary>
        /// Forwards to WallEndColumns.TryAddAtWallEnd and returns a single PlacedMember, not an
        /// Action list. The column is described by a wall end point (endX, endY), a direction (ux,
        /// uy), base and top heights, width and depth, a tag and a reason. rotationDeg defaults to
        /// 0 when omitted. It is internal, so only code in this assembly can add columns this way.
        /// </summary>
        internal static PlacedMember TryAddColumnAtWallEnd(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double minSpacingM,
            double endX, double endY, double ux, double uy,
            double baseZ, double topZ, double w, double d,
            string tag, string reason, double rotationDeg = 0)
            => ColumnPlacement.WallEndColumns.TryAddAtWallEnd(members, walls, realFloorOutlines, openings, stairs, stairInfo,
                   minSpacingM, endX, endY, ux, uy, baseZ, topZ, w, d, tag, reason, rotationDeg);

        /// <summary>
        /// Forwards to WallEndColumns.TryAddInCrossingWall. Unlike TryAddColumnAtWallEnd, it takes
        /// the owning WallLine and an end point as a Vec3 instead of coordinates and a direction,
        /// and it has no rotation argument.
        /// </summary>
        internal static PlacedMember TryAddColumnInCrossingWall(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double minSpacingM,
            StructuralLayoutValidator.WallLine own,
            Vec3 end,
            double baseZ, double topZ, double w, double d,
            string tag, string reason)
            => ColumnPlacement.WallEndColumns.TryAddInCrossingWall(members, walls, realFloorOutlines, openings, stairs, stairInfo,
                   minSpacingM, own, end, baseZ, topZ, w, d, tag, reason);

        /// <summary>
        /// Forwards to CantileverRootColumns.Run. This is the only entry that takes an upper limit,
        /// maxSpacingM, alongside minSpacingM. It also takes the cantilever regions from the Slabs
        /// namespace.
        /// </summary>
        public static List<Action> SupportCantileverRoots(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM,
            double maxSpacingM,
            IReadOnlyList<Slabs.CantileverRegion> cantilevers)
            => ColumnPlacement.CantileverRootColumns.Run(members, walls, realFloorOutlines, openings, stairs, stairInfo,
                   keep, minSpacingM, maxSpacingM, cantilevers);

        /// <summary>
        /// Forwards to StairCornerColumns.Run with the standard eight-argument set: members, walls,
        /// outlines, openings, stairs, stair info, keep and minimum spacing.
        /// </summary>
        public static List<Action> SupportStairCorners(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM)
            => ColumnPlacement.StairCornerColumns.Run(members, walls, realFloorOutlines, openings, stairs, stairInfo, keep, minSpacingM);

        /// <summary>
        /// Forwards to JunctionColumns.Run. everyStorey defaults to false and is passed through
        /// unchanged.
        /// </summary>
        public static List<Action> SupportSecondaryJunctions(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            double minSpacingM,
            bool everyStorey = false)
            => ColumnPlacement.JunctionColumns.Run(members, walls, realFloorOutlines, openings, stairs, stairInfo, keep, minSpacingM, everyStorey);

        /// <summary>
        /// This and the following internal helpers forward to PlacementCommon, so code in this
        /// assembly can reach the shared queries through the resolver. InStairVoid tests the point
        /// (x, y) for column c against the stair outlines and stair info.
        /// </summary>
        internal static bool InStairVoid(PlacedMember c, double x, double y,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
            => ColumnPlacement.PlacementCommon.InStairVoid(c, x, y, stairs, stairInfo);

        /// <summary>
        /// Returns whatever PlacementCommon.ColumnBelow finds for c among members.
        /// </summary>
        internal static PlacedMember ColumnBelow(PlacedMember c, IReadOnlyList<PlacedMember> members)
            => ColumnPlacement.PlacementCommon.ColumnBelow(c, members);

        /// <summary>
        /// Returns whatever PlacementCommon.ColumnContinued finds for c among members.
        /// </summary>
        internal static PlacedMember ColumnContinued(PlacedMember c, IReadOnlyList<PlacedMember> members)
            => ColumnPlacement.PlacementCommon.ColumnContinued(c, members);

        /// <summary>
        /// Forwards the pair unchanged to PlacementCommon.StackedAtAJoint.
        /// </summary>
        internal static bool StackedAtAJoint(PlacedMember a, PlacedMember b)
            => ColumnPlacement.PlacementCommon.StackedAtAJoint(a, b);

        /// <summary>
        /// Forwards the pair unchanged to PlacementCommon.SameStorey.
        /// </summary>
        internal static bool SameStorey(PlacedMember a, PlacedMember b)
            => ColumnPlacement.PlacementCommon.SameStorey(a, b);

        /// <summary>
        /// Unlike the public entries, this takes outlines as a concrete
        /// List&lt;List&lt;Vec3&gt;&gt;, so callers holding an IReadOnlyList must convert it first.
        /// </summary>
        internal static bool Inside(double x, double y, List<List<Vec3>> outlines)
            => ColumnPlacement.PlacementCommon.Inside(x, y, outlines);

        /// <summary>
        /// Forwards to ColumnMover.FlushOntoWalls and returns nothing. It works on WallFrame
        /// objects rather than wall lines alone, and frames and outlines must be concrete lists.
        /// self and members are optional and are passed on as null when left out.
        /// </summary>
        internal static void FlushOntoWalls(PlacedMember p,
            List<StructuralLayoutValidator.WallFrame> frames,
            List<List<Vec3>> outlines,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            PlacedMember self = null,
            List<PlacedMember> members = null)
            => ColumnPlacement.ColumnMover.FlushOntoWalls(p, frames, outlines, walls, self, members);

        /// <summary>
        /// Forwards to ColumnMover.FlushRotated and returns nothing. It takes only the column, the
        /// wall lines and the outlines.
        /// </summary>
        internal static void FlushRotated(PlacedMember c,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> outlines)
            => ColumnPlacement.ColumnMover.FlushRotated(c, walls, outlines);

        /// <summary>
        /// One change a pass made to a member.
        /// </summary>
        public sealed class Action
        {
            /// <summary>
            /// Starts as an empty string, so reading it gives null only if a caller assigns null
            /// explicitly.
            /// </summary>
            public string Member { get; set; } = "";
            /// <summary>
            /// Starts as an empty string, for the same reason as Member.
            /// </summary>
            public string What { get; set; } = "";
        }

        /// <summary>
        /// Counts from the opening check that follows a resolve.
        /// </summary>
        public sealed class OpeningCheck
        {
            /// <summary>
            /// Filled by AfterSnapPass.Run and returned through Resolve's out parameter. On an
            /// OpeningCheck newly created by a caller, this and the other counters start at zero.
            /// </summary>
            public int WindowsChecked { get; set; }
            /// <summary>
            /// Held apart from WindowsChecked, so windows and the wider set of openings are counted
            /// separately.
            /// </summary>
            public int OpeningsChecked { get; set; }
            /// <summary>
            /// A count of columns, kept apart from the opening counts above.
            /// </summary>
            public int ColumnsChecked { get; set; }
            /// <summary>
            /// An integer counter kept beside the Remaining list. Nothing in this class ties the
            /// two together, so do not assume it equals Remaining.Count.
            /// </summary>
            public int ConflictsRemaining { get; set; }
            /// <summary>
            /// Starts as a new empty list, so callers can add to it or enumerate it without a null
            /// check.
            /// </summary>
            public List<string> Remaining { get; set; } = new List<string>();
        }
    }
}
