using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BrasaVan.Revit.Services;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Contracts;
using BrasaVan.Sustainability.Contracts.Api.V2;
using BrasaVan.Sustainability.Calculators;
using BrasaVan.Sustainability.Factories;
using BrasaVan.Sustainability.Services;
using BrasaVan.WPF.Services;
using BrasaVan.WPF.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Newtonsoft.Json;
using BrasaVan.StructuralAnalysis;
using Microsoft.Win32;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.CarbonMapping.ViewModels;
using BrasaVan.CarbonMapping.Views;
using BrasaVan.Reporting;
using BrasaVan.Sustainability.Integrations;
using BrasaVan.Sustainability.Contracts.Domain.Hms;
using BrasaVan.Sustainability.Matching;
namespace BrasaVan.WPF.ViewModels
{
    public partial class DashboardViewModel : INotifyPropertyChanged
    {
        private readonly DashboardPreferencesService _prefsService = new DashboardPreferencesService();

        /// <summary>Badge shown in the nav: "Live" when the home model is reachable (synced), else "Offline".</summary>
        private string _priceFeedBadgeText = "Offline";

        /// <summary>The region-mismatch warning the user already dismissed in this session, so a scan doesn't nag them repeatedly for the same mismatch they acknowledged.</summary>
        private string _acknowledgedRegionWarning = "";

        /// <summary>
        /// True when the bottom "Breakdown total = N the header" caption is expanded; the eye
        /// button beside it toggles this so the sum row can sit open or roll itself away.
        /// </summary>
        private bool _breakdownSummaryExpanded = true;

        /// <summary>
        /// Whether a confirmed material mapping is also added to the shared pool that improves
        /// automatic matching for other models. On by default; turning it off keeps the
        /// mapping privately for this model. Data-use, not analytics-consent, which is separate.
        /// </summary>
        private bool _shareMappingCorrections = true;

        /// <summary>AI assistant chat surface.</summary>
        public BrasaVan.AI.UI.ViewModels.AIChatViewModel AiChatViewModel { get; } = new();

        // ─── Active browser side panel ───────────────────────────────────────
        // Only one of the Critical Elements / Safety Checks / Analytical Model panels is open
        // at a time, so the left-hand column (Navigation • Results • Breakdown) never stacks.
        private SidePanelMode _activeSidePanel = SidePanelMode.None;

        /// <summary>
        /// Element ids the user has confirmed for the quantity they picked (pool-name match
        /// found and the many-to-one ask answered). Cleared whenever a fresh analysis lands;
        /// same lifetime as the materials AI-assist's "tried once" set.
        /// </summary>
        private readonly HashSet<string> _confirmedQuantityKeys = new HashSet<string>();

        public ObservableCollection<QuantityReviewItem> QuantityReviewItems { get; } = new ObservableCollection<QuantityReviewItem>();

        /// <summary>Selected category filter — reloads element rows when changed.</summary>
        private string _selectedCategory = AllCategoriesLabel;
        private SafetyStressFilter _stressFilter = SafetyStressFilter.All;

        /// <summary>When true, resolves material per model language, else model language is overridden with _language.</summary>
        private bool _useAutoMode = true;

        /// <summary>
        /// This default region pairs with the "IS" electricity price default below. Change them
        /// together.
        /// </summary>
        private string _selectedRegion = "IS - Iceland";

        private string _databaseSourceInfo = "CO2data.fi (Nordic)";
        /// <summary>
        /// This starts as an empty list rather than null, so bindings never see a null source.
        /// </summary>
        private IReadOnlyList<string> _datasetChips = new List<string>();

        /// <summary>
        /// Backs the manufacturers view on the phase cards: each manufacturer's carbon share
        /// grouped by country of origin. Rebuilt at the end of every calculation from the
        /// current material data (<see cref="UpdateManufacturerBreakdown"/>) — never empty
        /// after a calc with detail level Detailed. This is the real feature the earlier
        /// "invented per-manufacturer quantification" removal point was reserved for,
        /// built on the data pipeline established later (data is read one-to-one
        /// from the sources, never altered).
        /// </summary>
        private IReadOnlyList<ManufacturerCountryGroup> _manufacturerGroups =
            new List<ManufacturerCountryGroup>();

        private string _manufacturerSummary = "";

        /// <summary>
        /// The display names are built once, at construction, from the static ModelLanguages list.
        /// </summary>
        public IReadOnlyList<string> AvailableModelLanguages { get; } =
            ModelLanguages.Select(l => l.Label).ToList();

        private string _selectedModelLanguage = "Auto (from region)";

        // Currency props
        public ObservableCollection<CurrencyInfo> AvailableCurrencies { get; private set; }
            = new ObservableCollection<CurrencyInfo>(CurrencyProvider.DefaultCurrencies);

        /// <summary>
        /// This only captures the currency current at construction. Later switches arrive through
        /// OnCurrencyProviderChanged.
        /// </summary>
        private CurrencyInfo _selectedCurrency = CurrencyProvider.Instance.Current;

        private int _selectedComparisonMetricIndex = 0;

        private int _baselineBarIndex = 0;
        private string _comparisonBaselineName = "Baseline";
        private string _comparisonSelectedName = "Selected";

