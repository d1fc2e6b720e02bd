/*
 * Hands out semaphore slots in request order. Each WaitAsync enqueues its own completion source
 * before waiting on the inner SemaphoreSlim. Whenever that semaphore grants a slot, the oldest
 * queued source is completed, so the grant goes to the earliest still-queued caller, not to
 * whichever inner wait finished. Release returns a slot to the inner semaphore.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    /// <summary>
    /// This class maintains the original ordering of code calls regardless of the underlying Semaphore Sheduler
    /// </summary>
    public class SemaphoreQueue
    {
        SemaphoreSlim semaphore;
        ConcurrentQueue<TaskCompletionSource<bool>> queue = new ConcurrentQueue<TaskCompletionSource<bool>>();

        public SemaphoreQueue(int initialCount)
        {
            semaphore = new SemaphoreSlim(initialCount);
        }

        public SemaphoreQueue(int initialCount, int maxCount)
        {
            semaphore = new SemaphoreSlim(initialCount, maxCount);
        }

        public void Wait()
        {
            WaitAsync().Wait();
        }

        public Task WaitAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            queue.Enqueue(tcs);

            // The continuation completes the queue head, not this call's own tcs, which keeps
            // grants first-in, first-out.
            semaphore.WaitAsync().ContinueWith(t =>
            {
                if (queue.TryDequeue(out TaskCompletionSource<bool> popped))
                    popped.SetResult(true);
            });

            return tcs.Task;
        }

        public void Release()
        {
            semaphore.Release();
        }
    }
}
