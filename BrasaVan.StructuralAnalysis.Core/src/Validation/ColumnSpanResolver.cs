using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Layout;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation.ColumnPlacement;
using BrasaVan.StructuralAnalysis.Core.Validation.Checks;
using BrasaVan.StructuralAnalysis.Core.Validation.Slabs;

namespace BrasaVan.StructuralAnalysis.Core.Validation
{
    /// <summary>
    /// Relieves long beam spans by adding intermediate columns where the layout allows
    /// them: on the beam line, inside a wall of the storey, clear of doors, windows,
    /// stairwells and other columns. Where no column can stand because the floor below
    /// projects as a cantilever, the span is carried on a cantilever beam instead.
    /// Spans that cannot be relieved are reported.
    /// </summary>
    public static class ColumnSpanResolver
    {
        /// <summary>
        /// Tol is also the 5 cm step between candidate positions in ClearCandidates.
        /// </summary>
        private const double Tol = 0.05;
        private const double StepM = 0.05;
        private const int MaxReliefColumns = 80;
        private const int MaxColumnsPerSpan = 20;
        private const double MinGapM = 0.05;
        /// <summary>
        /// A wall ending this far short of the span's line, beyond its half-thickness, still counts
        /// as meeting it.
        /// </summary>
        private const double JunctionReachM = 0.35;
        private const double OpeningEdgeClearM = 0.002;
        /// <summary>
        /// Hidden shares within this step of each other rank as equal.
        /// </summary>
        private const double HiddenShareStep = 0.05;

        private const string JunctionWhere = "at the wall junction on that line";
        private const string BeamWhere = "where a beam meets the line";
        private const string ClearWhere = "in the wall, clear of every door and window";

        private const string FacadeWhere = "on the building's edge, where no wall stands under the beam";

        /// <summary>
        /// How far either side of a beam line the floor outline is probed to tell
        /// whether the line runs along the building's edge.
        /// </summary>
        private const double FacadeReachM = 0.5;

        /// <summary>
        /// Rank penalty of a position on the building's edge against one inside a wall.
        /// </summary>
        private const int FacadePenalty = 2;

        /// <summary>
        /// How far inside a cantilever region's outline a point must lie to count as
        /// balcony space, and how close to a free edge a column counts as standing on it.
        /// </summary>
        private const double BalconyClearM = 0.15;

        private const double ProbeSideM = 0.3;
        private const double MinSupportGapM = 1.0;
        private const double LinkReachM = 0.30;

        /// <summary>
        /// The furthest a standing column may be moved so that a crossing beam passes over it.
        /// </summary>
        private const double NudgeM = 0.1;

        /// <summary>
        /// How far inside a column's body a crossing beam's line must lie to count as resting on it.
        /// </summary>
        private const double InsideBodyM = 0.02;

        /// <summary>
        /// The deepest practical beam; a beam needing this much or more gets a column under it.
        /// </summary>
        public const double MaxPracticalDepthM = 0.8;

        /// <summary>
        /// Clearance around a stair kept free of relief columns under deep beams.
        /// </summary>
        private const double StairClearanceM = 0.6;

        /// <summary>
        /// One centimetre of movement across a facade line.
        /// </summary>
        private const double FacadeStepM = 0.01;

        /// <summary>
        /// Adds the columns missing between any pair of columns a beam spans further than
        /// <paramref name="maxSpanM"/>, returning what was done — empty when nothing was
        /// missing. Columns are added directly into the model's list.
        /// </summary>
        public static List<Action> Relieve(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double maxSpanM, double minSpacingM, ICollection<PlacedMember> keep = null, double limitM = 0.0,
            IReadOnlyList<CantileverRegion> cantilevers = null)
        {
            var actions = new List<Action>();
            // A null model, a non-positive limit or no walls yields an empty list and leaves the
            // model untouched.
            if (members == null || maxSpanM <= 0.0 || walls == null || walls.Count == 0)
                return actions;

            // Positions are tested against the slab outlines combined with the real floor
            // outlines.
            var outlines = StructuralLayoutValidator.CombineOutlines(members.Where(m => m.Type == PlacedMemberType.Slab), realFloorOutlines);
            // Spans already judged are not tried again.
            var failed = new HashSet<(PlacedMember A, PlacedMember B)>();
            // Stand-in columns at the free ends of edge beams, shared between passes.
            var ends = new Dictionary<(PlacedMember, bool), PlacedMember>();
            // Each pass places at most one column and then recomputes every span from the model,
            // so a span needing several columns is relieved over several passes. The guard caps
            // the total number of passes.
            for (int guard = 0; guard < MaxReliefColumns; guard++)
            {
                var span = NextLongSpan(members, maxSpanM, failed, keep, ends);
                if (span == null) break;

                // The hard limit is tried only when it is wider than the span limit and the span
                // also exceeds it. For example, with a 6 m limit and an 8 m hard limit, a 9 m span
                // gets a second search with an 8 m window. A 7 m span with no spot found is
                // reported as kept long.
                var spot = FindReliefPosition(span, members, walls, outlines, openings, stairs, stairInfo, maxSpanM, minSpacingM)
                           // Where nothing fits within the span limit, a position within the hard limit is accepted.
                           ?? (limitM > maxSpanM && span.ClearM > limitM + 1e-6
                               ? FindReliefPosition(span, members, walls, outlines, openings, stairs, stairInfo, limitM, minSpacingM)
                               : null);
                // A balcony spot is no column to add: the overhang is carried as a cantilever.
                if (spot != null && (InBalcony(spot, span.Z, cantilevers)
                                     || OnCantileverBelow(spot, Template(span, members), cantilevers)))
                {
                    // The pair goes into the failed set so that NextLongSpan skips it from now on.
                    // Nothing is added to the model for it.
                    failed.Add((span.A, span.B));
                    actions.Add(new Action { Member = StructuralLayoutValidator.Tag(span.A) + "–" + StructuralLayoutValidator.Tag(span.B),
                        What = $"no column added at ({R(spot.X)}, {R(spot.Y)}): it would stand under a balcony (a part of the slab reaching past the floor below), " +
                               "which is carried as a cantilever from the building behind it, never on columns of its own" });
                }
                else if (spot == null)
                {
                    failed.Add((span.A, span.B));
                    actions.Add(KeptLong(span, maxSpanM));
                    continue;
                }
                else
                {
                    actions.Add(AddIntermediateColumn(members, span, spot, maxSpanM));
                    continue;
                }
            }

            return actions;
        }

        /// <summary>
        /// The lowest still-failing span, the longest first on its storey, from the beam
        /// lines and the edge beams.
        /// </summary>
        private static StructuralLayoutValidator.ColumnSpan NextLongSpan(List<PlacedMember> members, double maxSpanM,
            HashSet<(PlacedMember A, PlacedMember B)> failed, ICollection<PlacedMember> keep,
            Dictionary<(PlacedMember, bool), PlacedMember> ends)
            => StructuralLayoutValidator.ColumnSpansAlongBeamLines(
                   ColumnQueries.Beams(members), ColumnQueries.Columns(members), Tol)
                   .Concat(EdgeBeamSpans(members, ends))
                   .Where(s => s.ClearM > maxSpanM + 1e-6
                               && !failed.Contains((s.A, s.B)))
                   // Only spans with a beam outside the keep set qualify; null keep accepts anything.
                   .Where(s => keep == null || s.Beams.Any(b => !keep.Contains(b)))
                   .OrderBy(s => s.Z)
                   .ThenByDescending(s => s.ClearM)
                   .FirstOrDefault();

