using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// Picks where the structural columns go, so the engine FRAMES the structure instead of only checking
    /// it. The author describes the building (the slabs and the walls), the engine decides the frame.
    ///
    /// The candidate spots of a storey are:
    ///   - the corners of its floor outlines (pulled onto the nearest wall junction or wall line);
    ///   - on the first storey, the corners of the stair footprints;
    ///   - where a wall along X meets a wall along Y;
    ///   - skewed walls: one column at the middle of a short one, one near each end of a longer one.
    /// Local roofs (annexes) get columns at their own corners and junctions.
    /// A column already in the model (the author's, or one proposed on an earlier turn) is kept and covers
    /// its own spot and the spots near it.
    /// </summary>
    public static class ColumnProposer
    {
        /// <summary>Column's section: small across the wall, wide along it.</summary>
        public const double ShortSideM = 0.25;
        public const double LongSideM = 0.6;

        /// <summary>A wall end this far beyond the other wall's face still meets it.</summary>
        const double JunctionReachM = 0.05;
        /// <summary>Two columns this close are one column.</summary>
        const double SamePointM = 0.3;
        /// <summary>The least spacing between proposed columns.</summary>
        const double ProposalSpacingM = 3.0;
        /// <summary>How far a corner reaches for its column; also the length up to which a skewed wall gets a
        /// single column at its middle instead of one near each end.</summary>
        const double ChamferMaxM = 1.2;
        const double OnBuildingM = 0.5;
        const double SquareToleranceM = 0.05;
        /// <summary>How far outside an outline a spot still counts as on it.</summary>
        const double OnFloorBelowM = 0.3;

        /// <summary>
        /// A candidate position. Rotation is nonzero only for skewed walls, and then Long is the
        /// width; otherwise AlongX picks the long axis. Perimeter puts its junction ahead of inner
        /// ones.
        /// </summary>
        sealed class Spot
        {
            public double X, Y;
            public double Long = ColumnProposer.LongSideM;
            public bool AlongX;
            public bool Perimeter;
            public double Rotation;
            public string Reason = "junction";
        }

        /// <summary>A storey of the building: the heights it runs between, the walls that stand in it, the
        /// spots where its walls meet, and the outlines of the floors at its top.</summary>
        sealed class Storey
        {
            public double Base, Top;
            public List<StructuralLayoutValidator.WallLine> Walls = new List<StructuralLayoutValidator.WallLine>();
            public List<Spot> Junctions = new List<Spot>();
            public List<List<Vec3>> Outlines = new List<List<Vec3>>();
            /// <summary>For an annex: the same storey with all of its walls, also those rising past its roof,
            /// searched for a corner's column where the annex's own walls give none.</summary>
            public Storey Meeting = null;
        }

        /// <returns>The columns the layout should carry if it is to frame the structure: the columns already
        /// in the model, then the proposed ones at the outline corners, stair corners, wall junctions and
        /// annex roofs. Empty where there is no storey with walls.</returns>
        public static List<PlacedMember> Propose(ModelSnapshot model, double minSpacingM,
            IEnumerable<string> usedTags = null)
        {
            model = model.ForStructure();
            var storeys = Storeys(model);
            if (storeys.Count == 0) return new List<PlacedMember>();

            // The spacing is never below 3 m: a minSpacingM of 2.0 gives 3.0, one of 4.0 gives
            // 4.0.
            var spacing = Math.Max(minSpacingM, 3.0);
            // Openings of no width are dropped, so they never block a junction.
            var openings = model.Openings.Where(o => o.WidthM > 0.0001).ToList();
            var used = new HashSet<string>(usedTags ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var steps = model.LowSteps();
            var oversized = model.OversizedShafts();
            // LowSteps and OversizedShafts hold indexes, so the filters rely on each index
            // matching its footprint's position in its list.
            var voids = model.StairFootprints.Where((a, i) => !steps.Contains(i))
                .Concat(model.ShaftFootprints.Where((a, i) => !oversized.Contains(i))).ToList();
            var first = storeys[0];
            var chosen = new List<PlacedMember>();

            // What is already there is kept, and the new columns keep the spacing from it.
            var existing = Existing(model, used);
            // Kept columns come first, so every later spacing, coverage and duplicate check counts
            // them.
            chosen.AddRange(existing);
            // "Framed" is a storey that structural columns of the model already run through: the
            // existing frame carries it and no junction columns are added there.
            Func<Vec3, Storey, bool> taken = (corner, storey) => existing.Any(c =>
                    StructuralLayoutValidator.Dist2(c.Start, corner) <= ChamferMaxM
                    && ColumnQueries.Bottom(c) < storey.Top - 0.5
                    && ColumnQueries.Top(c) > storey.Base + 0.5);
            // Only the model's columns are counted here, not the columns proposed on this turn. A
            // column counts only if it reaches more than 0.5 m into the storey from both its base
            // and its top: for a storey from 0 to 3, a column from 2.6 to 6 does not count.
            Func<Vec3, Storey, bool> near = (corner, storey) => existing.Any(c =>
                    StructuralLayoutValidator.Dist2(c.Start, corner) < spacing
                    && ColumnQueries.Bottom(c) < storey.Top - 0.5
                    && ColumnQueries.Top(c) > storey.Base + 0.5);
            // Framing needs structural columns in the model. Any kept column overlapping the
            // storey then frames all of it, and this stops the stair corners and the junctions of
            // that storey, but not its outline corners.
            Func<Storey, bool> framed = storey => model.HasStructuralColumns && existing.Any(c =>
                    ColumnQueries.Bottom(c) < storey.Top - 0.5
                    && ColumnQueries.Top(c) > storey.Base + 0.5);
            var firstFramed = framed(first);

            // A column at each corner of the first storey's footprint, unless a column of the model
            // already stands there.
            foreach (var corner in first.Outlines.SelectMany(StructuralLayoutValidator.PolygonCorners)
                    .Where(k => !StructuralLayoutValidator.AtVoid(k, voids, -0.05)))
            {
                if (taken(corner, first) || near(corner, first)
                    || !SV_WallInReach(corner, first, model)
                    || Nearest(first, corner, ChamferMaxM) is not { } c || !UnderTop(first, c)) continue;
                Take(chosen, first, c, "corner", used);
            }

            // A staircase is a footprint that holds no wall at all, and a column still has to be at its
            // corners where they lie on the first storey's floor.
            for (int i = 0; i < Math.Min(model.StairFootprints.Count, model.Stairs.Count) && !firstFramed; i++)
            {
                // Footprints and stairs are paired by index; the loop stops at the shorter list,
                // so an unpaired footprint gets no column.
                var outline = model.StairFootprints[i];
                var stair = model.Stairs[i];
                if (steps.Contains(i)) continue;
                if (outline == null || outline.Count < 3 || stair.TopZ <= first.Base + 0.5 || stair.BaseZ >= first.Top - 0.5) continue;
                foreach (var corner in outline)
                {
                    if (!first.Outlines.Any(o => StructuralLayoutValidator.PointInPolygon(corner, o)
                            || StructuralLayoutValidator.DistanceToPolygonEdge(corner, o) <= OnFloorBelowM)) continue;
                    // The 1 m clearance is much less than the spacing, so stair columns may stand
                    // closer to other columns than junction columns can.
                    if (chosen.Any(c => StructuralLayoutValidator.Dist2(c.Start, corner) <= 1.0)) continue;
                    // Passing the footprint as the outline to avoid keeps the column out of the
                    // stair itself.
                    if (Nearest(first, corner, 1.0, outline) is { } sc)
                        Take(chosen, first, sc, "stair_corner", used);
                }
            }

            // The wall junctions of the first storey, perimeter ones first. A junction whose column would
            // conflict with an opening, or stand closer than the spacing to a chosen column, is left out.
            foreach (var s in first.Junctions.Where(j => !firstFramed)
                .OrderBy(j => j.Perimeter ? 0 : 1).ThenBy(j => j.X).ThenBy(j => j.Y))
            {
                // The probe is untagged; a tag is taken only once the spot passes every check.
                var probe = Column(first, s);
                if (openings.Any(o => StructuralLayoutValidator.ColumnConflictsWithOpening(
                        probe, s.X, s.Y, o, StructuralLayoutValidator.HostWallOf(o, first.Walls)))) continue;
                // The 1e-6 margin lets a column at exactly the spacing pass.
                if (chosen.Any(c => StructuralLayoutValidator.ColumnClearDistance(probe, s.X, s.Y, c) < spacing - 1e-6)) continue;
                Take(chosen, first, s, "junction", used);
            }

            // What the upper storeys may rest on: the floors at the first storey's base and the local roofs.
            var ground = model.Floors
                .Where(f => f.Outline != null && f.Outline.Count >= 3 && f.TopZ <= first.Base + 0.3 + 0.2).Select(f => f.Outline)
                .Concat(model.LocalRoofs.Where(r => r.Outline != null && r.Outline.Count >= 3).Select(r => r.Outline)).ToList();

            // Stacked storeys: a corner of an upper storey gets a column unless one already runs through
            // its base there.
            for (int s = 1; s < storeys.Count; s++)
            {
                var storey = storeys[s];
                // Floors at this storey's base (within 0.35 m) are added to the ground for this
                // storey only.
                var supports = ground
                    .Concat(model.Floors.Where(f => f.Outline != null && f.Outline.Count >= 3
                        && Math.Abs(f.TopZ - storey.Base) <= 0.35).Select(f => f.Outline)).ToList();
                foreach (var corner in storey.Outlines.SelectMany(StructuralLayoutValidator.PolygonCorners)
                    .Where(k => !StructuralLayoutValidator.AtVoid(k, voids, -0.05)))
                {
                    // This skips the corner when a chosen column crosses the storey's base. A
                    // column ending exactly at the base does not count, but one already starting
                    // at it does.
                    if (chosen.Any(c => StructuralLayoutValidator.Dist2(c.Start, corner) <= ChamferMaxM
                        && ColumnQueries.Bottom(c) < storey.Base + 0.5 && ColumnQueries.Top(c) > storey.Base + 0.5)) continue;
                    // A corner cantilevered beyond what lies below, with no wall under it, gets no column.
                    if (OnCantilever(corner, supports) && !WallBelow(corner, storey.Base, model)) continue;
                    if (!near(corner, storey) && SV_WallInReach(corner, storey, model)
                        && Nearest(storey, corner, ChamferMaxM) is { } c
                        && UnderTop(storey, c))
                        Take(chosen, storey, c, "corner", used);
                }
            }

            // The annexes (local roofs): columns at their corners and their wall junctions.
            foreach (var annex in Annexes(model))
            {
                // A column covers an annex spot only if it runs from its base (within 0.5 m) up to
                // its top (within 0.3 m).
                bool covered(Vec3 p, double reach) => chosen.Any(c => StructuralLayoutValidator.Dist2(c.Start, p) <= reach
                    && ColumnQueries.Bottom(c) <= annex.Base + 0.5 && ColumnQueries.Top(c) >= annex.Top - 0.3);

                foreach (var corner in annex.Outlines.SelectMany(StructuralLayoutValidator.PolygonCorners)
                    .Where(k => !StructuralLayoutValidator.AtVoid(k, voids, -0.05)))
                {
                    if (covered(corner, ChamferMaxM)) continue;
                    // Where the annex's own walls give no spot, the walls that rise past its roof
                    // are searched too.
                    var spot = Nearest(annex, corner, ChamferMaxM) ?? Nearest(annex.Meeting, corner, ChamferMaxM);
                    if (spot != null) TakeAnnex(chosen, annex, spot, model, "corner", used);
                }

                foreach (var s in annex.Junctions.Where(j => !framed(annex))
                    .OrderBy(j => j.Perimeter ? 0 : 1).ThenBy(j => j.X).ThenBy(j => j.Y))
                {
                    var probe = Column(annex, s);
                    if (covered(new Vec3(s.X, s.Y, 0.0), SamePointM)) continue;
                    if (openings.Any(o => StructuralLayoutValidator.ColumnConflictsWithOpening(
                            probe, s.X, s.Y, o, StructuralLayoutValidator.HostWallOf(o, annex.Walls)))) continue;
                    if (chosen.Any(c => StructuralLayoutValidator.ColumnClearDistance(probe, s.X, s.Y, c) < spacing - 1e-6)) continue;
                    TakeAnnex(chosen, annex, s, model, "junction", used);
                }
            }

            return chosen;
        }

        /// <summary>The local roofs of the model as storeys of their own: the covered walls standing under
        /// each roof, and the junctions of those walls.</summary>
        static List<Storey> Annexes(ModelSnapshot model)
        {
            // Only covered walls with known heights and at least 0.3 m long are used, as in
            // Storeys.
            var walls = UncoveredWalls.Classify(model.Walls, model.Floors).Covered
                .Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                    && StructuralLayoutValidator.Dist2(w.A, w.B) >= 0.3).ToList();
            var annexes = new List<Storey>();
            foreach (var roof in model.LocalRoofs)
            {
                var probe = new PlacedMember
                {
                    Type = PlacedMemberType.Column,
                    Start = new Vec3(0.0, 0.0, roof.BaseZ),
                    End = new Vec3(0.0, 0.0, roof.TopZ)
                };
                var annex = new Storey
                {
                    Base = roof.BaseZ,
                    Top = roof.TopZ,
                    Walls = walls.Where(w => StructuralLayoutValidator.WallOnColumnStorey(w, probe) && OnRoof(w, roof.Outline)).ToList(),
                    Outlines = new List<List<Vec3>> { roof.Outline }
                };
                // Junctions come only from walls that stop at the roof (within 0.1 m); walls
                // rising past it give spots only through Meeting.
                annex.Junctions = Junctions(new Storey
                {
                    Base = annex.Base,
                    Top = annex.Top,
                    Outlines = annex.Outlines,
                    Walls = annex.Walls.Where(w => w.TopZM <= roof.TopZ + 0.1).ToList()
                });
                annex.Meeting = new Storey { Base = annex.Base, Top = annex.Top, Outlines = annex.Outlines, Walls = annex.Walls };
                annex.Meeting.Junctions = Junctions(annex.Meeting);
                // A roof with no wall under it gives no annex, though its outline still counts as
                // ground for upper storeys.
                if (annex.Walls.Count > 0) annexes.Add(annex);
            }
            return annexes;
        }

        /// <summary>The wall a column at a spot stands in over its height, the nearest one; null where none.</summary>
        static StructuralLayoutValidator.WallLine? HostWall(ModelSnapshot model, Vec3 at, double lo, double hi) =>
            model.Walls.Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                    && Math.Min(w.TopZM, hi) - Math.Max(w.BaseZM, lo) > 0.5
                    && StructuralLayoutValidator.DistanceToSegment(at, w.A, w.B) <= w.ThicknessM / 2.0 + 0.1)
                .OrderBy(w => StructuralLayoutValidator.DistanceToSegment(at, w.A, w.B))
                .Select(w => (StructuralLayoutValidator.WallLine?)w)
                .FirstOrDefault();

        /// <summary>What is already in the model that the engine does not move (the author's columns, and
        /// the columns of an earlier turn): kept as they are, structural ones first, and the engine's
        /// columns keep the spacing from them.</summary>
        static List<PlacedMember> Existing(ModelSnapshot model, HashSet<string> used)
        {
            var ret = new List<PlacedMember>();
            var framed = model.HasStructuralColumns;
            // With structural columns in the model only those are kept. Structural ones go first,
            // so they win the duplicate check below.
            foreach (var e in model.Columns.Where(e => e.TopZ - e.BaseZ > 0.5 && e.WidthM > 0.05 && e.DepthM > 0.05
                && (!framed || e.Structural)).OrderByDescending(e => e.Structural))
            {
                // C# keeps the sign in %, so adding 90 and taking % again folds any angle into [0,
                // 90). -30 gives 60, and 90 or 180 give 0, which counts as square to the axes.
                var turn = ((e.RotationDeg % 90.0) + 90.0) % 90.0;
                var skewed = turn > 1.0 && turn < 89.0;
                // A column turned off the axes is kept only in a framed model.
                if (skewed && !framed) continue;

                // Each end snaps to the nearest level within 0.3 m, else stays as it is; a base at
                // 0.12 with a level at 0 becomes 0.
                double floor(double z) => model.Levels.Where(l => Math.Abs(l - z) <= 0.3)
                    .OrderBy(l => Math.Abs(l - z)).Cast<double?>().FirstOrDefault() ?? z;
                var lo = floor(e.BaseZ);
                var hi = floor(e.TopZ);
                var at = new Vec3(e.X, e.Y, 0.0);
                // Only where a floor lies at the spot: a column standing over nothing is not a column of
                // the layout.
                if (framed && !model.Floors.Any(f =>
                        f.Outline != null && f.Outline.Count >= 3
                        && (StructuralLayoutValidator.PointInPolygon(at, f.Outline)
                            || StructuralLayoutValidator.DistanceToPolygonEdge(at, f.Outline) <= 0.5))) continue;
                // A column shorter than 0.5 m after snapping, or within 0.3 m of a kept column it
                // overlaps by more than 0.5 m, is dropped.
                if (hi - lo < 0.5 || ret.Any(c => StructuralLayoutValidator.Dist2(c.Start, at) <= SamePointM
                    && Math.Min(ColumnQueries.Top(c), hi) - Math.Max(ColumnQueries.Bottom(c), lo) > 0.5)) continue;
                if (skewed)
                {
                    // Kept columns take fresh tags too, from the same set as the new ones.
                    ret.Add(Turned(e, at, lo, hi, NextTag(used)));
                    continue;
                }
                var along_x = e.WidthM >= e.DepthM;
                // A square column's section follows the wall it stands in; absent one, it runs along X.
                if (Math.Abs(e.WidthM - e.DepthM) <= 0.05
                    && HostWall(model, at, lo, hi) is { } host)
                    along_x = Math.Abs(host.B.X - host.A.X) >= Math.Abs(host.B.Y - host.A.Y);
                // The section is raised to at least 0.6 by 0.25: a 0.3 by 0.3 column becomes 0.6
                // by 0.3.
                var along = Math.Max(Math.Max(e.WidthM, e.DepthM), ColumnProposer.LongSideM);
                var across = Math.Max(Math.Min(e.WidthM, e.DepthM), ColumnProposer.ShortSideM);
                ret.Add(new PlacedMember
                {
                    Type = PlacedMemberType.Column,
                    Material = "concrete",
                    Tag = NextTag(used),
                    WidthM = along_x ? along : across,
                    DepthM = along_x ? across : along,
                    // The size is the longer side.
                    SizeM = along,
                    Start = new Vec3(e.X, e.Y, lo),
                    End = new Vec3(e.X, e.Y, hi),
                    Reason = ExistingReason(e)
                });
            }
            return ret;
        }

        /// <summary>An existing column turned off the axes: kept with its rotation, the long side as its
        /// width.</summary>
        static PlacedMember Turned(ModelSnapshot.ExistingColumn e, Vec3 at, double lo, double hi, string tag)
        {
            var along = Math.Max(Math.Max(e.WidthM, e.DepthM), LongSideM);
            var across = Math.Max(Math.Min(e.WidthM, e.DepthM), ShortSideM);
            // When the depth is the longer side, a quarter turn is added so the width can carry
            // the long side; the result falls in [0, 180). Rotation 30 with width 0.3 and depth
            // 0.5 gives 120.
            var rotation = ((e.RotationDeg + (e.WidthM >= e.DepthM ? 0 : 90)) % 180.0 + 180.0) % 180.0;
            return new PlacedMember
            {
                Type = PlacedMemberType.Column,
                Material = "concrete",
                Tag = tag,
                RotationDeg = rotation,
                WidthM = along,
                DepthM = across,
                SizeM = along,
                Start = new Vec3(at.X, at.Y, lo),
                End = new Vec3(at.X, at.Y, hi),
                Reason = ExistingReason(e)
            };
        }

        /// <summary>The reason of a column of the model that is kept.</summary>
        static string ExistingReason(ModelSnapshot.ExistingColumn e) => (e.Structural
            ? "existing structural column in the model"
            : "existing architectural column in the model")
            + ": its position and orientation are kept as the base of the layout (the section at least the minimum), and the engine adds only the columns it still needs around it (auto_columns)";

        /// <summary>Takes an annex's column, unless a main column already stands under the spot and a floor
        /// of the next level covers it.</summary>
        static void TakeAnnex(List<PlacedMember> chosen, Storey annex, Spot s, ModelSnapshot model,
            string reason, HashSet<string> used)
        {
            if (!OnMainColumn(annex, s, model, chosen))
                Take(chosen, Through(annex, s, model.Levels), s, reason, used);
        }

        /// <summary>True where a chosen column ends at the annex's base at the spot and a floor of the next
        /// level above the annex lies over it.</summary>
        static bool OnMainColumn(Storey annex, Spot s, ModelSnapshot model, List<PlacedMember> chosen)
        {
            var p = new Vec3(s.X, s.Y, 0);
            // NaN where no level lies more than 0.05 m above the annex's top, and then the annex
            // always gets its own column.
            var next = model.Levels.Where(l => l > annex.Top + 0.05).DefaultIfEmpty(double.NaN).Min();
            return !double.IsNaN(next)
                && chosen.Any(c => Math.Abs(ColumnQueries.Top(c) - annex.Base) <= SamePointM
                    && StructuralLayoutValidator.Dist2(c.Start, p) <= 1.0)
                && model.Floors.Any(f => f.Outline != null && f.Outline.Count >= 3
                    && Math.Abs(f.TopZ - next) <= 0.3 && (StructuralLayoutValidator.PointInPolygon(p, f.Outline)
                        || StructuralLayoutValidator.DistanceToPolygonEdge(p, f.Outline) <= OnFloorBelowM));
        }

        /// <summary>The storey an annex's column runs through: where a wall at the spot rises past the
        /// annex's roof, the column runs up to the level that wall reaches.</summary>
        static Storey Through(Storey annex, Spot s, IReadOnlyList<double> levels)
        {
            var top = annex.Top;
            var p = new Vec3(s.X, s.Y, 0);
            foreach (var w in annex.Walls.Where(w => w.TopZM >= annex.Top + 0.3
                && StructuralLayoutValidator.DistanceToSegment(p, w.A, w.B) <= w.ThicknessM / 2.0 + 0.3))
            {
                // The lowest level no more than 0.3 m below the wall's top: a wall reaching 6.1
                // with levels 3, 6 and 9 takes the column up to 6.
                var next = levels.Where(l => l >= w.TopZM - 0.3).DefaultIfEmpty(double.NaN).Min();
                if (!double.IsNaN(next)) top = Math.Max(top, next);
            }
            // A new storey is made only when the column rises past the annex's roof; it carries no
            // junctions, which Column does not read.
            return top > annex.Top + 1e-6 ? new Storey { Base = annex.Base, Top = top, Walls = annex.Walls,
                Outlines = annex.Outlines } : annex;
        }

        /// <summary>True where the corner lies outside everything below it, but no more than 2.5 m beyond
        /// it: the corner of an overhang.</summary>
        static bool OnCantilever(Vec3 corner, List<List<Vec3>> below)
        {
            // With nothing below, no corner is an overhang.
            if (below.Count == 0 || below.Any(o => StructuralLayoutValidator.PointInPolygon(corner, o)
                || StructuralLayoutValidator.DistanceToPolygonEdge(corner, o) <= OnFloorBelowM))
                return false;
            var drop = below.Min(o => StructuralLayoutValidator.DistanceToPolygonEdge(corner, o));
            return drop <= 2.5;
        }

        /// <summary>True where a wall of the storey below reaches up to the storey's base at the corner.</summary>
        static bool WallBelow(Vec3 corner, double storeyBase, ModelSnapshot model)
                => model.Walls.Any(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                    && w.BaseZM < storeyBase - 0.5 && w.TopZM >= storeyBase - 0.5
                    && StructuralLayoutValidator.DistanceToSegment(corner, w.A, w.B)
                        <= w.ThicknessM / 2.0 + OnFloorBelowM);

        /// <summary>True where the spot lies under one of the storey's floor outlines.</summary>
        static bool UnderTop(Storey storey, Spot s)
        {
            var p = new Vec3(s.X, s.Y, 0.0);
            return storey.Outlines.Any(o => StructuralLayoutValidator.PointInPolygon(p, o)
                || StructuralLayoutValidator.DistanceToPolygonEdge(p, o) <= OnFloorBelowM);
        }

        /// <summary>True where the wall stops under a local roof below the storey's top: it belongs to that
        /// annex, not to the storey.</summary>
        static bool UnderAnnexRoof(StructuralLayoutValidator.WallLine w, ModelSnapshot model, double storeyTop) =>
            w.TopZM < storeyTop - 0.3
            && model.LocalRoofs.Any(r => w.TopZM <= r.TopZ + 0.1 && OnRoof(w, r.Outline));

        /// <summary>True where the wall's middle lies under the roof outline.</summary>
        static bool OnRoof(StructuralLayoutValidator.WallLine w, List<Vec3> outline)
        {
            // The wall's middle counts when within half its thickness plus 0.35 m of the roof
            // outline.
            var mid = new Vec3((w.A.X + w.B.X) / 2.0, (w.A.Y + w.B.Y) / 2.0, 0.0);
            return StructuralLayoutValidator.PointInPolygon(mid, outline)
                || StructuralLayoutValidator.DistanceToPolygonEdge(mid, outline) <= w.ThicknessM / 2.0 + 0.35;
        }

        /// <summary>Proposes the columns for the model and puts them at the head of the members, with tags
        /// that none of the members uses yet.</summary>
        /// <returns>The proposed columns.</returns>
        public static List<PlacedMember> AddTo(List<PlacedMember> members, ModelSnapshot model, double minSpacingM)
        {
            // Blank tags are ignored; all others are reserved, compared without regard to case.
            var proposed = Propose(model, minSpacingM,
                members.Where(m => !string.IsNullOrWhiteSpace(m.Tag)).Select(m => m.Tag));
            // The returned list also holds the model's kept columns, with tags from the same set.
            members.InsertRange(0, proposed);
            return proposed;
        }

        /// <summary>Adds a column at the spot over the storey, unless one already starts there at the
        /// storey's base.</summary>
        static void Take(List<PlacedMember> chosen, Storey storey, Spot s, string reason, HashSet<string> used)
        {
            // A spot within 0.3 m of a chosen column whose base is within 0.5 m of this storey's
            // base is taken as a duplicate.
            if (chosen.Any(c => StructuralLayoutValidator.Dist2(c.Start, new Vec3(s.X, s.Y, 0.0)) <= SamePointM
                && Math.Abs(ColumnQueries.Bottom(c) - storey.Base) <= 0.5)) return;
            var column = Column(storey, s);
            column.Tag = NextTag(used);
            column.Reason = MemberInput.ExpandReason(PlacedMemberType.Column, reason);
            chosen.Add(column);
        }

        /// <summary>The column at a spot over the whole storey, its long side along the wall it stands in.</summary>
        static PlacedMember Column(Storey storey, Spot s)
        {
            // On a skewed wall the width is the spot's long side along the turned axis; otherwise
            // AlongX picks which axis gets 0.6 m.
            var column = new PlacedMember
            {
                Type = PlacedMemberType.Column,
                Material = "concrete",
                RotationDeg = s.Rotation,
                WidthM = s.Rotation != 0.0 ? s.Long : s.AlongX ? LongSideM : ShortSideM,
                DepthM = s.Rotation != 0.0 ? ShortSideM : s.AlongX ? ShortSideM : LongSideM,
                SizeM = Math.Max(s.Long, LongSideM),
                Start = new Vec3(s.X, s.Y, storey.Base),
                End = new Vec3(s.X, s.Y, storey.Top)
            };
            ColumnPlacementResolver.FlushRotated(column, storey.Walls, storey.Outlines);
            return column;
        }

        static bool SV_WallInReach(Vec3 corner, Storey storey, ModelSnapshot model) =>
            BuildingCorners.WallInReach(corner, null, storey.Walls, model.Floors);

        /// <summary>The spot for a column near p: the nearest junction within reach, else the nearest point
        /// on a wall within reach. Spots inside the outline to avoid are skipped. Null where none.</summary>
        static Spot Nearest(Storey storey, Vec3 p, double reach, List<Vec3> avoid = null)
        {
            // With no outline to avoid, every spot is allowed.
            bool allowed(double x, double y) => avoid == null
                || !StructuralLayoutValidator.PointInPolygon(new Vec3(x, y, 0.0), avoid);

            // A junction within reach is preferred even when a wall point lies closer.
            var junction = storey.Junctions
                .Where(j => allowed(j.X, j.Y))
                .Select(j => (Spot: j, Distance: Math.Sqrt((j.X - p.X) * (j.X - p.X) + (j.Y - p.Y) * (j.Y - p.Y))))
                .Where(t => t.Distance <= reach)
                .OrderBy(t => t.Distance)
                .Select(t => t.Spot)
                .FirstOrDefault();
            if (junction != null) return junction;

            Spot best = null;
            // A wall point at exactly the reach still counts, and of two at the same distance the
            // later wall wins.
            var bestDistance = reach;
            foreach (var w in storey.Walls)
            {
                var dx = w.B.X - w.A.X;
                var dy = w.B.Y - w.A.Y;
                var length2 = dx * dx + dy * dy;
                // Zero-length walls are skipped, as their projection would divide by zero.
                if (length2 < 1e-12) continue;
                // t is clamped to [0, 1], so the spot always lies on the wall, at an end at worst.
                var t = Math.Max(0.0, Math.Min(1.0, ((p.X - w.A.X) * dx + (p.Y - w.A.Y) * dy) / length2));
                var x = w.A.X + t * dx;
                var y = w.A.Y + t * dy;
                var d = Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y));
                if (d > bestDistance || !allowed(x, y)) continue;
                bestDistance = d;
                best = new Spot
                {
                    X = x,
                    Y = y,
                    AlongX = Math.Abs(dx) >= Math.Abs(dy),
                    Rotation = StructuralLayoutValidator.IsSkewed(w) ? StructuralLayoutValidator.AngleDeg(w.A, w.B) : 0.0
                };
            }
            return best;
        }

        /// <summary>The storeys of the building: from level to level, each at least 1.5 m high and with
        /// floors at its top, holding the covered walls that stand in it (those under an annex roof aside).</summary>
        static List<Storey> Storeys(ModelSnapshot model)
        {
            var levels = model.Levels.OrderBy(z => z).ToList();
            var floors = model.Floors.Where(f => f.Outline != null && f.Outline.Count >= 3).ToList();
            var walls = UncoveredWalls.Classify(model.Walls, model.Floors).Covered
                .Where(w => !double.IsNaN(w.BaseZM) && !double.IsNaN(w.TopZM)
                    && StructuralLayoutValidator.Dist2(w.A, w.B) >= 0.3).ToList();
            var storeys = new List<Storey>();
            if (levels.Count < 2) return storeys;

            var bottom = levels[0];
            foreach (var top in levels.Skip(1))
            {
                var atTop = floors.Where(f => Math.Abs(f.TopZ - top) <= 0.3 + 1e-6).ToList();
                // A level with no floor at its top, or less than 1.5 m above the current bottom,
                // is passed over without moving the bottom, so the next storey spans it. Levels 0,
                // 1.2 and 3.0, with floors at 3.0, give one storey from 0 to 3.0.
                if (atTop.Count == 0 || top - bottom < 1.5) continue;
                var probe = new PlacedMember
                {
                    Type = PlacedMemberType.Column,
                    Start = new Vec3(0.0, 0.0, bottom),
                    End = new Vec3(0.0, 0.0, top)
                };
                var storey = new Storey
                {
                    Base = bottom,
                    Top = top,
                    Walls = walls.Where(w => StructuralLayoutValidator.WallOnColumnStorey(w, probe)
                        && !UnderAnnexRoof(w, model, top)).ToList(),
                    Outlines = atTop.Select(f => f.Outline).ToList()
                };
                storey.Junctions = Junctions(storey);
                if (storey.Walls.Count > 0) storeys.Add(storey);
                // The bottom moves up even when the storey had no walls and was dropped, so the
                // first storey in the list need not start at the lowest level.
                bottom = top;
            }
            return storeys;
        }

        /// <summary>The spots where the storey's walls meet: every crossing of a wall along X with a wall
        /// along Y, and on every skewed wall one spot at its middle (a short wall) or one near each end.</summary>
        static List<Spot> Junctions(Storey storey)
        {
            var spots = new List<Spot>();
            // The 1 mm tolerance decides what counts as along an axis; any other wall is left to
            // the skewed-wall pass below.
            var alongX = storey.Walls.Where(w => Math.Abs(w.B.Y - w.A.Y) < 0.001).ToList();
            var alongY = storey.Walls.Where(w => Math.Abs(w.B.X - w.A.X) < 0.001).ToList();
            foreach (var h in alongX)
            {
                foreach (var v in alongY)
                {
                    // The crossing is taken from the A ends, which holds because both walls are
                    // axis-aligned to within 1 mm.
                    var x = v.A.X;
                    var y = h.A.Y;
                    var minX = Math.Min(h.A.X, h.B.X);
                    var maxX = Math.Max(h.A.X, h.B.X);
                    var minY = Math.Min(v.A.Y, v.B.Y);
                    var maxY = Math.Max(v.A.Y, v.B.Y);
                    // A wall end may stop short of the other wall's axis by half that wall's
                    // thickness plus 0.05 m and still meet it; a 0.2 m thick wall gives 0.15 m.
                    var padX = v.ThicknessM / 2.0 + JunctionReachM;
                    var padY = h.ThicknessM / 2.0 + JunctionReachM;
                    if (x < minX - padX || x > maxX + padX || y < minY - padY || y > maxY + padY) continue;
                    // Crossings within 0.3 m on both axes are one spot; the first found is kept
                    // with its orientation.
                    if (spots.Any(s => Math.Abs(s.X - x) <= SamePointM && Math.Abs(s.Y - y) <= SamePointM)) continue;
                    var at = new Vec3(x, y, storey.Top);
                    spots.Add(new Spot
                    {
                        X = x,
                        Y = y,
                        AlongX = maxX - minX >= maxY - minY,
                        Perimeter = storey.Outlines.Any(o => StructuralLayoutValidator.DistanceToPolygonEdge(at, o) <= 0.5)
                    });
                }
            }

            foreach (var w in storey.Walls.Where(StructuralLayoutValidator.IsSkewed))
            {
                // Length is never zero here: Storeys and Annexes keep only walls at least 0.3 m
                // long.
                var length = StructuralLayoutValidator.Dist2(w.A, w.B);
                var angle = StructuralLayoutValidator.AngleDeg(w.A, w.B);
                var ux = (w.B.X - w.A.X) / length;
                var uy = (w.B.Y - w.A.Y) / length;
                // A short skewed wall (up to 1.2 m) gets one spot at its middle, its long side the
                // wall's length but at least 0.6 m. A longer one gets two spots set half a long
                // side (0.3 m) in from each end, so the section ends at the wall's end. A 4 m wall
                // gives spots 0.3 m and 3.7 m along it.
                var points = length <= ChamferMaxM
                    ? new[] { ((w.A.X + w.B.X) / 2.0, (w.A.Y + w.B.Y) / 2.0, Math.Max(LongSideM, length)) }
                    : new[]
                    {
                        (w.A.X + ux * LongSideM / 2.0, w.A.Y + uy * LongSideM / 2.0, LongSideM),
                        (w.B.X - ux * LongSideM / 2.0, w.B.Y - uy * LongSideM / 2.0, LongSideM)
                    };
                foreach (var (x, y, along) in points)
                {
                    var at = new Vec3(x, y, storey.Top);
                    spots.Add(new Spot
                    {
                        X = x,
                        Y = y,
                        Rotation = angle,
                        Long = along,
                        Perimeter = storey.Outlines.Any(o => StructuralLayoutValidator.DistanceToPolygonEdge(at, o) <= 0.5)
                    });
                }
            }
            return spots;
        }

        /// <summary>The first free tag C1, C2, ..., marked as used.</summary>
        static string NextTag(HashSet<string> used)
        {
            // The scan starts at 1, so the lowest free number is reused: with C1 and C3 used, C2
            // comes next.
            var n = 1;
            while (used.Contains(string.Format("C{0}", n))) n++;
            used.Add(string.Format("C{0}", n));
            return string.Format("C{0}", n);
        }
    }
}
