namespace BrasaVan.Sustainability.Contracts.Api;

using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

/// <summary>
/// Per-process slot through which an authenticating client hands its sessions the
/// current bearer token. The delegate is read at send time, so a request always
/// presents the current token. When no delegate is set nothing is added.
/// </summary>
public static class ApiSession
{
    /// <summary>
    /// Returns the current access token, or null when there is none.
    /// </summary>
    public static Func<Task<string?>>? GetAccessToken { get; set; }

    /// <summary>
    /// Attaches the current access token as a bearer authorization header, when one is available.
    /// </summary>
    public static async Task AuthorizeAsync(HttpRequestMessage request)
    {
        // Copied once into a local so a concurrent reset of GetAccessToken between the null check
        // and the call cannot throw.
        var get = GetAccessToken;
        if (get is null) return;
        // ConfigureAwait(false) keeps library code from resuming on a caller's UI context, so a
        // caller that blocks on the send does not deadlock.
        var token = await get().ConfigureAwait(false);
        // A null or empty token leaves any existing Authorization header as it is rather than
        // clearing it.
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
}

/// <summary>
/// Attaches the current access token to every outbound call via
/// <see cref="ApiSession.AuthorizeAsync"/>. When no GetAccessToken is registered the
/// request passes through unchanged.
/// </summary>
public sealed class ApiSessionHandler : DelegatingHandler
{
    /// <summary>Uses a plain <see cref="HttpClientHandler"/> as the inner transport.</summary>
    public ApiSessionHandler()
        : base(new HttpClientHandler()) { }

    /// <summary>
    /// The token is read on every send, not at construction, so a retry after a token refresh
    /// presents the new one.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
    {
        // Must run before the inner send, or the header would not reach the wire.
        await ApiSession.AuthorizeAsync(request).ConfigureAwait(false);
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
