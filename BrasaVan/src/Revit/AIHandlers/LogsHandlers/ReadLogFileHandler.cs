/*
 * Implements the `read_log_file` AI tool command, which summarises recent BrasaVan log entries as
 * JSON. `Prepare` does all of the work: it reads the tool input, picks one or both service folders
 * under Documents\BrasaVan, and calls `ReadServiceLog` for each. `ReadServiceLog` finds the newest
 * Markdown log, reads its tail, splits it into heading-delimited entries and filters them by
 * severity. The JSON it builds is stored in `_resultJson`. `Execute` runs as a Revit external
 * event and only releases `_done`, so a caller awaiting `WaitAsync` resumes and then reads
 * `GetResultJson`.
 */
using System.IO;
using System.Text;

using Autodesk.Revit.UI;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.LogsHandlers;

public class ReadLogFileHandler : IRevitAICommand, IExternalEventHandler {
    /// <summary>
    /// Starts at 0, so `WaitAsync` blocks until `Execute` releases it. With a maximum count of 1, a
    /// second `Release` before anyone waits throws `SemaphoreFullException`.
    /// </summary>
    private readonly SemaphoreSlim _done = new(0, 1);
    /// <summary>
    /// Stays "{}" until `Prepare` has run; each later call to `Prepare` overwrites it.
    /// </summary>
    private string _resultJson = "{}";