        // DataTriggers ID delta label text and color during the Comparison tab.
        private string _comparisonDeltaCarbonFormatted = "-";
        /// <summary>
        /// All three delta labels start as "-" with the same grey, so they look alike until a
        /// comparison writes values.
        /// </summary>
        private string _comparisonDeltaCarbonColor = "#64748B";
        private string _comparisonDeltaMaterialCostFormatted = "-";
        private string _comparisonDeltaMaterialCostColor = "#64748B";
        private string _comparisonDeltaSsdFormatted = "-";
        private string _comparisonDeltaSsdColor = "#64748B";

        // Cost Reference Fields
        private int _buildingLifetimeYears = 50;

        /// <summary>
        /// Rates are fractions, not percentages: 0.03 means 3 %, and 0.02 below means 2 %.
        /// </summary>
        private double _discountRate = 0.03;

        private double _escalationRate = 0.02;
        // NPV cost methodology (Abrahamsen et al. 2021): both terms carry the same NPV weight.
        // OPEX intentionally has no discount/escalation toggle — it is always NPV-discounted.
        private bool _includeCarbonCost = true;

        private bool _includeMaterialCost = true;

        // Rebar material config (single material, fixed)
        private RebarMaterial _rebarMaterial = RebarMaterial.CreateDefault();

        // ─── Per-concrete-category standard ───
        // One ObservableCollection backs the "Reinforcement by Category" panel; keeping the
        // single-material fields above unchanged means every existing "what gets sent to the
        // server" path (CloneRebarMaterial, BuildAnalyzeHeaders, .OPT export) still works
        // unchanged this step. Switching to BuildConcreteCategoryStandards for those paths is
        // deferred to step 3, gated on EN 1993-1-14 taking the same data shape.
        public ObservableCollection<ReinforcementCategoryRow> ReinforcementRows { get; } =
            new ObservableCollection<ReinforcementCategoryRow>(
                ReinforcementDefaults.Table.Select(d => new ReinforcementCategoryRow(d)));

        // Operational energy (CO₂)
        private bool _includeOperationalEnergy = true;

        // Structural efficiency is opt-in. The intrinsic utilisation score is already folded
        // into sustainability, and capacity ratios (the scoring reference) live on each
        // element's Structural section, not on these OPT files.
        private bool _structuralEfficiencyEnabled = false;

        // HMS / Hlidrennt v6.5 inputs
        private HmsBuildingCategory _hmsBuildingCategory = HmsBuildingCategory.ResidentialHousing;
        private HmsScopeClass _hmsScopeClass = HmsScopeClass.Class2;
        private HmsHeatingSource _hmsHeatingSource = HmsHeatingSource.DistrictHeating;
        private HmsB6Basis _hmsB6Basis = HmsB6Basis.HmsAverages;
        private bool _hmsIncludeTechnicalSystemDefaults = true;

        // HMS Hlidrennt inputs. Two dropdowns mirror Hlidrennt's own (building category, Class 1/2/3) so a Class 3 declaration is explicit, not inferred.
        public List<string> HmsBuildingCategories { get; } = new List<string>
        {
            "Residential housing (Ibudarhusnaedi)",
            "Multi-family housing (Fjolbylishus)",
            "Row houses / duplexes (Radhus / Parhus)",
            "Small commercial (Smarri atvinnuhusnaedi)",
            "Offices and schools",
            "Shopping centre or hotel",
            "Public buildings"
        };
        public List<string> HmsScopeClasses { get; } = new List<string>
        {
            "Not declared",
            "Class 1 - minor works, not required",
            "Class 2 - medium-scale works",
            "Class 3 - large or complex works"
        };
        public List<string> HmsHeatingSources { get; } = new List<string>
        {
            "District heating (Hitaveita)",
            "Electric heating (Rafhitun)"
        };
        public List<string> HmsB6Bases { get; } = new List<string>
        {
            "HMS published average energy use",
            "Energy computed from this model"
        };

        // ─── Life cycle: B8 on top of A-C, four options (B1-B5 layer on further) ───
        // One checkable row per standardised life-cycle stage. Items in physical construction
        // order: the raw-material stage A0, product stage A1-A3, then the remaining B and C
        // stages. They are real <see cref="LifecycleStageRow"/> objects rather than bare
        // strings, because a plain string has no IsChecked for the checkbox or the greyed-out
        // assumption line to bind to.
        public System.Collections.ObjectModel.ObservableCollection<LifecycleStageRow> LifecycleRows { get; } = [];

        private double _penaltyAt50Percent = 1.25;
        private double _penaltyBelowMinimum = 1.5;
        private double _minimumAcceptableRatio = 0.3;

        private PointCollection _penaltyCurvePoints = new PointCollection();
        /// <summary>
        /// This is only the starting label. It has a private setter, so only this class changes it.
        /// </summary>
        public string PenaltyCurveYAxisMaxLabel { get; private set; } = "×1.60";

        private bool _includeMaterialInScore = true;
        private bool _includeCarbonInScore = true;
        private bool _includeEnergyInScore = true;
        private bool _includeStructuralInScore = true;
        private double _optimalCapacityRatio = 1.0;
        private double _optimalCapacityRatioMin = 0.8;

