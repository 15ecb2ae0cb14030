/*
 * Gathers doors, windows and wall-hosted `Opening` elements from the host document and its linked
 * models as `WallOpening` records, with sizes in metres. Each element's position, width and plan
 * half extents come first from its bounding box mapped through the model's transform. When
 * `TryHosted` succeeds, the centre moves onto the host wall's line and the width comes from a
 * width parameter. The half extents are then rebuilt from the wall's direction and thickness.
 * Failures are swallowed, so an element that cannot be read is skipped.
 */
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Validation;
using BrasaVan.StructuralAnalysis.Revit.Services;

using WallOpening = BrasaVan.StructuralAnalysis.Core.Validation.StructuralLayoutValidator.WallOpening;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// <summary>
/// `MinSize` guards both metre and foot values; the other two tolerances are in feet.
/// </summary>
internal static class RealWallOpenings {
    private const double MinSize = 1e-6;
    private const double MinDirectionLength = 1e-9;
    private const double BoxSlackFt = 0.2;

    /// <summary>
    /// The order matters: the first of these parameters with a positive value wins, and for each
    /// parameter the instance is checked before its type.
    /// </summary>
    private static readonly BuiltInParameter[] WidthParameters = {
        BuiltInParameter.FAMILY_WIDTH_PARAM,
        BuiltInParameter.WINDOW_WIDTH,
        BuiltInParameter.CASEWORK_WIDTH
    };

    internal static List<WallOpening> Collect(Document doc) {
        List<WallOpening> openings = new();

        // An exception stops the loop over models, but openings already added are still returned.
        try {
            foreach (ModelDocument model in ModelDocuments.HostAndLinks(doc)) {
                AddOpenings(model.Doc, model.Transform, openings);
            }
        } catch { }

        return openings;
    }

    private static void AddOpenings(
        Document doc,
        Transform transform,
        List<WallOpening> openings) {

        foreach (BuiltInCategory category in new[] {
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Windows
        }) {
            string kind = category == BuiltInCategory.OST_Doors
                ? "door"
                : "window";

            foreach (Element opening in new FilteredElementCollector(doc)
                .OfCategory(category)
                .WhereElementIsNotElementType()) {
                AddOpening(opening, transform, kind, openings);
            }
        }

        // Only `Opening` elements whose host is a `Wall` are kept; other openings are skipped.
        foreach (Element opening in new FilteredElementCollector(doc)
            .OfClass(typeof(Opening))
            .WhereElementIsNotElementType()) {
            if (!IsWallHosted(opening)) {
                continue;
            }

            AddOpening(opening, transform, "wall opening", openings);
        }
    }

    private static bool IsWallHosted(Element element) {
        if (element is not Opening opening) {
            return false;
        }

        Element host = null;
        try {
            host = opening.Host;
        } catch { }

        return host is Wall;
    }

    private static void AddOpening(
        Element element,
        Transform transform,
        string kind,
        List<WallOpening> openings) {

        BoundingBoxXYZ bb;
        try {
            // A null view asks for the model bounding box in the element's own document
            // coordinates, which is why every point below goes through `transform`.
            bb = element.get_BoundingBox(null);
        } catch {
            return;
        }

        if (bb == null) {
            return;
        }

        // The fallback width is the larger plan side converted from feet; a 3 ft by 0.5 ft box
        // gives 0.9144 m.
        double widthFt = Math.Max(
            bb.Max.X - bb.Min.X,
            bb.Max.Y - bb.Min.Y);
        double width = widthFt * 0.3048;
        if (width <= MinSize) {
            return;
        }

        // `z` is mid-height, and `seed` is the box centre mapped into the host coordinates.
        double z = (bb.Min.Z + bb.Max.Z) * 0.5;
        XYZ seed = transform.OfPoint(new XYZ(
            (bb.Min.X + bb.Max.X) * 0.5,
            (bb.Min.Y + bb.Max.Y) * 0.5,
            z));
        (double half, double perp) = PlanHalfExtents(bb, transform);

        if (TryHosted(element, bb,
            out XYZ centre, out double widthFeet, out XYZ along,
            out double halfThicknessFt)) {
            seed = transform.OfPoint(new XYZ(centre.X, centre.Y, z));
            XYZ along1 = transform.OfVector(along);
            width = widthFeet * 0.3048;
            // These are the world-axis half extents of a rectangle of `widthFeet` by twice
            // `halfThicknessFt`, aligned with the transformed wall direction. For `along1` =
            // (1,0,0), a 3 ft width and 0.25 ft half thickness, `half` = 0.4572 m and `perp` =
            // 0.0762 m.
            half = (System.Math.Abs(along1.X) * widthFeet * 0.5
                    + System.Math.Abs(along1.Y) * halfThicknessFt) * 0.3048;
            perp = (System.Math.Abs(along1.Y) * widthFeet * 0.5
                    + System.Math.Abs(along1.X) * halfThicknessFt) * 0.3048;
        }

        // Min and max are recomputed because the transform can swap which box corner is lower.
        double zMin = transform.OfPoint(bb.Min).Z * 0.3048;
        double zMax = transform.OfPoint(bb.Max).Z * 0.3048;
        openings.Add(new WallOpening(
            RevitUnitConverter.ToMeters(seed),
            width,
            kind,
            half,
            perp,
            System.Math.Min(zMin, zMax),
            System.Math.Max(zMin, zMax)));
    }

