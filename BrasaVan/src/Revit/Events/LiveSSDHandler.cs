using System;
using System.Threading;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using DalmeZa;

namespace BrasaVan.Revit.Events
{
    /// <summary>
    /// Live-mode handler for the structural analyzer. Subscribes to
    /// ControlledApplication.DocumentChanged so edits in the
    /// model trigger an automatic re-analysis, debounced to avoid flooding
    /// during multi-element operations (move, array, paste, group).
    ///
    /// ── THREADING ──────────────────────────────────────────────────────
    ///   The handler:
    ///     1. Cheap pre-filter on the calling thread (skip BrasaVan's
    ///        own transactions, skip when live mode is off).
    ///     2. Push timestamp into <see cref="_lastChangeUtc"/> under a
    ///        <see cref="_stateLock"/> mutex.
    ///     3. Reset a debounce <see cref="_debounceTimer"/> — wait
    ///        enough time to let bulk operations finish before
    ///        firing.
    ///   After the quiet window elapses, raises the ExternalEvent so Revit
    ///   invokes <see cref="RecalculateCallback"/> on the UI thread.
    ///
    /// ── AUTO-SUSPEND ──────────────────────────────────────────────────
    ///   If more than <see cref="BulkRateThreshold"/> document changes
    ///   land inside a 1-second sample window, recalc is deferred
    ///   for <see cref="BulkSuspendDuration"/> so big operations (align
    ///   thousands of walls, paste 500 columns) can't peg the analyzer.
    ///   When the quiet window eventually fires, normal recalc resumes.
    /// </summary>
    public sealed class LiveSSDHandler : IExternalEventHandler, IDisposable
    {
        public const int BulkRateThreshold = 100;

        private readonly object _stateLock = new object();
        /// <summary>
        /// An int rather than a bool so it can be read and swapped with Interlocked; 1 means
        /// enabled.
        /// </summary>
        private int _liveEnabled;
        private DateTime _lastChangeUtc = DateTime.MinValue;
        private DateTime _sampleWindowStartUtc = DateTime.MinValue;
        private DateTime _autoSuspendUntilUtc = DateTime.MinValue;
        private int _changesInSampleWindow;

        private UIControlledApplication? _uiCtrl;
        private ExternalEvent? _externalEvent;
        private System.Threading.Timer? _debounceTimer;

        // ----------------------------------------------------------------
        // Public state + callbacks
        // ----------------------------------------------------------------

        public bool IsLiveModeEnabled
        {
            // CompareExchange with equal values is an atomic read that never changes the field.
            get => Interlocked.CompareExchange(ref _liveEnabled, 0, 0) == 1;
            set
            {
                int desired = value ? 1 : 0;
                // Logging and cancelling happen only on an actual change; turning live mode off
                // drops any pending timer.
                if (Interlocked.Exchange(ref _liveEnabled, desired) != desired)
                {
                    DortaRex.Instance.Info($"[LiveSSD] Live mode {(value ? "ENABLED" : "DISABLED")}");
                    if (!value) CancelPendingRecalc();
                }
            }
        }

        /// <summary>
        /// Invoked on the Revit UI thread after the debounce quiet window
        /// elapses. Host plugs in the actual stiffness-analysis trigger
        /// here; the handler itself doesn't know about analysis state —
        /// it's just a timer + ExternalEvent shim.
        /// </summary>
        public Action? RecalculateCallback { get; set; }

        // ----------------------------------------------------------------
        // IExternalEventHandler — called by Revit on the UI thread
        // ----------------------------------------------------------------

        public string GetName() => "BrasaVan Live SSD Handler";

        public void Execute(UIApplication app)
        {
            // Runs whatever recalc was scheduled, without re-checking
            // the live toggle here.
            var cb = RecalculateCallback;
            // With no callback plugged in, a raised event does nothing.
            if (cb is null) return;
            try { cb(); }
            catch (Exception ex) { DortaRex.Instance.Error("[LiveSSD] Recalculate callback threw", ex); }
        }

        // ----------------------------------------------------------------
        // Subscription
        // ----------------------------------------------------------------

