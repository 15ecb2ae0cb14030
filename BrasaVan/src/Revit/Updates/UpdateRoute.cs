using System;

namespace BrasaVan.Revit.Updates
{
    /// <summary>How an outdated install is updated: via the loader's warm swap or an installer prompt.</summary>
    public enum UpdateRouteKind
    {
        LoaderSwap,
        InstallerPrompt
    }

    /// <summary>Pure routing decision for the updater (unit-testable, no I/O).</summary>
    public static class UpdateRoute
    {
        /// <summary>
        /// Must match the loader's assembly simple name. Only the name is checked, never the
        /// version.
        /// </summary>
        internal const string LoaderAssemblyName = "BrasaVan.Loader";

        /// <summary>
        /// Both conditions are required. A loader with no hash-pinned payload still gets the
        /// installer prompt.
        /// </summary>
        public static UpdateRouteKind Choose(bool loaderPresent, bool manifestHasPayload)
            => (loaderPresent && manifestHasPayload) ? UpdateRouteKind.LoaderSwap : UpdateRouteKind.InstallerPrompt;

        /// <summary>True if the loader assembly is loaded in this AppDomain.</summary>
        public static bool IsLoaderPresent()
        {
            // Only assemblies already loaded into this AppDomain count. The name match ignores
            // case.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(asm.GetName().Name, LoaderAssemblyName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
