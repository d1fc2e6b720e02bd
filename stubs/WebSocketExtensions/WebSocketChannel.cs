// Part of the stand-in for the WebSocketExtensions package, which NuGet does not serve here: one WebSocket's sends,
// one at a time, and its receive loop of whole messages, shared by the stand-in server and client.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WebSocketExtensions
{
    internal class WebSocketChannel
    {
        private readonly WebSocket _socket;
        private readonly int _receiveBufferSize;
        private readonly long _maximumReceiveMessageSizeBytes;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly Action _abortConnection;

        /// <param name="abortConnection">Closes what lies under the socket where aborting the socket leaves it open.</param>
        public WebSocketChannel(WebSocket socket, int receiveBufferSize, long maximumReceiveMessageSizeBytes, Action abortConnection = null)
        {
            _socket = socket;
            _abortConnection = abortConnection;
            _receiveBufferSize = receiveBufferSize;
            _maximumReceiveMessageSizeBytes = maximumReceiveMessageSizeBytes;
        }

        public void Abort()
        {
            _socket.Abort();
            _abortConnection?.Invoke();
        }

        public async Task SendAsync(byte[] data, WebSocketMessageType type, CancellationToken ct)
        {
            await _sendLock.WaitAsync(ct);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(data), type, true, ct);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task CloseAsync(WebSocketCloseStatus status, string description)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                    await _socket.CloseOutputAsync(status, description, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// Hands on each whole message until the close handshake ends; a message over the maximum size closes the link.
        /// </summary>
        public async Task ReceiveAllAsync(Action<string> onText, Action<byte[]> onBinary)
        {
            var buffer = new byte[_receiveBufferSize];
            var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await CloseAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (message.Length > _maximumReceiveMessageSizeBytes)
                    await CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message too big");
                if (_socket.State != WebSocketState.Open)
                {
                    message.SetLength(0);
                    continue;
                }
                if (!result.EndOfMessage) continue;

                var data = message.ToArray();
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Text)
                    onText(Encoding.UTF8.GetString(data));
                else
                    onBinary(data);
            }
        }
    }
}
