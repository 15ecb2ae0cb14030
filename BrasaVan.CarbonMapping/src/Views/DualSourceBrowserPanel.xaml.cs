/*
 * A user control defined wholly by its XAML, with no further logic.
 */
using System.Windows.Controls;

namespace BrasaVan.CarbonMapping.Views
{
    public partial class DualSourceBrowserPanel : UserControl
    {
        public DualSourceBrowserPanel()
        {
            InitializeComponent();
        }
    }
}
