/*
 * A user control whose content and look come entirely from its XAML.
 */
namespace BrasaVan.CarbonMapping.Views
{
    public partial class BusyIndicator : System.Windows.Controls.UserControl
    {
        public BusyIndicator()
        {
            InitializeComponent();
        }
    }
}
