using Newtonsoft.Json;

namespace SoltaTor.Services
{
    /// <summary><c>device_code</c> begins a sign-in. RFC 8628.</summary>
    public class DeviceCodeInfo
    {
        [JsonProperty("device_code")] public string DeviceCode { get; set; }
        [JsonProperty("user_code")] public string UserCode { get; set; }
        [JsonProperty("verification_uri")] public string VerificationUri { get; set; }
        [JsonProperty("verification_uri_complete")] public string VerificationUriComplete { get; set; }
        /// <summary>
        /// Seconds the device code stays valid; Interval is the minimum gap in seconds between
        /// polls.
        /// </summary>
        [JsonProperty("expires_in")] public int ExpiresIn { get; set; }
        [JsonProperty("interval")] public int Interval { get; set; }
    }

    /// <summary>The session a completed sign-in yields.</summary>
    public class AccountSession
    {
        [JsonProperty("access_token")] public string AccessToken { get; set; }
        [JsonProperty("refresh_token")] public string RefreshToken { get; set; }
        /// <summary>
        /// Zero or negative here makes AccountSessionManager assume 900 seconds.
        /// </summary>
        [JsonProperty("expires_in_seconds")] public int ExpiresInSeconds { get; set; }
        [JsonProperty("user")] public AccountUser User { get; set; }
    }

    public class AccountUser
    {
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("first_name")] public string FirstName { get; set; }
        [JsonProperty("last_name")] public string LastName { get; set; }
    }

    public class DeviceSignInResult
    {
        public DeviceSignInOutcome Outcome { get; private set; }
        public string Message { get; private set; }
        public AccountSession Session { get; private set; }

        /// <summary>
        /// The factories keep Session set only on success and Message only on failure.
        /// </summary>
        public static DeviceSignInResult Succeeded(AccountSession session) =>
            new DeviceSignInResult { Outcome = DeviceSignInOutcome.Approved, Session = session };

        public static DeviceSignInResult Failed(DeviceSignInOutcome outcome, string message) =>
            new DeviceSignInResult { Outcome = outcome, Message = message };
    }

    /// <summary>
    /// Session is read only when Outcome is Refreshed.
    /// </summary>
    public class RefreshResult
    {
        public RefreshResult(RefreshOutcome outcome, AccountSession session)
        {
            Outcome = outcome;
            Session = session;
        }

        public RefreshOutcome Outcome { get; }
        public AccountSession Session { get; }
    }
}