        public void Subscribe(UIControlledApplication uiCtrl)
        {
            // A second Subscribe is a no-op, so the handler never attaches twice to
            // DocumentChanged or creates a second ExternalEvent.
            if (_uiCtrl != null) return;
            _uiCtrl = uiCtrl ?? throw new ArgumentNullException(nameof(uiCtrl));
            _externalEvent = ExternalEvent.Create(this);
            _uiCtrl.ControlledApplication.DocumentChanged += OnDocumentChanged;
            DortaRex.Instance.Info("[LiveSSD] Subscribed to ControlledApplication.DocumentChanged");
        }

        public void Unsubscribe()
        {
            try
            {
                if (_uiCtrl != null)
                    _uiCtrl.ControlledApplication.DocumentChanged -= OnDocumentChanged;
            }
            catch { /* model might already be gone */ }
            // Pending recalcs are dropped even if detaching the handler threw.
            CancelPendingRecalc();
        }

        /// <summary>Raised when a Material or ElementType changed — the active
        /// structural config may reference stale density/properties and should
        /// be revalidated. Fires regardless of the live mode toggle.</summary>
        public event Action? ModelMaterialsChanged;

        // ----------------------------------------------------------------
        // DocumentChanged handling
        // ----------------------------------------------------------------

        private static bool TouchesMaterials(DocumentChangedEventArgs e)
        {
            var doc = e.GetDocument();
            if (doc is null) return false;
            // Modified materials or element types count; among added elements only materials do,
            // and deleted ids are not inspected.
            foreach (var id in e.GetModifiedElementIds())
            {
                if (doc.GetElement(id) is Autodesk.Revit.DB.Material or
                    Autodesk.Revit.DB.ElementType) return true;
            }
            foreach (var id in e.GetAddedElementIds())
            {
                if (doc.GetElement(id) is Autodesk.Revit.DB.Material) return true;
            }
            return false;
        }

        /// <summary>
        /// Filter order matters: own transactions are dropped before the material notice, and the
        /// notice comes before the live-mode check so it fires with live mode off.
        /// </summary>
        private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            // Cheap pre-filters that cost nothing in the common case.
            if (e?.GetTransactionNames() is null) return;

            // Skip BrasaVan's own transactions — applying a design
            // swaps types in many elements, which we don't want to
            // re-trigger the analysis on (cost loop). SpringAll's
            // TransactionGroup names start with "BrasaVan:".
            if (OriginatedFromBrasaVan(e)) return;

            // Material updates affect structural design validity regardless of
            // the live-mode toggle — notify the panel immediately.
            try { if (TouchesMaterials(e)) ModelMaterialsChanged?.Invoke(); }
            catch (Exception ex) { DortaRex.Instance?.Warn($"[LiveSSD] Material change check failed: {ex.Message}"); }

            // Skip the rest of the pipeline if live mode is off —
            // the common case for any user actively editing the model.
            if (!IsLiveModeEnabled) return;

            // Skip if the change list is empty. Some Revit ops (e.g.
            // simple view rotations) report zero changed elements.
            int changeCount;
            // Added, modified and deleted ids are summed, so pasting 40 columns counts 40; if the
            // ids cannot be read, 1 is assumed so a recalc is still scheduled.
            try { changeCount = e.GetAddedElementIds().Count + e.GetModifiedElementIds().Count + e.GetDeletedElementIds().Count; }
            catch { changeCount = 1; } // be conservative — defer-on-error
            if (changeCount <= 0) return;

            // Update timestamp + bulk-rate window.
            lock (_stateLock)
            {
                _lastChangeUtc = DateTime.UtcNow;

                // A window opens at the first change more than 1 s after the previous start; the
                // first event always opens one because the start is MinValue.
                if (DateTime.UtcNow - _sampleWindowStartUtc > BulkSampleWindow)
                {
                    _sampleWindowStartUtc = DateTime.UtcNow;
                    _changesInSampleWindow = 0;
                }
                _changesInSampleWindow += changeCount;

                // Example: 60 changes then 50 more within 1 s gives 110 > 100, setting the
                // suspension to now + 5 s; each later change in that window pushes it further out.
                if (_changesInSampleWindow > BulkRateThreshold)
                {
                    _autoSuspendUntilUtc = DateTime.UtcNow + BulkSuspendDuration;
                    DortaRex.Instance.Info(
                        $"[LiveSSD] Auto-suspended for {BulkSuspendDuration.TotalSeconds}s " +
                        $"({_changesInSampleWindow} changes in 1s) — recalc deferred to end of window");
                    // The timer scheduled below waits out the suspension;
                    // OnDebounceFire re-checks _autoSuspendUntilUtc and
                    // re-defers if still inside the window.
                }

                // Every change resets the single timer, so a recalc fires only after 250 ms with
                // no further changes.
                ScheduleDebouncedRecalc();
            }
        }

