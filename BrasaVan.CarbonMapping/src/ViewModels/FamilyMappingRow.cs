using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>One Family/Type mapping row. Edits in the dialog write
    /// through to the catalogue mapping, keyed by MappingKey.</summary>
    public class FamilyMappingRow : IMappingRow, INotifyPropertyChanged
    {
        private readonly CarbonMaterialMapping _mapping;
        private readonly CarbonMappingService _service;
        /// <summary>Everything this Type is offered instead.</summary>
        public MappingAlternativesState Alternatives { get; } = new MappingAlternativesState();

        public FamilyMappingRow(CarbonMaterialMapping mapping, CarbonMappingService service)
        {
            // Both arguments are required, so every later read of _mapping can assume a non-null
            // mapping.
            _mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        // IMappingRow members that only the Instance Materials surface fills;
        // on a Family/Type row they are fixed.
        public string ParameterType    => "Type";
        public string InstanceMaterialName => string.Empty;

        public string FamilyName     => _mapping.FamilyName;
        public string FamilyTypeName => _mapping.FamilyTypeName;
        public string MappingKey     => _mapping.MappingKey;
        /// <summary>The carbon record's name when one is picked; else the Revit material name.
        /// A layered Type shows the Revit material name, else Family + Type.</summary>
        public string MaterialName
        {
            // This reads _layers, not LayerCount. SetLayers keeps the two in step, but
            // LayerCount's public setter can move on its own.
            get {
                // On a LAYERED Type the carbon record is only the top layer's fallback.
                return _layers != null && _layers.Count > 0
                    ? (_mapping.OriginalRevitMaterialName ?? _mapping.FamilyName + " " + _mapping.FamilyTypeName)
                    : MappingLabels.CarbonMaterial(_mapping.MaterialDataName, _mapping.OriginalRevitMaterialName);
            }
            set
            {
                // The name is written even on a layered Type, where the getter shows the Revit
                // material name instead.
                _mapping.MaterialDataName = value;
                Persist();
                OnPropertyChanged();
            }
        }
        public double ECI
        {
            get => _mapping.EmbodiedCarbonKgCo2eM3;
            set
            {
                _mapping.EmbodiedCarbonKgCo2eM3 = value;
                // The flags are set before Persist so the stored mapping already carries the
                // override and User source. Notifications follow the save.
                _mapping.EmbodiedCarbonOverridden = true;
                if (_mapping.Source != MappingSource.UserOverride)
                    _mapping.Source = MappingSource.UserOverride;
                Persist();
                RefreshAll();
                OnPropertyChanged(nameof(CarbonConfidenceValue));
                OnPropertyChanged(nameof(CarbonUserJudged));
            }
        }

        // Inheritance does not apply on the Family/Type side, so this is simply false.
        public bool IsEciInherited => false;

        /// <summary>
        /// The stored unit is normalised once here. The label and EciDisplay both read the
        /// normalised value.
        /// </summary>
        public string CarbonUnit => CarbonUnits.Normalize(_mapping.CarbonUnit);
        public string CarbonUnitLabel => CarbonUnits.Label(CarbonUnit);
        /// <summary>The factor with its unit, one string, so a sheet cannot print the
        /// number under the wrong unit heading.</summary>
        public string EciDisplay => CarbonUnits.FormatWithUnit(ECI, CarbonUnit);

        public double Density
        {
            get => _mapping.Density;
            set
            {
                _mapping.Density = value;
                // A density edit marks only the density as overridden. Source is left as it was.
                _mapping.DensityOverridden = true;
                Persist();
                OnPropertyChanged();
            }
        }

        // Per-Type EPD stage.
        public string EpdStage => _mapping.EpdStage;

        // Per-Type modules. NaN means unknown, not zero.
        public double GwpFossil   { get => _mapping.GwpFossil   ?? double.NaN; set => _mapping.GwpFossil   = CarbonMaterialMapping.Finite(value); }
        public double GwpBiogenic { get => _mapping.GwpBiogenic ?? double.NaN; set => _mapping.GwpBiogenic = CarbonMaterialMapping.Finite(value); }
        public double GwpLuluc    { get => _mapping.GwpLuluc    ?? double.NaN; set => _mapping.GwpLuluc    = CarbonMaterialMapping.Finite(value); }

        /// <summary>The record this Type resolved to, or empty.</summary>
        public string MatchedRecordId => _mapping.MatchedRecordId ?? string.Empty;

        public double CostEurM3
        {
            get => _mapping.CostEurM3;
            set
            {
                // Source is one field for the whole row, so a cost edit also marks the carbon side
                // as User. That is why the badge properties are raised here.
                _mapping.CostEurM3 = value;
                _mapping.CostOverridden = true;
                if (_mapping.Source != MappingSource.UserOverride)
                    _mapping.Source = MappingSource.UserOverride;
                Persist();
                OnPropertyChanged();
                OnPropertyChanged(nameof(SourceBadgeColor));
                OnPropertyChanged(nameof(SourceBadgeText));
            }
        }

        public bool IsUserOverride => _mapping.Source == MappingSource.UserOverride;

        /// <summary>
        /// Matched case-insensitively against the text SetYourPrice writes. Changing either string
        /// alone breaks the match.
        /// </summary>
        public bool IsYourPrice =>
            string.Equals(_mapping.CostSource, "Your price",
                StringComparison.OrdinalIgnoreCase);

        // A Type that carries layers derives its cost from those layers, so its own
        // cost is not priced here.
        public bool TakesClassPrice =>
            !IsLayered && (CostState == MappingState.NoMatch || CostState == MappingState.ClassEstimate
                || IsYourPrice);
        /// <summary>
        /// Layered Types never take a typed price. Otherwise entry is open while there is no
        /// positive cost, or when the cost is already the user's own.
        /// </summary>
        public bool CanEnterPrice =>
            !IsLayered && (_mapping.CostEurM3 <= 0d || IsYourPrice);

        /// <summary>Plans how a typed price is given to a class.</summary>
        public Func<FamilyMappingRow, double, ClassPriceUnit, bool, ClassPricePlan> PlanPrice { get; set; }
        public Action<ClassPricePlan, double, string, ClassPriceUnit> ApplyPrice { get; set; }
        /// <summary>How many Family & Type rows this would also price, for the
        /// checkbox label.</summary>
        public Func<FamilyMappingRow, int> CountPriceRows { get; set; }

        private bool _isPriceFormOpen;
        /// <summary>One combo, one choice of what a price is for.</summary>
        public IReadOnlyList<ClassPriceUnitChoice> PriceUnitChoices { get; } = new[]
        {
            new ClassPriceUnitChoice { Unit = ClassPriceUnit.PerCubicMetre },
            new ClassPriceUnitChoice { Unit = ClassPriceUnit.PerKilogram },
            new ClassPriceUnitChoice { Unit = ClassPriceUnit.PerSquareMetre },
            new ClassPriceUnitChoice { Unit = ClassPriceUnit.PerLinearMetre },
        };
        private string _priceText = string.Empty;
        /// <summary>
        /// The checkbox starts ticked, so a first plan covers every unpriced row of the class
        /// unless the user unticks it.
        /// </summary>
        private bool _applyToAllRows = true;
        private ClassPriceUnitChoice _selectedPriceUnit;
        /// <summary>Typed in the chosen unit, in the chosen currency.</summary>
        public string PriceText
        {
            get => _priceText;
            // Null is stored as empty so TypedPrice and the binding never see null.
            set { _priceText = value ?? string.Empty; OnPropertyChanged(); RefreshPriceForm(); }
        }
        /// <summary>What a typed number is a price for: a cubic metre of bulk material, a
        /// kilogram of rebar or bulk rock, a square metre of cladding, a linear metre of
        /// pipe.</summary>
        public ClassPriceUnitChoice SelectedPriceUnit
        {
            // With nothing picked, the first choice (per cubic metre) is what the form and the
            // plan use.
            get => _selectedPriceUnit ?? PriceUnitChoices[0];
            set { _selectedPriceUnit = value; OnPropertyChanged(); RefreshPriceForm(); }
        }
        public bool IsPriceFormOpen
        {
            get => _isPriceFormOpen;
            set
            {
                // Closing and reopening is a no-op when the value has not changed. The form is
                // refreshed only on opening, so the row count and currency shown are re-read at
                // that moment.
                if (_isPriceFormOpen == value) return;
                _isPriceFormOpen = value;
                OnPropertyChanged();
                if (value) RefreshPriceForm();
            }
        }

        public bool ApplyToAllRows
        {
            get => _applyToAllRows;
            set { _applyToAllRows = value; OnPropertyChanged(); RefreshPriceForm(); }
        }

        /// <summary>The header names the class being priced.</summary>
        public string PriceFormTitle => "Your price for " + (string.IsNullOrWhiteSpace(MaterialClass) ? "Unclassified" : MaterialClass);
        /// <summary>The symbol of the current currency, not a hard-coded euro.</summary>
        public string PriceCurrencySymbol => BrasaVan.Sustainability.Pricing.CurrencyProvider.Instance.Symbol;
        /// <summary>
        /// When CountPriceRows is not set, the count shows as 0.
        /// </summary>
        public string ApplyToAllText =>
            $"Apply to all {(string.IsNullOrWhiteSpace(MaterialClass) ? "Unclassified" : MaterialClass)} rows without a price ({CountPriceRows?.Invoke(this) ?? 0})";

        private double? TypedPrice()
        {
            // Commas become dots before an invariant-culture parse, so "12,5" reads as 12.5. Zero,
            // negative or unreadable text gives null, which keeps CanSavePrice false and
            // PricePreviewText empty.
            var raw = (_priceText ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                   && v > 0d
                ? v
                : (double?)null;
        }

        /// <summary>A typed price is in the chosen currency; it is converted to euro
        /// through the exchange rate.</summary>
        private static double TypedPriceEur(double typed)
        {
            // The typed number is divided by this rate, so 110 typed at a rate of 1.1 is planned
            // as 100. A rate of zero or less passes the number through unchanged rather than
            // dividing by it.
            var eurPerUsd = BrasaVan.Sustainability.Pricing.CurrencyProvider.Instance.ExchangeRate;
            return eurPerUsd > 0 ? typed / eurPerUsd : typed;
        }

        private ClassPricePlan CurrentPlan()
        {
            // The plan is null when no valid price is typed or PlanPrice is not set. The planner
            // always gets the converted value, never the typed one.
            var d = TypedPrice();
            return d == null ? null
                : PlanPrice?.Invoke(this, TypedPriceEur(d.Value), SelectedPriceUnit.Unit, _applyToAllRows);
        }
        /// <summary>Save only with something to save.</summary>
        public bool CanSavePrice => (CurrentPlan()?.Apply.Count ?? 0) > 0;

        /// <summary>Also says what was left out, by name.</summary>
        public string PricePreviewText
        {
            get
            {
                var plan = CurrentPlan();
                if (plan == null) return string.Empty;
                var left = plan.LeftOutText;
                var s = $"Prices {plan.Apply.Count} {(plan.Apply.Count == 1 ? "row" : "rows")}.";
                // The rows left out are named in the text rather than only counted.
                return left.Length > 0 ? s + " Left without a price: " + left + "." : s;
            }
        }

        private void RefreshPriceForm()
        {
            OnPropertyChanged(nameof(PricePreviewText));
            OnPropertyChanged(nameof(CanSavePrice));
            OnPropertyChanged(nameof(ApplyToAllText));
            OnPropertyChanged(nameof(PriceFormTitle));
            OnPropertyChanged(nameof(PriceCurrencySymbol));
        }

        /// <summary>
        /// Each command is built once on first read and then reused. Saving is enabled only while
        /// CanSavePrice holds.
        /// </summary>
        public ICommand OpenPriceFormCommand  => _openPriceForm  ?? (_openPriceForm  = new RelayCommand(_ => IsPriceFormOpen = true));
        public ICommand ClosePriceFormCommand => _closePrice     ?? (_closePrice     = new RelayCommand(_ => IsPriceFormOpen = false));
        public ICommand SavePriceCommand      => _savePrice      ?? (_savePrice      = new RelayCommand(_ =>
        {
            // The plan is rebuilt here rather than reused from CanSavePrice, so it reflects the
            // text, unit and checkbox at the moment of saving.
            var d = TypedPrice();
            var plan = CurrentPlan();
            if (d == null || plan == null || plan.Apply.Count == 0) return;
            // ApplyPrice gets the number as typed, with the currency symbol and unit. Only the
            // plan carries the converted figure.
            ApplyPrice?.Invoke(plan, d.Value, BrasaVan.Sustainability.Pricing.CurrencyProvider.Instance.Symbol, SelectedPriceUnit.Unit);
            // Clearing PriceText goes through its setter, which refreshes the form, so the preview
            // empties and CanSavePrice drops to false.
            IsPriceFormOpen = false;
            PriceText = string.Empty;
        }, _ => CanSavePrice));
        private ICommand _openPriceForm, _savePrice, _closePrice;

        /// <summary>A person's price at this Type. Keeps Source.</summary>
        public void SetYourPrice(double eurM3, string reasoning)
        {
            // Unlike the CostEurM3 setter, this leaves Source alone, so the carbon badge does not
            // turn to User.
            _mapping.CostEurM3 = eurM3;
            _mapping.CostOverridden = true;
            _mapping.CostSource = "Your price";
            // Clearing product and SKU makes CostProductName "", which hides the product badge.
            // Zero confidence makes CostMatchScoreText "-" and CostConfidenceValue 0.
            _mapping.CostProductName = null;
            _mapping.CostSku = null;
            _mapping.CostConfidence = 0d;
            _mapping.CostReasoning = reasoning;
            // This calls the service directly rather than Persist, so MappingChanged is not raised
            // for this save.
            _service?.UpsertMapping(_mapping, "manual");
            RefreshAll();
        }

        // Dual-source checkbox - mirrors the Instance Materials tab so the per-Type mapping
        // supports the same dual-source browse-and-pick workflow.
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                    // Raised only on a real change, so re-setting the same value does not trigger
                    // the parent.
                    SelectionChanged?.Invoke();
                }
            }
        }
        public Action SelectionChanged { get; set; }
        public Action MappingChanged { get; set; }         // raised after every saved edit

        // Dual-source display surfaced from the mapping fields the resolvers populate.
        public string CostSourceName => _mapping.CostSource ?? string.Empty;
        public string CostProductName => _mapping.CostProductName ?? string.Empty;  // "" hides the badge
        /// <summary>
        /// A score shows only when there is a positive cost, a positive confidence and a source
        /// other than "Class default". A manual pick shows "User Judge" in place of the number.
        /// </summary>
        public string CostMatchScoreText =>
            _mapping.CostEurM3 > 0 && _mapping.CostConfidence > 0 && _mapping.CostSource != "Class default"
                ? (CostUserJudged ? "User Judge"
                    : MappingLabels.CostMatchScoreText(_mapping.CostConfidence))
                : "-";

        // True once the carbon was carried forward from an earlier choice.
        public bool CarbonCarried => !string.IsNullOrEmpty(_mapping.CarriedFrom);

        // Carried comes first, because carrying forward sets Source = User too.
        public bool CarbonUserJudged => _mapping.Source == MappingSource.UserOverride && !CarbonCarried;

        /// <summary>True when the cost was picked manually.</summary>
        public bool CostUserJudged =>
            _mapping.CostReasoning == "Picked manually via dual-source browser.";

        public string CostReasoning => _mapping.CostReasoning ?? string.Empty;

        /// <summary>0..100 for the score ring, or 0 while no factor is set.</summary>
        public double CarbonConfidenceValue =>
            _mapping.EmbodiedCarbonKgCo2eM3 > 0 ? _mapping.CarbonConfidence : 0;

        /// <summary>As carbon, for cost.</summary>
        public double CostConfidenceValue => _mapping.CostEurM3 > 0 ? _mapping.CostConfidence : 0;
        public string CarbonSourceName
        {
            get
            {
                // A layered Type names its layers as its carbon source, whatever the stored
                // database source says.
                if (_layers != null && _layers.Count > 0)
                    return "Set by its layers";
                return MappingLabels.CarbonSource(_mapping.DatabaseSource, CarbonState);
            }
        }

        // Carbon's own cell next to the cost score.
        public string CarbonMatchScoreText =>
            _mapping.EmbodiedCarbonKgCo2eM3 <= 0 || _mapping.CarbonConfidence <= 0
            || _mapping.DatabaseSource == "Class estimate"
                ? "-"
                : (CarbonCarried ? "Your earlier choice" : CarbonUserJudged ? "User Judge"
                    : MappingLabels.CarbonMatchScoreText(_mapping.CarbonConfidence));

        /// <summary>Nonempty when the carbon needs review, with the reason. Shown next to
        /// the source name, not in a tooltip.</summary>
        public string CarbonReviewText =>
            _mapping.CarbonNeedsReview && !string.IsNullOrEmpty(_mapping.CarbonReviewReason)
                ? "Needs review: " + _mapping.CarbonReviewReason
                : string.Empty;

        public string CarbonReasoning => _mapping.CarbonReasoning ?? string.Empty;

        // The number under its name.
        public string CarbonReferenceText => MappingLabels.CarbonReference(
            _mapping.DatabaseSource, _mapping.MaterialClass,
            _mapping.OriginalRevitMaterialName ?? _mapping.FamilyName + " " + _mapping.FamilyTypeName,
            _mapping.Category);

        public string CostReferenceText =>
            MappingLabels.CostReference(IsCostEstimate || IsYourPrice, _mapping.CostReasoning);

        // The material's own density.
        public string DensityText => MappingLabels.DensityText(Density, MaterialClass);

        public string CostSku          => _mapping.CostSku ?? string.Empty;
        public string RevitMaterialName => _mapping.OriginalRevitMaterialName ?? string.Empty;

        // Derived from facts, for both cells.
        public MappingState CarbonState => _layers != null && _layers.Count > 0
            ? MappingStatus.OfLayers(CountedLayers().Select(l => l.CarbonState))
            : MappingStatus.Carbon(_mapping);
        public MappingState GlyphState => MappingStatus.Combined(CarbonState, CostState);
        public MappingState CostState => _layers != null && _layers.Count > 0
            ? MappingStatus.OfLayers(CountedLayers().Select(l => l.CostState))
            : MappingStatus.Cost(_mapping);

        /// <summary>The layers that carry carbon. When none do, the whole set stands.</summary>
        private IReadOnlyList<LayerMappingRow> CountedLayers()
        {
            // Layers flagged as carrying no carbon are left out. If every layer is flagged, all of
            // them are used, so OfLayers never gets an empty sequence. Callers must check that
            // _layers is non-empty first.
            var counted = _layers.Where(l => !l.CarriesNoCarbon).ToList();
            return counted.Count > 0 ? counted : _layers;
        }
        public string CarbonStateLabel => MappingStatus.Label(CarbonState);
        public string CostStateLabel   => MappingStatus.Label(CostState);
        public string StatusSummary => "Carbon: " + CarbonStateLabel + ". Cost: " + CostStateLabel + ".";

        /// <summary>No specific product backs this number, so it is a general reference.</summary>
        public bool IsCarbonEstimate => MappingStatus.IsUnassigned(CarbonState);

        public bool IsCostEstimate => MappingStatus.IsUnassigned(CostState);

        /// <summary>Weak only where the match score is weak.</summary>
        public string CostReviewText => MappingStatus.CostNeedsReview(CostState, _mapping.CostConfidence)
            ? "Low confidence: check this match"
            : string.Empty;
        public bool IsEstimate => IsCarbonEstimate || IsCostEstimate;
        public int InstanceCount => _mapping.InstanceCount;

        // Line-item totals shown next to the mapped Family/Type row, in m³ / m² / m / kg.
        public double VolumeM3 => _mapping.TotalVolumeM3;
        public double AreaM2   => _mapping.TotalAreaM2;
        public double LengthM  => _mapping.TotalLengthM;
        public double MassKg   => _mapping.TotalMassKg;

        // Source-badge view-model properties - mirror the Instance Materials tab so the
        // per-Type mapping gets the same pill / animation / help UX.
        public string SourceBadgeColor => CarbonState switch
        {
            MappingState.Override => "#2563EB",   // blue - engineer override
            MappingState.DatabaseMatch => "#059669",   // green - auto catalogue match
            _                 => "#94A3B8",   // grey - class estimate fallback
        };
        public string SourceBadgeText => MappingLabels.Status(CarbonState, _mapping.DatabaseSource, "User Override");

        // Layer composition driving EC for this row's Family Type.
        private IReadOnlyList<LayerMappingRow> _layers;
        /// <summary>
        /// A null list is accepted and counts as zero layers.
        /// </summary>
        public void SetLayers(IReadOnlyList<LayerMappingRow> layers)
        {
            // _layers must be assigned before LayerCount, because the LayerCount setter raises
            // LayersLine, which reads _layers. RefreshAll then re-reads every state that derives
            // from the layers.
            _layers = layers;
            LayerCount = layers != null ? layers.Count : 0;
            RefreshAll();
        }

        private int _layerCount;
        public int LayerCount
        {
            get => _layerCount;
            // This setter changes only the count. The carbon and cost states, MaterialName and
            // LayerSumText still read _layers.
            set { _layerCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsLayered)); OnPropertyChanged(nameof(LayeredText)); OnPropertyChanged(nameof(LayersLine)); OnPropertyChanged(nameof(EditLayersLabel)); }
        }
        public bool IsLayered => _layerCount > 0;
        /// <summary>Set by the analysis after it has counted the layers.
        /// Null until an analysis has run.</summary>
        public (double Carbon, double Cost)? Analysed { get; set; }


        public string LayersLine
        {
            get
            {
                if (_layerCount == 0) return "This Type has no layers.";
                bool user = _layers != null && _layers.Any(l => l.UserAdded);
                return user ? "Your layers are used." : "The model's own layers are used.";
            }
        }
        public string EditLayersLabel => _layerCount == 0 ? "Add layers" : "Edit layers";

        /// <summary>The Type's layers, for the Family dialog's per-row listing, re-read
        /// by RefreshAll(). Empty is a valid composition, so the binding target is never null.</summary>
        public IReadOnlyList<LayerDetailLine> LayerDetails => _layers == null
            ? Array.Empty<LayerDetailLine>()
            : _layers.OrderBy(l => l.LayerIndex).Select(l => new LayerDetailLine(l)).ToList();

        /// <summary>Says whether the Type's carbon is the sum of its layers.
        /// Empty when there are no layers.</summary>
        public string LayerSumText
        {
            get
            {
                if (_layers is null || _layers.Count == 0) return string.Empty;
                var sum     = _layers.Sum(MappingCategoryTotals.LayerCarbonKgCo2e);
                var typeEci = MappingCategoryTotals.TypeCarbonKgCo2e(this, _layers);
                // Within 0.5 kgCO2e the Type counts as the sum of its layers. For example, layers
                // of 1200.3 and a Type of 1200.6 differ by 0.3, so the layered message is shown.
                // Both figures are printed rounded to whole kilograms.
                if (Math.Abs(typeEci - sum) > 0.5)
                    return "The analysis counted this Type as one product, "
                        + typeEci.ToString("N0", CultureInfo.InvariantCulture) + " kgCO2e, not from its layers.";
                return $"The {_layers.Count} layers add up to " +
                       $"{sum.ToString("N0", CultureInfo.InvariantCulture)} kgCO2e, which is this Type's carbon.";
            }
        }

        public string LayeredText => MappingLabels.Layered(_layerCount);
        /// <summary>
        /// A catalogue mapping that points at a housekeeping record is stale whatever its date.
        /// </summary>
        public bool IsStale => MappingLabels.IsOutdated(_mapping.Source == MappingSource.Database,
            _mapping.MappedAt, DateTime.UtcNow, StoredDatabaseSource)
            || (_mapping.Source == MappingSource.Database && MappingLabels.IsHousekeepingRecord(_mapping.MaterialDataName));
        public string MappedAtText
        {
            get
            {
                var d = _mapping.MappedAt;
                // default(DateTime) means the row was never mapped. ToLocalTime treats an
                // Unspecified kind as UTC, and the invariant culture keeps the month abbreviation
                // the same on every machine.
                return d == default ? "Never" : d.ToLocalTime().ToString("dd MMM yyyy",
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Why the warning appears.</summary>
        public string StaleTooltip => !IsStale ? null
            : MappingLabels.IsHousekeepingRecord(_mapping.MaterialDataName)
                ? "This record is tagged by its database as split, merged or a draft and is "
                    + "no longer offered as a match. Run Lookup again to pick a current record."
                : MappingLabels.OutdatedNoteFor(StoredDatabaseSource);

        // A catalogue mapping saved before the analysis named its source: the
        // value is gone, and the note says so rather than inventing one.
        public bool SavedWithoutSource => _mapping.Source == MappingSource.Database
            && MappingLabels.SourceNotKept(StoredDatabaseSource);

        /// <summary>The value the status derivation reads.</summary>
        private string StoredDatabaseSource =>
            IsEciInherited ? "Inherited" : _mapping.DatabaseSource;

        // Tooltip payload.
        public DateTime MappedAt => _mapping.MappedAt;
        public bool   IsDatabaseMapping => _mapping.Source == MappingSource.Database;
        public string MaterialClass => _mapping.MaterialClass;
        public string Category      => _mapping.Category ?? string.Empty;

        // Exposes the persisted mapping.
        public CarbonMaterialMapping GetMapping() => _mapping;

        /// <summary>Push every display property as changed.</summary>
        public void RefreshAll()
        {
            // Properties that follow LayerCount are raised by its setter and are not repeated
            // here.
            OnPropertyChanged(nameof(LayerDetails));
            OnPropertyChanged(nameof(LayerSumText));
            OnPropertyChanged(nameof(MaterialName));
            OnPropertyChanged(nameof(ECI));
            OnPropertyChanged(nameof(CarbonUnit));
            OnPropertyChanged(nameof(CarbonUnitLabel));
            OnPropertyChanged(nameof(EciDisplay));
            OnPropertyChanged(nameof(CostEurM3));
            OnPropertyChanged(nameof(Density));
            OnPropertyChanged(nameof(SourceBadgeColor));
            OnPropertyChanged(nameof(SourceBadgeText));
            OnPropertyChanged(nameof(IsUserOverride));
            OnPropertyChanged(nameof(IsStale));
            OnPropertyChanged(nameof(MappedAtText));
            OnPropertyChanged(nameof(StaleTooltip));
            OnPropertyChanged(nameof(CostSourceName));
            OnPropertyChanged(nameof(CostProductName));
            OnPropertyChanged(nameof(CostMatchScoreText));
            OnPropertyChanged(nameof(CostReasoning));
            OnPropertyChanged(nameof(CarbonSourceName));
            OnPropertyChanged(nameof(CarbonMatchScoreText));
            OnPropertyChanged(nameof(CarbonReviewText));
            OnPropertyChanged(nameof(CarbonReasoning));
            OnPropertyChanged(nameof(CarbonReferenceText));
            OnPropertyChanged(nameof(CostReferenceText));
            OnPropertyChanged(nameof(CostSku));
            OnPropertyChanged(nameof(DensityText));
            OnPropertyChanged(nameof(RevitMaterialName));
            OnPropertyChanged(nameof(CarbonState));
            OnPropertyChanged(nameof(CostState));
            OnPropertyChanged(nameof(GlyphState));
            OnPropertyChanged(nameof(CarbonStateLabel));
            OnPropertyChanged(nameof(CostStateLabel));
            OnPropertyChanged(nameof(StatusSummary));
            OnPropertyChanged(nameof(CostReviewText));
            OnPropertyChanged(nameof(IsCarbonEstimate));
            OnPropertyChanged(nameof(IsCostEstimate));
            OnPropertyChanged(nameof(IsEstimate));
            OnPropertyChanged(nameof(CanEnterPrice));
            OnPropertyChanged(nameof(IsYourPrice));
        }

        // Optional command delegate set by the parent view, so a button in a
        // templated DataGridCell can change the material.
        public ICommand ChangeMaterialCommand { get; set; }

        /// <summary>The row's data for the alternatives search.</summary>
        public MappingRowBasis AlternativesBasis() => new MappingRowBasis
        {
            MaterialClass = MaterialClass,
            VolumeM3      = VolumeM3,
            AreaM2        = AreaM2,
            LengthM       = LengthM,
            // The search needs what is already chosen.
            CurrentName    = _mapping.MaterialDataName,
            CurrentFactor  = ECI,
            CurrentUnit    = CarbonUnit,
            CurrentDensity = Density,
        };

        public ICommand EditLayersCommand { get; set; }

        /// <summary>The layer editor for this Type, or null.</summary>
        private LayerEditSession _editSession;
        public LayerEditSession EditSession
        {
            get => _editSession;
            set {
                _editSession = value;
                // Raised on every set, with no equality check, so IsEditingLayers and
                // IsNotEditingLayers always stay opposite.
                OnPropertyChanged(nameof(EditSession));
                OnPropertyChanged(nameof(IsEditingLayers));
                OnPropertyChanged(nameof(IsNotEditingLayers));
            }
        }
        public bool IsEditingLayers => _editSession != null;

        public bool IsNotEditingLayers => _editSession == null;
        public bool CanEditLayers
        {
            // Types without layers can only gain them in these categories. The match is exact and
            // case-sensitive, and a null category never matches.
            get => IsLayered || new[] { "Walls", "Floors", "Roofs", "Ceilings" }
                       .Contains(_mapping.Category ?? "");
        }
        public ICommand ResetMappingCommand { get; set; }
        public ICommand LookupCommand       { get; set; }
        public ICommand IsolateCommand      { get; set; }

        /// <summary>
        /// The save comes before MappingChanged, so listeners read the stored state. The null check
        /// on _service is never needed, because the constructor rejects null.
        /// </summary>
        private void Persist()
        {
            _service?.UpsertMapping(_mapping, "manual");
            MappingChanged?.Invoke();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
