/*
 * Keeps material-mapping changes in a JSON queue file on disk and posts them to the service in the
 * background. Enqueue appends under a lock and restarts a five-second quiet timer, so a burst of
 * edits leads to one flush. FlushAsync drains the file in batches of 200 and removes what the
 * service took. It backs off for two minutes after a failed post, or after a removal that did not
 * reach the disk. The enabled callback is checked on every enqueue and every flush.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.WPF.Services
{
    /// <summary>
    /// Fire-and-forget, append-only upload of a manager's choices in the extraction
    /// grid, without ever getting in the way of extraction.
    ///
    /// Uploads are gated on the enabled flag — enforced here, not only at the call
    /// sites, so new call sites inherit it. The queue is kept on disk, so it survives
    /// a restart.
    /// </summary>
    public sealed class MaterialEventUploader
    {
        /// <summary>
        /// Cap on stored events; WriteQueue keeps only the newest this many.
        /// </summary>
        private const int MaxQueued = 2000;
        private const int BatchSize = 200;
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);
        /// <summary>
        /// Debounce window: a flush starts only after this long with no further Enqueue.
        /// </summary>
        private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(5);
        /// <summary>
        /// After a failed post, or a queue write that did not take, flushes are skipped for this long.
        /// </summary>
        private static readonly TimeSpan Backoff = TimeSpan.FromMinutes(2);

        private readonly SustainabilityEngineClient _client;
        private readonly Func<bool> _isEnabled;
        private readonly string _queuePath;
        private readonly string _clientIdPath;
        /// <summary>
        /// Set to 1 while a flush runs and swapped atomically, so a second FlushAsync returns at
        /// once instead of posting the same batch in parallel.
        /// </summary>
        private int _flushing;
        /// <summary>
        /// Delay token of the most recently scheduled flush; each new schedule cancels the one
        /// before.
        /// </summary>
        private CancellationTokenSource _pending;
        private readonly object _gate = new();
        private DateTime _notBeforeUtc = DateTime.MinValue;

        public MaterialEventUploader(SustainabilityEngineClient client, Func<bool> isEnabled,
            string folder = null)
        {
            _client = client;
            // A null callback counts as permanently disabled, so nothing is ever queued or sent.
            _isEnabled = isEnabled ?? (() => false);
            folder ??= Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BrasaVan");
            _queuePath = Path.Combine(folder, "material_events_queue.json");
            _clientIdPath = Path.Combine(folder, "client_id.txt");
        }

        public void Enqueue(CarbonMappingChange change, string market)
        {
            if (change == null || !_isEnabled()) return;
            // Reading, appending and writing under one lock keeps a flush that is removing sent
            // events from overwriting this addition.
            lock (_gate)
            {
                var queue = ReadQueue();
                queue.Add(new QueuedEvent { Market = market, Change = change });
                WriteQueue(queue);
            }
            ScheduleFlush();
        }

        private void ScheduleFlush()
        {
            var cts = new CancellationTokenSource();
            // Example: Enqueue at 0 s and again at 3 s; the first delay is cancelled here, so a
            // single flush runs at about 8 s.
            var previous = Interlocked.Exchange(ref _pending, cts);
            previous?.Cancel();
            _ = Task.Run(async () =>
            {
                try { await Task.Delay(Quiet, cts.Token).ConfigureAwait(false); }
                catch (TaskCanceledException)
                {
                    return;
                }
                await FlushAsync().ConfigureAwait(false);
            });
        }

        /// <summary>Drains the queue in batches. Safe to call on every startup.</summary>
        public async Task FlushAsync()
        {
            if (_client == null || !_isEnabled()) return;
            if (DateTime.UtcNow < _notBeforeUtc) return;
            // Only the caller that turns the flag from 0 to 1 goes on; the finally block sets it
            // back to 0.
            if (Interlocked.Exchange(ref _flushing, 1) == 1) return;
            try
            {
                var clientId = GetOrCreateClientId();
                while (true)
                {
                    List<QueuedEvent> batch;
                    lock (_gate)
                    {
                        // Only the batch read is locked; the post below runs without the lock, so
                        // Enqueue is not held up by a slow service.
                        batch = ReadQueue().Take(BatchSize).ToList();
                    }
                    if (batch.Count == 0) break;

                    var sent = await _client.PostMaterialEventsAsync(clientId,
                        batch.Select(q => (q.Market, q.Change)).ToList());
                    // PostMaterialEventsAsync returns false when the batch should be retried (a
                    // 401, a 429 or any status outside 400-499); the batch stays on disk until the
                    // backoff has passed.
                    if (!sent)
                    {
                        _notBeforeUtc = DateTime.UtcNow + Backoff;
                        break;
                    }

                    lock (_gate)
                    {
                        // The file is re-read because events may have been enqueued during the
                        // post; sent events are removed by value, not by position, so the new ones
                        // survive.
                        var queue = ReadQueue();
                        var sentSet = new HashSet<CarbonMappingChange>(
                            batch.Select(b => b.Change), ChangeIdentity.Instance);
                        queue.RemoveAll(q => sentSet.Contains(q.Change));
                        WriteQueue(queue);
                        // If the sent events are still on disk the write did not take; stop
                        // rather than post the same batch again.
                        if (ReadQueue().Any(q => sentSet.Contains(q.Change)))
                        {
                            _notBeforeUtc = DateTime.UtcNow + Backoff;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the network or the file, ends this flush and is logged
                // without setting a backoff; events not yet removed stay queued for the next
                // flush.
                DortaRex.Instance.Warn("[MaterialEventUploader] Flush failed, will retry later: "
                    + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _flushing, 0);
            }
        }

        /// <summary>Drops every queued event, sent or not.</summary>
        public void ClearQueue()
        {
            lock (_gate)
            {
                try
                {
                    if (File.Exists(_queuePath)) File.Delete(_queuePath);
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Warn("[MaterialEventUploader] Could not clear queue: "
                        + ex.Message);
                }
            }
        }

        private List<QueuedEvent> ReadQueue()
        {
            try
            {
                if (!File.Exists(_queuePath)) return new List<QueuedEvent>();
                var queue = JsonConvert.DeserializeObject<List<QueuedEvent>>(
                    File.ReadAllText(_queuePath)) ?? new List<QueuedEvent>();
                // Null entries and events whose OccurredAt is more than 30 days old are dropped on
                // every read, so they leave the file at the next write.
                var cutoff = DateTime.UtcNow - MaxAge;
                return queue.Where(q => q?.Change != null && q.Change.OccurredAt >= cutoff).ToList();
            }
            catch
            {
                // A missing, unreadable or malformed file reads as an empty queue rather than
                // throwing.
                return new List<QueuedEvent>();
            }
        }

        private void WriteQueue(List<QueuedEvent> queue)
        {
            try
            {
                // Example: with 2,005 events the first 5 are skipped, so the oldest ones are lost.
                if (queue.Count > MaxQueued) queue = queue.Skip(queue.Count - MaxQueued).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(_queuePath));
                File.WriteAllText(_queuePath, JsonConvert.SerializeObject(queue));
            }
            catch (Exception ex)
            {
                // A failed write is only logged; FlushAsync notices it by reading the file back.
                DortaRex.Instance.Warn("[MaterialEventUploader] Could not write queue: "
                    + ex.Message);
            }
        }

        /// <summary>Opaque install id sent alongside event payloads. Not derived from
        /// any machine identifier.</summary>
        public string GetOrCreateClientId()
        {
            try
            {
                if (File.Exists(_clientIdPath))
                {
                    var existing = File.ReadAllText(_clientIdPath).Trim();
                    // A stored value is reused only if it parses as a GUID; anything else is
                    // replaced by a new 32-hex-digit id.
                    if (Guid.TryParse(existing, out _)) return existing;
                }
                var id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Path.GetDirectoryName(_clientIdPath));
                File.WriteAllText(_clientIdPath, id);
                return id;
            }
            catch
            {
                // If the id cannot be stored, each call returns a different new id.
                return Guid.NewGuid().ToString("N");
            }
        }

        private sealed class QueuedEvent
        {
            public string Market { get; set; }
            public CarbonMappingChange Change { get; set; }
        }

        /// <summary>
        /// Identifies an event by its time, mapping key, kind and target record, so the same queue
        /// entry read twice from disk compares equal.
        /// </summary>
        private sealed class ChangeIdentity : IEqualityComparer<CarbonMappingChange>
        {
            public static readonly ChangeIdentity Instance = new();

            public bool Equals(CarbonMappingChange a, CarbonMappingChange b)
                => a != null && b != null &&
                   a.OccurredAt == b.OccurredAt &&
                   a.MappingKey == b.MappingKey &&
                   a.Kind == b.Kind &&
                   a.ToRecordName == b.ToRecordName;

            /// <summary>
            /// Hashes only the key and the time; equal changes share both, so this agrees with
            /// Equals.
            /// </summary>
            public int GetHashCode(CarbonMappingChange c)
                => (c.MappingKey ?? "").GetHashCode() ^ c.OccurredAt.GetHashCode();
        }
    }
}
