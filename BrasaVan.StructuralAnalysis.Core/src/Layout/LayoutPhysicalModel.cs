using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Core.Validation;

namespace BrasaVan.StructuralAnalysis.Core.Layout
{
    /// <summary>
    /// Turns a <see cref="LayoutProposal"/> into a <see cref="PhysicalModel"/>.
    ///
    /// Each layout member gets a synthetic element id. A member split at its joints writes one
    /// linear member per piece, each under its own id and each recording the same element id.
    /// </summary>
    public static class LayoutPhysicalModel
    {
        // Element ids given to layout members start here; IsSyntheticElementId tells them
        // apart from the ids of imported elements.
        public const long FirstSyntheticElementId = 100_000_000L;

        // How close two points have to be in plan, or how far inside a member's ends a point
        // has to lie, to count as meeting it.
        private const double ColumnFaceToleranceM = 0.050;

        public static bool IsSyntheticElementId(long id) => id >= FirstSyntheticElementId;

        /// <summary>Millimetres for the section ledger, which reads its sizes in mm.</summary>
        public static int SectionMm(double metres)
            => (int)Math.Round(metres * 1000.0);

        public static PhysicalModel From(LayoutProposal proposal, bool yUp)
        {
            var model = new PhysicalModel();
            model.Metadata.SourceFormat = "layout";
            model.Metadata.ExtractionStatus = "ok";
            model.Metadata.ProjectName = $"structural layout {proposal.Hash}";

            var concrete = new CapacityCheckParameters();
            // Every section, linear member and plate refers to this one material, id 1.
            model.Materials[1] = new Material
            {
                Id = 1,
                Name = "concrete",
                Class = "concrete",
                Grade = string.Empty,
                Density = concrete.FallbackConcreteDensity_kgm3,
                DensityAssumed = true,
                Source = "model",
                DensitySource = "default",
                DensityBasis = "fallback concrete density of the capacity check parameters (register rule " +
                               "AssumedDensity); the layout carries no material data",
            };

            var sectionIds = new Dictionary<string, int>();

            long nextElementId = FirstSyntheticElementId;

            (Dictionary<string, (Vec3 A, Vec3 B)> Ends, Dictionary<string, List<Vec3>> Splits) =
                AnalysisEnds(proposal);
            Dictionary<string, (Vec3 A, Vec3 B)> beamEnds = Ends;
            Dictionary<string, List<Vec3>> splits = Splits;
            var beamKeys = BeamKeys(proposal);

            foreach (LayoutProposal.ProposedMember m in proposal.Storeys.SelectMany(s => s.Members))
            {
                long elementId = nextElementId++;
                // The id follows the element id, so element 100_000_004 is L5. Members skipped
                // below have already used their number, so ids can have gaps.
                string id = "L" + (elementId - FirstSyntheticElementId + 1)
                    .ToString(CultureInfo.InvariantCulture);
                string source = "layout:" + m.Tag;

                switch (m.Type)
                {
                    case "column":
                        if (m.Start == null || m.End == null) continue;
                        // The bottom end, whichever way the line happens to point.
                        var bottom = new Vec3(m.Start.X, m.Start.Y, Math.Min(m.Start.Z, m.End.Z));
                        var topEnd = new Vec3(m.End.X, m.End.Y, Math.Max(m.Start.Z, m.End.Z));
                        AddPieces(model, id, elementId, source, bottom, topEnd, splits, m.Tag, "column",
                            SectionId(m.WidthM, m.DepthM), m.RotationDeg, "Structural Columns",
                            (x, y, z) => P(x, y, z));
                        break;

                    case "beam":
                        if (m.Start == null || m.End == null) continue;
                        // Between its analysis ends, so an end on a column sits on the column
                        // axis — see AnalysisEnds.
                        string key = beamKeys[m];
                        AddPieces(model, id, elementId, source,
                            new Vec3(beamEnds[key].A.X, beamEnds[key].A.Y, m.Start.Z),
                            new Vec3(beamEnds[key].B.X, beamEnds[key].B.Y, m.End.Z), splits, key, "beam",
                            SectionId(m.WidthM, m.DepthM), 0, "Structural Framing", (x, y, z) => P(x, y, z));
                        break;

                    case "slab":
                        if (m.Outline.Count < 3) continue;
                        // The slab's mid-plane: its level, less any recess, less half its thickness.
                        double mid = m.ElevationZ - Math.Max(0, m.RecessM) - m.ThicknessM / 2.0;
                        model.PlateElements[id] = new PlateElement
                        {
                            Id = id,
                            RevitElementId = elementId,
                            SourceGuid = source,
                            Vertices = m.Outline.Select(p => P(p.X, p.Y, mid)).ToList(),
                            Thickness = m.ThicknessM,
                            MaterialId = 1,
                            PlateType = "shell",
                            Category = "Floor",
                            LoadBearing = true
                        };
                        break;

                    case "foundation":
                        // A foundation longer than the tolerance in plan is a strip. One without
                        // an end, or shorter than that, falls through to a pad, which needs only a
                        // start.
                        if (m.Start != null && m.End != null
                            && Math.Sqrt(Math.Pow(m.End.X - m.Start.X, 2) + Math.Pow(m.End.Y - m.Start.Y, 2)) > ColumnFaceToleranceM)
                        {
                            // A strip spreads half its width to each side of its axis.
                            double sx = m.End.X - m.Start.X;
                            double sy = m.End.Y - m.Start.Y;
                            double len = Math.Sqrt(sx * sx + sy * sy);
                            // (px, py) is half the width along the left-hand normal of the axis.
                            // An axis along +X with a width of 0.6 gives (0, 0.3), and the four
                            // corners run around the rectangle in order.
                            double px = -sy / len * m.WidthM / 2.0;
                            double py = sx / len * m.WidthM / 2.0;
                            double z0 = m.ElevationZ;
                            model.Foundations[id] = new FoundationElement
                            {
                                Id = id,
                                RevitElementId = elementId,
                                SourceGuid = source,
                                Kind = "strip",
                                Footprint = new List<Point3D>
                                {
                                    P(m.Start.X + px, m.Start.Y + py, z0),
                                    P(m.End.X + px, m.End.Y + py, z0),
                                    P(m.End.X - px, m.End.Y - py, z0),
                                    P(m.Start.X - px, m.Start.Y - py, z0)
                                },
                                TopY = z0,
                                BottomY = z0 - m.ThicknessM
                            };
                            break;
                        }

                        if (m.Start == null) continue;
                        // A foundation with no length of its own is a pad, its width by its
                        // depth about its start point, turned by the member's rotation.
                        double fx = m.WidthM / 2.0, fy = m.DepthM / 2.0;
                        // The rotation is in degrees, counterclockwise in plan about the start
                        // point.
                        double ang = m.RotationDeg * Math.PI / 180.0;
                        double cos = Math.Cos(ang), sin = Math.Sin(ang);
                        double top = m.ElevationZ;
                        double bottomY = m.ElevationZ - m.ThicknessM;
                        model.Foundations[id] = new FoundationElement
                        {
                            Id = id,
                            RevitElementId = elementId,
                            SourceGuid = source,
                            Kind = "pad",
                            Footprint = new[] { (-fx, -fy), (fx, -fy), (fx, fy), (-fx, fy) }
                                .Select(c => P(m.Start.X + c.Item1 * cos - c.Item2 * sin,
                                               m.Start.Y + c.Item1 * sin + c.Item2 * cos, top))
                                .ToList(),
                            TopY = top,
                            BottomY = bottomY
                        };
                        break;
                }
            }

            // Pieces of a split member share one element id, so members are counted by distinct
            // element id. Plates and foundations count one each.
            model.Metadata.TotalElements = model.LinearMembers.Values.Select(l => l.RevitElementId).Distinct().Count()
                + model.PlateElements.Count
                + model.Foundations.Count;
            model.Warnings.Add("Structural layout (preliminary): sizes come from rules of thumb and "
                + "carry no loads. Slab openings are not carried into the analysis model; beams keep "
                + "the top-of-beam axis the layout gave them, and a beam end on a column is carried "
                + "to the column axis.");
            return model;

            // Sizes are shared by their rounded millimetre name, so two sizes that round alike get
            // one section. Ids run from 1 in the order first seen, and 0.3 by 0.6 gives "RECT
            // 300x600".
            int SectionId(double width, double depth)
            {
                string name = $"RECT {SectionMm(width)}x{SectionMm(depth)}";
                if (sectionIds.TryGetValue(name, out int existing)) return existing;
                int sid = sectionIds.Count + 1;
                sectionIds[name] = sid;
                model.Sections[sid] = new Section
                {
                    Id = sid, Name = name, SectionType = "RECT", MaterialId = 1,
                    Width = SectionMm(width), Height = SectionMm(depth)
                };
                return sid;
            }

            // With yUp the layout's level becomes the model's Y and its plan Y becomes minus Z.
            // This is a quarter turn about X, so handedness is kept: (2, 5, 3) becomes (2, 3, -5).
            Point3D P(double x, double y, double z) => yUp
                ? new Point3D(x, z, -y)
                : new Point3D(x, y, z);
        }

