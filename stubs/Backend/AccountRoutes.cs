// Stand-in for the account backend (BackendUrl in soltator.config.json): health, the licence
// check, the activation page (License.ActivationUrl), device sign-in (RFC 8628) and token refresh.
// The licence check always refuses: this stand-in grants no licence, signed in or not; without a
// valid session token it also asks for sign-in. Sign-in state lives in memory for the life of the process.
using System.Security.Cryptography;
using System.Text.Json;

namespace Backend;

public static class AccountRoutes
{
    private const int AccessTokenSeconds = 900;
    private const int DeviceCodeSeconds = 600;

    private sealed class DeviceGrant
    {
        public required string DeviceCode, UserCode, DeviceName;
        public DateTime ExpiresUtc;
        public bool Approved;
        public string? Email;
    }

    private static readonly object Lock = new();
    private static readonly Dictionary<string, DeviceGrant> Grants = new();          // by device code
    private static readonly Dictionary<string, DateTime> AccessTokens = new();       // token → expiry
    private static readonly Dictionary<string, string?> RefreshTokens = new();       // token → email

    public static void Map(WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));

        app.MapPost("/api/license/validate", (HttpContext ctx, JsonElement body) =>
        {
            string? email = Text(body, "email");
            string? bearer = ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
            bool signedIn;
            lock (Lock)
                signedIn = bearer != null && AccessTokens.TryGetValue(bearer, out var expires) && expires > DateTime.UtcNow;
            return Results.Ok(new
            {
                valid = false,
                message = $"No licence could be confirmed for {email}: this stand-in licence server refuses every licence.",
                name = (string?)null,
                start_date = (DateTime?)null,
                end_date = (DateTime?)null,
                signed_in = signedIn,
                sign_in_required = !signedIn,
            });
        });

        // The activation page the add-in links to: this stand-in grants no licence.
        app.MapGet("/activate", () => Results.Content(
            "<!DOCTYPE html><html><body><h1>BrasaVan activation</h1><p>No licence is granted here: this stand-in " +
            "licence server refuses every licence.</p></body></html>", "text/html"));

        app.MapPost("/api/auth/device/code", (HttpContext ctx, JsonElement body) =>
        {
            var grant = new DeviceGrant
            {
                DeviceCode = NewToken(),
                UserCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).Insert(4, "-"),
                DeviceName = Text(body, "deviceName") ?? "device",
                ExpiresUtc = DateTime.UtcNow.AddSeconds(DeviceCodeSeconds),
            };
            lock (Lock) Grants[grant.DeviceCode] = grant;
            var uri = $"{ctx.Request.Scheme}://{ctx.Request.Host}/device";
            return Results.Ok(new
            {
                device_code = grant.DeviceCode,
                user_code = grant.UserCode,
                verification_uri = uri,
                verification_uri_complete = $"{uri}?user_code={grant.UserCode}",
                expires_in = DeviceCodeSeconds,
                interval = 1,
            });
        });

        // The verification address: opening it with a pending code approves that code. An
        // optional email query value names the account the session is issued to.
        app.MapGet("/device", (string? user_code, string? email) =>
        {
            lock (Lock)
            {
                var grant = Grants.Values.FirstOrDefault(g => g.UserCode == user_code && g.ExpiresUtc > DateTime.UtcNow);
                if (grant == null)
                    return Results.NotFound("Unknown or expired code. Open the address the add-in showed.");
                grant.Approved = true;
                grant.Email = email;
                return Results.Text($"Sign-in approved for {grant.DeviceName}. You can return to Revit.");
            }
        });

        app.MapPost("/api/auth/device/token", (JsonElement body) =>
        {
            lock (Lock)
            {
                if (!Grants.TryGetValue(Text(body, "deviceCode") ?? "", out var grant))
                    return Results.BadRequest(new { error = "invalid_grant" });
                if (grant.ExpiresUtc <= DateTime.UtcNow)
                {
                    Grants.Remove(grant.DeviceCode);
                    return Results.BadRequest(new { error = "expired_token" });
                }
                if (!grant.Approved)
                    return Results.BadRequest(new { error = "authorization_pending" });
                Grants.Remove(grant.DeviceCode);
                return Results.Ok(IssueSession(grant.Email));
            }
        });

        // Refresh tokens rotate: each is accepted once, and only if this process issued it.
        app.MapPost("/api/auth/refresh", (JsonElement body) =>
        {
            lock (Lock)
            {
                var token = Text(body, "refreshToken") ?? "";
                if (!RefreshTokens.Remove(token, out var email))
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 401);
                return Results.Ok(IssueSession(email));
            }
        });
    }

    // Caller holds Lock.
    private static object IssueSession(string? email)
    {
        string access = NewToken(), refresh = NewToken();
        AccessTokens[access] = DateTime.UtcNow.AddSeconds(AccessTokenSeconds);
        RefreshTokens[refresh] = email;
        return new
        {
            access_token = access,
            refresh_token = refresh,
            expires_in_seconds = AccessTokenSeconds,
            user = new { email, first_name = (string?)null, last_name = (string?)null },
        };
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