        /// <summary>
        /// The spans along each edge beam: cut at every column carrying the beam, with a
        /// stand-in column at each beam end no column carries.
        /// </summary>
        private static IEnumerable<StructuralLayoutValidator.ColumnSpan> EdgeBeamSpans(List<PlacedMember> members,
            Dictionary<(PlacedMember, bool), PlacedMember> ends)
        {
            var cols = ColumnQueries.Columns(members);
            var beams = ColumnQueries.Beams(members)
                .Where(x => x.Reason != null && x.Reason.StartsWith("edge beam", StringComparison.Ordinal)
                            && !ExistingBeams.Is(x)).ToList();
            foreach (var b in beams)
            {
                // Only on a horizontal beam line along X or Y.
                double dx = b.End.X - b.Start.X, dy = b.End.Y - b.Start.Y;
                bool alongX = Math.Abs(dy) <= 0.005 && Math.Abs(dx) > 0.005,
                     alongY = Math.Abs(dx) <= 0.005 && Math.Abs(dy) > 0.005;
                if (!alongX && !alongY) continue;
                double line = alongX ? (b.Start.Y + b.End.Y) * 0.5 : (b.Start.X + b.End.X) * 0.5,
                       z = (b.Start.Z + b.End.Z) * 0.5,
                       lo = alongX ? Math.Min(b.Start.X, b.End.X) : Math.Min(b.Start.Y, b.End.Y),
                       hi = alongX ? Math.Max(b.Start.X, b.End.X) : Math.Max(b.Start.Y, b.End.Y);

                var stops = new List<(PlacedMember col, double at, double half, double faceLo, double faceHi)>();
                foreach (var c in cols)
                {
                    double at = alongX ? c.Start.X : c.Start.Y;
                    var p = alongX ? new Vec3(at, line, z) : new Vec3(line, at, z);
                    if (at < lo - Tol || at > hi + Tol || !StructuralLayoutValidator.ColumnCarriesBeamEnd(c, p, Tol)) continue;
                    double half = StructuralLayoutValidator.ColumnHalfExtent(c, alongX ? 1 : 0, alongX ? 0 : 1);
                    stops.Add((c, at, half, at - half, at + half));
                }

                // The template is the first column carrying the beam, or else any column whose top
                // lies within 0.3 m of the beam's level. A beam with neither yields no spans at
                // all.
                var template = stops.Select(k => k.col).FirstOrDefault()
                               ?? cols.FirstOrDefault(c => Math.Abs((c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z)) - z) <= 0.3);
                if (template == null) continue;

                PlacedMember EndColumn(bool atLow)
                {
                    if (ends.TryGetValue((b, atLow), out var known)) return known;
                    double at = atLow ? lo : hi;
                    var col = template.Clone();
                    col.Tag = "end of " + StructuralLayoutValidator.Tag(b);
                    col.Start = alongX ? new Vec3(at, line, template.Start.Z) : new Vec3(line, at, template.Start.Z);
                    if (template.End != null)
                        col.End = alongX ? new Vec3(at, line, template.End.Z) : new Vec3(line, at, template.End.Z);
                    return ends[(b, atLow)] = col;
                }

                if (!stops.Any(k => k.at - k.half <= lo + Tol)) stops.Add((EndColumn(true), lo, 0.0, lo, lo));
                if (!stops.Any(k => k.at + k.half >= hi - Tol)) stops.Add((EndColumn(false), hi, 0.0, hi, hi));
                stops = stops.OrderBy(k => k.at).ToList();

                for (int i = 0; i + 1 < stops.Count; i++)
                {
                    double faceA = stops[i].faceHi, faceB = stops[i + 1].faceLo;
                    // Columns whose faces touch or overlap leave no clear span between them, so no
                    // span is reported there.
                    if (faceB - faceA <= 1e-6) continue;
                    yield return new StructuralLayoutValidator.ColumnSpan
                    {
                        A = stops[i].col,
                        B = stops[i + 1].col,
                        AlongX = alongX,
                        Line = line,
                        Z = z,
                        FaceA = faceA,
                        FaceB = faceB,
                        Beams = new List<PlacedMember> { b },
                    };
                }
            }
        }

        /// <summary>
        /// True when the spot lies in balcony space — inside a cantilever region at this
        /// level and more than <see cref="BalconyClearM"/> from its outline — or on a
        /// cantilever's free edge.
        /// </summary>
        private static bool InBalcony(Relief spot, double z, IReadOnlyList<CantileverRegion> cantilevers)
            => cantilevers != null && cantilevers.Any(r =>
                   (Math.Abs(r.Slab.ElevationZ - z) <= 0.3
                    && StructuralLayoutValidator.PointInPolygon(new Vec3(spot.X, spot.Y, 0), r.Outline)
                    && StructuralLayoutValidator.DistanceToPolygonEdge(new Vec3(spot.X, spot.Y, 0), r.Outline) > BalconyClearM)
                   || OnFreeEdge(r, spot, z));

        /// <summary>
        /// True when the spot sits on a cantilever's free edge at this level, off its back line.
        /// </summary>
        private static bool OnFreeEdge(CantileverRegion r, Relief spot, double z) =>
            Math.Abs(r.Slab.ElevationZ - z) <= 0.3
            && !r.OnBackLine(new Vec3(spot.X, spot.Y, 0))
            && r.FreeEdges.Any(e => StructuralLayoutValidator.DistanceToSegment(
                new Vec3(spot.X, spot.Y, 0), e.Item1, e.Item2)
                <= Math.Max(spot.W, spot.D) * 0.5 + BalconyClearM);

        /// <summary>
        /// True when the spot stands on a cantilever at the template column's foot, clear
        /// of every back edge.
        /// </summary>
        private static bool OnCantileverBelow(Relief spot, PlacedMember template,
                                              IReadOnlyList<CantileverRegion> cantilevers)
        {
            if (cantilevers == null || template.Start == null) return false;
            // The column's foot is tested, since that is the floor it would stand on.
            double z = template.End == null ? template.Start.Z : Math.Min(template.Start.Z, template.End.Z);
            var p = new Vec3(spot.X, spot.Y, 0);
            double half = Math.Min(spot.W, spot.D) * 0.5;
            // A spot close to any back edge is allowed; it must be more than its half-size plus
            // Tol from every back edge. Near a back edge, the structure behind the cantilever lies
            // under it.
            return cantilevers.Any(r => Math.Abs(r.Slab.ElevationZ - z) <= 0.3
                   && StructuralLayoutValidator.PointInPolygon(p, r.Outline)
                   && r.BackEdges.All(e => StructuralLayoutValidator.DistanceToSegment(p, e.Item1, e.Item2)
                                           > half + Tol));
        }

        /// <summary>
        /// True when the middle of the span stands over a cantilever below.
        /// </summary>
        private static bool OverCantileverBelow(StructuralLayoutValidator.ColumnSpan span, List<PlacedMember> members,
                                                IReadOnlyList<CantileverRegion> cantilevers)
        {
            double mid = (span.FaceA + span.FaceB) * 0.5;
            // The probe is 0.3 m square, so the midpoint must be more than 0.2 m from every back
            // edge.
            var probe = new Relief { X = span.AlongX ? mid : span.Line, Y = span.AlongX ? span.Line : mid, W = 0.3, D = 0.3 };
            return OnCantileverBelow(probe, Template(span, members), cantilevers);
        }

