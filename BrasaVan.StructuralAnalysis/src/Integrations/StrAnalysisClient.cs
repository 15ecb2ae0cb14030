using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BrasaVan.StructuralAnalysis.Api;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.StructuralAnalysis.Integrations
{
    /// <summary>
    /// Each instance owns one HttpClient, shared by its submit and poll requests. Dispose releases
    /// that client, and the instance cannot send after that.
    /// </summary>
    public class StrAnalysisClient : IDisposable
    {
        private readonly string _baseUrl;
        private readonly string _apiKey;
        private readonly HttpClient _http;

        // JSON contract settings, created once and shared by every submit
        // and poll. Nulls are dropped; responses are read as snake_case.
        private static readonly JsonSerializerSettings _requestJson = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Snake case maps JobId to "job_id" and StatusUrl to "status_url" when reading the submit
        /// and status bodies.
        /// </summary>
        private static readonly JsonSerializerSettings _responseJson = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        };

        // Submit timeout: 300s so a slow cold-start does not abort the
        // submit before the 202 with a jobId comes back.
        private static readonly TimeSpan _submitTimeout = TimeSpan.FromSeconds(300);
        // Per-request timeout for each status poll. The polls themselves
        // are tiny — server returns immediately whichever state it's in.
        private static readonly TimeSpan _pollTimeout = TimeSpan.FromSeconds(30);

        // Optional async callback that returns an access token for the
        // current user (or null if not signed in).
        // Every outgoing request adds `Authorization: Bearer <token>` when
        // the callback returns one.
        public static Func<Task<string>> AccessTokenProvider { get; set; }

        private static async Task AuthorizeAsync(HttpRequestMessage request)
        {
            // Copies the static property into a local so a concurrent reassignment between the
            // null check and the call cannot swap or null the provider.
            Func<Task<string>> provider = AccessTokenProvider;
            if (provider == null) return;
            // The provider is awaited for each request, so every poll carries whatever token it
            // returns at that moment. A null or empty token leaves the request without an
            // Authorization header.
            string token = await provider().ConfigureAwait(false);
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        // Async-job polling cadence. We poll fast at first (1s) for ~60s,
        // then slow to 2s. Hard cap at 60 min — beyond that the
        // worker is presumed dead and we return failure rather than
        // shipping a half-result.
        private readonly TimeSpan _pollFastInterval   = TimeSpan.FromSeconds(1.0);
        private readonly TimeSpan _pollSlowInterval   = TimeSpan.FromSeconds(2.0);
        private readonly TimeSpan _pollFastWindow     = TimeSpan.FromSeconds(60);
        private readonly TimeSpan _pollHardDeadline   = TimeSpan.FromMinutes(60);

        public StrAnalysisClient(string baseUrl, string apiKey, int timeoutSeconds = 60)
        {
            // TrimEnd strips every trailing slash, so "base//" and "base/" both become "base". The
            // "/api/..." paths built later then join with exactly one slash.
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey;
            // HttpClient.Timeout is set to Infinite; per-request deadlines
            // are applied via CancellationTokenSource instead —
            // `_submitTimeout` for the submit, `_pollTimeout` for each poll.
            _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // SubmitAndPollAsync may submit again if the job vanishes
            // mid-flight; one outer loop covers that retry without each
            // method needing to know about the other.
        }

        public async Task<StrAnalysisResponse> AnalyzeAsync(
            SkyCivModel model,
            CapacityCheckParameters parameters,
            CancellationToken ct = default(CancellationToken))
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));

            // The ToList calls take a snapshot of these collections when the request is built,
            // before serialisation.
            StrAnalysisRequest request = new StrAnalysisRequest
            {
                Model = model,
                MemberToRevitId = model.SkyCivMemberToRevitId,
                PlateToRevitId = model.SkyCivPlateToRevitId,
                MemberMaterialIds = model.MemberMaterialIds,
                PlateMaterialIds = model.PlateMaterialIds,
                PlateCategoryMap = model.PlateCategoryMap,
                CompositeDeckPlates = model.CompositeDeckPlates,
                // Ship the element → source Revit element guid maps too.
                PlateSourceGuidMap = model.PlateSourceGuidMap,
                MemberSourceGuidMap = model.MemberSourceGuidMap,
                DensityAssumedMaterialIds = model.DensityAssumedMaterialIds.ToList(),
                SyntheticRevitIds = model.SyntheticRevitIds.ToList(),
                Parameters = parameters,
                LiveLoad_kNm2 = parameters.LiveLoad_kNm2,
                MaxBaySpan_m = parameters.MaxBaySpan_m
            };

            // Pre-serialise ONCE so a resubmit reuses the same body.
            string json = JsonConvert.SerializeObject((object)request, _requestJson);
            return await SubmitAndPollAsync(json, "analyze", ct);
        }

        /// <summary>
        /// Submit an analysis built directly from a <see
        /// cref="PhysicalModel"/> via the analyze-from-physical endpoint.
        /// </summary>
        public Task<StrAnalysisResponse> AnalyzeFromPhysicalAsync(
            PhysicalModel physical,
            CapacityCheckParameters parameters,
            CancellationToken ct = default(CancellationToken))
        {
            if (physical == null) throw new ArgumentNullException(nameof(physical));
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));

            StrAnalysisFromPhysicalRequest request = new StrAnalysisFromPhysicalRequest
            {
                Physical = physical,
                Parameters = parameters
            };

            string json = JsonConvert.SerializeObject((object)request, _requestJson);
            // Returns the task directly. The argument checks above therefore throw synchronously,
            // before any request is made.
            return SubmitAndPollAsync(json, "analyze-from-physical", ct);
        }

        /// <summary>
        /// Submits the analysis described by the pre-serialised
        /// <paramref name="json"/> body via the async-job endpoint
        /// (<c>POST /api/structural/{endpoint}</c> → 202 + jobId), then
        /// polls the returned status URL until the job is
        /// Succeeded, Failed, or the hard deadline is hit.
        /// </summary>
        private async Task<StrAnalysisResponse> SubmitAndPollAsync(
            string json, string endpoint, CancellationToken ct)
        {
            // A poll can return 404 mid-wait when the server loses the job.
            // We resubmit ONCE in that case. Two-strikes-and-you're-out
            // so a genuinely broken server doesn't put us in an infinite
            // resubmit loop.
            const int maxAttempts = 2;
            // The loop always runs at least once, and every path inside it returns or overwrites
            // this value. This placeholder only keeps the variable definitely assigned.
            StrAnalysisResponse lastResponse = new StrAnalysisResponse
            {
                Success = false,
                Error = "No attempt made."
            };

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                (StrAnalysisJobAccepted accepted, StrAnalysisResponse submitError) =
                    await SubmitAsync(json, endpoint, attempt);
                // A submit failure returns straight away. Only a lost job on an earlier attempt
                // leads to a second submit.
                if (accepted == null) return submitError;

                DortaRex.Instance.Info(
                    $"[StrAnalysisClient] Job {accepted.JobId} accepted " +
                    $"(attempt {attempt}); polling {accepted.StatusUrl}");

                (StrAnalysisResponse response, bool jobLost) =
                    await PollUntilDoneAsync(accepted, ct);
                // Keeps the latest poll outcome, so if both attempts lose the job, the caller gets
                // the second 404 error.
                lastResponse = response;
                if (!jobLost) return response;

                // jobLost means the backend said the job id no longer
                // exists. Don't surface yet — submit once more.
                DortaRex.Instance.Warn(
                    "[StrAnalysisClient] Job " + accepted.JobId +
                    " disappeared from backend (HTTP 404) — " +
                    "server-side in-memory store lost the entry " +
                    "(worker recycle / crash mid-solve). Resubmitting once.");
            }

            return lastResponse;
        }

        /// <summary>POST the body and return the 202 envelope or an error.</summary>
        private async Task<(StrAnalysisJobAccepted Accepted, StrAnalysisResponse Error)> SubmitAsync(
            string json, string endpoint, int attempt)
        {
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");
            // Integer division on the character count, so a 1,500-character body logs as 1 KB and
            // anything under 1,024 characters logs as 0 KB.
            DortaRex.Instance.Info(
                $"[StrAnalysisClient] POST {_baseUrl}/api/structural/{endpoint} " +
                $"(attempt {attempt}) — payload {json.Length / 1024} KB");

            // One CancellationTokenSource per submit attempt, bounded by
            // `_submitTimeout`.
            using (HttpRequestMessage submitRequest = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/structural/{endpoint}") { Content = content })
            {
                // The API key and the bearer token are both set on each request message rather
                // than on the shared client.
                submitRequest.Headers.Add("X-API-Key", _apiKey);
                await AuthorizeAsync(submitRequest);

                using (CancellationTokenSource submitCts = new CancellationTokenSource(_submitTimeout))
                {
                    // With the default completion option, SendAsync buffers the whole body under
                    // submitCts. The read below then comes from memory.
                    HttpResponseMessage submitResponse = await _http.SendAsync(submitRequest, submitCts.Token);
                    string submitBody = await submitResponse.Content.ReadAsStringAsync();
                    if (!submitResponse.IsSuccessStatusCode)
                    {
                        string submitBodyForLog = submitBody;
                        // Convert an HTML error page into a clean
                        // message instead of dumping it into the
                        // user-facing error dialog.
                        string submitBodyForUser = submitBody.TrimStart().StartsWith("<", StringComparison.Ordinal)
                            ? $"The server returned an error ({(int)submitResponse.StatusCode}). Check the Azure portal if the problem persists."
                            : (submitBody.Length > 300 ? submitBody.Substring(0, 300) + "…" : submitBody);

                        DortaRex.Instance.Error(
                            $"[StrAnalysisClient] Submit HTTP {(int)submitResponse.StatusCode}: {submitBodyForLog}", null);

                        // Flag the sign-in / inactive-account refusals so the
                        // UI can show a meaningful message instead of the
                        // generic 'HTTP 4xx' blob.
                        bool signIn    = submitResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                          && submitBody.Contains("SIGN_IN_REQUIRED");
                        bool notActive = submitResponse.StatusCode == System.Net.HttpStatusCode.Forbidden
                                          && submitBody.Contains("ACCOUNT_NOT_ACTIVE");
                        return (null, new StrAnalysisResponse
                        {
                            Success       = false,
                            RefusedStatus = (signIn || notActive) ? (int)submitResponse.StatusCode : 0,
                            Error         = $"Backend returned {(int)submitResponse.StatusCode}: {submitBodyForUser}"
                        });
                    }

                    StrAnalysisJobAccepted accepted = JsonConvert.DeserializeObject<StrAnalysisJobAccepted>(
                        submitBody, _responseJson);
                    // A 2xx reply without a job id is reported as a submit failure, so no polling
                    // or resubmit follows.
                    if (accepted == null || string.IsNullOrEmpty(accepted.JobId))
                        return (null, new StrAnalysisResponse
                        {
                            Success = false,
                            Error   = "Backend did not return a job id."
                        });
                    return (accepted, null);
                }
            }
        }

        /// <summary>
        /// Adaptive polling loop: 1s for the first 60s, then 2s. Survives
        /// transient HTTP failures (we retry inside the loop until the
        /// hard deadline). Honours the caller's <paramref name="ct"/> by
        /// stopping the wait, but NOT the server-side job — the job keeps
        /// running on the server.
        /// </summary>
        /// <remarks>
        /// Returns a tuple instead of throwing so SubmitAndPollAsync can
        /// distinguish "hard backend failure" (should NOT trigger a
        /// resubmit, just surface the error) from "job vanished" (HTTP
        /// 404 — eligible for one resubmit).
        /// </remarks>
        private async Task<(StrAnalysisResponse Response, bool JobLost)> PollUntilDoneAsync(
            StrAnalysisJobAccepted accepted, CancellationToken ct = default(CancellationToken))
        {
            // A relative status path is appended to _baseUrl, which has no trailing slash. A path
            // that starts with "/" therefore yields a single slash between the two parts.
            string statusUrl = accepted.StatusUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? accepted.StatusUrl
                : _baseUrl + accepted.StatusUrl;

            DateTime started = DateTime.UtcNow;
            int attempt = 0;

            while (true)
            {
                // Elapsed is taken before the delay, so the deadline check and the fast/slow
                // choice use the time at the start of the iteration. The first status request goes
                // out only after one 1 s delay.
                TimeSpan elapsed = DateTime.UtcNow - started;
                // A timeout returns jobLost=false, so a job that is merely slow is never
                // resubmitted.
                if (elapsed > _pollHardDeadline)
                    return (new StrAnalysisResponse
                    {
                        Success = false,
                        Error =
                            $"Analysis timed out after {_pollHardDeadline.TotalMinutes:F0} min " +
                            $"(job {accepted.JobId} still pending on server)."
                    }, false);

                // Adaptive interval: fast poll for the first window so we
                // react quickly when the solve finishes, slower thereafter
                // to keep backend traffic manageable for long solves.
                TimeSpan interval = elapsed < _pollFastWindow ? _pollFastInterval : _pollSlowInterval;

                try
                {
                    // The caller's token only cancels this delay; the status request below uses
                    // its own 30 s token, so a cancel that arrives mid-request is seen at the next
                    // delay. Cancelling returns jobLost=false, so it never triggers a resubmit.
                    await Task.Delay(interval, ct);
                }
                catch (OperationCanceledException)
                {
                    DortaRex.Instance.Info(
                        "[StrAnalysisClient] Poll cancelled by user (job " + accepted.JobId +
                        " continues running on server; Azure will clean it up via visibility timeout).");
                    return (new StrAnalysisResponse
                    {
                        Success = false,
                        Error = "Analysis cancelled by user."
                    }, false);
                }

                // Counted before the request is sent, so polls that throw still advance the
                // attempt number used in logs and in the Queued warning.
                attempt++;
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, statusUrl))
                {
                    request.Headers.Add("X-API-Key", _apiKey);
                    await AuthorizeAsync(request);

                    string body;
                    HttpResponseMessage response;
                    try
                    {
                        // Each poll has its own short timeout; otherwise a
                        // single hanging read could eat the whole hard
                        // deadline before we got to retry.
                        using (CancellationTokenSource pollCts = new CancellationTokenSource(_pollTimeout))
                        {
                            response = await _http.SendAsync(request, pollCts.Token);
                            // The body is read inside the using, so pollCts is still alive and the
                            // read falls under the same 30 s limit and catch.
                            body = await response.Content.ReadAsStringAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Transient network/timeout — log and keep polling.
                        // The hard deadline above will eventually end the loop
                        // if the backend stays unreachable.
                        DortaRex.Instance.Warn(
                            $"[StrAnalysisClient] Poll attempt {attempt} for {accepted.JobId} failed: {ex.Message} — retrying");
                        // Any exception here, including the 30 s poll timeout, skips the status
                        // checks and loops. No retry count applies, so only the hard deadline or
                        // the caller's token ends a run of failures.
                        continue;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        DortaRex.Instance.Error(
                            $"[StrAnalysisClient] Poll HTTP {(int)response.StatusCode} for {accepted.JobId} " +
                            $"(elapsed {elapsed.TotalSeconds:F1}s): {body}", null);
                        // Only 404 marks the job as lost. Any other non-success status, such as
                        // 500, is surfaced at once without a resubmit.
                        bool jobLost = response.StatusCode == System.Net.HttpStatusCode.NotFound;
                        return (new StrAnalysisResponse
                        {
                            Success = false,
                            Error   = $"Backend status poll returned {(int)response.StatusCode}: {body}"
                        }, jobLost);
                    }

                    StrAnalysisJobStatus status = JsonConvert.DeserializeObject<StrAnalysisJobStatus>(body, _responseJson);
                    if (status == null)
                        return (new StrAnalysisResponse
                        {
                            Success = false,
                            Error = "Empty status response from backend."
                        }, false);

                    switch (status.Status)
                    {
                        case StrJobStatus.Queued:
                            // Warn periodically while a job stays queued: a
                            // queued job that never moves to Running is
                            // diagnostically distinct from a slow solve.
                            if (elapsed > TimeSpan.FromMinutes(3) && attempt % 60 == 0)
                                DortaRex.Instance.Warn(
                                    "[StrAnalysisClient] Job " + accepted.JobId + " still Queued after " +
                                    $"{elapsed.TotalMinutes:F1} min — server worker may be down.");
                            break;

                        case StrJobStatus.Running:
                            break;

                        case StrJobStatus.Succeeded:
                            // A Succeeded status with no result block is still returned as a
                            // finished job, with Success=false, and no resubmit follows.
                            StrAnalysisResponse result = status.Result ?? new StrAnalysisResponse
                            {
                                Success = false,
                                Error = "Backend reported success but returned no result."
                            };
                            DortaRex.Instance.Info(
                                $"[StrAnalysisClient] Job {accepted.JobId} OK after {elapsed.TotalSeconds:F0}s — " +
                                $"{result.MemberResults.Count} members, {result.PlateResults.Count} plates, " +
                                $"status={result.AnalysisStatus}");
                            return (result, false);

                        case StrJobStatus.Failed:
                            DortaRex.Instance.Error(
                                "[StrAnalysisClient] Job " + accepted.JobId + " failed: " + status.Error, null);
                            // Surface the backend's result block if the
                            // failure path populated it.
                            StrAnalysisResponse failResult = status.Result ?? new StrAnalysisResponse
                            {
                                Success = false,
                                Error   = status.Error ?? "Backend job failed."
                            };
                            return (failResult, false);

                        default:
                            // Any status not listed above ends polling as a failure at once
                            // instead of waiting out the deadline.
                            return (new StrAnalysisResponse
                            {
                                Success = false,
                                Error = $"Unknown job status '{status.Status}'."
                            }, false);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a client from the plugin's configuration: environment.json["Environment"]
        /// selects appsettings.{Environment}.json (falling back to appsettings.json), whose
        /// ["SustainabilityEngine"]["BaseUrl"]/["ApiKey"] give the endpoint and credentials.
        /// </summary>
        public static StrAnalysisClient CreateFromAppSettings()
        {
            (string baseUrl, string apiKey) = LoadConfig();
            // Without a configured URL, the built-in default endpoint is used. A missing key
            // becomes an empty string.
            if (string.IsNullOrEmpty(baseUrl))
                baseUrl = "https://sustainability-api.example";
            return new StrAnalysisClient(baseUrl, apiKey ?? string.Empty);
        }

        private static (string BaseUrl, string ApiKey) LoadConfig()
        {
            try
            {
                string localDir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";

                // environment.json["Environment"] picks Production / Development
                // / Staging. Default to Production.
                string envName = "Production";
                string envPath = System.IO.Path.Combine(localDir, "environment.json");
                if (System.IO.File.Exists(envPath))
                {
                    dynamic environment = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(envPath));
                    // A missing or null Environment value keeps "Production". The name is placed
                    // directly into the appsettings file name.
                    envName = (string)environment?.Environment ?? "Production";
                }

                string[] candidates =
                {
                    System.IO.Path.Combine(localDir, $"appsettings.{envName}.json"),
                    System.IO.Path.Combine(localDir, "appsettings.json"),
                };
                foreach (string path in candidates)
                {
                    if (!System.IO.File.Exists(path)) continue;
                    dynamic settings = JsonConvert.DeserializeObject(System.IO.File.ReadAllText(path));
                    string url = settings?.SustainabilityEngine?.BaseUrl;
                    string key = settings?.SustainabilityEngine?.ApiKey;
                    // A file without BaseUrl falls through to the next candidate. The key always
                    // comes from the same file as the URL and may be null.
                    if (!string.IsNullOrEmpty(url)) return (url, key);
                }
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn("[StrAnalysisClient] Config load failed: " + ex.Message);
            }
            return (null, null);
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
