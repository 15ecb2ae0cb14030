/*
 * Static checks for a structural layout, built on fixed metric thresholds and shared geometric
 * helpers for beams, columns, slabs and walls. Support detection feeds span detection:
 * SupportPiecesAt gathers axis-aligned beam and structural-wall bands at one elevation,
 * SupportRunsAt groups them by line, widens them by the columns that carry them and merges
 * touching bands, and AllSlabPanels hands those runs to PanelCutter per raised slab. For beams,
 * BeamSpans splits a beam at served columns and at cantilever tips resting on it, and
 * RequiredBeamDepth turns those spans into a rounded span-to-depth requirement. EdgeOrOpeningBeam
 * matches an axis-aligned beam to a slab outline or hole at its level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    public static partial class StructuralLayoutValidator
    {
        /// <summary>Economical bay-span window, in metres.</summary>
        public const double EconomicalMaxSpanM = 6.0;
        public const double EconomicalMinSpanM = 4.0;
        public const double TwoWayPanelRatio = 2.0;
        public const double OneWayMaxShortSpanM = 4.0;

        /// <summary>
        /// Floor for RequiredBeamDepth: any computed depth below this is raised to it, and a beam
        /// with no spans gets exactly this.
        /// </summary>
        public const double MinBeamDepthM = 0.4;

        public const double ImpracticalBeamDepthM = 1.0;

        /// <summary>
        /// Divisor for non-cantilever pieces when fewer than two pieces of the beam are supported
        /// at both sides.
        /// </summary>
        public const double SimpleSpanToDepth = 10.0;
        /// <summary>
        /// Divisor once two or more pieces of the beam are not cantilevers, giving a shallower
        /// requirement than the simple L/10.
        /// </summary>
        public const double ContinuousSpanToDepth = 12.0;
        public const double CantileverSpanToDepth = 5.0;

        public const double MinHeavyWallThicknessM = 0.2;

        public const double MinHeadroomM = 2.2;

        public const double MinWallToFrameM = 0.6;
        public const double MinOpeningToFrameM = 1.0;

        public const double BeamServesWallM = 0.5;

        public const double SideBySideBeamsM = 0.75;

        public const double MinPanelSideM = 0.8;

        /// <summary>
        /// Sampling step along a beam in CarriesAsPrimary, and also the cross-coordinate band
        /// within which SupportRunsAt puts two support pieces on the same line.
        /// </summary>
        private const double SupportProbeStepM = 0.1;

        /// <summary>
        /// Supports closer than this to the previous one collapse into one in BeamSpans, and
        /// cantilever tips this close to either end of a beam are ignored.
        /// </summary>
        private const double MinTipFromEndM = 0.3;

        private const double EdgeProbeM = 0.3;

        /// <summary>
        /// Plan tolerance for deciding that a column carries a beam end, and the gap still bridged
        /// when support bands are merged into one run.
        /// </summary>
        public const double DefaultToleranceM = 0.05;

        public const double SameStoreyToleranceM = 1.0;

        /// <summary>Minimum credible member extent, used only to reject degenerate input.</summary>
        internal const double MinDimensionM = 1e-4;

        public const double MinColumnShortSideM = 0.25;

        public const double MinColumnLongSideM = 0.6;

        public const double DefaultBeamWidthM = 0.25;

        public const double MinBeamWidthM = 0.12;

        public const double MaxBeamWidthM = 0.30;

        public const double MaxBeamZMismatchM = 0.002;

        public const double CornerColumnToleranceM = 1.2;

        public const double MaxCornerCantileverM = 1.5;

        public const double MaxCantileverBeamM = 2.5;

        /// <summary>Two column positions this close are one member, vertically split.</summary>
        public const double ColumnStackToleranceM = 0.3;

        public const string KeptForReview = "kept for review";

        public const double GridAlignToleranceM = 1.0;

        public const double MinColumnOrientationShare = 0.25;

        public const double WallBearingBuildingShare = 0.6;

        public const double OpeningInteriorMarginM = 0.35;

        public const double BeamThroughOpeningM = 0.3;

        public const double FootprintToleranceM = 0.01;

        public const double CornerTurnDegrees = 25.0;

        private const double SlantToleranceDeg = 3.0;

        private const double SlantedEdgeReachM = 0.4;

        public const double DoorSwingToleranceM = 0.05;

        public const double MaxSlabSpanToThicknessRatio = 35.0;

        public const double MinSlabEdgeToCheckM = 1.5;

        public const double SlabEdgeSupportToleranceM = 0.5;

        internal const double SlabBeamLevelToleranceM = 0.3;

        public const double FloorOpeningEdgeTolM = 0.03;

        public const double BeamInFloorOpeningM = 0.1;

        private const double FloorOpeningSampleM = 0.05;

        public const double LandingAtSlabLevelM = 0.3;

        public const double FloorOpeningTrustShare = 0.25;

        public const double MinCoveredOpeningM2 = 0.1;

        private const double StairSlabReachM = 0.5;
        private const double AssumedSlabThicknessM = 0.2;

        private const double PathAxisTolerance = 0.02;

        private const double DeepSampleM = 0.05;

        private const double MinStairEdgeM = 0.30;

        private const double HeadroomSampleM = 0.1;

        private const double CornerProbeM = 0.2;

        public const double MaxOpeningLedgeM = 1.0;

        private const double CornerSideTolM = 0.05;

        private const double StairPartTouchM = 0.02;

        private const double OverhangIntoOpeningM = 0.1;

        public const double StairCornerToleranceM = 1.0;

        public const double StairInsideEnvelopeToleranceM = 0.5;

        public const double StairColumnAxisToleranceM = 0.35;

        public const double StairCornerOutsideToleranceM = 0.3;

        public const double StairCornerServeByNearbyM = 2.0;

        private const double StairCornerOnWallM = 0.15;
        private const double StairEdgeReachM = 0.3;
        private const double StairEdgeBeamZToleranceM = 0.3;

        /// <summary>
        /// Used by RunsAlongLoop twice: as a distance in metres between beam line and slab edge,
        /// and as the share of the beam's length that must overlap that edge.
        /// </summary>
        public const double StairOpeningEdgeReachM = 0.5;

        internal const double ColumnTopToBeamToleranceM = 0.3;

        internal const string CantileverReason = "cantilever beam from column";
        internal const string CantileverEdgeReason = "edge beam on cantilever beams";
        internal const string ExistingColumnReason = "existing structural column in the model";
        internal const string FrameActionReason = "frame action: column";
        internal const string ExistingBeamReason = "existing structural beam in the model";

        public const double DefaultExteriorFlushToleranceM = 0.02;

        public const double HiddenSideMarginShare = 0.02;
        private const double PerimeterToleranceM = 0.3;
        private const double PerimeterProbeM = 0.5;

        /// <summary>
        /// Marked per-thread, so each thread sees its own cache, which starts out null on that
        /// thread.
        /// </summary>
        [ThreadStatic]
        private static FrameCache _frameCache;

        /// <summary>Whether a placed beam runs along a single plan axis, and where that axis and its extent sit.</summary>
        internal static bool TryAxis(PlacedMember b, out bool alongX, out double cross, out double lo, out double hi)
        {
            // Outputs are zeroed first so callers get defined values even on a false return.
            alongX = false;
            cross = lo = hi = 0;
            if (b.Start == null || b.End == null) return false;

            var dx = b.End.X - b.Start.X;
            var dy = b.End.Y - b.Start.Y;
            // A 5 mm drift in the cross coordinate still counts as axis-aligned; e.g.
            // (0,0)→(5,0.003) runs along X with cross 0.0015, lo 0, hi 5. Diagonal beams and beams
            // shorter than 5 mm on both axes are rejected.
            if (Math.Abs(dy) <= 0.005 && Math.Abs(dx) > 0.005) alongX = true;
            else if (Math.Abs(dx) <= 0.005 && Math.Abs(dy) > 0.005) alongX = false;
            else return false;

            // The cross coordinate is the mean of both ends, so small drift is split evenly rather
            // than taken from one end.
            cross = alongX ? (b.Start.Y + b.End.Y) * 0.5 : (b.Start.X + b.End.X) * 0.5;
            lo = alongX ? Math.Min(b.Start.X, b.End.X) : Math.Min(b.Start.Y, b.End.Y);
            hi = alongX ? Math.Max(b.Start.X, b.End.X) : Math.Max(b.Start.Y, b.End.Y);
            return true;
        }

        /// <summary>
        /// Mean of both end elevations; callers check that both ends are set before calling.
        /// </summary>
        internal static double BeamZ(PlacedMember b) => (b.Start.Z + b.End.Z) * 0.5;

        /// <summary>The member's top plane: the end with the greater Z.</summary>
        internal static double ColumnTopZ(PlacedMember c) =>
            c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z);

        /// <summary>Whether both ends of the beam sit over a vertical support, a column or a structural wall.</summary>
        internal static bool IsPrimaryBeam(PlacedMember b, IEnumerable<PlacedMember> columns,
            IReadOnlyList<WallLine> walls, double tolM) =>
            b.Start != null && b.End != null
            && EndOnVerticalSupport(b.Start, columns, walls, tolM)
            && EndOnVerticalSupport(b.End, columns, walls, tolM);

        /// <summary>
        /// Whether the beam is carried by a vertical support on each side of the given point,
        /// sampled along its length.
        /// </summary>
        internal static bool CarriesAsPrimary(PlacedMember b, Vec3 pt,
            IEnumerable<PlacedMember> columns, IReadOnlyList<WallLine> walls, double tolM)
        {
            // Fast path: a beam with a support under both ends is primary at every point, so no
            // sampling is needed.
            if (b.Start == null || b.End == null) return false;
            var colList = columns as IList<PlacedMember> ?? columns.ToList();
            if (IsPrimaryBeam(b, colList, walls, tolM)) return true;

            var dx = b.End.X - b.Start.X;
            var dy = b.End.Y - b.Start.Y;
            var L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-6) return false;
            var ux = dx / L;
            var uy = dy / L;
            // Signed distance of the point along the beam axis from its start; the point need not
            // lie on the beam.
            var pathT = (pt.X - b.Start.X) * ux + (pt.Y - b.Start.Y) * uy;
            var firstSeen = false;
            var lastSeen = false;
            // Samples every 0.1 m, e.g. a 6 m beam gives 61 samples from 0 to 6 inclusive; the
            // loop stops as soon as supports on both sides are found.
            var steps = (int)Math.Ceiling(L / SupportProbeStepM);
            for (var si = 0; si <= steps && !(firstSeen && lastSeen); si++)
            {
                var u = L * si / steps;
                // A support counts for the near side when at or before the point and for the far
                // side when at or after it, each widened by the tolerance, so one support right at
                // the point can satisfy both sides.
                var first = !firstSeen && u <= pathT + tolM;
                var last = !lastSeen && u >= pathT - tolM;
                if (!first && !last) continue;
                // Samples keep the start elevation; only plan position is probed.
                var at = new Vec3(b.Start.X + ux * u, b.Start.Y + uy * u, b.Start.Z);
                if (!EndOnVerticalSupport(at, colList, walls, tolM)) continue;
                firstSeen |= first;
                lastSeen |= last;
            }
            return firstSeen && lastSeen;
        }

        /// <summary>
        /// Which plan directions a column is framed in by the beams that serve it; beams meeting
        /// it at 30 degrees or more to each other frame it both ways.
        /// </summary>
        internal static (bool xFramed, bool yFramed) FrameDirections(
            PlacedMember c, IEnumerable<PlacedMember> beams)
        {
            // Only beams that actually serve this column contribute an angle; with none, the
            // column is framed in neither direction.
            var angles = new List<double>();
            var colArr = new[] { c };
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                if (BeamColumnTrimmer.ColumnsServedByBeam(b, colArr).Count == 0) continue;
                angles.Add(AngleDeg(b.Start, b.End));
            }
            // Angles up to 45 degrees or from 135 count as running along X; those strictly between
            // count as along Y.
            var xFramed = angles.Any(a => a <= 45 || a >= 135);
            var yFramed = angles.Any(a => a > 45 && a < 135);
            // The angle difference is folded so 10 and 170 degrees are 20 apart; any pair
            // differing by 30 or more marks the column framed both ways, overriding the axis
            // split, while a single beam never crosses itself.
            var crossed = angles.Any(a =>
                angles.Any(o => Math.Min(Math.Abs(a - o), 180 - Math.Abs(a - o)) >= 30));
            return crossed
                ? (true, true)
                : (xFramed, yFramed);
        }

        /// <summary>
        /// The runs of axis-aligned support at an elevation: beams and structural walls grouped
        /// by their line, widened by the columns that carry them, and merged where they touch.
        /// </summary>
        internal static List<SupportRun> SupportRunsAt(double z,
            IEnumerable<PlacedMember> beams, IEnumerable<PlacedMember> columns, IReadOnlyList<WallLine> walls)
        {
            // Pieces are grouped by axis and by cross coordinate within the probe step; a piece
            // joins the first group that matches, and that group keeps the cross value of its
            // first piece.
            var runs = new List<SupportRun>();
            var tags = new List<(bool AlongX, double Cross, List<(double Lo, double Hi)> Bands)>();
            foreach (var (along, cross, lo, hi) in SupportPiecesAt(z, beams, walls))
            {
                var idx = tags.FindIndex(g => g.AlongX == along && Math.Abs(g.Cross - cross) <= SupportProbeStepM);
                if (idx < 0)
                {
                    tags.Add((along, cross, new List<(double, double)>()));
                    idx = tags.Count - 1;
                }
                tags[idx].Bands.Add((lo, hi));
            }

            var cols = columns.Where(c => c.Type == PlacedMemberType.Column && c.Start != null).ToList();
            foreach (var it in tags)
            {
                var pieces = new List<(double Lo, double Hi)>(it.Bands);
                foreach (var c in cols)
                {
                    // Each column is projected onto the group's line and kept only if it carries a
                    // beam end at that projected point.
                    var e = it.AlongX ? c.Start.X : c.Start.Y;
                    var pos = it.AlongX
                        ? new Vec3(e, it.Cross, z)
                        : new Vec3(it.Cross, e, z);
                    if (!ColumnCarriesBeamEnd(c, pos, DefaultToleranceM)) continue;
                    // The column adds a band of its half-extent on either side of its centre along
                    // the run, so a beam stopping at a column face still connects through it.
                    var h = ColumnHalfExtent(c,
                        it.AlongX ? 1 : 0,
                        it.AlongX ? 0 : 1);
                    pieces.Add((e - h, e + h));
                }
                // Pieces are sorted by start and merged only into the last run of the same line,
                // e.g. bands (0,3) and (3.02,6) merge into (0,6) because 3.02 is within 0.05 of 3.
                // Runs from different groups never merge, since their cross values differ.
                foreach (var (lo, hi) in pieces.OrderBy(p => p.Lo))
                {
                    var n = runs.Count - 1;
                    if (n >= 0 && runs[n].AlongX == it.AlongX
                        && Math.Abs(runs[n].Cross - it.Cross) < 1e-9
                        && lo <= runs[n].Hi + DefaultToleranceM)
                        runs[n] = new SupportRun(it.AlongX, it.Cross, runs[n].Lo, Math.Max(runs[n].Hi, hi));
                    else runs.Add(new SupportRun(it.AlongX, it.Cross, lo, hi));
                }
            }
            return runs;
        }

        /// <summary>
        /// The axis-aligned supports at an elevation, each as its plan line and its band
        /// along the supported coordinate -- a beam at its own extent, a structural wall
        /// reaching up to the elevation over its full run plus half its thickness.
        /// </summary>
        private static List<(bool AlongX, double Cross, double Lo, double Hi)> SupportPiecesAt(
            double z, IEnumerable<PlacedMember> beams, IReadOnlyList<WallLine> walls)
        {
            var pieces = new List<(bool AlongX, double Cross, double Lo, double Hi)>();
            foreach (var b in beams)
            {
                if (b.Start == null || b.End == null) continue;
                // Beams are taken only within 0.3 m of the elevation.
                if (Math.Abs(BeamZ(b) - z) > 0.3) continue; // own elevation, not a neighbour touching this plane
                // Diagonal beams give no piece.
                if (!TryAxis(b, out var ax, out var cr, out var lo, out var hi)) continue;
                pieces.Add((ax, cr, lo, hi));
            }
            if (walls == null) return pieces;
            foreach (var w in walls)
            {
                // Only structural walls that reach up to this elevation are taken, and of those
                // only axis-aligned ones.
                if (!w.IsStructural || !WallReachesUpTo(w, z)) continue;
                var dx = w.B.Y - w.A.Y;
                var dy = w.B.X - w.A.X;
                var alongX = Math.Abs(dx) < 1e-6;
                var alongY = Math.Abs(dy) < 1e-6;
                if (!alongX && !alongY) continue;
                // A wall's band is stretched by half its thickness at each end, and its line sits
                // at the first endpoint's cross coordinate.
                if (alongX)
                    pieces.Add((true, w.A.Y, Math.Min(w.A.X, w.B.X) - w.ThicknessM * 0.5, Math.Max(w.A.X, w.B.X) + w.ThicknessM * 0.5));
                else
                    pieces.Add((false, w.A.X, Math.Min(w.A.Y, w.B.Y) - w.ThicknessM * 0.5, Math.Max(w.A.Y, w.B.Y) + w.ThicknessM * 0.5));
            }
            return pieces;
        }

        /// <summary>One slab's panels, cut under the given support runs.</summary>
        internal static List<SlabPanel> SlabPanels(PlacedMember s, List<SupportRun> runs) =>
            s.Outline == null || s.Outline.Count < 3
                ? new List<SlabPanel>()
                : new PanelCutter(s, runs).Cut();

        /// <summary>
        /// All slab panels the raised slabs cut into under the support runs at their own
        /// elevation, flattened; slabs with no support runs contribute nothing.
        /// </summary>
        internal static List<SlabPanel> AllSlabPanels(
            IEnumerable<PlacedMember> members, IReadOnlyList<WallLine> walls)
        {
            // Members are listed once so each slab reuses the same filtered beams and columns.
            var all = members.ToList();
            var beams = all.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
            var cols = all.Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            var panels = new List<SlabPanel>();
            // Slabs on grade are skipped; each other slab is cut under the support runs at its own
            // elevation.
            foreach (var s in all.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade))
            {
                var runs = SupportRunsAt(s.ElevationZ, beams, cols, walls);
                if (runs.Count == 0) continue;
                panels.AddRange(SlabPanels(s, runs));
            }
            return panels;
        }

        /// <summary>A beam's support-to-support segment lengths, metres.</summary>
        internal static List<double> BeamSpans(PlacedMember b, IEnumerable<PlacedMember> columns,
            IEnumerable<PlacedMember> beams = null)
        {
            var spans = new List<double>();
            if (b.Start == null || b.End == null) return spans;
            var dx = b.End.X - b.Start.X;
            var dy = b.End.Y - b.Start.Y;
            var L = Math.Sqrt(dx * dx + dy * dy);
            if (L < 1e-6) return spans;
            var ux = dx / L;
            var uy = dy / L;

            // Offsets are the projections of served columns onto the beam axis, measured from the
            // start.
            var serving = BeamColumnTrimmer.ColumnsServedByBeam(b, columns);
            var offsets = serving.Select(c => (c.Start.X - b.Start.X) * ux + (c.Start.Y - b.Start.Y) * uy).ToList();
            if (beams != null)
                offsets.AddRange(CantileverTipsUnder(b, beams));
            var startSupported = serving.Any(c => ColumnCarriesBeamEnd(c, b.Start, DefaultToleranceM));
            var endSupported = serving.Any(c => ColumnCarriesBeamEnd(c, b.End, DefaultToleranceM));
            // An end not carried by any served column still bounds a span, so 0 or L is added as a
            // support position.
            if (!startSupported) offsets.Add(0);
            if (!endSupported) offsets.Add(L);
            offsets.Sort();

            var supports = new List<double>();
            // Sorted offsets within 0.3 m of the previously kept one are dropped, keeping the
            // earlier; e.g. L = 8 with columns at 0 and 8 and a tip at 3 gives supports 0, 3, 8
            // and spans 3 and 5.
            foreach (var d in offsets)
                if (supports.Count == 0 || d - supports[supports.Count - 1] > MinTipFromEndM)
                    supports.Add(d);
            for (var i = 0; i + 1 < supports.Count; i++) spans.Add(supports[i + 1] - supports[i]);
            return spans;
        }

        /// <summary>
        /// The along-positions of cantilever beam tips resting on this beam: a tip within half
        /// the beam's width of its axis whose root lies off it, away from either end.
        /// </summary>
        internal static List<double> CantileverTipsUnder(PlacedMember b, IEnumerable<PlacedMember> beams)
        {
            var tips = new List<double>();
            if (b.Start == null || b.End == null) return tips;
            var dx = b.End.X - b.Start.X;
            var dy = b.End.Y - b.Start.Y;
            var L = Dist2(b.Start, b.End);
            if (L < 1e-6) return tips;
            var ux = dx / L;
            var uy = dy / L;
            // Reach from the beam axis counts half its width plus tolerance, e.g. 0.125 + 0.05 =
            // 0.175 m for a 0.25 m beam.
            var halfW = b.WidthM * 0.5 + DefaultToleranceM;
            foreach (var o in beams)
            {
                if (o == b || !IsCantileverBeam(o) || o.Start == null || o.End == null) continue;
                // Only cantilevers within 1 m of this beam's elevation are considered.
                if (Math.Abs(BeamZ(o) - BeamZ(b)) > 1.0) continue;
                // Both orientations are tried because either end of the cantilever may be its tip.
                foreach (var (tip, root) in new[] { (o.End, o.Start), (o.Start, o.End) })
                {
                    if (DistanceToSegment(tip, b.Start, b.End) > halfW) continue;
                    if (DistanceToSegment(root, b.Start, b.End) <= halfW) continue; // a cross brace
                    var along = (tip.X - b.Start.X) * ux + (tip.Y - b.Start.Y) * uy;
                    // Tips within 0.3 m of either end are ignored, since the end is already a
                    // support position.
                    if (along > MinTipFromEndM && along < L - MinTipFromEndM) tips.Add(along);
                }
            }
            return tips;
        }

        /// <summary>
        /// One beam's required depth (metres): the worst span/limit across its segments, L/5 on a
        /// cantilever segment, L/12 when at least two segments are not cantilevers, L/10 otherwise,
        /// rounded up to 0.05 m and never below the minimum.
        /// </summary>
        internal static (double Required, double GoverningSpan, string Rule, bool Continuous, List<double> Spans)
            RequiredBeamDepth(PlacedMember b, IEnumerable<PlacedMember> columns,
                IEnumerable<PlacedMember> beams = null, IReadOnlyList<WallLine> walls = null)
        {
            var cols = columns.ToList();
            var spans = BeamSpans(b, cols, beams);
            // A beam with no spans gets the minimum depth with governing span 0 and is reported as
            // not continuous.
            if (spans.Count == 0) return (MinBeamDepthM, 0, $"minimum {F(MinBeamDepthM)} m", false, spans);

            var others = (beams ?? Enumerable.Empty<PlacedMember>()).Where(o =>
                o != b && o.Start != null && o.End != null && Math.Abs(BeamZ(o) - BeamZ(b)) <= 0.3
                && !AlongWall(o)).ToList();
            // When structural walls are given, an end counts as supported by sampling for a column
            // or wall on both sides of it; otherwise only a column carrying that exact end counts.
            bool supportSignalKnown = walls != null && walls.Count > 0;
            var supported = new[]
                {
                    supportSignalKnown
                        ? CarriesAsPrimary(b, b.Start, cols, walls, DefaultToleranceM)
                        : cols.Any(c => ColumnCarriesBeamEnd(c, b.Start, DefaultToleranceM)),
                    supportSignalKnown
                        ? CarriesAsPrimary(b, b.End, cols, walls, DefaultToleranceM)
                        : cols.Any(c => ColumnCarriesBeamEnd(c, b.End, DefaultToleranceM)),
                }
                .ToList();
            var pieceCantilever = new bool[spans.Count];
            // A single span is a cantilever only when exactly one end is supported; with neither
            // end supported it is treated as spanning between its ends.
            if (spans.Count == 1)
                pieceCantilever[0] = supported[0] != supported[1];
            else
            {
                // With several spans, only the first and last pieces can be cantilevers, each when
                // its own end is unsupported; interior pieces lie between supports.
                pieceCantilever[0] = !supported[0];
                pieceCantilever[spans.Count - 1] = !supported[1];
            }
            var continuous = pieceCantilever.Count(c => !c) >= 2;

            var best = 0.0; var worst = 0.0; var rule = "";
            // Keeps the piece needing the greatest depth, e.g. continuous spans 5 and 6 need 0.42
            // and 0.5, so 6 m governs with L/12.
            for (var i = 0; i < spans.Count; i++)
            {
                var limit = pieceCantilever[i] ? 5.0 : continuous ? ContinuousSpanToDepth : SimpleSpanToDepth;
                var need = spans[i] / limit;
                if (need <= best) continue;
                best = need; worst = spans[i];
                rule = pieceCantilever[i] ? string.Format("cantilever L/{0:0}", limit)
                    : continuous ? string.Format("continuous L/{0:0}", limit)
                    : string.Format("simply supported L/{0:0}", limit);
            }
            // Rounds up to the next 0.05 m, e.g. 0.52 becomes 0.55; the small epsilon keeps an
            // exact 0.5 from rounding up through floating-point noise.
            var depth = Math.Ceiling(best / 0.05 - 1e-9) * 0.05;
            // Below the floor, the depth becomes the minimum and the rule keeps the computed
            // value, e.g. a 3 m simple span needs 0.3 and is raised to 0.4.
            if (depth < MinBeamDepthM - 1e-9) { depth = MinBeamDepthM; rule = $"minimum {F(MinBeamDepthM)} m ({rule} = {F(best)} m)"; }
            return (Math.Round(depth, 3), worst, rule, continuous, spans);

            // A beam that sits in the band of a wall.
            bool AlongWall(PlacedMember o) => walls != null && WallBeamSitsIn(o, walls) != null;
        }

        /// <summary>
        /// Whether an axis-aligned beam runs along the outline ("edge") or a hole ("opening") of
        /// a slab at its own elevation; null when it runs along neither.
        /// </summary>
        internal static string EdgeOrOpeningBeam(
            PlacedMember b,
            IEnumerable<PlacedMember> slabs)
        {
            // Beams not running along one plan axis are never matched.
            if (!TryAxis(b, out var alongX, out var cross, out var lo, out var hi)) return null;
            var beamZ = BeamZ(b);
            foreach (var s in slabs)
            {
                    if (s.Outline == null || s.Outline.Count < 3) continue;
                    // Only slabs within 0.3 m of the beam's elevation are matched.
                    if (Math.Abs(s.ElevationZ - beamZ) > 0.3) continue;
                    // The outline is tested before holes, so a beam matching both reports "edge",
                    // and the first matching slab in order decides.
                    if (RunsAlongLoop(s.Outline, alongX, cross, lo, hi)) return "edge";
                    if ((s.Holes ?? new List<List<Vec3>>()).Any(h =>
                        h != null && h.Count >= 3 && RunsAlongLoop(h, alongX, cross, lo, hi)))
                        return "opening";
            }
            return null;
        }

        /// <summary>Whether any ring edge runs along the same axis at the same cross coordinate as a beam.</summary>
        private static bool RunsAlongLoop(List<Vec3> loop, bool alongX, double cross, double lo, double hi)
        {
            // An edge matches when it is axis-parallel, lies within 0.5 m of the beam line and
            // overlaps at least half the beam's length.
            var span = hi - lo;
            for (var i = 0; i < loop.Count; i++)
            {
                var p = loop[i];
                // The modulo closes the ring by pairing the last vertex with the first.
                var q = loop[(i + 1) % loop.Count];
                var sameAxis = alongX
                    ? Math.Abs(q.Y - p.Y) < 1e-3
                    : Math.Abs(q.X - p.X) < 1e-3;
                if (!sameAxis) continue;
                // The edge's cross coordinate comes from its first vertex only.
                var edgeCross = alongX ? p.Y : p.X;
                if (Math.Abs(edgeCross - cross) > StairOpeningEdgeReachM) continue;
                var edgeLo = alongX ? Math.Min(p.X, q.X) : Math.Min(p.Y, q.Y);
                var edgeHi = alongX ? Math.Max(p.X, q.X) : Math.Max(p.Y, q.Y);
                // E.g. a beam along X from 0 to 4 at y = 2 and an edge at y = 2.2 from 1 to 5
                // overlap by 3, which is at least 2, so it matches.
                if (Math.Min(hi, edgeHi) - Math.Max(lo, edgeLo) >= StairOpeningEdgeReachM * span) return true;
            }
            return false;
        }
    }
}