        /// <summary>
        /// Where each analysis beam acts, and where members are split.
        ///
        /// A beam end that lies on a column is moved to the column axis; one that rests on
        /// another beam is moved onto that beam's analysis line. An end inside a column splits
        /// the column at the beam's level, an end resting on another beam splits that beam,
        /// and a column standing under a beam between its ends splits the beam there.
        /// </summary>
        private static (Dictionary<string, (Vec3 A, Vec3 B)> Ends, Dictionary<string, List<Vec3>> Splits) AnalysisEnds(
            LayoutProposal proposal)
        {
            var members = proposal.Storeys.SelectMany(s => s.Members).ToList();
            var columns = members
                .Where(m => m.Type == "column" && m.Start != null && m.End != null).ToList();
            // Each beam gets its own analysis ends and joints, under its key from BeamKeys.
            var keyOf = BeamKeys(proposal);
            var beams = members
                .Where(m => m.Type == "beam" && m.Start != null && m.End != null).ToList();
            var ends = beams.ToDictionary(b => keyOf[b], b => (A: b.Start, B: b.End));

            foreach (LayoutProposal.ProposedMember beam in beams)
            {
                (Vec3 a, Vec3 b) = ends[keyOf[beam]];
                var aColumn = Touching(a, columns);
                var bColumn = Touching(b, columns);
                // An end is moved to the column's start point in plan and keeps its own level.
                ends[keyOf[beam]] = (aColumn != null ? new Vec3(aColumn.Start.X, aColumn.Start.Y, a.Z) : a,
                                  bColumn != null ? new Vec3(bColumn.Start.X, bColumn.Start.Y, b.Z) : b);
            }

            // A beam end resting on another beam is moved onto that beam's analysis line.
            // Moving one beam can move the line another rests on, so this is repeated until
            // nothing moves, at most four times.
            int guard = 0;
            bool changed;
            do
            {
                changed = false;
                foreach (LayoutProposal.ProposedMember beam in beams)
                {
                    (Vec3 a, Vec3 b) = ends[keyOf[beam]];
                    // The supporting beam is looked up from the layout's own end, not the moved
                    // one, so an end that has already moved keeps finding the same support.
                    Vec3 na = Along(beam.Start, a, keyOf[beam]), nb = Along(beam.End, b, keyOf[beam]);
                    // The sum of the plan moves of both ends has to pass 1e-9 to count as a
                    // change, so passes stop once the ends settle.
                    if (Math.Abs(na.X - a.X) + Math.Abs(na.Y - a.Y) + Math.Abs(nb.X - b.X) + Math.Abs(nb.Y - b.Y) > 1e-9)
                    {
                        ends[keyOf[beam]] = (na, nb);
                        changed = true;
                    }
                }
            } while (changed && ++guard < 4);

            // The joints. An end of the layout's beam inside a column splits the column at the
            // beam's level, unless it is at one of the column's ends; an end resting on another
            // beam splits that beam where this one's analysis end lands, unless that is already
            // one of its ends.
            var splits = new Dictionary<string, List<Vec3>>();
            foreach (LayoutProposal.ProposedMember beam in beams)
                foreach ((Vec3 a, Vec3 b) in new[] { (beam.Start, ends[keyOf[beam]].A), (beam.End, ends[keyOf[beam]].B) })
                {
                    LayoutProposal.ProposedMember inColumn = Touching(a, columns);
                    if (inColumn != null)
                    {
                        double lo = Math.Min(inColumn.Start.Z, inColumn.End.Z);
                        double hi = Math.Max(inColumn.Start.Z, inColumn.End.Z);
                        // An end at a column's top or bottom, within the tolerance, is already a
                        // joint, so the column is not split there. Either way, an end on a column
                        // never splits a beam.
                        if (a.Z > lo + ColumnFaceToleranceM && a.Z < hi - ColumnFaceToleranceM) Split(inColumn.Tag, new Vec3(inColumn.Start.X, inColumn.Start.Y, a.Z));
                        continue;
                    }
                    foreach (LayoutProposal.ProposedMember crossing in beams)
                    {
                        // A beam counts as carrying this end only if its mid level is within 1 of
                        // the end's level and the end lies within the tolerance of its layout
                        // line.
                        if (keyOf[crossing] == keyOf[beam] || Math.Abs((crossing.Start.Z + crossing.End.Z) / 2 - a.Z) > 1) continue;
                        if (StructuralLayoutValidator.DistanceToSegment(a, crossing.Start, crossing.End) > ColumnFaceToleranceM) continue;
                        (Vec3 cs, Vec3 ce) = ends[keyOf[crossing]];
                        // No split is needed where this end lands within the tolerance of one of
                        // the carrying beam's analysis ends. The split takes the carrying beam's
                        // mid level.
                        if (Math.Sqrt(Math.Pow(b.X - cs.X, 2) + Math.Pow(b.Y - cs.Y, 2)) > ColumnFaceToleranceM
                         && Math.Sqrt(Math.Pow(b.X - ce.X, 2) + Math.Pow(b.Y - ce.Y, 2)) > ColumnFaceToleranceM)
                            Split(keyOf[crossing], new Vec3(b.X, b.Y, (cs.Z + ce.Z) / 2));
                        // Only the first carrying beam is split; an end is never split onto two
                        // beams.
                        break;
                    }
                }

            foreach (LayoutProposal.ProposedMember beam in beams)
            {
                (Vec3 a, Vec3 b) = ends[keyOf[beam]];
                double width = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2));
                // A beam with no plan length has no direction to test columns along.
                if (width < 1e-6) continue;
                double ux = (b.X - a.X) / width, uy = (b.Y - a.Y) / width;
                double z = (beam.Start.Z + beam.End.Z) / 2.0;
                foreach (LayoutProposal.ProposedMember column in columns)
                {
                    double lo = Math.Min(column.Start.Z, column.End.Z), hi = Math.Max(column.Start.Z, column.End.Z);
                    double half = Math.Max(column.WidthM, column.DepthM) / 2.0;
                    // The column has to rise from at least 0.50 below the beam's level to at least
                    // 0.30 below it. For a beam at 3.00, a column from 0 to 2.80 passes; one
                    // topping out at 2.60, or starting at 3.00, does not.
                    if (hi < z - 0.30 || lo > z - 0.50) continue;
                    // These are the column axis's distance along the beam's plan line from its
                    // first analysis end and its offset to the side of that line.
                    double along = (column.Start.X - a.X) * ux + (column.Start.Y - a.Y) * uy;
                    double across = Math.Abs((column.Start.X - a.X) * -uy + (column.Start.Y - a.Y) * ux);
                    if (along <= ColumnFaceToleranceM || along >= width - ColumnFaceToleranceM
                        || across > half + ColumnFaceToleranceM) continue;
                    Split(keyOf[beam], new Vec3(column.Start.X, column.Start.Y, z));
                    // The beam is always split over the column, but the column only when the
                    // beam's level is more than the tolerance inside its height. A column ending
                    // under the beam stays whole.
                    if (z > lo + ColumnFaceToleranceM && z < hi - ColumnFaceToleranceM) Split(column.Tag, new Vec3(column.Start.X, column.Start.Y, z));
                }
            }

