using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using BrasaVan.WPF.Services;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Services;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Contracts.Units;
using System.IO;
using DalmeZa;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// Sustainable Structural Design (SSD) Dashboard ViewModel.
    /// This dashboard provides a comprehensive overview of structural analysis results
    /// with detailed cost breakdowns and interactive heatmap visualizations.
    /// Features: Sustainability scoring, material/carbon/energy cost analysis,
    /// and multiple visualization modes with region-specific settings.
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        #region Computed Properties

        /// <summary>Opt-in visibility for the carbon cost inner card.</summary>
        public bool ShowCarbonCostCard
        {
            get
            {
                // Visible only when opted in and there is a result to show or a run is in
                // progress.
                return IncludeCarbonCost && (_currentResult != null || _currentUnified != null || IsCalculating);
            }
        }

        // The carbon price is an opt-in input, not an assumed shadow price.
        public string CarbonPriceLabel => "Monetised Embodied Carbon (A1-A3): price per tonne";

        /// <summary>Provenance line for the carbon price (named and dated carbon market).</summary>
        public string CarbonPriceSourceNote => CarbonPriceReference.Summary + " " + CarbonPriceReference.Comparison;

        /// <summary>Default study period, stated as its established basis: the EN 15978 reference study
        /// period for building-level assessment, not a figure the user keyed in.</summary>
        public string StudyPeriodNote => "Default 50 years: the EN 15978 reference study period for buildings.";

        /// <summary>
        /// Discount rate as a fraction (0.03 = 3 %).
        /// </summary>
        public double DiscountRate
        {
            get => _discountRate;
            set
            {
                // The tolerance stops a text round trip from re-raising notifications over
                // floating-point noise, such as 3.5 / 100 not being exactly 0.035.
                if (Math.Abs(_discountRate - value) > 1e-9)
                {
                    _discountRate = value;
                    OnPropertyChanged(nameof(DiscountRate));
                    OnPropertyChanged(nameof(DiscountRatePercentText));
                }
            }
        }

        /// <summary>
        /// Two-way bindable wrapper used by the TextBox so the user types "3.00" instead of "0.03". The
        /// value still flows through the canonical fraction stored in <see cref="DiscountRate"/>.
        /// Setter parses with invariant culture; bad input is silently ignored.
        /// </summary>
        public string DiscountRatePercentText
        {
            // Shown as a percent with at most two decimals: 0.0325 gives "3.25", and 0.03 gives
            // "3".
            get => (_discountRate * 100d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                // Parsed with invariant culture and Float style, which allows no thousands
                // separator, so "3,5" fails. Only 0 up to but not including 100 is accepted.
                // Rejected input leaves DiscountRate unchanged and raises no notification.
                if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var pct)
                    && pct >= 0 && pct < 100)
                {
                    // Stored as a fraction: "3.5" becomes 0.035.
                    DiscountRate = pct / 100d;
                }
            }
        }

        /// <summary>Provenance / instruction line for the electricity price in the region box, so an
        /// auto-filled value is understood rather than puzzling and an unsourced regional default is not
        /// passed off as published. Reads the same region source the price itself resolves from.</summary>
        public string ElectricityPriceNote
        {
            get
            {
                string source = ElectricityPriceDefaults.GetSourceForRegion(ExtractRegionCode(SelectedRegion));
                // A user edit takes precedence over the regional source. An empty source is
                // reported as unsourced rather than shown as a published default.
                return _electricityPriceEditedByUser
                    ? "Your input."
                    : (string.IsNullOrEmpty(source)
                        ? "Your input; the default for this region has no published source."
                        : "Default: " + source);
            }
        }

        /// <summary>Provenance of the discount-rate default, so the user sees the 3% is an input with no
        /// published source behind it rather than an assumption asserted as given.</summary>
        public string DiscountRateNote => "Default 3 %. A user input with no published source behind it; set your own.";

        /// <summary>
        /// Escalation rate as a fraction (0.02 = 2 %/year).
        /// </summary>
        public double EscalationRate
        {
            get => _escalationRate;
            set
            {
                if (Math.Abs(_escalationRate - value) > 1e-9)
                {
                    _escalationRate = value;
                    OnPropertyChanged(nameof(EscalationRate));
                    OnPropertyChanged(nameof(EscalationRatePercentText));
                }
            }
        }

        /// <summary>
        /// Percent text for EscalationRate, which stores the value as a fraction; "2" becomes 0.02.
        /// </summary>
        public string EscalationRatePercentText
        {
            get => (_escalationRate * 100d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                // Same parsing rules as DiscountRatePercentText: invariant culture, 0 up to but
                // not including 100, and anything else is ignored.
                if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var pct)
                    && pct >= 0 && pct < 100)
                {
                    EscalationRate = pct / 100d;
                }
            }
        }

        /// <summary>Provenance of the escalation-rate default (same pattern as <see cref="DiscountRateNote"/>).</summary>
        public string EscalationRateNote => "Default 2 % a year. A user input with no published source behind it; set your own.";

        /// <summary>
        /// Displayed Material cost percentage scaled into a 0–100 range for the inner UI.
        /// </summary>
        public double MaterialPercentageScaled => MaterialPercentage * 100;

        /// <summary>
        /// Scaled into 0–100: a share of 0.25 shows as 25.
        /// </summary>
        public double CarbonPercentageScaled => CarbonPercentage * 100;

        public double EnergyPercentageScaled => EnergyPercentage * 100;
        public double MaterialPercentage
        {
            get
            {
                return _materialPercentage;
            }
            set
            {
                _materialPercentage = value;
                OnPropertyChanged(nameof(MaterialPercentage));
                OnPropertyChanged(nameof(MaterialPercentageScaled));
            }
        }
        public double CarbonPercentage
        {
            get
            {
                return _carbonPercentage;
            }
            set
            {
                _carbonPercentage = value;
                OnPropertyChanged(nameof(CarbonPercentage));
                OnPropertyChanged(nameof(CarbonPercentageScaled));
            }
        }
        public double EnergyPercentage
        {
            get
            {
                return _energyPercentage;
            }
            set
            {
                _energyPercentage = value;
                OnPropertyChanged(nameof(EnergyPercentage));
                OnPropertyChanged(nameof(EnergyPercentageScaled));
                // An energy share change also raises the energy-split notifications.
                RaiseEnergySplitChanged();
            }
        }
        public double BarMaterialPercentage
        {
            get { return _barmaterialPercentage; }
            set
            {
                _barmaterialPercentage = value;
                OnPropertyChanged(nameof(BarMaterialPercentage));
                OnPropertyChanged(nameof(MaterialPercentageScaled)); // Update the percentage display as well
            }
        }
        public double BarCarbonPercentage
        {
            get { return _barcarbonPercentage; }
            set
            {
                _barcarbonPercentage = value;
                OnPropertyChanged(nameof(BarCarbonPercentage));
                OnPropertyChanged(nameof(CarbonPercentageScaled));
            }
        }
        public double BarEnergyPercentage
        {
            get { return _barenergyPercentage; }
            set
            {
                _barenergyPercentage = value;
                OnPropertyChanged(nameof(BarEnergyPercentage));
                OnPropertyChanged(nameof(EnergyPercentageScaled));
            }
        }
        public double BarStructuralPercentage
        {
            get { return _barStructuralPercentage; }
            set
            {
                _barStructuralPercentage = value;
                OnPropertyChanged(nameof(BarStructuralPercentage));
            }
        }
        public double StructuralCostPercentage
        {
            get { return _structuralCostPercentage; }
            set
            {
                _structuralCostPercentage = value;
                OnPropertyChanged(nameof(StructuralCostPercentage));
            }
        }
        public Brush CostBreakdownBarBrush
        {
            get { return _costBreakdownBarBrush; }
            private set
            {
                _costBreakdownBarBrush = value;
                OnPropertyChanged(nameof(CostBreakdownBarBrush));
            }
        }



        public bool CanCalculate => !IsCalculating;
        /// <summary>
        /// Cancel stays available during an STR run too, while Calculate is gated only by
        /// IsCalculating.
        /// </summary>
        public bool CanCancel => IsCalculating || StrIsRunning;

        /// <summary>True while ANY analysis pass is active (Calculate or STR). Drives the progress panel and
        /// the single-analysis-at-a-time gate so a long STR also shows the progress bar and percentage.</summary>
        public bool IsAnyAnalysisRunning => IsCalculating || StrIsRunning;
        public bool CanExport => !IsCalculating && (_currentResult != null || _currentUnified != null);
        public bool CanApplyHeatmap => _currentElements != null && IsHeatmapEnabled &&
            // the STR-capacity map has nothing to colour until an STR run has produced capacity factors
            (SelectedHeatmapIndex != 6 || (!IsCalculating && !StrIsRunning && HasCapacityData));

        public string ProjectName
        {
            get
            {
                return _projectName;
            }
            set
            {
                _projectName = value;
                OnPropertyChanged(nameof(ProjectName));
            }
        }

        /// <summary>Signed-in user's display name, mirrored into the AI chat.</summary>
        public string UserDisplayName
        {
            get
            {
                return _userDisplayName;
            }
            set
            {
                _userDisplayName = value;
                OnPropertyChanged(nameof(UserDisplayName));
                OnPropertyChanged(nameof(UserInitials));
                AiChatViewModel.UserDisplayName = value;
            }
        }

        /// <summary>Initials of the first and last name ("?" when no name is known).</summary>
        public string UserInitials
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_userDisplayName)) return "?";
                // Trim guarantees the first and last parts are non-empty even with doubled spaces.
                // "Ada  B. Lovelace" gives "AL", and a single word gives one letter.
                string[] parts = _userDisplayName.Trim().Split(' ');
                if (parts.Length >= 2)
                    return (parts[0][0].ToString() + parts[parts.Length - 1][0]).ToUpper();
                return parts[0][0].ToString().ToUpper();
            }
        }

        /// <summary>
        /// Update CanCalculate property change notification
        /// </summary>
        public bool IsCalculating
        {
            get
            {
                return _isCalculating;
            }
            set
            {
                // The guard keeps repeated sets from re-raising all the dependent notifications
                // and the command requery.
                if (_isCalculating != value)
                {
                    _isCalculating = value;
                    OnPropertyChanged(nameof(IsCalculating));
                    OnPropertyChanged(nameof(CanCalculate));
                    OnPropertyChanged(nameof(CanCancel));
                    OnPropertyChanged(nameof(IsAnyAnalysisRunning));
                    OnPropertyChanged(nameof(CanExport));
                    OnPropertyChanged(nameof(CanApplyHeatmap));
                    OnPropertyChanged(nameof(ShowCarbonCostCard));
                    OnPropertyChanged(nameof(ShowEnergyMetrics));
                    // WPF re-queries command CanExecute only on input events. Forcing a requery
                    // here lets the buttons enable and disable as soon as a run starts or ends,
                    // even without user input.
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }


        // Individual calculation states
        public bool IsMaterialCalculating
        {
            get => _isMaterialCalculating;
            set { _isMaterialCalculating = value; OnPropertyChanged(nameof(IsMaterialCalculating)); }
        }
        public bool IsCarbonCalculating
        {
            get => _isCarbonCalculating;
            set { _isCarbonCalculating = value; OnPropertyChanged(nameof(IsCarbonCalculating)); }
        }
        public bool IsEnergyCalculating
        {
            get => _isEnergyCalculating;
            set { _isEnergyCalculating = value; OnPropertyChanged(nameof(IsEnergyCalculating)); }
        }
        public bool IsStructuralCalculating
        {
            get => _isStructuralCalculating;
            set { _isStructuralCalculating = value; OnPropertyChanged(nameof(IsStructuralCalculating)); }
        }

        /// <summary>
        /// Progress bar value (0-100)
        /// </summary>
        public double ProgressValue
        {
            get
            {
                return _progressValue;
            }
            set
            {
                _progressValue = value;
                OnPropertyChanged(nameof(ProgressValue));
            }
        }

        /// <summary>
        /// Progress message to display during calculation
        /// </summary>
        public string ProgressMessage
        {
            get
            {
                return _progressMessage;
            }
            set
            {
                _progressMessage = value;
                OnPropertyChanged(nameof(ProgressMessage));
                // Mirror progress into the Revit status bar while a calculation is running
                // (STR / Calculate / Heatmap all set this).
                try { BrasaVan.Revit.Services.RevitStatusBar.SetText(value); } catch { }
            }
        }

        /// <summary>Carbon (GWP) monetary upcharge toggle. Must be set before <see cref="Calculate"/>.</summary>
        public bool IncludeCarbonCost
        {
            get => _includeCarbonCost;
            set
            {
                if (_includeCarbonCost != value)
                {
                    _includeCarbonCost = value;
                    OnPropertyChanged(nameof(IncludeCarbonCost));
                    OnPropertyChanged(nameof(ShowCarbonCostCard));
                    OnPropertyChanged(nameof(TotalCostSubtitle));
                    OnPropertyChanged(nameof(SsdScoreComponents));
                    OnPropertyChanged(nameof(ScoreMetricChips));
                    // Displayed costs are recomputed at once from the existing result, without a
                    // new run.
                    RecalculateDisplayedCosts();
                }
            }
        }

        /// <summary>Opt-in monetary upcharge for the main structural materials.</summary>
        public bool IncludeMaterialCost
        {
            get => _includeMaterialCost;
            set
            {
                if (_includeMaterialCost != value)
                {
                    _includeMaterialCost = value;
                    OnPropertyChanged(nameof(IncludeMaterialCost));
                    OnPropertyChanged(nameof(TotalCostSubtitle));
                    RecalculateDisplayedCosts();
                }
            }
        }

        // ---- Reinforcement allowance UI ---------------------------------------------------
        //
        // The third undeclared material class. Toggle it on and the per-category kg/m3 defaults,
        // the carbon/energy/cost factors for reinforcing steel, and the exposed-element uplift are
        // all editable in place.

        /// <summary>Master switch. Must be set before <see cref="Calculate"/> runs.</summary>
        public bool ReinforcementEnabled
        {
            get => _reinforcementEnabled;
            set
            {
                if (_reinforcementEnabled == value) return;
                _reinforcementEnabled = value;
                OnPropertyChanged(nameof(ReinforcementEnabled));
            }
        }

        /// <summary>The chosen rebar with its provenance (browse record or typed value plus citation).
        /// Never silently defaulted: the reset goes through <see cref="RebarMaterial.CreateDefault"/>, which is the curated Steel record.</summary>
        public RebarMaterial RebarMaterialRecord
        {
            get { return _rebarMaterial; }
            private set
            {
                // A null assignment resets to the curated default, so _rebarMaterial is never
                // null. RebarName, RebarSourceLine, RebarFigure and RebarIsCustom dereference it
                // without checks.
                _rebarMaterial = value ?? RebarMaterial.CreateDefault();
                OnPropertyChanged(nameof(RebarMaterialRecord));
                OnPropertyChanged(nameof(RebarName));
                OnPropertyChanged(nameof(RebarSourceLine));
                OnPropertyChanged(nameof(RebarFigure));
                OnPropertyChanged(nameof(RebarIsCustom));
            }
        }

        // The chosen price (before any browse-record overlay). Null when nothing chosen, so the
        // density-scaled Steel class price acts as the default.
        public double? RebarPriceEurPerKg
        {
            // The getter falls back to the default, so an unset price shows the default. It is
            // still null when no class price exists, which the source line reports.
            get => _rebarPriceEurPerKg ?? RebarDefaultPriceEurPerKg;
            set
            {
                // Zero, negative or empty input clears the chosen price rather than storing it, so
                // a price of 0 is never passed on.
                double? normalised = value.HasValue && value.Value > 0 ? value : (double?)null;
                // A value within 0.005 of the default counts as the default and is stored as null.
                // With a default of 1.2345, typing 1.23 differs by 0.0045, so the figure follows
                // the Steel class default again rather than pinning a copy.
                if (normalised.HasValue && RebarDefaultPriceEurPerKg.HasValue
                    && Math.Abs(normalised.Value - RebarDefaultPriceEurPerKg.Value) < 0.005)
                    normalised = null;   // typed back to the default -> plain Steel default again
                // Raised even when nothing changed, so a TextBox bound two-way re-reads the
                // getter. After typing 0, or a figure near the default, the box shows the default
                // price again instead of the typed text.
                if (normalised == _rebarPriceEurPerKg) { OnPropertyChanged(nameof(RebarPriceEurPerKg)); return; }
                _rebarPriceEurPerKg = normalised;
                OnPropertyChanged(nameof(RebarPriceEurPerKg));
                OnPropertyChanged(nameof(RebarPriceSourceLine));
            }
        }

        // The Build stage prices rebar by the Steel material class at embodied-carbon intensity, scaled by
        // this material's real density (steel class default over the intensity table's typical steel density).
        // When nothing is chosen, what the build actually applies is that density-scaled Steel class default.
        private double? RebarDefaultPriceEurPerKg
        {
            get
            {
                // Converts the class cost per cubic metre to a price per kilogram by steel
                // density. For example 9420 EUR/m3 / 7850 kg/m3 = 1.2 EUR/kg. A missing service or
                // a non-positive class cost yields null, meaning no default price exists.
                double eurPerM3 = _carbonMappingService?.ClassDefaultCost(RebarDefaultClass) ?? 0;
                return eurPerM3 > 0 ? eurPerM3 / RebarSteelDensityKgM3 : null;
            }
        }

        // The default-priced class: Steel when the catalog carries it, else the coarser Metal class.
        // Derived from the cost data rather than hardcoded, so it follows a refreshed catalog.
        private string RebarDefaultClass =>
            (_carbonMappingService?.ClassDefaultCost("Steel") ?? 0) > 0 ? "Steel" : "Metal";

        // Typical steel density from the same material intensity table the Build stage scales by.
        private static double RebarSteelDensityKgM3 =>
            MaterialClassUnits.TryGetTypicalDensity("Steel", out var d) && d > 0 ? d : 7850;

        /// <summary>Where the effective rebar figure comes from: the set price (typed or from a record),
        /// else the Steel class default scaled by steel density, else no available price.</summary>
        public string RebarPriceSourceLine
        {
            get
            {
                if (_rebarPriceEurPerKg.HasValue)
                    return "Set by you. Browse the cost database, or type the default back to use the Steel price again.";
                // The null-forgiving access holds because a default price only has a value when
                // the mapping service is present; a null service gives a cost of 0 and so no
                // default.
                return RebarDefaultPriceEurPerKg.HasValue
                    ? "Default: " + _carbonMappingService!.ClassDefaultCostReasoning(RebarDefaultClass) + " Type your own price, or browse the cost database."
                    : "No Steel price is set. Type your own price, or browse the cost database.";
            }
        }

        // Rebar price lookup: search the loaded cost catalogue by name, scoped to the selected country,
        // and load the picked entry's published price into RebarPriceEurPerKg. The density is whatever is
        // already in the figure (the picker does not carry one), so the value stays consistent with it.
        public System.Windows.Input.ICommand BrowseRebarPriceCommand { get; private set; } = null!;

        /// <summary>
        /// async void from a command: nothing awaits it, so every exception must be caught here or
        /// it would surface on the dispatcher. The try/catch covers the awaited cost lookups as
        /// well as the dialog.
        /// </summary>
        private async void BrowseRebarPrice()
        {
            try
            {
                // Scoped to the selected region's code, so the lookup lists that country's
                // entries.
                var clients = MaterialDatabaseFactory.GetAllApiClients(new BrasaVan.Sustainability.Services.CalculationLogger(), apiUrl: null, forceApi: true, regionCode: ExtractRegionCode(SelectedRegion));
                var dialog = new BrasaVan.WPF.Views.MaterialPickerDialog(clients, "Rebar price lookup", "Type a name, for example: Steel rebar.", allowOpenFromDatabaseTab: true);
                // Owner is whichever window is active. With none active, the dialog opens unowned
                // at its default position.
                var owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive);
                if (owner != null) { dialog.Owner = owner; dialog.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner; }
                if (dialog.ShowDialog() == true && dialog.SelectedMaterial != null)
                {
                    // Price only: keep the density already typed in the figure so the value stays consistent with it.
                    decimal? price = await dialog.SelectedMaterial.GetLatestCostAsync()
                        ?? (dialog.SelectedMaterial is IMaterialDatabaseClient c && c.SupportsBatchCostLookup
                            ? (decimal?)(await c.GetBatchCostsAsync(new[] { dialog.SelectedMaterial.Name }))
                                .GetValueOrDefault(dialog.SelectedMaterial.Name)
                            : null);
                    // Goes through the property setter, so a looked-up price within 0.005 of the
                    // class default resets to the default instead of being stored.
                    if (price.HasValue && price.Value > 0) RebarPriceEurPerKg = (double)price.Value;
                }
            }
            catch (Exception ex)
            {
                // A failed lookup is only logged; the current price stays as it was.
                DortaRex.Instance.Warn($"[Reinforcement] Rebar price lookup failed: {ex.Message}");
            }
        }

        /// <summary>The chosen rebar's display name (e.g. "Rebar, 500 Mpa (high yield), steel..."), for the picker caption.</summary>
        public string RebarName => _rebarMaterial.Name;

        /// <summary>"Source · unit · confidence" caption for the picker; the record carries its own provenance.</summary>
        public string RebarSourceLine =>
            $"{_rebarMaterial.Source}  ·  {_rebarMaterial.Unit}  ·  confidence {_rebarMaterial.Confidence * 100:0}%";

        /// <summary>The chosen rebar figure in engineering notation (e.g. "0.17 kg/m3"); the unit differs per record (carbon vs. cost).</summary>
        public string RebarFigure => $"{_rebarMaterial.Value:0.###} {_rebarMaterial.Unit}";

        /// <summary>Whether the rebar is a browsed/custom pick rather than the curated default; drives the Reset button.</summary>
        public bool RebarIsCustom => !_rebarMaterial.IsDefault;

        public System.Windows.Input.ICommand BrowseRebarCommand { get; private set; } = null!;
        public System.Windows.Input.ICommand ResetRebarCommand { get; private set; } = null!;

        private void InitReinforcementCommands()
        {
            BrowseRebarCommand = new RelayCommand(_ => BrowseRebarMaterial());
            BrowseRebarPriceCommand = new RelayCommand(_ => BrowseRebarPrice());
            // Reset replaces only the rebar record; a price typed or browsed separately is kept.
            ResetRebarCommand = new RelayCommand(_ => RebarMaterialRecord = RebarMaterial.CreateDefault());
        }

        /// <summary>Opens the locally cached embodied-carbon catalogue, narrowed to the Reinforcement
        /// category and the selected country, and lets the user pick a record (source, year and
        /// confidence carried with it, e.g. an EC3 generic rebar entry). Nothing opens without an
        /// explicit user click; any failure is logged and the app continues.</summary>
        private void BrowseRebarMaterial()
        {
            try
            {
                // forceApi: true so the local bundled catalogue is used instead of the remote EC3 endpoint.
                var clients = MaterialDatabaseFactory.GetAllApiClients(
                    new CalculationLogger(), apiUrl: null, forceApi: true, regionCode: ExtractRegionCode(SelectedRegion));

                var picker = new Views.RebarRecordPickerDialog(clients);
                var owner = System.Windows.Application.Current?.Windows
                    .OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive);
                if (owner != null)
                {
                    picker.Owner = owner;
                    picker.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                }

                // The record changes only on OK with a selection; cancelling keeps the current
                // rebar.
                if (picker.ShowDialog() == true && picker.Selected != null)
                    RebarMaterialRecord = Views.RebarRecordPickerDialog.ToRebar(picker.Selected);
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"[Reinforcement] Rebar picker failed: {ex.Message}");
            }
        }

        public bool ReinforcementExposedUplift
        {
            get => _reinforcementExposedUplift;
            set
            {
                if (_reinforcementExposedUplift == value) return;
                _reinforcementExposedUplift = value;
                OnPropertyChanged(nameof(ReinforcementExposedUplift));
            }
        }

        /// <summary>Honest source line shown in the panel. Same citation the carbon tooltip uses.</summary>
        public string ReinforcementSourceCitation =>
            "Source: " + ReinforcementDefaults.SourceCitation +
            ". Defaults are the midpoint of each range; the exposed-element uplift is from the same source.";

        /// <summary>Spells out the exposed-element assumptions and their stated limit.</summary>
        public string ReinforcementExposedUpliftHint =>
            ReinforcementDefaults.ExposedUpliftHint +
            " The model cannot tell which elements are exposed, so it applies to all of them.";

        /// <summary>
        /// Copy of the rebar with its cost set to the effective price at that record's own density, so the
        /// carbon calculation converts the price back to the same figure (density cancels) and reinforcing
        /// steel is costed at that one price regardless of its carbon density. Null price leaves the
        /// static CostEurM3 = null, which keeps the price derived from the Steel carbon result. The
        /// chosen rebar is never mutated; cost and carbon are separate tables with two different valueType
        /// meanings, so they link only through the shared category-rate basis.
        /// </summary>
        private RebarMaterial WithPrice(RebarMaterial m) => new()
        {
            Name = m.Name,
            Source = m.Source,
            RecordIdentifier = m.RecordIdentifier,
            Value = m.Value,
            Unit = m.Unit,
            DensityKgM3 = m.DensityKgM3,
            Confidence = m.Confidence,
            CostEurM3 = _rebarPriceEurPerKg.HasValue
                ? _rebarPriceEurPerKg.Value * m.EffectiveDensityKgM3
                : (double?)null
        };

        /// <summary>Builds the DTO the engine expects from the current UI state. Category rates are
        /// passed through as entered (e.g. "Concrete C25/30" -> 170 kg/m3).</summary>
        private ReinforcementAllowance BuildReinforcementAllowance() => new()
        {
            Enabled = ReinforcementEnabled,
            Rebar = WithPrice(RebarMaterialRecord),
            KgPerM3ByCategory = ReinforcementRows.ToDictionary(r => r.Category, r => r.KgPerM3),
            ApplyExposedUplift = ReinforcementExposedUplift
        };

        /// <summary>Operational energy cost upcharge toggle (kWh cost). Must be set before <see cref="Calculate"/>.</summary>
        public bool IncludeOperationalEnergy
        {
            get => _includeOperationalEnergy;
            set
            {
                if (_includeOperationalEnergy != value)
                {
                    _includeOperationalEnergy = value;
                    OnPropertyChanged(nameof(IncludeOperationalEnergy));
                    OnPropertyChanged(nameof(ShowEnergyMetrics));
                    OnPropertyChanged(nameof(ShowEnergyDistribution));
                    OnPropertyChanged(nameof(ShowDistributionCard));
                    OnPropertyChanged(nameof(TotalCostSubtitle));
                    OnPropertyChanged(nameof(SsdScoreComponents));
                    OnPropertyChanged(nameof(ScoreMetricChips));
                    RecalculateDisplayedCosts();
                }
            }
        }

        /// <summary>Whether to show the inner operational-energy metric cards (Impact 6 + 8).</summary>
        public bool ShowEnergyMetrics
        {
            get
            {
                // Same rule as ShowCarbonCostCard: opted in, and a result exists or a run is in
                // progress.
                return IncludeOperationalEnergy && (_currentResult != null || _currentUnified != null || IsCalculating);
            }
        }

        /// <summary>Whether to include the Structural Performance scoring component.</summary>
        public bool StructuralEfficiencyEnabled
        {
            get => _structuralEfficiencyEnabled;
            set
            {
                if (_structuralEfficiencyEnabled != value)
                {
                    _structuralEfficiencyEnabled = value;
                    OnPropertyChanged(nameof(StructuralEfficiencyEnabled));
                    OnPropertyChanged(nameof(SsdScoreComponents));
                    OnPropertyChanged(nameof(ScoreMetricChips));
                    RecalculateDisplayedCosts();
                    // Every change is written to preferences immediately.
                    _prefsService.Save(BuildPrefs()); // persist the user's deliberate choice for next time
                }
            }
        }

        #endregion

        #region HMS compliance

        /// <summary>Opt-in HMS compliance run; the choice is persisted.</summary>
        public bool HmsComplianceEnabled
        {
            get => _hmsComplianceEnabled;
            set
            {
                if (_hmsComplianceEnabled == value) return;
                _hmsComplianceEnabled = value;
                OnPropertyChanged(nameof(HmsComplianceEnabled));
                OnPropertyChanged(nameof(ShowHmsPanel));
                _prefsService.Save(BuildPrefs());
            }
        }

        /// <summary>Building category; picking one also presets the building type and energy use.</summary>
        public string SelectedHmsBuildingCategory
        {
            // The enum value indexes the display list, so HmsBuildingCategories must list
            // categories in enum order. The same rule holds for the scope, heating-source and B6
            // lists below.
            get => HmsBuildingCategories[(int)_hmsBuildingCategory];
            set
            {
                int index = HmsBuildingCategories.IndexOf(value);
                // An unknown string is ignored. Reselecting the current item returns early, so no
                // presets are reapplied and nothing is saved.
                if (index < 0 || index == (int)_hmsBuildingCategory) return;
                _hmsBuildingCategory = (HmsBuildingCategory)index;
                OnPropertyChanged(nameof(SelectedHmsBuildingCategory));
                OnPropertyChanged(nameof(BuildingCategoryNote));
                // Presets overwrite any building type and energy use the user picked by hand. They
                // run after the category is stored and notified.
                SelectedBuildingType = BuildingCategoryPresets.BuildingType(_hmsBuildingCategory);
                SelectedEnergyUse = BuildingCategoryPresets.EnergyUse(_hmsBuildingCategory);
                // Saved after the presets are applied, so the persisted choice includes the
                // category.
                _prefsService.Save(BuildPrefs());
            }
        }

        public string BuildingCategoryNote => BuildingCategoryPresets.Note(_hmsBuildingCategory);

        public string SelectedHmsScopeClass
        {
            get => HmsScopeClasses[(int)_hmsScopeClass];
            set
            {
                int index = HmsScopeClasses.IndexOf(value);
                if (index < 0 || index == (int)_hmsScopeClass) return;
                _hmsScopeClass = (HmsScopeClass)index;
                OnPropertyChanged(nameof(SelectedHmsScopeClass));
                _prefsService.Save(BuildPrefs());
            }
        }

        public string SelectedHmsHeatingSource
        {
            get => HmsHeatingSources[(int)_hmsHeatingSource];
            set
            {
                int index = HmsHeatingSources.IndexOf(value);
                if (index < 0 || index == (int)_hmsHeatingSource) return;
                _hmsHeatingSource = (HmsHeatingSource)index;
                OnPropertyChanged(nameof(SelectedHmsHeatingSource));
                _prefsService.Save(BuildPrefs());
            }
        }

        public string SelectedHmsB6Basis
        {
            get => HmsB6Bases[(int)_hmsB6Basis];
            set
            {
                int index = HmsB6Bases.IndexOf(value);
                if (index < 0 || index == (int)_hmsB6Basis) return;
                _hmsB6Basis = (HmsB6Basis)index;
                OnPropertyChanged(nameof(SelectedHmsB6Basis));
                _prefsService.Save(BuildPrefs());
            }
        }

        public bool HmsIncludeTechnicalSystemDefaults
        {
            get => _hmsIncludeTechnicalSystemDefaults;
            set
            {
                if (_hmsIncludeTechnicalSystemDefaults == value) return;
                _hmsIncludeTechnicalSystemDefaults = value;
                OnPropertyChanged(nameof(HmsIncludeTechnicalSystemDefaults));
                _prefsService.Save(BuildPrefs());
            }
        }

        public bool HmsIncludeModuleD
        {
            get => _hmsIncludeModuleD;
            set
            {
                if (_hmsIncludeModuleD == value) return;
                _hmsIncludeModuleD = value;
                OnPropertyChanged(nameof(HmsIncludeModuleD));
                _prefsService.Save(BuildPrefs());
            }
        }

        // Counts are clamped at zero.
        public int HmsLiftCount
        {
            get => _hmsLiftCount;
            set
            {
                // Negative input is clamped to zero: -3 is stored as 0. If the clamped value
                // equals the current one, nothing is raised or saved.
                int count = Math.Max(0, value);
                if (_hmsLiftCount == count) return;
                _hmsLiftCount = count;
                OnPropertyChanged(nameof(HmsLiftCount));
                _prefsService.Save(BuildPrefs());
            }
        }

        public int HmsEscalatorCount
        {
            get => _hmsEscalatorCount;
            set
            {
                int count = Math.Max(0, value);
                if (_hmsEscalatorCount == count) return;
                _hmsEscalatorCount = count;
                OnPropertyChanged(nameof(HmsEscalatorCount));
                _prefsService.Save(BuildPrefs());
            }
        }

        public int HmsStoreyCount
        {
            get => _hmsStoreyCount;
            set
            {
                int count = Math.Max(0, value);
                if (_hmsStoreyCount == count) return;
                _hmsStoreyCount = count;
                OnPropertyChanged(nameof(HmsStoreyCount));
                _prefsService.Save(BuildPrefs());
            }
        }

        public int HmsSolarPanelCount
        {
            get => _hmsSolarPanelCount;
            set
            {
                int count = Math.Max(0, value);
                if (_hmsSolarPanelCount == count) return;
                _hmsSolarPanelCount = count;
                OnPropertyChanged(nameof(HmsSolarPanelCount));
                _prefsService.Save(BuildPrefs());
            }
        }

        /// <summary>
        /// A snapshot of the current HMS fields. The workbook export builds it at export time, so
        /// options changed since the last run are applied to it.
        /// </summary>
        private HmsComplianceConfig BuildHmsComplianceConfig() => new()
        {
            Enabled = _hmsComplianceEnabled,
            BuildingCategory = _hmsBuildingCategory,
            ScopeClass = _hmsScopeClass,
            HeatingSource = _hmsHeatingSource,
            B6Basis = _hmsB6Basis,
            IncludeTechnicalSystemDefaults = _hmsIncludeTechnicalSystemDefaults,
            IncludeModuleD = _hmsIncludeModuleD,
            LiftCount = _hmsLiftCount,
            EscalatorCount = _hmsEscalatorCount,
            StoreyCount = _hmsStoreyCount,
            SolarPanelCount = _hmsSolarPanelCount
        };

        /// <summary>
        /// Null until a run has produced a unified result with HMS compliance in it.
        /// </summary>
        public HmsComplianceResult? HmsResult => _currentUnified?.Sustainability?.HmsCompliance;

        public bool ShowHmsPanel => _hmsComplianceEnabled && HmsResult != null;

        /// <summary>
        /// N2 uses the current culture, so the decimal separator follows the user's locale.
        /// </summary>
        public string HmsTotalFormatted => HmsResult == null ? "--" : HmsResult.TotalAnnualKgCo2ePerM2.ToString("N2");

        public string HmsTotalUnit => HmsResult == null
            ? "kgCO2e/m2/yr"
            : $"kgCO2e/m2/yr over {HmsResult.CalculationPeriodYears} years, {HmsResult.GrossFloorAreaM2:N0} m2 BTA";

        public string HmsSubmissionStatus => HmsResult == null
            ? "No HMS run yet"
            : (HmsResult.IsSubmissionReady ? "HMS requirements covered" : "HMS requirements not yet covered");

        /// <summary>
        /// An empty list rather than null, so bindings never see null before an HMS run.
        /// </summary>
        public List<HmsStageResult> HmsStages => HmsResult?.Stages ?? new List<HmsStageResult>();

        public List<string> HmsWarnings => HmsResult?.Warnings ?? new List<string>();

        /// <summary>Asks for a file name and writes the HMS submission workbook built from the last analysis inputs.</summary>
        private async Task ExportHmsWorkbookAsync()
        {
            try
            {
                // The export needs the element inputs kept from a completed run. Without them it
                // only reports the message and opens no dialog.
                if (_lastElementDtos == null || _lastElementDtos.Count == 0)
                {
                    ProgressMessage = "Run the analysis before exporting the HMS workbook.";
                    return;
                }

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    FileName = $"HMS_LCA_{ProjectName?.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    Title = "Export HMS submission workbook",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                // Cancelling the dialog ends the export silently.
                if (FileDialogHost.ShowOnTop(saveDialog, null) != true) return;

                ProgressMessage = "Building the HMS submission workbook...";
                // Element, project and pricing inputs come from the last analysis; only the HMS
                // options reflect the current settings.
                byte[] bytes = await _sustainabilityEngineClient.GetHmsWorkbookAsync(
                    _lastElementDtos, _lastProjectDto, _lastCarbonPricingDto, BuildHmsComplianceConfig());
                // Writes the whole workbook and replaces an existing file of the same name.
                File.WriteAllBytes(saveDialog.FileName, bytes);
                ProgressMessage = "HMS workbook saved to " + Path.GetFileName(saveDialog.FileName);
                // Size in KB: 51200 bytes is logged as 50.0 KB.
                _logger.LogInfo($"HMS workbook written: {saveDialog.FileName} ({bytes.Length / 1024d:N1} KB)");
            }
            catch (Exception ex)
            {
                // Failures, including engine errors, are shown in the progress line and logged in
                // full; no file is written.
                ProgressMessage = "HMS workbook export failed: " + ex.Message;
                DortaRex.Instance.Error($"HMS workbook export failed: {ex}", null);
            }
        }

        #endregion
    }
}
