namespace SoltaTor.Services
{
    /// <summary>The refresh token and the email it was issued to.</summary>
    public class StoredRefreshToken
    {
        /// <summary>
        /// Immutable. Email may be empty when the token was saved without one.
        /// </summary>
        public StoredRefreshToken(string email, string refreshToken)
        {
            Email = email;
            RefreshToken = refreshToken;
        }

        public string Email { get; }
        public string RefreshToken { get; }
    }
}
