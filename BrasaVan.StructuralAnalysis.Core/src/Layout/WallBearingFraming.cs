using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Layout;

#pragma warning disable CS8618

/// <summary>
/// Supplies the framing a wall-bearing layout needs: a beam over each opening in a load-bearing wall,
/// and a transfer beam under a load-bearing wall wherever no bearing wall stands beneath it, with
/// columns at the ends of such a beam that have no support.
/// </summary>
public static class WallBearingFraming
{
    public const string TransferBeamReasonStart = "transfer beam under the load-bearing wall above";
    public const string TransferBeamNote =
        "Carries the wall above. Its size comes from a span rule that does not include the wall's " +
        "load. Check it in the Safety Check.";

    /// <summary>
    /// Ordinal and case-sensitive. The transfer-beam reason passed to AddBeam in Resolve begins
    /// with this same text as a separate literal, so the two must change together.
    /// </summary>
    public static bool IsJustMade(PlacedMember m)
        => m.Type == PlacedMemberType.Beam
           && m.Reason != null
           && m.Reason.StartsWith(TransferBeamReasonStart, StringComparison.Ordinal);

    /// <summary>
    /// Wider than IsJustMade: any beam whose reason mentions "transfer beam" in any case, or whose
    /// tag starts with "TB". Beams made here are tagged "WL", so they match only through their
    /// reason.
    /// </summary>
    public static bool IsTransfer(PlacedMember m)
        => m.Type == PlacedMemberType.Beam
           && ((m.Reason != null && m.Reason.IndexOf("transfer beam", StringComparison.OrdinalIgnoreCase) >= 0)
               || (m.Tag != null && m.Tag.StartsWith("TB", StringComparison.Ordinal)));

    public sealed class Action { public string Member { get; set; } = ""; public string What { get; set; } = ""; }