        public System.Collections.ObjectModel.ObservableCollection<CategoryChartItem> MetricChartData { get; } = [];
        private readonly Dictionary<int, List<CategoryChartItem>> _metricSeries = [];

        // ─── Climate (ecoinvent location) & operational use — item 4 ───
        private string _selectedClimate = string.Empty;
        private string _locationProposalNote = string.Empty;
        private string _projectLocationText = "Not read yet";
        /// <summary>
        /// This is static, and region-specific to "IS" to match the default _selectedRegion.
        /// </summary>
        private double _electricityPrice = ElectricityPriceDefaults.GetDefaultForRegion("IS");
        private string _selectedEnergyUse = "Residential";
        /// <summary>
        /// Static fields are initialized before any instance field, so indexing here is valid as
        /// long as VentilationOptions has at least one entry.
        /// </summary>
        private string _selectedVentilation = VentilationOptions[0];
        private string _lastClimateSummary = string.Empty;
        private string _lastEndUseSummary = string.Empty;

        // Shown when the selected climate contradicts the resolved cost region (stale climate).
        private string _lastClimateWarning = string.Empty;

        // ─── SSD mark thresholds (m²CO₂e per m² GFA, A–E). ─────────────────
        private double _ssdThresholdA = 800.0;
        /// <summary>
        /// The defaults rise strictly from A to E: 800, 1200, 1600, 2200, 3000.
        /// </summary>
        private double _ssdThresholdB = 1200.0;
        private double _ssdThresholdC = 1600.0;
        private double _ssdThresholdD = 2200.0;
        private double _ssdThresholdE = 3000.0;

        // ─── Area Results page (surfaces the server GfaContext reconciliation) ───
        private GfaExclusionSummary _gfaExclusions = GfaExclusionSummary.None;
        public ObservableCollection<GfaComponentItem> GfaComponents { get; } = new ObservableCollection<GfaComponentItem>();

        // Project-level top carbon hotspots for the current base calculation.
        private string _topHotspotText = "-";
        private string _topHotspotCategory = "-";
        private string _rightSizingSummary = string.Empty;
        private Dictionary<string, RightSizingElementResult> _rightSizingByUniqueId = new Dictionary<string, RightSizingElementResult>();
        private bool _isHeatmapEnabled = true;
        private int _selectedHeatmapIndex = 0;
        private bool _isHeatmapApplied = false;
        private bool _setupBannerDismissed = false;
        private string _categorySearchText = "";
        private bool _syncWithRevitSelection = false;
        private int _activeTabIndex = 0;
        public ObservableCollection<CarbonHotspotItem> CarbonHotspots { get; } = new ObservableCollection<CarbonHotspotItem>();
        public double MaxStructuralCrValue { get; private set; } = 1.0;
        public double MaxCarbonByMaterialValue { get; private set; } = 1.0;
        public double MaxMaterialByMaterialValue { get; private set; } = 1.0;
        private int _carbonViewMode = 0;
        private int _materialViewMode = 0;
        private bool _useAutoPricingMode = true;

        public BreakdownDetailState<CategoryBreakdownViewModel> BreakdownDetail { get; } = new();

        public ObservableCollection<BrasaVan.WPF.Views.SectionToggle> ReportSections { get; } = new();

        // ─── Report export (item 8) — user-selectable executive sections ───
        private int _reportPresetIndex = 3; // All sections
        private string _reportLogoPath = "No logo selected";
        private int _reportPaperIndex = 0; // 0=A4 1=A3 2=Letter 3=Legal 4=Tabloid
        private bool _reportOpenWhenDone = true;
        private string _reportProjectNumber = string.Empty;
        private int _reportClassificationIndex = 0; // 0 none,1 Internal,2 Confidential,3 Restricted,4 Public
        private string _reportProgressText = string.Empty;

        // ─── Report grouping: section toggles partitioned by Group ───
        // Mirrors BrasaVan.Reporting.Contracts.ReportSectionGroup. Recomputed in
        // RebuildReportSectionPreviewText. Tabs use Data + Lifecycle: Lifecycle bundles
        // the user-selectable per-phase sections AND the per-phase charts (single preview model).

        public ObservableCollection<ReportSectionGroup> ReportSectionGroups { get; } = new();

        // Structural design configuration — user-set from STR Config when standards require files not in the Revit model
        // (e.g. Eurocode 5 / 8 for timber, masonry, seismic).
        private double _deadLoadFactor = 1.35;

        /// <summary>
        /// 1.35 for dead load and 1.5 for live and wind are the EN 1990 recommended partial
        /// factors. New load combinations copy these values when added.
        /// </summary>
        private double _liveLoadFactor = 1.5;
        private double _windLoadFactor = 1.5;
        private double _defaultLiveLoad = 2.0;
        private string _selectedBuildingType = "Residential";
        private double _maxBaySpan = 7.0;
        /// <summary>
        /// γ_M0 1.0 is the EN 1993-1-1 recommended value.
        /// </summary>
        private double _steelGammaM0 = 1.0;

