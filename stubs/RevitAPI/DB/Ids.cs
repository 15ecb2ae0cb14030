// Stand-in for Revit's ElementId, BuiltInCategory, Category, BuiltInParameter, StorageType and Parameter
// (Autodesk.Revit.DB, RevitAPI.dll): ids, categories and the parameters elements carry.
namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    /// <summary>The categories the parts use. Values are the stand-in's own, negative as in Revit.</summary>
    public enum BuiltInCategory : long
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_Floors = -2000032,
        OST_Columns = -2000100,
        OST_Stairs = -2000120,
        OST_GenericModel = -2000151,
        OST_Levels = -2000240,
        OST_Views = -2000279,
        OST_Materials = -2000700,
        OST_StructuralFoundation = -2001300,
        OST_StructuralFraming = -2001320,
        OST_StructuralFramingSystem = -2001327,
        OST_StructuralColumns = -2001330,
        OST_AnalyticalMember = -2009657,
        OST_AnalyticalPanel = -2009660,
        OST_Ceilings = -2000038,
        OST_Conduit = -2008132,
        OST_CurtainWallPanels = -2000170,
        OST_EdgeSlab = -2000154,
        OST_Fascia = -2000156,
        OST_FlexDuctCurves = -2008020,
        OST_Gutter = -2000157,
        OST_PipeCurves = -2008044,
        OST_Railings = -2000126,
        OST_Ramps = -2000180,
        OST_Roofs = -2000035,
        OST_Rooms = -2000160,
        OST_StairsLandings = -2000935,
        OST_StairsRailing = -2000127,
        OST_StairsRuns = -2000936,
    }

    public partial class Category
    {
        static readonly Dictionary<BuiltInCategory, string> Names = new()
        {
            [BuiltInCategory.OST_Walls] = "Walls",
            [BuiltInCategory.OST_Windows] = "Windows",
            [BuiltInCategory.OST_Doors] = "Doors",
            [BuiltInCategory.OST_Floors] = "Floors",
            [BuiltInCategory.OST_Columns] = "Columns",
            [BuiltInCategory.OST_Stairs] = "Stairs",
            [BuiltInCategory.OST_GenericModel] = "Generic Models",
            [BuiltInCategory.OST_Levels] = "Levels",
            [BuiltInCategory.OST_Views] = "Views",
            [BuiltInCategory.OST_Materials] = "Materials",
            [BuiltInCategory.OST_StructuralFoundation] = "Structural Foundations",
            [BuiltInCategory.OST_StructuralFraming] = "Structural Framing",
            [BuiltInCategory.OST_StructuralFramingSystem] = "Structural Beam Systems",
            [BuiltInCategory.OST_StructuralColumns] = "Structural Columns",
            [BuiltInCategory.OST_AnalyticalMember] = "Analytical Members",
            [BuiltInCategory.OST_AnalyticalPanel] = "Analytical Panels",
            [BuiltInCategory.OST_Ceilings] = "Ceilings",
            [BuiltInCategory.OST_Conduit] = "Conduits",
            [BuiltInCategory.OST_CurtainWallPanels] = "Curtain Panels",
            [BuiltInCategory.OST_EdgeSlab] = "Slab Edges",
            [BuiltInCategory.OST_Fascia] = "Fascias",
            [BuiltInCategory.OST_FlexDuctCurves] = "Flex Ducts",
            [BuiltInCategory.OST_Gutter] = "Gutters",
            [BuiltInCategory.OST_PipeCurves] = "Pipes",
            [BuiltInCategory.OST_Railings] = "Railings",
            [BuiltInCategory.OST_Ramps] = "Ramps",
            [BuiltInCategory.OST_Roofs] = "Roofs",
            [BuiltInCategory.OST_Rooms] = "Rooms",
            [BuiltInCategory.OST_StairsLandings] = "Landings",
            [BuiltInCategory.OST_StairsRailing] = "Railings",
            [BuiltInCategory.OST_StairsRuns] = "Runs",
        };

        Category(BuiltInCategory bic) { BuiltInCategory = bic; Id = new ElementId(bic); Name = Names.TryGetValue(bic, out var n) ? n : bic.ToString(); }

        static readonly Dictionary<BuiltInCategory, Category> Cache = new();

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        internal static Category Of(BuiltInCategory bic)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(bic, out var c)) Cache[bic] = c = new Category(bic);
                return c;
            }
        }
    }

    /// <summary>The built-in parameters the parts read or write.</summary>
    public enum BuiltInParameter : long
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        END_EXTENSION = -1001376,
        FAMILY_BASE_LEVEL_OFFSET_PARAM = -1001108,
        FAMILY_BASE_LEVEL_PARAM = -1001107,
        FAMILY_LEVEL_PARAM = -1001110,
        FAMILY_TOP_LEVEL_OFFSET_PARAM = -1001109,
        FAMILY_TOP_LEVEL_PARAM = -1001106,
        FLOOR_PARAM_IS_STRUCTURAL = -1001401,
        LEVEL_PARAM = -1002063,
        SCHEDULE_LEVEL_PARAM = -1001405,
        START_EXTENSION = -1001375,
        START_Y_OFFSET_VALUE = -1001365,
        STRUCTURAL_BEND_DIR_ANGLE = -1001339,
        STRUCTURAL_FLOOR_CORE_THICKNESS = -1001465,
        STRUCTURAL_MATERIAL_PARAM = -1001361,
        STRUCTURAL_SECTION_COMMON_DIAMETER = -1150306,
        STRUCTURAL_SECTION_COMMON_HEIGHT = -1150303,
        STRUCTURAL_SECTION_COMMON_WIDTH = -1150304,
        STRUCTURAL_SECTION_I_FLANGETHICKNESS = -1150310,
        STRUCTURAL_SECTION_I_WEBTHICKNESS = -1150309,
        WALL_BASE_CONSTRAINT = -1001107 - 100000,
        WALL_BASE_OFFSET = -1001108 - 100000,
        WALL_HEIGHT_TYPE = -1001106 - 100000,
        WALL_STRUCTURAL_USAGE_PARAM = -1001130,
        WALL_TOP_OFFSET = -1001109 - 100000,
        WALL_USER_HEIGHT_PARAM = -1001300 - 100000,
        Y_JUSTIFICATION = -1001370,
        Z_JUSTIFICATION = -1001371,
        CLEAR_COVER_EXTERIOR = -1018501,
        CLEAR_COVER_INTERIOR = -1018502,
        CLEAR_COVER_OTHER = -1018503,
        ALL_MODEL_MARK = -1200001,
        ANALYTICAL_HEAT_TRANSFER_COEFFICIENT = -1200002,
        ANALYTICAL_THERMAL_RESISTANCE = -1200003,
        CASEWORK_WIDTH = -1200004,
        CURVE_ELEM_LENGTH = -1200005,
        DOOR_HEIGHT = -1200006,
        DOOR_WIDTH = -1200007,
        FAMILY_HEIGHT_PARAM = -1200008,
        FAMILY_WIDTH_PARAM = -1200009,
        FLOOR_ATTR_THICKNESS_PARAM = -1200010,
        FUNCTION_PARAM = -1200011,
        GENERIC_HEIGHT = -1200012,
        GENERIC_WIDTH = -1200013,
        GROUP_LEVEL = -1200014,
        HOST_AREA_COMPUTED = -1200015,
        HOST_VOLUME_COMPUTED = -1200016,
        INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1200017,
        ROOF_ATTR_THICKNESS_PARAM = -1200018,
        ROOM_AREA = -1200019,
        ROOM_NAME = -1200020,
        ROOM_NUMBER = -1200021,
        WALL_ATTR_WIDTH_PARAM = -1200022,
        WALL_STRUCTURAL_SIGNIFICANT = -1200023,
        WINDOW_HEIGHT = -1200024,
        WINDOW_WIDTH = -1200025,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public partial class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>
    /// A value on an element. Lengths are in feet, angles in radians, as in Revit. Setting one needs an open
    /// transaction and is recorded by it.
    /// </summary>
    public partial class Parameter
    {
        object _value;

        internal Parameter(Element owner, string name, StorageType storage, object value, bool readOnly = false)
        {
            Element = owner; Definition = new Definition(name); StorageType = storage; _value = value; IsReadOnly = readOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public bool HasValue => _value != null;

        public double AsDouble() => _value is double d ? d : _value is int i ? i : 0.0;
        public int AsInteger() => _value is int i ? i : 0;
        /// <summary>
        /// For integer and double values, this returns the value as invariant text. Revit's
        /// AsString returns null unless the parameter's storage type is String.
        /// </summary>
        public string AsString() => _value as string ?? (_value is ElementId || _value == null ? null : Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture));
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// Numeric values come back as plain invariant text with no units. Revit formats a double
        /// value in the document's display units.
        /// </summary>
        public string AsValueString() => _value is ElementId id ? Element.Document.GetElement(id)?.Name : AsString();

        public bool Set(double value) => StorageType == StorageType.Double && Store(value);
        public bool Set(int value) => StorageType == StorageType.Integer ? Store(value) : StorageType == StorageType.Double && Store((double)value);
        public bool Set(string value) => StorageType == StorageType.String && Store(value);
        public bool Set(ElementId value) => StorageType == StorageType.ElementId && Store(value);

        bool Store(object value)
        {
            if (IsReadOnly) return false;
            var old = _value;
            Element.Document.Touch(Element, () => _value = old);
            _value = value;
            return true;
        }

        internal object RawValue { get => _value; set => _value = value; }
    }
}