        private static bool OriginatedFromBrasaVan(DocumentChangedEventArgs e)
        {
            try
            {
                // Any transaction name containing "BrasaVan", in any case, marks the change as
                // this add-in's own.
                foreach (var name in e.GetTransactionNames())
                {
                    if (string.IsNullOrEmpty(name)) continue;
                    // SpringAll uses a top-level TransactionGroup with
                    // "BrasaVan: Apply 'X' to Y" formatting; AI apply
                    // uses BulkDesignAssistant with names starting with
                    // "BrasaVan". Both are caught by this check.
                    if (name.IndexOf("BrasaVan", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { /* event args might be torn down by the time we look */ }
            return false;
        }

        /// <summary>
        /// Schedule a recalc once changes go quiet. The Timer is created
        /// lazily and disposed when it fires or is cancelled, so we don't
        /// keep timer resources around when nothing is pending.
        /// </summary>
        private void ScheduleDebouncedRecalc()
        {
            // Must be called with _stateLock held. During a suspension the due time is the
            // remaining suspension plus the quiet window, so 5 s left gives 5.25 s.
            var quietWindowOverride = QuietWindow;
            // If we just crossed the bulk threshold, push the wait way
            // out so big edits defer until they settle.
            var dueIn = _autoSuspendUntilUtc - DateTime.UtcNow;
            if (dueIn > TimeSpan.Zero)
                quietWindowOverride = dueIn + QuietWindow;

            if (_debounceTimer == null)
                _debounceTimer = new System.Threading.Timer(OnDebounceFire, null, quietWindowOverride, System.Threading.Timeout.InfiniteTimeSpan);
            else
                _debounceTimer.Change(quietWindowOverride, System.Threading.Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Fires on a worker thread once the quiet window has elapsed
        /// (gated by whatever bulk-suspend was installed). Re-checks the
        /// live toggle + auto-suspend under the lock, then asks Revit
        /// to call us back on the UI thread via ExternalEvent.
        /// </summary>
        private void OnDebounceFire(object? _)
        {
            lock (_stateLock)
            {
                // The timer is disposed from its own callback and cleared so the next change
                // creates a fresh one.
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                if (!IsLiveModeEnabled) return;
                // If the suspension was extended after this timer was set, re-arm for the
                // remaining time instead of raising.
                if (DateTime.UtcNow < _autoSuspendUntilUtc)
                {
                    DortaRex.Instance.Info("[LiveSSD] Recalc still suspended — re-deferred");
                    ScheduleDebouncedRecalc(); // re-arm, will re-check on next fire
                    return;
                }
            }

            // Raised after the lock is released; Revit later runs Execute on the UI thread, which
            // does not re-check the live toggle.
            try { _externalEvent?.Raise(); }
            catch (Exception ex) { DortaRex.Instance.Warn($"[LiveSSD] ExternalEvent.Raise failed: {ex.Message}"); }
        }

        private void CancelPendingRecalc()
        {
            lock (_stateLock)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
            }
        }

        public void Dispose()
        {
            Unsubscribe();
            CancelPendingRecalc();
            _externalEvent = null;
        }

        // ----------------------------------------------------------------
        // Tunables
        // ----------------------------------------------------------------

        /// <summary>Quiet window after a change before an automatic
        /// recalc fires. 250ms balances responsiveness against bulk-op
        /// noise — users perceive the result update as "instant" but
        /// multi-element operations don't peg the analyzer with
        /// thousands of updates.</summary>
        public static readonly TimeSpan QuietWindow = TimeSpan.FromMilliseconds(250);

        /// <summary>Bucket window for the bulk-rate sampler. 1 second
        /// covers a typical drag-release / align-tool / paste burst.</summary>
        public static readonly TimeSpan BulkSampleWindow = TimeSpan.FromSeconds(1);

        /// <summary>How long to defer recalc after we
        /// detect a bulk operation.</summary>
        public static readonly TimeSpan BulkSuspendDuration = TimeSpan.FromSeconds(5);
    }
}
