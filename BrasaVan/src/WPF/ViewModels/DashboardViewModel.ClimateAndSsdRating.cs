using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using BrasaVan.Sustainability.Calculators;
using BrasaVan.Sustainability;
using BrasaVan.Sustainability.Services;
using BrasaVan.Sustainability.Contracts;
using BrasaVan.WPF.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api;
using BrasaVan.Sustainability.Pricing;
using Newtonsoft.Json;
using BrasaVan.AI.Models;

namespace BrasaVan.WPF.ViewModels;

public partial class DashboardViewModel : INotifyPropertyChanged
{
    private void LoadPrefs()
    {
        var p = _prefsService.Load();
        _includeMaterialInScore = p.IncludeMaterialInScore;
        _includeCarbonInScore = p.IncludeCarbonInScore;
        _includeEnergyInScore = p.IncludeEnergyInScore;
        _includeStructuralInScore = p.IncludeStructuralInScore;

        // A missing section falls back to a fresh config with its own defaults.
        var se = p.StructuralEfficiency ?? new BrasaVan.Sustainability.Contracts.Domain.StructuralEfficiencyConfig();
        _structuralEfficiencyEnabled = se.Enabled;
        _penaltyAt50Percent = se.PenaltyAt50Percent;
        _penaltyBelowMinimum = se.PenaltyBelowMinimum;
        _minimumAcceptableRatio = se.MinimumAcceptableRatio;

        var hms = p.HmsCompliance ?? new BrasaVan.Sustainability.Contracts.Domain.Hms.HmsComplianceConfig();
        _hmsComplianceEnabled = hms.Enabled;
        _hmsBuildingCategory = hms.BuildingCategory;
        _hmsScopeClass = hms.ScopeClass;
        _hmsHeatingSource = hms.HeatingSource;
        _hmsB6Basis = hms.B6Basis;
        _hmsIncludeTechnicalSystemDefaults = hms.IncludeTechnicalSystemDefaults;
        _hmsIncludeModuleD = hms.IncludeModuleD;
        _hmsLiftCount = hms.LiftCount;
        _hmsEscalatorCount = hms.EscalatorCount;
        _hmsStoreyCount = hms.StoreyCount;
        _hmsSolarPanelCount = hms.SolarPanelCount;

        _isLiveModeEnabled = p.LiveModeEnabled;
        _shareMappingCorrections = p.ShareMappingCorrections;
        _shareImportedCostData = p.ShareImportedCostData;
        _breakdownSummaryExpanded = p.BreakdownSummaryExpanded;
        // The live-mode field was written directly, bypassing its setter, so the handler is
        // updated here.
        ApplyLiveModeToHandler();

        // Currency (left unchanged if the saved code is gone)
        try
        {
            // The lookup ignores case. An unknown or empty code gives null, and the currency stays
            // as it is.
            var cur = !string.IsNullOrEmpty(p.SelectedCurrencyCode)
                ? CurrencyProvider.DefaultCurrencies.FirstOrDefault(c => string.Equals(c.Code, p.SelectedCurrencyCode, StringComparison.OrdinalIgnoreCase))
                : null;
            // The currency is assigned only when the code differs, so its setter does not run for
            // an unchanged value.
            if (cur != null && cur.Code != _selectedCurrency?.Code)
                SelectedCurrency = cur;
        }
        catch { }

        // Region & climate — restore the region first, then overlay the saved climate.
        _restoringPrefs = true;
        // _restoringPrefs must be true before these setters run: the SelectedEnergyUse setter
        // reads it and then skips mirroring the use onto the building type, so the saved type is
        // kept. The finally block clears it even if a setter throws. The catch is empty, so a
        // setter that throws leaves the values after it unrestored.
        try
        {
            if (!string.IsNullOrWhiteSpace(p.SelectedRegion) && AvailableRegions.Contains(p.SelectedRegion))
                SelectedRegion = p.SelectedRegion;
            if (!string.IsNullOrWhiteSpace(p.SelectedModelLanguage) && AvailableModelLanguages.Contains(p.SelectedModelLanguage))
                SelectedModelLanguage = p.SelectedModelLanguage;
            // The climate is not checked against any list, so any saved city text is restored. It
            // is set after the region so that it is the last value written.
            if (!string.IsNullOrWhiteSpace(p.SelectedClimate)) SelectedClimate = p.SelectedClimate;
            if (!string.IsNullOrWhiteSpace(p.SelectedBuildingType)) SelectedBuildingType = p.SelectedBuildingType;
            if (!string.IsNullOrWhiteSpace(p.SelectedEnergyUse) && EnergyUseOptions.Contains(p.SelectedEnergyUse))
                SelectedEnergyUse = p.SelectedEnergyUse;
            if (!string.IsNullOrWhiteSpace(p.SelectedVentilation) && VentilationOptions.Contains(p.SelectedVentilation))
                SelectedVentilation = p.SelectedVentilation;
        }
        catch { }
        finally { _restoringPrefs = false; }
        _countRoofDecksInGfa = p.CountRoofDecksInGfa;
        _includeHmsProxyStages = p.IncludeHmsProxyStages;

        // Report — restore the last-used logo / project number / classification / preset
        var rep = p.Report ?? new ReportPreferences();
        // A blank saved path keeps the current logo path.
        if (!string.IsNullOrWhiteSpace(rep.LogoPath)) _reportLogoPath = rep.LogoPath;
        _reportProjectNumber = rep.ProjectNumber ?? "";
        _reportPaperIndex = rep.PaperIndex;
        _reportClassificationIndex = rep.ClassificationIndex;
        _reportOpenWhenDone = rep.OpenWhenDone;
        // This goes through the property setter, unlike the fields restored above it.
        ReportPresetIndex = rep.PresetIndex;
    }

