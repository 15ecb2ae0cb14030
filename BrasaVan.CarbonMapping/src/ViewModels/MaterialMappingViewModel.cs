/*
 * Drives a material mapping grid built on one collection of family and instance mapping rows, with
 * a filtered default view over it and commands that hand most work to host-set Request delegates.
 * Any change to the row collection raises notifications for counts, chip texts and volumes, and
 * clears the cached header totals and type coverage. Row check boxes feed a tri-state select-all
 * over the visible rows. Checked rows drive batch lookup, alternatives, reset and the dual-source
 * browser. The browser gets cost products and EPDs for a resolved carbon database, and its Applied
 * callback applies the pick, stamps the class cost and closes the panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Matching;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.Sustainability.Services;
namespace BrasaVan.CarbonMapping.ViewModels { public partial class MaterialMappingViewModel : INotifyPropertyChanged {
        private readonly CarbonMappingService _service;
        private readonly InstanceMaterialOverrideService _instanceService;
        private readonly LayerMaterialOverrideService _layerService;
        /// <summary>
        /// The export command reads a null value here as "no scan has run yet" and scans the model
        /// before exporting.
        /// </summary>
        private HashSet<string> _activeKeys;
        private bool _showMappingDetails;
        private bool _expandAllDetails;
        /// <summary>
        /// Set while many row checks change at once, so OnRowSelectionChanged does not raise
        /// SelectAllChecked once per row; the bulk code raises it a single time afterwards.
        /// </summary>
        private bool _suppressSelectAllSync;
        /// <summary>
        /// The default view of UnifiedRows, filtered through ApplyFilter; FilteredSelectableRows
        /// and SelectAllChecked see only rows that pass this filter.
        /// </summary>
        private readonly ICollectionView _rowsView;
        private string _filterText;
        private bool _showOnlyNoEci;
        private bool _showOnlyNoCost;
        /// <summary>
        /// Lazily built caches; the row-collection handler resets both to null so they are rebuilt
        /// from the current rows.
        /// </summary>
        private List<CategoryTotalItem> _headerTotals;
        private ElementTypeCoverage _typeCoverage;
        private int _compDatabase;
        private int _compOverride;
        private int _compEstimate;
        private int _compNoMatch;
        private bool _showOnlyInstances;
        /// <summary>
        /// Matches the starting values of _categoryFilter and _dataSourceFilter, so no category or
        /// source filter is active at first.
        /// </summary>
        public const string AllFilterOption = "(All)";
        private ICommand _toggleAllGroupsCommand;
        private int _mappingsChangedSinceCalculation;
        private bool _scanStepDone;
        private bool _aiMapStepDone;
        private bool _applyStepDone;
        private bool _headerRefreshQueued;
        private bool _isRecalculating;
        private string _selectedDatabase;
        /// <summary>
        /// BuildCarbonDatabaseList adds this name when a custom database is loaded, or as the only
        /// entry when nothing else is available.
        /// </summary>
        public const string CustomValuesName = "My Custom Values";
        public const string AllTickedOption = "All ticked databases";
        private bool _excludeCustomValues;
        private bool _suppressChecklistSync;
        private IMappingRow _selectedRow;
        private CarbonDatabaseBrowserViewModel _browser;
        private DualSourceBrowserViewModel _dualBrowser;
        private bool _isBrowserOpen;
        private MaterialDatabase _customDb;
        public const string CombinedDatabaseOption = "Combined (All Databases)";
        private bool _isAutoMapping;
        private bool _isScanningElements;
        private string _busyMessage;
        private string _statusText;
        private bool _isExportingDataSources;
        private InstanceMappingRow _selectedInstanceRow;
        /// <summary>
        /// Host-supplied callbacks; several command CanExecute checks test them for null, so the
        /// matching buttons stay disabled until the host assigns them.
        /// </summary>
        private Func<Task<IEnumerable<ElementData>>> _requestScanElements;
        private Func<IEnumerable<CarbonMaterialMapping>, Task<IEnumerable<CarbonMaterialMapping>>> _requestAutoMap;
        private Func<IEnumerable<CarbonMaterialMapping>, Task<IEnumerable<CarbonMaterialMapping>>> _requestAIBatchMap;
        private Func<IEnumerable<CarbonMaterialMapping>, Task<IReadOnlyDictionary<string, MappingAlternativesEntry>>> _requestAlternatives;
        private Action _requestApplyToModel;
        private Action _requestColorByInstanceMaterial;
        private Func<Task> _requestRecalculate;
        private Action _requestApplyInstanceToModel;
        private ICommand _acceptAllOffersCommand;
        private string _categoryFilter = "(All)";
        private string _dataSourceFilter = "(All)";
        public ObservableCollection<string> AvailableCategories { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> AvailableDataSources { get; } = new ObservableCollection<string>();
        public ObservableCollection<FilterToken> ActiveFilterTokens { get; } = new ObservableCollection<FilterToken>();
        public ObservableCollection<FilterChoice> CategoryChoices { get; } = new ObservableCollection<FilterChoice>();
        public ObservableCollection<FilterChoice> SourceChoices { get; } = new ObservableCollection<FilterChoice>();
        public ObservableCollection<FilterChoice> NeedsChoices { get; } = new ObservableCollection<FilterChoice>();
        public ObservableCollection<CategoryTotalItem> CategoryTotals { get; } = new ObservableCollection<CategoryTotalItem>();
        private bool _showCategoryTotals = true;
        /// <summary>
        /// Group keys are compared case-insensitively, so "Walls" and "walls" count as one group.
        /// </summary>
        private readonly HashSet<string> _expandedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public ObservableCollection<DatabaseSelectionItem> DatabaseChecklist { get; } = new ObservableCollection<DatabaseSelectionItem>();
        private List<BrasaVan.Sustainability.Interfaces.IMaterialDatabaseClient> _apiClients = new List<BrasaVan.Sustainability.Interfaces.IMaterialDatabaseClient>();
        public ObservableCollection<InstanceMappingRow> InstanceRows { get; } = new ObservableCollection<InstanceMappingRow>();
        public ICommand ToggleInstanceSectionCommand { get; } = new RelayCommand(_ => { });
        /// <summary>
        /// Per-key tuples of carbon mass and ECI, with keys matched case-insensitively.
        /// </summary>
        private Dictionary<string, (double kg, double eci)> _analysedTypeCarbon = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, (double kg, double eci)> _analysedLayerCarbon = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        private readonly BrasaVan.Sustainability.Services.AssemblyLibraryService _assemblyLibrary = new BrasaVan.Sustainability.Services.AssemblyLibraryService();
        /// <summary>
        /// Starts as an empty dictionary rather than null, so lookups work before any alternatives
        /// have been fetched.
        /// </summary>
        private IReadOnlyDictionary<string, MappingAlternativesEntry> _offers =
            new Dictionary<string, MappingAlternativesEntry>();
        public MaterialMappingViewModel(CarbonMappingService service, InstanceMaterialOverrideService instanceService = null, LayerMaterialOverrideService layerService = null)
        {
            // Only the mapping service is required; the instance and layer override services may
            // be null.
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _instanceService = instanceService;
            _layerService = layerService;
            // Reacts only to the symbol, rate or current-currency changes and refreshes every row,
            // so displayed costs are recomputed in the new currency.
            CurrencyProvider.Instance.PropertyChanged += (_, e) => { if (e.PropertyName == "Symbol" || e.PropertyName == "ExchangeRate" || e.PropertyName == "Current") { OnPropertyChanged("CurrencySymbol"); OnPropertyChanged("CostHeaderText"); foreach (IMappingRow r in UnifiedRows) r.RefreshAll(); } };
            UnifiedRows = new ObservableCollection<IMappingRow>();
            // Each add, remove or reset of rows re-raises every derived count and chip text, drops
            // the caches and makes WPF re-query command CanExecute states.
            UnifiedRows.CollectionChanged += (_, __) => { OnPropertyChanged("HasRows"); OnPropertyChanged("ShowEmptyState"); OnPropertyChanged("UnmappedRowCount"); OnPropertyChanged("UnmappedChipText"); OnPropertyChanged("NoEciRowCount"); OnPropertyChanged("NoCostRowCount"); OnPropertyChanged("NoEciChipText"); OnPropertyChanged("NoCostChipText"); OnPropertyChanged("TotalVolumeM3"); OnPropertyChanged("EstimateInstanceCount"); _headerTotals = null; _typeCoverage = null; OnPropertyChanged("EstimateVolumeM3"); OnPropertyChanged("EstimateVolumePercent"); OnPropertyChanged("EstimateVolumeChipText"); OnPropertyChanged("PriceCoverageText"); OnPropertyChanged("PricedVolumePercent"); NotifyCompositionChanged(); CommandManager.InvalidateRequerySuggested(); };
            // Setting the filter on the default view means any grid bound to UnifiedRows shows
            // only rows that ApplyFilter accepts.
            _rowsView = CollectionViewSource.GetDefaultView(UnifiedRows); _rowsView.Filter = obj => ApplyFilter(obj as IMappingRow);
            ColumnFilters = BuildColumnFilters();
            ToggleInstancesOnlyCommand = new RelayCommand(_ => ShowOnlyInstances = !ShowOnlyInstances);
            ApplyCategoryGrouping();
            // Changing any filter flag or filter choice rebuilds the filter menus, and a new
            // FilterCountText is forwarded as HeaderCountText.
            PropertyChanged += (_, e) => { switch (e.PropertyName) { case "ShowOnlyNoEci": case "ShowOnlyNoCost": case "ShowOnlyInstances": case "CategoryFilter": case "DataSourceFilter": RefreshFilterMenus(); break; case "FilterCountText": OnPropertyChanged("HeaderCountText"); break; } };
            AvailableDatabases = new ObservableCollection<string>();
            // Auto-map, refresh, AI batch map and scan are all disabled while auto-mapping or
            // scanning, so these long operations never run at the same time.
            AutoMapCommand = new RelayCommand(async _ => await AutoMapAsync(), _ => !IsAutoMapping && !IsScanningElements);
            RefreshOutdatedCommand = new RelayCommand(async _ => await RefreshOutdatedAsync(), _ => HasOutdated && !IsAutoMapping && !IsScanningElements);
            AIBatchMapCommand = new RelayCommand(async _ => await AIBatchMapAsync(), _ => !IsAutoMapping && !IsScanningElements && RequestAIBatchMap != null);
            SaveAllCommand = new RelayCommand(_ => SaveAll(), _ => UnifiedRows.Count > 0);
            ToggleCategoryTotalsCommand = new RelayCommand(_ => ShowCategoryTotals = !ShowCategoryTotals);
            SelectAllDatabasesCommand = new RelayCommand(_ => SetAllDatabasesChecked(true));
            SelectOneDatabaseCommand = new RelayCommand(_ => SetAllDatabasesChecked(false));
            // With no scan done yet and a scan requester set, the model is scanned first so the
            // export has current rows.
            ExportMappingsCommand = new RelayCommand(async _ => { DortaRex.Instance.Info("User clicked EXPORT MAPPINGS"); if (_activeKeys == null && RequestScanElements != null) { DortaRex.Instance.Info("[MaterialMapping] Export requested before a scan: scanning the model first"); await ScanElementsAsync(); } if (RequestExportMappings != null) await RequestExportMappings(); }, _ => UnifiedRows.Count > 0 && RequestExportMappings != null);
            // The parameter "refresh" passes true to the export; the busy flag is reset in
            // finally, so the button becomes usable again even if the export throws.
            ExportDataSourcesCommand = new RelayCommand(async p => { DortaRex.Instance.Info((p as string) == "refresh" ? "User clicked EXPORT DATA SOURCES (ask EC3 again)" : "User clicked EXPORT DATA SOURCES"); IsExportingDataSources = true; try { if (RequestExportDataSources != null) await RequestExportDataSources((p as string) == "refresh"); } finally { IsExportingDataSources = false; } }, a => RequestExportDataSources != null && !IsAutoMapping && !IsExportingDataSources);
            DownloadCustomDbTemplateCommand = new RelayCommand(_ => { DortaRex.Instance.Info("User clicked DOWNLOAD CUSTOM DB TEMPLATE"); RequestDownloadCustomDbTemplate?.Invoke(); });
            UploadCustomDbCommand = new RelayCommand(_ => { DortaRex.Instance.Info("User clicked UPLOAD CUSTOM DB"); RequestUploadCustomDb?.Invoke(); });
            ScanCommand = new RelayCommand(async _ => await ScanElementsAsync(), _ => !IsScanningElements && !IsAutoMapping);
            CloseBrowserCommand = new RelayCommand(_ => { DortaRex.Instance.Info("User closed material browser"); IsBrowserOpen = false; });
            ColorByMaterialCommand = new RelayCommand(_ => { DortaRex.Instance.Info("User clicked COLOR BY MATERIAL"); RequestColorByInstanceMaterial?.Invoke(); }, _ => UnifiedRows.Count > 0 && RequestColorByInstanceMaterial != null);
            ApplyInstanceToModelCommand = new RelayCommand(_ => { DortaRex.Instance.Info("User clicked APPLY INSTANCE OVERRIDES TO MODEL"); RequestApplyInstanceToModel?.Invoke(); }, _ => UnifiedRows.OfType<InstanceMappingRow>().Any() && RequestApplyInstanceToModel != null);
            // Both model-apply requesters run when set, so type and instance overrides are written
            // in one click before the step is marked done.
            ApplyToModelCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info(string.Format("User clicked APPLY TO MODEL - {0} mapping rows", UnifiedRows.Count));
                RequestApplyToModel?.Invoke();
                RequestApplyInstanceToModel?.Invoke();
                // Apply = the review is done: collapse the groups back to their
                // summaries instead of leaving every instance row open.
                CollapseAllGroups();
                ApplyStepDone = true;
            }, _ => HasRows && (RequestApplyToModel != null || RequestApplyInstanceToModel != null));
            // Batch lookup and alternatives act on every checked row, including rows hidden by the
            // current filter.
            BatchLookupCommand = new RelayCommand(async _ => await BatchLookupCheckedAsync(),
                _ => CheckedRows.Count >= 1 && !IsAutoMapping && !IsScanningElements);
            FindAlternativesCommand = new RelayCommand(async _ => await FindAlternativesCheckedAsync(),
                _ => CheckedRows.Count >= 1 && RequestAlternatives != null && !IsAutoMapping && !IsScanningElements);
            // Enabled for zero or one checked row: one row seeds the browser with that row, zero
            // opens it unseeded.
            BrowseCheckedCommand = new RelayCommand(_ => { DortaRex.Instance.Info(string.Format("User clicked BROWSE - {0} rows checked", CheckedRows.Count)); OpenBrowserForCheckedSelection(); }, _ => CheckedRows.Count <= 1);
            ResetCheckedCommand = new RelayCommand(_ => { DortaRex.Instance.Info(string.Format("User clicked RESET - {0} rows", CheckedRows.Count)); ResetCheckedRows(); }, _ => CheckedRows.Count >= 1);
            ClearCheckedCommand = new RelayCommand(_ => ClearChecked(), _ => HasCheckedRows);
            RecalculateCommand = new RelayCommand(async _ => { DortaRex.Instance.Info("User clicked RECALCULATE (Material Mapping banner)"); await RecalculateAsync(); }, _ => RequestRecalculate != null && !IsRecalculating);
        }
        /// <summary>
        /// Turning details off also clears expand-all, and both flags raise all three properties so
        /// the grid mode stays in step.
        /// </summary>
        public bool ShowMappingDetails { get { return _showMappingDetails; } set { if (_showMappingDetails == value) return; _showMappingDetails = value; if (!value) _expandAllDetails = false; OnPropertyChanged("ShowMappingDetails"); OnPropertyChanged("ExpandAllDetails"); OnPropertyChanged("MappingDetailsMode"); } }
        /// <summary>
        /// Turning expand-all on forces details on, the mirror of the rule in ShowMappingDetails.
        /// </summary>
        public bool ExpandAllDetails { get { return _expandAllDetails; } set { if (_expandAllDetails == value) return; _expandAllDetails = value; if (value) _showMappingDetails = true; OnPropertyChanged("ExpandAllDetails"); OnPropertyChanged("ShowMappingDetails"); OnPropertyChanged("MappingDetailsMode"); } }
        /// <summary>
        /// Details off gives Collapsed; details on with expand-all gives Visible; details on alone
        /// gives VisibleWhenSelected.
        /// </summary>
        public DataGridRowDetailsVisibilityMode MappingDetailsMode { get { return _showMappingDetails ? (_expandAllDetails ? DataGridRowDetailsVisibilityMode.Visible : DataGridRowDetailsVisibilityMode.VisibleWhenSelected) : DataGridRowDetailsVisibilityMode.Collapsed; } }
        public ICommand BatchLookupCommand { get; }
        public ICommand FindAlternativesCommand { get; }
        public ICommand BrowseCheckedCommand { get; }
        public ICommand ResetCheckedCommand { get; }
        /// <summary>
        /// These lists are rebuilt on each access; CheckedRows spans all rows, while
        /// FilteredSelectableRows holds only rows passing the view filter.
        /// </summary>
        private List<FamilyMappingRow> CheckedFamilyRows => UnifiedRows.OfType<FamilyMappingRow>().Where(r => r.IsSelected).ToList();
        private List<IMappingRow> CheckedRows => UnifiedRows.Where(r => r.IsSelected).ToList();
        private List<IMappingRow> FilteredSelectableRows => _rowsView == null ? new List<IMappingRow>() : _rowsView.Cast<object>().OfType<IMappingRow>().ToList();
        /// <summary>
        /// For example, 0 gives "No rows checked", 1 gives "1 row checked" and 7 gives "7 rows
        /// checked".
        /// </summary>
        public string CheckedCountText { get { int n = CheckedRows.Count; return n == 0 ? "No rows checked" : n == 1 ? "1 row checked" : string.Format("{0} rows checked", n); } }
        public bool HasCheckedRows { get { return UnifiedRows.Any(r => r != null && r.IsSelected); } }
        public ICommand ClearCheckedCommand { get; }
        /// <summary>
        /// Clears checks on every row, hidden ones included, unlike the select-all setter, which
        /// touches visible rows only.
        /// </summary>
        private void ClearChecked() { _suppressSelectAllSync = true; try { foreach (IMappingRow r in UnifiedRows) if (r != null) r.IsSelected = false; } finally { _suppressSelectAllSync = false; } OnPropertyChanged("CheckedCountText"); OnPropertyChanged("HasCheckedRows"); OnPropertyChanged("SelectAllChecked"); CommandManager.InvalidateRequerySuggested(); }
        /// <summary>
        /// Tri-state for the header box: with 5 visible rows and 2 checked it returns null
        /// (indeterminate); with all 5 checked, true; with no visible rows, false.
        /// </summary>
        public bool? SelectAllChecked
        {
            get
            {
                List<IMappingRow> visible = FilteredSelectableRows;
                if (visible.Count == 0) return false;
                int sel = visible.Count(r => r.IsSelected);
                if (sel == 0) return false;
                if (sel == visible.Count) return true;
                return null;
            }
            set
            {
                // A null value, as sent when the indeterminate box is clicked, counts as
                // unchecking; rows hidden by the filter keep their state.
                bool want = value == true;
                _suppressSelectAllSync = true;
                try { foreach (IMappingRow r in FilteredSelectableRows) r.IsSelected = want; }
                finally { _suppressSelectAllSync = false; }
                OnPropertyChanged("SelectAllChecked");
                OnPropertyChanged("CheckedCountText");
                OnPropertyChanged("HasCheckedRows");
                CommandManager.InvalidateRequerySuggested();
            }
        }
        /// <summary>
        /// Row checks update the counts and command states, but SelectAllChecked is raised only
        /// outside a bulk change.
        /// </summary>
        public void OnRowSelectionChanged() { OnPropertyChanged("CheckedCountText"); OnPropertyChanged("HasCheckedRows"); if (!_suppressSelectAllSync) OnPropertyChanged("SelectAllChecked"); CommandManager.InvalidateRequerySuggested(); }
        private void OpenBrowserForCheckedSelection()
        {
            List<IMappingRow> checkedRows = CheckedRows;
            OpenDualBrowserAsync(checkedRows.Count == 1 ? checkedRows[0] : null);
        }
        public async Task OpenDualBrowserAsync(IMappingRow row)
        {
            try
            {
                StatusText = "Loading cost products and EPDs…";
                List<CostProductRow> costList = new List<CostProductRow>();
                if (RequestCostProducts != null)
                {
                    // A failing cost feed is only logged, so the browser still opens with the
                    // class-default cost rows.
                    try
                    {
                        IEnumerable<CostProductRow> feed = await RequestCostProducts();
                        if (feed != null) costList.AddRange(feed);
                    }
                    catch (Exception exPrice)
                    {
                        DortaRex.Instance.Warn("[MaterialMapping] Cost feed failed for browser panel: " + exPrice.Message);
                    }
                }
                // Class-default rows are added after any feed rows, so they appear even with no
                // feed.
                costList.AddRange(BuildClassDefaultCostRows());
                // Resolves the starting carbon database: a blank selection uses a fixed default
                // name, a "Custom: " selection becomes AllTickedOption, and a name absent from the
                // list falls back to its first entry. For example, "Custom: X" with only database
                // A ticked gives the list [A], so A is used.
                string activeDbName = string.IsNullOrWhiteSpace(SelectedDatabase) ? "CO2data.fi Nordic" : SelectedDatabase;
                List<string> carbonDbs = BuildCarbonDatabaseList();
                if (activeDbName.StartsWith("Custom: ", StringComparison.OrdinalIgnoreCase)) activeDbName = AllTickedOption;
                if (!carbonDbs.Contains(activeDbName)) activeDbName = carbonDbs.Count > 0 ? carbonDbs[0] : activeDbName;
                List<MaterialData> epds = await LoadEpdsForDatabaseAsync(activeDbName);
                // Names are taken from whichever row kind was passed; a null row leaves them
                // empty.
                DualSourceBrowserViewModel dvm = new DualSourceBrowserViewModel
                {
                    FamilyName = (row as FamilyMappingRow)?.FamilyName ?? (row as InstanceMappingRow)?.FamilyName ?? string.Empty,
                    FamilyTypeName = (row as FamilyMappingRow)?.FamilyTypeName ?? (row as InstanceMappingRow)?.FamilyTypeName ?? string.Empty,
                    OriginalMaterial = row?.MaterialName ?? string.Empty,
                };
                // Lets the browser reload EPDs when the user switches carbon database, through the
                // adapter at the end of the class.
                dvm.RequestCarbonDb = dbName => LoadEpdsForDatabaseAsyncBoxed(dbName);
                dvm.LoadCostProducts(costList, null);
                dvm.InitCostSources(costList.Select(p => p.Source));
                dvm.LoadCarbonEpds(epds, null);
                dvm.InitCarbonDatabases(carbonDbs, activeDbName);
                // Runs in order: apply the pick, stamp the class cost, mark the apply step, set
                // the status, close the panel.
                dvm.Applied = () =>
                {
                    new bv { zd = (this, row), dvm = dvm, activeDbName = activeDbName }.ApplyBrowserSelection();
                    // The cost selection is a RECOMMENDATION only: the per-class cost
                    // table (Library tab) is the source of truth for unit prices.
                    // Refresh the class default from the library and re-stamp the
                    // type's stored cost, exactly as a Library-tab edit does.
                    try
                    {
                        // A failure here is only logged, so the step is still marked and the
                        // browser still closes.
                        StampPickedClassCost(row, dvm.AppliedCost);
                    }
                    catch (Exception exRefresh)
                    {
                        DortaRex.Instance.Warn("[Pricing] Post-pick library refresh failed: " + exRefresh.Message);
                    }
                    ApplyStepDone = true;
                    StatusText = "Updated — click Save Mappings to apply.";
                    CloseDualBrowser();
                };
                dvm.Cancel = () => CloseDualBrowser();
                DualBrowser = dvm;
                StatusText = string.Empty;
                IsBrowserOpen = true;
            }
            catch (Exception ex) { DortaRex.Instance.Error("[MaterialMapping] OpenDualBrowserAsync failed: " + ex.Message, ex); StatusText = "Browser failed: " + ex.Message; }
        }
        /// <summary>
        /// After a browser pick, stamps the picked unit price on the class the row carries and
        /// re-stamps the type default, as a Library-tab edit does.
        /// </summary>
        internal static void StampPickedClassCost(IMappingRow row, CostProductRow pickedCost)
        {
            // Nothing happens without a positive picked price and a row whose family name is
            // non-blank; a null row fails the family-name test.
            if (pickedCost != null && pickedCost.PriceEurM3 > 0
                && !string.IsNullOrWhiteSpace(row?.FamilyName))
            {
                // The row's material class must match a class cost assignment; with no match the
                // row's cost is left as it was.
                ClassCostAssignment hit =
                    ClassCostMatcher.FindAssignment(row.MaterialClass);
                if (hit != null)
                {
                    // The book flag is true for rows not reported or with a match source of
                    // "Pre-existing" or "Preexisting", compared case-insensitively.
                    bool book = row.Reporting == ReportingScope.NotReported
                        || string.Equals(row.MatchSource, "Pre-existing", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(row.MatchSource, "Preexisting", StringComparison.OrdinalIgnoreCase);
                    // Moves the picked EUR per m3 price from its fixed value year onto the index's
                    // latest price basis before storing it.
                    double priceEurBasis = BrasaVan.Sustainability.Pricing.EurostatConstructionPriceIndex
                        .ConvertPrice(pickedCost.PriceEurM3,
                            valueYear: 2024,
                            book: book,
                            latest: BrasaVan.Sustainability.Pricing.EurostatConstructionPriceIndex.PriceBasisLatest);
                    // The stored type cost uses the matched item's unit, with its name and a fixed
                    // source text as fallbacks when the pick has no name or source; refreshLibrary
                    // asks for the library to be refreshed as well.
                    BrasaVan.Sustainability.Services.TypeCostPricer.SetTypeCostFromEur(
                        row.MaterialClass,
                        priceEurBasis,
                        hit.Item.Unit,
                        pickedCost.Name ?? hit.Item.Name,
                        source: pickedCost.Source ?? "Eurostat Europe construction cost, number & index (ESTAT sts_copi_a) Q1 2026",
                        refreshLibrary: true);
                    // Refreshes the row so its displayed values are read again after the new cost
                    // is stored.
                    row.RefreshAll();
                    DortaRex.Instance.Info("[Pricing] The cost library remains the active source for class '"
                        + row.MaterialClass + "' — applied the recommended unit cost only to the '"
                        + pickedCost.Name + "' material and re-stamped the type default.");
                }
            }
        }
        /// <summary>
        /// With nothing ticked, two API clients and a loaded custom database, the list is
        /// [Combined, A, B, My Custom Values]; with nothing at all it is [My Custom Values]. With 2
        /// of 3 ticked it is [All ticked databases, A, B]; with 3 of 3, [Combined, A, B, C]; with
        /// one ticked, just that name.
        /// </summary>
        private List<string> BuildCarbonDatabaseList()
        {
            List<string> carbonDbs = new List<string>();
            List<string> ticked = DatabaseChecklist.Where(d => d.IsChecked).Select(d => d.Name).ToList();
            if (ticked.Count == 0)
            {
                if (_apiClients.Count > 0) carbonDbs.Add(CombinedDatabaseOption);
                carbonDbs.AddRange(_apiClients.Select(c => c.DatabaseName));
                if (_customDb != null) carbonDbs.Add(CustomValuesName);
                if (carbonDbs.Count==0) carbonDbs.Add(CustomValuesName);
            }
            else
            {
                if (ticked.Count > 1) carbonDbs.Add(ticked.Count == DatabaseChecklist.Count ? CombinedDatabaseOption : AllTickedOption);
                carbonDbs.AddRange(ticked);
            }
            return carbonDbs;
        }
        /// <summary>
        /// Adapts the list-returning loader to the IEnumerable-typed delegate the browser expects,
        /// since Task&lt;T&gt; is not covariant.
        /// </summary>
        private async Task<IEnumerable<MaterialData>> LoadEpdsForDatabaseAsyncBoxed(string dbName) { return await LoadEpdsForDatabaseAsync(dbName); }
}}
