using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Pure, UI-free rules for saving an export: what to call it and where to start looking.
    ///
    /// Because they are plain functions they can be unit-tested without a UI or a file-system dialog.
    /// </summary>
    public static class ExportFileNaming
    {
        /// <summary>
        /// Name used when the project has none yet.
        /// </summary>
        public const string FallbackProjectName = "BrasaVan";

        /// <summary>
        /// Caps the length so a long project name cannot produce an unwieldy default.
        /// </summary>
        private const int MaxProjectNameLength = 60;

        /// <summary>
        /// The default file name for an export — <c>{Project}_{Kind}_{Timestamp}.{ext}</c>.
        ///
        /// <para>
        /// The project name first, because a folder of reports otherwise reads as a pile of identical
        /// <c>Report_…</c> files with no hint of which building each belongs to.
        /// </para>
        /// <para>The extension is passed in rather than hard-coded so a JSON export can reuse this.</para>
        /// </summary>
        public static string DefaultFileName(string projectName, string kind, DateTime date, string extension = ".xlsx")
        {
            var project = Sanitize(projectName);
            // Sanitize returns empty for null, blank or all-invalid names. The fallback keeps the
            // file name from starting with "_".
            if (project.Length == 0) project = FallbackProjectName;

            // "xlsx" and ".xlsx" both give ".xlsx". A null or empty extension gives none.
            var ext = string.IsNullOrEmpty(extension) ? string.Empty
                : extension.StartsWith(".") ? extension
                : "." + extension;

            // The timestamp has one-second resolution, so two exports of the same kind in the same
            // second get the same name. A blank kind gets no fallback and leaves a double
            // underscore.
            return $"{project}_{Sanitize(kind)}_{date:yyyyMMdd_HHmmss}{ext}";
        }

        /// <summary>
        /// Makes free text safe as a path component: drops the characters the OS refuses, replaces runs of
        /// whitespace with underscores, then trims it to a sane length.
        ///
        /// <para>Empty when there is nothing usable left, so the caller can substitute its own fallback
        /// instead of this guessing one.</para>
        /// </summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            var invalid = Path.GetInvalidFileNameChars();
            // The invalid set comes from the OS the code runs on, so the same text can clean
            // differently on another platform.
            var cleaned = new string(text.Where(c => !invalid.Contains(c)).ToArray());
            cleaned = Regex.Replace(cleaned.Trim(), @"\s+", "_");
            // For example, "  ..Plan  A__ " becomes "..Plan_A__", then "..Plan_A_", then "Plan_A".
            cleaned = Regex.Replace(cleaned, @"_{2,}", "_").Trim('_', '.', '-');

            // The cut can land on a separator, so the text is trimmed again. The result can
            // therefore be shorter than the cap.
            return cleaned.Length > MaxProjectNameLength
                ? cleaned.Substring(0, MaxProjectNameLength).TrimEnd('_', '.', '-')
                : cleaned;
        }

        /// <summary>
        /// Where a save dialog should open: the folder the user last exported to, when that folder still
        /// exists, otherwise the caller's fallback.
        /// </summary>
        public static string ResolveInitialFolder(
            string rememberedFolder, string fallbackFolder,
            Func<string, bool> folderExists = null)
        {
            // The check is injectable so tests can run without touching the file system.
            var exists = folderExists ?? Directory.Exists;

            return !string.IsNullOrWhiteSpace(rememberedFolder) && exists(rememberedFolder)
                ? rememberedFolder
                : fallbackFolder;
        }
    }
}
