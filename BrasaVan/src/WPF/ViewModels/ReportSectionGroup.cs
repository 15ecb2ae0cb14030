/*
 * Groups section toggles under one title for the report section picker. The constructor subscribes
 * to each item so that a change to Included refreshes the count and the toggle label.
 * ToggleCommand hands the whole group to the caller's toggle action; the group never flips items
 * itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BrasaVan.WPF.Views;

namespace BrasaVan.WPF.ViewModels;

/// <summary>
/// One titled card of the report section picker.
/// </summary>
public sealed class ReportSectionGroup : INotifyPropertyChanged
{
    public ReportSectionGroup(string title, IEnumerable<SectionToggle> items, Action<ReportSectionGroup> toggle)
    {
        Title = title;
        // Items are copied once, so the subscribed items and the counted items are always the same
        // set.
        Items = items.ToList();
        foreach (SectionToggle item in Items)
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(SectionToggle.Included))
                    return;

                OnPropertyChanged(nameof(CountText));
                OnPropertyChanged(nameof(ToggleLabel));
            };
        ToggleCommand = new RelayCommand(_ => toggle(this));
    }

    public string Title { get; }

    public IReadOnlyList<SectionToggle> Items { get; }

    public string CountText => $"{Items.Count(item => item.Included)} of {Items.Count}";

    /// <summary>
    /// For an empty group, All returns true, so the label reads "Clear group".
    /// </summary>
    public string ToggleLabel => Items.All(item => item.Included) ? "Clear group" : "Select group";

    public ICommand ToggleCommand { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
