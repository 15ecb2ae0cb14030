/*
 * Presents one layer's material mapping to a bound UI. Each value comes from the layer's own
 * LayerMaterialOverride, or, where that value is absent, zero or "Unknown", from an optional
 * type-level CarbonMaterialMapping. Setters write only into the override, hand it to the service
 * through Persist, fire MappingChanged, and then raise PropertyChanged for the properties that
 * depend on the change. MappingAlternativesState keeps the row's alternatives panel: Set builds
 * display items from MappingAlternativeRules.Meaningful and re-announces every property, and Clear
 * returns it to empty and closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// Carbon, density, stage, class and category are read from the override first and from
    /// _typeMapping as a fallback, while cost fields follow MappingStatus.CostInherited; every
    /// write lands on the override and never on the type mapping.
    /// </summary>
    public class LayerMappingRow : IMappingRow, INotifyPropertyChanged
    {
        /// <summary>
        /// The layer's own record; every setter mutates this object, and Persist passes this same
        /// instance to the service.
        /// </summary>
        private readonly LayerMaterialOverride _override;
        private readonly LayerMaterialOverrideService _service;
        /// <summary>
        /// Optional. When null, IsEciInherited is false, so ECI and Density fall back to 0, the GWP
        /// splits to NaN, EpdStage to "Unknown" and the record id, class and category to empty.
        /// </summary>
        private readonly CarbonMaterialMapping _typeMapping;
        private bool _isSelected;

        /// <summary>
        /// The other database records this row's material could have been
        /// mapped to.
        /// </summary>
        public MappingAlternativesState Alternatives { get; } =
            new MappingAlternativesState();

        /// <summary>
        /// mapping and service are required and throw ArgumentNullException when null; typeMapping
        /// may be omitted for a layer with no type-level mapping.
        /// </summary>
        public LayerMappingRow(LayerMaterialOverride mapping,
            LayerMaterialOverrideService service,
            CarbonMaterialMapping typeMapping = null)
        {
            _override = mapping ?? throw new ArgumentNullException(nameof(mapping));
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _typeMapping = typeMapping;
        }

        /// <summary>
        /// Constant marker that tells IMappingRow consumers this row is a layer, not an instance or
        /// type row.
        /// </summary>
        public string ParameterType => "Layer";
        public string FamilyName => _override.FamilyName;
        public string FamilyTypeName => _override.FamilyTypeName;
        public int LayerIndex => _override.LayerIndex;
        public bool UserAdded => _override.UserAdded;
        /// <summary>
        /// Layer rows have no instance material, so this is always empty.
        /// </summary>
        public string InstanceMaterialName => string.Empty;
        public string MappingKey => _override.MappingKey;
        /// <summary>
        /// Left null until a caller assigns it; nothing in this class computes or reads it.
        /// </summary>
        public (double co2Kg, double costEur)? Analysed { get; set; }

        public string MaterialName
        {
            // Passes both the chosen database name and the layer's original Revit material name,
            // so the label can still be built when no record has been chosen.
            get => MappingLabels.CarbonMaterial(_override.MaterialDataName,
                _override.OriginalLayerMaterialName);
            set
            {
                // Only the data name changes; OriginalLayerMaterialName stays as it was, so
                // RevitMaterialName is unaffected.
                _override.MaterialDataName = value;
                // Persist runs before the notification, so MappingChanged listeners already see
                // the new value when the UI refreshes.
                Persist();
                OnPropertyChanged(nameof(MaterialName));
            }
        }

        /// <summary>
        /// True only when the override's figure is zero or negative and a type mapping exists; for
        /// example, an override of 0 and a type figure of 250 gives true, and ECI reads 250.
        /// </summary>
        public bool IsEciInherited => _override.EmbodiedCarbonKgCo2eM3 <= 0
                                      && _typeMapping != null;

        /// <summary>
        /// The carbon figure this row's kg is computed from - the layer's own
        /// figure, or its type mapping's when it has none.
        /// </summary>
        public double ECI
        {
            // A positive own figure always wins, so 120 on the override with 250 on the type reads
            // 120; without a positive own figure and without a type mapping it reads 0.
            get => _override.EmbodiedCarbonKgCo2eM3 > 0
                ? _override.EmbodiedCarbonKgCo2eM3
                : (_typeMapping?.EmbodiedCarbonKgCo2eM3 ?? 0d);
            set
            {
                // The value is stored as given, so setting 0 while a type mapping exists makes the
                // getter fall back to the type's figure and turns IsEciInherited true.
                _override.EmbodiedCarbonKgCo2eM3 = value;
                if (_override.Source != MappingSource.UserOverride)
                {
                    // Any hand edit marks the layer as a user override, which CarbonUserJudged and
                    // IsUserOverride then report.
                    _override.Source = MappingSource.UserOverride;
                }
                Persist();
                // RefreshAll does not cover the confidence, user-judged, record-id and GWP
                // properties, so those are raised one by one just below.
                RefreshAll();
                OnPropertyChanged(nameof(CarbonConfidenceValue));
                OnPropertyChanged(nameof(CarbonUserJudged));
                OnPropertyChanged(nameof(MatchedRecordId));
                OnPropertyChanged(nameof(GwpFossil));
                OnPropertyChanged(nameof(GwpBiogenic));
                OnPropertyChanged(nameof(GwpLuluc));
            }
        }

        /// <summary>
        /// The unit of this row's carbon factor, taken from wherever
        /// <see cref="ECI"/> takes its figure.
        /// </summary>
        public string CarbonUnit => CarbonUnits.Normalize(
            _override.EmbodiedCarbonKgCo2eM3 > 0
                ? _override.CarbonUnit
                : _typeMapping?.CarbonUnit);

        /// <summary>CarbonUnit in the form the UI prints.</summary>
        public string CarbonUnitLabel => CarbonUnits.Label(CarbonUnit);

        /// <summary>
        /// ECI with its unit - never a bare number next to a unit label that
        /// may not match it.
        /// </summary>
        public string EciDisplay => CarbonUnits.FormatWithUnit(ECI, CarbonUnit);

        public double Density
        {
            // Same zero-fallback rule as ECI: a density of 0 or less on the override defers to the
            // type mapping, else 0.
            get => _override.Density > 0
                ? _override.Density
                : (_typeMapping?.Density ?? 0d);
            // Raises only Density; DensityText and the other dependent properties wait for the
            // next RefreshAll.
            set { _override.Density = value; Persist(); OnPropertyChanged(nameof(Density)); }
        }

        /// <summary>
        /// A blank override stage or the literal "Unknown" defers to the type mapping, whose null
        /// stage also yields "Unknown".
        /// </summary>
        public string EpdStage => !string.IsNullOrWhiteSpace(_override.EpdStage)
                                      && _override.EpdStage != "Unknown"
            ? _override.EpdStage
            : _typeMapping?.EpdStage ?? "Unknown";

        /// <summary>
        /// The three GWP splits: the row's own, else its type mapping's when
        /// the carbon figure is inherited, else NaN.
        /// </summary>
        public double GwpFossil
        {
            // A row with its own positive ECI but no own split reads NaN rather than the type's
            // split, so a carbon figure and its GWP split always come from the same record;
            // IsEciInherited guarantees _typeMapping is non-null here.
            get => _override.GwpFossil
                   ?? (IsEciInherited ? _typeMapping.GwpFossil : null)
                   ?? double.NaN;
            // Stores the value after CarbonMaterialMapping.Finite without calling Persist or
            // raising PropertyChanged, so the service receives it only with the next Persist call.
            set => _override.GwpFossil = CarbonMaterialMapping.Finite(value);
        }

        public double GwpBiogenic
        {
            get => _override.GwpBiogenic
                   ?? (IsEciInherited ? _typeMapping.GwpBiogenic : null)
                   ?? double.NaN;
            set => _override.GwpBiogenic = CarbonMaterialMapping.Finite(value);
        }

        public double GwpLuluc
        {
            // Same three-step chain as GwpFossil: own value, then the type's value while
            // inherited, then NaN.
            get => _override.GwpLuluc
                   ?? (IsEciInherited ? _typeMapping.GwpLuluc : null)
                   ?? double.NaN;
            set => _override.GwpLuluc = CarbonMaterialMapping.Finite(value);
        }

        /// <summary>
        /// The matched record's id, inherited the same way as the carbon
        /// figure; empty when there is none.
        /// </summary>
        public string MatchedRecordId =>
            _override.MatchedRecordId ?? (IsEciInherited ? _typeMapping.MatchedRecordId : null)
            ?? string.Empty;

        /// <summary>
        /// Whether cost is inherited is decided by MappingStatus.CostInherited, apart from the ECI
        /// rule, so carbon and cost can come from different records.
        /// </summary>
        public double CostEurM3
        {
            get => IsCostInherited ? _typeMapping.CostEurM3 : _override.CostEurM3;
            set
            {
                _override.CostEurM3 = value;
                // Flags the cost as set by hand, alongside the Source change below.
                _override.CostOverridden = true;
                if (_override.Source != MappingSource.UserOverride)
                {
                    _override.Source = MappingSource.UserOverride;
                }
                Persist();
                OnPropertyChanged(nameof(CostEurM3));
                // Badge properties are raised because Source may have just become UserOverride.
                OnPropertyChanged(nameof(SourceBadgeColor));
                OnPropertyChanged(nameof(SourceBadgeText));
            }
        }

        /// <summary>
        /// The cost name, product, confidence, reasoning and SKU below all branch on
        /// IsCostInherited, so one row never mixes cost details from both records.
        /// </summary>
        public string CostSourceName => (IsCostInherited
                                             ? _typeMapping.CostSource
                                             : _override.CostSource)
                                        ?? string.Empty;

        public string CostProductName => (IsCostInherited
                                              ? _typeMapping.CostProductName
                                              : _override.CostProductName)
                                         ?? string.Empty;

        public double CostConfidence => IsCostInherited
            ? _typeMapping.CostConfidence
            : _override.CostConfidence;

        /// <summary>
        /// Shows "-" unless cost and confidence are both positive and the source is not "Class
        /// default"; for example, cost 40 with confidence 0.8 from a database gives the score text,
        /// or "User Judge" for a hand pick.
        /// </summary>
        public string CostMatchScoreText =>
            CostEurM3 > 0 && CostConfidence > 0 && CostSourceName != "Class default"
                ? CostUserJudged
                    ? "User Judge"
                    : MappingLabels.CostMatchScoreText(CostConfidence)
                : "-";

        /// <summary>
        /// Layer rows never report carried carbon.
        /// </summary>
        public bool CarbonCarried => false;

        /// <summary>
        /// Reads Source from whichever record supplies ECI, so a layer that inherits from a
        /// user-overridden type mapping counts as user-judged.
        /// </summary>
        public bool CarbonUserJudged => (IsEciInherited
                                            ? _typeMapping.Source
                                            : _override.Source) == MappingSource.UserOverride;

        /// <summary>
        /// True when the cost was picked by hand in the dual-source browser.
        /// </summary>
        public bool CostUserJudged => (IsCostInherited
                                          ? _typeMapping.CostReasoning
                                          : _override.CostReasoning) == "Picked manually via dual-source browser.";

        /// <summary>
        /// Null reasoning becomes empty so bindings and CostReferenceText never receive null.
        /// </summary>
        public string CostReasoning => (IsCostInherited
                                            ? _typeMapping.CostReasoning
                                            : _override.CostReasoning)
                                       ?? string.Empty;

        /// <summary>
        /// Returns 0 when there is no positive figure, even if the record still holds a confidence
        /// score.
        /// </summary>
        public double CarbonConfidenceValue => ECI > 0
            ? (IsEciInherited ? _typeMapping.CarbonConfidence : _override.CarbonConfidence)
            : 0d;

        /// <summary>
        /// Same gate for cost: zero or negative cost shows no confidence.
        /// </summary>
        public double CostConfidenceValue => CostEurM3 > 0 ? CostConfidence : 0d;

        /// <summary>
        /// The database source follows the ECI record, and the carbon state lets MappingLabels word
        /// rows that have no match.
        /// </summary>
        public string CarbonSourceName => MappingLabels.CarbonSource(
            IsEciInherited ? _typeMapping.DatabaseSource : _override.DatabaseSource, CarbonState);

        /// <summary>
        /// The carbon match score, or "User Judge" for a user's own pick;
        /// "-" when there is no figure or no score.
        /// </summary>
        public string CarbonMatchScoreText
        {
            get
            {
                // The score comes from the same record as ECI, inherited or own.
                double score = IsEciInherited ? _typeMapping.CarbonConfidence : _override.CarbonConfidence;
                // Needs both a positive figure and a positive score; otherwise "-".
                return ECI > 0 && score > 0
                    ? CarbonUserJudged
                        ? "User Judge"
                        : MappingLabels.CarbonMatchScoreText(score)
                    : "-";
            }
        }

        /// <summary>
        /// The review reason, when the carbon match was flagged for review.
        /// </summary>
        public string CarbonReviewText
        {
            get
            {
                // The review flag and its reason come from the same record; a flag with an empty
                // reason shows nothing.
                bool review = IsEciInherited ? _typeMapping.CarbonNeedsReview : _override.CarbonNeedsReview;
                string reason = IsEciInherited ? _typeMapping.CarbonReviewReason : _override.CarbonReviewReason;
                return review && !string.IsNullOrEmpty(reason)
                    ? "Needs review: " + reason
                    : string.Empty;
            }
        }

        public string CarbonReasoning => (IsEciInherited
                                              ? _typeMapping.CarbonReasoning
                                              : _override.CarbonReasoning)
                                         ?? string.Empty;

        /// <summary>
        /// An inherited row describes the type mapping it borrows from; an own row is described
        /// from its own source, class, layer material name and category.
        /// </summary>
        public string CarbonReferenceText => IsEciInherited
            ? MappingLabels.InheritedCarbonReference(_typeMapping, "layer")
            : MappingLabels.CarbonReference(_override.DatabaseSource, MaterialClass,
                _override.OriginalLayerMaterialName, Category);

        public string CostReferenceText => MappingLabels.CostReference(IsCostEstimate, CostReasoning);

        /// <summary>
        /// Uses the effective Density, so an inherited density is labelled too.
        /// </summary>
        public string DensityText => MappingLabels.DensityText(Density, MaterialClass);

        public string CostSku => (IsCostInherited
                                      ? _typeMapping.CostSku
                                      : _override.CostSku)
                                 ?? string.Empty;

        /// <summary>
        /// Reads only the override's Source, unlike CarbonUserJudged, so a row that inherits a
        /// user-overridden figure is not itself an override here.
        /// </summary>
        public bool IsUserOverride => _override.Source == MappingSource.UserOverride;

        /// <summary>
        /// A blank override class defers to the type mapping; when both are missing it is empty,
        /// never null.
        /// </summary>
        public string MaterialClass => !string.IsNullOrWhiteSpace(_override.MaterialClass)
            ? _override.MaterialClass
            : _typeMapping?.MaterialClass ?? string.Empty;

        public string Category => !string.IsNullOrWhiteSpace(_override.Category)
            ? _override.Category
            : _typeMapping?.Category ?? string.Empty;

        /// <summary>
        /// The Revit material on this row by its own name, as
        /// <see cref="IMappingRow"/> exposes it.
        /// </summary>
        public string RevitMaterialName => _override.OriginalLayerMaterialName ?? string.Empty;

        /// <summary>
        /// The carbon and cost states are both worked out by MappingStatus from the override and
        /// the type mapping; GlyphState merges the two.
        /// </summary>
        public MappingState CarbonState => MappingStatus.Carbon(_override, _typeMapping);
        public MappingState GlyphState => MappingStatus.Combined(CarbonState, CostState);
        public MappingState CostState => MappingStatus.Cost(_override, _typeMapping);
        public string CarbonStateLabel => MappingStatus.Label(CarbonState);
        public string CostStateLabel => MappingStatus.Label(CostState);
        public string StatusSummary => "Carbon: " + CarbonStateLabel
                                       + ". Cost: " + CostStateLabel + ".";

        /// <summary>
        /// Every cost-reading property above branches on this one result.
        /// </summary>
        public bool IsCostInherited => MappingStatus.CostInherited(_override, _typeMapping);

        /// <summary>
        /// A row counts as an estimate whenever MappingStatus considers its state unassigned.
        /// </summary>
        public bool IsCarbonEstimate => MappingStatus.IsUnassigned(CarbonState);
        public bool IsCostEstimate => MappingStatus.IsUnassigned(CostState);

        /// <summary>
        /// MappingStatus decides from the cost state and confidence whether the low-confidence note
        /// appears.
        /// </summary>
        public string CostReviewText => MappingStatus.CostNeedsReview(CostState, CostConfidence)
            ? "Low confidence: check this match"
            : string.Empty;

        /// <summary>True when carbon or cost is unassigned.</summary>
        public bool IsEstimate => IsCarbonEstimate || IsCostEstimate;

        public int InstanceCount => _override.InstanceCount;
        public double VolumeM3 => _override.TotalVolumeM3;
        public double AreaM2 => _override.TotalAreaM2;
        public double LengthM => _override.TotalLengthM;
        public double MassKg => _override.TotalMassKg;
        /// <summary>
        /// Stored in metres, so 0.2 m shows as 200 mm.
        /// </summary>
        public double ThicknessMm => _override.ThicknessM * 1000.0;

        /// <summary>
        /// Override and database match get their own colours; every other carbon state shares the
        /// grey.
        /// </summary>
        public string SourceBadgeColor => CarbonState switch
        {
            MappingState.Override => "#2563EB",
            MappingState.DatabaseMatch => "#059669",
            _ => "#94A3B8",
        };

        /// <summary>One shared word per state - see MappingLabels.Status.</summary>
        public string SourceBadgeText => MappingLabels.Status(CarbonState,
            IsEciInherited ? _typeMapping.DatabaseSource : _override.DatabaseSource, "Override");

        /// <summary>
        /// Layer rows are never layered themselves, so the layered text is empty.
        /// </summary>
        public bool IsLayered => false;
        public string LayeredText => string.Empty;

        /// <summary>
        /// A database match that is outdated, or whose record its database
        /// no longer offers.
        /// </summary>
        public bool IsStale => MappingLabels.IsOutdated(_override.Source == MappingSource.Database,
                                   _override.MappedAt, DateTime.UtcNow, StoredDatabaseSource)
                               || (_override.Source == MappingSource.Database
                                   && MappingLabels.IsHousekeepingRecord(_override.MaterialDataName));

        /// <summary>
        /// The local date of the mapping, or "Never".
        /// </summary>
        public string MappedAtText => _override.MappedAt != default
            ? _override.MappedAt.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : "Never";

        /// <summary>
        /// What the stale badge is telling the user; null when the row is
        /// not stale.
        /// </summary>
        public string StaleTooltip => !IsStale
            ? null
            : MappingLabels.IsHousekeepingRecord(_override.MaterialDataName)
                ? "This record is tagged by its database as split, merged or a draft and is no longer offered as a match. Run Lookup again to pick a current record."
                : MappingLabels.OutdatedNoteFor(StoredDatabaseSource);

        /// <summary>
        /// A database match saved without the database it came from.
        /// </summary>
        public bool SavedWithoutSource => _override.Source == MappingSource.Database
                                          && MappingLabels.SourceNotKept(StoredDatabaseSource);

        /// <summary>
        /// The database source as the staleness checks read it - "Inherited"
        /// for a row that takes its figure from its type mapping.
        /// </summary>
        private string StoredDatabaseSource => IsEciInherited ? "Inherited" : _override.DatabaseSource;

        /// <summary>
        /// Raw UTC-or-default timestamp; MappedAtText handles the "Never" case for display.
        /// </summary>
        public DateTime MappedAt => _override.MappedAt;

        /// <summary>
        /// An uncalculated row whose material is not meant to carry carbon.
        /// </summary>
        public bool CarriesNoCarbon =>
            _override.Source == MappingSource.Default
            && NonMaterial.ReasonNotToApply(MaterialClass, RevitMaterialName, Category,
                CarbonUnit, VolumeM3, true) != null;

        /// <summary>True for a database match.</summary>
        public bool IsDatabaseMapping => _override.Source == MappingSource.Database;

        /// <summary>
        /// Returns the live object, so edits made through it skip Persist and notifications until
        /// the caller calls RefreshAll.
        /// </summary>
        public LayerMaterialOverride GetOverride() => _override;

        /// <summary>
        /// Raises change notifications for everything this row reports.
        /// </summary>
        public void RefreshAll()
        {
            // Raised in one batch after ECI changes or after outside code edits the override; GWP,
            // confidence values, MatchedRecordId and IsSelected are not in this list.
            OnPropertyChanged(nameof(MaterialName));
            OnPropertyChanged(nameof(ECI));
            OnPropertyChanged(nameof(CarbonUnit));
            OnPropertyChanged(nameof(CarbonUnitLabel));
            OnPropertyChanged(nameof(EciDisplay));
            OnPropertyChanged(nameof(IsEciInherited));
            OnPropertyChanged(nameof(CostEurM3));
            OnPropertyChanged(nameof(Density));
            OnPropertyChanged(nameof(SourceBadgeColor));
            OnPropertyChanged(nameof(SourceBadgeText));
            OnPropertyChanged(nameof(IsStale));
            OnPropertyChanged(nameof(MappedAtText));
            OnPropertyChanged(nameof(StaleTooltip));
            OnPropertyChanged(nameof(IsUserOverride));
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
            OnPropertyChanged(nameof(IsCostInherited));
            OnPropertyChanged(nameof(IsCarbonEstimate));
            OnPropertyChanged(nameof(IsCostEstimate));
            OnPropertyChanged(nameof(IsEstimate));
        }

        /// <summary>
        /// Raised through OnPropertyChanged for each bound property name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Writing the same value again raises nothing and does not call SelectionChanged.
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // Runs after the property notification, so the owner sees the updated IsSelected
                // when it reacts.
                SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Called with explicit nameof values throughout, since most notifications are for
        /// properties other than the caller.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Delegates and commands are assigned by the owning view model; each invocation is
        /// null-conditional, so an unset one is skipped.
        /// </summary>
        public Action SelectionChanged { get; set; }
        public Action MappingChanged { get; set; }
        public ICommand ChangeMaterialCommand { get; set; }
        public ICommand ResetMappingCommand { get; set; }
        public ICommand LookupCommand { get; set; }

        private void Persist()
        {
            // The service receives the whole override object, and MappingChanged fires after it,
            // so owners can recompute totals from saved data.
            _service?.UpsertOverride(_override);
            MappingChanged?.Invoke();
        }
    }

    /// <summary>
    /// One alternative as the alternatives panel shows it, with
    /// <see cref="DeltaText"/>, the signed tonnage swing for this row alone.
    /// </summary>
    public sealed class MappingAlternativeItem
    {
        /// <summary>The record itself, so <see cref="Name"/> never has to be
        /// read back again to find it.</summary>
        public BrasaVan.Sustainability.Matching.MappingAlternative Alternative { get; set; }
        /// <summary>
        /// Copied from Alternative.Name when Set builds the item.
        /// </summary>
        public string Name { get; set; }
        public string SourceLine { get; set; }
        public string WhyText { get; set; }
        public string FactorText { get; set; }
        /// <summary>
        /// Built by MappingAlternativeRules.SignedTonnes from the alternative's kg difference,
        /// followed by " for this row".
        /// </summary>
        public string DeltaText { get; set; }
    }

    /// <summary>
    /// The layer row's alternatives panel: a short pill summary
    /// (<see cref="PillText"/>) and, once opened, each candidate's source,
    /// reason and factor.
    /// </summary>
    public sealed class MappingAlternativesState : INotifyPropertyChanged
    {
        private bool _isOpen;
        private bool _isOffer;
        /// <summary>
        /// Starts as an empty array, so Items and HasAlternatives are valid before the first Set.
        /// </summary>
        private IReadOnlyList<MappingAlternativeItem> _items = Array.Empty<MappingAlternativeItem>();
        private string _pillText = string.Empty;
        private string _warning = string.Empty;
        private string _currentPickText = string.Empty;

        public MappingAlternativesState()
        {
            // Goes through the IsOpen setter, so a toggle raises IsOpen and IsPanelVisible.
            ToggleCommand = new RelayCommand(_ => IsOpen = !IsOpen);
        }

        public IReadOnlyList<MappingAlternativeItem> Items => _items;
        /// <summary>
        /// Drives IsPanelVisible: an open panel with no items stays hidden.
        /// </summary>
        public bool HasAlternatives => _items.Count > 0;
        public string PillText => _pillText;

        /// <summary><see cref="PillText"/> phrased as a button.</summary>
        public string ButtonText => "Browse " + _pillText;

        /// <summary>
        /// Assigned by the owner; Set and Clear leave it untouched.
        /// </summary>
        public ICommand BrowseAllCommand { get; set; }

        /// <summary>The entry's plausibility warning, or empty.</summary>
        public string Warning => _warning;
        /// <summary>
        /// An empty or null warning counts as no warning.
        /// </summary>
        public bool HasWarning => !string.IsNullOrEmpty(_warning);
        public string CurrentPickText => _currentPickText;

        /// <summary>
        /// Whether the matcher offers a record for this row in place of the
        /// one applied.
        /// </summary>
        public bool IsOffer => _isOffer;

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                // Equal writes return early, so toggling to the current state raises nothing.
                if (_isOpen == value)
                {
                    return;
                }
                _isOpen = value;
                Notify(nameof(IsOpen));
                // IsPanelVisible depends on _isOpen, so it must be raised together with IsOpen.
                Notify(nameof(IsPanelVisible));
            }
        }

        /// <summary>Visible only while open and holding alternatives.</summary>
        public bool IsPanelVisible => _isOpen && HasAlternatives;

        public ICommand KeepCommand { get; set; }
        public ICommand ToggleCommand { get; }

        public ICommand UseCommand { get; set; }

        public void Set(MappingRowBasis basis, string currentPickText,
            MappingAlternativesEntry entry)
        {
            // Only the candidates that MappingAlternativeRules keeps become items; the pill text
            // below is built from the same filtered list.
            List<MappingAlternativeView> meaningful =
                MappingAlternativeRules.Meaningful(basis, entry);
            // SourceLine is "Source · DataQuality" when a quality is given, else the source alone,
            // with "-" in place of a null source; an empty WhyNotChosen marks the matcher's own
            // pick.
            _items = meaningful.Select(v => new MappingAlternativeItem
            {
                Alternative = v.Alternative,
                Name = v.Alternative.Name,
                SourceLine = !string.IsNullOrEmpty(v.Alternative.DataQuality)
                    ? (v.Alternative.Source ?? "-") + " · " + v.Alternative.DataQuality
                    : v.Alternative.Source ?? "-",
                WhyText = string.IsNullOrEmpty(v.Alternative.WhyNotChosen)
                    ? "The matcher's own pick for this material."
                    : v.Alternative.WhyNotChosen,
                FactorText = CarbonUnits.FormatWithUnit(v.Alternative.Factor, v.Alternative.Unit),
                DeltaText = MappingAlternativeRules.SignedTonnes(v.DeltaKg) + " for this row",
            }).ToList();
            _pillText = MappingAlternativeRules.PillText(meaningful);
            // A null entry clears the warning and the offer flag rather than failing.
            _warning = entry?.PlausibilityWarning ?? string.Empty;
            _currentPickText = currentPickText ?? string.Empty;
            _isOffer = entry?.Offer ?? false;
            // Nothing left to show, so the panel closes.
            if (_items.Count == 0)
            {
                // Writes the field directly instead of the setter; NotifyAll below raises IsOpen
                // and IsPanelVisible anyway. A panel that still has items keeps its open state.
                _isOpen = false;
            }
            // Every bound property is re-announced at once, because items, pill, warning and offer
            // can all change together.
            NotifyAll();
        }

        public void Clear()
        {
            // Resets every field to the same empty, closed state the constructor starts in.
            _items = Array.Empty<MappingAlternativeItem>();
            _pillText = string.Empty;
            _warning = string.Empty;
            _currentPickText = string.Empty;
            _isOffer = false;
            _isOpen = false;
            NotifyAll();
        }

        /// <summary>
        /// The label follows the offer flag set by Set and reset by Clear.
        /// </summary>
        public string UseLabel => _isOffer ? "Use matcher record" : "Use this";

        /// <summary>
        /// The command properties are not raised here; they are assigned once and not changed by
        /// Set or Clear.
        /// </summary>
        private void NotifyAll()
        {
            Notify(nameof(Items));
            Notify(nameof(HasAlternatives));
            Notify(nameof(PillText));
            Notify(nameof(ButtonText));
            Notify(nameof(Warning));
            Notify(nameof(HasWarning));
            Notify(nameof(CurrentPickText));
            Notify(nameof(IsOpen));
            Notify(nameof(IsPanelVisible));
            Notify(nameof(IsOffer));
            Notify(nameof(UseLabel));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Shared helper for IsOpen and NotifyAll, each passing an explicit property name.
        /// </summary>
        private void Notify([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
