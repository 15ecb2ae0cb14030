/*
 * One entry in a column filter list: a raw value, its display text, a count, and a checked flag
 * that notifies bindings and an internal callback when it actually changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public sealed class ColumnFilterItem : INotifyPropertyChanged
    {
        public string Value { get; set; }
        // Empty values are listed as (Blanks).
        public string Display => string.IsNullOrEmpty(Value) ? "(Blanks)" : Value;
        public int Count { get; set; }

        private bool _isChecked;
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value returns here, so neither notification fires for a no-op
                // assignment.
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Runs after PropertyChanged on each real toggle; left null, nothing extra happens.
        /// </summary>
        internal Action Changed;
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
