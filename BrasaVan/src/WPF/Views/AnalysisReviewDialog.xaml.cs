using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrasaVan.Reporting;
using BrasaVan.StructuralAnalysis.Core.Models;
using BrasaVan.WPF.ViewModels;

namespace BrasaVan.WPF.Views;

/// <summary>
/// Lets the user look at what is about to be analysed and run again if they do not like it.
///
/// It shows up to four things: the run settings ("what assumptions will you analyse
/// against"), the automatic material mapping, the numbers being carried into the report
/// ("quantities"), and the structural-analysis data ("what am I scoring you on"). Any of
/// them can be present on their own: pass <paramref name="settings"/> and
/// <paramref name="structural"/> for the full pre-run review, either one alone, or
/// <paramref name="quantities"/> alone for the quantity-only check.
/// </summary>
public partial class AnalysisReviewDialog : Window
{
    /// <summary>
    /// A null callback leaves every "Select in model" button disabled, with a tooltip saying why.
    /// </summary>
    private readonly Action<IEnumerable<long>>? _selectInModel;
    /// <summary>
    /// This list is trimmed as items are confirmed, and UpdateVerdict reads its count.
    /// </summary>
    private List<DashboardViewModel.QuantityReviewItem> _quantities = new List<DashboardViewModel.QuantityReviewItem>();
    private StructuralReviewSummary? _structuralSummary;
    private AnalysisSettingsSummary? _settingsSummary;
    private BrasaVan.CarbonMapping.ViewModels.AutoMappingReview? _mappingReview;

    /// <summary>True when the user chose Analyze and the analysis should continue.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// True when the user chose to go fix the material mapping first.
    /// </summary>
    public bool CorrectMappingRequested { get; private set; }

    /// <param name="settings">Null to hide the run-settings section.</param>
    /// <param name="structural">Null to hide the structural-analysis section.</param>
    /// <param name="selectInModel">Selects a set of flagged elements in Revit. Null disables the button.</param>
    public AnalysisReviewDialog(
        AnalysisSettingsSummary? settings,
        StructuralReviewSummary? structural,
        Action<IEnumerable<long>>? selectInModel = null,
        BrasaVan.CarbonMapping.ViewModels.AutoMappingReview? mapping = null,
        IEnumerable<BrasaVan.WPF.ViewModels.DashboardViewModel.QuantityReviewItem>? quantities = null)
    {
        InitializeComponent();
        BrasaVan.WPF.Services.WindowFit.Apply(this);
        _selectInModel = selectInModel;

        SettingsSection.Visibility = settings != null ? Visibility.Visible : Visibility.Collapsed;
        StructuralSection.Visibility = structural != null ? Visibility.Visible : Visibility.Collapsed;
        // The colour-coded at-a-glance strip (how many flagged vs confirmed) reads
        // against the model picture, so it only appears when model picture does.
        StatBar.Visibility = structural != null ? Visibility.Visible : Visibility.Collapsed;
        // This starts hidden. Only PopulateStructural shows it, and only when an element was
        // excluded or needed a default material.
        AcknowledgeRow.Visibility = Visibility.Collapsed;
        // This sets the column split and the window size, replacing the size given in the XAML.
        ApplyLayoutFor(settings != null, structural != null);

        // A review with no content hides the section just as a null one does.
        var hasMapping = mapping != null && mapping.HasContent;
        MappingSection.Visibility = hasMapping ? Visibility.Visible : Visibility.Collapsed;
        if (hasMapping)
            PopulateMapping(mapping!);

        // Both sections together get a general title. Structural alone uses the project name as
        // the subtitle.
        if (settings != null && structural != null)
        {
            TitleText.Text = "Review before running analysis";
            SubtitleText.Text = "You can change the settings below in the Configuration tab, then run again.";
            // With two columns side by side, each one carries its own heading.
            StructuralSectionHeading.Visibility = Visibility.Visible;
        }
        else if (structural != null)
        {
            TitleText.Text = "Review before running structural efficiency analysis";
            SubtitleText.Text = structural.ProjectName;
            StructuralSectionHeading.Visibility = Visibility.Collapsed;
        }
        else if (settings != null)
        {
            TitleText.Text = "These settings will be used for this run";
            SubtitleText.Text = "You can change any of these in the Configuration tab, then run again.";
        }
        else
        {
            TitleText.Text = "Review before the run continues";
            SubtitleText.Text = "Fix anything in the model or the Materials tab, then run again.";
            // This runs after ApplyLayoutFor at 378, so it overrides the height set there. For the
            // quantity-only or mapping-only review the cap is 620, or the work area minus 40 when
            // that is smaller. For example, a 600-high work area gives 560.
            Height = Math.Min(620, SystemParameters.WorkArea.Height - 40);
        }

        if (settings != null) PopulateSettings(settings);

        // Quantity rows are shown inside this same review. Keep the list so the rows
        // can be removed as the user resolves them.
        _quantities = quantities?.ToList() ?? new List<DashboardViewModel.QuantityReviewItem>();
        PopulateQuantities();

        // With a structural summary, PopulateStructural decides whether Analyze starts enabled.
        // Without one, nothing can require acknowledgement, so it is enabled here.
        if (structural != null) PopulateStructural(structural);
        else ProceedBtn.IsEnabled = true;

        // These are stored before UpdateVerdict at 423, which reads them. Later verdict refreshes
        // from the quantity list read the same fields.
        _structuralSummary = structural;
        _settingsSummary = settings;
        _mappingReview = mapping;
        UpdateVerdict();
    }

