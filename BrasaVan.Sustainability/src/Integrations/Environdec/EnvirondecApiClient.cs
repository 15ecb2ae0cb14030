/*
 * Wraps the EPD registry's GET endpoints (search, per-EPD details, data bundle) and turns every
 * HTTP outcome into an EnvirondecFetch status instead of an exception, with caller cancellation as
 * the one exception that escapes. Each public method builds a path and calls SendAsync. SendAsync
 * adds the subscription key, retries transient failures with backoff, caps the body size and
 * returns a Raw. Parse then deserializes the JSON, or Fail maps the Raw to a typed failure.
 * ListAllAsync pages through SearchAsync, and GetBundleAsync reads a 400 as a skippable "no
 * digital data" outcome.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// Client for the Environdec / EPD International IM&amp;P API.
    ///
    /// <para>Uses the v1 endpoints of the developer API, authenticated with an
    /// <c>Ocp-Apim-Subscription-Key</c> header.</para>
    /// </summary>
    public sealed class EnvirondecApiClient
    {
        /// <summary>Azure API Management gateway for the developer API.</summary>
        public const string DefaultBaseUrl = "https://apim.prod.environdec.com";

        /// <summary>The server rejects anything over 5000 in one page ("Page size must be between 1 and 5000").</summary>
        public const int MaxPageSize = 5000;

        /// <summary>Ceiling on a downloaded response. Declared-size check first, then enforced while
        /// streaming, because the header cannot be trusted on its own.</summary>
        public const long MaxBundleBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Only 429, 502, 503, 504 and thrown transport errors use this limit, so attempts 1 to 3
        /// retry after about 2 s, 4 s and 8 s, and the fourth failure is returned.
        /// </summary>
        private const int MaxAttempts = 4;          // 1 try + 3 retries
        /// <summary>
        /// A 500 is retried once, after about 2 s, and the second 500 is returned as ServerError.
        /// </summary>
        private const int MaxAttemptsOn500 = 2;     // a failing EPD can return 500 on every request

        private readonly HttpClient _http;
        private readonly string _key;
        private readonly string _baseUrl;
        private readonly ILogger _logger;
        /// <summary>
        /// Every retry wait goes through this, so a cancelled token also stops a pending wait.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        /// <param name="delay">Wait used between retries. Defaults to <see cref="Task.Delay(TimeSpan, CancellationToken)"/>;
        /// tests pass a no-op so that driving a 503 through its retry ladder does not cost real seconds.</param>
        public EnvirondecApiClient(
            HttpClient http,
            string subscriptionKey,
            ILogger logger = null,
            string baseUrl = DefaultBaseUrl,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            // A null key becomes empty, which makes IsConfigured false, so SendAsync fails every
            // call before sending any request.
            _key = subscriptionKey ?? string.Empty;
            // The trailing slash is trimmed because every path passed to SendAsync starts with
            // '/', so "host/" plus "/api" can't produce a double slash.
            _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
            _logger = logger ?? NullLogger.Instance;
            // The default waits for real and observes the token, so a cancelled wait throws out of
            // the retry loop.
            _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
        }

        /// <summary>False when no subscription key is configured; every call then fails fast rather than
        /// discovering an empty key as a 401 mid-sync.</summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(_key);

        /// <summary>Search EPDs, optionally narrowed to those updated since a point in time.
        /// <paramref name="updatedFrom"/> is what the incremental sync filters on.</summary>
        public async Task<EnvirondecFetch<List<EnvirondecSearchRow>>> SearchAsync(
            DateTime? updatedFrom, int skip, int take, CancellationToken ct = default, string searchString = null)
        {
            // Take is clamped to 1..MaxPageSize: 0 or a negative value asks for 1 row, and 10000
            // asks for 5000.
            var query = new List<string>
            {
                $"Skip={skip}",
                $"Take={Math.Min(Math.Max(take, 1), MaxPageSize)}",
            };
            // The search text is trimmed and escaped, and blank text sends no SearchString
            // parameter at all.
            if (!string.IsNullOrWhiteSpace(searchString))
                query.Add("SearchString=" + Uri.EscapeDataString(searchString.Trim()));
            // The format has no time-zone suffix, so the value's Kind is not sent.
            // Fractional-second digits are dropped when they are zero, and the escaping turns the
            // colons into %3A.
            if (updatedFrom.HasValue)
                query.Add("UpdatedFrom=" + Uri.EscapeDataString(
                    updatedFrom.Value.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture)));

            // A 2xx body that is not valid JSON, or that deserializes to null, comes back as
            // Failed with the fixed message below.
            var r = await SendAsync("/api/v1/EPDs?" + string.Join("&", query), ct).ConfigureAwait(false);
            if (r.Status != EnvirondecFetchStatus.Ok)
                return Fail<List<EnvirondecSearchRow>>(r);
            return Parse<List<EnvirondecSearchRow>>(r) ?? Fail<List<EnvirondecSearchRow>>(r, "unreadable search response");
        }

        /// <summary>Every page of a search, concatenated. Stops on the first page that comes back short.</summary>
        public async Task<EnvirondecFetch<List<EnvirondecSearchRow>>> ListAllAsync(
            DateTime? updatedFrom, int pageSize = MaxPageSize, CancellationToken ct = default, string searchString = null)
        {
            // Rows from successful pages pile up here, but if any page fails, that page's failure
            // is returned and the collected rows are discarded.
            var all = new List<EnvirondecSearchRow>();
            for (int skip = 0; ; skip += pageSize)
            {
                var page = await SearchAsync(updatedFrom, skip, pageSize, ct, searchString).ConfigureAwait(false);
                if (page.Status != EnvirondecFetchStatus.Ok)
                    return page;
                all.AddRange(page.Value);
                // A short page ends the loop. With a page size of 5000, results of 12000 rows take
                // three calls (5000, 5000, 2000). Exactly 10000 rows take a third call that
                // returns an empty page.
                if (page.Value.Count < pageSize)
                    break;
            }
            return new EnvirondecFetch<List<EnvirondecSearchRow>> { Status = EnvirondecFetchStatus.Ok, Value = all };
        }

        /// <summary>Package-level detail record for one EPD.</summary>
        public async Task<EnvirondecFetch<EnvirondecEpdDetails>> GetDetailsAsync(
            int registrationNumber, CancellationToken ct = default)
        {
            // A 404 comes back as NotFound through Fail, because SendAsync returns it without
            // retrying.
            var r = await SendAsync($"/api/v1/EPDs/{registrationNumber}", ct).ConfigureAwait(false);
            if (r.Status != EnvirondecFetchStatus.Ok)
                return Fail<EnvirondecEpdDetails>(r);
            return Parse<EnvirondecEpdDetails>(r) ?? Fail<EnvirondecEpdDetails>(r, "unreadable details response");
        }

        /// <summary>
        /// The EPD's ILCD+EPD data bundle. <see cref="EnvirondecFetchStatus.NoDigitalData"/> when the
        /// server answers with a 400, which it does for an EPD without a machine-readable package --
        /// treated as a skip, not a failure.
        /// </summary>
        public async Task<EnvirondecFetch<byte[]>> GetBundleAsync(int registrationNumber, CancellationToken ct = default)
        {
            var r = await SendAsync($"/api/v1/EPDs/{registrationNumber}/ilcdepd", ct).ConfigureAwait(false);

            // Only a 400 becomes NoDigitalData, and its response text, cut to 300 characters, goes
            // in Message. A 404 still yields NotFound and any other failure yields Failed.
            if (r.Status == EnvirondecFetchStatus.Failed && r.HttpStatus == HttpStatusCode.BadRequest)
                return new EnvirondecFetch<byte[]> { Status = EnvirondecFetchStatus.NoDigitalData, Message = r.Text };
            if (r.Status != EnvirondecFetchStatus.Ok)
                return Fail<byte[]>(r);
            // The bundle bytes are passed through unparsed. They are at most MaxBundleBytes
            // because SendAsync enforced the cap.
            return new EnvirondecFetch<byte[]> { Status = EnvirondecFetchStatus.Ok, Value = r.Bytes };
        }

        // ---- transport -------------------------------------------------------------

        private async Task<Raw> SendAsync(string pathAndQuery, CancellationToken ct)
        {
            // The check runs before any network call and returns Failed with no HTTP status, so
            // Fail reports only the text.
            if (!IsConfigured)
                return new Raw { Status = EnvirondecFetchStatus.Failed, Text = "Environdec subscription key is not configured" };

            string url = _baseUrl + pathAndQuery;

            for (int attempt = 1; ; attempt++)
            {
                TimeSpan? wait;
                Raw last;
                try
                {
                    // A new request message is built on each attempt because an HttpRequestMessage
                    // can't be sent twice.
                    using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        req.Headers.Add("Ocp-Apim-Subscription-Key", _key);
                        // ResponseHeadersRead returns once the headers arrive, so the size checks
                        // below run before the body is buffered.
                        using (var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            HttpStatusCode code = resp.StatusCode;

                            if (resp.IsSuccessStatusCode)
                            {
                                // Declared size first; stream with a cap regardless, the header can lie.
                                long? len = resp.Content.Headers.ContentLength;
                                // A declared length over the cap fails immediately without reading
                                // the body, and no retry follows.
                                if (len.HasValue && len.Value > MaxBundleBytes)
                                    return new Raw { Status = EnvirondecFetchStatus.Failed, HttpStatus = code, Text = $"response of {len} bytes is over the limit" };

                                // Null means the streamed body passed the cap, which covers a
                                // missing or understated Content-Length.
                                byte[] bytes = await ReadCappedAsync(resp.Content, ct).ConfigureAwait(false);
                                if (bytes == null)
                                    return new Raw { Status = EnvirondecFetchStatus.Failed, HttpStatus = code, Text = "response is over the size limit" };

                                return new Raw { Status = EnvirondecFetchStatus.Ok, HttpStatus = code, Bytes = bytes };
                            }

                            // The error body is read before the status checks, so its first 300
                            // characters appear in the returned Raw and the retry log.
                            string text = await SafeTextAsync(resp).ConfigureAwait(false);

                            if (code == HttpStatusCode.NotFound)
                                return new Raw { Status = EnvirondecFetchStatus.NotFound, HttpStatus = code, Text = text };

                            // Every other status, such as 400, 401 or 403, is neither transient
                            // nor a server error, so it returns at once as Failed.
                            int n = (int)code;
                            bool transient = n == 429 || n == 502 || n == 503 || n == 504;
                            bool serverError = n == 500;

                            last = new Raw
                            {
                                Status = serverError ? EnvirondecFetchStatus.ServerError : EnvirondecFetchStatus.Failed,
                                HttpStatus = code,
                                Text = text,
                            };

                            bool retry = (transient && attempt < MaxAttempts)
                                      || (serverError && attempt < MaxAttemptsOn500);
                            if (!retry)
                                return last;

                            // A Retry-After delta wins. A Retry-After date is turned into a span
                            // from now, and a date already past gives a negative span, which the
                            // delay rule below ignores.
                            TimeSpan? ra = resp.Headers.RetryAfter?.Delta
                                        ?? (resp.Headers.RetryAfter?.Date is DateTimeOffset at
                                            ? at - DateTimeOffset.UtcNow
                                            : (TimeSpan?)null);
                            wait = ra;
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
                {
                    // Thrown failures carry no HTTP status and get no Retry-After, so they always
                    // use exponential backoff.
                    last = new Raw { Status = EnvirondecFetchStatus.Failed, Text = ex.Message };
                    if (attempt >= MaxAttempts)
                        return last;
                    wait = null;
                }

                // Retry-After is honoured only when it lies strictly between zero and two minutes.
                // A 30 s hint waits 30 s, but a 5-minute hint on attempt 2 falls back to 2^2 = 4
                // s.
                TimeSpan delay = wait.HasValue && wait.Value > TimeSpan.Zero && wait.Value < TimeSpan.FromMinutes(2)
                    ? wait.Value
                    : TimeSpan.FromSeconds(Math.Pow(2, attempt));   // 2 s, 4 s, 8 s

                _logger.LogWarning(
                    "Environdec {Path} attempt {Attempt} failed ({Status}: {Message}); retrying in {Seconds:F0} s",
                    pathAndQuery, attempt, last.HttpStatus?.ToString() ?? "no response", last.Text, delay.TotalSeconds);

                await _delay(delay, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns null as soon as the running total would pass MaxBundleBytes. A body of exactly
        /// 64 MiB is accepted, and one byte more aborts the read.
        /// </summary>
        private static async Task<byte[]> ReadCappedAsync(HttpContent content, CancellationToken ct)
        {
            using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var ms = new MemoryStream())
            {
                byte[] buffer = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    if (ms.Length + n > MaxBundleBytes)
                        return null;
                    ms.Write(buffer, 0, n);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The body is cut to 300 characters for messages and logs. Any read error gives null
        /// instead of hiding the original HTTP failure.
        /// </summary>
        private static async Task<string> SafeTextAsync(HttpResponseMessage resp)
        {
            try
            {
                string t = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                return t != null && t.Length > 300 ? t.Substring(0, 300) : t;
            }
            catch { return null; }
        }

        /// <summary>
        /// A null result from either a JSON error or a null deserialization tells the caller to
        /// substitute Fail with its own message. The method assumes r.Bytes is set, which SendAsync
        /// does only for Ok.
        /// </summary>
        private static EnvirondecFetch<T> Parse<T>(Raw r) where T : class
        {
            try
            {
                T v = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(r.Bytes));
                return v == null ? null : new EnvirondecFetch<T> { Status = EnvirondecFetchStatus.Ok, Value = v };
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Ok becomes Failed because this is reached on a 2xx only when parsing failed. An explicit
        /// message replaces the HTTP text, otherwise a 401 with body "denied" reads "HTTP 401:
        /// denied".
        /// </summary>
        private static EnvirondecFetch<T> Fail<T>(Raw r, string message = null) =>
            new EnvirondecFetch<T>
            {
                Status = r.Status == EnvirondecFetchStatus.Ok ? EnvirondecFetchStatus.Failed : r.Status,
                Message = message ?? (r.HttpStatus.HasValue
                    ? $"HTTP {(int)r.HttpStatus.Value}: {r.Text}"
                    : r.Text),
            };

        /// <summary>
        /// Untyped transport result shared by the public methods: Bytes is set only on Ok, and Text
        /// holds the truncated error body or the exception message.
        /// </summary>
        private sealed class Raw
        {
            public EnvirondecFetchStatus Status;
            public HttpStatusCode? HttpStatus;
            public byte[] Bytes;
            public string Text;
        }
    }
}
