/*
 * Keeps one WebSocket connection to a server built from the settings. It passes each binary frame
 * to the registered handler and answers ping text frames with an acknowledgement.
 * ConnectToHostAsync retries Connect through a Polly policy. Connect, holding _clientLock,
 * disposes any earlier client, builds a new one in _getClient, and on success sets the flags and
 * starts the health timer. Binary and ping frames refresh _messageLastRecv. If no frame arrives
 * for longer than _disconnectAfter, the timer disposes the client, which runs the close handler
 * that clears _isConnected and reports the disconnect.
 */
using Microsoft.Extensions.Logging;
using DRAROLIO.Communication.Contracts.Authentication;
using DRAROLIO.Communication.Contracts.Pipeline;
using Polly;
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using WebSocketExtensions;
using System.Timers;
using System.Net;

namespace DRAROLIO.Communication.Pipeline.NetCoreWebSocket
{
    public class WebSocketClient_BiDirectionalPipeline : IBidirectionalPipelineClient<byte[]>
    {
        /// <summary>
        /// Lets only one Connect or Dispose run at a time, so the client is never replaced while
        /// another call is disposing it.
        /// </summary>
        private SemaphoreSlim _clientLock = new SemaphoreSlim(1, 1);

        private Func<byte[], Guid?, Task> _handler;
        private IWebSocketPipelineSettings _settings;


        private string _server => _settings.Server + _settings.Path;

        public Guid InstanceClientId { get; } = Guid.NewGuid();


        private int _maxMessageRecievedHandlers;

        private bool _initialConnectionEstablished;

        private WebSocketClient _wsclient;

        private readonly ILogger _logger;
        private IClientAuthenticationValueGetter _authGetter;
                
        /// <summary>
        /// Limits how many data handlers run at once. When every slot is taken, BinaryHandler
        /// blocks its calling thread on Wait.
        /// </summary>
        private SemaphoreSlim _handlerSemaphore;

        private System.Timers.Timer _healthTimer;

        private TimeSpan _messageHealthCheck = TimeSpan.FromMinutes(2);

        /// <summary>
        /// With checks every two minutes, a silent link is dropped between about 3 and 5 minutes
        /// after its last frame, depending on when the tick falls.
        /// </summary>
        private TimeSpan _disconnectAfter = TimeSpan.FromMinutes(3);

        public Task SendDataAsync(byte[] data, Guid? clientId = null, CancellationToken ct = default)
        {
            // This checks only the flag. Connect sets it after a successful connect, and the close
            // handler clears it.
            if (_isConnected == false)
                throw new Exception("Web socket is not connected.");
            return _wsclient.SendBytesAsync(data, ct);
        }

        public void SetDataReceivedHandler(Func<byte[], Guid?, Task> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Time of the last binary or ping frame, read by the health timer. Each successful connect
        /// also resets it, so a new link isn't judged idle.
        /// </summary>
        DateTime _messageLastRecv = DateTime.UtcNow;


        public WebSocketClient_BiDirectionalPipeline(
            IWebSocketPipelineSettings settings
            , ILogger logger
            , IClientAuthenticationValueGetter authorizationGetter
            , int? maxMessageRecievedHandlers = null
            )
        {
            _authGetter = authorizationGetter;
            _logger = logger;
            _settings = settings;
            // Max picks the larger value, so the count is at least 20. A requested 8 becomes 20,
            // and with no value on 16 cores it is Max(32, 20) = 32.
            _maxMessageRecievedHandlers = Math.Max(maxMessageRecievedHandlers ?? Environment.ProcessorCount * 2, 20);
            _handlerSemaphore = new SemaphoreSlim(_maxMessageRecievedHandlers);
            // Created stopped. Connect starts it after each successful connection, and it keeps
            // firing until the health check or Dispose stops it.
            _healthTimer = new System.Timers.Timer(_messageHealthCheck.TotalMilliseconds);
            _healthTimer.AutoReset = true;
            _timerDisabled = isKLHealthTimerDisabled();
            _healthTimer.Elapsed += _healthTimer_Elapsed;
        }


        private bool _timerDisabled;

        private static bool isKLHealthTimerDisabled()
        {
            // User scope is checked first, then process, then machine, and the first value found
            // wins. Only the exact lowercase "true" disables the timer; "True" or "1" leave it
            // active.
            var disableEnvVar = Environment.GetEnvironmentVariable("KLHealthTimerDisabled", EnvironmentVariableTarget.User)
             ?? Environment.GetEnvironmentVariable("KLHealthTimerDisabled", EnvironmentVariableTarget.Process)
             ?? Environment.GetEnvironmentVariable("KLHealthTimerDisabled", EnvironmentVariableTarget.Machine);

            return (!string.IsNullOrWhiteSpace(disableEnvVar) && disableEnvVar == "true");
        }

        private void _healthTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var timespan = DateTime.UtcNow - _messageLastRecv;
            if (timespan > _disconnectAfter)
            {
                // When disabled, the idle time is only logged, and this repeats on every tick
                // while the link stays silent.
                if (_timerDisabled)
                {
                    _logger.LogError("Health timer is disabled, but it has been " + timespan.TotalSeconds + "s since last message");
                    return;
                }

                _logger.LogError("Health check triggering client abort, no messages for " + timespan.TotalSeconds + "s");
                // Stopped before disposing so no later tick disposes the same client again.
                // Connect restarts it after a reconnect.
                _healthTimer.Stop();
                _wsclient.Dispose(); //this triggers the CloseHandler  
            }


        }