    /// <summary>
    /// One line at the top saying what the user is looking at before deciding. Countable
    /// (how many quantities and model observations are attached) rather than a single
    /// pass/fail gate, because none of them stop the run.
    /// </summary>
    private void UpdateVerdict()
    {
        // Each source counts as at most one note, whatever its size. For example, 3 excluded
        // elements, 12 with default material and 5 quantities give 3 notes, not 20.
        int notes = 0;
        if (_structuralSummary != null)
        {
            if (_structuralSummary.NonStructuralExcludedCount > 0) notes++;
            if (_structuralSummary.DefaultMaterialElementCount > 0) notes++;
        }
        // The mapping counts as a note when the service could not be reached or any row is below
        // HighConfidence.
        if (_mappingReview != null && _mappingReview.HasContent &&
            (_mappingReview.ServiceUnavailable ||
             _mappingReview.Rows.Any(r => r.State != BrasaVan.CarbonMapping.ViewModels.AutoMapState.HighConfidence)))
            notes++;
        if (_quantities.Count                                                        > 0) notes++;
        if (_settingsSummary != null &&
            !string.IsNullOrWhiteSpace(_settingsSummary.RegionWarning)) notes++;

        var clear = notes == 0;
        var brush = (Brush)FindResource(clear ? "EcoGreen" : "BrandPrimary");
        VerdictBar.BorderBrush = brush;
        VerdictIcon.BorderBrush = brush;
        VerdictGlyph.Foreground = brush;
        VerdictGlyph.Text = clear ? "✓" : "!";
        VerdictTitle.Text = clear
            ? "Ready to run"
            : notes == 1 ? "Ready to run, with 1 note"
                         : $"Ready to run, with {notes} notes";
        VerdictDetail.Text = clear
            ? "Nothing needs a look before the run."
            : "Each note is a warning, not a blocker. Open one to see what was assumed.";
        VerdictBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The numbers about to be taken from the model, grouped by the reason they were
    /// flagged. "Confirm all" handles the case where none of it is wrong.
    /// </summary>
    private void PopulateQuantities()
    {
        // This clears first so a repeat call never stacks a second card.
        QuantityHost.Children.Clear();
        if (_quantities.Count == 0)
        {
            QuantitySection.Visibility = Visibility.Collapsed;
            return;
        }

        QuantitySection.Visibility = Visibility.Visible;
        var accent = (Brush)FindResource("BrandPrimary");
        var muted  = (Brush)FindResource("TextMuted");
        var main   = (Brush)FindResource("TextMain");
        var line   = (Brush)FindResource("BorderLight");

        var card = new Border
        {
            BorderBrush     = accent,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(10),
            Padding         = new Thickness(12, 10, 12, 10)
        };
        var panel = new StackPanel();
        card.Child = panel;

        // One compact summary row. The list is collapsed by default and only expanded
        // on request, so many flagged elements do not push the rest of the dialog off
        // the bottom of the screen.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            BorderBrush = accent, BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Child = new TextBlock
        {
            Text = "!", Foreground = accent, FontWeight = FontWeights.Bold, FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 0);

        var summary = new StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var titleText = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = main };
        var detailText = new TextBlock
        {
            FontSize = 11.5, Foreground = muted, TextWrapping = TextWrapping.Wrap
        };
        summary.Children.Add(titleText);
        summary.Children.Add(detailText);
        Grid.SetColumn(summary, 1);

        var confirmAll = new Button
        {
            Content = "Confirm all", Style = (Style)FindResource("SecondaryButtonStyle"),
            Padding = new Thickness(10, 4, 10, 4), FontSize = 11.5, Margin = new Thickness(0, 0, 6, 0)
        };
        Grid.SetColumn(confirmAll, 2);

        // The list is in a ScrollViewer with a capped height. The cap keeps the rest of
        // the dialog reachable; the scrollbar keeps every row reachable.
        var listHost = new StackPanel();
        // The list starts collapsed and is capped at 190 high. A long list scrolls inside the card
        // instead of pushing the buttons off screen.
        var scroller = new ScrollViewer
        {
            MaxHeight = 190,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 10, 0, 0),
            Content = listHost
        };

