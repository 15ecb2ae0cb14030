using Autodesk.Revit.DB;

namespace BrasaVan.Revit.AIHandlers.ModelReaders;

/// Level elevations, metres, sorted ascending and limited to the vertical extent of the walls, with levels that
/// nearly coincide (the same storey modelled again in a linked file) kept once.
internal static class RealLevels
{
    /// <summary>
    /// With walls spanning 0 to 30 m, levels from -0.5 m to 30.5 m are kept.
    /// </summary>
    private const double ExtentToleranceM = 0.5;     // slack around the wall extent
    private const double SameLevelToleranceM = 0.5;  // levels this close are the same storey modelled twice

    private static readonly string[] FoundationLevelNames =
        { "foundation", "footing", "fdn", "أساس", "اساس", "قواعد" };

    /// The lowest level whose name marks it as a foundation level, metres, or null when none does.
    internal static (double Elevation, string Name)? FoundationLevel(Document doc)
    {
        var candidates = new List<(double Z, string Name)>();
        try
        {
            foreach (var md in ModelDocuments.HostAndLinks(doc))
            {
                foreach (var lvl in new FilteredElementCollector(md.Doc).OfClass(typeof(Level)).Cast<Level>())
                {
                    string name = lvl.Name ?? "";
                    // Case-insensitive substring match, so "Fdn-01" or "Raft Foundation"
                    // qualifies.
                    if (!FoundationLevelNames.Any(k => name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    // Only Z is used, so a link's vertical offset shifts its levels. For example,
                    // 10 ft plus a 3 ft offset gives 13 ft, which is 3.9624 m.
                    try { candidates.Add((md.Transform.OfPoint(new XYZ(0, 0, lvl.Elevation)).Z * 0.3048, name)); }
                    catch { }
                }
            }
        }
        catch { }
        // With several foundation levels, the lowest elevation wins, whichever document it came
        // from.
        return candidates.Count == 0 ? null : candidates.OrderBy(f => f.Z).First();
    }

    internal static List<double> Collect(Document doc)
    {
        var levels = new List<double>();
        // These start reversed, so if no wall is read, min > max still holds and is caught below.
        double minWallZ = double.MaxValue, maxWallZ = double.MinValue;
        try
        {
            foreach (var md in ModelDocuments.HostAndLinks(doc))
            {
                AddLevels(md.Doc, md.Transform, levels);
                // The extent grows over walls in every document, so a linked tower's walls admit
                // the host's levels too.
                WidenWallExtent(md.Doc, md.Transform, ref minWallZ, ref maxWallZ);
            }
        }
        catch { /* empty list → fallback */ }

        if (levels.Count == 0 || minWallZ > maxWallZ) return [];   // no bound wall extent to judge against — don't guess
        return StoreysWithinWalls(levels, minWallZ, maxWallZ);
    }

    /// Each level's elevation in the host model's coordinates.
    private static void AddLevels(Document d, Transform xf, List<double> levels)
    {
        foreach (var lvl in new FilteredElementCollector(d).OfClass(typeof(Level)).Cast<Level>())
        {
            try { levels.Add(xf.OfPoint(new XYZ(0, 0, lvl.Elevation)).Z * 0.3048); }
            catch { }
        }
    }

    private static void WidenWallExtent(Document d, Transform xf, ref double minWallZ, ref double maxWallZ)
    {
        foreach (var e in new FilteredElementCollector(d).OfCategory(BuiltInCategory.OST_Walls).OfClass(typeof(Wall)).WhereElementIsNotElementType())
        {
            BoundingBoxXYZ? bb;
            try { bb = e.get_BoundingBox(null); } catch { continue; }   // null for an unplaceable wall, not a throw
            if (bb is null) continue;
            double wlo = xf.OfPoint(new XYZ(0, 0, bb.Min.Z)).Z * 0.3048;
            // Walls with a null box leave the extent unchanged.
            double whi = xf.OfPoint(new XYZ(0, 0, bb.Max.Z)).Z * 0.3048;
            if (wlo < minWallZ) minWallZ = wlo;
            if (whi > maxWallZ) maxWallZ = whi;
        }
    }

    /// Levels outside the wall extent are dropped; a level within SameLevelToleranceM of the last kept one is the same storey.
    private static List<double> StoreysWithinWalls(List<double> levels, double minWallZ, double maxWallZ) =>
        levels.Where(z => z >= minWallZ - ExtentToleranceM && z <= maxWallZ + ExtentToleranceM).OrderBy(z => z)
              .Aggregate(new List<double>(), (kept, z) =>
              {
                  // The comparison is against the last kept level, not the last seen. Levels at 0,
                  // 0.4 and 0.8 keep 0 and 0.8.
                  if (kept.Count == 0 || z - kept[^1] > SameLevelToleranceM) kept.Add(z);
                  return kept;
              });
}
