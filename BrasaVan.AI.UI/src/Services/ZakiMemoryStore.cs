using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DalmeZa;

namespace BrasaVan.AI.UI.Services
{
    /// <summary>
    /// What Zaki remembers about her user, kept across projects in one file under
    /// Documents\BrasaVan\Zaki\memory.md. Only things the user chose to say can
    /// land here (a remember request, a forget request); nothing is recorded
    /// silently. Stored as a bulleted list so the user can also open the file and
    /// edit it by hand.
    /// </summary>
    public sealed class ZakiMemoryStore
    {
        public const int MaxEntries = 40;
        public const int MaxEntryLength = 200;

        private readonly string _path;
        private bool _lastLoadFailed;

        public ZakiMemoryStore() : this(DefaultPath) { }

        internal ZakiMemoryStore(string path) { _path = path; }

        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrasaVan", "Zaki", "memory.md");

        /// <summary>Saved entries, oldest first. A missing or unreadable file
        /// gives an empty list.</summary>
        public IReadOnlyList<string> Load()
        {
            try
            {
                _lastLoadFailed = false;
                if (!File.Exists(_path)) return new List<string>();
                // Only lines starting with "- " after trimming count as entries, so the heading,
                // blank lines and any other hand-written text are ignored. Clean also applies the
                // length cap to hand-edited lines on read.
                return File.ReadAllLines(_path, Encoding.UTF8)
                    .Select(l => l.Trim())
                    .Where(l => l.StartsWith("- ", StringComparison.Ordinal))
                    .Select(l => Clean(l.Substring(2)))
                    .Where(l => l.Length > 0)
                    .ToList();
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ZakiMemoryStore] Could not load memory: " + ex.Message);
                _lastLoadFailed = true;
                return new List<string>();
            }
        }

        /// <summary>Remember one thing. Newlines are squashed to spaces, a 200
        /// character cap applies, and a duplicate is not saved twice. True when
        /// the note is in memory after the call.</summary>
        public bool Add(string note)
        {
            var clean = Clean(note);
            if (clean.Length == 0) return false;
            var entries = Load().ToList();
            if (_lastLoadFailed) return false;
            // The duplicate check ignores case. A repeat counts as success and the file is not
            // rewritten.
            if (entries.Any(e => string.Equals(e, clean, StringComparison.OrdinalIgnoreCase))) return true;
            entries.Add(clean);
            // Only the newest 40 are kept, and the oldest are dropped first. A 41st entry removes
            // exactly one entry from the front.
            if (entries.Count > MaxEntries) entries.RemoveRange(0, entries.Count - MaxEntries);
            return Save(entries);
        }

        /// <summary>Remove every saved entry containing this text (the model
        /// passes its own restatement of what to forget). Returns the number
        /// removed; the file is only rewritten when something was removed.</summary>
        public int Forget(string match)
        {
            var needle = (match ?? "").Trim();
            if (needle.Length == 0) return 0;
            var entries = Load().ToList();
            // This is a case-insensitive substring match, so a short needle can remove several
            // entries.
            var removed = entries.RemoveAll(e => e.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
            // If the rewrite fails, this reports 0, so the caller never claims to have forgotten
            // something that is still on disk.
            if (removed > 0 && !Save(entries)) return 0;
            return removed;
        }

        /// <summary>The memory as one text block for the model's system prompt,
        /// or "" when there is nothing remembered.</summary>
        public string FormatBlock()
        {
            var entries = Load();
            if (entries.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine("WHAT YOU REMEMBER ABOUT THIS USER (from earlier sessions; the user can ask you to forget any of it):");
            foreach (var e in entries) sb.AppendLine("- " + e);
            return sb.ToString();
        }

        private static string Clean(string s)
        {
            var t = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // Truncation can leave trailing spaces at the cut, which are trimmed, so a stored
            // entry can be shorter than 200.
            return t.Length > MaxEntryLength ? t.Substring(0, MaxEntryLength).TrimEnd() : t;
        }

        private bool Save(List<string> entries)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var sb = new StringBuilder("# Zaki memory\n\n");
                foreach (var e in entries) sb.Append("- ").Append(e).Append('\n');
                // The file is written as UTF-8 without a BOM and with "\n" line endings.
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[ZakiMemoryStore] Could not save memory: " + ex.Message);
                return false;
            }
        }
    }
}
