/*
 * Makes each elevated, unlocked slab's straight, axis-aligned edges rest on a beam or structural
 * wall line at the slab's level. Resolve builds one instance per run and walks the slabs. For each
 * edge, ResolveEdge does one of four things: it leaves an edge already on a covering line, snaps
 * an edge lying a short way off such a line, leaves an edge that was carried as authored, or adds
 * an edge beam between two columns at the edge's ends. The member list, the beam list and the
 * action log are changed in place and shared with the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Validation.Slabs.Resolution;

/// <summary>
/// Every slab edge must fall on a beam or a wall line. An edge lying close to such a line is moved
/// onto it; an unsupported edge running between two columns gets an edge beam.
/// </summary>
internal sealed class SlabEdgeSupport
{
    private const double AxisToleranceM = 1e-6;
    private const double OnLineToleranceM = 0.02;
    private const double MinAlongShare = 0.6;
    private const double ColumnOnEdgeToleranceM = 0.05;
    private const double MaxColumnDistanceM = 1.0;
    private const double EdgeBeamDepthDivisor = 12.0;
    private const double EdgeBeamMinDepthM = 0.5;

    /// <summary>
    /// Shared with the caller; new edge beams are appended here, so later slabs in the same run see
    /// them as beams.
    /// </summary>
    private readonly List<PlacedMember> _members;
    private readonly IReadOnlyList<StructuralLayoutValidator.WallLine>? _walls;
    private readonly HashSet<PlacedMember> _floorMatched;
    private readonly List<SlabResolver.Action> _log;
    private readonly IReadOnlyList<CantileverRegion> _cantilevers;
    /// <summary>
    /// Counts the edge beams added across the whole run, so tags run EB1, EB2 and so on over all
    /// slabs, not per slab.
    /// </summary>
    private int _edgeBeams;

    private SlabEdgeSupport(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
        HashSet<PlacedMember> floorMatched, List<SlabResolver.Action> log, IReadOnlyList<CantileverRegion> cantilevers)
    {
        _members = members;
        _walls = walls;
        _floorMatched = floorMatched;
        _log = log;
        _cantilevers = cantilevers;
    }

    /// <summary>Visit the slabs in their original order, so the edge beams are named predictably.</summary>
    public static void Resolve(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine>? walls,
        Func<PlacedMember, bool> isLocked, HashSet<PlacedMember> floorMatched, List<SlabResolver.Action> log,
        IReadOnlyList<CantileverRegion> cantilevers)
    {
        var x = new SlabEdgeSupport(members, walls, floorMatched, log, cantilevers);
        // The ToList snapshot is required because TryAddEdgeBeam appends to members during this
        // loop, and changing a List while enumerating it throws.
        foreach (var slab in members.Where(m => m.Type == PlacedMemberType.Slab && !m.OnGrade && !isLocked(m)).ToList())
            x.ResolveSlab(slab);
    }

    private void ResolveSlab(PlacedMember slab)
    {
        if (StructuralLayoutValidator.SlabDeclaresCantilever(slab)) return;

        // The beam list is rebuilt for every slab, so it includes edge beams added for earlier
        // slabs.
        var beams = _members.Where(m => m.Type == PlacedMemberType.Beam && m.Start is not null && m.End is not null).ToList();
        var columns = _members.Where(m => m.Type == PlacedMemberType.Column && m.Start is not null).ToList();
        for (var i = 0; i < slab.Outline.Count; i++)
            ResolveEdge(slab, i, beams, columns);
    }

    private void ResolveEdge(PlacedMember slab, int index, List<PlacedMember> beams, List<PlacedMember> columns)
    {
        if (!TryGetEdge(slab, index, out var edge)) return;
        var p0 = slab.Outline[edge.From];
        var p1 = slab.Outline[edge.To];
        if (CantileverRegions.OpenEdgeOf(_cantilevers, slab, p0, p1) is not null) return;

        // Carried as authored — judged before anything here is changed, so easing an edge cannot
        // make the same slab look unsupported on the next pass over it.
        var carriedBefore = StructuralLayoutValidator.SlabEdgeCarried(slab, p0, p1, beams, _walls, null);
        var lines = SupportLinesAlong(edge, slab.ElevationZ, beams);

        // An edge is already supported when a line lies within 0.02 m across it and overlaps at
        // least 60% of its length.
        if (lines.Any(line => Math.Abs(line.Cross - edge.Cross) <= OnLineToleranceM && edge.Covers(line))) return;

        // A slab matched to the floor it sits on is never moved.
        var nearest = _floorMatched.Contains(slab) ? null : NearestLineToSnapTo(edge, lines);
        // If the move is rejected, the edge falls through to the carried check and the edge-beam
        // attempt.
        if (nearest is not null && TryMoveEdge(slab, edge, nearest)) return;

        if (carriedBefore) return;
        TryAddEdgeBeam(slab, edge, columns, beams);
    }

    private static bool TryGetEdge(PlacedMember slab, int index, out Edge edge)
    {
        // The modulo wraps the last corner back to corner 0, so the outline is treated as closed.
        var next = (index + 1) % slab.Outline.Count;
        var a = slab.Outline[index];
        var b = slab.Outline[next];
        var alongX = Math.Abs(b.Y - a.Y) < AxisToleranceM;
        var alongY = Math.Abs(b.X - a.X) < AxisToleranceM;
        var length = SlabCommon.PlanDistance(a, b);
        edge = new Edge(index, next, alongX, length,
            alongX ? Math.Min(a.X, b.X) : Math.Min(a.Y, b.Y),
            alongX ? Math.Max(a.X, b.X) : Math.Max(a.Y, b.Y),
            alongX ? a.Y : a.X);
        // Edges that are diagonal or shorter than 1.5 m are skipped. Example: corners (0,2) and
        // (5,2) give AlongX, Lo 0, Hi 5, Cross 2 and Length 5, so the edge is kept.
        return (alongX || alongY) && length >= 1.5;
    }

    /// <summary>Every beam or wall line parallel to the edge at the slab's level.</summary>
    private List<AxisLine> SupportLinesAlong(Edge edge, double z, List<PlacedMember> beams)
    {
        var lines = new List<AxisLine>();

        // Only the beam's start elevation is compared, within 0.3 m of the slab level.
        foreach (var beam in beams.Where(b => Math.Abs(b.Start!.Z - z) <= 0.3))
            AddLineIfParallel(lines, edge, beam.Start!, beam.End!, "beam " + SlabCommon.Tag(beam));

        if (_walls is not null)
            foreach (var wall in _walls.Where(w => w.IsStructural && StructuralLayoutValidator.WallReachesUpTo(w, z)))
                AddLineIfParallel(lines, edge, wall.A, wall.B, "a load-bearing wall");

        return lines;
    }

    private static void AddLineIfParallel(List<AxisLine> lines, Edge edge, Vec3 a, Vec3 b, string what)
    {
        // A zero-length segment counts as both along and across, so it can be added for either
        // edge direction.
        var along = Math.Abs(b.Y - a.Y) < AxisToleranceM;
        var across = Math.Abs(b.X - a.X) < AxisToleranceM;
        if (edge.AlongX && along) lines.Add(new AxisLine(a.Y, Math.Min(a.X, b.X), Math.Max(a.X, b.X), what));
        if (!edge.AlongX && across) lines.Add(new AxisLine(a.X, Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y), what));
    }

    /// <summary>
    /// The candidates are lines more than the 0.02 m on-line tolerance off the edge, no further
    /// than MinAlongShare across, and covering the edge. The closest one wins, and null means there
    /// is nothing to snap to.
    /// </summary>
    private static AxisLine? NearestLineToSnapTo(Edge edge, List<AxisLine> lines) =>
        lines.Where(line => Math.Abs(line.Cross - edge.Cross) <= MinAlongShare
                            && Math.Abs(line.Cross - edge.Cross) > OnLineToleranceM && edge.Covers(line))
            .OrderBy(line => Math.Abs(line.Cross - edge.Cross)).FirstOrDefault();

    private bool TryMoveEdge(PlacedMember slab, Edge edge, AxisLine line)
    {
        // Deep copy of every corner, because the corners below are changed in place and must be
        // restorable.
        var before = slab.Outline.Select(p => new Vec3(p.X, p.Y, p.Z)).ToList();
        if (edge.AlongX)
        {
            // Moving both corners of the edge also stretches or shortens the two neighbouring
            // edges.
            slab.Outline[edge.From].Y = line.Cross;
            slab.Outline[edge.To].Y = line.Cross;
        }
        else
        {
            slab.Outline[edge.From].X = line.Cross;
            slab.Outline[edge.To].X = line.Cross;
        }

        // Any boundary problem after the move puts the whole outline back, and the edge counts as
        // unresolved.
        if (StructuralLayoutValidator.SlabBoundaryProblem(slab) is not null)
        {
            slab.Outline = before;
            return false;
        }

        _log.Add(new SlabResolver.Action
        {
            Member = SlabCommon.Tag(slab),
            What = "edge moved " + SlabCommon.R(Math.Abs(line.Cross - edge.Cross)) + " m onto " + line.What + ", which now carries it",
        });
        return true;
    }

    private void TryAddEdgeBeam(PlacedMember slab, Edge edge, List<PlacedMember> columns, List<PlacedMember> beams)
    {
        // Both ends need a column within 1 m along the edge. The same column found for both ends,
        // as can happen on a short edge, does not count.
        var atLo = ColumnNear(columns, edge, slab.ElevationZ, edge.Lo);
        var atHi = ColumnNear(columns, edge, slab.ElevationZ, edge.Hi);
        if (atLo is null || atHi is null || ReferenceEquals(atLo, atHi)) return;

        // The beam spans from column to column, not from edge end to edge end, so its length can
        // differ from the edge length.
        var startAlong = CoordinateAlong(edge, atLo);
        var endAlong = CoordinateAlong(edge, atHi);
        var spanLength = Math.Abs(endAlong - startAlong);

        var beam = new PlacedMember
        {
            Type = PlacedMemberType.Beam,
            Tag = $"EB{++_edgeBeams}-{SlabCommon.Tag(slab)}",
            Start = PointOnEdgeLine(edge, startAlong, slab.ElevationZ),
            End = PointOnEdgeLine(edge, endAlong, slab.ElevationZ),
            WidthM = 0.25,
            DepthM = SlabCommon.AutoBeamDepthM(spanLength, EdgeBeamDepthDivisor, EdgeBeamMinDepthM),
            Reason = "edge beam carrying slab " + SlabCommon.Tag(slab) + "'s edge, spanning columns "
                     + (atLo.Tag ?? "column") + " and " + (atHi.Tag ?? "column") + " (added automatically)",
        };
        _members.Add(beam);
        // Adding the beam to the local list lets the slab's remaining edges see it on this pass.
        beams.Add(beam);
        _log.Add(new SlabResolver.Action
        {
            Member = SlabCommon.Tag(slab),
            What = $"edge beam {beam.Tag} added along its unsupported {SlabCommon.R(edge.Length)} m edge, "
                   + $"between columns {atLo.Tag ?? "column"} and {atHi.Tag ?? "column"}",
        });
    }

    /// <summary>The edge's column nearest a coordinate along the edge, within reach.</summary>
    private static PlacedMember? ColumnNear(List<PlacedMember> columns, Edge edge, double z, double at) =>
        columns.Where(c => StructuralLayoutValidator.ColumnCarriesBeamEnd(c, PointOnEdgeLine(edge, CoordinateAlong(edge, c), z), ColumnOnEdgeToleranceM))
            .Select(c => (Column: c, Distance: Math.Abs(CoordinateAlong(edge, c) - at)))
            .Where(k => k.Distance <= MaxColumnDistanceM).OrderBy(k => k.Distance).Select(k => k.Column).FirstOrDefault();

    /// <summary>
    /// This reads the column's coordinate along the edge direction: X for edges along X, otherwise
    /// Y.
    /// </summary>
    private static double CoordinateAlong(Edge edge, PlacedMember column) => edge.AlongX ? column.Start!.X : column.Start!.Y;

    private static Vec3 PointOnEdgeLine(Edge edge, double along, double z) =>
        edge.AlongX ? new Vec3(along, edge.Cross, z) : new Vec3(edge.Cross, along, z);

    /// <summary>One edge of a slab outline: the two corners it joins, its length, and its line.</summary>
    private sealed record Edge(int From, int To, bool AlongX, double Length, double Lo, double Hi, double Cross)
    {
        /// <summary>Whether a support line overlaps at least the minimum share of the edge's length.</summary>
        public bool Covers(AxisLine line) => Math.Min(Hi, line.Hi) - Math.Max(Lo, line.Lo) >= MinAlongShare * (Hi - Lo);
    }

    /// <summary>A straight support line: the coordinate it runs across, its span, and what it is.</summary>
    private sealed record AxisLine(double Cross, double Lo, double Hi, string What);
}
