/*
 * Backs a dialog where the user picks a priced product, an EPD record, or both, for one family
 * type. The host seeds the pickers with InitCostSources and InitCarbonDatabases and hands over
 * full lists through LoadCostProducts and LoadCarbonEpds. Those lists are kept whole, and each
 * search or picker change rebuilds the shown collections from them. The carbon side is first
 * filtered into its own list and then shown 50 rows per page. Picking another carbon database asks
 * RequestCarbonDb for its EPDs and replaces the list. Apply copies both selections into
 * AppliedCost and AppliedCarbon, sets DialogResult and then raises Applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// The <b>Cost</b> side of the browser: priced products, searchable and
    /// carrying their source URL.
    /// </summary>
    public sealed class CostProductRow
    {
        /// <summary>SKU / product id.</summary>
        public string Sku { get; set; } = string.Empty;

        /// <summary>
        /// Quick search matches against this, and SelectionSummary and the apply log line show it.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public string MaterialClass { get; set; } = string.Empty;

        public double PriceEurM3 { get; set; }

        /// <summary>Name of the source the product came from.</summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>The source's page URL for the product.</summary>
        public string SourceUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// The dual-source Material Browser: <b>Cost</b> (priced products) and
    /// <b>Carbon</b> (declared EPDs) live in one window. Either can be picked
    /// on its own; Apply is only available when at least one side is picked.
    /// </summary>
    public sealed class DualSourceBrowserViewModel : INotifyPropertyChanged
    {
        /// <summary>Loads the EPD list of the named carbon database.</summary>
        public System.Func<string, System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<BrasaVan.Sustainability.Contracts.Domain.MaterialData>>> RequestCarbonDb { get; set; }

        /// <summary>
        /// FamilyName and FamilyTypeName are read only in the text written when Apply runs.
        /// </summary>
        public string FamilyName { get; set; } = string.Empty;

        public string FamilyTypeName { get; set; } = string.Empty;

        public string OriginalMaterial { get; set; } = string.Empty;

        /// <summary>The EPD-database picker values.</summary>
        public ObservableCollection<string> CarbonDatabases { get; } = new ObservableCollection<string>();

        /// <summary>Cost-source picker values: "All" then the sources present.</summary>
        public ObservableCollection<string> CostSources { get; } = new ObservableCollection<string>();

        private string _selectedCarbonDatabase = string.Empty;
        /// <summary>
        /// "All" matches the first entry InitCostSources adds, and RefilterCost treats "All" or an
        /// empty value as no source filter.
        /// </summary>
        private string _selectedCostSource = "All";

        public string SelectedCarbonDatabase
        {
            get => _selectedCarbonDatabase;
            set
            {
                // Setting the same name again returns here, so it does not start a second reload
                // of the same database.
                if (_selectedCarbonDatabase == value) return;
                _selectedCarbonDatabase = value;
                OnPropertyChanged(nameof(SelectedCarbonDatabase));
                // Switching the viewed database must reload its EPD list.
                if (!_suppressCarbonReload) ReloadCarbonAsync(value);
            }
        }
        /// <summary>
        /// While this is true, the SelectedCarbonDatabase setter changes the value without asking
        /// for the EPD list.
        /// </summary>
        private bool _suppressCarbonReload;

        public string SelectedCostSource
        {
            get => _selectedCostSource;
            // The comparison runs before null is turned into "All", and any real change refilters
            // the cost list at once.
            set { if (_selectedCostSource != value) { _selectedCostSource = value ?? "All"; OnPropertyChanged(nameof(SelectedCostSource)); RefilterCost(); } }
        }

        /// <summary>Seeds the database picker.</summary>
        public void InitCarbonDatabases(IEnumerable<string> names, string selected)
        {
            CarbonDatabases.Clear();
            foreach (var n in names ?? Enumerable.Empty<string>()) CarbonDatabases.Add(n);
            _suppressCarbonReload = true;
            // Writes the field directly, so no reload starts here and the host must call
            // LoadCarbonEpds for the first list. A null selection falls back to the first name, or
            // to empty when there are no names.
            _selectedCarbonDatabase = selected ?? (CarbonDatabases.Count > 0 ? CarbonDatabases[0] : string.Empty);
            _suppressCarbonReload = false;
            OnPropertyChanged(nameof(SelectedCarbonDatabase));
        }

        /// <summary>Seeds the cost-source picker from the catalogue on hand.</summary>
        public void InitCostSources(IEnumerable<string> sources)
        {
            CostSources.Clear();
            CostSources.Add("All");
            // Blank names are dropped and duplicates differing only in case keep their first
            // spelling. The rest are sorted after "All": for example "b", "A", "a" and " " give
            // All, A, b.
            foreach (var s in (sources ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s))
                CostSources.Add(s);
            // Resets to "All" through the field, so the cost list is not refiltered until the next
            // load, search or source change.
            _selectedCostSource = "All";
            OnPropertyChanged(nameof(SelectedCostSource));
        }

        private async Task ReloadCarbonAsync(string dbName)
        {
            // With no loader attached, the current EPD list stays as it is.
            if (RequestCarbonDb == null) return;
            try
            {
                DalmeZa.DortaRex.Instance.Info("Dual-source browser: carbon database → " + dbName);
                // A null result counts as an empty list, which empties the carbon side.
                var epds = await RequestCarbonDb(dbName) ?? Enumerable.Empty<MaterialData>();
                // A load for a database that is no longer selected is discarded.
                if (!string.Equals(dbName, _selectedCarbonDatabase)) return;
                // A null prefilter keeps the current carbon search, and the refilter puts the
                // pager back on page one.
                LoadCarbonEpds(epds, null);
            }
            catch (Exception ex)
            {
                // Any failure is caught here and leaves the previous EPD list in place.
                DalmeZa.DortaRex.Instance.Warn("Dual-source browser: carbon reload failed for '" + dbName + "': " + ex.Message);
            }
        }

        public ObservableCollection<CostProductRow> CostResults { get; } = new ObservableCollection<CostProductRow>();

        private string _costSearchText = string.Empty;
        /// <summary>Cost-side quick search: matches product, SKU and source.</summary>
        public string CostSearchText
        {
            get => _costSearchText;
            set { _costSearchText = value ?? string.Empty; OnPropertyChanged(nameof(CostSearchText)); RefilterCost(); }
        }

        private CostProductRow _selectedCostProduct;
        /// <summary>The chosen cost product. Null when the Cost side wasn't used.</summary>
        public CostProductRow SelectedCostProduct
        {
            get => _selectedCostProduct;
            set { _selectedCostProduct = value; OnPropertyChanged(nameof(SelectedCostProduct)); OnPropertyChanged(nameof(SelectionSummary)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>Rows shown per carbon page.</summary>
        private const int CarbonPageSize = 50;
        private int _carbonPage;

        /// <summary>The EPD side — filtered and paged.</summary>
        public ObservableCollection<MaterialData> CarbonResults { get; } = new ObservableCollection<MaterialData>();

        private string _carbonSearchText = string.Empty;
        public string CarbonSearchText
        {
            get => _carbonSearchText;
            set { _carbonSearchText = value ?? string.Empty; OnPropertyChanged(nameof(CarbonSearchText)); RefilterCarbon(); }
        }

        private MaterialData _selectedCarbonEpd;
        public MaterialData SelectedCarbonEpd
        {
            get => _selectedCarbonEpd;
            set { _selectedCarbonEpd = value; OnPropertyChanged(nameof(SelectedCarbonEpd)); OnPropertyChanged(nameof(SelectionSummary)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>Live line at the foot of the dialog: what Apply will store.</summary>
        public string SelectionSummary
        {
            get
            {
                var cost   = _selectedCostProduct?.Name;
                var carbon = _selectedCarbonEpd?.Name;
                if (cost == null && carbon == null) return "Pick a product, an EPD record, or both";
                return (cost ?? "No price picked") + "  →  " + (carbon ?? "No EPD record picked");
            }
        }

        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ClearCostSearchCommand { get; }
        public ICommand ClearCarbonSearchCommand { get; }
        public ICommand PrevCarbonPageCommand { get; }
        public ICommand NextCarbonPageCommand { get; }

        /// <summary>What was stored on OK — either side may be null.</summary>
        public CostProductRow AppliedCost { get; private set; }
        public MaterialData AppliedCarbon { get; private set; }
        public bool DialogResult { get; private set; }
        public System.Action Applied { get; set; }
        public System.Action Cancel { get; set; }

        public DualSourceBrowserViewModel()
        {
            // Apply can run only when at least one side is picked. Both selection setters call
            // InvalidateRequerySuggested so the button state follows.
            ApplyCommand = new RelayCommand(
                _ => DoApply(),
                _ => _selectedCostProduct != null || _selectedCarbonEpd != null);
            // Cancel leaves AppliedCost, AppliedCarbon and DialogResult as they were.
            CancelCommand = new RelayCommand(_ => { DalmeZa.DortaRex.Instance.Info("Dual-source browser: CANCEL"); Cancel?.Invoke(); });
            // Each pager command can run only while it stays inside page 0 to CarbonPageCount - 1,
            // so _carbonPage cannot leave that range through these commands.
            PrevCarbonPageCommand = new RelayCommand(_ => { _carbonPage--; ShowCarbonPage(); }, _ => _carbonPage > 0);
            NextCarbonPageCommand = new RelayCommand(_ => { _carbonPage++; ShowCarbonPage(); }, _ => _carbonPage < CarbonPageCount - 1);
            ClearCostSearchCommand = new RelayCommand(_ => { DalmeZa.DortaRex.Instance.Info("Dual-source browser: clear cost search"); CostSearchText = string.Empty; });
            ClearCarbonSearchCommand = new RelayCommand(_ => { DalmeZa.DortaRex.Instance.Info("Dual-source browser: clear carbon search"); CarbonSearchText = string.Empty; });
        }

        // -------------------------------------------------- population --

        private List<CostProductRow> _allCost = new List<CostProductRow>();
        /// <summary>Every priced product fed by the host.</summary>
        public void LoadCostProducts(IEnumerable<CostProductRow> products, string prefilter = null)
        {
            // A null input gives an empty catalogue. ToList takes a snapshot, so later changes to
            // the caller's sequence do not show here.
            _allCost = products?.ToList() ?? new List<CostProductRow>();
            // A non-blank prefilter replaces the search text through the field, so no
            // CostSearchText change is raised. RefilterCost still raises HasCostText.
            if (!string.IsNullOrWhiteSpace(prefilter)) _costSearchText = prefilter;
            RefilterCost();
        }

        private List<MaterialData> _allCarbon = new List<MaterialData>();
        private List<MaterialData> _filteredCarbon = new List<MaterialData>();

        /// <summary>The declared-EPD catalogue fed by the host (all of it; paging is ours).</summary>
        public void LoadCarbonEpds(IEnumerable<MaterialData> epds, string prefilter = null)
        {
            _allCarbon = epds?.ToList() ?? new List<MaterialData>();
            if (!string.IsNullOrWhiteSpace(prefilter)) _carbonSearchText = prefilter;
            RefilterCarbon();
        }

        private void RefilterCost()
        {
            CostResults.Clear();
            // Matching is a case-insensitive substring test, so "OAK" matches a product named "Red
            // Oak Board".
            var q = (_costSearchText ?? string.Empty).Trim().ToLowerInvariant();
            var anySource = string.IsNullOrEmpty(_selectedCostSource) || string.Equals(_selectedCostSource, "All", StringComparison.OrdinalIgnoreCase);
            foreach (var p in _allCost)
            {
                // When a source is chosen, a product whose Source differs (case ignored) is
                // skipped before the text test.
                if (!anySource && !string.Equals(p.Source, _selectedCostSource, StringComparison.OrdinalIgnoreCase)) continue;
                // A row whose Name, Sku or Source is null simply fails that part of the match.
                if (q.Length == 0
                    || (p.Name?.ToLowerInvariant().Contains(q) ?? false)
                    || (p.Sku?.ToLowerInvariant().Contains(q) ?? false)
                    || (p.Source?.ToLowerInvariant().Contains(q) ?? false))
                    CostResults.Add(p);
            }
            OnPropertyChanged(nameof(HasCostText));
        }

        /// <summary>All EPDs matching the current quick search (the pager's total).</summary>
        public int CarbonTotalCount => _filteredCarbon.Count;
        /// <summary>
        /// For example, 120 matches give Ceiling(2.4) = 3 pages. With 0 matches this still returns
        /// 1, so the label reads "1 / 1".
        /// </summary>
        public int CarbonPageCount => Math.Max(1, (int)Math.Ceiling(_filteredCarbon.Count / (double)CarbonPageSize));
        /// <summary>
        /// The pager shows only when there is more than one page's worth, that is more than 50
        /// matches.
        /// </summary>
        public bool HasCarbonPaging => _filteredCarbon.Count > CarbonPageSize;
        /// <summary>
        /// _carbonPage counts from zero, and the label shows it counting from one.
        /// </summary>
        public string CarbonPageLabel => $"{_carbonPage + 1} / {CarbonPageCount}";

        private void RefilterCarbon()
        {
            var q = (_carbonSearchText ?? string.Empty).Trim().ToLowerInvariant();
            // Carbon search looks only at Name and Category.
            _filteredCarbon = _allCarbon
                .Where(e => q.Length == 0
                    || (e.Name?.ToLowerInvariant().Contains(q) ?? false)
                    || (e.Category?.ToLowerInvariant().Contains(q) ?? false))
                .ToList();
            // Going back to the first page keeps a shorter result from leaving the pager past its
            // last page.
            _carbonPage = 0;
            ShowCarbonPage();
            OnPropertyChanged(nameof(HasCarbonText));
        }

        private void ShowCarbonPage()
        {
            CarbonResults.Clear();
            // For example, page index 2 skips 100 rows and shows rows 101 to 150, or fewer on the
            // last page.
            foreach (var e in _filteredCarbon.Skip(_carbonPage * CarbonPageSize).Take(CarbonPageSize))
                CarbonResults.Add(e);
            OnPropertyChanged(nameof(CarbonTotalCount));
            OnPropertyChanged(nameof(CarbonPageCount));
            OnPropertyChanged(nameof(HasCarbonPaging));
            OnPropertyChanged(nameof(CarbonPageLabel));
            // Re-evaluates the pager and Apply commands, since their CanExecute depends on the
            // page and the selections.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// These go by the raw text, so a search of only spaces still counts as text even though
        /// filtering ignores it.
        /// </summary>
        public bool HasCostText => !string.IsNullOrEmpty(_costSearchText);
        public bool HasCarbonText => !string.IsNullOrEmpty(_carbonSearchText);

        // ------------------------------------------------------ commands --

        private void DoApply()
        {
            DalmeZa.DortaRex.Instance.Info("Dual-source browser: APPLY cost='" + (_selectedCostProduct?.Name ?? "(none)") + "' carbon='" + (_selectedCarbonEpd?.Name ?? "(none)") + "' for " + FamilyName + "/" + FamilyTypeName);
            // The applied values are the selected objects themselves, not new rows.
            AppliedCost = _selectedCostProduct;
            AppliedCarbon = _selectedCarbonEpd;
            DialogResult = true;
            // Applied is raised only after the results and DialogResult are set, so its handler
            // can read them.
            Applied?.Invoke();
        }

        // -------------------------------------------------- INPC --

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
