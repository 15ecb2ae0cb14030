/*
 * Runs a device-code sign-in against the backend and renews the session it produces.
 * RequestCodeAsync gets a code. WaitForApprovalAsync then polls with that code until the user
 * approves it in a browser, refuses it, or it runs out. RefreshAsync later trades the stored
 * refresh token for a new session. All three send JSON through PostAsync on one shared HttpClient,
 * and they report network trouble as null or as an outcome value instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;

namespace SoltaTor.Services
{
    /// <summary>
    /// Talks to the device-code endpoints on the BrasaVan backend and refreshes
    /// the resulting session.
    /// </summary>
    public class DeviceSignInClient : ISessionRefresher
    {
        /// <summary>
        /// Sent as the client field of the code request.
        /// </summary>
        private const string ClientId = "revit";

        /// <summary>
        /// This is static, so every instance shares one connection pool and the 60-second
        /// per-request timeout. A request that runs past the timeout throws and ends up in the
        /// callers' catch blocks.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        private readonly string _backendUrl;

        public DeviceSignInClient(string backendUrl)
        {
            // Trailing slashes are stripped so that PostAsync can join the base and the path with
            // exactly one slash. A null URL throws here.
            _backendUrl = backendUrl.TrimEnd('/');
        }

        /// <summary>
        /// Returns null when the backend is unreachable or refuses the request.
        /// </summary>
        public async Task<DeviceCodeInfo> RequestCodeAsync(string deviceName)
        {
            try
            {
                var response = await PostAsync("api/auth/device/code", new
                {
                    client = ClientId,
                    deviceName,
                }, CancellationToken.None).ConfigureAwait(false);

                // Any status outside 2xx yields null without reading the body.
                if (!response.IsSuccessStatusCode) return null;

                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that is the literal null also yields null, so callers must check the
                // result either way.
                return JsonConvert.DeserializeObject<DeviceCodeInfo>(body);
            }
            catch (Exception ex)
            {
                // This catches network failures, the HttpClient timeout and malformed JSON alike;
                // the message is logged and the caller just sees null.
                DortaRex.Instance?.Warn("[DeviceSignIn] Could not start browser sign-in: " + ex.Message);
                return null;
            }
        }

        public async Task<DeviceSignInResult> WaitForApprovalAsync(DeviceCodeInfo code, CancellationToken ct)
        {
            // An interval of zero or less from the server is raised to one second, so the loop
            // never polls without pausing.
            int intervalSeconds = Math.Max(1, code.Interval);
            // If the server gives no ExpiresIn, the wait is capped at ten minutes. The deadline is
            // checked only at the top of each pass, so the last poll may start just before it.
            var deadline = DateTime.UtcNow.AddSeconds(code.ExpiresIn > 0 ? code.ExpiresIn : 600);

            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // Delay before the first poll too — the code can't be approved that fast.
                    await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling the token cuts the delay short at once instead of waiting out the
                    // interval.
                    return DeviceSignInResult.Failed(DeviceSignInOutcome.Cancelled, "Sign-in cancelled.");
                }

                HttpResponseMessage response;
                string body;
                try
                {
                    response = await PostAsync("api/auth/device/token", new { deviceCode = code.DeviceCode }, ct)
                        .ConfigureAwait(false);
                    body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return DeviceSignInResult.Failed(DeviceSignInOutcome.Cancelled, "Sign-in cancelled.");
                }
                catch (Exception ex)
                {
                    // Timeouts and connection errors land here. The continue goes back through the
                    // deadline check and the delay, so retries keep the same pace as normal polls.
                    DortaRex.Instance?.Warn("[DeviceSignIn] Poll failed, will retry: " + ex.Message);
                    continue; // a dropped connection must not end the wait
                }

                if (response.IsSuccessStatusCode)
                {
                    // A session is accepted only if it carries a refresh token, since RefreshAsync
                    // needs that later.
                    var session = JsonConvert.DeserializeObject<AccountSession>(body);
                    return session != null && !string.IsNullOrEmpty(session.RefreshToken)
                        ? DeviceSignInResult.Succeeded(session)
                        : DeviceSignInResult.Failed(DeviceSignInOutcome.Error, "The server sent an unexpected answer.");
                }

                // ReadError gives null when the body isn't JSON or has no error field, and such a
                // reply falls through the switch to the status check.
                string error = ReadError(body);
                switch (error)
                {
                    case "authorization_pending":
                        continue; // not approved yet — keep waiting
                    // Each slow_down adds five seconds for the rest of the wait, so an interval of
                    // 5 answered this way twice becomes 15.
                    case "slow_down":
                        intervalSeconds += 5; // RFC 8628: back off when asked
                        continue;
                    case "access_denied":
                        return DeviceSignInResult.Failed(DeviceSignInOutcome.Refused, "The sign-in was refused in the browser.");
                    case "expired_token":
                        return DeviceSignInResult.Failed(DeviceSignInOutcome.Expired, "The sign-in code expired. Please try again.");
                }

                // Reached for an unknown or missing error code. For example, a 503 keeps the poll
                // going, while a 404 ends the wait as Error.
                int status = (int)response.StatusCode;
                if (status >= 500 || status == 429 || status == 408) continue; // transient — keep waiting
                return DeviceSignInResult.Failed(DeviceSignInOutcome.Error, "Sign-in failed.");
            }

            // The deadline passed without a final answer, and this is reported the same way as an
            // expired_token reply.
            return DeviceSignInResult.Failed(DeviceSignInOutcome.Expired, "The sign-in code expired. Please try again.");
        }

        /// <summary>
        /// This never throws. Refreshed comes back only with a session holding both tokens, and
        /// Rejected only for a 400, 401 or 403. Everything else, exceptions included, is
        /// Unreachable.
        /// </summary>
        public async Task<RefreshResult> RefreshAsync(string refreshToken)
        {
            try
            {
                var response = await PostAsync("api/auth/refresh", new { refreshToken }, CancellationToken.None)
                    .ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var session = JsonConvert.DeserializeObject<AccountSession>(body);
                    if (session != null && !string.IsNullOrEmpty(session.AccessToken) && !string.IsNullOrEmpty(session.RefreshToken))
                        return new RefreshResult(RefreshOutcome.Refreshed, session);

                    // A 2xx answer missing either token is reported as Unreachable, not Rejected.
                    return new RefreshResult(RefreshOutcome.Unreachable, null);
                }

                // Only a definite rejection means the user must sign in again. Any other
                // status just means the backend is unreachable right now.
                int status = (int)response.StatusCode;
                return status == 400 || status == 401 || status == 403
                    ? new RefreshResult(RefreshOutcome.Rejected, null)
                    : new RefreshResult(RefreshOutcome.Unreachable, null);
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Warn("[DeviceSignIn] Refresh failed: " + ex.Message);
                return new RefreshResult(RefreshOutcome.Unreachable, null);
            }
        }

        /// <summary>
        /// The anonymous payload is serialized with its member names as written, such as deviceCode
        /// or refreshToken. The path is appended to the trimmed base URL after a single slash.
        /// </summary>
        private Task<HttpResponseMessage> PostAsync(string path, object payload, CancellationToken ct)
        {
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            return _http.PostAsync(_backendUrl + "/" + path, content, ct);
        }

        private static string ReadError(string body)
        {
            try
            {
                // An empty body deserializes to null, so the null-conditional returns null instead
                // of throwing.
                return JsonConvert.DeserializeObject<ErrorBody>(body)?.Error;
            }
            catch
            {
                return null; // not the JSON shape we expect
            }
        }

        /// <summary>
        /// Maps only the error field of an error reply; any other fields in the body are ignored.
        /// </summary>
        private class ErrorBody
        {
            [JsonProperty("error")]
            public string Error { get; set; }
        }
    }
}
