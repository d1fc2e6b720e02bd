/*
 * Runs an in-process WebSocket host and its clients together through a shared Loopback fixture and
 * checks their observable behaviour: admission and tracking of client ids, data in both
 * directions, logging of handler exceptions, refused connections, server-side removal, abort,
 * failed sends, connect retries and disposal. Each test starts hosting itself and connects clients
 * with a retry argument of 0, except the retry test. Events raised on other threads are captured
 * in BlockingCollections and read back with a timeout. Where state changes after a call returns,
 * the test waits with Loopback.Until before asserting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DRAROLIO.Communication.Contracts.Pipeline;
using Xunit;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket.Tests
{
    public class PipelineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own Loopback, and
        /// Dispose tears it down afterwards.
        /// </summary>
        private readonly Loopback _loopback = new Loopback();
        private WebSocketHost_BiDirectionalPipeline Host => _loopback.Host;
        /// <summary>
        /// Upper bound for every TryTake, so a missing event fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        public void Dispose() => _loopback.Dispose();

        [Fact]
        public async Task HostAdmitsTracksAndLosesClient()
        {
            // The handler receives the whole current id list on each change, not a delta, so
            // leaving yields an empty list rather than the departed id.
            var changes = new BlockingCollection<IList<Guid>>();
            Host.SetClientsChangedHandler(changes.Add);
            Assert.False(Host.IsHosting());
            await Host.BeginHostingAsync();
            Assert.True(Host.IsHosting());

            var clientId = Guid.NewGuid();
            var client = _loopback.Client(clientId);
            Assert.True(await client.ConnectToHostAsync(0, info => { }));
            // A successful connect can return before the host has registered the client, so the id
            // list is polled before it is compared.
            await Loopback.Until(() => Host.GetActiveClientIds().Any());
            Assert.Equal(new[] { clientId }, Host.GetActiveClientIds());
            Assert.True(changes.TryTake(out var added, Wait));
            Assert.Equal(new[] { clientId }, added);

            client.Dispose();
            Assert.True(changes.TryTake(out var left, Wait));
            Assert.Empty(left);
            Assert.Empty(Host.GetActiveClientIds());
        }

        [Fact]
        public async Task MessagesFlowBothWays()
        {
            var atHost = new BlockingCollection<(string, Guid?)>();
            var atClient = new BlockingCollection<(string, Guid?)>();
            // Handlers must return a Task, so each synchronous lambda returns a completed one
            // after recording the decoded text and sender id.
            Host.SetDataReceivedHandler((data, id) => { atHost.Add((Encoding.UTF8.GetString(data), id)); return Task.CompletedTask; });
            await Host.BeginHostingAsync();
            var clientId = Guid.NewGuid();
            using var client = _loopback.Client(clientId);
            client.SetDataReceivedHandler((data, id) => { atClient.Add((Encoding.UTF8.GetString(data), id)); return Task.CompletedTask; });
            Assert.True(await client.ConnectToHostAsync(0, info => { }));

            await client.SendDataAsync(Encoding.UTF8.GetBytes("to host"));
            Assert.True(atHost.TryTake(out var received, Wait));
            // The host tags incoming data with the id the client supplied when it connected.
            Assert.Equal(("to host", clientId), received);

            // One send is addressed to this client and one is sent with no id. Both must arrive
            // here, and their order is not fixed.
            await Host.SendDataAsync(Encoding.UTF8.GetBytes("to one"), clientId);
            await Host.SendDataAsync(Encoding.UTF8.GetBytes("to all"));
            var got = new[] { atClient.Take(), atClient.Take() };
            // Sorting makes the comparison independent of arrival order.
            Assert.Equal(new[] { "to all", "to one" }, got.Select(m => m.Item1).OrderBy(m => m));
            // On the client side the id given with data is the client's own InstanceClientId,
            // whichever host send produced it.
            Assert.All(got, m => Assert.Equal(client.InstanceClientId, m.Item2));
        }

        [Fact]
        public async Task ThrowingHandlersAreLogged()
        {
            // Both handlers throw, and the test passes only if each failure shows up in the
            // matching log while the connection keeps running.
            Host.SetDataReceivedHandler((data, id) => throw new InvalidOperationException("host handler"));
            await Host.BeginHostingAsync();
            var clientId = Guid.NewGuid();
            var clientLog = new ListLogger();
            using var client = _loopback.Client(clientId, clientLog);
            client.SetDataReceivedHandler((data, id) => throw new InvalidOperationException("client handler"));
            Assert.True(await client.ConnectToHostAsync(0, info => { }));
            await Loopback.Until(() => Host.GetActiveClientIds().Any());

            await client.SendDataAsync(new byte[] { 1 });
            await Host.SendDataAsync(new byte[] { 2 }, clientId);
            await Loopback.Until(() => _loopback.HostLog.Lines.Any(l => l.Contains("OnBinaryMessage threw") && l.Contains("host handler")));
            await Loopback.Until(() => clientLog.Lines.Any(l => l.Contains("Handler of WebSocket Data threw") && l.Contains("client handler")));
        }

        [Fact]
        public async Task RefusesWrongAuthAndMissingClientId()
        {
            await Host.BeginHostingAsync();
            bool disconnectCalled = false;
            var wrongSecretLog = new ListLogger();
            using var wrongSecret = _loopback.Client(Guid.NewGuid(), wrongSecretLog, "wrong");
            // The client sends its id under a key the host does not read, so the host sees no
            // client id and refuses it.
            using var noClientId = _loopback.Client(Guid.NewGuid(), clientIdKey: "otherKey");

            Assert.False(await wrongSecret.ConnectToHostAsync(0, info => disconnectCalled = true));
            // A wrong secret surfaces as an HTTP 401 in the client log.
            Assert.Contains(wrongSecretLog.Lines, l => l.Contains("status code '401'"));
            Assert.False(await noClientId.ConnectToHostAsync(0, info => disconnectCalled = true));
            // A refused connection returns false without calling the disconnect callback.
            Assert.False(disconnectCalled);
            Assert.Empty(Host.GetActiveClientIds());
        }

        [Fact]
        public async Task RemoveActiveClientClosesWithStatusAndReason()
        {
            await Host.BeginHostingAsync();
            var clientId = Guid.NewGuid();
            var disconnects = new BlockingCollection<DisconnectEventInfo>();
            using var client = _loopback.Client(clientId);
            Assert.True(await client.ConnectToHostAsync(0, disconnects.Add));
            await Loopback.Until(() => Host.GetActiveClientIds().Any());

            Assert.True(Host.RemoveActiveClient(clientId));
            Assert.True(disconnects.TryTake(out var info, Wait));
            // 1001 is the WebSocket "going away" close status, and the host's reason string is
            // passed through unchanged.
            Assert.Equal((ushort)1001, info.CloseStatus);
            Assert.Equal("Client disconnected by order of the server.", info.Reason);
            // After a server-side removal, a send from the client fails with a plain Exception.
            await Assert.ThrowsAsync<Exception>(() => client.SendDataAsync(new byte[] { 1 }));
        }

        [Fact]
        public async Task AbortBreaksEveryLink()
        {
            await Host.BeginHostingAsync();
            var disconnects = new BlockingCollection<DisconnectEventInfo>();
            using var first = _loopback.Client(Guid.NewGuid());
            using var second = _loopback.Client(Guid.NewGuid());
            Assert.True(await first.ConnectToHostAsync(0, disconnects.Add));
            Assert.True(await second.ConnectToHostAsync(0, disconnects.Add));
            await Loopback.Until(() => Host.GetActiveClientIds().Count() == 2);

            Host.Abort();
            for (int i = 0; i < 2; i++)
            {
                Assert.True(disconnects.TryTake(out var info, Wait));
                // Abort closes without a close handshake, so each of the two clients sees a null
                // status but still gets a reason.
                Assert.Null(info.CloseStatus);
                Assert.NotNull(info.Reason);
            }
        }

        [Fact]
        public async Task SendsThatCannotBeDeliveredFail()
        {
            await Host.BeginHostingAsync();
            // A send to an unknown id fails with some exception, whatever its exact type.
            await Assert.ThrowsAnyAsync<Exception>(() => Host.SendDataAsync(new byte[] { 1 }, Guid.NewGuid()));
            using var client = _loopback.Client(Guid.NewGuid());
            // A client that never connected fails with exactly Exception and a fixed message.
            var e = await Assert.ThrowsAsync<Exception>(() => client.SendDataAsync(new byte[] { 1 }));
            Assert.Equal("Web socket is not connected.", e.Message);
        }

        [Fact]
        public async Task ConnectWithNoHostEndsFalseAfterRetrying()
        {
            bool disconnectCalled = false;
            using var client = _loopback.Client(Guid.NewGuid());
            var watch = Stopwatch.StartNew();
            // With no hosting started, a retry argument of 1 allows one further attempt, so the
            // call must take at least the back-off time before it returns false.
            Assert.False(await client.ConnectToHostAsync(1, info => disconnectCalled = true));
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2), "one retry after a 2 s back-off");
            Assert.False(disconnectCalled);
        }

        [Fact]
        public async Task DisposedHostDropsClientsAndAdmitsNoMore()
        {
            await Host.BeginHostingAsync();
            var disconnects = new BlockingCollection<DisconnectEventInfo>();
            using var client = _loopback.Client(Guid.NewGuid());
            Assert.True(await client.ConnectToHostAsync(0, disconnects.Add));
            await Loopback.Until(() => Host.GetActiveClientIds().Any());

            Host.Dispose();
            // Disposing the host closes existing connections, which fires the client's disconnect
            // callback.
            Assert.True(disconnects.TryTake(out _, Wait));
            using var late = _loopback.Client(Guid.NewGuid());
            // After disposal the host refuses new connections.
            Assert.False(await late.ConnectToHostAsync(0, info => { }));
        }
    }
}
