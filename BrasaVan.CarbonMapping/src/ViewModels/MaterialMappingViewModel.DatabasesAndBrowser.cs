/*
 * Drives the material-mapping screen: it refreshes header totals, runs recalculation, keeps a
 * database checklist in step with the selected source, sets up the carbon database browser panel,
 * tracks busy state and loads rows from scanned elements. InitBrowser fills AvailableDatabases and
 * DatabaseChecklist from the API clients plus an optional custom database. It wires each checklist
 * item to SyncSelectedDatabaseFromChecklist, which writes SelectedDatabase, and SelectedRow then
 * activates the browser with that database. LoadRows normalizes material classes, records the
 * active family keys and rebuilds the mapping services before repopulating rows and raising change
 * notifications. Scanning, auto-mapping, recalculation and model updates run through host-supplied
 * Request* delegates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Pricing;
using BrasaVan.Sustainability.Services;
using BrasaVan.Sustainability.Integrations;
using DalmeZa;
using System.Windows;
using Microsoft.Win32;
using BrasaVan.CarbonMapping;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public partial class MaterialMappingViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Coalesced recompute + single UI notify on idle.
        /// </summary>
        private void QueueHeaderRefresh()
        {
            // Application.Current is null when no WPF Application exists, so with no dispatcher
            // the totals are refreshed synchronously instead of being queued.
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                RefreshHeaderTotals();
                return;
            }
            // Coalescing: if several edits call this before the queued callback runs, only the
            // first queues work, so three quick edits produce one RefreshHeaderTotals at
            // Background priority.
            if (_headerRefreshQueued) return;
            _headerRefreshQueued = true;
            dispatcher.BeginInvoke(new Action(delegate
            {
                // The flag is cleared before refreshing, so a call made during or after this
                // refresh queues a new pass instead of being dropped.
                _headerRefreshQueued = false;
                RefreshHeaderTotals();
            }), DispatcherPriority.Background);
        }

        private void RefreshHeaderTotals()
        {
            // Layered family rows are refreshed first so their aggregated values are current
            // before the cached totals are cleared and the header properties are re-read.
            foreach (FamilyMappingRow families in UnifiedRows.OfType<FamilyMappingRow>().Where((FamilyMappingRow t) => t.IsLayered))
            {
                families.RefreshAll();
            }
            // Both caches are nulled before any notification below, so bindings that re-read the
            // header values do not meet the old cached objects.
            _headerTotals = null;
            _typeCoverage = null;
            NotifyCompositionChanged();
            RecomputeCategoryTotals();
            OnPropertyChanged("TotalVolumeM3");
            OnPropertyChanged("EstimateVolumeM3");
            OnPropertyChanged("EstimateVolumePercent");
            OnPropertyChanged("EstimateVolumeChipText");
            OnPropertyChanged("PriceCoverageText");
            OnPropertyChanged("PricedVolumePercent");
            OnPropertyChanged("EstimateInstanceCount");
            OnPropertyChanged("UnmappedRowCount");
            OnPropertyChanged("UnmappedChipText");
            OnPropertyChanged("NoEciRowCount");
            OnPropertyChanged("NoCostRowCount");
            OnPropertyChanged("NoEciChipText");
            OnPropertyChanged("NoCostChipText");
        }

        /// <summary>
        /// Changes made by the assistant go through the same counter as manual edits, so they count
        /// toward the pending-recalculation total.
        /// </summary>
        public void NoteMappingsChangedByAssistant(int count) => MarkMappingsChanged(count);

        public bool IsRecalculating
        {
            get => _isRecalculating;
            private set
            {
                _isRecalculating = value;
                OnPropertyChanged(nameof(IsRecalculating));
            }
        }

        public ICommand RecalculateCommand { get; }

        private async Task RecalculateAsync()
        {
            // Does nothing if the host supplied no recalculation delegate or a run is already in
            // progress, so runs never overlap.
            if (RequestRecalculate == null || IsRecalculating) return;
            IsRecalculating = true;
            StatusText = "Recalculating…";
            try
            {
                await RequestRecalculate();
                // The pending-change counter is reset only after a successful run; on failure it
                // keeps its value, so pending changes stay visible.
                MappingsChangedSinceCalculation = 0;
                StatusText = "Recalculated - carbon/cost scores are up to date.";
            }
            catch (Exception ex)
            {
                // The exception is logged and shown in the status text, not rethrown; the finally
                // block clears IsRecalculating on both paths.
                DortaRex.Instance.Error("[MaterialMapping] Recalculate failed: " + ex.Message, ex);
                StatusText = "Recalculate failed: " + ex.Message;
            }
            finally
            {
                IsRecalculating = false;
            }
        }

        public string SelectedDatabase
        {
            get => _selectedDatabase;
            set
            {
                // Assigning the same value raises no notification and writes no log entry.
                if (_selectedDatabase == value) return;
                _selectedDatabase = value;
                OnPropertyChanged(nameof(SelectedDatabase));
                DortaRex.Instance.Info("Material Mapping: source database → " + value);
            }
        }

        /// <summary>
        /// True when the checklist has been populated for the current connected databases/integrations.
        /// </summary>
        public bool HasDatabaseChecklist => DatabaseChecklist.Count > 0;

        public string DatabaseChecklistSummary
        {
            get
            {
                // Example: with 4 items all checked this gives "All 4 databases"; with one checked
                // it gives that item's name; with 2 checked it gives "2 of 4 databases". An empty
                // checklist gives "0 of 0 databases".
                int n = DatabaseChecklist.Count;
                var selected = DatabaseChecklist.Where((DatabaseSelectionItem d) => d.IsChecked).ToList();
                if (n > 0 && selected.Count == n) return $"All {n} databases";
                if (selected.Count == 1) return selected[0].Name;
                return $"{selected.Count} of {n} databases";
            }
        }

        public ICommand SelectAllDatabasesCommand { get; }
        public ICommand SelectOneDatabaseCommand { get; }

        /// <summary>
        /// With all false only the first item stays checked, because the checklist must keep at
        /// least one selection. Sync is suppressed during the loop so the item callbacks do not
        /// fire mid-update, and one sync runs at the end.
        /// </summary>
        private void SetAllDatabasesChecked(bool all)
        {
            if (DatabaseChecklist.Count == 0) return;
            _suppressChecklistSync = true;
            for (int i = 0; i < DatabaseChecklist.Count; i++)
                DatabaseChecklist[i].IsChecked = all || i == 0;
            _suppressChecklistSync = false;
            SyncSelectedDatabaseFromChecklist();
        }

        /// <summary>
        /// Mirrors the database checklist to
        /// <see cref="SelectedDatabase"/> / <see cref="_excludeCustomValues"/>.
        /// </summary>
        private void SyncSelectedDatabaseFromChecklist(DatabaseSelectionItem changed = null)
        {
            // Skipped while a bulk update is running or when the checklist is empty; the
            // suppressed callers run their own sync afterward.
            if (_suppressChecklistSync || DatabaseChecklist.Count == 0) return;
            var selected = DatabaseChecklist.Where((DatabaseSelectionItem d) => d.IsChecked).ToList();
            // An empty selection is not allowed: the item just unchecked, or the first item if
            // none is named, is re-checked under suppression so that re-check does not re-enter
            // this method.
            if (selected.Count == 0)
            {
                _suppressChecklistSync = true;
                (changed ?? DatabaseChecklist[0]).IsChecked = true;
                _suppressChecklistSync = false;
                selected = DatabaseChecklist.Where((DatabaseSelectionItem d) => d.IsChecked).ToList();
            }

            // Custom values are excluded only when that entry exists and is unchecked; with no
            // custom database the flag stays false.
            var customValues = DatabaseChecklist.FirstOrDefault((DatabaseSelectionItem d) => d.Name == CustomValuesName);
            _excludeCustomValues = customValues != null && !customValues.IsChecked;

            // The all-checked case is tested first, so even a one-item checklist maps to the
            // combined option. A partial multi-selection of items A and B becomes "Custom: A|B".
            if (selected.Count == DatabaseChecklist.Count)
                SelectedDatabase = CombinedDatabaseOption;
            else if (selected.Count == 1)
                SelectedDatabase = selected[0].Name;
            else
                SelectedDatabase = "Custom: " + string.Join("|", selected.Select((DatabaseSelectionItem c) => c.Name));

            OnPropertyChanged(nameof(DatabaseChecklistSummary));
        }

        public IMappingRow SelectedRow
        {
            get => _selectedRow;
            set
            {
                // Always notifies, even for the same row. The browser is retargeted only while it
                // is open and a row is selected.
                _selectedRow = value;
                OnPropertyChanged(nameof(SelectedRow));

                if (IsBrowserOpen && value != null && Browser != null)
                {
                    // Family rows activate the browser by family and type name. Instance rows
                    // append the instance material in brackets, as in "Wall [Concrete]", together
                    // with the current SelectedDatabase.
                    if (value is FamilyMappingRow familyRow)
                        Browser.Activate(familyRow.FamilyName, familyRow.FamilyTypeName, SelectedDatabase);
                    else if (value is InstanceMappingRow instRow)
                        Browser.Activate(instRow.FamilyName + " [" + instRow.InstanceMaterialName + "]", instRow.FamilyTypeName, SelectedDatabase);
                }
            }
        }

        public CarbonDatabaseBrowserViewModel Browser
        {
            get => _browser;
            private set { _browser = value; OnPropertyChanged(nameof(Browser)); }
        }

        public DualSourceBrowserViewModel DualBrowser
        {
            get => _dualBrowser;
            private set { _dualBrowser = value; OnPropertyChanged(nameof(DualBrowser)); }
        }

        public bool IsBrowserOpen
        {
            get => _isBrowserOpen;
            set { _isBrowserOpen = value; OnPropertyChanged(nameof(IsBrowserOpen)); }
        }

        /// <summary>
        /// The browser's template-download and upload requests are forwarded to these host actions,
        /// which may be unset; they are invoked with a null check.
        /// </summary>
        public Action RequestDownloadCustomDbTemplate { get; set; }
        public Action RequestUploadCustomDb { get; set; }

        /// <summary>
        /// Replaces all database state and the browser; calling it again rebuilds both lists from
        /// scratch.
        /// </summary>
        public void InitBrowser(IEnumerable<IMaterialDatabaseClient> apiClients, MaterialDatabase customDb = null)
        {
            // A null client sequence counts as empty, and null entries are dropped.
            _apiClients = (apiClients ?? Enumerable.Empty<IMaterialDatabaseClient>())
                          .Where(c => c != null).ToList();
            _customDb = customDb;

            AvailableDatabases.Clear();
            // The combined option is listed only when at least one API client exists, then the
            // client names, then custom values last. The first entry becomes selected; with no
            // entries the selection is an empty string.
            if (_apiClients.Count > 0) AvailableDatabases.Add(CombinedDatabaseOption);
            foreach (string n in _apiClients.Select(c => c.DatabaseName))
                AvailableDatabases.Add(n);
            if (_customDb != null) AvailableDatabases.Add(CustomValuesName);
            SelectedDatabase = AvailableDatabases.Count > 0 ? AvailableDatabases[0] : string.Empty;

            // Items are created checked with their callback attached, so sync is suppressed during
            // the rebuild and not run at the end. SelectedDatabase keeps the value set above, and
            // excluding custom values is reset to false to match the all-checked state.
            _suppressChecklistSync = true;
            _excludeCustomValues = false;
            DatabaseChecklist.Clear();
            bool dbHeaderPending = true;
            bool integrationHeaderPending = true;
            foreach (var client in _apiClients)
            {
                // In client order, the first non-EPD client carries the "Databases" header and the
                // first ManufacturerEpdClient carries "Manufacturer EPDs", so each group gets one
                // header however the clients are mixed. EPD items also show their record count.
                bool isIntegration = client is ManufacturerEpdClient;
                string groupHeader = null;
                if (!isIntegration && dbHeaderPending) { groupHeader = "Databases"; dbHeaderPending = false; }
                else if (isIntegration && integrationHeaderPending) { groupHeader = "Manufacturer EPDs"; integrationHeaderPending = false; }
                string detail = client is ManufacturerEpdClient epd ? $"{epd.RecordCount} records" : null;
                var item = new DatabaseSelectionItem(client.DatabaseName, true, detail, groupHeader);
                item.CheckedChanged = SyncSelectedDatabaseFromChecklist;
                DatabaseChecklist.Add(item);
            }
            if (_customDb != null)
            {
                var item = new DatabaseSelectionItem(CustomValuesName, true, null, null);
                item.CheckedChanged = SyncSelectedDatabaseFromChecklist;
                DatabaseChecklist.Add(item);
            }
            _suppressChecklistSync = false;
            OnPropertyChanged(nameof(HasDatabaseChecklist));
            OnPropertyChanged(nameof(DatabaseChecklistSummary));

            // The browser receives the first Co2DataFi and Oekobaudat clients, or null where none
            // are present, plus the shared service and the custom database.
            var browser = new CarbonDatabaseBrowserViewModel(
                string.Empty, string.Empty,
                _apiClients.OfType<Co2DataFiClient>().FirstOrDefault(),
                _apiClients.OfType<OekobaudatClient>().FirstOrDefault(),
                _service,
                customDb)
            {
                IsPanelMode = true,
                RequestDownloadTemplate = () => RequestDownloadCustomDbTemplate?.Invoke(),
                RequestUploadCustomDb = () => RequestUploadCustomDb?.Invoke()
            };

            // A material picked in the browser is applied to the row selected at that moment; with
            // no selected row it is ignored.
            browser.MaterialSelected += (CarbonMaterialMapping mapping) =>
            {
                if (_selectedRow != null)
                    ApplyBrowserResult(_selectedRow, mapping);
            };
            browser.CloseRequested += () => IsBrowserOpen = false;

            Browser = browser;
        }

        /// <summary>
        /// The field is set directly, bypassing the SelectedRow setter, so Browser.Activate is not
        /// called here. The dual browser is then opened without awaiting it.
        /// </summary>
        public void OpenBrowser(IMappingRow row)
        {
            _selectedRow = row;
            OnPropertyChanged(nameof(SelectedRow));

            OpenDualBrowserAsync(row);
        }

        public bool IsAutoMapping
        {
            get => _isAutoMapping;
            set { _isAutoMapping = value; OnPropertyChanged(nameof(IsAutoMapping)); NotifyBusyChanged(); }
        }

        public bool IsScanningElements
        {
            get => _isScanningElements;
            set
            {
                _isScanningElements = value;
                OnPropertyChanged(nameof(IsScanningElements));
                OnPropertyChanged(nameof(ShowEmptyState));
                NotifyBusyChanged();
            }
        }

        /// <summary>
        /// Busy whenever a busy message is set, an auto-map is running or a scan is running.
        /// </summary>
        public bool IsBusy => _busyMessage != null || IsAutoMapping || IsScanningElements;
        public string BusyText => _busyMessage ?? StatusText;

        /// <summary>
        /// While _busyMessage is non-null, BusyText shows it in place of StatusText. A BusyToken
        /// bound to this view model is returned to the caller.
        /// </summary>
        public IDisposable BeginBusy(string message)
        {
            _busyMessage = message;
            NotifyBusyChanged();
            return new BusyToken(this);
        }

        public void UpdateBusy(string message)
        {
            // Ignored outside a busy session, so an update can never start busy state by itself.
            if (_busyMessage == null) return;
            _busyMessage = message;
            OnPropertyChanged(nameof(BusyText));
        }

        private void NotifyBusyChanged()
        {
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(BusyText));
        }

        public bool HasRows => UnifiedRows.Count > 0;
        /// <summary>
        /// The empty-state view is hidden during a scan even when no rows exist yet.
        /// </summary>
        public bool ShowEmptyState => !HasRows && !IsScanningElements;

        public string CurrencySymbol => CurrencyProvider.Instance.Symbol;
        public string CostHeaderText => CurrencySymbol + "/m³";

        public string StatusText
        {
            get => _statusText;
            // BusyText is also notified because it falls back to StatusText when no busy message
            // is set.
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(BusyText)); }
        }

        public Func<bool, Task> RequestExportDataSources { get; set; }
        public Func<Task> RequestExportMappings { get; set; }

        public ICommand AutoMapCommand { get; }
        public ICommand AIBatchMapCommand { get; }
        public ICommand RefreshOutdatedCommand { get; }

        public ICommand SaveAllCommand { get; }
        public ICommand ExportMappingsCommand { get; }

        public bool IsExportingDataSources
        {
            get => _isExportingDataSources;
            private set
            {
                _isExportingDataSources = value;
                OnPropertyChanged(nameof(IsExportingDataSources));
            }
        }
        public ICommand ExportDataSourcesCommand { get; }
        public ICommand ScanCommand { get; }
        public ICommand CloseBrowserCommand { get; }

        public ICommand ColorByMaterialCommand { get; }

        public ICommand ApplyInstanceToModelCommand { get; }

        public InstanceMappingRow SelectedInstanceRow
        {
            get => _selectedInstanceRow;
            set
            {
                _selectedInstanceRow = value;
                OnPropertyChanged(nameof(SelectedInstanceRow));
                // Selecting an instance row also sets SelectedRow so the browser follows it;
                // clearing it to null leaves SelectedRow unchanged.
                if (value != null)
                    SelectedRow = value;
            }
        }
        public bool HasInstanceRows => false;

        public bool ShowInstanceGrid => false;
        public bool ShowInstanceSection => false;
        public string InstanceSectionHeader => string.Empty;
        public ICommand ApplyToModelCommand { get; }
        public ICommand DownloadCustomDbTemplateCommand { get; }
        public ICommand UploadCustomDbCommand { get; }

        public Func<Task<IEnumerable<ElementData>>> RequestScanElements
        {
            get => _requestScanElements;
            // Setting any of these host delegates calls CommandManager.InvalidateRequerySuggested,
            // so WPF re-evaluates CanExecute on the bound commands.
            set { _requestScanElements = value; CommandManager.InvalidateRequerySuggested(); }
        }
        public Func<IEnumerable<CarbonMaterialMapping>, Task<IEnumerable<CarbonMaterialMapping>>> RequestAutoMap
        {
            get => _requestAutoMap;
            set { _requestAutoMap = value; CommandManager.InvalidateRequerySuggested(); }
        }
        public Func<IEnumerable<CarbonMaterialMapping>, Task<IEnumerable<CarbonMaterialMapping>>> RequestAIBatchMap
        {
            get => _requestAIBatchMap;
            set { _requestAIBatchMap = value; CommandManager.InvalidateRequerySuggested(); }
        }
        public Func<IEnumerable<CarbonMaterialMapping>, Task<IReadOnlyDictionary<string, BrasaVan.Sustainability.Matching.MappingAlternativesEntry>>> RequestAlternatives
        {
            get => _requestAlternatives;
            set { _requestAlternatives = value; CommandManager.InvalidateRequerySuggested(); }
        }
        public Func<Task<IEnumerable<CostProductRow>>> RequestCostProducts { get; set; }
        public Action RequestApplyToModel
        {
            get => _requestApplyToModel;
            set { _requestApplyToModel = value; CommandManager.InvalidateRequerySuggested(); }
        }
        public Action RequestColorByInstanceMaterial
        {
            get => _requestColorByInstanceMaterial;
            set { _requestColorByInstanceMaterial = value; CommandManager.InvalidateRequerySuggested(); }
        }
        public Func<Task> RequestRecalculate
        {
            get => _requestRecalculate;
            set { _requestRecalculate = value; CommandManager.InvalidateRequerySuggested(); }
        }
        public Action RequestApplyInstanceToModel
        {
            get => _requestApplyInstanceToModel;
            set { _requestApplyInstanceToModel = value; CommandManager.InvalidateRequerySuggested(); }
        }

        public void EnsureScanned()
        {
            // Scans only if LoadRows has never set the active keys, a scan delegate exists and
            // neither a scan nor an auto-map is running. The scan is started without awaiting it.
            if (_activeKeys == null && RequestScanElements != null && !IsScanningElements && !IsAutoMapping)
                ScanElementsAsync();
        }

        /// <summary>
        /// Rebuilds rows from the service's saved state without scanning. A family row counts as
        /// mapped when its mapping source is anything other than Default.
        /// </summary>
        public void LoadFromService()
        {
            RepopulateUnifiedRows();
            int familyCount = UnifiedRows.OfType<FamilyMappingRow>().Count();
            int instCount = UnifiedRows.OfType<InstanceMappingRow>().Count();
            int familyHits = UnifiedRows.OfType<FamilyMappingRow>().Count(r => r.GetMapping().Source != MappingSource.Default);
            DortaRex.Instance.Info($"[MaterialMapping] LoadFromService: {familyCount} family rows ({familyHits} mapped, {familyCount - familyHits} default), {instCount} instance rows");
            StatusText = UnifiedRows.Count > 0
                ? $"{UnifiedRows.Count} mappings (from saved data)"
                : "No saved mappings - run Analysis to populate";
        }

        public void LoadRows(IEnumerable<ElementData> elements)
        {
            // A null input is ignored entirely, leaving the previous rows and active keys in
            // place.
            if (elements == null) return;
            var list = elements.ToList();

            // Material classes on elements and their layers are normalized in place before any
            // service sees the list; null elements and null layers are skipped.
            foreach (ElementData e in list)
            {
                if (e == null) continue;
                e.MaterialClass = MaterialClassLocalizer.Normalize(e.MaterialClass, e.MaterialName);
                if (e.Layers == null) continue;
                foreach (MaterialLayer l in e.Layers)
                {
                    if (l == null) continue;
                    l.MaterialClass = MaterialClassLocalizer.Normalize(l.MaterialClass, l.MaterialName);
                }
            }

            // Keys are built from family name and type and compared case-insensitively, so
            // duplicates collapse. Elements without a family name are left out, and a non-null set
            // stops EnsureScanned from scanning again.
            _activeKeys = new HashSet<string>(
                list.Where(e => e != null && !string.IsNullOrWhiteSpace(e.FamilyName))
                    .Select(e => CarbonMaterialMapping.BuildKey(e.FamilyName, e.FamilyTypeName)),
                StringComparer.OrdinalIgnoreCase);

            DortaRex.Instance.Info($"[MaterialMapping] LoadRows: {list.Count} elements received");
            // The family service is rebuilt first because the instance service is handed _service
            // as well; the instance and layer services are skipped when null.
            _service.RebuildFromElements(list);
            _instanceService?.RebuildFromElements(list, _service);
            _layerService?.RebuildFromElements(list);

            RepopulateUnifiedRows();

            int familyRows = UnifiedRows.OfType<FamilyMappingRow>().Count();
            int instRows = UnifiedRows.OfType<InstanceMappingRow>().Count();
            int layerRows = UnifiedRows.OfType<LayerMappingRow>().Count();
            int familyHits = UnifiedRows.OfType<FamilyMappingRow>().Count(r => r.GetMapping().Source != MappingSource.Default);
            // Read after the rows are repopulated so the log matches the new rows; a row counts as
            // unmapped when its cost or ECI is at most zero.
            int unmapped = UnmappedRowCount;
            DortaRex.Instance.Info($"[MaterialMapping] LoadRows result: {familyRows} family rows ({familyHits} already mapped, {familyRows - familyHits} default), {instRows} instance rows, {layerRows} layer rows, {unmapped} unmapped (cost or ECI ≤ 0)");

            StatusText = $"{UnifiedRows.Count} mappings loaded";
            ScanStepDone = true;

            OnPropertyChanged(nameof(UnmappedRowCount));
            OnPropertyChanged(nameof(UnmappedChipText));
            OnPropertyChanged(nameof(NoEciRowCount));
            OnPropertyChanged(nameof(NoCostRowCount));
            OnPropertyChanged(nameof(NoEciChipText));
            OnPropertyChanged(nameof(NoCostChipText));
            OnPropertyChanged(nameof(TotalVolumeM3));
            OnPropertyChanged(nameof(EstimateInstanceCount));
            // The caches are cleared before the estimate and price notifications, so those
            // bindings re-read after the reset.
            _headerTotals = null;
            _typeCoverage = null;
            OnPropertyChanged(nameof(EstimateVolumeM3));
            OnPropertyChanged(nameof(EstimateVolumePercent));
            OnPropertyChanged(nameof(EstimateVolumeChipText));
            OnPropertyChanged(nameof(PriceCoverageText));
            OnPropertyChanged(nameof(PricedVolumePercent));
            NotifyCompositionChanged();
            // Mapping of newly found layers starts last, after all notifications, and is not
            // awaited.
            MapNewLayersAfterScanAsync();
        }
    }
}