        /// <summary>
        /// Carries the span's beam on a cantilever from a column standing beside the line.
        /// Where a crossing beam already runs from that column to the line, the column is
        /// moved under it if needed and a cantilever beam is added along it; otherwise a
        /// new cantilever beam runs from the column out to the line. Returns null when no
        /// column shortens the span.
        /// </summary>
        private static ColumnSpanResolver.Action CantileverSupport(List<PlacedMember> members,
            StructuralLayoutValidator.ColumnSpan span,
            IReadOnlyList<List<Vec3>> stairs, double limitM, ICollection<PlacedMember> keep)
        {
            var b = span.Beams[0];
            if (!StructuralLayoutValidator.TryAxis(b, out bool alongX, out double line, out _, out _)) return null;
            double z = StructuralLayoutValidator.BeamZ(b);
            var beams = ColumnQueries.Beams(members).Where(o => Math.Abs(StructuralLayoutValidator.BeamZ(o) - z) <= 1.0).ToList();
            (PlacedMember m, double along, double perp, double hc, PlacedMember carrier, double shift) best = default;
            foreach (var m in ColumnQueries.Columns(members))
            {
                if (m.End == null || Math.Abs(StructuralLayoutValidator.ColumnTopZ(m) - z) > 0.30000099999999996) continue;
                double along = alongX ? m.Start.X : m.Start.Y;
                double perp = (alongX ? m.Start.Y : m.Start.X) - line;
                // A column on the line itself, or more than 1.5 m off it, is no cantilever root.
                if (Math.Abs(perp) <= StructuralLayoutValidator.ColumnHalfExtent(m, alongX ? 0 : 1, alongX ? 1 : 0)
                    || Math.Abs(perp) > 1.5) continue;
                // Whether this column may be moved: not an existing column, not one the caller keeps.
                bool movable = !StructuralLayoutValidator.IsExistingColumn(m) && (keep == null || !keep.Contains(m));
                var onBeam = BeamOverColumn(beams, b, m, alongX, line, movable);
                // A crossing beam fixes where the cantilever meets the line, rather than the
                // column's own coordinate.
                if (onBeam != null) along = onBeam.Value.along;
                // The support must land at least 1 m inside each face of the span.
                if (along < span.FaceA + 1.0 || along > span.FaceB - 1.0) continue;
                if (onBeam == null)
                {
                    var root = new Vec3(m.Start.X, m.Start.Y, z);
                    var tip = alongX ? new Vec3(along, line, z) : new Vec3(line, along, z);
                    var mid = new Vec3((root.X + tip.X) * 0.5, (root.Y + tip.Y) * 0.5, 0);
                    // The midpoint test uses the stair outlines as passed in. In the deep-beam
                    // callers these are the grown rectangles.
                    if (stairs != null && stairs.Any(st => StructuralLayoutValidator.PointInPolygon(mid, st))) continue;
                    // A beam already reaching this site: an end near the tip and running past the root.
                    if (beams.Any(o => o != b && (StructuralLayoutValidator.Dist2(o.Start, tip) <= 0.3 || StructuralLayoutValidator.Dist2(o.End, tip) <= 0.3)
                                          && StructuralLayoutValidator.DistanceToSegment(root, o.Start, o.End) <= 0.3)) continue;
                }

                double hc = Math.Max(along - span.FaceA, span.FaceB - along);
                // Relief must cut the longer remaining part by at least 1 m below the clear span.
                // Of the qualifying columns, the one leaving the shortest longer part wins. For
                // example, with faces at 0 and 10, supports at 4 and 5 give 6 and 5, so 5 is
                // chosen.
                if (hc >= span.ClearM - 1.0 || (best.m != null && hc >= best.hc)) continue;
                best = (m, along, perp, hc, onBeam?.carrier, onBeam?.shift ?? 0);
            }

            if (best.m == null) return null;
            if (best.carrier != null)
            {
                // The standing column is moved under the crossing beam, which then works as
                // the cantilever; its end nearest the line is brought onto the line.
                if (Math.Abs(best.shift) > 1e-6)
                    ColumnMover.Move(best.m, alongX ? best.shift : 0, alongX ? 0 : best.shift, ColumnQueries.Beams(members));
                var carrier = best.carrier;
                var pick = (Math.Abs((alongX ? carrier.Start.Y : carrier.Start.X) - line)
                            <= Math.Abs((alongX ? carrier.End.Y : carrier.End.X) - line))
                           ? carrier.Start : carrier.End;
                // far is the point on the carrier above the column, at the beam's level.
                Vec3 far = alongX ? new Vec3(best.along, best.m.Start.Y, z) : new Vec3(best.m.Start.X, best.along, z);
                var member = new PlacedMember
                {
                    Type = PlacedMemberType.Beam,
                    Tag = NextTag(members, "CB"),
                    Material = carrier.Material,
                    SizeM = carrier.SizeM,
                    WidthM = carrier.WidthM,
                    DepthM = carrier.DepthM,
                    Start = far,
                    End = new Vec3(pick.X, pick.Y, pick.Z),
                    Reason = $"{"cantilever beam from column"} {StructuralLayoutValidator.Tag(best.m)} out to beam {StructuralLayoutValidator.Tag(b)} on the line of beam {StructuralLayoutValidator.Tag(carrier)}, " +
                             $"{R(Math.Abs(best.perp))} m in front of it: it carries that beam " +
                             $"where no column can stand under it (the floor below projects there as a cantilever), so its {R(span.ClearM)} m span becomes " +
                             $"{R(best.along - span.FaceA)} + {R(span.FaceB - best.along)} m",
                };
                pick.X = far.X;
                pick.Y = far.Y;
                members.Add(member);
                return new Action { Member = member.Tag,
                    What = (Math.Abs(best.shift) > 1e-6
                               ? $"column {StructuralLayoutValidator.Tag(best.m)} moved {R(Math.Abs(best.shift))} m so beam {StructuralLayoutValidator.Tag(carrier)} passes over it, and "
                               : "") +
                           $"the {R(Math.Abs(best.perp))} m of beam {StructuralLayoutValidator.Tag(carrier)} from column " +
                           $"{StructuralLayoutValidator.Tag(best.m)} to beam {StructuralLayoutValidator.Tag(b)} now works as a cantilever carrying it, so its " +
                           $"{R(span.ClearM)} m span becomes {R(best.along - span.FaceA)} + {R(span.FaceB - best.along)} m — no column stands under it there, " +
                           $"and no second beam is added beside the one already there" };
            }

            var newBeam = new PlacedMember
            {
                Type = PlacedMemberType.Beam,
                Tag = NextTag(members, "CB"),
                Material = b.Material,
                SizeM = b.SizeM,
                WidthM = b.WidthM,
                DepthM = b.DepthM,
                // The cantilever runs out from the standing column to the beam.
                Start = new Vec3(best.m.Start.X, best.m.Start.Y, z),
                End = alongX ? new Vec3(best.along, line, z) : new Vec3(line, best.along, z),
                Reason = $"{"cantilever beam from column"} {StructuralLayoutValidator.Tag(best.m)} out to beam {StructuralLayoutValidator.Tag(b)}, {R(Math.Abs(best.perp))} m in front of it: it carries that beam " +
                         $"where no column can stand under it (the floor below projects there as a cantilever), so its {R(span.ClearM)} m span becomes " +
                         $"{R(best.along - span.FaceA)} + {R(span.FaceB - best.along)} m",
            };
            members.Add(newBeam);
            return new Action { Member = newBeam.Tag,
                What = $"carries beam {StructuralLayoutValidator.Tag(b)} on a {R(Math.Abs(best.perp))} m cantilever from column {StructuralLayoutValidator.Tag(best.m)}: no column can stand under the beam's {R(span.ClearM)} m span " +
                       $"(the floor below projects there), so the column behind it carries it and the span becomes {R(best.along - span.FaceA)} + {R(span.FaceB - best.along)} m" +
                       (best.hc > limitM + 1e-6 ? $" — still above the {R(limitM)} m limit, flagged for review" : "") };
        }

        /// <summary>
        /// A beam crossing the line from the column's position, with its coordinate along
        /// the line and the shift the column needs to stand under it — at most
        /// <see cref="NudgeM"/>, and zero for a column that may not be moved.
        /// </summary>
        private static (PlacedMember carrier, double along, double shift)? BeamOverColumn(List<PlacedMember> beams, PlacedMember b, PlacedMember c,
                                                                  bool alongX, double line, bool movable)
        {
            double cx = alongX ? c.Start.X : c.Start.Y;
            double cy = alongX ? c.Start.Y : c.Start.X;
            double head = StructuralLayoutValidator.ColumnHalfExtent(c, alongX ? 1 : 0, alongX ? 0 : 1);
            foreach (var o in beams)
            {
                if (o == b || !StructuralLayoutValidator.TryAxis(o, out bool oOnX, out double oAlong, out double oLo, out double oHi)
                    || oOnX == alongX) continue;                                  // its own direction
                if (Math.Abs(oLo - line) > Tol && Math.Abs(oHi - line) > Tol) continue;
                // The column must lie within the crossing beam's extent and no more than 1.5 m
                // from the line. Only a beam with one end within Tol of the line is considered.
                if (cy < Math.Min(oLo, oHi) - Tol || cy > Math.Max(oLo, oHi) + Tol || Math.Abs(cy - line) > 1.5) continue;
                double offset = oAlong - cx;
                double reach = head - InsideBodyM;
                double cover = Math.Abs(offset) <= reach ? 0
                    : Math.Sign(offset) * (Math.Abs(offset) - reach);
                // A column that may not be moved is accepted only when the beam already passes
                // over it.
                if (Math.Abs(cover) > NudgeM || (cover != 0 && !movable)) continue;
                return (o, oAlong, cover);
            }
            return null;
        }