    private void RecomputeAggregates()
    {
        // Returns before any value is touched when neither result exists, so the score fields keep
        // their previous values.
        if (_currentResult == null && _currentUnified == null) return; // nothing computed yet
        // Per-metric toggles (on top of the overall IncludeCarbonCost / IncludeOperationalEnergy
        // gates) drive the Total cost KPI — used when composing a custom SSD score.
        var mat = MaterialCost;
        var co2 = CarbonCost;
        var ene = OperationalCost;
        var str = StructuralEfficiencyPenalty;
        // Carbon and energy count only when both their overall gate and their per-metric toggle
        // are on. The structural penalty also needs StructuralEfficiencyEnabled.
        var total = (_includeMaterialInScore ? mat : 0.0)
                    + (IncludeCarbonCost && _includeCarbonInScore ? co2 : 0.0)
                    + (IncludeOperationalEnergy && _includeEnergyInScore ? ene : 0.0)
                    + (_includeStructuralInScore && StructuralEfficiencyEnabled ? str : 0.0);
        // TotalCost must be set before the division below, which reads it back.
        TotalCost = total;
        // A zero or negative floor area divides by 1, so the score equals the total cost. For
        // example, 15,000 with no area gives 15,000/m².
        var gfa = GrossFloorArea > 0 ? GrossFloorArea : 1;
        RssdScore = TotalCost / gfa;
        RssdRating = ComputeRating(RssdScore);
        OnPropertyChanged(nameof(SsdScoreComponents));
        OnPropertyChanged(nameof(ScoreMetricChips));
        OnPropertyChanged(nameof(TotalCostSubtitle));
        UpdatePieChart(_currentResult);
    }

    // ---------- Structural efficiency band (optimal capacity) ----------
    // Setting either edge of the optimal capacity band saves to preferences and
    // refreshes the band, the safety checks view, the penalty curve and the chart.

    public double OptimalCapacityRatio
    {
        get => _optimalCapacityRatio;
        set
        {
            // Changes of 0.01 or less are dropped entirely: nothing is stored, notified or saved.
            // Clamping happens after this test, so setting 1.5 over 1.0 still stores 1.0 and saves
            // again.
            if (Math.Abs(_optimalCapacityRatio - value) > 0.01)
            {
                _optimalCapacityRatio = Math.Max(0, Math.Min(value, 1.0));
                OnPropertyChanged(nameof(OptimalCapacityRatio));
                OnPropertyChanged(nameof(CapacityZoneGradientBrush));
                OnPropertyChanged(nameof(UnderutilizedZoneWidth));
                OnPropertyChanged(nameof(OptimalZoneWidth));
                OnPropertyChanged(nameof(OverstressedZoneWidth));
                OnPropertyChanged(nameof(StressFilterLabel));
                SafetyCheckRowsView?.Refresh();
                RebuildPenaltyCurve();
                RebuildCapacityChartData();
                _prefsService.Save(BuildPrefs());
            }
        }
    }

    public double OptimalCapacityRatioMin
    {
        get => _optimalCapacityRatioMin;
        set
        {
            if (Math.Abs(_optimalCapacityRatioMin - value) > 0.01)
            {
                // The minimum is held within 0 and the current maximum, so set the maximum first
                // when moving both edges.
                _optimalCapacityRatioMin = Math.Max(0, Math.Min(value, _optimalCapacityRatio));
                OnPropertyChanged(nameof(OptimalCapacityRatioMin));
                OnPropertyChanged(nameof(CapacityZoneGradientBrush));
                OnPropertyChanged(nameof(UnderutilizedZoneWidth));
                OnPropertyChanged(nameof(OptimalZoneWidth));
                OnPropertyChanged(nameof(OverstressedZoneWidth));
                OnPropertyChanged(nameof(StressFilterLabel));
                SafetyCheckRowsView?.Refresh();
                RebuildPenaltyCurve();
                RebuildCapacityChartData();
                _prefsService.Save(BuildPrefs());
            }
        }
    }

    // The colour bands use fixed edges (65% and 80%) on a 0 to 120% scale,
    // independent of the optimal capacity setting.
    public double ColourOptimalMin => 0.65;
    public double ColourOptimalMax => 0.80;

