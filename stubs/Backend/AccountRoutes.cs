// Stand-in for the account backend (BackendUrl): health, licence check, device sign-in (RFC 8628)
// and token refresh. The licence check always refuses.
namespace Backend;

public static class AccountRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
    }
}
