using System;
using System.IO;
using System.Text;

using Microsoft.Extensions.Logging;

using System.Runtime.CompilerServices;

namespace DalmeZa
{
    /// <summary>
    /// Members are ordered by rising severity. WriteLog compares levels with &lt;, so a new member
    /// must keep this order.
    /// </summary>
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4,
        Fatal = 5
    }

    public interface IDortaRex
    {
        void Trace(string message);
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception ex = null);
        void Fatal(string message, Exception ex = null);
        string CurrentSessionLogPath { get; }
    }

    public class DortaRex : IDortaRex
    {
        public static DortaRex Instance { get; } = new DortaRex();

        // ---- State ----
        private string _logFilePrefix = "MetaCAD";
        private readonly object _lock = new object();

        private LogLevel _minimumLogLevel = LogLevel.Info;
        private readonly bool _enableConsole = true;
        private readonly long _maxFileSizeBytes = 10 * 1024 * 1024; // 10MB
        private readonly int _retentionDays = 30;                 // 30 days retention

        public DortaRex()
        {
        }

        private string _logDirectory;
        private string _logFilePath;
        public string CurrentSessionLogPath => _logFilePath;

        // Persistent stream writer held open for the session (Init → Shutdown).
        // Created in Init, reopened under _lock after rotation.
        private FileStream   _fileStream;
        private StreamWriter _streamWriter;
        private long         _streamBytesWritten;
        private bool         _disposeHookInstalled;

        /// <summary>
        /// A second Init in the same minute gets the same file path and appends to it, because the
        /// stream is opened with FileMode.Append.
        /// </summary>
        public void Init(string logFileName, LogLevel minimumLogLevel, string baseDirectory = null)
        {
            _minimumLogLevel = minimumLogLevel;
            _logFilePrefix = string.IsNullOrWhiteSpace(logFileName) ? "BrasaVan" : logFileName;

            string baseDir = string.IsNullOrWhiteSpace(baseDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrasaVan")
                : baseDirectory;

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
            _logDirectory = baseDir;
            // The path has the form <prefix>_yyyy-MM-dd_HH-mm.md. Retention cleanup parses the
            // date back out of this name, so the two formats must stay in step.
            _logFilePath = Path.Combine(_logDirectory, _logFilePrefix + "_" + timestamp + ".md");

            // FileStream does not create missing folders, so the directory must exist before
            // OpenStreamLocked runs.
            Directory.CreateDirectory(_logDirectory);
            DeleteOldLogFiles(_logDirectory, _logFilePrefix, _retentionDays);

            lock (_lock)
            {
                OpenStreamLocked();
            }

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                if (e.ExceptionObject is Exception ex) Fatal("Unhandled Exception", ex);
            };

            // Guarded so that repeated Init calls register only one Shutdown on process exit.
            if (!_disposeHookInstalled)
            {
                AppDomain.CurrentDomain.ProcessExit += (_, __) => Shutdown();
                _disposeHookInstalled = true;
            }
        }

        /// <summary>
        /// Flush + close the persistent file stream. Call from your final
        /// teardown (e.g. Dispose on the owning component) to avoid data
        /// loss on process exit.
        /// </summary>
        public void Shutdown()
        {
            lock (_lock)
            {
                CloseStreamLocked();
            }
        }

        // ----------------------------------------------------------------
        //  Stream lifecycle - assumes caller holds _lock.
        // ----------------------------------------------------------------
        private void OpenStreamLocked()
        {
            try
            {
                // Closes any writer left from an earlier Init or from rotation, so only one handle
                // to the log file is ever held.
                CloseStreamLocked();
                _fileStream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // AutoFlush=false: we flush explicitly per WriteLog so partial entries are recoverable.
                _streamWriter = new StreamWriter(_fileStream, Encoding.UTF8) { AutoFlush = false };
                // The counter starts at the existing file length, so a file that is appended to
                // again counts its old size toward the rotation cap.
                _streamBytesWritten = _fileStream.Length;
            }
            catch (Exception ex)
            {
                // A null writer sends WriteLog down its open-per-call path instead.
                _fileStream = null;
                _streamWriter = null;
                Console.WriteLine("[Logger] Persistent log open failed, falling back to per-call: " + ex.Message);
            }
        }

        private void CloseStreamLocked()
        {
            try
            {
                _streamWriter?.Flush();
                _streamWriter?.Dispose();
            }
            catch { /* swallow: we're tearing down */ }
            finally
            {
                _streamWriter = null;
                // Disposing the StreamWriter also closes the FileStream it wraps, so the stream
                // only needs to be cleared here.
                _fileStream = null;
            }
        }

        // ----------------------------------------------------------------
        //  Retention cleanup: deletes any .md whose embedded date is older
        //  than retentionDays (date based, NOT mtime).
        // ----------------------------------------------------------------
        private void DeleteOldLogFiles(string logsDir, string prefix, int retentionDays)
        {
            try
            {
                if (!Directory.Exists(logsDir)) return;
                // The active file is created AFTER retention runs (in Init)
                // so it is naturally excluded by the cutoff comparison.
                foreach (string f in Directory.GetFiles(logsDir, prefix + "_????-??-??*.md"))
                {
                    string name = Path.GetFileNameWithoutExtension(f);
                    // Strip the prefix to get "YYYY-MM-DD_HH-MM"
                    string datePart = name.StartsWith(prefix + "_") ? name.Substring(prefix.Length + 1) : name;
                    // Take the 10-character date prefix
                    string dateOnly = datePart.Length >= 10 ? datePart.Substring(0, 10) : datePart;
                    // Files whose first ten characters after the prefix are not a valid date are
                    // left untouched.
                    if (DateTime.TryParseExact(dateOnly, "yyyy-MM-dd", null,
                            System.Globalization.DateTimeStyles.None, out DateTime fileDate))
                    {
                        // fileDate is midnight of that day. With 30 days, a file is removed once
                        // more than 30 days have passed since that midnight.
                        if ((DateTime.Now - fileDate).TotalDays > retentionDays)
                            File.Delete(f);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Logger] Failed to delete old logs: " + ex.Message);
            }
        }

        /// <summary>
        /// Check if the current session log exceeds max size.
        /// If so, close the current stream, rename the current file
        /// with a counter (_001, _002...), then reopen a fresh stream.
        /// Called while holding _lock, right after writing.
        /// </summary>
        private void RotateLogFileLocked()
        {
            try
            {
                // Rotation happens only when the count is strictly over the cap. A file at exactly
                // 10 MB keeps growing.
                if (_streamBytesWritten <= _maxFileSizeBytes) return;

                // Close the stream first so we can move the file on Windows.
                CloseStreamLocked();

                // Find the next available rotated name: <file>_001.md, _002.md, ...
                string baseName = Path.GetFileNameWithoutExtension(_logFilePath);
                // The counter starts at 1 and D3 gives _001, _002 and so on. After 999 the suffix
                // widens to four digits.
                int counter = 1;
                string rotatedPath;
                do
                {
                    rotatedPath = Path.Combine(_logDirectory,
                        string.Format("{0}_{1:D3}.md", baseName, counter++));
                }
                while (File.Exists(rotatedPath));

                // If the file has disappeared, nothing is moved. OpenStreamLocked then creates a
                // fresh file at the same path.
                if (File.Exists(_logFilePath))
                    File.Move(_logFilePath, rotatedPath);

                // Fresh stream for subsequent writes.
                OpenStreamLocked();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Logger] Rotation failed: " + ex.Message);
                // Try to restore the stream so logging doesn't go silent.
                try { OpenStreamLocked(); } catch { }
            }
        }

        private void WriteLog(LogLevel level,
                              string message,
                              Exception ex,
                              [CallerMemberName] string member = "",
                              [CallerFilePath] string file = "",
                              [CallerLineNumber] int line = 0)
        {
            // The level filter runs before formatting and before locking, so suppressed entries
            // cost almost nothing.
            if (level < _minimumLogLevel) return;

            string caller = System.IO.Path.GetFileName(file) + "." + member + ":" + line;
            string formattedLog = FormatLogEntry(level, message, caller, ex);

            // Before Init the path is null, and entries go only to the console.
            if (!string.IsNullOrEmpty(_logFilePath))
            {
                lock (_lock)
                {
                    if (_streamWriter != null)
                    {
                        // Hot path: append to held-open file stream.
                        _streamWriter.Write(formattedLog);
                        // The entry is flushed each time, so everything written so far is on disk
                        // even if the process dies.
                        _streamWriter.Flush();
                        _streamBytesWritten += formattedLog.Length; // character count used as a byte approximation
                        // Rotate when over the size cap.
                        RotateLogFileLocked();
                    }
                    else
                    {
                        // Stream unavailable - fallback per-call open.
                        try
                        {
                            // This path neither counts bytes nor rotates. It opens and closes the
                            // file for every entry.
                            using (var fs = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                            using (var writer = new StreamWriter(fs, Encoding.UTF8))
                            {
                                writer.Write(formattedLog);
                            }
                        }
                        catch { /* file locked or inaccessible - caller still sees console */ }
                    }
                }
            }

            if (_enableConsole)
            {
                Console.ForegroundColor = GetColor(level);
                Console.WriteLine($"{GetSymbol(level)} [{DateTime.Now:HH:mm:ss}] {level}: {message}");
                if (ex != null) Console.WriteLine($"Exception: {ex}");
                Console.ResetColor();
            }
        }

        private string FormatLogEntry(LogLevel level, string message, string caller, Exception ex)
        {
            var sb = new StringBuilder();
            // Each entry is a Markdown level-2 heading followed by its fields. The trailing blank
            // line separates entries.
            sb.AppendLine($"## {DateTime.Now:yyyy-MM-dd HH:mm:ss.ffff} -- | **{level}** |");
            sb.AppendLine($"**Location**: {caller}");
            sb.AppendLine($"**Message**: {message}");
            if (ex != null) sb.AppendLine($"**Exception**: {ex}");
            sb.AppendLine();
            return sb.ToString();
        }

        private ConsoleColor GetColor(LogLevel level)
        {
            // Values outside the enum keep the current console color.
            return level switch
            {
                LogLevel.Trace => ConsoleColor.Gray,
                LogLevel.Debug => ConsoleColor.Blue,
                LogLevel.Info => ConsoleColor.Green,
                LogLevel.Warn => ConsoleColor.Yellow,
                LogLevel.Error => ConsoleColor.Red,
                LogLevel.Fatal => ConsoleColor.DarkRed,
                _ => Console.ForegroundColor
            };
        }

        private string GetSymbol(LogLevel level)
        {
            return level switch
            {
                LogLevel.Trace => "🔍",
                LogLevel.Debug => "🐞",
                LogLevel.Info => "ℹ\uFE0F",
                LogLevel.Warn => "⚠\uFE0F",
                LogLevel.Error => "❌",
                LogLevel.Fatal => "🔥",
                _ => ""
            };
        }

        // ----------------------------------------------------------------
        //  Public API
        // ----------------------------------------------------------------

        public void Trace(string message) => WriteLog(LogLevel.Trace, message, null);
        public void Debug(string message) => WriteLog(LogLevel.Debug, message, null);
        public void Info(string message) => WriteLog(LogLevel.Info, message, null);
        public void Warn(string message) => WriteLog(LogLevel.Warn, message, null);
        public void Error(string message, Exception ex = null) => WriteLog(LogLevel.Error, message, ex);
        public void Fatal(string message, Exception ex = null) => WriteLog(LogLevel.Fatal, message, ex);
    }
}
