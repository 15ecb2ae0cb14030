using System;
using System.Runtime.InteropServices;
using DalmeZa;
using Autodesk.Revit.DB;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// Writes to Revit's own status bar, the strip at the bottom of the
    /// application window. The strip is found through the operating system by
    /// its window class, msctls_statusbar32, as a child of the main window,
    /// and its text is set directly.
    /// </summary>
    public static class RevitStatusBar
    {
        private const string StatusBarClass = "msctls_statusbar32";

        /// <summary>
        /// Only a non-zero handle is cached, so a failed lookup is retried on the next call. Once
        /// found, the handle is reused for the rest of the process.
        /// </summary>
        private static IntPtr _cachedHandle = IntPtr.Zero;
        private static readonly object _lock = new();

        /// <summary>
        /// Replaces the strip's text. An empty or null string clears it.
        /// </summary>
        public static void SetText(string? text)
        {
            try
            {
                IntPtr handle = GetStatusBarHandle();
                if (handle == IntPtr.Zero) return;

                // Prefixed so a glance at the status bar says where the
                // message came from.
                string value = string.IsNullOrEmpty(text) ? string.Empty : "BrasaVan: " + text;
                // The return value is ignored, so a failed write leaves the old text in place.
                SetWindowText(handle, value);
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Info($"[RevitStatusBar] SetText failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the strip back to its empty state.
        /// </summary>
        public static void Clear() => SetText(string.Empty);

        /// <summary>
        /// Writes a progress line in one common shape, for example
        /// "Checking floors: 3 of 7". Without a positive total only the phase
        /// is shown.
        /// </summary>
        public static void SetProgress(string? phase, int current, int total)
        {
            if (string.IsNullOrEmpty(phase)) phase = "Working";
            if (total <= 0)
            {
                SetText(phase);
                return;
            }
            // N0 adds the current culture's group separators, so 1200 shows as "1,200" under an
            // English culture.
            SetText($"{phase}: {current:N0} of {total:N0}");
        }

        private static IntPtr GetStatusBarHandle()
        {
            // The lock makes concurrent callers share one lookup and one write of the cache.
            lock (_lock)
            {
                if (_cachedHandle != IntPtr.Zero) return _cachedHandle;

                try
                {
                    IntPtr main = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                    // With no main window yet nothing is shown and nothing is cached, so a later
                    // call tries again.
                    if (main == IntPtr.Zero) return IntPtr.Zero;

                    // The strip is looked up as a child of the main window,
                    // never across the desktop, which could find another program.
                    _cachedHandle = FindWindowEx(main, IntPtr.Zero, StatusBarClass, null);
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Info($"[RevitStatusBar] Handle lookup failed: {ex.Message}");
                    _cachedHandle = IntPtr.Zero;
                }

                return _cachedHandle;
            }
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter,
            string lpszClass, string? lpszWindow);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int SetWindowText(IntPtr hWnd, string lpString);
    }
}
