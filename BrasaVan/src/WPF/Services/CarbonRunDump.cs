using System;
using System.IO;
using System.Linq;
using DalmeZa;
using BrasaVan.Core.Services;

#nullable disable

namespace BrasaVan.WPF.Services
{
    /// <summary>
    /// Keeps a readable copy of each uploaded request and each returned result, so a
    /// wrong score can be traced to the element it came from.
    ///
    /// Two files per dump: .request.json is the whole ask and .response.json is the
    /// whole answer. A .materials.json is written beside them when a material
    /// breakdown report can be produced for the response.
    ///
    /// The oldest runs beyond the last few dozen are deleted as each one is written.
    /// </summary>
    internal static class CarbonRunDump
    {
        /// <summary>
        /// The newest 40 request files are kept, counted after the current run is written.
        /// </summary>
        private const int KeepRuns = 40;

        /// <summary>
        /// Where the dumps live.
        /// </summary>
        internal static string Folder =>
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.MyDocuments),
                "BrasaVan", "Diagnostics", "CarbonRuns");

        internal static void Write(string projectName, string requestJson, string responseJson)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The stem is the sanitized project name, a local timestamp to the second, and
                // "_revit". Two runs in the same second overwrite each other. The "_revit" suffix
                // must match the pattern in Prune.
                string stem =
                    $"{Sanitize(projectName)}_{DateTime.Now:yyyyMMdd_HHmmss}_revit";

                File.WriteAllText(System.IO.Path.Combine(Folder, stem + ".request.json"), requestJson);
                File.WriteAllText(System.IO.Path.Combine(Folder, stem + ".response.json"), responseJson);
                // Has its own catch, so a failed breakdown still lets pruning and the save log
                // run.
                WriteMaterialBreakdown(stem, projectName, responseJson);

                // Runs after writing, so the new run is among the 40 kept.
                Prune();
                DortaRex.Instance.Info("[CarbonRunDump] Saved " + stem);
            }
            catch (Exception e)
            {
                // Any failure is logged only. Tracing must never stop a calculation.
                DortaRex.Instance.Warn(
                    "[CarbonRunDump] Could not save the run: " + e.Message);
            }
        }

        // The material breakdown record - only written when the report has something to say.
        private static void WriteMaterialBreakdown(string stem, string projectName, string responseJson)
        {
            try
            {
                var rows    = BrasaVan.Revit.Services.MaterialBreakdownCollector.Snapshot();
                string json = MaterialBreakdownReport.Format(rows, responseJson, projectName, DateTime.Now);
                // Null means there is nothing to report, and no file is written.
                if (json is null) return;

                File.WriteAllText(System.IO.Path.Combine(Folder, stem + ".materials.json"), json);

                foreach (string line in MaterialBreakdownReport.FormatLogLines(rows, responseJson))
                    DortaRex.Instance.Info(line);
            }
            catch (Exception e)
            {
                DortaRex.Instance.Warn(
                    "[CarbonRunDump] Could not write the material breakdown: " + e.Message);
            }
        }

        // A project name can be anything; a file name cannot be.
        private static string Sanitize(string name)
        {
            // Null, empty or whitespace names become "project".
            if (string.IsNullOrWhiteSpace(name)) return "project";

            var invalid = System.IO.Path.GetInvalidFileNameChars();
            string cleaned = new string(name
                .Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();

            // Capped at 60 characters to keep full paths short.
            return cleaned.Length > 60 ? cleaned.Substring(0, 60) : cleaned;
        }

        private static void Prune()
        {
            // Ordered newest first by last write time, so Skip leaves only those older than the 40
            // newest.
            var runs = new DirectoryInfo(Folder)
                .GetFiles("*_revit.request.json")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Skip(KeepRuns);

            foreach (var request in runs)
            {
                try
                {
                    // The request is deleted first. If that fails, the sibling files are left too
                    // and the whole run is retried on a later pass.
                    request.Delete();

                    string response = request.FullName.Replace(
                        ".request.json", ".response.json");
                    if (File.Exists(response)) File.Delete(response);

                    string materials = request.FullName.Replace(
                        ".request.json", ".materials.json");
                    if (File.Exists(materials)) File.Delete(materials);
                }
                catch
                {
                    // Something else has a run open - it stays until a later pass.
                }
            }
        }
    }
}
