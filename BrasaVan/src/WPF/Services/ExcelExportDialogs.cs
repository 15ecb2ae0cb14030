using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using BrasaVan.Sustainability.Services;
using WpfHost = System.Windows;

namespace BrasaVan.WPF.Services
{
    /// <summary>
    /// Dialogs shared by the Excel-export buttons:
    ///
    ///   before :  AskForExcelPath      -- the Save-As dialog, in front, remembering where you last saved
    ///   after  :  ShowSaved / ShowFailed  -- a confirmation with "Open file / Open folder"
    /// </summary>
    public static class ExcelExportDialogs
    {
        /// <summary>
        /// Plain-text file in roaming AppData holding one folder path; a missing or unreadable file
        /// just means nothing is remembered.
        /// </summary>
        private static readonly string RememberedFolderFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrasaVan", "last_export_folder.txt");

        // The Save-As dialog itself is shown through FileDialogHost.

        /// <summary>
        /// Asks where to save, defaulting to the last folder used rather than Documents, and
        /// loops until the chosen name is free: a workbook that is open in Excel would make
        /// the write fail later and lose the data. Returns null if the user cancels.
        /// </summary>
        public static string AskForExcelPath(string title, string kind, string projectName)
        {
            var folder = ExportFileNaming.ResolveInitialFolder(
                ReadRememberedFolder(),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

            var fileName = ExportFileNaming.DefaultFileName(
                projectName, kind, DateTime.Now, ".xlsx");

            // Ends only on cancel (null) or on a name no other program holds. Each pass builds a
            // fresh dialog so the retry can reopen on the rejected choice.
            while (true)
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    FileName = fileName,
                    Title = title,
                    InitialDirectory = folder,
                    OverwritePrompt = true,
                    CheckPathExists = true
                };

                // False and null both count as cancel.
                if (FileDialogHost.ShowOnTop(dialog) != true) return null;

                var path = dialog.FileName;
                // The folder is remembered only for an accepted path, so a rejected locked file
                // never becomes the next default.
                if (!IsLockedByAnotherProgram(path))
                {
                    RememberFolder(Path.GetDirectoryName(path));
                    return path;
                }

                TaskDialog.Show(title,
                    $"{Path.GetFileName(path)} is open in another program.\n\n" +
                    "Close it, or choose a different name.");
                // Reopen on the same folder and name, so the user can close the workbook and press
                // Save again without retyping.
                folder = Path.GetDirectoryName(path);
                fileName = Path.GetFileName(path);
            }
        }

        /// <summary>
        /// Shows a topmost confirmation for a saved export, with buttons to open the file
        /// or the folder that holds it.
        /// </summary>
        public static void ShowSaved(string title, string path, string detail = null)
        {
            // Stays "close" when the window is shut from the title bar or with Escape, so nothing
            // is opened.
            string choice = "close";

            var win = new WpfHost.Window
            {
                Title = title,
                SizeToContent = WpfHost.SizeToContent.WidthAndHeight,
                MaxWidth = 560,
                ResizeMode = WpfHost.ResizeMode.NoResize,
                WindowStartupLocation = WpfHost.WindowStartupLocation.CenterScreen,
                ShowInTaskbar = false,
                Topmost = true
            };

            // Center over the window that triggered the export, if there is one.
            var owner = WpfHost.Application.Current?.Windows
                .OfType<WpfHost.Window>()
                .FirstOrDefault(w => w.IsVisible && w.IsActive)
                ?? WpfHost.Application.Current?.Windows
                    .OfType<WpfHost.Window>()
                    .FirstOrDefault(w => w.IsVisible);
            // A window cannot own itself.
            if (owner != null && !ReferenceEquals(owner, win))
            {
                win.Owner = owner;
                // Replaces the CenterScreen set above, but only when an owner was found.
                win.WindowStartupLocation = WpfHost.WindowStartupLocation.CenterOwner;
            }

            var panel = new WpfHost.Controls.StackPanel { Margin = new WpfHost.Thickness(20) };

            panel.Children.Add(new WpfHost.Controls.TextBlock
            {
                Text = "Export saved",
                FontSize = 16,
                FontWeight = WpfHost.FontWeights.SemiBold
            });

            panel.Children.Add(new WpfHost.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(detail) ? path : $"{path}\n\n{detail}",
                TextWrapping = WpfHost.TextWrapping.Wrap,
                Margin = new WpfHost.Thickness(0, 10, 0, 14)
            });