    private static readonly string LogBaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "BrasaVan");

    /// <summary>
    /// Used when `service` is "both" or any value other than "api" or "engine".
    /// </summary>
    private static readonly string[] LogServiceDirs = {
        "BrasaVan.Sustainability.Api",
        "BrasaVan.Sustainability.Engine"
    };

    public string CommandName => "read_log_file";

    public string Description =>
        "Reads the BrasaVan log files (API and Engine) and returns the " +
        "most recent entries. Use this when the user asks what went wrong, " +
        "reports an error, or wants to diagnose a problem. Always interpret " +
        "the log in plain language from the user's perspective.";

    /// <summary>
    /// Parsed again on every access. All three properties are optional, and `Prepare` fills in
    /// their defaults.
    /// </summary>
    public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""read_log_file"",
            ""description"": ""Reads the BrasaVan diagnostic log files (Sustainability API and Engine) and returns recent entries. Call this whenever the user mentions an error, asks what went wrong, or wants to understand why something failed. After calling this tool, explain the findings in plain language — no technical jargon."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""severity"": {
                        ""type"": ""string"",
                        ""enum"": [""all"", ""errors_only"", ""errors_and_warnings""],
                        ""description"": ""Which entries to return. Default: errors_and_warnings.""
                    },
                    ""last_n_lines"": {
                        ""type"": ""integer"",
                        ""description"": ""How many of the most recent log lines to scan per file. Default: 300.""
                    },
                    ""service"": {
                        ""type"": ""string"",
                        ""enum"": [""both"", ""api"", ""engine""],
                        ""description"": ""Which service log to read. Default: both.""
                    }
                }
            }
        }");

    public void Prepare(JObject input, UnifiedAnalysisResponse context) {
        try {
            // Each missing key falls back to its default. A non-integer `last_n_lines` makes
            // `Value<int>` throw, which the catch below turns into a `success = false` result.
            string severity = input["severity"]?.ToString() ?? "errors_and_warnings";
            int lastLines = input["last_n_lines"]?.Value<int>() ?? 300;
            string service = input["service"]?.ToString() ?? "both";

            // Unrecognised service names fall through to both folders.
            string[] dirs = service switch {
                "api" => new[] { "BrasaVan.Sustainability.Api" },
                "engine" => new[] { "BrasaVan.Sustainability.Engine" },
                _ => LogServiceDirs
            };

            List<object> serviceResults = new();
            foreach (string serviceDir in dirs) {
                object entry = ReadServiceLog(serviceDir, severity, lastLines);
                serviceResults.Add(entry);
            }

            var result = new {
                success = true,
                logBaseDir = LogBaseDir,
                severity_filter = severity,
                services = serviceResults,
                note = "Log entries use Markdown format: '## timestamp -- | **Level** |' followed by Location and Message. Explain errors in plain language — what failed, what the user can try."
            };

            _resultJson = JsonConvert.SerializeObject(result, Formatting.None);
        } catch (Exception ex) {
            _resultJson = JsonConvert.SerializeObject(
                new { success = false, error = ex.Message });
        }
    }

    public string GetResultJson() => _resultJson;

    public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

    public string GetName() => "BrasaVan AI: Read Log File";

    /// <summary>
    /// Does no model work; the external event exists only to signal completion to `WaitAsync`.
    /// </summary>
    public void Execute(UIApplication uiapp) => _done.Release();

    /// <summary>
    /// Returns an anonymous object whose fields `Prepare` serialises. The two not-found results
    /// share the fields `found`, `errorCount`, `warningCount` and `entries`.
    /// </summary>
    private static object ReadServiceLog(string serviceDirName, string severity, int lastN) {
        string dir = Path.Combine(LogBaseDir, serviceDirName);
        if (!Directory.Exists(dir)) {
            return new {
                service = serviceDirName,
                found = false,
                message = "Directory not found: " + dir + ". The service may not have run yet.",
                errorCount = 0,
                warningCount = 0,
                entries = new List<string>()
            };
        }

        string file = null;
        try {
            // Searches the whole subtree and picks the `.md` file with the latest UTC write time.
            // Any I/O error is swallowed, leaving `file` null, which reports as "No log files
            // found".
            file = Directory.GetFiles(dir, "*.md", SearchOption.AllDirectories)
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .FirstOrDefault();
        } catch { }

        if (file == null) {
            return new {
                service = serviceDirName,
                found = false,
                message = "No log files found under " + dir + ".",
                errorCount = 0,
                warningCount = 0,
                entries = new List<string>()
            };
        }

        List<string> lines = ReadLastLines(file, lastN);
        List<List<string>> allEntries = SplitIntoEntries(lines);

        // An entry matches if any of its lines contains a marker. An unknown severity hits the
        // `true` branch, so it behaves like "all", because every entry has at least its heading
        // line.
        List<List<string>> matching = allEntries
            .Where(e => severity == "all" || e.Any(line => severity switch {
                "errors_only" => line.Contains("**Error**") || line.Contains("**Fatal**"),
                "errors_and_warnings" => line.Contains("**Error**") || line.Contains("**Fatal**")
                    || line.Contains("**Warn**"),
                _ => true
            }))
            .ToList();

        // Both counts cover all entries in the scanned window, not just the matching ones. An
        // entry holding both an error and a warning marker is counted in each.
        int errorCount = allEntries.Count(e =>
            e.Any(l => l.Contains("**Error**") || l.Contains("**Fatal**")));
        int warningCount = allEntries.Count(e =>
            e.Any(l => l.Contains("**Warn**")));

        // Keeps the last 40 matches in file order; for example, 55 matches skip the first 15.
        List<List<string>> recent = matching
            .Skip(Math.Max(0, matching.Count - 40))
            .ToList();

        return new {
            service = serviceDirName,
            found = true,
            file,
            lastModified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss"),
            linesScanned = lines.Count,
            totalEntries = allEntries.Count,
            errorCount,
            warningCount,
            matchingEntries = matching.Count,
            entries = recent.Select(e => string.Join("\n", e)).ToList()
        };
    }

    /// <summary>
    /// A new entry starts at each line beginning with "## ". Lines before the first heading are
    /// dropped because `current` is still null.
    /// </summary>
    private static List<List<string>> SplitIntoEntries(List<string> lines) {
        List<List<string>> entries = new();
        List<string> current = null;
        foreach (string line in lines) {
            if (line.StartsWith("## ")) {
                if (current != null && current.Count > 0) {
                    entries.Add(current);
                }
                current = new List<string> { line };
            } else {
                current?.Add(line);
            }
        }

        if (current != null && current.Count > 0) {
            entries.Add(current);
        }
        return entries;
    }

    /// <summary>
    /// Reads the whole file and then keeps the tail. For 1000 lines and `count` 300 it returns
    /// `GetRange(700, 300)`. A `count` of 0 returns nothing for a non-empty file.
    /// </summary>
    private static List<string> ReadLastLines(string path, int count) {
        List<string> lines = new();
        try {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader reader = new(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null) {
                lines.Add(line);
            }
            return lines.Count <= count ? lines : lines.GetRange(lines.Count - count, count);
        } catch {
            // Returns whatever was read before the failure, untrimmed. A negative `count` also
            // lands here through `GetRange`, so all lines come back.
            return lines;
        }
    }
}