    /// <summary>
    /// Gives a wall-bearing layout its load path. On every level above the lowest that carries a
    /// suspended slab, a beam is added over each opening in a load-bearing wall that has no beam along
    /// it yet, and a transfer beam under each part of a load-bearing wall that no bearing wall below
    /// supports, with columns at its unsupported ends. New members go into <paramref name="scope"/>;
    /// the returned list says what was done.
    /// </summary>
    public static List<Action> Resolve(List<PlacedMember> scope,
        IReadOnlyList<WallLine> walls, IReadOnlyList<List<Vec3>> outlines,
        IReadOnlyList<WallOpening> openings, IReadOnlyList<List<Vec3>> stairs,
        IReadOnlyList<StairInfo> stairInfo, IReadOnlyList<double> levels,
        double minSpacingM, ICollection<PlacedMember> keep)
    {
        var log = new List<Action>();
        // With no walls or no levels, scope is left untouched and the log is empty.
        if (walls.Count == 0 || levels.Count == 0) return log;

        double lowest = levels.Min();
        // Example: levels {0, 3, 3, 6} with suspended slabs at 3.2 and 6 give [3, 6]. The lowest
        // level and duplicates never enter, and the ascending order means members added at lower
        // levels are already in scope higher up.
        var grid = levels.Distinct()
            .Where(l => l > lowest + 0.5
                        && scope.Any(m => m.Type == PlacedMemberType.Slab && !m.OnGrade
                                          && Math.Abs(m.ElevationZ - l) <= 0.300001))
            .OrderBy(l => l).ToList();
        // Numbering continues after the highest existing "WLn" so new tags don't collide. For
        // example, WL3 and WL12 make the next beam WL13, and none makes it WL1.
        int seq = scope
            .Select(m => m.Tag)
            .Where(t => t != null && t.StartsWith("WL", StringComparison.Ordinal) && int.TryParse(t.Substring(2), out _))
            .Select(t => int.Parse(t.Substring(2), CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();

        foreach (double level in grid)
        {
            // The nearest level more than 0.5 m below. It bounds which opening heads belong to
            // this storey.
            double below = levels.Where(l => l < level - 0.5).DefaultIfEmpty(lowest).Max();
            var placed = scope.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();

            foreach (var w in walls)
            {
                if (!w.IsStructural || !WallToFrameAt(w, level)) continue;
                foreach (var (start, end) in OpeningSpans(w, walls, openings, below, level))
                {
                    var from = Point(w, start, level);
                    var to = Point(w, end, level);
                    // A beam already on this line, from this engine or from the model: nothing to add.
                    if (placed.Any(b => DistanceToSegment(from, b.Start, b.End) <= w.ThicknessM / 2 + 0.05
                                          && DistanceToSegment(to, b.Start, b.End) <= w.ThicknessM / 2 + 0.05))
                        continue;
                    var beam = AddBeam(scope, ref seq, w, start, end, level,
                        "beam in the load-bearing wall over the door or window: it carries the floor across the " +
                        "opening and bears on the wall at both sides (wall-bearing layout, added automatically)");
                    log.Add(new Action
                    {
                        Member = beam.Tag,
                        What = $"added over an opening in the load-bearing wall, from ({R(beam.Start.X)}, {R(beam.Start.Y)}) to " +
                               $"({R(beam.End.X)}, {R(beam.End.Y)}) at z = {R(level)}; it bears on the wall by the wall's own thickness each side",
                    });
                    // Counted at once, so another wall on the same line does not get a second beam
                    // over the same opening at this level.
                    placed.Add(beam);
                }
            }

            foreach (var w in walls)
            {
                // Opening beams are placed before transfer beams on each level. Walls shorter than
                // 0.6 m never get a transfer beam.
                if (!w.IsStructural || !WallStandsOn(w, level) || Length(w) < 0.6) continue;
                foreach (var (start, end) in Uncovered(w, walls, level))
                {
                    var beam = AddBeam(scope, ref seq, w, start, end, level,
                        "transfer beam under the load-bearing wall above: no bearing wall stands under this " +
                        "part of it, so the beam carries it to the walls or columns at its ends " +
                        "(wall-bearing layout, added automatically)");
                    log.Add(new Action
                    {
                        Member = beam.Tag,
                        What = $"transfer beam added under the wall above from ({R(beam.Start.X)}, {R(beam.Start.Y)}) to " +
                               $"({R(beam.End.X)}, {R(beam.End.Y)}) at z = {R(level)}: no bearing wall below it",
                    });
                    // Columns run from the lowest level up to this one.
                    SupportEnds(scope, beam, w, lowest, level, walls, outlines, openings, stairs, stairInfo, minSpacingM, log);
                }
            }
        }
        return log;
    }

    // ------------------------------------------------------------------------------------
    // A point at distance t along a wall line, at height z.

    private static Vec3 Point(WallLine w, double t, double z)
    {
        // t is metres from A toward B. For example, A(0,0), B(4,0), t = 1 gives (1, 0, z).
        double len = Length(w);
        return new Vec3(w.A.X + (w.B.X - w.A.X) * t / len, w.A.Y + (w.B.Y - w.A.Y) * t / len, z);
    }

    /// <summary>
    /// The sub-intervals of <paramref name="w"/>, measured in metres from its first end, over which the
    /// beam lies: one per opening in it in this storey, widened by a wall thickness each way and clipped
    /// to the wall. Spans that overlap or lie within 5 cm of each other are merged into one.
    /// </summary>
    private static List<(double Start, double End)> OpeningSpans(WallLine w,
        IReadOnlyList<WallLine> walls, IReadOnlyList<WallOpening> openings, double below, double level)
    {
        double len = Length(w);
        // The unit vector along the wall line, so an opening's centre can be projected onto it.
        double ux = (w.B.X - w.A.X) / len, uy = (w.B.Y - w.A.Y) / len;
        var spans = openings
            .Where(o => HostIs(o, w, walls) && OpeningInStorey(o, below, level))
            .Select(o =>
            {
                // The centre's distance along the wall. It may fall outside 0..len, and the clip
                // below handles that.
                double t = (o.Centre.X - w.A.X) * ux + (o.Centre.Y - w.A.Y) * uy;
                // The opening's own extent along the wall, widened by a wall's thickness either side;
                // an opening without half-extents falls back to half its width.
                double reach = Math.Abs(ux) * (o.HalfXM > 1e-4 ? o.HalfXM : o.WidthM / 2)
                             + Math.Abs(uy) * (o.HalfYM > 1e-4 ? o.HalfYM : o.WidthM / 2)
                             + w.ThicknessM;
                return (Start: Math.Max(0, t - reach), End: Math.Min(len, t + reach));
            })
            .Where(x => x.End - x.Start > 0.05)
            .OrderBy(x => x.Start)
            .ToList();
        var merged = new List<(double Start, double End)>();
        foreach (var s in spans)
        {
            // Relies on the ascending sort. A gap of 5 cm or less joins two spans.
            if (merged.Count > 0 && s.Start <= merged[merged.Count - 1].End + 0.05)
                merged[merged.Count - 1] = (merged[merged.Count - 1].Start, Math.Max(merged[merged.Count - 1].End, s.End));
            else merged.Add(s);
        }
        return merged;
    }

    private static bool HostIs(WallOpening o, WallLine w, IReadOnlyList<WallLine> walls)
        => HostWallOf(o, walls) is { } host && host.Equals(w);

    /// <summary>The opening is in this storey: its head is at most 0.3 m above this level and above the level below; an opening with no head height always counts.</summary>
    private static bool OpeningInStorey(WallOpening o, double below, double level)
        => double.IsNaN(o.TopZM) || (o.TopZM <= level + 0.3 && o.TopZM > below);

    private static double Length(WallLine w) => Dist2(w.A, w.B);

    private static PlacedMember AddBeam(List<PlacedMember> scope, ref int seq, WallLine w,
        double t0, double t1, double z, string reason)
    {
        double len = Length(w);
        bool skewed = IsSkewed(w);
        // A wall is treated as running along X when its ends differ by under 1 mm in Y.
        bool ax = Math.Abs(w.B.Y - w.A.Y) < 1e-3;
        double cross = ax ? (w.A.Y + w.B.Y) / 2 : (w.A.X + w.B.X) / 2;
        Vec3 along(double t) { var p = new Vec3(w.A.X + (w.B.X - w.A.X) * t / len, w.A.Y + (w.B.Y - w.A.Y) * t / len, z);
            // When IsSkewed is false, the beam is snapped to the wall's mean cross coordinate so
            // it lies exactly along an axis.
            return skewed ? p : ax ? new Vec3(p.X, cross, z) : new Vec3(cross, p.Y, z); }
        var beam = new PlacedMember
        {
            Type = PlacedMemberType.Beam,
            Tag = "WL" + (++seq).ToString(CultureInfo.InvariantCulture),
            Start = along(t0), End = along(t1),
            WidthM = 0.25, DepthM = 0.50, SizeM = 0.50, Material = "concrete",
            Reason = reason,
        };
        scope.Add(beam);
        return beam;
    }

    /// <summary>
    /// The sub-intervals of <paramref name="v"/> that no bearing wall beneath covers, measured in metres
    /// from its first end. A structural wall rising to this level, parallel to this one and on the same
    /// line within the two walls' half-thicknesses, covers the part it spans.
    /// </summary>
    private static List<(double Start, double End)> Uncovered(WallLine v, IReadOnlyList<WallLine> walls, double level)
    {
        double len = Length(v);
        double ux = (v.B.X - v.A.X) / len, uy = (v.B.Y - v.A.Y) / len;
        var covered = new List<(double Start, double End)>();
        foreach (var w in walls)
        {
            // Reference identity skips only v itself.
            if (!(w.IsStructural && WallRisesTo(w, level)) || ReferenceEquals(w, v)) continue;
            double wl = Length(w);
            if (wl < 1e-6) continue;
            double wux = (w.B.X - w.A.X) / wl, wuy = (w.B.Y - w.A.Y) / wl;
            // Parallel in either direction, to within about 2.6 degrees.
            if (Math.Abs(ux * wux + uy * wuy) < 0.999) continue;          // not along it: nothing to carry
            // Centrelines within the two walls' thicknesses across, measured along the line's own normal.
            double gap = Math.Abs((w.A.X - v.A.X) * -uy + (w.A.Y - v.A.Y) * ux);
            if (gap > (v.ThicknessM + w.ThicknessM) / 2 + 0.05) continue;
            double a = (w.A.X - v.A.X) * ux + (w.A.Y - v.A.Y) * uy;
            double b = (w.B.X - v.A.X) * ux + (w.B.Y - v.A.Y) * uy;
            // Min and max let a reversed wall cover the same span. Values may lie below 0 or past
            // len.
            covered.Add((Math.Min(a, b), Math.Max(a, b)));
        }
        var spans = new List<(double Start, double End)>();
        double at = 0;
        // Example: len 6 with covered (-0.1, 2) and (4, 7) leaves only (2, 4).
        foreach (var (start, end) in covered.OrderBy(c => c.Start))
        {
            if (start > at + 0.05) spans.Add((at, Math.Min(start, len)));
            at = Math.Max(at, end);
        }
        if (len > at + 0.05) spans.Add((Math.Max(at, 0), len));
        return spans.Where(s => s.End - s.Start > 0.05).ToList();
    }

    /// <summary>
    /// Gives each end of a transfer beam that does not rest on a column or wall a column, and records
    /// whether one could be placed there.
    /// </summary>
    private static void SupportEnds(List<PlacedMember> scope, PlacedMember beam, WallLine wall,
        double baseZ, double level, IReadOnlyList<WallLine> walls, IReadOnlyList<List<Vec3>> outlines,
        IReadOnlyList<WallOpening> openings, IReadOnlyList<List<Vec3>> stairs,
        IReadOnlyList<StairInfo> stairInfo, double minSpacingM, List<Action> log)
    {
        double blen = Dist2(beam.Start, beam.End);
        if (blen < 1e-6) return;
        foreach (bool atStart in new[] { true, false })
        {
            var end = atStart ? beam.Start : beam.End;
            var outward = atStart ? beam.End : beam.Start;
            // Re-read for each end, so a column placed at the first end counts for the second.
            var columns = scope.Where(m => m.Type == PlacedMemberType.Column).ToList();
            if (EndOnVerticalSupport(end, columns, walls, 0.05)) continue;
            // The unit vector pointing off the beam at this end. The negated one passed below
            // points back along it.
            double ux = (end.X - outward.X) / blen, uy = (end.Y - outward.Y) / blen;
            bool skewed = IsSkewed(wall);
            double angle = skewed ? AngleDeg(wall.A, wall.B) : 0;
            const double BeamDepth = 0.25, BeamWidth = 0.60;
            // The two sides are 0.25 and 0.60, swapped to 0.60 and 0.25 only when the skew angle
            // is non-zero.
            double sideA = BeamDepth, sideB = BeamWidth;
            if (angle != 0)
            {
                sideA = Math.Max(BeamDepth, BeamWidth);
                sideB = Math.Min(BeamDepth, BeamWidth);
            }
            var added = ColumnPlacementResolver.TryAddColumnAtWallEnd(scope, walls, outlines,
                openings, stairs, stairInfo, minSpacingM, end.X, end.Y, -ux, -uy, baseZ, level,
                sideA, sideB, "CW" + beam.Tag,
                "carries transfer beam " + beam.Tag + " at its end: no wall under that end gives it a support, " +
                "so this is the only place the wall-bearing layout adds a column", angle);
            // Logged either way. On failure the entry carries the beam's tag.
            log.Add(new Action
            {
                Member = added?.Tag ?? beam.Tag,
                What = added is null
                    ? $"no column could be placed under the end of transfer beam {beam.Tag} at ({R(end.X)}, {R(end.Y)}); the end stays unsupported and is flagged"
                    : $"column added under the end of transfer beam {beam.Tag} at ({R(end.X)}, {R(end.Y)}): no wall gives that end a support",
            });
        }
    }

    /// <summary>
    /// Three decimals, with Math.Round's default rounding of midpoints to even.
    /// </summary>
    private static double R(double v) => Math.Round(v, 3);
}
