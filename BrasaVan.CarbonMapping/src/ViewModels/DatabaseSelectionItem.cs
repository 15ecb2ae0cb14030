/*
 * Holds one selectable name whose IsChecked setter notifies listeners only on a real change. The
 * constructor writes the backing field directly, so the starting state raises neither
 * PropertyChanged nor CheckedChanged.
 */
using System;

namespace BrasaVan.CarbonMapping.ViewModels
{
    // A checkable database entry for a lookup drawer, with an optional detail line and group header.
    public class DatabaseSelectionItem : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isChecked;

        public string Name { get; }
        /// <summary>
        /// Setting the current value again does nothing. On a change, PropertyChanged is raised
        /// first, then the CheckedChanged callback runs.
        /// </summary>
        public bool IsChecked { get => _isChecked; set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(nameof(IsChecked)); CheckedChanged?.Invoke(this); } } }
        /// <summary>
        /// A plain delegate rather than an event, so assigning it replaces any earlier handler;
        /// when null, no callback runs.
        /// </summary>
        public Action<DatabaseSelectionItem> CheckedChanged { get; set; }
        public DatabaseSelectionItem(string name, bool isChecked, string detail = null, string groupHeader = null)
        {
            Name = name;
            _isChecked = isChecked;
            Detail = detail;
            GroupHeader = groupHeader;
        }

        public string Detail { get; }
        public string GroupHeader { get; }
        /// <summary>
        /// Null and empty both count as no header.
        /// </summary>
        public bool HasGroupHeader => !string.IsNullOrEmpty(GroupHeader);
        public bool HasDetail => !string.IsNullOrEmpty(Detail);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
