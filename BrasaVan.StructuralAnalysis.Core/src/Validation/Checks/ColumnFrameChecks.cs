/*
 * Checks a placed column layout against framing rules and adds each finding to the caller's
 * violation list as a warning or an error. Building corners from every outline are first merged
 * when they fall within 0.05 m in plan. Each merged corner is then judged against nearby columns,
 * voids, cantilever regions and the floor below. Room corners, the share of load-bearing walls,
 * column stacking between storeys, near-miss grid alignment and rectangular column orientation are
 * each checked on their own. The public checks share no state, can be called in any order, and
 * most measure against fixed plan radii such as 1.2 m for a corner column and 0.3 m for coincident
 * positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Checks
{
    internal static class ColumnFrameChecks
    {
        /// <summary>
        /// Plan distance in metres up to which a displaced column counts as an offset needing
        /// review rather than a separate line. AtBuildingCorners also uses it as the overhang
        /// beyond which a corner wants a column again.
        /// </summary>
        public const double OffsetReviewM = 1.5;

        /// <summary>
        /// Reports each external outline corner not carried by a column, unless it sits at a void
        /// or is a cantilevered corner that needs none. Floors, slabs, walls and cantilevers are
        /// optional; when no floor matches an outline, its corners have no overhang and no
        /// cantilever.
        /// </summary>
        public static void AtBuildingCorners(List<PlacedMember> columns, List<List<Vec3>> outlines, List<LayoutViolation> v, IEnumerable<IReadOnlyList<Vec3>> voids = null, IReadOnlyList<FloorFootprint> floors = null, IReadOnlyList<PlacedMember> slabs = null, IReadOnlyList<WallLine> walls = null, IReadOnlyList<CantileverRegion> cantilevers = null)
        {
            // One entry per distinct corner position. hasColumn means the corner wants a column,
            // and the first outline to reach a position supplies its tag, overhang, level and
            // cantilever.
            var pending = new List<(Vec3 p, string tag, bool hasColumn, double overhangM, double slabZ, CantileverRegion cantilever)>();
            int outlineIndex = 0;
            foreach (var outline in outlines)
            {
                outlineIndex++;
                int c = 0;
                // The floor is matched by reference to this exact outline list, so an equal but
                // separate copy of the polygon finds no level and leaves slabZ null.
                double? slabZ = floors?.FirstOrDefault(f => ReferenceEquals(f.Outline, outline))?.TopZ;
                foreach (var corner in PolygonCorners(outline))
                {
                    c++;
                    // Corners resting only on ground-bearing slab at their level need no column
                    // and are dropped before any other test.
                    if (slabZ.HasValue && OnGradeOnly(corner, slabZ.Value, slabs)) continue;
                    CantileverRegion cantilever = slabZ.HasValue ? CantileverRegions.AtCorner(cantilevers, corner, slabZ.Value) : null;
                    // A cantilever's own depth stands in for the overhang; otherwise it is the
                    // distance to the top floor below, and 0 when no level is known.
                    double overhang = cantilever != null ? cantilever.DepthM : (slabZ.HasValue ? Overhang(corner, slabZ.Value, floors) : 0);
                    // Outside a cantilever, a column is wanted when the corner is flush with the
                    // floor below (at most 0.05 m out) or overhangs it by more than 1.5 m, and
                    // only if a wall is within reach. For example, a 0.8 m overhang never wants
                    // one, while a 2.0 m overhang with a wall nearby does.
                    bool root = cantilever != null
                        ? cantilever.NeedsRootColumn(corner)
                        : (overhang <= 0.05 || overhang > OffsetReviewM) && BuildingCorners.WallInReach(corner, slabZ, walls, floors);
                    // Corners repeated across outlines are merged when both plan coordinates agree
                    // within 0.05 m.
                    int prior = pending.FindIndex(p => Math.Abs(p.p.X - corner.X) < 0.05 && Math.Abs(p.p.Y - corner.Y) < 0.05);
                    // A duplicate can only raise the want for a column, never clear it, and it
                    // leaves the first entry's other values in place.
                    if (prior < 0) pending.Add((corner, $"outline{outlineIndex}_corner{c}", root, overhang, slabZ ?? 0, cantilever));
                    else if (root && !pending[prior].hasColumn) pending[prior] = (pending[prior].p, pending[prior].tag, true, pending[prior].overhangM, pending[prior].slabZ, pending[prior].cantilever);
                }
            }
            // Only merged corners are judged, so a shared position yields at most one finding.
            foreach (var (corner, tag, hasColumn, overhangM, slabZ, cantilever) in pending)
            {
                // Corners within 0.3 m of a void opening are not reported.
                if (AtVoid(corner, voids, 0.3)) continue;
                // This parses as (hasColumn && cantilever != null) ? ... : ..., so a cantilever
                // root that wants a column must have its root column. Every other corner,
                // including those that want none, is cleared by any column within 1.2 m.
                if (hasColumn && cantilever != null ? cantilever.HasRootColumn(corner, columns) : AnyColumnWithin(columns, corner, 1.2)) continue;
                // Corners past this point have no suitable column; the branches below pick the
                // message from whether a column is wanted and whether a cantilever region applies.
                if (!hasColumn && cantilever != null)
                {
                    v.Add(LayoutViolation.Warning("building_corner_cantilevered", tag, $"The floor at z = {F(slabZ)} turns a corner at ({F(corner.X)}, {F(corner.Y)}) on {CantileverRegions.Describe(cantilever)}. It needs no column: the slab carries it as a cantilever from its back line, the edge of the floor below" + (cantilever.CarriesWalls || cantilever.NeedsCantileverBeams ? $" — carry {(cantilever.CarriesWalls ? "the walls standing on its edges" : "its free edges")} on cantilever beams running out from the columns on that back line." : ".")));
                    continue;
                }
                if (!hasColumn)
                {
                    // A free corner takes no column, but it is still reported so the author confirms its cantilever beams.
                    double? nearestWallM = BuildingCorners.NearestWallM(corner, slabZ, walls, floors);
                    // Within 1.2 m of a load-bearing wall only the overhang is cited; otherwise
                    // the message also gives the wall distance, or says no load-bearing wall
                    // stands at that storey.
                    string evidence = nearestWallM is double d && d <= 1.2
                        ? $"{F(overhangM)} m beyond the floor below it"
                        : $"{(nearestWallM is double w ? $"{F(w)} m from the nearest load-bearing wall, and " : "with no load-bearing wall at its storey, ")}{F(overhangM)} m beyond the floor below it";
                    v.Add(LayoutViolation.Warning("building_corner_cantilevered", tag, $"The floor at z = {F(slabZ)} turns a corner at ({F(corner.X)}, {F(corner.Y)}), {evidence}, with no column within {F(1.2)} m. A free or cantilever corner is carried by the beams running out to it from the frame; no column is placed here because no load-bearing wall stands at it. Confirm the cantilever beams."));
                    continue;
                }
                // A wanted column at a cantilever root is an error pointing to the cantilever's
                // back line, where HasRootColumn found none.
                if (cantilever != null)
                {
                    v.Add(LayoutViolation.Error("building_corner_unsupported", tag, $"The floor at z = {F(slabZ)} turns a corner at ({F(corner.X)}, {F(corner.Y)}) at the root of {CantileverRegions.Describe(cantilever)}, with no column on its back line within {F(1.2)} m. Walls stand on its free edges, so a column here — in the wall of the floor below, within {F(0.5)} m of its back line — carries the cantilever beam that runs out under the side wall. Add one there, or move the nearby column onto that line."));
                    continue;
                }
                // Remaining case: a column is wanted, no cantilever applies and no column stands
                // within 1.2 m.
                v.Add(LayoutViolation.Error("building_corner_unsupported", tag, $"The building's outline turns a corner at ({F(corner.X)}, {F(corner.Y)}) with no column within {F(1.2)} m of it. EVERY external building corner takes a column — those corners carry the frame's primary column lines. Add one there, in the walls meeting at that corner."));
            }
        }

        // A corner covered at its level by on-grade slabs only, and by no suspended slab.
        private static bool OnGradeOnly(Vec3 corner, double z, IReadOnlyList<PlacedMember> slabs)
            => slabs != null && slabs.Any(s => s.Outline != null && s.Outline.Count >= 3
                && Math.Abs(s.ElevationZ - z) <= 0.3 + 1e-6
                && s.OnGrade
                && (PointInPolygon(corner, s.Outline) || DistanceToPolygonEdge(corner, s.Outline) <= 0.05))
               && !slabs.Any(s => s.Outline != null && s.Outline.Count >= 3
                && Math.Abs(s.ElevationZ - z) <= 0.3 + 1e-6
                && !s.OnGrade
                && (PointInPolygon(corner, s.Outline) || DistanceToPolygonEdge(corner, s.Outline) <= 0.05));

        // How far a corner stands beyond the floor supporting it — its overhang.
        private static double Overhang(Vec3 corner, double z, IReadOnlyList<FloorFootprint> floors)
        {
            // Only floors whose top is more than 1 m under the corner's level count as below it;
            // with none, the overhang is 0.
            var below = floors.Where(f => f.Outline != null && f.Outline.Count >= 3 && f.TopZ < z - 1.0).ToList();
            if (below.Count == 0) return 0;
            // Overhang is measured from the TOP floor below, not the largest beneath it.
            double below0 = below.Max(f => f.TopZ);
            // Every floor within 0.3 m of that top level is considered and the smallest distance
            // wins, and a corner inside any of them gives 0. For example, a corner 0.8 m outside
            // one such floor and inside none gives 0.8.
            return below.Where(f => f.TopZ >= below0 - (0.3 + 1e-6))
                        .Min(f => PointInPolygon(corner, f.Outline) ? 0.0 : DistanceToPolygonEdge(corner, f.Outline));
        }

        /// <summary>
        /// Warns for each room corner with no column within 1.2 m. Tags count rooms and corners
        /// from 1, and a null boundary list skips the check.
        /// </summary>
        public static void AtRoomCorners(List<PlacedMember> columns, IReadOnlyList<List<Vec3>> roomBoundaries, List<LayoutViolation> v)
        {
            if (roomBoundaries == null) return;
            int r = 0;
            foreach (var room in roomBoundaries)
            {
                r++;
                int c = 0;
                foreach (var corner in PolygonCorners(room))
                {
                    c++;
                    if (AnyColumnWithin(columns, corner, 1.2)) continue;
                    v.Add(LayoutViolation.Warning("room_corner_unsupported", $"room{r}_corner{c}", $"Room {r} turns a corner at ({F(corner.X)}, {F(corner.Y)}) with no column within " + F(1.2) + " m. A room corner is a natural support point and normally takes one. Reported as a WARNING, not an error, because small rooms cannot satisfy this and the configured minimum column spacing at the same time — judge whether this particular corner is worth a column, and say so either way."));
                }
            }
        }

        // A frame built over a building that already stands on load-bearing walls duplicates — and opposes —
        // the structure the building has. Detected, not declared: the walls are the wall-structure given.
        public static void SuitsStructuralSystem(List<PlacedMember> columns, IReadOnlyList<WallLine> walls, List<LayoutViolation> v)
        {
            // Nothing is reported without walls or without columns.
            if (walls == null || walls.Count == 0 || columns.Count == 0) return;
            int structural = walls.Count(w => w.IsStructural);
            if (structural == 0) return;
            // For example, 7 load-bearing walls out of 10 give 0.7, which passes the 0.6
            // threshold.
            double fraction = (double)structural / walls.Count;
            if (fraction < 0.6) return; // a wall-framed scheme, not a wall-bearing one
            // Integer division: with 7 load-bearing walls the layout needs at least 3 columns (7 /
            // 2 = 3) to count as a frame.
            if (columns.Count < structural / 2) return; // a stair or transfer column or two is not a frame

            v.Add(LayoutViolation.Warning("column_frame_on_wall_bearing_building", "layout",
                $"{structural} of this building's {walls.Count} walls are load-bearing " +
                $"({F(fraction * 100)}%), and this layout adds {columns.Count} columns. In a building that is " +
                "primarily a LOAD-BEARING WALL structure, the walls are the vertical structure — do not introduce a column frame automatically alongside them. Decide the structural system FIRST (reinforced-concrete frame / load-bearing wall / mixed) and say which you concluded and why. Keep the columns that carry something the walls genuinely cannot — a stair, a transfer, a span no wall supports — and drop the rest. If analysis really does show a frame is required here, say so explicitly rather than leaving it implied by the drawing."));
        }

        // Each storey's columns must stand on a column (or a transfer beam) of the storey below, and each column
        // below must continue up where the floor above covers it.
        public static void StackBetweenFloors(List<PlacedMember> columns, List<PlacedMember> beams, IReadOnlyList<PlacedMember> members, IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<FloorFootprint> floors, List<LayoutViolation> v, IReadOnlyList<PlacedMember> foundations = null)
        {
            // Storeys exist only where columns start, so if every column starts within 1 m of one
            // level there is nothing to stack.
            var storeys = StoreyBases(columns);
            if (storeys.Count < 2) return;

            for (int i = 1; i < storeys.Count; i++)
            {
                // Each pair of adjacent storeys is checked from the lower one; a lower storey with
                // no columns starting on it is skipped.
                var below = OnStorey(columns, storeys[i - 1]);
                if (below.Count == 0) continue;

                // Columns whose top reaches this storey count as standing under it too.
                var leveledColumns = columns.Where(c => c.End != null && Math.Abs(c.End.Z - storeys[i]) <= 1.0).ToList();
                // A column that ends near this level supports what stands on it even if it started
                // on another storey.
                var belowResolved = below.Union(leveledColumns).ToList();
                // The full column list is passed, and the report keeps only those starting within
                // 1 m of this storey.
                ReportColumnsWithNothingUnder(
                    // A column belonging to a foundation is not checked for support below.
                    columns.Where(c => foundations == null || !foundations.Any(f => ReferenceEquals(FoundationResolver.ColumnOf(f, columns), c))).ToList(), beams, belowResolved, storeys[i], v);
                // Columns on the lower storey are then checked the other way, for a continuation
                // above.
                ReportColumnsNotContinuedUp(below, OnStorey(columns, storeys[i]), members, realFloorOutlines, floors, v);
            }
        }

        /// <summary>
        /// Clusters column base levels, with the first start Z seen in each 1 m band representing
        /// it. For example, starts at 0.0, 0.4, 3.0 and 3.2 give [0.0, 3.0]; column order only
        /// decides which value stands for a band.
        /// </summary>
        private static List<double> StoreyBases(List<PlacedMember> columns)
        {
            var zs = new List<double>();
            foreach (var c in columns.Where(c => c.Start != null))
                if (!zs.Any(z => Math.Abs(z - c.Start.Z) <= 1.0)) zs.Add(c.Start.Z);
            zs.Sort();
            return zs;
        }

        /// <summary>
        /// Columns whose base is within 1 m of baseZ.
        /// </summary>
        private static List<PlacedMember> OnStorey(List<PlacedMember> columns, double baseZ)
            => columns.Where(c => c.Start != null && Math.Abs(c.Start.Z - baseZ) <= 1.0).ToList();

        /// <summary>
        /// Adds the review sentence only when the nearest lower column is within OffsetReviewM. A
        /// column 1.2 m off gets it; one 2 m off does not.
        /// </summary>
        private static string OffsetNote(PlacedMember c, PlacedMember nearest)
        {
            double d = Dist2(nearest.Start, c.Start);
            return d <= OffsetReviewM
                ? $" It stands {F(d)} m off column {Tag(nearest)} below — an OFFSET between levels is not assumed acceptable: keep the original position if at all possible, and otherwise verify the transfer of its load; flagged for review."
                : "";
        }

        private static void ReportColumnsWithNothingUnder(List<PlacedMember> columns, List<PlacedMember> beams, List<PlacedMember> below, double storeyZ, List<LayoutViolation> v)
        {
            foreach (var c in columns)
            {
                // Only columns starting on this storey are checked.
                if (c.Start == null || Math.Abs(c.Start.Z - storeyZ) > 1.0) continue;
                // A column within 0.3 m of one below it is taken as stacked.
                if (below.Any(b => Dist2(b.Start, c.Start) <= 0.3)) continue;
                // A carrying beam must start between 1 m below and 0.1 m above the column base,
                // with the base within 0.3 m of the beam's line. Only the beam's start level is
                // compared.
                var carrier = beams.FirstOrDefault(b => b.Start != null && b.End != null
                    && b.Start.Z <= c.Start.Z + 0.1 && b.Start.Z >= c.Start.Z - 1.0
                    && DistanceToSegment(c.Start, b.Start, b.End) <= 0.3);
                // below always holds at least the lower storey's columns, so First() has a
                // candidate.
                var nearest = below.OrderBy(b => Dist2(b.Start, c.Start)).First();
                // A carrier beam turns the finding into a transfer-beam warning; without one the
                // column has no load path and it is an error.
                if (carrier != null)
                    v.Add(LayoutViolation.Warning("column_on_transfer_beam", Tag(c),
                        $"TRANSFER BEAM: column {Tag(c)} at ({F(c.Start.X)}, {F(c.Start.Y)}) on the storey at z = {F(storeyZ)} has no column under it and is carried by beam {Tag(carrier)}. Columns are repeated in the same position on every floor; a beam carrying a column from the floor above is used only where unavoidable. State why it is unavoidable here, and size that beam as a transfer beam.{OffsetNote(c, nearest)}"));
                else
                    v.Add(LayoutViolation.Error("column_not_stacked_on_floor_below", Tag(c),
                        $"Column {Tag(c)} at ({F(c.Start.X)}, {F(c.Start.Y)}) on the storey at z = {F(storeyZ)} has no column under it on the storey below (nearest is {Tag(nearest)}, {F(Dist2(nearest.Start, c.Start))} m away in plan) and no beam beneath it to carry it. It has no load path down. A column line established on the floor below is REPEATED on every floor above it — put this column directly over one of them, or add a transfer beam under it and say that is what you did.{OffsetNote(c, nearest)}"));
            }
        }

        private static void ReportColumnsNotContinuedUp(List<PlacedMember> below, List<PlacedMember> here, IReadOnlyList<PlacedMember> members, IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<FloorFootprint> floors, List<LayoutViolation> v)
        {
            // here holds at least the column that defined this storey, so Min and the median below
            // have values. Its lowest base is the level a lower column must reach to count as
            // ending under it.
            double top = here.Min(c => c.Start.Z);
            var tops = here.Select(ColumnTopZ).OrderBy(z => z).ToList();
            // The median column top on this storey stands for the level of the floor above; for an
            // even count it takes the upper of the two middle values.
            double innerTop = tops[tops.Count / 2];
            foreach (var c in below)
            {
                // A lower column whose top is more than 0.5 m from that base stops elsewhere and
                // is not checked against this storey.
                if (Math.Abs(ColumnTopZ(c) - top) > 0.5) continue;
                if (here.Any(o => Dist2(c.Start, o.Start) <= 0.3)) continue;
                // Where the floor above does not cover the column, there is nothing for it to continue to.
                if (FloorAtLevelCovers(c.Start.X, c.Start.Y, innerTop, Math.Max(c.WidthM, c.DepthM) * 0.5, members, realFloorOutlines, floors) == false) continue;
                // Finds the nearest column above within OffsetReviewM; when none qualifies, the
                // default tuple leaves column null.
                var offset = here.Select(o => (column: o, distance: Dist2(c.Start, o.Start)))
                                 .Where(k => k.distance <= OffsetReviewM)
                                 .OrderBy(k => k.distance)
                                 .FirstOrDefault();
                if (offset.column != null)
                    v.Add(LayoutViolation.Warning("column_offset_needs_review", Tag(c),
                        $"REVIEW: column {Tag(c)} at ({F(c.Start.X)}, {F(c.Start.Y)}) does not continue up at the same position; the nearest column on the storey above, {Tag(offset.column)}, stands {F(offset.distance)} m away — an OFFSET, not its continuation. The offset is not assumed acceptable: keep the original position on the storey above wherever possible; otherwise verify how {Tag(offset.column)}'s load is transferred (a transfer beam sized for it), and say what you decided."));
                else
                    v.Add(LayoutViolation.Warning("column_not_repeated_above", Tag(c),
                        $"Column {Tag(c)} at ({F(c.Start.X)}, {F(c.Start.Y)}) stops at z = {F(ColumnTopZ(c))} although the floor above covers it: the storey above has no column in the same position. Columns are repeated at the same X,Y on every floor they support — continue it up. A wall ending or a changed room layout is not a reason to drop or move it; if it truly cannot continue, flag it for review and say why."));
            }
        }

        /// <summary>
        /// Runs the near-miss alignment check once on X coordinates and once on Y.
        /// </summary>
        public static void OnSharedGridLines(List<PlacedMember> columns, List<LayoutViolation> v)
        {
            ReportOffGridLine(columns, v, true);
            ReportOffGridLine(columns, v, false);
        }

        // A column a little off a line that other columns share was almost certainly meant to be on it.
        private static void ReportOffGridLine(List<PlacedMember> columns, List<LayoutViolation> v, bool xAxis)
        {
            // The same loop serves both axes through this selector.
            Func<PlacedMember, double> coordinate = c => xAxis ? c.Start.X : c.Start.Y;
            var placed = columns.Where(c => c.Start != null).ToList();
            // With fewer than three placed columns, there can be no line of two others to compare
            // against.
            if (placed.Count < 3) return;
            string axis = xAxis ? "X" : "Y";
            foreach (var c in placed)
            {
                // The column itself is left out, so a line must be shared by two other columns.
                var others = placed.Where(o => !ReferenceEquals(o, c)).Select(coordinate);
                double bestOffset = double.MaxValue;
                double bestLine = 0;
                int bestCount = 0;
                // AxisLines groups the other coordinates, with a 0.3 m tolerance, into lines with
                // their column counts.
                foreach (var (line, count) in AxisLines(others, 0.3))
                {
                    if (count < 2) continue;
                    double offset = Math.Abs(coordinate(c) - line);
                    // Any shared line within 0.3 m means the column is already on the grid, and it
                    // is cleared even if a near-miss line was recorded earlier.
                    if (offset <= 0.3)
                    {
                        bestCount = 0;
                        break;
                    }
                    // Misses beyond 1.0 m count as a separate line, and among the rest the closest
                    // wins. For example, others at X = 5.0, 5.05 and 5.1 form a line near 5.0: a
                    // column at 5.6 is about 0.6 m off and is warned, while one at 6.2 is not.
                    if (offset <= 1.0 && offset < bestOffset)
                    {
                        bestOffset = offset;
                        bestLine = line;
                        bestCount = count;
                    }
                }
                if (bestCount == 0) continue;
                v.Add(LayoutViolation.Warning("column_off_shared_grid_line", Tag(c),
                    $"Column {Tag(c)} sits {F(bestOffset)} m off the {axis} = {F(bestLine)} line that {bestCount} " +
                    "other columns share — close enough that it was almost certainly meant to be on it. A frame runs on continuous column lines; a column nudged a little off one breaks the line for no gain. Either put it exactly on " +
                    axis + " = " + F(bestLine) + ", or move it far enough away that it is clearly a separate line."));
            }
        }

        /// <summary>
        /// Warns when either orientation makes up less than a quarter of the rectangular columns,
        /// and only when there are at least six of them.
        /// </summary>
        public static void OrientationBalanced(List<PlacedMember> columns, List<LayoutViolation> v)
        {
            // RECTANGULAR columns only: a square column has no strong axis.
            var rect = columns.Where(c => c.Start != null && Math.Abs(c.WidthM - c.DepthM) > 1e-6).ToList();
            if (rect.Count < 6) return;
            // Width greater than depth counts as strong axis east-west; the rest of the
            // rectangular columns count as north-south.
            int facingEastWest = rect.Count(c => c.WidthM > c.DepthM);
            int facingNorthSouth = rect.Count - facingEastWest;
            // For example, 8 rectangular columns, 7 east-west and 1 north-south, give 0.125, which
            // is below 0.25, so a warning is raised.
            double balance = (double)Math.Min(facingEastWest, facingNorthSouth) / rect.Count;
            if (balance >= 0.25) return;
            v.Add(LayoutViolation.Warning("column_orientation_unbalanced", "layout",
                $"Of {rect.Count} rectangular columns, {facingEastWest} have their strong axis east-west and {facingNorthSouth} " +
                $"north-south. A frame braced almost entirely one way is stiff in that direction and slender in the other; aim for roughly " +
                $"half each way (at least {F(25)}% facing the weaker direction). Each column's orientation is set by " +
                "the wall it hides in, so fix this among the columns that have a genuine choice — typically the interior ones — rather than " +
                "by turning a column out of its wall."));
        }
    }
}
