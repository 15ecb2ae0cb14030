using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using SS = BrasaVan.StructuralAnalysis.Core.Validation.Slabs;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// An independent technical check for a generated structural layout.
    ///
    /// This is deliberately *not* a re-run of the generator. The generator tries
    /// to build a valid design; this looks at the result cold and asks "does it
    /// actually stand up?" — so it reports what is physically wrong with the
    /// members rather than restating how they were made.
    ///
    /// Every check answers one of the same questions a drawing reviewer asks,
    /// and returns Error rather than a count, so a caller can refuse the layout
    /// at the stage when it is still cheap to fix.
    /// </summary>
    public static partial class StructuralLayoutValidator
    {
        // The gaps between neighbouring beam-carrying columns along one beam
        // line, taken within runs where column footprints and beam extents
        // touch, and kept where a beam passes through the gap.
        private static List<ColumnSpan> SpansAlong(BeamLine g, List<PlacedMember> cols, double tolM)
        {
            var spans = new List<ColumnSpan>();
            var carrying = new List<(PlacedMember col, double along, double half)>();
            foreach (var c in cols)
            {
                // A column's position along the line is read from its start point only.
                var along = g.AlongX ? c.Start.X : c.Start.Y;
                var probe = g.AlongX ? new Vec3(along, g.Line, g.Z) : new Vec3(g.Line, along, g.Z);
                // Only columns that carry a beam end at this line's position and height take part.
                // Others on the same axis are ignored.
                if (!ColumnCarriesBeamEnd(c, probe, tolM)) continue;
                // The half-extent is taken along the beam's direction, so the two axis indices
                // swap with AlongX.
                carrying.Add((c, along, ColumnHalfExtent(c, g.AlongX ? 1 : 0, g.AlongX ? 0 : 1)));
            }
            // At least two carrying columns are needed before any gap between them can exist.
            if (carrying.Count < 2) return spans;

            // Beam extents and column footprints along the line, merged into
            // runs wherever they touch within the tolerance.
            var blocks = g.Items.Select(it => (lo: it.lo, hi: it.hi))
                .Concat(carrying.Select(k => (lo: k.along - k.half, hi: k.along + k.half)))
                .OrderBy(p => p.lo).ToList();
            var merged = new List<(double lo, double hi)>();
            foreach (var b in blocks)
            {
                // Blocks that touch or fall within tolerance of each other join one run. With tolM
                // 0.05, (0, 4) and (4.03, 8) become (0, 8).
                if (merged.Count > 0 && b.lo <= merged[merged.Count - 1].hi + tolM)
                    merged[merged.Count - 1] = (merged[merged.Count - 1].lo, Math.Max(merged[merged.Count - 1].hi, b.hi));
                else merged.Add(b);
            }

            foreach (var run in merged)
            {
                // Columns are placed in a run by their centre, with 1e-6 slack so a centre on the
                // run's edge still counts.
                var inRun = carrying.Where(k => k.along >= run.lo - 1e-6 && k.along <= run.hi + 1e-6)
                    .OrderBy(k => k.along).ToList();
                for (int i = 0; i + 1 < inRun.Count; i++)
                {
                    // The gap is measured between inner faces, not centres. Columns at 0 and 5
                    // with half-width 0.2 give faces at 0.2 and 4.8.
                    var faceA = inRun[i].along + inRun[i].half;
                    var faceB = inRun[i + 1].along - inRun[i + 1].half;
                    // Footprints that touch or overlap leave no gap, so no span is formed.
                    if (faceB - faceA <= 1e-6) continue;
                    // A gap is reported only where a beam passes through it.
                    var span = new ColumnSpan
                    {
                        A = inRun[i].col, B = inRun[i + 1].col, AlongX = g.AlongX, Line = g.Line, Z = g.Z,
                        FaceA = faceA, FaceB = faceB,
                        Beams = g.Items.Where(it => it.hi > faceA + 1e-6 && it.lo < faceB - 1e-6).Select(it => it.member).ToList(),
                    };
                    // A gap that no beam overlaps by more than 1e-6 is dropped, so columns merely
                    // sharing a line are not paired.
                    if (span.Beams.Count > 0) spans.Add(span);
                }
            }
            return spans;
        }

        /// <summary>
        /// The marker is matched as an ordinal substring anywhere in the reason. A null reason is
        /// never kept for review.
        /// </summary>
        internal static bool IsKeptForReview(PlacedMember c) =>
            c.Reason != null && c.Reason.IndexOf(KeptForReview, StringComparison.Ordinal) >= 0;

        /// <summary>The full layout check, gathering every problem found.</summary>
        /// <param name="levelElevationsM">The model's own floor levels, bottom-up, in metres.</param>
        /// <param name="tolM">Rounding slack in metres. 0.05m = 50mm — well within a
        /// drawing unit, far below any member's own width.</param>
        public static List<LayoutViolation> Validate(
            IReadOnlyList<PlacedMember> members,
            IReadOnlyList<WallLine> walls = null,
            double tolM = 0.05,
            double minColumnSpacingM = 0,
            double maxColumnSpacingM = 0,
            IReadOnlyList<List<Vec3>> realFloorOutlines = null,
            IReadOnlyList<WallOpening> openings = null,
            IReadOnlyList<List<Vec3>> stairFootprints = null,
            IReadOnlyList<List<Vec3>> roomBoundaries = null,
            IReadOnlyList<double> levelElevationsM = null,
            IReadOnlyList<List<Vec3>> shaftOpenings = null,
            IReadOnlyList<StairInfo> stairInfo = null,
            IReadOnlyList<double> shaftTopsZ = null,
            IReadOnlyList<FloorFootprint> floors = null,
            SlabSystemRule slabSystem = null,
            string slabSystemKey = null,
            string slabThicknessPerLevel = null,
            // Levels whose slabs are exempt from the rest-level check, though
            // they stay in the supplied levels for every other purpose.
            IReadOnlyList<double> localLevels = null,
            // The whole model's storey footprints, used for the slab-to-floor
            // match in place of the floors this batch plans.
            IReadOnlyList<FloorFootprint> slabFloors = null)
        {
            var violations = new List<LayoutViolation>();
            // A null or empty layout gives exactly one error and no other check runs, since most
            // checks have nothing to measure without members.
            if (members == null || members.Count == 0)
            {
                violations.Add(LayoutViolation.Error("empty_layout", "", "The layout contains no members."));
                return violations;
            }

            // Foundations are set aside before the other checks run, checked
            // on their own in the foundation family, and counted back in where
            // column support is judged.
            var foundations = members.Where(m => m.Type == PlacedMemberType.Foundation).ToList();
            // From here on `members` holds no foundations, so every check handed `members` never
            // sees one. Foundations reach only the stacking, column-support and foundation checks,
            // which take them explicitly.
            if (foundations.Count > 0) members = members.Where(m => m.Type != PlacedMemberType.Foundation).ToList();

            var beams = members.Where(m => m.Type == PlacedMemberType.Beam).ToList();
            var cols = members.Where(m => m.Type == PlacedMemberType.Column).ToList();
            var slabs = members.Where(m => m.Type == PlacedMemberType.Slab).ToList();
            // A slab laid on the ground rests on no level below it, so the
            // checks that read a floor's bearing pass over it.
            var elevatedSlabs = slabs.Where(s => !s.OnGrade).ToList();
            // This holds every non-slab member plus the elevated slabs. On-grade slabs are the
            // only members left out.
            var structuralSlabs = members.Where(m => m.Type != PlacedMemberType.Slab || !m.OnGrade).ToList();
            // The framed levels: a level an on-grade slab lies at carries no
            // framed floor, except the lowest level of the model.
            var framedLevels = FramedLevels(levelElevationsM, slabs);
            var rotated = cols.Where(c => !IsRotated(c)).ToList();
            var outlines = CombineOutlines(slabs, realFloorOutlines);
            // Cantilever regions are found from the members with foundations already removed.
            var cantilevers = SS.CantileverRegions.Find(members, floors, walls);

            GeneralChecks.Degenerate(members, violations);
            ColumnChecks.HaveHeight(cols, violations);
            BeamChecks.Horizontal(beams, violations);
            // Slab edge loops here include each floor's outline and holes plus any real outlines.
            // A floor with null holes counts as having none.
            BeamChecks.AxisAligned(beams, walls, violations,
                SlabEdgeLoops(slabs, (floors ?? new List<FloorFootprint>())
                    .SelectMany(f => new[] { f.Outline }.Concat(f.Holes ?? new List<List<Vec3>>()))
                    .Concat(realFloorOutlines ?? new List<List<Vec3>>())));
            BeamChecks.EndsSupported(beams, cols, walls, violations, tolM);
            BeamChecks.EndsReachSupportingBeam(beams, cols, walls, violations, tolM);
            BeamChecks.ReachTheGround(beams, cols, walls, violations, tolM);
            BeamChecks.SpanImplausible(beams, cols, walls, violations, tolM, maxColumnSpacingM);
            StairChecks.BeamsClearOfOpenings(beams, stairFootprints, stairInfo, outlines, slabs, violations);
            StairChecks.OpeningsFramed(beams, walls, stairFootprints, stairInfo, cols, outlines, slabs, violations);
            StairChecks.Headroom(slabs, stairFootprints, stairInfo, violations);
            StairChecks.LandingsSupported(beams, walls, stairInfo, violations);
            BeamChecks.PurposeStated(beams, violations);
            SlabChecks.BoundariesValid(slabs, violations);
            // The whole model's footprints take precedence. The planned floors are used only when
            // none are given.
            SlabChecks.MatchFloors(slabs, slabFloors ?? floors, violations);
            // The level set every "does it sit on a rest level" check reads,
            // from the passed levels — the model's own storeys, not positions
            // on the beams being checked — so a level the beams missed still
            // counts and one they invented does not.
            SlabChecks.AtLevels(elevatedSlabs.Where(s => localLevels == null || !localLevels.Any(l => Math.Abs(l - s.ElevationZ) <= 0.02)).ToList(),
                levelElevationsM, violations);
            SlabChecks.StopAtOpenings(slabs, VoidsFrom(stairFootprints, stairInfo, shaftOpenings, shaftTopsZ), violations);
            SlabChecks.DoNotOverlap(slabs, violations);
            SlabStructuralChecks.EdgesSupported(elevatedSlabs, beams, walls, violations, cantilevers);
            SlabStructuralChecks.LoadPath(elevatedSlabs, beams, cols, walls, tolM, violations);
            LoadPathChecks.All(elevatedSlabs, beams, cols, walls, levelElevationsM, cantilevers, tolM, violations);
            SlabStructuralChecks.LoadBearingWallsSupported(walls, beams, elevatedSlabs, levelElevationsM, violations);
            SlabStructuralChecks.SpanAgainstThickness(elevatedSlabs, beams, cols, walls, violations);
            SlabStructuralChecks.ThicknessRule(structuralSlabs, walls, violations, slabSystem, slabSystemKey, slabThicknessPerLevel);
            SlabStructuralChecks.ThicknessConsistent(elevatedSlabs, beams, cols, walls, slabThicknessPerLevel, violations);
            SlabChecks.NotFragmented(elevatedSlabs, violations);
            SlabChecks.RecessedPanels(elevatedSlabs, beams, walls, violations);
            SlabChecks.OpeningEdgesOnBeams(structuralSlabs, walls, violations);
            SlabChecks.PurposeStated(slabs, violations);
            BeamChecks.ContinuousOverSupports(beams, cols, walls, violations);
            GeneralChecks.Duplicates(members, violations, tolM);
            GeneralChecks.InsideSlabOutline(beams, cols, outlines, walls, violations, tolM);
            ColumnChecks.InsideBuilding(cols, outlines, walls, violations);
            ColumnChecks.MinSpacing(cols, violations, minColumnSpacingM, BuildingCornerPoints(realFloorOutlines));
            ColumnChecks.MaxSpan(beams, cols, violations, tolM, maxColumnSpacingM, members, walls, outlines, openings, stairFootprints, stairInfo, minColumnSpacingM);
            ColumnWallChecks.FlushWithWalls(cols, walls, outlines, violations, stairFootprints, stairInfo, openings);
            ColumnWallChecks.AlongAngledWalls(cols, walls, violations);
            ColumnWallChecks.ClearOfOpenings(cols, openings, walls, violations);
            StairChecks.CornersSupported(cols, stairFootprints, stairInfo, walls, outlines, slabs, violations);
            BeamChecks.WidthSuitsWall(beams, walls, violations);
            BeamChecks.ClearOfOpenings(beams, walls, openings, violations);
            BeamChecks.Headroom(beams, walls, levelElevationsM, violations);
            ColumnFrameChecks.AtBuildingCorners(cols, BuildingOutlines(floors, realFloorOutlines, outlines), violations, (stairFootprints ?? new List<List<Vec3>>()).Concat(shaftOpenings ?? new List<List<Vec3>>()), floors, slabs, walls, cantilevers);
            ColumnFrameChecks.AtRoomCorners(cols, roomBoundaries, violations);
            BeamChecks.CrossingsHaveColumns(beams, cols, violations);
            ColumnChecks.OrientedWithTheirBeams(rotated, beams, violations);
            ColumnChecks.DoNotOverlap(cols, violations);
            StairChecks.MembersClearOfVoids(cols, beams, stairFootprints, stairInfo, shaftOpenings, outlines, violations, shaftTopsZ, slabs);
            SlabChecks.MembersClearOfOpenings(members, cols, beams, stairFootprints, shaftOpenings, violations);
            ColumnChecks.PurposeStated(cols, violations);
            ColumnFrameChecks.SuitsStructuralSystem(cols, walls, violations);
            ColumnWallChecks.StandInWalls(cols, beams, roomBoundaries, walls, outlines, violations, tolM);
            ColumnWallChecks.TurnedToHideInWall(rotated, walls, outlines, violations, openings);
            ColumnFrameChecks.StackBetweenFloors(cols, beams, members, realFloorOutlines, floors, violations, foundations);
            StairChecks.ColumnsShareAxes(cols, stairFootprints, stairInfo, outlines, violations);
            ColumnFrameChecks.OnSharedGridLines(rotated, violations);
            ColumnFrameChecks.OrientationBalanced(rotated, violations);
            GeneralChecks.EveryLevelFramed(cols, beams, slabs, framedLevels, violations);
            BeamRuleChecks.All(beams, cols, elevatedSlabs, walls, framedLevels, maxColumnSpacingM, tolM, violations, cantilevers);
            GeneralChecks.TopLevelHasPurpose(members, floors, violations);
            GeneralChecks.ColumnsSupported(cols, members.Concat(foundations).ToList(), floors, stairInfo, violations);
            FoundationChecks.All(foundations, cols, violations);
            // Duplicates are removed only when severity, code, member and message all match. Two
            // differently worded reports on one member both stay. The first copy, in check order,
            // is the one kept.
            var deduped = violations
                .GroupBy(v => (v.Severity, v.Code, v.Member, v.Message))
                .Select(g => g.First()).ToList();
            return deduped;
        }

        internal static List<double> FramedLevels(IReadOnlyList<double> levels, IEnumerable<PlacedMember> slabs)
        {
            // Null levels give null and empty levels give an empty list, so level-reading checks
            // get the same "no levels" they would have had.
            if (levels == null || levels.Count == 0) return levels != null ? levels.ToList() : null;
            var lowest = levels.Min();
            // The type is tested again because any member sequence may be passed in, not only
            // slabs.
            var ground = slabs.Where(s => s.Type == PlacedMemberType.Slab && s.OnGrade).Select(s => s.ElevationZ).ToList();
            // The lowest level is always kept. Any other level within FloorLevelToleranceM of an
            // on-grade slab is dropped. With levels 0, 3 and 6 and on-grade slabs at 0 and 3, the
            // result is 0 and 6.
            return levels.Where(l => Math.Abs(l - lowest) < 1e-9 || !ground.Any(g => Math.Abs(g - l) <= FloorLevelToleranceM)).ToList();
        }
    }
}
