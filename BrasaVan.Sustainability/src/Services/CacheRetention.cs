using System;
using System.IO;
using System.Linq;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// How the reports and input snapshots are kept on disk.
    ///
    ///  - the current file is always kept, whatever its age and whatever version it came from;
    ///  - beyond that, only the newest EarlierMonthsKept files are kept, so the cache cannot grow without limit.
    /// </summary>
    internal static class CacheRetention
    {
        /// <summary>
        /// The cache holds at most three matching files: the current one plus these two.
        /// </summary>
        internal const int EarlierMonthsKept = 2;

        /// <summary>
        /// Deletes the older files matching `allPattern`. When `versionPrefix` is given, only files starting with it
        /// can be kept; of those, the newest EarlierMonthsKept by name stay and everything else is deleted.
        /// The current file is never touched. Returns the deleted file names, for the archive log.
        /// </summary>
        internal static string[] Prune(string directory, string allPattern, string? versionPrefix, string currentFile)
        {
            // Full paths are compared ignoring case, so a relative or differently cased
            // currentFile still matches its listed copy.
            var current = Path.GetFullPath(currentFile);
            var all = Directory.GetFiles(directory, allPattern)
                .Where(f => !string.Equals(Path.GetFullPath(f), current, StringComparison.OrdinalIgnoreCase))
                .ToList();   // the current file is left out here, so it is never deleted

            // The newest files of the chosen version, by name, are kept.
            var keep = new System.Collections.Generic.HashSet<string>(
                all.Where(f => versionPrefix == null || Path.GetFileName(f).StartsWith(versionPrefix, StringComparison.OrdinalIgnoreCase))
                   .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                   .Take(EarlierMonthsKept),
                StringComparer.OrdinalIgnoreCase);

            // Files without versionPrefix never enter keep, so they are all deleted whatever their
            // age. "Newest" is lexical name order, which holds only while names sort
            // chronologically.
            var deleted = all.Where(f => !keep.Contains(f)).ToArray();
            // A failing delete throws and stops the loop. Later files stay, and no list is
            // returned.
            foreach (var f in deleted) File.Delete(f);
            return deleted.Select(Path.GetFileName).ToArray();
        }
    }
}