        var toggle = new Button
        {
            Content = "View", Style = (Style)FindResource("SecondaryButtonStyle"),
            Padding = new Thickness(10, 4, 10, 4), FontSize = 11.5
        };
        Grid.SetColumn(toggle, 3);

        // Rebuilds the whole list, grouped by reason.
        void Rebuild()
        {
            listHost.Children.Clear();
            int total = _quantities.Count;

            // When the last item is confirmed the whole section collapses. The verdict is
            // recomputed so the quantity note disappears from the count.
            if (total == 0)
            {
                QuantityHost.Children.Clear();
                QuantitySection.Visibility = Visibility.Collapsed;
                UpdateVerdict();
                return;
            }

            titleText.Text = total == 1
                ? "1 quantity to review"
                : $"{total} quantities to review";
            // With one reason, its text goes in the summary line and the per-group headings are
            // skipped. With several reasons, the summary gives only the count and each group gets
            // a heading.
            var reasons = _quantities.Select(q => q.Reason).Distinct().ToList();
            detailText.Text = reasons.Count == 1
                ? reasons[0] + " Nothing was changed."
                : $"{reasons.Count} kinds of problem. Nothing was changed.";

            // GroupBy yields groups in the order each reason first appears in _quantities.
            foreach (var group in _quantities.GroupBy(q => q.Reason))
            {
                if (reasons.Count > 1)
                    listHost.Children.Add(new TextBlock
                    {
                        Text = group.Key, FontSize = 11, Foreground = muted,
                        Margin = new Thickness(0, 6, 0, 2), TextWrapping = TextWrapping.Wrap
                    });

                // One ToList first: each Confirm removes from _quantities, so the
                // group cannot be enumerated lazily while its rows are being rebuilt.
                foreach (var item in group.ToList())
                {
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var label = new TextBlock
                    {
                        Text = item.Heading, FontSize = 12, Foreground = main,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    var select = new Button
                    {
                        Content = "Select in model", Style = (Style)FindResource("SecondaryButtonStyle"),
                        Padding = new Thickness(8, 3, 8, 3), FontSize = 11,
                        Margin = new Thickness(8, 3, 0, 3), Command = item.SelectCommand
                    };
                    var confirm = new Button
                    {
                        Content = "Confirm", Style = (Style)FindResource("SecondaryButtonStyle"),
                        Padding = new Thickness(8, 3, 8, 3), FontSize = 11, Margin = new Thickness(6, 3, 0, 3)
                    };
                    // A confirm runs the item's command, drops it from the list and redraws every
                    // row. The card header totals therefore always match what remains.
                    confirm.Click += (_, __) =>
                    {
                        item.ConfirmCommand?.Execute(null);
                        _quantities.Remove(item);
                        Rebuild();
                    };
                    Grid.SetColumn(select, 1);
                    Grid.SetColumn(confirm, 2);
                    row.Children.Add(label);
                    row.Children.Add(select);
                    row.Children.Add(confirm);

                    listHost.Children.Add(new Border
                    {
                        BorderBrush = line, BorderThickness = new Thickness(0, 1, 0, 0),
                        Child = row
                    });
                }
            }
        }

        // Confirm all resolves every item; the section collapses once the list is empty.
        confirmAll.Click += (_, __) =>
        {
            // This iterates a copy so the list can be cleared straight after. Items with no
            // ConfirmCommand are still removed.
            foreach (var item in _quantities.ToList()) item.ConfirmCommand?.Execute(null);
            _quantities.Clear();
            Rebuild();
        };

        toggle.Click += (_, __) =>
        {
            bool showing = scroller.Visibility == Visibility.Visible;
            scroller.Visibility = showing ? Visibility.Collapsed : Visibility.Visible;
            toggle.Content = showing ? "View" : "Hide";
        };

        header.Children.Add(badge);
        header.Children.Add(summary);
        header.Children.Add(confirmAll);
        header.Children.Add(toggle);
        panel.Children.Add(header);
        panel.Children.Add(scroller);

        // The first build fills the title and detail texts before the card goes on screen.
        Rebuild();
        QuantityHost.Children.Add(card);
    }

