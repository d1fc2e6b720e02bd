using System;
using System.Threading;
using System.Threading.Tasks;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    /// <summary>
    /// Runs the process function on one item at a time, in the order the items were enqueued.
    /// </summary>
    public class ProcessDataQueue<T> : IDisposable
    {
        private readonly Func<T, Task<bool>> _process;
        private readonly SemaphoreQueue _turn = new SemaphoreQueue(1);
        private bool _disposed;

        public ProcessDataQueue(Func<T, Task<bool>> process)
        {
            _process = process;
        }

        /// <summary>
        /// Completes with the item's result once it has been processed; bypassQueue processes it at once.
        /// </summary>
        public async Task<bool> Enqueue(T data, CancellationToken ct, bool bypassQueue)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(ProcessDataQueue<T>));
            if (bypassQueue) return await _process(data);

            await _turn.WaitAsync();
            try
            {
                ct.ThrowIfCancellationRequested();
                if (_disposed) throw new ObjectDisposedException(nameof(ProcessDataQueue<T>));
                return await _process(data);
            }
            finally
            {
                _turn.Release();
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
