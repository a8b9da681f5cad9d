using System;
using System.Threading;

namespace Galdezo.Agent.BLL;

/// <summary>
/// Hands on bursts of events of a handler of shape (object sender, EventArgs e) as one call: the
/// handler runs once the events have been quiet for <c>delay</c> ms, and at the latest <c>maxDelay</c> ms
/// after the first event of the burst.
/// </summary>
internal sealed class DelegateThrottler<T> where T : Delegate
{
    private readonly T handler;
    private readonly int delay;
    private readonly int maxDelay;
    private readonly Timer timer;
    private readonly object sync = new();
    private DateTime first = DateTime.MinValue;
    private object? sender;
    private EventArgs? args;

    public DelegateThrottler(T handler, int delay, int maxDelay)
    {
        this.handler = handler;
        this.delay = delay;
        this.maxDelay = maxDelay;
        timer = new Timer(_ => Fire());
        Delegate = (T)System.Delegate.CreateDelegate(typeof(T), this, nameof(Raise));
    }

    /// <summary>The throttled handler, to subscribe in place of the handler.</summary>
    public T Delegate { get; }

    private void Raise(object? sender, EventArgs e)
    {
        lock (sync)
        {
            var now = DateTime.UtcNow;
            if (first == DateTime.MinValue)
                first = now;
            this.sender = sender;
            args = e;
            var due = Math.Min(delay, Math.Max(0, maxDelay - (int)(now - first).TotalMilliseconds));
            timer.Change(due, Timeout.Infinite);
        }
    }

    private void Fire()
    {
        object? s;
        EventArgs? e;
        lock (sync)
        {
            first = DateTime.MinValue;
            s = sender;
            e = args;
        }
        handler.DynamicInvoke(s, e);
    }
}
