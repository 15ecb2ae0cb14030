/*
 * Shows the current and latest versions, an optional release date and up to ten note bullets, with
 * buttons to download, open all notes, dismiss or skip this version. UpdateChecker builds it on
 * the UI thread, and it keeps the manifest for its button handlers. Skip writes the exact version
 * string to UpdatePrefs, so later checks for that version stop before the prompt. Download and
 * notes both pass their URL to OpenUrl.
 */
using DalmeZa;
using BrasaVan.WPF.Services;
using System;
using System.Diagnostics;
using System.Windows;

namespace BrasaVan.Revit.Updates
{
    /// <summary>
    /// In-app update prompt. Deliberately modest — the goal is a courteous
    /// ping when a new BrasaVan version is available, not a forced upgrade.
    /// </summary>
    public partial class UpdatePromptWindow : Window
    {
        private readonly UpdateManifest _manifest;

        internal UpdatePromptWindow(string currentVersion, UpdateManifest manifest, string[] releaseNoteLines)
        {
            InitializeComponent();

            WindowFit.Apply(this);

            _manifest = manifest;

            VersionLine.Text = $"Current: {currentVersion}   →   Latest: {manifest.LatestVersion}";
            ReleaseDateLine.Text = string.IsNullOrWhiteSpace(manifest.ReleaseDate)
                ? string.Empty
                : $"Released {manifest.ReleaseDate}";

            // With no notes URL the link is disabled, so its handler is not reached through the
            // link.
            if (string.IsNullOrWhiteSpace(manifest.ReleaseNotesUrl))
                AllNotesLink.IsEnabled = false;

            // Show the extracted bullets; if extraction produced nothing, the fallback text stays.
            if (releaseNoteLines != null && releaseNoteLines.Length > 0)
            {
                FallbackText.Visibility = Visibility.Collapsed;
                WhatsNewLabel.Visibility = Visibility.Visible;
                NotesScroll.Visibility = Visibility.Visible;
                NotesList.ItemsSource = releaseNoteLines;
            }
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes even when the URL is blank or the shell launch failed.
            OpenUrl(_manifest.DownloadUrl);
            Close();
        }

        private void AllNotesLink_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(_manifest.ReleaseNotesUrl);
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is saved, so the next startup check prompts again.
            Close();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            var prefs = UpdatePrefs.Load();
            prefs.SkippedVersion = _manifest.LatestVersion;
            prefs.LastCheckUtc = DateTime.UtcNow;
            prefs.Save();
            Close();
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the default browser; a blank URL does nothing.
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                DortaRex.Instance?.Error($"Failed to open URL: {url}", ex);
            }
        }
    }
}
