/*
 * Wraps one CostEntry as an editable table row. Reads pass straight through to the entry. Setting
 * UnitCost writes the entry and forwards the value to CostDataService under the entry's material
 * class. It then raises change notifications for every property that reads the entry.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// Represents a single cost data entry in the table
    /// </summary>
    public class CostEntryViewModel : INotifyPropertyChanged
    {
        private readonly CostEntry _entry;
        private readonly CostDataService _costService;

        public CostEntryViewModel(CostEntry entry, CostDataService costService)
        {
            _entry = entry;
            _costService = costService;
        }

        public string MaterialClass => _entry.MaterialClass;

        // Editable UnitCost
        public double UnitCost
        {
            get => _entry.UnitCost;
            set
            {
                // Changes of 0.01 or less are ignored: setting 100.005 on 100 neither writes nor
                // notifies.
                if (Math.Abs(_entry.UnitCost - value) > 0.01)
                {
                    _entry.UnitCost = value;
                    _costService.SetCost(_entry.MaterialClass, value);
                    OnPropertyChanged(nameof(UnitCost));
                    OnPropertyChanged(nameof(UnitCostFormatted));
                    OnPropertyChanged(nameof(IsUserModified));
                    // Source and IsUserModified are notified after SetCost so bindings re-read the
                    // entry's Source.
                    OnPropertyChanged(nameof(Source));
                }
            }
        }

        public string UnitCostFormatted => DashboardViewModel.FormatCurrency(UnitCost, "N0");
        public string Description => _entry.Description;
        public string Source => _entry.Source;
        /// <summary>
        /// Matches only the exact, case-sensitive strings "User" and "Excel Import".
        /// </summary>
        public bool IsUserModified => _entry.Source == "User" || _entry.Source == "Excel Import";
        public string LastModified => _entry.LastModified.ToString("yyyy-MM-dd HH:mm");

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
