/*
 * Scans a model reply for the first '[' that opens an array of objects or an empty array, then
 * finds its matching close with a depth walk that skips string contents; returns "[]" when no such
 * array is found.
 */
using System;

namespace BrasaVan.AI.Services
{
    /// <summary>
    /// Pulls the first JSON array out of a model reply that may carry prose around it.
    /// </summary>
    public static class AiReplyJson
    {
        public static string FirstArray(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "[]";

            for (var start = text.IndexOf('['); start >= 0; start = text.IndexOf('[', start + 1))
            {
                var j = start + 1;
                while (j < text.Length && char.IsWhiteSpace(text[j])) j++;
                // Skips brackets in prose such as "[1]" or "[see below]": only a '[' followed,
                // after any whitespace, by '{' or ']' is tried.
                if (j >= text.Length || (text[j] != '{' && text[j] != ']')) continue;

                var end = ArrayEnd(text, start);
                // An array that never closes yields -1, and the loop moves on to the next '['.
                if (end > start) return text.Substring(start, end - start + 1);
            }
            return "[]";
        }

        // End of the array that opens at `start`, or -1 if it never closes.
        private static int ArrayEnd(string text, int start)
        {
            int depth = 0;
            var inString = false;
            var escaped = false;
            for (var i = start; i < text.Length; i++)
            {
                var c = text[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                    continue;
                }

                if (c == '"') inString = true;
                else if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}')
                {
                    depth--;
                    // Depth counts both brackets and braces, so a '}' that brings the outermost
                    // level back to zero means the nesting is mismatched and the candidate is
                    // dropped; for "[{}]" the walk ends at index 3.
                    if (depth == 0) return c == ']' ? i : -1;
                    if (depth < 0) return -1;
                }
            }
            return -1;
        }
    }
}
