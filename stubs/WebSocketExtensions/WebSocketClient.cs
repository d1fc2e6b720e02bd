// Stand-in for the WebSocket client of the WebSocketExtensions package, which NuGet does not serve here: the members
// that src/ calls, handing the work on to System.Net.WebSockets.ClientWebSocket. It never reconnects by itself.
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketExtensions
{
    public class WebSocketClient : IDisposable
    {
        private readonly Action<string, bool> _logger;
        private readonly int _receiveBufferSize;
        private readonly int _maximumReceiveMessageSizeBytes;
        private readonly string _connectionId;
        private ClientWebSocket _socket;
        private WebSocketChannel _channel;
        private int _closeRaised;

        /// <param name="reconnectDelayMs">Taken for the caller's sake; this stand-in does not reconnect.</param>
        /// <param name="maxReconnectDelayMs">Taken for the caller's sake; this stand-in does not reconnect.</param>
        public WebSocketClient(Action<string, bool> logger, int receiveBufferSize, int maximumReceiveMessageSizeBytes,
            string connectionId, int? reconnectDelayMs, long maxReconnectDelayMs)
        {
            _logger = logger;
            _receiveBufferSize = receiveBufferSize;
            _maximumReceiveMessageSizeBytes = maximumReceiveMessageSizeBytes;
            _connectionId = connectionId ?? string.Empty;
        }

        public Action<ClientWebSocketOptions> ConfigureOptionsBeforeConnect { get; set; }
        public Action<BinaryMessageReceivedEventArgs> BinaryHandler { get; set; }
        public Action<StringMessageReceivedEventArgs> MessageHandler { get; set; }
        /// <summary>Called once a connection: with the close status from the peer, the exception that broke the link, or nothing on Dispose.</summary>
        public Action<WebSocketClosedEventArgs> CloseHandler { get; set; }

        public async Task ConnectAsync(string url, CancellationToken ct)
        {
            _socket = new ClientWebSocket();
            ConfigureOptionsBeforeConnect?.Invoke(_socket.Options);
            await _socket.ConnectAsync(new Uri(url), ct);
            _channel = new WebSocketChannel(_socket, _receiveBufferSize, _maximumReceiveMessageSizeBytes);
            _ = ReceiveAsync();
        }

        public Task SendBytesAsync(byte[] data, CancellationToken ct)
        {
            return _channel.SendAsync(data, WebSocketMessageType.Binary, ct);
        }

        public Task SendStringAsync(string text)
        {
            return _channel.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, CancellationToken.None);
        }

        public void Dispose()
        {
            RaiseClose(new WebSocketClosedEventArgs());
            try
            {
                if (_socket?.State == WebSocketState.Open)
                    _channel.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client disposed").Wait(1000);
            }
            catch (Exception)
            {
                // The link is going away anyway.
            }
            _socket?.Dispose();
        }

        private async Task ReceiveAsync()
        {
            try
            {
                await _channel.ReceiveAllAsync(
                    text => MessageHandler?.Invoke(new StringMessageReceivedEventArgs { Data = text }),
                    data => BinaryHandler?.Invoke(new BinaryMessageReceivedEventArgs { Data = data }));
                RaiseClose(new WebSocketClosedEventArgs { CloseStatus = _socket.CloseStatus, CloseStatDescription = _socket.CloseStatusDescription });
            }
            catch (Exception e)
            {
                if (Volatile.Read(ref _closeRaised) == 0)
                    _logger($"WebSocket client {_connectionId} lost its link: {e.Message}", true);
                RaiseClose(new WebSocketClosedEventArgs { Exception = e });
            }
        }

        private void RaiseClose(WebSocketClosedEventArgs e)
        {
            if (Interlocked.Exchange(ref _closeRaised, 1) == 0)
                CloseHandler?.Invoke(e);
        }
    }
}
