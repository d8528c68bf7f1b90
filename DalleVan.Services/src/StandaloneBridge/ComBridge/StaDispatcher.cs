using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace StandaloneBridge.ComBridge;

/// <summary>
/// A single background STA thread that runs queued work items one at a time,
/// in the order they were added. Each item runs entirely on that thread, so
/// every COM object it creates is born and used on the same STA thread.
/// </summary>
public sealed class StaDispatcher : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();

    public StaDispatcher()
    {
        _thread = new Thread(RunLoop)
        {
            IsBackground = true,
            Name         = "ZkComStaThread"
        };
        // The apartment state must be set before Start. Off Windows there is no STA, and the
        // try leaves the thread as it is.
        _thread.TrySetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    private void RunLoop()
    {
        // Blocks until work arrives, and ends once Dispose is called and the queue has drained.
        foreach (var work in _queue.GetConsumingEnumerable())
            work();
    }

    public Task<T> InvokeAsync<T>(Func<T> work)
    {
        // Continuations leave the STA thread, so awaiting code cannot stall the queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            // Every exception is caught here, so one failing item never kills the loop.
            try   { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    public Task InvokeAsync(Action work)
        => InvokeAsync<object?>(() => { work(); return null; });

    /// <summary>
    /// Queued items still run; adding work afterwards throws.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();
}
