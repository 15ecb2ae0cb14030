using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    public partial class AnalyticalGenerator
    {
        // Catalog `material_class` -> model material class, for the structural classes only:
        // anything else (adhesive, screedRockwoolSoundproof…) has no structural analogue and
        // keeps the builder's fallback material.
        private static readonly Dictionary<string, string> MappedStructuralClass = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["concrete"] = "concrete",
            ["steel"] = "steel",
            ["wood"] = "wood",
            ["timber"] = "wood",
            ["masonry"] = "masonry",
            ["aluminum"] = "aluminium",
            ["aluminium"] = "aluminium"
        };

        // Non-structural (finish) catalog classes — never physical-model materials.
        private static readonly HashSet<string> MappedFinishClass = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "gypsum", "insulation", "paint", "plastic", "carpet", "ceramic"
        };

        // Typical unit weights (kg/m3) of a classified material, overridable per material via
        // the catalog density. ClassDensityBasis records the standard the values come from.
        private static readonly Dictionary<string, double> ClassDensity = new Dictionary<string, double>
        {
            ["concrete"] = 2400.0,   // normal reinforced concrete
            ["steel"] = 7850.0,
            ["wood"] = 500.0,        // softwood / timber indicative value
            ["masonry"] = 1800.0
        };

        // The recognised structural material classes. A catalog mapping class outside this set
        // (adhesive, screedRockwoolSoundproof, …) is not a structural material.
        private static readonly HashSet<string> KnownClasses = new HashSet<string>
        {
            "steel", "concrete", "wood", "aluminium", "masonry"
        };

        // AISC C/MC channels: Height(H), Flange width(Bf), Flange(Tf), Web-thickness(Tw) (mm).
        private static readonly Dictionary<string, (double H, double Bf, double Tf, double Tw)> ChannelDims =
            new Dictionary<string, (double H, double Bf, double Tf, double Tw)>(StringComparer.OrdinalIgnoreCase)
            {
                // Keys compare case-insensitively, so "C8x11.5" finds "c8x11.5". The weight text
                // must match exactly, so "c3x5.0" does not find "c3x5".
                ["c3x4.1"] = (76.0, 35.8, 6.9, 4.3),
                ["c3x5"] = (76.0, 39.6, 6.9, 7.4),
                ["c3x6"] = (76.0, 41.3, 6.9, 9.1),
                ["c4x4.5"] = (102.0, 39.9, 7.5, 4.6),
                ["c4x5.4"] = (102.0, 41.0, 7.5, 5.6),
                ["c4x7.25"] = (102.0, 44.5, 7.5, 9.1),
                ["c5x6.7"] = (127.0, 44.5, 8.1, 5.1),
                ["c5x9"] = (127.0, 48.0, 8.1, 8.3),
                ["c6x8.2"] = (152.0, 48.8, 8.7, 5.1),
                ["c6x10.5"] = (152.0, 51.6, 8.7, 7.9),
                ["c6x13"] = (152.0, 54.9, 8.7, 11.2),
                ["c7x9.8"] = (178.0, 53.1, 9.3, 5.3),
                ["c7x12.25"] = (178.0, 56.4, 9.3, 8.6),
                ["c7x14.75"] = (178.0, 59.4, 9.3, 11.4),
                ["c8x11.5"] = (203.0, 57.4, 9.9, 5.6),
                ["c8x13.75"] = (203.0, 59.9, 9.9, 8.1),
                ["c8x18.75"] = (203.0, 66.3, 9.9, 14.7),
                ["c9x13.4"] = (229.0, 61.5, 10.5, 5.6),
                ["c9x15"] = (229.0, 63.2, 10.5, 7.4),
                ["c9x20"] = (229.0, 67.3, 10.5, 11.4),
                ["c10x15.3"] = (254.0, 66.0, 11.1, 6.1),
                ["c10x20"] = (254.0, 69.6, 11.1, 9.6),
                ["c10x25"] = (254.0, 73.4, 11.1, 13.5),
                ["c10x30"] = (254.0, 77.5, 11.1, 17.0),
                ["c12x20.7"] = (305.0, 74.7, 12.7, 7.1),
                ["c12x25"] = (305.0, 77.5, 12.7, 9.8),
                ["c12x30"] = (305.0, 80.5, 12.7, 13.0),
                ["c15x33.9"] = (381.0, 86.4, 16.5, 10.2),
                ["c15x40"] = (381.0, 89.4, 16.5, 13.2),
                ["c15x50"] = (381.0, 94.4, 16.5, 18.2),
                ["mc6x12"] = (152.0, 76.2, 8.5, 7.6),
                ["mc6x15.3"] = (152.0, 76.2, 8.5, 9.5),
                ["mc6x16.3"] = (152.0, 76.5, 9.4, 7.9),
                ["mc6x18"] = (152.0, 76.5, 9.4, 9.7),
                ["mc8x18.7"] = (203.0, 81.0, 8.5, 6.9),
                ["mc8x20"] = (203.0, 82.0, 8.5, 9.5),
                ["mc8x21.4"] = (203.0, 80.5, 11.4, 7.4),
                ["mc8x22.8"] = (203.0, 81.8, 11.4, 8.6),
                ["mc9x23.9"] = (229.0, 84.6, 10.7, 7.9),
                ["mc9x25.4"] = (229.0, 86.4, 10.7, 9.7),
                ["mc10x22"] = (254.0, 80.8, 8.0, 6.6),
                ["mc10x25"] = (254.0, 82.6, 8.0, 9.0),
                ["mc10x28.5"] = (254.0, 82.6, 11.6, 9.7),
                ["mc10x33.6"] = (254.0, 86.4, 11.6, 13.2),
                ["mc12x10.6"] = (305.0, 39.6, 7.4, 4.7),
                ["mc12x14.3"] = (305.0, 50.8, 7.4, 7.4),
                ["mc12x31"] = (305.0, 82.6, 11.0, 9.7),
                ["mc12x35"] = (305.0, 85.3, 11.0, 12.7),
                ["mc12x40"] = (305.0, 88.4, 11.0, 15.7),
                ["mc12x45"] = (305.0, 91.4, 11.0, 18.7),
                ["mc12x50"] = (305.0, 94.5, 11.0, 21.8),
            };

        // AISC HP-shapes — vertical H-piles (doubly symmetric): Height(H), Web(Bf), Flange(Tf), Web-thickness(Tw) (mm). ---
        private static readonly Dictionary<string, (double H, double Bf, double Tf, double Tw)> HPShapeDims =
            new Dictionary<string, (double H, double Bf, double Tf, double Tw)>(StringComparer.OrdinalIgnoreCase)
            {
                // In every row, Tf equals Tw.
                ["hp8x36"] = (202.0, 206.0, 12.7, 12.7),
                ["hp10x42"] = (254.0, 257.0, 12.7, 12.7),
                ["hp12x53"] = (305.0, 305.0, 15.6, 15.6),
                ["hp12x63"] = (307.0, 307.0, 18.7, 18.7),
                ["hp12x74"] = (310.0, 308.0, 21.8, 21.8),
                ["hp12x84"] = (313.0, 309.0, 24.6, 24.6),
                ["hp14x73"] = (356.0, 374.0, 18.0, 18.0),
                ["hp14x89"] = (360.0, 375.0, 22.2, 22.2),
                ["hp14x102"] = (362.0, 378.0, 25.4, 25.4),
                ["hp14x117"] = (362.0, 379.0, 29.2, 29.2),
                ["hp18x135"] = (457.0, 457.0, 25.4, 25.4),
                ["hp18x157"] = (460.0, 458.0, 30.2, 30.2),
                ["hp18x181"] = (464.0, 460.0, 34.9, 34.9),
                ["hp18x204"] = (469.0, 461.0, 39.6, 39.6),
            };

        // --- AISC WT-shapes (structural tees): Height(H), Width(Bf), Flange(Tf), Web(Tw) (mm). ---
        private static readonly Dictionary<string, (double H, double Bf, double Tf, double Tw)> WTShapeDims =
            new Dictionary<string, (double H, double Bf, double Tf, double Tw)>(StringComparer.OrdinalIgnoreCase)
            {
                // Keys compare case-insensitively, as in the channel table.
                ["wt4x5"] = (102.0, 102.0, 6.9, 4.3),
                ["wt4x6.5"] = (102.0, 103.0, 8.0, 5.0),
                ["wt4x7.5"] = (104.0, 103.0, 9.1, 5.8),
                ["wt4x9"] = (103.0, 178.0, 11.0, 5.6),
                ["wt5x6"] = (127.0, 101.0, 5.2, 4.3),
                ["wt5x7.5"] = (127.0, 102.0, 6.9, 4.8),
                ["wt5x8.5"] = (129.0, 102.0, 8.4, 6.1),
                ["wt5x9.5"] = (130.0, 102.0, 10.0, 6.4),
                ["wt5x11"] = (130.0, 146.0, 9.1, 6.1),
                ["wt6x7"] = (152.0, 101.0, 5.3, 4.8),
                ["wt6x8"] = (152.0, 101.0, 6.7, 5.6),
                ["wt6x9.5"] = (155.0, 102.0, 8.9, 6.0),
                ["wt6x11"] = (156.0, 102.0, 10.8, 6.6),
                ["wt6x13"] = (159.0, 102.0, 13.0, 6.6),
                ["wt6x15"] = (160.0, 152.0, 10.7, 7.1),
                ["wt6x20"] = (162.0, 152.0, 14.3, 8.1),
                ["wt6x25"] = (164.0, 165.0, 17.5, 9.7),
                ["wt8x13"] = (203.0, 165.0, 9.7, 5.8),
                ["wt8x15.5"] = (203.0, 165.0, 11.2, 6.4),
                ["wt8x18.5"] = (207.0, 133.0, 8.4, 5.8),
                ["wt8x20"] = (207.0, 166.0, 11.2, 6.4),
                ["wt8x22.5"] = (210.0, 134.0, 10.2, 6.4),
                ["wt8x25"] = (208.0, 204.0, 10.2, 6.2),
                ["wt8x28.5"] = (211.0, 166.0, 13.5, 7.6),
                ["wt8x38.5"] = (216.0, 207.0, 17.4, 10.2),
                ["wt9x17.5"] = (229.0, 179.0, 10.9, 6.4),
                ["wt9x20"] = (229.0, 180.0, 12.4, 7.1),
                ["wt10x12"] = (254.0, 165.0, 9.7, 5.8),
                ["wt10x15"] = (254.0, 165.0, 11.2, 6.4),
                ["wt10x22"] = (260.0, 148.0, 11.2, 6.6),
                ["wt10x26"] = (262.0, 147.0, 13.5, 7.6),
                ["wt12x20"] = (305.0, 229.0, 13.0, 6.4),
                ["wt12x27.5"] = (308.0, 229.0, 17.8, 7.1),
                ["wt12x31"] = (312.0, 229.0, 20.3, 7.6),
                ["wt12x38"] = (318.0, 229.0, 25.4, 8.4),
                ["wt13.5x42"] = (343.0, 254.0, 17.5, 8.4),
                ["wt13.5x57"] = (349.0, 255.0, 23.4, 10.9),
                ["wt15x45"] = (381.0, 265.0, 16.5, 8.4),
                ["wt15x58"] = (384.0, 265.0, 21.3, 10.2),
                ["wt15x66"] = (387.0, 267.0, 24.4, 11.4),
                ["wt18x67.5"] = (457.0, 305.0, 18.7, 9.4),
                ["wt18x85"] = (459.0, 305.0, 23.6, 10.7),
                ["wt18x97"] = (463.0, 305.0, 26.7, 12.4),
                ["wt18x116"] = (468.0, 307.0, 31.8, 15.2),
            };

        // Catalog `material_class` -> model material class for a type mapping that is confirmed
        // or at least MappingMinConfidence, or null for non-structural classes (adhesive,
        // screedRockwoolSoundproof, …).
        internal static string MappedClassOf(MappedMaterial map)
            => map != null && (map.Confirmed || map.Confidence >= MappingMinConfidence)
               && MappedStructuralClass.TryGetValue(map.Class.Trim(), out var c)
                ? c : null;

        // Material class the assignment step derives for one physical member, or null (keep the
        // member's current material). A confirmed mapping wins and is tagged 'mapped'. Otherwise
        // a recognised model class that differs from the current class is tagged 'model'.
        // Otherwise an unconfirmed mapped class applies when the current class is not a
        // recognised one, or when it names the same class and the mapping carries a density.
        internal static (string structClass, string source)? ChooseStructuralClass(MappedMaterial map, Material cur, string modelClass)
        {
            // MappedClassOf returns null for a null map, so the map.Confirmed read below is only
            // reached with a non-null map.
            string structClass = MappedClassOf(map);
            // A confirmed mapping wins even over a recognised model class that differs from the
            // current one.
            if (structClass != null && map.Confirmed)
                return (structClass, "mapped");
            // cur is dereferenced here and below, so a non-null current material is required. When
            // the model class equals the current class, this step falls through, which still lets
            // an unconfirmed mapping with a density apply.
            if (modelClass != null && KnownClasses.Contains(modelClass) && modelClass != cur.Class)
                return (modelClass, "model");
            // If the current class is not recognised, for example "gypsum", an unconfirmed mapped
            // "steel" applies. For a current "steel" with mapped "steel", it applies only when the
            // catalog gives a density. Without one, the result is null and the current material
            // stays.
            if (structClass != null && (!KnownClasses.Contains(cur.Class) || (structClass == cur.Class && map.Density > 0)))
                return (structClass, "mapped");
            // Null means the member keeps its current material.
            return null;
        }

        // Derived material record for a member. Density precedence: catalog density of the
        // mapped record, else the class typical (ClassDensity), else the member's current value.
        private static int AssignMaterial(MappedMaterial map, Material cur, (string structClass, string source) d, ref AssignState a)
        {
            // Only a "mapped" source carries record id, name, confirmation and catalog density
            // into the new material.
            bool fromMap = d.source == "mapped";
            bool mapDensity = fromMap && map.Density > 0;
            // Classes without an entry, such as aluminium, fall back to the member's current
            // density.
            bool classDensity = ClassDensity.TryGetValue(d.structClass, out double cd);
            // Density examples: a mapped concrete with a catalog density of 2500 gives 2500, a
            // model-sourced steel gives 7850, and aluminium has no ClassDensity entry, so it keeps
            // cur.Density.
            double density = mapDensity ? map.Density : (classDensity ? cd : cur.Density);
            // The key decides which members share one material record. Two members with the same
            // class, source, density, record, confirmation and grade get the same id; for example,
            // a model-sourced steel member whose current class is concrete gives
            // "steel|model|7850||False|". Density uses "R" and the invariant culture, so the text
            // is the same in every locale and two nearby densities never merge.
            string key = d.structClass + "|" + d.source + "|" + density.ToString("R", CultureInfo.InvariantCulture)
                         + "|" + (fromMap ? (map.RecordId ?? map.RecordName ?? "") : "") + "|" + (fromMap && map.Confirmed)
                         + "|" + (d.structClass == cur.Class ? cur.Grade : "");
            // make runs only for the first member with a new key. Fields that are not in the key,
            // such as the current DensityBasis or a RecordName when RecordId is set, come from
            // that first member.
            return a.assign.Material(key, id => new Material
            {
                Id = id,
                Name = fromMap && !string.IsNullOrEmpty(map.RecordName) ? map.RecordName : d.structClass,
                Class = d.structClass,
                // the prior grade (isotropic/orthotropic) only survives when the class is unchanged
                Grade = d.structClass == cur.Class ? cur.Grade : "",
                Density = density,
                Source = d.source,
                DensitySource = mapDensity ? "mapped" : (classDensity ? "default" : cur.DensitySource),
                DensityBasis = mapDensity ? (map.RecordName ?? "density from the material mapping")
                    : (classDensity ? $"{density.ToString("0", CultureInfo.InvariantCulture)} kg/m3 ({ClassDensityBasis})" : cur.DensityBasis),
                DensityAssumed = !mapDensity && !classDensity && cur.DensityAssumed,
                MappedRecordId = fromMap ? map.RecordId : null,
                MappedRecordName = fromMap ? map.RecordName : null,
                MappingConfirmed = fromMap ? map.Confirmed : (bool?)null
            });
        }

        // True when a member's resolved material is a recognised structural class, resolved
        // through the physical model the generator is already producing, or when its source
        // class is one.
        private static bool IsStructuralMaterial(int materialId, string sourceClass, ref PhysicalState a)
            => (a.physical.Materials.TryGetValue(materialId, out var m) && KnownClasses.Contains(m.Class))
               || (sourceClass != null && KnownClasses.Contains(sourceClass));

        // Twin identifier for a physical member: the native element id as decimal text when
        // available, else the IFC GUID.
        internal static string TwinIdOf(long id, string guid)
            => (id > 0 ? id.ToString(CultureInfo.InvariantCulture) : (guid ?? ""));

        // Axis-aligned bounds (the buffered min/max corners) of a closed boundary polygon.
        internal static (Point3D min, Point3D max) BoundsOf(IEnumerable<Point3D> v, double grow)
            => (new Point3D(v.Min(q => q.X) - grow, v.Min(q => q.Y) - grow, v.Min(q => q.Z) - grow),
                new Point3D(v.Max(q => q.X) + grow, v.Max(q => q.Y) + grow, v.Max(q => q.Z) + grow));

        // True when two AABBs interval-overlap on every axis (in-plane box test for the shells).
        internal static bool BoxOverlap((Point3D min, Point3D max) a, (Point3D min, Point3D max) b)
            => a.min.X <= b.max.X && b.min.X <= a.max.X && a.min.Y <= b.max.Y && b.min.Y <= a.max.Y
               && a.min.Z <= b.max.Z && b.min.Z <= a.max.Z;

        // Unit direction of the member pointing away from the chosen end, or null when a node
        // is missing / the member is degenerate.
        private static double[] MemberOutDir(SkyCivMember m, bool fromA, ref FrameState a)
        {
            // Nodes are keyed by the node number as text. A missing start or end node gives null.
            if (!a.model.Nodes.TryGetValue((fromA ? m.NodeA : m.NodeB).ToString(), out var n0)
                || !a.model.Nodes.TryGetValue((fromA ? m.NodeB : m.NodeA).ToString(), out var n1)) return null;
            // The vector runs from the chosen end to the other end, so it points away from the
            // chosen end.
            double x = n1.X - n0.X, y = n1.Y - n0.Y, z = n1.Z - n0.Z;
            double l = Math.Sqrt(x * x + y * y + z * z);
            // The 1e-9 limit avoids dividing by zero for coincident nodes. For example, (3, 4, 0)
            // becomes (0.6, 0.8, 0).
            return l < 1e-9 ? null : new[] { x / l, y / l, z / l };
        }

        // True when the member end's fixity code releases a rotation (an 'R' among its last
        // three characters).
        internal static bool IsEndPin(SkyCivMember m, bool isA) =>
            (isA ? m.FixityA : m.FixityB).Length == 6 && (isA ? m.FixityA : m.FixityB).Substring(3).Contains('R');

        // True when node n is a plate node or a rotation support, or when another member
        // framing node n holds its rotation there (its end is not released).
        private static bool ReleasedRotationNode(int node, SkyCivMember except, ref FrameState a)
            => (a.plateNodes.Contains(node) || a.rotationSupport.Contains(node))
               || (a.at.TryGetValue(node, out var es) && es.Any(e => !ReferenceEquals(e.Item1, except) && !IsEndPin(e.Item1, e.Item2)));

        // True when a six-character fixity code fixes both bending rotations (last two 'F').
        internal static bool IsBendingFixed(string f) => f.Length == 6 && f[4] == 'F' && f[5] == 'F';

        /// <summary>
        /// This class creates derived materials and section copies with fresh ids in the physical
        /// model and deduplicates them, by key for materials and by (section, material) for
        /// sections.
        /// </summary>
        private sealed class MaterialAssigner
        {
            private readonly PhysicalModel _physical;
            private int _nextMat;
            private int _nextSec;
            private readonly Dictionary<string, int> _materials = new Dictionary<string, int>();
            private readonly Dictionary<(int, int), int> _sections = new Dictionary<(int, int), int>();

            public MaterialAssigner(PhysicalModel physical)
            {
                _physical = physical;
                // DefaultIfEmpty(0) makes an empty dictionary start at id 1. With existing keys
                // {1, 4}, the next id is 5. New ids are always above every existing id, and gaps
                // are never refilled.
                _nextMat = physical.Materials.Keys.DefaultIfEmpty(0).Max() + 1;
                _nextSec = physical.Sections.Keys.DefaultIfEmpty(0).Max() + 1;
            }

            public int Material(string key, Func<int, Material> make)
            {
                // A repeated key returns the existing id without calling make again.
                if (_materials.TryGetValue(key, out int id)) return id;
                // The id is reserved and recorded before make runs, so the factory receives the id
                // it will be stored under.
                id = _nextMat++;
                _materials[key] = id;
                _physical.Materials[id] = make(id);
                return id;
            }

            public void Member(LinearMember m, int materialId)
            {
                // There is one section copy per pair of original section and material. Members
                // sharing both reuse the same copy instead of creating a new one each.
                if (!_sections.TryGetValue((m.SectionId, materialId), out int sectionId))
                {
                    sectionId = _nextSec++;
                    _sections[(m.SectionId, materialId)] = sectionId;
                    // This Json.NET round trip makes an independent Section, so setting Id and
                    // MaterialId below leaves the original untouched for other members. Only
                    // members that Json.NET serializes are carried into the copy. m.SectionId must
                    // already exist in Sections.
                    var copy = JsonConvert.DeserializeObject<Section>(JsonConvert.SerializeObject(_physical.Sections[m.SectionId]));
                    copy.Id = sectionId;
                    copy.MaterialId = materialId;
                    _physical.Sections[sectionId] = copy;
                }
                // Section and material are set together, so the member's MaterialId always matches
                // the MaterialId of the section copy it now points to.
                m.SectionId = sectionId;
                m.MaterialId = materialId;
            }
        }
    }
}
