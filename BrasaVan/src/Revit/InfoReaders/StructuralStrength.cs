using DalmeZa;
using Autodesk.Revit.DB;

namespace BrasaVan.Revit.InfoReaders;

/// <summary>
/// Reads the material's own concrete compressive strength (MPa) from its structural asset.
/// </summary>
internal static class StructuralStrength
{
    /// <summary>
    /// Material ids already logged are kept here, so each material's strength is logged once per
    /// process.
    /// </summary>
    private static readonly HashSet<long> Logged = new();

    /// <summary>The material's concrete compression strength in MPa; null if not a concrete asset or unreadable.</summary>
    public static double? ConcreteMpa(Material material)
    {
        try
        {
            if (material is null || material.StructuralAssetId == ElementId.InvalidElementId) return null;
            if (material.Document.GetElement(material.StructuralAssetId) is not PropertySetElement psp) return null;
            var asset = psp.GetStructuralAsset();
            if (asset is null || asset.StructuralAssetClass != StructuralAssetClass.Concrete) return null;

            // Asset properties are stored in internal feet-based units: → Pa → MPa. Range guard against a mis-read.
            var mpa = asset.ConcreteCompression / 0.3048 / 1e6;
            if (double.IsNaN(mpa) || mpa < 10 || mpa > 150) return null;

            var id = material.Id.Value;
            // The lock guards the shared static set.
            lock (Logged)
                if (Logged.Add(id))
                    DortaRex.Instance?.Info(
                        $"[Strength] Concrete material '{material.Name}' states {mpa:0.#} MPa in its structural asset (read as {asset.ConcreteCompression:0.##} internal units).");
            return mpa;
        }
        catch { return null; }
    }
}
