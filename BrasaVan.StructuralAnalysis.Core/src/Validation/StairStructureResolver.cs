using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;
using PlanBox = BrasaVan.StructuralAnalysis.Core.Validation.Checks.PlanBox;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Resolves structural members that conflict with stair openings.
    ///
    /// <para><b>Columns standing in an opening.</b> A column whose position lies inside a
    /// stair opening's bounding box is moved to the nearest edge of that box, preferably onto
    /// a wall and inside the floor outline. Beams that end at the column and run parallel to
    /// the move are dragged along with it.</para>
    ///
    /// <para><b>Beams crossing stair openings.</b> A beam running through an opening at the
    /// stair's slab level is cut back to the parts of it that lie outside the opening. A beam
    /// with no part long enough outside the opening is removed.</para>
    /// </summary>
    public static class StairStructureResolver
    {
        /// <summary>
        /// Shortest beam part kept after a cut. It is also the deep-inside length a beam must
        /// exceed before it is cut at all.
        /// </summary>
        private const double MinBeamPartM = 0.3;
        /// <summary>
        /// Extra reach beyond the column's half extent within which a beam end counts as meeting
        /// the column.
        /// </summary>
        private const double BeamEndReachM = 0.05;

        /// <summary>One change the resolver made to the layout.</summary>
        public sealed class Action
        {
            public string    Member { get; set; } = "";
            public string    What   { get; set; } = "";
        }

        // ─────────────────────────────────────────────────────────────────────
        //  Columns standing inside a stair opening
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Puts every column that stands INSIDE a stair opening back on an edge of the
        /// opening's bounding box. Columns in <paramref name="keep"/> are left alone.
        /// </summary>
        public static List<Action> MoveColumnsOutOfOpenings(
            List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            ICollection<PlacedMember> keep = null)
        {
            var actions = new List<Action>();
            if (members == null || stairs == null || stairs.Count == 0) return actions;

            var outlines = StructuralLayoutValidator.CombineOutlines(
                members.Where(m => m.Type == PlacedMemberType.Slab), realFloorOutlines);
            var columns = members
                .Where(m => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
            var beams = members
                .Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null)
                .ToList();

            // A column within this distance of the opening's bounding box edge is not
            // counted as standing inside the opening.
            const double inOpeningTol = 0.35;

            for (int si = 0; si < stairs.Count; si++)
            {
                var outline = stairs[si];
                if (outline == null || outline.Count < 3) continue;
                StructuralLayoutValidator.StairInfo info =
                    stairInfo != null && si < stairInfo.Count ? stairInfo[si] : null;
                double minX = outline.Min(p => p.X), maxX = outline.Max(p => p.X);
                double minY = outline.Min(p => p.Y), maxY = outline.Max(p => p.Y);
                foreach (var c in StructuralLayoutValidator.StairStoreyColumns(columns, info))
                {
                    // columns the caller asked to keep stay where they are
                    if (keep != null && keep.Contains(c)) continue;
                    double x = c.Start.X, y = c.Start.Y;
                    // Strict comparisons with the tolerance on each side: for a box from 0 to 3 m,
                    // a column counts as inside only when 0.35 < x < 2.65, so columns near, on or
                    // outside the edge are never moved.
                    bool inside = x > minX + inOpeningTol && x < maxX - inOpeningTol &&
                                  y > minY + inOpeningTol && y < maxY - inOpeningTol;
                    if (!inside) continue;
                    var (ex, ey, reach) = EdgePoint(c, x, y, minX, minY, maxX, maxY, walls, outlines);
                    double mx = ex - x, my = ey - y;
                    // Coordinates are changed in place, so later stairs in the loop test this
                    // column at its new position.
                    c.Start.X += mx; c.Start.Y += my;
                    if (c.End != null) { c.End.X += mx; c.End.Y += my; }
                    // Must get the column's position from before the move, because beam ends are
                    // matched against where the column stood.
                    DragParallelBeams(c, beams, x, y, mx, my);
                    actions.Add(new Action
                    {
                        Member = Tag(c, "column"),
                        What = $"moved {Math.Round(reach, 3)} m out of staircase {si + 1}'s opening to its edge"
                            + (InWall(c, ex, ey, walls) ? ", into the wall enclosing the stair" : ""),
                    });
                }
            }
            return actions;
        }

        /// <summary>
        /// Best column position at the stair-opening rectangle's edge.
        ///
        /// Four candidate edge points, straight out from the column to each side of the
        /// rectangle, ordered by distance. The nearest one that lies on a wall and inside the
        /// floor outline is taken; failing that, the nearest inside the floor outline; failing
        /// that, the nearest of all.
        /// </summary>
        private static (double X, double Y, double Reach) EdgePoint(
            PlacedMember c, double x, double y,
            double minX, double minY, double maxX, double maxY,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<List<Vec3>> outlines)
        {
            // Each candidate moves along one axis only, so one of the two Abs terms is always zero
            // and Reach is the straight distance to that side.
            var candidates = new (double X, double Y, double Reach)[]
            {
                (minX, y, Math.Abs(minX - x) + Math.Abs(y - y)),
                (maxX, y, Math.Abs(maxX - x) + Math.Abs(y - y)),
                (x, minY, Math.Abs(x - x) + Math.Abs(minY - y)),
                (x, maxY, Math.Abs(x - x) + Math.Abs(maxY - y)),
            };
            var ordered = candidates.OrderBy(p => p.Reach).ToList();
            var best = ordered.FirstOrDefault(p => InWall(c, p.X, p.Y, walls) && Inside(p.X, p.Y, outlines));
            // FirstOrDefault on a value tuple yields (0, 0, 0) when nothing matches, hence this
            // check. A real candidate cannot look like that here, because a column moved by the
            // caller lies more than 0.35 m from every edge, so every Reach exceeds 0.35.
            if (best.X == 0d && best.Y == 0d && best.Reach == 0d)
                best = ordered.FirstOrDefault(p => Inside(p.X, p.Y, outlines));
            if (best.X == 0d && best.Y == 0d && best.Reach == 0d)
                best = ordered[0];
            return best;
        }

        private static void DragParallelBeams(
            PlacedMember c, List<PlacedMember> beams, double x, double y, double mx, double my)
        {
            // Half extent plus 0.05 m of slack: a half extent of 0.2 m catches beam ends within
            // 0.25 m of the old centre along X.
            double hx = StructuralLayoutValidator.ColumnHalfExtent(c, 1d, 0d) + BeamEndReachM;
            double hy = StructuralLayoutValidator.ColumnHalfExtent(c, 0d, 1d) + BeamEndReachM;
            foreach (var b in beams)
            {
                double dx = b.End.X - b.Start.X, dy = b.End.Y - b.Start.Y;
                // Only beams aligned with the move's dominant axis are dragged. A move along X
                // picks beams with no Y extent, so shifting their ends keeps them straight and in
                // line.
                bool horizontal = Math.Abs(mx) > Math.Abs(my)
                    ? Math.Abs(dy) < 1e-6 : Math.Abs(dx) < 1e-6;
                if (!horizontal) continue;
                foreach (var e in new[] { b.Start, b.End })
                    if (Math.Abs(e.X - x) <= hx && Math.Abs(e.Y - y) <= hy)
                    { e.X += mx; e.Y += my; }
            }
        }

        private static bool InWall(PlacedMember c, double px, double py, IReadOnlyList<StructuralLayoutValidator.WallLine> walls) =>
            walls != null && walls.Any(w =>
                StructuralLayoutValidator.DistanceFromPointToWall(new Vec3(px, py, 0d), w)
                <= w.ThicknessM * 0.5 + Math.Max(c.WidthM, c.DepthM) * 0.5);

        private static bool Inside(double px, double py, List<List<Vec3>> outlines) =>
            !StructuralLayoutValidator.StairCornerIsOutside(new Vec3(px, py, 0d), outlines);

        // ─────────────────────────────────────────────────────────────────────
        //  Beams running through stair openings
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Removes or cuts back every beam that runs through a stair's opening, so what
        /// remains lies outside that opening.
        ///
        /// Only stairs that are external or inside the building are handled. Beams in
        /// <paramref name="keep"/>, beams not at the stair's slab level and beams that
        /// explicitly serve the stair are left alone, as are beams that only graze the
        /// opening. A crossing beam is replaced by its parts before and after the opening
        /// that are at least <see cref="MinBeamPartM"/> long; with no such part it is removed.
        /// </summary>
        public static List<Action> SplitBeamsCrossingOpenings(
            List<PlacedMember> members,
            IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            ICollection<PlacedMember> keep = null)
        {
            var actions = new List<Action>();
            // Unlike the column pass, no stairInfo means nothing is done.
            if (members == null || stairs == null || stairs.Count == 0 || stairInfo == null) return actions;
            var outlines = StructuralLayoutValidator.CombineOutlines(
                members.Where(m => m.Type == PlacedMemberType.Slab), realFloorOutlines);
            const double tol = 0.35;
            for (int si = 0; si < stairs.Count && si < stairInfo.Count; si++)
            {
                var outline = stairs[si];
                var info = stairInfo[si];
                if (outline == null || outline.Count < 3 || info == null) continue;
                if (!StructuralLayoutValidator.IsExternalStair(outline, outlines) &&
                    !StructuralLayoutValidator.StairIsInsideBuilding(outline, outlines)) continue;
                var opening = StructuralLayoutValidator.StairOpeningRegion(outline, info, members);
                if (opening.Count == 0) continue;
                // A snapshot, because ReplaceWithPartsOutside edits members while the loop runs.
                // Replacement beams are not revisited for this stair, but later stairs do see
                // them.
                foreach (var b in members.Where(m => m.Type == PlacedMemberType.Beam &&
                                                     m.Start != null && m.End != null).ToList())
                {
                    if (keep != null && keep.Contains(b)) continue;            // kept by the caller
                    if (!StructuralLayoutValidator.BeamAtStairSlabLevel(b, info)) continue;
                    if (StructuralLayoutValidator.BeamExplicitlyServesStair(b)) continue;
                    if (StructuralLayoutValidator.LengthDeepInside(b.Start, b.End, opening, tol) <= MinBeamPartM)
                        continue;   // only grazes the opening
                    // Spans from the earliest entry to the latest exit over all boxes, so any gap
                    // between boxes is cut away as well.
                    if (!ClipRegion(b.Start, b.End, opening, out double t0, out double t1)) continue;
                    string tag = Tag(b, "beam");
                    int parts = ReplaceWithPartsOutside(members, b, t0, t1, tag);
                    actions.Add(new Action
                    {
                        Member = tag,
                        What = parts == 0
                            ? $"removed: it ran across staircase {si + 1}'s opening and had no part outside it"
                            : $"cut back to the edge of staircase {si + 1}'s opening instead of running across it"
                              + (parts > 1 ? $" ({parts} parts)" : ""),
                    });
                }
            }
            return actions;
        }

        /// <summary>
        /// Replaces <paramref name="b"/> with the parts of its span outside t0..t1 that are at
        /// least <see cref="MinBeamPartM"/> long. Returns the number of replacement beams
        /// (0 = removed outright).
        /// </summary>
        private static int ReplaceWithPartsOutside(
            List<PlacedMember> members, PlacedMember b, double t0, double t1, string tag)
        {
            double len = Math.Sqrt(Math.Pow(b.End.X - b.Start.X, 2) + Math.Pow(b.End.Y - b.Start.Y, 2));
            var spans = new List<(double S, double E)>();
            // Parts are measured in plan length: with len = 6 m, t0 = 0.4 and t1 = 0.7, parts of
            // 2.4 m and 1.8 m are kept. A t0 of 0.04 gives 0.24 m, which is dropped.
            if (t0 * len >= MinBeamPartM) spans.Add((0d, t0));
            if ((1d - t1) * len >= MinBeamPartM) spans.Add((t1, 1d));
            // b was taken from members, so the index is valid. Inserting at the same index keeps
            // the replacements where the original stood.
            int index = members.IndexOf(b);
            members.RemoveAt(index);
            char label = 'a';
            foreach (var (s0, s1) in spans)
            {
                members.Insert(index++, new PlacedMember
                {
                    Type = PlacedMemberType.Beam,
                    Tag = spans.Count > 1 ? tag + label++ : tag,
                    Start = Lerp(b.Start, b.End, s0), End = Lerp(b.Start, b.End, s1),
                    WidthM = b.WidthM, DepthM = b.DepthM, SizeM = b.SizeM,
                    Material = b.Material, Reason = b.Reason,
                });
            }
            return spans.Count;
        }

        // Clips p–q against one box; false when the segment misses it.
        private static bool ClipInterval(Vec3 p, Vec3 q,
            double minX, double minY, double maxX, double maxY, out double t0, out double t1)
        {
            t0 = 0d; t1 = 1d;
            double dx = q.X - p.X, dy = q.Y - p.Y;
            foreach (var (pEdge, qEdge) in new[] {
                (-dx, p.X - minX), (dx, maxX - p.X), (-dy, p.Y - minY), (dy, maxY - p.Y) })
            {
                // A segment parallel to this edge lies either wholly outside it, which means a
                // miss, or puts no limit on t.
                if (Math.Abs(pEdge) < 1e-12)
                { if (qEdge < 0d) return false; }
                else
                {
                    double r = qEdge / pEdge;
                    // A negative pEdge means the segment is entering through this edge and raises
                    // t0. A positive one means it is leaving and lowers t1.
                    if (pEdge < 0d) { if (r > t1) return false; if (r > t0) t0 = r; }
                    else            { if (r < t0) return false; if (r < t1) t1 = r; }
                }
            }
            // A strict test, so a segment that only touches the box at one point counts as a miss.
            return t1 > t0;
        }

        /// <summary>The interval of p–q (0..1) covering every part inside a region box; false if none.</summary>
        private static bool ClipRegion(Vec3 p, Vec3 q, IReadOnlyList<PlanBox> region,
                                       out double t0, out double t1)
        {
            // Starts inverted so the first hit sets both ends. With no hit, t1 > t0 stays false.
            t0 = 1d; t1 = 0d;
            foreach (var b in region)
            {
                if (ClipInterval(p, q, b.MinX, b.MinY, b.MaxX, b.MaxY, out double a, out double c))
                { t0 = Math.Min(t0, a); t1 = Math.Max(t1, c); }
            }
            return t1 > t0;
        }

        private static Vec3 Lerp(Vec3 a, Vec3 b, double t) =>
            new Vec3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

        private static string Tag(PlacedMember m, string fallback) =>
            string.IsNullOrWhiteSpace(m.Tag) ? fallback : m.Tag;
    }
}
