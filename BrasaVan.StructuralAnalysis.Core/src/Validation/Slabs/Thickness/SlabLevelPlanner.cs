using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using static BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Thickness
{
    /// <summary>The level view: slabs on one level planned together, so a
    /// level takes one thickness, or meets its neighbour flush across a joint
    /// no beam carries.</summary>
    internal static class SlabLevelPlanner
    {
        const double Tolerance = 1e-6;
        const double MinSpanM = 0.0001;

        /// <summary>"one_per_level" matches every slab to the thickest.
        /// Any other mode allows one thickness per level but ends on a beam:
        /// the level thickens to the one most of its slabs need (never above
        /// the thickest truly needed), and an unbeamed joint is raised rather
        /// than stepped. A thickness change is only ever right on a beam.</summary>
        public static List<SlabThickness.Planned> Plan(IReadOnlyList<PlacedMember> members,
            IReadOnlyList<WallLine> walls, SlabSystemRule rule, string? levelMode,
            ICollection<PlacedMember> keep)
        {
            rule = rule ?? SlabThicknessFormula.Solid;
            string mode = SlabThickness.NormalizeMode(levelMode);
            var planned = new List<SlabThickness.Planned>();
            if (members == null) return planned;
            // Only slabs off grade with an outline of three or more points are planned.
            planned.AddRange(members.Where(IsSlabWithOutline)
                .Select(slab => RequiredFor(slab, members, walls, rule, keep)));

            var beams = members.Where(m => m.Type == PlacedMemberType.Beam).ToList();
            var columns = members.Where(m => m.Type == PlacedMemberType.Column).ToList();

            // A single-slab level has nothing to match, so it keeps its own target.
            foreach (var level in Levels(planned, p => p.Slab.ElevationZ)
                         .Where(l => l.Count >= 2))
            {
                if (mode == "one_per_level")
                {
                    // one per level: match the whole level to its thickest.
                    MatchThickest(level, p => !IsKept(keep, p.Slab));
                    continue;
                }
                // one per level, ending on a beam: the level's thickness changes
                // only on a beam, and every slab is at least what it needs.
                RaiseToDominantThickness(level, p => !IsKept(keep, p.Slab));
                RaiseAcrossJointsWithoutBeam(level, p => !IsKept(keep, p.Slab),
                    beams, columns, walls);
            }

            return planned;
        }

        public static bool IsKept(ICollection<PlacedMember> keep, PlacedMember slab)
        {
            return keep != null && keep.Contains(slab);
        }

        /// <summary>
        /// Sorts by elevation and opens a new level when an item sits more than 0.3 m above the
        /// level's lowest item, not above the previous one: 0, 0.2 and 0.35 split into {0, 0.2} and
        /// {0.35}. Empty input gives no levels.
        /// </summary>
        public static List<List<T>> Levels<T>(IEnumerable<T> items, Func<T, double> elevation)
        {
            var levels = new List<List<T>>();
            double current = double.NaN;
            foreach (var item in items.OrderBy(elevation))
            {
                if (levels.Count == 0 || elevation(item) - current > 0.3)
                {
                    levels.Add(new List<T>());
                    current = elevation(item);
                }
                levels[levels.Count - 1].Add(item);
            }
            return levels;
        }

        static bool IsSlabWithOutline(PlacedMember m)
        {
            return !m.OnGrade && m.Type == PlacedMemberType.Slab
                   && m.Outline != null && m.Outline.Count >= 3;
        }

        static SlabThickness.Planned RequiredFor(PlacedMember slab, IReadOnlyList<PlacedMember> members,
            IReadOnlyList<WallLine> walls, SlabSystemRule rule, ICollection<PlacedMember> keep)
        {
            string basis;
            double span = SlabSpans.Governing(slab, members, walls, rule, out basis);
            string cantileverAt = "";
            double cantilever = rule.CantileverDivisor > 0
                ? SlabSpans.Cantilever(slab, members, walls, out cantileverAt)
                : 0;
            // With no measurable span and no overhang, the slab's present thickness stands as its
            // requirement.
            double required = span > MinSpanM || cantilever > 0
                ? SlabThicknessFormula.RequiredM(span, rule, cantilever)
                : slab.ThicknessM;
            return new SlabThickness.Planned
            {
                Slab = slab, SpanM = span, Basis = basis,
                CantileverM = cantilever, CantileverAt = cantileverAt,
                RequiredM = required, TargetM = IsKept(keep, slab) ? slab.ThicknessM : required
            };
        }

        static void MatchThickest(List<SlabThickness.Planned> level, Func<SlabThickness.Planned, bool> isFree)
        {
            // Kept slabs count here too, so a kept thick slab sets the level. A level here holds
            // at least two slabs, so First always finds one.
            var thickest = level.OrderByDescending(p => p.TargetM).First();
            foreach (var p in level.Where(isFree).Where(p => thickest.TargetM > p.TargetM + Tolerance))
            {
                p.TargetM = thickest.TargetM;
                p.Why = "one thickness per level: the level takes " + SlabCommon.Mm(thickest.TargetM)
                        + " mm, the thickest any of its slabs needs (" + SlabCommon.Tag(thickest.Slab) + ")";
            }
        }

        /// <summary>The level's one thickness is the one most of its slabs
        /// need (the largest area at each thickness, ties to the thicker).
        /// A slab whose own span needs more is thicker still.</summary>
        static void RaiseToDominantThickness(List<SlabThickness.Planned> level, Func<SlabThickness.Planned, bool> isFree)
        {
            // Thicknesses are grouped to 0.1 mm and weighed by summed slab area, kept slabs
            // included. 30 m² at 0.20 m outweighs 20 m² at 0.25 m, so 0.20 wins and the 0.25 slab
            // stays thicker.
            double dominant = level.GroupBy(p => Math.Round(p.TargetM, 4))
                .Select(g => new { thickness = g.Key, area = g.Sum(p => SlabCommon.Area(p.Slab)) })
                .OrderByDescending(k => k.area)
                .ThenByDescending(k => k.thickness)
                .First().thickness;
            // This only raises; a slab already above the dominant thickness keeps its own.
            foreach (var p in level.Where(isFree).Where(p => dominant > p.TargetM + Tolerance))
            {
                p.TargetM = dominant;
                p.Why = "raised to the level's thickness, " + SlabCommon.Mm(dominant)
                        + " mm — the thickness most of the level needs (one thickness per level; only a slab"
                        + " whose own span needs more is thicker, and only where beams bound it)";
            }
        }

        /// <summary>Two slabs that meet along a join no beam carries must be
        /// flush: the thinner is raised up to the other, repeatedly, until no
        /// such joint steps. A thickness change is only ever right on a
        /// beam.</summary>
        static void RaiseAcrossJointsWithoutBeam(List<SlabThickness.Planned> level, Func<SlabThickness.Planned, bool> isFree,
            List<PlacedMember> beams, List<PlacedMember> columns, IReadOnlyList<WallLine> walls)
        {
            var bySlab = level.ToDictionary(p => p.Slab);
            // Joints on a beam are dropped, since a step is allowed there.
            var joints = SlabJoints.Find(level.Select(p => p.Slab).ToList(), beams, columns, walls)
                .Where(j => !j.OnBeam).ToList();
            // Raises only copy an existing target upward, so targets never fall and the loop
            // settles. The cap of one pass per slab, plus one, still ends it whatever the joint
            // order.
            for (int pass = 0; pass <= level.Count; pass++)   // bounded
            {
                bool raised = false;
                foreach (var joint in joints)
                    raised |= RaiseThinnerAcross(joint, bySlab, isFree);
                if (!raised) break;
            }
        }

        /// <summary>One joint: the thinner of its two slabs rises to the
        /// other (a change of thickness is only ever right on a beam).</summary>
        static bool RaiseThinnerAcross(SlabThickness.Joint joint, Dictionary<PlacedMember, SlabThickness.Planned> bySlab,
            Func<SlabThickness.Planned, bool> isFree)
        {
            var a = bySlab[joint.A];
            var b = bySlab[joint.B];
            // Equal within tolerance counts as flush, and returning false lets the passes stop.
            if (Math.Abs(a.TargetM - b.TargetM) < Tolerance) return false;
            var thinner = a.TargetM < b.TargetM ? a : b;
            var other = ReferenceEquals(thinner, a) ? b : a;
            // A kept slab is never raised, so its joint stays stepped. Returning false keeps that
            // joint from holding the loop open.
            if (!isFree(thinner)) return false;
            thinner.TargetM = other.TargetM;
            thinner.Why = "raised to " + SlabCommon.Mm(other.TargetM) + " mm to match " + SlabCommon.Tag(other.Slab)
                          + " — they meet at " + SlabCommon.Pt(joint.From) + "–" + SlabCommon.Pt(joint.To)
                          + " with no beam under the joint, and a slab's thickness may change only on a beam";
            return true;
        }
    }
}
