using System.ComponentModel;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
    }
}
