/*
 * Reads an element's length, width, depth, area and volume in metres, square metres and cubic
 * metres by trying sources in a fixed order and returning the first positive value. Each public
 * method first tries the location curve or built-in parameters chosen by element type, then named
 * parameters through ParametersMapStore's cached lookup, then the element's bounding box. Any
 * exception is swallowed and control falls to the next tier, so callers get 0 when nothing yields
 * a value. The bounding-box helpers rank the three box extents so that length, width and depth map
 * to the longest, middle and shortest axes. Revit's internal feet-based units are converted only
 * at the point of return.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using BrasaVan.Core.Caching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Revit.InfoReaders;

/// <summary>
/// Element dimension extraction (length / width / depth / area / volume) with strict,
/// reflection-free property reading. Every value is in metres / metres² / metres³.
/// </summary>
public static class DimensionExtractor
{
    // ---------------------------------------------------------------
    // LENGTH — geometry → known parameters → bounding-box longest axis
    // ---------------------------------------------------------------

    public static double ExtractLengthM(Element e)
    {
        // A null element yields 0 rather than throwing; every extractor here uses 0 to mean "no
        // value found".
        if (e == null) return 0.0;

        // 1) Geometry — most accurate for linear elements (walls, pipes, beams, framing).
        try
        {
            // Only curve-driven elements such as walls, pipes and beams have a LocationCurve;
            // point-based families skip straight to the parameter tiers. The curve length is in
            // feet, so a 10 ft curve returns 3.048 m.
            if (e.Location is LocationCurve lc && lc.Curve != null)
            {
                var l = lc.Curve.Length;
                if (l > 0) return FeetToMetres(l);
            }
        }
        catch { /* fall through */ }

        // 2) Built-in curve length parameter.
        try
        {
            var p = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            if (p?.HasValue == true)
            {
                var l = p.AsDouble();
                if (l > 0) return FeetToMetres(l);
            }
        }
        catch { /* fall through */ }

        // 3) Envelope aliases (Length, Unconnected Height, Bar Length, ...).
        var byAlias = TryAliases(e, LengthAliases);
        // TryAliases already converts to metres, so its result is returned unchanged.
        if (byAlias > 0) return byAlias;

        // 4) Bounding-box longest axis.
        return BoundingBoxLongestAxisM(e);
    }

    // ---------------------------------------------------------------
    // WIDTH
    // ---------------------------------------------------------------

    public static double ExtractWidthM(Element e)
    {
        if (e == null) return 0.0;

        try
        {
            if (e is Wall)
            {
                var p = e.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM);
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
            // For round MEP elements the diameter serves as the width. "Outside Diameter" is
            // consulted only when the "Diameter" lookup returns null, not when that parameter
            // exists but has no value.
            if (e is Pipe || e is FlexDuct || e is Conduit)
            {
                var p = ParametersMapStore.GetCachedParameter(e, "Diameter") ?? ParametersMapStore.GetCachedParameter(e, "Outside Diameter");
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
            // For rebar, the bar diameter serves as both width and depth.
            if (e is Rebar)
            {
                var p = ParametersMapStore.GetCachedParameter(e, "Bar Diameter");
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
        }
        catch { /* fall through */ }

        // Reached when no type-specific parameter matched or a read threw.
        var byAlias = TryAliases(e, WidthAliases);
        if (byAlias > 0) return byAlias;

        // Bounding box 2nd-longest axis (depth or width).
        return BoundingBoxSecondAxisM(e);
    }

    // ---------------------------------------------------------------
    // DEPTH (height)
    // ---------------------------------------------------------------

    public static double ExtractDepthM(Element e)
    {
        if (e == null) return 0.0;

        try
        {
            // For walls, depth means the user height; floors and roofs use their thickness
            // parameter instead.
            if (e is Wall)
            {
                var p = e.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
            if (e is Floor)
            {
                var p = e.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
            if (e is RoofBase)
            {
                var p = e.get_Parameter(BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM);
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
            // Unlike the width path, the depth path for pipes, flex ducts and conduits reads only
            // "Diameter".
            if (e is Pipe || e is FlexDuct || e is Conduit)
            {
                var p = ParametersMapStore.GetCachedParameter(e, "Diameter");
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
            if (e is Rebar)
            {
                var p = ParametersMapStore.GetCachedParameter(e, "Bar Diameter");
                if (p?.HasValue == true) return FeetToMetres(p.AsDouble());
            }
        }
        catch { /* fall through */ }

        var byAlias = TryAliases(e, DepthAliases);
        if (byAlias > 0) return byAlias;

        // Bounding box shortest axis (depth or height).
        return BoundingBoxShortestAxisM(e);
    }

    // ---------------------------------------------------------------
    // AREA
    // ---------------------------------------------------------------

    public static double ExtractAreaM2(Element e)
    {
        if (e == null) return 0.0;

        try
        {
            // HOST_AREA_COMPUTED is stored in square feet, so 100 sq ft returns 9.290304 m².
            var p = e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            if (p?.HasValue == true)
            {
                var a = p.AsDouble();
                if (a > 0) return SquareFeetToSquareMetres(a);
            }
        }
        catch { /* fall through */ }

        try
        {
            // Alias values are read with AsDouble without the storage-type check that TryAliases
            // applies, and they are treated as square feet. An exception on any alias ends the
            // whole loop and drops to the bounding-box tier.
            foreach (var name in AreaAliases)
            {
                var p = ParametersMapStore.GetCachedParameter(e, name);
                if (p?.HasValue == true)
                {
                    var a = p.AsDouble();
                    if (a > 0) return SquareFeetToSquareMetres(a);
                }
            }
        }
        catch { /* fall through */ }

        // Bounding-box longest × second-longest fallback (panel-grade rough area).
        try
        {
            // Because the axes are ranked, the box's orientation does not matter. For example, a 6
            // × 0.3 × 3 m box gives 6 × 3 = 18 m², which is the largest face.
            var longestM = BoundingBoxLongestAxisM(e);
            var secondM  = BoundingBoxSecondAxisM(e);
            if (longestM > 0 && secondM > 0) return longestM * secondM;
        }
        catch { /* fall through */ }

        return 0.0;
    }

    // ---------------------------------------------------------------
    // VOLUME
    // ---------------------------------------------------------------

    /// <summary>
    /// Cubic metres. The computed host volume is preferred; the bounding-box product is only
    /// the last resort, as it assumes a solid rectangular prism.
    /// </summary>
    public static double ExtractVolumeM3(Element e) => ExtractVolumeM3(e, out _);

    /// <summary>
    /// Cubic metres plus the tier they were read from ("HOST_VOLUME_COMPUTED", "alias",
    /// "bounding_box" or "none").
    /// </summary>
    public static double ExtractVolumeM3(Element e, out string tier)
    {
        // The tier is assigned before any return, so the out value is always set, including for a
        // null element.
        tier = "none";
        if (e == null) return 0.0;

        try
        {
            var computed = e.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            if (computed?.HasValue == true)
            {
                var v = computed.AsDouble();
                if (v > 0) { tier = "HOST_VOLUME_COMPUTED"; return CubicFeetToCubicMetres(v); }
            }
        }
        catch { /* fall through */ }

        try
        {
            foreach (var name in VolumeAliases)
            {
                // Alias volumes are in cubic feet, so 10 ft³ returns about 0.283 m³.
                var p = ParametersMapStore.GetCachedParameter(e, name);
                if (p?.HasValue == true)
                {
                    var v = p.AsDouble();
                    if (v > 0) { tier = "alias"; return CubicFeetToCubicMetres(v); }
                }
            }
        }
        catch { /* fall through */ }

        try
        {
            // Each helper reads the bounding box again; all three readings must be positive, so a
            // flat box with a zero extent yields no volume.
            var lengthM = BoundingBoxLongestAxisM(e);
            var widthM  = BoundingBoxSecondAxisM(e);
            var depthM  = BoundingBoxShortestAxisM(e);
            if (lengthM > 0 && widthM > 0 && depthM > 0)
            {
                tier = "bounding_box";
                // A 6 × 3 × 0.3 m box gives 5.4 m³. For any element that does not fill its box,
                // this figure is larger than the true volume.
                return lengthM * widthM * depthM; // last resort: a solid rectangular prism
            }
        }
        catch { /* fall through */ }

        return 0.0;
    }

    // ---------------------------------------------------------------
    // SHARED HELPERS
    // ---------------------------------------------------------------

    private static readonly string[] LengthAliases = new[]
    {
        "Length", "Length 1", "Total Bar Length", "Bar Length", "Unconnected Height"
    };

    private static readonly string[] WidthAliases = new[]
    {
        "Width", "b", "Outside Diameter", "Bar Diameter", "Diameter"
    };

    private static readonly string[] DepthAliases = new[]
    {
        "Thickness", "Height", "Foundation Thickness", "Depth", "h",
        "Unconnected Height", "Bar Diameter", "Diameter"
    };

    private static readonly string[] AreaAliases = new[]
    {
        "Area", "Surface Area", "Projected Area", "Gross Area"
    };

    private static readonly string[] VolumeAliases = new[]
    {
        "Volume", "Reinforcement Volume"
    };

    /// <summary>
    /// Names are tried in array order and the first positive double wins. Because the value is
    /// converted as feet, only length-type parameters give meaningful results. Non-double or empty
    /// parameters, and names whose lookup throws, are skipped rather than ending the search.
    /// </summary>
    private static double TryAliases(Element e, string[] aliases)
    {
        foreach (var name in aliases)
        {
            try
            {
                var p = ParametersMapStore.GetCachedParameter(e, name);
                if (p?.HasValue != true) continue;

                // Accept only StorageType.Double — strict reader.
                if (p.StorageType == StorageType.Double)
                {
                    var v = p.AsDouble();
                    if (v > 0) return FeetToMetres(v);
                }
            }
            catch { /* keep searching */ }
        }
        return 0.0;
    }

    private static double BoundingBoxLongestAxisM(Element e)
    {
        var (x, y, z) = BoundingBoxAxesM(e);
        return Math.Max(x, Math.Max(y, z));
    }

    private static double BoundingBoxSecondAxisM(Element e)
    {
        var (x, y, z) = BoundingBoxAxesM(e);
        var max = Math.Max(x, Math.Max(y, z));
        var min = Math.Min(x, Math.Min(y, z));
        // Subtracting the largest and smallest from the sum leaves the middle extent. For example,
        // axes (2, 5, 3) give 10 − 5 − 2 = 3.
        return x + y + z - max - min; // sum - max - min = middle
    }

    private static double BoundingBoxShortestAxisM(Element e)
    {
        var (x, y, z) = BoundingBoxAxesM(e);
        return Math.Min(x, Math.Min(y, z));
    }

    private static (double x, double y, double z) BoundingBoxAxesM(Element e)
    {
        try
        {
            // A null view requests the element's model bounding box. Abs keeps each extent
            // non-negative even if Min and Max are reversed.
            var bb = e.get_BoundingBox(null);
            if (bb == null) return (0.0, 0.0, 0.0);
            var x = FeetToMetres(Math.Abs(bb.Max.X - bb.Min.X));
            var y = FeetToMetres(Math.Abs(bb.Max.Y - bb.Min.Y));
            var z = FeetToMetres(Math.Abs(bb.Max.Z - bb.Min.Z));
            return (x, y, z);
        }
        catch { return (0.0, 0.0, 0.0); }
    }

    /// <summary>
    /// The exact foot-to-metre factor, with its square and cube used for the area and volume
    /// conversions.
    /// </summary>
    private static double FeetToMetres(double feet)             => feet * 0.3048;
    private static double SquareFeetToSquareMetres(double sf)   => sf * 0.09290304;
    private static double CubicFeetToCubicMetres(double cf)     => cf * 0.028316846592;
}
