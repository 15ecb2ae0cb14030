using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using DalmeZa;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Interfaces;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    // ViewModel for the material database browser: a source-selector dropdown plus search.
    // IsPanelMode switches between the pinned panel and the modal dialog.
    public class CarbonDatabaseBrowserViewModel : INotifyPropertyChanged
    {
        private readonly IMaterialDatabaseClient _co2Client;
        private readonly IMaterialDatabaseClient _oekoClient;
        private readonly MaterialDatabase _customDb;
        private readonly CarbonMappingService _mappingService;

        private string _familyName;
        private string _familyTypeName;
        private string _selectedDatabase;
        private string _searchText;
        private bool _isBusy;
        private MaterialData _selectedResult;
        private int _searchVersion;

        /// <summary>
        /// Any client or the custom DB may be null; searching that source then yields no results
        /// rather than an error.
        /// </summary>
        public CarbonDatabaseBrowserViewModel(
            string familyName,
            string familyTypeName,
            IMaterialDatabaseClient co2Client,
            IMaterialDatabaseClient oekoClient,
            CarbonMappingService mappingService,
            MaterialDatabase customDb = null)
        {
            _familyName = familyName;
            _familyTypeName = familyTypeName;
            _co2Client = co2Client;
            _oekoClient = oekoClient;
            _customDb = customDb;
            _mappingService = mappingService;

            // These captions double as the switch keys in SearchAsync and the check in
            // ShowCustomDbSetup, so a rename must change all three places.
            AvailableDatabases = new ObservableCollection<string>
            {
                "CO2data.fi Nordic",
                "Ökobaudat DE/AT/CH",
                "My Custom Values"
            };
            _selectedDatabase = AvailableDatabases[0];
            Results = new ObservableCollection<MaterialData>();

            // Keep the derived, bound flags in step with what the result list actually
            // contains at any moment. Reassigning Results would leave a stale
            // subscription behind, so the handler lives on the one instance for its lifetime.
            Results.CollectionChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(HasResults));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(ResultCountText));
                OnPropertyChanged(nameof(StatusText));
            };

            // Each command names what was pressed for the debug log.
            SearchCommand = new RelayCommand(async _ =>
            {
                DortaRex.Instance.Info($"Material browser: SEARCH '{SearchText}' in {SelectedDatabase}");
                await SearchAsync();
            }, _ => !IsBusy);
            // Select is only enabled while a result is selected.
            SelectCommand = new RelayCommand(_ => SelectCurrent(), _ => SelectedResult != null);
            ClearSearchCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info("Material browser: CLEAR SEARCH");
                SearchText = string.Empty;
            });
            CloseCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info("Material browser: CLOSE");
                CloseRequested?.Invoke();
            });

            // The action is null until the view wires it up.
            DownloadTemplateCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info("Material browser: DOWNLOAD TEMPLATE");
                RequestDownloadTemplate?.Invoke();
            });

            // The view does the file handling; see RequestUploadCustomDb.
            UploadCustomDbCommand = new RelayCommand(_ =>
            {
                DortaRex.Instance.Info("Material browser: UPLOAD CUSTOM DB");
                RequestUploadCustomDb?.Invoke();
            });
        }

        /// <summary>
        /// Set by the view to open a Save dialog and write the bundled template there.
        /// Kept as a delegate so the ViewModel never touches a control or the filesystem.
        /// </summary>
        public Action RequestDownloadTemplate { get; set; }

        /// <summary>Invoked by the view when the user clicks Browse to replace the custom DB.</summary>
        public Action RequestUploadCustomDb { get; set; }

        /// <summary>
        /// Called by the view after it has successfully loaded a new master file.
        /// Re-runs the search immediately, so results reflect the new rates right away
        /// without requiring a second Search click.
        /// </summary>
        public void OnCustomDbLoaded()
        {
            OnPropertyChanged(nameof(ShowCustomDbSetup));
            OnPropertyChanged(nameof(ShowEmptyState));
            // Fire-and-forget: the caller does not wait for the search, and IsBusy tracks it
            // instead.
            _ = SearchAsync();
        }

        public string FamilyName
        {
            get => _familyName;
            set { _familyName = value; OnPropertyChanged(); }
        }

        public string FamilyTypeName
        {
            get => _familyTypeName;
            set { _familyTypeName = value; OnPropertyChanged(); }
        }

        public bool IsPanelMode { get; set; }

        public ObservableCollection<string> AvailableDatabases { get; }

        public string SelectedDatabase
        {
            get => _selectedDatabase;
            set
            {
                // The early return stops a binding that re-sends the same value from wiping the
                // results.
                if (_selectedDatabase == value) return;
                _selectedDatabase = value;
                OnPropertyChanged(nameof(SelectedDatabase));
                OnPropertyChanged(nameof(ShowCustomDbSetup));
                OnPropertyChanged(nameof(ShowEmptyState));
                // Old results are cleared so one source's rows never show under another. Without
                // search text the list stays empty until Search is pressed.
                Results.Clear();
                SelectedResult = null;
                if (HasSearchText) _ = SearchAsync();
            }
        }

        public string SearchText
        {
            get => _searchText;
            set { _searchText = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasSearchText)); }
        }

        /// <summary>
        /// Whitespace-only text counts as having text here, although SearchAsync trims it to an
        /// empty query.
        /// </summary>
        public bool HasSearchText => !string.IsNullOrEmpty(_searchText);

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // There is no equality check, so every assignment raises all three notifications.
                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public ObservableCollection<MaterialData> Results { get; }

        public bool HasResults => Results.Count > 0;

        /// <summary>
        /// The empty state only shows when there are no results, no search is running,
        /// and the first-run custom database setup panel is not showing instead.
        /// </summary>
        public bool ShowEmptyState => !HasResults && !IsBusy && !ShowCustomDbSetup;

        public string ResultCountText => Results.Count == 1 ? "1 result" : $"{Results.Count} results";

        public string StatusText => IsBusy ? "Searching…"
            : HasResults ? $"{Results.Count} material{(Results.Count == 1 ? "" : "s")} found in {_selectedDatabase}"
            : "Search by name or category to find materials";

        public MaterialData SelectedResult
        {
            get => _selectedResult;
            set
            {
                _selectedResult = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasSelection));
                // Picking a result seeds the override boxes with its values. Clearing the
                // selection keeps the last values, and the override flags are never reset here.
                if (value != null)
                {
                    OverrideEciValue = value.EmbodiedCarbon;
                    OverrideCostValue = value.Cost;
                }
            }
        }

        public bool HasSelection => _selectedResult != null;

        private bool _overrideEci;
        public bool OverrideEci
        {
            get => _overrideEci;
            set { _overrideEci = value; OnPropertyChanged(); }
        }

        private double _overrideEciValue;
        public double OverrideEciValue
        {
            get => _overrideEciValue;
            set { _overrideEciValue = value; OnPropertyChanged(); }
        }

        private bool _overrideCost;
        public bool OverrideCost
        {
            get => _overrideCost;
            set { _overrideCost = value; OnPropertyChanged(); }
        }

        private double _overrideCostValue;
        public double OverrideCostValue
        {
            get => _overrideCostValue;
            set { _overrideCostValue = value; OnPropertyChanged(); }
        }

        // On first run the custom DB has no active file. Show the in-panel setup
        // state instead of making the user click Search to discover why it's empty.
        public bool ShowCustomDbSetup =>
            _selectedDatabase == "My Custom Values" &&
            (_customDb == null || _customDb.GetAllMaterials().Count == 0);

        public ICommand SearchCommand { get; }
        public ICommand SelectCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand DownloadTemplateCommand { get; }
        public ICommand UploadCustomDbCommand { get; }

        /// <summary>The mapping built by the last successful select.</summary>
        public CarbonMaterialMapping ResultMapping { get; private set; }
        public bool DialogResult { get; private set; }

        public event Action<CarbonMaterialMapping> MaterialSelected;
        public event Action CloseRequested;

        /// <summary>
        /// Show a database for one classification. The window is reused across clicks, so
        /// this resets the element names, the chosen database and the results.
        /// </summary>
        public void Activate(string familyName, string typeName, string selectedDatabase = null)
        {
            FamilyName = familyName;
            FamilyTypeName = typeName;
            // An unknown or null database name keeps the current one. The field is written
            // directly to skip the setter's clear-and-search, and the change is raised once below.
            if (selectedDatabase != null && AvailableDatabases.Contains(selectedDatabase))
                _selectedDatabase = selectedDatabase;
            Results.Clear();
            SelectedResult = null;
            OnPropertyChanged(nameof(SelectedDatabase));
            // Unlike the setter, this always searches, even with no search text.
            _ = SearchAsync();
        }

        /// <summary>
        /// Results are cleared before querying so stale rows never sit beside a new search. IsBusy
        /// is reset in finally, even when a client throws.
        /// </summary>
        private async Task SearchAsync()
        {
            int version = ++_searchVersion;
            string database = SelectedDatabase;
            IsBusy = true;
            Results.Clear();
            SelectedResult = null;

            // Null text becomes an empty query, which is passed to the clients as is.
            string query = _searchText?.Trim() ?? string.Empty;
            try
            {
                var found = new List<MaterialData>();
                switch (SelectedDatabase)
                {
                    case "CO2data.fi Nordic":
                        if (_co2Client == null) break;
                        // Remote sources are capped at 50 results; the custom file is capped at
                        // 100.
                        found = await _co2Client.SearchMaterialAsync(query, null, 50);
                        break;

                    case "Ökobaudat DE/AT/CH":
                        if (_oekoClient == null) break;
                        found = await _oekoClient.SearchMaterialAsync(query, null, 50);
                        break;

                    case "My Custom Values":
                        // The loaded working file is the database; search it directly.
                        if (_customDb != null)
                            found = _customDb.GetAllMaterials()
                                .Where(m => string.IsNullOrEmpty(query)
                                         || (m.Name ?? "").ToLowerInvariant().Contains(query.ToLowerInvariant()))
                                .Take(100)
                                .ToList();
                        break;
                }

                // A newer search has started meanwhile, or the source has changed; the rows
                // are dropped.
                if (version != _searchVersion || database != _selectedDatabase) return;
                // Items are added one at a time, so the flags handler runs once per item.
                foreach (var m in found) Results.Add(m);
            }
            finally { if (version == _searchVersion) IsBusy = false; }
        }

        private void SelectCurrent()
        {
            if (SelectedResult == null) return;
            DortaRex.Instance.Info($"Material browser: SELECT '{SelectedResult.Name}' for {FamilyName}/{FamilyTypeName} (overrides: ECI={OverrideEci}, Cost={OverrideCost})");
            // An override only counts when its box is ticked and the value is above zero. Zero or
            // a negative value falls back to the record's value.
            bool eciChanged = OverrideEci && OverrideEciValue > 0;
            double finalEci = eciChanged ? OverrideEciValue : SelectedResult.EmbodiedCarbon;
            // A record with no unit is stored as kgCO2e/m3.
            string finalUnit = SelectedResult.CarbonUnit ?? "kgCO2e/m3";

            // An edited embodied-carbon value is not a declared A1-A3 factor, so its stage
            // is recorded as Unknown; only a value taken from the record keeps its stage.
            string finalStage = eciChanged
                ? "Unknown"
                : (SelectedResult.EpdStage ?? "Unknown");

            double finalCost = OverrideCost && OverrideCostValue > 0 ? OverrideCostValue : SelectedResult.Cost;
            // This uses the same tests as finalEci and finalCost, so Source and the two Overridden
            // flags always agree.
            bool anyOverride = (OverrideEci && OverrideEciValue > 0) || (OverrideCost && OverrideCostValue > 0);

            ResultMapping = new CarbonMaterialMapping
            {
                FamilyName = FamilyName,
                FamilyTypeName = FamilyTypeName,
                MaterialDataName = SelectedResult.Name,
                // The record's real source name, with the selected database as fallback.
                DatabaseSource = MappingLabels.RealCarbonSource(SelectedResult.Source, SelectedDatabase),
                EmbodiedCarbonKgCo2eM3 = finalEci,
                CarbonUnit = finalUnit,
                EpdStage = finalStage,
                Density = SelectedResult.Density,
                CostEurM3 = finalCost,
                Source = anyOverride ? MappingSource.UserOverride : MappingSource.Database,
                Confidence = SelectedResult.Confidence,
                Notes = SelectedResult.Notes,
                EmbodiedCarbonOverridden = OverrideEci && OverrideEciValue > 0,
                CostOverridden = OverrideCost && OverrideCostValue > 0
            };

            // DialogResult and ResultMapping are set before the event, so handlers can read them.
            DialogResult = true;
            MaterialSelected?.Invoke(ResultMapping);
            // In panel mode the host decides when to close.
            if (!IsPanelMode) CloseRequested?.Invoke();
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
