/*
 * Defines TextTranslation, the per-item result used by both translation providers, and a provider
 * that calls the Azure Translator REST API through one shared HttpClient. Names get a single plain
 * translation each. Words collect up to three alternatives in a fixed order: first the translation
 * from the market language, then the translation from the detected language when detection is
 * confident and not English, then dictionary senses by falling confidence. Add guards every
 * insertion, while TranslateAsync and PostAsync handle batching and the HTTP exchange. Results
 * line up with the input by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// One result per input item. Language may be null when unknown, and Alternatives holds English
    /// renderings best first, or is empty when none was found.
    /// </summary>
    public sealed class TextTranslation
    {
        public string Language { get; set; }
        public List<string> Alternatives { get; set; } = new List<string>();
    }

    /// <summary>Translates through the Azure Translator REST API. When the market language is known, the
    /// dictionary endpoint adds its senses of each word after the plain translations.</summary>
    public sealed class AzureTranslator : ITranslationProvider
    {
        /// <summary>
        /// A single static client serves every instance and call, so connections are reused across
        /// requests.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // detection below this is guesswork and the lexicon word stands on its own
        public const double MinDetection = 0.9;
        // dictionary entries below this confidence are left out
        public const double MinDictionary = 0.3;

        private readonly string _endpoint;
        private readonly string _key;
        private readonly string _region;

        /// <param name="key">Azure Translator resource key</param>
        /// <param name="region">resource region, needed for global resources ("global")</param>
        /// <param name="endpoint">global endpoint by default; regional resources use "https://api-eur.cognitive.microsofttranslator.com" etc.</param>
        public AzureTranslator(string key, string region, string endpoint = "https://api.cognitive.microsofttranslator.com")
        {
            _key = key;
            _region = region;
            // The trailing slash is removed because every path appended later begins with "/".
            _endpoint = endpoint.TrimEnd('/');
        }

        public async Task<IReadOnlyList<TextTranslation>> TranslateNamesAsync(
            IReadOnlyList<string> names, string marketLanguage, CancellationToken ct)
        {
            // Names are translated with the market language as the source, or with auto-detection
            // when it is null. A missing translation text gives an empty list.
            var given = await TranslateAsync(names, marketLanguage, ct).ConfigureAwait(false);
            return given.Select(g => new TextTranslation
            {
                Language = marketLanguage,
                Alternatives = g.English != null ? new List<string> { g.English } : new List<string>()
            }).ToList();
        }

        public async Task<IReadOnlyList<TextTranslation>> TranslateWordsAsync(
            IReadOnlyList<(string Word, string InName)> items, string marketLanguage, CancellationToken ct)
        {
            var words = items.Select(x => x.Word).ToList();
            // One result per word is created up front, so the passes below can fill result[i] by
            // index.
            var result = words.Select(_ => new TextTranslation { Language = marketLanguage }).ToList();

            // two reads per word: one from the market language, when it is known, and one from the
            // language the service detects in the text itself
            var fromMarket = marketLanguage != null
                ? await TranslateAsync(words, marketLanguage, ct).ConfigureAwait(false) : null;
            // The detection pass always runs, even when a market language is known. Both passes
            // return one entry per word in order, and the loop below relies on that.
            var detected = await TranslateAsync(words, null, ct).ConfigureAwait(false);

            for (int i = 0; i < words.Count; i++)
            {
                if (fromMarket != null)
                    Add(result[i], fromMarket[i].English, words[i]);
                // A word detected as German with score 0.95 adds its translation, but at 0.85, or
                // when detected as English, it adds nothing. Because Add caps the list at three
                // and runs in this order, market-language translations take precedence over
                // detected ones.
                if (detected[i].Detection >= MinDetection && detected[i].Language != "en")
                    Add(result[i], detected[i].English, words[i]);

                // without a market language, the detected language counts only when the detection is clear
                if (fromMarket == null)
                    result[i].Language = detected[i].Detection >= MinDetection ? detected[i].Language : null;
            }

            // the dictionary needs a source language, so it only runs when the market language is known
            if (marketLanguage != null)
            for (int start = 0; start < words.Count; start += 10)
            {
                // Dictionary lookups go in groups of 10 words, and start + k maps each answer back
                // to its word in result.
                var batch = words.Skip(start).Take(10).ToList();
                Newtonsoft.Json.Linq.JArray answer;
                // Only an HttpRequestException ends the dictionary step. The break skips every
                // remaining group but keeps the senses that earlier groups already added.
                try
                {
                    answer = await PostAsync(
                        "/dictionary/lookup?api-version=3.0&from=" + marketLanguage + "&to=en", batch, ct).ConfigureAwait(false);
                }
                catch (HttpRequestException)
                {
                    // the translations above stand without the dictionary
                    break;
                }

                // Senses below MinDictionary are dropped, and a missing confidence counts as 0.
                // The rest are added by falling confidence, so confidences 0.6, 0.2 and 0.4 add
                // the 0.6 sense and then the 0.4 one. A word that already holds two alternatives
                // takes at most one sense.
                for (int k = 0; k < answer.Count && k < batch.Count; k++)
                    foreach (var sense in (answer[k]?["translations"] as Newtonsoft.Json.Linq.JArray
                                           ?? new Newtonsoft.Json.Linq.JArray())
                             .Where(t => ((double?)t["confidence"]).GetValueOrDefault() >= MinDictionary)
                             .OrderByDescending(t => ((double?)t["confidence"]).GetValueOrDefault()))
                        Add(result[start + k], (string)sense["displayTarget"], batch[k]);
            }
            return result;
        }

        private static void Add(TextTranslation t, string english, string original)
        {
            // The cap of three is checked first, so a full list ignores anything further,
            // including blank text.
            if (string.IsNullOrWhiteSpace(english) || t.Alternatives.Count >= 3) return;
            // A translation equal to the word itself, ignoring case and surrounding spaces, adds
            // no information and is dropped.
            if (string.Equals(english.Trim(), original, StringComparison.OrdinalIgnoreCase)) return;
            if (t.Alternatives.Any(a => string.Equals(a, english, StringComparison.OrdinalIgnoreCase))) return;
            // Alternatives are stored trimmed.
            t.Alternatives.Add(english.Trim());
        }

        private async Task<List<(string English, string Language, double Detection)>> TranslateAsync(
            IReadOnlyList<string> texts, string from, CancellationToken ct)
        {
            var result = new List<(string, string, double)>();
            // With a null source, the service detects each text's language itself and reports it
            // per item.
            var query = "/translate?api-version=3.0&to=en" + (from != null ? "&from=" + from : "");
            // Texts go in requests of 500, and each answer's items are appended in the order the
            // response lists them.
            for (int start = 0; start < texts.Count; start += 500)
            {
                var answer = await PostAsync(query, texts.Skip(start).Take(500).ToList(), ct).ConfigureAwait(false);
                // Each item yields its first translation text, the detected language (or the given
                // source when none is reported) and the detection score. The score defaults to 1.0
                // when no detection is reported, so a given source language always passes
                // MinDetection.
                foreach (var item in answer)
                    result.Add((
                        (string)item["translations"]?[0]?["text"],
                        (string)item["detectedLanguage"]?["language"] ?? from,
                        (double?)item["detectedLanguage"]?["score"] ?? 1.0));
            }
            return result;
        }

        private async Task<Newtonsoft.Json.Linq.JArray> PostAsync(string path, IReadOnlyList<string> texts, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, _endpoint + path))
            {
                req.Headers.Add("Ocp-Apim-Subscription-Key", _key);
                // The region header is sent only when a region was configured.
                if (!string.IsNullOrEmpty(_region))
                    req.Headers.Add("Ocp-Apim-Subscription-Region", _region);
                // The body is a JSON array of {"Text": ...} objects, one per input text.
                req.Content = new StringContent(
                    Newtonsoft.Json.JsonConvert.SerializeObject(texts.Select(t => new { Text = t })),
                    Encoding.UTF8, "application/json");
                using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A non-success status becomes an HttpRequestException carrying the status
                    // code and at most 200 characters of the body. This is the exception type the
                    // dictionary step catches.
                    if (!resp.IsSuccessStatusCode)
                        throw new HttpRequestException(
                            "Translator failed (" + (int)resp.StatusCode + "): " + body.Substring(0, Math.Min(200, body.Length)));
                    // A successful body must be a JSON array, because JArray.Parse throws on any
                    // other shape.
                    return Newtonsoft.Json.Linq.JArray.Parse(body);
                }
            }
        }
    }
}
