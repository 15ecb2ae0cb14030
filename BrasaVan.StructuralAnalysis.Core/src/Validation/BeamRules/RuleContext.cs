using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;
using Wall = BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.WallLine;

namespace BrasaVan.StructuralAnalysis.Core.Validation.BeamRules
{
    /// <summary>The working set the beam rules share: the live members, the model's walls and slab outlines, and the keep-set of locked members. Beams added while a run goes on are part of the members, so the next rule's beams frame into them.</summary>
    internal sealed class RuleContext
    {
        /// <summary>
        /// May be null; Locked is then false for every member.
        /// </summary>
        private readonly ICollection<PlacedMember> _keep;
        /// <summary>
        /// Null means no column is ignored.
        /// </summary>
        private HashSet<PlacedMember> _ignored;
        // the stair regions carved per run, one entry per stair void
        private readonly Dictionary<StructuralLayoutValidator.VerticalVoid, List<PlanBox>> _stairOpenings = new Dictionary<StructuralLayoutValidator.VerticalVoid, List<PlanBox>>();

        /// <summary>
        /// The lists are stored as given, not copied: Members is the caller's own list.
        /// </summary>
        public RuleContext(List<PlacedMember> members, IReadOnlyList<Wall> walls, List<List<Vec3>> outlines,
            IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids, ICollection<PlacedMember> keep,
            IReadOnlyList<CantileverRegion> cantilevers = null)
        { Members = members; Walls = walls; Outlines = outlines; Voids = voids; Cantilevers = cantilevers; _keep = keep; }

        /// <summary>The live members of the model.</summary>
        public List<PlacedMember> Members { get; }

        /// <summary>The slab outlines of the model.</summary>
        public List<List<Vec3>> Outlines { get; }

        /// <summary>The vertical voids of the model — stairwells, shafts and other openings an upper slab must not stand over.</summary>
        public IReadOnlyList<StructuralLayoutValidator.VerticalVoid> Voids { get; }

        /// <summary>The cantilevered parts of the plan — slab-only overhangs beyond the outer ring.</summary>
        public IReadOnlyList<CantileverRegion> Cantilevers { get; }

        /// <summary>The beams of the model that have both ends.</summary>
        public List<PlacedMember> Beams => Members.Where(m => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
        /// <summary>
        /// Beams, Columns and Slabs each build a new list from Members on every read. A list a
        /// caller holds does not see members added after it was taken.
        /// </summary>
        public List<PlacedMember> Columns => Members.Where(m => m.Type == PlacedMemberType.Column && m.Start != null
            && (_ignored == null || !_ignored.Contains(m))).ToList();

        /// <summary>Mark columns as left out of <see cref="Columns"/>. Keyed by reference — callers pass columns of this context's own member list. Cleared by passing null.</summary>
        public void Ignore(IEnumerable<PlacedMember> columns) => _ignored = columns == null ? null : new HashSet<PlacedMember>(columns);
        /// <summary>
        /// Slabs on grade and outlines of fewer than three points are never returned.
        /// </summary>
        public List<PlacedMember> Slabs => Members.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && m.Outline != null && m.Outline.Count >= 3).ToList();

        /// <remarks>Locked: the placement has approved this member. Other rules must not remove or change it.</remarks>
        public bool Locked(PlacedMember member) => _keep != null && _keep.Contains(member);

        /// <summary>The regions a stair's hole plus its required support margin carve out of an upper slab — computed once per stair per run.</summary>
        public List<PlanBox> StairOpening(StructuralLayoutValidator.VerticalVoid stairVoid)
        {
            // Cached per void on first request. The region is built from Members as they stand at
            // that moment.
            if (!_stairOpenings.TryGetValue(stairVoid, out var region))
                _stairOpenings[stairVoid] = region = StructuralLayoutValidator.StairOpeningRegion(stairVoid.Corners, stairVoid.Stair, Members);
            return region;
        }

        /// <summary>The model's wall lines.</summary>
        public IReadOnlyList<Wall> Walls { get; }

        public bool FrameAlongWalls { get; set; }

        public bool WholeOpeningEdges { get; set; }

        /// <summary>A fresh tag for a member the rules add: the prefix, a running count and the owner's tag.</summary>
        public string NextTag(string prefix, PlacedMember owner) => NextTag(prefix, StructuralLayoutValidator.Tag(owner));
        /// <summary>
        /// One counter serves every prefix, so tags stay unique within a context. With prefix "WB",
        /// count 7 and owner "S2" the tag is "WB7-S2".
        /// </summary>
        public string NextTag(string prefix, string owner) => string.Format("{0}{1}-{2}", prefix, ++_added, owner);
        private int _added;
    }
}
