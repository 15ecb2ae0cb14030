using System;
using System.Diagnostics;
using System.Reflection;
using DalmeZa;

namespace BrasaVan.Revit.Survey;

/// <summary>
/// Opens the survey page in the user's default browser, decorated with
/// context (email, name, plugin version) as query parameters so the survey
/// form can prefill recognised fields or route by source.
/// </summary>
internal static class SurveyLauncher
{
    /// <summary>
    /// Loads config + prefs from disk and opens the survey URL.
    /// Returns false if no URL is configured or the browser could not be launched.
    /// </summary>
    public static bool OpenFeedback()
    {
        try
        {
            var config = SurveyConfig.Load();
            if (config == null || string.IsNullOrWhiteSpace(config.Url))
                return false;

            var prefs = SurveyPrefs.Load();
            // Clearing the stamp makes the next startup query the server, so a response submitted
            // now is seen without waiting 24 hours.
            prefs.LastServerCheckUtc = null;
            prefs.Save();

            var url = BuildSurveyUrl(config, prefs);
            return Open(url);
        }
        catch (Exception ex)
        {
            DortaRex.Instance?.Error("Failed to open feedback page", ex);
            return false;
        }
    }

    internal static bool Open(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        try
        {
            // UseShellExecute hands the URL to the default browser; without it, Process.Start
            // treats the URL as an executable to run.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            DortaRex.Instance?.Error($"Failed to open survey URL: {url}", ex);
            return false;
        }
    }

    /// <summary>
    /// Appends source-tracking query parameters to the base survey URL.
    /// Always adds <c>?source=revit</c> or <c>&amp;source=revit</c>; appends
    /// email, name, and v (plugin version) when available.
    /// </summary>
    internal static string BuildSurveyUrl(SurveyConfig config, SurveyPrefs prefs)
    {
        var baseUrl = config.Url!;
        if (string.IsNullOrWhiteSpace(baseUrl))
            return baseUrl;

        // An assembly without a version leaves this empty, and the v parameter is then omitted.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

        var separator = baseUrl.Contains("?") ? "&" : "?";
        var result = baseUrl + separator + "source=revit";

        if (!string.IsNullOrWhiteSpace(prefs.Email))
            result += "&email=" + Uri.EscapeDataString(prefs.Email);

        if (!string.IsNullOrWhiteSpace(prefs.Name))
            result += "&name=" + Uri.EscapeDataString(prefs.Name);

        if (!string.IsNullOrWhiteSpace(version))
            result += "&v=" + Uri.EscapeDataString(version);

        return result;
    }
}
