/*
 * Records a calculation twice: as an ordered list of typed entries and as formatted text. Every
 * write goes through one lock, so the list, the step counter and the text stay in the same order.
 * LogStep advances the counter, and each other Log method stamps its entry with the counter's
 * current value, so each entry belongs to the most recent step, or to step 0 before any step.
 * GetLogs, GetDetailedLog and GetStatistics read under the same lock. SaveToFile writes the text
 * out, and Clear resets all three together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>GWP-calculation log: numbered steps, equations and a closing summary, kept in order and dumpable to a text file.</summary>
    public class CalculationLogger
    {
        /// <summary>
        /// Typed entries in call order; GetStatistics counts them and takes their first and last
        /// timestamps.
        /// </summary>
        private readonly List<LogEntry> _logs;
        /// <summary>
        /// Readable form of the same entries, built as they are logged; GetDetailedLog and
        /// SaveToFile return it as is.
        /// </summary>
        private readonly StringBuilder _detailedLog;
        /// <summary>
        /// Number of LogStep calls since construction or the last Clear; the other entry types read
        /// it but never advance it.
        /// </summary>
        private int _stepNumber;
        private readonly object _sync = new object();

        public CalculationLogger()
        {
            _logs = new List<LogEntry>();
            _detailedLog = new StringBuilder();
            _stepNumber = 0;
        }

        /// <summary>Logs a calculation step.</summary>
        public void LogStep(string description)
        {
            lock (_sync)   // the list, the sequence number and the text stay paired
            {
                // Incremented before the entry is built, so the first step is numbered 1 and
                // entries logged before any step keep 0.
                _stepNumber++;
                var entry = new LogEntry
                {
                    StepNumber = _stepNumber,
                    Timestamp = DateTime.Now,
                    Type = LogEntryType.Step,
                    Message = description
                };

                _logs.Add(entry);
                _detailedLog.AppendLine(new string('*', 120));
                // The leading \n together with the previous AppendLine leaves a blank line between
                // the asterisk rule and the step header.
                _detailedLog.AppendLine($"\n[STEP {_stepNumber}] {description}");
                _detailedLog.AppendLine($"Time: {entry.Timestamp:HH:mm:ss.fff}");
                _detailedLog.AppendLine(new string('-', 80));
            }
        }

        /// <summary>Logs an equation with its formula, the values used and the result.</summary>
        public void LogEquation(string name, string formula, Dictionary<string, double> values, double result, string unit = "")
        {
            lock (_sync)
            {
                // Values is copied into a new dictionary, so later changes to the caller's
                // dictionary do not alter the stored entry; the text below is formatted from the
                // caller's dictionary as it is at this call.
                var entry = new LogEntry
                {
                    StepNumber = _stepNumber,
                    Timestamp = DateTime.Now,
                    Type = LogEntryType.Equation,
                    Message = name,
                    Formula = formula,
                    Values = new Dictionary<string, double>(values),
                    Result = result,
                    Unit = unit
                };

                _logs.Add(entry);
                _detailedLog.AppendLine($"\n  📐 EQUATION: {name}");
                _detailedLog.AppendLine($"  Formula: {formula}");
                _detailedLog.AppendLine("  Values:");
                foreach (var kvp in values)
                {
                    // N4 rounds to four decimals in the current culture's format, so 0.123456 is
                    // written as 0.1235.
                    _detailedLog.AppendLine($"    {kvp.Key} = {kvp.Value:N4}");
                }
                _detailedLog.AppendLine($"  Result: {result:N4} {unit}");
                _detailedLog.AppendLine();
            }
        }

        /// <summary>Logs general information.</summary>
        public void LogInfo(string message)
        {
            lock (_sync)
            {
                var entry = new LogEntry
                {
                    StepNumber = _stepNumber,
                    Timestamp = DateTime.Now,
                    Type = LogEntryType.Info,
                    Message = message
                };

                _logs.Add(entry);
                _detailedLog.AppendLine($"  ℹ️ {message}");
            }
        }

        /// <summary>Logs a warning.</summary>
        public void LogWarning(string message)
        {
            lock (_sync)
            {
                var entry = new LogEntry
                {
                    StepNumber = _stepNumber,
                    Timestamp = DateTime.Now,
                    Type = LogEntryType.Warning,
                    Message = message
                };

                _logs.Add(entry);
                _detailedLog.AppendLine($"  ⚠️ WARNING: {message}");
            }
        }

        /// <summary>Logs an error.</summary>
        public void LogError(string message, Exception? ex = null)
        {
            lock (_sync)
            {
                var entry = new LogEntry
                {
                    StepNumber = _stepNumber,
                    Timestamp = DateTime.Now,
                    Type = LogEntryType.Error,
                    Message = message,
                    Exception = ex
                };

                _logs.Add(entry);
                _detailedLog.AppendLine($"  ❌ ERROR: {message}");
                // Only the exception's message goes into the text; the whole exception object is
                // kept on the entry.
                if (ex != null)
                {
                    _detailedLog.AppendLine($"  Exception: {ex.Message}");
                }
            }
        }

        /// <summary>Logs a value summary.</summary>
        public void LogSummary(string metric, double value, string unit = "")
        {
            lock (_sync)
            {
                var entry = new LogEntry
                {
                    StepNumber = _stepNumber,
                    Timestamp = DateTime.Now,
                    Type = LogEntryType.Summary,
                    Message = metric,
                    Result = value,
                    Unit = unit
                };

                _logs.Add(entry);
                // Summaries are written with two decimals, where equations use four.
                _detailedLog.AppendLine($"  ✓ {metric}: {value:N2} {unit}");
            }
        }

        /// <summary>Returns all log entries as a snapshot list.</summary>
        public List<LogEntry> GetLogs()
        {
            // A new list, so the caller can iterate it while logging goes on; the entry objects
            // themselves are shared, not copied.
            lock (_sync) return new List<LogEntry>(_logs);
        }

        /// <summary>Gets the detailed log as text.</summary>
        public string GetDetailedLog()
        {
            lock (_sync) return _detailedLog.ToString();
        }

        /// <summary>Saves the log to a file.</summary>
        public void SaveToFile(string filePath)
        {
            // The text is taken under the lock and written outside it, so entries logged during
            // the write are not in the file; an existing file is replaced.
            File.WriteAllText(filePath, GetDetailedLog(), Encoding.UTF8);
        }

        /// <summary>Clears all logs.</summary>
        public void Clear()
        {
            lock (_sync)
            {
                _logs.Clear();
                _detailedLog.Clear();
                // Reset together with the list and the text, so numbering restarts at 1 after a
                // Clear.
                _stepNumber = 0;
            }
        }

        /// <summary>Gets statistics about the log.</summary>
        public LogStatistics GetStatistics()
        {
            // TotalSteps is the counter, not a count of Step entries; with an empty log both times
            // come from separate DateTime.Now calls, so Duration is close to zero.
            lock (_sync)
                return new LogStatistics
                {
                    TotalSteps = _stepNumber,
                    TotalEquations = _logs.FindAll(l => l.Type == LogEntryType.Equation).Count,
                    TotalWarnings = _logs.FindAll(l => l.Type == LogEntryType.Warning).Count,
                    TotalErrors = _logs.FindAll(l => l.Type == LogEntryType.Error).Count,
                    StartTime = _logs.Count > 0 ? _logs[0].Timestamp : DateTime.Now,
                    EndTime = _logs.Count > 0 ? _logs[_logs.Count - 1].Timestamp : DateTime.Now
                };
        }
    }

    /// <summary>A single log entry.</summary>
    public class LogEntry
    {
        /// <summary>
        /// For a Step entry its own number; for any other entry, the step that was current when it
        /// was logged.
        /// </summary>
        public int StepNumber { get; set; }
        public DateTime Timestamp { get; set; }
        public LogEntryType Type { get; set; }
        public string? Message { get; set; }
        public string? Formula { get; set; }
        public Dictionary<string, double>? Values { get; set; }
        public double Result { get; set; }
        public string? Unit { get; set; }
        public Exception? Exception { get; set; }
    }

    /// <summary>Log statistics.</summary>
    public class LogStatistics
    {
        public int TotalSteps { get; set; }
        public int TotalEquations { get; set; }
        public int TotalWarnings { get; set; }
        public int TotalErrors { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Time from the first to the last entry, e.g. entries at 10:00:00.000 and 10:00:02.500
        /// give 2.5 seconds.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;
    }
}
