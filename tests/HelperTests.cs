/*
 * Unit tests for three helpers. SemaphoreQueue must let waiters through in the order they called
 * WaitAsync. ProcessDataQueue must run items one at a time in enqueue order and hand each caller
 * its own result, exception or cancellation, and it must refuse work after Dispose. CookieTools
 * must split a Cookie header into named values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket.Tests
{
    public class HelperTests
    {
        [Fact]
        public async Task SemaphoreQueueLetsWaitersThroughInCallOrder()
        {
            var queue = new SemaphoreQueue(1);
            // The only slot is taken first, so all 20 WaitAsync calls queue up before the Release
            // below starts the chain, and each continuation releases the slot for the next waiter.
            queue.Wait();
            var order = new List<int>();
            var waiters = Enumerable.Range(0, 20).Select(i => queue.WaitAsync().ContinueWith(t =>
            {
                lock (order) order.Add(i);
                queue.Release();
            })).ToArray();

            queue.Release();
            await Task.WhenAll(waiters).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(Enumerable.Range(0, 20), order);
        }

        [Fact]
        public async Task ProcessDataQueueRunsOneAtATimeInOrderAndHandsBackEachOutcome()
        {
            var processed = new List<int>();
            int running = 0;
            var queue = new ProcessDataQueue<int>(async i =>
            {
                // A count other than 1 would mean two items overlap. The delays of 0, 1 and 2 ms
                // vary the timing so that overlap or reordering would show.
                Assert.Equal(1, Interlocked.Increment(ref running));
                await Task.Delay(i % 3);
                processed.Add(i);
                Interlocked.Decrement(ref running);
                // Item 5 is recorded before it throws, so it appears in processed while its own
                // task faults, and the queue still goes on to item 6.
                if (i == 5) throw new InvalidOperationException("item 5");
                return i % 2 == 0;
            });

            var results = Enumerable.Range(0, 10).Select(i => queue.Enqueue(i, CancellationToken.None, false)).ToArray();
            // The token is already cancelled, but the item still waits its turn.
            // ThrowIfCancellationRequested then throws, so item 10 is never processed.
            var cancelled = queue.Enqueue(10, new CancellationToken(true), false);

            await Assert.ThrowsAsync<InvalidOperationException>(() => results[5]);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
            Assert.Equal(Enumerable.Range(0, 10), processed);
            var ok = Enumerable.Range(0, 10).Where(i => i != 5);
            Assert.Equal(ok.Select(i => i % 2 == 0), ok.Select(i => results[i].Result));

            queue.Dispose();
            await Assert.ThrowsAsync<ObjectDisposedException>(() => queue.Enqueue(11, CancellationToken.None, false));
        }

        [Fact]
        public void CookieToolsParsesEveryCookieOfAHeader()
        {
            // Three names are expected, so "flag", which has no "=", must not be counted. "abc=="
            // keeps its inner "=" signs, the spaces around 42 are trimmed, and "x=" gives an empty
            // value.
            var cookies = CookieTools.GetAllCookiesFromHeader("auth=abc==; clientId = 42 ;flag; x=;");
            Assert.Equal(3, cookies.Count);
            Assert.Equal("abc==", cookies["auth"].Value);
            Assert.Equal("42", cookies["clientId"].Value);
            Assert.Equal("", cookies["x"].Value);
        }
    }
}
