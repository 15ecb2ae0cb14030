/*
 * Keeps a bounded chat history of ClaudeMessage entries. Adding a user message trims the oldest
 * entries to at most twice the pair limit, then drops leading assistant entries so the list starts
 * with a user turn. SetLastAssistantMessage replaces a trailing assistant entry or appends one,
 * and does not trim.
 */
using System.Collections.Generic;

namespace BrasaVan.AI.Core
{
    public class ConversationHistory
    {
        private readonly int _maxPairs;
        private readonly List<ClaudeMessage> _messages = new List<ClaudeMessage>();

        public ConversationHistory(int maxPairs = 20) => _maxPairs = maxPairs;

        public IReadOnlyList<ClaudeMessage> Messages => _messages;

        public void AddUserMessage(string content)
        {
            _messages.Add(new ClaudeMessage("user", content));
            Trim();
        }

        public void SetLastAssistantMessage(string content)
        {
            if (_messages.Count > 0 && _messages[_messages.Count - 1].Role == "assistant")
                _messages[_messages.Count - 1] = new ClaudeMessage("assistant", content);
            else
                _messages.Add(new ClaudeMessage("assistant", content));
        }

        public void Clear() => _messages.Clear();

        private void Trim()
        {
            // Keep at most _maxPairs user+assistant pairs
            int max = _maxPairs * 2;
            while (_messages.Count > max)
                _messages.RemoveAt(0);
            // Example with maxPairs 20: a 41st message removes the oldest one, and if the new
            // first entry is an assistant reply it goes too, leaving 39.
            while (_messages.Count > 0 && _messages[0].Role == "assistant")
                _messages.RemoveAt(0);
        }
    }
}
