using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamConnectivity;

/// <summary>
/// Drops a beam that runs <i>beside</i> another beam on the same line. The other beam is
/// parallel, at most 0.75 m away and covers its stretch. The dropped beam carries nothing
/// of its own. Two such beams are offered as framing for one strip of slab, so the sweep
/// removes one of them. It keeps the one that carries a wall or is the longer.
/// </summary>
internal static class BesideBeam
{
    private const double MinApartM = 0.1; // closer than this they are one beam

    public static void Run(List<PlacedMember> members,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls, Func<PlacedMember, bool> locked,
        List<BeamConnectivityResolver.Action> log)
    {
        bool changed = true;

        while (changed)
        {
            changed = false;
            List<PlacedMember> beams = ConnectivityCommon.Beams(members);
            List<PlacedMember> columns = ConnectivityCommon.Columns(members);
            foreach (PlacedMember b in beams)
            {
                if (!(Removable(b, locked) && !CarriesAWall(b, walls) && !ColumnUnderIt(b, columns))
                    || HoldsAnEnd(b, beams, columns, walls)) continue;
                (PlacedMember other, double gap)? beside = Beside(b, beams, walls);
                if (beside is null) continue;
                members.Remove(b);
                log.Add(new BeamConnectivityResolver.Action
                {
                    Member = ConnectivityCommon.Tag(b),
                    What = $"removed: it runs beside beam {ConnectivityCommon.Tag(beside.Value.other)}, "
                        + $"{ConnectivityCommon.R(beside.Value.gap)} m away, along the same stretch and carries no wall of its own — "
                        + "one beam frames that strip, not two side by side"
                });
                changed = true;
                // Rebuild the lists after every removal, because the old beam list still holds the
                // removed beam. The sweep ends after a pass that removes nothing.
                break;
            }
        }
    }

    private static bool Removable(PlacedMember b, Func<PlacedMember, bool> locked)
        => !locked(b) && !ExistingBeams.Is(b) && !StructuralLayoutValidator.IsCantileverBeam(b)
        && !StructuralLayoutValidator.IsCantileverEdgeBeam(b)
        && !WallBearingFraming.IsJustMade(b);

    private static bool CarriesAWall(PlacedMember b, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        => StructuralLayoutValidator.TryAxis(b, out bool along, out double at, out double tMin, out double tMax)
        && StructuralLayoutValidator.WallForBeamLine(along, at, tMin, tMax,
            StructuralLayoutValidator.BeamZ(b), walls, out _) is not null;

    private static bool ColumnUnderIt(PlacedMember b, List<PlacedMember> columns)
        => columns.Any(c =>
        {
            if (!StructuralLayoutValidator.TryAxis(b, out bool along, out double across, out double tMin, out double tMax))
                return true;
            double c0 = along ? c.Start.X : c.Start.Y;
            Vec3 end = along ? new Vec3(c0, across, b.Start.Z) : new Vec3(across, c0, b.Start.Z);
            // Columns within 0.3 m of either end of b do not count, only those clearly under its
            // span.
            return c0 > tMin + 0.3 && c0 < tMax - 0.3 && StructuralLayoutValidator.ColumnCarriesBeamEnd(c, end, 0.05);
        });

    private static bool HoldsAnEnd(PlacedMember b, List<PlacedMember> beams,
        List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        => beams.Any(o => !ReferenceEquals(o, b) && new[] { o.Start, o.End }.Any(e =>
            StructuralLayoutValidator.BeamCarriesBeamEnd(b, o, e)
            && !StructuralLayoutValidator.EndOnVerticalSupport(e, columns, walls, 0.05)
            && !beams.Any(x => !ReferenceEquals(x, b) && !ReferenceEquals(x, o)
                && StructuralLayoutValidator.BeamCarriesBeamEnd(x, o, e))));

    /// <summary>
    /// A parallel beam near b: anything at most 0.75 m off b's line is another beam on the
    /// same strip. It has to cover b's extent, too.
    /// </summary>
    private static (PlacedMember other, double gap)? Beside(PlacedMember b, List<PlacedMember> beams,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        if (!StructuralLayoutValidator.TryAxis(b, out bool along, out double at, out double tMin, out double tMax))
            return null;
        foreach (PlacedMember o in beams)
        {
            // Only beams at the same level, within 0.05 m at mid height, are compared.
            if (ReferenceEquals(o, b) || Math.Abs(ConnectivityCommon.MidZ(o) - ConnectivityCommon.MidZ(b)) > 0.05)
                continue;
            if (!StructuralLayoutValidator.TryAxis(o, out bool otherAlong, out double otherAt,
                    out double otherMin, out double otherMax) || otherAlong != along)
                continue;
            double gap = Math.Abs(otherAt - at);
            if (gap <= MinApartM || gap > 0.75) continue; // > 0.75: one beam is not "beside" another
            // The other beam must cover b's stretch within 0.3 m at each end. Example: b spans
            // 2.0–6.0 and the other spans 2.2–5.8, which passes because 2.0 ≥ 1.9 and 6.0 ≤ 6.1.
            if (tMin < otherMin - 0.3 || tMax > otherMax + 0.3) continue;
            // Drop b only if the other beam carries a wall or is at least as long. With equal
            // lengths b goes, and the survivor is then safe because b is no longer beside it.
            if (!CarriesAWall(o, walls) && otherMax - otherMin < tMax - tMin) continue; // keep the one that carries a wall or is the longer
            return (o, gap);
        }
        return null;
    }
}
