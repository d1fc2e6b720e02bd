/*
 * Hosts a WebSocket server that exchanges byte arrays with authenticated clients, each identified
 * by a Guid read from a cookie. BeginHostingAsync starts the server and registers a route whose
 * behavior validates cookies, maps each connection id to a client id in a shared dictionary, and
 * forwards binary messages to the data handler. Outgoing data goes through one ProcessDataQueue
 * per connection, created on first send and disposed when the clients-changed callback finds that
 * connection gone. A 25-second timer pings connections that have been silent and aborts those
 * silent for over four minutes, using receive times recorded by the behaviors.
 */
using DRAROLIO.Communication.Contracts.Authentication;
using DRAROLIO.Communication.Contracts.Pipeline;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using WebSocketExtensions;
using Timer = System.Timers.Timer;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    public class WebSocketHost_BiDirectionalPipeline : IBidirectionalPipelineHost<byte[]>
    {
        private IWebSocketPipelineSettings _settings;
        private IHostAuthenticator _authValidator;
        private ILogger _logger;
        private bool _healthTimerDisabled;

        private WebListenerWebSocketServer _wsServer;
        private object lockServerObj = new object();
        private Func<byte[], Guid?, Task> _handler;
        private Action _clientsChangedHandler;
        /// <summary>
        /// Connection id to client id string; written by the behaviors and read here to translate
        /// between the two.
        /// </summary>
        private ConcurrentDictionary<Guid, string> _clientConnectionIds = new ConcurrentDictionary<Guid, string>();
        private ConcurrentDictionary<Guid, ProcessDataQueue<byte[]>> _sendQueues;
        /// <summary>
        /// UTC time of the last message seen per connection, read by the health timer.
        /// </summary>
        private ConcurrentDictionary<Guid, DateTime> _clientsLastReceived = new ConcurrentDictionary<Guid, DateTime>();
        private Timer _healthTimer;
        private readonly TimeSpan _pingIntervalTimeSpan = TimeSpan.FromSeconds(25);
        private readonly TimeSpan _timeoutIntervalTimeSpan = TimeSpan.FromMinutes(4);

        public WebSocketHost_BiDirectionalPipeline(IWebSocketPipelineSettings settings, IHostAuthenticator authValueValidator, ILogger logger)
        {
            _settings = settings;
            _authValidator = authValueValidator;
            _logger = logger;

            _healthTimerDisabled = isKLHealthTimerDisabled();

            _sendQueues = new ConcurrentDictionary<Guid, ProcessDataQueue<byte[]>>();
        }

        /// <summary>
        /// Checks the User, then Process, then Machine scope, and the first non-null value wins.
        /// Only the exact lowercase "true" disables the timer; a "false" at User scope hides a
        /// "true" at Process scope.
        /// </summary>
        private static bool isKLHealthTimerDisabled()
        {
            var env = Environment.GetEnvironmentVariable("KLHealthTimerDisabled", EnvironmentVariableTarget.User) ??
               Environment.GetEnvironmentVariable("KLHealthTimerDisabled", EnvironmentVariableTarget.Process) ??
                Environment.GetEnvironmentVariable("KLHealthTimerDisabled", EnvironmentVariableTarget.Machine);
            return !String.IsNullOrWhiteSpace(env) && env == "true";
        }

        /// <summary>
        /// Requires BeginHostingAsync to have completed, since it reads _wsServer.
        /// </summary>
        public void Abort()
        {
            var ids = this._wsServer.GetActiveConnectionIds();
            foreach (var id in ids)
            {
                this._wsServer.AbortConnection(id);
            }
        }

        public async Task BeginHostingAsync()
        {
            WebListenerWebSocketServer server = null;
            try
            {
                // With the health timer disabled, the server's own keep-alive runs every 240
                // seconds (four minutes); otherwise null is passed and the health timer does the
                // pinging.
                var pingTime = _healthTimerDisabled ? (int)_timeoutIntervalTimeSpan.TotalSeconds : (int?)null;
                server = new WebListenerWebSocketServer(logger: (msg, err) =>
                {
                    if (err) _logger.LogError(msg);
                    else _logger.LogInformation(msg);
                },
                    heartbeatIntervalMilliseconds: 5000 * 80000,
                    maximumReceiveMessageSizeBytes: 1024 * 1024 * 5,
                    keepAliveIntervalSeconds: pingTime
                );
                // The factory reads _handler and _clientsChangedHandler when it runs, so a
                // behavior built before the Set... methods are called keeps whatever was assigned
                // at that moment. Every behavior shares the one _clientConnectionIds dictionary.
                server.AddRouteBehavior(_settings.Path, () =>
                {
                    return new MessagePassingWSServerBehavior(_clientConnectionIds, maxConcurrentHandlers: 20)
                    {
                        Settings = this._settings,
                        AuthValueValidator = this._authValidator,
                        Logger = this._logger,
                        Handler = this._handler,
                        ClientsChangedHandler = this._clientsChangedHandler,
                        MessageReceivedHandler = this._updateLastReceived,
                    };
                });
                await server.StartAsync(string.Format("http://+:{0}/", _settings.Port), CancellationToken.None);

                // The timer starts even when health checks are disabled; in that case
                // _healthTimer_Elapsed only logs stale connections instead of aborting them.
                _healthTimer = new Timer(this._pingIntervalTimeSpan.TotalMilliseconds);
                _healthTimer.Elapsed += _healthTimer_Elapsed;
                _healthTimer.Start();
            }
            catch (Exception e)
            {
                _logger.LogWarning("An exception occurred when attempting to start the web socket server: " + e.ToString());
                // On a failed start, the partly built server and timer are disposed and the
                // exception is rethrown, so _wsServer stays unset and IsHosting keeps returning
                // false.
                server?.Dispose();
                this._healthTimer?.Dispose();
                throw;
            }

            lock (this.lockServerObj)
            {
                this._wsServer = server;
            }

            _logger.LogInformation("Hosting from " + _settings.Server);
        }

        /// <summary>
        /// For each active connection: silent for more than four minutes, it is aborted, or only
        /// logged if disabled; silent for more than 25 seconds, it is pinged; otherwise nothing
        /// happens. For example, a connection last heard from 30 seconds ago gets a ping, and one
        /// heard from 5 minutes ago is aborted.
        /// </summary>
        private void _healthTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            foreach (var id in this._wsServer.GetActiveConnectionIds())
            {
                if (this._clientsLastReceived.TryGetValue(id, out DateTime lastReceived))
                {
                    var timespanSinceLastReceived = DateTime.UtcNow - lastReceived;
                    if (timespanSinceLastReceived > this._timeoutIntervalTimeSpan)
                    {
                        string clientId = string.Empty;
                        _clientConnectionIds.TryGetValue(id, out clientId);
                        if (this._healthTimerDisabled)
                        {
                            _logger.LogWarning(string.Format("Health timer disabled, but has been {0}s since last message ClientId:{1} ConnectionId:{2}.", timespanSinceLastReceived.TotalSeconds, clientId, id));
                        }
                        else
                        {
                            _logger.LogWarning(string.Format("Health check triggering abort connection ClientId:{0} ConnectionId:{1}.", clientId, id));
                            // The receive time is removed before the abort, so the next tick
                            // treats the connection as new if it is still listed.
                            this._clientsLastReceived.TryRemove(id, out var removedLastReceived);
                            this._wsServer.AbortConnection(id);
                        }
                    }
                    else if (timespanSinceLastReceived > this._pingIntervalTimeSpan)
                    {
                        // The ping task is discarded; _pingAsync catches and logs its own
                        // failures.
                        _ = this._pingAsync(id);
                    }
                }
                else
                {
                    // A connection with no recorded receive time starts its clock now, so it gets
                    // four minutes before it can be aborted.
                    this._updateLastReceived(id);
                    _ = this._pingAsync(id);
                }
            }

        }

        private void _updateLastReceived(Guid connectionId)
        {
            // Stamps the current UTC time. The behaviors call this on every string or binary
            // message, and the timer calls it for unseen connections.
            this._clientsLastReceived.AddOrUpdate(connectionId, DateTime.UtcNow, (key, oldValue) => DateTime.UtcNow);
        }

        public bool IsHosting()
        {
            // Becomes true only after a successful start and is not reset by Dispose.
            if (this._wsServer == null) return false;
            return true;
        }

        public IEnumerable<Guid> GetActiveClientIds()
        {
            // The query is lazy, so connection and client ids are read when the caller enumerates.
            // Connections without a client mapping are dropped, and Guid.Parse round-trips the
            // strings written by Guid.ToString in OnConnectionEstablished.
            var activeConnections = this._wsServer.GetActiveConnectionIds();
            var ids = activeConnections
                .Select(connectionId =>
            {
                string clientId = null;
                if (!this._clientConnectionIds.TryGetValue(connectionId, out clientId))
                    return string.Empty;
                return clientId;
            })
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(Guid.Parse);
            return ids;
        }

        public void SetClientsChangedHandler(Action<IList<Guid>> clientsChanged)
        {
            // The wrapper reports current client ids to the caller, then drops send queues and
            // receive times for connections that are no longer active. The behaviors invoke it
            // from OnClose and one second after a successful OnValidateContext.
            this._clientsChangedHandler = () =>
            {
                IList<Guid> connectionIds = this._wsServer.GetActiveConnectionIds();
                var ids = connectionIds
                .Select(k =>
                {
                    string clientId = null;
                    if (!this._clientConnectionIds.TryGetValue(k, out clientId))
                        return string.Empty;
                    return clientId;
                })
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(Guid.Parse)
                .ToList();

                clientsChanged.Invoke(ids);

                this._reconcileClientSendQueues(connectionIds);

                this._cleanupClientLastReceived(connectionIds);
            };
        }

        private void _cleanupClientLastReceived(IList<Guid> connectionIds)
        {
            // Any key that is not in the active connection list is dropped.
            var toRemove = this._clientsLastReceived.Keys.Except(connectionIds).ToList();
            foreach (var r in toRemove)
            {
                this._clientsLastReceived.TryRemove(r, out var removedValue);
            }
        }

        /// <summary>
        /// Returns true even when no connection carries that client id.
        /// </summary>
        public bool RemoveActiveClient(Guid clientId)
        {
            var connectionId = this._getConnectionIdFromClientId(clientId);
            if (connectionId != null)
            {
                this._wsServer.DisconnectConnection(connectionId.Value, "Client disconnected by order of the server.", WebSocketCloseStatus.EndpointUnavailable);
            }
            return true;
        }

        /// <summary>
        /// With a client id, sends to that client's connection only, or returns a faulted task if
        /// none is mapped. Without one, it broadcasts to every active connection. With no
        /// connections, Task.WhenAll over the empty list completes at once; with exactly one, its
        /// task is returned directly.
        /// </summary>
        public Task SendDataAsync(byte[] data, Guid? clientID = default, CancellationToken ct = default)
        {
            var sendTasks = new List<Task>();
            if (clientID.HasValue)
            {
                var connectionId = this._getConnectionIdFromClientId(clientID.Value);
                if (!connectionId.HasValue)
                {
                    return Task.FromException(new Exception($"Requested send to client {clientID} failed; client not available."));
                }
                return this._enqueueForSend(connectionId.Value, data, ct);
            }
            else
            {
                var connectionIds = this._wsServer.GetActiveConnectionIds();
                foreach (var connId in connectionIds)
                {
                    var sendTask = this._enqueueForSend(connId, data, ct);
                    sendTasks.Add(sendTask);
                }
            }
            if (sendTasks.Count == 1)
            {
                return sendTasks[0];
            }
            else
            {
                return Task.WhenAll(sendTasks);
            }
        }

        public void SetDataReceivedHandler(Func<byte[], Guid?, Task> handler)
        {
            this._handler = handler;
        }

        public void Dispose()
        {
            // Send queues are disposed before the server they send through, and the timer last.
            foreach (var sq in this._sendQueues.Values)
            {
                sq.Dispose();
            }
            if (this._wsServer != null)
                this._wsServer.Dispose();
            if (this._healthTimer != null)
                this._healthTimer.Dispose();
        }

        /// <summary>
        /// Linear scan comparing Guid.ToString forms. If one client id is mapped to several
        /// connections, whichever the dictionary enumerates first is returned.
        /// </summary>
        private Guid? _getConnectionIdFromClientId(Guid clientId)
        {
            var targetClientId = clientId.ToString();
            foreach (var cid in this._clientConnectionIds)
            {
                if (cid.Value == targetClientId)
                    return cid.Key;
            }
            return null;
        }

        private void _reconcileClientSendQueues(IList<Guid> connectionsToSendTo)
        {
            // TryRemove lets only the caller that removes a queue dispose it, even if two
            // reconciliations run together.
            var toDispose = this._sendQueues.Keys.Except(connectionsToSendTo).ToList();
            foreach (var queueId in toDispose)
            {
                if (this._sendQueues.TryRemove(queueId, out var pdQueue))
                {
                    pdQueue.Dispose();
                }
            }
        }

        private Task<bool> _enqueueForSend(Guid connectionId, byte[] data, CancellationToken ct)
        {
            // Creates the connection's queue on first use via _buildDataQueue; later sends reuse
            // it until _reconcileClientSendQueues removes it.
            return this._sendQueues.GetOrAdd(connectionId, this._buildDataQueue).Enqueue(data, ct, false);
        }

        private ProcessDataQueue<byte[]> _buildDataQueue(Guid id)
        {
            // The queue's processor is bound to the connection id it was built for.
            return new ProcessDataQueue<byte[]>((d) =>
            {
                return this._sendDataToConnectionId(id, d);
            });
        }

        private async Task<bool> _sendDataToConnectionId(Guid connectionId, byte[] data)
        {
            // An exception from the send propagates to the queue's processor instead of returning
            // false.
            await this._wsServer.SendBytesAsync(connectionId, data);
            return true;
        }

        /// <summary>
        /// Sends the ping text to one connection. Errors are logged and swallowed because every
        /// caller discards the returned task.
        /// </summary>
        private async Task _pingAsync(Guid connectionId)
        {
            try
            {
                await _wsServer.SendStringAsync(connectionId, MessagingConstants.PingMessage);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error Sending Ping {e}", e.Message);
            }
        }

        /// <summary>
        /// Server behavior that authenticates connections by cookie, records which client id owns
        /// each connection, and passes binary payloads to the host's handler with that client id.
        /// _clientId is set in OnValidateContext and used as the sender of every binary message
        /// this instance handles.
        /// </summary>
        protected class MessagePassingWSServerBehavior : WebListenerWebSocketServerBehavior
        {
            readonly ConcurrentDictionary<Guid, string> _clientConnectionIds;
            public IWebSocketPipelineSettings Settings { get; internal set; }
            public IHostAuthenticator AuthValueValidator { get; internal set; }
            public ILogger Logger { get; internal set; }
            public Func<byte[], Guid?, Task> Handler { get; set; }
            public Action ClientsChangedHandler { get; set; }

            public Action<Guid> MessageReceivedHandler { get; set; }

            SemaphoreQueue _handlerSemaphore;
            private Guid _clientId = Guid.Empty;

            public MessagePassingWSServerBehavior(ConcurrentDictionary<Guid, string> clientConnectionIds, int maxConcurrentHandlers = 20)
            {
                this._clientConnectionIds = clientConnectionIds;
                this._handlerSemaphore = new SemaphoreQueue(maxConcurrentHandlers);
            }
            public override void OnBinaryMessage(BinaryMessageReceivedEventArgs e)
            {
                // The receive time is recorded before the handler slot is taken, so a message held
                // back by the limit still counts as activity for the health timer.
                this.MessageReceivedHandler.Invoke(e.ConnectionId);
                // Pairs with the Release in finally, so every handler started returns its slot,
                // even when it throws.
                this._handlerSemaphore.Wait();
                _ = Task.Run(async () =>
                  {
                      var data = e.Data;
                      try
                      {
                          await Handler.Invoke(data, this._clientId);
                      }
                      catch (Exception ex)
                      {
                          // A null payload is logged with length -1 and empty data; otherwise the
                          // full payload is logged in Base64.
                          int length = data?.Length ?? -1;
                          var encodedData = data != null ? Convert.ToBase64String(data) : "";
                          this.Logger.LogError($"Handler of NetCoreWebSocket.WebSocketHost OnBinaryMessage threw exception\n Len {length} \r\n" +
                              $":{ex.ToString()} BadData: {encodedData}");
                      }
                      finally
                      {
                          this._handlerSemaphore.Release();
                      }
                  });
            }

            public override void OnConnectionEstablished(Guid connectionId, RequestContext context)
            {
                // Reads the same client-id cookie that OnValidateContext checked; the id is stored
                // as a string, and a repeat connection id overwrites the earlier mapping.
                var cookies = CookieTools.GetCookies(context.Request.Headers);
                var clientId = this._getClientId(cookies);

                this._clientConnectionIds.AddOrUpdate(connectionId, (id) => clientId.ToString(), (id, val) => clientId.ToString());

                this.Logger.LogWarning($"Clients: Added clientId: {clientId} connectionId: {connectionId}");
            }

            public override void OnClose(WebSocketClosedEventArgs e)
            {
                // The mapping is removed before ClientsChangedHandler runs, so the closing
                // connection's client id is filtered out of the reported list even if the server
                // still lists the connection.
                if (_clientConnectionIds.TryRemove(e.ConnectionId, out var clientId))
                {
                    this.Logger.LogWarning($"Clients: Removed clientId: {clientId} connection id: {e.ConnectionId}");
                }
                if (e.CloseStatDescription != null)
                {
                    this.Logger.LogWarning("Closing connection Reason:{0}, Desc:{1}", e.CloseStatus, e.CloseStatDescription);
                }
                base.OnClose(e);

                try
                {
                    // Errors from the callback are logged, not rethrown, so they cannot break the
                    // close path.
                    ClientsChangedHandler?.Invoke();
                }
                catch (Exception ex)
                {
                    this.Logger.LogError("ClientsChangedHandler threw an exception on client close: " + ex.ToString());
                }
            }

            public override void OnError(ErrorEventArgs e)
            {
                this.Logger.LogError($"Error in host behavior: {e.GetException()}");
                base.OnError(e);
            }

            public override void OnStringMessage(StringMessageReceivedEventArgs e)
            {
                // String messages, including pings, only refresh the receive time; they are not
                // passed to Handler.
                this.MessageReceivedHandler.Invoke(e.ConnectionId);
                base.OnStringMessage(e);
            }

            /// <summary>
            /// Returns true only when both cookies are present, the client id parses as a Guid and
            /// the validator accepts the auth value. A rejected value yields 401 Unauthorized. Any
            /// exception, such as a missing cookie or an unparsable id, is caught and returns false
            /// without setting a status code.
            /// </summary>
            public override bool OnValidateContext(RequestContext context, ref int errStatusCode, ref string statusDescription)
            {
                try
                {
                    var cookies = CookieTools.GetCookies(context.Request.Headers);
                    var clientId = _getClientId(cookies);
                    this.Logger.LogTrace($"Connection open for clientId {clientId}.");
                    var authValue = cookies[this.Settings.AuthKey].Value;
                    if (!AuthValueValidator.ValidateValue(authValue))
                    {
                        this.Logger.LogError("OnValidateContext(WebListenerWebSocketServer): Could not validate cookie header value; context is unauthorized");
                        errStatusCode = 401;
                        statusDescription = "Unauthorized";
                        return false;
                    }
                    this.Logger.LogTrace($"Connection authenticated for clientId {clientId}.");
                    // The clients-changed notification is scheduled one second later on a
                    // continuation, so it runs after this method has returned true.
                    Task.Delay(1000).ContinueWith((t) =>
                    {
                        try
                        {
                            ClientsChangedHandler?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            this.Logger.LogError("ClientsChangedHandler threw an unhandled exception during context validation: " + ex.ToString());
                        }
                    });
                    this._clientId = clientId;
                    return true;
                }
                catch (Exception ex)
                {
                    this.Logger.LogError("Exception occurred during context validation: " + ex.ToString());
                    return false;
                }
            }

            private Guid _getClientId(CookieCollection cookies)
            {
                // Guid.Parse throws on a value that is not a Guid; OnValidateContext catches that
                // and refuses the connection.
                var clientIdValue = cookies[this.Settings.ClientIdKey].Value;
                var clientId = Guid.Parse(clientIdValue);
                return clientId;
            }
        }

    }
}
