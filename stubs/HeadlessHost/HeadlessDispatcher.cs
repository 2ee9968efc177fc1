// Stands in for Android's main looper and MAUI's Android dispatcher: the single UI thread of the app.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace Headless;

/// The "UI thread": one queue pumped by Run() on the thread that created it.
/// Also the IDispatcherProvider (returns this dispatcher only on the UI thread, null elsewhere, like Android)
/// and a SynchronizationContext so that awaits in app code resume on the UI thread.
public sealed class HeadlessDispatcher : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> _queue = new();
    readonly int _uiThread = Environment.CurrentManagedThreadId;

    public bool IsDispatchRequired => Environment.CurrentManagedThreadId != _uiThread;
    public bool Dispatch(Action action) { _queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action)); return true; }
    public IDispatcherTimer CreateTimer() => new Timer(this);
    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    /// Pumps the queue until the task returned by main completes (like the platform's main loop).
    /// The default deadline is 10 s; Timeout.InfiniteTimeSpan runs until the task completes.
    public T Run<T>(Func<Task<T>> main, TimeSpan? timeout = null)
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        var deadline = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        var task = main();
        while (!task.IsCompleted)
        {
            if (_queue.TryTake(out var work, 20)) work();
            if (DateTime.UtcNow > deadline) throw new TimeoutException("UI loop: task did not complete (hung await?)");
        }
        RunPending();
        return task.GetAwaiter().GetResult();
    }

    /// Runs everything queued right now (call after actions that post work, e.g. a command Execute).
    public void RunPending() { while (_queue.TryTake(out var work)) work(); }

    sealed class Context(HeadlessDispatcher d) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback cb, object? state) => d.Dispatch(() => cb(state));
        public override void Send(SendOrPostCallback cb, object? state)
        {
            if (!d.IsDispatchRequired) { cb(state); return; }
            using var done = new ManualResetEventSlim();
            d.Dispatch(() => { try { cb(state); } finally { done.Set(); } });
            done.Wait();
        }
        public override SynchronizationContext CreateCopy() => this;
    }

    sealed class Timer(HeadlessDispatcher d) : IDispatcherTimer
    {
        System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;
        public void Start()
        {
            Stop();
            _timer = new System.Threading.Timer(_ => d.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { _timer?.Dispose(); _timer = null; }
    }
}