        // User act of choice, persisted in app settings: Auto/IS-annex recommends
        // EN 1990 NDP values plus annex for the project location, EN mode uses EN 1990 NDP values with EN annex,
        // DEFAULT records actual Eurocode NDP values (α_cc 0.85) with IS annex, EN for reference.
        // "DEFAULT (α_cc 0.85, otherwise EN)" is Eurocode reality, not a project punishment.
        public IReadOnlyList<KeyValuePair<string, string>> NationalAnnexOptions { get; } =
            new List<KeyValuePair<string, string>>
            {
                new("DEFAULT", "Default (α_cc 0.85, otherwise EN recommended)"),
                new("EN", "EN recommended values (α_cc 1.0)"),
                new("IS", "Iceland (no Icelandic annex values available: α_cc 0.85)")
            };
        private string _nationalAnnex = "DEFAULT";

        // EN 1995-1-1 §2.3.1.3 / factsheet §7.6: service class derates timber f_d = k_mod·f_k/γ_M and
        // E = k_def·E_mean. "Not stated" engages the factsheet fallback to the *least* favourable class
        // (class 3) — the worst option for design safety and sustainability alike — and the solver
        // surfaces it as an assumption line so the report can never imply the class was made up
        // to improve a result.
        public IReadOnlyList<KeyValuePair<int, string>> TimberServiceClassOptions { get; } =
            new List<KeyValuePair<int, string>>
            {
                new(0, "Not stated (class 3 assumed)"),
                new(1, "1: heated, indoors"),
                new(2, "2: covered, unheated"),
                new(3, "3: exposed to weather")
            };
        /// <summary>
        /// α_cc 0.85 matches the "DEFAULT" annex selected above. The EN option would imply 1.0
        /// instead.
        /// </summary>
        private double _concreteAlphaCc = 0.85;
        private double _concreteGammaC = 1.5;
        private double _fallbackSteelYield = 355.0;
        private double _fallbackConcreteStrength = 30.0;
        private double _concreteRebarYield = 500.0;
        /// <summary>
        /// γ_c 1.5 for concrete and γ_s 1.15 for reinforcement are the EN 1992-1-1 recommended
        /// values.
        /// </summary>
        private double _concreteGammaS = 1.15;

        // EN 1992-1-1 §9.2.1.1 / factsheet §15.2–15.3: minimum longitudinal ratios — 0.2 % for beams,
        // 0.13 % for slabs. Presented as the EC2 limits they come from, not dressed as a design
        // choice. A governed design may legitimately exceed them (shear, capacity).
        private double _concreteRhoMinFrame = 0.002;
        /// <summary>
        /// These are fractions: 0.0013 is 0.13 % and 0.002 is 0.2 %.
        /// </summary>
        private double _concreteRhoMinPlate = 0.0013;

        // Method choices the detailing engine makes but the OPT never carried.
        // Defaults preserve the behaviour the interface has shipped with. Each one is surfaced
        // as an accounted assumption line the moment it departs from the value a reader would
        // otherwise assume; none is labelled "default" or "assumed" in the panel itself.
        private double _slabBottomLayerShare = 0.5;  // ∈ [0,1] fraction of slab steel in bottom
        private double _wallVerticalShare = 0.6;     // ∈ [0,1] vertical ratio, rest horizontal
        /// <summary>
        /// For example, a 3.0 m wall 0.12 m thick has h/t = 25, which sits on the limit. At 0.10 m
        /// thick, h/t = 30 and the ×0.7 reduction applies.
        /// </summary>
        private double _wallSlendernessLimit = 25.0; // h / t above which compression is reduced (×0.7)
        private double _fallbackPlateThickness = 0.2;        // metres, when no layer thickness is recorded
        private double _fallbackConcreteDensity = 2400.0;    // kg/m³, when no layer density is recorded

        // ─── Loads (design combinations + distributed area loads) ───
        public ObservableCollection<LoadComboViewModel> LoadCombinations { get; } = [];

        public ObservableCollection<LoadRowViewModel> AreaLoads { get; } = [];

        // Element ids we have already auto-mapped this session; prevents re-pushing every recalc.
        private readonly HashSet<string> _autoMapTried = new(StringComparer.OrdinalIgnoreCase);

        private string _strExtractState = "idle";
        /// <summary>
        /// CreateAnalyticalModelCommand compares this value exactly against "idle", so any other
        /// spelling or casing leaves it disabled.
        /// </summary>
        private string _strGenerateState = "idle";
        private string _strAnalyseState = "idle";
        public ObservableCollection<string> NonStructuralRows { get; } = new ObservableCollection<string>();
        private string _ratioBasisName = "Self-weight ratio";
        private string _strVisualizeState = "idle";
        private string _strAmState = "idle";
        private string _strProgressMessage = "Ready";
        private bool _strUseCache = true;

