using System.Collections.Concurrent;

namespace BrasaVan.AI.UI.Tests;

/// <summary>
/// Runs posted work one item at a time on the calling thread, as the WPF dispatcher does for the
/// view model (its Progress callbacks and await continuations).
/// </summary>
public sealed class UiThread : SynchronizationContext
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    public static void Run(Func<Task> work)
    {
        var previous = Current;
        var ui = new UiThread();
        SetSynchronizationContext(ui);
        try
        {
            var task = work();
            task.ContinueWith(_ => ui._queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in ui._queue.GetConsumingEnumerable()) callback(state);
            task.GetAwaiter().GetResult();
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }
}