            return (ends, splits);

            // Follows the beam an end rests on: the end is moved onto that beam's current
            // analysis line, keeping its own level. Returns the position unchanged when the
            // end is on a column or rests on no other beam.
            Vec3 Along(Vec3 original, Vec3 now, string beamTag)
            {
                // An end on a column is left where the column pass put it, even if it also lies on
                // a beam.
                if (Touching(original, columns) != null) return now;
                foreach (LayoutProposal.ProposedMember other in beams)
                {
                    // The level and distance tests here must stay the same as the ones in the
                    // joints loop, so that both pick the same first supporting beam in list order.
                    if (keyOf[other] == beamTag || Math.Abs((other.Start.Z + other.End.Z) / 2 - original.Z) > 1) continue;
                    if (StructuralLayoutValidator.DistanceToSegment(original, other.Start, other.End) > ColumnFaceToleranceM)
                        continue;

                    (Vec3 a, Vec3 b) = ends[keyOf[other]];
                    double dx = b.X - a.X, dy = b.Y - a.Y, den = dx * dx + dy * dy;
                    // u is clamped to [0, 1], so the end lands on the supporting line itself and
                    // not on its extension. A zero-length line puts it on that line's start.
                    double u = den < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((original.X - a.X) * dx + (original.Y - a.Y) * dy) / den));
                    return new Vec3(a.X + u * dx, a.Y + u * dy, original.Z);
                }
                return now;
            }

            // Records a point at which the member with this tag is split.
            void Split(string tag, Vec3 at)
            {
                // Duplicate and near points are all kept here. AddPieces drops those closer than
                // the tolerance.
                if (!splits.TryGetValue(tag, out List<Vec3> points))
                    splits[tag] = points = new List<Vec3>();
                points.Add(at);
            }
        }

        /// <summary>
        /// Writes a member as one linear member per piece: from its start, through the split
        /// points that fall strictly inside it in order along it, to its end. Split points
        /// closer than the tolerance to an end or to the previous point are dropped.
        /// </summary>
        private static void AddPieces(PhysicalModel model, string id, long elementId, string guid,
            Vec3 a, Vec3 b, Dictionary<string, List<Vec3>> splits, string tag, string type, int sectionId,
            double rotation, string category, Func<double, double, double, Point3D> P)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double l2 = dx * dx + dy * dy + dz * dz;
            var onBeam = new List<(double T, Vec3 P)>();
            // Split points are taken in order of their projection on the member. A point kept is
            // used as given, not its projection. On a 6 m beam, splits at 3.00 m and 3.03 m are
            // 0.03 apart, so only the first is kept.
            if (splits.TryGetValue(tag, out List<Vec3> atBeam))
                foreach (Vec3 p in atBeam.OrderBy(p => Parameter(p)))
                {
                    double t = Parameter(p);
                    double length = Math.Sqrt(l2);
                    // a split at the very end of the beam is already that end, not a new one
                    if (t * length <= ColumnFaceToleranceM || (1 - t) * length <= ColumnFaceToleranceM) continue;
                    if (onBeam.Count == 0 || (t - onBeam[onBeam.Count - 1].T) * Math.Sqrt(l2) > ColumnFaceToleranceM)
                        onBeam.Add((t, p));
                }

            // On a zero-length member every split gets t = 0 and is dropped as lying at the start.
            double Parameter(Vec3 p) => l2 < 1e-12 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy + (p.Z - a.Z) * dz) / l2;

            var points = new List<Vec3> { a };
            points.AddRange(onBeam.Select(c => c.P));
            points.Add(b);
            for (int i = 0; i + 1 < points.Count; i++)
            {
                // The first piece keeps the member's id and later ones add ".2", ".3", so an
                // unsplit member keeps its plain id: L5, L5.2, L5.3.
                string piece = i == 0 ? id : id + "." + (i + 1).ToString(CultureInfo.InvariantCulture);
                model.LinearMembers[piece] = Linear(piece, elementId, guid,
                    P(points[i].X, points[i].Y, points[i].Z),
                    P(points[i + 1].X, points[i + 1].Y, points[i + 1].Z), type, sectionId, rotation, category);
            }
        }

        // A key for each beam with both ends: its tag for the first beam with that tag, and the
        // tag with "#2", "#3" for later ones, so beams sharing a tag keep their own ends.
        private static Dictionary<LayoutProposal.ProposedMember, string> BeamKeys(LayoutProposal proposal)
        {
            var keys = new Dictionary<LayoutProposal.ProposedMember, string>();
            var count = new Dictionary<string, int>();
            foreach (LayoutProposal.ProposedMember m in proposal.Storeys.SelectMany(s => s.Members)
                .Where(b => b.Type == "beam" && b.Start != null && b.End != null))
            {
                count.TryGetValue(m.Tag, out int n);
                count[m.Tag] = n + 1;
                keys[m] = n == 0 ? m.Tag : m.Tag + "#" + (n + 1).ToString(CultureInfo.InvariantCulture);
            }
            return keys;
        }

        private static LinearMember Linear(string id, long elementId, string guid, Point3D a, Point3D b,
            string type, int sectionId, double rotation, string category) => new LinearMember
        {
            Id = id,
            RevitElementId = elementId,
            SourceGuid = guid,
            StartPoint = a,
            EndPoint = b,
            Length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z)),
            MemberType = type,
            SectionId = sectionId,
            MaterialId = 1,
            RotationAngle = rotation,
            Category = category,
            LoadBearing = true
        };

        // The first column whose plan box (half its larger size, plus the tolerance, each way
        // from its axis) and height range, plus the tolerance, hold the point; null if none.
        private static LayoutProposal.ProposedMember Touching(Vec3 p, List<LayoutProposal.ProposedMember> columns)
            => columns.FirstOrDefault(c =>
                Math.Abs(c.Start.X - p.X) <= Math.Max(c.WidthM, c.DepthM) / 2.0 + ColumnFaceToleranceM &&
                Math.Abs(c.Start.Y - p.Y) <= Math.Max(c.WidthM, c.DepthM) / 2.0 + ColumnFaceToleranceM &&
                p.Z >= Math.Min(c.Start.Z, c.End.Z) - ColumnFaceToleranceM &&
                p.Z <= Math.Max(c.Start.Z, c.End.Z) + ColumnFaceToleranceM);
    }
}
