using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.StructuralAnalysis.Revit.Services;

namespace BrasaVan.StructuralAnalysis.Revit.Extraction
{
    /// <summary>
    /// Collects Revit Wall elements as centre-line plates: the two end points of the
    /// wall's location curve, converted with RevitUnitConverter. Walls that are mostly
    /// openings are skipped.
    /// </summary>
    public static class ArchWallCollector
    {
        /// <summary>
        /// a wall that is at least this fraction openings (door/window cut-outs along
        /// its centre-line) is skipped: it is a thin strip of wall around and between
        /// many openings. The remaining walls are the ones worth keeping as a reference.
        /// </summary>
        private const double OpenRatioExclusionThreshold = 0.85;

        /// <summary>
        /// Returns an empty list for a null document. Each kept wall becomes one plate with two
        /// vertices, so a curved wall is reduced to the chord between its ends.
        /// </summary>
        public static List<PlateElement> Collect(Autodesk.Revit.DB.Document doc)
        {
            var walls = new List<PlateElement>();
            if (doc == null) return walls;

            var wallCollector = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Walls)
                .OfClass(typeof(Autodesk.Revit.DB.Wall))
                .WhereElementIsNotElementType();

            foreach (Element elem in wallCollector)
            {
                if (!(elem is Autodesk.Revit.DB.Wall wall)) continue;

                // Walls without a location curve are skipped.
                var locCurve = wall.Location as LocationCurve;
                if (locCurve == null || locCurve.Curve == null)
                {
                    continue;
                }

                Curve curve = locCurve.Curve;
                XYZ p0 = curve.GetEndPoint(0);
                XYZ p1 = curve.GetEndPoint(1);

                if (IsMostlyOpenings(wall, p0, p1))
                {
                    continue;
                }

                var (x0, y0, z0) = RevitUnitConverter.RevitToSkyCiv(p0.X, p0.Y, p0.Z);
                var (x1, y1, z1) = RevitUnitConverter.RevitToSkyCiv(p1.X, p1.Y, p1.Z);

                long wallId = wall.Id.Value;

                walls.Add(new PlateElement
                {
                    Id = $"archwall_{wallId}",
                    RevitElementId = wallId,
                    Category = "Wall",
                    Vertices = new List<Point3D>
                    {
                        new Point3D(x0, y0, z0),
                        new Point3D(x1, y1, z1),
                    },
                });
            }

            return walls;
        }

        /// <summary>
        /// True when the openings read from the wall span at least
        /// OpenRatioExclusionThreshold of the wall's own extent along its
        /// centre-line (distance p0->p1) - i.e. the wall is mostly a collection of
        /// cut-outs (curtain windows, glazed storefronts). Walls with NO openings return
        /// false and are always kept. A wall whose openings can't be enumerated at all
        /// is kept as-is - never excluded on missing data.
        /// </summary>
        private static bool IsMostlyOpenings(Wall wall, XYZ p0, XYZ p1)
        {
            // Zero-length walls are kept, since no ratio can be formed for them.
            double wallLength = p0.DistanceTo(p1);
            if (wallLength < 1e-6)
            {
                return false;
            }

            // The bounding box supplies the vertical range passed to the opening reader. Without
            // one, the wall is kept.
            BoundingBoxXYZ bb = wall.get_BoundingBox(null);
            if (bb == null)
            {
                return false;
            }

            List<WallOpening> openings;
            try
            {
                openings = WallOpeningReader.GetOpenings(wall, p0, p1, bb.Min.Z, bb.Max.Z);
            }
            catch
            {
                // opening enumeration failed - keep the wall, same policy as "can't enumerate"
                return false;
            }

            if (openings == null || openings.Count == 0)
            {
                return false;
            }

            // merge overlapping u-ranges - coincident openings at the same location
            // must not be double-counted toward the ratio
            openings.Sort((a, b) => a.ULeft.CompareTo(b.ULeft));

            // For example, openings [1,3], [2,4] and [6,7] merge to [1,4] and [6,7], covering 4.
            // On a wall of length 5 that is 0.8, below 0.85, so the wall is kept.
            double covered = 0.0;
            double curStart = double.NaN;
            double curEnd = double.NaN;

            foreach (WallOpening o in openings)
            {
                if (double.IsNaN(curStart))
                {
                    curStart = o.ULeft;
                    curEnd = o.URight;
                }
                else if (o.ULeft <= curEnd)
                {
                    // The opening overlaps or touches the current run, so the run is extended
                    // rather than counted again.
                    curEnd = Math.Max(curEnd, o.URight);
                }
                else
                {
                    covered += (curEnd - curStart);
                    curStart = o.ULeft;
                    curEnd = o.URight;
                }
            }

            // The last open run is still uncounted after the loop.
            if (!double.IsNaN(curStart))
            {
                covered += (curEnd - curStart);
            }

            return (covered / wallLength) >= OpenRatioExclusionThreshold;
        }
    }
}
