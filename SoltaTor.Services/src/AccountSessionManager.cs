using System;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaTor.Services
{
    /// <summary>
    /// Coordinates the signed-in account session: proactive refresh before the short-lived
    /// access JWT expires, serialised so concurrent callers never race the rotating refresh
    /// token, and cleanup when the account is signed out elsewhere.
    /// </summary>
    public class AccountSessionManager
    {
        private readonly IRefreshTokenStore _store;
        private readonly ISessionRefresher _refresher;
        private readonly Func<DateTime> _utcNow;

        public AccountSessionManager(IRefreshTokenStore store, ISessionRefresher refresher)
            : this(store, refresher, () => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// The clock is injectable so expiry checks can run against a controlled time.
        /// </summary>
        public AccountSessionManager(IRefreshTokenStore store, ISessionRefresher refresher, Func<DateTime> utcNow)
        {
            _store = store;
            _refresher = refresher;
            _utcNow = utcNow;
        }

        // One refresh at a time — the token rotates on every use, so two overlapping
        // refreshes would invalidate each other.
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private string _accessToken;
        private DateTime _accessExpiresUtc;

        // Refresh this far ahead of expiry so a JWT never dies mid-flight.
        private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Reads the vault on every access, so it reflects sign-ins and sign-outs made by other
        /// processes sharing the vault.
        /// </summary>
        public string SignedInEmail => _store.Load()?.Email;

        /// <summary>Records a fresh sign-in (device-code flow) in the vault and the cache.</summary>
        public void SignIn(AccountSession session)
        {
            // A session without a refresh token is ignored, since nothing could renew it.
            if (session == null || string.IsNullOrEmpty(session.RefreshToken)) return;
            _store.Save(session.User?.Email, session.RefreshToken);
            Remember(session);
        }

        /// <summary>Drops the stored session — used when the backend reports the refresh token as revoked.</summary>
        public void SignOut()
        {
            _store.Clear();
            // Clearing the token alone makes HasFreshAccessToken false; the old expiry time no
            // longer matters.
            _accessToken = null;
        }

        /// <summary>
        /// A usable access token, refreshed when needed. Null when there is no stored session
        /// or it can no longer be refreshed — callers then fall back to email-only validation.
        /// </summary>
        public async Task<string> GetAccessTokenAsync()
        {
            // This fast path skips the gate. The same check repeats after acquiring it, because a
            // caller that waited may find the token already refreshed by the caller ahead of it.
            if (HasFreshAccessToken()) return _accessToken;

            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (HasFreshAccessToken()) return _accessToken;

                var stored = _store.Load();
                if (stored == null) return null;

                var result = await _refresher.RefreshAsync(stored.RefreshToken).ConfigureAwait(false);

                if (result.Outcome == RefreshOutcome.Rejected)
                {
                    // Another process may have rotated the token while this one held the old
                    // value. Only act on the current vault entry, so a stale reader never
                    // signs the user out after a rotation already succeeded.
                    var current = _store.Load();
                    // Retry only when the vault holds a different token; the one just used was
                    // already rejected.
                    if (current != null && current.RefreshToken != stored.RefreshToken)
                    {
                        stored = current;
                        result = await _refresher.RefreshAsync(current.RefreshToken).ConfigureAwait(false);
                    }
                }

                switch (result.Outcome)
                {
                    case RefreshOutcome.Refreshed:
                        // Saved under the email read from the vault, not the one carried in the
                        // new session.
                        _store.Save(stored.Email, result.Session.RefreshToken);
                        Remember(result.Session);
                        return _accessToken;
                    case RefreshOutcome.Rejected:
                        // Reached only when the rejection still stands after the vault re-check,
                        // so clearing here is the real sign-out.
                        _store.Clear();
                        _accessToken = null;
                        return null;
                    default:
                        // Unreachable — keep what we have and let the caller decide.
                        return null;
                }
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Strictly before expiry minus the skew: a token expiring at 12:15:00 counts as fresh only
        /// while the clock reads earlier than 12:14:00.
        /// </summary>
        private bool HasFreshAccessToken() =>
            !string.IsNullOrEmpty(_accessToken) && (_utcNow() + ExpirySkew) < _accessExpiresUtc;

        private void Remember(AccountSession session)
        {
            _accessToken = session.AccessToken;
            // A missing or non-positive lifetime falls back to 900 seconds. For example,
            // expires_in_seconds 3600 received at 10:00:00 gives an expiry of 11:00:00, and with
            // the 60-second skew the token is refreshed from 10:59:00.
            _accessExpiresUtc = _utcNow().AddSeconds(session.ExpiresInSeconds > 0 ? session.ExpiresInSeconds : 900);
        }
    }
}
