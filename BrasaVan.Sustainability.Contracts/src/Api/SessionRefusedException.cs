namespace BrasaVan.Sustainability.Contracts.Api;

using System;

/// <summary>
/// The API's verdict on the session itself, as opposed to on one tool call: 401
/// SIGN_IN_REQUIRED means the session ended, 403 ACCOUNT_NOT_ACTIVE that the account
/// cannot use the service. Both are terminal, so the caller signs out instead of retrying.
/// </summary>
public sealed class SessionRefusedException : InvalidOperationException
{
    /// <summary>
    /// User-facing texts for the two refusals. SessionEnded selects between them.
    /// </summary>
    public const string SignInAgain = "Your session has ended. Sign in again to continue.";
    public const string AccountNotActive = "This account cannot use the service. Contact support.";

    public bool SessionEnded { get; }

    public SessionRefusedException(bool sessionEnded)
        : base(sessionEnded ? SignInAgain : AccountNotActive)
    {
        SessionEnded = sessionEnded;
    }

    /// <summary>The refusal of an authenticated response, or null for any other status.</summary>
    public static SessionRefusedException? From(int status, string? body)
    {
        // A null body counts as empty. A 401 or 403 without the matching code is not treated as a
        // session refusal, so only explicitly coded responses end the session.
        if (status == 401 && (body ?? "").Contains("SIGN_IN_REQUIRED"))
            return new SessionRefusedException(true);
        if (status == 403 && (body ?? "").Contains("ACCOUNT_NOT_ACTIVE"))
            return new SessionRefusedException(false);
        // Null means the caller handles the status as an ordinary failure.
        return null;
    }
}