        public bool _isConnected = false;

        public Task<bool> ConnectToHostAsync(int numberOfAttempts, Action<DisconnectEventInfo> disconnectHandler)
        {
            // Cleared so that disposing the previous client in Connect doesn't report a disconnect
            // through the close handler.
            _initialConnectionEstablished = false;
            int connectionAttempt = 1;
            // Connect catches its own exceptions and returns false, and the policy retries only on
            // that result. It makes up to numberOfAttempts retries after the first try, waiting 2,
            // 4, 8, 16, 32, then 60 seconds each time. The final result is false only if every try
            // failed.
            AsyncPolicy<bool> policy = Policy
                .HandleResult<bool>(result => result == false)
                .WaitAndRetryAsync(
                    retryCount: numberOfAttempts,
                    sleepDurationProvider: (retryAttempt) => TimeSpan.FromSeconds(Math.Min(Math.Pow(2, retryAttempt), 60)),
                    onRetry: (resultOfLastAttempt, timeWaited) => _logger.LogError($"Attempt {connectionAttempt++}/{numberOfAttempts} to connect to host completed in {timeWaited.TotalSeconds} seconds; Waiting longer before next attempt..."));
            return policy.ExecuteAsync(() => Connect(disconnectHandler));
        }

        private WebSocketClient _getClient(Action<DisconnectEventInfo> disconnectHandler)
        {
            var client = new WebSocketClient(
          //logger
          (msg, err) =>
          {
              if (err == true)
                  _logger.LogError(msg);
              else
                  _logger.LogInformation(msg);

          }
          //small receieve
          , 1024 * 1024
          //big receieve
          , 4096 * 1024
            //connectionId for logger
          , null
            //reconnectDelayMs
          , null
            //maxReconnectDelayMs
          , long.MaxValue
          );

            // Each Connect builds a new client, so the authorization code is fetched again for
            // every attempt. Both cookies are scoped to the settings' Path and Host.
            client.ConfigureOptionsBeforeConnect = (o) =>
            {
                var authorizationCode = _authGetter.GetAuthorizationCode();
                o.Cookies = new CookieContainer();
                o.Cookies.Add(new Cookie(_settings.AuthKey, authorizationCode, _settings.Path, _settings.Host));
                o.Cookies.Add(new Cookie(_settings.ClientIdKey, _settings.ClientIdentity.ToString(), _settings.Path, _settings.Host));
            };


            client.BinaryHandler = (e) =>
                {
                    _messageLastRecv = DateTime.UtcNow;
                    // The slot is taken before the task starts and returned in finally, whether
                    // the handler succeeds or throws.
                    _handlerSemaphore.Wait();
                    Task.Run(async () =>
                    {
                        var data = e.Data;
                        try
                        {
                            await _handler(data, InstanceClientId);
                        }
                        catch (Exception err)
                        {
                            // A null payload is logged with length -1 and empty Base64 text.
                            // Otherwise the whole payload is logged as Base64 so the failing frame
                            // can be examined.
                            var dataLen = data?.Length ?? -1;
                            var badData64 = data == null ? "" : Convert.ToBase64String(data);
                            var logMessage = $"Handler of WebSocket Data threw exception\n Len {dataLen} \r\n:{err} BadData: {badData64}";
                            _logger.LogError(logMessage);
                        }
                        finally
                        {
                            _handlerSemaphore.Release();
                        }
                    });
                };

            client.MessageHandler = (e) =>
                {
                    // Any other text frame is logged, does not refresh the idle clock, and gets no
                    // reply.
                    if (e.Data != MessagingConstants.PingMessage)
                    {
                        _logger.LogError($"Received String message non Ping {e.Data}");
                        return;
                    }

                    _messageLastRecv = DateTime.UtcNow;
                    Task.Run(async () =>
                    {
                        // The reply is skipped if the close handler has already cleared the
                        // connected flag.
                        if (_isConnected == false)
                            return;
                        await client.SendStringAsync(MessagingConstants.AcknowledgeMessage); //this triggers the host's MessageHandler
                    });
                };

            client.CloseHandler += (r) =>
            {
                _logger.LogInformation($"Calling close handler for client '{_settings.ClientIdentity}'...");

                _isConnected = false;

                // Reports only after a connection has succeeded. It uses the close status and
                // description when present, else the exception text, else an empty info.
                if (_initialConnectionEstablished == true)
                {
                    if (r.CloseStatus != null)
                        disconnectHandler(new DisconnectEventInfo((ushort)r.CloseStatus, r.CloseStatDescription));
                    else if (r.Exception != null)
                        disconnectHandler(new DisconnectEventInfo() { Reason = r.Exception.ToString() });
                    else
                        disconnectHandler(new DisconnectEventInfo());
                }
            };



            return client;
        }
        private async Task<bool> Connect(Action<DisconnectEventInfo> disconnectHandler)
        {
            // Taken before the try, so the finally releases only a lock this call holds.
            await _clientLock.WaitAsync();
            _logger.LogInformation("Initiating connection to server '" + _server + "'...");

            try
            {
                if (_wsclient != null)
                {
                    _logger.LogInformation("Old client for server '" + _server + "' exists; disposing...");

                    // A failing Dispose of the old client is only logged, and the new connection
                    // still goes ahead.
                    try
                    {
                        _wsclient.Dispose();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Exception disposing old client");
                    }
                }

                _wsclient = _getClient(disconnectHandler);
                _logger.LogInformation("Attempting connection to server '" + _server + "'...");
                await _wsclient.ConnectAsync(_server, default);
                _logger.LogInformation("Connection to server " + _server + " established.");
                _initialConnectionEstablished = true;
                _isConnected = true;
                // The clock is reset before the timer starts, so the first tick measures from this
                // connection rather than an earlier one.
                _messageLastRecv = DateTime.UtcNow;
                _healthTimer.Start();
                return true;
            }
            catch (Exception ex)
            {
                // Cleared before disposing the new client, so its close handler doesn't report
                // this failed attempt as a disconnect.
                _initialConnectionEstablished = false;
                _isConnected = false;
                _wsclient?.Dispose();
                _logger.LogError(ex, "Failed to connect to gateway '" + _server + "'. Exception: " + ex.ToString());
                return false;
            }
            finally
            {
                _clientLock.Release();
            }
        }

        public void Dispose()
        {
            // Waits for any Connect in progress so teardown can't interleave with building a
            // client. The lock is released before it is disposed.
            _clientLock.Wait();
            // The timer is disposed first so no later tick disposes the client at the same time.
            _healthTimer.Dispose();
            _logger.LogInformation($"Disposing client '{_settings.ClientIdentity}'...");
            _wsclient?.Dispose();
            _handlerSemaphore?.Dispose();
            _clientLock.Release();
            _clientLock.Dispose();
        }



    }
}
