/*
 * Turns analysis results into bindable dashboard figures: stored totals, formatted text and
 * star-sized bar widths. Each setter raises change notices for itself and for every derived
 * property that reads its field, and derived values are computed on each read. A new GfaExclusions
 * summary redraws the floor-area bar and switch wording through RefreshGfaComponents. The
 * roof-deck switch rebuilds GrossFloorArea from the summary's measured areas, reruns
 * RecomputeAggregates and marks the energy figures as pending until the next summary arrives.
 * Heating and cooling energy setters feed UpdateEnergyPercentages, and a heatmap index change
 * refreshes the chart and schedules a debounced repaint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Reads GrossFloorArea on every access, so it is current whenever GrossFloorArea raises
        /// its own notice; CountRoofDecksInGfa assigns GrossFloorArea for geometry-based summaries.
        /// </summary>
        public string GrossFloorAreaFormatted => FormatFloorArea(GrossFloorArea);

        /// Formats a floor area, two decimals below 1000 m², whole numbers from there on.
        private static string FormatFloorArea(double m2) =>
            m2.ToString(m2 < 1000 ? "N2" : "N0", CultureInfo.InvariantCulture) + " m²";

        /// <summary>
        /// The summary every GFA note, bar segment and switch text reads; setting it is the point
        /// where a new analysis result reaches this part of the view model.
        /// </summary>
        public GfaExclusionSummary GfaExclusions
        {
            get => _gfaExclusions;
            set
            {
                // Null becomes GfaExclusionSummary.None, so every getter in this file can
                // dereference _gfaExclusions without a null check.
                _gfaExclusions = value ?? GfaExclusionSummary.None;
                // A fresh summary matches the current floor area, so the "Run Analysis" hint in
                // GfaSwitchInfo is dropped.
                _gfaSwitchPending = false;
                OnPropertyChanged(nameof(GfaExclusions));
                OnPropertyChanged(nameof(GfaNoteUsableLine));
                OnPropertyChanged(nameof(GfaNoteExclusionLine));
                OnPropertyChanged(nameof(HasGfaNoteExclusion));
                // Rebuilds the segment list and raises the bar widths and switch texts, which all
                // read the summary just stored.
                RefreshGfaComponents();
            }
        }

        public string GfaNoteUsableLine => _gfaExclusions.AreaLine;

        public bool IncludeHmsProxyStages
        {
            get => _includeHmsProxyStages;
            set
            {
                // Skipping an unchanged value also skips the preference save below.
                if (_includeHmsProxyStages == value) return;
                _includeHmsProxyStages = value;
                OnPropertyChanged(nameof(IncludeHmsProxyStages));
                OnPropertyChanged(nameof(LifecycleHint));
                // A failing save is swallowed; the new value stays applied for this session either
                // way.
                try { _prefsService.Save(BuildPrefs()); } catch { }
            }
        }

        public string HmsProxyStagesNote =>
            _currentUnified?.Sustainability?.HmsProxyStages?.Note ?? string.Empty;

        /// <summary>
        /// True only when the current unified result carries a non-empty note; a missing result,
        /// section or note all give an empty string and false.
        /// </summary>
        public bool HasHmsProxyStagesNote => !string.IsNullOrEmpty(HmsProxyStagesNote);

        // What counts as floor area when sheltered, external or open areas are found.
        // Switched on counts them as floor, off leaves them out.
        public bool CountRoofDecksInGfa
        {
            // Only geometry-based summaries let this flag change GrossFloorArea; otherwise it
            // changes only the switch wording and the saved preferences.
            get => _countRoofDecksInGfa;
            set
            {
                // Unchanged values return early, so no recompute or save happens when a binding
                // writes back the same value.
                if (_countRoofDecksInGfa == value) return;
                _countRoofDecksInGfa = value;
                OnPropertyChanged(nameof(CountRoofDecksInGfa));
                if (_gfaExclusions.GeometryBased)
                {
                    // The enclosed floor is what was inside the walls; the flag only decides whether the
                    // sheltered, external and other open areas join it. Switching it off leaves the bare
                    // enclosed floor area.
                    GrossFloorArea = _gfaExclusions.EnclosedAreaM2
                                   + (value ? _gfaExclusions.ShelteredAreaM2 + _gfaExclusions.ExternalAreaM2 + _gfaExclusions.OtherOpenAreaM2 : 0);
                    // Marks the energy results as stale for GfaSwitchInfo; the GfaExclusions
                    // setter clears it again when a new summary arrives.
                    _gfaSwitchPending = true;
                    // Runs after GrossFloorArea is updated, so the recomputed aggregates use the
                    // new area.
                    RecomputeAggregates();
                }
                // Runs for both kinds of summary because GfaSwitchName and GfaSwitchInfo depend on
                // the flag.
                RefreshGfaComponents();
                _prefsService.Save(BuildPrefs());
            }
        }

        public string GfaNoteExclusionLine => _gfaExclusions.ExclusionLine;

        /// <summary>
        /// Drives whether the exclusion line is shown; the wording itself comes from the summary's
        /// ExclusionLine.
        /// </summary>
        public bool HasGfaNoteExclusion => _gfaExclusions.HasAny;

        // The measurement bar behind the figure: the same areas as the note, drawn as proportional,
        // star sized segments.
        public bool HasGfaComponents => GfaComponents.Count > 0;
        /// <summary>
        /// Each segment's star weight is the raw area in m², so 800, 50, 30 and 20 m² draw as 80%,
        /// 5%, 3% and 2% of the bar width.
        /// </summary>
        public GridLength GfaBarEnclosed => new(_gfaExclusions.EnclosedAreaM2, GridUnitType.Star);
        public GridLength GfaBarSheltered => new(_gfaExclusions.ShelteredAreaM2, GridUnitType.Star);
        public GridLength GfaBarExternal => new(_gfaExclusions.ExternalAreaM2, GridUnitType.Star);
        public GridLength GfaBarOther => new(_gfaExclusions.OtherOpenAreaM2, GridUnitType.Star);

        public string GfaDefinitionLine =>
            "The floor area of every storey, measured inside the building. Open decks and roofs are not floor area.";

        /// <summary>
        /// Geometry-based summaries speak of external areas; other summaries speak of roof decks,
        /// matching GfaSwitchInfo.
        /// </summary>
        public string GfaSwitchName => _gfaExclusions.GeometryBased
            ? (_countRoofDecksInGfa ? "External areas included" : "External areas not included")
            : (_countRoofDecksInGfa ? "Roof decks included" : "Roof decks not included");

        // What the switch does to the floor area of the model at hand.
        public string GfaSwitchInfo
        {
            get
            {
                // The area the switch adds or removes, summed from the same three fields that
                // CountRoofDecksInGfa adds to the enclosed area.
                double extra = _gfaExclusions.ShelteredAreaM2 + _gfaExclusions.ExternalAreaM2 + _gfaExclusions.OtherOpenAreaM2;
                // Without geometry there are no measured areas to quote, so only the flag's
                // meaning is reported.
                if (!_gfaExclusions.GeometryBased)
                    return _countRoofDecksInGfa
                        ? "Roof decks count in the floor area."
                        : "Roof decks are left out of the floor area.";
                // Under 0.5 m² the area would show as "+0 m²" after whole-number rounding, so it
                // is reported as nothing found.
                if (extra < 0.5)
                    return "No sheltered, external or open areas were found.";
                // Switched on, the added area is shown as a whole number, e.g. "+50 m²"; switched
                // off, it goes through FormatFloorArea, so 12.3 m² reads "12.30 m²".
                string basis = _countRoofDecksInGfa
                    ? "Sheltered, external and open areas count in GFA (+" + extra.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " m²)."
                    : "GFA is the enclosed floor area only. Switch on to add " + FormatFloorArea(extra) + ".";
                // The suffix appears only between a switch flip and the next GfaExclusions
                // assignment.
                return _gfaSwitchPending ? basis + " Run Analysis to update energy." : basis;
            }
        }

        // A brush from a hex colour, frozen so redraws do not rebuild it.
        private static System.Windows.Media.Brush Swatch(string hex)
        {
            // BrushConverter accepts strings such as "#2A2A6E" and returns a SolidColorBrush.
            var brush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex);
            // A frozen brush can no longer be modified, and WPF allows it to be shared across
            // threads.
            brush.Freeze();
            return brush;
        }

        // The bar rebuilt from the measured regions. Only areas measured from geometry are shown.
        private void RefreshGfaComponents()
        {
            // Clearing first means a summary that is not geometry-based leaves the list empty,
            // which turns HasGfaComponents false and hides the bar.
            GfaComponents.Clear();
            GfaExclusionSummary g = _gfaExclusions;
            if (g.GeometryBased)
            {
                // Segments are added in the same order as the four GfaBar widths: enclosed,
                // sheltered, external, then not floor area.
                AddGfaComponent(g.EnclosedAreaM2, "Enclosed",
                    "Enclosed floor area: floor inside the external walls, the enclosing element between inside and outside, under the roof.", "#2A2A6E");
                AddGfaComponent(g.ShelteredAreaM2, "Sheltered",
                    "Sheltered area: covered but not fully enclosed. A permanent structure above gives effective shelter, such as a canopy or colonnade (IPMS D.8).", "#0E7490");
                AddGfaComponent(g.ExternalAreaM2, "External",
                    "External floor area: a horizontal structure at a floor level with a balustrade on its open sides, such as a balcony, loggia, gallery or rooftop terrace that is part of the building (IPMS D.6).", "#B45309");
                AddGfaComponent(g.OtherOpenAreaM2, "Not floor area",
                    "Not floor area: open to the sky without a balustrade, such as roof structure, bare decks and open parking. Shown so the total reconciles. This is our term, not an IPMS component.", "#94A3B8");
            }

            // Raised after the list is rebuilt so HasGfaComponents reads the new count; the widths
            // and switch texts are raised because they all read _gfaExclusions.
            OnPropertyChanged(nameof(HasGfaComponents));
            OnPropertyChanged(nameof(GfaBarEnclosed));
            OnPropertyChanged(nameof(GfaBarSheltered));
            OnPropertyChanged(nameof(GfaBarExternal));
            OnPropertyChanged(nameof(GfaBarOther));
            OnPropertyChanged(nameof(GfaSwitchName));
            OnPropertyChanged(nameof(GfaSwitchInfo));
        }

        public double TotalVolume
        {
            get { return _totalVolume; }
            set
            {
                // No equality check here, so every assignment raises both notices.
                _totalVolume = value;
                OnPropertyChanged(nameof(TotalVolume));
                OnPropertyChanged(nameof(TotalVolumeFormatted));
            }
        }

        /// <summary>
        /// Formatted with the current culture, unlike FormatFloorArea, which is culture invariant.
        /// </summary>
        public string TotalVolumeFormatted => $"{TotalVolume:N1} m³";

        public double TotalCarbon
        {
            get { return _totalCarbon; }
            set
            {
                // Changes of 0.01 kg or less are ignored completely: the field keeps its old value
                // and none of the eight dependent properties are raised.
                if (Math.Abs(_totalCarbon - value) > 0.01)
                {
                    _totalCarbon = value;
                    OnPropertyChanged(nameof(TotalCarbon));
                    OnPropertyChanged(nameof(TotalCarbonFormatted));
                    OnPropertyChanged(nameof(TotalCarbonKgFormatted));
                    OnPropertyChanged(nameof(TotalCarbonTonnesFormatted));
                    OnPropertyChanged(nameof(TotalCarbonTonnesValueFormatted));
                    OnPropertyChanged(nameof(TotalCarbonDisplayFormatted));
                    OnPropertyChanged(nameof(TotalCarbonDisplayUnit));
                    // Intensity also depends on GrossFloorArea, but only a carbon change raises it
                    // here.
                    OnPropertyChanged(nameof(CarbonIntensityPerM2Formatted));
                }
            }
        }

        public string TotalCarbonFormatted => $"{TotalCarbon:N0} kgCO2e";
        public string TotalCarbonKgFormatted => $"{TotalCarbon:N0} kg";
        public string TotalCarbonTonnesFormatted => $"{TotalCarbon / 1000.0:N2} tonnes CO₂e";
        public string TotalCarbonTonnesValueFormatted => $"{TotalCarbon / 1000.0:N2}";

        /// <summary>
        /// Switches units at 1000 kg: 1500 gives "1.5 tCO₂e" and 999 gives "999 kgCO₂e".
        /// </summary>
        public string TotalCarbonDisplayFormatted => TotalCarbon >= 1000
            ? $"{TotalCarbon / 1000.0:N1} tCO₂e"
            : $"{TotalCarbon:N0} kgCO₂e";

        /// <summary>
        /// Uses the same 1000 kg threshold as TotalCarbonDisplayFormatted, so the value and unit
        /// labels agree.
        /// </summary>
        public string TotalCarbonDisplayUnit => TotalCarbon >= 1000 ? "tonnes CO₂e" : "kgCO₂e";

        /// <summary>
        /// Example: 250,000 kg over 1,000 m² gives 250 kgCO₂e/m²; a zero or negative area gives 0
        /// instead of dividing.
        /// </summary>
        public double CarbonIntensityPerM2 => GrossFloorArea > 0 ? TotalCarbon / GrossFloorArea : 0;
        /// <summary>
        /// Zero or negative intensity shows "-", which covers the no-floor-area case above.
        /// </summary>
        public string CarbonIntensityPerM2Formatted => CarbonIntensityPerM2 > 0 ? $"{CarbonIntensityPerM2:N0}" : "-";
        public string CarbonIntensitySubLabel => GrossFloorArea > 0
            ? $"Per {GrossFloorArea:N0} m² gross floor area"
            : "No floors / rooms found in Revit model";

        /// <summary>
        /// The five coverage shares are set only through private setters; each setter raises its
        /// text and its bar width with no equality check.
        /// </summary>
        public double CoverageVerifiedPct
        {
            get => _coverageVerifiedPct;
            private set
            {
                _coverageVerifiedPct = value;
                OnPropertyChanged(nameof(CoverageVerifiedPct));
                OnPropertyChanged(nameof(CoverageVerifiedFormatted));
                OnPropertyChanged(nameof(CoverageVerifiedWidth));
            }
        }
        public string CoverageVerifiedFormatted => $"{CoverageVerifiedPct:N0}%";

        public double CoverageProductEpdPct
        {
            get => _coverageProductEpdPct;
            private set
            {
                _coverageProductEpdPct = value;
                OnPropertyChanged(nameof(CoverageProductEpdPct));
                OnPropertyChanged(nameof(CoverageProductEpdFormatted));
                OnPropertyChanged(nameof(CoverageProductEpdWidth));
            }
        }
        public string CoverageProductEpdFormatted => $"{CoverageProductEpdPct:N0}%";

        public double CoverageGenericPct
        {
            get => _coverageGenericPct;
            private set
            {
                _coverageGenericPct = value;
                OnPropertyChanged(nameof(CoverageGenericPct));
                OnPropertyChanged(nameof(CoverageGenericFormatted));
                OnPropertyChanged(nameof(CoverageGenericWidth));
            }
        }
        public string CoverageGenericFormatted => $"{CoverageGenericPct:N0}%";

        public double CoverageEstimatedPct
        {
            get => _coverageEstimatedPct;
            private set
            {
                _coverageEstimatedPct = value;
                OnPropertyChanged(nameof(CoverageEstimatedPct));
                OnPropertyChanged(nameof(CoverageEstimatedFormatted));
                OnPropertyChanged(nameof(CoverageEstimatedWidth));
            }
        }
        public string CoverageEstimatedFormatted => $"{CoverageEstimatedPct:N0}%";

        public double CoverageUnmatchedPct
        {
            get => _coverageUnmatchedPct;
            private set
            {
                _coverageUnmatchedPct = value;
                OnPropertyChanged(nameof(CoverageUnmatchedPct));
                OnPropertyChanged(nameof(UnmatchedCarbonPctFormatted));
                OnPropertyChanged(nameof(CoverageUnmatchedWidth));
                OnPropertyChanged(nameof(UnmatchedSummary));
                OnPropertyChanged(nameof(HasUnmatched));
            }
        }
        /// <summary>
        /// Keyed on the carbon share only; UnmatchedSummary also counts unmatched elements.
        /// </summary>
        public string UnmatchedCarbonPctFormatted => CoverageUnmatchedPct > 0
            ? $"{CoverageUnmatchedPct:N0}% of carbon mass unmatched"
            : "All elements matched";

        public double CoverageForeignPct
        {
            get => _coverageForeignPct;
            private set
            {
                _coverageForeignPct = value;
                OnPropertyChanged(nameof(CoverageForeignPct));
                OnPropertyChanged(nameof(ForeignCarbonFormatted));
            }
        }
        /// <summary>
        /// Shares under 0.5 would read "0%" after whole-number rounding, so they give an empty
        /// string instead.
        /// </summary>
        public string ForeignCarbonFormatted => CoverageForeignPct >= 0.5
            ? $"{CoverageForeignPct:N0}% from other markets' databases"
            : "";

        /// <summary>
        /// Raises the identified-element figures and the unmatched summary because they subtract
        /// this count from ElementCount.
        /// </summary>
        public int UnmatchedElementCount
        {
            get => _unmatchedElementCount;
            private set
            {
                _unmatchedElementCount = value;
                OnPropertyChanged(nameof(UnmatchedElementCount));
                OnPropertyChanged(nameof(IdentifiedElementsPercent));
                OnPropertyChanged(nameof(IdentifiedElementsPercentFormatted));
                OnPropertyChanged(nameof(MatchQualityText));
                OnPropertyChanged(nameof(UnmatchedSummary));
                OnPropertyChanged(nameof(HasUnmatched));
            }
        }

        /// <summary>
        /// Negative shares are clamped to zero, because a star length cannot be negative.
        /// </summary>
        private static GridLength CoverageStar(double pct) => new(Math.Max(pct, 0.0), GridUnitType.Star);
        public GridLength CoverageVerifiedWidth => CoverageStar(_coverageVerifiedPct);
        public GridLength CoverageProductEpdWidth => CoverageStar(_coverageProductEpdPct);
        public GridLength CoverageGenericWidth => CoverageStar(_coverageGenericPct);
        public GridLength CoverageEstimatedWidth => CoverageStar(_coverageEstimatedPct);
        public GridLength CoverageUnmatchedWidth => CoverageStar(_coverageUnmatchedPct);

        /// <summary>
        /// True if either the unmatched carbon share or the unmatched element count is positive, so
        /// a count with 0% carbon still reports unmatched elements.
        /// </summary>
        public bool HasUnmatched => _coverageUnmatchedPct > 0 || _unmatchedElementCount > 0;

        public string UnmatchedSummary => HasUnmatched
            ? $"{_coverageUnmatchedPct:N0}% of carbon mass unmatched, {_unmatchedElementCount:N0} elements."
            : "All elements matched.";

        public string TopHotspotText
        {
            get => _topHotspotText;
            private set { _topHotspotText = value; OnPropertyChanged(nameof(TopHotspotText)); }
        }

        public double TopHotspotSharePct
        {
            get => _topHotspotSharePct;
            private set
            {
                _topHotspotSharePct = value;
                OnPropertyChanged(nameof(TopHotspotSharePct));
                OnPropertyChanged(nameof(TopHotspotShareLeft));
                OnPropertyChanged(nameof(TopHotspotShareRight));
                OnPropertyChanged(nameof(TopHotspotSharePctFormatted));
            }
        }

        /// <summary>
        /// Both columns are floored at 0.0001 star so neither collapses to zero; a 30% share draws
        /// as 30* against 70*.
        /// </summary>
        public GridLength TopHotspotShareLeft => new(Math.Max(_topHotspotSharePct, 0.0001), GridUnitType.Star);
        public GridLength TopHotspotShareRight => new(Math.Max(100.0 - _topHotspotSharePct, 0.0001), GridUnitType.Star);
        /// <summary>
        /// A zero share shows "-" while the bar keeps its minimum width.
        /// </summary>
        public string TopHotspotSharePctFormatted => _topHotspotSharePct > 0 ? $"{_topHotspotSharePct:N0}%" : "-";

        public string TopHotspotCategory
        {
            get => _topHotspotCategory;
            private set { _topHotspotCategory = value; OnPropertyChanged(nameof(TopHotspotCategory)); }
        }

        public double MaterialCost
        {
            get { return _materialCost; }
            set
            {
                _materialCost = value;
                OnPropertyChanged(nameof(MaterialCost));
                OnPropertyChanged(nameof(MaterialCostFormatted));
            }
        }
        public string MaterialCostFormatted => FormatCurrency(MaterialCost);

        public double CarbonCost
        {
            get { return _carbonCost; }
            set
            {
                _carbonCost = value;
                OnPropertyChanged(nameof(CarbonCost));
                OnPropertyChanged(nameof(CarbonCostFormatted));
            }
        }
        public string CarbonCostFormatted => FormatCurrency(CarbonCost);

        public double TotalCost
        {
            get { return _totalCost; }
            set
            {
                _totalCost = value;
                OnPropertyChanged(nameof(TotalCost));
                OnPropertyChanged(nameof(TotalCostFormatted));
            }
        }
        public string TotalCostFormatted => FormatCurrency(TotalCost);

        public double MaterialCostPerM2
        {
            get { return _materialCostPerM2; }
            set
            {
                _materialCostPerM2 = value;
                OnPropertyChanged(nameof(MaterialCostPerM2));
                OnPropertyChanged(nameof(MaterialCostPerM2Formatted));
            }
        }
        /// <summary>
        /// The per-m² costs pass "N2" to FormatCurrency and append "/m²".
        /// </summary>
        public string MaterialCostPerM2Formatted => FormatCurrency(MaterialCostPerM2, "N2") + "/m²";

        public double CarbonCostPerM2
        {
            get { return _carbonCostPerM2; }
            set
            {
                _carbonCostPerM2 = value;
                OnPropertyChanged(nameof(CarbonCostPerM2));
                OnPropertyChanged(nameof(CarbonCostPerM2Formatted));
            }
        }
        public string CarbonCostPerM2Formatted => FormatCurrency(CarbonCostPerM2, "N2") + "/m²";

        public double EnergyCostPerM2
        {
            get { return _energyCostPerM2; }
            set
            {
                _energyCostPerM2 = value;
                OnPropertyChanged(nameof(EnergyCostPerM2));
                OnPropertyChanged(nameof(EnergyCostPerM2Formatted));
            }
        }
        public string EnergyCostPerM2Formatted => FormatCurrency(EnergyCostPerM2, "N2") + "/m²";

        public double OperationalEnergy
        {
            get { return _operationalEnergy; }
            set
            {
                _operationalEnergy = value;
                OnPropertyChanged(nameof(OperationalEnergy));
                OnPropertyChanged(nameof(OperationalEnergyFormatted));
                // Both texts read OperationalEnergy with the same format, so both are raised
                // together.
                OnPropertyChanged(nameof(TotalEnergyFormatted));
            }
        }
        public string OperationalEnergyFormatted => $"{OperationalEnergy:N0} kWh/yr";
        public string TotalEnergyFormatted => $"{OperationalEnergy:N0} kWh/yr";

        public double OperationalCost
        {
            get { return _operationalCost; }
            set
            {
                _operationalCost = value;
                OnPropertyChanged(nameof(OperationalCost));
                OnPropertyChanged(nameof(OperationalCostFormatted));
            }
        }
        public string OperationalCostFormatted => FormatCurrency(OperationalCost);

        public double LifecycleCost
        {
            get { return _lifecycleCost; }
            set
            {
                _lifecycleCost = value;
                OnPropertyChanged(nameof(LifecycleCost));
                OnPropertyChanged(nameof(LifecycleCostFormatted));
            }
        }
        public string LifecycleCostFormatted => FormatCurrency(LifecycleCost);

        public double HeatingEnergy
        {
            get { return _heatingEnergy; }
            // Each energy setter reruns the split, so setting heating and then cooling recomputes
            // twice, the first time with the previous cooling value.
            set { _heatingEnergy = value; OnPropertyChanged(nameof(HeatingEnergy)); UpdateEnergyPercentages(); }
        }

        public double CoolingEnergy
        {
            get { return _coolingEnergy; }
            set { _coolingEnergy = value; OnPropertyChanged(nameof(CoolingEnergy)); UpdateEnergyPercentages(); }
        }

        public double HeatingCost
        {
            get { return _heatingCost; }
            set { _heatingCost = value; OnPropertyChanged(nameof(HeatingCost)); OnPropertyChanged(nameof(HeatingCostFormatted)); }
        }
        public string HeatingCostFormatted => FormatCurrency(HeatingCost);

        public double CoolingCost
        {
            get { return _coolingCost; }
            set { _coolingCost = value; OnPropertyChanged(nameof(CoolingCost)); OnPropertyChanged(nameof(CoolingCostFormatted)); }
        }
        public string CoolingCostFormatted => FormatCurrency(CoolingCost);

        public string RightSizingSummary
        {
            get => _rightSizingSummary;
            // HasRightSizing is raised as well because it tests the same field.
            private set { _rightSizingSummary = value; OnPropertyChanged(nameof(RightSizingSummary)); OnPropertyChanged(nameof(HasRightSizing)); }
        }

        public bool HasRightSizing => !string.IsNullOrEmpty(_rightSizingSummary);

        /// <summary>
        /// Rolls the right sizing totals into the dashboard line, and keys the per element
        /// results by element id so the safety check rows can show them.
        /// A result of null clears the line.
        /// </summary>
        private void ApplyRightSizing(RightSizingResult totals, IEnumerable<UnifiedElementDto> elements)
        {
            // Each line from RightSizingWording.Lines becomes one line of the summary, joined with
            // the platform newline.
            RightSizingSummary = totals == null
                ? string.Empty
                : string.Join(Environment.NewLine, RightSizingWording.Lines(totals));

            // Elements with no right-sizing result or an empty id are dropped; when several
            // elements share an id, the first one in the sequence wins. A null element sequence
            // gives an empty map.
            _rightSizingByUniqueId = (elements ?? Enumerable.Empty<UnifiedElementDto>())
                .Where(e => e.RightSizing != null && !string.IsNullOrEmpty(e.ElementId))
                .GroupBy(e => e.ElementId)
                .ToDictionary(g => g.Key, g => g.First().RightSizing);

            // The map is stored before this check, so rows created later can still be filled from
            // it.
            if (SafetyCheckRows == null) return;
            foreach (var row in SafetyCheckRows)
            {
                // A row with a null UniqueId looks up the empty string, which never matches
                // because empty ids were filtered out, so its text is cleared.
                row.RightSizingText = _rightSizingByUniqueId.TryGetValue(row.UniqueId ?? string.Empty, out var rs)
                    ? RightSizingWording.Row(rs)
                    : string.Empty;
            }
        }

        public double StructuralEfficiencyPenalty
        {
            get { return _structuralEfficiencyPenalty; }
            // Also raises the per-m² text, which divides this penalty by GrossFloorArea.
            set { _structuralEfficiencyPenalty = value; OnPropertyChanged(nameof(StructuralEfficiencyPenalty)); OnPropertyChanged(nameof(StructuralEfficiencyPenaltyFormatted)); OnPropertyChanged(nameof(StructuralEfficiencyPenaltyPerM2Formatted)); }
        }

        /// <summary>
        /// When StructuralUnstable is set, the currency figure is replaced by a reason, and
        /// _structuralNotAssessable chooses which reason.
        /// </summary>
        public string StructuralEfficiencyPenaltyFormatted => !StructuralUnstable
            ? FormatCurrency(StructuralEfficiencyPenalty)
            : (_structuralNotAssessable ? "Not assessed: model not assessable" : "Not assessed: model unstable");

        public bool StructuralUnstable
        {
            get => _structuralUnstable;
            // Raises the penalty text because that text switches on this flag; the per-m² text is
            // not raised here.
            set { _structuralUnstable = value; OnPropertyChanged(nameof(StructuralUnstable)); OnPropertyChanged(nameof(StructuralEfficiencyPenaltyFormatted)); }
        }

        /// <summary>
        /// Example: a penalty of 5,000 over 1,000 m² gives FormatCurrency(5.0, "N2") + "/m²"; no
        /// positive floor area gives "-".
        /// </summary>
        public string StructuralEfficiencyPenaltyPerM2Formatted => GrossFloorArea > 0
            ? FormatCurrency(StructuralEfficiencyPenalty / GrossFloorArea, "N2") + "/m²"
            : "-";

        public double StructuralEfficiencyPenaltyPercent
        {
            get { return _structuralEfficiencyPenaltyPercent; }
            set { _structuralEfficiencyPenaltyPercent = value; OnPropertyChanged(nameof(StructuralEfficiencyPenaltyPercent)); OnPropertyChanged(nameof(StructuralEfficiencyPenaltyPercentFormatted)); }
        }
        /// <summary>
        /// One decimal, e.g. 12.34 gives "12.3%".
        /// </summary>
        public string StructuralEfficiencyPenaltyPercentFormatted => $"{StructuralEfficiencyPenaltyPercent:F1}%";

        public double? AverageCapacityRatio
        {
            get { return _averageCapacityRatio; }
            set
            {
                _averageCapacityRatio = value;
                OnPropertyChanged(nameof(AverageCapacityRatio));
                OnPropertyChanged(nameof(AverageCapacityRatioFormatted));
            }
        }
        /// <summary>
        /// Two decimals, e.g. 0.734 gives "0.73"; when there is no value, the structural card
        /// reason is shown, or "N/A" if that is null too.
        /// </summary>
        public string AverageCapacityRatioFormatted => AverageCapacityRatio.HasValue
            ? $"{AverageCapacityRatio:F2}"
            : (_structuralCardReason ?? "N/A");

        public double? MaxCapacityRatio
        {
            get { return _maxCapacityRatio; }
            set { _maxCapacityRatio = value; OnPropertyChanged(nameof(MaxCapacityRatio)); OnPropertyChanged(nameof(MaxCapacityRatioFormatted)); }
        }
        public string MaxCapacityRatioFormatted => MaxCapacityRatio.HasValue ? $"{MaxCapacityRatio:F2}" : "N/A";

        // Heating / Cooling split percentages.
        public double HeatingPercentage
        {
            get { return _heatingPercentage; }
            set
            {
                // Changes of 0.1 points or less are ignored and raise nothing, so the caption and
                // bar keep the previous value.
                if (Math.Abs(_heatingPercentage - value) > 0.1)
                {
                    _heatingPercentage = value;
                    OnPropertyChanged(nameof(HeatingPercentage));
                    OnPropertyChanged(nameof(HeatingPercentageText));
                    OnPropertyChanged(nameof(HeatingWidthStar));
                }
            }
        }

        public double CoolingPercentage
        {
            get { return _coolingPercentage; }
            set
            {
                if (Math.Abs(_coolingPercentage - value) > 0.1)
                {
                    _coolingPercentage = value;
                    OnPropertyChanged(nameof(CoolingPercentage));
                    OnPropertyChanged(nameof(CoolingPercentageText));
                    OnPropertyChanged(nameof(CoolingWidthStar));
                }
            }
        }

        // % strings the split captions bind.
        public string HeatingPercentageText => $"Heating {HeatingPercentage:F0}%";
        public string CoolingPercentageText => $"Cooling {CoolingPercentage:F0}%";
        // Star widths for the split bars, culture invariant (F2 + "*").
        public string HeatingWidthStar => HeatingPercentage.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "*";
        public string CoolingWidthStar => CoolingPercentage.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "*";

        /// <summary>
        /// False when both energies are zero, which also zeroes EnergyHeatingFraction and empties
        /// the legend.
        /// </summary>
        public bool HasEnergySplit => HeatingEnergy + CoolingEnergy > 0;
        // Heating's share of the heating plus cooling energy, the split that drives the
        // Heating/Cooling bars and legend below.
        private double EnergyHeatingFraction => HasEnergySplit ? HeatingEnergy / (HeatingEnergy + CoolingEnergy) : 0;

        // Star widths for the consumption bar and the Heating / Cooling bar: a share and its remainder.
        private static GridLength StarOf(double v) => new(Math.Max(0, v), GridUnitType.Star);
        /// <summary>
        /// EnergyPercentage is capped at 100: 40 gives 40* filled and 60* rest, and 130 gives 100*
        /// and 0*.
        /// </summary>
        public GridLength EnergyShareFilledWidth => StarOf(Math.Min(100, EnergyPercentage));
        public GridLength EnergyShareRestWidth => StarOf(100 - Math.Min(100, EnergyPercentage));
        /// <summary>
        /// Example: heating 750 and cooling 250 kWh give 75* and 25*, and a legend of "Heating 75%
        /// · Cooling 25%".
        /// </summary>
        public GridLength EnergyHeatingBarWidth => StarOf(EnergyHeatingFraction * 100);
        public GridLength EnergyCoolingBarWidth => StarOf((1 - EnergyHeatingFraction) * 100);
        public string EnergySplitLegend => HasEnergySplit
            ? $"Heating {EnergyHeatingFraction * 100:N0}%   ·   Cooling {(1 - EnergyHeatingFraction) * 100:N0}%"
            : string.Empty;
        /// <summary>
        /// These values are all computed from HeatingEnergy, CoolingEnergy or EnergyPercentage, so
        /// they are raised together after any of those changes.
        /// </summary>
        private void RaiseEnergySplitChanged()
        {
            OnPropertyChanged(nameof(HasEnergySplit));
            OnPropertyChanged(nameof(EnergyShareFilledWidth));
            OnPropertyChanged(nameof(EnergyShareRestWidth));
            OnPropertyChanged(nameof(EnergyHeatingBarWidth));
            OnPropertyChanged(nameof(EnergyCoolingBarWidth));
            OnPropertyChanged(nameof(EnergySplitLegend));
        }

        private void UpdateEnergyPercentages()
        {
            // Star lengths recompute on every change of HeatingEnergy/CoolingEnergy.
            RaiseEnergySplitChanged();

            // Percentages come from the same total as the split bars, but the minimum share below
            // is applied only to HeatingPercentage and CoolingPercentage.
            var total = HeatingEnergy + CoolingEnergy;
            if (total > 0)
            {
                var heatingPct = (HeatingEnergy / total) * 100;
                var coolingPct = 100 - heatingPct;
                // A small share is raised to 8% so it stays visible; the other side takes the rest.
                if (CoolingEnergy > 0 && coolingPct < 8) { coolingPct = 8; heatingPct = 92; }
                else if (HeatingEnergy > 0 && heatingPct < 8) { heatingPct = 8; coolingPct = 92; }
                HeatingPercentage = heatingPct;
                CoolingPercentage = coolingPct;
            }
            else
            {
                // With no heating or cooling energy, the captions show an even 50/50 split while
                // HasEnergySplit is false.
                HeatingPercentage = 50;
                CoolingPercentage = 50;
            }
        }

        public int ElementCount
        {
            get { return _elementCount; }
            set
            {
                _elementCount = value;
                OnPropertyChanged(nameof(ElementCount));
                OnPropertyChanged(nameof(ElementCountFormatted));
                OnPropertyChanged(nameof(TotalAnalyzedText));
                OnPropertyChanged(nameof(TotalAnalyzedToolTip));
                OnPropertyChanged(nameof(IdentifiedElementsPercent));
                OnPropertyChanged(nameof(IdentifiedElementsPercentFormatted));
            }
        }
        public string ElementCountFormatted => $"{ElementCount:N0} elements";

        /// <summary>
        /// Example: 200 elements with 10 unmatched gives 95%; with no elements it gives 0, which
        /// avoids dividing by zero.
        /// </summary>
        public double IdentifiedElementsPercent => ElementCount > 0
            ? ((double)(ElementCount - UnmatchedElementCount) / ElementCount) * 100.0
            : 0;
        /// <summary>
        /// Reads "95% identified (190/200 elements)" for that example, or "-" when there are no
        /// elements.
        /// </summary>
        public string IdentifiedElementsPercentFormatted => ElementCount > 0
            ? $"{IdentifiedElementsPercent:N0}% identified ({ElementCount - UnmatchedElementCount:N0}/{ElementCount:N0} elements)"
            : "-";
        
        public string MatchQualityText
        {
            get
            {
                // Empty when there is no unified result, no quality data or no matched elements.
                var quality = _currentUnified?.Sustainability?.MatchQuality;
                if (quality == null || quality.Matched <= 0) return "";
                // The leading space and parentheses let this text follow another text directly;
                // confirmed and high-confidence matches are summed into one figure.
                return $" ({quality.Confirmed + quality.HighConfidence:N0} confirmed or high confidence, {quality.NeedsCheck:N0} need a check, {quality.Unrated:N0} unrated)";
            }
        }

        public string CalculationTime
        {
            get { return _calculationTime; }
            set { _calculationTime = value; OnPropertyChanged(nameof(CalculationTime)); }
        }
        
        public bool IsHeatmapEnabled
        {
            get { return _isHeatmapEnabled; }
            set
            {
                // Only a real change acts; turning the toggle on does not paint anything by
                // itself.
                if (_isHeatmapEnabled != value)
                {
                    _isHeatmapEnabled = value;
                    OnPropertyChanged(nameof(IsHeatmapEnabled));
                    // Keep the applied state in step with the checkbox, unchecking it clears
                    // the visualisation so nothing stays on screen with the toggle off.
                    if (!value && _currentElements != null)
                    {
                        // The clear runs only when elements are loaded.
                        ClearHeatmap();
                    }
                }
            }
        }
        
        public int SelectedHeatmapIndex
        {
            get { return _selectedHeatmapIndex; }
            set
            {
                // No equality check, so selecting the same index again still refreshes the chart
                // and may schedule a repaint.
                _selectedHeatmapIndex = value;
                OnPropertyChanged(nameof(SelectedHeatmapIndex));
                OnPropertyChanged(nameof(ShowCapacityUtilizationLegend));
                OnPropertyChanged(nameof(ShowGenericHeatmapLegend));
                OnPropertyChanged(nameof(HeatmapGradientBrush));
                OnPropertyChanged(nameof(CanApplyHeatmap));
                OnPropertyChanged(nameof(ShowCostDistribution));
                OnPropertyChanged(nameof(ShowCarbonDistribution));
                OnPropertyChanged(nameof(ShowEnergyDistribution));
                OnPropertyChanged(nameof(ShowStructuralEfficiencyDistribution));
                // The chart is refreshed before ShowDistributionCard is raised, so that notice
                // comes after the new chart data.
                RefreshMetricChart();
                OnPropertyChanged(nameof(ShowDistributionCard));
                // Auto update a model that is already painted, so switching between
                // metrics does not need an extra Apply to repaint.
                if (_isHeatmapApplied) ScheduleHeatmapAutoReapply();
            }
        }

        // Debounced repaint: several rapid changes collapse into one repaint after 400 ms.
        private void ScheduleHeatmapAutoReapply()
        {
            // The timer is created once, on first use, and reused afterwards; its Tick handler is
            // attached only at creation.
            if (_heatmapAutoReapplyTimer == null)
            {
                _heatmapAutoReapplyTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(400)
                };
                _heatmapAutoReapplyTimer.Tick += (s, e) =>
                {
                    // Stopping in the tick makes each schedule fire at most once.
                    _heatmapAutoReapplyTimer.Stop();
                    // The conditions are checked again at tick time, so a heatmap cleared or made
                    // unavailable during the 400 ms is not repainted.
                    if (_isHeatmapApplied && CanApplyHeatmap) ApplySelectedHeatmap();
                };
            }
            // Stop followed by Start restarts the full interval, so each new call pushes the
            // repaint back by another 400 ms.
            _heatmapAutoReapplyTimer.Stop();
            _heatmapAutoReapplyTimer.Start();
        }
        
        /// <summary>
        /// Index 6 shows this legend only when HasCapacityData is true, and indexes 0 to 5 show the
        /// generic legend; any other index shows neither.
        /// </summary>
        public bool ShowCapacityUtilizationLegend => SelectedHeatmapIndex == 6 && HasCapacityData;
        public bool ShowGenericHeatmapLegend => SelectedHeatmapIndex >= 0 && SelectedHeatmapIndex < 6;
    }
}