        private static Action KeptLong(StructuralLayoutValidator.ColumnSpan span, double maxSpanM) => new Action
        {
            Member = StructuralLayoutValidator.Tag(span.A) + "–" + StructuralLayoutValidator.Tag(span.B),
            What = $"kept at {R(span.ClearM)} m (span limit {R(maxSpanM)} m): no intermediate column can stand anywhere between them — " +
                   "every position along the line is a door, window or opening, outside a wall, or too close to another column. " +
                   "Its beam must be sized for the full span.",
        };

        /// <summary>
        /// Adds a column at the relief spot, sized and levelled like the span's template
        /// column, just before the span's far column in the model's list.
        /// </summary>
        private static Action AddIntermediateColumn(List<PlacedMember> members, StructuralLayoutValidator.ColumnSpan span,
            Relief spot, double maxSpanM)
        {
            var tmpl = Template(span, members);
            var column = new PlacedMember
            {
                Type = PlacedMemberType.Column,
                Tag = NextTag(members, "MC"),
                WidthM = spot.W,
                DepthM = spot.D,
                SizeM = tmpl.SizeM,
                Material = tmpl.Material,
                Start = new Vec3(spot.X, spot.Y, tmpl.Start.Z),
                End = tmpl.End == null ? null : new Vec3(spot.X, spot.Y, tmpl.End.Z),
                Reason = $"Intermediate column: columns {StructuralLayoutValidator.Tag(span.A)} and {StructuralLayoutValidator.Tag(span.B)} were {R(span.ClearM)} m apart finish-to-finish " +
                         $"along one beam line, beyond the span limit of {R(maxSpanM)} m (the economical 6 m, or the configured maximum where smaller). Placed {spot.Where}.",
            };
            int at = members.IndexOf(span.B);
            members.Insert(at >= 0 ? at : members.Count, column);
            return new Action { Member = column.Tag,
                What = $"added between {StructuralLayoutValidator.Tag(span.A)} and {StructuralLayoutValidator.Tag(span.B)} ({R(span.ClearM)} m apart, span limit {R(maxSpanM)} m) at " +
                       $"({R(spot.X)}, {R(spot.Y)}), {spot.Where}; the continuous beam now runs over it" };
        }

        /// <summary>
        /// Adds a column under every beam whose longest unsupported segment needs a beam at
        /// least <see cref="MaxPracticalDepthM"/> deep, or runs past
        /// <paramref name="longSpanM"/>. Where no column can stand and the span lies over a
        /// cantilever below, the beam is carried on a cantilever instead; otherwise the
        /// beam is reported as kept.
        /// </summary>
        public static List<Action> RelieveDeepBeams(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> realFloorOutlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings,
            IReadOnlyList<List<Vec3>> stairs, double maxSpanM, double minSpacingM, ICollection<PlacedMember> keep = null,
            double longSpanM = 0.0, IReadOnlyList<CantileverRegion> cantilevers = null)
        {
            var actions = new List<Action>();
            if (members == null || maxSpanM <= 0.0 || walls == null || walls.Count == 0)
                return actions;

            var outlines = StructuralLayoutValidator.CombineOutlines(members.Where(m => m.Type == PlacedMemberType.Slab), realFloorOutlines);
            var failed = new HashSet<PlacedMember>();
            // Stairs with fewer than three points are dropped. The rest become their bounding
            // rectangle grown by StairClearanceM. stairInfo is not passed on, so only these
            // rectangles limit positions near stairs.
            var grownStairs = stairs?.Where(st => st != null && st.Count >= 3).Select(st => Grown(st, StairClearanceM)).ToList();
            for (int guard = 0; guard < MaxReliefColumns; guard++)
            {
                var next = NextDeepSpan(members, walls, failed, keep, longSpanM);
                if (next == null) break;
                var span = next.Value.span;
                double depth = next.Value.depth;

                var spot = FindReliefPosition(span, members, walls, outlines, openings, grownStairs, null, maxSpanM, minSpacingM);
                bool overCantilever = OverCantileverBelow(span, members, cantilevers);
                // A spot standing on a cantilever below is discarded, so the cantilever route can
                // be tried instead.
                if (spot != null && OnCantileverBelow(spot, Template(span, members), cantilevers)) spot = null;

                var carried = spot == null && overCantilever
                    ? CantileverSupport(members, span, grownStairs, longSpanM > 0.0 ? longSpanM : maxSpanM, keep)
                    : null;
                if (carried != null)
                {
                    // A carried beam is not marked failed. It is judged again on the next pass
                    // with the new cantilever beam in the model. The guard bounds how often this
                    // can happen.
                    actions.Add(carried);
                }
                else if (spot == null)
                {
                    // Failures here are keyed by beam, not by column pair as in Relieve.
                    failed.Add(span.Beams[0]);
                    actions.Add(new Action
                    {
                        Member = StructuralLayoutValidator.Tag(span.Beams[0]),
                        What = depth >= MaxPracticalDepthM - 1e-9
                            ? $"kept {R(depth)} m deep for its {R(span.ClearM)} m span: no column can stand under it — every position along it is a door, " +
                              "window or opening, outside a wall, or too close to another column"
                            : $"kept at {R(span.ClearM)} m with no column under it: every position along it is a door, window or opening, outside a wall of the storey below, " +
                              "or too close to another column — it must be sized for the full span",
                    });
                }
                else
                {
                    actions.Add(AddColumnUnderBeam(members, span, spot, depth));
                }
            }

            return actions;
        }

        /// <summary>
        /// Carries every deep or long beam that spans over a cantilever below on a
        /// cantilever beam from a column beside it, returning what was done.
        /// </summary>
        public static List<Action> CarryOnCantilevers(List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            IReadOnlyList<List<Vec3>> stairs, ICollection<PlacedMember> keep, double longSpanM,
            IReadOnlyList<CantileverRegion> cantilevers)
        {
            var actions = new List<Action>();
            if (members == null || walls == null || walls.Count == 0 || longSpanM <= 0.0
                || cantilevers == null || cantilevers.Count == 0)
                return actions;

            var failed = new HashSet<PlacedMember>();
            var grownStairs = stairs?.Where(st => st != null && st.Count >= 3).Select(st => Grown(st, StairClearanceM)).ToList();
            for (int guard = 0; guard < MaxReliefColumns; guard++)
            {
                var next = NextDeepSpan(members, walls, failed, keep, longSpanM);
                if (next == null) break;
                var span = next.Value.span;

                var carried = OverCantileverBelow(span, members, cantilevers)
                    ? CantileverSupport(members, span, grownStairs, longSpanM, keep)
                    : null;
                // Beams whose middle is not over a cantilever, or that find no supporting column,
                // are marked failed. They are not offered again in this call.
                if (carried != null) actions.Add(carried);
                else failed.Add(span.Beams[0]);
            }

            return actions;
        }

