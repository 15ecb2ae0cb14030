using System;
using Newtonsoft.Json;

namespace SoltaTor.Services
{
    /// <summary>Response from POST /api/license/validate.</summary>
    public class LicenseResult
    {
        /// <summary>True when the account exists, is active, and within its date window.</summary>
        [JsonProperty("valid")]
        public bool Valid { get; set; }

        /// <summary>
        /// User-facing text. AuthorizationManager chooses the icon and the activation link from
        /// words in it.
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>The license owner's name — shown wherever the add-ins identify the user.</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("start_date")]
        public DateTime? StartDate { get; set; }

        /// <summary>
        /// Nullable, so a missing field gives null rather than DateTime.MinValue. The value is
        /// passed to the cache on success.
        /// </summary>
        [JsonProperty("end_date")]
        public DateTime? EndDate { get; set; }

        [JsonProperty("signed_in")]
        public bool SignedIn { get; set; }

        /// <summary>
        /// True when this license has enforced sign-in and no valid session token was sent — the
        /// add-ins prompt the user to sign in rather than presenting this as a license problem.
        /// </summary>
        [JsonProperty("sign_in_required")]
        public bool SignInRequired { get; set; }

        /// <summary>
        /// Set by BackendLicenseService when all retries were exhausted due to a connectivity
        /// problem. Server error responses (4xx) leave this false.
        /// </summary>
        [JsonIgnore]
        public bool ServerUnreachable { get; set; }

        /// <summary>
        /// The question this answers, for the caller's three-way decision. Reads the transport
        /// flag rather than <see cref="Message"/> — the server's wording is user-facing text.
        /// </summary>
        [JsonIgnore]
        public LicenseServerAnswer Answer =>
            ServerUnreachable ? LicenseServerAnswer.Unreachable
            : Valid ? LicenseServerAnswer.Valid
            : LicenseServerAnswer.Invalid;
    }

    /// <summary>
    /// Outcome of a license check as seen by the add-ins — the server's answer plus,
    /// when the server couldn't be reached, whatever the offline grace window allows.
    /// </summary>
    public class LicenseCheck
    {
        /// <summary>
        /// Result must not be null, because Name reads it without a check. When the server answers,
        /// its name wins over the cached one.
        /// </summary>
        public LicenseCheck(LicenseResult result, LicenseDecision decision)
        {
            Result = result;
            Decision = decision;
        }

        public LicenseResult Result { get; }
        public LicenseDecision Decision { get; }

        /// <summary>
        /// Owner name. The server's answer wins; a cached name carries the add-in through an
        /// outage exactly as the cached email does.
        /// </summary>
        public string Name => Result.Name ?? Decision.Record?.Name;
    }
}
