namespace BrasaVan.Revit.Updates;

using System;
using System.IO;

internal static class UpdatePaths
{
    // The runtime in the folder name keeps updates for different runtimes apart: a store for this
    // .NET Framework build only ever holds net48 assemblies.
    public static string RuntimeKey => "net48";

    public static string StoreRoot()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "BrasaVan", "updates", RuntimeKey);
}