        /// <summary>
        /// The lowest beam whose longest segment has a free end and either needs a beam at
        /// least <see cref="MaxPracticalDepthM"/> deep or runs past <paramref name="longSpanM"/>,
        /// as a span with the required depth. A free end is stood in for by the column
        /// nearest the segment's middle.
        /// </summary>
        private static (StructuralLayoutValidator.ColumnSpan span, double depth)? NextDeepSpan(List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, HashSet<PlacedMember> failed,
            ICollection<PlacedMember> keep, double longSpanM)
        {
            var columns = ColumnQueries.Columns(members);
            var beams = ColumnQueries.Beams(members);
            foreach (var beam in beams.OrderBy(x => StructuralLayoutValidator.BeamZ(x)))
            {
                if (failed.Contains(beam) || (keep != null && keep.Contains(beam))
                    || !StructuralLayoutValidator.TryAxis(beam, out bool alongX, out double line, out _, out _)) continue;
                var segment = LongestSegment(beam, alongX, columns, beams);
                // Only segments with at least one end not on a column are handled here. Spans
                // between two columns are left to Relieve.
                if (segment == null || (segment.Value.atLo != null && segment.Value.atHi != null)) continue;
                var (lo, hi, atLo, atHi) = segment.Value;

                var required = StructuralLayoutValidator.RequiredBeamDepth(beam, columns, beams, walls);
                bool deep = required.Item1 >= MaxPracticalDepthM - 1e-9;
                // Beams that already exist, and cantilever beams, never count as too long; they
                // count only by depth.
                bool tooLong = longSpanM > 0.0 && hi - lo > longSpanM + 1e-6
                               && !ExistingBeams.Is(beam) && !StructuralLayoutValidator.IsCantileverBeam(beam);
                if (!deep && !tooLong) continue;

                double z = StructuralLayoutValidator.BeamZ(beam);
                double mid = (lo + hi) * 0.5;
                // The column nearest the segment's middle stands in for a missing end. Its
                // distance is measured on the line, plus its offset from it. It supplies a
                // template, not a face.
                var nearest = columns
                    .Where(c => c.End != null && Math.Abs(StructuralLayoutValidator.ColumnTopZ(c) - z) <= 0.30000099999999996)
                    .OrderBy(c => Math.Abs((alongX ? c.Start.X : c.Start.Y) - mid) + Math.Abs((alongX ? c.Start.Y : c.Start.X) - line))
                    .FirstOrDefault();
                // With no column topping out at this level, the beam has no template and is
                // dropped.
                if (nearest == null)
                {
                    failed.Add(beam);
                    continue;
                }

                // A missing end has zero half-width, so the face there is the segment end itself.
                double Half(PlacedMember c) => c == null ? 0.0 : StructuralLayoutValidator.ColumnHalfExtent(c, alongX ? 1 : 0, alongX ? 0 : 1);
                var span = new StructuralLayoutValidator.ColumnSpan
                {
                    A = atLo ?? nearest,
                    B = atHi ?? nearest,
                    AlongX = alongX,
                    Line = line,
                    Z = z,
                    FaceA = lo + Half(atLo),
                    FaceB = hi - Half(atHi),
                };
                span.Beams.Add(beam);
                return (span, required.Item1);
            }
            return null;
        }

        /// <summary>
        /// The polygon's bounding rectangle grown by <paramref name="by"/> on every side.
        /// </summary>
        private static List<Vec3> Grown(List<Vec3> polygon, double by)
        {
            // This is a bounding rectangle, not an offset of the outline. An L-shaped stair blocks
            // its whole enclosing box plus the margin.
            double minX = polygon.Min(p => p.X) - by;
            double maxX = polygon.Max(p => p.X) + by;
            double minY = polygon.Min(p => p.Y) - by;
            double maxY = polygon.Max(p => p.Y) + by;
            return new List<Vec3>
            {
                new Vec3(minX, minY, 0),
                new Vec3(maxX, minY, 0),
                new Vec3(maxX, maxY, 0),
                new Vec3(minX, maxY, 0),
            };
        }

        /// <summary>
        /// The longest stretch of a beam between its supports — the columns it serves,
        /// the tips of cantilevers under it and, where no column carries them, its own
        /// ends — with the column at each end, null where there is none.
        /// </summary>
        private static (double lo, double hi, PlacedMember atLo, PlacedMember atHi)? LongestSegment(PlacedMember b, bool alongX,
            List<PlacedMember> columns, List<PlacedMember> beams)
        {
            double At(Vec3 p) => alongX ? p.X : p.Y;
            var served = BeamColumnTrimmer.ColumnsServedByBeam(b, columns);
            var stops = served.Select(c => (at: At(c.Start), col: c)).ToList();
            double sign = At(b.End) >= At(b.Start) ? 1 : -1;
            stops.AddRange(StructuralLayoutValidator.CantileverTipsUnder(b, beams)
                .Select(s => (at: At(b.Start) + sign * s, col: (PlacedMember)null)));
            // The beam's own ends become stops only where no served column carries them. The
            // stop's null column marks a free end.
            if (!served.Any(c => StructuralLayoutValidator.ColumnCarriesBeamEnd(c, b.Start, Tol))) stops.Add((At(b.Start), null));
            if (!served.Any(c => StructuralLayoutValidator.ColumnCarriesBeamEnd(c, b.End, Tol))) stops.Add((At(b.End), null));
            stops = stops.OrderBy(p => p.at).ToList();

            (double lo, double hi, PlacedMember atLo, PlacedMember atHi)? best = null;
            for (int i = 0; i + 1 < stops.Count; i++)
                if (best == null || stops[i + 1].at - stops[i].at > best.Value.hi - best.Value.lo)
                    best = (stops[i].at, stops[i + 1].at, stops[i].col, stops[i + 1].col);
            return best;
        }

        /// <summary>
        /// Adds a column under a deep beam at the relief spot, sized and levelled like the
        /// span's template column.
        /// </summary>
        private static Action AddColumnUnderBeam(List<PlacedMember> members, StructuralLayoutValidator.ColumnSpan span,
            Relief spot, double depth)
        {
            var tmpl = Template(span, members);
            string beam = StructuralLayoutValidator.Tag(span.Beams[0]);
            var column = new PlacedMember
            {
                Type = PlacedMemberType.Column,
                Tag = NextTag(members, "MC"),
                WidthM = spot.W,
                DepthM = spot.D,
                SizeM = tmpl.SizeM,
                Material = tmpl.Material,
                Start = new Vec3(spot.X, spot.Y, tmpl.Start.Z),
                End = tmpl.End == null ? null : new Vec3(spot.X, spot.Y, tmpl.End.Z),
                Reason = $"Intermediate column under beam {beam}: its {R(span.ClearM)} m span needed a {R(depth)} m deep beam, more than the practical " +
                         $"{R(MaxPracticalDepthM)} m. Placed {spot.Where}.",
            };
            // Unlike AddIntermediateColumn, the column is appended at the end of the list.
            members.Add(column);
            return new Action { Member = column.Tag,
                What = $"added under beam {beam} at ({R(spot.X)}, {R(spot.Y)}), {spot.Where}: its {R(span.ClearM)} m span needed a {R(depth)} m deep beam " +
                       $"(practical limit {R(MaxPracticalDepthM)} m); the beam now runs continuous over it" };
        }

