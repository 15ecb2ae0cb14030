using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Matching;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>Gives a model's material names an English reading before matching.
    ///
    /// Each word the lexicon does not recognise is translated once and the answer serves every later
    /// occurrence and run; names holding such words are also translated whole. Translations are kept in
    /// a file in the roaming profile.</summary>
    public sealed class TermTranslator
    {
        /// <summary>One word's translations. A word with no Alternatives was asked and is not translated:
        /// the provider was reached and had no English answer for it.</summary>
        public sealed class Entry
        {
            /// <summary>The language the word was read as, when the provider decides that itself.</summary>
            public string Language { get; set; }
            /// <summary>Up to three English renderings, best first.</summary>
            public List<string> Alternatives { get; set; } = new List<string>();
        }

        /// <summary>
        /// The shape of the cache file. Keys are compared ordinally, so "Beton" and "beton" are
        /// separate entries.
        /// </summary>
        private sealed class Store
        {
            public ConcurrentDictionary<string, Entry> Words { get; set; } = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);
            public ConcurrentDictionary<string, string> Names { get; set; } = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Static, so every instance in the process writes the file one at a time.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Any character outside ASCII. "Dämmung" matches; "Beton" does not.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NonEnglishLetter =
            new System.Text.RegularExpressions.Regex(@"[^\x00-\x7F]", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        private readonly ITranslationProvider _provider;
        private readonly string _file;
        private readonly Store _known;

        /// <summary>
        /// 80 words per batch with three batches in flight puts up to 240 words before the provider
        /// at once.
        /// </summary>
        private const int WordsPerBatch = 80;
        private const int ParallelBatches = 3;

        /// <summary>The translator's language code for a market's ISO 3166-1 alpha-2 code, or null where
        /// no language is set for it.</summary>
        public static string LanguageOf(string market)
        {
            // A null market becomes "" and gets null. Codes are matched ignoring case.
            switch ((market ?? "").ToUpperInvariant())
            {
                case "IS": return "is";
                case "DE": case "AT": case "CH": return "de";
                case "FI": return "fi";
                case "SE": return "sv";
                case "NO": return "nb";
                case "DK": return "da";

                default: return null;
            }
        }

        public TermTranslator(ITranslationProvider provider, string cacheDirectory)
        {
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            var dir = string.IsNullOrEmpty(cacheDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVan")
                : cacheDirectory;
            Directory.CreateDirectory(dir);
            // Changing this file name starts with an empty cache.
            _file = Path.Combine(dir, "TermTranslations_v3.json");
            _known = Load(_file);
            // Earlier runs' translations reach the lexicon at construction, before any
            // PrepareAsync.
            Teach(_known.Words);
            foreach (var tr in _known.Names)
                MaterialTermLexicon.LearnName(tr.Key, tr.Value);
        }

        /// <summary>Translates every word of the names that MaterialTermLexicon does not recognise yet and
        /// that has not been asked about before, then every name not yet translated that holds such a
        /// word. With nonEnglishLettersOnly only words with non-ASCII letters are asked about and no whole
        /// names. A provider failure is logged and leaves the words or names untranslated.</summary>
        public async Task PrepareAsync(IEnumerable<string> names, string language, CalculationLogger logger, CancellationToken ct,
            bool nonEnglishLettersOnly = false)
        {
            var all = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToList();
            // Words shorter than three characters are never asked. A word already in _known counts
            // as asked, even with no alternatives. Each word is asked once, with the first name it
            // appears in as context.
            var words = all
                .SelectMany(n => MaterialAttributeParser.Words(n).Select(w => (Word: w, InName: n)))
                .Where(x => x.Word.Length >= 3 && !MaterialTermLexicon.IsListed(x.Word)
                            && (!nonEnglishLettersOnly || NonEnglishLetter.IsMatch(x.Word))
                            && !_known.Words.ContainsKey(x.Word))
                .GroupBy(x => x.Word, StringComparer.Ordinal).Select(g => g.First()).ToList();
            var whole = nonEnglishLettersOnly ? new List<string>() : all
                .Where(n => !_known.Names.ContainsKey(n) && MaterialAttributeParser.Words(n).Any(w => w.Length >= 3
                            && !MaterialTermLexicon.IsListed(w) && (!nonEnglishLettersOnly || NonEnglishLetter.IsMatch(w))))
                .ToList();
            if (words.Count == 0 && whole.Count == 0) return;

            int translated = 0, failed = 0;
            // Split by position, e.g. 170 words give batches of 80, 80 and 10.
            var batches = words.Select((w, n) => (w, n)).GroupBy(x => x.n / WordsPerBatch, x => x.w).Select(g => g.ToList()).ToList();
            async Task Asking(List<(string Word, string InName)> batch)
            {
                IReadOnlyList<TextTranslation> answers;
                // Cancellation propagates; any other failure only skips this batch.
                try { answers = await _provider.TranslateWordsAsync(batch, language, ct).ConfigureAwait(false); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // one unreachable batch must not stop the other batches
                    logger?.LogWarning("[Translation] " + batch.Count + " word(s) not translated: " + ex.Message);
                    return;
                }
                // Batches finish concurrently, and the counters and entries are updated together
                // under this lock.
                lock (_known)
                {
                    for (int k = 0; k < batch.Count && k < answers.Count; k++)
                    {
                        var a = answers[k];
                        // Stored even when empty, so an untranslated word is not asked again in
                        // later runs.
                        _known.Words[batch[k].Word] = new Entry
                        {
                            Language = a.Language,
                            Alternatives = a.Alternatives.Where(e => (e ?? "").Trim().Length > 0).ToList()
                        };
                        // A word counts as translated only when the lexicon accepted at least one
                        // of its alternatives.
                        if (Teach(_known.Words.Where(p => p.Key == batch[k].Word
                                && p.Value.Alternatives.Any(e => e.Trim().Length > 0)))) translated++; else failed++;
                    }
                }
                // Saved after every batch, so finished batches survive a later failure or
                // cancellation.
                Save();
            }
            // the batches are independent, so up to ParallelBatches of them ask the provider at once
            using (var gate = new SemaphoreSlim(ParallelBatches))
                await Task.WhenAll(batches.Select(async batch =>
                {
                    // Cancellation while waiting throws, and Task.WhenAll passes it on.
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    try { await Asking(batch).ConfigureAwait(false); }
                    finally { gate.Release(); }
                })).ConfigureAwait(false);

            // All names go to the provider in one call, after every word batch has finished.
            if (whole.Count > 0)
                try
                {
                    var answers = await _provider.TranslateNamesAsync(whole, language, ct).ConfigureAwait(false);
                    for (int k = 0; k < whole.Count && k < answers.Count; k++)
                    {
                        // A name with no answer is stored as "", so it is not asked again.
                        var english = answers[k].Alternatives.FirstOrDefault() ?? "";
                        _known.Names[whole[k]] = english;
                        MaterialTermLexicon.LearnName(whole[k], english);
                    }
                    Save();
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    logger?.LogWarning("[Translation] names not translated: " + ex.Message);
                }

            logger?.LogInfo("[Translation] " + translated + " word(s) translated, " + failed + " not, " + whole.Count
                + " name(s) (" + (language ?? "language guessed") + ")");
        }

        /// <summary>Teaches the lexicon the English alternatives of every entry that has any.</summary>
        private static bool Teach(IEnumerable<KeyValuePair<string, Entry>> entries)
        {
            bool any = false;
            foreach (var tr in entries)
            {
                // Words stored with no alternatives teach nothing.
                if (tr.Value?.Alternatives == null || tr.Value.Alternatives.Count == 0) continue;
                any |= MaterialTermLexicon.Learn(tr.Key, tr.Value.Alternatives);
            }
            return any;
        }

        /// <summary>
        /// A missing, unreadable or null file gives an empty store, and everything is asked anew.
        /// </summary>
        private static Store Load(string file)
        {
            try { if (File.Exists(file)) return JsonConvert.DeserializeObject<Store>(File.ReadAllText(file)) ?? new Store(); }
            catch (Exception) { }
            return new Store();
        }

        private void Save()
        {
            // A failed write is ignored; the translations still hold in memory for this run.
            try { lock (FileLock) File.WriteAllText(_file, JsonConvert.SerializeObject(_known, Formatting.Indented)); }
            catch (Exception) { }
        }
    }
}
