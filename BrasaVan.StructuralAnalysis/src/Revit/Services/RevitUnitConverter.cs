using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Revit.Services
{
    /// <summary>
    /// Unit conversion helpers between Revit's internal units (decimal feet) and SI (metres).
    /// </summary>
    public static class RevitUnitConverter
    {
        public const double MetersPerFoot = 0.3048;
        public const double FeetPerMeter = 3.280839895013123;
        public const double SquareMetersPerSquareFoot = 0.09290304;

        /// <summary>
        /// Uses Revit's own conversion rather than MetersPerFoot.
        /// </summary>
        public static double FeetToMeters(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);

        /// <summary>Convert Revit XYZ (feet) to SkyCiv coordinates (m).</summary>
        public static (double X, double Y, double Z) RevitToSkyCiv(double revitX, double revitY, double revitZ)
        {
            // Swaps axes so Revit's Z becomes the service's Y. For example, (10, 20, 30) ft gives
            // (3.048, 9.144, 6.096) m.
            double x = FeetToMeters(revitX);
            double y = FeetToMeters(revitZ);
            double z = FeetToMeters(revitY);
            return (x, y, z);
        }

        /// <summary>
        /// 4.448 kN per kip, e.g. 10 kip gives 44.48 kN.
        /// </summary>
        public static double KipToKn(double kip) => kip * 4.448;

        // Core geometry uses metres (Vec3); Revit's XYZ stays in feet. These are the single
        // sanctioned bridges between the two — call only at the Revit boundary.
        public static Vec3 ToMeters(this XYZ feet) =>
            new Vec3(feet.X * MetersPerFoot, feet.Y * MetersPerFoot, feet.Z * MetersPerFoot);

        public static XYZ ToFeet(this Vec3 meters) =>
            new XYZ(meters.X * FeetPerMeter, meters.Y * FeetPerMeter, meters.Z * FeetPerMeter);
    }
}
