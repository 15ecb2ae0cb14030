using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BrasaVan.Sustainability.Contracts.Export
{
    /// <summary>
    /// Scrubs text bound for an export file of source file names, stack frames, exception detail, internal type names and build paths, substituting a generic message where nothing readable is left.
    /// </summary>
    public static class ExportTextGuard
    {
        public const string GenericErrorText = "This source could not be read. See the BrasaVan log file for details.";

        /// <summary>
        /// Clean picks out the stack-frame pattern by its index, [1], so inserting a pattern ahead
        /// of it changes what gets cut.
        /// </summary>
        private static readonly Regex[] LeakPatterns =
        {
            new Regex(@"[\w\-.]+\.(cs|xaml|csproj|vb|tsx?|jsx?|razor|cshtml)\b(:\d+(-\d+)?)?", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"^\s*at\s+[\w.<>`+]+\(.*?\)", RegexOptions.Multiline | RegexOptions.Compiled),
            new Regex(@":line\s+\d+", RegexOptions.IgnoreCase | RegexOptions.Compiled),
            new Regex(@"\bStackTrace\b|\bInnerException\b", RegexOptions.Compiled),
            new Regex(@"\b[\w.]*Exception\s*:", RegexOptions.Compiled),
            new Regex(@"\bBrasaVan\.[A-Z]\w*(\.\w+)+", RegexOptions.Compiled),
            new Regex(@"[A-Za-z]:[\\/][^\s""',;]*[\\/](Services|Core|WPF|Revit|Controllers|src|obj|bin)[\\/][^\s""',;]*", RegexOptions.Compiled | RegexOptions.IgnoreCase),
            new Regex(@"^[ \t]*(#[\w\-.]+[ \t]+)+", RegexOptions.Multiline | RegexOptions.Compiled)
        };

        /// <summary>The first leak found in the text, or null.</summary>
        public static string FindLeak(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            foreach (var pattern in LeakPatterns)
            {
                var match = pattern.Match(text);
                // This reports the match of the first pattern in array order, not the earliest
                // match in the text.
                if (match.Success) return match.Value.Trim();
            }
            return null;
        }

        public static bool ContainsLeak(string text) => FindLeak(text) != null;

        /// <summary>Returns the text unchanged when it is clean; otherwise strips the leaking parts, falling back to the generic message when nothing is left.</summary>
        public static string Clean(string text)
        {
            // Text with no leak is returned unchanged, including null and empty.
            if (string.IsNullOrEmpty(text) || !ContainsLeak(text)) return text;

            var cleaned = text;

            // Stack frames follow the message, so everything from the first one on is cut.
            var earliest = LeakPatterns[1].Match(cleaned);
            // The tail is cut before the per-pattern removal, so frame arguments and the paths
            // that follow them go with it.
            if (earliest.Success) cleaned = cleaned.Substring(0, earliest.Index);

            foreach (var pattern in LeakPatterns)
            {
                cleaned = pattern.Replace(cleaned, String.Empty);
            }

            // This removes what the deletions leave behind: a trailing " in", and empty
            // parentheses or brackets.
            cleaned = Regex.Replace(cleaned, @"\s+in\s*$|\(\s*\)|\[\s*\]", String.Empty, RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"[ \t]{2,}", " ").Trim(' ', '\t', '\r', '\n', ':', '-', '|');
            // When only whitespace or separators remain, the generic message replaces the text.
            return cleaned.Length == 0 ? GenericErrorText : cleaned;
        }

        /// <summary>
        /// The exception is not read, so every exception, and null, gives the same text.
        /// </summary>
        public static string ForError(Exception ex) => GenericErrorText;
    }
}
