using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalmeZa;
using BrasaVan.AI.Commands;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.Revit.AIHandlers.LogsHandlers
{
    /// <summary>
    /// Reads the live DortaRex session log file (the unified Markdown .md
    /// written to Documents\BrasaVan\) so Revit AI can correctly describe
    /// what the user is currently looking at and what the add-in is doing.
    ///
    /// Distinct from <see cref="ReadLogFileHandler"/>: that one only reads
    /// background API/Engine logs, never the live UI session log.
    /// </summary>
    public class ReadSessionLogHandler : IRevitAICommand, IExternalEventHandler
    {
        private const int InitialTailReadBytes = 65536;       // start with 64 KB — handles most cases
        private const int MaxTailReadBytes = 2 * 1024 * 1024; // grow up to 2 MB
        private const int DefaultMaxChars = 50_000;
        private const int HardMaxChars = 150_000;
        private const int DefaultLastNEntries = 30;
        private const int HardMaxEntries = 200;
        private const int DefaultSinceMinutes = 30;

        /// <summary>
        /// The initial count 0 makes WaitAsync block until Execute runs. Max count 1 means a second
        /// Release with no wait in between throws SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _done = new SemaphoreSlim(0, 1);
        /// <summary>
        /// This is returned as-is if GetResultJson is called before Prepare.
        /// </summary>
        private string _resultJson = "{}";

        // ── IRevitAICommand ──────────────────────────────────────────────────────

        public string CommandName => "read_session_log";

        public string Description => "Reads the live BrasaVan Revit add-in session log " +
            "and returns the most recent entries. Use this to understand what the user " +
            "just clicked, which panel/tab they have open, what scan or mapping is in " +
            "progress, and the current run state. Always call this before describing " +
            "the state of any BrasaVan UI element — the log reflects what is happening " +
            "NOW, not a textbook description.";

        /// <summary>
        /// This is a verbatim string, so "" is one quote character. \\ reaches the JSON parser as
        /// an escaped single backslash. It is re-parsed on every access.
        /// </summary>
        public JObject ToolDefinition => JObject.Parse(@"{
            ""name"": ""read_session_log"",
            ""description"": ""Reads the LIVE session log file of the running BrasaVan Revit add-in (the unified .md file under Documents\\BrasaVan\\). Returns the most recent entries with timestamps, severity, and source location. Tail-only read, byte-capped output, rotation-aware. CALL THIS whenever the user asks about the current UI state, what panels are open, what they just clicked, what the current input/output of a window is, or to interpret real-time behaviour. This is distinct from read_log_file which reads background API/Engine service logs."",
            ""input_schema"": {
                ""type"": ""object"",
                ""properties"": {
                    ""severity"": {
                        ""type"": ""string"",
                        ""enum"": [""all"", ""info_and_above"", ""errors_and_warnings"", ""errors_only""],
                        ""description"": ""Which entries to return. Default: all — needed because UI-action awareness lives in Info entries.""
                    },
                    ""last_n_entries"": {
                        ""type"": ""integer"",
                        ""description"": ""How many of the most recent matched log entries to return. Default: 30, max 200. The byte cap (max_chars) is the real backstop — this is a hint.""
                    },
                    ""since_minutes"": {
                        ""type"": ""integer"",
                        ""description"": ""Only return entries whose timestamp is within the last N minutes. Default: 30. Use a smaller value (e.g. 2) for 'what did the user JUST do'.""
                    },
                    ""contains"": {
                        ""type"": ""string"",
                        ""description"": ""Optional substring filter applied to entries' Message/Location fields (case-insensitive). Useful for narrowing to a specific subsystem, e.g. 'MaterialMapping', 'ScanModel', 'AIBatchMappingService'.""
                    },
                    ""max_chars"": {
                        ""type"": ""integer"",
                        ""description"": ""Hard ceiling on the total character count of returned entry text. Default: 50000, max 150000. Oldest matched entries are dropped first to honour this cap, protecting Claude's prompt window from a few oversized log entries (e.g. AI batch mapping JSON dumps).""
                    },
                    ""include_rotated"": {
                        ""type"": ""boolean"",
                        ""description"": ""When true and the active file does not yield enough matched entries, walk rotated siblings (newest first). Default: true. DortaRex rotates at 10 MB by renaming to {file}_001.md, {file}_002.md, etc.""
                    }
                }
            }
        }");

        // ── Prepare ──────────────────────────────────────────────────────────────

        public void Prepare(JObject input, UnifiedAnalysisResponse context)
        {
            try
            {
                var severity = input["severity"]?.ToString() ?? "all";
                // Only the upper bound is clamped. Zero or a negative value makes the file loop
                // break before reading anything. A non-integer value throws and lands in the catch
                // below.
                var lastNEntries = Math.Min(input["last_n_entries"]?.Value<int>() ?? DefaultLastNEntries, HardMaxEntries);
                var sinceMinutes = input["since_minutes"]?.Value<int>() ?? DefaultSinceMinutes;
                var needle = input["contains"]?.ToString();
                // A max_chars of zero or less returns no entries and counts every matched entry as
                // dropped.
                var maxChars = Math.Min(input["max_chars"]?.Value<int>() ?? DefaultMaxChars, HardMaxChars);
                // Reading as bool? means an explicit JSON null also falls back to true.
                var includeRotated = input["include_rotated"]?.Value<bool?>() ?? true;

                var activePath = DortaRex.Instance.CurrentSessionLogPath;
                if (string.IsNullOrEmpty(activePath))
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        message = "DortaRex is not initialised — no live session log file is available. " +
                                  "The add-in has not called DortaRex.Instance.Init() yet."
                    });
                    return;
                }

                if (!File.Exists(activePath))
                {
                    _resultJson = JsonConvert.SerializeObject(new
                    {
                        success = false,
                        sessionLogPath = activePath,
                        message = $"Session log file does not exist on disk yet: {activePath}. " +
                                  "Nothing has been logged in this session."
                    });
                    return;
                }

                // A zero or negative since_minutes becomes a 1-minute window, while the response
                // echoes the raw value. Log stamps parse with unspecified Kind, and DateTime
                // comparison ignores Kind.
                var cutoff = DateTime.Now.AddMinutes(-Math.Max(1, sinceMinutes));

                // File candidates, newest first:
                //   1. The live session log file (always present while the session is open).
                //   2. Rotated siblings, when include_rotated is set.
                var candidates = new List<string> { activePath };
                if (includeRotated)
                    candidates.AddRange(FindRotatedSiblings(activePath));

                // Read newest entries first, honouring all four caps:
                //   • lastNEntries    — count cap
                //   • cutoff          — time cap
                //   • needle          — text filter
                //   • maxChars        — byte cap  (keeps the newest entries that fit the budget)
                long totalFileBytes = 0;
                long totalReadBytes = 0;
                var filesInspected = new List<object>();
                var collected      = new List<List<string>>();   // entry blocks (each block = lines)
                int  scanned        = 0;
                bool stopped        = false;

                foreach (var candidate in candidates)
                {
                    // The count cap is checked before a file is opened, so files past that point
                    // get no filesInspected record.
                    if (collected.Count >= lastNEntries) break;
                    var fileLen = SafeFileLength(candidate);
                    totalFileBytes += fileLen;
                    // Missing or unreadable files count as 0 bytes and are skipped without a
                    // filesInspected record.
                    if (fileLen == 0) continue;

                    var (blocks, readBytes) = ReadTailEntries(candidate, MaxTailReadBytes);
                    totalReadBytes += readBytes;
                    scanned += blocks.Count;

                    // Iterate blocks newest → oldest, filter, and collect.
                    for (int i = blocks.Count - 1; i >= 0 && collected.Count < lastNEntries; i--)
                    {
                        var entry = blocks[i];
                        var ts = ParseEntryTimestamp(entry);
                        // This assumes entries within a file and across newer-to-older files run
                        // in time order, so the first stamp before the cutoff ends the whole scan.
                        // An unparseable stamp neither stops the scan nor, in MatchesEntry,
                        // excludes the entry.
                        if (ts.HasValue && ts < cutoff)
                        {
                            // We hit entries older than the cutoff — this file and any older sibling can be ignored.
                            stopped = true;
                            break;
                        }
                        if (!MatchesEntry(entry, severity, cutoff, needle)) continue;
                        collected.Add(entry);
                    }

                    filesInspected.Add(new
                    {
                        path = candidate,
                        fileBytes = fileLen,
                        bytesRead = readBytes,
                        entriesInFile = blocks.Count
                    });

                    // The file that triggered the stop is still recorded in filesInspected before
                    // leaving.
                    if (stopped) break;
                }

                // Apply byte cap: walk collected entries newest → oldest and stop adding when
                // we'd exceed maxChars. Track how many of the older entries got dropped
                // so we can tell the model "asked for N, you only see M, increase max_chars".
                var matchedEntries = new List<string>();     // returned to Claude
                var totalChars     = 0;
                int droppedByChars = 0;

                // collected is currently newest-first; iterate it newest-first and only ADD while within cap.
                // Once we'd blow the cap we keep the entries we already chose (most-recent ones), since those
                // are what the user typically cares about.
                foreach (var entry in collected)
                {
                    var entryText = string.Join("\n", entry);
                    // Each entry costs its text plus one. Example: entries of 99 characters with
                    // maxChars 300 cost 100 each, so three fit.
                    var entryChars = entryText.Length + 1; // +1 for the join newline below
                    if (totalChars + entryChars > maxChars)
                    {
                        // Drop the rest of the (older) entries because we're out of budget.
                        droppedByChars = collected.Count - matchedEntries.Count;
                        break;
                    }
                    matchedEntries.Add(entryText);
                    totalChars += entryChars;
                }

                // matchedEntries is currently newest-first; flip to chronological so the model
                // reads "then X, then Y, then Z" as time flows.
                matchedEntries.Reverse();

                // These counts cover every matched entry, including those dropped by the char cap.
                // A token appearing anywhere in the entry, message text included, is counted.
                var errorCount   = collected.Count(e => e.Any(l => l.Contains("**Error**") || l.Contains("**Fatal**")));
                var warningCount = collected.Count(e => e.Any(l => l.Contains("**Warn**")));

                _resultJson = JsonConvert.SerializeObject(new
                {
                    success             = true,
                    sessionLogPath      = activePath,
                    sessionLogUpdatedAt = File.GetLastWriteTime(activePath).ToString("yyyy-MM-dd HH:mm:ss"),
                    filesInspected      = filesInspected,
                    totalFileBytesOnDisk = totalFileBytes,
                    totalBytesRead      = totalReadBytes,
                    totalEntriesScanned = scanned,
                    matchedEntries      = collected.Count,
                    returnedEntries     = matchedEntries.Count,
                    droppedByCharCap    = droppedByChars,
                    truncated           = droppedByChars > 0,
                    matchedErrors       = errorCount,
                    matchedWarnings     = warningCount,
                    severityFilter      = severity,
                    sinceMinutes        = sinceMinutes,
                    contains            = needle ?? "",
                    maxChars            = maxChars,
                    totalChars          = totalChars,
                    stoppedBeforeScanComplete = stopped,
                    entries             = matchedEntries,
                    hint =
                        "Entries follow DortaRex Markdown format: '## yyyy-MM-dd HH:mm:ss.ffff -- | **Level** |' " +
                        "then '**Location**' and '**Message**'. The 'entries' array is ordered oldest→newest. " +
                        "If 'truncated' is true, older matched entries were dropped to fit the byte cap — " +
                        "request again with a tighter since_minutes or a 'contains' filter to see them. " +
                        "Quote message text verbatim — do not invent details."
                }, Formatting.None);
            }
            catch (Exception ex)
            {
                _resultJson = JsonConvert.SerializeObject(new { success = false, message = ex.Message });
            }
        }

        public string GetResultJson() => _resultJson;

        // ── IExternalEventHandler ────────────────────────────────────────────────

        public Task WaitAsync(CancellationToken ct) => _done.WaitAsync(ct);

        public string GetName() => "BrasaVan AI: Read Session Log";

        /// <summary>
        /// No Revit API work happens here. The log read in Prepare uses no API context, so Execute
        /// only signals that the external event was raised.
        /// </summary>
        public void Execute(UIApplication uiapp) => _done.Release();

        // ── Helpers ──────────────────────────────────────────────────────────────

        private static long SafeFileLength(string path)
        {
            try { return new FileInfo(path).Length; }
            catch { return 0; }
        }

        /// <summary>
        /// Tail-reads a Markdown log file and returns the entry blocks (each block a list of
        /// Markdown lines starting with the '## timestamp --' marker) in file order, together
        /// with the number of bytes read. The tail window doubles until the whole file is read
        /// or the maximum tail size is reached.
        /// </summary>
        private static (List<List<string>> entries, long bytesRead) ReadTailEntries(string path, int maxTail)
        {
            // FileShare.ReadWrite lets this open the file while the logger still holds it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var length = fs.Length;
            if (length == 0) return (new List<List<string>>(), 0);

            int tryBytes = (int)Math.Min(length, InitialTailReadBytes);
            while (true)
            {
                long start = length - tryBytes;
                fs.Seek(start, SeekOrigin.Begin);
                var buf = new byte[tryBytes];
                int totalRead = 0;
                while (totalRead < tryBytes)
                {
                    int r = fs.Read(buf, totalRead, tryBytes - totalRead);
                    if (r <= 0) break;
                    totalRead += r;
                }

                // Decoding from an arbitrary offset can split a multi-byte UTF-8 character at the
                // start of the window. That damage only lands in the text before the first marker,
                // which the block below throws away when start > 0.
                var text = Encoding.UTF8.GetString(buf, 0, totalRead);

                // Mid-file: throw away everything before the first '## ' timestamp marker —
                // it's a partial entry that would otherwise contaminate the previous block.
                if (start > 0)
                {
                    var firstMarker = text.IndexOf("\n## ", StringComparison.Ordinal);
                    // The +1 skips the newline so the kept text begins with "## ". If the window
                    // holds no marker at all, nothing is kept, which yields zero blocks and makes
                    // the loop try a larger window.
                    text = firstMarker >= 0 ? text.Substring(firstMarker + 1) : string.Empty;
                }

                var lines = text.Split('\n');
                var blocks = SplitIntoEntries(lines);

                // The window grows 64 KB → 128 KB → 256 KB → 512 KB → 1 MB → 2 MB, at most six
                // reads. Each pass re-reads from the new start, and the returned byte count is
                // only the final window.
                // Filters are applied by the caller, so a raw block count cannot tell whether
                // this window holds enough matching entries; only the whole file or the maximum
                // window ends the growth.
                bool got = tryBytes >= length;
                if (got || tryBytes >= maxTail)
                    return (blocks, totalRead);

                // Doubling in long avoids int overflow. Bounding by maxTail keeps the result
                // inside int and never past the file length.
                tryBytes = (int)Math.Min(length, Math.Min(tryBytes * 2L, maxTail));
            }
        }

        /// <summary>Enumerate sibling rotated log files, newest first.</summary>
        private static IEnumerable<string> FindRotatedSiblings(string activeLogPath)
        {
            var dir = Path.GetDirectoryName(activeLogPath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return Enumerable.Empty<string>();

            var prefix = Path.GetFileNameWithoutExtension(activeLogPath);
            // The directory search pattern can match more than intended, so this regex narrows
            // results to the exact prefix plus "_" and digits. Regex.Escape keeps characters in
            // the prefix literal.
            var pattern = new Regex($@"^{Regex.Escape(prefix)}_\d+\.md$", RegexOptions.IgnoreCase);

            try
            {
                return Directory.GetFiles(dir, $"{prefix}_*.md")
                    .Where(p => pattern.IsMatch(Path.GetFileName(p)))
                    .OrderByDescending(p => File.GetLastWriteTimeUtc(p));
            }
            catch { return Enumerable.Empty<string>(); }
        }

        /// <summary>
        /// Split a flat list of Markdown lines into entry blocks. Each '## timestamp --' line marks
        /// the start of a new block; everything until the next such marker belongs to that block.
        /// Lines before the first marker (e.g. session header) are dropped.
        /// </summary>
        private static List<List<string>> SplitIntoEntries(IEnumerable<string> lines)
        {
            var blocks = new List<List<string>>();
            List<string> current = null;

            foreach (var raw in lines)
            {
                // Splitting on '\n' leaves a trailing '\r' on CRLF lines. Stripping it keeps "## "
                // detection and the stamp slice unaffected.
                var line = raw.EndsWith("\r") ? raw.Substring(0, raw.Length - 1) : raw;
                if (line.StartsWith("## "))
                {
                    // Flush the previous block.
                    if (current != null && current.Count > 0) blocks.Add(current);
                    current = new List<string> { line };
                }
                else
                {
                    // Lines seen before any marker have no block yet and are dropped.
                    current?.Add(line);
                }
            }

            if (current != null && current.Count > 0) blocks.Add(current);
            return blocks;
        }

        /// <summary>Parses the timestamp from the '## yyyy-MM-dd HH:mm:ss.ffff --' marker.</summary>
        private static DateTime? ParseEntryTimestamp(List<string> entry)
        {
            if (entry.Count == 0) return null;
            var marker = entry[0];
            // Expected format: '## 2026-02-24 14:41:13.3515 -- | **Info** |'
            // Slice '2026-02-24 14:41:13.3515' then DateTime.ParseExact with 'yyyy-MM-dd HH:mm:ss.ffff'.
            if (marker.Length < 27) return null;
            // "## " is 3 characters and the stamp pattern is 24 (10 date + 1 space + 8 time + 1
            // dot + 4 fraction), so the check above for 27 characters keeps this Substring in
            // range.
            var stamp = marker.Substring(3, 24); // chars 3..26 inclusive (24 chars)
            if (DateTime.TryParseExact(stamp,
                    "yyyy-MM-dd HH:mm:ss.ffff",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var ts))
            {
                return ts;
            }
            return null;
        }

        /// <summary>Apply level-word + time + substring filters to a Markdown entry block.</summary>
        private static bool MatchesEntry(List<string> entry, string severity, DateTime cutoff, string needle)
        {
            // 1. Level filter — match on the embedded **Level** token in the marker:
            //                   '## timestamp -- | **Info** |'.
            switch (severity)
            {
                case "errors_only":
                    // The token is searched in every line of the block, not only the marker line.
                    if (!entry.Any(l => l.Contains("**Error**") || l.Contains("**Fatal**"))) return false;
                    break;
                case "errors_and_warnings":
                    if (!entry.Any(l => l.Contains("**Error**") || l.Contains("**Fatal**") || l.Contains("**Warn**"))) return false;
                    break;
                case "info_and_above":
                    // Entries carrying none of these four tokens are excluded. Any unrecognised
                    // severity string falls through the switch and applies no level gate.
                    if (!entry.Any(l => l.Contains("**Info**") || l.Contains("**Warn**") || l.Contains("**Error**") || l.Contains("**Fatal**"))) return false;
                    break;
                // "all" — no level gate
            }

            // 2. Time filter — drop entries older than the cutoff. If we can't parse the timestamp,
            //    keep the entry (defensive: better to over-include than silently lose data).
            var ts = ParseEntryTimestamp(entry);
            if (ts.HasValue && ts.Value < cutoff) return false;

            // 3. Substring filter
            if (!string.IsNullOrEmpty(needle))
            {
                if (!entry.Any(l => l.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0))
                    return false;
            }

            return true;
        }
    }
}
