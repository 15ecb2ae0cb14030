/*
 * Adds a beam along each wall at least 0.6 m long that stops at a suspended level or a local roof
 * top. The wall must be load-bearing or lie on a floor outline, and no beam may already span both
 * of its ends. Each end of a new beam that no column, wall or beam carries gets a column through
 * ColumnPlacementResolver; that column is tagged "J" plus the beam tag, and its reason starts with
 * JogColumnReason. The scope list is changed in place, so later walls and ends see the beams and
 * columns added earlier. The returned log records each addition or failure in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation;

/// <summary>
/// A beam along every perimeter and load-bearing wall at each suspended level and local roof
/// the wall rises to, and a column under a beam end that no column, wall or beam carries (a jog
/// column).
/// </summary>
public static class WallBeamResolver
{
    /// <summary>Every column this resolver adds has a reason starting with this text.</summary>
    public const string JogColumnReason = "jog column";

    private const double MinWallM = 0.6;     // shorter walls are returns and chamfers, not beam lines
    private const double LineTolM = 0.05;    // a beam this close to the wall band lies along it
    /// <summary>
    /// How far apart vertically a slab, a beam or a wall top may be from a level and still count as
    /// at that level.
    /// </summary>
    private const double LevelTolM = 0.3;

    /// <summary>
    /// One log entry: the tag of the member concerned and a readable description.
    /// </summary>
    public sealed class Action { public string Member { get; set; } = ""; public string What { get; set; } = ""; }

    /// <summary>Whether a column was added by this resolver at the end of a wall beam.</summary>
    public static bool IsJogColumn(PlacedMember m) =>
        m.Type == PlacedMemberType.Column && m.Reason != null && m.Reason.StartsWith(JogColumnReason, StringComparison.Ordinal);

    public static List<Action> Resolve(List<PlacedMember> scope, IReadOnlyList<WallLine> walls,
        IReadOnlyList<List<Vec3>> outlines, IReadOnlyList<WallOpening> openings, IReadOnlyList<List<Vec3>> stairs,
        IReadOnlyList<StairInfo> stairInfo, IReadOnlyList<double> levels, double minSpacingM,
        ICollection<PlacedMember> keep, IReadOnlyList<(double TopZ, List<Vec3> Outline)> localRoofs)
    {
        var log = new List<Action>();
        // With no walls or no levels nothing is added, and the log comes back empty.
        if (walls == null || walls.Count == 0 || levels == null || levels.Count == 0) return log;
        double lowest = levels.Min();
        // A level counts only if it is more than 0.5 m above the lowest level and has a suspended
        // slab within tolerance. Local roof tops join the grid directly. For example, levels 0, 3
        // and 6, with slabs at 3 and 6 and a roof top at 7.2, give the grid 3, 6, 7.2.
        var grid = levels.Where(l => l > lowest + 0.5
                                     && scope.Any(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && Math.Abs(m.ElevationZ - l) <= LevelTolM))
            .Concat((localRoofs ?? Array.Empty<(double, List<Vec3>)>()).Select(r => r.TopZ).Where(z => z > lowest + 0.5))
            .Distinct().OrderBy(l => l).ToList();
        // Numbers the beam tags WLB1, WLB2 and so on across the whole call; numbering restarts at
        // 1 on each call.
        int seq = 0;
        foreach (double level in grid)
        {
            // The base for jog columns: the highest level more than 0.5 m below this one, or the
            // lowest level if there is none. With levels 0, 3 and 6, level 6 gives 3.
            double below = levels.Where(l => l < level - 0.5).DefaultIfEmpty(lowest).Max();
            foreach (var w in walls)
            {
                if (Dist2(w.A, w.B) < MinWallM || !WallReachesUpTo(w, level)) continue;
                // An unknown (NaN) wall top is not excluded here, so such a wall can get a beam at
                // every grid level it reaches.
                if (!double.IsNaN(w.TopZM) && w.TopZM > level + LevelTolM) continue;   // the wall runs on past this level
                var mid = new Vec3((w.A.X + w.B.X) / 2, (w.A.Y + w.B.Y) / 2, level);
                // Perimeter only if both ends and the midpoint lie within half the wall thickness
                // plus 5 cm of one outline's edge. Outlines with fewer than three points are
                // ignored.
                bool perimeter = outlines != null && outlines.Any(o => o != null && o.Count >= 3
                    && new[] { w.A, mid, w.B }.All(p => DistanceToPolygonEdge(p, o) <= w.ThicknessM / 2 + LineTolM));
                if (!w.IsStructural && !perimeter) continue;
                var from = new Vec3(w.A.X, w.A.Y, level);
                var to = new Vec3(w.B.X, w.B.Y, level);
                var beams = scope.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null
                                             && Math.Abs(BeamZ(m) - level) <= LevelTolM).ToList();
                // The wall already has a beam if both of its ends lie within half the thickness
                // plus tolerance of one existing beam. A 0.2 m wall allows 0.15 m.
                if (beams.Any(b => DistanceToSegment(from, b.Start, b.End) <= w.ThicknessM / 2 + LineTolM
                                   && DistanceToSegment(to, b.Start, b.End) <= w.ThicknessM / 2 + LineTolM))
                    continue;
                double len = Dist2(from, to);
                var beam = new PlacedMember
                {
                    Type = PlacedMemberType.Beam,
                    Tag = $"WLB{++seq}",
                    Start = from,
                    End = to,
                    DepthM = SlabCommon.AutoBeamDepthM(len, 12.0, MinBeamDepthM),
                    Reason = "beam along the " + (perimeter ? "perimeter" : "load-bearing") + " wall (added automatically)",
                };
                // Set after construction because BeamWidthFor takes the beam itself.
                beam.WidthM = BeamWidthFor(beam, walls);
                // Added before its ends are checked, so later walls at this level count it as an
                // existing beam and the end checks see it.
                scope.Add(beam);
                log.Add(new Action
                {
                    Member = beam.Tag,
                    What = $"added along the {(perimeter ? "perimeter" : "load-bearing")} wall from ({F(from.X)}, {F(from.Y)}) to ({F(to.X)}, {F(to.Y)}) at z = {F(level)}",
                });
                // Visits each end together with the opposite end, which is needed to find the
                // direction along the beam.
                foreach (var (end, other) in new[] { (beam.Start, beam.End), (beam.End, beam.Start) })
                {
                    // Columns are re-read on each pass, so a column placed under the first end
                    // counts when the second end is checked.
                    var columns = scope.Where(m => m.Type == PlacedMemberType.Column).ToList();
                    if (EndOnVerticalSupport(end, columns, walls)
                        || scope.Any(o => o.Type == PlacedMemberType.Beam && BeamCarriesBeamEnd(o, beam, end))) continue;
                    // A unit vector from the other end towards this end; it is passed negated,
                    // pointing back along the beam.
                    double ux = (end.X - other.X) / len, uy = (end.Y - other.Y) / len;
                    var added = ColumnPlacementResolver.TryAddColumnAtWallEnd(scope, walls, outlines, openings, stairs, stairInfo,
                        minSpacingM, end.X, end.Y, -ux, -uy, below, level, 0.3, 0.3, "J" + beam.Tag,
                        JogColumnReason + ": carries wall beam " + beam.Tag + " at an end nothing else carries", 0);
                    // One entry per unsupported end. If no column could be placed, it is filed
                    // under the beam's tag.
                    log.Add(new Action
                    {
                        Member = added?.Tag ?? beam.Tag,
                        What = added is null
                            ? $"no column could be placed under the end of wall beam {beam.Tag} at ({F(end.X)}, {F(end.Y)}); the end stays unsupported"
                            : $"column added under the end of wall beam {beam.Tag} at ({F(end.X)}, {F(end.Y)})",
                    });
                }
            }
        }
        return log;
    }
}
