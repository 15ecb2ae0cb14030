// Stand-in for Revit's unit types (Autodesk.Revit.DB, RevitAPI.dll): ForgeTypeId, UnitTypeId, SpecTypeId,
// UnitUtils, Units and FormatOptions. Internal lengths are feet, as in Revit.
namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => obj is ForgeTypeId f && Equals(f);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Inches { get; } = new("autodesk.unit.unit:inches-1.0.1");
        public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
        public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId WattsPerSquareMeterKelvin { get; } = new("autodesk.unit.unit:wattsPerSquareMeterKelvin-1.0.1");
        public static ForgeTypeId SquareMeterKelvinsPerWatt { get; } = new("autodesk.unit.unit:squareMeterKelvinsPerWatt-1.0.1");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
        public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
        public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");
        public static class String { public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0"); }
        public static class Int { public static ForgeTypeId Integer { get; } = new("autodesk.spec:spec.int64-2.0.0"); }
    }

    public static class UnitUtils
    {
        // How many internal units (feet, ft², ft³, radians) one of the unit is.
        static readonly Dictionary<ForgeTypeId, double> InInternal = new()
        {
            [UnitTypeId.Feet] = 1.0,
            [UnitTypeId.Inches] = 1.0 / 12.0,
            [UnitTypeId.Meters] = 1.0 / 0.3048,
            [UnitTypeId.Millimeters] = 1.0 / 304.8,
            [UnitTypeId.SquareMeters] = 1.0 / (0.3048 * 0.3048),
            [UnitTypeId.CubicMeters] = 1.0 / (0.3048 * 0.3048 * 0.3048),
            [UnitTypeId.Degrees] = Math.PI / 180.0,
            [UnitTypeId.Radians] = 1.0,
            // Revit keeps thermal values in SI-based internal units.
            [UnitTypeId.WattsPerSquareMeterKelvin] = 1.0,
            [UnitTypeId.SquareMeterKelvinsPerWatt] = 1.0,
        };

        static double Factor(ForgeTypeId unit) =>
            unit != null && InInternal.TryGetValue(unit, out var f) ? f : throw new ArgumentException("Unknown unit: " + unit);

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    }

    public class FormatOptions
    {
        readonly ForgeTypeId _unit;
        public FormatOptions(ForgeTypeId unitTypeId) { _unit = unitTypeId; }
        public ForgeTypeId GetUnitTypeId() => _unit;
    }

    /// <summary>The project's display units: lengths in millimetres for a metric model, feet otherwise.</summary>
    public class Units
    {
        readonly bool _metric;
        internal Units(bool metric) { _metric = metric; }
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            specTypeId == SpecTypeId.Length ? new FormatOptions(_metric ? UnitTypeId.Millimeters : UnitTypeId.Feet)
            : specTypeId == SpecTypeId.Area ? new FormatOptions(UnitTypeId.SquareMeters)
            : specTypeId == SpecTypeId.Volume ? new FormatOptions(UnitTypeId.CubicMeters)
            : new FormatOptions(UnitTypeId.Degrees);
    }
}