        /// <summary>
        /// The best position for a relief column on the span: wall junctions, beam
        /// crossings and columns of other storeys on the line first, then positions in the
        /// wall clear of openings, stepping out from the ideal spacing. Each candidate is
        /// flushed onto its wall, kept inside the floor on a facade, and must fit; the
        /// best is ranked by kind, share hidden in walls, reach onto the facade and
        /// distance from the ideal. Null when none fits.
        /// </summary>
        internal static Relief FindReliefPosition(StructuralLayoutValidator.ColumnSpan s, List<PlacedMember> members,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<List<Vec3>> outlines,
            IReadOnlyList<StructuralLayoutValidator.WallOpening> openings, IReadOnlyList<List<Vec3>> stairs,
            IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, double maxSpanM, double minSpacingM)
        {
            if (walls == null || walls.Count == 0 || maxSpanM <= 0.0) return null;
            var tmpl = Template(s, members);
            if (tmpl.Start == null) return null;
            // Openings with no width are dropped. Each kept opening is paired with its host wall
            // once, here, rather than on every fit test.
            var ops = (openings ?? new List<StructuralLayoutValidator.WallOpening>()).Where(o => o.WidthM > 1e-4)
                .Select(o => (o, host: StructuralLayoutValidator.HostWallOf(o, walls))).ToList();
            var frames = StructuralLayoutValidator.BuildWallFrames(walls, outlines);
            var others = ColumnQueries.Columns(members);
            // At least Tol is always left between the new column and each span column, even when
            // the minimum spacing is zero.
            var gap = Math.Max(minSpacingM, Tol);

            var orients = Orientations(tmpl);
            double hIdeal = orients.Max(o => HalfAlong(s, o));

            // The number of columns the span needs, and the first of them evenly spaced.
            int n = ColumnsNeeded(s, hIdeal, maxSpanM);
            // This worked example assumes a 14 m clear span, 0.2 m half-length and a 6 m limit.
            // One column leaves (14 − 0.4) / 2 = 6.8 m gaps, which is too long. Two leave (14 −
            // 0.8) / 3 = 4.4 m gaps, so n = 2 and ideal = FaceA + 4.4 + 0.2. Only this first
            // column is placed now, and the rest follow on later passes.
            double firstGap = (s.ClearM - n * 2 * hIdeal) / (n + 1);
            double ideal = s.FaceA + firstGap + hIdeal;

            // Where a column of this half-length may stand: clear of the near face by the
            // spacing, within the span limit of it, and for a single column also within
            // the span limit of the far face.
            (double lo, double hi) Window(double hA)
            {
                double lo = s.FaceA + gap + hA;
                double hi = Math.Min(s.FaceA + maxSpanM + hA, s.FaceB - gap - hA);
                // A single column must also leave no more than the limit to the far face. Take
                // FaceA = 0, FaceB = 10, a 6 m limit, hA = 0.2 and a 0.05 gap: lo = max(0.25, 3.8)
                // = 3.8 and hi = min(6.2, 9.75) = 6.2. A centre at 3.8 has its far face at 4.0,
                // exactly 6 m short of FaceB.
                if (n == 1) lo = Math.Max(lo, s.FaceB - maxSpanM - hA);
                return (lo, hi);
            }

            var windows = orients.Select(o => Window(HalfAlong(s, o))).ToList();
            // The search range is the union of the windows of both orientations. Each candidate is
            // checked again against its own orientation's window below.
            double wLo = windows.Min(w => w.lo);
            double wHi = windows.Max(w => w.hi);
            if (wLo > wHi) return null;

            var meetings = MeetingCandidates(s, tmpl, members, walls, others);
            meetings.AddRange(ClearCandidates(s, orients, ops, ideal, wLo, wHi));

            var designs = new List<(Relief spot, int rank, double hidden, double facadeReach, double dist)>();
            foreach (var c in meetings)
             foreach (var o in orients)
             {
                var (lo, hi) = Window(HalfAlong(s, o));
                if (c.along < lo - 1e-09 || c.along > hi + 1e-09) continue;
                double halfAcross = (s.AlongX ? o.depthM : o.widthM) * 0.5;
                var flushed = OnLineFlushed(s, tmpl, c.along, o, lo, hi, halfAcross, frames, outlines, walls);
                // On the building's edge and not in a wall: kept inside the floor outline.
                bool onFacade = OnFacade(s, c.along, outlines) && !StructuralLayoutValidator.ColumnStandsInAWall(flushed, walls, Tol);
                if (onFacade)
                {
                    flushed = FlushInside(flushed, s, halfAcross, outlines);
                    // A position that landed in a wall after being moved inside the floor is not
                    // treated as a facade position here. It is discarded.
                    if (StructuralLayoutValidator.ColumnStandsInAWall(flushed, walls, Tol)) continue;
                }
                if (!Fits(flushed, s, others, walls, outlines, ops, stairs, stairInfo, minSpacingM, onFacade))
                {
                    // A wall junction may still take the column a step across the line.
                    if (!(!onFacade && c.rank == 0) || c.where != JunctionWhere) continue;
                    var across = AcrossJunction(flushed, s, halfAcross, others, walls, outlines, ops, stairs, stairInfo, minSpacingM);
                    if (across == null) continue;
                    flushed = across;
                }
                // The unfiltered openings list is used here, including those of zero width.
                if (TurnedAcrossItsWall(flushed, walls, outlines, openings)) continue;
                var where = !onFacade ? c.where
                    : c.where == ClearWhere ? FacadeWhere : c.where + ", on the building's edge, where no wall stands under the beam";
                designs.Add((new Relief { X = flushed.Start.X, Y = flushed.Start.Y, W = o.widthM, D = o.depthM, Where = where },
                    onFacade ? c.rank + FacadePenalty : c.rank,
                    StructuralLayoutValidator.HiddenShare(flushed, walls),
                    onFacade ? halfAcross : 0,
                    Math.Abs(c.along - ideal)));
             }
            if (designs.Count == 0) return null;
            return designs.OrderBy(k => k.rank)
                .ThenByDescending(k => Math.Round(k.hidden / HiddenShareStep))
                .ThenBy(k => k.facadeReach)
                .ThenBy(k => k.dist)
                .First().spot;
        }

        /// <summary>
        /// True when the column check reports the probe as turned to hide in its wall.
        /// </summary>
        private static bool TurnedAcrossItsWall(PlacedMember probe, IReadOnlyList<StructuralLayoutValidator.WallLine> walls,
            List<List<Vec3>> outlines, IReadOnlyList<StructuralLayoutValidator.WallOpening> openings)
        {
            var v = new List<LayoutViolation>();
            ColumnWallChecks.TurnedToHideInWall(new List<PlacedMember> { probe }, walls, outlines, v, openings);
            // Only error-level reports reject the position.
            return v.Any(x => x.Severity == "error");
        }

        private static List<(double widthM, double depthM)> Orientations(PlacedMember tmpl)
        {
            var list = new List<(double widthM, double depthM)> { (tmpl.WidthM, tmpl.DepthM) };
            // A square template gives one orientation. Otherwise the turned one is tried as well.
            if (Math.Abs(tmpl.WidthM - tmpl.DepthM) > 1e-6) list.Add((tmpl.DepthM, tmpl.WidthM));
            return list;
        }

        /// <summary>
        /// The least number of columns, up to <see cref="MaxColumnsPerSpan"/>, that leaves
        /// every gap of the span at most <paramref name="maxSpanM"/>.
        /// </summary>
        private static int ColumnsNeeded(StructuralLayoutValidator.ColumnSpan s, double hIdeal, double maxSpanM)
        {
            int n = 1;
            while (n < MaxColumnsPerSpan && (s.ClearM - n * 2 * hIdeal) / (n + 1) > maxSpanM) n++;
            return n;
        }

        /// <summary>
        /// A column-sized probe on the span's line at <paramref name="along"/>, flushed onto
        /// its wall when that keeps it on the line and inside the window; otherwise the bare probe.
        /// </summary>
        private static PlacedMember OnLineFlushed(StructuralLayoutValidator.ColumnSpan s, PlacedMember tmpl, double along,
            (double widthM, double depthM) o, double lo, double hi, double halfAcross,
            List<StructuralLayoutValidator.WallFrame> frames, List<List<Vec3>> outlines,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls)
        {
            var onLine = OnLine(s, along);
            var bare = ColumnQueries.Probe(tmpl, onLine.X, onLine.Y, o.widthM, o.depthM);
            // Two separate probes are made because FlushOntoWalls moves the probe it is given. The
            // bare one stays on the line as the fallback.
            var probe = ColumnQueries.Probe(tmpl, onLine.X, onLine.Y, o.widthM, o.depthM);
            ColumnPlacementResolver.FlushOntoWalls(probe, frames, outlines, walls, null, null);
            double fa = s.AlongX ? probe.Start.X : probe.Start.Y, fp = s.AlongX ? probe.Start.Y : probe.Start.X;
            // The flushed position is kept only while the beam line still runs at least 1 cm
            // inside the column's body, and while its centre stays within the window.
            return Math.Abs(fp - s.Line) <= halfAcross - FacadeStepM && fa >= lo - 1e-09 && fa <= hi + 1e-09 ? probe : bare;
        }

