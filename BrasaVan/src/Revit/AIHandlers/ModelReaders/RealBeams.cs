using Autodesk.Revit.DB;
using BrasaVan.StructuralAnalysis.Core.Layout;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

// Revit Structural Framing -> existing beams: the beams that ALREADY STAND in the
// model, read from the host and every loaded link. Each member is classified by
// its structural type and usage; a member that is left out is counted against the
// reason it was excluded, never guessed into the count.
internal static class RealBeams
{
    /// <summary>
    /// Revit's internal length unit is the foot; one foot is 0.3048 m.
    /// </summary>
    private const double FtToM = 0.3048;

    // Why a member is left out, SUMMED per reason. A bare count would say two
    // things happened; the reason says which branch produced them.
    internal static (List<ModelSnapshot.ExistingBeam> Beams,
                     List<ModelSnapshot.ExcludedBeams> Excluded) Collect(Document doc)
    {
        var beams    = new List<ModelSnapshot.ExistingBeam>();
        var excluded = new Dictionary<string, int>();
        // Any exception ends the whole walk, but beams and exclusions gathered before it are still
        // returned.
        try
        {
            foreach (var md in ModelDocuments.HostAndLinks(doc))
                foreach (var e in new FilteredElementCollector(md.Doc)
                    .OfCategory(BuiltInCategory.OST_StructuralFraming)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType())
                {
                    var fi = (FamilyInstance)e;
                    var role = ExistingBeams.ClassifyRevit(
                        fi.StructuralType.ToString(), fi.StructuralUsage.ToString());
                    if (!role.Include)                          // column, <Not Defined>…
                    {
                        CountExclusion(role.Reason, excluded);
                        continue;
                    }

                    var read = Read(fi, md.Transform, role.Role);
                    if (read != null) beams.Add(read);
                    else CountExclusion("no readable line or section", excluded);
                }
        }
        catch { }

        // Exclusions are sorted by reason so the snapshot content, and therefore its id, is stable
        // across runs.
        return (beams, excluded
            .OrderBy(k => k.Key)
            .Select(k => new ModelSnapshot.ExcludedBeams(k.Key, k.Value))
            .ToList());
    }

    // Null when the geometry is unreadable — the caller counts that member out
    // rather than inventing a zero-length beam that would read back as "empty".
    private static ModelSnapshot.ExistingBeam? Read(
        FamilyInstance fi, Transform xf, string role)
    {
        try
        {
            // Only straight, curve-driven members are read; arcs and point-placed instances return
            // null.
            if (fi.Location is not LocationCurve loc || loc.Curve is not Line line) return null;

            var a = xf.OfPoint(line.GetEndPoint(0));
            var b = xf.OfPoint(line.GetEndPoint(1));
            // Plan angle in radians from end a to end b, measured in host coordinates after the
            // link transform.
            var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);

            var ext = RevitGeometry.Extents(fi, xf, angle);
            if (ext == null) return null;                    // no usable section at all
            var (_, _, nMin, nMax, zMin, zMax) = ext.Value;

            // Depth is the vertical section extent, e.g. zMin 9.0 ft to zMax 10.5 ft gives 0.4572
            // m; with that depth, ends 0.5 m apart in height are rejected.
            var depthM = (zMax - zMin) * FtToM;
            // A run that climbs more than its own depth is not a horizontal beam.
            if (Math.Abs(b.Z - a.Z) * FtToM > depthM) return null;

            // Move the chord across the beam onto the middle of the section.
            var sin = Math.Sin(angle);
            var cos = Math.Cos(angle);
            // The bracket is a's distance along the left normal (-sin, cos). With angle 0, a.Y =
            // 10 and nMin/nMax 9.5/10.7 ft, offset = 10.1 - 10 = 0.1, giving shift (0, 0.1).
            var offset = (nMin + nMax) * 0.5 - (-a.X * sin + a.Y * cos);
            var shift = new XYZ(-sin * offset, cos * offset, 0);

            // Values are rounded to 0.1 mm; level is the section top, and width is the across-beam
            // extent.
            return new ModelSnapshot.ExistingBeam(
                Math.Round((a.X + shift.X) * FtToM, 4), Math.Round((a.Y + shift.Y) * FtToM, 4),
                Math.Round((b.X + shift.X) * FtToM, 4), Math.Round((b.Y + shift.Y) * FtToM, 4),
                Math.Round(zMax * FtToM, 4), Math.Round((nMax - nMin) * FtToM, 4),
                Math.Round(depthM, 4), role);
        }
        catch { return null; }
    }

    private static void CountExclusion(string reason, Dictionary<string, int> excluded)
    {
        // A new reason starts at 1; repeats add to its running total.
        excluded[reason] = excluded.TryGetValue(reason, out var n) ? n + 1 : 1;
    }
}