            var buttons = new WpfHost.Controls.StackPanel
            {
                Orientation = WpfHost.Controls.Orientation.Horizontal,
                HorizontalAlignment = WpfHost.HorizontalAlignment.Right
            };

            WpfHost.Controls.Button Btn(string text, string result, bool isDefault = false)
            {
                var b = new WpfHost.Controls.Button
                {
                    Content = text,
                    Padding = new WpfHost.Thickness(14, 5, 14, 5),
                    Margin = new WpfHost.Thickness(8, 0, 0, 0),
                    IsDefault = isDefault
                };
                // The button only records its result and closes. The action runs after ShowDialog
                // returns, so Excel or Explorer opens once the confirmation has gone.
                b.Click += (_, _) => { choice = result; win.Close(); };
                return b;
            }

            buttons.Children.Add(Btn("Open file", "file"));
            buttons.Children.Add(Btn("Open folder", "folder"));
            // Close is both default and cancel, so Enter and Escape both dismiss without opening
            // anything.
            var close = Btn("Close", "close", isDefault: true);
            close.IsCancel = true;
            buttons.Children.Add(close);

            panel.Children.Add(buttons);
            win.Content = panel;
            win.ShowDialog();

            if (choice == "file") OpenFile(path);
            else if (choice == "folder") OpenFolder(path);
        }

        public static void ShowFailed(string title, string what, Exception ex)
        {
            // IOException is how Excel announces that it still holds the file open.
            var text = ex is IOException || ex is UnauthorizedAccessException
                ? $"{ex.Message}\n\nCheck that the file is not open in Excel and that the folder can be written to."
                : ex.Message;

            TaskDialog.Show(title, $"{what}\n\n{text}");
        }

        // A file Excel still holds open fails on write, *after* the extraction succeeded.
        // Noticing that while the dialog is still open lets the user pick a new name
        // rather than losing the whole export.
        private static bool IsLockedByAnotherProgram(string path)
        {
            // A file that does not exist yet cannot be held open, so a new name passes straight
            // through.
            if (!File.Exists(path)) return false;
            try
            {
                // An exclusive read-write open fails while any other process holds a handle.
                // FileMode.Open does not truncate, and the stream closes at once, so the file is
                // left as it was.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        private static void OpenFile(string path)
        {
            // On .NET 8 UseShellExecute defaults to false, and without it a .xlsx cannot be opened
            // with its associated program.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { TaskDialog.Show("Open file", $"Could not open the file.\n\n{ex.Message}"); }
        }

        private static void OpenFolder(string path)
        {
            // /select opens the containing folder with the file highlighted. The quotes keep paths
            // with spaces or commas in one argument.
            try { Process.Start("explorer.exe", $"/select,\"{path}\""); }
            catch (Exception ex) { TaskDialog.Show("Open folder", $"Could not open the folder.\n\n{ex.Message}"); }
        }

        private static string ReadRememberedFolder()
        {
            try
            {
                // Trim drops a trailing newline left by hand editing.
                return File.Exists(RememberedFolderFile) ? File.ReadAllText(RememberedFolderFile).Trim() : null;
            }
            catch { return null; }
        }

        private static void RememberFolder(string folder)
        {
            // GetDirectoryName gives null for a root path, and there is nothing to store then.
            if (string.IsNullOrWhiteSpace(folder)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RememberedFolderFile));
                File.WriteAllText(RememberedFolderFile, folder);
            }
            catch { /* best-effort memory */ }
        }
    }
}