    /// <summary>
    /// Chooses the window size and which columns share it.
    ///
    /// Both sections live in the same scroll viewer, so on a model with a few hundred
    /// flagged elements the structural cards are below the visible area unless the
    /// window itself is tall enough. Height is capped by the screen, not by content,
    /// so the window always fits.
    /// </summary>
    private void ApplyLayoutFor(bool hasSettings, bool hasStructural)
    {
        bool both = hasSettings && hasStructural;

        // When there is only one column the heading for the missing one is redundant,
        // and the remaining column needs nothing around it.
        SettingsSectionHeading.Visibility = both ? Visibility.Visible : Visibility.Collapsed;

        // A zero star width gives the absent section no space, and the gap column is 24 only when
        // both sections are shown.
        SettingsColumn.Width   = new GridLength(hasSettings    ? 1 : 0, GridUnitType.Star);
        StructuralColumn.Width = new GridLength(hasStructural  ? 1 : 0, GridUnitType.Star);
        GapColumn.Width        = new GridLength(both ? 24 : 0);

        // These sizes are capped to the work area minus 40 on each axis. A 1280-wide screen gets
        // 1240 instead of 1040, and a 720-high one gets 680 instead of 760.
        double width  = both ? 1040 : 680;
        double height = both ? 760  : 760;
        // Fit to the screen. On a small laptop the dialog would otherwise run off the
        // bottom and the buttons at the foot of it would be unreachable.
        Width  = Math.Min(width,  SystemParameters.WorkArea.Width  - 40);
        Height = Math.Min(height, SystemParameters.WorkArea.Height - 40);
    }

