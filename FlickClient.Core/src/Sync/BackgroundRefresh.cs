/*
 * Starts a refresh only after the previous one has finished and runs it on the thread pool.
 * Failures other than cancellation go to a callback. The gate keeps the completion check and the
 * replacement of the stored task together.
 */
using System;
using System.Threading.Tasks;

namespace FlickClient.Core.Sync;

/// <summary>Allow only one best-effort refresh, including its completion observer, in flight.</summary>
public sealed class BackgroundRefresh
{
    private readonly object _gate = new();
    private Task _work = Task.CompletedTask;

    /// <summary>Current refresh, or one already completed before its observer could attach.</summary>
    public Task Completion
    {
        get { lock (_gate) return _work; }
    }

    public bool TryStart(Func<Task> refresh, Action<Exception> failed)
    {
        lock (_gate)
        {
            // While a refresh is still running, this returns false and queues nothing.
            if (!_work.IsCompleted)
                return false;

            // Scheduling happens under the gate so rapid reconciliation events ask once.
            _work = Task.Run(async () =>
            {
                try
                {
                    await refresh().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    failed(ex);
                }
            });
            return true;
        }
    }
}
