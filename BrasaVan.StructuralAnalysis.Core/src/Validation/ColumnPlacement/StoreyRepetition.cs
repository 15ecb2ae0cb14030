using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement
{
    /// <summary>
    /// Keeps the column layout the same on every floor (beam rule 11). A column of a storey
    /// with no counterpart on the storey above is repeated up onto that storey. A column with
    /// no counterpart below is continued down to the lower storey's base, so no transfer beam
    /// is needed there. Columns that meet a local roof are not repeated. A repeat keeps its
    /// source's position wherever the rules allow it. Where an opening is in the way, the
    /// repeat slides along its wall, at most <see cref="MaxRepeatSlideM"/> m, as long as the
    /// floor above still covers it. Otherwise it is dropped and logged for review. Storeys
    /// whose top is a slab with no columns get a copy of the columns below them.
    /// </summary>
    internal sealed class StoreyRepetition
    {
        /// <summary>Maximum slide (m) from the source position of a repeated column.</summary>
        public const double MaxRepeatSlideM = 1.2;

        /// <summary>
        /// This also caps the number of passes in RunFor.
        /// </summary>
        private const int MaxSlabOnlyStoreys = 50;

        private readonly List<ColumnPlacementResolver.Action> _log = new List<ColumnPlacementResolver.Action>();
        private readonly List<PlacedMember> _members;
        private readonly IReadOnlyList<StructuralLayoutValidator.WallLine> _walls;
        private readonly IReadOnlyList<List<Vec3>> _realFloorOutlines;
        private readonly IReadOnlyList<List<Vec3>> _stairs;
        private readonly IReadOnlyList<StructuralLayoutValidator.StairInfo> _stairInfo;
        private readonly ICollection<PlacedMember> _keep;
        private readonly IReadOnlyList<StructuralLayoutValidator.FloorFootprint> _floors;
        private readonly IReadOnlyList<double> _localTops;
        private readonly PlacementContext _ctx;

        private StoreyRepetition(List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            ICollection<PlacedMember> keep,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<double> localTops, PlacementContext ctx)
        {
            _members = members; _walls = walls; _realFloorOutlines = realFloorOutlines;
            _stairs = stairs; _stairInfo = stairInfo; _keep = keep;
            _floors = floors; _localTops = localTops; _ctx = ctx;
        }

        public static List<ColumnPlacementResolver.Action> Run(List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double minSpacingM,
            ICollection<PlacedMember> keep,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<double> localTops)
        {
            // With no walls there is nothing to place against, so an empty log is returned.
            if (members == null || walls == null || walls.Count == 0)
                return new List<ColumnPlacementResolver.Action>();
            PlacementContext ctx = PlacementContext.Create(members, walls, realFloorOutlines,
                openings, minSpacingM, true);
            var s = new StoreyRepetition(members, walls, realFloorOutlines, stairs, stairInfo,
                keep, floors, localTops, ctx);
            // Slab-only storeys have no columns of their own, so RepeatBetweenStoreys skips them.
            // They are filled afterwards, from the layout after repetition.
            s.RepeatBetweenStoreys();
            s.CopyUpToSlabOnlyStoreys();
            return s._log;
        }

        /// <summary>
        /// <see cref="Run"/> for a set of new columns (<paramref name="only"/>) only: the
        /// repetition between storeys, restricted to repeating members of that set and the
        /// repeats made from them. It is run again until a pass adds nothing, for at most
        /// <see cref="MaxSlabOnlyStoreys"/> passes. Slab-only storeys are not filled here.
        /// </summary>
        public static List<ColumnPlacementResolver.Action> RunFor(List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double minSpacingM,
            ICollection<PlacedMember> keep,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            IReadOnlyList<double> localTops,
            IEnumerable<PlacedMember> only)
        {
            if (members == null || walls == null || walls.Count == 0)
                return new List<ColumnPlacementResolver.Action>();
            PlacementContext ctx = PlacementContext.Create(members, walls, realFloorOutlines,
                openings, minSpacingM, true);
            var s = new StoreyRepetition(members, walls, realFloorOutlines, stairs, stairInfo,
                keep, floors, localTops, ctx) { _only = new HashSet<PlacedMember>(only) };
            // count starts at -1, so the first pass always runs. The loop stops once a pass leaves
            // the member count unchanged, or after MaxSlabOnlyStoreys passes.
            for (int pass = 0, count = -1; pass < MaxSlabOnlyStoreys && members.Count != count; pass++)
            {
                count = members.Count;
                s.RepeatBetweenStoreys();
            }
            return s._log;
        }

        private HashSet<PlacedMember> _only;
        private bool Repeats(PlacedMember c)
        {
            return _only == null || _only.Contains(c);
        }

        private bool UnderLocalRoof(PlacedMember c)
        {
            // The column's top meets one of the storeys' own roofs: repeating it would put a
            // column under a roof column every storey.
            // Compared per column against every local roof, not against one global height:
            // a column under a low band must still be recognised, even when a higher band exists.
            if (_localTops == null) return false;
            double top = Math.Max(c.Start.Z, c.End.Z);
            // A 0.05 m tolerance against each local roof height.
            return _localTops.Any(t => Math.Abs(top - t) <= 0.05);
        }

        private List<PlacedMember> OnStorey(double b)
        {
            // A column belongs to a storey when its base lies within 0.5 m of that level.
            return ColumnQueries.Columns(_members).Where(
                c => c.End != null && !UnderLocalRoof(c) && Math.Abs(Math.Min(c.Start.Z, c.End.Z) - b) <= 0.5).ToList();
        }

        private static double Median(IEnumerable<double> v)
        {
            List<double> s = v.OrderBy(x => x).ToList();
            // Takes the upper middle value for even counts. For 4 values it returns the third.
            // Callers pass only non-empty sequences.
            return s[s.Count / 2];
        }

        private static bool Over(PlacedMember a, PlacedMember b)
        {
            // Two columns count as the same position when their start points are within 0.3, as
            // measured by Dist2.
            return StructuralLayoutValidator.Dist2(a.Start, b.Start) <= 0.3;
        }

        private void RepeatBetweenStoreys()
        {
            List<double> levels = PlacementCommon.Levels(ColumnQueries.Columns(_members)
                .Where(c => c.End != null && !UnderLocalRoof(c))
                .Select(c => Math.Min(c.Start.Z, c.End.Z)));
            for (int i = 0; i + 1 < levels.Count; i++)
            {
                List<PlacedMember> lower = OnStorey(levels[i]);
                // Levels are computed once before the loop, but OnStorey queries _members each
                // time. Repeats added onto level i+1 therefore act as its lower columns in the
                // next step, and a column can climb several storeys in one pass.
                List<PlacedMember> upper = OnStorey(levels[i + 1]);
                // Median needs at least one column on each level.
                if (lower.Count == 0 || upper.Count == 0)
                    // an empty level merges into the band above/below it (OnStorey's ±0.5 m)
                    continue;

                // The median column base and top on each level.
                double lowerBase = Median(lower.Select(c => Math.Min(c.Start.Z, c.End.Z)));
                double upperBase = Median(upper.Select(c => Math.Min(c.Start.Z, c.End.Z)));
                double upperTop = Median(upper.Select(c => Math.Max(c.Start.Z, c.End.Z)));
                // A single-floor step only: if the lower storey's columns do not end at the
                // upper storey's base, the repeat limits are ambiguous — leave this pair to the
                // regular rules.
                if (Math.Abs(Median(lower.Select(c => Math.Max(c.Start.Z, c.End.Z))) - upperBase) > 0.5)
                    continue;

                RepeatUpOnto(lower, upper, upperBase, upperTop);
                // Down-copies are added to a level the loop has already passed. Only a further
                // pass, as in RunFor, repeats them down again.
                RepeatDownUnder(lower, upper, lowerBase, upperBase, i > 0 ? (double?)levels[i - 1] : null);
            }
        }

        /// <summary>Repeats each lower column that has no column over it onto the upper storey,
        /// from the upper storey's base to its top.</summary>
        private void RepeatUpOnto(List<PlacedMember> lower, List<PlacedMember> upper, double upperBase,
            double upperTop)
        {
            foreach (PlacedMember l in lower)
            {
                if (!Repeats(l) || upper.Any(u => Over(u, l)))
                    continue;
                // A column whose top is more than 0.5 m above the upper base is not a single
                // storey-high column.
                if (Math.Max(l.Start.Z, l.End.Z) > upperBase + 0.5)
                    // top end above the upper storey's base: the column already runs past the
                    // floor line, it is not a storey-high column to carry up
                    continue;
                PlacedMember r = RepeatUp(l, upperBase, upperTop,
                    "repeated from column " + PlacementCommon.Tag(l) + " of the storey below — columns stand in the "
                    + "same position on every floor (beam rule 11; added automatically)");
                if (r == null) // a copy the rules forbid is dropped and logged
                    continue;
                _members.Add(r);
                // Adding the repeat to upper stops another lower column at the same spot from
                // getting a second copy.
                upper.Add(r);
                // Repeats join the restricted set, so they are carried on in later levels and
                // passes too.
                _only?.Add(r);
                _log.Add(new ColumnPlacementResolver.Action { Member = r.Tag,
                    What = string.Format("added over column {0} on the storey above (z {1}..{2}){3}{4}",
                        PlacementCommon.Tag(l), PlacementCommon.R(upperBase), PlacementCommon.R(upperTop),
                        Where(r), Added(r)) });
            }
        }

        /// <summary>Continues each upper column that has no column under it down to the lower
        /// storey's base, so no transfer beam is needed there. Where the copy does not fit and a
        /// deeper storey exists, the open-storey case is tried instead.</summary>
        private void RepeatDownUnder(List<PlacedMember> lower, List<PlacedMember> upper,
            double lowerBase, double upperBase, double? deeperBase)
        {
            foreach (PlacedMember u in upper.ToList())
            {
                if (!Repeats(u) || lower.Any(l => Over(u, l)))
                    continue;

                // Same footprint and size as the member it repeats; only the end points change:
                // from the lower storey's base up to where the member itself starts.
                PlacedMember c = new PlacedMember
                {
                    Type = PlacedMemberType.Column,
                    WidthM = u.WidthM, DepthM = u.DepthM, SizeM = u.SizeM, RotationDeg = u.RotationDeg,
                    Material = u.Material,
                    Start = new Vec3(u.Start.X, u.Start.Y, lowerBase),
                    End = new Vec3(u.Start.X, u.Start.Y, Math.Min(u.Start.Z, u.End.Z)),
                    Tag = PlacementCommon.UniqueColumnTag(_members, PlacementCommon.Tag(u) + "_"),
                    Reason = "continues column " + PlacementCommon.Tag(u) + " of the storey above down to the foundation "
                        + "line — no transfer beam needed (beam rule 11; added automatically)",
                };
                // A copy the rules reject is dropped, unless the storey below is open and the
                // column can continue through it.
                if (!FitRepeated(_ctx, c, u, _stairs, _stairInfo))
                {
                    // The open-storey case needs a storey below lowerBase, so it is skipped on the
                    // lowest pair.
                    if (deeperBase.HasValue)
                        ThroughOpenStorey(u, OnStorey(deeperBase.Value), lowerBase, upperBase, lower);
                    continue;
                }
                _members.Add(c);
                // Adding the copy to lower stops a second upper column at the same spot from
                // getting another copy.
                lower.Add(c);
                _only?.Add(c);
                _log.Add(new ColumnPlacementResolver.Action { Member = c.Tag,
                    What = string.Format("added under column {0} on the storey below (z {1}..{2}): it had no column under it, "
                        + "and a transfer beam is avoided wherever a column can stand",
                        PlacementCommon.Tag(u), PlacementCommon.R(lowerBase), PlacementCommon.R(c.End.Z)) });
            }
        }

        /// <summary>A repeat under <paramref name="u"/> that did not fit on the storey below:
        /// where that storey is open — the deeper storey's columns end at its floor line and no
        /// floor covers <paramref name="u"/>'s position there — the column continues down through
        /// it. An existing column of the deeper storey at the same position is extended up;
        /// otherwise a new column is placed on the nearest wall of the deeper storey, running from
        /// that storey's base up to <paramref name="topZ"/>. In every other case nothing is added.</summary>
        private void ThroughOpenStorey(PlacedMember u, List<PlacedMember> deeper, double floorZ,
            double topZ, List<PlacedMember> lower)
        {
            // The storey below counts as open only when the deeper storey's columns end at this
            // storey's floor line, within 0.5 m.
            if (deeper.Count == 0 || Math.Abs(Median(deeper.Select(c => Math.Max(c.Start.Z, c.End.Z))) - floorZ) > 0.5)
                return;
            // Continue only when the floor is known not to cover the position. Both true and null
            // (unknown) stop here.
            if (StructuralLayoutValidator.FloorAtLevelCovers(u.Start.X, u.Start.Y, floorZ,
                Math.Max(u.WidthM, u.DepthM) * 0.5, _members, _realFloorOutlines, _floors) != false)
                return;
            // An existing column below at u's position: extend it up rather than adding a second
            // column under it.
            PlacedMember under = deeper.FirstOrDefault(d => StructuralLayoutValidator.Dist2(d.Start, u.Start) <= 0.3);
            // Extending the existing column avoids stacking a second column at the same spot.
            if (under != null)
            {
                ExtendThroughOpenStorey(u, under, floorZ, topZ, lower);
                return;
            }

            // No column covers u below the floor: a new member continues the layout.
            double baseZ = Median(deeper.Select(c => Math.Min(c.Start.Z, c.End.Z)));
            var probe = new PlacedMember
            {
                Type = PlacedMemberType.Column,
                WidthM = u.WidthM, DepthM = u.DepthM, SizeM = u.SizeM, RotationDeg = u.RotationDeg,
                Material = u.Material,
                Start = new Vec3(u.Start.X, u.Start.Y, baseZ),
                End = new Vec3(u.Start.X, u.Start.Y, floorZ),
                Tag = PlacementCommon.UniqueColumnTag(_members, PlacementCommon.Tag(u) + "_"),
                Reason = string.Format("continues column {0} down to the foundation line through the double-height "
                    + "space under it: there is no floor at z = {1} there, ", PlacementCommon.Tag(u), PlacementCommon.R(floorZ))
                    + "so it stands in the wall of the storey below and free between the floors above it "
                    + "— the load path takes priority over a long cantilever (added automatically; flagged for review)",
            };
            // Line it up on the nearest wall of the storey below within 0.3; without such a wall
            // leave this storey to the regular rules.
            StructuralLayoutValidator.WallLine? w = _walls.Where(v => StructuralLayoutValidator.WallOnColumnStorey(v, probe)
                    && StructuralLayoutValidator.DistanceToSegment(u.Start, v.A, v.B) <= 0.3)
                .OrderBy(v => StructuralLayoutValidator.DistanceToSegment(u.Start, v.A, v.B))
                .Select(v => (StructuralLayoutValidator.WallLine?)v).FirstOrDefault();
            // The wall search uses the probe's z range, so only walls of the deeper storey
            // qualify.
            if (w == null)
                return;
            // The column moves to the nearest point on that wall. FitRepeated then requires the
            // flushed position to stay within 0.3 of the column above.
            Vec3 wp = PlacementCommon.NearestOn(w.Value, u.Start);
            probe.Start = new Vec3(wp.X, wp.Y, baseZ);
            probe.End = new Vec3(wp.X, wp.Y, floorZ);
            if (!FitRepeated(_ctx, probe, u, _stairs, _stairInfo))
                return;
            // With its final position: the full run up to the top must be free of blockers too.
            probe.Start = new Vec3(probe.Start.X, probe.Start.Y, baseZ);
            probe.End = new Vec3(probe.Start.X, probe.Start.Y, topZ);
            if (PlacementRules.NewColumnBlocker(_ctx, probe, _stairs, _stairInfo, false) != null)
                return;
            _members.Add(probe);
            lower.Add(probe);
            _only?.Add(probe);
            _log.Add(new ColumnPlacementResolver.Action { Member = probe.Tag,
                What = string.Format("added under column {0} down through the open storey below (z {1}..{2}): no "
                    + "floor at z = {3} and no wall there, so it stands free above the wall it rises from "
                    + "— flagged for review",
                    PlacementCommon.Tag(u), PlacementCommon.R(probe.Start.Z), PlacementCommon.R(topZ), PlacementCommon.R(floorZ)) });
        }

        /// <summary>Extends an existing column (<paramref name="under"/>, at u's position below the
        /// open storey) up to <paramref name="topZ"/>. Left out when a rule blocks the extension
        /// through the open storey. Flagged for review.</summary>
        private void ExtendThroughOpenStorey(PlacedMember u, PlacedMember under, double floorZ,
            double topZ, List<PlacedMember> lower)
        {
            // Columns in _keep are never changed, so nothing is added in this case.
            if (_keep != null && _keep.Contains(under)) return; // kept columns are not changed
            // Only the new part, from floorZ up to topZ, is checked against the rules. The
            // existing column below is not checked again.
            PlacedMember extension = ColumnQueries.Probe(under, under.Start.X, under.Start.Y);
            extension.Start = new Vec3(under.Start.X, under.Start.Y, floorZ);
            extension.End = new Vec3(under.Start.X, under.Start.Y, topZ);
            if (PlacementRules.NewColumnBlocker(_ctx, extension, _stairs, _stairInfo, false) != null)
                return;
            double baseZ = Math.Min(under.Start.Z, under.End.Z);
            // The existing member is changed in place. Its base stays and only its top is raised.
            under.Start = new Vec3(under.Start.X, under.Start.Y, baseZ);
            under.End = new Vec3(under.Start.X, under.Start.Y, topZ);
            lower.Add(under);
            _log.Add(new ColumnPlacementResolver.Action { Member = PlacementCommon.Tag(under),
                What = string.Format("extended up to z {0} under column {1}, through the open storey above it: no floor "
                    + "at z = {2} and no wall there, so it stands free between the floors — flagged for review",
                    PlacementCommon.R(topZ), PlacementCommon.Tag(u), PlacementCommon.R(floorZ)) });
        }

        /// <summary>Copies columns up onto storeys whose top is a slab level with no columns on
        /// them: the columns ending at the lowest such level are repeated up to the next slab
        /// level above it. Repeated storey by storey, for at most
        /// <see cref="MaxSlabOnlyStoreys"/> passes, until no storey is left or nothing could be
        /// copied.</summary>
        private void CopyUpToSlabOnlyStoreys()
        {
            // Only slabs whose outline has at least three points count. The levels are read once,
            // because this method adds no slabs.
            List<double> slabLevels = PlacementCommon.Levels(_members.Where(m => m.Type == PlacedMemberType.Slab
                && m.Outline != null && m.Outline.Count >= 3).Select(m => m.ElevationZ));
            for (int pass = 0; pass < MaxSlabOnlyStoreys; pass++)
            {
                var all = ColumnQueries.Columns(_members).Where(c => c.End != null && !UnderLocalRoof(c)).ToList();
                if (all.Count == 0)
                    return;
                (double, double)? next = NextSlabOnlyStorey(all, slabLevels);
                if (next == null) return;
                (double, double) storey = next.Value;
                // The columns whose tops end at the slab-only storey's base are the ones to copy.
                List<PlacedMember> onStorey = all.Where(c => Math.Abs(Math.Max(c.Start.Z, c.End.Z) - storey.Item1) <= 0.5)
                    .ToList();
                int added = 0;
                foreach (PlacedMember k in onStorey)
                {
                    PlacedMember r = RepeatUp(k, storey.Item1, storey.Item2,
                        "repeated from column " + PlacementCommon.Tag(k) + " of the storey below — the first "
                        + "level's columns are the base layout of every floor (added automatically)");
                    if (r == null)
                        continue;
                    _members.Add(r);
                    added++;
                    _log.Add(new ColumnPlacementResolver.Action { Member = r.Tag,
                        What = string.Format("copied up from column {0} to the storey z {1}..{2}, sent as its slab only{3}{4}",
                            PlacementCommon.Tag(k), PlacementCommon.R(storey.Item1), PlacementCommon.R(storey.Item2),
                            Where(r), Added(r)) });
                }
                // With nothing added, the same storey would be found again on every pass.
                if (added == 0)
                    return; // nothing repeatable there: stop, do not guess further up
            }
        }

        /// <summary>The lowest level where columns end and no column starts, paired with the
        /// next slab level above it; null when there is none.</summary>
        private static (double, double)? NextSlabOnlyStorey(List<PlacedMember> all, List<double> slabLevels)
        {
            double top;
            foreach (double t in PlacementCommon.Levels(all.Select(c => Math.Max(c.Start.Z, c.End.Z))))
            {
                // The slab must lie more than 0.5 m above the column tops. NaN marks "no slab
                // above" and lets Min run on an otherwise empty sequence.
                top = slabLevels.Where(z => z > t + 0.5).DefaultIfEmpty(double.NaN).Min();
                // A level where any column starts is not a slab-only storey.
                if (double.IsNaN(top) || all.Any(c => Math.Abs(Math.Min(c.Start.Z, c.End.Z) - t) <= 0.5))
                    continue;
                return (t, top);
            }
            return null;
        }

        /// <summary>A copy of <paramref name="l"/> over the storey between the two levels.
        /// Returns null when the floor above does not reach it or a rule still forbids its
        /// place; the reason is logged.</summary>
        private PlacedMember RepeatUp(PlacedMember l, double baseZ, double topZ, string reason)
        {
            // Every dropped repeat is logged under its source's tag.
            void Skip(string why) => _log.Add(new ColumnPlacementResolver.Action
            {
                Member = PlacementCommon.Tag(l),
                What = string.Format("not continued to the storey z {0}..{1}: {2}",
                    PlacementCommon.R(baseZ), PlacementCommon.R(topZ), why)
            });
            // Half the larger side is used as the radius when testing floor cover.
            double halfDiag = Math.Max(l.WidthM, l.DepthM) * 0.5;
            bool? landing = StructuralLayoutValidator.FloorAtLevelCovers(l.Start.X, l.Start.Y,
                topZ, halfDiag, _members, _realFloorOutlines, _floors);
            // When the floor above is known not to reach the position, the copy is not placed.
            if (landing == false)
            {
                // No floor above the position: the continuation stops here.
                Skip(string.Format("the floor at z = {0} does not reach its position, so it ends here", PlacementCommon.R(topZ)));
                return null;
            }
            // Same footprint, size and orientation as the member it repeats.
            var probe = new PlacedMember
            {
                Type = PlacedMemberType.Column,
                WidthM = l.WidthM, DepthM = l.DepthM, SizeM = l.SizeM,
                Material = l.Material, RotationDeg = l.RotationDeg,
                Start = new Vec3(l.Start.X, l.Start.Y, baseZ),
                End = new Vec3(l.Start.X, l.Start.Y, topZ),
                Tag = PlacementCommon.UniqueColumnTag(_members, PlacementCommon.Tag(l) + "^"),
                Reason = reason,
            };
            if (FitRepeated(_ctx, probe, l, _stairs, _stairInfo))
                return probe;
            // Blocked by an opening: slide along the wall, out of its span.
            if (ClearOfOpening(l, probe, topZ))
                return probe;
            // The floor above is not known to cover the position: drop the repeat.
            if (landing != true)
            {
                Skip(string.Format("no wall of that storey stands at its position and no floor is defined at z = {0} yet",
                    PlacementCommon.R(topZ)));
                return null;
            }
            // Any other blocker drops the repeat, unless the column is essential and only a door
            // or window is in the way.
            string blocker = PlacementRules.NewColumnBlocker(_ctx, probe, _stairs, _stairInfo, false);
            if (blocker != null)
            {
                string keptWhy = EssentialColumns.Why(_ctx, probe);
                // An essential column is kept in place only if removing every opening would clear
                // all blockers. Any other rule still drops it.
                if (keptWhy != null && OnlyADoorOrWindowInTheWay(probe))
                {
                    // An essential column blocked only by a door or window: kept in the same
                    // position and flagged.
                    probe.Reason = "continues column " + PlacementCommon.Tag(l) + " of the storey below at the same position "
                        + "although " + blocker + ": no valid position within "
                        + string.Format("{0} m clears it, and it cannot be dropped — {1} (added automatically; {2})",
                            PlacementCommon.R(MaxRepeatSlideM), keptWhy, "kept for review");
                    return probe;
                }
                Skip(blocker + (keptWhy != null ? ", although " + keptWhy : "") + " — flagged for review");
                return null;
            }
            // Reached when no rule blocks the column but FitRepeated failed. That happens when
            // flushing moved it more than 0.3 or NewColumnFits rejected it. The column is then
            // kept at the source position and flagged.
            probe.Reason = "continues column " + PlacementCommon.Tag(l) + " of the storey below at the same position under "
                + "the floor above — no wall of this storey stands there, and the load path takes "
                + "priority over the wall layout (added automatically; flagged for review)";
            return probe;
        }

        /// <summary>True when the blocker at the source position is an opening ("it would stand
        /// in a ...") and the repeat can slide along a wall, within <see cref="MaxRepeatSlideM"/>
        /// m, to a position the floor above does not leave uncovered; sets the probe's position
        /// and reason.</summary>
        private bool ClearOfOpening(PlacedMember l, PlacedMember probe, double topZ)
        {
            string blocker = PlacementRules.NewColumnBlocker(_ctx, probe, _stairs, _stairInfo, false);
            // This depends on the wording of PlacementRules.NewColumnBlocker. Only a message that
            // starts with "it would stand in a" counts as an opening and allows a slide. Any other
            // blocker goes on to the checks in RepeatUp.
            if (blocker == null || !blocker.StartsWith("it would stand in a", StringComparison.Ordinal))
                return false;
            if (SlideRepeated(_ctx, probe, l, _stairs, _stairInfo, (x, y) => StructuralLayoutValidator
                    .FloorAtLevelCovers(x, y, topZ, Math.Max(l.WidthM, l.DepthM) * 0.5, _members,
                        _realFloorOutlines, _floors) != false) is double slid)
            {
                probe.Reason = "continues column " + PlacementCommon.Tag(l) + " of the storey below, slid "
                    + PlacementCommon.R(slid) + " m along its wall because " + blocker + " at the same position — "
                    + "it bears on the beam or wall under it there (added automatically; flagged for review)";
                return true;
            }
            return false;
        }

        /// <summary>True when a door or window conflicts with the column and, without the
        /// openings, no rule would stop it.</summary>
        private bool OnlyADoorOrWindowInTheWay(PlacedMember probe)
        {
            if (!_ctx.Ops.Any(o => StructuralLayoutValidator.ColumnConflictsWithOpening(
                    probe, probe.Start.X, probe.Start.Y, o.Item1, o.Item2)))
                return false;
            // The same rule context is used with an empty opening list, so any remaining blocker
            // is something other than a door or window.
            var noOps = new PlacementContext
            {
                Members = _ctx.Members, Walls = _ctx.Walls,
                Outlines = _ctx.Outlines, Frames = _ctx.Frames,
                Ops = new List<(StructuralLayoutValidator.WallOpening, StructuralLayoutValidator.WallLine?)>(),
                MinSpacingM = _ctx.MinSpacingM, Corners = _ctx.Corners,
            };
            return PlacementRules.NewColumnBlocker(noOps, probe, _stairs, _stairInfo, false) == null;
        }

        /// <summary>True when the repeat was kept in place although a door or window is in the way.</summary>
        private static bool Kept(PlacedMember probe)
            => probe.Reason != null && probe.Reason.StartsWith("continues column")
                && probe.Reason.Contains(" at the same position although ");

        private static bool Slid(PlacedMember probe)
            => probe.Reason != null && probe.Reason.StartsWith("continues column")
                && probe.Reason.Contains(", slid ");

        /// <summary>
        /// Where, Added, Kept and Slid read the wording of probe.Reason, so the phrases "continues
        /// column", ", slid " and " at the same position although " set in RepeatUp and
        /// ClearOfOpening must stay as they are. A reason that does not start with "continues
        /// column" is the caller's text, which means the repeat fitted at the source position.
        /// </summary>
        private static string Where(PlacedMember probe) => Slid(probe)
            ? "" : ": the same position on every floor";

        private static string Added(PlacedMember probe) => probe.Reason == null
                || !probe.Reason.StartsWith("continues column") ? ""
                : Kept(probe) ? " — kept in the same position although a door or window is in the way: it cannot be dropped, flagged for review"
                : Slid(probe) ? string.Format(": slid along its wall to ({0}, {1}), clear of a door or window — flagged for review",
                    PlacementCommon.R(probe.Start.X), PlacementCommon.R(probe.Start.Y))
                : " — no wall of this storey stands there: flagged for review";

        /// <summary>Places a repeat (already sized, tagged and worded) where its source stands,
        /// flushed onto the walls there. A rotated repeat is checked as it stands. Returns true
        /// when the flushed position stays within 0.3 of the source and the placement rules
        /// accept it; then the probe takes that position.</summary>
        private static bool FitRepeated(PlacementContext ctx, PlacedMember probe,
            PlacedMember source, IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        {
            // A rotated repeat is not flushed onto walls and is checked where it stands.
            if (StructuralLayoutValidator.IsRotated(probe))
                return PlacementRules.NewColumnFits(ctx, probe, stairs, stairInfo, true);
            var here = new PlacedMember
            {
                Type = PlacedMemberType.Column, WidthM = probe.WidthM, DepthM = probe.DepthM,
                Start = new Vec3(probe.Start.X, probe.Start.Y, probe.Start.Z),
                End = new Vec3(probe.End.X, probe.End.Y, probe.End.Z),
            };
            // Only a bare copy with the same size is flushed. Only its end points are passed back
            // to the probe on success.
            ColumnMover.FlushOntoWalls(here, ctx.Frames, ctx.Outlines, ctx.Walls, null, null);
            if (StructuralLayoutValidator.Dist2(here.Start, source.Start) > 0.3)
                return false;
            if (!PlacementRules.NewColumnFits(ctx, here, stairs, stairInfo, true))
                return false;
            // The probe moves only when both checks pass.
            probe.Start = here.Start;
            probe.End = here.End;
            return true;
        }

        /// <summary>Slides a column repeat of <paramref name="source"/> along the walls near it,
        /// up to <see cref="MaxRepeatSlideM"/> m from the source position, to the nearest
        /// position, flushed onto its wall, that the floor above still covers
        /// (<paramref name="covered"/>) and that no rule forbids; sets <paramref name="probe"/>'s
        /// position and returns the slide distance, or null when none fits.</summary>
        internal static double? SlideRepeated(PlacementContext ctx, PlacedMember probe, PlacedMember source,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            Func<double, double, bool> covered)
        {
            // Sliding is not tried for rotated columns or when there are no walls or frames.
            if (StructuralLayoutValidator.IsRotated(probe) || ctx.Walls == null || ctx.Frames.Count == 0)
                return null;
            (PlacedMember member, double dist)? best = null;
            double hw = probe.WidthM, hd = probe.DepthM;
            PlacedMember Col(double x, double y)
            {
                return new PlacedMember
                {
                    Type = PlacedMemberType.Column, WidthM = hw, DepthM = hd,
                    Start = new Vec3(x, y, probe.Start.Z),
                    End = new Vec3(x, y, probe.End.Z),
                };
            }
            PlacedMember atSource = Col(source.Start.X, source.Start.Y);
            foreach (StructuralLayoutValidator.WallLine w in NearbyWalls(ctx, atSource, source))
            {
                double dx = w.B.X - w.A.X, dy = w.B.Y - w.A.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // Walls of near-zero length have no direction and are skipped.
                if (len < 1e-6)
                    continue;
                double ux = dx / len, uy = dy / len;
                // only walls the column's long side runs along: its half-extent along the wall
                // must not be the smaller one
                if (StructuralLayoutValidator.ColumnHalfExtent(atSource, ux, uy) + 1e-6
                    < StructuralLayoutValidator.ColumnHalfExtent(atSource, -uy, ux))
                    continue;
                // These give the source's signed offset across the wall and its distance along it
                // from A. Example: wall (0,0)-(4,0), thickness 0.2, source (1, 0.1). Then off =
                // 0.1 and along = 1. At s = -1.2, a = -0.2 lies outside -0.1..4.1 and is skipped.
                // At s = -1.1 the candidate is (-0.1, 0.1).
                double off = (source.Start.X - w.A.X) * -uy + (source.Start.Y - w.A.Y) * ux;
                double along = (source.Start.X - w.A.X) * ux + (source.Start.Y - w.A.Y) * uy;
                // The scan runs in 0.05 m steps from -1.2 to +1.2 m along the wall, which gives 49
                // candidates per wall. The 1e-9 keeps the last step at +1.2 even when the summed
                // steps drift slightly.
                for (double s = -MaxRepeatSlideM; s <= MaxRepeatSlideM + 1e-9; s += 0.05)
                {
                    double a = along + s;
                    // Positions beyond the wall ends, extended by half the wall thickness, are
                    // skipped.
                    if (a < -w.ThicknessM * 0.5 || a > len + w.ThicknessM * 0.5)
                        continue;
                    // The offset is clamped to half the wall thickness, so each candidate starts
                    // inside the wall band before it is flushed.
                    PlacedMember p = Col(w.A.X + ux * a - uy * Math.Max(-w.ThicknessM * 0.5, Math.Min(w.ThicknessM * 0.5, off)),
                                         w.A.Y + uy * a + ux * Math.Max(-w.ThicknessM * 0.5, Math.Min(w.ThicknessM * 0.5, off)));
                    ColumnMover.FlushOntoWalls(p, ctx.Frames, ctx.Outlines, ctx.Walls, null, null);
                    double d = StructuralLayoutValidator.Dist2(p.Start, source.Start);
                    // The distance is taken after flushing, which can move the point beyond the
                    // slide limit. The cheap distance test comes before the cover and rule checks.
                    // A strict "<" keeps the first candidate on ties, so host walls, which
                    // NearbyWalls yields first, win.
                    if (d > MaxRepeatSlideM || best != null && d >= best.Value.dist)
                        continue;
                    if (!covered(p.Start.X, p.Start.Y) || !PlacementRules.NewColumnFits(ctx, p, stairs, stairInfo, true))
                        continue;
                    best = (p, d);
                }
            }
            if (best == null)
                return null;
            // Only the best position's end points are copied back to the probe.
            probe.Start = best.Value.member.Start;
            probe.End = best.Value.member.End;
            return best.Value.dist;
        }

        private static IEnumerable<StructuralLayoutValidator.WallLine> NearbyWalls(
            PlacementContext ctx, PlacedMember p, PlacedMember source)
        {
            // Walls the column already stands in are yielded first. SlideRepeated keeps the first
            // of two equally near positions, so those walls are preferred.
            List<StructuralLayoutValidator.WallLine> hosts = StructuralLayoutValidator.WallsColumnStandsIn(p, ctx.Walls);
            foreach (StructuralLayoutValidator.WallLine h in hosts)
                yield return h;
            // Other walls qualify only if they are on the column's storey and lie within the slide
            // limit of the source.
            foreach (StructuralLayoutValidator.WallLine w in ctx.Walls)
                if (!hosts.Contains(w) && StructuralLayoutValidator.WallOnColumnStorey(w, p)
                    && StructuralLayoutValidator.DistanceToSegment(source.Start, w.A, w.B) <= MaxRepeatSlideM)
                    yield return w;
        }
    }
}
