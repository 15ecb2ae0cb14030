using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DalmeZa;

namespace SoltaTor.Services
{
    /// <summary>
    /// Validates a license email + machine fingerprint against the license server.
    /// Transport failures are reported through <see cref="LicenseResult.ServerUnreachable"/>
    /// so the caller can distinguish "license invalid" from "backend unreachable".
    /// </summary>
    public class BackendLicenseService
    {
        // Shared so the underlying TCP/TLS connection is reused across calls.
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60)
        };

        private readonly string _backendUrl;

        public BackendLicenseService(string backendUrl)
        {
            // Trailing slashes are removed so paths are appended with exactly one slash. A null
            // backendUrl throws here.
            _backendUrl = backendUrl.TrimEnd('/');
        }

        /// <summary>
        /// Fires a lightweight GET /health check in the background to warm the TCP connection pool.
        /// Call this fire-and-forget (never awaited) right at app startup so the first real
        /// validation request benefits from an already-established connection.
        /// </summary>
        public Task WarmUpAsync()
        {
            // Returns at once, and every failure is swallowed, so the task never faults.
            return Task.Run(async () =>
            {
                try
                {
                    await _http.GetAsync(_backendUrl + "/health").ConfigureAwait(false);
                }
                catch { /* non-critical — just warming the pool */ }
            });
        }

        /// <summary>
        /// Validates license asynchronously. Tries up to 3 times with a 2-second
        /// pause between attempts so a server cold start is invisible to the user.
        /// </summary>
        public async Task<LicenseResult> ValidateAsync(string email, string fingerprint)
        {
            // Worst case with the 60-second client timeout is 3 × 60 + 2 × 2 = 184 seconds before
            // the result reports the server as unreachable.
            var payload   = JsonConvert.SerializeObject(new { email, fingerprint });
            var url       = _backendUrl + "/api/license/validate";
            // Only the last transient cause is kept, and it appears only in the unreachable
            // message.
            string lastTransient = null;

            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // The session token rides along when there is one. No token (never signed in,
                    // or the session is gone) means email-only validation.
                    var accessToken = await GetAccessTokenSafeAsync().ConfigureAwait(false);
                    // A new request is built each attempt because an HttpRequestMessage cannot be
                    // sent twice. The token is also fetched each attempt, so a refresh between
                    // attempts is picked up.
                    var request = new HttpRequestMessage(HttpMethod.Post, url)
                    {
                        Content = new StringContent(payload, Encoding.UTF8, "application/json"),
                    };
                    if (!string.IsNullOrEmpty(accessToken))
                        request.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

                    var response = await _http.SendAsync(request).ConfigureAwait(false);
                    var body     = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        // An empty body or a body of null yields this invalid result instead of
                        // null.
                        return JsonConvert.DeserializeObject<LicenseResult>(body) ?? new LicenseResult
                        {
                            Valid   = false,
                            Message = "Empty response from license server."
                        };
                    }

                    // 5xx → cold-start / transient; retry
                    var status = (int)response.StatusCode;
                    // && binds before ||, so this reads as 500–599, or 408, or 429.
                    if (status >= 500 && status < 600 || status == 408 || status == 429)
                    {
                        lastTransient = $"HTTP {status}";
                        DortaRex.Instance.Warn($"[BackendLicenseService] Attempt {attempt} got transient {status}, retrying.");
                        if (attempt < 3)
                            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                        // On the third attempt this leaves the loop for the unreachable result, so
                        // repeated 5xx, 408 or 429 responses count as unreachable, never as
                        // invalid.
                        continue;
                    }

                    // 4xx → business error, surface to plugin (no retry)
                    return new LicenseResult
                    {
                        Valid   = false,
                        Message = $"License server returned {status}.",
                    };
                }
                catch (Exception ex)
                {
                    // Any exception, including a request timeout, is retried and counts toward the
                    // unreachable result.
                    lastTransient = ex.Message;
                    DortaRex.Instance.Warn($"[BackendLicenseService] Attempt {attempt} failed: {ex.Message}");
                    if (attempt < 3)
                        await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
            }

            // All retries exhausted — server was unreachable
            return new LicenseResult
            {
                Valid             = false,
                ServerUnreachable = true,
                Message           = $"Could not reach license server: {lastTransient}"
            };
        }

        // The access token is additive — a session problem must never block validation, since
        // email + fingerprint is still a valid (if weaker) check for older clients and for a
        // user who never signed in. Any failure here therefore degrades to "no token".
        private static async Task<string> GetAccessTokenSafeAsync()
        {
            // Synchronous and asynchronous failures both surface at the await, so this one catch
            // covers both.
            try { return await AccountSessions.Shared.GetAccessTokenAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"[BackendLicenseService] Could not get a sign-in token, continuing without: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Validates against the server and applies the offline grace window.
        ///
        /// A successful check stamps the cache. A server that can't be reached falls
        /// back to it — a license the server verified within the grace period still
        /// works offline. This is what stops the add-ins from reporting every
        /// connectivity blip as "your license is invalid" (see OfflineLicenseGrace).
        /// </summary>
        public async Task<LicenseCheck> ValidateWithOfflineGraceAsync(string email, string fingerprint)
        {
            // Transport problems never escape ValidateAsync; they arrive as Unreachable in
            // result.Answer.
            var result   = await ValidateAsync(email, fingerprint).ConfigureAwait(false);
            var now      = DateTime.UtcNow;
            var cache    = LicenseValidationCache.Load();
            var decision = OfflineLicenseGrace.Decide(
                result.Answer, result.Message, cache, email,
                LicenseValidationCache.HashMachineId(fingerprint), now);

            switch (decision.Outcome)
            {
                case LicenseOutcome.Valid:
                    // Only the Valid case writes a success to the cache, so runs accepted on grace
                    // leave the stored record as it was.
                    LicenseValidationCache.RecordSuccess(email, result.Name, fingerprint, result.EndDate, now);
                    break;
                case LicenseOutcome.Invalid:
                    // The account is genuinely blocked — never carry that over on offline grace.
                    LicenseValidationCache.Clear();
                    DortaRex.Instance.Warn($"[BackendLicenseService] {decision.LogReason}");
                    break;
                case LicenseOutcome.AcceptedOnGracePeriod:
                    DortaRex.Instance.Warn($"[BackendLicenseService] Running on the offline grace period: {decision.LogReason}");
                    break;
                case LicenseOutcome.Offline:
                    DortaRex.Instance.Warn($"[BackendLicenseService] {decision.LogReason}");
                    break;
            }

            // The raw result travels with the decision. Callers must act on the decision, since
            // Result.Valid is false on a grace-period acceptance.
            return new LicenseCheck(result, decision);
        }

        /// <summary>Synchronous wrapper — use ValidateAsync where possible.</summary>
        public LicenseResult Validate(string email, string fingerprint) =>
            Task.Run(() => ValidateAsync(email, fingerprint)).GetAwaiter().GetResult();
    }
}
