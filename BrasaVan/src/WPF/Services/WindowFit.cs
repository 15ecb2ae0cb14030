using System;
using System.Windows;

namespace BrasaVan.WPF.Services
{
    /// <summary>
    /// Keeps a window inside the screen's work area: a window designed larger than the screen is shrunk
    /// to it and capped there, so its buttons stay reachable on small or scaled displays.
    /// </summary>
    public static class WindowFit
    {
        public static void Apply(Window window)
        {
            if (window == null) return;
            var area = SystemParameters.WorkArea;
            if (area.Width <= 0 || area.Height <= 0) return;
            window.MaxWidth = Math.Min(window.MaxWidth, area.Width);
            window.MaxHeight = Math.Min(window.MaxHeight, area.Height);
            if (!double.IsNaN(window.Width) && window.Width > area.Width) window.Width = area.Width;
            if (!double.IsNaN(window.Height) && window.Height > area.Height) window.Height = area.Height;
        }
    }
}
