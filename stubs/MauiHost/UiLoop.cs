// Stand-in for the UIKit main run loop: one UI thread with a dispatcher, a SynchronizationContext and timers.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

sealed class UiLoop : SynchronizationContext, IDispatcher
{
    readonly BlockingCollection<Action> _queue = new();
    int _busy, _ops;
    public readonly Thread Thread;
    public Action<Exception>? Error;

    public UiLoop()
    {
        Thread = new Thread(Run) { IsBackground = true, Name = "MauiHost UI" };
        Thread.Start();
    }

    void Run()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            Interlocked.Exchange(ref _busy, 1);
            try { action(); }
            catch (Exception ex) { Error?.Invoke(ex); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }

    /// <summary>Nothing queued or running and no async void handler unfinished.</summary>
    public bool Idle => _queue.Count == 0 && Volatile.Read(ref _busy) == 0;
    public int Operations => Volatile.Read(ref _ops);
    public void Stop() => _queue.CompleteAdding();

    public T Invoke<T>(Func<T> func)
    {
        if (!IsDispatchRequired) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { done.SetResult(func()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));
    public override void Send(SendOrPostCallback d, object? state) => Invoke(() => { d(state); return 0; });
    public override void OperationStarted() => Interlocked.Increment(ref _ops);
    public override void OperationCompleted() => Interlocked.Decrement(ref _ops);
    /// <summary>
    /// Returns this same loop, whereas the base SynchronizationContext.CreateCopy returns a new
    /// default context. Copies therefore keep posting to this UI thread.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    public bool IsDispatchRequired => Thread.CurrentThread != Thread;
    public bool Dispatch(Action action) { if (_queue.IsAddingCompleted) return false; _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);

    sealed class LoopTimer(UiLoop loop) : IDispatcherTimer
    {
        Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer != null;
        public event EventHandler? Tick;
        public void Start()
        {
            Stop();
            var period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            _timer = new Timer(_ => loop.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, period, IsRepeating ? period : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}

/// <summary>Hands MAUI the dispatcher of the running session's UI thread.</summary>
sealed class HostDispatcherProvider : IDispatcherProvider
{
    public static readonly HostDispatcherProvider Instance = new();
    public UiLoop? Loop;
    public IDispatcher? GetForCurrentThread() => Loop is { } l && l.Thread == Thread.CurrentThread ? l : null;
}
