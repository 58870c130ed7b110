// Stand-in for the Windows host: the UI thread of WinUI. One thread runs a queue of work items and
// timers; its SynchronizationContext brings awaits back to it, as WinUI's dispatcher queue does.
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Microsoft.Maui.Dispatching;

namespace DalroTo.Host;

public sealed class HostDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly object _gate = new();
    private readonly Queue<Action> _queue = new();
    private readonly List<(long Due, Action Work, bool Tick)> _delayed = new();
    private readonly Thread _thread;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _busy;
    private long _lastWork;
    private int _pendingAsync;

    public HostDispatcher()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>
    /// This stub returns itself to any thread that asks, whether or not it is the UI thread; MAUI
    /// on WinUI gives null on a thread that has no dispatcher queue.
    /// </summary>
    public IDispatcher GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        lock (_gate)
        {
            _queue.Enqueue(action);
            Monitor.PulseAll(_gate);
        }
        // This stub reports success for every call; on WinUI, MAUI returns what
        // DispatcherQueue.TryEnqueue gives, which is false once that queue has begun shutting
        // down.
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Schedule(delay, action, false);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostTimer(this);

    internal void Schedule(TimeSpan delay, Action work, bool tick)
    {
        lock (_gate)
        {
            _delayed.Add((_clock.ElapsedMilliseconds + (long)Math.Max(0, delay.TotalMilliseconds), work, tick));
            Monitor.PulseAll(_gate);
        }
    }

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext(this));
        while (true)
        {
            Action work;
            var tick = false;
            lock (_gate)
            {
                while (true)
                {
                    if (_queue.Count > 0)
                    {
                        work = _queue.Dequeue();
                        break;
                    }
                    var now = _clock.ElapsedMilliseconds;
                    var next = _delayed.Count == 0 ? -1 : _delayed.Min(d => d.Due);
                    if (next >= 0 && next <= now)
                    {
                        var i = _delayed.FindIndex(d => d.Due == next);
                        (_, work, tick) = _delayed[i];
                        _delayed.RemoveAt(i);
                        break;
                    }
                    Monitor.Wait(_gate, next < 0 ? Timeout.Infinite : (int)(next - now));
                }
                _busy = true;
            }
            try
            {
                work();
            }
            catch (Exception e)
            {
                // On Windows it would end the app.
                Console.Error.WriteLine("[host] unhandled exception on the UI thread: " + e);
            }
            lock (_gate)
            {
                _busy = false;
                if (!tick)
                {
                    _lastWork = _clock.ElapsedMilliseconds;
                }
                Monitor.PulseAll(_gate);
            }
        }
    }

    /// <summary>
    /// Waits from another thread until the UI queue is empty and has stayed quiet a moment (longer
    /// while async void handlers are still running), at most 10 s, or until `until` holds.
    /// Timer ticks do not count as work.
    /// </summary>
    public void RunUntilIdle(Func<bool>? until = null)
    {
        var end = _clock.ElapsedMilliseconds + 10_000;
        lock (_gate)
        {
            // Work dispatched just before this call counts as fresh activity.
            _lastWork = Math.Max(_lastWork, _clock.ElapsedMilliseconds);
            while (true)
            {
                var now = _clock.ElapsedMilliseconds;
                var quiet = Volatile.Read(ref _pendingAsync) > 0 ? 1000 : 50;
                if (now >= end || until?.Invoke() == true || (_queue.Count == 0 && !_busy && now - _lastWork >= quiet))
                {
                    return;
                }
                Monitor.Wait(_gate, 20);
            }
        }
    }

    /// <summary>Runs work on the UI thread and waits for it; its exception is rethrown here.</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired)
        {
            return work();
        }
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
        });
        try
        {
            return done.Task.GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            ExceptionDispatchInfo.Capture(e).Throw();
            throw;
        }
    }

    public void Invoke(Action work) => Invoke(() => { work(); return true; });

    private sealed class HostSynchronizationContext : SynchronizationContext
    {
        private readonly HostDispatcher _owner;

        public HostSynchronizationContext(HostDispatcher owner) => _owner = owner;

        public override void Post(SendOrPostCallback d, object? state) => _owner.Dispatch(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => _owner.Invoke(() => d(state));

        // Called by async void methods as they start and end: RunUntilIdle waits longer while any runs.
        public override void OperationStarted() => Interlocked.Increment(ref _owner._pendingAsync);

        public override void OperationCompleted() => Interlocked.Decrement(ref _owner._pendingAsync);

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class HostTimer : IDispatcherTimer
    {
        private readonly HostDispatcher _owner;
        private int _generation;

        public HostTimer(HostDispatcher owner) => _owner = owner;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick;

        public void Start()
        {
            if (IsRunning)
            {
                return;
            }
            IsRunning = true;
            Arm(++_generation);
        }

        public void Stop()
        {
            IsRunning = false;
            _generation++;
        }

        private void Arm(int generation) => _owner.Schedule(Interval, () => Fire(generation), true);

        private void Fire(int generation)
        {
            if (!IsRunning || generation != _generation)
            {
                return;
            }
            if (!IsRepeating)
            {
                IsRunning = false;
            }
            Tick?.Invoke(this, EventArgs.Empty);
            if (IsRunning && IsRepeating && generation == _generation)
            {
                Arm(generation);
            }
        }
    }
}
