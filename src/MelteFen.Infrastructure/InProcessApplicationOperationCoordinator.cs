/*
 * Lets only one operation run at a time within this process, using a monitor on a static object
 * that all instances share. Acquire waits up to the timeout and then throws. The returned lease
 * releases the monitor when disposed. Monitor ownership belongs to a thread, so the lease must be
 * disposed on the thread that acquired it.
 */
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Infrastructure;

/// <summary>
/// Advisory interlock for one macOS application session.
/// </summary>
public sealed class InProcessApplicationOperationCoordinator : IApplicationOperationCoordinator
{
    private static readonly object Gate = new();

    public IDisposable Acquire(string operationName, TimeSpan timeout)
    {
        // Clamps the wait to int milliseconds. Non-positive timeouts become 0, so the lock is
        // tried once without waiting.
        var milliseconds = timeout <= TimeSpan.Zero ? 0 : (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds);
        if (!Monitor.TryEnter(Gate, milliseconds)) throw new ApplicationOperationBusyException("PELDELIN Tag Print is already processing another submission in this application session.");
        return new MonitorLease();
    }

    private sealed class MonitorLease : IDisposable
    {
        /// <summary>
        /// Guards against disposing twice, which would otherwise call Monitor.Exit again.
        /// </summary>
        private bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Monitor.Exit(Gate);
        }
    }
}
