using System;
using System.IO;
using System.Text;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Per-user mapping history (%APPDATA%\BrasaVan\design_diary.md). Writes are best-effort:
    /// an I/O or permission failure must never break the calculation or the dialog flow.
    /// </summary>
    public static class CarbonMappingDiary
    {
        /// <summary>
        /// The path is rebuilt on every access, so it follows the current user's application-data
        /// folder.
        /// </summary>
        private static string DiaryPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "design_diary.md");

        public static void LogMappingChange(string familyName, string typeName, string materialName, string databaseSource, double eciKgCo2eM3)
        {
            Append($"- **Manual mapping** `{familyName} / {typeName}` → `{materialName}` " +
                   $"({databaseSource}, {eciKgCo2eM3:N2} kgCO₂e/m³)");
        }

        public static void LogAutoMap(string familyName, string typeName, string materialName, double confidence)
        {
            Append($"- **Auto-mapped** `{familyName} / {typeName}` → `{materialName}` " +
                   $"(confidence {confidence:P0})");
        }

        public static void LogApplyToModel(int elementCount, double totalCarbonTonnes)
        {
            Append($"- **Applied to model**: {elementCount} elements mapped, " +
                   $"total embodied carbon {totalCarbonTonnes:N1} tCO₂e");
        }

        /// <summary>Current diary text (empty if none) — for inspection/debugging.</summary>
        public static string ReadDiary()
        {
            var path = DiaryPath;
            // Unlike the writes, this read is not wrapped, so I/O errors reach the caller.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
        }

        /// <summary>Moves the current diary to diary_archive\ with a timestamp. Best-effort.</summary>
        public static void Archive()
        {
            try
            {
                var path = DiaryPath;
                if (!File.Exists(path)) return;

                var archiveDir = Path.Combine(Path.GetDirectoryName(path)!, "diary_archive");
                Directory.CreateDirectory(archiveDir);
                // The name has one-second resolution. A second archive in the same second finds
                // the name taken, the move throws, the error is swallowed, and the diary stays in
                // place.
                var dest = Path.Combine(archiveDir, $"design_diary_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.md");

                // After the move, the next Append starts a fresh diary file.
                File.Move(path, dest);
            }
            catch
            {
                // Best-effort: filesystem failures are ignored.
            }
        }

        private static void Append(string entry)
        {
            try
            {
                var path = DiaryPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                // The leading newline keeps each timestamped entry a separate Markdown block. The
                // time is local, to the minute.
                var line = $"\n### {DateTime.Now:yyyy-MM-dd HH:mm}\n{entry}\n";
                File.AppendAllText(path, line, Encoding.UTF8);
            }
            catch
            {
                // Best-effort logging: do not fail for I/O, permissions, etc.
            }
        }
    }
}
