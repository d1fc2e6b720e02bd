// Stand-in for the WebSocket server of the WebSocketExtensions package, which NuGet does not serve here: the members
// that src/ calls, handing the work on to System.Net.HttpListener. Each connection gets a behaviour from its route's
// factory, which validates the request, then hears of the connection, its messages, its error and its close.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Net.Http.Server;

namespace WebSocketExtensions
{
    public class WebListenerWebSocketServer : IDisposable
    {
        private const int ReceiveBufferSize = 64 * 1024;
        private readonly Action<string, bool> _logger;
        private readonly int _maximumReceiveMessageSizeBytes;
        private readonly TimeSpan _keepAliveInterval;
        private readonly ConcurrentDictionary<string, Func<WebListenerWebSocketServerBehavior>> _routes = new ConcurrentDictionary<string, Func<WebListenerWebSocketServerBehavior>>();
        private readonly ConcurrentDictionary<Guid, WebSocketChannel> _connections = new ConcurrentDictionary<Guid, WebSocketChannel>();
        private HttpListener _listener;

        /// <param name="heartbeatIntervalMilliseconds">Taken for the caller's sake; this stand-in sends no heartbeat of its own.</param>
        public WebListenerWebSocketServer(Action<string, bool> logger = null, int heartbeatIntervalMilliseconds = 0,
            int maximumReceiveMessageSizeBytes = int.MaxValue, int? keepAliveIntervalSeconds = null)
        {
            _logger = logger ?? ((msg, err) => { });
            _maximumReceiveMessageSizeBytes = maximumReceiveMessageSizeBytes;
            _keepAliveInterval = keepAliveIntervalSeconds.HasValue ? TimeSpan.FromSeconds(keepAliveIntervalSeconds.Value) : WebSocket.DefaultKeepAliveInterval;
        }

        public void AddRouteBehavior(string path, Func<WebListenerWebSocketServerBehavior> behaviorFactory)
        {
            _routes[path] = behaviorFactory;
        }

        public Task StartAsync(string prefix, CancellationToken ct)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _ = AcceptLoopAsync(_listener);
            _logger("WebSocket server listening on " + prefix, false);
            return Task.CompletedTask;
        }

        public IList<Guid> GetActiveConnectionIds()
        {
            return _connections.Keys.ToList();
        }

        public void AbortConnection(Guid connectionId)
        {
            if (_connections.TryGetValue(connectionId, out var channel))
                channel.Abort();
        }

        public Task DisconnectConnection(Guid connectionId, string description, WebSocketCloseStatus status)
        {
            return GetChannel(connectionId).CloseAsync(status, description);
        }

        public Task SendBytesAsync(Guid connectionId, byte[] data)
        {
            return GetChannel(connectionId).SendAsync(data, WebSocketMessageType.Binary, CancellationToken.None);
        }

        public Task SendStringAsync(Guid connectionId, string text)
        {
            return GetChannel(connectionId).SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, CancellationToken.None);
        }

        public void Dispose()
        {
            _listener?.Close();
            foreach (var channel in _connections.Values)
                channel.Abort();
        }

        private WebSocketChannel GetChannel(Guid connectionId)
        {
            if (!_connections.TryGetValue(connectionId, out var channel))
                throw new KeyNotFoundException("No active connection " + connectionId);
            return channel;
        }

        private async Task AcceptLoopAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await HandleContextAsync(context);
                    }
                    catch (Exception e)
                    {
                        _logger("WebSocket request failed: " + e, true);
                        context.Response.Abort();
                    }
                });
            }
        }

        private async Task HandleContextAsync(HttpListenerContext httpContext)
        {
            if (!httpContext.Request.IsWebSocketRequest || !_routes.TryGetValue(httpContext.Request.Url.AbsolutePath, out var behaviorFactory))
            {
                httpContext.Response.StatusCode = 404;
                httpContext.Response.Close();
                return;
            }

            var behavior = behaviorFactory();
            var requestContext = new RequestContext(httpContext.Request.Headers);
            int statusCode = 400;
            string statusDescription = "Bad Request";
            if (!behavior.OnValidateContext(requestContext, ref statusCode, ref statusDescription))
            {
                httpContext.Response.StatusCode = statusCode;
                httpContext.Response.StatusDescription = statusDescription;
                httpContext.Response.Close();
                return;
            }

            var socket = (await httpContext.AcceptWebSocketAsync(null, _keepAliveInterval)).WebSocket;
            var connectionId = Guid.NewGuid();
            // HttpListener keeps the TCP connection when its WebSocket is aborted; aborting the response closes it.
            var channel = new WebSocketChannel(socket, ReceiveBufferSize, _maximumReceiveMessageSizeBytes, httpContext.Response.Abort);
            _connections[connectionId] = channel;
            behavior.OnConnectionEstablished(connectionId, requestContext);

            WebSocketClosedEventArgs closed;
            try
            {
                await channel.ReceiveAllAsync(
                    text => behavior.OnStringMessage(new StringMessageReceivedEventArgs { ConnectionId = connectionId, Data = text }),
                    data => behavior.OnBinaryMessage(new BinaryMessageReceivedEventArgs { ConnectionId = connectionId, Data = data }));
                closed = new WebSocketClosedEventArgs { ConnectionId = connectionId, CloseStatus = socket.CloseStatus, CloseStatDescription = socket.CloseStatusDescription };
            }
            catch (Exception e)
            {
                behavior.OnError(new ErrorEventArgs(e));
                closed = new WebSocketClosedEventArgs { ConnectionId = connectionId, Exception = e };
            }
            _connections.TryRemove(connectionId, out _);
            socket.Dispose();
            behavior.OnClose(closed);
        }
    }
}
