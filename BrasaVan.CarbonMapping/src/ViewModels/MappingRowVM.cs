/*
 * Holds helper view-models for layered assemblies. LayerDetailLine turns one LayerMappingRow into
 * fixed display strings. EditableLayer wraps an AssemblyLayer within a LayerEditSession and hands
 * find, remove and recount work to that session. AssemblyEditResult carries the edited layer list
 * out. SystemInputRow keeps raw text for a template input and parses it each time Value is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.CarbonMapping.ViewModels
{
    public sealed class LayerDetailLine
    {
        public LayerDetailLine(LayerMappingRow layer)
        {
            // LayerIndex is zero-based, so layer 0 is shown as "1".
            Number = (layer.LayerIndex + 1).ToString(CultureInfo.InvariantCulture);
            Material = String.IsNullOrWhiteSpace(layer.RevitMaterialName) ? "(no material)" : layer.RevitMaterialName;
            // For example, 12.34 is shown as "12.3 mm", and zero or negative thickness is shown as
            // "no thickness".
            Thickness = layer.ThicknessMm > 0 ? layer.ThicknessMm.ToString("0.#", CultureInfo.InvariantCulture) + " mm" : "no thickness";
            Volume = layer.VolumeM3.ToString("N2", CultureInfo.InvariantCulture) + " m³";
            CarbonRecord = layer.ECI > 0 ? layer.MaterialName + " (" + layer.CarbonSourceName + "), " + layer.EciDisplay : "no carbon record";
            // A blank product name on a priced layer is shown as "class default".
            CostProduct = layer.CostEurM3 > 0
                ? (String.IsNullOrWhiteSpace(layer.CostProductName) ? "class default" : layer.CostProductName) + " (" + layer.CostSourceName + "), " + layer.CostEurM3.ToString("N0", CultureInfo.InvariantCulture) + "/m³"
                : "no cost product";
            // The carbon figure comes from MappingCategoryTotals and is rounded to whole
            // kilograms, so 1234.6 becomes "1,235 kgCO2e".
            Carbon = MappingCategoryTotals.LayerCarbonKgCo2e(layer).ToString("N0", CultureInfo.InvariantCulture) + " kgCO2e";
        }
        public string Number { get; }
        public string Material { get; }
        public string Thickness { get; }
        public string Volume { get; }
        public string CarbonRecord { get; }
        public string CostProduct { get; }
        public string Carbon { get; }
    }

    public sealed class AssemblyEditResult
    {
        public string AssemblyName { get; set; }
        /// <summary>
        /// Layers starts as an empty list rather than null.
        /// </summary>
        public List<AssemblyLayer> Layers { get; set; } = new List<AssemblyLayer>();
        public bool ResetToModel { get; set; }
    }

    public sealed class EditableLayer : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly LayerEditSession _session;
        private bool _busy;

        public EditableLayer(LayerEditSession session, AssemblyLayer layer)
        {
            _session = session;
            // A null layer is replaced by a new one with a 10 mm thickness.
            Layer = layer ?? new AssemblyLayer { ThicknessMm = 10 };
            // Find is disabled while IsBusy is true.
            FindCommand = new RelayCommand(async _ => await _session.FindAsync(this), _ => !_busy);
            RemoveCommand = new RelayCommand(_ => _session.Remove(this), null);
        }

        public AssemblyLayer Layer { get; set; }
        public System.Windows.Input.ICommand FindCommand { get; }
        public System.Windows.Input.ICommand RemoveCommand { get; }
        /// <summary>
        /// Position in the session's list plus one, or 0 when the layer is not in the list.
        /// </summary>
        public int Number => _session.Layers.IndexOf(this) + 1;

        public string MaterialName
        {
            get { return Layer.MaterialName ?? string.Empty; }
            set
            {
                // Re-entering the same name returns early so the matched record is not wiped. A
                // real change clears the record and its carbon value, so RecordText falls back to
                // "No record yet".
                if (Layer.MaterialName == value) return;
                Layer.MaterialName = value;
                Layer.RecordName = null;
                Layer.DatabaseSource = null;
                Layer.EmbodiedCarbon = 0;
                Changed("MaterialName"); Changed("RecordText");
                _session.Recount();
            }
        }

        public string MaterialClass
        {
            get { return Layer.MaterialClass ?? string.Empty; }
            set { Layer.MaterialClass = value; Changed("MaterialClass"); }
        }

        public string ThicknessText
        {
            get { return Layer.ThicknessMm > 0 ? Layer.ThicknessMm.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty; }
            set
            {
                double mm;
                // Accepts a comma as the decimal separator. Text that does not parse leaves mm at
                // 0, which clears the thickness and shows an empty box.
                double.TryParse((value ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out mm);
                Layer.ThicknessMm = mm > 0 ? mm : 0;
                Changed("ThicknessText");
                _session.Recount();
            }
        }

        public string RecordText
        {
            get
            {
                if (_busy) return "Searching the databases...";
                return Layer.EmbodiedCarbon > 0
                    ? (String.IsNullOrWhiteSpace(Layer.RecordName) ? Layer.MaterialName : Layer.RecordName) + " (" + Layer.DatabaseSource + "), " + Layer.EmbodiedCarbon.ToString("0.###", CultureInfo.InvariantCulture) + " " + Layer.CarbonUnit
                    : "No record yet: press Find";
            }
        }

        public bool IsBusy
        {
            get { return _busy; }
            // Asks WPF to re-query every CanExecute so FindCommand's busy check is applied again.
            set { _busy = value; Changed("IsBusy"); Changed("RecordText"); System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
        }

        public void RefreshAll()
        {
            // Includes Number because a layer's position changes when other layers are removed or
            // reordered.
            Changed("MaterialName"); Changed("MaterialClass"); Changed("ThicknessText"); Changed("RecordText"); Changed("Number");
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string n = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }
    }

    public sealed class SystemInputRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _text;
        public SystemInputRow(AssemblyTemplateInput input)
        {
            Input = input;
            // Starts with the input's default, shown with up to three decimals.
            _text = input.Default.ToString("0.###", CultureInfo.InvariantCulture);
        }

        public AssemblyTemplateInput Input { get; }
        public string Label => Input.Label + " (" + Input.Unit + ")";
        public string Source => Input.Source;

        public string Text
        {
            get { return _text; }
            set { _text = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Text")); }
        }

        public double Value
        {
            get
            {
                double value;
                // Commas become dots before parsing, so "2,5" reads as 2.5 and "1,000" as 1. Text
                // that does not parse gives NaN.
                return double.TryParse((_text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