        /// <summary>
        /// Positions on the span's line where a wall of the storey crosses it, where a
        /// crossing beam at the same level meets it, and where a column of another storey
        /// stands in line with it.
        /// </summary>
        private static List<(double along, int rank, string where)> MeetingCandidates(StructuralLayoutValidator.ColumnSpan s, PlacedMember tmpl,
            List<PlacedMember> members, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<PlacedMember> others)
        {
            var list = new List<(double along, int rank, string where)>();

            // Walls on the column's storey running across the span's line.
            double ax = s.AlongX ? 1.0 : 0.0, ay = s.AlongX ? 0.0 : 1.0;         // the span's own direction
            foreach (var w in walls)
            {
                if (!StructuralLayoutValidator.WallOnColumnStorey(w, tmpl)) continue;
                double wx = w.B.X - w.A.X, wy = w.B.Y - w.A.Y, wl = Math.Sqrt(wx * wx + wy * wy);
                // Only walls square to the span's direction qualify; the dot-product test allows
                // about 1%. The wall's midpoint then gives its coordinate along the line.
                if (wl < 1e-9 || Math.Abs(wx / wl * ax + wy / wl * ay) > 1e-2) continue;
                double across = s.AlongX ? (w.A.X + w.B.X) * 0.5 : (w.A.Y + w.B.Y) * 0.5;
                // The wall counts as meeting the line when it crosses it or ends within
                // JunctionReachM beyond its half-thickness.
                if (StructuralLayoutValidator.DistanceFromPointToWall(OnLine(s, across), w) <= w.ThicknessM * 0.5 + JunctionReachM)
                    list.Add((across, 0, JunctionWhere));
            }

            // Beams at the span's level that meet its line.
            foreach (var b in ColumnQueries.Beams(members))
            {
                if (s.Beams.Contains(b) || Math.Abs((b.Start.Z + b.End.Z) * 0.5 - s.Z) > Tol) continue;   // its own beam, another floor
                bool otherAlongX = Math.Abs(b.End.Y - b.Start.Y) <= 0.005, otherAlongY = Math.Abs(b.End.X - b.Start.X) <= 0.005;
                // Only beams running exactly along the span's own axis are skipped here. A
                // crossing beam's Start coordinate is taken as where it meets the line.
                if (otherAlongX == s.AlongX && otherAlongY == !s.AlongX) continue; // parallel: never meets the span
                double onAlong = s.AlongX ? b.Start.X : b.Start.Y;
                if (StructuralLayoutValidator.DistanceFromPointToWall(OnLine(s, onAlong),
                        new StructuralLayoutValidator.WallLine(b.Start, b.End, 0, false, double.NaN, double.NaN)) <= Tol)
                    list.Add((onAlong, 0, BeamWhere));
            }

            // Columns of the storey above or below standing in line with the span.
            foreach (var o in others)
            {
                if (StructuralLayoutValidator.SpacingApplies(o, tmpl)) continue;                     // same storey
                double face = s.AlongX ? o.Start.Y : o.Start.X;
                if (Math.Abs(face - s.Line) <= 0.3)
                    list.Add((s.AlongX ? o.Start.X : o.Start.Y, 0, "in line with column " + StructuralLayoutValidator.Tag(o) + " of the storey above or below"));
            }
            return list;
        }

        /// <summary>
        /// Positions in the wall: every 5 cm step outward from <paramref name="ideal"/>
        /// within the window, the window's ends, and the positions just clear of each
        /// opening on either side.
        /// </summary>
        private static List<(double along, int rank, string where)> ClearCandidates(StructuralLayoutValidator.ColumnSpan s,
            List<(double widthM, double depthM)> orients,
            List<(StructuralLayoutValidator.WallOpening o, StructuralLayoutValidator.WallLine? host)> ops, double ideal, double wLo, double wHi)
        {
            var list = new List<(double along, int rank, string where)>();

            // The step count covers the farther window end from the ideal. For an ideal at 5 in a
            // window of [3.8, 6.2], steps = ceil(1.2 / 0.05) + 1 = 25, reaching ±1.25 m. Positions
            // outside the window are filtered out.
            int steps = (int)Math.Ceiling(Math.Max(Math.Abs(ideal - wLo), Math.Abs(wHi - ideal)) / Tol) + 1;
            for (int k = 0; k <= 2 * steps; k++)
            {
                // Integer division makes k = 0, 1, 2, 3, 4 give ideal, +5 cm, −5 cm, +10 cm, −10
                // cm, and so on. Positions are therefore tried in order of their distance from the
                // ideal.
                double w = ideal + (k + 1) / 2 * Tol * (k % 2 == 1 ? 1 : -1);
                if (w >= wLo - 1e-09 && w <= wHi + 1e-09) list.Add((w, 1, ClearWhere));
            }
            list.Add((wLo, 1, ClearWhere));
            list.Add((wHi, 1, ClearWhere));

            foreach (var k in ops)
            {
                double center = s.AlongX ? k.o.Centre.X : k.o.Centre.Y;
                // Where HalfXM or HalfYM is unset, half the width is used. The result is never
                // less than half the width.
                double half = s.AlongX ? (k.o.HalfXM > 1e-4 ? k.o.HalfXM : k.o.WidthM * 0.5)
                                       : (k.o.HalfYM > 1e-4 ? k.o.HalfYM : k.o.WidthM * 0.5);
                half = Math.Max(half, k.o.WidthM * 0.5);
                foreach (var o in orients)
                {
                    double hA = HalfAlong(s, o);
                    // These are centre positions whose column face stands 2 mm clear of either
                    // side of the opening, taking account of the column's half-length along the
                    // line.
                    double[] edges = { center - half - hA - OpeningEdgeClearM, center + half + hA + OpeningEdgeClearM };
                    foreach (var e in edges) list.Add((e, 1, ClearWhere));
                }
            }
            return list;
        }

        /// <summary>
        /// The probe moved across the span's line in 5 cm steps, alternating sides, to the
        /// first position that fits; null when none does.
        /// </summary>
        private static PlacedMember AcrossJunction(PlacedMember probe, StructuralLayoutValidator.ColumnSpan s, double halfAcross,
            List<PlacedMember> others, IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<List<Vec3>> outlines,
            List<(StructuralLayoutValidator.WallOpening o, StructuralLayoutValidator.WallLine? host)> ops,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo, double minSpacingM)
        {
            // Sideways steps stop while the beam line is still at least InsideBodyM inside the
            // body. With halfAcross = 0.2 the offsets are ±5, ±10 and ±15 cm, positive first.
            int steps = (int)Math.Floor((halfAcross - InsideBodyM) / StepM);
            foreach (int k in Enumerable.Range(1, Math.Max(0, steps)).SelectMany(i => new[] { i, -i }))
            {
                double d = k * StepM;
                var moved = ColumnQueries.Probe(probe, s.AlongX ? probe.Start.X : s.Line + d,
                    s.AlongX ? s.Line + d : probe.Start.Y, probe.WidthM, probe.DepthM);
                // The moved probe is not checked against the window or flushed again. Only Fits
                // decides, with the facade allowance off.
                if (Fits(moved, s, others, walls, outlines, ops, stairs, stairInfo, minSpacingM, false)) return moved;
            }
            return null;
        }

        /// <summary>
        /// True when the span's line at <paramref name="along"/> runs along the building's
        /// edge: the floor lies on one side of it and not the other.
        /// </summary>
        private static bool OnFacade(StructuralLayoutValidator.ColumnSpan s, double along, List<List<Vec3>> outlines)
        {
            Vec3 At(double off) => s.AlongX ? new Vec3(along, s.Line + off, s.Z) : new Vec3(s.Line + off, along, s.Z);
            bool Inside(Vec3 p) => outlines.Any(o => o != null && o.Count >= 3 && StructuralLayoutValidator.PointInPolygon(p, o));
            // This is true only when one probe point is off the floor and the opposite one is on
            // it. Both on or both off means the line is not on the building's edge.
            return new[] { 1.0, -1.0 }.Any(side => !Inside(At(side * FacadeReachM)) && Inside(At(-side * FacadeReachM)));
        }

