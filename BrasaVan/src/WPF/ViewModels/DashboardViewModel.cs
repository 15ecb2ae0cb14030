using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using BrasaVan.Revit.Commands;
using BrasaVan.Revit.Events;
using BrasaVan.Revit.Services;
using BrasaVan.Sustainability.Contracts.Api.V1;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.AI.UI.ViewModels;
using BrasaVan.Sustainability.Services;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.WPF.Services;
using BrasaVan.StructuralAnalysis.Core.Models;
using EPPlus = OfficeOpenXml;
using RSS = BrasaVan.Sustainability;
using UnifiedAnalysisResponse = BrasaVan.Sustainability.Contracts.Api.V2.UnifiedAnalysisResponse;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// Main Dashboard ViewModel - handles all business logic
    /// </summary>
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        private readonly OptFileService _optFileService;
        private readonly ComparisonService _comparisonService;
        private readonly SustainabilityEngineClient _sustainabilityEngineClient;
        private readonly ElementScanner _scanner;
        private readonly MarkdownReporter _reporter;
        private readonly CalculationLogger _logger;
        private readonly UIDocument _uidoc;

        // Material Database Service (NEW!)
        private readonly MaterialDatabase _materialDatabase;

        // Cost Data Service - Dynamic EU average data from API
        private readonly CostDataService _costService;

        // Price Feed toggle - OFF avoids contacting the third-party price websites for every project
        private bool _priceFeedEnabled;
        private bool _isPriceFeedLoading;

        // External Events for write-back and 3D viewer
        private ExternalEvent _writeParametersEvent;
        private WriteParametersHandler _writeParametersHandler;
        private ExternalEvent _heatmapEvent;
        private HeatmapHandler _heatmapHandler;

        // Capacity-ratio write-back (shared-parameter export to the model)
        private ExternalEvent _writeCapacityRatiosEvent;
        private WriteCapacityRatiosHandler _writeCapacityRatiosHandler;
        private string _writeCapacityRatiosStatus;
        private bool _isWritingCapacityRatios;

        // External Event for applying user-confirmed carbon mappings back to the
        // Revit model (EPD_Mapping slot). Without this the mapping view is
        // a one-way suggestion report - nothing actually changes on disk.
        private ExternalEvent _applyEciEvent;
        private ApplyEciMappingsHandler _applyEciHandler;

        // External Event for applying instance-level material overrides back to
        // the model (LCA_Material_Override per-instance writes).
        private ExternalEvent _applyInstanceOverridesEvent;
        private ApplyInstanceOverridesHandler _applyInstanceOverridesHandler;

        // External Events for the built-in elastic analysis (.str) - extraction
        // reads the live analytical model; the critical-element finding runs
        // the toggled visualization on demand.
        private ExternalEvent _strExtractEvent;
        private StrExtractHandler _strExtractHandler;
        private ExternalEvent _strVisualizeEvent;
        private StrVisualizeHandler _strVisualizeHandler;
        private ExternalEvent _strCreateAmEvent;
        private StrCreateAmHandler _strCreateAmHandler;
        private bool _hasShownSettingsSummaryThisSession;
        // Set by the AI Assistant's patch-and-run path: the new extract triggered
        // by OnSettingsUpdateRequested must not overwrite the .str export the AI
        // just read, or its AM-preview (with the fresh patch) is discarded.
        private bool _skipNextStrExtraction;

        private CancellationTokenSource _cancellationTokenSource;
        private CancellationTokenSource _strCts;
        private List<ElementData> _currentElements;
        private SSDResult _currentResult;
        private CarbonMappingService _carbonMappingService;
        private BrasaVan.WPF.Services.MaterialEventUploader _materialEventUploader;
        private bool _shareImportedCostData;
        private InstanceMaterialOverrideService _instanceOverrideService;
        private LayerMaterialOverrideService _layerOverrideService;
        private UnifiedAnalysisResponse _currentUnified;
        private (string FileGuid, string ProjectGuid)? _projectKey;

        private bool _showManufacturers;
        private ICommand _toggleManufacturersCommand;
        private bool _isLiveModeEnabled;
        private SnapshotBarItem _hoveredSnapshot;
        private ComparisonResult _comparisonResult;
        private bool _hasComparisonDelta;
        private double _carbonPrice;
        private double _materialPercentage;
        private double _carbonPercentage;
        private double _energyPercentage;
        private double _barmaterialPercentage;
        private double _barcarbonPercentage;
        private double _barenergyPercentage;
        private double _barStructuralPercentage;
        private double _structuralCostPercentage;
        private Brush _costBreakdownBarBrush;
        private string _projectName;
        private string _userDisplayName;
        private bool _isCalculating;
        private bool _isMaterialCalculating;
        private bool _isCarbonCalculating;
        private bool _isEnergyCalculating;
        private bool _isStructuralCalculating;
        private double _progressValue;
        private string _progressMessage;
        private bool _reinforcementEnabled;
        private double? _rebarPriceEurPerKg;
        private bool _reinforcementExposedUplift;

        private List<ElementDto> _lastElementDtos;
        private ProjectSettingsDto _lastProjectDto;
        private CarbonPricingDto _lastCarbonPricingDto;

        private bool _hmsComplianceEnabled;
        private bool _hmsIncludeModuleD;
        private int _hmsLiftCount;
        private int _hmsEscalatorCount;
        private int _hmsStoreyCount;
        private int _hmsSolarPanelCount;

        private const double HmsTrackWidth = 360.0;

        // ── Critical-section-area efficiency curve ────────────────────
        private bool _showStructuralEfficiencyDetails;
        /// <summary>
        /// The plot area spans 348 − 32 = 316 horizontally and 104 − 8 = 96 vertically. The X axis
        /// runs from 0.0 to 1.5.
        /// </summary>
        private const double CurvePlotLeft = 32.0;
        private const double CurvePlotRight = 348.0;
        private const double CurvePlotTop = 8.0;
        private const double CurvePlotBottom = 104.0;
        private const double CurveXMin = 0.0;
        private const double CurveXMax = 1.5;
        private const double CrBarScaleMax = 1.2;

        private bool _electricityPriceEditedByUser;
        private double _rssdScore;
        private string _rssdRating;
        private double _grossFloorArea;
        private bool _countRoofDecksInGfa;
        // True while a roof-deck toggle re-derives the headline + costs
        private bool _gfaSwitchPending;
        private bool _includeHmsProxyStages;
        private double _totalVolume;
        private double _totalCarbon;
        private double _coverageVerifiedPct;
        private double _coverageProductEpdPct;
        private double _coverageGenericPct;
        private double _coverageEstimatedPct;
        private double _coverageUnmatchedPct;
        // Caution-band sub-splits (for the strip's tooltips)
        private double _coverageForeignPct;
        private int _unmatchedElementCount;
        private double _topHotspotSharePct;
        private double _materialCost;
        private double _carbonCost;
        private double _totalCost;
        private double _materialCostPerM2;
        private double _carbonCostPerM2;
        private double _energyCostPerM2;
        private double _operationalEnergy;
        private double _operationalCost;
        private double _lifecycleCost;
        private double _heatingEnergy;
        private double _coolingEnergy;
        private double _heatingCost;
        private double _coolingCost;
        private double _structuralEfficiencyPenalty;
        private bool _structuralNotAssessable;
        private bool _structuralUnstable;
        private double _structuralEfficiencyPenaltyPercent;
        private double? _averageCapacityRatio;
        private string _structuralCardReason;
        private double? _maxCapacityRatio;
        private double _heatingPercentage;
        private double _coolingPercentage;
        private int _elementCount;
        private string _calculationTime;
        private System.Windows.Threading.DispatcherTimer _heatmapAutoReapplyTimer;
        private bool _materialsShowResults;
        private string _activeGradeFilter;
        private string _carbonHotspotInsight;
        private string _calculationLog;

        private string _databaseStatus;
        private ObservableCollection<MaterialSourceItem> _availableMaterialSources;
        private MaterialSourceItem _selectedMaterialSource;
        private string _materialSourceInfo;
        private ObservableCollection<CostEntryViewModel> _costEntries;
        private string _costStatusInfo;
        private SnapshotBarItem _selectedSnapshot;
        private bool _isExportingReport;
        private bool _restoringPrefs;   // while loading saved preferences, snap sliders without triggering auto-save
        // Manual-calculation edits (no auto-trigger)
        private bool _checkPunching;
        private int _timberServiceClass;
        private bool _floorRestrainsSteelBeams;
        // Unsaved manual edits to the calculation inputs — drives the "Save Loads" button (added 11/8).
        private bool _loadsModified;
        private string _loadsSaveStatus;

        // ── Breakdown tab: per-element materials + cost (Phase 7) ──
        private ExternalEvent _selectElementsEvent;
        private SelectMappingElementsHandler _selectElementsHandler;
        private CategoryTypeRow _selectedBreakdownElement;
        private bool _breakdownSelectionInRevit;
        private string _breakdownShowStatus;
        // Show tokens: the flags live on the shared handler and may be claimed
        // before our event runs (another panel, the AI, the Board, a mapping
        // review) — capture and matching use tokens, with the flag as a
        // fallback for ownerless events.
        private long _breakdownShowToken;
        private long _breakdownShowAnswered;

        // ── Headless (API) analytics area state (Phase 4) ──
        private bool _headlessRun;

        // ── Forces tab: data model → engine (WpfApp3-design) ──
        private string _architecturalNoticeText;
        private string _stairsNoticeText;
        private string _modelQualityNoticeText;
        private string _nonStructuralSummary;
        private string _loadBasisText;
        private string _stabilityBannerText;

        // ── Built-in elastic analysis (.str) state ──
        private bool _strIsRunning;
        private bool _strHasError;
        private double _strProgressPercent;
        private string _strResultSummary;

        // When the Revit model features no structural support (columns/walls/beams)
        // the structural engine cannot run. Surface an explicit, actionable
        // remediation rather than a bare error string.
        private const string NoSupportGuidance =
            "This looks like an architectural model with no structural supports, " +
            "so the structural solver cannot run (it needs at least one support). " +
            "Open the AI Assistant and ask Zaki to recommend a structural system " +
            "from the geometry, then preview and create it. Alternatively, add columns " +
            "or supports and run the analysis again.";

        // Optimize-tab per-row picker bounds — mirrors the diff-alternatives policy (8-12).
        private const int MaxAlternativesPerRow = 10;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public bool BreakdownSummaryExpanded
        {
            get => _breakdownSummaryExpanded;
            set
            {
                if (_breakdownSummaryExpanded == value) return;
                _breakdownSummaryExpanded = value;
                OnPropertyChanged(nameof(BreakdownSummaryExpanded));
                // remember the preference the way every other panel setting does
                try { _prefsService.Save(BuildPrefs()); } catch { /* non-critical */ }
            }
        }

        public bool ShareMappingCorrections
        {
            get => _shareMappingCorrections;
            set
            {
                if (_shareMappingCorrections == value) return;
                _shareMappingCorrections = value;
                OnPropertyChanged(nameof(ShareMappingCorrections));
                _prefsService.Save(BuildPrefs());
                // The preference is saved before the queue is cleared. Turning sharing back on
                // does not bring back events dropped here.
                if (!value) _materialEventUploader?.ClearQueue();   // opting out drops queued events
            }
        }

        /// <summary>
        /// Whether imported cost data (TotalCost/FileName) may be queued for the
        /// mapping improvement loop - aggregate totals only, never unit rates or
        /// supplier/project identifiers. Default OFF.
        /// </summary>
        public bool ShareImportedCostData
        {
            get => _shareImportedCostData;
            set
            {
                if (_shareImportedCostData == value) return;
                _shareImportedCostData = value;
                OnPropertyChanged(nameof(ShareImportedCostData));
                // A failed save is ignored. The toggle still takes effect for this session.
                try { _prefsService.Save(BuildPrefs()); } catch { /* non-critical */ }
            }
        }

        /// <summary>
        /// Exposes the calculation engine's material-mapping service to views
        /// (e.g. the Board grid's EPD confirm/clear controls) so edits write to
        /// the same local our of the engine the engine reads when building
        /// elements - which is the local record applies the same matching rules at scan
        /// time, so a confirmation is respected by the next calculation.
        /// </summary>
        public CarbonMappingService CarbonMappingService => _carbonMappingService;

        /// <summary>The Materials-tab mapping readout, exposed for Board/wiring.</summary>
        public BrasaVan.CarbonMapping.ViewModels.MaterialMappingViewModel MappingViewModel { get; private set; }

        /// <summary>
        /// Fires after every completed calculation with the (possibly null on
        /// error) response and project name. Lets the Board refresh its
        /// per-element minimised chips out of the result that is already on the
        /// dashboard - avoids a parallel /elements/analyze call and a parallel
        /// spinner. Phase 3b: chip glyph now derives from
        /// ElementProvenanceOut.Status + Plausibility on the response itself,
        /// so no client-side classifier is needed any more.
        /// </summary>
        public event Action<UnifiedAnalysisResponse, string> AnalysisCompleted;

        /// <summary>Hands the current analysis to another view model (the AI panel) without touching the WPF tree.</summary>
        public void ShareLastResultWith(AIChatViewModel target)
        {
            // Before the first analysis, or after one that produced no response, nothing is handed
            // over.
            if (_currentUnified != null) target.OnAnalysisResultReceived(_currentUnified, ProjectName);
        }

        // Embedded calculation-details pane (shared with the AI Assistant
        // side panel) - bound from MainWindow and fed from
        // the Safety Analysis section.
        public CalcDetailsViewModel CalcDetailsViewModel { get; private set; }

        // Which detail pane owns the right side of the dashboard. One pane at a
        // time, so the main chart column stays readable instead of being halved.
        public SidePanelMode ActiveSidePanel
        {
            get => _activeSidePanel;
            set
            {
                if (_activeSidePanel == value) return;
                // wasOpen must be read before the field is overwritten. AiPanelOpen and
                // ShowNavRail change only when the open state flips, for example None to AI. A
                // switch from AI to CalcDetails flips nothing and raises neither.
                bool wasOpen = _activeSidePanel != SidePanelMode.None;
                _activeSidePanel = value;
                bool open = value != SidePanelMode.None;
                OnPropertyChanged(nameof(ActiveSidePanel));
                // The button text depends on which panel is open, not just whether one is. So it
                // is raised on every change.
                OnPropertyChanged(nameof(AiButtonText));
                if (wasOpen != open) OnPropertyChanged(nameof(AiPanelOpen));
                if (wasOpen != open) OnPropertyChanged(nameof(ShowNavRail));
                // Closing the last panel forces the dashboard visible again. The IsDashboardHidden
                // setter would refuse a hide anyway while no panel is open.
                if (!open) IsDashboardHidden = false;
                DalmeZa.DortaRex.Instance.Info($"Side panel → {value}");
            }
        }

        // Bool-shaped binding kept for XAML/back-compat; true whenever a side panel is open.
        public bool AiPanelOpen
        {
            get => _activeSidePanel != SidePanelMode.None;
            // Setting true always selects the AI panel. If CalcDetails was open, this switches to
            // AI rather than leaving it in place.
            set => ActiveSidePanel = value ? SidePanelMode.AI : SidePanelMode.None;
        }

        public string AiButtonText => _activeSidePanel switch
        {
            SidePanelMode.AI          => "✦  Close AI",
            SidePanelMode.CalcDetails => "✦  Close calculation notes",
            _                         => "✦  AI Assistant"
        };

        public ICommand ToggleAiPanelCommand { get; private set; }

        // ── Collapsible side nav ──────────────────────────────────────
        private bool _isNavCollapsed;
        public bool IsNavCollapsed
        {
            get => _isNavCollapsed;
            set { _isNavCollapsed = value; OnPropertyChanged(nameof(IsNavCollapsed)); }
        }
        public ICommand ToggleNavCommand { get; private set; }

        // ── Hide the dashboard to reclaim Revit's viewport ────────────
        private bool _isDashboardHidden;
        /// <summary>
        /// Hides the whole dashboard so the Revit model view fills the screen.
        /// Only meaningful while a side panel is open - hiding everything would
        /// leave nothing to click the Show button with.
        /// </summary>
        public bool IsDashboardHidden
        {
            get => _isDashboardHidden;
            set
            {
                // No panel, no way back to the dashboard - ignore the hide
                // rather than locking the user out of it.
                if (value && !AiPanelOpen) value = false;
                if (_isDashboardHidden == value) return;
                _isDashboardHidden = value;
                OnPropertyChanged(nameof(IsDashboardHidden));
                // ShowNavRail depends on both IsDashboardHidden and AiPanelOpen, so it is raised
                // from both setters.
                OnPropertyChanged(nameof(ShowNavRail));
            }
        }
        public ICommand ToggleDashboardCommand { get; private set; }

        /// <summary>
        /// True only when there’s a side panel to stand in for the hidden
        /// dashboard - keeps the nav rail off never-shown screens (sign-in).
        /// </summary>
        public bool ShowNavRail => IsDashboardHidden && AiPanelOpen;

        /// <summary>
        /// The running add-in version, shown in the header so it's always
        /// clear which build is active (e.g. after an auto-update). Reads the
        /// assembly version, trimmed to Major.Minor.Build.
        /// </summary>
        public string AppVersion
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v?.ToString(3) ?? "1.0.0";
            }
        }

        private bool _resultsMayBeOutdated;
        /// <summary>
        /// Set when a live material edit in the model lands after
        /// the last calculation, so the results on the dashboard no longer
        /// reflect the model - the banner tells the user to recalculate.
        /// </summary>
        public bool ResultsMayBeOutdated
        {
            get => _resultsMayBeOutdated;
            private set
            {
                if (_resultsMayBeOutdated == value) return;
                _resultsMayBeOutdated = value;
                OnPropertyChanged(nameof(ResultsMayBeOutdated));
            }
        }

        /// <summary>True when the material MAPPING was edited after the last
        /// calculation (owner's calc-plausibility rule 8) - toolbar + Materials
        /// banner read this; recalculating clears it.</summary>
        public bool ResultsOutdatedByMapping =>
            _currentUnified != null && MappingViewModel != null && MappingViewModel.MappingsChangedSinceCalculation > 0;

        public string ResultsOutdatedByMappingText =>
            BrasaVan.CarbonMapping.ViewModels.MappingLabels.ResultsOutdatedText(MappingViewModel?.MappingsChangedSinceCalculation ?? 0);

        // ── Plausibility review warnings ────────────────────────────
        /// <summary>True when the latest analysis flagged suspicious
        /// quantities - drives the "Review needed" banner. Raised/cleared on last analytics area.</summary>
        public bool HasQuantityReview => QuantityReviewItems.Count > 0;
        /// <summary>
        /// Exactly one warning uses the singular form. Zero reads "0 quantities to review", but
        /// HasQuantityReview hides the banner then.
        /// </summary>
        public string QuantityReviewHeading => QuantityReviewItems.Count == 1
            ? "1 quantity to review"
            : QuantityReviewItems.Count + " quantities to review";

        private void UpdateQuantityReview(System.Collections.Generic.IEnumerable<ElementData> elements)
        {
            // The list is rebuilt from scratch on every call. A null element list is treated as
            // empty, so it clears every warning.
            QuantityReviewItems.Clear();
            var report = QuantityPlausibility.CheckAll(
                (elements ?? System.Linq.Enumerable.Empty<ElementData>())
                .Select(QuantityPlausibility.ToFacts));
            foreach (var warning in report.Warnings
                         .Where(w => !_confirmedQuantityKeys.Contains(w.ConfirmationKey())))
            {
                var captured = warning; // avoid capture bugs in the lambdas
                QuantityReviewItem item = null;
                // The item is declared and assigned in two steps so that ConfirmCommand's lambda
                // can refer to this exact instance. Remove(item) needs that reference to drop the
                // row the user confirmed.
                item = new QuantityReviewItem
                {
                    Heading = captured.Heading(),
                    Reason = captured.Reason,
                    ConfirmCommand = new RelayCommand(_ =>
                    {
                        // The key is remembered before the row is removed. Later calls to
                        // UpdateQuantityReview then leave this warning out until
                        // _confirmedQuantityKeys is emptied.
                        _confirmedQuantityKeys.Add(captured.ConfirmationKey());
                        QuantityReviewItems.Remove(item);
                        OnPropertyChanged(nameof(HasQuantityReview));
                        OnPropertyChanged(nameof(QuantityReviewHeading));
                    }),
                    SelectCommand = new RelayCommand(_ =>
                    {
                        // An ElementId that is not numeric makes the select command do nothing
                        // rather than throw.
                        if (long.TryParse(captured.ElementId, out long elementId))
                            SelectElementsInModel(new[] { elementId });
                    })
                };
                QuantityReviewItems.Add(item);
            }
            OnPropertyChanged(nameof(HasQuantityReview));
            OnPropertyChanged(nameof(QuantityReviewHeading));
        }

        /// <summary>
        /// Offers the closest validated records for the elements whose MATERIAL
        /// could not be found in the mapping layer - written into the mapping
        /// layer and routed into the EPD confirm flow so an element is never
        /// left as a placeholder: each one gets validated records to confirm. Additive: non-matched elements 
        /// remain empty or low-confidence, they are not invented.
        /// Details land in CarbonMapping_calc-*.log.
        /// </summary>
        private void SyncReplacedMappings(UnifiedAnalysisResponse response)
        {
            try
            {
                var items = response?.Sustainability?.MappingReview;
                // The method does nothing when the review is empty or no elements from a previous
                // analysis are held.
                if (items == null || items.Count == 0 || _currentElements == null) return;

                // The view state: seen(MappingReview) → chosen(Write-back) → offered(THIS method). Before the sweep had its
                // own closest-neighbour logic here, now it renders exactly what the dispatcher chose - so the Σ=1.0 
                // rule, the donor priority and the "don't re-offer" rule all hold in the view.
                var offers = MappingOffers.FromReview(items, _currentElements, _carbonMappingService);
                int written = MappingReviewWriteBack.Apply(items, _currentElements, _carbonMappingService,
                    _instanceOverrideService, _layerOverrideService,
                    line => DalmeZa.DortaRex.Instance.Info("[MappingReview] " + line));
                // The three services are saved and the mapping view reloaded only when the
                // write-back changed something. The view is reloaded before ShowOffers, so the
                // offers are shown against the saved state.
                if (written > 0)
                {
                    // All three stores are saved together, because MappingReviewWriteBack.Apply
                    // can write into any of them.
                    _carbonMappingService.Save();
                    _instanceOverrideService.Save();
                    _layerOverrideService.Save();
                    MappingViewModel?.LoadFromService();
                }

                // Hand ALL offers over, also the already-written ones: the user must see what is behind
                // every mapping, not only the ones still on the placeholder.
                MappingViewModel?.ShowOffers(offers);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so that a write-back problem does not stop the
                // rest of the post-analysis work.
                DalmeZa.DortaRex.Instance.Info($"[MappingReview] write-back skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// "Change material" (or any manual mapping edit) earlier marks this
        /// project as "Results outdated" and activates this project's mapping
        /// overlay. Calculating is what clears the mark. Phase 3b doc-pin.
        /// </summary>
        private void ActivateMappingScope(System.Collections.Generic.IList<ElementData> elements)
        {
            try
            {
                // The scope is skipped until a project key and the mapping service both exist.
                if (_projectKey == null || _carbonMappingService == null) return;
                _carbonMappingService.ActivateProject(
                    _projectKey.Value.FileGuid, _projectKey.Value.ProjectGuid,
                    ExtractRegionCode(SelectedRegion));
                // CarryOverFor runs only after ActivateProject, so the carried choices are counted
                // against the project just activated.
                int carried = _carbonMappingService.CarryOverFor(elements);
                // Saving happens only when at least one earlier choice was carried over.
                if (carried > 0)
                {
                    _carbonMappingService.Save();
                    DalmeZa.DortaRex.Instance.Info($"[MappingScope] {carried} earlier choice(s) applied to this project");
                }
            }
            catch (Exception ex) { DalmeZa.DortaRex.Instance.Info($"[MappingScope] skipped: {ex.Message}"); }
        }

        /// <summary>A manual "Change material" marks the machine-readable dashboard as outdated -
        /// the engine must not write data that the UI says to ignore.</summary>
        private void WatchMappingChanges()
        {
            // MappingViewModel is dereferenced without a null check. It must be assigned before
            // this runs.
            MappingViewModel.PropertyChanged += (_, e) =>
            {
                // Only the counter's changes are forwarded. Other mapping view-model properties do
                // not touch the outdated banner.
                if (e.PropertyName != nameof(MappingViewModel.MappingsChangedSinceCalculation)) return;
                OnPropertyChanged(nameof(ResultsOutdatedByMapping));
                OnPropertyChanged(nameof(ResultsOutdatedByMappingText));
            };
            // Completing an analysis resets the counter. ResultsOutdatedByMapping then reads false
            // until the next mapping edit.
            AnalysisCompleted += (_, __) => MappingViewModel.MarkCalculated();
        }

        /// <summary>
        /// Marks the dashboard's last calculation results as outdated when the
        /// LIVE engine sees the model's materials change after the last
        /// calculation - a live material edit must not read as "no change". 
        /// Also clears the flag when a recalculation completes (the new results reflect the model again).
        /// </summary>
        private void WatchModelMaterialChanges()
        {
            var live = BrasaVan.Revit.App.LiveSSDHandler;
            if (live == null) return;
            // The dispatcher is captured at subscription time. This method must run on the UI
            // thread so that model events from other threads are marshalled to it.
            var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // Each call adds another handler to the live engine and to AnalysisCompleted, and none
            // is removed here. Call it once per view model.
            live.ModelMaterialsChanged += () => ui.BeginInvoke(new Action(() =>
            {
                // The flag is set only when there are results to go stale and no calculation is
                // running. The completion handler below clears it again.
                if (_currentUnified != null && !IsCalculating)
                    ResultsMayBeOutdated = true;
            }));
            AnalysisCompleted += (_, __) => ResultsMayBeOutdated = false;
        }

        // ── Update-ready toast (auto-update) ──────────────────────────
        /// <summary>Version string of a downloaded update awaiting restart, or null. Fed by the auto-updater.</summary>
        public string UpdateReadyVersion => BrasaVan.Revit.Updates.UpdateChecker.ReadyVersion;
        /// <summary>True once an update is ready - drives the "Update available" pill in the footer.</summary>
        public bool UpdateReady => UpdateReadyVersion != null;

        private bool _showUpdateToast;
        /// <summary>Drives the persistent in-app "Update available" notification.</summary>
        public bool ShowUpdateToast
        {
            get => _showUpdateToast;
            set { _showUpdateToast = value; OnPropertyChanged(nameof(ShowUpdateToast)); }
        }

        // Remembered so we can unsubscribe when the dashboard closes.
        private Action _onUpdateReady;
        private System.Windows.Threading.DispatcherTimer _toastTimer;

        /// <summary>
        /// Watches the auto-updater while this dashboard is open. Shows the
        /// persistent notification the moment an update is downloaded -
        /// wherever the dashboard already is - and keeps it visible until the
        /// dashboard is closed or the user dismisses it.
        /// </summary>
        public void WatchForReadyUpdate()
        {
            // Event handlers may fire on a background thread; marshal UI work back
            // to the dashboard’s own dispatcher (it is already on the main thread).
            var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // The delegate is stored so that StopWatchingUpdate can remove this same instance. A
            // new lambda would not unsubscribe.
            _onUpdateReady = () => ui.BeginInvoke(new Action(ShowUpdateReady));
            BrasaVan.Revit.Updates.UpdateChecker.Ready += _onUpdateReady;
            // An update may already be waiting (e.g. downloaded while Revit was running).
            ShowUpdateReady();
        }

        /// <summary>Stops watching when the dashboard closes.</summary>
        public void StopWatchingUpdate()
        {
            // Removing the handler only when one was stored makes repeated calls harmless.
            if (_onUpdateReady != null)
                BrasaVan.Revit.Updates.UpdateChecker.Ready -= _onUpdateReady;
            _onUpdateReady = null;
            // The timer is stopped so that a pending tick cannot change ShowUpdateToast after the
            // dashboard has closed.
            _toastTimer?.Stop();
        }

        private void ShowUpdateReady()
        {
            // These two notifications run before the early returns. The footer pill then updates
            // even when the toast was already shown earlier in the session.
            OnPropertyChanged(nameof(UpdateReadyVersion));
            OnPropertyChanged(nameof(UpdateReady));
            if (!UpdateReady) return;
            // ToastShown lives on UpdateChecker, not on this view model. A second dashboard opened
            // in the same session will not show the toast again.
            if (BrasaVan.Revit.Updates.UpdateChecker.ToastShown) return; // shown once per session, not on every dashboard
            BrasaVan.Revit.Updates.UpdateChecker.ToastShown = true;
            ShowUpdateToast = true;
            // A gentle prompt, not a nag: the banner posts once (guarded by
            // ToastShown above) and then stays as a low-key footer note; it
            // collapses on its own so it never blocks the view.
            _toastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            // The toast hides itself 8 seconds after it appears. The UpdateReady footer pill stays
            // visible.
            _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ShowUpdateToast = false; };
            _toastTimer.Start();
        }

        public void ShowReleaseNotes(System.Windows.Window owner)
        {
            var notesWindow = new BrasaVan.Revit.Updates.ReleaseNotesWindow(
                _sustainabilityEngineClient?.BaseUrl ?? "https://sustainability-api.example",
                _sustainabilityEngineClient?.ApiKey,
                AppVersion);
            if (owner != null) notesWindow.Owner = owner;
            // Show, not ShowDialog, so the dashboard stays usable while the notes are open.
            notesWindow.Show();   // non-modal: reading notes mustn't block the dashboard
        }

        // ── Programmatic command routing (forwarded to AIChatViewModel) ──
        public void SetAiHandlers(
            BrasaVan.AI.Commands.CommandDispatcher dispatcher,
            Dictionary<string, (Func<Task> onShow, Func<CancellationToken, Task> onRun)> eventMap)
        {
            // AiChatViewModel must already exist when this runs, because it is dereferenced
            // directly.
            AiChatViewModel.SetCommandSystem(dispatcher, eventMap);
        }

        // ── Panel ⇄ Revit element selection ──────────────────
        // Action supplied by MainWindow (which owns the IExternalEventHandler
        // plumbing) so the view-model needs no Revit context of its own.
        private Action<IEnumerable<string>> _selectByUniqueIdAction;
        // Captures the coordinated 3D view on the UI thread (set by MainWindow).
        private Func<CancellationToken, Task<IReadOnlyList<BrasaVan.Reporting.ModelViewImage>>> _captureViewImagesAsync;
        /// <summary>
        /// MainWindow supplies both actions. Until then, selection and capture requests are
        /// silently dropped.
        /// </summary>
        public void SetSelectByUniqueIdAction(Action<IEnumerable<string>> action) => _selectByUniqueIdAction = action;
        public void SetCaptureViewAction(Func<CancellationToken, Task<IReadOnlyList<BrasaVan.Reporting.ModelViewImage>>> action)
            => _captureViewImagesAsync = action;

        /// <summary>
        /// Last analytics area's elements, for the model-aligned report views.
        /// Null before the first analytics area.
        /// </summary>
        internal List<ElementData> CurrentElements => _currentElements;

        public ICommand SelectCriticalElementCommand { get; private set; }
        public ICommand ShowCalcDetailsCommand { get; private set; }

        private void InitSelectCriticalElementCommand()
        {
            SelectCriticalElementCommand = new RelayCommand(param =>
            {
                // Rows without a UniqueId, or no selection action from MainWindow, make this a
                // no-op.
                if (param is SafetyCheckRowItem row && !string.IsNullOrEmpty(row.UniqueId))
                    _selectByUniqueIdAction?.Invoke(new[] { row.UniqueId });
            });
            ShowCalcDetailsCommand = new RelayCommand(param =>
            {
                // A "Calc Details" click is also a selection: selecting the
                // row keeps the 3D highlight and panel in step on every path
                // (row, chip, fly, AI) - and opening the pane
                // re-stamps it over a stability banner's takeover.
                if (param is SafetyCheckRowItem row)
                {
                    // The row is selected first, which also selects the member in Revit, and only
                    // then is its calc pane opened.
                    SelectedSafetyRow = row; OpenCalcDetails(row);
                }
            });
        }

        /// <summary>
        /// Revit drives the other direction: a selection change in the model
        /// highlights the matching safety row and opens its calc details -
        /// mirrors ResultsPanelViewModel.SyncSelectionDetail so a model click
        /// behaves like the project-data grid's row click. Idempotent: an
        /// already-selected row is left alone, so there’s no event ping-pong.
        /// </summary>
        public void SyncSafetyRowToSelection(System.Collections.Generic.ICollection<long> selectedIds)
        {
            var ids = SafetyCheckRows?.Select(r => r.ElementId)
                      ?? Enumerable.Empty<long>();
            // SelectedRowId decides which of the model's selected ids maps to a listed row. No
            // match leaves pick empty.
            var pick = CalcNoteFormat.SelectedRowId(ids, selectedIds);
            var row = pick.HasValue
                ? SafetyCheckRows?.FirstOrDefault(r => r.ElementId == pick.Value)
                : null;
            // This writes the field directly instead of going through the SelectedSafetyRow
            // setter. The setter would run SelectCriticalElementCommand and push the selection
            // back into Revit, which would raise another selection change and start the loop.
            if (ReferenceEquals(row, _selectedSafetyRow)) return; // no feedback loop
            // A null row is a valid result here. It clears the highlight when the model selection
            // matches no listed element.
            _selectedSafetyRow = row;
            OnPropertyChanged(nameof(SelectedSafetyRow));
        }

        // The selected safety row drives the grid highlight explicitly instead
        // of via IsSelected: a DataGridRow that is virtualised out and
        // recycled would otherwise lose / steal its highlight
        private SafetyCheckRowItem _selectedSafetyRow;
        public SafetyCheckRowItem SelectedSafetyRow
        {
            get => _selectedSafetyRow;
            set
            {
                // Reference equality means a different row object with the same ElementId is still
                // treated as a new selection.
                if (ReferenceEquals(_selectedSafetyRow, value)) return;
                _selectedSafetyRow = value;
                OnPropertyChanged(nameof(SelectedSafetyRow));
                // Clearing the selection to null does not touch the Revit selection.
                if (value != null)
                {
                    // Selection selects: a row click/arrow navigation also
                    // steers the 3D view onto the member. SelectCriticalElementCommand
                    // no-ops without a UniqueId, so elements this session's
                    // calculation couldn’t name are still highlightable rows.
                    SelectCriticalElementCommand?.Execute(value);
                }
            }
        }
        // Which member's calc details the embedded pane shows (Bug 2 fix).
        private long? _calcDetailsElementId;

        /// <summary>
        /// Shows one member's trace in the embedded calc-details pane from the
        /// stored per-element traces (CalcTraceStore, populated by the current session's trace offload). 
        /// Rows from a session restored without traces fall back to the generic one-line explanation.
        /// </summary>
        private void OpenCalcDetails(SafetyCheckRowItem row)
        {
            // Without a CalcDetailsViewModel, nothing happens and the side panel stays as it was.
            if (CalcDetailsViewModel == null) return;
            // The id is recorded even for a null row or a row with no trace. It always names the
            // row the user picked last.
            _calcDetailsElementId = row?.ElementId;
            if (row == null || !row.HasTrace)
            {
                CalcDetailsViewModel.Clear();
                ActiveSidePanel = SidePanelMode.CalcDetails;
                return;
            }

            // A row can claim a trace that the store no longer holds. Both missing cases clear the
            // pane and still open it, so the header never sits above another element's notes.
            var trace = LookupTrace(row.ElementId);
            if (trace == null)
            {
                // Bug 2 fix: don't leave a stale previous element's trace
                // bound under the new element's header.
                CalcDetailsViewModel.Clear();
                ActiveSidePanel = SidePanelMode.CalcDetails;
                return;
            }

            // Stability banner: the member names the first
            // unstable element, stamps its stability tag on its own notes, and
            // gets the no-verification banner - the banner IS the verified path.
            CalcDetailsViewModel.LoadTrace(trace, row.Name, row.ColorHex, row.Tags, HasStabilityBanner);
            ActiveSidePanel = SidePanelMode.CalcDetails;
        }

        // ── Failing-elements section filtering ────────────────────────
        public const string AllCategoriesLabel = "All categories";

        public ObservableCollection<string> AvailableCategories { get; private set; }

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (_selectedCategory == value) return;
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                // The view is refreshed so the new category applies at once. The same happens in
                // the StressFilter setter.
                SafetyCheckRowsView?.Refresh();
            }
        }

        public SafetyStressFilter StressFilter
        {
            get => _stressFilter;
            set
            {
                if (_stressFilter == value) return;
                _stressFilter = value;
                OnPropertyChanged(nameof(StressFilter));
                // The label is derived from the filter, so it is raised together with it.
                OnPropertyChanged(nameof(StressFilterLabel));
                SafetyCheckRowsView?.Refresh();
            }
        }

        public string StressFilterLabel =>
            _stressFilter switch
            {
                SafetyStressFilter.Underutilized => $"Underutilized (CR < {0.65:F2})",
                SafetyStressFilter.Optimal => $"Optimal (CR {0.65:F2} to {0.8:F2})",
                SafetyStressFilter.Overstressed => $"Overstressed (CR > {0.8:F2})",
                _ => "All elements"
            };

        public ICommand SetStressFilterCommand { get; private set; }
        public ICommand ResetSafetyFilterCommand { get; private set; }

        private bool SafetyCheckRowsFilter(object item)
        {
            // Any item that is not a SafetyCheckRowItem is always hidden.
            if (!(item is SafetyCheckRowItem row)) return false;

            // A null or empty category, or AllCategoriesLabel, lets every category through.
            // Otherwise the match ignores case.
            if (!string.IsNullOrEmpty(_selectedCategory) && _selectedCategory != AllCategoriesLabel &&
                !string.Equals(row.Category, _selectedCategory, StringComparison.OrdinalIgnoreCase))
                return false;

            switch (_stressFilter)
            {
                case SafetyStressFilter.Underutilized:
                    return row.CapacityRatio < 0.65;
                case SafetyStressFilter.Optimal:
                    return row.CapacityRatio >= 0.65 && row.CapacityRatio <= 0.8;
                case SafetyStressFilter.Overstressed:
                    return row.CapacityRatio > 0.8;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Same locked rule the engine applies (StructuralAnalysis.Core):
        /// user instance pick → user layer pick → model value (carried only
        /// with its unmoved guard token and class) → catalog estimate → UNMAPPED.
        /// Non-structural elements are exempt. CarbonMappingService.Class and
        /// [ChosenBy] must keep agreeing with this, as do their tests.
        /// </summary>
        internal static BrasaVan.StructuralAnalysis.Core.Models.MappedMaterial StructuralMapping(CarbonMaterialMapping m)
        {
            // Returns null for a missing mapping, a Default source, or a blank material class.
            // The caller must handle null as "no structural material".
            if (m == null || m.Source == MappingSource.Default || string.IsNullOrWhiteSpace(m.MaterialClass))
                return null;
            return new BrasaVan.StructuralAnalysis.Core.Models.MappedMaterial
            {
                Class = m.MaterialClass,
                Density = m.Density > 0 ? m.Density : 0.0,
                Confirmed = CarbonMaterialMapping.ChosenBy(m.CarbonScoreBasis, m.Source) == "user",
                Confidence = m.Confidence,
                RecordId = m.MatchedRecordId,
                RecordName = string.IsNullOrWhiteSpace(m.MaterialDataName) ? null : m.MaterialDataName,
            };
        }
    }
}
