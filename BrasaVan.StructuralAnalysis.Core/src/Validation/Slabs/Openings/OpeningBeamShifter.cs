/*
 * Repairs slab openings whose edges are not carried by a beam face, by changing the shared member
 * geometry in place and logging each change. Resolve builds a shifter over the members, walls,
 * locked set and voids. Run then keeps asking OpeningEdgeVerifier for the first unresolved edge.
 * For an off-beam edge it tries TryShift first, and in every case it falls back to TryTrim. A
 * shift moves the beam's endpoints, and the carried ends of square beams framing into it, by the
 * edge normal times the gap; IsSound re-checks supports and framing and Restore undoes the move if
 * anything is lost. A trim instead pulls the hole's edge vertices back onto the beam face and is
 * undone if the opening degrades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Openings;

/// <summary>
/// Each instance serves one Resolve call; all four fields are the caller's collections, and only
/// the member points and slab hole vertices are mutated.
/// </summary>
internal sealed class OpeningBeamShifter
{
    private const int MaxPasses = 200;

    private const double ParallelTolerance = 0.02;

    private const double MinWallHalfThicknessM = 0.05;

    private const double MinAlongWallShare = 0.5;

    private const double MinOverlapWithOtherBeamM = 0.1;

    private const double MaxTrimM = 0.475;

    private const double MinOpeningLeftM2 = 0.5;

    private readonly List<PlacedMember> _members;

    private readonly IReadOnlyList<StructuralLayoutValidator.WallLine> _walls;

    /// <summary>
    /// Members in this collection are never moved or trimmed; a null collection locks nothing.
    /// </summary>
    private readonly ICollection<PlacedMember> _keep;

    private readonly IReadOnlyList<StructuralLayoutValidator.VerticalVoid> _voids;

    private OpeningBeamShifter(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, ICollection<PlacedMember> keep, IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids)
    {
        _members = members;
        _walls = walls;
        _keep = keep;
        _voids = voids;
    }

    /// <summary>
    /// A null member list yields an empty log. Otherwise the members are edited in place and the
    /// returned list holds one action per successful shift or trim.
    /// </summary>
    public static List<OpeningFraming.Action> Resolve(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, ICollection<PlacedMember> keep, IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids = null)
    {
        List<OpeningFraming.Action> list = new List<OpeningFraming.Action>();
        if (members == null)
        {
            return list;
        }
        new OpeningBeamShifter(members, walls, keep, voids).Run(list);
        return list;
    }

    private void Run(List<OpeningFraming.Action> log)
    {
        // Holds keys of edges that neither a shift nor a trim could fix, so later passes skip them
        // instead of retrying forever.
        HashSet<string> failed = new HashSet<string>();
        // The verifier is rerun on every pass because each successful fix changes the geometry and
        // so the set of edge checks. The loop ends when no candidate remains, or after 200 passes.
        for (int i = 0; i < 200; i++)
        {
            // A candidate is an edge with a beam that has not failed, and is either off the beam
            // or on it with its centre offset more than 0.03 m short of the half width.
            OpeningFraming.EdgeCheck edgeCheck = OpeningEdgeVerifier.Verify(_members, _walls).FirstOrDefault((OpeningFraming.EdgeCheck e) => e.Beam != null && !failed.Contains(Key(e)) && (e.Status == "off_beam" || (e.Status == "on_beam" && e.CentreM < e.HalfM - 0.03)));
            if (edgeCheck == null)
            {
                break;
            }
            // On-beam edges skip the shift and go straight to TryTrim, as do off-beam edges whose
            // shift was refused or undone.
            if (edgeCheck.Status == "off_beam" && TryShift(edgeCheck, out string what))
            {
                log.Add(new OpeningFraming.Action
                {
                    Member = SlabCommon.TypedTag(edgeCheck.Beam),
                    What = what
                });
            }
            else if (TryTrim(edgeCheck, out var what2))
            {
                log.Add(new OpeningFraming.Action
                {
                    Member = SlabCommon.TypedTag(edgeCheck.Beam),
                    What = what2
                });
            }
            else
            {
                failed.Add(Key(edgeCheck));
            }
        }
    }

    private bool IsLocked(PlacedMember m)
    {
        return _keep != null && _keep.Contains(m);
    }

    /// <summary>
    /// EdgeCheck objects are rebuilt on each verification, so edges are matched across passes by
    /// slab tag, rounded endpoints and beam tag.
    /// </summary>
    private static string Key(OpeningFraming.EdgeCheck e)
    {
        return $"{SlabCommon.TypedTag(e.Slab)}|{SlabCommon.R(e.A.X)},{SlabCommon.R(e.A.Y)}|{SlabCommon.R(e.B.X)},{SlabCommon.R(e.B.Y)}|{SlabCommon.TypedTag(e.Beam)}";
    }

    private bool TryShift(OpeningFraming.EdgeCheck edge, out string what)
    {
        what = "";
        PlacedMember beam = edge.Beam;
        if (IsLocked(beam))
        {
            return false;
        }
        // The gap to close is the half width minus the centre offset. For example, HalfM 0.15 and
        // CentreM 0.05 give delta 0.10, so with normal (1, 0) the beam moves 0.10 m in +X.
        double delta = edge.HalfM - edge.CentreM;
        // Gaps that are negligible or larger than 0.6 m are not handled by moving the beam.
        if (Math.Abs(delta) < 1e-06 || Math.Abs(delta) > 0.6)
        {
            return false;
        }
        List<PlacedMember> beams = _members.Where((PlacedMember m) => m.Type == PlacedMemberType.Beam && m.Start != null && m.End != null).ToList();
        List<PlacedMember> columns = _members.Where((PlacedMember m) => m.Type == PlacedMemberType.Column && m.Start != null).ToList();
        double length = SlabCommon.Len(beam.Start, beam.End);
        if (length < 1e-06)
        {
            return false;
        }
        // Ux and Uy are the beam's unit direction from Start to End. Dx and Dy are the
        // displacement along the edge normal.
        Shift shift = new Shift(beam, edge.Nx * delta, edge.Ny * delta, length, (beam.End.X - beam.Start.X) / length, (beam.End.Y - beam.Start.Y) / length);
        if (LeavesItsWall(shift))
        {
            return false;
        }
        if (!TryFindDependents(shift, beams, columns, out List<Dependent> dependents))
        {
            return false;
        }
        if (RunsIntoAnotherBeam(shift, beams))
        {
            return false;
        }
        // The edges this beam already frames are recorded before the move so that IsSound can
        // require that none of them are lost.
        List<string> beforeKeys = FramedKeys(beam);
        // The saved list must be taken before MoveBy, because the move mutates the same point
        // objects.
        List<(Vec3, double, double)> saved = SavePositions(shift, dependents);
        MoveBy(shift, dependents);
        if (!IsSound(shift, dependents, beams, columns, beforeKeys, Key(edge)))
        {
            Restore(saved);
            return false;
        }
        what = Message(edge, beam, delta, dependents);
        return true;
    }

    private bool TryTrim(OpeningFraming.EdgeCheck edge, out string what)
    {
        what = "";
        // A trim only applies when the beam centre is more than 0.03 m short of the half width,
        // the slab is not locked and the slab has holes.
        if (!(edge.CentreM >= edge.HalfM - 0.03) && edge.Beam != null && !IsLocked(edge.Slab) && edge.Slab.Holes != null)
        {
            double trim = edge.HalfM - edge.CentreM;
            // The trim must be positive and at most 0.475 m. For example, HalfM 0.15 and CentreM 0
            // give a 0.15 m trim.
            if (!(trim <= 0.0) && !(trim > 0.475))
            {
                // The hole polygon to edit is the one containing both edge endpoints.
                List<Vec3> hole = edge.Slab.Holes.FirstOrDefault((List<Vec3> h) => h.Any((Vec3 p) => SamePoint(p, edge.A)) && h.Any((Vec3 p) => SamePoint(p, edge.B)));
                if (hole == null)
                {
                    return false;
                }
                IReadOnlyList<StructuralLayoutValidator.VerticalVoid> voids = _voids ?? new List<StructuralLayoutValidator.VerticalVoid>();
                List<StructuralLayoutValidator.StairInfo> stairs = voids.Where((StructuralLayoutValidator.VerticalVoid v) => v.Stair != null).Select((StructuralLayoutValidator.VerticalVoid v) => v.Stair).Distinct()
                    .ToList();
                // These are non-stair voids that cut this slab's level and are still uncovered
                // before the trim; the trim must not close any of them.
                List<StructuralLayoutValidator.VerticalVoid> openVoids = voids.Where((StructuralLayoutValidator.VerticalVoid v) => v.Stair == null && StructuralLayoutValidator.VoidCutsSlabAt(v, edge.Slab.ElevationZ) && !StructuralLayoutValidator.SlabCoversVoid(edge.Slab, v.Corners)).ToList();
                // Headroom under each stair is measured before the trim for comparison afterwards.
                List<StructuralLayoutValidator.HeadroomShort> before = stairs.Select((StructuralLayoutValidator.StairInfo s) => StructuralLayoutValidator.StairHeadroomUnder(s, edge.Slab)).ToList();
                List<Vec3> original = hole.ToList();
                for (int i = 0; i < hole.Count; i++)
                {
                    if (SamePoint(hole[i], edge.A) || SamePoint(hole[i], edge.B))
                    {
                        // Only the two edge vertices move, by the trim against the edge normal.
                        // This edits the slab's own hole list in place.
                        hole[i] = new Vec3(hole[i].X - edge.Nx * trim, hole[i].Y - edge.Ny * trim, hole[i].Z);
                    }
                }
                // The trim is rejected if the hole area falls below 0.5 m², the hole
                // self-intersects, or a previously open void becomes covered. It is also rejected
                // if any stair gains a headroom shortfall, loses more than 1 mm of clearance, or
                // has a shortfall area growing by more than 0.001.
                if (Math.Abs(StructuralLayoutValidator.SignedArea(hole)) < 0.5 || StructuralLayoutValidator.SelfIntersects(hole) || openVoids.Any((StructuralLayoutValidator.VerticalVoid v) => StructuralLayoutValidator.SlabCoversVoid(edge.Slab, v.Corners)) || stairs.Select((StructuralLayoutValidator.StairInfo s, int k) => (StructuralLayoutValidator.StairHeadroomUnder(s, edge.Slab), before[k])).Any(((StructuralLayoutValidator.HeadroomShort After, StructuralLayoutValidator.HeadroomShort Before) h) => h.After != null && (h.Before == null || h.After.ClearM < h.Before.ClearM - 0.001 || h.After.Where.Area > h.Before.Where.Area + 0.001)))
                {
                    for (int j = 0; j < hole.Count; j++)
                    {
                        // The original vertices are written back in place, so the slab keeps the
                        // same list object.
                        hole[j] = original[j];
                    }
                    return false;
                }
                what = "opening framing: " + OpeningFramingReport.Describe(edge) + " — beam " + SlabCommon.TypedTag(edge.Beam) + " cannot move (it stays under its wall or on its column), so the opening edge is cut back " + SlabCommon.F(trim) + " m to its face: the slab now bears on it, and the opening loses only the strip the beam already takes";
                return true;
            }
        }
        return false;
    }

    private bool LeavesItsWall(Shift shift)
    {
        if (_walls == null)
        {
            return false;
        }
        PlacedMember beam = shift.Beam;
        foreach (StructuralLayoutValidator.WallLine wall in _walls)
        {
            double wallLength = SlabCommon.Len(wall.A, wall.B);
            if (wallLength < 1e-06)
            {
                continue;
            }
            double wx = (wall.B.X - wall.A.X) / wallLength;
            double wy = (wall.B.Y - wall.A.Y) / wallLength;
            // Walls not parallel to the beam are ignored, using a cross product of the unit
            // directions above 0.02.
            if (Math.Abs(shift.Ux * wy - shift.Uy * wx) > 0.02)
            {
                continue;
            }
            // This is the perpendicular distance of the beam's start from the wall line; it is
            // signed, with the left of A→B positive.
            double offset = (beam.Start.X - wall.A.X) * (0.0 - wy) + (beam.Start.Y - wall.A.Y) * wx;
            // Half thickness is floored at 0.025 m, and 0.03 m of tolerance is added on top. For
            // example, a 0.2 m wall accepts offsets up to 0.13 m.
            double halfThickness = Math.Max(wall.ThicknessM, 0.05) * 0.5;
            if (Math.Abs(offset) > halfThickness + 0.03)
            {
                continue;
            }
            double s0 = (beam.Start.X - wall.A.X) * wx + (beam.Start.Y - wall.A.Y) * wy;
            double s1 = (beam.End.X - wall.A.X) * wx + (beam.End.Y - wall.A.Y) * wy;
            // The wall counts only when its length covers at least half the beam's length.
            double overlap = Math.Min(wallLength, Math.Max(s0, s1)) - Math.Max(0.0, Math.Min(s0, s1));
            if (!(overlap < 0.5 * shift.Length))
            {
                double offsetAfter = offset + (shift.Dx * (0.0 - wy) + shift.Dy * wx);
                // For example, a beam at offset 0.02 m on a 0.2 m wall, shifted 0.15 m across it,
                // ends at 0.17 m, which exceeds 0.13 m, so the shift is refused.
                if (Math.Abs(offsetAfter) > halfThickness + 0.03)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool TryFindDependents(Shift shift, List<PlacedMember> beams, List<PlacedMember> columns, out List<Dependent> dependents)
    {
        dependents = new List<Dependent>();
        foreach (PlacedMember other in beams.Where((PlacedMember o) => o != shift.Beam))
        {
            for (int i = 0; i < 2; i++)
            {
                bool atStart = i == 0;
                Vec3 end = (atStart ? other.Start : other.End);
                // Only ends of other beams that rest on the moved beam within 0.05 m are
                // considered.
                if (!StructuralLayoutValidator.BeamCarriesBeamEnd(shift.Beam, other, end, 0.05))
                {
                    continue;
                }
                // Ends also standing on a column or wall stay put and are not carried.
                if (StructuralLayoutValidator.EndOnVerticalSupport(end, columns, _walls, 0.05))
                {
                    continue;
                }
                double length = SlabCommon.Len(other.Start, other.End);
                double ux = (other.End.X - other.Start.X) / Math.Max(length, 1E-09);
                double uy = (other.End.Y - other.Start.Y) / Math.Max(length, 1E-09);
                // Any carried end whose beam is not square to the moved beam (|dot| above 0.02) or
                // is locked cancels the whole shift.
                if (Math.Abs(ux * shift.Ux + uy * shift.Uy) > 0.02 || IsLocked(other))
                {
                    return false;
                }
                dependents.Add(new Dependent(other, atStart));
            }
        }
        return true;
    }

    private static bool RunsIntoAnotherBeam(Shift shift, List<PlacedMember> beams)
    {
        PlacedMember beam = shift.Beam;
        foreach (PlacedMember other in beams)
        {
            // Only other beams within 0.3 m of this beam's elevation can clash.
            if (other == beam || Math.Abs(StructuralLayoutValidator.BeamZ(other) - StructuralLayoutValidator.BeamZ(beam)) > 0.3)
            {
                continue;
            }
            double length = SlabCommon.Len(other.Start, other.End);
            if (!(length < 1e-06))
            {
                double ux = (other.End.X - other.Start.X) / length;
                double uy = (other.End.Y - other.Start.Y) / length;
                if (!(Math.Abs(shift.Ux * uy - shift.Uy * ux) > 0.02))
                {
                    // This offset is measured from the shifted beam line; s0 and s1 project the
                    // other beam onto the moved beam's axis.
                    double offset = (other.Start.X - beam.Start.X - shift.Dx) * (0.0 - shift.Uy) + (other.Start.Y - beam.Start.Y - shift.Dy) * shift.Ux;
                    double s0 = (other.Start.X - beam.Start.X) * shift.Ux + (other.Start.Y - beam.Start.Y) * shift.Uy;
                    double s1 = (other.End.X - beam.Start.X) * shift.Ux + (other.End.Y - beam.Start.Y) * shift.Uy;
                    double overlap = Math.Min(shift.Length, Math.Max(s0, s1)) - Math.Max(0.0, Math.Min(s0, s1));
                    // A clash needs more than 0.1 m of overlap along the beam and a centreline gap
                    // below the sum of half widths. For example, widths 0.2 and 0.3 give a limit
                    // of 0.25 m.
                    if (overlap > 0.1 && Math.Abs(offset) < (other.WidthM + beam.WidthM) * 0.5 - 1e-06)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private static List<(Vec3 P, double X, double Y)> SavePositions(Shift shift, List<Dependent> dependents)
    {
        // The point objects themselves are kept with their X and Y, so Restore can write back
        // through the same references; Z is never moved and is not saved.
        List<Vec3> list = new List<Vec3> { shift.Beam.Start, shift.Beam.End };
        list.AddRange(dependents.Select((Dependent d) => d.End));
        return list.Select((Vec3 p) => (p: p, X: p.X, Y: p.Y)).ToList();
    }

    private static void Restore(List<(Vec3 P, double X, double Y)> saved)
    {
        foreach (var (point, x, y) in saved)
        {
            point.X = x;
            point.Y = y;
        }
    }

    private static void MoveBy(Shift shift, List<Dependent> dependents)
    {
        foreach (Vec3 point in new Vec3[2] { shift.Beam.Start, shift.Beam.End })
        {
            point.X += shift.Dx;
            point.Y += shift.Dy;
        }
        foreach (Dependent dependent in dependents)
        {
            dependent.End.X += shift.Dx;
            dependent.End.Y += shift.Dy;
        }
    }

    private bool IsSound(Shift shift, List<Dependent> dependents, List<PlacedMember> beams, List<PlacedMember> columns, List<string> framedBefore, string movedEdgeKey)
    {
        PlacedMember beam = shift.Beam;
        List<PlacedMember> others = beams.Where((PlacedMember o) => o != beam).ToList();
        // The moved beam's ends may rest on any other beam, column or wall. Each carried end must
        // rest on a beam other than its own, which includes the moved beam.
        if (!StructuralLayoutValidator.EndSupported(beam, beam.Start, others, columns, _walls, 0.05) || !StructuralLayoutValidator.EndSupported(beam, beam.End, others, columns, _walls, 0.05) || !dependents.All((Dependent d) => StructuralLayoutValidator.EndSupported(d.Beam, d.End, beams.Where((PlacedMember o) => o != d.Beam), columns, _walls, 0.05)))
        {
            return false;
        }
        List<string> framedAfter = FramedKeys(beam);
        // The shift stands only if every edge framed before is still framed and the target edge is
        // now on the beam.
        return framedBefore.All((string k) => framedAfter.Contains(k)) && framedAfter.Contains(movedEdgeKey);
    }

    private List<string> FramedKeys(PlacedMember beam)
    {
        // This reruns the full verification, filtered to edges framed on this beam.
        return (from x in OpeningEdgeVerifier.Verify(_members, _walls)
            where x.Status == "on_beam" && x.Beam == beam
            select x).Select(Key).ToList();
    }

    private static string Message(OpeningFraming.EdgeCheck edge, PlacedMember beam, double delta, List<Dependent> dependents)
    {
        // A dependent beam with both ends carried is named once because of Distinct.
        return "opening framing: " + OpeningFramingReport.Describe(edge) + " — beam " + SlabCommon.TypedTag(beam) + " moved " + SlabCommon.F(Math.Abs(delta)) + " m " + (edge.IsGap ? "out of the opening" : "towards the opening") + ", its face now on the opening edge" + ((dependents.Count > 0) ? ("; " + string.Join(", ", dependents.Select((Dependent d) => SlabCommon.TypedTag(d.Beam)).Distinct()) + " carried along, still framing into it") : "");
    }

    internal static bool SamePoint(Vec3 p, Vec3 q)
    {
        // Only X and Y are compared, within 1e-6, so points at different heights still match.
        return Math.Abs(p.X - q.X) < 1e-06 && Math.Abs(p.Y - q.Y) < 1e-06;
    }

    private readonly record struct Shift(PlacedMember Beam, double Dx, double Dy, double Length, double Ux, double Uy);

    private readonly record struct Dependent(PlacedMember Beam, bool AtStart)
    {
        /// <summary>
        /// The end is read from the beam on each access, so it reflects the beam's current position
        /// after a move or restore.
        /// </summary>
        public Vec3 End => AtStart ? Beam.Start : Beam.End;
    }
}
