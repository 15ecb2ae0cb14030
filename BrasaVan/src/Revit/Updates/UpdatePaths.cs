using System;
using System.IO;

namespace BrasaVan.Revit.Updates
{
    /// <summary>Where the updater's versioned store lives for this machine.</summary>
    internal static class UpdatePaths
    {
        /// <summary>The runtime this TFM runs on — the payload key in the manifest.</summary>
        public static string RuntimeKey => "net8";

        public static string StoreRoot()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrasaVan", "updates", RuntimeKey);
    }
}
