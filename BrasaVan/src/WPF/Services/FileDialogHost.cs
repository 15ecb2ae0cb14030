using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace BrasaVan.WPF.Services
{
    /// <summary>
    /// Keeps a file dialog from showing up with no window of its own: parented to an
    /// owner, so it stacks over that owner rather than landing behind whatever is active.
    /// </summary>
    public static class FileDialogHost
    {
        /// <summary>
        /// Shows <paramref name="dialog"/> owned by <paramref name="preferredOwner"/>, or by
        /// whatever WPF window is otherwise available. Falls back to an unowned show only
        /// when no WPF window exists at all.
        /// </summary>
        public static bool? ShowOnTop(this FileDialog dialog, Window preferredOwner = null)
        {
            var owner = preferredOwner ?? FindOwner();
            // An owned dialog stacks above its owner. The unowned overload is used only when no
            // WPF window is found.
            return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }

        private static Window FindOwner()
        {
            var windows = Application.Current?.Windows.OfType<Window>().ToList();
            if (windows == null) return null;

            // Prefers the active visible window, else the last visible one in the window list.
            // Hidden windows are never used as owner.
            return windows.FirstOrDefault(w => w.IsActive && w.IsVisible)
                   ?? windows.LastOrDefault(w => w.IsVisible);
        }
    }
}