        public DashboardViewModel(
            SustainabilityEngineClient sustainabilityEngineClient,
            ElementScanner scanner,
            MarkdownReporter reporter,
            CalculationLogger logger,
            Autodesk.Revit.UI.UIDocument uidoc,
            MaterialDatabase materialDatabase,
            CostDataService costService)
        {
            _sustainabilityEngineClient = sustainabilityEngineClient ?? throw new ArgumentNullException(nameof(sustainabilityEngineClient));
            _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
            _reporter = reporter ?? throw new ArgumentNullException(nameof(reporter));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _uidoc = uidoc ?? throw new ArgumentNullException(nameof(uidoc));

            // Per-project mapping scope key (must not write to the model document; ProjectInformation is stable).
            try
            {
                // Any failure reading the document leaves _projectKey unassigned by this block,
                // and construction continues.
                var doc = _uidoc.Document;
                _projectKey = RevitProjectKey.From(
                    doc?.ProjectInformation?.UniqueId,
                    doc?.Title,
                    doc?.PathName);
            }
            catch (Exception keyEx)
            {
                // No project key → no project scoping. Breadcrumb so a missing scope is diagnosable.
                DalmeZa.DortaRex.Instance.Info("[MappingScope] project key unavailable: " + keyEx.Message);
            }
            // These guards run after the project-key block, so a null database or cost service
            // still throws, but only once the key has been attempted.
            _materialDatabase = materialDatabase ?? throw new ArgumentNullException(nameof(materialDatabase));
            _costService = costService ?? throw new ArgumentNullException(nameof(costService));
            CarbonPrice = CarbonPriceReference.DefaultEurPerTco2;

            // A handler on the shared provider instance keeps this view model reachable for as
            // long as the handler stays attached.
            CurrencyProvider.Instance.PropertyChanged += OnCurrencyProviderChanged;

            // Initialize collections
            CategoryBreakdown = new ObservableCollection<CategoryBreakdownViewModel>();
            FilteredCategoryBreakdown = new ObservableCollection<CategoryBreakdownViewModel>();
            HeatmapLegend = new ObservableCollection<HeatmapLegendItem>();
            CostChartData = new ObservableCollection<CategoryChartItem>();
            CarbonChartData = new ObservableCollection<CategoryChartItem>();
            CarbonByMaterialChartData = new ObservableCollection<CategoryChartItem>();
            MaterialByMaterialChartData = new ObservableCollection<CategoryChartItem>();
            MaterialLegendItems = new ObservableCollection<MaterialSegmentItem>();
            CarbonCategoryLegendItems = new ObservableCollection<MaterialSegmentItem>();
            MaterialCategoryLegendItems = new ObservableCollection<MaterialSegmentItem>();
            EnergyChartData = new ObservableCollection<CategoryChartItem>();
            StructuralCategoryChartData = new ObservableCollection<CategoryChartItem>();
            CapacityUtilizationChartData = new ObservableCollection<CapacityUtilizationItem>();
            SafetyCheckRows = new ObservableCollection<SafetyCheckRowItem>();
            // This is the collection's default view, which every binding directly on
            // SafetyCheckRows shares, so this filter applies to all of them.
            SafetyCheckRowsView = System.Windows.Data.CollectionViewSource.GetDefaultView(SafetyCheckRows);
            SafetyCheckRowsView.Filter = SafetyCheckRowsFilter;
            // The "all categories" label is always the first entry, ahead of any real category.
            AvailableCategories = new ObservableCollection<string> { AllCategoriesLabel };
            CalcDetailsViewModel = new CalcDetailsViewModel
            {
                CloseCommand = new RelayCommand(o => ActiveSidePanel = SidePanelMode.None)
            };
            CostBreakdownPieChart = new ObservableCollection<PieChartItem>();
            AvailableClimates = new ObservableCollection<string>();
            ComparisonCostChartData = new ObservableCollection<CategoryComparisonItem>();
            ComparisonBarChartData = new ObservableCollection<SnapshotBarItem>();

            // Init commands
            InitReinforcementCommands();
            DismissSetupBannerCommand = new RelayCommand(o => DismissSetupBanner(o));
            // Selection sync stays disabled until the UI document has an open document.
            SyncSelectionCommand = new RelayCommand(p => ApplySyncSelection(), p => _uidoc?.Document != null);
            // Accept the suggested per-element structural capacity ratios (write-back).
            WriteCapacityRatiosCommand = new RelayCommand(p => WriteCapacityRatios(), p => CanWriteCapacityRatios);
            // Only string parameters can drill into a grade; anything else disables the command.
            DrillIntoGradeCommand = new RelayCommand(p => DrillGrade(p), p => p is string);
            DrillIntoHeatMapCommand = new RelayCommand(p => GoToCarbon(p));
            // This resets the filter and reapplies it in one step, because setting SafetyFilter
            // alone does not re-filter the rows here.
            ClearGradeFilterCommand = new RelayCommand(p => { StressFilter = SafetyStressFilter.All; ApplySafetyFilter(); });
            CalculateCommand = new RelayCommand(p => Calculate(), p => CanCalculate);
            // Cancel is only enabled while a calculation is running, and Export only while none is
            // running and at least one breakdown row exists.
            CancelCommand = new RelayCommand(p => Cancel(), p => _isCalculating);
            ExportCommand = new RelayCommand(p => _ = ExportAsync(), p => _isCalculating == false && CategoryBreakdown.Count > 0);
            // Details slide-in
            CloseBreakdownDetailCommand = new RelayCommand(p => BreakdownDetail.Close(), p => BreakdownDetail.IsOpen);
            // This handler fires on any BreakdownDetail property change, not only row changes, so
            // the export flag and all six heading properties are refreshed on every transition.
            BreakdownDetail.PropertyChanged += (_, _) =>
            {
                CanExportBreakdown = BreakdownDetail.Selected?.Elements.Count > 0;
                // Subtitle + middle-tile labels are composed from the opened per-category state
                // (Phase 3); re-fire on every transition so they track the sub-window's selection.
                OnPropertyChanged(nameof(BreakdownCategoryHeading));
                OnPropertyChanged(nameof(BreakdownCategoryName));
                OnPropertyChanged(nameof(BreakdownCategoryCo2));
                OnPropertyChanged(nameof(BreakdownCategoryCost));
                OnPropertyChanged(nameof(BreakdownCategoryElementCount));
                OnPropertyChanged(nameof(BreakdownCategoryGfa));
            };
            ShowBreakdownElementCommand = new RelayCommand(p =>
            {
                // Non-string parameters are ignored rather than throwing.
                if (p is string id) ShowBreakdownElementLikeRevitSelection(id);
            });
            // The row-count gate mirrors the CanExportBreakdown flag updated above.
            ExportBreakdownCsvCommand = new RelayCommand(p => ExportBreakdownCsv(), p => BreakdownDetail.Selected?.Elements.Count > 0);

            // Hlidrennt v6.5 HMS Excel workbook export

            ExportHmsWorkbookCommand = new RelayCommand(p => _ = ExportHmsWorkbookAsync(), p => CanCalculate);

            // Heatmap (item 1) — apply / clear the Geometry colour override
            ApplyHeatmapCommand = new RelayCommand(p => ApplySelectedHeatmap(), p => SelectedHeatmapIndex is 2 or 3 || (SelectedHeatmapIndex == 0 && CategoryBreakdown.Count > 0));
            ClearHeatmapCommand = new RelayCommand(p => ClearHeatmap(), p => _isHeatmapApplied);

            // Calculation log
            ViewLogCommand = new RelayCommand(p => ViewCalculationLog());
            ExportLogCommand = new RelayCommand(p => ExportLog());

            // Cost integration
            DownloadTemplateCommand = new RelayCommand(p => DownloadTemplate());
            UploadDatabaseCommand = new RelayCommand(p => UploadDatabase());
            ExportCostTemplateCommand = new RelayCommand(p => ExportCostTemplate());
            ImportCostDataCommand = new RelayCommand(p => ImportCostData());
            ResetCostsCommand = new RelayCommand(p => ResetCostsToDefaults());
            ResetSsdThresholdsCommand = new RelayCommand(p => ResetSsdThresholds(p));

            // Comparison (item 6) — chart-display snapshots
            SaveSnapshotCommand = new RelayCommand(p => SaveSnapshot(), p => CategoryBreakdown.Count > 0);

            // Comparison (item 6) — .OPT file comparison
            AddSnapshotCommand = new RelayCommand(p => AddSnapshot(), p => _optFileService.ValidateOptFile(_optFileService.SelectedOptFilePath) && _uidoc?.Document != null);
            ClearComparisonCommand = new RelayCommand(p => ClearComparison());
            ExportComparisonReportCommand = new RelayCommand(p => ExportComparisonReport());
            SetBaselineCommand = new RelayCommand(p => SetBaselineBar(p));
            NavigateToConfigCommand = new RelayCommand(p => NavigateToConfigRequested?.Invoke());
            OpenMaterialResultsCommand = new RelayCommand(p => ViewFullResults(p));
            ExportReportCommand = new RelayCommand(p => ShowReportExportDialogAndExportAsync());
            PickReportLogoCommand = new RelayCommand(p => PickReportLogo());
            ToggleAllReportSectionsCommand = new RelayCommand(p => ToggleAllReportSections());
            InitReportPanel();

            // Initialization
            ProjectName = "BrasaVan - Cost & Carbon Calculator";
            ProgressMessage = "Ready to scan";
            UpdateDatabaseStatus();
            InitializeRegions();
            InitializeMaterialSources();
            UpdateMaterialSourceInfo();

            // This must stay ahead of anything that evaluates AddSnapshotCommand's predicate,
            // because that predicate dereferences this service.
            _optFileService = new OptFileService();
            _comparisonService = new ComparisonService();

            // Restore last-used settings (source mode, source, region, toggles) from disk.
            LoadPrefs();

            // Location proposal (item 4): propose from the project's own location (Revit inputs or Data Entry) when the user has not chosen a region.
            ProposeRegionFromProject();
            RefreshProjectLocation();

            // This runs after LoadPrefs, so the curve is drawn from whatever penalty values the
            // prefs set.
            RebuildPenaltyCurve();

            // Cost price feed refresh
            RefreshPriceFeedCommand = new RelayCommand(
                p => _ = LoadPriceFeedAsync(),
                p => !_isPriceFeedLoading);

            // Fetch the live CO₂ EC3/factor stock in the background (status bar shows "Live (updated …)", or "Offline" if unreachable);
            // only the live stock is merged, the fetch never masks an error.
            _ = Task.Run(async () => await _materialDatabase.TryRefreshLiveAsync());

            // ── Structural Analysis (STR) commands and state ──
            // Struct extract/generate/analyse state + STR commands (visualize/AM retired: analysis is Revit-native).
            RunStrAnalysisCommand = new RelayCommand(p => _ = RunStrAnalysisAsync(), p => CanRunStrAnalysis(p));
            // The layer & property dataset is produced by Analyze at no extra cost, so there is
            // no extract step any more. The canvas is exported only on an explicit click.
            CreateAnalyticalModelCommand = new RelayCommand(p => _ = CreateAnalyticalModelAsync(), p => StrGenerateState == "idle");

            // This flips the cache setting in place; the next analysis run sees the new value.
            ToggleStrCacheCommand = new RelayCommand(_ => StrUseCache = !StrUseCache);
            StrProgressMessage = "Ready";

            RefreshStrStates();

            // ── Loads (design combinations + area loads) ──
            SaveLoadsConfigCommand = new RelayCommand(_ => SaveLoadsConfig());
            // Order matters here. The defaults are reloaded first, ratios are recomputed from
            // them, and only then is the preview rebuilt from the fresh ratios.
            ResetLoadsConfigCommand = new RelayCommand(_ => { LoadLoadsConfig(); CalculateStrengthRatios(); RebuildLoadReportPreview(); StrProgressMessage = "Loads reset to defaults"; });
            // A new combo is seeded from the current global factors, not from an existing combo.
            // The name uses the count before the add, so with two combos the new one is "Combo 3".
            // Names are not checked for uniqueness: remove one of three and the next add is again
            // "Combo 3".
            AddLoadComboCommand = new RelayCommand(_ => { LoadCombinations.Add(new LoadComboViewModel { Name = $"Combo {LoadCombinations.Count + 1}", DeadLoadFactor = DeadLoadFactor, LiveLoadFactor = LiveLoadFactor, WindLoadFactor = WindLoadFactor }); CalculateStrengthRatios(); });
            // At least one load combination always remains. Removing the last one is ignored, and
            // non-combo parameters do nothing.
            RemoveLoadComboCommand = new RelayCommand(p => { if (p is LoadComboViewModel c && LoadCombinations.Count > 1) { LoadCombinations.Remove(c); CalculateStrengthRatios(); } });
            AddAreaLoadCommand = new RelayCommand(_ => AreaLoads.Add(new LoadRowViewModel { SlabElementName = "Roof", LoadGroup = "Live" }));
            RemoveAreaLoadCommand = new RelayCommand(p => { if (p is LoadRowViewModel r) AreaLoads.Remove(r); });
            // This runs after the load commands exist, so the initial combos and area loads are in
            // place before the view binds.
            LoadLoadsConfig();

            // Chatbot. Seed a reporter identity so the panel's reporter card is populated as
            // soon as it opens; the opt-in note makes it explicit the user chooses to send.
            ToggleAiPanelCommand = new RelayCommand(_ => { AiPanelOpen = !AiPanelOpen; if (AiPanelOpen) AiChatViewModel.EnsureReporterIdentity(); });
            // Expanding the nav hides the global details, and showing the details (next line)
            // collapses the nav, so the two are kept mutually exclusive from either side.
            ToggleNavCommand = new RelayCommand(_ => { IsNavCollapsed = !IsNavCollapsed; if (!IsNavCollapsed) { IsDashboardHidden = false; AiChatViewModel.ShowMessagesCommand.Execute(null); } });
            ToggleDashboardCommand = new RelayCommand(_ => { IsDashboardHidden = !IsDashboardHidden; if (IsDashboardHidden) IsNavCollapsed = true; });

            // Carbon-trio sub-tile view mode (preview switch, no recompute)
            SetCarbonViewModeCommand = new RelayCommand(p => { if (p is string s && int.TryParse(s, out var i)) CarbonViewMode = i; });
            SetMaterialViewModeCommand = new RelayCommand(p => { if (p is string s && int.TryParse(s, out var i)) MaterialViewMode = i; });

            // Critical-element DataGrid SelectionChanged → select in Revit (item 2)
            InitSelectCriticalElementCommand();
            InitSafetyCheckCommands();

            // BaseClient holds the home URL + X-Api-Key. Empty key (e.g. debug env) leaves
            // the chat in a disconnected state; it won't try to talk to home then.
            var apiKey = _sustainabilityEngineClient?.ApiKey;
            // Without a key, neither the chat client nor the ticket client is created, so the
            // assistant stays disconnected.
            if (!string.IsNullOrEmpty(apiKey))
            {
                // The chat client reuses the engine client's API key rather than holding its own.
                AiChatViewModel.SetClient(new BrasaVan.AI.Core.ClaudeStreamingClient(
                    apiKey,
                    "claude-sonnet-5-5",
                    _sustainabilityEngineClient?.BaseUrl ?? "https://sustainability-api.example"));
                // The engine's BaseUrl is preferred, and the fixed URL is used only when that is
                // null.
                var ticketBaseUrl = _sustainabilityEngineClient?.BaseUrl ?? "https://sustainability-api.example";
                AiChatViewModel.SetTicketClient(new BrasaVan.AI.Core.TicketApiClient(apiKey, ticketBaseUrl));
            }
            var prefs = BrasaVan.Revit.Survey.SurveyPrefs.Load();
            // This is set even when no API key exists, so the reporter card can show identity
            // while the chat is disconnected.
            AiChatViewModel.SetReporterIdentity(prefs.Email, prefs.Name); // may be empty until the survey runs

            WatchModelMaterialChanges();
            AnalysisCompleted += ForwardAnalysisResultToAi;
            // A static lambda captures nothing from this instance, so the delegate holds no
            // reference back to the view model.
            AiChatViewModel.RatingThresholds = static () => (IReadOnlyList<double>)SSDResult.DefaultRatingThresholds;

            // CarbonMappingService (url → company → built-in); uploader queues user mapping-choice events
            _carbonMappingService = new CarbonMappingService(null, _costService);
            // A browser pick on the mapping page stamps its class price in this same table.
            BrasaVan.Sustainability.Services.TypeCostPricer.Library = _costService;
            // This is loaded before the Changed handler below is attached, so anything Load might
            // raise reaches neither the uploader nor the pending count.
            _carbonMappingService.Load();
            // The share flag is read through the closure on each use, so flipping
            // _shareMappingCorrections later takes effect without rebuilding the uploader.
            _materialEventUploader = new MaterialEventUploader(
                _sustainabilityEngineClient,
                () => _shareMappingCorrections,
                null);
            // MappingViewModel is not assigned until further down, so a change raised before then
            // is still queued for upload but has no pending counter to bump. That is why the null
            // check is needed.
            _carbonMappingService.Changed += change =>
            {
                _materialEventUploader.Enqueue(change, ExtractRegionCode(SelectedRegion));
                if (MappingViewModel is not null) MappingViewModel.PendingChangeCount++;
            };
            // This is not awaited. The constructor carries on while queued events flush.
            _materialEventUploader.FlushAsync();
            _instanceOverrideService = new InstanceMaterialOverrideService();
            _instanceOverrideService.Load();
            _layerOverrideService = new LayerMaterialOverrideService();
            _layerOverrideService.Load();
            MappingViewModel = new MaterialMappingViewModel(
                _carbonMappingService, _instanceOverrideService, _layerOverrideService);
            MappingViewModel.LoadFromService();
            WatchMappingChanges();
            // BusyNotice may be raised off the UI thread, so the banner update is marshalled
            // through the dispatcher. Invoke blocks the raising thread until the UI has run it.
            // With no Application.Current, the message is dropped.
            _sustainabilityEngineClient.BusyNotice += message =>
                System.Windows.Application.Current?.Dispatcher.Invoke(() => StrBusyBanner = message);
            AiChatViewModel.SetMappingImprovementHost(new RevitMappingImprovementHost(
                MappingViewModel, _carbonMappingService,
                FindCarbonAlternativesAsync, FindCostAlternativesAsync, _layerOverrideService));

            // Data lives in MaterialMappingPage. Export / Import / Recalculate dispatch here.
            MappingViewModel.RequestExportDataSources = include => RunMappingDataSourceActionAsync(() => _ = ExportDataSourcesAsync(include));
            MappingViewModel.RequestExportMappings = () => RunMappingDataSourceActionAsync(() => _ = ExportMappingAsync());
            MappingViewModel.RequestScanElements = EnsureElementsAsync;
            MappingViewModel.RequestRecalculate = CalculateAsync;
            MappingViewModel.RequestAlternatives = ResolveAlternativesAsync;
            // Auto-map searches the material databases: the engine's material match and the cost feed.
            // The rows in scope are reset first, so a row neither answers falls back to its class
            // estimate, even where a record was picked before.
            MappingViewModel.RequestAutoMap = ProcessUnmappedMaterialsAsync;
            MappingViewModel.RequestCostProducts = LoadAllCostProductsAsync;
            // #67: AI batch match only; no deterministic fallback on the trigger path.
            MappingViewModel.RequestAIBatchMap = (rows) => BatchMapWithAiAsync(rows);
        }

