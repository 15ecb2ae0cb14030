using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DalmeZa;
using Newtonsoft.Json;

namespace BrasaVan.AI.UI.Services
{
    /// <summary>
    /// One message in a chat, as it was shown to the user. The display string is
    /// what is kept, not the model's internal messages: an ask-only turn shows
    /// the assistant's text, an agent turn shows which tools it ran, and a
    /// rejection shows the refusal. Replaying the visible transcript is the only
    /// way the history restores exactly what the user saw.
    /// </summary>
    public sealed class ChatHistoryMessage
    {
        public string Role { get; set; } = "user";
        public string Text { get; set; } = "";
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// One panel session: from when the user opened the panel to when they closed
    /// it. Several sessions can land in the same project/day file.
    /// </summary>
    public sealed class ChatHistorySession
    {
        public string Id { get; set; } = "";
        public DateTime StartedAt { get; set; }
        /// <summary>Start time as HH:mm followed by the first user message, for the session picker.</summary>
        [JsonIgnore]
        public string Preview
        {
            get
            {
                var firstUser = Messages.FirstOrDefault(m => m.Role == "user");
                if (firstUser == null || string.IsNullOrWhiteSpace(firstUser.Text)) return StartedAt.ToString("HH:mm");
                // Newlines are flattened so the preview stays on one line. The cap keeps it at 60
                // characters: the first 57 plus "...".
                var t = firstUser.Text.Replace('\r', ' ').Replace('\n', ' ').Trim();
                if (t.Length > 60) t = t.Substring(0, 57) + "...";
                return StartedAt.ToString("HH:mm") + "  " + t;
            }
        }
        public List<ChatHistoryMessage> Messages { get; set; } = new List<ChatHistoryMessage>();
    }

    /// <summary>The JSON file for one project on one day: yyyy-MM-dd.json.</summary>
    public sealed class ChatHistoryDay
    {
        public string Project { get; set; } = "";
        public string Date { get; set; } = "";
        public List<ChatHistorySession> Sessions { get; set; } = new List<ChatHistorySession>();
    }

    /// <summary>
    /// Saves the Zaki panel chat to disk by project and day, under
    /// Documents\BrasaVan\ChatHistory. Nothing is downsampled and nothing is
    /// deleted for size. File location only, nothing here writes to any model
    /// or database.
    /// </summary>
    public sealed class ChatHistoryStore
    {
        private const string UnknownProject = "Unknown Project";

        /// <summary>Root folder for chat history, under the user's documents.</summary>
        public static string RootDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrasaVan", "ChatHistory");

        /// <summary>
        /// A new store starts a fresh session. All saves go to this id until StartNewSession or
        /// ResumeSession changes it.
        /// </summary>
        private string _sessionId = Guid.NewGuid().ToString("N");
        private DateTime _sessionStartedAt = DateTime.Now;
        private string _project = UnknownProject;

        public void SetProject(string projectName)
            => _project = string.IsNullOrWhiteSpace(projectName) ? UnknownProject : projectName.Trim();

