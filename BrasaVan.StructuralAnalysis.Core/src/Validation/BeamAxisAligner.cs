using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Straightens a beam that slants only a little onto an X- or Y-parallel line that keeps both of its ends on a column or a wall. A beam running along a
    /// wall is laid onto that wall, and one running along a slanted slab edge is left as drawn. A beam that is genuinely diagonal, or that has no such
    /// supported line, is never kept as a diagonal: it is removed and the note says to frame the connection with X/Y beams instead.
    /// </summary>
    public static class BeamAxisAligner
    {
        /// <summary>
        /// One report entry per straightened or removed beam. The To* values stay null when the
        /// beam was removed.
        /// </summary>
        public sealed class Adjustment
        {
            public string Member { get; set; } = "";
            public double FromStartX { get; set; }
            public double FromStartY { get; set; }
            public double FromEndX { get; set; }
            public double FromEndY { get; set; }
            public double? ToStartX { get; set; }
            public double? ToStartY { get; set; }
            public double? ToEndX { get; set; }
            public double? ToEndY { get; set; }
            public string Action { get; set; } = "";
            public string Reason { get; set; } = "";
        }

        /// <summary>Cross-axis drift that is measurement noise (a hand-drawn point or a generator rounding) and is snapped silently.</summary>
        public const double AxisToleranceM = 0.005;

        /// <summary>Largest cross-axis drift that is straightened; a beam slanted more than this is a genuine diagonal and is removed.</summary>
        public const double MaxStraightenM = 0.6;

        /// <summary>Both ends must rest on a column or a wall within this after straightening (wider than AxisToleranceM so the fix doesn't undo itself).</summary>
        private const double SupportToleranceM = 0.05;

        /// <summary>A column counts as a support only when its top is within this of the beam's height — a column that runs past the beam's level into the storey above does not hold it up.</summary>
        private const double ColumnTopReachM = 0.5;

        public static List<Adjustment> Align(List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            ICollection<PlacedMember> keep = null,
            IEnumerable<IReadOnlyList<Vec3>> floorEdges = null)
        {
            var adjustments = new List<Adjustment>();
            // A null list gives an empty report.
            if (members == null) return adjustments;
            var columns = members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            var edgeLoops = StructuralLayoutValidator.SlabEdgeLoops(members, floorEdges);

            // Iterates a snapshot because AlignBeam may remove a beam from members; removing from
            // the list being enumerated would throw.
            foreach (var beam in members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList())
            {
                if (keep != null && keep.Contains(beam)) continue;                     // an opening's trimmer
                if (ExistingBeams.Is(beam)) continue;                                   // an existing structural beam is part of the frame context
                var adjustment = AlignBeam(beam, members, columns, walls, edgeLoops);
                if (adjustment != null) adjustments.Add(adjustment);
            }
            return adjustments;
        }

        /// <summary>
        /// Returns null when the beam is left as is, snapped silently or laid on a wall. Only a
        /// straightened or removed beam produces an Adjustment.
        /// </summary>
        private static Adjustment? AlignBeam(PlacedMember beam, List<PlacedMember> members, List<PlacedMember> columns,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<IReadOnlyList<Vec3>> edgeLoops)
        {
            var start = beam.Start;
            var end = beam.End;
            var dx = end.X - start.X;
            var dy = end.Y - start.Y;
            // Exact comparison, so any nonzero cross-axis offset goes on to the checks below. A
            // zero-length beam also returns here.
            if (dx == 0 || dy == 0) return null;                                      // already X- or Y-parallel (or a plumb brace)

            // A beam running ALONG a wall is laid onto that wall rather than snapped — checked before the along-X/Y sight
            // lines below, so a slightly-off-axis head/sill beam keeps its wall support instead of being pulled off it.
            if (StructuralLayoutValidator.SkewedWallAlong(start, end, walls) is { } skewedWall) { LayOnWall(beam, skewedWall); return null; }

            // ...and is left wherever it sits when it runs along a slab's edge — a beam parallel to a slant edge is intentionally raked, not a stray diagonal.
            if (StructuralLayoutValidator.SlantedEdgeAlong(start, end, edgeLoops)) return null;
            // Along-X means the run is horizontal (Y fixed); along-Y means vertical (X fixed). Prefer the longer axis when both drifts are present — the
            // shorter cross-error is then resolved (or reported) rather than re-orienting the whole beam the other way.
            var alongX = Math.Abs(dx) >= Math.Abs(dy);
            // Example: start (0, 0) and end (6, 0.2) run along X with a drift of 0.2 m. That is
            // above AxisToleranceM and within MaxStraightenM, so the beam is straightened if a
            // supported line exists.
            var drift = alongX ? Math.Abs(dy) : Math.Abs(dx);

            if (drift > AxisToleranceM && StructuralLayoutValidator.IsExistingBeam(beam)) return null; // an existing structural beam is context — never straightened onto another line
            if (drift <= AxisToleranceM)
            {
                // The snap goes to the midline. Example: Y = 0 and Y = 0.004 become Y = 0.002 at
                // both ends.
                SetLine(beam, alongX, alongX ? (start.Y + end.Y) / 2 : (start.X + end.X) / 2);          // snap silently
                return null;
            }
            // Taken before any SetLine call, so the From* values keep the drawn position.
            var adjustment = AdjustmentFrom(beam);

            // Straightening moves the beam onto another cross-axis line — so only do it when the drift is small enough that the beam is ≈
            // intended straight. A genuine diagonal does NOT get straightened: it is removed, and the user frames the connection with X/Y beams afterwards.
            var line = drift <= MaxStraightenM ? SupportedLine(beam, alongX, members, columns, walls) : (double?)null;
            if (line is { } target)
            {
                // start and end are the same objects as beam.Start and beam.End, so the To* values
                // below read the moved ends. dx and dy were taken before the move, so the reason
                // still reports the original slant.
                SetLine(beam, alongX, target);                                                   // keep the run line, put the beam on it
                adjustment.Action = alongX ? "aligned to X axis" : "aligned to Y axis";
                adjustment.ToStartX = R(start.X); adjustment.ToStartY = R(start.Y);
                adjustment.ToEndX = R(end.X); adjustment.ToEndY = R(end.Y);
                adjustment.Reason = $"Was slanted (ΔX = {R(dx)} m, ΔY = {R(dy)} m). Straightened along the " +
                                     $"{(alongX ? "X" : "Y")} axis on {(alongX ? "Y" : "X")} = {R(target)}, with both ends still on a support.";
                return adjustment;
            }

            members.Remove(beam);                                                                // no supported line — a diagonal beam is never kept
            adjustment.Action = "removed: no horizontal/vertical alignment";
            adjustment.Reason = $"Slanted (ΔX = {R(dx)} m, ΔY = {R(dy)} m) and " +
                                 (drift > MaxStraightenM
                                     ? $"genuinely diagonal — straightening it would move an end {R(drift)} m (more than {MaxStraightenM} m), making a different beam. "
                                     : "no horizontal or vertical line through either end keeps both ends on a column or wall. ") +
                                 "A diagonal beam is never created, so it was left out — note it in the Notes / Warnings and frame the connection with X/Y beams instead.";
            return adjustment;
        }

        /// <summary>The cross-axis line a skewed beam should sit on: prefer a supported end's line (that end is the anchor, and the other end lands on the same
        /// line too), try the start's line before the end's; null when neither line keeps both ends on a column or a wall.</summary>
        private static double? SupportedLine(PlacedMember beam, bool alongX, List<PlacedMember> members, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            var start = beam.Start;
            var end = beam.End;
            var sLine = alongX ? start.Y : start.X;
            var eLine = alongX ? end.Y : end.X;
            // The start's line is tried first unless only the end sits on a column; then the end
            // is the anchor. Example: start (0, 0.1) off any column and end (6, 0.3) on one gives
            // candidates Y = 0.3, then Y = 0.1.
            var candidates = OnColumn(end, columns) && !OnColumn(start, columns) ? new[] { eLine, sLine } : new[] { sLine, eLine };
            foreach (var line in candidates)
            {
                var ps = At(start, line, alongX);
                var pe = At(end, line, alongX);
                if (Supported(ps, beam, columns, walls, members) && Supported(pe, beam, columns, walls, members)) return line;
            }
            return null;
        }

        private static void SetLine(PlacedMember beam, bool alongX, double line)
        {
            if (alongX) { beam.Start.Y = line; beam.End.Y = line; }
            else { beam.Start.X = line; beam.End.X = line; }
        }

        /// <summary>Drops both ends onto a wall's own line — the straight line the beam runs along already sits on the supported wall, so no support check needed.</summary>
        private static void LayOnWall(PlacedMember beam, StructuralLayoutValidator.WallLine wall)
        {
            var wx = wall.B.X - wall.A.X;
            var wy = wall.B.Y - wall.A.Y;
            var lengthSq = wx * wx + wy * wy;
            foreach (var p in new[] { beam.Start, beam.End })
            {
                // t is the projection of the point onto the wall, as a fraction of A to B.
                // Example: wall (0,0)–(10,0) and point (3, 0.2) give t = 0.3, so the point lands
                // on (3, 0).
                var t = ((p.X - wall.A.X) * wx + (p.Y - wall.A.Y) * wy) / lengthSq;
                p.X = wall.A.X + t * wx; p.Y = wall.A.Y + t * wy;
            }
        }

        /// <summary>
        /// An end counts as resting on a column only when it lies within SupportToleranceM of the
        /// column and within ColumnTopReachM of the column's top.
        /// </summary>
        private static bool OnColumn(Vec3 p, List<PlacedMember> columns) => columns.Any(c => Math.Abs(p.Z - ColumnTop(c)) <= ColumnTopReachM && StructuralLayoutValidator.PointInColumn(c, p, SupportToleranceM));

        /// <summary>
        /// A column's top is the higher of its two ends. A column without an End uses Start.Z.
        /// </summary>
        private static double ColumnTop(PlacedMember column) => column.End != null ? Math.Max(column.Start.Z, column.End.Z) : column.Start.Z;

        /// <summary>
        /// The beam list is read from members at each check, so a beam removed earlier no longer
        /// supports later ones, and a beam straightened earlier supports only at its new position.
        /// Processing order can therefore change the result.
        /// </summary>
        private static bool Supported(Vec3 p, PlacedMember beam, List<PlacedMember> columns, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<PlacedMember> members)
            => StructuralLayoutValidator.EndSupported(beam, p, members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null), columns, walls, SupportToleranceM);

        private static Adjustment AdjustmentFrom(PlacedMember beam) => new()
        {
            Member = string.IsNullOrWhiteSpace(beam.Tag) ? "beam" : beam.Tag!,
            FromStartX = R(beam.Start.X), FromStartY = R(beam.Start.Y), FromEndX = R(beam.End.X), FromEndY = R(beam.End.Y)
        };

        /// <summary>
        /// Rounds to 0.0001 m for the report only; the geometry keeps full precision.
        /// </summary>
        private static double R(double v) => Math.Round(v, 4);

        /// <summary>
        /// Keeps Z and the along-run coordinate and replaces only the cross-axis one.
        /// </summary>
        private static Vec3 At(Vec3 p, double line, bool alongX) => alongX ? new Vec3(p.X, line, p.Z) : new Vec3(line, p.Y, p.Z);
    }
}
