// Stand-in for System.Threading.PeriodicTimer (.NET 6 and later), which .NET Framework 4.8 lacks.
// Only the members that CngKeyService calls: the constructor, WaitForNextTickAsync and Dispose.
using System.Threading.Tasks;

namespace System.Threading
{
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Timer _timer;
        private TaskCompletionSource<bool>? _waiter;
        private bool _ticked;
        private bool _disposed;

        public PeriodicTimer(TimeSpan period)
        {
            _timer = new Timer(_ => Tick(), null, period, period);
        }

        /// <summary>
        /// Answers true at the next tick (at once if one came since the last call), false once disposed.
        /// Throws OperationCanceledException when the token is cancelled.
        /// </summary>
        public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            TaskCompletionSource<bool> waiter;
            lock (_gate)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_disposed) return false;
                if (_ticked)
                {
                    _ticked = false;
                    return true;
                }
                waiter = _waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            using (cancellationToken.Register(() => waiter.TrySetCanceled(cancellationToken)))
            {
                return await waiter.Task.ConfigureAwait(false);
            }
        }

        private void Tick()
        {
            lock (_gate)
            {
                if (_waiter == null || !_waiter.TrySetResult(true)) _ticked = true;
                _waiter = null;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                _timer.Dispose();
                _waiter?.TrySetResult(false);
                _waiter = null;
            }
        }
    }
}
