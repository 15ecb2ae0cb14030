using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// The registry of consultant rules, maintained as data (the embedded
    /// Resources/consultant_rules.json) so that the prompts which embed them read one source.
    /// </summary>
    public static class ConsultantRules
    {
        private const string ResourceName = "BrasaVan.Sustainability.Resources.consultant_rules.json";

        /// <summary>
        /// Loaded once on first use. Lazy keeps a load exception, so a missing resource fails every
        /// later access too, including building the picker's system prompt.
        /// </summary>
        private static readonly Lazy<List<Rule>> All = new Lazy<List<Rule>>(Load);

        private static List<Rule> Load()
        {
            using (var stream = typeof(ConsultantRules).Assembly.GetManifestResourceStream(ResourceName))
            {
                // A build without the embedded resource fails here rather than rendering an empty
                // rule block.
                if (stream == null) throw new InvalidOperationException($"Embedded resource {ResourceName} is missing.");
                using (var reader = new StreamReader(stream))
                    return Prepare(JsonConvert.DeserializeObject<RulesFile>(reader.ReadToEnd())?.Rules);
            }
        }

        /// <summary>
        /// Drops null rules and rules missing an id, title, text or source. Code and scope are
        /// optional, and a null list gives no rules.
        /// </summary>
        internal static List<Rule> Prepare(IEnumerable<Rule> rules) =>
            (rules ?? Enumerable.Empty<Rule>()).Where(r => r != null && !string.IsNullOrWhiteSpace(r.Id)
                && !string.IsNullOrWhiteSpace(r.Title) && !string.IsNullOrWhiteSpace(r.Text)
                && !string.IsNullOrWhiteSpace(r.Source)).ToList();

        public static IReadOnlyList<Rule> Rules => All.Value;

        public const string ScopeLegacy = "legacy";
        public const string ScopePicker = "picker";

        /// <summary>
        /// A rule without a scope belongs to no audience. Scope names match case-insensitively.
        /// </summary>
        public static IReadOnlyList<Rule> ForScope(string scope) =>
            All.Value.Where(r => r.Scope != null && r.Scope.Contains(scope, StringComparer.OrdinalIgnoreCase)).ToList();

        /// <summary>The rules of one audience as the plain text block a system prompt embeds.</summary>
        public static string Render(string scope) => Render(ForScope(scope), withIds: scope == ScopePicker);

        /// <summary>
        /// Only the picker scope shows ids, e.g. "- Title (K2): text", because its prompt asks the
        /// model to name one.
        /// </summary>
        internal static string Render(IEnumerable<Rule> rules, bool withIds) =>
            string.Join("\n", rules.Select(r => withIds ? $"- {r.Title} ({r.Id}): {r.Text}" : $"- {r.Title}: {r.Text}"));

        public static IReadOnlyList<string> Ids(string scope) => ForScope(scope).Select(r => r.Id).ToList();

        /// <summary>
        /// The ids an answer names for the rules that decided it ("K1, A2"), or nothing when none
        /// is named or the named ids are not rules of the scope.
        /// </summary>
        public static string NamedRules(string answer, string scope)
        {
            if (string.IsNullOrWhiteSpace(answer)) return null;
            var allowed = new HashSet<string>(Ids(scope), StringComparer.OrdinalIgnoreCase);
            // "k1 (A2)." splits into "k1" and "(A2).", and these trim to "K1" and "A2". Ids come
            // back upper-cased and only if they belong to the scope.
            var named = answer.Split(new[] { ',', ';', ' ', '/', '+', '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim().Trim('.', '(', ')').ToUpperInvariant())
                .Where(allowed.Contains).Distinct().ToList();
            return named.Count == 0 ? null : string.Join(", ", named);
        }

        public sealed class Rule
        {
            [JsonProperty("id")] public string Id { get; set; }
            [JsonProperty("title")] public string Title { get; set; }
            [JsonProperty("scope")] public List<string> Scope { get; set; }
            [JsonProperty("code")] public string Code { get; set; }
            [JsonProperty("text")] public string Text { get; set; }
            [JsonProperty("source")] public string Source { get; set; }
        }

        private sealed class RulesFile
        {
            [JsonProperty("rules")] public List<Rule> Rules { get; set; }
        }
    }
}
