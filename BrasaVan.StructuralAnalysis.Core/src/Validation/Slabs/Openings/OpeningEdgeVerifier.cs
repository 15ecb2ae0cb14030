using BrasaVan.StructuralAnalysis.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;

/// <summary>
/// Proves, for every opening that needs framing, that each of its edges runs along a load-bearing
/// line — a beam at the slab's level, or a load-bearing wall carrying it — to within
/// <see cref="OpeningFraming.ToleranceM"/>.
/// </summary>
static class OpeningEdgeVerifier
{
    /// <summary>
    /// Area is measured on the hole's bounding box, in square metres, as NeedsFraming does.
    /// </summary>
    const double MinOpeningAreaM2 = 0.5;   // smaller holes need no framing
    /// <summary>
    /// This bounds the cross product of the two unit directions, so 0.02 allows about 1.1 degrees
    /// either way.
    /// </summary>
    const double ParallelTolerance = 0.02; // |sin|, ~1.1 degree
    /// <summary>
    /// Example: a 2 m edge needs at least 1.2 m of the support's length projected onto it.
    /// </summary>
    const double MinAlongShare = 0.6;      // the support must cover this much of the edge
    /// <summary>
    /// The wall thickness is floored at this before halving, so a wall of zero thickness still gets
    /// a 0.025 m band.
    /// </summary>
    const double MinWallHalfThicknessM = 0.05;

