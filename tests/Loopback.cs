/*
 * A test fixture that finds a free loopback port, builds a host for it, and builds clients with
 * the same settings plus a chosen id, secret and id cookie name. Until polls a condition every 50
 * ms and fails the test after a deadline. SharedSecret serves as both authenticator and code
 * getter, and ListLogger keeps every formatted log line so tests can assert on it.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DRAROLIO.Communication.Contracts.Authentication;
using DRAROLIO.Communication.Contracts.Pipeline;
using DRAROLIO.Communication.Pipeline.NetCoreWebSocket;
using Microsoft.Extensions.Logging;
using Xunit;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket.Tests
{
    /// <summary>A host on a free loopback port, and clients for it, as a caller of the library joins them.</summary>
    public sealed class Loopback : IDisposable
    {
        public const string Secret = "s3cret";
        public readonly int Port;
        public readonly ListLogger HostLog = new ListLogger();
        public readonly WebSocketHost_BiDirectionalPipeline Host;

        public Loopback()
        {
            // Port 0 lets the operating system pick the port. Stop then frees it so the host can
            // bind it later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Host = new WebSocketHost_BiDirectionalPipeline(Settings(null), new SharedSecret(Secret), HostLog);
        }

        /// <summary>
        /// clientIdKey changes only the cookie name that a client uses for its id, while the host
        /// is always built with "clientId".
        /// </summary>
        public WebSocketPipelineSettings Settings(Guid? clientId, string clientIdKey = "clientId") => new WebSocketPipelineSettings
        {
            Scheme = "ws", Host = "localhost", Port = Port, Path = "/pipe", AuthKey = "auth", ClientIdKey = clientIdKey, ClientIdentity = clientId,
        };

        public WebSocketClient_BiDirectionalPipeline Client(Guid clientId, ListLogger log = null, string secret = Secret, string clientIdKey = "clientId")
            => new WebSocketClient_BiDirectionalPipeline(Settings(clientId, clientIdKey), log ?? new ListLogger(), new SharedSecret(secret));

        /// <summary>
        /// The condition is checked before any delay, so one that is already true returns at once.
        /// The default deadline is 10 seconds.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Only the host is disposed here; clients made by Client must be disposed by their caller.
        /// </summary>
        public void Dispose() => Host.Dispose();
    }

    public record SharedSecret(string Secret) : IHostAuthenticator, IClientAuthenticationValueGetter
    {
        public bool ValidateValue(string value) => value == Secret;
        public string GetAuthorizationCode() => Secret;
    }

    public class ListLogger : ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// IsEnabled always returns true, so every level, including debug, is recorded.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            => Lines.Enqueue(formatter(state, exception));
    }
}
