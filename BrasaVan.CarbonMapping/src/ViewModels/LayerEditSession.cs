/*
 * Holds the editable layer stack for one surface family and reports its totals while the designer
 * works on it. The layers come from the constructor's starting list, from an entry in the user's
 * library read through AssemblyLibraryService, or from a system template that
 * SystemAssemblyLibrary resolves against typed inputs and a mass multiplier. Every change to the
 * stack ends in Recount, which refreshes each EditableLayer row and raises TotalsText. The session
 * ends only through its callbacks: Apply and Reset hand an AssemblyEditResult to the done
 * callback, and Cancel calls the cancelled callback. Each row is built with a reference back to
 * this session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using BrasaVan.Sustainability.Contracts.Domain;
using BrasaVan.Sustainability.Services;

namespace BrasaVan.CarbonMapping.ViewModels
{
    /// <summary>
    /// State for editing the layers of one surface family, used both for the
    /// user's personal custom assemblies and for the shipped system ones.
    /// </summary>
    public sealed class LayerEditSession : INotifyPropertyChanged
    {
        private readonly AssemblyLibraryService _library;
        /// <summary>
        /// Material lookup, called with the trimmed material name and class, that returns the
        /// matching record or null.
        /// </summary>
        private readonly Func<string, string, Task<AssemblyLayer>> _find;
        private readonly Action<AssemblyEditResult> _done;
        private readonly Action _cancelled;

        private string _assemblyName;
        private string _selectedLibrary;
        private AssemblyTemplate _selectedSystem;
        /// <summary>
        /// Set while ReloadLibrary refills the list, so that selecting an entry there does not load
        /// its layers over the current stack.
        /// </summary>
        private bool _loadingLibrary;
        private bool _saveOpen;
        private string _message = string.Empty;
        private string _saveName = string.Empty;
        // The multiplier a designer exports carries over between stacks, so the
        // typical case is already filled in.
        private static string LastMultiplierText = "1";
        /// <summary>
        /// Each new session starts with the last value typed into any session, because the backing
        /// text is static.
        /// </summary>
        private string _multiplierText = LastMultiplierText;
        private string _systemSummary = string.Empty;

        public ObservableCollection<AssemblyTemplate> SystemAssemblies { get; } = new ObservableCollection<AssemblyTemplate>();
        public ObservableCollection<SystemInputRow> SystemInputs { get; } = new ObservableCollection<SystemInputRow>();
        public ObservableCollection<string> Libraries { get; } = new ObservableCollection<string>();

        /// <summary>
        /// A null or empty starting list gives one 10 mm layer, so the grid is never empty.
        /// ReloadLibrary selects assemblyName only if the library holds it. Because it runs with
        /// the loading flag set, the starting layers are not replaced.
        /// </summary>
        public LayerEditSession(string typeLabel, IEnumerable<AssemblyLayer> start, string assemblyName,
            AssemblyLibraryService library, Func<string, string, Task<AssemblyLayer>> find,
            Action<AssemblyEditResult> done, Action cancelled)
        {
            TypeLabel = typeLabel;
            _library = library;
            _find = find;
            _done = done;
            _cancelled = cancelled;
            _assemblyName = assemblyName;
            _saveName = assemblyName ?? string.Empty;

            Layers = new ObservableCollection<EditableLayer>();
            foreach (var l in start ?? Enumerable.Empty<AssemblyLayer>())
                Layers.Add(new EditableLayer(this, l));
            if (Layers.Count == 0)
                Layers.Add(new EditableLayer(this, new AssemblyLayer { ThicknessMm = 10 }));

            AddLayerCommand = new RelayCommand(_ => { Layers.Add(new EditableLayer(this, new AssemblyLayer { ThicknessMm = 10 })); Recount(); });
            // Loading is enabled only when the library has at least one entry.
            LoadCommand = new RelayCommand(_ => LoadSelected(), _ => Libraries.Count > 0);
            SaveCommand = new RelayCommand(_ => SaveToLibrary());
            ApplyCommand = new RelayCommand(_ => Apply());
            CancelCommand = new RelayCommand(_ => _cancelled?.Invoke());
            ResetCommand = new RelayCommand(_ => _done?.Invoke(new AssemblyEditResult { ResetToModel = true }));
            LoadSystemCommand = new RelayCommand(_ => LoadSystem(), _ => SelectedSystem != null);

            foreach (var t in SystemAssemblyLibrary.Templates)
                SystemAssemblies.Add(t);
            ReloadLibrary(assemblyName);
            DeleteLibraryCommand = new RelayCommand(n => DeleteFromLibrary(n as string));
            ToggleSaveCommand = new RelayCommand(_ => IsSaveOpen = !IsSaveOpen);
            Recount();
        }

        public ICommand LoadSystemCommand { get; }
        public bool HasSelectedSystem => _selectedSystem != null;
        public bool HasSystemAssemblies => SystemAssemblies.Count > 0;

        /// <summary>
        /// A template with NotIncluded text gets it appended after two spaces; otherwise the
        /// description is shown on its own.
        /// </summary>
        public string SystemDescription => _selectedSystem == null
            ? string.Empty
            : _selectedSystem.Description + (string.IsNullOrWhiteSpace(_selectedSystem.NotIncluded)
                ? ""
                : "  Not included: " + _selectedSystem.NotIncluded);

        public AssemblyTemplate SelectedSystem
        {
            get { return _selectedSystem; }
            set
            {
                _selectedSystem = value;
                // The library selection is cleared through the field, not the property, so
                // SelectedLibrary's setter does not load a stack or clear this selection again.
                if (value != null) { _selectedLibrary = null; Changed("SelectedLibrary"); }
                SystemInputs.Clear();
                if (value != null)
                {
                    // The quantity is the stack's length/area, which we already
                    // know, so it is not asked for.
                    foreach (var i in value.Inputs.Where(x => x.Key != value.QuantityInput))
                        SystemInputs.Add(new SystemInputRow(i));
                }
                // A summary belongs to the template that produced it, so it is cleared on every
                // change of selection.
                SystemSummary = string.Empty;
                Changed("SelectedSystem");
                Changed("SystemDescription");
                Changed("HasSelectedSystem");
            }
        }

        public string MultiplierText
        {
            get { return _multiplierText; }
            set { _multiplierText = value; LastMultiplierText = value; Changed("MultiplierText"); }
        }

        public string SystemSummary
        {
            get { return _systemSummary; }
            private set { _systemSummary = value ?? string.Empty; Changed("SystemSummary"); }
        }

        /// <summary>
        /// Reads each input row into a dictionary keyed by input key, parses the multiplier, and
        /// lets SystemAssemblyLibrary.Resolve build the layers. Resolve returns an error text, or
        /// null on success.
        /// </summary>
        private void LoadSystem()
        {
            if (_selectedSystem == null) return;
            var values = new Dictionary<string, double>();
            foreach (var row in SystemInputs) values[row.Input.Key] = row.Value;

            double m;
            // Comma and point are both accepted as the decimal mark, and unparseable text counts
            // as 1. For example, "1,5" gives 1.5 and "abc" gives 1.
            double multiplier = double.TryParse((MultiplierText ?? "").Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out m) ? m : 1;
            // Both ends are allowed, so 1 and 3 pass and 3.2 is rejected with the stack left
            // unchanged.
            if (multiplier < 1 || multiplier > 3)
            {
                Message = "The mass multiplier must be between 1 and 3.";
                return;
            }

            ResolvedAssembly resolved;
            string error = SystemAssemblyLibrary.Resolve(_selectedSystem.Id, values, multiplier, out resolved);
            if (error != null) { Message = error; return; }

            // The resolved template replaces the whole stack, including any layers the designer
            // had typed.
            Layers.Clear();
            foreach (var l in resolved.Assembly.Layers) Layers.Add(new EditableLayer(this, l));
            // Offer it under its own name if the designer then wants to save it.
            _assemblyName = resolved.Assembly.Name;
            SaveName = resolved.Assembly.Name;

            // The index depends on its own unit: per square metre for a
            // facade or a roof, per metre of run for foundations and internal
            // partitions. Say which in the summary.
            string perUnit = _selectedSystem.Basis == "m" ? "kgCO₂e/m" : "kgCO₂e/m²";
            SystemSummary = resolved.Totals.CarbonKgCo2ePerUnit.ToString("0.00", CultureInfo.InvariantCulture) + " " + perUnit
                            + (resolved.Notes.Count > 0 ? "  ·  " + string.Join(" ", resolved.Notes) : "");
            Message = string.Empty;
            Recount();
        }

        public string TypeLabel { get; }
        public ObservableCollection<EditableLayer> Layers { get; }
        public ICommand AddLayerCommand { get; }
        public ICommand LoadCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ResetCommand { get; }

        public string Message
        {
            get { return _message; }
            private set { _message = value ?? string.Empty; Changed("Message"); Changed("HasMessage"); }
        }
        public bool HasMessage => _message.Length > 0;

        /// <summary>
        /// Choosing a library entry clears the system template and loads that entry at once. A null
        /// value or a reload in progress only records the choice.
        /// </summary>
        public string SelectedLibrary
        {
            get { return _selectedLibrary; }
            set
            {
                _selectedLibrary = value;
                Changed("SelectedLibrary");
                if (value == null || _loadingLibrary) return;
                SelectedSystem = null;
                LoadSelected();
            }
        }

        public bool IsSaveOpen
        {
            get { return _saveOpen; }
            set { _saveOpen = value; Changed("IsSaveOpen"); }
        }
        public ICommand DeleteLibraryCommand { get; }
        public ICommand ToggleSaveCommand { get; }

        public bool LibraryIsEmpty => Libraries.Count == 0;

        public string SaveName
        {
            get { return _saveName; }
            set { _saveName = value; Changed("SaveName"); }
        }

        /// <summary>
        /// Totals are recomputed on every read, so Recount only has to raise the change. For
        /// example, a thickness of 250.0 shows as "250" and 12.34 shows as "12.3".
        /// </summary>
        public string TotalsText
        {
            get
            {
                var t = AssemblyTotals.Compute(Layers.Select(l => l.Layer));
                return "Total " + t.ThicknessMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm  ·  "
                    + t.CarbonKgCo2ePerM2.ToString("0.00", CultureInfo.InvariantCulture) + " kgCO₂e/m²  ·  "
                    + t.CostEurPerM2.ToString("0.00", CultureInfo.InvariantCulture) + " EUR/m²"
                    + (t.LayersNotCounted > 0 ? string.Format("  ·  {0} layer(s) with a per-metre value are not counted", t.LayersNotCounted) : "")
                    + (Layers.Any(l => l.Layer.EmbodiedCarbon <= 0) ? "  ·  layers without a record are looked up when the analysis runs" : "");
            }
        }

        /// <summary>
        /// Each row is refreshed before TotalsText is raised, so bindings see row values and totals
        /// that agree.
        /// </summary>
        internal void Recount()
        {
            foreach (var l in Layers) l.RefreshAll();
            Changed("TotalsText");
        }

        internal void Remove(EditableLayer layer)
        {
            Layers.Remove(layer);
            Recount();
        }

        /// <summary>
        /// Searches for the row's material and, on a match, replaces the row's layer with the found
        /// record.
        /// </summary>
        internal async Task FindAsync(EditableLayer row)
        {
            string name = row.MaterialName?.Trim();
            if (string.IsNullOrEmpty(name)) { Message = "Type a material first."; return; }
            // The busy flag is cleared in finally, so a search that throws still frees the row.
            row.IsBusy = true;
            Message = string.Empty;
            AssemblyLayer found = null;
            try { found = await _find(name, row.MaterialClass?.Trim()); }
            catch (Exception ex) { Message = "The search failed: " + ex.Message; }
            finally { row.IsBusy = false; }

            // A result with no positive embodied carbon is handled as no result, and the row keeps
            // its layer.
            if (found == null || found.EmbodiedCarbon <= 0)
            {
                Message = "No record found for \"" + name + "\".";
                row.RefreshAll();
                return;
            }
            // Keep what the designer typed and the thickness they had set.
            double keep = row.Layer.ThicknessMm;
            found.MaterialName = name;
            if (string.IsNullOrWhiteSpace(found.MaterialClass)) found.MaterialClass = row.MaterialClass;
            found.ThicknessMm = keep;
            row.Layer = found;
            Recount();
        }

        /// <summary>
        /// Rebuilds the name list from the service and keeps select as the selection only if the
        /// list still contains it.
        /// </summary>
        private void ReloadLibrary(string select = null)
        {
            _loadingLibrary = true;
            Libraries.Clear();
            foreach (var a in _library.List()) Libraries.Add(a.Name);
            SelectedLibrary = (select != null && Libraries.Contains(select)) ? select : null;
            _loadingLibrary = false;
            Changed("LibraryIsEmpty");
        }

        private void DeleteFromLibrary(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            if (!_library.Delete(name)) { Message = "Could not delete that assembly."; return; }
            // Deleting the selected entry clears the selection, while deleting another entry keeps
            // it. The layers on screen are not touched.
            ReloadLibrary(SelectedLibrary == name ? null : SelectedLibrary);
        }

        /// <summary>
        /// Finds the entry by exact name in a fresh listing of the library. When nothing matches,
        /// including a null selection, it shows the message and keeps the current stack.
        /// </summary>
        private void LoadSelected()
        {
            var all = _library.List();
            var a = all.FirstOrDefault(x => x.Name == SelectedLibrary);
            if (a == null) { Message = "The library is empty. Save a stack first."; return; }
            Layers.Clear();
            foreach (var l in a.Layers) Layers.Add(new EditableLayer(this, l));
            _assemblyName = a.Name;
            SaveName = a.Name;
            Message = string.Empty;
            Recount();
        }

        private void SaveToLibrary()
        {
            // Save returns an error text, or null on success. On success the trimmed name becomes
            // the assembly name.
            string error = _library.Save(SaveName, Layers.Select(l => l.Layer));
            if (error != null) { Message = error; return; }
            _assemblyName = SaveName.Trim();
            // The reload selects the saved entry under the loading guard, so the stack stays as
            // the designer left it.
            ReloadLibrary(_assemblyName);
            IsSaveOpen = false;
            Message = "Saved to your library.";
        }

        /// <summary>
        /// Sends the stack back only if it passes MaterialAssembly.Validate and every layer has a
        /// positive thickness.
        /// </summary>
        private void Apply()
        {
            var layers = Layers.Select(l => l.Layer).ToList();
            string error = MaterialAssembly.Validate(new MaterialAssembly { Name = "x", Layers = layers });
            if (error != null) { Message = error; return; }
            // The negated comparison also catches NaN. For example, thicknesses 10, 0 and 5 give
            // index 1, which the message reports as "Layer 2".
            int missing = layers.FindIndex(l => !(l.ThicknessMm > 0));
            if (missing >= 0)
            {
                Message = string.Format("Layer {0} has no thickness, so it cannot be applied to a Type. Save it to your library instead.", missing + 1);
                return;
            }
            // The assembly name is the last one loaded, resolved or saved, or the constructor's
            // value if none of those happened.
            _done?.Invoke(new AssemblyEditResult { Layers = layers, AssemblyName = _assemblyName });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Each call here passes the property name explicitly. Without one, the caller's member
        /// name is used.
        /// </summary>
        private void Changed([CallerMemberName] string n = null)
        { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n)); }
    }
}
