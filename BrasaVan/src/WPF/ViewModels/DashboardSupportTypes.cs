/*
 * WPF-bound row and helper types for charts, capacity grades, safety checks, pie slices, load
 * tables, commands, string matching, score chips, validation and reinforcement rates. Display rows
 * turn a ColorHex string into a frozen brush when ColorBrush is read, falling back to a fixed
 * built-in brush when the text can't be parsed. Bar rows give a pair of star widths from a
 * Percentage on a 0 to 100 scale, so a bar and its empty remainder share one row. Load rows copy
 * field by field to and from structural model types, and the base class validates data-annotation
 * attributes on each property change. The types share no state.
 */
using System;
using System.Linq;
using System.Windows.Media;
using BrasaVan.Sustainability.Contracts.Domain;

namespace BrasaVan.WPF.ViewModels
{
    // Chart item for chart visualization
    public class CategoryChartItem
    {
        /// <summary>
        /// Filled only through the ColorBrush setter; the getter never stores the brush it parses.
        /// </summary>
        private Brush _colorBrush;
        /// <summary>
        /// Cache for SegmentBrush, filled on first read and never cleared, so changes to
        /// MaterialSegments or ColorHex made after that first read do not show in the bar.
        /// </summary>
        private LinearGradientBrush _segmentBrush;

        public string Category { get; set; }
        public double Value { get; set; }
        public string FormattedValue { get; set; }
        /// <summary>
        /// Read on a 0 to 100 scale, since the empty width is taken as 100 minus this value.
        /// </summary>
        public double Percentage { get; set; }
        public string FormattedPercentage { get; set; }

        /// <summary>Star-ratio slices for the bar (avoids relying on Grid* on Border.Width when default binding fails).</summary>
        public System.Windows.GridLength BarWidthStar =>
            new System.Windows.GridLength(System.Math.Max(0.001, Percentage), System.Windows.GridUnitType.Star);
        /// <summary>
        /// Both widths are floored at 0.001 so neither star weight reaches zero or goes negative; a
        /// Percentage of 25 gives a 25* bar against a 75* remainder, so the bar fills a quarter,
        /// while 120 gives 120* against 0.001*.
        /// </summary>
        public System.Windows.GridLength EmptyWidthStar =>
            new System.Windows.GridLength(System.Math.Max(0.001, 100.0 - Percentage), System.Windows.GridUnitType.Star);
        public Brush ColorBrush
        {
            get
            {
                // A brush assigned through the setter wins; otherwise the color is parsed again on
                // each read and a new frozen brush is returned.
                if (_colorBrush != null) return _colorBrush;

                try
                {
                    // Only the first six hex digits are read as red, green and blue, so "#AABBCC"
                    // gives 170, 187 and 204, and an eight-digit value is taken by its first three
                    // byte pairs; fewer than six digits or a non-hex character throws and lands on
                    // SlateBlue.
                    string hex = (ColorHex ?? "#7C3AED").TrimStart('#');
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    var segBrush = new SolidColorBrush(Color.FromRgb(r, g, b));
                    // Freezing makes the brush read-only, which lets WPF share it across threads
                    // and skip change tracking.
                    segBrush.Freeze();
                    return segBrush;
                }
                catch
                {
                    return Brushes.SlateBlue;
                }
            }
            set { _colorBrush = value; }
        }

        /// <summary>
        /// The getters use this same text when ColorHex is set to null.
        /// </summary>
        public string ColorHex { get; set; } = "#7C3AED";

        // Full material distribution for this category (used to draw multi-color segments)
        public System.Collections.Generic.List<MaterialSegmentItem> MaterialSegments { get; set; } = new();

        // Builds a LinearGradientBrush where each segment is sized by WidthFraction
        public LinearGradientBrush SegmentBrush
        {
            get
            {
                if (_segmentBrush != null) return _segmentBrush;
                _segmentBrush = BuildSegmentBrush();
                return _segmentBrush;
            }
        }

