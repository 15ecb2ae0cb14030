using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// A column with no slab or column at its top, or no structure at its base, is not a
    /// column at all — it floats.
    ///
    /// <para>A column with nothing at its top is first cut back to the highest floor over it,
    /// if there is one. Otherwise it is <b>removed</b>, and the pass repeats until nothing
    /// changes. Columns the caller passes in <c>keep</c> are never judged. Foundations whose
    /// column is gone are removed as well.</para>
    /// </summary>
    public static class UnsupportedColumns
    {
        /// <summary>
        /// Reports one change: the tag of the affected member and what was done to it.
        /// </summary>
        public sealed class Action
        {
            public string Member { get; set; } = "";
            public string What { get; set; } = "";
        }

        /// <param name="toplessOnly">
        /// Judge only the columns whose <b>top</b> is unsupported, and leave the foundations
        /// they leave behind alone.</param>
        public static List<Action> Remove(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors,
            ICollection<PlacedMember> keep, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo = null,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls = null, bool toplessOnly = false)
        {
            var result = new List<Action>();
            // A null member list yields no actions. A null floors list leaves only slab members to
            // count as slabs.
            if (members == null) return result;
            // `keep` : placed members the caller does not judge at all. `toplessOnly` : judge only
            // columns with nothing on top.
            bool Pinned(PlacedMember m) => keep != null && keep.Contains(m);

            bool changed;
            // The pass repeats because removing or shortening a column can change whether columns
            // judged earlier in the same pass are still supported, for example one whose top
            // carried the removed column. A null keep pins nothing.
            do
            {
                changed = false;
                var columns = Columns(members);
                // Bottom-most first : a column is judged, and possibly removed, before one stacked on top of it.
                foreach (var col in columns.Where(c => !Pinned(c)).OrderBy(ColumnQueries.Bottom).ToList())
                {
                    var unsupported = Why(col, members, floors, stairInfo);
                    if (unsupported == null)
                        continue;

                    var topSupported = HasSlabAtTop(col, members, floors, stairInfo) || HasColumnOnTop(col, members);
                    // With toplessOnly set, a column that fails only at its base is left in place.
                    if (toplessOnly && topSupported)
                        continue;

                    // A column with nothing at its top is cut back to the highest floor over it, if any.
                    var top = ColumnQueries.Top(col);

                    // Only a column whose top is unsupported is cut back. If its base is also
                    // unsupported, the continue defers that to the next pass, which judges the
                    // shortened column again and may remove it then.
                    if (!topSupported
                        && ColumnQueries.TryCutBackTop(col, members, floors, walls,
                               p => HasSlabAtTop(p, members, floors, stairInfo) || HasColumnOnTop(p, members),
                               out var trueTop))
                    {
                        changed = true;
                        result.Add(new Action
                        {
                            Member = StructuralLayoutValidator.Tag(col),
                            What = $"cut back from z = {R(top)} to z = {R(trueTop)}: no slab at its top, the floor at z = {R(trueTop)} is the highest over it"
                        });
                        continue;
                    }

                    // The caller's list is changed in place, and later checks in this pass already
                    // see the column as gone.
                    members.Remove(col);
                    changed = true;
                    result.Add(new Action { Member = StructuralLayoutValidator.Tag(col), What = "removed: " + unsupported });
                }
            } while (changed);

            // In topless mode, foundations are left alone even when their column was removed.
            if (toplessOnly)
                return result;

            // Columns are gathered after every removal, so a foundation is judged against the
            // columns that survived.
            var remaining = Columns(members);
            // ToList takes a snapshot, because members.Remove inside the loop would otherwise
            // change the sequence being enumerated.
            foreach (var m in members.Where(m => m.Type == PlacedMemberType.Foundation && !Pinned(m)).ToList())
            {
                // A wall's foundation, or one that still has its column, stays.
                if (m.ColumnTag == "(wall)" || FoundationResolver.ColumnOf(m, remaining) != null)
                    continue;
                members.Remove(m);
                // A foundation with no ColumnTag is reported as "(untagged)".
                result.Add(new Action { Member = StructuralLayoutValidator.Tag(m), What = "removed with its column " + (m.ColumnTag ?? "(untagged)") });
            }
            return result;
        }

        /// <summary>Why a column rests on neither a floor nor engineering below — or null if it rests on one.</summary>
        internal static string Why(PlacedMember c, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo = null)
        {
            // A column without both end points counts as supported and is never removed. Columns()
            // already filters such columns out of the main loop.
            if (c.Start == null || c.End == null) return null;
            // The top is checked before the base, so a column missing both reports the top as the
            // reason.
            if (!HasSlabAtTop(c, members, floors, stairInfo) && !HasColumnOnTop(c, members))
                return "no slab at its top (z = " + R(ColumnQueries.Top(c)) + ") — every column ends under a slab";
            if (BaseSupport(c, members) == null)
                return "no structural support at its base (z = " + R(ColumnQueries.Bottom(c)) + ") — no isolated foundation, no column below and no beam carrying it";
            return null;
        }

        /// <summary>True for a column with neither a slab nor another column at its top.</summary>
        internal static bool CarriesNothing(PlacedMember c, IReadOnlyList<PlacedMember> members)
            => c.Start != null && c.End != null && !HasSlabAtTop(c, members, null, null) && !HasColumnOnTop(c, members);

        /// <summary>True when a slab or a stair landing covers the column's top, or when the layout
        /// holds no slab at all (an ad hoc layout is not rejected).</summary>
        internal static bool HasSlabAtTop(PlacedMember c, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo = null)
        {
            var top = SlabAtTop(c, members, floors);
            // A landing counts even when slab footprints exist but none reaches the column.
            if (top == true || OnLanding(c, stairInfo)) return true;
            // No footprint anywhere reaches this column (an ad hoc layout): do not reject.
            return top == null && !AnySlab(members, floors);
        }

        /// <summary>Is there a slab at the TOP of this column?
        /// <b>yes</b>, <b>no</b> — footprints exist but none reaches the column — or <b>null</b>: no
        /// footprint reaches the column's level at all (an ad-hoc layout).</summary>
        internal static bool? SlabAtTop(PlacedMember c, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors)
            => StructuralLayoutValidator.FloorAtLevelCovers(c.Start.X, c.Start.Y, ColumnQueries.Top(c),
                Math.Max(c.WidthM, c.DepthM) * 0.5, members, null, floors);

        /// <summary>True when a stair landing at the column's top level covers or reaches the column.</summary>
        private static bool OnLanding(PlacedMember c, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo)
        {
            if (stairInfo == null) return false;
            var p = new Vec3(c.Start.X, c.Start.Y, ColumnQueries.Top(c));
            // The reach is half the larger plan dimension, so a 0.4 × 0.6 column reaches 0.3 from
            // its centre.
            var reach = Math.Max(c.WidthM, c.DepthM) * 0.5;
            // Null stairs, null landings and outlines with fewer than three points are skipped.
            return stairInfo.Where(s => s?.Landings != null).SelectMany(s => s.Landings)
                .Any(l => l?.Outline != null && l.Outline.Count >= 3
                       && Math.Abs(l.TopZ - p.Z) <= 0.30000099999999996
                       && (StructuralLayoutValidator.PointInPolygon(p, l.Outline)
                           || StructuralLayoutValidator.DistanceToPolygonEdge(p, l.Outline) <= reach));
        }

        /// <summary>True when <b>any</b> slab or floor footprint with an outline is in the layout.</summary>
        private static bool AnySlab(IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.FloorFootprint> floors)
            => members.Any(m => m.Type == PlacedMemberType.Slab && m.Outline != null && m.Outline.Count >= 3)
            || (floors != null && floors.Any(f => f.Outline != null && f.Outline.Count >= 3));

        /// <summary>A column stacked on it: another column whose base is at its top.</summary>
        private static bool HasColumnOnTop(PlacedMember c, IReadOnlyList<PlacedMember> members)
            => Columns(members).Any(o => !ReferenceEquals(o, c)
            && Math.Abs(ColumnQueries.Bottom(o) - ColumnQueries.Top(c)) <= 0.30000099999999996
                      && StructuralLayoutValidator.Dist2(o.Start, c.Start) <= 0.3);

        /// <summary>The structural member a column bottoms on, or null: an isolated foundation, the column it is stacked
        /// on, or a beam that runs under its base.</summary>
        internal static string BaseSupport(PlacedMember c, IReadOnlyList<PlacedMember> members)
        {
            var columns = Columns(members);
            // Support is looked for as a foundation, then a column below, then a beam, and the
            // first one found is the one reported.
            var foot = members.FirstOrDefault(f => f.Type == PlacedMemberType.Foundation && ReferenceEquals(FoundationResolver.ColumnOf(f, columns), c));
            if (foot != null) return "foundation " + StructuralLayoutValidator.Tag(foot);

            var below = ColumnPlacementResolver.ColumnBelow(c, members);
            if (below != null) return "column " + StructuralLayoutValidator.Tag(below) + " below";

            var baseZ = ColumnQueries.Bottom(c);
            // A beam carries the column when its level is within the vertical tolerance of the
            // base and it passes within 0.3 of the column's start point in plan.
            var beam = members.FirstOrDefault(b => b.Type == PlacedMemberType.Beam && b.Start != null && b.End != null
                   && Math.Abs(StructuralLayoutValidator.BeamZ(b) - baseZ) <= 0.30000099999999996
                   && StructuralLayoutValidator.DistanceToSegment(c.Start, b.Start, b.End) <= 0.3);
            return beam != null ? "beam " + StructuralLayoutValidator.Tag(beam) + " at its base" : null;
        }

        private static List<PlacedMember> Columns(IEnumerable<PlacedMember> members)
            => members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null && m.End != null).ToList();

        /// <summary>
        /// Rounds only for messages, so 3.14159 appears as 3.142.
        /// </summary>
        private static double R(double v) => Math.Round(v, 3);
    }
}
