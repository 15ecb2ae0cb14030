using System;
using System.Collections.Generic;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation;

/// <summary>
/// Repairs broken beam connectivity, running these passes in order:
/// <list type="bullet">
/// <item>merging collinear beams;</item>
/// <item>splitting beams where they cross or meet at a junction;</item>
/// <item>joining a beam that runs beside another;</item>
/// <item>closing corners, including cantilever corners;</item>
/// <item>repairing beam ends;</item>
/// <item>repairing the load path.</item>
/// </list>
/// </summary>
public static class BeamConnectivityResolver
{
    /// <summary>Most a beam end may be moved (m).</summary>
    public const double MaxEndMoveM = 1.50;

    /// <summary>Widest gap the repair will close (m).</summary>
    public const double MaxGapCloseM = 0.50;

    /// <summary>Beside-beam merge's coordinate agreement (m).</summary>
    public const double ParallelMergeM = 0.50;

    /// <summary>One thing the resolver did.</summary>
    public sealed class Action
    {
        public string Member { get; set; } = "";
        public string What { get; set; } = "";
    }

    /// <summary>Repairs <paramref name="members"/> and reports what it did.</summary>
    public static List<Action> Resolve(
        List<PlacedMember> members,
        IReadOnlyList<WallLine> walls,
        ICollection<PlacedMember> keep = null,
        IReadOnlyList<VerticalVoid> voids = null)
    {
        var log = new List<Action>();
        // A null member list gives an empty log, and no pass runs.
        if (members == null) return log;

        // True only for members in the keep set, so with a null keep no member counts.
        var canMove = new Func<PlacedMember, bool>(m => keep != null && keep.Contains(m));

        // The passes run in this fixed order on the same list, so each pass sees what the earlier
        // ones changed.
        BeamConnectivity.CollinearMerge.Run(members, walls, canMove, log, voids);
        BeamConnectivity.CrossingSplit.Run(members, walls, canMove, log);
        BeamConnectivity.BesideBeam.Run(members, walls, canMove, log);
        BeamConnectivity.CornerClosure.Run(members, walls, canMove, log, voids);
        BeamConnectivity.CornerClosure.CantileverCorners(members, walls, canMove, log, voids);
        BeamConnectivity.EndRepair.Run(members, walls, canMove, log, voids: voids);
        BeamConnectivity.LoadPath.Run(members, walls, canMove, log, true, voids);
        return log;
    }

    /// <summary>
    /// Load-path repair only, for the last connectivity pass.
    /// </summary>
    public static List<Action> DropFloating(
        List<PlacedMember> members,
        IReadOnlyList<WallLine> walls,
        ICollection<PlacedMember> keep = null,
        IReadOnlyList<VerticalVoid> voids = null)
    {
        var log = new List<Action>();
        if (members == null) return log;
        // "New framing" here = the keep set, existing beams, and framing that was just made.
        var newFraming = new Func<PlacedMember, bool>(m =>
            (keep != null && keep.Contains(m)) || ExistingBeams.Is(m) || WallBearingFraming.IsJustMade(m));
        // Same load-path pass as in Resolve, but the predicate also takes existing beams and
        // just-made framing, and the flag is false.
        BeamConnectivity.LoadPath.Run(members, walls, newFraming, log, false, voids);
        return log;
    }

    /// <summary>
    /// True only when both beams sit in walls, neither end of a's wall lies within 0.1 of b's wall,
    /// and a's wall is set off b's wall line.
    /// </summary>
    internal static bool OwnWalls(PlacedMember a, PlacedMember b, IReadOnlyList<WallLine> walls)
    {
        var wa = StructuralLayoutValidator.WallBeamSitsIn(a, walls);
        var wb = StructuralLayoutValidator.WallBeamSitsIn(b, walls);
        // A beam that sits in no wall never counts as having its own wall.
        if (wa == null || wb == null) return false;
        var (A, B) = (wa.Value, wb.Value);
        bool aKnit = DistanceToSegment(A.A, B.A, B.B) <= 0.1 || DistanceToSegment(A.B, B.A, B.B) <= 0.1;
        // If a's wall meets b's wall at an end, the two walls are treated as one run, not separate
        // walls.
        if (aKnit) return false;
        double perp = Math.Abs((A.A.X - B.A.X) * (B.B.Y - B.A.Y) - (A.A.Y - B.A.Y) * (B.B.X - B.A.X))
                      / Math.Max(1e-9, Dist2(B.A, B.B));
        return perp > 0.1;
    }
}
