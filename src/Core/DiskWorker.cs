using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SaveBackups.Core;

/// <summary>
/// One long-lived worker for everything that writes to disk.
/// </summary>
public sealed class DiskWorker : IDisposable
{
    readonly BlockingCollection<Action> _jobs = new BlockingCollection<Action>();
    readonly ConcurrentQueue<Action> _answers = new ConcurrentQueue<Action>();
    readonly Thread _thread;
    int _pending;

    public DiskWorker(string name)
    {
        _thread = new Thread(Work) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public bool IsBusy => Volatile.Read(ref _pending) > 0;

    public void Run<T>(Func<T> job, Action<T> answer, Action<Exception> failed = null)
    {
        // Counted before the job is queued and only given back in Drain, so IsBusy stays true
        // until the main thread has run the answer, not just the job.
        Interlocked.Increment(ref _pending);
        _jobs.Add(() =>
        {
            Action reply;
            try
            {
                var value = job();
                // The answer is captured here but runs later on the main thread, so callbacks
                // never run on the worker thread.
                reply = () => answer(value);
            }
            catch (Exception e)
            {
                // Without a handler of its own, a failure reaches the frame loop, which reports it.
                reply = failed is null ? () => System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e) : () => failed(e);
            }
            _answers.Enqueue(reply);
        });
    }

    /// <summary>Run what the worker finished. Called from the main thread
    /// only.</summary>
    public void Drain()
    {
        // A cheap exit for the usual idle frame, with no queue access at all.
        if (Volatile.Read(ref _pending) == 0) return;
        while (_answers.TryDequeue(out var apply))
        {
            Interlocked.Decrement(ref _pending);
            apply();
        }
    }

    /// <summary>Block until the worker has finished everything queued before
    /// this, or the limit passes. Only at shutdown.</summary>
    public bool WaitIdle(TimeSpan wait)
    {
        using var done = new ManualResetEventSlim();
        // The marker job runs after everything queued before it, because the worker takes jobs in
        // order. Once adding is closed, Add throws and there is nothing left to wait for.
        try { _jobs.Add(done.Set); }
        catch (InvalidOperationException) { return true; }
        return done.Wait(wait);
    }

    /// <summary>
    /// Only closes the queue. The worker leaves after the jobs already queued, and answers still
    /// wait for Drain.
    /// </summary>
    public void Dispose() => _jobs.CompleteAdding();

    /// <summary>Takes jobs one at a time. Never throws out.</summary>
    void Work()
    {
        foreach (var job in _jobs.GetConsumingEnumerable())
        {
            try { job(); }
            catch (Exception) { /* already reported by the job itself */ }
        }
    }
}
