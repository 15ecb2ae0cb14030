/*
 * License activation dialog for a Revit add-in. An email comes from the text box, from a saved
 * file or from a browser device-code sign-in. It is validated against the backend together with
 * this machine's fingerprint. On acceptance the dialog saves the email, sets AuthenticatedUser and
 * closes with DialogResult true. ValidateEmail and StartBrowserSignInAsync call each other, but a
 * flag limits the automatic switch to browser sign-in to once per window. The saved email sits in
 * email.dat under the configured license folder in local application data, and file errors are
 * ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using SoltaTor.Models;
using SoltaTor.Identity;
using SoltaTor.Services;

namespace BrasaVan.WPF.Views
{
    public partial class ActivationWindow : Window
    {
        /// <summary>The authenticated user after successful validation.</summary>
        public AuthUser AuthenticatedUser { get; private set; }

        private readonly BackendLicenseService _licenseService;
        private readonly string _licenseFolder;
        private readonly string _activationUrl;
        /// <summary>
        /// One token source per browser approval wait. A new sign-in cancels the previous one, and
        /// closing the window cancels the current one.
        /// </summary>
        private System.Threading.CancellationTokenSource _signInCts;
        /// <summary>
        /// Set the first time validation answers that sign-in is required. This stops ValidateEmail
        /// and StartBrowserSignInAsync from calling each other repeatedly.
        /// </summary>
        private bool _browserSignInOffered;

        public ActivationWindow()
        {
            InitializeComponent();
            BrasaVan.WPF.Services.WindowFit.Apply(this);

            var config        = AppConfigLoader.Config;
            _licenseFolder = config.License.LicenseFolder;
            _activationUrl = config.License.ActivationUrl;
            _licenseService =
                new BackendLicenseService(config.BackendUrl);

            Loaded += ActivationWindow_Loaded;
            Closed += (s, e) => _signInCts?.Cancel();
        }

        private void ActivationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The warm-up task is discarded, so loading the window never waits on the backend.
            _ = _licenseService.WarmUpAsync();

            // Try to restore last used email
            var savedEmail = GetSavedEmail();
            if (!string.IsNullOrEmpty(savedEmail))
            {
                EmailTextBox.Text = savedEmail;
                // Auto-validate saved email
                ValidateEmail(savedEmail);
            }
            else
            {
                EmailTextBox.Focus();
            }
        }

        private void ValidateButton_Click(object sender, RoutedEventArgs e)
        {
            var email = EmailTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(email))
            {
                ShowStatus("Please enter your email address.", isError: true);
                return;
            }

            // The machine is signed into another account for this addin.
            var signedIn = AccountSessions.Shared.SignedInEmail;
            // Signing into a different email than the current account session first ends that
            // session. Emails are compared ignoring case.
            if (!string.IsNullOrEmpty(signedIn) &&
                !string.Equals(signedIn, email, StringComparison.OrdinalIgnoreCase))
            {
                AccountSessions.Shared.SignOut();
            }

            ValidateEmail(email);
        }

        private async void BrowserSignInButton_Click(object sender, RoutedEventArgs e)
        {
            await StartBrowserSignInAsync();
        }

        /// <summary>
        /// Device-code browser sign-in: open the sign-in page, wait
        /// for the user to approve, then validate with the returned session.
        /// </summary>
        private async Task StartBrowserSignInAsync()
        {
            SetLoading(true);
            ShowStatus("Contacting BrasaVan...", isError: false);

            try
            {
                var client = new DeviceSignInClient(AppConfigLoader.Config.BackendUrl);
                // ConfigureAwait(true) keeps each continuation on the UI thread, which is needed
                // because the code after every await updates controls.
                var code = await client.RequestCodeAsync(Environment.MachineName)
                                       .ConfigureAwait(true);
                if (code == null)
                {
                    ShowStatus("Could not start browser sign-in. Check your connection, " +
                               "or enter your email.", isError: true);
                    SetLoading(false);
                    return;
                }

                // Verification page, with the user code already entered when available.
                OpenUrl(string.IsNullOrEmpty(code.VerificationUriComplete)
                    ? code.VerificationUri : code.VerificationUriComplete);
                ShowStatus($"Approve the sign-in in your browser. Code: {code.UserCode}", isError: false);

                // Cancels any earlier approval wait before starting a new one, so only one poll
                // stays active.
                _signInCts?.Cancel();
                _signInCts = new System.Threading.CancellationTokenSource();

                var result = await client.WaitForApprovalAsync(code, _signInCts.Token)
                                         .ConfigureAwait(true);
                if (result.Outcome != DeviceSignInOutcome.Approved)
                {
                    // A Cancelled outcome returns without a message. Cancellation can come from
                    // the window closing or from a newer sign-in replacing this one.
                    if (result.Outcome != DeviceSignInOutcome.Cancelled)
                    {
                        ShowStatus(result.Message ?? "Sign-in failed.", isError: true);
                        SetLoading(false);
                    }
                    return;
                }

                // The session is stored before the email check, so the account stays signed in
                // even when the email must then be typed by hand.
                AccountSessions.Shared.SignIn(result.Session);

                // Continue the existing license flow with the signed-in email.
                var email = result.Session.User?.Email;
                if (string.IsNullOrEmpty(email))
                {
                    ShowStatus("Signed in, but the account has no email address. " +
                               "Please enter it manually.", isError: true);
                    SetLoading(false);
                    return;
                }
                EmailTextBox.Text = email;
                ValidateEmail(email);
            }
            catch (Exception ex)
            {
                ShowStatus("Sign-in failed: " + ex.Message, isError: true);
                SetLoading(false);
            }
        }

        /// <summary>
        /// Shell execute opens the default browser. A failure is swallowed, and the user code
        /// remains visible in the status text.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* browser failed */ }
        }

        /// <summary>
        /// Async void, so exceptions must be caught here. Both the Loaded handler and the sign-in
        /// flow call it without awaiting.
        /// </summary>
        private async void ValidateEmail(string email)
        {
            SetLoading(true);
            ShowStatus("Validating...", isError: false);

            try
            {
                var hwid = FingerPrint.Value();
                var check = await _licenseService.ValidateWithOfflineGraceAsync(email, hwid)
                                                 .ConfigureAwait(true);
                var result = check.Result;

                // An expired offline grace period is checked first and stops the flow with the
                // decision's own message.
                if (check.Decision.Outcome ==
                    SoltaTor.Services.LicenseOutcome.OfflineExpired)
                {
                    ShowStatus(check.Decision.UserMessage, isError: true);
                    SetLoading(false);
                    return;
                }

                if (result.SignInRequired && !_browserSignInOffered)
                {
                    // Auth enforced with no valid cached token — start the
                    // browser sign-in once.
                    _browserSignInOffered = true;
                    ShowStatus("Please sign in to your BrasaVan account to continue.",
                               isError: false);
                    // Browser sign-in ends by calling ValidateEmail again with the signed-in
                    // email. The flag set above keeps that second pass from diverting again.
                    await StartBrowserSignInAsync().ConfigureAwait(true);
                    return;
                }

                if (!check.Decision.IsAccepted)
                {
                    ShowStatus(check.Decision.UserMessage ?? "Validation failed.", isError: true);
                    // Clearing the saved email stops the next window from validating it
                    // automatically on load.
                    if (result.Message?.Contains("account") == true)
                    {
                        // Email/hardware mismatch — forget the saved email
                        ClearSavedEmail();
                        ValidateButton.Visibility = Visibility.Collapsed;
                    }
                    SetLoading(false);
                    return;
                }

                // Success — save email and record survey state
                SaveEmail(email);
                // Survey activation is recorded only for a Valid outcome; other accepted outcomes
                // skip it.
                if (check.Decision.Outcome ==
                    SoltaTor.Services.LicenseOutcome.Valid)
                {
                    BrasaVan.Revit.Survey.SurveyPrefs.RecordActivation(
                        email, result.Name, result.StartDate);
                }

                // Id is the hardware fingerprint, and Name falls back to the email when the check
                // returned no name.
                AuthenticatedUser = new AuthUser
                {
                    Id    = hwid,
                    Name  = check.Name ?? email,
                    Email = email,
                };

                // A caller of ShowDialog sees true only on this path, and AuthenticatedUser is set
                // just before it.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                ShowStatus($"Validation failed: {ex.Message}", isError: true);
                SetLoading(false);
            }
        }

        private void ActivationLink_Click(object sender, RoutedEventArgs e)
        {
            OpenActivationUrl();
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            OpenActivationUrl();
        }

        /// <summary>
        /// Shared by the activation link and the register button. A launch failure is ignored.
        /// </summary>
        private void OpenActivationUrl()
        {
            try { Process.Start(new ProcessStartInfo(_activationUrl) { UseShellExecute = true }); }
            catch { /* browser failed — user can navigate manually */ }
        }

        private void ShowStatus(string message, bool isError)
        {
            StatusText.Text = message;
            StatusText.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
        }

        /// <summary>
        /// Disables or re-enables the email box and both buttons together, so no second attempt can
        /// start while one is running.
        /// </summary>
        private void SetLoading(bool loading)
        {
            ValidateButton.IsEnabled = !loading;
            BrowserSignInButton.IsEnabled = !loading;
            EmailTextBox.IsEnabled = !loading;
        }

        // --- Local storage ---
        private string GetLocalFolder()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return System.IO.Path.Combine(appData, _licenseFolder);
        }

        private string GetEmailPath() => System.IO.Path.Combine(GetLocalFolder(), "email.dat");

        /// <summary>
        /// Returns the trimmed file contents, or null when the file is absent or cannot be read.
        /// </summary>
        private string GetSavedEmail()
        {
            try
            {
                var path = GetEmailPath();
                if (File.Exists(path)) return File.ReadAllText(path).Trim();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Creates the folder when it is missing. Write failures are swallowed so they never block
        /// a successful activation.
        /// </summary>
        private void SaveEmail(string email)
        {
            try
            {
                var folder = GetLocalFolder();
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(GetEmailPath(), email);
            }
            catch { }
        }

        private void ClearSavedEmail()
        {
            try
            {
                var path = GetEmailPath();
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