    private void PopulateSettings(AnalysisSettingsSummary s)
    {
        RegionText.Text        = string.IsNullOrWhiteSpace(s.Region)       ? "Not set" : s.Region!;
        BuildingTypeText.Text  = string.IsNullOrWhiteSpace(s.BuildingType) ? "Not set" : s.BuildingType!;
        // Null, zero and negative areas all show "Not set". With the invariant culture, 12345.6 is
        // shown as "12,346".
        GfaText.Text           = s.GrossFloorAreaM2 is > 0 ? s.GrossFloorAreaM2.Value.ToString("N0", CultureInfo.InvariantCulture) : "Not set";
        ClimateText.Text       = string.IsNullOrWhiteSpace(s.ClimateCity)  ? "Off, embodied carbon only" : s.ClimateCity!;
        LiveLoadText.Text      = $"{s.LiveLoadKnPerM2:F1} kN/m²";
        StructuralEfficiencyText.Text = s.StructuralEfficiencyEnabled
            ? $"On, optimal {s.OptimalCapacityRatio:P0}, minimum {s.MinimumAcceptableRatio:P0}"
            : "Off";
        StructuralEfficiencyNote.Visibility = s.StructuralEfficiencyEnabled ? Visibility.Visible : Visibility.Collapsed;
        ElectricityPriceText.Text = $"€{s.ElectricityPriceEurPerKwh:F2} / kWh";
        BuildingLifetimeText.Text = $"{s.BuildingLifetimeYears} years";
        HmsComplianceText.Text = s.HmsComplianceEnabled ? "On, results in kgCO2e/m²/yr over 50 years" : "Off";
        HmsComplianceNote.Visibility = s.HmsComplianceEnabled ? Visibility.Visible : Visibility.Collapsed;

        // Shown whenever there is a region warning, whether or not climate is on.
        RegionWarningText.Text = s.RegionWarning ?? "";
        RegionWarningRow.Visibility = string.IsNullOrWhiteSpace(s.RegionWarning)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PopulateMapping(BrasaVan.CarbonMapping.ViewModels.AutoMappingReview mapping)
    {
        MappingSummaryText.Text = mapping.SummaryText;

        // Only when the service failed, not when there simply was nothing to map.
        if (mapping.ServiceUnavailable && mapping.SkippedReason == null)
        {
            MappingUnavailableText.Text =
                "The AI mapping service could not be reached for some materials. " +
                "They are priced on class estimates, not on a matched record. Try Analyze again in a moment.";
            MappingUnavailableText.Visibility = Visibility.Visible;
        }

        MappingRowsHost.Children.Clear();
        foreach (var row in mapping.Rows)
        {
            bool confident = row.State == BrasaVan.CarbonMapping.ViewModels.AutoMapState.HighConfidence;

            var line = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new TextBlock
            {
                Text = row.Label, FontSize = 12, Foreground = (Brush)FindResource("TextMain"),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The name is trimmed with an ellipsis, so the tooltip carries the full label.
            name.ToolTip = row.Label;
            var state = new TextBlock
            {
                Text = BrasaVan.CarbonMapping.ViewModels.AutoMapping.StateLabel(row.State),
                FontSize = 11, Margin = new Thickness(10, 0, 0, 0),
                Foreground = (Brush)FindResource(confident ? "TextMuted" : "BrandPrimary")
            };
            Grid.SetColumn(state, 1);
            line.Children.Add(name);
            line.Children.Add(state);

            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            block.Children.Add(line);
            block.Children.Add(new TextBlock
            {
                Text = row.Detail, FontSize = 11,
                Foreground = (Brush)FindResource("TextMuted"), TextWrapping = TextWrapping.Wrap
            });
            // Only the rows that fell below the trust threshold carry a reason worth
            // showing. The service's own wording, so this commits to no number.
            if (row.State == BrasaVan.CarbonMapping.ViewModels.AutoMapState.NeedsReview &&
                !string.IsNullOrEmpty(row.Reason))
                block.Children.Add(new TextBlock
                {
                    Text = row.Reason, FontSize = 11,
                    Foreground = (Brush)FindResource("TextMuted"), TextWrapping = TextWrapping.Wrap
                });
            MappingRowsHost.Children.Add(block);
        }

        // This is offered only when there are rows to correct.
        CorrectMappingBtn.Visibility = mapping.Rows.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// This closes the dialog with a false result, the same as Cancel. The caller tells the two
    /// apart only through CorrectMappingRequested.
    /// </summary>
    private void OnCorrectMapping_Click(object sender, RoutedEventArgs e)
    {
        CorrectMappingRequested = true;
        Confirmed = false;
        DialogResult = false;
    }

    private void PopulateStructural(StructuralReviewSummary s)
    {
        int total = s.MemberCount + s.PlateCount;
        // This is clamped at zero so a default-material count larger than the total never gives a
        // negative count or share. For example, a total of 100 with 120 flagged shows 0 of 100.
        int confirmed = Math.Max(0, total - s.DefaultMaterialElementCount);
        // With no members or plates the share is 1.0, so the strip reads "100 %" rather than
        // dividing by zero. Under the invariant culture, 0.9 is shown as "90 %".
        double confirmedShare = total > 0 ? (double)confirmed / total : 1.0;

        StatElementsValue.Text = total.ToString("N0", CultureInfo.InvariantCulture);
        StatElementsLabel.Text = $"{s.MemberCount} members, {s.PlateCount} plates";
        StatConfirmedValue.Text = confirmedShare.ToString("P0", CultureInfo.InvariantCulture);
        StatConfirmedLabel.Text = $"confirmed material, {confirmed:N0} of {total:N0}";
        StatFlaggedValue.Text = s.DefaultMaterialElementCount.ToString("N0", CultureInfo.InvariantCulture);
        StatFlaggedLabel.Text = "flagged for review, see Model check";

        StructuralDynamicHost.Children.Clear();

        if (s.NonStructuralExcludedCount == 0)
        {
            StructuralDynamicHost.Children.Add(BuildPassLine("0",
                "non-structural elements excluded. Every modeled element was treated as structural for this run."));
        }
        else
        {
            // The excluded elements are divided by members plus plates, so this share can reach or
            // exceed 1. SeverityLabel drops the percentage in that case.
            double share = total > 0 ? (double)s.NonStructuralExcludedCount / total : 0;
            StructuralDynamicHost.Children.Add(BuildFlagCard(
                title:        $"{s.NonStructuralExcludedCount} non-structural elements excluded",
                subtitle:     "Categories the analysis does not treat as structural. These do not receive a capacity result.",
                explanation:  "Curtain walls and walls marked non-bearing are excluded before analysis. Select a group below to check it was classified correctly in the model.",
                flaggedCount: s.NonStructuralExcludedCount,
                items:        s.NonStructuralExcludedElements,
                severityRatio: share,
                isGating:     false));
        }

        if (s.DefaultMaterialElementCount == 0)
        {
            StructuralDynamicHost.Children.Add(BuildPassLine("0",
                "elements needed an assumed material. Every element's real material was read from the model."));
        }
        else
        {
            double share = total > 0 ? (double)s.DefaultMaterialElementCount / total : 0;
            StructuralDynamicHost.Children.Add(BuildFlagCard(
                title:        $"{s.DefaultMaterialElementCount} elements with no material",
                subtitle:     "Their real material could not be read from the model.",
                explanation:  "These elements still carry weight in the analysis, but they get no capacity check and show as not assessed. Select a group to open it in your active view and assign the real material, then run again.",
                flaggedCount: s.DefaultMaterialElementCount,
                items:        s.DefaultMaterialElements,
                severityRatio: share,
                isGating:     true));
        }

        // Either kind of flag requires the acknowledgement before Analyze can be used.
        bool needsAck = s.NonStructuralExcludedCount > 0 || s.DefaultMaterialElementCount > 0;
        AcknowledgeRow.Visibility = needsAck ? Visibility.Visible : Visibility.Collapsed;
        // The box starts unticked on every populate, so Analyze stays disabled until the user
        // ticks it for this set of flags.
        AcknowledgeBox.IsChecked = false;
        ProceedBtn.IsEnabled = !needsAck;
    }

    /// <summary>
    /// A null list gives no groups. Blank categories and levels get a shared placeholder, and a
    /// null reason becomes empty, so such elements fall into one group each. Groups are ordered by
    /// element count, largest first, and ties keep their order of first appearance.
    /// </summary>
    private static List<FlagGroup> GroupFlags(IEnumerable<FlaggedElementRef>? items) =>
        (items ?? Enumerable.Empty<FlaggedElementRef>())
            .GroupBy(r => (Category: string.IsNullOrWhiteSpace(r.Category) ? "Unknown category" : r.Category,
                           Level:    string.IsNullOrWhiteSpace(r.LevelName) ? "Unknown level"    : r.LevelName,
                           Reason:   r.Reason ?? string.Empty))
            .Select(g => new FlagGroup
            {
                Category   = g.Key.Category,
                LevelName  = g.Key.Level,
                Reason     = g.Key.Reason,
                ElementIds = g.Select(r => r.ElementId).ToList(),
            })
            .OrderByDescending(g => g.ElementIds.Count)
            .ToList();

    /// <summary>
    /// At 100% or more the percentage is left off. Below that, 0.08 is the split: 12 of 150 (0.08)
    /// reads "Needs attention, 8 %", and 4 of 200 (0.02) reads "Low impact, 2 %".
    /// </summary>
    private static string SeverityLabel(double ratio)
    {
        if (ratio >= 1.0) return "Needs attention";
        var pctText = ratio.ToString("P0", CultureInfo.InvariantCulture);
        return ratio >= 0.08 ? $"Needs attention, {pctText} of elements" : $"Low impact, {pctText} of elements";
    }

    private TextBlock BuildPassLine(string countText, string text)
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize     = 12,
            Foreground   = (Brush)FindResource("TextMuted"),
            Margin       = new Thickness(0, 0, 0, 10),
        };
        // The count is drawn in bold and the main colour. The sentence follows as a second run
        // that starts with a space.
        tb.Inlines.Add(new System.Windows.Documents.Run(countText)
        {
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextMain"),
        });
        tb.Inlines.Add(new System.Windows.Documents.Run(" " + text));
        return tb;
    }

    /// <summary>
    /// Compact summary row first, full detail (explanation, element groups, select) hidden
    /// until expanded, so the window stays scannable regardless of flagged-element count.
    /// </summary>
    private Border BuildFlagCard(
        string title,
        string subtitle,
        string explanation,
        int flaggedCount,
        List<FlaggedElementRef>? items,
        double severityRatio,
        bool isGating)
    {
        // Rows grouped by Category, Level and Reason, listed most-populated first, so
        // hundreds of per-element lines collapse into a handful of grouped rows.
        var groups = GroupFlags(items);
        string severityLabel = SeverityLabel(severityRatio);

        // The severity text uses the accent colour, not a failure colour.
        var accentBrush     = (Brush)FindResource("BrandPrimary");
        var severityBrush   = accentBrush;

        var card  = new Border { Style = (Style)FindResource("FlagCard") };
        var outer = new StackPanel();
        card.Child = outer;

        // Summary row doubles as the accordion header: clicking anywhere on it
        // toggles the detail panel.
        var summaryHeader = new Border { Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent };
        var summaryRow    = new Grid();
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleBlock = new TextBlock { Text = title, Style = (Style)FindResource("FlagCardTitle") };
        Grid.SetColumn(titleBlock, 0);
        summaryRow.Children.Add(titleBlock);

        var severityBlock = new TextBlock
        {
            Text         = severityLabel,
            Style        = (Style)FindResource("FlagCardStatus"),
            Foreground   = severityBrush,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(severityBlock, 1);
        summaryRow.Children.Add(severityBlock);

        // The toggle handler casts RenderTransform back to RotateTransform to set 0 or 90 degrees.
        // Replacing this transform with another type would make that cast throw.
        var chevron = new System.Windows.Shapes.Path
        {
            Data                  = System.Windows.Media.Geometry.Parse("M4,2 L9,7 L4,12"),
            Stroke                = (Brush)FindResource("TextMuted"),
            StrokeThickness       = 1.6,
            StrokeStartLineCap    = System.Windows.Media.PenLineCap.Round,
            StrokeEndLineCap      = System.Windows.Media.PenLineCap.Round,
            Width                 = 9,
            Height                = 12,
            Stretch               = System.Windows.Media.Stretch.Uniform,
            VerticalAlignment     = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform       = new System.Windows.Media.RotateTransform(0),
        };
        Grid.SetColumn(chevron, 2);
        summaryRow.Children.Add(chevron);

        var summaryPanel = new StackPanel();
        summaryPanel.Children.Add(summaryRow);
        summaryPanel.Children.Add(new TextBlock { Text = subtitle, Style = (Style)FindResource("FlagCardDetail") });

        summaryHeader.Child = summaryPanel;
        outer.Children.Add(summaryHeader);

        // Detail panel (explanation + element groups + select). Hidden by
        // default so the window stays scannable regardless of how many flagged
        // elements there are. Click the summary header to expand/collapse.
        var panelBorder = new Border
        {
            BorderBrush     = (Brush)FindResource("BorderLight"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin          = new Thickness(0, 12, 0, 0),
            Padding         = new Thickness(0, 12, 0, 0),
            Visibility      = Visibility.Collapsed,
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text       = explanation,
            FontSize   = 12,
            Foreground = (Brush)FindResource("TextMuted"),
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(0, 0, 0, 10)
        });

        // No groups can mean the element list was null or empty even though the flagged count is
        // above zero, so a fallback line is shown instead of an empty list.
        if (groups.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text       = "Element detail is not available for this run.",
                FontSize   = 12,
                FontStyle  = FontStyles.Italic,
                Foreground = (Brush)FindResource("TextMuted")
            });
        }
        else
        {
            var groupsList = new Border
            {
                BorderBrush     = (Brush)FindResource("BorderLight"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
            };
            var groupsStack = new StackPanel();

            for (int i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                var rowBorder = new Border
                {
                    Padding         = new Thickness(12, 9, 12, 9),
                    BorderBrush     = i == 0 ? null : (Brush)FindResource("BorderLight"),
                    BorderThickness = i == 0 ? new Thickness(0) : new Thickness(0, 1, 0, 0),
                };

                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Count column: the number is the hero of this row.
                var countBlock = new TextBlock
                {
                    Text              = g.ElementIds.Count.ToString(CultureInfo.InvariantCulture),
                    FontWeight        = FontWeights.SemiBold,
                    FontSize          = 13,
                    Foreground        = (Brush)FindResource("TextMain"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Width             = 26,
                };
                Grid.SetColumn(countBlock, 0);
                row.Children.Add(countBlock);

                // Middle column: Category and Reason on top, Level below.
                var textPanel = new StackPanel
                {
                    Margin            = new Thickness(10, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // An empty reason shows the category alone, with no trailing separator.
                textPanel.Children.Add(new TextBlock
                {
                    Text       = string.IsNullOrEmpty(g.Reason)
                        ? g.Category
                        : $"{g.Category}, {g.Reason}",
                    FontSize   = 12.5,
                    FontWeight = FontWeights.Medium,
                    Foreground = (Brush)FindResource("TextMain"),
                    TextWrapping = TextWrapping.Wrap,
                });
                textPanel.Children.Add(new TextBlock
                {
                    Text       = g.LevelName,
                    FontSize   = 11.5,
                    Foreground = (Brush)FindResource("TextMuted"),
                });
                Grid.SetColumn(textPanel, 1);
                row.Children.Add(textPanel);

                // Actionable button on the trailing edge: select these in the model.
                var select = new Button
                {
                    Content           = "Select in model",
                    Style             = (Style)FindResource("SecondaryButtonStyle"),
                    Padding           = new Thickness(10, 6, 10, 6),
                    FontSize          = 11.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsEnabled         = _selectInModel != null,
                    ToolTip           = _selectInModel != null ? null : "Selecting in the model isn't available here.",
                };
                // Each button keeps the id list of its own group.
                var idsForGroup = g.ElementIds;
                // The button is disabled when no callback was given, so the null check only guards
                // the click itself.
                select.Click += (_, __) => _selectInModel?.Invoke(idsForGroup);
                Grid.SetColumn(select, 2);
                row.Children.Add(select);

                rowBorder.Child = row;
                groupsStack.Children.Add(rowBorder);
            }

            groupsList.Child = groupsStack;
            panel.Children.Add(groupsList);

            if (isGating)
            {
                panel.Children.Add(new TextBlock
                {
                    Text         = "Fixing these before you run improves accuracy, but it is not required.",
                    FontSize     = 11.5,
                    Foreground   = (Brush)FindResource("TextMuted"),
                    Margin       = new Thickness(0, 10, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            // When there are several groups, put a "select everything" button
            // at the bottom so users don't have to click each one.
            if (groups.Count > 1)
            {
                var allButton = new Button
                {
                    Content             = $"Select all {flaggedCount} in model",
                    Style               = (Style)FindResource("SecondaryButtonStyle"),
                    Padding             = new Thickness(12, 7, 12, 7),
                    FontSize            = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin              = new Thickness(0, 10, 0, 0),
                    IsEnabled           = _selectInModel != null,
                    ToolTip             = _selectInModel != null ? null : "Selecting in the model isn't available here.",
                };
                // The ids go in group order, largest group first.
                var allIds = groups.SelectMany(g => g.ElementIds).ToList();
                allButton.Click += (_, __) => _selectInModel?.Invoke(allIds);
                panel.Children.Add(allButton);
            }
        }

        panelBorder.Child = panel;
        outer.Children.Add(panelBorder);

        // Accordion toggle: click the summary header to expand/collapse detail.
        summaryHeader.MouseLeftButtonUp += (_, _e) =>
        {
            bool wasExpanded    = panelBorder.Visibility == Visibility.Visible;
            panelBorder.Visibility = wasExpanded ? Visibility.Collapsed : Visibility.Visible;
            ((System.Windows.Media.RotateTransform)chevron.RenderTransform).Angle = wasExpanded ? 0 : 90;
        };

        return card;
    }

    private void OnAcknowledgeChanged(object sender, RoutedEventArgs e)
    {
        // The checkbox only gates Analyze while its row is shown. When nothing is flagged, Analyze
        // keeps the state set by the constructor or by PopulateStructural.
        if (AcknowledgeRow.Visibility != Visibility.Visible) return;
        ProceedBtn.IsEnabled = AcknowledgeBox.IsChecked == true;
    }

    /// <summary>
    /// Setting DialogResult closes the window and is only valid when the window was opened with
    /// ShowDialog.
    /// </summary>
    private void OnProceed_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
    }

    private void OnCancel_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        DialogResult = false;
    }

    /// <summary>
    /// One row of a flag card: the elements that share a category, level and reason.
    /// </summary>
    private sealed class FlagGroup
    {
        public string? Category;
        public string? LevelName;
        public string? Reason;
        public List<long> ElementIds = new List<long>();
    }
}
