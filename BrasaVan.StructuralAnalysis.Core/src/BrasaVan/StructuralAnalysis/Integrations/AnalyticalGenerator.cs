using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Geometry;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        /// <summary>
        /// An unconfirmed finish mapping at or above this confidence flags a plate as finish only,
        /// and only when the source carries no known class.
        /// </summary>
        internal const double MappingMinConfidence = 0.8;
        private const string ClassDensityBasis = "EN 1991-1-1 Annex A";
        /// <summary>
        /// Non-bearing walls are kept when the remaining vertical bearing area falls below this
        /// share of the total.
        /// </summary>
        internal const double MinVerticalShareWithoutNonBearing = 0.5;
        private const double ConcreteWeightLimit = 5125d;
        private const double MergeTolerance = 0.025;
        private const double SnapRadius = 0.05;
        private const double MinPlateArea = 0.0001;

        private BrasaVan.StructuralAnalysis.Core.Models.PhysicalModel _prepared;
        private (List<NotAssessedElement> Rows, HashSet<long> UndecidedIds, HashSet<long> KeptWalls, (int Elements, int NonStructural, int NonBearing, int Kept) Counts)? _nonStructural;

        /// <summary>Repair report of the last route (geometry invariants after snap/relink).</summary>
        public GeometryRepairLog LastRepairLog { get; private set; }

        /// <summary>Node-merge report of the last route (L2-0 joint-sharing step).</summary>
        public JointNodeMerger.Report LastJointMergeReport { get; private set; }

        /// <summary>Short rigid Member stub nodes created for a joint that would otherwise
        /// have disconnected members (spurious restraint for a linear solver).</summary>
        public int LastJointStubs { get; private set; }

        /// <summary>
        /// Per-wall-pier repair report of the last route.
        /// </summary>
        public WallPierReport LastWallPierReport { get; private set; }

        /// <summary>
        /// Gives every member and plate whose class is known or confirmed by a mapping its
        /// class material. Plates whose mapping marks them as finish material are flagged as
        /// finish only instead. Returns the number of mapped assignments, the number of other
        /// member assignments and the number of plates newly flagged as finish.
        /// </summary>
        internal static (int Material, int Missing, int Finish) ApplyMaterialFromMapping(PhysicalModel physical)
        {
            var assign = new MaterialAssigner(physical);
            var state = new AssignState { assign = assign };
            var material = 0; var missing = 0; var finish = 0;
            foreach (var m in physical.LinearMembers.Values)
            {
                if (!physical.Sections.TryGetValue(m.SectionId, out var section) ||
                    !physical.Materials.TryGetValue(section.MaterialId, out var sectionMaterial)) continue;
                var known = ChooseStructuralClass(m.Mapping, sectionMaterial, m.ModelClass);
                if (known == null) continue;
                assign.Member(m, AssignMaterial(m.Mapping, sectionMaterial, known.Value, ref state));
                // Assignments whose class did not come from a mapping are counted as Missing.
                if (known.Value.Item2 == "mapped") material++; else missing++;
            }
            foreach (var p in physical.PlateElements.Values)
            {
                if (!physical.Materials.TryGetValue(p.MaterialId, out var sourceMaterial)) continue;
                var mapping = p.Mapping;
                // A plate mapped to a finish class drops out of the structural pass.
                var sourceKnown = KnownClasses.Contains(sourceMaterial.Class)
                    || p.StructuralClass != null;
                // The mapped class is trimmed before the lookup. A confirmed mapping wins
                // regardless of confidence.
                if (mapping != null && MappedFinishClass.Contains(mapping.Class.Trim())
                    && (mapping.Confirmed || (mapping.Confidence >= MappingMinConfidence && !sourceKnown)))
                { // a confirmed mapping overrides any source; an unconfirmed one never
                  // overrides a class the source already carries:
                    if (p.FinishOnly != true) { p.FinishOnly = true; finish++; }
                    // A finish plate keeps its material and is not counted as an assignment.
                    // Finish counts only plates that were not already flagged.
                    continue;
                }
                var known = ChooseStructuralClass(mapping, sourceMaterial, null);
                if (known == null) continue;
                p.MaterialId = AssignMaterial(mapping, sourceMaterial, known.Value, ref state);
                material++;
            }
            return (material, missing, finish);
        }

        /// <summary>
        /// Takes non-bearing walls (unless the model keeps them) and finish-only plates out
        /// of the model and reports them. Returns the report rows, the ids of elements
        /// without a load-bearing flag, the kept walls and the counts.
        /// </summary>
        internal static (List<NotAssessedElement> Rows, HashSet<long> UndecidedIds, HashSet<long> KeptWalls, (int Elements, int NonStructural, int NonBearing, int Kept) Counts) ApplyNonStructuralFromSource(PhysicalModel physical, IEnumerable<long> alsoKeep = null)
        {
            // Keyed per source element, so a member and a plate sharing a key collapse into one
            // entry. The plate, written last, decides whether that entry counts as structural.
            var structural = new Dictionary<string, bool>();
            var state = new PhysicalState { physical = physical };
            foreach (var m in physical.LinearMembers.Values)
                structural[TwinIdOf(m.RevitElementId, m.SourceGuid)] = m.LoadBearing.GetValueOrDefault() || IsStructuralMaterial(m.MaterialId, m.SourceClass, ref state);
            foreach (var p in physical.PlateElements.Values)
                structural[TwinIdOf(p.RevitElementId, p.SourceGuid)] = p.LoadBearing.GetValueOrDefault() || IsStructuralMaterial(p.MaterialId, p.StructuralClass, ref state);

            // Only an explicit false counts here. An unknown flag is not treated as non-bearing.
            var nonBearing = new HashSet<string>(
                physical.LinearMembers.Values.Where(m => m.LoadBearing == false).Select(m => TwinIdOf(m.RevitElementId, m.SourceGuid))
                    .Concat(physical.PlateElements.Values.Where(p => p.LoadBearing == false).Select(p => TwinIdOf(p.RevitElementId, p.SourceGuid))));
            var kept = KeptNonBearingWalls(physical);
            // Null adds nothing.
            kept.UnionWith(alsoKeep ?? Enumerable.Empty<long>());
            // Counts are taken before any removal, so they describe the model as received.
            var counts = (structural.Count, structural.Count(e => !e.Value), nonBearing.Count, kept.Count);

            var rows = new List<NotAssessedElement>();
            var reported = new HashSet<string>();
            // Snapshot, because plates are removed from the dictionary inside the loop.
            foreach (var kv in physical.PlateElements.ToList())
            {
                var p = kv.Value;
                // Non_bearing takes precedence when a plate is both a non-bearing wall and finish
                // only. Kept walls match by element id.
                var reason = p.Category == "Wall" && p.LoadBearing == false && !kept.Contains(p.RevitElementId)
                    ? "non_bearing"
                    : p.FinishOnly.GetValueOrDefault() ? "finish_material" : null;
                if (reason == null) continue;
                physical.PlateElements.Remove(kv.Key);
                // Every matching plate is removed, but a source element split into several plates
                // is reported once.
                if (reported.Add(TwinIdOf(p.RevitElementId, p.SourceGuid)))
                    rows.Add(new NotAssessedElement { RevitElementId = p.RevitElementId, SourceGuid = p.SourceGuid, Kind = "plate", Reason = reason });
            }

            // Taken after removal, so removed plates are not listed. Ids of zero or below are left
            // out.
            var undecided = new HashSet<long>(
                physical.LinearMembers.Values.Where(m => !m.LoadBearing.HasValue).Select(m => m.RevitElementId)
                    .Concat(physical.PlateElements.Values.Where(p => !p.LoadBearing.HasValue).Select(p => p.RevitElementId))
                    .Where(id => id > 0));
            return (rows, undecided, kept, counts);
        }

        /// <summary>
        /// Non-bearing walls without which other elements would lose their support: the
        /// walls whose box touches an element that is only supported while they are present.
        /// </summary>
        private HashSet<long> WallsHoldingUpOthers(PhysicalModel physical)
        {
            var walls = new HashSet<long>(physical.PlateElements.Values
                .Where(p => p.Category == "Wall" && p.LoadBearing == false && p.RevitElementId > 0)
                .Select(p => p.RevitElementId));
            // When the walls are kept anyway, none are removed and no support can be lost.
            if (walls.Count == 0 || KeptNonBearingWalls(physical).Count > 0) return new HashSet<long>();

            var withoutWalls = CopyOf(physical);
            foreach (var key in withoutWalls.PlateElements.Where(kv => walls.Contains(kv.Value.RevitElementId)).Select(kv => kv.Key).ToList())
                withoutWalls.PlateElements.Remove(key);
            var lost = SupportedElements(CopyOf(physical));
            lost.ExceptWith(SupportedElements(withoutWalls));
            // The removed walls themselves are not counted as lost.
            lost.ExceptWith(walls);
            if (lost.Count == 0) return new HashSet<long>();

            // Plates are padded by half their thickness plus the snap radius. For example, 0.2
            // thick gives 0.1 + 0.05 = 0.15, the same pad as members.
            var boxes = physical.PlateElements.Values
                .Select(p => (p.RevitElementId, BoundsOf(p.Vertices, p.Thickness / 2d + SnapRadius)))
                .Concat(physical.LinearMembers.Values
                    .Select(m => (m.RevitElementId, BoundsOf(new[] { m.StartPoint, m.EndPoint }, 0.15))))
                .ToList();
            var lostBoxes = boxes.Where(b => lost.Contains(b.Item1)).Select(b => b.Item2).ToList();
            // Only walls touching a lost element are returned, not all non-bearing walls.
            return new HashSet<long>(boxes
                .Where(b => walls.Contains(b.Item1) && lostBoxes.Any(l => BoxOverlap(b.Item2, l)))
                .Select(b => b.Item1));
        }

        /// <summary>
        /// Non-bearing walls the model keeps anyway: when non-bearing walls make up more than
        /// half of the vertical bearing area (columns plus walls), all of them stay.
        /// </summary>
        private static HashSet<long> KeptNonBearingWalls(PhysicalModel physical)
        {
            // A column split into several members counts once, using the section of its first
            // segment. Only an explicit false excludes it.
            var columnArea = physical.LinearMembers.Values.Where(m => m.MemberType == "column" && m.LoadBearing != false)
                .GroupBy(m => m.RevitElementId)
                .Sum(g => { if (!physical.Sections.TryGetValue(g.First().SectionId, out var s)) return 0.0;
                            // A positive diameter takes precedence. Dividing by 1e6 turns mm² into
                            // m². For example, 300 × 300 gives 0.09, and Ø400 gives about 0.126.
                            return (s.Diameter is > 0 ? Math.PI * s.Diameter.Value * s.Diameter.Value / 4 : (s.Width ?? 0) * (s.Height ?? 0)) / 1e6; });
            var plate = physical.PlateElements.Values.Where(p => p.Category == "Wall" && p.RevitElementId > 0)
                .GroupBy(p => p.RevitElementId)
                .Select(g => { var pts = g.SelectMany(p => p.Vertices).ToList();
                               // Length is the widest X/Z spread between any two vertices of the
                               // element, with Y ignored. Empty gives 0.
                               var len = pts.SelectMany(a => pts.Select(b => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z)))).DefaultIfEmpty(0).Max();
                               // The first plate of the element decides whether the whole wall is
                               // non-bearing.
                               return (id: g.Key, nonbearing: g.First().LoadBearing == false, area: len * g.Max(p => p.Thickness)); })
                .ToList();
            // Kept only when the non-bearing walls carry more than half of the bearing area.
            var heavy = plate.Where(w => w.nonbearing).Sum(w => w.area);
            var total = columnArea + plate.Sum(w => w.area);
            // Example: columns 0.5, bearing walls 1.0 and non-bearing 2.0 give a total of 3.5. The
            // remaining 1.5 is below 1.75, so all non-bearing walls stay. Requiring heavy > 0
            // keeps an empty set when there are none.
            return heavy > 0 && total - heavy < MinVerticalShareWithoutNonBearing * total ? new HashSet<long>(plate.Where(w => w.nonbearing).Select(w => w.id)) : new HashSet<long>();
        }

        /// <summary>
        /// Gives each member whose source names a class with a known density, while the
        /// catalogue did not recognize its section material, a default material of that
        /// class. Returns the number of members changed.
        /// </summary>
        internal static int ApplyMemberMaterialFromSource(PhysicalModel physical)
        {
            var assign = new MaterialAssigner(physical);
            var n = 0;
            foreach (var m in physical.LinearMembers.Values)
            {
                // Members are skipped without a source class with a listed density, or without a
                // resolvable section and material.
                if (m.SourceClass is not { } cls || !ClassDensity.TryGetValue(cls, out var density)
                    || !physical.Sections.TryGetValue(m.SectionId, out var section)
                    || !physical.Materials.TryGetValue(section.MaterialId, out var sectionMaterial)) continue;
                if (KnownClasses.Contains(sectionMaterial.Class)) continue; // catalogue recognized the type
                // The source is "model" only when the model class matches. Otherwise the class is
                // taken to come from the name.
                var source = m.ModelClass == cls ? "model" : "name";
                // Keyed by class and source. With a density of 2400, the basis reads "2400 kg/m3
                // (EN 1991-1-1 Annex A)".
                assign.Member(m, assign.Material($"{cls}|{source}",
                    id => new Material { Id = id, Name = cls, Class = cls, Grade = "", Density = density, Source = source,
                        DensitySource = "default", DensityBasis = $"{density:0} kg/m3 ({ClassDensityBasis})" }));
                n++;
            }
            return n;
        }
    }
}
