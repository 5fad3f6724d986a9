/*
 * Runs only the latest work given to Start, once its delay passes with no further Start. Each call
 * replaces the pending work and restarts a one-shot timer. For example, Start(300 ms, A) followed
 * 100 ms later by Start(300 ms, B) runs B at about 400 ms and never runs A.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FidoKeyManager.Components;

public class DebouncedTask : IDisposable
{
    private readonly Timer _timer;
    private Func<Task>? _pendingWork;
    private bool _disposed;
    private readonly object _lock = new();

    public DebouncedTask()
    {
        _timer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start(TimeSpan delay, Func<Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (_lock)
        {
            if (_disposed) return;
            _pendingWork = work;
            _timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }

    private void TimerCallback(object? state)
    {
        Func<Task>? workToRun;
        lock (_lock)
        {
            if (_disposed || _pendingWork == null) return;
            workToRun = _pendingWork;
            // Clearing the work under the lock means each work item runs at most once. It then
            // runs outside the lock on the thread pool, and its exceptions are discarded.
            _pendingWork = null;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await workToRun().ConfigureAwait(false);
            }
            catch (Exception) { }
        });
    }

    public void Cancel()
    {
        lock (_lock)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _pendingWork = null;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Dispose();
            _pendingWork = null;
        }
        GC.SuppressFinalize(this);
    }
}
