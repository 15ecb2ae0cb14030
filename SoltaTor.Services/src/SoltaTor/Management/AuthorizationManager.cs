/*
 * Runs the interactive license check for the add-in. It takes the email saved under the local
 * app-data license folder, or prompts for one, and validates it with the machine fingerprint
 * through BackendLicenseService with offline grace. The decision becomes either an AuthUser or
 * null after a message box. The email is saved after an accepted check and deleted after a
 * rejected one, so the next run prompts again. The async validation is blocked on, which makes the
 * call synchronous.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using SoltaTor.Identity;
using SoltaTor.Models;
using SoltaTor.Services;
using SoltaTor.UI;

namespace SoltaTor.Management
{
    /// <summary>
    /// Handles license authorization using the backend API.
    /// Prompts the user for their email if not saved, validates,
    /// opens the browser if not licensed, and returns the AuthUser.
    /// </summary>
    public class AuthorizationManager : Interfaces.IAuthorizationManager
    {
        private readonly string _productName;
        private readonly string _licenseFolder;
        private readonly string _activationUrl;
        private readonly BackendLicenseService _licenseService;
        private AuthUser _authUser;
        public AuthorizationManager()
        {
            var config = AppConfigLoader.Config;
            _productName = config.ProductName;
            _licenseFolder = config.License.LicenseFolder;
            _activationUrl = config.License.ActivationUrl;
            // Each manager gets its own BackendLicenseService, but that service's HttpClient is
            // static, so connections are still shared.
            _licenseService = new BackendLicenseService(config.BackendUrl);
        }

        public AuthUser AuthorizeAndInitialize()
        {
            // 1. Get email (from saved file or prompt)
            var email = GetSavedEmail();
            if (string.IsNullOrEmpty(email))
            {
                email = EmailInputDialog.Show(_productName);
                // A cancelled or empty dialog opens the activation page and returns null without
                // any server call.
                if (string.IsNullOrEmpty(email))
                {
                    // User cancelled
                    OpenActivationUrl();
                    return null;
                }
            }

            // 2. Get machine fingerprint
            var fingerprint = FingerPrint.Value();

            // 3. Validate with backend (with offline grace — a recently verified license
            // still works when the server can't be reached)
            var check = Task.Run(() => _licenseService.ValidateWithOfflineGraceAsync(email, fingerprint)).GetAwaiter().GetResult();
            var result = check.Result;

            // Offline is handled first and returns before the rejection branch below. That branch
            // would delete the saved email, so on an unreachable server with no usable cache the
            // email is kept.
            if (check.Decision.Outcome == LicenseOutcome.Offline)
            {
                // No server AND nothing recent to fall back on — say so
                // instead of blaming the account.
                MessageBox.Show(
                    check.Decision.UserMessage,
                    _productName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return null;
            }

            if (!check.Decision.IsAccepted)
            {
                ClearSavedEmail();
                // The icon and the browser step depend on words in the server's message text. A
                // message containing "account" gets a warning icon and opens the activation page;
                // one containing only "renew" gets an error icon but still opens it.
                var icon = result.Message.Contains("account")
                    ? MessageBoxIcon.Warning
                    : MessageBoxIcon.Error;

                MessageBox.Show(
                    result.Message,
                    _productName,
                    MessageBoxButtons.OK,
                    icon);

                // Open website for unauthorized or expired accounts
                if (result.Message.Contains("account") || result.Message.Contains("renew"))
                    OpenActivationUrl();

                return null;
            }

            // 4. Save email for future use
            SaveEmail(email);

            // 5. Set user info — the owner's name comes from the license
            _authUser = new AuthUser
            {
                Id = fingerprint,
                Name = check.Name ?? email,
                Email = email
            };

            // The returned user's Id is the fingerprint, and its Name falls back to the email
            // whenever check.Name is null.
            return _authUser;
        }

        // ── License folder helpers ──

        private string GetLocalFolder()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appData, _licenseFolder);
        }

        private string GetEmailPath() => Path.Combine(GetLocalFolder(), "email.dat");

        private string GetSavedEmail()
        {
            try
            {
                var path = GetEmailPath();
                // The file contents are trimmed, so a trailing newline is not sent to the server.
                if (File.Exists(path))
                    return File.ReadAllText(path).Trim();
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Warn($"[AuthorizationManager] Error reading saved email: {ex.Message}");
            }
            // Null, whether from a missing file or a read error, sends AuthorizeAndInitialize to
            // the email prompt.
            return null;
        }

        private void SaveEmail(string email)
        {
            try
            {
                var folder = GetLocalFolder();
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllText(GetEmailPath(), email);
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Warn($"[AuthorizationManager] Error saving email: {ex.Message}");
            }
        }

        private void ClearSavedEmail()
        {
            try
            {
                var path = GetEmailPath();
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception ex)
            {
                DalmeZa.DortaRex.Instance.Warn($"[AuthorizationManager] Error clearing email: {ex.Message}");
            }
        }

        private void OpenActivationUrl()
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser; if that
                // throws, the user is shown the address instead.
                Process.Start(new ProcessStartInfo(_activationUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Could not open browser. Please visit:\n{_activationUrl}\n\nError: {ex.Message}",
                    _productName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