        /// <summary>
        /// The probe moved across the facade line towards the floor so that it stands inside it.
        /// </summary>
        private static PlacedMember FlushInside(PlacedMember probe, StructuralLayoutValidator.ColumnSpan s, double halfAcross,
            List<List<Vec3>> outlines)
        {
            double along = s.AlongX ? probe.Start.X : probe.Start.Y;
            Vec3 At(double off) => s.AlongX ? new Vec3(along, s.Line + off, s.Z) : new Vec3(s.Line + off, along, s.Z);
            bool Inside(Vec3 p) => outlines.Any(o => o != null && o.Count >= 3 && StructuralLayoutValidator.PointInPolygon(p, o));

            // The side is the direction towards the floor. The loop measures how far the floor
            // still runs past the line on the outer side, in 1 cm steps up to halfAcross.
            double side = Inside(At(-FacadeReachM)) ? -1 : 1;
            double covered = 0.0;
            while (covered < halfAcross && Inside(At(-side * (covered + FacadeStepM)))) covered += FacadeStepM;
            // The outer face ends up on the floor's edge. The clamp keeps the line at least 5 mm
            // inside the body, as Fits checks carrying with zero tolerance. For example, with
            // halfAcross = 0.2 and the edge 3 cm past the line, the shift is 0.17 m. With no floor
            // past the line, the shift is 0.195 m.
            double shift = Math.Min(Math.Max(0.0, halfAcross - covered), halfAcross - 0.005);
            return ColumnQueries.Probe(probe, s.AlongX ? along : s.Line + side * shift,
                s.AlongX ? s.Line + side * shift : along, probe.WidthM, probe.DepthM);
        }

        /// <summary>
        /// True when the probe stands in a wall (or, on a facade, no more than
        /// <see cref="FacadeStepM"/> outside the floor), carries the beam line, clears every
        /// opening, stands inside the floor and outside stair voids, and keeps clear of
        /// the storey's other columns.
        /// </summary>
        private static bool Fits(PlacedMember p, StructuralLayoutValidator.ColumnSpan s, List<PlacedMember> others,
            IReadOnlyList<StructuralLayoutValidator.WallLine> walls, List<List<Vec3>> outlines,
            List<(StructuralLayoutValidator.WallOpening o, StructuralLayoutValidator.WallLine? host)> ops,
            IReadOnlyList<List<Vec3>> stairs, IReadOnlyList<StructuralLayoutValidator.StairInfo> stairInfo,
            double minSpacingM, bool facade = false)
        {
            double x = p.Start.X, y = p.Start.Y;
            if (!StructuralLayoutValidator.ColumnStandsInAWall(p, walls, Tol)
                && (!facade || StructuralLayoutValidator.FootprintOutsideM(p, x, y, p.WidthM, p.DepthM, outlines, walls) > FacadeStepM))
                return false;
            var end = s.AlongX ? new Vec3(x, s.Line, s.Z) : new Vec3(s.Line, y, s.Z);
            // The beam line must pass through the column's own body. No tolerance is allowed here.
            if (!StructuralLayoutValidator.ColumnCarriesBeamEnd(p, end, 0)) return false;
            if (ops.Any(o => StructuralLayoutValidator.ColumnConflictsWithOpening(p, x, y, o.o, o.host))) return false;
            if (!ColumnPlacementResolver.Inside(x, y, outlines)) return false;
            if (ColumnPlacementResolver.InStairVoid(p, x, y, stairs, stairInfo)) return false;
            foreach (var other in others)
            {
                // Columns stacked at a joint are skipped entirely, including the overlap test.
                if (!ColumnPlacementResolver.SameStorey(other, p) || ColumnPlacementResolver.StackedAtAJoint(other, p)) continue;
                double clear = StructuralLayoutValidator.ColumnClearDistance(p, x, y, other);
                // Overlapping another column of the storey is always rejected. The minimum spacing
                // applies only where SpacingApplies holds, and columns stacked at a joint are
                // ignored.
                if (clear <= 0) return false;
                if (StructuralLayoutValidator.SpacingApplies(p, other) && clear < Math.Max(minSpacingM, 0) - 1e-6) return false;
            }
            return true;
        }

        /// <summary>
        /// The span column new columns are modelled on: the larger of the two, unless it
        /// rises past the span's level while the smaller ends at it on the same foot, and
        /// a slab stands at the span's level but not at the larger column's top.
        /// </summary>
        private static PlacedMember Template(StructuralLayoutValidator.ColumnSpan s, IReadOnlyList<PlacedMember> members)
        {
            PlacedMember larger, smaller;
            // Columns are compared by plan area. On a tie, A is the larger.
            if (s.A.WidthM * s.A.DepthM >= s.B.WidthM * s.B.DepthM)
            {
                larger = s.A;
                smaller = s.B;
            }
            else
            {
                larger = s.B;
                smaller = s.A;
            }
            double tol = 0.30000099999999996;
            double Head(PlacedMember c) => c.End == null ? c.Start.Z : Math.Max(c.Start.Z, c.End.Z);
            double Foot(PlacedMember c) => c.End == null ? c.Start.Z : Math.Min(c.Start.Z, c.End.Z);
            // The smaller column is used only when the larger rises more than about 0.3 m past the
            // span's level, while the smaller tops out at that level on the same foot.
            if (!(Head(larger) > s.Z + tol && Math.Abs(Head(smaller) - s.Z) <= tol)
                || Math.Abs(Foot(larger) - Foot(smaller)) > tol) return larger;
            var mid = new Vec3((s.A.Start.X + s.B.Start.X) * 0.5, (s.A.Start.Y + s.B.Start.Y) * 0.5, 0);
            bool SlabAt(double z) => members.Any(m =>
                m.Type == PlacedMemberType.Slab && !m.OnGrade && m.Outline != null && m.Outline.Count >= 3
                && Math.Abs(m.ElevationZ - z) <= tol && StructuralLayoutValidator.PointInPolygon(mid, m.Outline));
            // This also needs a suspended slab at the span's level over the midpoint of A and B,
            // and none at the larger column's top. The new column then stops at the span's floor,
            // as the smaller one does.
            return SlabAt(s.Z) && !SlabAt(Head(larger)) ? smaller : larger;
        }

        private static double HalfAlong(StructuralLayoutValidator.ColumnSpan s, (double widthM, double depthM) o) => (s.AlongX ? o.widthM : o.depthM) * 0.5;

        /// <summary>
        /// The point at coordinate <paramref name="a"/> along the span's own line, at the span's level.
        /// </summary>
        private static Vec3 OnLine(StructuralLayoutValidator.ColumnSpan s, double a) => s.AlongX ? new Vec3(a, s.Line, s.Z) : new Vec3(s.Line, a, s.Z);

        private static string NextTag(List<PlacedMember> members, string prefix)
        {
            // The lowest free number is taken, compared without regard to case. With MC1 and MC3
            // in the list, the next tag is MC2.
            for (int n = 1; ; n++)
            {
                var tag = $"{prefix}{n}";
                if (!members.Any(m => string.Equals(m.Tag, tag, StringComparison.OrdinalIgnoreCase))) return tag;
            }
        }

        /// <summary>
        /// Values are rounded to the millimetre for the action texts only.
        /// </summary>
        private static double R(double v) => Math.Round(v, 3);

        /// <summary>
        /// One step taken by the resolver: the member it concerns and what was done.
        /// </summary>
        public sealed class Action
        {
            /// <summary>
            /// The member is a tag, or two tags joined by a dash for a column pair.
            /// </summary>
            public string Member { get; set; } = "";
            public string What { get; set; } = "";
        }

        /// <summary>
        /// A position found for a relief column, with its plan size and where it stands.
        /// </summary>
        internal sealed class Relief
        {
            public double X;
            public double Y;
            public double W;
            public double D;
            public string Where = "";
        }
    }
}
