/*
 * Turns a CapacityTrace into bindable collections, strings, brushes and grid proportions for a
 * calculation-details panel. LoadTrace is the entry point: a null trace goes to Clear, and any
 * other trace rebuilds the collections through CalcNoteFormat helpers, derives the header text,
 * fills the report fields and sizes the ratio bar. Every private setter raises PropertyChanged,
 * and setters behind derived flags (HasNoTrace, HasNoSteps, HasCheckClause) raise the derived name
 * too. HasMaterial has no setter, so its change is raised by hand after Material is refilled. In
 * both LoadTrace and Clear, HasTrace is assigned last, after every other field is in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BrasaVan.StructuralAnalysis.Core.Models;

namespace BrasaVan.WPF.ViewModels
{
    /// <summary>
    /// Binding source for the calculation-details panel. Flattens a
    /// <see cref="CapacityTrace"/> into display rows/brushes at boundary.
    /// </summary>
    public class CalcDetailsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The collections are get-only and reused: LoadTrace and Clear empty and refill the same
        /// instances, so bindings never need to be re-pointed.
        /// </summary>
        public ObservableCollection<CalcInputRow> Inputs { get; } = new();
        public ObservableCollection<TraceInput> Material { get; } = new();
        public ObservableCollection<CalcStepRow> Steps { get; } = new();
        public ObservableCollection<CalcNoteFlag> Flags { get; } = new();
        public ObservableCollection<ResultTag> Tags { get; } = new();
        /// <summary>
        /// This is computed from Material and is not raised by the collection itself, so Clear and
        /// LoadTrace raise its name after changing Material.
        /// </summary>
        public bool HasMaterial => Material.Count > 0;

        private bool _hasRatio;
        private bool _jobMessageShown;
        public bool HasTrace
        {
            get => _hasTrace;
            // HasNoTrace reads the same field, so both names are raised together to keep the
            // paired bindings consistent.
            private set { _hasTrace = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNoTrace)); }
        }
        public bool HasNoTrace => !_hasTrace;
        private bool _hasTrace;
        public bool HasSteps
        {
            get => _hasSteps;
            private set { _hasSteps = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNoSteps)); }
        }
        public bool HasNoSteps => !_hasSteps;
        private bool _hasSteps;

        /// <summary>
        /// Matches the title that Clear restores, so a new instance starts in the same state as a
        /// cleared one.
        /// </summary>
        private string _elementTitle = "No element selected";
        private string _elementSubtitle = string.Empty;
        public string ElementTitle
        {
            get => _elementTitle;
            private set { _elementTitle = value; OnPropertyChanged(); }
        }
        public string ElementSubtitle
        {
            get => _elementSubtitle;
            private set { _elementSubtitle = value; OnPropertyChanged(); }
        }
        // Design-verification ratio bar: demand/capacity filled with the
        // limit marked. Box proportions in the two-column row.
        private GridLength _ratioFill = new GridLength(0.0, GridUnitType.Star);
        /// <summary>
        /// Star weights out of 100: the fill starts at 0 of 100 and the limit mark at 80 of 100.
        /// Clear does not change these four values.
        /// </summary>
        private GridLength _ratioFillRest = new GridLength(100.0, GridUnitType.Star);
        private GridLength _ratioLimit = new GridLength(80.0, GridUnitType.Star);
        private GridLength _ratioLimitRest = new GridLength(20.0, GridUnitType.Star);
        public GridLength RatioFill { get => _ratioFill; private set { _ratioFill = value; OnPropertyChanged(); } }
        public GridLength RatioFillRest { get => _ratioFillRest; private set { _ratioFillRest = value; OnPropertyChanged(); } }
        public GridLength RatioLimit { get => _ratioLimit; private set { _ratioLimit = value; OnPropertyChanged(); } }
        public GridLength RatioLimitRest { get => _ratioLimitRest; private set { _ratioLimitRest = value; OnPropertyChanged(); } }
        public bool HasRatio { get => _hasRatio; private set { _hasRatio = value; OnPropertyChanged(); } }

        private string _elementIdText = string.Empty;
        public string ElementIdText
        {
            get => _elementIdText;
            private set { _elementIdText = value; OnPropertyChanged(); }
        }

        // ---- Design-verification report ----
        private string _sectionText = string.Empty;
        private string _checkType = string.Empty;
        private string _checkTypeId = string.Empty;
        private string _checkClause = string.Empty;
        private string _demandLine = string.Empty;
        private string _ratioText = "n/a";
        private string _verdictText = string.Empty;
        /// <summary>
        /// NeutralHex is a const, so it is available here even though it is declared further down.
        /// </summary>
        private SolidColorBrush _ratioBrush = BrushForHex(NeutralHex);
        private string _codeReference = string.Empty;

        /// <summary>Section / element-type the check applies to.</summary>
        public string SectionText
        {
            get => _sectionText;
            private set { _sectionText = value; OnPropertyChanged(); }
        }

        /// <summary>Human name of the check ("Flexural Resistance").</summary>
        public string CheckType
        {
            get => _checkType;
            private set { _checkType = value; OnPropertyChanged(); }
        }

        /// <summary>Stable check id ("Flexure").</summary>
        public string CheckTypeId
        {
            get => _checkTypeId;
            private set { _checkTypeId = value; OnPropertyChanged(); }
        }

        /// <summary>Clause of the check ("AS 4100 cl.8.2") — empty if unknown.</summary>
        public string CheckClause
        {
            get => _checkClause;
            // HasCheckClause is derived from this field, so its name is raised with every
            // assignment.
            private set { _checkClause = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasCheckClause)); }
        }

        public bool HasCheckClause => !string.IsNullOrEmpty(_checkClause);

        /// <summary>True while the job-message merge warning is visible to the user.</summary>
        public bool JobMessageShown
        {
            get => _jobMessageShown;
            private set { _jobMessageShown = value; OnPropertyChanged(); }
        }

        /// <summary>Richer demand/capacity summary line, empty when no ratio.</summary>
        public string DemandLine
        {
            get => _demandLine;
            private set { _demandLine = value; OnPropertyChanged(); }
        }

        /// <summary>Formatted ratio, "n/a" when absent.</summary>
        public string RatioText
        {
            get => _ratioText;
            private set { _ratioText = value; OnPropertyChanged(); }
        }

        /// <summary>Verdict label of the check.</summary>
        public string VerdictText
        {
            get => _verdictText;
            private set { _verdictText = value; OnPropertyChanged(); }
        }

        /// <summary>Caller-supplied colour when a ratio exists, neutral otherwise.</summary>
        public SolidColorBrush RatioBrush
        {
            get => _ratioBrush;
            private set { _ratioBrush = value; OnPropertyChanged(); }
        }

        /// <summary>Code reference of the check, "n/a" when absent.</summary>
        public string CodeReference
        {
            get => _codeReference;
            private set { _codeReference = value; OnPropertyChanged(); }
        }

        /// <summary>Neutral ratio colour used when there is no ratio.</summary>
        private const string NeutralHex = "#94A3B8";

        /// <summary>
        /// Settable from outside; nothing in this class assigns or invokes it.
        /// </summary>
        public ICommand? CloseCommand { get; set; }

        /// <summary>
        /// Reset to the empty "No element selected" state.
        /// </summary>
        public void Clear()
        {
            Inputs.Clear();
            Steps.Clear();
            Flags.Clear();
            Tags.Clear();
            Material.Clear();
            // Material.Clear does not notify HasMaterial, so the name is raised here.
            OnPropertyChanged(nameof(HasMaterial));
            ElementTitle = "No element selected";
            ElementIdText = string.Empty;
            ElementSubtitle = string.Empty;
            HasRatio = false;
            SectionText = string.Empty;
            CheckType = string.Empty;
            CheckTypeId = string.Empty;
            CheckClause = string.Empty;
            JobMessageShown = false;
            DemandLine = string.Empty;
            RatioText = "n/a";
            VerdictText = string.Empty;
            RatioBrush = BrushForHex(NeutralHex);
            CodeReference = string.Empty;
            HasSteps = false;
            HasTrace = false;
        }

        /// <summary>
        /// Populate every bound property from <paramref name="trace"/>.
        /// A null trace clears the panel.
        /// </summary>
        /// <param name="headerOverride">Type name that supersedes the
        /// trace's element type for the header.</param>
        /// <param name="ratioHex">Colour of the ratio when a ratio exists.</param>
        /// <param name="tags">Optional explicit tag list.</param>
        /// <param name="jobMessageShown">True while the job-message merge
        /// warning is visible to the user.</param>
        public void LoadTrace(
            CapacityTrace? trace,
            string? headerOverride = null,
            string? ratioHex = null,
            IEnumerable<ResultTag>? tags = null,
            bool jobMessageShown = false)
        {
            // A null trace means no selection, so the panel gets the full reset instead of a
            // partial refill.
            if (trace is null)
            {
                Clear();
                return;
            }

            Inputs.Clear();
            Steps.Clear();
            Flags.Clear();
            Material.Clear();
            // A null Material list is treated as empty.
            foreach (var m in trace.Material ?? new List<TraceInput>()) Material.Add(m);
            OnPropertyChanged(nameof(HasMaterial));
            Tags.Clear();
            // Caller-supplied tags replace the derived ones only when the argument is non-null. An
            // empty list is still used, which leaves Tags empty.
            foreach (var tag in tags ?? CalcNoteFormat.RowTags(trace, trace.Reliability, trace.ReliabilityReason, null, trace.CheckType))
                Tags.Add(tag);

            foreach (var input in CalcNoteFormat.ListedInputs(trace))
            {
                // The raw input value is split into a displayed value and its source text, which
                // become separate columns of the row.
                var (value, source) = CalcNoteFormat.SplitValueSource(input.Value);
                Inputs.Add(new CalcInputRow
                {
                    Label = input.Label,
                    Value = value,
                    Unit = CalcNoteFormat.UnitText(input.Unit),
                    Source = source,
                    IsAssumed = input.IsAssumed,
                });
            }

            foreach (var flag in CalcNoteFormat.Flags(trace, jobMessageShown))
                Flags.Add(flag);

            // Rows are matched to this result by position. If it matches no index, no row is
            // flagged as governing.
            var governing = CalcNoteFormat.GoverningStepIndex(trace.Steps);
            // Select with an index pairs each step with its position so it can be compared with
            // the governing index. A null step list yields no rows.
            foreach (var (step, index) in (trace.Steps ?? new List<TraceStep>()).Select(
                (s, idx) => (s, idx)))
            {
                Steps.Add(new CalcStepRow
                {
                    Ref = CalcNoteFormat.StepClause(step.Formula),
                    Formula = CalcNoteFormat.StepFormula(step.Formula),
                    Substitution = "= " + step.Substitution,
                    Result = step.Result,
                    IsGoverning = index == governing,
                });
            }
            var hasRatio = CalcNoteFormat.HasRatio(trace);
            // An override that is non-empty replaces ElementType for the header name only.
            var headerName = string.IsNullOrEmpty(headerOverride)
                ? trace.ElementType
                : headerOverride!;
            var section = CalcNoteFormat.Section(trace);
            // Title precedence is section, then ElementType, then headerName. For example, with an
            // empty section, ElementType "Beam" and override "Rafter", the title is "Beam" and the
            // subtitle starts with "Rafter".
            ElementTitle = !string.IsNullOrEmpty(section)
                ? section
                : (string.IsNullOrEmpty(trace.ElementType) ? headerName : trace.ElementType);
            // Empty parts are dropped before joining, and element id 0 becomes null, so a trace
            // with id 4512 and no code reference gives "Rafter · element 4512".
            ElementSubtitle = string.Join(
                " · ",
                new[]
                {
                    headerName,
                    trace.RevitElementId != 0 ? $"element {trace.RevitElementId}" : null,
                    trace.CodeReference,
                }.Where(x => !string.IsNullOrEmpty(x)));

            // Design-verification report block; missing values fall back.
            ElementIdText = trace.RevitElementId.ToString();
            SectionText = Fallback(section, trace.ElementType);
            var (checkName, checkClause) = CalcNoteFormat.CheckName(trace.CheckType);
            // Fallback replaces both null and empty names with the generic label.
            CheckType = Fallback(checkName, "Capacity check");
            // A null check id becomes an empty string.
            CheckTypeId = trace.CheckType ?? string.Empty;
            CheckClause = checkClause;
            JobMessageShown = jobMessageShown;
            // Only the second interpolated string is trimmed, because TrimEnd binds before +. For
            // example, "M* 12.346 kNm " + "against …" puts a single space before "against", while
            // the trailing space that Unit adds after the capacity unit is removed. Demand uses
            // three decimals and capacity two.
            DemandLine = hasRatio ? $"{trace.DemandLabel} {trace.DemandValue:F3} {Unit(trace.DemandUnit)}" +
                $"against {trace.CapacityLabel} {trace.CapacityValue:F2} {Unit(trace.CapacityUnit)}".TrimEnd() : string.Empty;
            RatioText = hasRatio ? CalcNoteFormat.RatioPercent(trace.Ratio) : "n/a";
            HasRatio = hasRatio;
            // Percent split for the two-column bar.
            var (fillPct, limitPct) = CalcNoteFormat.RatioBar(hasRatio ? trace.Ratio : null);
            // Each weight is clamped to at least 0.001, so a percentage above 100 never leaves a
            // negative remainder, which GridLength does not accept. For example, a fillPct of 120
            // gives a fill of 120 and a rest of 0.001.
            RatioFill = new GridLength(Math.Max(0.001, fillPct), GridUnitType.Star);
            RatioFillRest = new GridLength(Math.Max(0.001, 100.0 - fillPct), GridUnitType.Star);
            RatioLimit = new GridLength(Math.Max(0.001, limitPct), GridUnitType.Star);
            RatioLimitRest = new GridLength(Math.Max(0.001, 100.0 - limitPct), GridUnitType.Star);
            VerdictText = CalcNoteFormat.VerdictLabel(trace);
            // The caller's colour applies only when a ratio exists and the hex is non-empty.
            // Otherwise the neutral brush is used.
            RatioBrush = BrushForHex(hasRatio && !string.IsNullOrEmpty(ratioHex) ? ratioHex! : NeutralHex);
            CodeReference = Fallback(trace.CodeReference, "n/a");
            // Computed after the loop, so it reflects the rows that were actually added.
            HasSteps = Steps.Count > 0;
            // Set last, so a binding that reacts to HasTrace sees all the other fields already
            // filled.
            HasTrace = true;
        }

        /// <summary>
        /// Null and empty strings both take the fallback.
        /// </summary>
        private static string Fallback(string? value, string fallback) =>
            string.IsNullOrEmpty(value) ? fallback : value!;

        /// <summary>
        /// Returns the raw unit plus a trailing space, but only when CalcNoteFormat.UnitText gives
        /// non-empty text for that unit, so unitless values add nothing.
        /// </summary>
        private static string Unit(string unit) => string.IsNullOrEmpty(CalcNoteFormat.UnitText(unit)) ? string.Empty : unit + " ";

        private static SolidColorBrush BrushForHex(string hex)
        {
            // The cast assumes the converter returns a SolidColorBrush, which holds for colour
            // strings such as NeutralHex. Freeze makes the brush read-only so it can be shared.
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            b.Freeze();
            return b;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
