using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BrasaVan.CarbonMapping.ViewModels;

namespace BrasaVan.CarbonMapping.Views
{
    // Free-floating, non-modal editor window with its own LayerEditSession as DataContext.
    // Owned by the active host window when there is one, otherwise centred on screen.
    public partial class LayerEditorWindow : Window
    {
        public LayerEditorWindow(LayerEditSession session)
        {
            InitializeComponent();
            DataContext = session;

            var current = System.Windows.Application.Current;
            // The active visible window, never this one, becomes owner, so the editor stays above
            // it and closes with it.
            var hostWindow = current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsVisible && w.IsActive && w != this);
            if (hostWindow != null) Owner = hostWindow;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Drag the window from anywhere except inside a text box.
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.OriginalSource is FrameworkElement element && !(element is TextBoxBase))
                {
                    // DragMove throws if the button is already released by the time it runs, and
                    // that case is ignored here.
                    try { DragMove(); }
                    catch { }
                }
            };

            // Esc cancels this editor.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) session.CancelCommand.Execute(null);
            };
        }
    }
}
