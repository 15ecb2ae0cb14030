using System;
using System.Threading;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>A wall-clock cancellation for one run, checked by a timer of its own.
    ///
    /// The timer polls at the given interval and cancels the run's token source once the limit has
    /// passed since construction, so work that never polls the token between units still sees it
    /// cancelled. Disposing stops the timer.</summary>
    public sealed class WallClockDeadline : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly TimeSpan _limit;
        private readonly Func<DateTime> _now;
        private readonly DateTime _start;
        private readonly Timer _timer;

        public WallClockDeadline(TimeSpan limit, CancellationTokenSource cts, TimeSpan pollInterval, Func<DateTime> now = null)
        {
            _limit = limit;
            _cts = cts ?? throw new ArgumentNullException(nameof(cts));
            _now = now ?? (() => DateTime.UtcNow);
            // Start is read through the injected clock, so tests can move time without waiting.
            _start = _now();
            // The first check comes one pollInterval after construction, so cancellation can
            // arrive up to one interval late. A 10-minute limit with 5-second polling cancels
            // between 10:00 and 10:05.
            _timer = new Timer(_ => Check(), null, pollInterval, pollInterval);
        }

        public bool TimedOut { get; private set; }

        internal void Check()
        {
            // Once the source is cancelled for any reason, the timer does nothing. TimedOut stays
            // false when something else cancelled first.
            if (_cts.IsCancellationRequested || _now() - _start < _limit) return;
            TimedOut = true;
            // The owner may already have disposed the source.
            try { _cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The token source is not disposed here; it stays with the caller.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }
}
