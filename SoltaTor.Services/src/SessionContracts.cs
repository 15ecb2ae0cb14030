using System.Threading.Tasks;

namespace SoltaTor.Services
{
    /// <summary>Where the refresh token of the signed-in account is kept.</summary>
    public interface IRefreshTokenStore
    {
        /// <summary>Null when no session is stored.</summary>
        StoredRefreshToken Load();
        void Save(string email, string refreshToken);
        void Clear();
    }

    /// <summary>Trades a refresh token for a new session.</summary>
    public interface ISessionRefresher
    {
        Task<RefreshResult> RefreshAsync(string refreshToken);
    }

    public enum RefreshOutcome
    {
        Refreshed,
        /// <summary>The server refused the token: the user must sign in again.</summary>
        Rejected,
        Unreachable,
    }

    public enum DeviceSignInOutcome
    {
        /// <summary>The user approved the code in the browser; the result carries the session.</summary>
        Approved,
        Refused,
        Expired,
        Cancelled,
        Error,
    }
}
