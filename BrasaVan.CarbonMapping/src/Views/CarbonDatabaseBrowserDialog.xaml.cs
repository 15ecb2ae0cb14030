/*
 * Dialog that wraps a CarbonDatabaseBrowserViewModel for one mapping row, passing it the family
 * name, a construction label, two database clients and the mapping service. The view model's
 * events close the window, and ResultMapping is read once it has closed.
 */
using System.Windows;
using System.Windows.Input;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.Views
{
    public partial class CarbonDatabaseBrowserDialog : Window
    {
        private readonly CarbonDatabaseBrowserViewModel _vm;

        public CarbonDatabaseBrowserDialog(IMappingRow row, IMaterialDatabaseClient co2Client, IMaterialDatabaseClient oekoClient, CarbonMappingService mappingService)
        {
            InitializeComponent();

            // Instance rows get the material in brackets, so type "Wall 200" with material
            // "Concrete" gives "Wall 200 [Concrete]"; other rows use the type name alone.
            string constructionLabel = row.ParameterType == "Instance"
                ? $"{row.FamilyTypeName} [{row.InstanceMaterialName}]"
                : row.FamilyTypeName;
            _vm = new CarbonDatabaseBrowserViewModel(row.FamilyName, constructionLabel,
                co2Client, oekoClient, mappingService);

            _vm.MaterialSelected += _ => { DialogResult = true; Close(); };
            // A close request sets DialogResult to false only when the view model reports no
            // result.
            _vm.CloseRequested += () => { if (!_vm.DialogResult) DialogResult = false; Close(); };

            DataContext = _vm;
        }

        public CarbonMaterialMapping ResultMapping => _vm.ResultMapping;

        private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click on a result row runs the same select command as the button, and only
            // when that command can execute.
            if (_vm.SelectCommand.CanExecute(null)) _vm.SelectCommand.Execute(null);
        }
    }
}
