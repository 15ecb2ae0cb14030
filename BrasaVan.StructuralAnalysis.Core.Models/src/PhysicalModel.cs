using System.Collections.Generic;
using System.Linq;

namespace BrasaVan.StructuralAnalysis.Core.Models
{
    /// <summary>
    /// Root physical model extracted from Revit.
    /// This is the intermediate representation that gets converted to SkyCiv format.
    /// </summary>
    public class PhysicalModel
    {
        /// <summary>
        /// Every collection starts empty rather than null, so extraction code can add to them
        /// directly.
        /// </summary>
        public ExtractionMetadata Metadata { get; set; } = new ExtractionMetadata();
        public Dictionary<string, LinearMember> LinearMembers { get; set; } = new Dictionary<string, LinearMember>();
        public Dictionary<string, PlateElement> PlateElements { get; set; } = new Dictionary<string, PlateElement>();
        public Dictionary<string, Support> Supports { get; set; } = new Dictionary<string, Support>();
        public List<Load> Loads { get; set; } = new List<Load>();
        /// <summary>
        /// Materials and Sections are keyed by int id, while members, plates, supports and
        /// foundations are keyed by string id.
        /// </summary>
        public Dictionary<int, Material> Materials { get; set; } = new Dictionary<int, Material>();
        public Dictionary<int, Section> Sections { get; set; } = new Dictionary<int, Section>();
        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
        public List<AnalyticalConnection> AnalyticalConnections { get; set; } = new List<AnalyticalConnection>();
        /// <summary>Strip/pad footings (top = extrados, bottom = bearing plane) for the soil-bearing check.</summary>
        public Dictionary<string, FoundationElement> Foundations { get; set; } = new Dictionary<string, FoundationElement>();