    /// <summary>Every opening of every suspended slab, checked against the beams at the slab's
    /// level and the load-bearing walls reaching up to it.</summary>
    public static List<OpeningFraming.EdgeCheck> Verify(
        IReadOnlyList<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        // Slabs on grade and outlines of fewer than three points are never checked, but every
        // suspended slab is kept for the recess test.
        var slabs = members.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade
            && m.Outline != null && m.Outline.Count >= 3).ToList();
        // A beam missing either end cannot form a support line, so it is dropped here.
        var beams = members.Where(m => m.Type == PlacedMemberType.Beam
            && m.Start != null && m.End != null).ToList();
        return slabs.SelectMany(s => Verify(s, slabs, beams, walls)).ToList();
    }

    public static List<OpeningFraming.EdgeCheck> Verify(PlacedMember slab,
        IReadOnlyList<PlacedMember> slabs, IReadOnlyList<PlacedMember> beams,
        IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
    {
        var checks = new List<OpeningFraming.EdgeCheck>();
        if (slab.Holes == null || slab.Holes.Count == 0) return checks;
        // Supports depend only on the elevation, so they are gathered once per slab and shared by
        // all its holes.
        var dot = SupportsAt(slab.ElevationZ, beams, walls);
        foreach (var hole in slab.Holes)
        {
            if (!NeedsFraming(slab, hole, slabs)) continue;
            // Flips the normal by winding so it always points away from the opening into the slab;
            // the centre signs in EdgeClassifier rely on this.
            double g = StructuralLayoutValidator.SignedArea(hole) >= 0 ? -1 : 1;
            for (int i = 0; i < hole.Count; i++)
            {
                // Hole vertices are placed at the slab elevation; their own Z is ignored.
                var a = new Vec3(hole[i].X, hole[i].Y, slab.ElevationZ);
                // The modulo pairs the last vertex with the first to close the ring.
                var b = hole[(i + 1) % hole.Count];
                var e = new Vec3(b.X, b.Y, slab.ElevationZ);
                double length = SlabCommon.Len(a, e);
                // Edges shorter than 1 m are left out of the result, so they count as neither
                // framed nor unframed.
                if (length < 1d) continue;
                double ux = (e.X - a.X) / length, uy = (e.Y - a.Y) / length;
                checks.Add(new EdgeClassifier(slab, a, e, length, -uy * g, ux * g).Classify(dot));
            }
        }
        return checks;
    }

    static bool NeedsFraming(PlacedMember slab, List<Vec3>? hole, IReadOnlyList<PlacedMember> slabs)
    {
        if (hole == null || hole.Count < 3) return false;
        // Example: a 1.2 × 0.4 m hole passes the 1 m side test but has a box area of 0.48 m², so
        // it needs no framing.
        double width = hole.Max(p => p.X) - hole.Min(p => p.X);
        double depth = hole.Max(p => p.Y) - hole.Min(p => p.Y);
        if (Math.Max(width, depth) < 1d || width * depth < MinOpeningAreaM2) return false;
        // A hole that is a recess rather than a through opening is not framed.
        return !BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Recesses.RecessedAreas.IsRecessHole(slab, hole, slabs);
    }

    static List<Support> SupportsAt(double z, IEnumerable<PlacedMember> beams,
        IReadOnlyList<StructuralLayoutValidator.WallLine>? walls)
    {
        var sup = new List<Support>();
        // A beam counts at this level when its height is within 0.3 m of the slab elevation, above
        // or below.
        foreach (var b in beams)
            if (b.Start != null && b.End != null && Math.Abs(StructuralLayoutValidator.BeamZ(b) - z) <= 0.3)
            {
                // A beam with no positive width is taken as 250 mm wide, a half band of 0.125 m.
                double w = b.WidthM > 0 ? b.WidthM : 0.250;
                sup.Add(new Support(b.Start, b.End, w / 2, $"beam {SlabCommon.TypedTag(b)}", b));
            }
        // Walls may be null; only structural walls that reach the slab count.
        if (walls != null)
            foreach (var wall in walls)
                if (wall.IsStructural && StructuralLayoutValidator.WallReachesUpTo(wall, z))
                    sup.Add(new Support(wall.A, wall.B, Math.Max(wall.ThicknessM, MinWallHalfThicknessM) / 2,
                        $"the load-bearing wall ({SlabCommon.F(wall.A.X)}, {SlabCommon.F(wall.A.Y)})–({SlabCommon.F(wall.B.X)}, {SlabCommon.F(wall.B.Y)})", null));
        return sup;
    }

    /// <summary>One support band — a beam or load-bearing wall line with its half width;
    /// <see cref="OpeningEdgeVerifier.Support.Beam"/> is non-null exactly when
    /// <see cref="OpeningEdgeVerifier.Support.What"/> names a beam member.</summary>
    sealed record Support(Vec3 A, Vec3 B, double Half, string What, PlacedMember? Beam);

    /// <summary>
    /// Classifies one edge against every support. Its status only moves from Unframed to OffBeam to
    /// OnBeam, never back.
    /// </summary>
    sealed class EdgeClassifier
    {
        readonly OpeningFraming.EdgeCheck _edge;
        readonly Vec3 _start;
        readonly double _length;
        readonly double _ux, _uy;
        readonly double _nx, _ny;                  // the edge's outward normal, slab plane
        /// <summary>
        /// Holds a framing score while OnBeam and a near-miss distance while OffBeam; the step up
        /// to OnBeam overwrites it.
        /// </summary>
        double _best = double.MaxValue;            // best (nearest) support so far, for the report
        public EdgeClassifier(PlacedMember slab, Vec3 a, Vec3 b, double length, double nx, double ny)
        {
            _start = a; _length = length; _nx = nx; _ny = ny;
            _ux = (b.X - a.X) / length; _uy = (b.Y - a.Y) / length;
            _edge = new OpeningFraming.EdgeCheck { Slab = slab, A = a, B = b, LengthM = length,
                Nx = nx, Ny = ny, Status = OpeningFraming.EdgeCheck.Unframed };
        }
        public OpeningFraming.EdgeCheck Classify(IEnumerable<Support> supports)
        {
            foreach (var s in supports)
            {
                if (!TryMeasureCentre(s, out double centre)) continue;
                // Example: a 250 mm beam frames the edge when its centre line lies within 0.155 m
                // of the edge on either side.
                if (Math.Abs(centre) <= s.Half + OpeningFraming.ToleranceM) TakeAsFraming(s, centre);
                else TakeAsNearMiss(s, centre);
            }
            return _edge;
        }
        /// <summary>The support runs along the edge when their lines are parallel and overlap.</summary>
        bool TryMeasureCentre(Support s, out double centre)
        {
            centre = 0;
            double len = SlabCommon.Len(s.A, s.B);
            if (len < 1e-6) return false;
            double vx = (s.B.X - s.A.X) / len, vy = (s.B.Y - s.A.Y) / len;
            if (Math.Abs(_ux * vy - _uy * vx) > ParallelTolerance) return false;
            // ta and tb are the support ends projected onto the edge from its start; the overlap
            // is clipped to between 0 and the edge length.
            double ta = (s.A.X - _start.X) * _ux + (s.A.Y - _start.Y) * _uy;
            double tb = (s.B.X - _start.X) * _ux + (s.B.Y - _start.Y) * _uy;
            double a1 = Math.Min(_length, Math.Max(ta, tb)), a0 = Math.Max(0, Math.Min(ta, tb));
            if (a1 - a0 < MinAlongShare * _length) return false;
            // Signed offset of the support line from the edge, taken at its A end; positive lies
            // on the slab side.
            centre = (s.A.X - _start.X) * _nx + (s.A.Y - _start.Y) * _ny;
            return true;
        }
        void TakeAsFraming(Support s, double centre)
        {
            // Zero when the band lies wholly in the slab with one face on the edge.
            double offBy = Math.Abs(centre - s.Half);
            double score = offBy + (s.Beam != null ? 0 : 1);   // a beam framing the edge beats a wall passing under it
            // Only a strictly lower score replaces the current support, so on a tie the first one
            // found stays.
            if (_edge.Status == OpeningFraming.EdgeCheck.OnBeam && score >= _best) return;
            _best = score;
            _edge.Status = OpeningFraming.EdgeCheck.OnBeam;
            _edge.Support = s.What; _edge.Beam = s.Beam;
            _edge.CentreM = centre; _edge.HalfM = s.Half; _edge.OffByM = 0;
        }
        void TakeAsNearMiss(Support s, double centre)
        {
            // A framed edge is never downgraded, and supports more than 0.5 m off the edge are not
            // reported as near misses.
            if (_edge.Status == OpeningFraming.EdgeCheck.OnBeam || Math.Abs(centre) > 0.5) return;
            // Distance from the edge to the band's nearer face; always above ToleranceM here.
            double offBy = Math.Abs(centre) - s.Half;
            if (_edge.Status == OpeningFraming.EdgeCheck.OffBeam && offBy >= _best) return;
            _best = offBy;
            _edge.Status = OpeningFraming.EdgeCheck.OffBeam;
            _edge.Support = s.What; _edge.Beam = s.Beam;
            _edge.IsGap = centre < 0;               // support centre inside the opening
            _edge.OffByM = offBy;
            _edge.CentreM = centre; _edge.HalfM = s.Half;
        }
    }
}