        /// <summary>
        /// Writes the visible transcript to today's file for this project,
        /// creating the BrasaVan\ChatHistory\&lt;Project&gt;\ folder if needed.
        /// Rewritten in full on each save (human-scale file) through a temporary file.
        /// Returns false if nothing could be saved; never throws.
        /// </summary>
        public bool SaveSession(IEnumerable<ChatHistoryMessage> messages)
        {
            if (messages == null) return false;
            // Blank messages are dropped. If nothing visible is left, no folder or file is created
            // at all.
            var visible = messages.Where(m => m != null && !string.IsNullOrWhiteSpace(m.Text)).ToList();
            if (visible.Count == 0) return false;
            try
            {
                // The day comes from the clock at save time. A session still open past midnight is
                // written into the next day's file under the same id.
                string path = FilePathFor(_project, DateTime.Now);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The existing file is read first, so other sessions from the same day are kept.
                // If the file cannot be parsed, this throws and the save returns false without
                // overwriting it.
                var day = ReadDayFile(path) ?? new ChatHistoryDay { Project = _project, Date = DateTime.Now.ToString("yyyy-MM-dd") };
                var session = day.Sessions.FirstOrDefault(s => s.Id == _sessionId);
                if (session == null)
                    day.Sessions.Add(new ChatHistorySession { Id = _sessionId, StartedAt = _sessionStartedAt, Messages = visible });
                else
                    session.Messages = visible;
                WriteAtomic(path, JsonConvert.SerializeObject(day, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ChatHistoryStore] Could not save chat history: " + ex.Message);
                return false;
            }
        }

        /// <summary>All days that have a history file for a project, newest
        /// first. Files whose names are not dates are skipped.</summary>
        public IReadOnlyList<DateTime> ListDays(string projectName)
        {
            try
            {
                var dir = Path.Combine(RootDirectory, SanitizeForPath(string.IsNullOrWhiteSpace(projectName) ? _project : projectName));
                if (!Directory.Exists(dir)) return new List<DateTime>();
                var days = new List<DateTime>();
                foreach (var file in Directory.GetFiles(dir, "*.json"))
                {
                    // Only names that are exactly yyyy-MM-dd count. Other .json files in the
                    // folder are ignored.
                    if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                        days.Add(day);
                }
                days.Sort((a, b) => b.CompareTo(a));
                return days;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ChatHistoryStore] Could not list chat history: " + ex.Message);
                return new List<DateTime>();
            }
        }

        /// <summary>Start appending to a brand-new session in this file.</summary>
        public void StartNewSession()
        {
            _sessionId = Guid.NewGuid().ToString("N");
            _sessionStartedAt = DateTime.Now;
        }

        /// <summary>Append to an existing session: same entry, rewritten there.</summary>
        public void ResumeSession(ChatHistorySession session)
        {
            if (session == null || string.IsNullOrEmpty(session.Id)) return;
            _sessionId = session.Id;
            // The original start time is kept, so the picker preview of a resumed session does not
            // change.
            _sessionStartedAt = session.StartedAt;
        }

        /// <summary>The sessions stored for a project on one day, in file order.</summary>
        public IReadOnlyList<ChatHistorySession> LoadDay(string projectName, DateTime day)
        {
            try
            {
                var project = string.IsNullOrWhiteSpace(projectName) ? _project : projectName;
                var file = ReadDayFile(FilePathFor(project, day));
                return file?.Sessions ?? (IReadOnlyList<ChatHistorySession>)new List<ChatHistorySession>();
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ChatHistoryStore] Could not load chat history: " + ex.Message);
                return new List<ChatHistorySession>();
            }
        }

        private static string FilePathFor(string project, DateTime day)
            => Path.Combine(RootDirectory, SanitizeForPath(project), day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".json");

        private static ChatHistoryDay ReadDayFile(string path)
        {
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return null;
            var day = JsonConvert.DeserializeObject<ChatHistoryDay>(json);
            if (day == null) return null;
            // A file with no sessions array is given an empty list, so callers can add to it
            // without a null check.
            if (day.Sessions == null) day.Sessions = new List<ChatHistorySession>();
            return day;
        }

        private static void WriteAtomic(string path, string contents)
        {
            string tmp = path + ".tmp";
            // The text is written to the .tmp file first, so a failure while writing leaves the
            // existing day file as it was.
            File.WriteAllText(tmp, contents, Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static string SanitizeForPath(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return UnknownProject;
            var sb = new StringBuilder(name.Length);
            var invalid = Path.GetInvalidFileNameChars();
            // Characters Windows rejects become '_', and trailing dots and spaces are removed. For
            // example "Tower: A." becomes "Tower_ A". Different names can end up sharing a folder,
            // such as "A:B" and "A/B".
            foreach (var c in name) sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            var s = sb.ToString().Trim().TrimEnd('.', ' ');
            return s.Length == 0 ? UnknownProject : s;
        }
    }
}
