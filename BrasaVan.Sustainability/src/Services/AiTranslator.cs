/*
 * Turns batches of words or whole material names into English by sending each batch of up to 80
 * items to the IAiMessages model with a fixed instruction prompt and reading a JSON array back.
 * Word answers are matched to their words by text, and name answers are matched to their names by
 * position. ParseArray cuts the array out of the free-form reply before parsing it. When no call
 * throws, each input item yields exactly one TextTranslation, in input order, so callers can pair
 * results with inputs by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>Translates words and names through an AI model. Each call carries a whole batch of words
    /// or names rather than one at a time, and the model is asked for up to three English alternatives
    /// per word.</summary>
    public sealed class AiTranslator : ITranslationProvider
    {
        /// <summary>How many words or names one call carries.</summary>
        private const int WordsPerCall = 80;

        private readonly IAiMessages _ai;

        /// <summary>
        /// The prompt asks for objects keyed "w", "lang" and "en", and TranslateWordsAsync reads
        /// exactly those keys, so a key renamed here must be renamed there too.
        /// </summary>
        private const string WordsPrompt =
"You translate words from building material names in BIM models and EPD databases into English " +
"construction terms, for matching to life-cycle carbon database records. For each word give up to 3 " +
"English alternatives in the building-material sense, best first: the material or product the word names " +
"in construction, never a general-language sense. Use the name it comes from for context. If the word is " +
"already English, or is a code, brand or number, give an empty list. Answer JSON only, one object per " +
"word in the order given: [{\"w\": <word>, \"lang\": <ISO 639-1 code>, \"en\": [<up to 3>]}]";
        private const string NamesPrompt =
"You translate building material names from BIM models into English construction terms, keeping codes, " +
"numbers and units as they are. If a name is already English, repeat it. Answer JSON only, one string per " +
"name in the order given: [<english>, ...]";

        public AiTranslator(IAiMessages ai)
        {
            _ai = ai ?? throw new ArgumentNullException(nameof(ai));
        }

        public async Task<IReadOnlyList<TextTranslation>> TranslateWordsAsync(
            IReadOnlyList<(string Word, string InName)> words, string marketLanguage, CancellationToken ct)
        {
            var result = new List<TextTranslation>();
            // For example, 170 words give batches starting at 0, 80 and 160, holding 80, 80 and 10
            // words, and each batch is its own model call.
            for (int start = 0; start < words.Count; start += WordsPerCall)
            {
                var batch = words.Skip(start).Take(WordsPerCall).ToList();
                // Each word is sent with the name it came from as "name", so the model has that
                // name for context. A null market language is sent as "unknown".
                var user = "Market language: " + (marketLanguage ?? "unknown") + ".\nWORDS\n"
                    + JsonConvert.SerializeObject(batch.Select(x => new { w = x.Word, name = x.InName }));
                var answer = await _ai.CompleteAsync(WordsPrompt, user, ct).ConfigureAwait(false);
                var array = ParseArray(answer);
                // Answers are indexed by their "w" text rather than by position, so a reordered or
                // shortened reply still lands on the right words. For duplicate words the first
                // object wins, and an object without "w" is filed under the empty string.
                var byWord = array.OfType<JObject>()
                    .GroupBy(o => (string)o["w"] ?? "")
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                foreach (var x in batch)
                {
                    var t = new TextTranslation();
                    // A word the model left out still gets a TextTranslation, but with a null
                    // Language and no alternatives.
                    if (byWord.TryGetValue(x.Word, out var o))
                    {
                        t.Language = (string)o["lang"];
                        // Alternatives are trimmed, de-duplicated ignoring case, and stripped of
                        // blanks and of the word itself, then capped at three. For "Beton", the
                        // list ["Concrete", "concrete ", "Beton"] yields just ["Concrete"]. A
                        // missing or non-array "en" counts as empty.
                        t.Alternatives = ((o["en"] as JArray ?? new JArray()))
                            .Select(e => ((string)e ?? "").Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                            .Where(e => e.Length > 0 && !string.Equals(e, x.Word, StringComparison.OrdinalIgnoreCase))
                            .Take(3).ToList();
                    }
                    result.Add(t);
                }
            }
            return result;
        }

        public async Task<IReadOnlyList<TextTranslation>> TranslateNamesAsync(
            IReadOnlyList<string> names, string marketLanguage, CancellationToken ct)
        {
            var result = new List<TextTranslation>();
            for (int start = 0; start < names.Count; start += WordsPerCall)
            {
                var batch = names.Skip(start).Take(WordsPerCall).ToList();
                var user = "Market language: " + (marketLanguage ?? "unknown") + ".\nNAMES\n" + JsonConvert.SerializeObject(batch);
                var answer = await _ai.CompleteAsync(NamesPrompt, user, ct).ConfigureAwait(false);
                var array = ParseArray(answer);
                // Answers pair with names by position only. A missing entry or a non-string token
                // gives no alternatives, and extra entries are ignored. Language is the market
                // language as given, which may be null.
                for (int i = 0; i < batch.Count; i++)
                    result.Add(new TextTranslation
                    {
                        Language = marketLanguage,
                        Alternatives = i < array.Count && array[i].Type == JTokenType.String
                            ? new List<string> { (string)array[i] } : new List<string>()
                    });
            }
            return result;
        }

        private static JArray ParseArray(string answer)
        {
            // the array is cut out of the answer before it is parsed, so stray text around it does no harm
            int open = (answer ?? "").IndexOf('[');
            int close = (answer ?? "").LastIndexOf(']');
            // A null or bracketless reply, or one where the last "]" comes before the first "[",
            // throws here. That exception, like one from the model call, ends the whole translate
            // call, so earlier batches' results are lost too.
            if (open < 0 || close <= open) throw new FormatException("the AI answer holds no JSON array");
            // The length close - open + 1 keeps both brackets in the parsed text.
            return JArray.Parse(answer.Substring(open, close - open + 1));
        }
    }
}
