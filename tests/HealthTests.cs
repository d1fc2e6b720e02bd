/*
 * Checks the keep-alive exchange over a real loopback link. After a quiet client connects, the
 * test waits up to 35 seconds for the client's private last-received time to move, which it takes
 * as the host's ping. It then waits for the host's record for that client to reach the ping time.
 * Finally it asserts that the client never logged a "non Ping" line.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket.Tests
{
    public class HealthTests
    {
        [Fact]
        public async Task HostPingsQuietClientWhichAnswersAck()
        {
            using var loopback = new Loopback();
            await loopback.Host.BeginHostingAsync();
            var clientLog = new ListLogger();
            using var client = loopback.Client(Guid.NewGuid(), clientLog);
            Assert.True(await client.ConnectToHostAsync(0, info => { }));

            // Only a "ping" or data moves the client's last-received time; only a message from the client moves the host's
            // past the moment it sent its ping.
            var clientLastReceived = typeof(WebSocketClient_BiDirectionalPipeline).GetField("_messageLastRecv", BindingFlags.NonPublic | BindingFlags.Instance);
            // Both fields are read by reflection, so renaming either private field breaks this
            // test.
            var hostLastReceived = (ConcurrentDictionary<Guid, DateTime>)typeof(WebSocketHost_BiDirectionalPipeline)
                .GetField("_clientsLastReceived", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(loopback.Host);
            var connectedAt = (DateTime)clientLastReceived.GetValue(client);

            await Loopback.Until(() => (DateTime)clientLastReceived.GetValue(client) > connectedAt, 35);
            var pingedAt = (DateTime)clientLastReceived.GetValue(client);
            await Loopback.Until(() => hostLastReceived.Values.Any(t => t >= pingedAt));
            Assert.DoesNotContain(clientLog.Lines, l => l.Contains("non Ping"));
        }
    }
}
