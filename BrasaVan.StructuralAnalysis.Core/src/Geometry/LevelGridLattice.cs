/*
 * Snaps a physical model's member ends and plate outlines onto a rotated plan grid and a set of
 * levels, splits members where other members end on them, and places fixed supports. It also
 * offers later passes over an analysis model. Apply finds the grid angle and two tolerances,
 * clusters every member end and plate vertex along two rotated plan axes and along height, and
 * moves each point to its cluster median. It then splits members, derives supports and writes
 * counts and tolerances into a Report. FootingSupports later reads that Report's tolerances and
 * level heights to match supports to footings. DropTooNarrowPlates and RemoveUnsupported prune
 * analysis-model plates and members, and each removed element with an integer key is cleared from
 * the id maps and recorded once as not assessed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Core.Geometry
{
    /// <summary>
    /// Puts a physical model onto a plan grid and a set of levels.
    ///
    /// 1. ORIENTATION: the dominant plan direction of the members, taken modulo 90 degrees.
    ///
    /// 2. GRID: plan coordinates along the two rotated axes are clustered within half the median wall
    /// thickness plus half the median column depth, and every point snaps to its cluster's median.
    ///
    /// 3. LEVELS: heights are clustered the same way within half the median floor thickness plus half
    /// the median beam depth.
    ///
    /// 4. MEMBERS: a member is split wherever another member's end lies on it.
    ///
    /// 5. SUPPORTS: a column or wall foot that stands on no column or wall top, on no beam span and on
    /// no floor becomes a fixed support; a foot at or above the second floor level is reported as
    /// hanging. The corners of the lowest floor are supported when that floor is at grade.
    /// </summary>
    public static class LevelGridLattice
    {
        /// <summary>
        /// Tolerance for points that coincide, for zero-length checks and for the cut-off that
        /// treats a line parameter as being at an end.
        /// </summary>
        private const double Exact = 1e-6;
        /// <summary>
        /// Distance within which a point counts as lying on a member line, a beam span or a floor
        /// level. It is also the flatness limit a snapped plate outline must meet.
        /// </summary>
        private const double OnLine = 1e-3; // 1mm
        private const double CornerSpacingM = 0.030; // 30mm: a corner this close to the line through its neighbours is dropped
        public const double MinViablePlateEdgeM = 0.500; // plates whose shortest edge is below 500mm are dropped
        /// <summary>
        /// Value given to both MemberType and Category of the link members that PlaceBeamsByTop
        /// creates.
        /// </summary>
        public const string SeatLink = "seat_link";

        /// <summary>
        /// Apply fills this in and the pruning passes add to it. FootingSupports reads
        /// PlanToleranceM, LevelToleranceM and LevelYs from it, so the same Report must be carried
        /// from Apply to those calls.
        /// </summary>
        public sealed class Report
        {
            /// <summary>
            /// Grid rotation in degrees, folded into the range [0, 90).
            /// </summary>
            public double AngleDeg { get; set; }
            public double PlanToleranceM { get; set; }
            public double LevelToleranceM { get; set; }
            public int GridLinesU { get; set; }
            public int GridLinesV { get; set; }
            public int Levels { get; set; }
            /// <summary>
            /// Counts members that were split, not the pieces they were split into.
            /// </summary>
            public int MembersSplit { get; set; }
            public int MembersDropped { get; set; }
            public int PlatesDropped { get; set; }
            /// <summary>
            /// Plates whose snapped outline was rejected but which kept their original vertices.
            /// </summary>
            public int PlatesKeptOriginal { get; set; }
            /// <summary>
            /// Supports that come from column and wall feet: the total number of supports minus the
            /// slab corner supports.
            /// </summary>
            public int Foundations { get; set; }
            public int HangingFeet { get; set; }
            public int SlabOnGradeSupports { get; set; }
            /// <summary>
            /// Number of seat link members created when beams are placed by their top.
            /// </summary>
            public int StackedSeats { get; set; }
            public int MembersNotAssessed { get; set; }
            public int PlatesNotAssessed { get; set; }
            public int PlatesTooNarrow { get; set; }
            /// <summary>
            /// Median height of each level cluster, in ascending order, because Clusters works on
            /// sorted values and splits left before right.
            /// </summary>
            public List<double> LevelYs { get; set; } = new List<double>();
            /// <summary>
            /// A point can be added twice, once as a supported foot and once as a slab corner.
            /// </summary>
            public List<Point3D> OnGradeSupports { get; } = new List<Point3D>();
        }

        /// <summary>
        /// Changes the model in place: member ends and lengths, plate vertices, the member
        /// dictionary (dropped and split members), and model.Supports, which is replaced. When
        /// beamsAtTopOfSteel is set, beams are raised or seated before any snapping, so the
        /// clusters are built from the moved ends. If either tolerance comes out zero or less,
        /// Apply returns before snapping, with only the angle, the tolerances and the seat count
        /// set.
        /// </summary>
        public static Report Apply(PhysicalModel model, bool groundSlab = false, bool beamsAtTopOfSteel = false)
        {
            var report = new Report();
            var members = model.LinearMembers;
            var plates = model.PlateElements;
            // An empty model returns a blank Report and leaves Supports as it was.
            if (members.Count + plates.Count == 0) return report;

            // -- 1. angle ------------------------------------------------------------------
            var columnAngles = members.Values.Where(m =>
            {
                // Only members longer than 0.5 m in plan (X–Z) vote on the angle, so vertical
                // members and short stubs have no say.
                var dx = m.EndPoint.X - m.StartPoint.X;
                var dz = m.EndPoint.Z - m.StartPoint.Z;
                return Math.Sqrt(dx * dx + dz * dz) > 0.5;
            }).Select(m => ((Math.Atan2(m.EndPoint.Z - m.StartPoint.Z, m.EndPoint.X - m.StartPoint.X) * 180 / Math.PI % 90) + 90) % 90).ToList();
            double theta = 0;
            if (columnAngles.Count > 0)
            {
                // The whole-degree bucket holding the most angles wins; on a tie, the first bucket
                // found wins. The angle is the median of all angles within 2° of that bucket. For
                // example, 29.6, 30.2, 30.4 and 60 give bucket 30 and a median of 30.2.
                var top = columnAngles.GroupBy(a => (int)Math.Round(a)).OrderByDescending(g => g.Count()).First().Key;
                theta = Median(columnAngles.Where(a => Math.Abs(a - top) <= 2).ToList()) * Math.PI / 180;
            }
            // u = x·c + z·s and v = -x·s + z·c are the grid axes; Snap uses the inverse rotation
            // to return to X and Z.
            double c = Math.Cos(theta), s = Math.Sin(theta);
            report.AngleDeg = theta * 180 / Math.PI;
            var wallThicknesses = plates.Values.Where(p => IsCat(p, "Wall") && p.Thickness > 0).Select(p => p.Thickness).ToList();
            var floorThicknesses = plates.Values.Where(p => IsCat(p, "Floor") && p.Thickness > 0).Select(p => p.Thickness).ToList();
            // Takes the largest of width, height and diameter. A value above 5 is read as
            // millimetres, so 300 becomes 0.3 while 0.3 stays 0.3. A member whose section is
            // missing gives 0, and that 0 still counts toward the medians below.
            double ColumnDepth(LinearMember m)
            {
                if (!model.Sections.TryGetValue(m.SectionId, out var sec)) return 0;
                double d = Math.Max(sec.Width ?? 0, Math.Max(sec.Height ?? 0, sec.Diameter ?? 0));
                return d > 5 ? d / 1000 : d;
            }
            var columnDepths = members.Values.Where(IsColumnMember).Select(ColumnDepth).ToList();
            var beamDepths = members.Values.Where(m => !IsColumnMember(m)).Select(ColumnDepth).ToList();
            // Example: median wall 0.2 m and median column depth 0.4 m give 0.1 + 0.2 = 0.3 m.
            // Without columns, the median beam depth is used. An empty list has a median of 0.
            double planTol = 0.5 * Median(wallThicknesses) + 0.5 * (columnDepths.Count > 0 ? Median(columnDepths) : Median(beamDepths));
            // Example: median floor 0.25 m and median beam depth 0.5 m give 0.125 + 0.25 = 0.375
            // m.
            double levelTol = 0.5 * Median(floorThicknesses) + 0.5 * Median(beamDepths);
            // Runs before the tolerance check and before clustering, so raised beam ends and new
            // seat links are part of the points that get clustered.
            if (beamsAtTopOfSteel) report.StackedSeats = PlaceBeamsByTop(model, IsColumnMember, planTol, levelTol);
            report.PlanToleranceM = planTol;
            report.LevelToleranceM = levelTol;
            // On this return the geometry is left unsnapped and model.Supports is left untouched.
            if (planTol <= 0 || levelTol <= 0) return report;

            // -- 2+3. grid clusters and level clusters -------------------------------------
            var corners = new List<Point3D>();
            // Every point that Snap is later applied to is in this list, so each one falls inside
            // the range of some cluster.
            foreach (var m in members.Values) { corners.Add(m.StartPoint); corners.Add(m.EndPoint); }
            foreach (var p in plates.Values) corners.AddRange(p.Vertices);
            // Each axis is clustered on its own, so a grid line is a cluster of u or v values, not
            // of 2D points.
            var uClusters = Clusters(corners.Select(p => p.X * c + p.Z * s).ToList(), planTol);
            var vClusters = Clusters(corners.Select(p => -p.X * s + p.Z * c).ToList(), planTol);
            var yClusters = Clusters(corners.Select(p => p.Y).ToList(), levelTol);
            report.GridLinesU = uClusters.Count;
            report.GridLinesV = vClusters.Count;
            report.Levels = yClusters.Count;
            // Kept on the Report for FootingSupports, which uses these heights to find the level
            // below a support.
            report.LevelYs = yClusters.Select(cl => cl.Mid).ToList();

            // Projects onto u and v, snaps each to its cluster median and rotates back. Height is
            // snapped separately against the level clusters.
            Point3D Snap(Point3D p)
            {
                double u = SnapTo(uClusters, p.X * c + p.Z * s);
                double v = SnapTo(vClusters, -p.X * s + p.Z * c);
                return new Point3D(u * c - v * s, SnapTo(yClusters, p.Y), u * s + v * c);
            }

            // Length is recomputed because snapping can move each end by up to about a cluster
            // width.
            foreach (var m in members.Values) { m.StartPoint = Snap(m.StartPoint); m.EndPoint = Snap(m.EndPoint); m.Length = Dist(m.StartPoint, m.EndPoint); }

            // Members that snapping collapsed to a point are dropped.
            foreach (var k in members.Keys.ToList())
            {
                var m = members[k];
                // Members are removed here so that no zero-length member reaches the split step,
                // which divides by the length squared.
                if (m.Length < Exact) { members.Remove(k); report.MembersDropped++; }
            }
            // Snapping can merge vertices or bend an outline out of plane, so each snapped outline
            // is cleaned and checked before it replaces the original.
            foreach (var k in plates.Keys.ToList())
            {
                var poly = new List<Point3D>();
                // Consecutive vertices that snapped to the same point are merged.
                foreach (var v in plates[k].Vertices.Select(Snap)) if (poly.Count == 0 || Dist(poly[poly.Count - 1], v) > Exact) poly.Add(v);
                // A closing vertex that repeats the first one is removed, so the outline is an
                // open ring.
                if (poly.Count > 1 && Dist(poly[0], poly[poly.Count - 1]) < Exact) poly.RemoveAt(poly.Count - 1);
                // Changes poly in place and returns the same list; it never goes below three
                // vertices.
                poly = DropCollinear(poly);
                var coplanarEps = OnLine;
                // The outline is accepted only if it keeps at least three corners and every vertex
                // lies within 1 mm of its best-fit plane.
                if (poly.Count < 3 || OutOfPlane(poly) > coplanarEps)
                {
                    // A snapped outline that is degenerate or not flat is discarded; the plate keeps its original
                    // vertices unless those are degenerate too.
                    if (plates[k].Vertices.Count < 3) { plates.Remove(k); report.PlatesDropped++; }
                    else report.PlatesKeptOriginal++;
                }
                else plates[k].Vertices = poly;
            }

            // -- 4. members: split where another member's end lies on the span ---------------
            var uniqueNodes = members.Values.SelectMany(m => new[] { m.StartPoint, m.EndPoint }).GroupBy(Key)
                .Select(g => g.First()).ToList();
            // uniqueNodes holds every member end, deduplicated on coordinates rounded to 1e-6. It
            // is built once before splitting, so split points added below do not trigger further
            // splits. The loop runs over a snapshot of the keys, so new pieces are not examined
            // again.
            foreach (var k in members.Keys.ToList())
            {
                var m = members[k];
                var len = m.Length;
                var ts = new List<(double, Point3D)>();
                foreach (var id in uniqueNodes)
                {
                    // t is where the node projects onto the member's 3D line: 0 at the start and 1
                    // at the end. Length is at least Exact here, so the division is defined.
                    var t = ((id.X - m.StartPoint.X) * (m.EndPoint.X - m.StartPoint.X) + (id.Y - m.StartPoint.Y) * (m.EndPoint.Y - m.StartPoint.Y) + (id.Z - m.StartPoint.Z) * (m.EndPoint.Z - m.StartPoint.Z)) / (len * len);
                    // Only points strictly inside the span count; the member's own ends give t = 0
                    // and t = 1 and are skipped.
                    if (t <= Exact || t >= 1 - Exact) continue;
                    var foot = new Point3D(m.StartPoint.X + t * (m.EndPoint.X - m.StartPoint.X), m.StartPoint.Y + t * (m.EndPoint.Y - m.StartPoint.Y), m.StartPoint.Z + t * (m.EndPoint.Z - m.StartPoint.Z));
                    // The node must also lie within 1 mm of the line, not just project into the
                    // span.
                    if (Dist(id, foot) < OnLine) ts.Add((t, id));
                }
                if (ts.Count == 0) continue;
                var points = new List<Point3D> { m.StartPoint };
                // Split points are ordered by t. For example, nodes at t = 0.5 and t = 0.25 give
                // start, t=0.25, t=0.5, end, which makes three pieces.
                points.AddRange(ts.OrderBy(o => o.Item1).Select(o => o.Item2));
                points.Add(m.EndPoint);
                members.Remove(k);
                // Pieces are keyed k~0, k~1, … and their Ids are built the same way from the
                // original Id. The listed properties are copied from the original member.
                for (int q = 0; q + 1 < points.Count; q++)
                    members[k + "~" + q] = new LinearMember { Id = m.Id + "~" + q, RevitElementId = m.RevitElementId, SourceGuid = m.SourceGuid, StartPoint = points[q], EndPoint = points[q + 1], Length = Dist(points[q], points[q + 1]), MemberType = m.MemberType, SectionId = m.SectionId, MaterialId = m.MaterialId, RotationAngle = m.RotationAngle, Category = m.Category };
                report.MembersSplit++;
            }

            // -- 5. supports ---------------------------------------------------------------
            var columns = members.Values.Where(IsColumnMember).ToList();
            var beams = members.Values.Where(m => !IsColumnMember(m)).ToList();
            var walls = plates.Values.Where(p => IsCat(p, "Wall")).ToList();
            var storeyed = plates.Values.Where(p => IsCat(p, "Floor")).ToList();
            // Tops of columns and walls: a foot standing on one of these is carried.
            var beamTops = new Dictionary<string, List<double>>();
            var topPoints = new List<Point3D>();
            void AddTop(Point3D p) { var k = PlanKey(p); if (!beamTops.TryGetValue(k, out var l)) beamTops[k] = l = new List<double>(); l.Add(p.Y); topPoints.Add(p); }
            // The upper end of each column is its top.
            foreach (var m in columns) AddTop(m.StartPoint.Y >= m.EndPoint.Y ? m.StartPoint : m.EndPoint);
            // Every wall vertex at the wall's greatest height counts as a top.
            foreach (var p in walls) { var ymax = p.Vertices.Max(v => v.Y); foreach (var v in p.Vertices.Where(v => Math.Abs(v.Y - ymax) < Exact)) AddTop(v); }
            // Distinct mean heights of floor outlines, rounded to 1e-6 and sorted ascending, so
            // floorLevels[0] is the lowest floor.
            var floorLevels = storeyed.Select(f => Math.Round(f.Vertices.Average(v => v.Y), 6)).Distinct().OrderBy(y => y).ToList();
            // A point is on a floor when the floor's mean height is within 1 mm of the point and
            // the point falls inside the outline by an even-odd ray crossing test in X–Z.
            bool OnFloor(Point3D q) => storeyed.Any(f =>
            {
                if (Math.Abs(f.Vertices.Average(v => v.Y) - q.Y) > OnLine) return false;
                bool inside = false;
                for (int i = 0, j = f.Vertices.Count - 1; i < f.Vertices.Count; j = i++)
                {
                    var a = f.Vertices[i]; var b = f.Vertices[j];
                    if ((a.Z > q.Z) != (b.Z > q.Z) && q.X < (b.X - a.X) * (q.Z - a.Z) / (b.Z - a.Z) + a.X) inside = !inside;
                }
                return inside;
            });
            // A lowest-level floor that has a column or wall top at its own height lying on it,
            // meaning something stands beneath it.
            bool GradeFloor(PlateElement f) => Math.Abs(Math.Round(f.Vertices.Average(v => v.Y), 6) - floorLevels[0]) < Exact && topPoints.Any(t => Math.Abs(t.Y - floorLevels[0]) < Exact && OnFloor(t));
            // The ground slab is treated as resting on grade only when it was requested and no
            // lowest floor has such a top under it.
            bool onGrade = groundSlab && floorLevels.Count > 0 && !storeyed.Any(GradeFloor);
            bool AtGrade(Point3D q) => onGrade && Math.Abs(q.Y - floorLevels[0]) < Exact && OnFloor(q);
            // A point lying inside the span of a level beam.
            bool OnBeamSpan(Point3D q) => beams.Any(mb =>
            {
                // Both ends of the beam must be within 1 mm of the point's height, so sloped beams
                // carry no feet.
                if (Math.Abs(mb.StartPoint.Y - q.Y) > OnLine || Math.Abs(mb.EndPoint.Y - q.Y) > OnLine) return false;
                double ax = mb.EndPoint.X - mb.StartPoint.X, az = mb.EndPoint.Z - mb.StartPoint.Z, al2 = ax * ax + az * az;
                // A beam that has no plan length cannot carry a foot.
                if (al2 < 1e-9) return false;
                double t = ((q.X - mb.StartPoint.X) * ax + (q.Z - mb.StartPoint.Z) * az) / al2;
                // A point at or beyond a beam's end is not on its span; such feet are handled by
                // the top and floor tests instead.
                if (t <= Exact || t >= 1 - Exact) return false;
                var dx = mb.StartPoint.X + t * ax - q.X; var dz = mb.StartPoint.Z + t * az - q.Z;
                return Math.Sqrt(dx * dx + dz * dz) < OnLine;
            });
            // The tests run in order: column or wall top at the same plan key and exact height,
            // then beam span, then floor. A foot on the grade slab still needs a foundation.
            bool NeedsFoundation(Point3D q)
            {
                // a foot on a column or wall top is carried by it
                if (beamTops.TryGetValue(PlanKey(q), out var ys) && ys.Any(y => Math.Abs(y - q.Y) < Exact)) return false;
                // a foot on a beam's span is carried by the beam
                if (OnBeamSpan(q)) return false;
                // a foot on a floor is carried by it, unless that floor is the ground slab
                return !OnFloor(q) || AtGrade(q);
            }
            bool LowestFloor(PlateElement f) => Math.Abs(Math.Round(f.Vertices.Average(v => v.Y), 6) - floorLevels[0]) < Exact;
            // With two or more floor levels this is the second one; with one level it is that
            // level; with none it is MaxValue, so no foot is ever counted as hanging. Example:
            // floors at 0 and 3.5 mean a foot at 3.5 that still needs a foundation is counted as
            // hanging.
            double secondLevel = floorLevels.Count > 1 ? floorLevels[1] : floorLevels.Count == 1 ? floorLevels[0] : double.MaxValue;
            // Each column's lower end, plus every wall vertex at that wall's lowest height.
            var feet = columns.Select(m => m.StartPoint.Y <= m.EndPoint.Y ? m.StartPoint : m.EndPoint).ToList();
            foreach (var p in walls) { var ymin = p.Vertices.Min(v => v.Y); feet.AddRange(p.Vertices.Where(v => Math.Abs(v.Y - ymin) < Exact)); }
            var supports = new Dictionary<string, Point3D>();
            foreach (var q in feet)
            {
                if (!NeedsFoundation(q)) continue;
                // A hanging foot is counted but given no support.
                if (q.Y >= secondLevel - Exact) report.HangingFeet++;
                else
                {
                    // Keyed by the rounded point, so feet that coincide share one support.
                    supports[Key(q)] = q;
                    if (AtGrade(q)) report.OnGradeSupports.Add(q);
                }
            }
            double lowestFoot = feet.Count > 0 ? feet.Min(q => q.Y) : double.MaxValue;
            // Slab corners are supported when the lowest floor is no more than levelTol above the
            // lowest foot, or the slab is on grade. Example: floor at 0, lowest foot at -0.2,
            // levelTol 0.3 gives 0 ≤ 0.1, so the corners are supported.
            if (floorLevels.Count > 0 && (floorLevels[0] <= lowestFoot + levelTol || onGrade))
            {
                foreach (var f in storeyed.Where(LowestFloor))
                {
                    foreach (var v in f.Vertices)
                    {
                        // A corner already supported by a foot is neither added again nor counted
                        // as a slab support.
                        if (!supports.ContainsKey(Key(v))) { supports[Key(v)] = v; report.SlabOnGradeSupports++; }
                        if (groundSlab) report.OnGradeSupports.Add(v);
                    }
                }
            }
            // Replaces any existing supports. Ids run L1, L2, … in the dictionary's enumeration
            // order.
            model.Supports = new Dictionary<string, Support>();
            int n = 1;
            foreach (var p in supports.Values)
            {
                var id = "L" + n++;
                model.Supports[id] = new Support { Id = id, Location = p, RestraintCode = "FFFRRR" };
            }
            report.Foundations = supports.Count - report.SlabOnGradeSupports;
            return report;
        }

        /// <summary>
        /// Node ids of all supports that FootingSupports matched to some footing.
        /// </summary>
        public static HashSet<int> FoundedSupports(SkyCivModel model, IEnumerable<FoundationElement> foundations, Report report)
            => new HashSet<int>(FootingSupports(model, foundations, report).Values.SelectMany(v => v));

        /// <summary>
        /// For each support whose node exists, footings with at least three footprint points are
        /// tried in order, and the first that accepts the node wins. A footing accepts when it
        /// contains the node in plan (with an edge allowance of the plan tolerance when
        /// edgeTolerance is set), its top is no more than the level tolerance above the node, and
        /// its top lies above the level below. The result maps footing id to support node ids.
        /// trace, gapsAboveFooting and nodesAboveFooting are filled only when they are passed in.
        /// </summary>
        public static Dictionary<string, List<int>> FootingSupports(SkyCivModel model, IEnumerable<FoundationElement> foundations, Report report, List<string> trace = null, List<double> gapsAboveFooting = null, bool edgeTolerance = false, List<int> nodesAboveFooting = null)
        {
            double edge = edgeTolerance ? report.PlanToleranceM : 0;
            var footings = foundations.Where(f => f.Footprint.Count >= 3).ToList();
            double tol = report.LevelToleranceM;
            var result = new Dictionary<string, List<int>>();
            foreach (var support in model.Supports.Values)
            {
                if (!model.Nodes.TryGetValue(support.Node.ToString(), out var node)) continue;
                // The highest level that lies more than tol below the node. With no such level it
                // is negative infinity, and the second test then never rejects a footing.
                double levelBelow = report.LevelYs.Where(y => y < node.Y - tol).DefaultIfEmpty(double.NegativeInfinity).Max();
                string why = "no footing contains it in plan";
                string footingId = null;
                double? gap = null;
                foreach (var f in footings)
                {
                    if (!InPlan(node.X, node.Z, f.Footprint, edge)) continue;
                    if (f.TopY > node.Y + tol)
                    {
                        why = string.Format("footing {0} contains it but its top {1:F2} is above the node by {2:F2} m (limit {3:F2})", f.Id, f.TopY, f.TopY - node.Y, tol);
                    }
                    else if (f.TopY <= levelBelow + tol)
                    {
                        // Example: levels 0 and 3.5, a node at 3.5 and tol 0.3 give a level below
                        // of 0. A footing top at 0.1 is not above 0.3, so it is rejected with a
                        // gap of 3.4.
                        why = string.Format("footing {0} contains it but its top {1:F2} is not above the level below ({2:F2})", f.Id, f.TopY, levelBelow);
                        // Keeps the smallest node-to-top distance among the footings rejected for
                        // being too low.
                        gap = gap.HasValue ? Math.Min(gap.Value, node.Y - f.TopY) : node.Y - f.TopY;
                    }
                    else
                    {
                        if (!result.TryGetValue(f.Id, out var list)) result[f.Id] = list = new List<int>();
                        list.Add(support.Node);
                        footingId = f.Id;
                        break;
                    }
                }
                // A gap is reported only for supports left without a footing after at least one
                // footing was rejected for being too low.
                if (footingId == null && gap.HasValue)
                {
                    gapsAboveFooting?.Add(gap.Value);
                    nodesAboveFooting?.Add(support.Node);
                }
                // For an unfounded support, the reason given is the last rejection message
                // written, or the plan message if no footing contained the node.
                trace?.Add(string.Format("support node {0} x={1:F2} z={2:F2} y={3:F2} footing={4}: {5}", support.Node, node.X, node.Z, node.Y, footingId ?? "none", footingId != null ? "founded" : why));
            }
            return result;
        }

        /// <summary>
        /// First the even-odd test; if that fails and tol is positive, the point counts as inside
        /// when it is within tol of any edge segment.
        /// </summary>
        internal static bool InPlan(double x, double z, List<Point3D> poly, double tol)
        {
            if (InPlan(x, z, poly)) return true;
            if (tol <= 0) return false;
            // within tol of any edge counts as inside
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                double ax = poly[j].X, az = poly[j].Z;
                double ex = poly[i].X - ax, ez = poly[i].Z - az;
                double len2 = ex * ex + ez * ez;
                // Clamping t to [0, 1] measures distance to the segment, not the infinite line. A
                // zero-length edge is measured to its vertex.
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - ax) * ex + (z - az) * ez) / len2)) : 0;
                double dx = x - (ax + t * ex), dz = z - (az + t * ez);
                if (dx * dx + dz * dz <= tol * tol) return true;
            }
            return false;
        }

        /// <summary>
        /// Even-odd ray crossing in the X–Z plane; a point exactly on an edge may come out either
        /// way.
        /// </summary>
        private static bool InPlan(double x, double z, List<Point3D> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Z > z) != (poly[j].Z > z) && x < (poly[j].X - poly[i].X) * (z - poly[i].Z) / (poly[j].Z - poly[i].Z) + poly[i].X) inside = !inside;
            return inside;
        }

        /// <summary>
        /// Node ids with no entry in model.Nodes are left out of the outline. The corner cleanup
        /// below works on this local list only; the plate's node list is not changed.
        /// </summary>
        public static void DropTooNarrowPlates(SkyCivModel model, Report report)
        {
            if (model.Plates == null) return;
            foreach (var key in model.Plates.Keys.ToList())
            {
                var nodes = new List<SkyCivNode>();
                foreach (var id in model.Plates[key].Nodes)
                    if (model.Nodes.TryGetValue(id.ToString(), out var node)) nodes.Add(node);
                // Corners lying closer than CornerSpacingM to the line through their neighbours are removed first.
                bool removed = true;
                // After each removal the scan starts again from the first corner, and it stops at
                // three corners.
                while (removed && nodes.Count > 3)
                {
                    removed = false;
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        var a = nodes[(i + nodes.Count - 1) % nodes.Count];
                        var b = nodes[i];
                        var o = nodes[(i + 1) % nodes.Count];
                        double px = b.X - a.X, py = b.Y - a.Y, pz = b.Z - a.Z;
                        double qx = o.X - a.X, qy = o.Y - a.Y, qz = o.Z - a.Z;
                        // cross / span is the distance from b to the line through a and o.
                        // Example: a (0,0,0), b (1,0,0.02), o (2,0,0) gives 0.04 / 2 = 0.02 m,
                        // which is below 0.03, so b is removed.
                        double cross = Math.Sqrt(Math.Pow(py * qz - pz * qy, 2) + Math.Pow(pz * qx - px * qz, 2) + Math.Pow(px * qy - py * qx, 2));
                        double span = Math.Sqrt(qx * qx + qy * qy + qz * qz);
                        if (span > 0 && cross / span < CornerSpacingM)
                        {
                            nodes.RemoveAt(i);
                            removed = true;
                            break;
                        }
                    }
                }
                double shortest = double.MaxValue;
                for (int i = 0; i < nodes.Count; i++)
                {
                    var a = nodes[i];
                    var b = nodes[(i + 1) % nodes.Count];
                    double edge = Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
                    // Edges of Exact length or shorter are ignored. If every edge is that short,
                    // shortest stays MaxValue and the plate is kept.
                    if (edge > Exact && edge < shortest) shortest = edge;
                }
                if (shortest >= MinViablePlateEdgeM) continue;
                model.Plates.Remove(key);
                // The id maps are cleaned only for integer keys, but the plate is removed and
                // counted either way.
                if (int.TryParse(key, out var plateId))
                {
                    Record(model, "plate", "too_narrow_to_mesh", model.SkyCivPlateToRevitId, model.PlateSourceGuidMap, plateId);
                    model.SkyCivPlateToRevitId.Remove(plateId);
                    model.PlateMaterialIds.Remove(plateId);
                    model.PlateCategoryMap.Remove(plateId);
                    model.PlateSourceGuidMap.Remove(plateId);
                }
                report.PlatesTooNarrow++;
            }
        }

        /// <summary>
        /// Uses union-find over node keys to join member ends, plate nodes and, optionally, member
        /// ends lying inside plates. Supports are grouped by their root. Members and plates whose
        /// first node falls in a group with no stable support set are removed, and this includes
        /// groups with no support at all.
        /// </summary>
        public static void RemoveUnsupported(SkyCivModel model, Report report, bool interiorJoints = false)
        {
            var parent = model.Nodes.Keys.ToDictionary(k => k, k => k);
            string Find(string x)
            {
                // Path halving: each visited node is pointed at its grandparent while walking to
                // the root.
                for (; parent[x] != x; x = parent[x]) parent[x] = parent[parent[x]];
                return x;
            }
            void Union(int a, int b)
            {
                string ka = a.ToString(), kb = b.ToString();
                // Ids missing from model.Nodes are skipped, so they never join a group.
                if (parent.ContainsKey(ka) && parent.ContainsKey(kb)) parent[Find(ka)] = Find(kb);
            }
            // A group is stable when a support restrains rotation or three supports are not collinear.
            bool IsStable(List<SkyCivSupport> sups)
            {
                // A six-character code whose last three letters are not RRR counts as restraining
                // rotation, which alone makes the group stable.
                if (sups.Any(x => x.RestraintCode.Length == 6 && x.RestraintCode.Substring(3) != "RRR")) return true;
                var pts = sups.Select(x => model.Nodes[x.Node.ToString()]).ToList();
                for (int i = 0; i < pts.Count; i++)
                    for (int j = i + 1; j < pts.Count; j++)
                        for (int k = j + 1; k < pts.Count; k++)
                        {
                            double ax = pts[j].X - pts[i].X, ay = pts[j].Y - pts[i].Y, az = pts[j].Z - pts[i].Z;
                            double bx = pts[k].X - pts[i].X, by = pts[k].Y - pts[i].Y, bz = pts[k].Z - pts[i].Z;
                            // The cross product's size is twice the triangle's area, so above 0.01
                            // the three support nodes are not collinear. Example: (0,0,0), (1,0,0)
                            // and (0,0,1) give 1.
                            if (Math.Sqrt(Math.Pow(ay * bz - az * by, 2) + Math.Pow(az * bx - ax * bz, 2) + Math.Pow(ax * by - ay * bx, 2)) > 0.01) return true;
                        }
                return false;
            }

            foreach (var m in model.Members.Values) Union(m.NodeA, m.NodeB);
            var plates = model.Plates ?? new Dictionary<string, SkyCivPlate>();
            foreach (var p in plates.Values)
                for (int i = 1; i < p.Nodes.Count; i++) Union(p.Nodes[0], p.Nodes[i]);
            if (interiorJoints) UnionInteriorEnds(model, Union);

            var groups = new Dictionary<string, List<SkyCivSupport>>();
            // Supports whose node is not in model.Nodes are left out of all groups.
            foreach (var sup in model.Supports.Values.Where(x => parent.ContainsKey(x.Node.ToString())))
            {
                var root = Find(sup.Node.ToString());
                if (!groups.TryGetValue(root, out var list)) groups[root] = list = new List<SkyCivSupport>();
                list.Add(sup);
            }
            var stable = new HashSet<string>(groups.Where(kv => IsStable(kv.Value)).Select(kv => kv.Key));

            foreach (var key in model.Members.Keys.ToList())
            {
                var member = model.Members[key];
                // Only NodeA is tested because NodeB was joined to it above. A member whose NodeA
                // is unknown is kept.
                bool keep = !parent.ContainsKey(member.NodeA.ToString()) || stable.Contains(Find(member.NodeA.ToString()));
                if (keep) continue;
                model.Members.Remove(key);
                if (int.TryParse(key, out var id))
                {
                    Record(model, "member", "no_support", model.SkyCivMemberToRevitId, model.MemberSourceGuidMap, id);
                    model.SkyCivMemberToRevitId.Remove(id);
                    model.MemberMaterialIds.Remove(id);
                    model.MemberCategoryMap.Remove(id);
                    model.MemberSourceGuidMap.Remove(id);
                }
                report.MembersNotAssessed++;
            }
            foreach (var key in plates.Keys.ToList())
            {
                var plate = plates[key];
                // Plates with no nodes, or whose first node is unknown, are kept.
                bool keep = plate.Nodes.Count == 0 || !parent.ContainsKey(plate.Nodes[0].ToString()) || stable.Contains(Find(plate.Nodes[0].ToString()));
                if (keep) continue;
                plates.Remove(key);
                if (int.TryParse(key, out var id))
                {
                    Record(model, "plate", "no_support", model.SkyCivPlateToRevitId, model.PlateSourceGuidMap, id);
                    model.SkyCivPlateToRevitId.Remove(id);
                    model.PlateMaterialIds.Remove(id);
                    model.PlateCategoryMap.Remove(id);
                    model.PlateSourceGuidMap.Remove(id);
                }
                report.PlatesNotAssessed++;
            }
        }

        // Joins each member end that lies inside a plate (in its plane, within its outline) to that plate.
        private static void UnionInteriorEnds(SkyCivModel model, Action<int, int> union)
        {
            // Distinct member end ids that exist in model.Nodes.
            var memberEnds = model.Members.Values.SelectMany(m => new[] { m.NodeA, m.NodeB }).Distinct().Where(n => model.Nodes.ContainsKey(n.ToString())).ToList();
            foreach (var plate in (model.Plates ?? new Dictionary<string, SkyCivPlate>()).Values)
            {
                var outlineNodes = plate.Nodes.Where(n => model.Nodes.ContainsKey(n.ToString())).Select(n => model.Nodes[n.ToString()]).ToList();
                if (outlineNodes.Count < 3) continue;
                // Newell's method gives a plate normal that stays well defined for polygons with
                // more than three corners.
                double nx = 0, ny = 0, nz = 0;
                for (int i = 0; i < outlineNodes.Count; i++)
                {
                    var a = outlineNodes[i];
                    var b = outlineNodes[(i + 1) % outlineNodes.Count];
                    nx += (a.Y - b.Y) * (a.Z + b.Z);
                    ny += (a.Z - b.Z) * (a.X + b.X);
                    nz += (a.X - b.X) * (a.Y + b.Y);
                }
                double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (len < Exact) continue;
                nx /= len;
                ny /= len;
                nz /= len;
                Func<SkyCivNode, (double U, double V)> project;
                // Drops the axis with the largest normal component, so the outline projects onto
                // the plane where it has the most area.
                if (Math.Abs(ny) >= Math.Abs(nx) && Math.Abs(ny) >= Math.Abs(nz)) project = q => (q.X, q.Z);
                else if (Math.Abs(nx) >= Math.Abs(nz)) project = q => (q.Y, q.Z);
                else project = q => (q.X, q.Y);
                var outline = outlineNodes.Select(project).ToList();
                var own = new HashSet<int>(plate.Nodes);
                foreach (var id in memberEnds)
                {
                    if (own.Contains(id)) continue;
                    var w = model.Nodes[id.ToString()];
                    // An end more than 30 mm from the plate's plane, measured from the first
                    // outline node, is skipped.
                    if (Math.Abs((w.X - outlineNodes[0].X) * nx + (w.Y - outlineNodes[0].Y) * ny + (w.Z - outlineNodes[0].Z) * nz) > CornerSpacingM) continue;
                    var (x, y) = project(w);
                    bool inside = false;
                    for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
                        if ((outline[i].V > y) != (outline[j].V > y) && x < (outline[j].U - outline[i].U) * (y - outline[i].V) / (outline[j].V - outline[i].V) + outline[i].U) inside = !inside;
                    // Joins the end to the plate's first node; the union action comes from
                    // RemoveUnsupported.
                    if (inside) union(plate.Nodes[0], id);
                }
            }
        }

        /// <summary>
        /// Ids not found in the maps come out as 0 and null. An element with the same kind, Revit
        /// id and guid is recorded only once.
        /// </summary>
        private static void Record(SkyCivModel model, string kind, string reason, Dictionary<int, long> toRevit, Dictionary<int, string> toGuid, int id)
        {
            toRevit.TryGetValue(id, out var revitId);
            toGuid.TryGetValue(id, out var guid);
            if (model.NotAssessed.Any(x => x.Kind == kind && x.RevitElementId == revitId && x.SourceGuid == guid)) return;
            model.NotAssessed.Add(new NotAssessedElement { RevitElementId = revitId, SourceGuid = guid, Kind = kind, Reason = reason });
        }

        private static bool IsCat(PlateElement p, string cat) => string.Equals(p.Category, cat, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rounding to 1e-6 in invariant culture gives the same key for coinciding points
        /// regardless of system locale.
        /// </summary>
        private static string Key(Point3D p) => Math.Round(p.X, 6).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(p.Y, 6).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(p.Z, 6).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Plan position rounded to millimetres; height is left out, so all points on one vertical
        /// line share a key.
        /// </summary>
        private static string PlanKey(Point3D p) => Math.Round(p.X, 3).ToString(CultureInfo.InvariantCulture) + "," + Math.Round(p.Z, 3).ToString(CultureInfo.InvariantCulture);

        private static double Dist(Point3D a, Point3D b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        /// <summary>
        /// Area2 divided by the length of prev–next is cur's distance from the line through its
        /// neighbours. A corner within 1 mm of that line is removed. Exact keeps the bound above
        /// zero, so cur is also removed when prev and next coincide. The scan restarts after each
        /// removal and stops at three corners.
        /// </summary>
        private static List<Point3D> DropCollinear(List<Point3D> vs)
        {
            bool removed = true;
            while (removed && vs.Count > 3)
            {
                removed = false;
                for (int i = 0; i < vs.Count; i++)
                {
                    var prev = vs[(i + vs.Count - 1) % vs.Count];
                    var cur = vs[i];
                    var next = vs[(i + 1) % vs.Count];
                    if (Area2(prev, cur, next) <= OnLine * Math.Max(Dist(prev, next), Exact))
                    {
                        vs.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }
            return vs;
        }

        /// <summary>
        /// Size of the cross product of b−a and c−a, which is twice the triangle's area.
        /// </summary>
        private static double Area2(Point3D a, Point3D b, Point3D c)
        {
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double cx = uy * vz - uz * vy;
            double cy = uz * vx - ux * vz;
            double cz = ux * vy - uy * vx;
            return Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }

        /// <summary>
        /// Newell normal, then the largest distance of any vertex from the plane through the vertex
        /// centroid. A degenerate normal returns MaxValue, so the caller rejects the outline.
        /// </summary>
        private static double OutOfPlane(List<Point3D> vs)
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < vs.Count; i++)
            {
                var a = vs[i];
                var b = vs[(i + 1) % vs.Count];
                nx += (a.Y - b.Y) * (a.Z + b.Z);
                ny += (a.Z - b.Z) * (a.X + b.X);
                nz += (a.X - b.X) * (a.Y + b.Y);
            }
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len < Exact) return double.MaxValue;
            double cx = vs.Average(v => v.X);
            double cy = vs.Average(v => v.Y);
            double cz = vs.Average(v => v.Z);
            return vs.Max(v => Math.Abs((v.X - cx) * nx + (v.Y - cy) * ny + (v.Z - cz) * nz) / len);
        }

        /// <summary>
        /// An empty list gives 0, which is how missing walls, floors or sections bring a tolerance
        /// down.
        /// </summary>
        private static double Median(List<double> xs)
        {
            if (xs.Count == 0) return 0;
            var sorted = xs.OrderBy(x => x).ToList();
            return sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : 0.5 * (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]);
        }

        // A level beam whose bottom sits on another beam's top is tied to it with a seat link; all other
        // level beams are raised by half their depth so that their top lies on the level.
        private static int PlaceBeamsByTop(PhysicalModel model, Func<LinearMember, bool> isColumn, double tolPlan, double tolLevel)
        {
            // Prefers a positive height and otherwise takes the larger of width and diameter.
            // Values above 5 are converted from millimetres.
            double Depth(LinearMember m)
            {
                if (!model.Sections.TryGetValue(m.SectionId, out var sec)) return 0;
                double d = sec.Height.HasValue && sec.Height.Value > 0 ? sec.Height.Value : Math.Max(sec.Width ?? 0, sec.Diameter ?? 0);
                return d > 5 ? d / 1000 : d;
            }
            // Only horizontal non-column members that have a depth take part, both as seated beams
            // and as carriers.
            var beams = model.LinearMembers.Values.Where(m => !isColumn(m) && IsHorizontalMember(m) && Depth(m) > 0).ToList();
            var seats = new List<(LinearMember Beam, bool AtStart, LinearMember Carrier, double T)>();
            foreach (var beam in beams)
            {
                foreach (var atStart in new[] { true, false })
                {
                    var end = atStart ? beam.StartPoint : beam.EndPoint;
                    var depth = Depth(beam);
                    foreach (var other in beams)
                    {
                        // Skips the beam itself and any piece sharing its non-zero Revit element
                        // id.
                        if (ReferenceEquals(other, beam) || (other.RevitElementId == beam.RevitElementId && beam.RevitElementId != 0)) continue;
                        double dx = other.EndPoint.X - other.StartPoint.X;
                        double dz = other.EndPoint.Z - other.StartPoint.Z;
                        double len2 = dx * dx + dz * dz;
                        if (len2 < Exact) continue;
                        double t = ((end.X - other.StartPoint.X) * dx + (end.Z - other.StartPoint.Z) * dz) / len2;
                        // The end must project onto the carrier's plan span, ends included, with
                        // 1e-6 slack.
                        if (t < -1e-6 || t > 1 + 1e-6) continue;
                        double px = other.StartPoint.X + t * dx;
                        double pz = other.StartPoint.Z + t * dz;
                        if (Math.Sqrt((end.X - px) * (end.X - px) + (end.Z - pz) * (end.Z - pz)) > tolPlan) continue;
                        // Carrier top at the projected point: the centreline height there plus
                        // half the carrier's depth.
                        double carrierTop = other.StartPoint.Y + t * (other.EndPoint.Y - other.StartPoint.Y) + Depth(other) / 2;
                        double fromTop = Math.Abs(end.Y + depth / 2 - carrierTop);
                        double fromBottom = Math.Abs(end.Y - depth / 2 - carrierTop);
                        // The beam's bottom must be nearer the carrier top than its own top is,
                        // and within tolLevel. Example: beam depth 0.3 centred at 2.85 has its
                        // bottom at 2.7; a carrier of depth 0.6 centred at 2.4 has its top at 2.7;
                        // fromBottom is 0 and fromTop is 0.3, so the beam is seated.
                        if (fromBottom < fromTop && fromBottom <= tolLevel)
                        {
                            seats.Add((beam, atStart, other, t));
                            // Only the first carrier found is used for each beam end.
                            break;
                        }
                    }
                }
            }
            // A beam seated at either end keeps both ends where they are.
            var stacked = new HashSet<LinearMember>(seats.Select(x => x.Beam));
            foreach (var beam in beams.Where(b => !stacked.Contains(b)))
            {
                // Every other beam, carriers included, is raised by half its depth, so its
                // centreline sits that far above its original ends.
                double lift = Depth(beam) / 2;
                beam.StartPoint = new Point3D(beam.StartPoint.X, beam.StartPoint.Y + lift, beam.StartPoint.Z);
                beam.EndPoint = new Point3D(beam.EndPoint.X, beam.EndPoint.Y + lift, beam.EndPoint.Z);
            }
            int count = 0;
            foreach (var seat in seats)
            {
                var beamEnd = seat.AtStart ? seat.Beam.StartPoint : seat.Beam.EndPoint;
                var carrier = seat.Carrier;
                // Built from the carrier's current ends, which were raised above if the carrier is
                // not itself seated.
                var onCarrier = new Point3D(carrier.StartPoint.X + seat.T * (carrier.EndPoint.X - carrier.StartPoint.X), carrier.StartPoint.Y + seat.T * (carrier.EndPoint.Y - carrier.StartPoint.Y), carrier.StartPoint.Z + seat.T * (carrier.EndPoint.Z - carrier.StartPoint.Z));
                // Ids run seat0, seat1, …, one link per seated beam end.
                var id = "seat" + count++;
                model.LinearMembers[id] = new LinearMember { Id = id, MemberType = SeatLink, SectionId = carrier.SectionId, MaterialId = carrier.MaterialId, StartPoint = onCarrier, EndPoint = beamEnd, Length = Dist(onCarrier, beamEnd), Category = SeatLink };
            }
            return count;
        }

        // Values are grouped where consecutive gaps stay within tol; a group wider than two tolerances is split at
        // its largest gap. Each cluster is (lowest, highest, median).
        private static List<(double Lo, double Hi, double Mid)> Clusters(List<double> values, double tol)
        {
            var sorted = values.OrderBy(x => x).ToList();
            var groups = new List<List<double>>();
            var current = new List<double> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                // A new group starts when the gap to the previous value exceeds tol.
                if (sorted[i] - current[current.Count - 1] > tol)
                {
                    groups.Add(current);
                    current = new List<double>();
                }
                current.Add(sorted[i]);
            }
            groups.Add(current);
            var result = new List<(double Lo, double Hi, double Mid)>();
            void Split(List<double> g)
            {
                // A group no wider than two tolerances, or with a single value, becomes one
                // cluster.
                if (g[g.Count - 1] - g[0] <= 2 * tol || g.Count < 2)
                {
                    result.Add((g[0], g[g.Count - 1], Median(g)));
                    return;
                }
                int at = 1;
                // at keeps the first of several equal largest gaps, since a later gap must be
                // strictly larger to replace it.
                for (int i = 2; i < g.Count; i++) if (g[i] - g[i - 1] > g[at] - g[at - 1]) at = i;
                Split(g.GetRange(0, at));
                Split(g.GetRange(at, g.Count - at));
            }
            foreach (var g in groups) Split(g);
            return result;
        }

        /// <summary>
        /// Returns the median of the first cluster whose range holds x, within 1e-9. Otherwise
        /// returns the nearest median.
        /// </summary>
        private static double SnapTo(List<(double Lo, double Hi, double Mid)> clusters, double x)
        {
            foreach (var cl in clusters)
                if (x >= cl.Lo - 1e-9 && x <= cl.Hi + 1e-9) return cl.Mid;
            return clusters.OrderBy(cl => Math.Abs(cl.Mid - x)).First().Mid;
        }

        // A column is a member typed "column" that runs closer to vertical than 45 degrees.
        internal static bool IsColumnMember(LinearMember m)
        {
            if (!string.Equals(m.MemberType, "column", StringComparison.OrdinalIgnoreCase)) return false;
            double rise = Math.Abs(m.EndPoint.Y - m.StartPoint.Y);
            double len = Dist(m.StartPoint, m.EndPoint);
            // The rise must exceed cos 45° ≈ 0.707 of the length. Example: rise 3 over length 3.2
            // gives 0.94, which is a column.
            return len > Exact && rise / len > Math.Cos(Math.PI / 4);
        }

        /// <summary>
        /// Horizontal means the rise is less than 0.2 of the length, about 11.5°. Zero-length
        /// members are never horizontal.
        /// </summary>
        internal static bool IsHorizontalMember(LinearMember m)
        {
            double len = Dist(m.StartPoint, m.EndPoint);
            return len > Exact && Math.Abs(m.EndPoint.Y - m.StartPoint.Y) / len < 0.2;
        }
    }
}
