/*
 * Holds a cantilevered slab's depth, outline, free edges and back edges, and answers placement
 * checks against them. A root corner of a wall-carrying region, lying within 1.2 of a wall edge
 * end, needs a column starting near it on the back line.
 */
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs
{
    public sealed class CantileverRegion
    {
        public double DepthM { get; init; }
        public bool CarriesWalls { get; init; }
        /// <summary>
        /// A depth of exactly 1.55 does not require cantilever beams; only greater depths do.
        /// </summary>
        public bool NeedsCantileverBeams => DepthM > 1.55;

        /// <summary>
        /// Root corners must lie within 0.05 of a back edge, much tighter than the 0.5 back-line
        /// tolerance.
        /// </summary>
        public bool IsRoot(Vec3 corner) => BackEdges.Any(e => StructuralLayoutValidator.DistanceToSegment(corner, e.A, e.B) <= 0.05);
        public bool OnBackLine(Vec3 p) => BackEdges.Any(e => StructuralLayoutValidator.DistanceToSegment(p, e.A, e.B) <= 0.5);

        public bool NeedsRootColumn(Vec3 corner) => CarriesWalls && IsRoot(corner)
            && FreeEdges.Any(e => e.Wall && (StructuralLayoutValidator.Dist2(e.A, corner) <= 1.2 || StructuralLayoutValidator.Dist2(e.B, corner) <= 1.2));

        /// <summary>
        /// Columns with a null Start never count, and each match must also lie on the back line.
        /// </summary>
        public bool HasRootColumn(Vec3 corner, IEnumerable<PlacedMember> columns) => columns.Any(c =>
            c.Start != null && StructuralLayoutValidator.Dist2(c.Start, corner) <= 1.2 && OnBackLine(c.Start));
        public PlacedMember Slab { get; init; }
        public List<Vec3> Outline { get; init; } = new List<Vec3>();
        public List<(Vec3 A, Vec3 B, bool Wall)> FreeEdges { get; init; } = new List<(Vec3, Vec3, bool)>();
        public List<(Vec3 A, Vec3 B)> BackEdges { get; init; } = new List<(Vec3, Vec3)>();
    }
    }
