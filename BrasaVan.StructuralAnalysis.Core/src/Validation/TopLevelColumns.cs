using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Columns and beams at the upper levels of a model that carry nothing above them are cut back to a lower level or removed.
    ///
    /// Columns are judged first, while the beams are still there to say whether a level is still used; beams after.
    /// </summary>
    public static class TopLevelColumns
    {
        /// <summary>Levels closer than this (in metres) count as the same level.</summary>
        const double LevelTolM = 0.30000099999999996;

        /// <summary>Slack for a column carrying a beam end.</summary>
        const double Tol = 0.05;

        /// <summary>
        /// Reach around a slab or floor footprint within which a beam counts as carrying it.
        /// </summary>
        const double BeamToSlabM = 0.5;
        /// <summary>One thing the Resolver did, for the model's own log.</summary>
        public sealed class Action
        {
            /// <summary>What was done, in the model's own words.</summary>
            public string Member { get; set; } = "";
            /// <summary>Why it had to go (or where it then stood).</summary>
            public string What { get; set; } = "";
        }

        /// <summary>
        /// Remove the not-needed columns and beams from the placed members, and return what was done.
        ///
        /// Members in <paramref name="keep"/> are never cut back or removed.
        /// </summary>
        public static List<Action> Resolve(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors = null, ICollection<PlacedMember> keep = null, IReadOnlyList<StructuralLayoutValidator.WallLine> walls = null)
        {
            var log = new List<Action>();
            if (members == null) return log;
            // A null keep list locks nothing; otherwise membership follows the collection's own
            // Contains.
            bool locked(PlacedMember m) => keep != null && keep.Contains(m);
            var levels = CandidateLevels(members, floors);
            var columnLevels = ColumnLevels(members, floors, levels);
            // Nothing is changed when the model has no columns or no slab or floor level, since
            // then neither level list gets any entry.
            if (columnLevels.Count == 0) return log;

            // Columns first, while the beams are still there to say whether a level is still used; beams after.
            RemoveIdleColumns(members, floors, walls, levels, columnLevels, locked, log);
            // Beams come after columns, so removed columns no longer count as standing on a beam,
            // and a beam that held only those goes too.
            RemoveIdleBeams(members, floors, levels, locked, log);
            return log;
        }

        static void RemoveIdleColumns(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<double> levels, List<double> columnLevels, Func<PlacedMember, bool> locked, List<Action> log)
        {
            // Only columns that end at one of the column levels are judged.
            foreach (var cur in ColumnQueries.Columns(members).Where(c => !locked(c) && AtAnyLevel(ColumnQueries.Top(c), columnLevels)).ToList())
            {
                // True only at the upper candidate levels. A column ending at a lower floor level
                // that was added by ColumnLevels takes the looser test, where any beam resting on
                // it is enough.
                bool atTop = AtAnyLevel(ColumnQueries.Top(cur), levels);
                if (!Unneeded(cur, members, floors, atTop)) continue;
                // The top is read before the cut-back attempt so the log can give the height it
                // had before.
                double claim = ColumnQueries.Top(cur);

                // Cut the column back to a lower level where possible; remove it only when that fails.
                if (ColumnQueries.TryCutBackTop(cur, members, floors, walls, p => !Unneeded(p, members, floors, AtAnyLevel(ColumnQueries.Top(p), levels)), out double to))
                {
                    log.Add(new Action { Member = StructuralLayoutValidator.Tag(cur), What = $"cut back from z = {R(claim)} to z = {R(to)}: above that floor nothing rests on it and no slab is over it — it now ends under the floor at z = {R(to)}" });
                    continue;
                }
                // Reached only when no cut-back succeeded; only then is the column taken out of
                // the model.
                members.Remove(cur);
                log.Add(new Action { Member = StructuralLayoutValidator.Tag(cur),
                    What = atTop ? $"removed: it ends at the top (z = {R(ColumnQueries.Top(cur))}) with no structural slab or floor over it and nothing resting on it " + "(no column above, no beam carrying a slab) — at the top level a column stays only where a slab is over it"
                                 : $"removed: it ends at z = {R(ColumnQueries.Top(cur))} with no slab or floor over it and nothing resting on it (no column above, no beam on it) " + "— a column continues only where it supports something above" });
            }
        }

        static void RemoveIdleBeams(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, List<double> levels, Func<PlacedMember, bool> locked, List<Action> log)
        {
            // ToList takes a snapshot, so removing from members inside the loop does not disturb
            // the enumeration.
            foreach (var cur in ColumnQueries.Beams(members).Where(b => !locked(b) && AtAnyLevel(StructuralLayoutValidator.BeamZ(b), levels)).ToList())
            {
                if (CarriesSomething(cur, members, floors)) continue;
                members.Remove(cur);
                log.Add(new Action { Member = StructuralLayoutValidator.Tag(cur),
                    What = $"removed: a beam at the top (z = {R(StructuralLayoutValidator.BeamZ(cur))}) with no slab over or beside it and no column on it — it carried nothing" });
            }
        }

        // The candidate levels, plus every column top that lies at a floor level and is not already one of them.
        internal static List<double> ColumnLevels(IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            List<double> topLevels = null)
        {
            // The levels are copied so the caller's list is never changed. An empty list passed in
            // is used as given; only null recomputes the candidates.
            var levels = new List<double>(topLevels ?? CandidateLevels(members, floors));
            var underSlabs = FloorLevels(members, floors);
            // Tops are taken in ascending order, so within a cluster closer than the tolerance the
            // lowest top becomes the level.
            foreach (var top in ColumnQueries.Columns(members).Select(ColumnQueries.Top).OrderBy(t => t))
                if (underSlabs.Any(z => Math.Abs(z - top) <= LevelTolM) && !levels.Any(z => Math.Abs(z - top) <= LevelTolM))
                    levels.Add(top);
            return levels;
        }

        // The column tops at the highest column top or above the highest floor level, merged where they lie within the level tolerance.
        internal static List<double> CandidateLevels(IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors)
        {
            var cs = ColumnQueries.Columns(members);
            var floorLevels = FloorLevels(members, floors);
            // This also keeps Max below from running on an empty sequence.
            if (cs.Count == 0 || floorLevels.Count == 0) return new List<double>();
            double topZ = cs.Max(ColumnQueries.Top);
            double highestSlab = floorLevels.Max();
            // With a highest floor level of 9.0 and column tops 6.0, 9.1 and 12.0, only 12.0 is
            // kept. 9.1 is neither within 0.3 of 12.0 nor above 9.3.
            var keyLevels = cs.Select(ColumnQueries.Top).Where(t => Math.Abs(t - topZ) <= LevelTolM || t > highestSlab + LevelTolM).ToList();
            var levels = new List<double>();
            foreach (var z in keyLevels.OrderBy(t => t))
                if (levels.Count == 0 || z - levels[levels.Count - 1] > LevelTolM) levels.Add(z);
            return levels;
        }

        // The elevation of every slab and the top of every floor footprint.
        static List<double> FloorLevels(IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors) =>
            Slabs(members).Select(s => s.ElevationZ)
                .Concat((floors ?? new List<StructuralLayoutValidator.FloorFootprint>()).Where(f => f.Outline != null && f.Outline.Count >= 3).Select(f => f.TopZ))
                .ToList();

        /// <summary>
        /// The tolerance is inclusive on both sides.
        /// </summary>
        static bool AtAnyLevel(double z, List<double> levels) => levels.Any(l => Math.Abs(z - l) <= LevelTolM);

        // A column is not needed unless a slab or floor covers its top, another column stands on it, or a beam at its top level rests on it.
        // At the top level such a beam must itself carry something.
        internal static bool Unneeded(PlacedMember c, IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, bool atTop = true)
        {
            var p = ColumnQueries.Top(c);
            var at = new Vec3(c.Start.X, c.Start.Y, p);
            // The reach around the column is half its larger section side, so a 0.4 by 0.6 column
            // reaches 0.3.
            var half = Math.Max(c.WidthM, c.DepthM) * 0.5;
            if (Covered(at, p, half, members, floors)) return false;
            // Another column standing on this one.
            if (ColumnQueries.Columns(members).Any(o => !ReferenceEquals(o, c) && Math.Abs(ColumnQueries.Bottom(o) - p) <= LevelTolM
                && StructuralLayoutValidator.Dist2(o.Start, at) <= half + Math.Max(o.WidthM, o.DepthM) * 0.5)) return false;
            // A beam at this level whose end the column carries or whose line passes over it.
            foreach (var b in ColumnQueries.Beams(members))
            {
                // Only beams at the column's own top level can rest on it.
                if (Math.Abs(StructuralLayoutValidator.BeamZ(b) - p) > LevelTolM) continue;
                if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(c, b.Start, Tol) && !StructuralLayoutValidator.ColumnCarriesBeamEnd(c, b.End, Tol)
                    && StructuralLayoutValidator.DistanceFromPointToWall(at, new StructuralLayoutValidator.WallLine(b.Start, b.End, 0, false)) > half) continue;
                // At a top level, a beam that carries nothing does not keep the column either.
                if (atTop && !CarriesSomething(b, members, floors)) continue;
                return false;
            }
            return true;
        }

        // A beam carries something when a slab or floor at its level reaches its midpoint within half a metre, or a column stands on its line.
        internal static bool CarriesSomething(PlacedMember b, IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors)
        {
            double z = StructuralLayoutValidator.BeamZ(b);
            // Only the midpoint is tested, so a slab that reaches just one end of the beam, more
            // than half a metre from the middle, does not count.
            var mid = new Vec3((b.Start.X + b.End.X) * 0.5, (b.Start.Y + b.End.Y) * 0.5, z);
            if (Covered(mid, z, BeamToSlabM, members, floors)) return true;
            var line = new StructuralLayoutValidator.WallLine(b.Start, b.End, 0, false);
            return ColumnQueries.Columns(members).Any(o => Math.Abs(ColumnQueries.Bottom(o) - z) <= LevelTolM
                && StructuralLayoutValidator.DistanceFromPointToWall(o.Start, line) <= Math.Max(o.WidthM, o.DepthM) * 0.5);
        }

        // A slab or floor footprint at that level that contains the point or comes within reach of it, unless a hole swallows the point beyond that reach.
        static bool Covered(Vec3 p, double z, double reach, IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors)
        {
            bool reaches(IReadOnlyList<Vec3> outline, IEnumerable<List<Vec3>> holes)
            {
                if (outline == null || outline.Count < 3) return false;
                // A point outside the outline still counts when it is within reach of the
                // outline's edge.
                if (!StructuralLayoutValidator.PointInPolygon(p, outline) && StructuralLayoutValidator.DistanceToPolygonEdge(p, outline) > reach) return false;
                // A hole cancels the cover only when the point lies inside it and farther than the
                // reach from the hole's edge.
                return !(holes != null && holes.Any(h => h != null && h.Count >= 3
                    && StructuralLayoutValidator.PointInPolygon(p, h) && StructuralLayoutValidator.DistanceToPolygonEdge(p, h) > reach));
            }

            if (Slabs(members).Any(s => Math.Abs(s.ElevationZ - z) <= LevelTolM && reaches(s.Outline, s.Holes))) return true;
            return floors != null && floors.Any(f => Math.Abs(f.TopZ - z) <= LevelTolM && reaches(f.Outline, f.Holes));
        }

        static List<PlacedMember> Slabs(IReadOnlyList<PlacedMember> m) =>
            m.Where(x => x.Type == PlacedMemberType.Slab && x.Outline != null && x.Outline.Count >= 3).ToList();

        /// <summary>
        /// Heights in the log are rounded to three decimals.
        /// </summary>
        static double R(double v) => Math.Round(v, 3);
    }
}
