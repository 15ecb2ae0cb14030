/*
 * Adds a transfer beam under each load-bearing wall that stands on a suspended slab and is not
 * carried by any beam or wall, and logs each addition. Only walls parallel to the X or Y axis get
 * a beam. Tags run TB1, TB2 and so on, counting from 1 on every call.
 */
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;

internal static class SlabTransferBeams
{
    const double AxisToleranceM = 1.0e-6;
    const double DepthDivisor = 10.0;
    const double MinDepthM = 0.6;

    public static void Add(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
        IReadOnlyList<double> levels, List<SlabResolver.Action> log)
    {
        if (walls == null)
            return;

        // On-grade slabs are excluded, so walls standing on them never get a beam.
        var slabs = members.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade).ToList();
        var number = 0;
        // The pairs are materialized before the loop because members grows inside it.
        foreach (var (wall, slab) in StructuralLayoutValidator.WallsStandingOnSlabs(walls, slabs, levels).ToList())
        {
            // Rebuilt on every pass, so a beam added for one wall counts when checking the walls
            // after it.
            var beams = members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                .ToList();
            if (StructuralLayoutValidator.WallAboveIsCarried(wall, wall.BaseZM, beams, walls))
                continue;
            // A skewed wall, more than 1e-6 m off both axes, gets neither a beam nor a log entry.
            if (!RunsAlongAxis(wall))
                continue;
            var beam = NewBeam(wall, slab, ++number);
            members.Add(beam);
            log.Add(new SlabResolver.Action
            {
                Member = beam.Tag,
                What = "transfer beam added under the load-bearing wall standing on slab " + SlabCommon.Tag(slab) +
                       " — nothing else carried it",
            });
        }
    }

    static bool RunsAlongAxis(StructuralLayoutValidator.WallLine wall)
    {
        return Math.Abs(wall.B.Y - wall.A.Y) < AxisToleranceM || Math.Abs(wall.B.X - wall.A.X) < AxisToleranceM;
    }

    /// <summary>
    /// The beam sits at the wall's base elevation along its plan line, 0.25 m wide. Its depth comes
    /// from the wall's plan length, with divisor 10 and a 0.6 m minimum.
    /// </summary>
    static PlacedMember NewBeam(StructuralLayoutValidator.WallLine wall, PlacedMember slab, int number)
    {
        return new PlacedMember
        {
            Type = PlacedMemberType.Beam,
            Tag = $"TB{number}",
            Start = new Vec3(wall.A.X, wall.A.Y, wall.BaseZM),
            End = new Vec3(wall.B.X, wall.B.Y, wall.BaseZM),
            WidthM = 0.25,
            DepthM = SlabCommon.AutoBeamDepthM(SlabCommon.PlanDistance(wall.A, wall.B), DepthDivisor, MinDepthM),
            Reason = "transfer beam carrying the load-bearing wall above, on slab " + SlabCommon.Tag(slab) +
                     " (added automatically)",
        };
    }
}