        /// <summary>The floor plates that take the floor area loads (plates of category "Floor").</summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<PlateElement> FloorLoadElements => PlateElements.Values
            .Where(p => string.Equals(p.Category, "Floor", System.StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Records the analytical point at one end of a Revit member.
    /// </summary>
    public class AnalyticalConnection
    {
        public long   RevitMemberId  { get; set; }
        public int    End            { get; set; }   // 0=start, 1=end
        public Point3D AnalyticalPoint { get; set; }
    }

    public class ExtractionMetadata
    {
        /// <summary>
        /// Holds default(DateTime), i.e. DateTime.MinValue, until extraction sets it.
        /// </summary>
        public System.DateTime Timestamp { get; set; }
        public string SourceFormat { get; set; } = string.Empty;  // "rvt", "ifc"
        public string UnitSystem { get; set; } = "metric";
        public string ExtractionStatus { get; set; } = "unknown"; // success, partial, failed
        public string ProjectName { get; set; } = "unknown";
        public int TotalElements { get; set; }
        /// <summary>
        /// These counts are plain properties, not derived from the element lists. Whoever fills a
        /// list must also set its count.
        /// </summary>
        public int NonStructuralExcludedCount { get; set; }
        public int StairCount { get; set; }
        public List<FlaggedElementRef> NonStructuralExcludedElements { get; set; } = new List<FlaggedElementRef>();
        public List<FlaggedElementRef> DefaultMaterialElements { get; set; } = new List<FlaggedElementRef>();
        public int DefaultMaterialElementCount { get; set; }
    }

    public class FlaggedElementRef
    {
        public long ElementId { get; set; }
        public string Category { get; set; } = string.Empty;
        public string LevelName { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// A struct, so it is copied on assignment, and the default is (0, 0, 0). A Point3D held in a
    /// property cannot be changed in place: member.StartPoint.X = 1 does not compile, so assign a
    /// new Point3D.
    /// </summary>
    public struct Point3D
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    public class LinearMember
    {
        public string Id { get; set; } = string.Empty;
        public long RevitElementId { get; set; }
        public string SourceGuid { get; set; }
        public Point3D StartPoint { get; set; }
        public Point3D EndPoint { get; set; }
        /// <summary>
        /// Not computed from StartPoint and EndPoint; nothing here keeps it in step with them.
        /// </summary>
        public double Length { get; set; }
        public int SectionId { get; set; }
        public int MaterialId { get; set; }
        public double RotationAngle { get; set; }
        public string MemberType { get; set; } = "beam"; // beam, column, brace
        public string Category { get; set; } = string.Empty;
        /// <summary>
        /// The element's own structural-usage classification — null
        /// when Revit / IFC stated none.
        /// </summary>
        public string SourceClass { get; set; }
        /// <summary>Revit Structural Usage — "Bearing" / "NonBearing" / "Shear" / "Bracing" / "Other"; null = unstated.</summary>
        public string ModelClass { get; set; }
        /// <summary>Load-bearing flag stated by the source model; null when not stated.</summary>
        public System.Nullable<bool> LoadBearing { get; set; }
        /// <summary>
        /// Null when the mapper never classified the element's material.
        /// </summary>
        public MappedMaterial Mapping { get; set; }
    }

    public class PlateElement
    {
        public string Id { get; set; } = string.Empty;
        public long RevitElementId { get; set; }
        public string SourceGuid { get; set; }
        public List<Point3D> Vertices { get; set; } = new List<Point3D>();
        /// <summary>
        /// Set independently of StructuralThickness, which may be null, so readers must handle both
        /// values.
        /// </summary>
        public double Thickness { get; set; }
        public string PlateType { get; set; } = "shell"; // shell only — surface loads
        public string Category { get; set; } = string.Empty;
        public int MaterialId { get; set; }

        /// <summary>Thickness of the panel's structural layer — null when the layer is not identifiable.</summary>
        public System.Nullable<double> StructuralThickness { get; set; }
        /// <summary>Whether a composite steel deck was found for the panel.</summary>
        public bool CompositeDeck { get; set; }
        /// <summary>Structural classification of the panel; null when not stated.</summary>
        public string StructuralClass { get; set; }
        /// <summary>Whole-assembly type token the panel's thickness was read from.</summary>
        public string WholeBuildUpClass { get; set; }
        /// <summary>Load-bearing flag stated by the element or its type — null when not stated.</summary>
        public System.Nullable<bool> LoadBearing { get; set; }
        /// <summary>Finishing-only element — null when not stated.</summary>
        public System.Nullable<bool> FinishOnly { get; set; }
        public MappedMaterial Mapping { get; set; }
    }

    /// <summary>
    /// Parameter-mapper attachment for a member/plate/slab.
    /// Null when the element's material was never classified by the mapper.
    /// </summary>
    public class MappedMaterial
    {
        /// <summary>Brief vocabulary: steel | aluminium | wood | concrete | plaster | board | insulation | masonry.</summary>
        public string Class { get; set; } = string.Empty;
        public double Density { get; set; }     // kg/m³ — the mapper's value
        public bool Confirmed { get; set; }     // mapping explicitly confirmed
        public double Confidence { get; set; }  // mapper confidence
        public string RecordId { get; set; }    // reference catalogue row (traceability only)
        public string RecordName { get; set; }
    }

    public class FoundationElement
    {
        public string Id { get; set; } = string.Empty;
        public long RevitElementId { get; set; }
        public string SourceGuid { get; set; }
        public string Kind { get; set; } = "pad"; // pad | strip
        public List<Point3D> Footprint { get; set; } = new List<Point3D>();
        /// <summary>
        /// Depth is TopY − BottomY: a top of 0.0 and a bottom of −0.6 give 0.6.
        /// </summary>
        public double TopY { get; set; }    // footing top
        public double BottomY { get; set; } // contact plane
    }

    public class Support
    {
        public string Id { get; set; } = string.Empty;
        public Point3D Location { get; set; }
        /// <summary>
        /// Six characters; defaults to all F when not set.
        /// </summary>
        public string RestraintCode { get; set; } = "FFFFFF";
    }

    public class Load
    {
        public string Id { get; set; } = string.Empty;
        public string LoadGroup { get; set; } = "DL";
        public string LoadType { get; set; } = "point";
        /// <summary>
        /// Null unless the load targets a member. TargetPlateId works the same way for plates.
        /// </summary>
        public string TargetMemberId { get; set; }
        public string TargetPlateId { get; set; }
        public double Magnitude { get; set; }
        /// <summary>
        /// A Point3D used as a vector; the size of the load is held in Magnitude.
        /// </summary>
        public Point3D Direction { get; set; }
    }

    public class Material
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Class { get; set; } = string.Empty;
        public string Grade { get; set; } = string.Empty;
        public double Density { get; set; }
        public bool DensityAssumed { get; set; }
        /// <summary>
        /// Source, DensitySource and DensityBasis default to null, while Name, Class and Grade
        /// default to empty strings.
        /// </summary>
        public string Source { get; set; }
        /// <summary>Which source field the density was read from.</summary>
        public string DensitySource { get; set; }
        /// <summary>Why the density is what it is, e.g. a class default or a value read from the model.</summary>
        public string DensityBasis { get; set; }
        public string MappedRecordId { get; set; }
        public string MappedRecordName { get; set; }
        /// <summary>
        /// Null means confirmation was never stated, which is different from false.
        /// </summary>
        public bool? MappingConfirmed { get; set; }
    }

    public class Section
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string SectionType { get; set; } = string.Empty; // rect, circle, I
        public int MaterialId { get; set; }
        /// <summary>
        /// Each dimension stays null unless set; which ones apply depends on SectionType.
        /// </summary>
        public double? Width { get; set; }
        public double? Height { get; set; }
        public double? Diameter { get; set; }
        public double? Thickness { get; set; }
        public double? FlangeThickness { get; set; }
    }
}