    // Half extents in plan of the transformed bounding box, metres
    private static (double half, double perp) PlanHalfExtents(
        BoundingBoxXYZ bb, Transform transform) {

        // Corners are taken at `bb.Min.Z`, and the halves come from the axis-aligned extent of the
        // transformed corners.
        List<XYZ> corners = RevitGeometry.PlanCorners(
            bb, bb.Min.Z, transform);
        double half = (corners.Max(p => p.X) - corners.Min(p => p.X))
            * 0.5 * 0.3048;
        double perp = (corners.Max(p => p.Y) - corners.Min(p => p.Y))
            * 0.5 * 0.3048;
        return (half, perp);
    }

    // For a family instance hosted on a straight wall, returns the position
    // projected onto the wall's location line (feet), the along-wall
    // direction, the opening width (feet) and the host wall's half thickness
    // (feet). Returns false otherwise.
    internal static bool TryHosted(
        Element element, BoundingBoxXYZ bb,
        out XYZ centre, out double widthFt, out XYZ along,
        out double halfThicknessFt) {

        // Defaults are set first so that every false return still assigns all out values.
        centre = XYZ.Zero;
        widthFt = 0;
        along = XYZ.BasisX;
        halfThicknessFt = 0;

        if (element is not FamilyInstance fi
            || fi.Location is not LocationPoint location) {
            return false;
        }

        Element host;
        try {
            host = fi.Host;
        } catch {
            return false;
        }

        if (host is not Wall wall || wall.Location is not LocationCurve wallLoc
            || wallLoc.Curve is not Line axis) {
            return false; // not wall-hosted, or host not straight
        }

        // The wall direction is flattened to plan; a vertical axis has near-zero length here and
        // is rejected.
        XYZ dir = new(axis.Direction.X, axis.Direction.Y, 0);
        if (dir.GetLength() < MinDirectionLength) {
            return false;
        }
        dir = dir.Normalize();

        widthFt = OpeningWidthFt(fi);
        // Rejects a parameter width that is not positive or exceeds the box's larger plan side by
        // more than `BoxSlackFt`. With a 3 ft box, 3.1 ft passes and 3.3 ft fails.
        if (widthFt <= MinSize || widthFt > Math.Max(
            bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y) + BoxSlackFt) {
            return false;
        }

        // Project the opening's location point onto the host wall's
        // location line.
        XYZ p0 = axis.GetEndPoint(0);
        XYZ p1 = location.Point;
        // `t` is the signed distance along the wall direction from the axis start to the opening's
        // location point.
        double t = (p1.X - p0.X) * dir.X + (p1.Y - p0.Y) * dir.Y;

        // Keeps the location point's own Z rather than the wall's.
        centre = new XYZ(p0.X + dir.X * t, p0.Y + dir.Y * t, p1.Z);
        if (OutsideBox(centre, bb)) {
            return false; // projected point lies outside the opening's box
        }

        along = dir;
        try {
            // If `Width` cannot be read, the thickness is treated as zero, which makes `perp`
            // depend only on the width term.
            halfThicknessFt = wall.Width * 0.5;
        } catch {
            halfThicknessFt = 0;
        }
        return true;
    }

    /// <summary>
    /// Checks plan position only; Z is ignored.
    /// </summary>
    private static bool OutsideBox(XYZ p, BoundingBoxXYZ bb) {
        return p.X < bb.Min.X - BoxSlackFt || p.X > bb.Max.X + BoxSlackFt
            || p.Y < bb.Min.Y - BoxSlackFt || p.Y > bb.Max.Y + BoxSlackFt;
    }

    // Width in feet from the first width parameter found on the instance or its type.
    private static double OpeningWidthFt(FamilyInstance fi) {
        // If the type lookup fails, `type` stays null and `source?.` skips it.
        Element type = null;
        try {
            type = fi.Document.GetElement(fi.GetTypeId());
        } catch { }

        foreach (BuiltInParameter bip in WidthParameters) {
            foreach (Element source in new[] { fi, type }) {
                Parameter p;
                try {
                    p = source?.get_Parameter(bip);
                } catch {
                    continue;
                }

                // Only positive double parameters count; other storage types are ignored.
                if (p != null && p.StorageType == StorageType.Double
                    && p.HasValue
                    && p.AsDouble() is var feet && feet > MinSize) {
                    return feet;
                }
            }
        }
        // A zero return makes `TryHosted` reject the element.
        return 0;
    }
}
