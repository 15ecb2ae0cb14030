/*
 * Shows the bug-report panel in its own window, assigning the given view model as the DataContext
 * of the element named Panel once the XAML has loaded.
 */
using System.Windows;

namespace BrasaVan.AI.UI.Views;

public partial class BugReportWindow : Window
{
    public BugReportWindow(object viewModel)
    {
        InitializeComponent();
        Panel.DataContext = viewModel;
    }
}