        private LinearGradientBrush BuildSegmentBrush()
        {
            // StartPoint (0,0) to EndPoint (1,0) runs the gradient left to right across the bar,
            // so each stop offset is a fraction of the bar's width.
            var brush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 0)
            };

            // With no segments the bar is one solid color: two stops of the same color at offsets
            // 0 and 1.
            if (MaterialSegments == null || MaterialSegments.Count == 0)
            {
                var singleColor = ParseSegmentColor(ColorHex ?? "#7C3AED");
                brush.GradientStops.Add(new GradientStop(singleColor, 0));
                brush.GradientStops.Add(new GradientStop(singleColor, 1));
                brush.Freeze();
                return brush;
            }

            // Each segment adds two stops of one color at its start and end offsets, so colors
            // meet with hard edges instead of blending; segments of 0.5 and 0.3 give color A at 0
            // and 0.5, then color B at 0.5 and 0.8.
            double position = 0.0;
            foreach (var seg in MaterialSegments)
            {
                // Offsets are clamped at 1, so once the fractions sum past 1 every later segment
                // gets zero width and is not seen.
                double next = Math.Min(1.0, position + seg.WidthFraction);
                var color = ParseSegmentColor(seg.ColorHex ?? "#94A3B8");
                brush.GradientStops.Add(new GradientStop(color, position));
                brush.GradientStops.Add(new GradientStop(color, next));
                position = next;
            }
            // Close any rounding gap at the end
            if (position < 1.0 && MaterialSegments.Count > 0)
            {
                // In the 0.5 and 0.3 example position ends at 0.8, so B gets one more stop at 1.0
                // and covers the remaining 0.2.
                var lastColor = ParseSegmentColor(MaterialSegments[MaterialSegments.Count - 1].ColorHex ?? "#94A3B8");
                brush.GradientStops.Add(new GradientStop(lastColor, 1.0));
            }

            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Any failure, including short or non-hex text, gives Gray instead of throwing; null is
        /// first replaced by the default segment text.
        /// </summary>
        private static Color ParseSegmentColor(string hex)
        {
            try
            {
                hex = (hex ?? "#94A3B8").TrimStart('#');
                byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                return Color.FromRgb(r, g, b);
            }
            catch { return Colors.Gray; }
        }
    }

    // Capacity utilization item
    public class CapacityUtilizationItem
    {
        /// <summary>
        /// Filled only after a successful parse, so a good color is parsed once; a bad one is
        /// retried on each read and returns Gray every time.
        /// </summary>
        private SolidColorBrush _colorBrush;

        public string Grade { get; set; }
        public int Count { get; set; }
        public double Percentage { get; set; }
        public string Description { get; set; }
        public string ColorHex { get; set; }

        public System.Windows.GridLength BarWidthStar =>
            new System.Windows.GridLength(System.Math.Max(0.001, Percentage), System.Windows.GridUnitType.Star);
        public System.Windows.GridLength EmptyWidthStar =>
            new System.Windows.GridLength(System.Math.Max(0.001, 100.0 - Percentage), System.Windows.GridUnitType.Star);

        public SolidColorBrush ColorBrush
        {
            get
            {
                if (_colorBrush != null) return _colorBrush;

                try
                {
                    string hex = (ColorHex ?? "#9CA3AF").TrimStart('#');
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    _colorBrush = new SolidColorBrush(Color.FromRgb(r, g, b));
                    _colorBrush.Freeze();
                    return _colorBrush;
                }
                catch
                {
                    return Brushes.Gray;
                }
            }
        }

        /// <summary>
        /// Count 1 gives "1 element", while 0 and 2 give "0 elements" and "2 elements".
        /// </summary>
        public string FormattedCount => $"{Count} element{(Count != 1 ? "s" : "")}";
        /// <summary>
        /// One decimal in the current culture, so 12.345 becomes "12.3%".
        /// </summary>
        public string FormattedPercentage => $"{Percentage:F1}%";
    }

    // Safety check row item
    public class SafetyCheckRowItem : System.ComponentModel.INotifyPropertyChanged
    {
        private SolidColorBrush _colorBrush;
        public string Name { get; set; }
        public long ElementId { get; set; }
        public string ElementIdText => ElementId.ToString(); // Text for display/binding
        public string Category { get; set; }
        public string DemandText { get; set; }
        public string CapacityText { get; set; }
        public string CapacityRatioText { get; set; }
        public double CapacityRatio { get; set; }
        public string ColorHex { get; set; }
        private string _rightSizingText = string.Empty;
        /// <summary>
        /// Only this property raises PropertyChanged, so changes to the row's other properties
        /// after binding are not announced to the view.
        /// </summary>
        public string RightSizingText
        {
            get => _rightSizingText;
            set { _rightSizingText = value; OnPropertyChanged("RightSizingText"); }
        }
        public string UniqueId { get; set; }

        /// <summary>Result tags attached to this row.</summary>
        public System.Collections.Generic.List<BrasaVan.StructuralAnalysis.Core.Models.ResultTag> Tags { get; set; }
            = new System.Collections.Generic.List<BrasaVan.StructuralAnalysis.Core.Models.ResultTag>();

        public bool HasTrace { get; set; }
        public bool IsNoDemand { get; set; }

        // Returns brush for individual bar
        public SolidColorBrush ColorBrush
        {
            get
            {
                // A null ColorHex falls back to the default text; unparseable text returns
                // Brushes.Red without caching, so it is parsed again on the next read.
                if (_colorBrush != null) return _colorBrush;

                try
                {
                    string hex = (ColorHex ?? "#EF4444").TrimStart('#');
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    _colorBrush = new SolidColorBrush(Color.FromRgb(r, g, b));
                    _colorBrush.Freeze();
                    return _colorBrush;
                }
                catch
                {
                    return Brushes.Red;
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name when no argument is given; RightSizingText passes its name
        /// as a literal, which has the same effect.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    // Pie chart item
    public class PieChartItem
    {
        private SolidColorBrush _colorBrush;

        public string Label { get; set; }
        public double Value { get; set; }
        public double Percentage { get; set; }
        public string ColorHex { get; set; }

        public SolidColorBrush ColorBrush
        {
            get
            {
                // Cached on a successful parse; unparseable text returns Gray without caching, and
                // a null ColorHex parses the default text.
                if (_colorBrush != null) return _colorBrush;

                try
                {
                    string hex = (ColorHex ?? "#94A3B8").TrimStart('#');
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    _colorBrush = new SolidColorBrush(Color.FromRgb(r, g, b));
                    _colorBrush.Freeze();
                    return _colorBrush;
                }
                catch
                {
                    return Brushes.Gray;
                }
            }
        }

        public string FormattedValue { get; set; }
        /// <summary>
        /// One decimal in the current culture, as for the capacity rows.
        /// </summary>
        public string FormattedPercentage => $"{Percentage:F1}%";
    }

    // Comparison result container
    public class ComparisonResult
    {
        /// <summary>
        /// Holds two snapshots side by side; nothing here fills them or checks that either is set.
        /// </summary>
        public ComparisonSnapshot Baseline { get; set; }
        public ComparisonSnapshot Current { get; set; }
    }

    // Single snapshot in time (metrics + breakdown)
    public class ComparisonSnapshot
    {
        public MetricsModel Metrics { get; set; }
        public BreakdownModel Breakdown { get; set; }
    }

    // View model for a load combination row
    public class LoadComboViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _id = string.Empty;
        private string _name = string.Empty;
        private double _dead;
        private double _live;
        private double _wind;
        private double _snow;
        /// <summary>
        /// A new combination starts as "Strength" with all four load factors at zero.
        /// </summary>
        private string _type = "Strength";

        /// <summary>
        /// Every setter raises PropertyChanged, even when the new value equals the old one.
        /// </summary>
        public string Id { get => _id; set { _id = value; Notify(nameof(Id)); } }
        public string Name { get => _name; set { _name = value; Notify(nameof(Name)); } }
        public double DeadLoadFactor { get => _dead; set { _dead = value; Notify(nameof(DeadLoadFactor)); } }
        public double LiveLoadFactor { get => _live; set { _live = value; Notify(nameof(LiveLoadFactor)); } }
        public double WindLoadFactor { get => _wind; set { _wind = value; Notify(nameof(WindLoadFactor)); } }
        public double SnowLoadFactor { get => _snow; set { _snow = value; Notify(nameof(SnowLoadFactor)); } }
        public string Type { get => _type; set { _type = value; Notify(nameof(Type)); } }

        /// <summary>
        /// ToModel and FromModel copy the same seven fields in both directions, so a round trip
        /// keeps them all; a field added to LoadComboDef has to be added to both.
        /// </summary>
        public BrasaVan.StructuralAnalysis.Core.Models.LoadComboDef ToModel() =>
            new() { Id = Id, Name = Name, DeadLoadFactor = DeadLoadFactor, LiveLoadFactor = LiveLoadFactor, WindLoadFactor = WindLoadFactor, SnowLoadFactor = SnowLoadFactor, Type = Type };
        /// <summary>
        /// FromModel goes through the setters, so notifications fire before anything can have
        /// subscribed, and a null model throws NullReferenceException on the first field read.
        /// </summary>
        public static LoadComboViewModel FromModel(BrasaVan.StructuralAnalysis.Core.Models.LoadComboDef m) =>
            new() { Id = m.Id, Name = m.Name, DeadLoadFactor = m.DeadLoadFactor, LiveLoadFactor = m.LiveLoadFactor, WindLoadFactor = m.WindLoadFactor, SnowLoadFactor = m.SnowLoadFactor, Type = m.Type };

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
    }

    // View model for a load table row
    public class LoadRowViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _loadId = string.Empty;
        private string _name = string.Empty;
        private string _slabElement = string.Empty;
        private double _areaLoad;
        /// <summary>
        /// A new row starts in the "DL" group with a zero area load.
        /// </summary>
        private string _loadGroup = "DL";
        private string _notes = string.Empty;

        public string LoadId { get => _loadId; set { _loadId = value; Notify(nameof(LoadId)); } }
        public string Name { get => _name; set { _name = value; Notify(nameof(Name)); } }
        public string SlabElementName { get => _slabElement; set { _slabElement = value; Notify(nameof(SlabElementName)); } }
        public double AreaLoadKnPerSqm { get => _areaLoad; set { _areaLoad = value; Notify(nameof(AreaLoadKnPerSqm)); } }
        public string LoadGroup { get => _loadGroup; set { _loadGroup = value; Notify(nameof(LoadGroup)); } }
        public string Notes { get => _notes; set { _notes = value; Notify(nameof(Notes)); } }

        /// <summary>
        /// Copies the same six fields as FromModel, so a round trip keeps every field.
        /// </summary>
        public BrasaVan.StructuralAnalysis.Core.Models.LoadRow ToModel() =>
            new() { LoadId = LoadId, Name = Name, SlabElementName = SlabElementName, AreaLoadKnPerSqm = AreaLoadKnPerSqm, LoadGroup = LoadGroup, Notes = Notes };
        public static LoadRowViewModel FromModel(BrasaVan.StructuralAnalysis.Core.Models.LoadRow r) =>
            new() { LoadId = r.LoadId, Name = r.Name, SlabElementName = r.SlabElementName, AreaLoadKnPerSqm = r.AreaLoadKnPerSqm, LoadGroup = r.LoadGroup, Notes = r.Notes };

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
    }

    // Simple relay command for button bindings
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly System.Action<object?> _execute;
        private readonly System.Predicate<object?>? _canExecute;

        /// <summary>
        /// A null execute throws at construction, so Execute never has to check it; a null
        /// canExecute leaves the command always enabled.
        /// </summary>
        public RelayCommand(System.Action<object?> execute, System.Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new System.ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(object? parameter) => _execute(parameter);
        /// <summary>
        /// Handlers go to CommandManager.RequerySuggested, so WPF asks CanExecute again after its
        /// own input and focus events rather than on a signal from this command; the manager holds
        /// those handlers only weakly.
        /// </summary>
        public event System.EventHandler? CanExecuteChanged
        {
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }
    }

    /// <summary>
    /// Extension methods for string matching - used for intelligent element categorization
    /// </summary>
    internal static class StringAutoMapExtensions
    {
        /// <summary>
        /// Checks if the string contains any of the specified values (case-insensitive)
        /// </summary>
        public static bool ContainsAny(this string source, params string[] values)
        {
            // A null or empty source is false whatever values are given.
            if (string.IsNullOrEmpty(source))
                return false;

            // Values are tried in order and the first hit returns; "Concrete
            // Slab".ContainsAny("wall", "SLAB") is true on the second value. An empty value
            // matches any non-empty source because IndexOf finds "" at 0, and a null value makes
            // IndexOf throw.
            foreach (var value in values)
            {
                if (source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a value to the list only if it doesn't already exist (case-insensitive)
        /// </summary>
        public static void TryAdd(this System.Collections.Generic.List<string> list, string value)
        {
            // A linear scan on each call; with "Steel" already listed, TryAdd("STEEL") adds
            // nothing, and a null is added only when no null is present, since string.Equals
            // treats two nulls as equal.
            if (!list.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)))
                list.Add(value);
        }
    }

    /// <summary>
    /// A metric a project can be scored on, with whether it is currently in the score
    /// and a tooltip explaining that state.
    /// </summary>
    public sealed class ScoreMetricChip
    {
        /// <summary>
        /// The tooltip is fixed at construction, with what naming the metric in both the active and
        /// the inactive wording.
        /// </summary>
        public ScoreMetricChip(string name, bool isActive, string what)
        {
            Name = name;
            IsActive = isActive;
            Tooltip = isActive
                ? $"{what} is in the score."
                : $"{what} is not in the score. Switch it on in Configuration.";
        }

        public string Name { get; }
        public bool IsActive { get; }
        public string Tooltip { get; }
    }

    /// <summary>
    /// Base class for ViewModels implementing INotifyPropertyChanged and IDataErrorInfo
    /// Provides automatic validation, property change notifications, and error handling
    /// </summary>
    public abstract class BrasaVanVMBase : System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Event raised when a property value changes
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets whether the ViewModel has validation errors
        /// </summary>
        public bool HasErrors => _errors.Values.Any(v => !string.IsNullOrEmpty(v));

        /// <summary>
        /// Gets all current validation errors
        /// </summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, string> Errors => _errors;

        /// <summary>
        /// Raises the property change notification
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets a property value and triggers change notification and validation
        /// </summary>
        /// <typeparam name="T">Property type</typeparam>
        /// <param name="storage">Reference to storage field</param>
        /// <param name="value">New value</param>
        /// <param name="propertyName">Property name</param>
        /// <returns>True if value changed, false otherwise</returns>
        protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // An equal value returns false without raising anything, so setting the same value
            // again neither notifies nor revalidates.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(storage, value))
                return false;

            // The field is stored before ValidateProperty runs because validation reads the
            // current value back through reflection; HasErrors is announced last so bindings see
            // the updated error set.
            storage = value;
            OnPropertyChanged(propertyName);
            ValidateProperty(propertyName);
            OnPropertyChanged("HasErrors");
            return true;
        }

        /// <summary>
        /// Validates all properties and updates error state
        /// </summary>
        public bool IsValid()
        {
            // Only public instance properties carrying an attribute derived from
            // ValidationAttribute are checked; the rest keep whatever entry they already have.
            foreach (var prop in this.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (Attribute.IsDefined(prop, typeof(System.ComponentModel.DataAnnotations.ValidationAttribute)))
                {
                    ValidateProperty(prop.Name);
                }
            }
            OnPropertyChanged("HasErrors");
            return !HasErrors;
        }

        #region IDataErrorInfo Implementation

        /// <summary>
        /// Per-property messages; a valid property holds an empty string instead of being removed,
        /// which is why HasErrors looks for non-empty values.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _errors = new();

        /// <summary>
        /// IDataErrorInfo - Error message for the object (always empty)
        /// </summary>
        string System.ComponentModel.IDataErrorInfo.Error => string.Empty;

        /// <summary>
        /// IDataErrorInfo - Error message for specified property name
        /// </summary>
        string System.ComponentModel.IDataErrorInfo.this[string propertyName]
        {
            get
            {
                // Each read by the binding engine validates first, so the message matches the
                // current value even when it was set without SetProperty; a null name skips
                // validation and looks up the empty key, which validation never writes.
                ValidateProperty(propertyName);
                return _errors.TryGetValue(propertyName ?? string.Empty, out var msg)
                    ? (msg ?? string.Empty)
                    : string.Empty;
            }
        }

        private void ValidateProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                return;

            try
            {
                var prop = this.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (prop == null) return;

                object value;
                try
                {
                    // A getter that throws is validated as null, so a Required attribute would
                    // then report its message.
                    value = prop.GetValue(this);
                }
                catch
                {
                    value = null;
                }

                var context = new System.ComponentModel.DataAnnotations.ValidationContext(this, null, null) { MemberName = propertyName };
                var results = new System.Collections.Generic.List<System.ComponentModel.DataAnnotations.ValidationResult>();

                // Checks the property's validation attributes against value and collects every
                // failure into results.
                var valid = System.ComponentModel.DataAnnotations.Validator.TryValidateProperty(value, context, results);

                if (valid)
                {
                    _errors[propertyName] = string.Empty;
                }
                else
                {
                    // Only the first failure message is kept; a failure without a message is
                    // stored as "Invalid".
                    _errors[propertyName] = results.FirstOrDefault()?.ErrorMessage ?? "Invalid";
                }
            }
            catch
            {
                // Any exception during lookup or validation clears the entry, so a validation
                // fault never shows up as an error message.
                _errors[propertyName] = string.Empty;
            }
        }

        #endregion
    }

    /// <summary>One editable reinforcement rate per category.</summary>
    public sealed class ReinforcementCategoryRow : System.ComponentModel.INotifyPropertyChanged
    {
        private double _kgPerM3;

        public ReinforcementCategoryRow(BrasaVan.Sustainability.Contracts.Domain.ReinforcementDefault d)
        {
            Category = d.Category;
            // A missing shipped rate starts the editor at 0 and marks HasDefault false.
            _kgPerM3 = d.KgPerM3 ?? 0;
            HasDefault = d.KgPerM3.HasValue;
            // The hint needs both bounds and rounds each to a whole number, so 79.6 and 150 give
            // "typical 80 to 150"; with either bound missing it reads "No default".
            RangeHint = d.RangeMinKgPerM3.HasValue && d.RangeMaxKgPerM3.HasValue
                ? $"typical {d.RangeMinKgPerM3:0} to {d.RangeMaxKgPerM3:0}"
                : "No default";
            DefaultKgPerM3 = d.KgPerM3 ?? 0;
        }

        /// <summary>The shipped default, so a reset is local instead of a new request.</summary>
        public double DefaultKgPerM3 { get; }

        public string Category { get; }
        public bool HasDefault { get; }
        public string RangeHint { get; }

        public double KgPerM3
        {
            get => _kgPerM3;
            set
            {
                double v = value < 0 ? 0 : value;   // a negative rate would reduce the carbon
                // The clamp runs first, so setting -5 on a row already at 0 stores nothing and
                // raises no change, while -5 on a row at 120 stores 0.
                if (_kgPerM3 == v) return;
                _kgPerM3 = v;
                OnPropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies KgPerM3, the only property here that changes after
        /// construction.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
