namespace SoltaTor.Services
{
    public class CredentialVaultRefreshTokenStore : IRefreshTokenStore
    {
        /// <summary>
        /// CredentialVault adds TargetPrefix, so the name in Credential Manager is the prefix
        /// followed by this key.
        /// </summary>
        private const string Target = "RevitRefreshToken";

        public StoredRefreshToken Load()
        {
            var cred = CredentialVault.Read(Target);
            // An entry with an empty secret is treated as no session at all.
            if (cred == null || string.IsNullOrEmpty(cred.Secret)) return null;
            // The email rides in the credential's UserName; the token is the secret — exactly
            // how the JWT is stored.
            return new StoredRefreshToken(cred.Username, cred.Secret);
        }

        /// <summary>
        /// Uses the default LocalMachine persistence, so the token survives reboots.
        /// </summary>
        public void Save(string email, string refreshToken) =>
            CredentialVault.Write(Target, email ?? string.Empty, refreshToken);

        public void Clear() => CredentialVault.Delete(Target);
    }

    /// <summary>
    /// Process-wide session for the Revit add-ins, built from the same config the license
    /// client uses. Shared so concurrent requests cannot rotate the refresh token behind
    /// one another's back.
    /// </summary>
    public static class AccountSessions
    {
        private static AccountSessionManager _shared;

        /// <summary>
        /// Built from the config on first access. A later AppConfigLoader.Reload does not rebuild
        /// it.
        /// </summary>
        public static AccountSessionManager Shared
        {
            get
            {
                if (_shared == null)
                {
                    var client = new DeviceSignInClient(AppConfigLoader.Config.BackendUrl);
                    _shared = new AccountSessionManager(new CredentialVaultRefreshTokenStore(), client);
                }
                return _shared;
            }
        }
    }
}
