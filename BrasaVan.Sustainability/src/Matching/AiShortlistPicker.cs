/*
 * Rates each material's shortlist of database records through an AI model and keeps the verdicts
 * in a JSON cache file. JudgeAsync serves cache hits first. It sends the remaining materials in
 * batches of ten, with at most three calls running at once. Each answer is parsed, and its
 * judgements go into both the result and the shared in-memory cache, which is then saved to disk.
 * The cache key hashes the model, the prompt version, the query fields and the shortlist records
 * in order, so a change to any of them misses the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>
    /// Lets an AI model rate the records of each material's shortlist. Materials are sent in
    /// batches, a few calls at a time, and the verdicts are cached on disk per model and
    /// prompt version.
    /// </summary>
    public sealed class AiShortlistPicker
    {
        /// <summary>
        /// Versions the prompt: cached verdicts of another version are not read.
        /// </summary>
        public const string PromptVersion = "pick-v6";

        /// <summary>Weight of the model's judgement against the rule-based suitability score.</summary>
        public const double AiWeight = 0.6;

        /// <summary>
        /// Materials sent in one call, and the number of calls that run at once.
        /// </summary>
        private const int MaterialsPerCall = 10;
        private const int ParallelCalls = 3;

        /// <summary>
        /// Static, so every picker instance in the process serialises its cache writes through the
        /// same lock.
        /// </summary>
        private static readonly object FileLock = new object();
        private readonly IAiMessages _ai;
        private readonly string _cacheFile;
        /// <summary>
        /// Keyed by the SHA-256 hex of CacheKey. It is filled by Load, read at the start of
        /// JudgeAsync, written after each parsed batch and written out whole by Save.
        /// </summary>
        private readonly ConcurrentDictionary<string, AiJudgement> _cache;

        public AiShortlistPicker(IAiMessages ai, string cacheDirectory)
        {
            _ai = ai ?? throw new ArgumentNullException(nameof(ai));
            // A null or empty directory falls back to a BrasaVan folder under the user's
            // application data.
            var dir = string.IsNullOrEmpty(cacheDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVan")
                : cacheDirectory;
            Directory.CreateDirectory(dir);
            // The file name carries the prompt version, so verdicts of another version sit in
            // another file and are never loaded.
            _cacheFile = Path.Combine(dir, $"AiMatchJudgements_{PromptVersion}.json");
            // Load returns an empty cache when the file is missing or cannot be read.
            _cache = Load(_cacheFile);
        }

        /// <summary>
        /// Part of every cache key, so switching models does not reuse another model's verdicts.
        /// </summary>
        public string Model => _ai.Model;

        /// <summary>Combines the model's fit with the rule-based score.</summary>
        public static double Score(double aiFit, double ruleScore, double bestRuleScore)
            => AiWeight * aiFit + 0.4 * (bestRuleScore > 0d ? ruleScore / bestRuleScore : 0d);

        /// <summary>
        /// The system prompt also carries the registry's picker-scoped rules.
        /// </summary>
        private static readonly string SystemPrompt =
@"You match building materials from a BIM model to records of life-cycle carbon databases (EN 15804 EPDs and generic datasets).

For every material you get: its name exactly as the model wrote it (any language: Icelandic, German, Nordic, English...), with the English alternatives of its words in brackets where a word was translated (choose the sense that fits the element; the alternatives are not all meant), its material class, the element category it sits in, and the market. You also get a numbered list of candidate database records, already filtered to plausible ones, each with its name, a standard name (Class · Form · Grade · Attribute), its declared unit and its database. Where the database states them, a record also carries what it says about itself: ""kind"" (its classification in the database, broad to specific), ""uses"" (where its own declaration says the product is used), ""about"" (its own description of the product) and ""data"" (generic, average or manufacturer-specific dataset).

Rate how well each record represents the material, for up to the 5 best records:
- 1.0: the same product (same material, same form, the grade or class the name states).
- 0.7: the same material and form, a different but reasonable variant (for example a generic record for a branded product).
- 0.4: the right material family but a different product form or use.
- Leave out records that do not represent the material at all.

Judge by what the element is: a window or a glazed door is a window or glazing product, not a glass tile; a wall stud named for steel is a steel stud, not timber; a roof covering named for corrugated steel is a steel sheet, not a pile or a pipe. Read the material name for its product, grade and thickness, and use the element category to tell apart products the name leaves open. Prefer records from the market's own databases when they fit equally well.

Read ""kind"", ""uses"" and ""about"" to learn what a record is when its name is a brand or a product code, and to check that the product fits the element (a record declared for facades is not a floor finish). They are the record's own words and can be loose: they never override a class, grade or product the material's name states, and a record without them is not worse for lacking them.

" + ConsultantRules.Render(ConsultantRules.ScopePicker) + @"

The rules above carry an id in brackets. Name in ""rule"" the id of the rule that decided your ratings most (for example ""K2""), or leave it empty when none applied: the analyst reads it next to your reason.

Answer with JSON only, no prose: an array with one object per material, in the order given:
[{""m"": <material number>, ""fits"": [{""r"": <record number>, ""fit"": <0..1>}], ""rule"": ""<rule id or empty>"", ""reason"": ""<one short sentence>""}]";

        /// <summary>
        /// Maps the index of each item in items to its judgement. Items with no shortlist, and
        /// items whose batch failed, get no entry. Cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        public async Task<Dictionary<int, AiJudgement>> JudgeAsync(IReadOnlyList<AiPickItem> items,
            CalculationLogger logger, CancellationToken ct)
        {
            var result = new Dictionary<int, AiJudgement>();
            var todo = new List<(int idx, string key)>();
            for (int i = 0; i < items.Count; i++)
            {
                // Skipped items neither reach the model nor the cache.
                if (items[i].Shortlist == null || items[i].Shortlist.Count == 0) continue;
                string key = CacheKey(items[i]);
                if (_cache.TryGetValue(key, out var hit)) result[i] = hit;
                else todo.Add((i, key));
            }
            // When every material was cached, no call is made and Save is not run.
            if (todo.Count == 0) return result;

            // Materials left to judge go out in batches of consecutive items.
            var batches = todo.Select((t, n) => (t, n)).GroupBy(x => x.n / MaterialsPerCall)
                .Select(g => g.Select(x => x.t).ToList()).ToList();
            // Caps the calls in flight at ParallelCalls. For example, 25 uncached materials form
            // batches of 10, 10 and 5, and all three run at once.
            using (var gate = new SemaphoreSlim(ParallelCalls))
            {
                var calls = batches.Select(async batch =>
                {
                    // The wait sits outside the try. A cancellation while waiting therefore skips
                    // the finally and does not release a slot it never took.
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        // The user prompt numbers the materials 1 to batch.Count in batch order.
                        // Parse hands back zero-based positions into that same order.
                        string answer = await _ai.CompleteAsync(SystemPrompt,
                            UserPrompt(batch.Select(b => items[b.idx]).ToList()), ct).ConfigureAwait(false);
                        // Each material's shortlist size is passed on so that Parse can drop
                        // record numbers beyond that shortlist.
                        var parsed = Parse(answer, batch.Count, batch.Select(b => items[b.idx].Shortlist.Count).ToList());
                        // Batches finish on different threads, and Dictionary is not safe for
                        // concurrent writes.
                        lock (result)
                        {
                            foreach (var (pos, judgement) in parsed)
                            {
                                // pos is the material's zero-based position within its batch,
                                // which batch maps back to the item index and cache key.
                                result[batch[pos].idx] = judgement;
                                _cache[batch[pos].key] = judgement;
                            }
                        }
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // The batch's materials stay out of the result and the cache, so a later
                        // run asks the model about them again.
                        logger?.LogWarning($"[AI match] {batch.Count} material(s) left to the rules: {ex.Message}");
                    }
                    finally { gate.Release(); }
                }).ToList();
                // Rethrows an OperationCanceledException from any batch after all of them have
                // ended.
                await Task.WhenAll(calls).ConfigureAwait(false);
            }
            // Writes the whole cache, earlier entries included, once all batches are done.
            Save();
            return result;
        }

        /// <summary>
        /// Serialises the batch as one compact JSON array under a "MATERIALS" header. Null fields
        /// are omitted, so absent values and records without a kind, uses, about or data simply do
        /// not appear.
        /// </summary>
        private static string UserPrompt(List<AiPickItem> batch)
        {
            // m starts at 1 and is the number the model must echo back in "m".
            var materials = batch.Select((item, m) => new
            {
                m = m + 1,
                name = Readable(item.Query.MaterialName),
                materialClass = item.Query.MaterialClass,
                category = item.Query.Category,
                market = item.Query.Market,
                records = Records(item.Shortlist)
            });
            return "MATERIALS\n" + JsonConvert.SerializeObject(materials, Formatting.None,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// The records shown to the model carry what they say about themselves: the
        /// classification path, the declared uses and the description, the last two clipped.
        /// Uses and descriptions are left out when no record carries them, or when several
        /// records carry one and the same text.
        /// </summary>
        internal static List<object> Records(IReadOnlyList<MaterialData> shortlist)
        {
            // True when exactly one record has a non-blank applicability, or when the non-blank
            // texts differ ignoring case. Three records that all read "Facades" give a count of 3
            // but only 1 distinct text, so uses is left out for every record.
            bool uses = shortlist.Select(r => r.Applicability).Count(t => !string.IsNullOrWhiteSpace(t)) == 1
                        || shortlist.Select(r => r.Applicability).Where(t => !string.IsNullOrWhiteSpace(t))
                            .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            // Descriptions follow the same rule as applicability.
            bool about = shortlist.Select(r => r.Description).Count(t => !string.IsNullOrWhiteSpace(t)) == 1
                         || shortlist.Select(r => r.Description).Where(t => !string.IsNullOrWhiteSpace(t))
                             .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            return shortlist.Select((r, i) => (object)new
            {
                // One-based and in shortlist order. Parse takes the model's "r" back to a
                // zero-based index into this same shortlist.
                r = i + 1,
                dataset = r.Name,
                code = Catalog.RecordKeys.Key(r).CanonicalName,
                unit = r.CarbonUnit,
                source = r.Source,
                kind = string.IsNullOrWhiteSpace(r.ClassificationPath) ? null : r.ClassificationPath,
                uses = uses ? RecordContextText.Clip(r.Applicability, MaxContextChars) : null,
                about = about ? RecordContextText.Clip(r.Description, MaxContextChars) : null,
                data = DataLabel(r)
            }).ToList();
        }

        /// <summary>
        /// The longest uses or description text sent for a record.
        /// </summary>
        internal const int MaxContextChars = 160;

        /// <summary>
        /// The record's dataset kind; an average or representative dataset whose name names a
        /// producer is labelled as that producer's.
        /// </summary>
        internal static string DataLabel(MaterialData r)
        {
            // Also covers a null record. The null result is dropped from the prompt by the
            // serializer settings.
            if (string.IsNullOrWhiteSpace(r?.DatasetKind)) return null;
            string dataset = r.DatasetKind.Trim();
            // Only datasets whose kind begins with "average" or "representative" are checked for a
            // producer in the record name.
            string producer = dataset.StartsWith("average", StringComparison.OrdinalIgnoreCase)
                   || dataset.StartsWith("representative", StringComparison.OrdinalIgnoreCase)
                ? QualityLadder.ProducerNamedIn(r.Name) : null;
            // For example, a kind "average" whose name names producer P becomes "average of one
            // producer (P)".
            return producer == null ? dataset : $"{dataset} of one producer ({producer})";
        }

        /// <summary>
        /// The name with the English alternatives of its words in brackets; duplicates stand
        /// once. All the alternatives of a word are sent, not the first one only: the model
        /// takes the sense that fits the element.
        /// </summary>
        internal static string Readable(string name)
        {
            // The words of the name are expanded to all their alternatives, blanks are dropped,
            // and duplicates are removed ignoring case.
            var words = MaterialAttributeParser.Words(name)
                .SelectMany(w => MaterialTermLexicon.Alternatives(w))
                .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var notes = new List<string>();
            string whole = MaterialTermLexicon.NameTranslation(name);
            if (whole != null) notes.Add(whole); // the whole name also translates
            if (words.Count > 0) notes.Add(string.Join(" / ", words));
            // For a whole-name translation T and word alternatives a and b, the result is "name
            // (T; a / b)". With neither, the name is sent unchanged.
            return notes.Count == 0 ? name : $"{name} ({string.Join("; ", notes)})";
        }

        /// <summary>
        /// Returns zero-based batch positions with their judgements. When no answer array is found
        /// it throws FormatException, which JudgeAsync logs.
        /// </summary>
        internal static List<(int, AiJudgement)> Parse(string answer, int batchSize, IReadOnlyList<int> shortlistSizes)
        {
            var out_ = new List<(int, AiJudgement)>();
            var json = AnswerArray(answer)
                       ?? throw new FormatException("the AI answer holds no JSON array of materials");
            foreach (var entry in json.OfType<JObject>())
            {
                // A missing "m" becomes 0 and is skipped by the range check.
                int m = (int?)entry["m"] ?? 0;
                // Material numbers outside 1 to batchSize are ignored.
                if (m < 1 || m > batchSize) continue;
                // Rule keeps only ids that belong to picker-scope rules, or null.
                var judgement = new AiJudgement { Reason = (string)entry["reason"], Rule = ConsultantRules.NamedRules((string)entry["rule"], ConsultantRules.ScopePicker) };
                var fits = entry["fits"] as JArray ?? new JArray();
                int entries = 0;
                foreach (var f in fits.OfType<JObject>())
                {
                    // Counts every fit object, valid or not, so that the check below can tell an
                    // empty "fits" from a rejected one.
                    entries++;
                    int r = (int?)f["r"] ?? 0;
                    double fit = (double?)f["fit"] ?? -1;
                    // A missing or out-of-range record number, or a fit outside 0 to 1, drops that
                    // entry.
                    if (r < 1 || r > shortlistSizes[m - 1] || fit < 0 || fit > 1) continue;
                    // Fits is keyed by zero-based record index, so a repeated record number keeps
                    // its last fit.
                    judgement.Fits[r - 1] = fit;
                }
                // If every fit was rejected, the material is dropped rather than cached as a
                // verdict of no match. An empty "fits" array is kept as a judgement that no record
                // represents the material. For example, {r: 7, fit: 0.9} on a 5-record shortlist
                // gives entries 1 and no fits, so the material is skipped.
                if (entries > 0 && judgement.Fits.Count == 0) continue;
                // A material number that appears twice is added twice, and the later one
                // overwrites the earlier in JudgeAsync.
                out_.Add((m - 1, judgement));
            }
            return out_;
        }

        /// <summary>
        /// The answer's JSON array of materials, even when the model puts a preamble with
        /// brackets of its own before it: every '[' is tried, and the last array that holds
        /// material objects wins.
        /// </summary>
        internal static JArray AnswerArray(string answer)
        {
            JArray chosen = null;
            string text = answer ?? "";
            // Every '[' is tried, including nested ones such as the "fits" arrays. Those hold no
            // objects with "m", so they are never chosen.
            for (int open = text.IndexOf('['); open >= 0; open = text.IndexOf('[', open + 1))
            {
                try
                {
                    // Starts reading at this bracket and loads only the array that begins there.
                    // Text after it is not read.
                    using (var reader = new JsonTextReader(new StringReader(text.Substring(open))))
                    {
                        var array = JArray.Load(reader);
                        // A later qualifying array replaces an earlier one.
                        if (array.OfType<JObject>().Any(o => o["m"] != null)) chosen = array;
                    }
                }
                catch (JsonException) { }
            }
            // Null when no array held a material object.
            return chosen;
        }

        private string CacheKey(AiPickItem item)
        {
            var q = item.Query;
            // The control characters separate fields and records. Each record counts by source
            // plus identifier, or by name when the identifier is null. The shortlist's order is
            // part of the key, which keeps the cached zero-based record indices aligned with the
            // shortlist.
            return Hash(string.Join("\u0001", new[] { Model, PromptVersion, q.Market, q.MaterialClass, q.MaterialName,
                q.Category, string.Join("\u0002", item.Shortlist.Select(r => r.Source + "|" + (r.RecordIdentifier ?? r.Name))) }));
        }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // 64 uppercase hex characters.
                return BitConverter.ToString(bytes).Replace("-", "");
            }
        }

        private static ConcurrentDictionary<string, AiJudgement> Load(string file)
        {
            try
            {
                // A corrupt file or a read error is swallowed, and the picker starts with an empty
                // cache.
                if (File.Exists(file))
                    return new ConcurrentDictionary<string, AiJudgement>(
                        JsonConvert.DeserializeObject<Dictionary<string, AiJudgement>>(File.ReadAllText(file))
                        ?? new Dictionary<string, AiJudgement>());
            }
            catch (Exception) { }
            return new ConcurrentDictionary<string, AiJudgement>();
        }

        private void Save()
        {
            try
            {
                // A failed write is swallowed, and the verdicts stay only in memory for this
                // instance.
                lock (FileLock) { File.WriteAllText(_cacheFile, JsonConvert.SerializeObject(_cache)); }
            }
            catch (Exception) { }
        }
    }
}
