/*
 * Window that shows a DualSourceBrowserViewModel and closes with DialogResult true on its Applied
 * event or false on its Cancel event; dragging the title bar with the left button moves the
 * window.
 */
using System.Windows;
using System.Windows.Input;
using BrasaVan.CarbonMapping.ViewModels;

namespace BrasaVan.CarbonMapping.Views
{
    public partial class DualSourceBrowserDialog : Window
    {
        public DualSourceBrowserDialog(DualSourceBrowserViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.Applied += () => { DialogResult = true; Close(); };
            vm.Cancel += () => { DialogResult = false; Close(); };
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
