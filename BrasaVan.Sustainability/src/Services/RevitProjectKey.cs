using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Identifies a Revit document well enough to dedupe it against another
    /// export of the same project.
    ///
    /// Preferred source: ProjectInfo.UniqueId, stable across
    /// re-exports of the document.
    /// When the export carries no unique id, fall back to
    /// title + parent folder of the Revit file and capture that as kind
    /// 'title-folder-hash' so it can be treated as a weaker key.
    /// </summary>
    public static class RevitProjectKey
    {
        public const string KindProjectInfoUniqueId = "revit-projectinfo-uniqueid";
        public const string KindTitleFolderHash = "title-folder-hash";

        /// <summary>
        /// Null only when there is neither a unique id nor a title.
        /// </summary>
        public static (string Key, string Kind)? From(string projectInfoUniqueId, string title, string pathName)
        {
            if (!string.IsNullOrWhiteSpace(projectInfoUniqueId))
                return (projectInfoUniqueId.Trim(), KindProjectInfoUniqueId);

            if (string.IsNullOrWhiteSpace(title))
                return null;

            var folder = string.Empty;
            try
            {
                var dir = !string.IsNullOrWhiteSpace(pathName) ? Path.GetDirectoryName(pathName) : null;
                // A path with no directory part yields null, which is treated as an empty folder.
                folder = dir ?? string.Empty;
            }
            catch (ArgumentException) { /* malformed path — fall through with empty folder */ }

            using (var sha = SHA256.Create())
            {
                // Lower-cased and trimmed so differences in folder case or padding do not change
                // the key.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(folder.Trim().ToLowerInvariant()));
                var sb = new StringBuilder();
                // Keeps the first 6 hash bytes as 12 hex digits. A title of " House A " gives
                // "house a|" followed by those 12 digits.
                for (int i = 0; i < 6; i++) sb.Append(bytes[i].ToString("x2"));
                return (title.Trim().ToLowerInvariant() + "|" + sb, KindTitleFolderHash);
            }
        }
    }
}