        /// <summary>
        /// Where EC3 is attributed, so the per-region split needs two clients and two
        /// sources rather than one and an "EC3" literal. The name match is case-insensitive
        /// and exact: this is a closed list and the grid splits on the point-in-time cost price, so a
        /// renamed source must break loudly (empty match) rather than through an open-ended
        /// contains-match silently double-counting EC3.
        /// </summary>
        private static List<Ec3Client> Ec3ClientsFor(string selectedDb, string regionCode, CalculationLogger logger)
        {
            // Same client construction the calc uses.
            var all = MaterialDatabaseFactory.GetAllApiClients(logger, regionCode: regionCode)
                .OfType<Ec3Client>().ToList();
            // Null, blank or any value starting with "Combined" (any case) selects every EC3
            // client. Anything else is treated as exact source names, so an unmatched name yields
            // an empty list rather than a fallback.
            if (string.IsNullOrWhiteSpace(selectedDb) || selectedDb.StartsWith("Combined", StringComparison.OrdinalIgnoreCase)) return all;
            // The "Custom: " prefix is exactly 8 characters, so the slice keeps only the
            // pipe-separated names. For example, "Custom: A|B" gives ["A","B"], and "Custom: A||"
            // gives ["A"] because empty entries are dropped.
            string[] names = selectedDb.StartsWith("Custom: ", StringComparison.OrdinalIgnoreCase)
                ? [.. selectedDb[8..].Split('|', StringSplitOptions.RemoveEmptyEntries)]
                : [selectedDb];
            // The comparison is whole-name and case-insensitive against DatabaseName. "ec3 nordic"
            // matches "EC3 Nordic", but "EC3" alone does not match it.
            return [.. all.Where(c => names.Contains(c.DatabaseName, StringComparer.OrdinalIgnoreCase))];
        }
    }
}
