/*
 * Presents one per-instance material override as a bindable grid row, falling back to an optional
 * type-level mapping wherever the override has no value of its own. Carbon fields inherit as a
 * group, governed by IsEciInherited. Cost fields inherit separately, as decided by
 * MappingStatus.CostInherited. Each editing setter writes into the wrapped override, then calls
 * Persist, which upserts the override through the service and invokes MappingChanged. It then
 * raises PropertyChanged so the bindings read the derived values again. Selection is held locally
 * and reported through the SelectionChanged callback.
 */
using System;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts.Units;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public class InstanceMappingRow : IMappingRow, System.ComponentModel.INotifyPropertyChanged
    {
        private readonly InstanceMaterialOverride _override;
        private readonly InstanceMaterialOverrideService _service;
        private readonly CarbonMaterialMapping _typeMapping;
        private bool _isSelected;

        public MappingAlternativesState Alternatives { get; } = new MappingAlternativesState();

        public InstanceMappingRow(
            InstanceMaterialOverride mapping,
            InstanceMaterialOverrideService service,
            CarbonMaterialMapping typeMapping = null)
        {
            // The override and service are required, but typeMapping may be null; every getter
            // that dereferences it without a null check first tests IsEciInherited or
            // IsCostInherited.
            _override = mapping ?? throw new ArgumentNullException("mapping");
            _service = service ?? throw new ArgumentNullException("service");
            _typeMapping = typeMapping;
        }

        public string ParameterType => "Instance";
        public string FamilyName => _override.FamilyName;
        public string FamilyTypeName => _override.FamilyTypeName;
        public string InstanceMaterialName => _override.InstanceMaterialName;
        public string MappingKey => _override.MappingKey;

        public string MaterialName
        {
            // Uses the override's record name when it is non-blank or when the row is not
            // inheriting carbon, and otherwise the type mapping's name. For example, a blank name
            // with ECI 0 and a type mapping shows the type's record name.
            get { return MappingLabels.CarbonMaterial(!String.IsNullOrWhiteSpace(_override.MaterialDataName) || !IsEciInherited ? _override.MaterialDataName : _typeMapping.MaterialDataName, _override.InstanceMaterialName); }
            set
            {
                // Stores the value before Persist so the upserted override already contains it.
                _override.MaterialDataName = value;
                Persist();
                OnPropertyChanged("MaterialName");
            }
        }

        /// <summary>
        /// Inheritance depends only on the override's own ECI: with override 0 and type 250, the
        /// row reads 250 and takes every carbon detail from the type mapping.
        /// </summary>
        public bool IsEciInherited => _override.EmbodiedCarbonKgCo2eM3 <= 0 && _typeMapping != null;

        public double ECI
        {
            // Returns 0.0 when neither the override nor a type mapping supplies a positive value.
            get => _override.EmbodiedCarbonKgCo2eM3 > 0
                ? _override.EmbodiedCarbonKgCo2eM3
                : (_typeMapping?.EmbodiedCarbonKgCo2eM3 ?? 0.0);
            set
            {
                _override.EmbodiedCarbonKgCo2eM3 = value;
                // Any manual ECI edit marks the override as a user override. Setting it to 0 with
                // a type mapping present makes the row inherit again.
                if (_override.Source != MappingSource.UserOverride) _override.Source = MappingSource.UserOverride;
                Persist();
                // RefreshAll does not cover the confidence, judgement, record-id and GWP names, so
                // they are raised here as well.
                RefreshAll();
                OnPropertyChanged("CarbonConfidenceValue");
                OnPropertyChanged("CarbonUserJudged");
                OnPropertyChanged("MatchedRecordId");
                OnPropertyChanged("GwpFossil");
                OnPropertyChanged("GwpBiogenic");
                OnPropertyChanged("GwpLuluc");
            }
        }

        /// <summary>
        /// The unit follows whichever record supplies the ECI; with no own ECI and no type mapping,
        /// null is passed to Normalize.
        /// </summary>
        public string CarbonUnit => CarbonUnits.Normalize(_override.EmbodiedCarbonKgCo2eM3 > 0 ? _override.CarbonUnit : _typeMapping?.CarbonUnit);
        public string CarbonUnitLabel => CarbonUnits.Label(CarbonUnit);
        public string EciDisplay => CarbonUnits.FormatWithUnit(ECI, CarbonUnit);

        public double Density
        {
            get => _override.Density > 0 ? _override.Density : (_typeMapping?.Density ?? 0.0);
            set
            {
                _override.Density = value;
                Persist();
                OnPropertyChanged("Density");
            }
        }

        /// <summary>
        /// A blank stage or "Unknown" on the override defers to the type mapping, and the row ends
        /// at "Unknown" when neither has one.
        /// </summary>
        public string EpdStage => string.IsNullOrWhiteSpace(_override.EpdStage) || _override.EpdStage == "Unknown"
            ? _typeMapping?.EpdStage ?? "Unknown"
            : _override.EpdStage;

        public double GwpFossil
        {
            // The override's GWP split wins; the type's value is used only while the ECI is
            // inherited, and NaN marks "no value". The setter stores the value through
            // CarbonMaterialMapping.Finite.
            get => _override.GwpFossil ?? (IsEciInherited ? _typeMapping.GwpFossil : null) ?? double.NaN;
            set => _override.GwpFossil = CarbonMaterialMapping.Finite(value);
        }
        public double GwpBiogenic
        {
            get => _override.GwpBiogenic ?? (IsEciInherited ? _typeMapping.GwpBiogenic : null) ?? double.NaN;
            set => _override.GwpBiogenic = CarbonMaterialMapping.Finite(value);
        }
        public double GwpLuluc
        {
            get => _override.GwpLuluc ?? (IsEciInherited ? _typeMapping.GwpLuluc : null) ?? double.NaN;
            set => _override.GwpLuluc = CarbonMaterialMapping.Finite(value);
        }

        /// <summary>
        /// Follows the same precedence as the GWP getters, ending in an empty string.
        /// </summary>
        public string MatchedRecordId => _override.MatchedRecordId ?? (IsEciInherited ? _typeMapping.MatchedRecordId : null) ?? string.Empty;

        public double CostEurM3
        {
            // Uses MappingStatus.CostInherited rather than IsEciInherited, so cost and carbon can
            // come from different records.
            get => IsCostInherited ? _typeMapping.CostEurM3 : _override.CostEurM3;
            set
            {
                // The setter flags the cost as overridden and marks the source as a user override
                // before saving.
                _override.CostEurM3 = value;
                _override.CostOverridden = true;
                if (_override.Source != MappingSource.UserOverride) _override.Source = MappingSource.UserOverride;
                Persist();
                OnPropertyChanged("CostEurM3");
                OnPropertyChanged("SourceBadgeColor");
                OnPropertyChanged("SourceBadgeText");
            }
        }

        public string CostSourceName => (IsCostInherited ? _typeMapping.CostSource : _override.CostSource) ?? string.Empty;
        public string CostProductName => (IsCostInherited ? _typeMapping.CostProductName : _override.CostProductName) ?? string.Empty;
        public double CostConfidence => IsCostInherited ? _typeMapping.CostConfidence : _override.CostConfidence;
        /// <summary>
        /// Shows "-" unless there is a positive cost, a positive confidence and a source other than
        /// "Class default". Manual picks show "User Judge" instead of a score.
        /// </summary>
        public string CostMatchScoreText => CostEurM3 > 0 && CostConfidence > 0 && CostSourceName != "Class default" ? (CostUserJudged ? "User Judge" : MappingLabels.CostMatchScoreText(CostConfidence)) : "-";

        public bool CarbonCarried => false;
        /// <summary>
        /// Reads the source from whichever record currently supplies the ECI.
        /// </summary>
        public bool CarbonUserJudged => (IsEciInherited ? _typeMapping.Source : _override.Source) == MappingSource.UserOverride;
        /// <summary>
        /// A cost counts as user-judged only when its reasoning text equals this exact sentence.
        /// </summary>
        public bool CostUserJudged => (IsCostInherited ? _typeMapping.CostReasoning : _override.CostReasoning) == "Picked manually via dual-source browser.";
        public string CostReasoning => (IsCostInherited ? _typeMapping.CostReasoning : _override.CostReasoning) ?? string.Empty;

        /// <summary>
        /// Reports 0 confidence when there is no positive ECI, even if a stored confidence exists.
        /// </summary>
        public double CarbonConfidenceValue => ECI > 0 ? (IsEciInherited ? _typeMapping.CarbonConfidence : _override.CarbonConfidence) : 0;
        public double CostConfidenceValue => CostEurM3 > 0 ? CostConfidence : 0;

        public string CarbonSourceName => MappingLabels.CarbonSource(IsEciInherited ? _typeMapping.DatabaseSource : _override.DatabaseSource, CarbonState);
        public string CarbonMatchScoreText
        {
            get
            {
                double confidence = IsEciInherited ? _typeMapping.CarbonConfidence : _override.CarbonConfidence;
                return ECI <= 0 || confidence <= 0
                    ? "-"
                    : (CarbonUserJudged ? "User Judge" : MappingLabels.CarbonMatchScoreText(confidence));
            }
        }
        public string CarbonReviewText
        {
            get
            {
                // Review text needs both the flag and a non-empty reason, taken from the same
                // record as the ECI.
                bool needs = IsEciInherited ? _typeMapping.CarbonNeedsReview : _override.CarbonNeedsReview;
                string reason = IsEciInherited ? _typeMapping.CarbonReviewReason : _override.CarbonReviewReason;
                return needs && !String.IsNullOrEmpty(reason) ? "Needs review: " + reason : string.Empty;
            }
        }
        public string CarbonReasoning => (IsEciInherited ? _typeMapping.CarbonReasoning : _override.CarbonReasoning) ?? string.Empty;
        public string CarbonReferenceText => IsEciInherited ? MappingLabels.InheritedCarbonReference(_typeMapping, "element") : MappingLabels.CarbonReference(_override.DatabaseSource, MaterialClass, _override.InstanceMaterialName, Category);
        public string CostReferenceText => MappingLabels.CostReference(IsCostEstimate, CostReasoning);
        public string DensityText => MappingLabels.DensityText(Density, MaterialClass);
        public string CostSku => (IsCostInherited ? _typeMapping.CostSku : _override.CostSku) ?? string.Empty;

        public bool IsUserOverride => _override.Source == MappingSource.UserOverride;
        public string MaterialClass => string.IsNullOrWhiteSpace(_override.MaterialClass) ? _typeMapping?.MaterialClass ?? string.Empty : _override.MaterialClass;
        public string Category => string.IsNullOrWhiteSpace(_override.Category) ? _typeMapping?.Category ?? string.Empty : _override.Category;
        public string RevitMaterialName => _override.InstanceMaterialName ?? string.Empty;
        /// <summary>
        /// Both states are computed from the override and type mapping together, and GlyphState
        /// merges them for the row icon.
        /// </summary>
        public MappingState CarbonState => MappingStatus.Carbon(_override, _typeMapping);
        public MappingState GlyphState => MappingStatus.Combined(CarbonState, CostState);
        public MappingState CostState => MappingStatus.Cost(_override, _typeMapping);
        public string CarbonStateLabel => MappingStatus.Label(CarbonState);
        public string CostStateLabel => MappingStatus.Label(CostState);
        public string StatusSummary => "Carbon: " + CarbonStateLabel + ". Cost: " + CostStateLabel + ".";
        public bool IsCostInherited => MappingStatus.CostInherited(_override, _typeMapping);
        public bool IsCarbonEstimate => MappingStatus.IsUnassigned(CarbonState);
        public bool IsCostEstimate => MappingStatus.IsUnassigned(CostState);
        public string CostReviewText => MappingStatus.CostNeedsReview(CostState, CostConfidence) ? "Low confidence: check this match" : string.Empty;
        public bool IsEstimate => IsCarbonEstimate || IsCostEstimate;
        public int InstanceCount => _override.InstanceCount;
        public double VolumeM3 => _override.TotalVolumeM3;
        /// <summary>
        /// Uses blue for Override, green for DatabaseMatch and grey for every other state.
        /// </summary>
        public string SourceBadgeColor => CarbonState == MappingState.Override ? "#2563EB" : (CarbonState == MappingState.DatabaseMatch ? "#059669" : "#94A3B8");
        public string SourceBadgeText => MappingLabels.Status(CarbonState, IsEciInherited ? _typeMapping.DatabaseSource : _override.DatabaseSource, "Override");
        public bool IsLayered => false;
        public string LayeredText => string.Empty;
        /// <summary>
        /// Parsed as A || (B &amp;&amp; C): the row is outdated per MappingLabels.IsOutdated, or it
        /// is database-sourced and its record name is flagged as a housekeeping record.
        /// </summary>
        public bool IsStale => MappingLabels.IsOutdated(_override.Source == MappingSource.Database, _override.MappedAt, DateTime.UtcNow, StoredDatabaseSource) || _override.Source == MappingSource.Database && MappingLabels.IsHousekeepingRecord(_override.MaterialDataName);
        /// <summary>
        /// A default DateTime means the row was never mapped. Otherwise the UTC-stored time is
        /// shown as a local day, abbreviated month and four-digit year.
        /// </summary>
        public string MappedAtText => _override.MappedAt != new DateTime() ? _override.MappedAt.ToLocalTime().ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "Never";
        /// <summary>
        /// Returns null when not stale. The housekeeping message takes precedence over the outdated
        /// note.
        /// </summary>
        public string StaleTooltip => !IsStale ? null : MappingLabels.IsHousekeepingRecord(_override.MaterialDataName) ? "This record is tagged by its database as split, merged or a draft and is no longer offered as a match. Run Lookup again to pick a current record." : MappingLabels.OutdatedNoteFor(StoredDatabaseSource);
        public bool SavedWithoutSource => _override.Source == MappingSource.Database && MappingLabels.SourceNotKept(StoredDatabaseSource);
        /// <summary>
        /// Inherited rows report the marker "Inherited" instead of the override's own database
        /// source.
        /// </summary>
        private string StoredDatabaseSource => IsEciInherited ? "Inherited" : _override.DatabaseSource;
        public DateTime MappedAt => _override.MappedAt;
        public bool IsDatabaseMapping => _override.Source == MappingSource.Database;

        /// <summary>
        /// Returns the wrapped instance itself; changes made through it show up in the getters but
        /// raise no notification until RefreshAll is called.
        /// </summary>
        public InstanceMaterialOverride GetOverride() => _override;

        /// <summary>
        /// Only raises notifications and never persists, so it can be called after the override or
        /// type mapping has changed elsewhere.
        /// </summary>
        public void RefreshAll()
        {
            OnPropertyChanged("MaterialName");
            OnPropertyChanged("ECI");
            OnPropertyChanged("CarbonUnit");
            OnPropertyChanged("CarbonUnitLabel");
            OnPropertyChanged("EciDisplay");
            OnPropertyChanged("IsEciInherited");
            OnPropertyChanged("CostEurM3");
            OnPropertyChanged("Density");
            OnPropertyChanged("SourceBadgeColor");
            OnPropertyChanged("SourceBadgeText");
            OnPropertyChanged("IsStale");
            OnPropertyChanged("MappedAtText");
            OnPropertyChanged("StaleTooltip");
            OnPropertyChanged("IsUserOverride");
            OnPropertyChanged("CostSourceName");
            OnPropertyChanged("CostProductName");
            OnPropertyChanged("CostMatchScoreText");
            OnPropertyChanged("CostReasoning");
            OnPropertyChanged("CarbonSourceName");
            OnPropertyChanged("CarbonMatchScoreText");
            OnPropertyChanged("CarbonReviewText");
            OnPropertyChanged("CarbonReasoning");
            OnPropertyChanged("CarbonReferenceText");
            OnPropertyChanged("CostReferenceText");
            OnPropertyChanged("CostSku");
            OnPropertyChanged("DensityText");
            OnPropertyChanged("RevitMaterialName");
            OnPropertyChanged("CarbonState");
            OnPropertyChanged("CostState");
            OnPropertyChanged("GlyphState");
            OnPropertyChanged("CarbonStateLabel");
            OnPropertyChanged("CostStateLabel");
            OnPropertyChanged("StatusSummary");
            OnPropertyChanged("CostReviewText");
            OnPropertyChanged("IsCostInherited");
            OnPropertyChanged("IsCarbonEstimate");
            OnPropertyChanged("IsCostEstimate");
            OnPropertyChanged("IsEstimate");
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Redundant assignments are ignored, so SelectionChanged fires only on a real
                // change.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                    SelectionChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// These callbacks and the commands below are assigned by the owner after construction.
        /// </summary>
        public Action SelectionChanged { get; set; }
        public Action MappingChanged { get; set; }

        public System.Windows.Input.ICommand ChangeMaterialCommand { get; set; }
        public System.Windows.Input.ICommand ResetMappingCommand { get; set; }
        public System.Windows.Input.ICommand LookupCommand { get; set; }

        /// <summary>
        /// Saves first and then notifies the owner, so a MappingChanged handler sees the stored
        /// override.
        /// </summary>
        private void Persist()
        {
            _service?.UpsertOverride(_override);
            MappingChanged?.Invoke();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, the caller's member name is used as the property name.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