    /// <summary>
    /// Star widths on the 0 to 120 % scale: 0.65 / 1.2 × 100 = 54.17, 0.15 / 1.2 × 100 = 12.5 and
    /// 0.40 / 1.2 × 100 = 33.33. The minimum of 1 keeps each column visible.
    /// </summary>
    public GridLength UnderutilizedZoneWidth => new GridLength(Math.Max(0.65 / 1.2 * 100, 1), GridUnitType.Star);
    public GridLength OptimalZoneWidth => new GridLength(Math.Max((0.80 - 0.65) / 1.2 * 100, 1), GridUnitType.Star);
    public GridLength OverstressedZoneWidth => new GridLength(Math.Max((1.2 - 0.80) / 1.2 * 100, 1), GridUnitType.Star);

    public LinearGradientBrush CapacityZoneGradientBrush
    {
        get
        {
            // Sharp boundaries on a 0 to 120% scale: a brown below 65% that darkens as
            // capacity falls, 65 to 80% optimal, then orange to red.
            var ucFrac = Math.Min(0.65 / 1.2, 0.98);    // 65%  (boundary under-utilise | optimal, sharp)
            var ovFrac = Math.Min(0.80 / 1.2, 0.99);    // 80%  (boundary optimal | stress)
            var gradient = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0.5),
                EndPoint = new System.Windows.Point(1, 0.5)
            };
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x78, 0x35, 0x0F), 0.0));   // 0    - darkest brown (0% capacity level)
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0xD9, 0x77, 0x06), ucFrac)); // 65%  - amber (below optimal)
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x10, 0xB9, 0x81), ucFrac)); // 65% start of 65 to 80% — abrupt
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0x10, 0xB9, 0x81), ovFrac)); // 80% end of 65 to 80% — abrupt
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0xF9, 0x73, 0x16), ovFrac)); // 80% start of the stress band
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(0xEF, 0x44, 0x44), 1.0));    // 120% - red
            return gradient;
        }
    }
    /// <summary>
    /// Index 2 is the cost heatmap pie, separate from index 0, which feeds the shared metric pie.
    /// </summary>
    public bool ShowCostDistribution => SelectedHeatmapIndex == 2;    // Cost
    public bool ShowCarbonDistribution => SelectedHeatmapIndex == 1;  // Carbon
    /// <summary>
    /// The energy pie also needs operational energy to be included.
    /// </summary>
    public bool ShowEnergyDistribution => SelectedHeatmapIndex == 5 && IncludeOperationalEnergy; // Energy
    public bool ShowStructuralEfficiencyDistribution => SelectedHeatmapIndex == 6 && HasCapacityData; // Structural efficiency

    // Cost / Carbon / Energy share one pie: metric chips select which data it
    // shows. Cost breaks the three KPIs down; Carbon and Energy show that
    // metric’s cost split by category.
    public bool ShowMetricDistribution => SelectedHeatmapIndex == 0 || SelectedHeatmapIndex == 3 || SelectedHeatmapIndex == 4;
    /// <summary>
    /// The default branch covers index 4, and any other index.
    /// </summary>
    public string MetricDistributionSubtitle => SelectedHeatmapIndex switch
    {
        0 => "Total cost by category",
        3 => "Carbon cost by category",
        _ => "Operational energy cost by category",
    };

    // One distribution pie; the Cost / Carbon / Energy metric chips swap its data source.
    private void RefreshMetricChart()
    {
        MetricChartData.Clear();
        // Any other index leaves the pie empty after the Clear.
        if (_metricSeries.TryGetValue(SelectedHeatmapIndex, out var series))
            foreach (var item in series) MetricChartData.Add(item);
        OnPropertyChanged(nameof(ShowMetricDistribution));
        OnPropertyChanged(nameof(MetricDistributionSubtitle));
        OnPropertyChanged(nameof(ShowDistributionCard));
    }

    // One distribution pie serves Cost, Carbon and Energy; the metric chips swap
    // which series it shows. Cost adds up the three KPIs (materials, carbon,
    // energy); Carbon and Energy show that metric’s own cost components.
    private void BuildMetricSeries(Dictionary<string, CategoryBreakdownDto> source)
    {
        // Series exist only for indices 0, 3 and 4, the same set that ShowMetricDistribution
        // tests.
        _metricSeries.Clear();
        // The Cost pie adds all three costs per category, whatever the score toggles are set to.
        Series(0,   // Cost
            d => d.MaterialCostEur + d.CarbonCostEur + d.EnergyCostEur);
        Series(3, d => d.CarbonCostEur);                    // Carbon
        Series(4, d => d.EnergyCostEur);                    // Energy
        RefreshMetricChart();

        void Series(int index, Func<CategoryBreakdownDto, double> pick)
            => BuildMetricChart(index, pick, source);
    }

    // ---------- Total cost subtitle + score-metric composition ----------
    public bool ShowDistributionCard =>
        ShowCostDistribution || ShowCarbonDistribution || ShowEnergyDistribution
        || ShowStructuralEfficiencyDistribution || ShowMetricDistribution;

    /// <summary>Sub-label under the Total cost KPI: lists Materials plus the
    /// energy and carbon costs that are switched on.</summary>
    public string TotalCostSubtitle
    {
        get
        {
            // A fixed label is shown until a result exists.
            if (_currentResult == null) return "Materials + Carbon";
            var parts = new List<string> { "Materials" };
            if (IncludeOperationalEnergy) parts.Add("Energy");
            // Energy is listed before Carbon here. Only the overall gates count, not the
            // per-metric toggles or the structural penalty.
            if (IncludeCarbonCost) parts.Add("Carbon");
            return string.Join(" + ", parts);
        }
    }

    /// <summary>The enablement state of each composable score metric, in a fixed
    /// order — drives the at-a-glance chip strip above the live score.</summary>
    public IReadOnlyList<ScoreMetricChip> ScoreMetricChips => new[]
    {
        new ScoreMetricChip("Material",              _includeMaterialInScore,                                "Material cost"),
        new ScoreMetricChip("Carbon",                IncludeCarbonCost      && _includeCarbonInScore,        "Carbon cost"),
        new ScoreMetricChip("Energy",                IncludeOperationalEnergy && _includeEnergyInScore,      "Operational energy cost"),
        new ScoreMetricChip("Structural efficiency", StructuralEfficiencyEnabled && _includeStructuralInScore,  "Structural efficiency penalty"),
    };

    /// <summary>Human-readable list of the currently-included score components,
    /// e.g. "Structure Penalty + Material + Carbon + Energy", or "-" when none is included.
    /// Surfaced under the SSD gauge so users always know what drives the score.</summary>
    public string SsdScoreComponents
    {
        get
        {
            var parts = new List<string>();
            // Structure leads the list.
            if (StructuralEfficiencyEnabled && _includeStructuralInScore) parts.Add("Structure Penalty");
            if (_includeMaterialInScore) parts.Add("Material");
            if (IncludeCarbonCost && _includeCarbonInScore) parts.Add("Carbon");
            if (IncludeOperationalEnergy && _includeEnergyInScore) parts.Add("Energy");
            // Structure leads when it is included. With nothing included the text is "-".
            return parts.Count > 0 ? string.Join(" + ", parts) : "-";
        }
    }
    
    public string SelectedClimate
    {
        get => _selectedClimate;
        set
        {
            // There is no equality check, so every assignment notifies and re-runs the region
            // checks.
            _selectedClimate = value;
            OnPropertyChanged(nameof(SelectedClimate));
            OnPropertyChanged(nameof(ClimateCityFigures));
            NotifyRegionChecks();
        }
    }

    /// <summary>Inline notice while the climate city contradicts the selected region
    /// (cleared the moment the city belongs to the region again).</summary>
    public string RegionWarning => RegionClimate.Warning(ExtractRegionCode(SelectedRegion), SelectedClimate) ?? "";
    /// <summary>
    /// A null warning becomes "", so HasRegionWarning can test the length.
    /// </summary>
    public bool HasRegionWarning => RegionWarning.Length > 0;

    /// <summary>Where the climate city comes from: the region's city, changed or not, or
    /// a note that no built-in city covers the region.</summary>
    public string ClimateOriginNote
    {
        get
        {
            var code = ExtractRegionCode(SelectedRegion);
            // An unknown country falls back to the raw region code.
            var country = RegionClimate.CountryOfRegion(code) ?? code;
            var def = RegionClimate.DefaultCityForRegion(code);
            if (def == null) return "No built-in climate city for " + country + "; choose the nearest one.";
            // The comparison trims and ignores case. An empty result means the city is the
            // region's default.
            return string.Equals(def, SelectedClimate?.Trim(), StringComparison.OrdinalIgnoreCase)
                ? ""
                : $"Override: the default for {country} is {def}.";
        }
    }

    /// <summary>A note while a region/city came from the Revit project location and
    /// has not been confirmed or changed (empty once settled).</summary>
    public string LocationProposalNote
    {
        get => _locationProposalNote;
        // HasLocationProposalNote and ClimateCityHint read this note, so they are notified
        // together with it.
        private set { _locationProposalNote = value; OnPropertyChanged(nameof(LocationProposalNote)); OnPropertyChanged(nameof(HasLocationProposalNote)); OnPropertyChanged(nameof(ClimateCityHint)); }
    }
    public bool HasLocationProposalNote => _locationProposalNote.Length > 0;

    /// <summary>Revit's project location (place name + coordinates) for display.</summary>
    public string ProjectLocationText
    {
        get => _projectLocationText;
        private set { if (_projectLocationText == value) return; _projectLocationText = value; OnPropertyChanged(nameof(ProjectLocationText)); }
    }

    /// <summary>The climate-city hint (the text under the City field): the fixed prompt
    /// plus any note — figures, origin or location proposal — so the field keeps one
    /// line of hint however many notes appear.</summary>
    public string ClimateCityHint
    {
        get
        {
            // The fixed prompt is always the first line. Each non-empty note adds another line.
            var parts = new List<string> { "Set from the region; type another city to use its climate instead." };
            if (!string.IsNullOrWhiteSpace(ClimateCityFigures)) parts.Add(ClimateCityFigures);
            if (!string.IsNullOrWhiteSpace(ClimateOriginNote)) parts.Add(ClimateOriginNote);
            if (HasLocationProposalNote) parts.Add(LocationProposalNote);
            return string.Join("\n", parts);
        }
    }

    /// <summary>Reads Revit's project location into <see cref="ProjectLocationText"/>
    /// (place name + coordinates, like the Revit Project Location panel). Re-callable,
    /// e.g. by a refresh button, after the user changes it in Revit.</summary>
    public void RefreshProjectLocation()
    {
        try
        {
            var site = _uidoc?.Document?.ActiveProjectLocation?.GetSiteLocation();
            if (site == null) { ProjectLocationText = "No project location found"; return; }
            var place = string.IsNullOrWhiteSpace(site.PlaceName) ? "No place name set" : site.PlaceName.Trim();
            // Worked example: 0.9 rad × 180 / π = 51.57°.
            var lat = site.Latitude * 180.0 / Math.PI;   // Revit's internal unit is radians
            var lon = site.Longitude * 180.0 / Math.PI;
            // A point at exactly 0, 0 is treated as unset. Otherwise the output is invariant with
            // two decimals, for example "51.51, -0.13".
            var coords = Math.Abs(lat) < 1e-9 && Math.Abs(lon) < 1e-9
                ? "coordinates not set"
                : string.Format(CultureInfo.InvariantCulture, "{0:0.00}, {1:0.00}", lat, lon);
            ProjectLocationText = place + " (" + coords + ")";
        }
        catch (Exception ex)
        {
            // Read failures are logged at info level and replaced by a message; they are never
            // rethrown.
            _logger.LogInfo("Project location could not be read: " + ex.Message);
            ProjectLocationText = "Could not be read from the model";
        }
    }

    private void NotifyRegionChecks()
    {
        OnPropertyChanged(nameof(RegionWarning));
        OnPropertyChanged(nameof(HasRegionWarning));
        OnPropertyChanged(nameof(ClimateOriginNote));
        OnPropertyChanged(nameof(ClimateCityHint));
    }

    // The project location's place name is matched to a country and city
    // (<see cref="RegionClimate.MatchPlace"/>); the region case for that country
    // and the matched city are proposed.
    private void ProposeRegionFromProject()
    {
        try
        {
            // A missing document or location yields a null place, which is handed to MatchPlace as
            // is. Only a null result stops here.
            var place = _uidoc?.Document?.ActiveProjectLocation?.GetSiteLocation()?.PlaceName;
            var match = RegionClimate.MatchPlace(place);
            if (match == null) return;
            // Region entries end in " - Country". The suffix match ignores case, and with no match
            // the current region is kept.
            var regionEntry = AvailableRegions.FirstOrDefault(r => r.EndsWith(" - " + match.Country, StringComparison.OrdinalIgnoreCase));
            if (regionEntry != null) SelectedRegion = regionEntry;
            if (!string.IsNullOrEmpty(match.City)) SelectedClimate = match.City;
            // The note is set whenever MatchPlace returns a match, even if neither a region nor a
            // city was applied.
            LocationProposalNote = "Region and climate city proposed from the Revit project location (\"" + place + "\"). Change either to override.";
            _logger.LogInfo($"Region proposed from project location '{place}': region={SelectedRegion}, climate={SelectedClimate}");
        }
        catch (Exception ex)
        {
            // A failure is logged and swallowed, leaving the region and climate as they were.
            _logger.LogInfo("Project location not used for the region: " + ex.Message);
        }
    }

    /// <summary>
    /// The weather figures for the currently-typed city when the bundled built-in table
    /// covers it, so the user sees which degree-days, cooling hours and electricity price
    /// a run would apply. Empty while <see cref="ExtractCityFromClimate"/> finds nothing.
    /// </summary>
    public string ClimateCityFigures
    {
        get
        {
            var city = ExtractCityFromClimate(_selectedClimate);
            if (string.IsNullOrWhiteSpace(city))
                return string.Empty;

            // The city text is trimmed before the lookup. A miss returns a notice rather than an
            // empty string.
            var reference = BuiltInClimates.GetBuiltInReference(city.Trim());
            if (reference == null)
                return "No built-in figures for this city. The online climate service is used when you run the analysis.";

            // The price comes from the country of the matched city, not from the selected region.
            // The numbers use the current culture.
            var price = ElectricityPriceDefaults.GetDefaultForCountry(reference.Country);
            var priceSource = ElectricityPriceDefaults.GetShortSourceForCountry(reference.Country) ?? "default";
            return $"Heating {reference.AnnualHDD:N0} K-days, cooling {reference.CoolingHours:N0} h, electricity {price:0.0000} EUR/kWh ({priceSource}).";
        }
    }

    public ObservableCollection<string> AvailableClimates { get; private set; } = null!;
    
    public double ElectricityPrice
    {
        get => _electricityPrice;
        set
        {
            _electricityPrice = value;
            OnPropertyChanged(nameof(ElectricityPrice));
            OnPropertyChanged(nameof(ElectricityPriceText));
            OnPropertyChanged(nameof(ElectricityPriceNote));
        }
    }

    public string ElectricityPriceText
    {
        // Two decimals are shown, so 0.2534 displays as "0.25". The stored value keeps full
        // precision until the text is edited.
        get => _electricityPrice.ToString("F2", CultureInfo.InvariantCulture);
        set
        {
            // A comma is read as the decimal separator. Only text that then parses under the
            // invariant culture is taken; anything else is ignored, and the user-edited flag
            // stays as it was.
            if (double.TryParse(value?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
            {
                // Set only on a successful parse, so a programmatic ElectricityPrice assignment
                // never marks the price as user-edited.
                _electricityPriceEditedByUser = true;
                ElectricityPrice = result;
            }
        }
    }
    
    public string SelectedEnergyUse
    {
        get => _selectedEnergyUse;
        set
        {
            // Blank text and the same value are ignored, so no mirroring happens twice.
            if (string.IsNullOrWhiteSpace(value) || _selectedEnergyUse == value) return;
            _selectedEnergyUse = value;
            OnPropertyChanged(nameof(SelectedEnergyUse));
            OnPropertyChanged(nameof(BuildingLinkNote));
            OnPropertyChanged(nameof(HasBuildingLinkNote));
            // Mirror the use onto the building type so the export reads the same.
            // Skipped while LoadPrefs restores saved use and type independently.
            var mirrored = _restoringPrefs ? null
                : BuildingUseSync.TypeForEnergyUse(value, _selectedBuildingType, BuildingTypes, EnergyUseOptions);
            // A null result leaves the building type unchanged.
            if (mirrored != null) SelectedBuildingType = mirrored;
        }
    }

    /// <summary>
    /// Parsing ignores case. Text that names no member falls back to OfficeLow. Enum.TryParse also
    /// accepts a numeric string as a member value.
    /// </summary>
    private OccupancyType SelectedOccupancyType =>
        Enum.TryParse<OccupancyType>(_selectedEnergyUse, true, out var occupancyType)
            ? occupancyType
            : OccupancyType.Office;

    public string SelectedVentilation { get => _selectedVentilation; set { if (!string.IsNullOrWhiteSpace(value) && _selectedVentilation != value) { _selectedVentilation = value; OnPropertyChanged(nameof(SelectedVentilation)); } } }
    /// <summary>
    /// The option position decides the strategy. Index 0, or text not found in the list (-1), gives
    /// Natural.
    /// </summary>
    private VentilationStrategy SelectedVentilationStrategy => VentilationOptions.ToList().IndexOf(_selectedVentilation) switch
    {
        1 => VentilationStrategy.MechanicalExtract,
        2 => VentilationStrategy.Mvhr,
        3 => VentilationStrategy.PassiveHouseMvhr,
        _ => VentilationStrategy.Natural,
    };

    /// <summary>Plain-language line confirming which climate the last completed run used (null until a run finishes).</summary>
    public string LastClimateSummary { get => _lastClimateSummary; private set { _lastClimateSummary = value; OnPropertyChanged(nameof(LastClimateSummary)); OnPropertyChanged(nameof(HasLastClimateSummary)); } }
    public bool HasLastClimateSummary => !string.IsNullOrEmpty(_lastClimateSummary);

    /// <summary>What the electricity went to last run.</summary>
    public string LastEndUseSummary { get => _lastEndUseSummary; private set { _lastEndUseSummary = value; OnPropertyChanged(nameof(LastEndUseSummary)); OnPropertyChanged(nameof(HasLastEndUseSummary)); } }
    public bool HasLastEndUseSummary => !string.IsNullOrEmpty(_lastEndUseSummary);

    /// <summary>Inline note shown when the last run's climate figures could not match the requested place (empty when they match).</summary>
    public string LastClimateWarning { get => _lastClimateWarning; private set { _lastClimateWarning = value; OnPropertyChanged(nameof(LastClimateWarning)); OnPropertyChanged(nameof(HasLastClimateWarning)); } }
    public bool HasLastClimateWarning => !string.IsNullOrEmpty(_lastClimateWarning);

    private void UpdateClimateDisclosure(EnergyDisclosure d, bool substituted, string requestedCity)
    {
        // With no disclosure or no climate city, all three run notes are cleared together so none
        // refers to an older run.
        if (d == null || string.IsNullOrWhiteSpace(d.ClimateCity))
        {
            LastClimateSummary = "";
            LastClimateWarning = "";
            LastEndUseSummary = "";
            return;
        }

        LastEndUseSummary = EnergyEndUseText.Summary(d);

        var inv = CultureInfo.InvariantCulture;
        // Omitted when there are no heating degree-days.
        var hddPart = d.AnnualHdd > 0
            ? $", {d.AnnualHdd.ToString("N0", inv)} heating degree-days (base {d.HddBaseC.ToString("0.#", inv)} °C)"
            : "";
        // Example wording: "3 of 40 envelope elements (12 % of the envelope area)". The part is
        // omitted when every element had a U-value.
        var uValuePart = d.AssumedUValueElementCount > 0
            ? $" {d.AssumedUValueElementCount} of {d.EnvelopeElementCount} envelope elements ({d.AssumedUValueAreaSharePercent.ToString("0", inv)} % of the envelope area) had no U-value in the model and use the default for their type."
            : "";
        // What the model itself resolved the envelope to (empty when nothing was resolved).
        var modelPart = string.IsNullOrEmpty(d.ModelUValueNote) ? "" : " " + d.ModelUValueNote;
        LastClimateSummary = $"Last run used {d.ClimateCity}{hddPart}. Source: {d.ClimateSource}.{uValuePart}{modelPart}";

        // A substituted location takes precedence over the offline-estimate notice. Only one
        // warning is shown at a time.
        if (substituted)
            LastClimateWarning = $"Climate data is for {d.ClimateCity}, not the requested {requestedCity}. Energy figures reflect the substitute location.";
        else if (d.ClimateIsOfflineEstimate)
            LastClimateWarning = "The climate figures for " + d.ClimateCity + " come from a built-in approximate table because the online climate service was not reachable. Treat the energy results as a rough screening value.";
        else
            LastClimateWarning = "";
    }

    public double RssdScore
    {
        get => _rssdScore;
        set { _rssdScore = value; OnPropertyChanged(nameof(RssdScore)); OnPropertyChanged(nameof(RssdScoreFormatted)); OnPropertyChanged(nameof(SsdGaugePercent)); NotifySsdScale(); }
    }
    public string RssdScoreFormatted => FormatCurrency(RssdScore, "N2") + "/m²";
    public string RssdRating
    {
        get => _rssdRating;
        set
        {
            _rssdRating = value;
            OnPropertyChanged(nameof(RssdRating));
            OnPropertyChanged(nameof(SsdGaugeColor));
            OnPropertyChanged(nameof(SsdLetterGrade));
            OnPropertyChanged(nameof(SsdScaleSummary));
        }
    }

    // The five SSD thresholds (upper boundary of each band A..E); anything above E is F.
    // The setters refresh the rating, the gauge and the scale.
    public double SsdThresholdA
    {
        get => _ssdThresholdA;
        // The setters do not check that A ≤ B ≤ C ≤ D ≤ E. Bands that are out of order fall to
        // near-zero widths.
        set { _ssdThresholdA = value; OnPropertyChanged(nameof(SsdThresholdA)); RefreshRating(); NotifySsdScale(); }
    }
    public double SsdThresholdB
    {
        get => _ssdThresholdB;
        set { _ssdThresholdB = value; OnPropertyChanged(nameof(SsdThresholdB)); RefreshRating(); NotifySsdScale(); }
    }
    public double SsdThresholdC
    {
        get => _ssdThresholdC;
        set { _ssdThresholdC = value; OnPropertyChanged(nameof(SsdThresholdC)); RefreshRating(); NotifySsdScale(); }
    }
    public double SsdThresholdD
    {
        get => _ssdThresholdD;
        set { _ssdThresholdD = value; OnPropertyChanged(nameof(SsdThresholdD)); RefreshRating(); NotifySsdScale(); }
    }
    public double SsdThresholdE
    {
        get => _ssdThresholdE;
        // E is the only threshold that also scales the gauge fill.
        set { _ssdThresholdE = value; OnPropertyChanged(nameof(SsdThresholdE)); RefreshRating(); OnPropertyChanged(nameof(SsdGaugePercent)); NotifySsdScale(); }
    }
    public ICommand ResetSsdThresholdsCommand { get; private set; } = null!;

    // The project rating, computed against the five grade thresholds.
    private string ComputeRating(double rssd) =>
        SSDResult.RatingFor(rssd, SsdThresholds);

    /// <summary>The five thresholds as one array, in order, for the results export.</summary>
    public double[] SsdThresholds => new[] { _ssdThresholdA, _ssdThresholdB, _ssdThresholdC, _ssdThresholdD, _ssdThresholdE };

    private void RefreshRating()
    {
        // A score of zero or below is never rated here, so the rating text stays as it was until a
        // run produces a positive score.
        if (RssdScore > 0)
            RssdRating = ComputeRating(RssdScore);
    }

    // Gauge fill: fuller (higher) is better, relative to Threshold E.
    public double SsdGaugePercent => RssdScore > 0
        ? Math.Max(0, Math.Min(100, (1.0 - (RssdScore / Math.Max(_ssdThresholdE, 1.0))) * 100.0))
        : 0;

    /// <summary>Letter of the project's grade for the gauge: the first letter of RssdRating
    /// ("A - Excellent" gives "A"); a dash before the model has been analysed.</summary>
    public string SsdLetterGrade =>
        RssdRating?.Length > 0 ? RssdRating.Substring(0, 1) : "–";

    /// <summary>
    /// Only the first letter is tested. A null or unrecognised rating falls through to red.
    /// </summary>
    public string SsdGaugeColor => RssdRating?.StartsWith("A") == true ? "#10B981"   // emerald-600
        : RssdRating?.StartsWith("B") == true ? "#22C55E"                            // green-500
        : RssdRating?.StartsWith("C") == true ? "#84CC16"                            // lime-500
        : RssdRating?.StartsWith("D") == true ? "#EAB308"                            // yellow-500
        : RssdRating?.StartsWith("E") == true ? "#F97316"                            // orange-500
        : "#EF4444";                                                                  // red-500, F (or unrated)

    // gauge scale ----------------------------------------------------------
    // The gauge strip uses Star-sized columns, so each band takes its proportional share.
    // The six bands run up to the next 100 above 1.34 × Threshold E, and each band ends at
    // its grade boundary; the marker sits at the score, clamped into the range.
    private double SsdScaleMax => Math.Max(Math.Ceiling(_ssdThresholdE * 1.34 / 100.0) * 100.0, 1.0);

    /// <summary>
    /// WPF GridLength rejects negative values. The floor keeps a band whose thresholds are out of
    /// order at a near-zero width instead.
    /// </summary>
    private static GridLength Star(double v) => new GridLength(Math.Max(v, 0.0001), GridUnitType.Star);

    public GridLength SsdBandWidthA => Star(_ssdThresholdA);
    public GridLength SsdBandWidthB => Star(_ssdThresholdB - _ssdThresholdA);
    public GridLength SsdBandWidthC => Star(_ssdThresholdC - _ssdThresholdB);
    public GridLength SsdBandWidthD => Star(_ssdThresholdD - _ssdThresholdC);
    public GridLength SsdBandWidthE => Star(_ssdThresholdE - _ssdThresholdD);
    public GridLength SsdBandWidthF => Star(SsdScaleMax - _ssdThresholdE);

    /// <summary>
    /// The marker is clamped to 0 through SsdScaleMax, so a score above the scale pins it at the
    /// right end.
    /// </summary>
    private double SsdMarkerValue => Math.Min(Math.Max(RssdScore, 0), SsdScaleMax);
    public GridLength SsdMarkerLeft => Star(SsdMarkerValue);
    public GridLength SsdMarkerRight => Star(SsdScaleMax - SsdMarkerValue);

    public bool HasRssdScore => RssdScore > 0;

    /// <summary>Text status for the gauge summary, e.g. "This project scores €7.56/m², rated D, good.".</summary>
    public string SsdScaleSummary
    {
        get
        {
            if (RssdScore <= 0 || string.IsNullOrEmpty(RssdRating))
                return "Run an analysis to see where the project falls.";

            // "A - Excellent" splits into "A" and "excellent". A rating without " - " gives only
            // the letter.
            var parts = RssdRating.Split(new[] { " - " }, StringSplitOptions.None);
            var descriptor = parts.Length > 1 ? parts[1].ToLowerInvariant() : string.Empty;
            return "This project scores " + RssdScoreFormatted + ", rated " + SsdLetterGrade
                + (descriptor.Length > 0 ? ", " + descriptor + "." : ".");
        }
    }

    private void NotifySsdScale()
    {
        OnPropertyChanged(nameof(SsdBandWidthA)); OnPropertyChanged(nameof(SsdBandWidthB)); OnPropertyChanged(nameof(SsdBandWidthC));
        OnPropertyChanged(nameof(SsdBandWidthD)); OnPropertyChanged(nameof(SsdBandWidthE)); OnPropertyChanged(nameof(SsdBandWidthF));
        OnPropertyChanged(nameof(SsdMarkerLeft)); OnPropertyChanged(nameof(SsdMarkerRight));
        OnPropertyChanged(nameof(HasRssdScore)); OnPropertyChanged(nameof(SsdScaleSummary));
    }

    public double GrossFloorArea
    {
        get => _grossFloorArea;
        set
        {
            // This setter does not rerun RecomputeAggregates. The score per m² changes only when
            // that method runs again.
            _grossFloorArea = value;
            OnPropertyChanged(nameof(GrossFloorArea));
            OnPropertyChanged(nameof(GrossFloorAreaFormatted));
            OnPropertyChanged(nameof(StructuralEfficiencyPenaltyPerM2Formatted));
            OnPropertyChanged(nameof(CarbonIntensityPerM2Formatted));
            OnPropertyChanged(nameof(CarbonIntensitySubLabel));
        }
    }
}
