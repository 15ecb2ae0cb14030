using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// Shared toggle + close state for an element breakdown details panel.
    /// Re-clicking the selected item collapses it; at most one item is open.
    /// </summary>
    /// <typeparam name="T">Element detail type.</typeparam>
    public sealed class BreakdownDetailState<T> : INotifyPropertyChanged where T : class
    {
        private T? _selected;

        /// <summary>The currently open detail, or null when collapsed.</summary>
        public T? Selected
        {
            get => _selected;
            // Setting the same instance again is a no-op. Otherwise IsOpen changes along with
            // Selected, so both are raised.
            set { if (ReferenceEquals(_selected, value)) return; _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOpen))); }
        }

        public bool IsOpen => _selected != null;

        /// <summary>Raised with the closed item.</summary>
        public event Action<T>? Closed;

        /// <summary>Toggle the clicked item: re-click collapses, a different item opens (closing any other).</summary>
        public void Toggle(T item)
        {
            // A null item is ignored and never closes the panel.
            if (item == null) return;
            // The same instance collapses the panel. A different item simply replaces the open
            // one, so Closed is not raised for the item being replaced.
            if (ReferenceEquals(_selected, item)) Close(); else Selected = item;
        }

        public void Close()
        {
            var prev = _selected;
            // Closing while already collapsed raises nothing.
            if (prev == null) return;
            // Selected is cleared before Closed fires, so handlers see IsOpen as false.
            Selected = null;
            Closed?.Invoke(prev);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>One row of the per-element calculation log table.</summary>
    public sealed class CalcStepRow
    {
        /// <summary>Standard clause reference, e.g. "Annex BB (1)", "n/a (practice manual)".</summary>
        public string Ref { get; set; } = string.Empty;
        public string Formula { get; set; } = string.Empty;
        /// <summary>Formula with values substituted.</summary>
        public string Substitution { get; set; } = string.Empty;
        public string Result { get; set; } = string.Empty;
        /// <summary>True for the row that produced the element's governing value.</summary>
        public bool IsGoverning { get; set; }
    }

    /// <summary>One labelled input line for the detail panel.</summary>
    public sealed class CalcInputRow
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        /// <summary>Source annotation, e.g. "from BIM", "model default", "assumed".</summary>
        public string Source { get; set; } = string.Empty;
        /// <summary>True for assumed or estimated inputs.</summary>
        public bool IsAssumed { get; set; }
    }
}
