/*
 * Shows the survey prompt and stores the user's choice in the shared prefs before closing. Sharing
 * clears the server-check time and opens the survey, while Later sets a snooze end SnoozeDays from
 * now.
 */
using System;
using System.Windows;
using BrasaVan.WPF.Services;

namespace BrasaVan.Revit.Survey;

public partial class SurveyPromptWindow : Window
{
    private readonly SurveyConfig _config;
    private readonly SurveyPrefs _prefs;

    internal SurveyPromptWindow(SurveyConfig config, SurveyPrefs prefs)
    {
        InitializeComponent();
        WindowFit.Apply(this);
        _config = config;
        _prefs = prefs;
    }

    private void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        // With no check time stored, the next background check asks the server at once instead of
        // waiting out its 24-hour throttle.
        _prefs.LastServerCheckUtc = null;
        _prefs.Save();
        OpenSurvey();
        Close();
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        // Snoozed, not dismissed: no "completed" flag, so it comes back after the snooze window.
        _prefs.SnoozedUntilUtc = DateTime.UtcNow.AddDays(_config.SnoozeDays);
        _prefs.Save();
        Close();
    }

    private void OpenSurvey()
    {
        SurveyLauncher.Open(SurveyLauncher.BuildSurveyUrl(_config, _prefs));
    }
}
