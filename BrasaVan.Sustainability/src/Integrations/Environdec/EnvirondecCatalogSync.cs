using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BrasaVan.Sustainability.Contracts.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// Builds and refreshes the EPD catalogue: every registered EPD in the Environdec register, mapped
    /// product-by-product into <see cref="MaterialData"/> and cached with its version stamp so later runs
    /// fetch almost nothing.
    /// </summary>
    public sealed class EnvirondecCatalogSync
    {
        /// <summary>How often the whole register is re-listed, not just its watermark — the list is the only witness to removals.</summary>
        public static readonly TimeSpan FullListInterval = TimeSpan.FromDays(7);

        private readonly EnvirondecApiClient _api;
        private readonly ILogger _logger;
        private readonly int _concurrency;
        private readonly int _batchSize;
        private readonly Func<DateTime> _utcNow;

        public EnvirondecCatalogSync(EnvirondecApiClient api, ILogger logger = null, int concurrency = 4, int batchSize = 200, Func<DateTime> utcNow = null)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _logger = logger ?? NullLogger.Instance;
            // Clamped to at least 1, because a semaphore with no slots would never let a fetch
            // through.
            _concurrency = Math.Max(1, concurrency);
            // Clamped to at least 1, because a batch size of 0 would leave the batch loop stepping
            // by nothing and never ending.
            _batchSize = Math.Max(1, batchSize);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Run one sync pass over <paramref name="catalog"/>. The caller owns loading and saving it; the
        /// supplied <paramref name="checkpoint"/> is awaited after every batch of fetched EPDs, so a
        /// crash or a powered-off session loses no finished batch.
        /// </summary>
        /// <param name="maxFetches">Optional cap on EPDs fetched in this run (a safety net for unattended use); the rest are picked up next run.</param>
        public async Task<EnvirondecSyncReport> RunAsync(EnvirondecCatalog catalog, CancellationToken ct, int? maxFetches = null, Func<Task> checkpoint = null)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            var now = _utcNow();
            // A full list is due when there is no stamp or no watermark yet, or when the last full
            // list is older than FullListInterval. For example, a full list 8 days ago makes this
            // run full.
            var full = catalog.LastFullListUtc == null || catalog.Watermark == null || (now - catalog.LastFullListUtc.Value) > FullListInterval;

            var report = new EnvirondecSyncReport { FullList = full };

            // A full list asks from the start; an incremental run asks only from the stored
            // watermark.
            var list = await _api.ListAllAsync(full ? null : catalog.Watermark, 5000, ct, null).ConfigureAwait(false);
            if (list.Status != EnvirondecFetchStatus.Ok)
            {
                report.Error = "EPD list: " + list.Message;
                _logger.LogWarning("Environdec sync could not read the EPD list: {Message}", list.Message);
                return report;
            }

            var truncated = await ProcessAsync(catalog, list.Value, full, retryFailed: true, report, maxFetches, checkpoint, now, ct).ConfigureAwait(false);

            if (!truncated)
            {
                // Only a run that reached the end of its work may move the watermark or stamp the full
                // list: a capped run must be re-done next time, or the EPDs it skipped would never be
                // fetched.
                if (list.Value.Count > 0)
                {
                    // Guarded by the Count check because Max throws on an empty sequence.
                    var newest = list.Value.Max(r => r.UpdatedAt);
                    // The watermark only ever moves forward.
                    if (catalog.Watermark == null || newest > catalog.Watermark) catalog.Watermark = newest;
                }
                if (full) catalog.LastFullListUtc = now;
            }

            report.Completed = !truncated;
            report.MaterialsInCatalog = catalog.AllMaterials(null).Count(); // after this run, not before it
            _logger.LogInformation("Environdec sync: {Report}", report.ToString());
            return report;
        }

        /// <summary>
        /// Fetch and absorb exactly the EPDs named in <paramref name="rows"/>, bypassing the full-list and
        /// watermark decisions <see cref="RunAsync"/> makes.
        /// </summary>
        public async Task<EnvirondecSyncReport> RunOnRowsAsync(EnvirondecCatalog catalog, IReadOnlyList<EnvirondecSearchRow> rows, CancellationToken ct, int? maxFetches = null, Func<Task> checkpoint = null)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            var report = new EnvirondecSyncReport();
            // A null row list counts as empty. Failed entries outside the rows are not swept,
            // because retryFailed is false.
            var truncated = await ProcessAsync(catalog, rows ?? Array.Empty<EnvirondecSearchRow>(), full: false, retryFailed: false, report, maxFetches, checkpoint, _utcNow(), ct).ConfigureAwait(false);

            report.Completed = !truncated;
            report.MaterialsInCatalog = catalog.AllMaterials(null).Count();
            return report;
        }

        /// <summary>
        /// The body shared by <see cref="RunAsync"/> and <see cref="RunOnRowsAsync"/>: decide which
        /// listed EPDs are stale, fetch and absorb them in batches, checkpointing as it goes.
        /// </summary>
        /// <returns>Whether the work was cut short by <paramref name="maxFetches"/>.</returns>
        private async Task<bool> ProcessAsync(EnvirondecCatalog catalog, IReadOnlyList<EnvirondecSearchRow> rows, bool full, bool retryFailed, EnvirondecSyncReport report, int? maxFetches, Func<Task> checkpoint, DateTime now, CancellationToken ct)
        {
            // One key per EPD. Each appears on one row per category link — an EPD catalogued under
            // three categories comes back three times — so group, and keep every category any of
            // them named.
            var epds = rows.GroupBy(r => r.RegistrationNumber)
                .Select(g => new
                {
                    Number = g.Key,
                    Latest = g.OrderByDescending(r => r.UpdatedAt).First(),
                    Categories = g.Select(r => r.ProductCategoryName).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList(),
                })
                .ToList();
            // This counts distinct EPDs, not rows.
            report.ListedEpds = epds.Count;

            // What needs a (re)fetch: anything new or changed in the list, plus anything whose last
            // outcome is not final — without this a failed one would never be retried once its
            // updated_at stops moving.
            var toFetch = new List<(int Number, DateTime UpdatedAt, List<string> Categories)>();
            var listed = new HashSet<int>();
            foreach (var e in epds)
            {
                listed.Add(e.Number);
                // Any status other than Registered (case ignored) drops the entry and skips
                // fetching it.
                if (!string.Equals(e.Latest.Status, "Registered", StringComparison.OrdinalIgnoreCase))
                {
                    if (catalog.Entries.Remove(e.Number)) report.Removed++;
                    continue;
                }

                // The entry is left alone only if its stamp is unchanged and its outcome is final.
                // The same stamp with a non-final outcome is fetched again.
                if (catalog.Entries.TryGetValue(e.Number, out var have) && have.UpdatedAt == e.Latest.UpdatedAt && EnvirondecOutcome.IsFinal(have.Outcome))
                {
                    report.Unchanged++;
                    continue;
                }
                toFetch.Add((e.Number, e.Latest.UpdatedAt, e.Categories));
            }

            if (full)
            {
                // On a full list, anything in the catalogue that is not listed as Registered is
                // dropped. Entries already removed above are gone by now, so nothing is counted
                // twice.
                var registered = new HashSet<int>(epds.Where(e => string.Equals(e.Latest.Status, "Registered", StringComparison.OrdinalIgnoreCase)).Select(e => e.Number));
                foreach (var gone in catalog.Entries.Keys.Where(k => !registered.Contains(k)).ToList())
                {
                    catalog.Entries.Remove(gone);
                    report.Removed++;
                }
            }

            // Sweep up what the catalogue has promised to come back to but the list did not name.
            // ServerError entries are left to the next full list rather than fetched on every run.
            foreach (var kv in catalog.Entries.Where(kv => retryFailed && !EnvirondecOutcome.IsFinal(kv.Value.Outcome)).ToList())
                if (!listed.Contains(kv.Key) && (full || kv.Value.Outcome != "ServerError"))
                    toFetch.Add((kv.Key, kv.Value.UpdatedAt, kv.Value.Categories ?? new List<string>()));

            // Newest first, so a capped run spends its budget on what is most likely to matter.
            toFetch = toFetch.OrderByDescending(t => t.UpdatedAt).ToList();

            // Truncated only when strictly more is pending than the cap. With a cap of 100 and 100
            // pending, the run counts as complete. With a cap of 0, nothing is fetched.
            var truncated = maxFetches != null && toFetch.Count > maxFetches.Value;
            if (truncated) toFetch = toFetch.Take(maxFetches.Value).ToList();

            // The semaphore bounds concurrent requests; the batch size bounds how much work a
            // checkpoint can lose.
            using (var gate = new SemaphoreSlim(_concurrency))
            {
                for (var i = 0; i < toFetch.Count; i += _batchSize)
                {
                    // Cancellation is honoured only between batches, so every finished batch has
                    // already been checkpointed.
                    ct.ThrowIfCancellationRequested();
                    // For example, 450 items with a batch size of 200 give batches of 200, 200 and
                    // 50.
                    var batch = toFetch.Skip(i).Take(_batchSize).ToList();

                    // The fetches only build entries. The catalogue and report are changed after
                    // WhenAll, one result at a time, so the dictionary is never written to
                    // concurrently.
                    var results = await Task.WhenAll(batch.Select(async item =>
                    {
                        await gate.WaitAsync(ct).ConfigureAwait(false);
                        try { return await FetchOneAsync(item.Number, item.UpdatedAt, item.Categories, now, ct).ConfigureAwait(false); }
                        finally { gate.Release(); }
                    })).ConfigureAwait(false);

                    foreach (var (number, entry) in results)
                    {
                        report.Fetched++;
                        if (entry == null)
                        {
                            // A null entry means the register answered NotFound.
                            if (catalog.Entries.Remove(number)) report.Removed++;
                            Count(report.Outcomes, "Gone");
                            continue;
                        }

                        catalog.Entries[number] = entry;
                        Count(report.Outcomes, entry.Outcome);
                        if (entry.Outcome == "Skipped") Count(report.SkipReasons, entry.Reason);
                    }

                    // Checkpoint per batch: a killed run keeps its work.
                    if (checkpoint != null) await checkpoint().ConfigureAwait(false);
                    // Fetched is cumulative across batches; the total is the count after capping.
                    _logger.LogInformation("Environdec sync: {Done} of {Total} EPDs fetched", report.Fetched, toFetch.Count);
                }
            }

            return truncated;
        }

        /// <summary>Returns a null entry when the EPD has gone.</summary>
        private async Task<(int Number, EnvirondecCatalogEntry Entry)> FetchOneAsync(int number, DateTime updatedAt, List<string> categories, DateTime now, CancellationToken ct)
        {
            // The entry carries the list's stamp, so the next run can compare against it.
            var entry = new EnvirondecCatalogEntry { RegistrationNumber = number, UpdatedAt = updatedAt, Categories = categories };

            var details = await _api.GetDetailsAsync(number, ct).ConfigureAwait(false);
            if (details.Status == EnvirondecFetchStatus.NotFound) return (number, null);
            if (details.Status != EnvirondecFetchStatus.Ok) return (number, Error(entry, details.Status, "details: " + details.Message));

            entry.ValidUntil = details.Value.ValidUntil;
            // Only dates are compared, so an EPD valid until today is still fetched.
            if (details.Value.ValidUntil is DateTime vu && vu.Date < now.Date)
                return (number, Skipped(entry, $"expired on {vu:yyyy-MM-dd}"));

            var bundle = await _api.GetBundleAsync(number, ct).ConfigureAwait(false);
            if (bundle.Status == EnvirondecFetchStatus.NotFound) return (number, null);
            if (bundle.Status == EnvirondecFetchStatus.NoDigitalData)
            {
                entry.Outcome = "NoDigitalData"; // nothing to map; worth re-checking later, when the owner catches up
                entry.Reason = bundle.Message;
                return (number, entry);
            }
            if (bundle.Status != EnvirondecFetchStatus.Ok) return (number, Error(entry, bundle.Status, "bundle: " + bundle.Message));

            IReadOnlyList<IlcdEpdRecord> records;
            // Only these two parse failures become a skip. Any other exception propagates out of
            // WhenAll and ends the run.
            try
            {
                using (var ms = new System.IO.MemoryStream(bundle.Value, writable: false))
                    records = IlcdEpdBundleReader.Read(ms);
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException || ex is System.Xml.XmlException)
            {
                // A 200 with a body we cannot open — a block page, a truncated file.
                return (number, Skipped(entry, "unreadable bundle: " + ex.Message));
            }

            var reasons = new List<string>();
            for (var i = 0; i < records.Count; i++)
            {
                // For example, three records get suffixes "#1", "#2" and "#3"; a single record
                // gets none.
                var suffix = records.Count > 1 ? "#" + (i + 1) : null;
                var mapped = EnvirondecMapper.Map(records[i], details.Value, categories, now, suffix);
                if (mapped.Mapped) entry.Materials.Add(mapped.Material);
                else reasons.Add(mapped.SkipReason);
            }

            if (entry.Materials.Count > 0)
            {
                entry.Outcome = "Mapped";
                // An entry counts as Mapped if any record mapped; the others' reasons are kept,
                // de-duplicated.
                entry.Reason = reasons.Count > 0 ? string.Join("; ", reasons.Distinct()) : null;
                return (number, entry);
            }

            // The first skip reason is kept. The fallback text applies only when the bundle held
            // no records.
            return (number, Skipped(entry, reasons.FirstOrDefault() ?? "no EPD process in the bundle"));
        }

        private static EnvirondecCatalogEntry Skipped(EnvirondecCatalogEntry e, string reason)
        {
            e.Outcome = "Skipped";
            e.Reason = reason;
            return e;
        }

        private static EnvirondecCatalogEntry Error(EnvirondecCatalogEntry e, EnvirondecFetchStatus status, string message)
        {
            // ServerError is kept apart from Failed because the sweep retries ServerError only on
            // a full list.
            e.Outcome = status == EnvirondecFetchStatus.ServerError ? "ServerError" : "Failed";
            e.Reason = message;
            return e;
        }

        private static void Count(Dictionary<string, int> counts, string key)
        {
            // A null key is counted under "(none)", since a Dictionary rejects null keys.
            key = key ?? "(none)";
            counts[key] = counts.TryGetValue(key, out var n) ? n + 1 : 1;
        }
    }
}
