/*
 * Turns mapping proposal groups into cards the user can apply or undo, with one MappingGroupCard
 * per group holding one MappingRowCard per shown row. Row cards hold only display text and flags
 * and send every action to their group card, which calls the MappingImprovementSession and then
 * updates row flags from what the session reports as applied. All actions in a group go through
 * Run, so while one is running every button in that group, row buttons included, is disabled. Undo
 * tokens live in two places: a row keeps its own after a single-row apply, and the group keeps one
 * per group-wide or selected apply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrasaVan.AI.Mapping;

namespace BrasaVan.AI.UI.ViewModels
{
    /// <summary>
    /// One suggested change shown as a plain-language card. No jargon: say what
    /// is in the model now, say what would replace it, say why, say what it does
    /// to the carbon or cost numbers, then offer Apply or Undo.
    /// </summary>
    public sealed class MappingRowCard : INotifyPropertyChanged
    {
        /// <summary>
        /// Back-reference used by the commands and the IsSelected setter; every row action is
        /// carried out by the group.
        /// </summary>
        private readonly MappingGroupCard _group;
        private bool _isApplied;
        private string _status = "";
        private bool _isSelected = true;

        /// <summary>Token for undoing just this change, once it is applied.</summary>
        public string UndoToken { get; set; } = "";

        public MappingRowCard(MappingGroupCard group, MappingProposalRow row)
        {
            _group = group;
            RowKey = row.RowKey;
            Title = row.Material;
            Reasoning = row.Reasoning;
            Warning = row.Warning ?? "";
            // The proposed goal decides which current fields are shown, so "now" and "proposed"
            // always describe the same kind of thing.
            NowText = Describe(row.NowRecord, row.NowDatabase, row.NowCostProduct, row.NowCostSource, row.Proposed.Goal);
            ProposedText = row.Proposed.Goal == MappingGoal.LowerCost
                ? Describe(null, null, row.Proposed.CostProduct, row.Proposed.CostSource, row.Proposed.Goal)
                : Describe(row.Proposed.Record, row.Proposed.Database, null, null, row.Proposed.Goal)
                    + (row.Proposed.Score > 0 ? $" · match score {row.Proposed.Score:0.00}" : "");
            EffectText = Effect(row);
            // CanAct is shared by the whole group, so any running action disables every row's
            // buttons.
            ApplyCommand = new RelayCommand(async _ => await _group.ApplyRowAsync(this), _ => _group.CanAct && !_isApplied);
            UndoCommand = new RelayCommand(async _ => await _group.UndoRowAsync(this), _ => _group.CanAct && _isApplied);
        }

        public string RowKey { get; }
        public string Title { get; }
        public string Reasoning { get; }
        public string Warning { get; }
        public bool HasWarning => !string.IsNullOrEmpty(Warning);
        public string NowText { get; }
        public string ProposedText { get; }
        public string EffectText { get; }

        /// <summary>Whether this row is ticked for "apply selected". Defaults to
        /// ticked: everything offered is already the recommended choice, so the
        /// quick path should not need the user to opt every row in by hand.</summary>
        public bool IsSelected
        {
            get => _isSelected;
            // Telling the group refreshes the "Apply selected (n)" count and makes the commands
            // re-check whether they can run.
            set { _isSelected = value; OnPropertyChanged(); _group.SelectionChanged(); }
        }

        private static string Describe(string record, string database, string product, string productSource, MappingGoal goal)
        {
            // Blank parts are dropped before joining, so a missing source gives just the product,
            // and if both are blank the text is "none yet".
            var s = goal == MappingGoal.LowerCost
                ? string.Join(" · ", new[] { product, productSource }.Where(x => !string.IsNullOrWhiteSpace(x)))
                : string.Join(" · ", new[] { record, database }.Where(x => !string.IsNullOrWhiteSpace(x)));
            return string.IsNullOrEmpty(s) ? "none yet" : s;
        }

        private static string Effect(MappingProposalRow row)
        {
            var parts = new List<string>();
            // A change the session could not work out is null and left out; if both are null, the
            // card says so instead.
            if (row.Proposed.CarbonChangeKg.HasValue) parts.Add(Signed(row.Proposed.CarbonChangeKg.Value) + " kgCO2e");
            if (row.Proposed.CostChangeEur.HasValue) parts.Add(Signed(row.Proposed.CostChangeEur.Value) + " EUR");
            return parts.Count == 0 ? "not worked out (no quantity)" : string.Join(" · ", parts);
        }

        /// <summary>
        /// Rounds to whole units and adds "+" only for positive values: -12.6 gives "-13", 1234.4
        /// gives "+1,234", and 0.3 gives "+0".
        /// </summary>
        private static string Signed(double v) => (v > 0 ? "+" : "") + System.Math.Round(v, 0).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

        public ICommand ApplyCommand { get; }
        public ICommand UndoCommand { get; }

        public bool IsApplied
        {
            get => _isApplied;
            // IsNotApplied is computed from the same field, so it has to be notified here too.
            set { _isApplied = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsNotApplied)); }
        }
        public bool IsNotApplied => !_isApplied;

        public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public sealed class MappingGroupCard : INotifyPropertyChanged
    {
        private readonly MappingImprovementSession _session;
        private readonly string _proposalId;
        private bool _busy;
        /// <summary>
        /// One undo token for each successful group-wide or selected apply, in the order they were
        /// made.
        /// </summary>
        private readonly List<string> _groupTokens = new List<string>();

        public MappingGroupCard(MappingImprovementSession session, string proposalId, MappingProposalGroup group)
        {
            _session = session;
            _proposalId = proposalId;
            Id = group.Id;
            // The count includes rows that are not shown: 8 shown plus 3 not shown gives "Title
            // (11)", while ApplyLabel reads "Apply all 8".
            Title = $"{group.Title} ({group.Rows.Count + group.RowsNotShown})";
            Explanation = group.Explanation;
            NotShownText = group.RowsNotShown > 0
                ? $"{group.RowsNotShown} more row(s) are not shown and will not be changed."
                : "";
            Rows = new ObservableCollection<MappingRowCard>(group.Rows.Select(r => new MappingRowCard(this, r)));
            ApplyCommand = new RelayCommand(async _ => await ApplyGroupAsync(), _ => CanAct && Rows.Any(r => !r.IsApplied));
            UndoCommand = new RelayCommand(async _ => await UndoGroupAsync(), _ => CanAct && _groupTokens.Count > 0);
            ApplyLabel = $"Apply all {group.Rows.Count}";
            ApplySelectedCommand = new RelayCommand(async _ => await ApplySelectedAsync(),
                _ => CanAct && Rows.Any(r => r.IsSelected && !r.IsApplied));
        }

        public ICommand ApplySelectedCommand { get; }
        /// <summary>Shown on the button, and updated as rows are ticked, so the
        /// user can see exactly how many rows the click will touch.</summary>
        public string ApplySelectedLabel => $"Apply selected ({Rows.Count(r => r.IsSelected && !r.IsApplied)})";

        internal void SelectionChanged()
        {
            OnPropertyChanged(nameof(ApplySelectedLabel));
            CommandManager.InvalidateRequerySuggested();
        }

        private Task ApplySelectedAsync() => Run(async () =>
        {
            // The list is taken before the await, so rows ticked while the call runs are not
            // marked as applied afterwards.
            var chosen = Rows.Where(r => r.IsSelected && !r.IsApplied).ToList();
            var result = await _session.ApplyRows(_proposalId, chosen.Select(r => r.RowKey));
            Status = result.Skipped.Count > 0
                ? result.Message + " Left alone: " + string.Join("; ", result.Skipped) + "."
                : result.Message;
            if (!result.Success) return;
            // This token covers every row in this call, so rows do not get their own token.
            _groupTokens.Add(result.UndoToken);
            // Only rows the session reports as applied are marked, because skipped rows stay as
            // they were.
            foreach (var r in chosen.Where(r => _session.IsApplied(r.RowKey)))
            {
                r.IsApplied = true;
                // A blank row token marks the row as covered by a group token; UndoGroupAsync uses
                // this to pick which rows to refresh.
                r.UndoToken = "";
                r.Status = "";
            }
            OnPropertyChanged(nameof(ApplySelectedLabel));
        });

        public string Id { get; }
        public string Title { get; }
        public string Explanation { get; }
        public string NotShownText { get; }
        public string ApplyLabel { get; }
        public ObservableCollection<MappingRowCard> Rows { get; }
        public ICommand ApplyCommand { get; }
        public ICommand UndoCommand { get; }

        public bool CanAct => !_busy;

        private string _status = "";
        public string Status { get => _status; private set { _status = value; OnPropertyChanged(); } }

        // ---- Per-row actions (called by MappingRowCard) ----

        internal Task ApplyRowAsync(MappingRowCard row) => Run(async () =>
        {
            var result = await _session.ApplyRows(_proposalId, new[] { row.RowKey });
            row.Status = result.Message;
            if (!result.Success) return;
            // A single-row apply keeps its token on the row, so the row's own Undo can reverse it
            // without touching group tokens.
            row.UndoToken = result.UndoToken;
            row.IsApplied = true;
        });

        internal Task UndoRowAsync(MappingRowCard row) => Run(async () =>
        {
            var result = await _session.Undo(row.UndoToken);
            row.Status = result.Message;
            // On failure the row stays applied and only the message changes.
            if (result.Success) row.IsApplied = false;
        });

        private Task ApplyGroupAsync() => Run(async () =>
        {
            var before = Rows.Where(r => !r.IsApplied).ToList();
            // The session is asked to apply by group id rather than by row keys, and `before`
            // limits which cards can be marked afterwards.
            var result = await _session.Apply(_proposalId, new[] { Id });
            Status = result.Skipped.Count > 0
                ? result.Message + " Left alone: " + string.Join("; ", result.Skipped) + "."
                : result.Message;
            if (!result.Success) return;
            _groupTokens.Add(result.UndoToken);
            foreach (var r in before.Where(r => _session.IsApplied(r.RowKey)))
            {
                r.IsApplied = true;
                r.UndoToken = "";
                r.Status = "";
            }
        });

        private Task UndoGroupAsync() => Run(async () =>
        {
            // Undo the group's changes one by one; each token reverses one apply.
            foreach (var token in _groupTokens.ToList())
            {
                // The loop runs over a copy because tokens are removed as they succeed; it stops
                // at the first failure, so the remaining tokens are kept for another try.
                var result = await _session.Undo(token);
                Status = result.Message;
                if (!result.Success) return;
                _groupTokens.Remove(token);
            }
            // Rows with their own token were not part of any group apply, so they are left alone;
            // other rows are reloaded from the session.
            foreach (var r in Rows.Where(r => r.IsApplied && string.IsNullOrEmpty(r.UndoToken)))
                r.IsApplied = _session.IsApplied(r.RowKey);
        });

        private async Task Run(Func<Task> work)
        {
            _busy = true;
            // This re-check greys out the buttons while the work runs, and the call in finally
            // turns them back on.
            CommandManager.InvalidateRequerySuggested();
            try { await work(); }
            catch (Exception ex) { Status = "Something went wrong: " + ex.Message; }
            finally { _busy = false; CommandManager.InvalidateRequerySuggested(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
