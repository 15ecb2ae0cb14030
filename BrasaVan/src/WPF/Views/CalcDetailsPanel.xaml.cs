/*
 * WPF user control whose constructor just loads its XAML-defined layout.
 */
namespace BrasaVan.WPF.Views
{
    public partial class CalcDetailsPanel : System.Windows.Controls.UserControl
    {
        public CalcDetailsPanel()
        {
            // Builds the markup's element tree; named elements are null before this.
            this.InitializeComponent();
        }
    }
}
