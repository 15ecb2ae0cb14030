using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>
    /// Helpers that place a new beam along a line between the nearest
    /// supports found beyond both of its ends: a column, a load-bearing wall
    /// or another beam at the same height. The run must stay clear of floor
    /// openings, lie over the floor and not duplicate a beam already there.
    /// </summary>
    internal static class BeamPlacement
    {
        /// <summary>How far from parallel two beams may run and still be called
        /// along the same line rather than meeting it.</summary>
        private const double SlantToleranceDeg = 3.0;

        /// <summary>The height tolerance, the column carrying tolerance and the
        /// sampling step along a run, in metres.</summary>
        private const double OpeningSampleM = 0.05;

        /// <summary>A beam along a grid line, at line, over the range lo to hi,
        /// running between the supports found beyond both ends of that range,
        /// or false when the line has no usable support on both ends.
        /// PrimaryFirst first tries ends past a secondary beam, on the next
        /// primary beam, column or wall along the line.</summary>
        public static bool TryBeamAlong(RuleContext ctx,
            bool alongX, double line, double lo, double hi, double z, string tag, string reason,
            out PlacedMember beam, out string ends, bool primaryFirst = false)
            => TryBeamAlongLine(ctx,
                alongX ? new Vec3(lo, line, z) : new Vec3(line, lo, z),
                alongX ? new Vec3(hi, line, z) : new Vec3(line, hi, z),
                z, tag, reason, out beam, out ends, 0.75, primaryFirst);

        /// <summary>The same, for the range the two points a and b cover along
        /// an edge line, with the off-line band and the largest span
        /// given.</summary>
        public static bool TryBeamAlongEdge(RuleContext ctx,
            bool alongX, double line, Vec3 a, Vec3 b, double z, string tag, string reason,
            out PlacedMember beam, out string ends, double besideM = 0.75, bool primaryFirst = false,
            double maxSpanM = double.PositiveInfinity)
        {
            // a and b may come in either order; the range is taken from their min and max.
            var lo = alongX ? Math.Min(a.X, b.X) : Math.Min(a.Y, b.Y);
            var hi = alongX ? Math.Max(a.X, b.X) : Math.Max(a.Y, b.Y);
            return TryBeamAlongLine(ctx,
                alongX ? new Vec3(lo, line, z) : new Vec3(line, lo, z),
                alongX ? new Vec3(hi, line, z) : new Vec3(line, hi, z),
                z, tag, reason, out beam, out ends, besideM, primaryFirst,
                maxSpanM);
        }

        public static bool TryBeamAlongLine(RuleContext ctx,
            Vec3 a, Vec3 b, double z, string tag, string reason,
            out PlacedMember beam, out string ends,
            double besideM = 0.75, bool primaryFirst = false, double maxSpanM = double.PositiveInfinity)
        {
            // The out values are set before any early return, so a false result gives null and an
            // empty string.
            beam = null; ends = "";
            var lx = b.X - a.X; var ly = b.Y - a.Y;
            var len = Math.Sqrt(lx * lx + ly * ly);
            // A run under a micrometre long has no direction to cast along.
            if (len < 1e-6) return false;
            var ux = lx / len; var uy = ly / len;
            // Cast from points just inside both ends, outward along the line.
            var h = Math.Min(0.5, len * 0.5 - OpeningSampleM);
            // Each cast starts h inside its end. h is half a metre, or less on a short run so the
            // two starts stay 0.1 m apart. A 4 m run gives h = 0.5 and a 0.6 m run gives h = 0.25.
            var A = new Vec3(a.X + ux * h, a.Y + uy * h, z);
            var B = new Vec3(b.X - ux * h, b.Y - uy * h, z);
            // A minS of -0.01 keeps a support lying right at the start point. A maxS of h + 6
            // reaches six metres past the run's own end.
            var sa = SupportAlong(ctx, A, -ux, -uy, z, -0.01, h + 6.0, null, null);
            var sb = SupportAlong(ctx, B, ux, uy, z, -0.01, h + 6.0, null, null);
            if (sa == null || sb == null) return false;

            var ladder = new List<(Hit A, Hit B)> { (sa.Value, sb.Value) };
            if (primaryFirst)
            {
                // Ends past a secondary beam, on the next primary beam, column
                // or wall, are tried first, as long as the span stays within
                // six metres or the nearest supports' own span.
                var basePrimA = PrimaryPastSecondary(ctx, A, -ux, -uy, z, h + 6.0, sa.Value);
                var basePrimB = PrimaryPastSecondary(ctx, B, ux, uy, z, h + 6.0, sb.Value);
                // Nearest supports 4 m apart let primary candidates span up to 6 m. Supports 8 m
                // apart let them span up to 8 m.
                var span = Math.Max(6.0, StructuralLayoutValidator.Dist2(sa.Value.P, sb.Value.P));
                // Inserted ahead of the nearest pair, so primary ends are tried first. Distinct
                // drops repeats that arise when PrimaryPastSecondary hands back the original hit.
                ladder.InsertRange(0, new[] {
                    (basePrimA, basePrimB),
                    (basePrimA, sb.Value),
                    (sa.Value, basePrimB),
                }.Where(rungs => StructuralLayoutValidator.Dist2(rungs.Item1.P, rungs.Item2.P) <= span).Distinct());
            }
            // Hit is a record struct, so Distinct compares by value and a pair already tried is
            // skipped. The first pair within maxSpanM whose run is clear wins, and the beam ends
            // at the supports' points rather than at a and b.
            foreach (var (a0, b0) in ladder.Distinct())
            {
                var A0 = a0.P;
                var B0 = b0.P;
                if (StructuralLayoutValidator.Dist2(A0, B0) > maxSpanM + 1e-6) continue;
                if (!PathClear(ctx, A0, B0, z, besideM)) continue;
                beam = AddBeam(ctx, A0, B0, tag, reason);
                ends = "from " + a0.What + " to " + b0.What;
                return true;
            }
            return false;
        }

        /// <summary>A copy of the line a to b shifted by by along its
        /// perpendicular, to whichever side the toward probe accepts for a
        /// point just off the line's middle.</summary>
        public static (Vec3 A, Vec3 B) Shifted(Vec3 a, Vec3 b, double by, double z, Func<double, double, bool> toward)
        {
            var lx = b.X - a.X; var ly = b.Y - a.Y;
            var len = Math.Sqrt(lx * lx + ly * ly);
            // (perpX, perpY) is the left-hand normal of the a to b direction. The probe sits 0.2 m
            // that way from the middle. If toward rejects the probe, the copy goes the other way.
            var perpX = -ly / len; var perpY = lx / len;
            var mx = (a.X + b.X) * 0.5 + perpX * 0.2;
            var my = (a.Y + b.Y) * 0.5 + perpY * 0.2;
            var dist = toward(mx, my) ? by : -by;
            return (new Vec3(a.X + perpX * dist, a.Y + perpY * dist, z),
                new Vec3(b.X + perpX * dist, b.Y + perpY * dist, z));
        }

        /// <summary>Where a ray from a point along a direction meets the nearest
        /// structure able to carry a beam end, between minS and maxS along the
        /// ray: a column whose section lies under it and carries the end, a
        /// load-bearing wall reaching up to that height, or another beam in
        /// the same plane, reported as primary or secondary.</summary>
        public readonly record struct Hit(double S, Vec3 P, string What, bool Vertical, bool PrimaryOrVertical);

        public static Hit? SupportAlong(RuleContext ctx, Vec3 from, double ux, double uy, double z,
            double minS, double maxS, PlacedMember exclude = null, PlacedMember self = null)
        {
            var hits = new List<Hit>();
            var beams = ctx.Beams;
            var cols = ctx.Columns;
            foreach (var col in cols)
            {
                // self is skipped so a column cannot serve as a support for itself.
                if (ReferenceEquals(col, self) || Landing(col, from, ux, uy) is not { } at) continue;
                var p = new Vec3(from.X + ux * at, from.Y + uy * at, z);
                if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(col, p, OpeningSampleM)) continue;
                hits.Add(new Hit(at, p, $"column {StructuralLayoutValidator.Tag(col)}", true, true));
            }
            if (ctx.Walls != null)
                foreach (var w in ctx.Walls.Where(w => w.IsStructural && StructuralLayoutValidator.WallReachesUpTo(w, z)))
                    if (RayHitsSegment(from, ux, uy, w.A, w.B, out var at))
                        hits.Add(new Hit(at, new Vec3(from.X + ux * at, from.Y + uy * at, z),
                            "a load-bearing wall", true, true));
            foreach (var bm in beams)
            {
                if (ReferenceEquals(bm, exclude)) continue;
                // Only beams within 0.05 m of the run's height can take an end.
                if (Math.Abs(StructuralLayoutValidator.BeamZ(bm) - z) > OpeningSampleM) continue;
                if (!RayHitsSegment(from, ux, uy, bm.Start, bm.End, out var at)) continue;
                var p = new Vec3(from.X + ux * at, from.Y + uy * at, z);
                var primary = StructuralLayoutValidator.CarriesAsPrimary(bm, p, cols, ctx.Walls, OpeningSampleM);
                hits.Add(new Hit(at, p, $"{(primary ? "primary" : "secondary")} beam {StructuralLayoutValidator.Tag(bm)}", false, primary));
            }
            // OrderBy is stable, so at equal S a column comes before a wall and a wall before a
            // beam, in the order they were added.
            var minSornull = hits.Where(h => h.S >= minS && h.S <= maxS).OrderBy(h => h.S).ToList();
            return minSornull.Count > 0 ? minSornull[0] : (Hit?)null;
        }

        /// <summary>Casts on past hit until it lands on a primary beam, a column,
        /// or a wall. If the ray runs out without reaching one, keeps the
        /// original hit.</summary>
        private static Hit PrimaryPastSecondary(RuleContext ctx, Vec3 from, double ux, double uy,
            double z, double maxS, Hit hit)
        {
            var current = hit;
            while (!current.PrimaryOrVertical)
            {
                // Each recast starts 0.05 m past the current hit so it cannot land on the same
                // beam again. S stays measured from the same origin.
                var next = SupportAlong(ctx, from, ux, uy, z, current.S + OpeningSampleM, maxS, null, null);
                if (next == null) return hit;
                current = next.Value;
                if (current.PrimaryOrVertical) return current;
            }
            // Reached only when the first hit was already primary or vertical, since the loop
            // otherwise leaves by a return.
            return hit;
        }

        /// <summary>Where the plan line from a point, along (ux, uy), lies under
        /// a column's section: the parameter along the ray, or null when it
        /// misses the column. A rotated column is left to the validator; for
        /// an unrotated one the parameter is that of the column's centre,
        /// provided the line passes within the column's half extent.</summary>
        private static double? Landing(PlacedMember column, Vec3 from, double ux, double uy)
        {
            if (StructuralLayoutValidator.IsRotated(column))
                return StructuralLayoutValidator.LineLandsOnColumn(column, from, ux, uy);
            var rx = column.Start.X - from.X; var ry = column.Start.Y - from.Y;
            // The column centre's distance across the ray is compared with the column's half
            // extent across that same direction. The returned parameter can be negative, behind
            // the start, and the caller's minS filters it.
            if (Math.Abs(rx * -uy + ry * ux) > StructuralLayoutValidator.ColumnHalfExtent(column, -uy, ux)) return null;
            return rx * ux + ry * uy;
        }

        /// <summary>Where a plan ray from a point, along (ux, uy), meets the
        /// segment a to b, as the parameter along the ray, or false when it
        /// misses the segment or runs parallel to it.</summary>
        private static bool RayHitsSegment(Vec3 p, double ux, double uy, Vec3 a, Vec3 b, out double s)
        {
            s = 0.0;
            var sx = b.X - a.X; var sy = b.Y - a.Y;
            var den = ux * sy - uy * sx;
            if (Math.Abs(den) < 1e-9) return false;
            var dx = a.X - p.X; var dy = a.Y - p.Y;
            s = (dx * sy - dy * sx) / den;
            var t = (dx * uy - dy * ux) / den;
            // Only the segment parameter t is tested, with 1e-6 slack so a ray through an endpoint
            // still hits. A negative s, behind the start, is left for the caller's range check.
            // For example, a ray from (0,0) along X meets (3,-1)-(3,1) at s = 3, t = 0.5.
            return t >= -1e-6 && t <= 1 + 1e-6;
        }

        /// <summary>Whether the straight run from a to b may take a new beam:
        /// it crosses no opening, its middle lies inside the outlines or on a
        /// slab at that height, and it does not run along a beam already
        /// there.</summary>
        public static bool PathClear(RuleContext ctx, Vec3 a, Vec3 b, double z, double besideM = 0.75)
        {
            if (ThroughAnOpening(ctx, a, b, z)) return false;
            var mid = new Vec3((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5, z);
            // Only the run's midpoint is tested against the outlines and slabs.
            if (!ColumnPlacementResolver.Inside(mid.X, mid.Y, ctx.Outlines) &&
                !ctx.Slabs.Any(s => Math.Abs(s.ElevationZ - z) <= OpeningSampleM &&
                    StructuralLayoutValidator.SlabCovers(s, mid.X, mid.Y))) return false;
            return !AlongABeam(ctx, a, b, z, besideM);
        }

        /// <summary>Whether the plan run from a to b crosses a vertical void or
        /// an opening cut in a slab at the run's height.</summary>
        public static bool ThroughAnOpening(RuleContext ctx, Vec3 a, Vec3 b, double z) =>
            StructuralLayoutValidator.CrossesVoid(a, b, z, ctx.Voids, ctx.Members,
                v => ctx.StairOpening(v)) || ThroughASlabOpening(ctx, a, b, z);

        /// <summary>Whether the run passes through a hole in a slab at the run's
        /// height, recesses aside: sampled along its length, a sample counting
        /// when a probe square around it lies wholly in a hole, and more than
        /// 0.3 m of the run falling in holes.</summary>
        private static bool ThroughASlabOpening(RuleContext ctx, Vec3 a, Vec3 b, double z)
        {
            var len = StructuralLayoutValidator.Dist2(a, b);
            var holes = ctx.Slabs.Where(s => Math.Abs(s.ElevationZ - z) <= OpeningSampleM && s.Holes != null)
                .SelectMany(s => s.Holes.Where(h => h.Count >= 3 &&
                    !Slabs.Recesses.RecessedAreas.IsRecessHole(s, h, ctx.Slabs)))
                .ToList();
            // Holes with fewer than three points and recess holes were left out above. With none
            // left, the run is clear.
            if (len < 1e-6 || holes.Count == 0) return false;
            var probeDepth = 0.7 / 2;
            var n = Math.Max(1, (int)Math.Ceiling(len / OpeningSampleM));
            var dropped = 0;
            for (int i = 0; i < n; i++)
            {
                var t = (i + 0.5) / n;
                var px = a.X + (b.X - a.X) * t;
                var py = a.Y + (b.Y - a.Y) * t;
                // A sample counts only when all four probe points, 0.35 m off in X and Y, lie in
                // the same hole. A run grazing a hole's edge is therefore not dropped.
                if (holes.Any(h => PointInHole(h, px - probeDepth, py) && PointInHole(h, px + probeDepth, py) &&
                                   PointInHole(h, px, py - probeDepth) && PointInHole(h, px, py + probeDepth))) dropped++;
            }
            // This is the length that falls in holes. On a 4 m run there are 80 samples of 0.05 m,
            // so seven dropped samples (0.35 m) reject it and six (0.3 m) do not.
            return len * dropped / n > 0.3;
        }

        private static bool PointInHole(List<Vec3> hole, double x, double y) =>
            StructuralLayoutValidator.PointInPolygon(new Vec3(x, y, 0), hole);

        /// <summary>Whether the run between a and b lies along a beam already
        /// in the same plane, within besideM of the run's line and overlapping
        /// it by more than 0.3 m.</summary>
        private static bool AlongABeam(RuleContext ctx, Vec3 a, Vec3 b, double z, double besideM)
        {
            // A slanted run is compared with each beam's own direction and band.
            if (Math.Abs(b.Y - a.Y) >= 0.001 && Math.Abs(b.X - a.X) >= 0.001)
                return ctx.Beams.Any(o => Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= OpeningSampleM &&
                    RunsAlong(o, a, b, besideM));
            // square is true when the run goes along X. The run is then matched only against beams
            // whose axis is also on X.
            var square = Math.Abs(b.Y - a.Y) < 0.001;
            var lo = square ? Math.Min(a.X, b.X) : Math.Min(a.Y, b.Y);
            var hi = square ? Math.Max(a.X, b.X) : Math.Max(a.Y, b.Y);
            var line = square ? a.Y : a.X;
            foreach (var o in ctx.Beams)
            {
                if (Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) > OpeningSampleM ||
                    !StructuralLayoutValidator.TryAxis(o, out var onX, out var linePosition, out var min, out var max)) continue;
                if (onX != square || Math.Abs(linePosition - line) > besideM) continue;
                // A beam more than half a metre off the line only counts when
                // it reaches along the whole run.
                if (Math.Abs(linePosition - line) > 0.5 && (lo < min - 0.3 || hi > max + 0.3)) continue;
                // An overlap of 0.3 m or less, such as a run 0 to 4 beside a beam 3.8 to 8, does
                // not count as a duplicate.
                if (Math.Min(hi, max) - Math.Max(lo, min) > 0.3) return true;
            }
            return false;
        }

        /// <summary>Whether the beam o runs in the same direction as the run
        /// from a to b, both its ends within besideM of the run's line, and
        /// overlaps it by more than 0.3 m; a beam more than half a metre off
        /// the line must also reach along the whole run.</summary>
        private static bool RunsAlong(PlacedMember o, Vec3 a, Vec3 b, double besideM)
        {
            var lx = b.X - a.X; var ly = b.Y - a.Y;
            var len = Math.Sqrt(lx * lx + ly * ly);
            if (len < 1e-6 ||
                StructuralLayoutValidator.AngleBetweenDeg(StructuralLayoutValidator.AngleDeg(a, b),
                    StructuralLayoutValidator.AngleDeg(o.Start, o.End)) > SlantToleranceDeg) return false;
            var ux = lx / len; var uy = ly / len;
            double Side(Vec3 p) => Math.Abs((p.X - a.X) * -uy + (p.Y - a.Y) * ux);
            double T(Vec3 p) => (p.X - a.X) * ux + (p.Y - a.Y) * uy;
            if (Side(o.Start) > besideM || Side(o.End) > besideM) return false;
            var lo = Math.Min(T(o.Start), T(o.End));
            var hi = Math.Max(T(o.Start), T(o.End));
            // An offset beam must start no more than 0.3 m after the run begins and end no more
            // than 0.3 m before it ends.
            if (Math.Max(Side(o.Start), Side(o.End)) > 0.5 && (lo > 0.3 || hi < len - 0.3)) return false;
            // The overlap is clipped to the run's own length, 0 to len.
            return Math.Min(len, hi) - Math.Max(0, lo) > 0.3;
        }

        /// <summary>The share of the run from a to b that lies over walls whose
        /// top is within half a metre of the beam's height (or unknown), from
        /// ten samples along its length.</summary>
        public static double ShareOverWalls(RuleContext ctx, Vec3 a, Vec3 b, double z)
        {
            if (ctx.Walls == null) return 0;
            // A wall with an unknown (NaN) top counts as reaching the beam.
            var walls = ctx.Walls.Where(w => double.IsNaN(w.TopZM) || Math.Abs(w.TopZM - z) <= 0.5).ToList();
            var covered = 0;
            const int samples = 10;
            for (int i = 0; i < samples; i++)
            {
                var t = (i + 0.5) / samples;
                var p = new Vec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, z);
                // A sample is covered when it lies within half the wall thickness plus 0.05 m.
                // Samples sit at 0.05, 0.15 … 0.95 of the run.
                if (walls.Any(w => StructuralLayoutValidator.DistanceFromPointToWall(p, w) <=
                    w.ThicknessM * 0.5 + OpeningSampleM)) covered++;
            }
            return (double)covered / samples;
        }

        public static PlacedMember AddBeam(RuleContext ctx, Vec3 a, Vec3 b, string tag, string reason)
        {
            // Every placed beam gets a 0.25 by 0.5 m concrete section. Its ends are copied into
            // new Vec3 values.
            var m = new PlacedMember
            {
                Type = PlacedMemberType.Beam,
                Tag = UniqueTag(ctx.Members, tag),
                Start = new Vec3(a.X, a.Y, a.Z),
                End = new Vec3(b.X, b.Y, b.Z),
                WidthM = 0.25, DepthM = 0.5, SizeM = 0.5,
                Material = "concrete",
                Reason = reason,
            };
            ctx.Members.Add(m);
            return m;
        }

        private static string UniqueTag(List<PlacedMember> members, string baseTag)
        {
            var tag = baseTag;
            // Tags compare without regard to case. If "B" and "B2" are taken, the result is "B3".
            for (var n = 2; members.Any(m => string.Equals(m.Tag, tag, StringComparison.OrdinalIgnoreCase)); n++)
                tag = baseTag + n;
            return tag;
        }
    }
}
