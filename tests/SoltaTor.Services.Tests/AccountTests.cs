/*
 * Checks the account side against a backend fixture: licence validation with offline grace, the
 * device sign-in flow, refresh of the session's access token, and the external config file.
 * LicenseValidationCache and AppConfigLoader are static, so tests that touch them clear, seed or
 * reload them before asserting. AccountSessionManager works over an IRefreshTokenStore and an
 * ISessionRefresher; the in-memory store and the wrapping refresher below let tests inspect stored
 * tokens and inject a concurrent sign-in.
 */
using SoltaTor.Services;
using Xunit;

public class AccountTests : IClassFixture<BackendFixture>
{
    private const string Email = "user@example.test";
    private readonly BackendFixture _backend;

    public AccountTests(BackendFixture backend) => _backend = backend;

    [Fact]
    public async Task Licence_refused_by_the_server_is_not_accepted_and_clears_the_cache()
    {
        // Seeds a cached success so the test can show that a refusal from the server removes it.
        LicenseValidationCache.RecordSuccess(Email, "User", "machine-1", null, DateTime.UtcNow);

        var check = await new BackendLicenseService(_backend.Url).ValidateWithOfflineGraceAsync(Email, "machine-1");

        Assert.Equal(LicenseOutcome.Invalid, check.Decision.Outcome);
        Assert.False(check.Decision.IsAccepted);
        // Sent without a session token: the answer asks for the browser sign-in.
        Assert.True(check.Result.SignInRequired);
        Assert.False(string.IsNullOrEmpty(check.Decision.UserMessage));
        Assert.Null(LicenseValidationCache.Load());
    }

    [Fact]
    public async Task Unreachable_server_with_nothing_cached_is_not_accepted()
    {
        LicenseValidationCache.Clear();

        // FreePort gives a port with nothing listening, so the request fails as unreachable; the
        // cache was cleared first, so no offline grace can apply.
        var check = await new BackendLicenseService("http://127.0.0.1:" + BackendFixture.FreePort())
            .ValidateWithOfflineGraceAsync(Email, "machine-1");

        Assert.True(check.Result.ServerUnreachable);
        Assert.Equal(LicenseOutcome.Offline, check.Decision.Outcome);
        Assert.False(check.Decision.IsAccepted);
    }

    [Fact]
    public async Task Device_sign_in_gives_a_session_whose_expired_access_token_is_refreshed()
    {
        var client = new DeviceSignInClient(_backend.Url);
        var code = await client.RequestCodeAsync("test-pc");
        // Visiting the complete verification URI with an email appended approves the code, acting
        // as the browser sign-in.
        using (var browser = new HttpClient())
            (await browser.GetAsync(code.VerificationUriComplete + "&email=" + Email)).EnsureSuccessStatusCode();

        var result = await client.WaitForApprovalAsync(code, CancellationToken.None);
        Assert.Equal(DeviceSignInOutcome.Approved, result.Outcome);
        Assert.Equal(Email, result.Session.User.Email);

        var now = DateTime.UtcNow;
        var store = new MemoryTokenStore();
        // The clock is a closure over now, so moving now later makes the manager see time pass.
        var sessions = new AccountSessionManager(store, client, () => now);
        sessions.SignIn(result.Session);
        Assert.Equal(result.Session.AccessToken, await sessions.GetAccessTokenAsync());
        Assert.Equal(Email, sessions.SignedInEmail);

        // Advancing by exactly the session lifetime makes the access token count as expired, so
        // the next call must refresh it.
        now = now.AddSeconds(result.Session.ExpiresInSeconds);
        var refreshed = await sessions.GetAccessTokenAsync();

        Assert.False(string.IsNullOrEmpty(refreshed));
        Assert.NotEqual(result.Session.AccessToken, refreshed);
        // The refresh replaced the stored refresh token while keeping the same email.
        Assert.NotEqual(result.Session.RefreshToken, store.Stored.RefreshToken);
        Assert.Equal(Email, store.Stored.Email);
    }

    [Fact]
    public async Task A_refresh_token_the_server_refuses_signs_the_user_out()
    {
        var store = new MemoryTokenStore();
        // A refresh token the server never issued, so the refresh is refused.
        store.Save(Email, "not-issued-by-the-server");
        var sessions = new AccountSessionManager(store, new DeviceSignInClient(_backend.Url));

        // A refused refresh yields no token and clears the store, signing the user out.
        Assert.Null(await sessions.GetAccessTokenAsync());
        Assert.Null(store.Stored);
    }

    [Fact]
    public async Task A_session_signed_in_elsewhere_keeps_its_own_email_after_the_refresh()
    {
        const string other = "other@example.test";
        var client = new DeviceSignInClient(_backend.Url);
        var code = await client.RequestCodeAsync("other-pc");
        using (var browser = new HttpClient())
            (await browser.GetAsync(code.VerificationUriComplete + "&email=" + other)).EnsureSuccessStatusCode();
        var session = (await client.WaitForApprovalAsync(code, CancellationToken.None)).Session;

        var store = new MemoryTokenStore();
        store.Save(Email, "not-issued-by-the-server");
        // Another process signs the other account in while this one refreshes with the old token.
        var sessions = new AccountSessionManager(store, new SignInElsewhere(client, () => store.Save(other, session.RefreshToken)));

        Assert.False(string.IsNullOrEmpty(await sessions.GetAccessTokenAsync()));
        // The manager reports the email from the store as it stands after the refresh, not the one
        // it began with.
        Assert.Equal(other, sessions.SignedInEmail);
    }

    [Fact]
    public void A_config_file_beside_the_add_in_wins_over_the_embedded_one()
    {
        // The config file is written next to the assembly that holds AppConfigLoader.
        var file = Path.Combine(Path.GetDirectoryName(typeof(AppConfigLoader).Assembly.Location)!, "soltator.config.json");
        File.WriteAllText(file, "{\"BackendUrl\":\"" + _backend.Url + "\"}");
        try
        {
            // Config is loaded once and kept, so Reload is needed for the new file to take effect.
            AppConfigLoader.Reload();
            Assert.Equal(_backend.Url, AppConfigLoader.Config.BackendUrl);
        }
        finally
        {
            // Deleting the file and reloading restores the embedded config for later tests even if
            // an assertion fails.
            File.Delete(file);
            AppConfigLoader.Reload();
        }
        Assert.NotEqual(_backend.Url, AppConfigLoader.Config.BackendUrl);   // the embedded file again
    }

    /// <summary>
    /// Wraps a refresher and runs an action once, right before the first refresh reaches the inner
    /// one.
    /// </summary>
    private sealed class SignInElsewhere : ISessionRefresher
    {
        private readonly ISessionRefresher _inner;
        private Action? _before;
        public SignInElsewhere(ISessionRefresher inner, Action before) { _inner = inner; _before = before; }
        public Task<RefreshResult> RefreshAsync(string refreshToken)
        {
            _before?.Invoke();
            // Cleared after the first call, so later refreshes go straight to the inner refresher.
            _before = null;
            return _inner.RefreshAsync(refreshToken);
        }
    }

    /// <summary>
    /// Keeps the refresh token in memory and exposes Stored for assertions; Clear sets it to null,
    /// which Load then returns.
    /// </summary>
    private sealed class MemoryTokenStore : IRefreshTokenStore
    {
        public StoredRefreshToken Stored { get; private set; }
        public StoredRefreshToken Load() => Stored;
        public void Save(string email, string refreshToken) => Stored = new StoredRefreshToken(email, refreshToken);
        public void Clear() => Stored = null;
    }
}
