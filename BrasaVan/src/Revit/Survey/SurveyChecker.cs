using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;
using DalmeZa;
using Newtonsoft.Json.Linq;

namespace BrasaVan.Revit.Survey;

/// <summary>
/// Runs the survey check at plugin startup, on a background thread, and decides
/// whether to show the prompt.
///
/// Local gates (always cheap):
///   - survey must be enabled
///   - must have a URL configured
///   - activation date must be recorded
///   - time since activation must reach DaysAfterActivation
///   - email must be known (recorded in prefs)
///   - local completed flag must NOT be set
///   - snooze window must not be active
///
/// Server gate (1 HTTP call per 24 h, cached in prefs):
///   - GET /api/survey/status?email=...
///   - verifies the server agrees no response has been submitted yet
///   - on success caches LastServerCheckUtc + Completed so future launches skip the call
///
/// All exceptions are swallowed — the check must never affect plugin startup.
/// </summary>
internal static class SurveyChecker
{
    /// <summary>
    /// Kicks off the background check. The UI is only touched on the dispatcher.
    /// </summary>
    public static void StartBackgroundCheck(Dispatcher? uiDispatcher)
    {
        // Fire-and-forget: nothing awaits this task, so any failure is only logged.
        Task.Run(async () =>
        {
            try
            {
                await RunAsync(uiDispatcher).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Error("Survey check failed", ex);
            }
        });
    }

    private static async Task RunAsync(Dispatcher? uiDispatcher)
    {
        var config = SurveyConfig.Load();
        // A missing config, a disabled survey or a blank URL all end the check without a prompt.
        if (config == null || !config.Enabled || string.IsNullOrWhiteSpace(config.Url))
            return;

        var prefs = SurveyPrefs.Load();

        if (prefs.ActivationDateUtc == null)
            return;

        // For example, activation 20 days ago against the default threshold of 15 lets the check
        // continue.
        var daysSinceActivation = (DateTime.UtcNow - prefs.ActivationDateUtc.Value).TotalDays;
        if (daysSinceActivation < config.DaysAfterActivation)
            return;

        if (string.IsNullOrWhiteSpace(prefs.Email))
            return;

        if (prefs.Completed)
        {
            DortaRex.Instance?.Info("Survey already completed, not prompting.");
            return;
        }

        // Once the snooze time has passed, the survey is eligible to prompt again.
        if (prefs.SnoozedUntilUtc != null && DateTime.UtcNow < prefs.SnoozedUntilUtc.Value)
        {
            DortaRex.Instance?.Info($"Survey snoozed until {prefs.SnoozedUntilUtc.Value:u}, not prompting.");
            return;
        }

        // ── Server cross-check (throttled to once per 24 h) ──────────────────
        var needsServerCheck = prefs.LastServerCheckUtc == null
            || (DateTime.UtcNow - prefs.LastServerCheckUtc.Value).TotalHours >= 24;

        // The server is called only when it has never been checked, or when the last check was at
        // least 24 hours ago.
        if (needsServerCheck)
        {
            var serverConfirmedComplete = await CheckServerCompletedAsync(config, prefs.Email)
                .ConfigureAwait(false);

            // Stamped even when the call failed, because failures also return false. A failed call
            // is therefore not retried for 24 hours.
            prefs.LastServerCheckUtc = DateTime.UtcNow;

            if (serverConfirmedComplete)
            {
                prefs.Completed = true;
                prefs.Save();
                DortaRex.Instance?.Info("Survey already completed (confirmed by server), not prompting.");
                return;
            }

            prefs.Save(); // persist LastServerCheckUtc even if not yet completed
        }

        // Waits only on this background task; the UI thread is not held.
        await Task.Delay(TimeSpan.FromSeconds(config.StartupDelaySeconds)).ConfigureAwait(false);

        DortaRex.Instance?.Info($"Survey due: {daysSinceActivation:F0} days since activation (threshold {config.DaysAfterActivation}).");

        // Without a dispatcher no prompt is shown. The window receives this same prefs instance,
        // so its writes include LastServerCheckUtc.
        uiDispatcher?.BeginInvoke(new Action(() =>
        {
            try
            {
                var window = new SurveyPromptWindow(config, prefs);
                window.Show();
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Error("Failed to show survey prompt", ex);
            }
        }));
    }

    /// <summary>
    /// Any failure returns false: no base URL, a non-success status, a timeout or malformed JSON.
    /// Only "completed": true counts as completed.
    /// </summary>
    private static async Task<bool> CheckServerCompletedAsync(SurveyConfig config, string email)
    {
        var apiBase = config.ApiBaseUrl;
        if (string.IsNullOrWhiteSpace(apiBase))
            return false;

        try
        {
            // The 8-second timeout bounds how long the background check can hang on the server.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var url = apiBase.TrimEnd('/') + "/api/survey/status?email=" + Uri.EscapeDataString(email);
            var response = await client.GetAsync(url).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return false;

            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            var obj = JObject.Parse(json);
            // A missing or null "completed" value reads as not completed.
            return (bool?)obj["completed"] == true;
        }
        catch (Exception ex)
        {
            DortaRex.Instance?.Info($"Survey server status check failed: {ex.Message}");
            return false;
        }
    }
}
